/*
 * Converts in both directions between a smartPLC display code string and the int value of an N
 * operand for WPF bindings; PLC_DisplayCharOperations does both conversions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ElnoNex.UI
{
    /// <summary>
    /// SmartPLC display code string (UIPLCDisplay.TextDataToDisplay_) &lt;-&gt; value of an N operand (UILdwDisplayCharsSelector.DataValue_).
    /// </summary>
    [ValueConversion(typeof(string), typeof(int))]
    public class SmartPLCDisplayCodeStringToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string codes = value as string;
            if (string.IsNullOrEmpty(codes))
            {
                return 0;
            }
            int? n = PLC_DisplayCharOperations.FromSmartPLC_DisplayCodeStringToInt(codes);
            // Text that can't be converted gives Binding.DoNothing, so the bound int keeps its old
            // value instead of becoming 0.
            return n.HasValue ? (object)n.Value : Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int n ? PLC_DisplayCharOperations.ToSmartPLC_DisplayCodeString(n) : null;
        }
    }
}
