/*
 * Negates a bound bool in both directions, so a two-way binding shows and stores the opposite
 * value.
 */
using Microsoft.Maui.Controls;
using System;
using System.Globalization;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary
{
    /// <summary>
    /// 真理値を反転するプロバティバインディングコンバータークラス
    /// </summary>
    public class InverterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a bool, including null, gives null.
            if (value is bool)
            {
                bool param = (bool)value;
                return !param;
            }
            return null;
        }

        /// <summary>
        /// Negation is its own inverse, so ConvertBack repeats Convert.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                bool param = (bool)value;
                return !param;
            }
            return null;
        }
    }
}
