/*
 * Validates that a string parses as an int within the inclusive range Min to Max, which defaults
 * to 0 through int.MaxValue. It fails with the illegal-input text for unparsable input and with
 * the out-of-range text plus the bounds otherwise.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ElnoNex.UI
{
    public class IntRangeRule : ValidationRule
    {
        public IntRangeRule()
        {
            min_ = 0;
            max_ = int.MaxValue;
        }

        public int Min { get => min_; set => min_ = value; }
        public int Max { get => max_; set => max_ = value; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int i = 0;
            string s = (value as string);
            // A value that is not a string becomes null through the as-cast and is rejected;
            // int.TryParse also fails on empty, whitespace-only or overflowing text.
            if(s == null || int.TryParse(s, out i) == false)
            {
                return new ValidationResult(false, EnumToString.GetText(MSG.ILLEGAL_INPUT));
            }
            else if(i < min_ || i > max_)
            {
                // The message shows the bounds, e.g. "<0, 10>" for Min 0 and Max 10.
                return new ValidationResult(false, (string.Format("{0} <{1:0}, {2:0}>", EnumToString.GetText(MSG.OUT_OF_RANGE), min_, max_)));
            }

            return new ValidationResult(true, null);
        }

        private int min_;
        private int max_;
    }
}
