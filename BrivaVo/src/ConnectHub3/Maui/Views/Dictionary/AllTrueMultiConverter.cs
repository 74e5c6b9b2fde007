/*
 * Combines several bound values into one bool that is true only when every value is a bool true,
 * and in reverse pushes true to every source.
 */
using System;
using Microsoft.Maui.Controls;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;

public class AllTrueMultiConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A null array, or a target type that cannot hold a bool, gives false.
        if (values == null || !targetType.IsAssignableFrom(typeof(bool)))
        {
            return false;

        }

        foreach (object value in values)
        {
            if ((value is bool) == true)
            {
                if ((bool)value == false)
                {
                    return false;
                }
            }
            else
            {
                // Non-bool values, such as null, count as false.
                return false;
            }
        }
        // An empty array reaches here and gives true.
        return true;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        if ((value is bool) == true)
        {
            bool boolValue = (bool)value;
            if (targetTypes.All(t => t.IsAssignableFrom(typeof(bool))))
            {
                if (boolValue == true)
                {
                    return targetTypes.Select(t => (object)true).ToArray();
                }
            }
        }
        return null;

    }
}
