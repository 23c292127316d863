using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UTILS;

namespace ElnoNex.UI
{
    public class WindowPositionAndSize
    {
        /// <summary>
        /// Must stay in step with ToDictionaryKVPString. Numbers may carry a sign, a fraction and
        /// an exponent such as "1E+16", and IgnoreCase lets "True" match.
        /// </summary>
        private static Regex rxWPSDictKVP = new Regex(@"^\s*diWPS\s*\[\s*WT\s*([-+]?\d+)\s*,\s*X\s*([-+]?\d+(?:\.\d+)?(?:e[-+]?\d+)?)\s*,\s*Y\s*([-+]?\d+(?:\.\d+)?(?:e[-+]?\d+)?)\s*,\s*W\s*([-+]?\d+(?:\.\d+)?(?:e[-+]?\d+)?)\s*,\s*H\s*([-+]?\d+(?:\.\d+)?(?:e[-+]?\d+)?)\s*,\s*(true|false)\s*\]\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public          double      X               { get; private set; }
        public          double      Y               { get; private set; }
        public          double      Width           { get; private set; }
        public          double      Height          { get; private set; }
        public          bool        IsMaximized     { get; private set; }

        public WindowPositionAndSize(double x, double y, double width, double height, bool isMaximized)
        {
            X           = x;
            Y           = y;
            Width       = width;
            Height      = height;
            IsMaximized = isMaximized;
        }

        /// <summary>
        /// On failure kvp stays (invalid, null). Window type values of 15 and above are refused
        /// even when defined.
        /// </summary>
        public static bool TryGetWPSDictionaryKVP(string? str, out KeyValuePair<UIWindowType, WindowPositionAndSize?> kvp)
        {
            kvp = new(UIWindowType.invalid, null);

            if(string.IsNullOrEmpty(str)){ return false; }
            Match match = rxWPSDictKVP.Match(str);
            // Group 0 is the whole match, so seven groups means all six fields were captured.
            if (!match.Success || match.Groups == null || match.Groups.Count < 7
                               || ! int.TryParse(match.Groups[1]?.Value, out int wt_int)      || wt_int >= 15
                               || ! Enum.IsDefined(typeof(UIWindowType), wt_int)
                               || ! double.TryParse(match.Groups[2]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d_x)
                               || ! double.TryParse(match.Groups[3]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d_y)
                               || ! double.TryParse(match.Groups[4]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d_w)
                               || ! double.TryParse(match.Groups[5]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d_h)
                               || ! bool.TryParse(match.Groups[6]?.Value, out bool ism))    { return false; }

            kvp = new((UIWindowType)wt_int, new WindowPositionAndSize(d_x, d_y, d_w, d_h, ism));
            return true;
        }
       

        public override string ToString()
        {
            // Uses the current culture and omits IsMaximized, so this text cannot be parsed back.
            return $"WPS[X{X}, Y{Y}, W{Width}, H{Height}]";
        }

        /// <summary>
        /// diWPS[WT{(int)wt}, X{X}, Y{Y}, W{Width}, H{Height}, {IsMaximized}]
        /// </summary>
        public string ToDictionaryKVPString(UIWindowType wt)
        {
            // Invariant culture keeps '.' as the separator the regex expects, e.g. "diWPS[WT2,
            // X10.5, Y20, W800, H600, True]".
            return string.Format(CultureInfo.InvariantCulture, "diWPS[WT{0}, X{1}, Y{2}, W{3}, H{4}, {5}]", (int)wt, X, Y, Width, Height, IsMaximized);
        }
    }
}
