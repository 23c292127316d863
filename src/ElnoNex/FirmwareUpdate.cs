/*
 * Describes a firmware file by its name, an optional creation time, and a FirmwareVersion parsed
 * from the name. The name is matched first against the version-2 pattern and then against the
 * version-1 pattern. A name that matches neither, or a null or empty name, leaves Version null.
 * The creation time affects only the display text.
 */
using System;
using System.Windows;

using UTILS;
using System.Text.RegularExpressions;

namespace ElnoNex
{
    public struct FirmwareFileInfo
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm";

        public string Name { get; private set; }
        public FirmwareVersion Version { get; private set; }
        public DateTime? Created { get; private set; }
        public string CreatedText
        {
            get
            {
                // A null Created gives an empty string; otherwise the result looks like
                // "2021-03-15 09:30".
                if (Created != null)
                {
                    return (Created ?? default).ToString(DateFormat);
                }
                else
                {
                    return "";
                }
            }
        }
        public FirmwareFileInfo(string name, DateTime? created = null)
        {
            this.Name = name;
            this.Version = null;
            this.Created = created;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            var m = RegexVersion2_.Match(name);
            if (m?.Success == true)
            {
                if (m.Groups.Count != 12)
                {
                    return;
                }
                const int ver = 2;
                int id = -1;
                int date = -1;
                bool isMB = false;
                bool isMisbuilt = false;
                // Example: "smartPLC_v2_210315.bin" gives id 0 and date 210315 + 20000000 =
                // 20210315. The group values are compared case-sensitively, although the pattern
                // ignores case.
                if (m.Groups[1].Success && m.Groups[1].Value == "v2_")
                {
                    id = 0;
                    date = m.Groups[2].Value.ToIntOrMinusOne();
                    if (date > 10000)
                        date += 20000000;
                }
                else if (m.Groups[3].Success && m.Groups[3].Value == "v2b")
                {
                    // Example: "smartPLC_v2b2021-03-15.bin" gives a misbuilt version with id 0 and
                    // date 20210315. Any non-positive year, month or day makes the date -1.
                    isMisbuilt = true;
                    id = 0;
                    int y = m.Groups[4].Value.ToIntOrMinusOne();
                    int M = m.Groups[5].Value.ToIntOrMinusOne();
                    int d = m.Groups[6].Value.ToIntOrMinusOne();
                    date = y > 0 && M > 0 && d > 0 ? y * 10000 + M * 100 + d : -1;
                }
                else if (m.Groups[7].Success)
                {
                    // Example: "MB_v2-03-2021-03-15.bin" sets isMB with id 3 and date 20210315.
                    // The same name without "MB_" gives the same result with isMB false.
                    if (m.Groups[7].Value?.EndsWith("v2")==true)
                    {
                        if (m.Groups[7].Value.StartsWith("MB"))
                        {
                            isMB = true;
                        }
                        id = m.Groups[8].Value.ToIntOrMinusOne();
                        int y = m.Groups[9].Value.ToIntOrMinusOne();
                        int M = m.Groups[10].Value.ToIntOrMinusOne();
                        int d = m.Groups[11].Value.ToIntOrMinusOne();
                        date = y > 0 && M > 0 && d > 0 ? y * 10000 + M * 100 + d : -1;
                    }
                }
                // A version-2 record is created even when no branch above set id or date, in which
                // case both stay -1.
                this.Version = new FirmwareVersion(ver, id, date, isMB, isMisbuilt);
                return;
            }

            m = RegexVersion1_.Match(name);
            if (m?.Success == true)
            {
                const int ver = 1;
                int id = -1;
                int date = -1;
                if (m.Groups.Count == 3)
                {
                    id = m.Groups[1].Value.ToIntOrMinusOne();
                    // The second group is one letter, and its character code becomes the date.
                    // "smartPLC1.5a.bin" gives id 5 and date 97; because the pattern ignores case,
                    // "5A" gives 65.
                    date = m.Groups[2].Value?[0] ?? -1;
                }
                this.Version = new FirmwareVersion(ver, id, date, false, false);
                return;
            }
        }

        static System.Text.RegularExpressions.Regex RegexVersion2_ = new Regex(@"^smartPLC_(?:(?:(v2_)([0-9]{6,}))|(?:(v2b)(\d{4})-(\d{2})-(\d{2}))|(?:(MB_v2|v2)-(\d{2})-(\d{4})-(\d{2})-(\d{2})))\.bin$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static System.Text.RegularExpressions.Regex RegexVersion1_ = new Regex(@"^smartPLC1.([0-9]+)([a-z])\.bin$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns null for a null or empty string. Otherwise it returns the match, whose Success
        /// may be false.
        /// </summary>
        public static Match GetRegexVersion2Match(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return RegexVersion2_.Match(str);
        }

        public override string ToString() => $"{Name}({CreatedText})";
    }
}
