/*
 * Validates a text value as a number with optional trailing percent signs and accepts it only
 * inside the inclusive range Min to Max. Blank text, text left empty after the percent signs are
 * trimmed, and unparsable text all fail with the illegal-input message; out-of-range numbers fail
 * with a message naming the bounds.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace ElnoNex.UI
{
    public class DoublePercentRangeRule : ValidationRule
    {
        public DoublePercentRangeRule()
        {
            min_ = 0;
            // With these defaults, any number that is not negative passes.
            max_ = Double.MaxValue;
        }

        public Double Min { get => min_; set => min_ = value; }
        public Double Max { get => max_; set => max_ = value; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            double d = 0;
            string s = (value as string);

            if(string.IsNullOrWhiteSpace(s))
            {
                return new ValidationResult(false, EnumToString.GetText(MSG.ILLEGAL_INPUT));
            }

            // TrimEnd removes every trailing character found in the culture's percent symbol, so
            // "50%%" becomes "50", and "%" alone becomes empty and is rejected below.
            s = s.TrimEnd(cultureInfo.NumberFormat.PercentSymbol.ToCharArray());

            if(string.IsNullOrWhiteSpace(s) || Double.TryParse(s, out d) == false)
            {
                return new ValidationResult(false, EnumToString.GetText(MSG.ILLEGAL_INPUT));
            }
            else if(d < min_ || d > max_)
            {
                // Bounds are formatted without decimals, e.g. Min 0 and Max 100 give "<0%, 100%>"
                // after the out-of-range text.
                return new ValidationResult(false, (string.Format("{0} <{1:0}%, {2:0}%>", EnumToString.GetText(MSG.OUT_OF_RANGE), min_, max_)));
            }

            return new ValidationResult(true, null);
        }

        private double min_;
        private double max_;
    }
}
