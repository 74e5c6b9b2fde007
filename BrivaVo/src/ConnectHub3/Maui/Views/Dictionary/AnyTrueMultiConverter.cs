/*
 * Combines several bound values into one bool that is true when any value is a bool true. In
 * reverse, true sets every source to true and false sets none.
 */
using Microsoft.Maui.Controls;
using System;
using System.Globalization;
using System.Linq;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;

/// <summary>
/// 複数のバインディングの値を after バインディングに何れかの値渡すクラス
/// </summary>
public class AnyTrueMultiConverter : IMultiValueConverter
{
    /// <summary>
    /// 複数のバインディングの値を after バインディングに何れかの値渡す
    /// </summary>
    /// <param name="values"> before バインディングに追加
    /// された複数のバインディング情報 </param>
    /// <param name="targetType"> after バインディングの
    /// インスタンスの型 </param>
    /// <param name="parameter"> パラメタは、MultiBinding内でパラメーター
    /// で指定された任意の値を返す。 </param>
    /// <returns> 1つでも値がTrueの場合true、それ以外はfalseを返す </returns>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null || !targetType.IsAssignableFrom(typeof(bool)))
        {
            return false;

        }

        foreach (object value in values)
        {
            // Non-bool values are skipped rather than failing the result, so {null, false, true}
            // gives true.
            if (value is bool)
            {
                if ((bool)value == true)
                {
                    // The first true ends the scan.
                    return true;
                }
            }
        }
        // Reached for an empty array or when no value is a bool true.
        return false;
    }

    /// <summary>
    /// after バインディングの値を before バインディングに複数の値渡す。
    /// </summary>
    /// <param name="value"> after バインディングのインスタンスの値 </param>
    /// <param name="targetTypes"> before バインディングに追加された
    /// 複数バインディングの値の型の配列 </param>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        if (value is bool)
        {
            bool boolValue = (bool)value;
            // Every source type must accept a bool, otherwise nothing is written back.
            if (targetTypes.All(t => t.IsAssignableFrom(typeof(bool))))
            {
                if (boolValue == true)
                {
                    return targetTypes.Select(t => (object)true).ToArray();
                }
            }
        }
        // False, a non-bool value or an unsuitable source type gives an empty array.
        return Array.Empty<object>();
    }
}
