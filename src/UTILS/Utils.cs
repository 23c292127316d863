/*
 * Static helpers and extension methods used across the program: number formatting and parsing,
 * string splitting and trimming, a little-endian byte-list codec, hex and Base64 text output,
 * clamping and interval checks, color parsing and naming, WPF tree walking and DPI queries, a
 * timing harness and debug-only logging hooks. Apart from the powers-of-ten table and the lazily
 * built color tables, no static state is kept. In the byte-list codec the Add methods append, the
 * Insert methods overwrite from an index and append past the end, and the Get methods read the
 * same layout back, so writer and reader must agree on field order. ToDecimalString builds on ABS,
 * LOG10 and NUM10POWn, and ToIntFromDotSeparatedByteValues builds on LazySplit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;

namespace UTILS
{
  public static class Utils
  {
    /// <summary>
    /// Values start at 1, so none is 1, dpi is 2 and dpcm is 3; a default (zero) value of this type
    /// matches none of the named members.
    /// </summary>
    public enum ResolutionUnits : byte { none = 1, dpi, dpcm };

    // record separator: between the English and the Japanese text of an EnJpText string
    public const char charRS = '\u001E';

    /// <summary>
    /// Rectangle spanning all monitors as SystemParameters reports them, built anew on each read;
    /// its left or top is negative when a monitor lies left of or above the primary one.
    /// </summary>
    public static Rect VirtualScreenRect_ { get { return new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight); } }

    /// <summary>
    /// Returns the matrix that maps device-independent units to device pixels, e.g. M11 = M22 = 1.5
    /// at 144 DPI against the 96 DPI base; a visual connected to a PresentationSource gives that
    /// source's matrix, anything else gives the system's.
    /// </summary>
    public static Matrix getTransformToDeviceMatrix(Visual visual = null)
    {
      PresentationSource source;
      if (visual != null)
      {
        source = PresentationSource.FromVisual(visual);
        if (source != null) return source.CompositionTarget.TransformToDevice;
      }
      // A visual that is not yet shown has no PresentationSource, so a temporary HwndSource with
      // default parameters is created only to read the transform, and is disposed right after.
      using (var hws = new HwndSource(new HwndSourceParameters()))
        return hws.CompositionTarget.TransformToDevice;
    }

    /// <summary>
    /// Forces a blocking collection of each generation in turn, from 0 up to GC.MaxGeneration.
    /// </summary>
    public static void CollectMemory()
    {     
      for (int i = 0; i <= GC.MaxGeneration; i++)
      {
        GC.Collect(i, GCCollectionMode.Forced, true);
      }
    }

    public delegate void SpeedTestLogger(string msgToLog);

    /// <summary>
    /// The first call is timed on its own as a warm-up; with one iteration and OneIterIsWarmUp set,
    /// that call is the whole measurement, otherwise the function then runs numebrOfIterations more
    /// times. The return is the stopwatch's elapsed milliseconds: the loop total, or the warm-up
    /// time in the single-iteration case; fewer than one iteration gives -1 without running
    /// anything.
    /// </summary>
    public static double SpeedTest(Action testedFunction, int numebrOfIterations, string msg, SpeedTestLogger log = null, bool OneIterIsWarmUp = true)
    {
      if (numebrOfIterations < 1) return -1;
      var sw = new System.Diagnostics.Stopwatch();
      string s;

      // The current priorities are saved so they can be put back at the end; raising them makes
      // the measured code compete less with other work.
      var processPriority = System.Diagnostics.Process.GetCurrentProcess().PriorityClass;
      var threadPriority = System.Threading.Thread.CurrentThread.Priority;
      System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.High;
      System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest;

      // Collections and pending finalizers run before timing, so garbage left by earlier code is
      // not collected during the measured call.
      if (numebrOfIterations == 1) CollectMemory();
      CollectMemory();
      GC.WaitForPendingFinalizers();
      GC.Collect();


      sw.Start();
      testedFunction();
      sw.Stop();
      // Ticks divided by Stopwatch.Frequency give seconds and times 1e6 gives microseconds, e.g.
      // 30000 ticks at a 10 MHz frequency give 3000 us.
      var warmUpTime = ((double) sw.ElapsedTicks/(System.Diagnostics.Stopwatch.Frequency)*1e6); //result in us
      // Garbage made by the warm-up call is cleared so it does not burden the timed loop.
      CollectMemory();
      GC.WaitForPendingFinalizers();
      GC.Collect();

      if (OneIterIsWarmUp && numebrOfIterations == 1)
      {
        s = string.Format("{0}: iteration time: {1:0.0}s, {2:0.0}ms, {3:0.0}us", msg,
          warmUpTime*1e-6, warmUpTime*1e-3, warmUpTime);
      }
      else
      {
        // Reset drops the warm-up time so the elapsed value covers only the loop; in this branch
        // the function runs numebrOfIterations + 1 times in all.
        sw.Reset();
        sw.Start();
        for (int i = 0; i < numebrOfIterations; i++) testedFunction();
        sw.Stop();
        var time = ((double)sw.ElapsedTicks / (System.Diagnostics.Stopwatch.Frequency) * 1e6); //result in us
        // Averages divide the loop total by the count, e.g. 1000 iterations in 50 ms give 0.05 ms,
        // that is 50 us each.
        s = string.Format("{0}: {1} times: {2:0.0}s, {3:0.0}ms, {4:0.0}us; average: {5:0.0}ms, {6:0.0}us, warm-up: {7:0.0}ms, {8:0.0}us", msg, numebrOfIterations,
          sw.Elapsed.TotalSeconds, sw.Elapsed.TotalMilliseconds, time,
          sw.Elapsed.TotalMilliseconds/numebrOfIterations, time/numebrOfIterations, warmUpTime * 1e-3, warmUpTime);
      }


      if (log != null)
      {
        log(s);
      }
      else
      {
        Console.WriteLine(s);
      }

      System.Diagnostics.Process.GetCurrentProcess().PriorityClass = processPriority;
      System.Threading.Thread.CurrentThread.Priority = threadPriority;

      return sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Each key or mouse gesture becomes one bracketed item and the items are joined by "; ";
    /// gestures of other kinds are skipped. Null comes back when cmd is null, has no gestures, or
    /// none of them yields text.
    /// </summary>
    public static string GetInputGesturesText(this RoutedUICommand cmd)
    {
      if ((cmd == null) || (cmd.InputGestures == null) || (cmd.InputGestures.Count < 1)) return null;
      string s = null;
      foreach (InputGesture c in cmd.InputGestures)
      {
        string s2 = null;
        var kg = c as KeyGesture;
        if (kg != null)
        {
          // Key gestures are formatted with the invariant culture, so the text does not depend on
          // the UI culture, and the result is passed through EnJpText and its Text property.
          s2 = new UTILS.EnJpText(kg.GetDisplayStringForCulture(System.Globalization.CultureInfo.InvariantCulture)).Text;
        }
        else
        {
          var mg = c as MouseGesture;
          if (mg != null)
          {
            // Mouse gestures read like "Control + Mouse LeftClick"; the modifier part is left out
            // when no modifier is set.
            s2 = string.Format("{0}Mouse {1}", ((int)mg.Modifiers != 0 ? string.Format("{0} + ", mg.Modifiers) : ""), mg.MouseAction.ToString());
          }
        }

        if (!string.IsNullOrEmpty(s2))
        {
          s2 = string.Format("[{0}]", s2);
          if (string.IsNullOrEmpty(s))
          {
            s = s2;
          }
          else
          {
            s = string.Format("{0}; {1}",s, s2);
          }
        }
      }

      return s;
    }

    /// <summary>
    /// Returns the number of decimal digits minus one by comparing against powers of ten from the
    /// largest down, e.g. 999 gives 2 and 1000 gives 3; no int gives more than 9. Zero and negative
    /// values give Int32.MinValue, so callers need x &gt; 0 before using the result as a count.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int LOG10(this int x)
    {
      if (x < 1000000000)
      {
        if (x < 100000000)
        {
          if (x < 10000000)
          {
            if (x < 1000000)
            {
              if (x < 100000)
              {
                if (x < 10000)
                {
                  if (x < 1000)
                  {
                    if (x < 100)
                    {
                      if (x < 10)
                      {
                        if (x <= 0) return Int32.MinValue;
                        return 0;
                      }
                      return 1;
                    }
                    return 2;
                  }
                  return 3;
                }
                return 4;
              }
              return 5;
            }
            return 6;
          }
          return 7;
        }
        return 8;
      }
      return 9;
    }

    /// <summary>
    /// Unsigned form of the same digit count; values from 1000000000 up to uint.MaxValue give 9,
    /// and only 0 gives Int32.MinValue.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int LOG10(this uint x)
    {
      if (x < 1000000000)
      {
        if (x < 100000000)
        {
          if (x < 10000000)
          {
            if (x < 1000000)
            {
              if (x < 100000)
              {
                if (x < 10000)
                {
                  if (x < 1000)
                  {
                    if (x < 100)
                    {
                      if (x < 10)
                      {
                        if (x <= 0) return Int32.MinValue;
                        return 0;
                      }
                      return 1;
                    }
                    return 2;
                  }
                  return 3;
                }
                return 4;
              }
              return 5;
            }
            return 6;
          }
          return 7;
        }
        return 8;
      }
      return 9;
    }

    /// <summary>
    /// Index n holds 10^n for n from 0 to 9, every power of ten that fits in an int.
    /// </summary>
    static int[] N10POWERS = { 1, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000 };

    /// <summary>
    /// Returns 10^n from the table, e.g. 3 gives 1000; negative n gives 0 and n of 10 or more gives
    /// Int32.MinValue, as 10^10 does not fit in an int.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int NUM10POWn(this int n)
    {
      if (n < 0) return 0;
      if (n >= N10POWERS.Length) return Int32.MinValue;
      return N10POWERS[n];
    }

    /// <summary>
    /// A byte is never negative, so only the upper check can trigger in this overload.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int NUM10POWn(this byte n)
    {
      if (n < 0) return 0;
      if (n >= N10POWERS.Length) return Int32.MinValue;
      return N10POWERS[n];
    }

    /// <summary>
    /// Branch-free absolute value returned as uint so that int.MinValue has a result: y is -1 for
    /// negatives and 0 otherwise, e.g. -5 gives (-6) ^ -1 = 5 while 5 gives 5 ^ 0 = 5. For
    /// int.MinValue the sum wraps to int.MaxValue and the xor yields bits read as 2147483648.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static uint ABS(this int x)
    {
      // abs(x) = (x xor y) - y where y = x >> (n - 1) and n is the number of bits representing x
      int y = x >> 31;
      return (uint)((x + y) ^ y);
    }

    /// <summary>
    /// when value = -1230 is converted to "-1.230" for whose this function has been written
    /// </summary>
    public static string ToDecimalString(this int value, byte reqNumOfDecPlaces)
    {
      // The value is read as fixed-point with reqNumOfDecPlaces digits after the point, e.g. 12345
      // with 2 places gives "123.45"; zero places return the plain integer text.
      if (reqNumOfDecPlaces == 0)
      {
        return value.ToString();
      }

      // Zero is handled apart because LOG10 gives Int32.MinValue for it; e.g. 0 with 2 places
      // gives "0.00".
      if (value == 0)
      {
        return "0." + new string('0', reqNumOfDecPlaces);
      }

      // Working on the magnitude lets the sign be written once in front, and ABS also covers
      // int.MinValue.
      uint x = value.ABS();
      int xNumOfDigits = x.LOG10() + 1;
      int num10POWn;
      uint d, m;

      // More digits than places: d is the integer part and m the fraction, e.g. 12345 with 2
      // places gives d = 123 and m = 45. m is left-padded with zeros, so 1005 with 2 places gives
      // "10.05", not "10.5".
      if (xNumOfDigits > reqNumOfDecPlaces)
      {
        num10POWn = reqNumOfDecPlaces.NUM10POWn();
        d = (uint)(x / num10POWn);
        m = (uint)(x % num10POWn);
        if (value < 0) return String.Format("-{0}.{1}", d, m.ToString().PadLeft(reqNumOfDecPlaces, '0'));
        return String.Format("{0}.{1}", d, m.ToString().PadLeft(reqNumOfDecPlaces, '0'));
      }

      // Exactly as many digits as places leaves a zero integer part, e.g. 12 with 2 places gives
      // "0.12".
      if (xNumOfDigits == reqNumOfDecPlaces)
      {
        if (value < 0) return "-0." + x.ToString();
        return "0." + x.ToString();
      }

      // Fewer digits than places: zeros fill the gap after the point, e.g. 5 with 3 places adds 2
      // zeros and gives "0.005".
      int numOfZeroesToAdd = reqNumOfDecPlaces - xNumOfDigits;

      if (value < 0) return "-0." + new string('0', numOfZeroesToAdd) + x.ToString();
      return "0." + new string('0', numOfZeroesToAdd) + x.ToString();
    }

    /// <summary>
    ///  tohle bere prvni 2 nebo 4 byte tak jak jsou v integeru DECHEXove, rozdeleny podle .
    /// </summary>
    public static string ToDotSeparatedByteValuesString(this int value, bool only16bits = false)
    {
      uint x = (uint)value;
      StringBuilder sb = new StringBuilder(16);

      for (int d = only16bits ? 1 : 3; d >= 0; d--)
      {
        byte b = (byte)(x >> (d * 8));
        sb.Append(b);
        if (d != 0) sb.Append(".");
      }
      return sb.ToString();
    }

    /// <summary>
    ///aneb pokud neni, nebo se nezda, vrati -1
    /// </summary>
    public static int ToIntOrMinusOne(this string s)
    {
      // Parses with int.TryParse under the current culture; null, empty and unparsable text all
      // give -1, the same value a parsed "-1" gives.
      if (string.IsNullOrEmpty(s)) return -1;
      int x;
      if (int.TryParse(s, out x)) return x;
      return -1;
    }

    /// <summary>
    /// aneb pokud null nebo da se prekonvertovat, null, nebo integer
    /// </summary>
    public static int? ToIntOrNull(this string s)
    {
      // After trimming, a "0x" or "0X" prefix means hex parsed with the invariant culture, e.g.
      // "0x1F" gives 31 and "0xFFFFFFFF" gives -1 as the bits fill the int; other text goes
      // through decimal int.TryParse. Null, blank, a bare "0x" and unparsable text give null.
      if (string.IsNullOrEmpty(s = s?.Trim())) return null;
      int x;

      if (s.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
      {
        // SubStr returns null when nothing follows the prefix, which the next check catches.
        s = s.SubStr(2);
        if (string.IsNullOrEmpty(s)) return null;
        if (int.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out x)) return x;
        return null;
      }

      if (int.TryParse(s, out x)) return x;

      return null;
    }

    /// <summary>
    /// znak pro oddelovani tecek musi byt ASCII - tj. obycejna tecka s kodem 46, pokud ne co s tim, pak null
    /// </summary>
    public static int? ToIntFromDotSeparatedByteValues(this string s)
    {
      //parsuje to co mu prisame a da int ze 4 bytu od sebe oddelenych: 
      s = s?.Trim();
      if (string.IsNullOrEmpty(s)) return null;

      int idx = 0;
      // maxIdx is the number of parts expected; it drops to 3 once an empty part appears.
      int maxIdx = 4;
      uint num = 0U;

      foreach (var numStr in s.LazySplit(".", StringSplitOptions.None))
      {
        byte b = 0;
        if (string.IsNullOrEmpty(numStr)) //znamena, ze jsem minul ".", a musi to vrati null
        {
          maxIdx = 3;
          if ((idx != 0) && (idx != maxIdx - 1))
          {
            return null;
          }
          idx++;
        }
        else
        {
          if (!byte.TryParse(numStr, out b)) return null;
          if (idx++ > maxIdx) return null; //aneb max4 teckami
          num = (num << 8) | b;
        }
      }

      // A part count other than the expected one gives null, e.g. "1.2.3" or "1.2.3.4.5".
      if (idx != maxIdx) return null; //aneb drive se koncilo

      return (int)num;
    }

    /// <summary>
    /// Counts '\n' characters plus one, so "" gives 1, "a\n" gives 2 and a lone '\r' ends no line;
    /// null gives 0.
    /// </summary>
    public static int NumberOfLines(this string s)
    {
      if (s == null) return 0;
      int nol = 0;
      foreach (char c in s)
      {
        if (c == '\n') nol++;
      }
      return nol + 1;
    }

    /// <summary>
    /// Drops every character for which char.IsWhiteSpace is true, inner spaces included, e.g.
    /// "Light Blue" becomes "LightBlue"; null stays null.
    /// </summary>
    public static string RemoveWhiteSpaces(this string str)
    {
      if (str == null) return null;
      var sb = new StringBuilder(str.Length);
      for (int i = 0; i < str.Length; i++)
      {
        if (!char.IsWhiteSpace(str[i])) sb.Append(str[i]);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Keeps, in order, only the characters isValid accepts; GetColor uses it to cut a color text
    /// down to hex digits, or to digits and commas. Null stays null.
    /// </summary>
    public static string RemoveAllExceptMatchedChars(this string str, Func<char, bool> isValid)
    {
      if (str == null) return null;
      var sb = new StringBuilder(str.Length);
      for (int i = 0; i < str.Length; i++)
      {
        if (isValid(str[i])) sb.Append(str[i]);
      }
      return sb.ToString();
    }

    /// <summary>
    /// pokud string obsahuje zakonceni radky, odreze pozdeji casti, tim padem pokud mu nepridas max delku radku do druheho parametru, vrati prvni radek stringu
    /// </summary>
    public static string GetLine1(this string str, int maxLen = -1)
    {
      // Cuts at the first '\r' or '\n'; when maxLen is positive and the text is longer, it also
      // cuts at maxLen, e.g. "abcdef" with 3 gives "abc" and "ab\ncd" gives "ab". Text with no
      // break and within maxLen comes back unchanged.
      if (str == null) return null;

      var x = str.Length;
      if (maxLen > 0 && x > maxLen)
      {
        for (int i = 0; i < x; i++)
        {
          var c = str[i];
          if (c == '\r' || c == '\n' || i >= maxLen) return str.Remove(i);
        }
      }
      else
      {
        for (int i = 0; i < x; i++)
        {
          var c = str[i];
          if ((c == '\r') || (c == '\n')) return str.Remove(i);
        }
      }
      return str;
    }

    /// <summary>
    /// da radky podle oddelovacu '\r', '\n', '\r\n' (stejne jako string.Split('\r', '\n')), a navic pokud maxLengthOfLine > 0, pokud nektery z radku presahuje danou delku, jde dal !
    /// </summary>
    public static List<string> GetLines(this string str, int maxLengthOfLine)
    {
      // Splits on '\r' and '\n', taking "\r\n" or "\n\r" as one break, while two equal characters
      // such as "\n\n" enclose an empty line. A line longer than maxLengthOfLine keeps its first
      // maxLengthOfLine characters and its rest up to the next break is skipped: "abcdef\nxy" with
      // 3 gives "abc" and "xy". "ab\n" gives "ab" and a final "".
      if (str == null) return null;

      var rl = new List<string>();
      var len = str.Length;
      int begIdx = 0;
      bool collect = true;
      int i = 0;
      int collectedThisLine = 0;

      for (; i < len; i++)
      {
        var c = str[i];
        if (c == '\r' || c == '\n')
        {
          // Each break restarts the count used for the length limit.
          collectedThisLine = 0;
          if (collect) rl.Add(str.Substring(begIdx, i - begIdx));
          if (i + 1 < str.Length) //jeste jsou nejake dalsi znaky
          {
            var c_ = str[1 + i];
            if (c_ == '\r' || c_ == '\n') //jestlize ted maji oba znaky jako, pokud jsou jine ignoruji
            {
              // Steps over the second character of a "\r\n" or "\n\r" pair so it does not make
              // another line.
              if (c != c_) i++; //zde dokonce poslu dal
            }
          }
          begIdx = i + 1;
          if (!collect) collect = true;
        }
        else
        {
          if (collect)
          {
            // At the limit the collected part is added and collect goes false; begIdx then follows
            // i, so none of the skipped tail is added at the next break.
            if (collectedThisLine >= maxLengthOfLine)
            {
              rl.Add(str.Substring(begIdx, i - begIdx));
              collect = false;
            }
          }
          if (!collect) begIdx = i + 1;
          collectedThisLine++;
        }
      }

      if (collect)
      {
        //len== str.Length; tj. v bufferu odchytam i ten obsah co byl za poslednim \r\n s delkou 0 !
        if (begIdx < str.Length) rl.Add(str.Substring(begIdx));
        else if (begIdx == str.Length) rl.Add("");
      }

      return rl;
    }

    /// <summary>
    /// aneb substring pokud neni delsi, nez s kolika znaky maximalne chci substring
    /// </summary>
    public static string SubStr(this string str, int idxStart, int maxLen = -1) //max -1 znamena infinity
    {
      //zde nejde o absolutni idxStop, ale true length

      if ((str == null) || (idxStart < 0) || (idxStart >= str.Length)) return null;
      // Returns null for a null text or a start outside 0..Length-1; otherwise up to maxLen
      // characters from idxStart, fewer when the text ends first, and the whole rest when maxLen
      // is negative, e.g. "abcdef" from 4 with 5 gives "ef". maxLen 0 gives "".
      if ((str.Length < 1) || (maxLen == 0)) return "";
      if (maxLen < 0 || (maxLen + idxStart) > str.Length) return str.Substring(idxStart);
      return str.Substring(idxStart, maxLen);
    }

    /// <summary>
    /// delka rangu je dan pouze jako to, na kolika mistech vraci true pri foreach, tj. jde o inkluzivni OD do obou mist zahrnuje, narozdil od ostatnich metod co pouzivaji .Length
    /// </summary>
    public static string SubStr(this string str, Range range)
    {
      // Takes range.Length characters from range.from through the overload above, so its null and
      // clipping rules apply.
      return str.SubStr(range.from, range.Length);
    }

    /// <summary>
    /// Pads on the right with ch up to minLen characters, e.g. "ab" with 5 gives "ab   "; text
    /// already that long comes back unchanged. A null text gives minLen copies of ch, or null when
    /// minLen is negative.
    /// </summary>
    public static string ExpandWithCharIfNeeded(this string str, int minLen, char ch = ' ')
    {
      if (str == null)
      {
        if (minLen >= 0) return new string(ch, minLen);
        return null;
      }
      if (str.Length >= minLen)
        return str;
      return str + new string(ch, minLen - str.Length);
    }

    /// <summary>
    /// Yields each piece as the scan reaches it instead of building an array; a match skips the
    /// whole separator, so "aaa" split by "aa" gives "" and "a". Adjacent separators give empty
    /// pieces unless RemoveEmptyEntries is set; a null text or separator yields nothing.
    /// </summary>
    public static IEnumerable<string> LazySplit(this string str, string separator, StringSplitOptions stringSplitOptions)
    {
      if (str == null) yield break; //po NULLu nic nedat !
      if (separator == null) yield break;

      int idxStart = 0;
      var sepLen = separator.Length;
      // idxStop is the last index where a whole separator still fits.
      int idxStop = str.Length - separator.Length;

      int i = 0;
      while (i <= idxStop)
      {
        if (separator.Equals(str.Substring(i, sepLen)))
        {
          string sToGive = str.Substring(idxStart, i - idxStart);
          if (stringSplitOptions != StringSplitOptions.RemoveEmptyEntries || !string.IsNullOrEmpty(sToGive))
             yield return sToGive;
          i += sepLen;
          idxStart = i;
        }
        else i++;
      }
      // The rest after the last separator; idxStart equals the length when the text ends with a
      // separator, which gives a final empty piece, e.g. "a." gives "a" and "".
      if (idxStart.IsInInterval(0, str.Length))
      {
        string sToGive = str.Substring(idxStart);
        if (stringSplitOptions != StringSplitOptions.RemoveEmptyEntries || !string.IsNullOrEmpty(sToGive))
          yield return sToGive;
      }
    }

    /// <summary>
    /// Counts occurrences of c by scanning from the end; null or empty text gives 0.
    /// </summary>
    public static uint GetCharOccurrences(this string str, char c)
    {
      if (string.IsNullOrEmpty(str)) return 0;
      uint num = 0;
      for (int i = str.Length - 1; i >= 0; i--)
      {
        if (str[i] == c) num++;
      }
      return num;
    }

    /// <summary>
    /// Vrati vsechny nastavene flagy
    /// </summary>
    public static IEnumerable<Enum> GetSetFlags(Enum en)
    {
      // Yields each defined member of en's enum type whose bits are all set in en, composite
      // members included; a member with value 0 is always yielded, since HasFlag with zero is
      // true.
      foreach (Enum e in Enum.GetValues(en.GetType()))
        if (en.HasFlag(e))
          yield return e;
    }

    public static int WriteList(this Stream stream, IReadOnlyList<byte> listOfByte, int idxFrom = 0, int numOfBytesToWrite = -1)
    {
      // Writes up to numOfBytesToWrite bytes from idxFrom, or all the rest when it is negative,
      // and returns the count, e.g. 10 bytes from idxFrom 4 with 100 requested writes 6. A null or
      // non-writable stream, a null list or idxFrom outside the list gives -1 with nothing
      // written. ToArray makes an array of the whole list and the offset picks the part.
      if ((stream == null) || !stream.CanWrite || (listOfByte == null) || (idxFrom < 0) ||
          (idxFrom >= listOfByte.Count)) return -1;//aneb nemuzu nic zapsat

      var max = listOfByte.Count - idxFrom;
      int num = numOfBytesToWrite < 0 ? max : Math.Min(max, numOfBytesToWrite);

      stream.Write(listOfByte.ToArray(), idxFrom, num);
      return num; //vracim pocet bajtu, ktere jsem zapsal
    }

    /// <summary>
    /// Appends val as 4 bytes, least significant first, e.g. 0x12345678 gives 78 56 34 12; GetInt
    /// reads this layout back.
    /// </summary>
    public static void AddInt(this List<byte> lb, int val)
    {
      if (lb == null) return;
      var b = (byte)(val & 0xFF);
      lb.Add(b);

      b = (byte)((val >> 8) & 0xFF);
      lb.Add(b);

      b = (byte)((val >> 16) & 0xFF);
      lb.Add(b);

      b = (byte)((val >> 24) & 0xFF);
      lb.Add(b);
    }

    /// <summary>
    /// Writes AddInt's 4-byte layout at idxFirstByte, overwriting existing bytes and appending
    /// those past the end; nothing is shifted, and an index equal to Count appends all four. A null
    /// list or an index outside 0..Count gives false with nothing written.
    /// </summary>
    public static bool InsertInt(this List<byte> lb, int val, int idxFirstByte)
    {
      if ((lb == null) || (idxFirstByte < 0) || (idxFirstByte > lb.Count))
      {
        return false;
      }

      byte b = (byte)(val & 0xFF);
      if (idxFirstByte < lb.Count)
      {
        lb[idxFirstByte] = b;
      }
      else lb.Add(b);
      idxFirstByte++;

      b = (byte)((val >> 8) & 0xFF);
      if (idxFirstByte < lb.Count)
      {
        lb[idxFirstByte] = b;
      }
      else lb.Add(b);
      idxFirstByte++;

      b = (byte)((val >> 16) & 0xFF);
      if (idxFirstByte < lb.Count)
      {
        lb[idxFirstByte] = b;
      }
      else lb.Add(b);
      idxFirstByte++;

      b = (byte)((val >> 24) & 0xFF);
      if (idxFirstByte < lb.Count)
      {
        lb[idxFirstByte] = b;
      }
      else lb.Add(b);
      return true;
    }

    /// <summary>
    /// Reads 4 bytes in AddInt's order: the loop starts at the highest byte and shifts it up as
    /// lower ones are or-ed in, so 78 56 34 12 gives 0x12345678. Needs idxFirstByte + 4 &lt;=
    /// Count; otherwise val stays 0 and false comes back.
    /// </summary>
    public static bool GetInt(this List<byte> lb, out int val, int idxFirstByte)
    {
      val = 0;
      if (lb == null) return false;
      if (idxFirstByte < 0 || idxFirstByte > lb.Count - 4) return false;

      for (int shift = 3; shift >= 0; shift--)
      {
        val <<= 8;
        val |= lb[idxFirstByte + shift];
      }
      return true;
    }

    /// <summary>
    /// A position takes 5 bytes: ir through AddInt, then ic as one byte.
    /// </summary>
    public static void AddPosition(this List<byte> lb, ElnoNex.LadderPosition pos)
    {
      if (lb == null) return;
      lb.AddInt(pos.ir);
      lb.Add((byte)pos.ic);
    }

    /// <summary>
    /// Writes AddPosition's 5-byte layout at idxFirstByte with InsertInt's overwrite-or-append
    /// rule; the index check here matches InsertInt's, so its result can be ignored.
    /// </summary>
    public static bool InsertPosition(this List<byte> lb, ElnoNex.LadderPosition pos, int idxFirstByte)
    {
      if ((lb == null) || (idxFirstByte < 0) || (idxFirstByte > lb.Count))
      {
        return false;
      }
      lb.InsertInt(pos.ir, idxFirstByte);
      idxFirstByte += 4;
      byte b = (byte)pos.ic;
      if (idxFirstByte < lb.Count)
      {
        lb[idxFirstByte] = b;
      }
      else lb.Add(b);
      return true;
    }

    /// <summary>
    /// Reads a 5-byte position written by AddPosition or InsertPosition, ir through GetInt and ic
    /// from the fifth byte.
    /// </summary>
    public static bool GetPosition(this List<byte> lb, out ElnoNex.LadderPosition pos, int idxFirstByte)
    {
      pos = new ElnoNex.LadderPosition(0, 0); //na zacatek i kdyby neslo se aspon nehady s tim
      if (lb == null) return false;
      if (idxFirstByte < 0 || idxFirstByte > lb.Count - 5) return false;//aneb je to o 5 bytu, NE o 4: 4B int + 1B sloupec
      if (!lb.GetInt(out pos.ir, idxFirstByte)) return false;

      pos.ic = lb[idxFirstByte + 4];//mereni od  0  jako u pole

      return true;
    }

    /// <summary>
    /// Appends a 4-byte character count, then each UTF-16 code unit as 2 bytes, low byte first,
    /// e.g. "Hi" gives 02 00 00 00 48 00 69 00. Null and empty text both store count 0, which
    /// GetString reads back as null.
    /// </summary>
    public static void AddString(this List<byte> lb, string str)
    {
      if (lb == null) return;
      int len = (str == null) ? 0 : str.Length;
      lb.AddInt(len);
      if (len < 1) return;
      for (int i = 0; i < str.Length; i++)
      {
        lb.Add((byte)(str[i]));
        lb.Add((byte)((str[i] >> 8)));
      }
    }

    /// <summary>
    /// posledni byte do ktereho to cislo nastrkalo !!!
    /// </summary>
    public static int InsertString(this List<byte> lb, string str, int idxFirstByte)
    {
      // Writes AddString's layout at idxFirstByte, overwriting in place and appending past the
      // end, and returns the index just after the last byte written, where the next field can go;
      // a null list or an index outside 0..Count gives -1.
      if ((lb == null) || (idxFirstByte < 0) || (idxFirstByte > lb.Count))
      {
        return -1;
      }
      int len = (str == null) ? 0 : str.Length;
      if (!lb.InsertInt(len, idxFirstByte)) return -1;
      idxFirstByte += 4; //4 znaci velikost integeru, tj. delky stringu
      if (len < 1) return idxFirstByte;

      for (int i = 0; i < str.Length; i++)
      {
        if (idxFirstByte < lb.Count)
        {
          lb[idxFirstByte] = (byte)(str[i]);
        }
        else lb.Add((byte)(str[i]));
        idxFirstByte++;


        if (idxFirstByte < lb.Count)
        {
          lb[idxFirstByte] = (byte)((str[i] >> 8));
        }
        else lb.Add((byte)((str[i] >> 8)));
        idxFirstByte++;
      }
      return idxFirstByte;
    }

    /// <summary>
    /// On success idx ends just after the string. The length must not be negative and all 2 *
    /// length bytes must be present, or false comes back with idx unchanged. A character below 32
    /// other than '\n', '\r' and '\t' gives false, with idx already past the length and the
    /// characters before it. Count 0 gives true with str null.
    /// </summary>
    public static bool GetString(this List<byte> lb, out string str, ref int idx)
    {
      str = null;
      if (lb == null) return false;
      int strLen;
      if (!lb.GetInt(out strLen, idx)) return false;
      if (strLen < 0) return false;
      if (idx + 4 /*delka int */+ 2 * strLen > lb.Count) return false;
      idx += 4;

      if (strLen == 0)
      {
        return true;
      }

      var sb = new StringBuilder(strLen);
      for (int i = 0; i < strLen; i++)
      {
        sb.Append((char)((lb[idx]) | ((lb[idx + 1]) << 8)));
        if ((sb[i] < 32) && (sb[i] != '\n') && (sb[i] != '\r') && (sb[i] != '\t')) return false; //jsem uz asi v bordelu
        idx += 2;
      }
      str = sb.ToString();
      return true;
    }

    /// <summary>
    /// Appends a 4-byte string count, then each string in AddString's layout; a null list stores
    /// count 0.
    /// </summary>
    public static void AddListOfStrings(this List<byte> lb, List<string> strList)
    {
      if (lb == null) return;
      int count = (strList == null) ? 0 : strList.Count;
      lb.AddInt(count);
      if (count < 1) return;
      for (int i = 0; i < strList.Count; i++)
      {
        lb.AddString(strList[i]);
      }
    }

    /// <summary>
    /// posledni byte do ktereho to cislo nastrkalo !!!
    /// </summary>
    public static int InsertListOfStrings(this List<byte> lb, List<string> strList, int idxFirstByte)
    {
      // Writes AddListOfStrings' layout string by string through InsertString and returns the
      // index just after the last byte written, or -1 for a bad index.
      if ((lb == null) || (idxFirstByte < 0) || (idxFirstByte > lb.Count))
      {
        return -1;
      }
      int count = (strList == null) ? 0 : strList.Count;
      if (!lb.InsertInt(count, idxFirstByte)) return -1;
      idxFirstByte += 4;
      if (count < 1) return idxFirstByte;

      for (int i = 0; i < strList.Count; i++)
      {
        var res = lb.InsertString(strList[i], idxFirstByte);
        if (res < 0)
          return -1;
        idxFirstByte = res;
      }
      return idxFirstByte;
    }

    /// <summary>
    /// Each string takes at least its 4-byte length, so a count needing more than the remaining
    /// bytes is rejected before any string is read; a failing string makes the whole list null.
    /// Count 0 gives an empty list, so a null list written by AddListOfStrings reads back as empty,
    /// and empty or null strings come back as null entries.
    /// </summary>
    public static bool GetListOfStrings(this List<byte> lb, out List<string> strList, ref int idx)
    {
      strList = null;
      if (lb == null) return false;
      int strListCount;
      if (!lb.GetInt(out strListCount, idx)) return false;
      if (strListCount < 0) return false;
      if (idx + 4 /*delka int */+ 4 /*min.delka stringu integer*/* strListCount > lb.Count)
        return false;
      idx += 4; //kvuli tomu, ze to predchazi jeste 4 bytove cislo, o velikost od tohoto cisla se to posouva !!!

      strList = new List<string>();
      if (strListCount == 0)
      {
        return true;
      }

      string str = null;
      for (int i = 0; i < strListCount; i++)
      {
        if (!lb.GetString(out str, ref idx))
        {
          strList = null;
          return false;
        }
        strList.Add(str);
      }
      return true;
    }

    /// <summary>
    /// velmi vhodne pro vypis
    /// </summary>
    public static string ToHex(this List<byte> lb, int newLineAfterByte = -1, string prefix = null, string separator = " ", int separAfterByte = 1)
    {
      // Each byte becomes two uppercase hex digits with prefix before it; before byte i the
      // separator goes when i is a multiple of separAfterByte and a line break when i is a
      // multiple of newLineAfterByte, separator first. E.g. 0A FF 01 with prefix "0x" and the
      // defaults give "0x0A 0xFF 0x01". Values below 1 turn either option off; null or empty input
      // gives null.
      if ((lb == null) || (lb.Count < 1)) return null;
      if (newLineAfterByte < 1) newLineAfterByte = int.MaxValue;
      if (separAfterByte < 1) separAfterByte = int.MaxValue;

      int lenOfConverted = 2 * lb.Count; //delka 

      // capacity only sets the builder's starting size; the builder grows as needed.
      int capacity = lenOfConverted + (lenOfConverted/newLineAfterByte)*2 +
                     lenOfConverted/separAfterByte;

      var sb = new StringBuilder(capacity);

      bool separAfterLimit = separAfterByte >= 1;

      if (prefix != null) sb.Append(prefix);
      // The high nibble (b >> 4) and the low nibble (b & 0x0F) index the 16-digit table.
      sb.Append("0123456789ABCDEF"[(lb[0]) >> 4]);
      sb.Append("0123456789ABCDEF"[(lb[0]) & 0x0F]);

      for (int i = 1; i < lb.Count; i++)
      {
        if (separAfterLimit && ((i % separAfterByte) == 0)) sb.Append(separator);

        if ((i % newLineAfterByte) == 0) sb.AppendLine();
        
        if (prefix != null) sb.Append(prefix);
        
        sb.Append("0123456789ABCDEF"[(lb[i]) >> 4]);
        sb.Append("0123456789ABCDEF"[(lb[i]) & 0x0F]);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Joins items with separator, each turned to text by modifyFunction or by ToString; a null
    /// list gives null and an empty one gives "". With the default function a null item throws
    /// NullReferenceException.
    /// </summary>
    public static string ToItemListString<T>(this List<T> list, string separator = ", ",
      Func<object, string> modifyFunction = null)
    {
      if (list == null) return null;
      if (list.Count < 1) return "";
      var sb = new StringBuilder();
      if (modifyFunction == null)
      {
        modifyFunction = (o) => o.ToString();
      }

      sb.Append(modifyFunction(list[0]));
      for (int i = 1; i < list.Count; i++)
      {
        sb.Append(separator);
        sb.Append(modifyFunction(list[i]));
      }
      return sb.ToString();
    }

    /// <summary>
    /// viz. MSDN: http://msdn.microsoft.com/en-us/library/dhx0d524(v=vs.110).aspx
    /// </summary>
    public static string ToBase64(this byte[] binData, int newLineAfterChars4multi = -1)//-1 neboli infinity
    {
      // Values below 1 give one line and 76 uses the framework's breaks every 76 characters. Other
      // values are rounded up to whole 4-character groups and "\r\n" goes before each group that
      // starts a line, e.g. 10 gives 3 groups, so 12 characters per line. Null or empty data gives
      // null.
      if (binData == null || binData.Length < 1) return null;

      if (newLineAfterChars4multi < 1)
        return System.Convert.ToBase64String(binData, System.Base64FormattingOptions.None);
      if (newLineAfterChars4multi == 76)
        return System.Convert.ToBase64String(binData,
          System.Base64FormattingOptions.InsertLineBreaks); //aneb reknuto podle RFC 2045, na 76 chars / line

      char[] b = null;
      // Groups per line, the ceiling of newLineAfterChars4multi / 4: 10 gives 3, 12 gives 3 and 13
      // gives 4.
      int insertInc = (newLineAfterChars4multi % 4 == 0
        ? newLineAfterChars4multi/4
        : (newLineAfterChars4multi/4) + 1);
      // Each 3 input bytes, and a final 1 or 2, make 4 output characters, e.g. 7 bytes give 12
      // characters; capacity adds 2 per line break.
      int numOf3bytesInBinData =
        (binData.Length/3);
      int restOf3bytesInBinData = (binData.Length % 3 == 0 ? 0 : 1);
      int numOf4bytesInArray = 4*(numOf3bytesInBinData + restOf3bytesInBinData);
      int capacity = numOf4bytesInArray +
                     (numOf4bytesInArray/newLineAfterChars4multi)*2;

      b = new char[capacity];

      int idxOfArrB = 0;

      int num = 0;

      int lenMin = binData.Length - 2;
      while (num + 2 < binData.Length)
      {
        // The table repeats the 64 Base64 symbols four times, so any index from 0 to 255 lands on
        // the symbol of its low six bits; with the (byte) casts dropping bits above 8, this takes
        // the place of masking with 0x3F.
        b[idxOfArrB++] =
          ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
            [(binData[num] >> 2)]);
        b[idxOfArrB++] =
          ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
            [((byte)(((binData[num] << 4) | (binData[num + 1] >> 4))))]);
        b[idxOfArrB++] =
          ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
            [((byte)(((binData[num + 1] << 2) | (binData[num + 2] >> 6))))]);
        b[idxOfArrB++] =
          ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
            [(int)((byte)(binData[num + 2]))]);

        num = num + 3;

        // The first group is written before this loop so no break leads the text; here a break
        // goes before each group whose index num / 3 is a multiple of insertInc, e.g. with 3
        // groups per line before groups 3, 6 and 9.
        while (num < lenMin)
        {
          if (((num/3)%insertInc) == 0)
          {
            b[idxOfArrB++] = '\r';
            b[idxOfArrB++] = '\n';
          }
          b[idxOfArrB++] =
            ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
              [(binData[num] >> 2)]);
          b[idxOfArrB++] =
            ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
              [((byte)(((binData[num] << 4) | (binData[num + 1] >> 4))))]);
          b[idxOfArrB++] =
            ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
              [((byte)(((binData[num + 1] << 2) | (binData[num + 2] >> 6))))]);
          b[idxOfArrB++] =
            ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
              [((int)((byte)(binData[num + 2])))]);

          num = num + 3;
        }
      }

      // Two bytes left: their 16 bits, padded with zeros on the right to 18, give three symbols,
      // then one '='.
      if ((num + 1) < binData.Length)
      {
        b[idxOfArrB++] =
          ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
            [(binData[num] >> 2)]);
        b[idxOfArrB++] =
          ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
            [((byte)((binData[num] << 4) | (binData[num + 1] >> 4)))]);
        b[idxOfArrB++] =
          ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
            [((byte)(binData[num + 1] << 2))]);
        b[idxOfArrB++] = '=';
      }
      else if ((num) < binData.Length)
      {
        // One byte left: two symbols, the second holding its low 2 bits followed by zeros, then
        // "==".
        b[idxOfArrB++] =
          ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
            [(binData[num] >> 2)]);
        b[idxOfArrB++] =
          ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="
            [((byte)(binData[num] << 4))]);
        b[idxOfArrB++] = '=';
        b[idxOfArrB++] = '=';
      }

      // The string takes only the idxOfArrB characters written.
      return new string(b, 0, idxOfArrB);

    }

    /// <summary>
    /// Formats the first length bytes (all of them when length is below 1 or too large) as
    /// uppercase hex pairs; before byte i a line break replaces the separator when i is a multiple
    /// of newLineAfterByte, otherwise the separator goes where i is a multiple of separAfterByte.
    /// E.g. 01 02 03 04 05 with newLineAfterByte 2 give "01 02", "03 04" and "05" on three lines,
    /// with no separator at line ends.
    /// </summary>
    public static string ToHex(this byte[] binData, int newLineAfterByte = -1, char separator = ' ',
      int separAfterByte = 1, int length = -1)
    {
      if (binData == null || binData.Length < 1) return null;

      if (length < 1 || length > binData.Length) length = binData.Length;

      if (newLineAfterByte < 1) newLineAfterByte = int.MaxValue;
      if (separAfterByte < 1) separAfterByte = int.MaxValue;

      int lenOfConverted = 2 * length; //delka 

      int capacity = lenOfConverted +
                     (lenOfConverted/newLineAfterByte)*2 +
                     (lenOfConverted/separAfterByte); //presne kolikrat se vejde separator

      var sb = new StringBuilder(capacity);

      bool separAfterLimit = separAfterByte >= 1;

      sb.Append("0123456789ABCDEF"[(binData[0]) >> 4]);
      sb.Append("0123456789ABCDEF"[(binData[0]) & 0x0F]);

      for (int i = 1; i < length; i++)
      {
        if ((i%newLineAfterByte) == 0)
        {
          sb.AppendLine();
        }
        else if (separAfterLimit && ((i%separAfterByte) == 0)) sb.Append(separator);

        sb.Append("0123456789ABCDEF"[(binData[i]) >> 4]);
        sb.Append("0123456789ABCDEF"[(binData[i]) & 0x0F]);
      }
      return sb.ToString();
    }

    // the same items (Equals) in the same order; both null: true. count >= 0: only the first count items
    public static bool EqualItemsInSameOrder<T>(this IReadOnlyList<T> a, IReadOnlyList<T> b, int count = -1)
    {
      if (ReferenceEquals(a, b)) return true;
      if (a == null || b == null) return false;
      // Without a count the lists must have equal length; with one, both must hold at least count
      // items, e.g. [1,2,3] and [1,2,4] are equal for count 2, while a 1-item list fails for count
      // 2.
      if (count < 0)
      {
        if (a.Count != b.Count) return false;
        count = a.Count;
      }
      else if (a.Count < count || b.Count < count) return false;
      // The default comparer uses IEquatable<T> when T has it and compares null items without
      // throwing.
      EqualityComparer<T> ec = EqualityComparer<T>.Default;
      for (int i = 0; i < count; i++)
        if (!ec.Equals(a[i], b[i])) return false;
      return true;
    }

    /// <summary>
    /// Clamps val to min..max, both ends included, e.g. 15 with 0..10 gives 10 and -3 gives 0; min
    /// greater than max throws ArgumentException.
    /// </summary>
    public static T Limit<T>(this T val, T min, T max) where T : IComparable
    {
      if (max.CompareTo(min) < 0) throw new ArgumentException("min > max !");
      if (val.CompareTo(min) <= 0) return min;
      if (val.CompareTo(max) >= 0) return max;
      return val;
    }

    /// <summary>
    /// Clamps an int to r.from..r.to the same way, throwing when r.IsNotValid is true.
    /// </summary>
    public static int Limit(this int val, Range r)
    {
      if (r.IsNotValid) throw new ArgumentException("Range(min, max) Is Not Valid!");
      if (val.CompareTo(r.from) <= 0) return r.from;
      if (val.CompareTo(r.to) >= 0) return r.to;
      return val;
    }

    /// <summary>
    /// Returns val when above min, otherwise min, e.g. 3.LimitMin(5) gives 5.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static T LimitMin<T>(this T val, T min) where T : IComparable
    {
      if (val.CompareTo(min) > 0) return val;
      return min;
    }

    /// <summary>
    /// Returns val when below max, otherwise max, e.g. 8.LimitMax(5) gives 5.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static T LimitMax<T>(this T val, T max) where T : IComparable
    {
      if (val.CompareTo(max) < 0) return val;
      return max;
    }

    /// <summary>
    /// True when min &lt;= val &lt;= max, both ends included, so bounds 0 and 10 accept 0 and 10;
    /// reversed bounds always give false. LazySplit uses it to check where its last piece starts.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static bool IsInInterval<T>(this T val, T min, T max) where T : IComparable
    {
      if (max.CompareTo(min) < 0) return false;
      return (val.CompareTo(min) >= 0) && (val.CompareTo(max) <= 0);
    }

    /// <summary>
    /// The complement of IsInInterval for ordered bounds; reversed bounds always give true.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static bool IsNotInInterval<T>(this T val, T min, T max) where T : IComparable
    {
      if (max.CompareTo(min) < 0) return true;
      return (val.CompareTo(min) < 0) || (val.CompareTo(max) > 0);
    }

    /// <summary>
    /// The ASCII mark, its full-width form and the Unicode curly and prime variants always count; «
    /// and » count only with acceptPointingDoubleAngleQuotationMark, and Japanese corner brackets
    /// only with acceptJapaneseCornerBrackets.
    /// </summary>
    public static bool IsDoubleQuotationMark(this char ch, bool acceptPointingDoubleAngleQuotationMark = false, bool acceptJapaneseCornerBrackets = false)
    {
      switch (ch)
      {
        case '"':      //ASCII quotation mark
        case '＂':     //0xFF02, full width variant of "
        case '\u201C': //Left Double Quotation Mark
        case '\u201D': //Right Double Quotation Mark
        case '\u201E': //Double Low-9 Quotation Mark
        case '\u201F': //Double High-Reversed-9 Quotation Mark
        case '\u2E42': //Double Low-Reversed-9 Quotation Mark
        case '\u301D': //Reversed Double Prime Quotation Mark
        case '\u301E': //Double Prime Quotation Mark
        case '\u301F': //Low Double Prime Quotation Mark
          return true;
        default:
          break;
      }

      //here the special group of double quotation marks 0xAB and 0xBB, the pointing double angle ones -> «»
      if (acceptPointingDoubleAngleQuotationMark)
      {
        if (ch == '\u00AB' || ch == '\u00BB') return true;
      }

      if (acceptJapaneseCornerBrackets)
      {
        // Corner brackets in their normal, half-width and vertical presentation forms.
        if (ch == '\u300C' || ch == '\u300D' || ch == '\uFF62' || ch == '\uFF63' || ch == '\uFE41' || ch == '\uFE42')
        {
          return true;
        }

        // White corner brackets in their normal and vertical presentation forms.
        if (ch == '\u300E' || ch == '\u300F' || ch == '\uFE43' || ch == '\uFE44')
        {
          return true;
        }
      }
      
      return false;
    }

    /// <summary>
    /// True for '/', its full-width form, the division slash and the fraction slash; every other
    /// character, backslash included, gives false.
    /// </summary>
    public static bool IsSlash(this char ch)
    {
      switch (ch)
      {
        case '/':
        case '／':
        case '\u2215': //' Division Slash

        // SECOND LEVEL:
        case '\u2044': //' Fraction Slash
          return true;
        default:
          return false;
      }
    }

    // the color tables are made on first use, so that Utils loads without PresentationCore (Mono)
    public static Dictionary<string, Color> dictionaryOfColors => ColorTables.dictionaryOfColors;
    /// <summary>
    /// Values are read once when the table is built, so later changes of system colors do not show
    /// in it.
    /// </summary>
    public static Dictionary<string, Color> dictionaryOfSystemColors => ColorTables.dictionaryOfSystemColors;

    private static class ColorTables
    {
    /// <summary>
    /// Keys are the property names of Colors compared without regard to case, so "red" and "RED"
    /// find the same entry.
    /// </summary>
    public static readonly Dictionary<string, Color> dictionaryOfColors =
      typeof(System.Windows.Media.Colors).GetProperties().ToDictionary(pi => pi.Name, 
      co => (Color) co.GetValue(null), StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// SystemColors also has brush and resource-key properties; only the Color-typed ones are kept,
    /// and the target argument is ignored for these static getters.
    /// </summary>
    public static readonly Dictionary<string, Color> dictionaryOfSystemColors =
      typeof(System.Windows.SystemColors).GetProperties().Where(pi => pi.PropertyType == typeof(Color)).ToDictionary(
        pi => pi.Name, co => (Color) co.GetValue(default(Color), BindingFlags.GetProperty, null, null, null),
        StringComparer.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Tries in order a Colors name, a SystemColors name, a "#" hex code, then a decimal list
    /// "r,g,b" or "a,r,g,b". Whitespace is removed first, so "Light Blue" matches LightBlue. Text
    /// matching none of these, or a number that doesn't fit a byte, gives null.
    /// </summary>
    public static Color? GetColor(this string str)
    {
      if (string.IsNullOrWhiteSpace(str)) return null;
      str = str.RemoveWhiteSpaces();
      if (str.Length < 3) return null; //protoze nejkratsi je red

      if (dictionaryOfColors.ContainsKey(str)) return dictionaryOfColors[str];
      if (dictionaryOfSystemColors.ContainsKey(str)) return dictionaryOfSystemColors[str];

      string[] numberStrings;
      try
      {
        if (str.StartsWith("#"))
        {
          // Only hex digits are kept after "#", so "#12-34-56" reads as "123456".
          str = str.RemoveAllExceptMatchedChars((x) => ((x >= '0' && x <= '9') || (x >= 'a' && x <= 'f') || (x >= 'A' && x <= 'F')));

          // Six digits: RGB at alpha 255, e.g. "#FF8000" gives red FF, green 80, blue 00.
          if (str.Length == 6)
          {
            byte r = Convert.ToByte(str.Substring(0, 2), 16);
            byte g = Convert.ToByte(str.Substring(2, 2), 16);
            byte b = Convert.ToByte(str.Substring(4, 2), 16);
            return System.Windows.Media.Color.FromArgb(0xFF, r, g, b);
          }
          else if (str.Length == 8)
          {
            // Eight digits: alpha first, then red, green and blue.
            byte a = Convert.ToByte(str.Substring(0, 2), 16);
            byte r = Convert.ToByte(str.Substring(2, 2), 16);
            byte g = Convert.ToByte(str.Substring(4, 2), 16);
            byte b = Convert.ToByte(str.Substring(6, 2), 16);
            return System.Windows.Media.Color.FromArgb(a, r, g, b);
          }
          else if (str.Length == 3)
          {
            // Three digits: short RGB with the first digit as red, each digit doubled by d + (d <<
            // 4), e.g. "#F80" gives FF, 88, 00 at alpha 255.
            byte a = Convert.ToByte(str.Substring(0, 1), 16);
            byte r = Convert.ToByte(str.Substring(1, 1), 16);
            byte g = Convert.ToByte(str.Substring(2, 1), 16);
            return System.Windows.Media.Color.FromArgb(0xFF, (byte)(a + (a << 4)), (byte)(r + (r << 4)), (byte)(g + (g << 4)));
          }
          else if (str.Length == 4)
          {
            // Four digits: short ARGB doubled the same way, e.g. "#8F00" gives alpha 88, red FF,
            // green 00, blue 00.
            byte a = Convert.ToByte(str.Substring(0, 1), 16);
            byte r = Convert.ToByte(str.Substring(1, 1), 16);
            byte g = Convert.ToByte(str.Substring(2, 1), 16);
            byte b = Convert.ToByte(str.Substring(3, 1), 16);
            return System.Windows.Media.Color.FromArgb((byte)(a + (a << 4)), (byte)(r + (r << 4)), (byte)(g + (g << 4)), (byte)(b + (b << 4)));
          }
        }

        // Text without "#", or with a "#" code of another length, lands here: all but digits and
        // commas are dropped, so "rgb(255,128,0)" becomes "255,128,0". Three numbers are RGB at
        // alpha 255; four or more are ARGB and any after the fourth are ignored.
        str = str.RemoveAllExceptMatchedChars((x) => ((x >= '0' && x <= '9') || x == ','));
        numberStrings = str.Split(',');

        if (numberStrings == null || numberStrings.Length < 3) return null;

        if (numberStrings.Length == 3)
        {
          byte r = Convert.ToByte(numberStrings[0], 10);
          byte g = Convert.ToByte(numberStrings[1], 10);
          byte b = Convert.ToByte(numberStrings[2], 10);
          return System.Windows.Media.Color.FromArgb(0xFF, r, g, b);
        }
        else if (numberStrings.Length >= 4)
        {
          byte a = Convert.ToByte(numberStrings[0], 10);
          byte r = Convert.ToByte(numberStrings[1], 10);
          byte g = Convert.ToByte(numberStrings[2], 10);
          byte b = Convert.ToByte(numberStrings[3], 10);
          return System.Windows.Media.Color.FromArgb(a, r, g, b);
        }
      }
      catch
      {
        // Convert.ToByte throws on an empty part, as in "1,,3", and on values above 255; these end
        // as null.
        return null;
      }
      return null; //takze neprevedl
    }

    /// <summary>
    /// Takes the first Colors name whose value equals c in the dictionary's enumeration order, so a
    /// color with two names such as Aqua and Cyan gets one of them. Without a name, onlyName false
    /// falls back to "#RRGGBB" or "#AARRGGBB", e.g. alpha 80, red 10, green 20, blue 30 give
    /// "#80102030"; onlyName true then gives null.
    /// </summary>
    public static string GetString(this Color c, bool onlyName, bool formatRGBwithoutA)
    {
      var str = dictionaryOfColors.Where((kvp) => kvp.Value == c).Select((kvp) => kvp.Key).FirstOrDefault();
      if (!onlyName && string.IsNullOrWhiteSpace(str))
      {
        str = formatRGBwithoutA
          ? string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B)
          : string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
      }
      return str;
    }

    /// <summary>
    /// Exchanges two items in place; equal indexes return at once, and indexes are checked only by
    /// the list's own indexer.
    /// </summary>
    public static void Swap<T>(this IList<T> list, int idx1, int idx2)
    {
      if (idx1 == idx2) return;
      T tmp = list[idx1];
      list[idx1] = list[idx2];
      list[idx2] = tmp;
    }

    /// <summary>
    /// function that checks writing privileges to the folder, (e.g. Program Files - no!, Documents, My Documents, AppData ...)
    /// </summary>
    /// <param name="path">absolute path to the folder that needs to be checked</param>
    /// <param name="errorInvalidPath">error message string if path is not valid</param>
    /// <param name="errorUnauthorizedAccessException">error message string if reading the access rules is not authorized</param>
    /// <param name="errorDeny">error message string if DENY is found inside AccessControlEntry</param>
    /// <param name="errorNotAllowed">error message string if Allow for the current user was not granted from the AccessControlEntries</param>
    /// <param name="errorException">error message string if a general exception occures</param>
    /// <returns>null if user can write into the folder or one of the error message strings</returns>
    public static string checkPerrmissionsToWriteDataToTheFolder(string path, string errorInvalidPath,
      string errorUnauthorizedAccessException, string errorDeny, string errorNotAllowed, string errorException)
    {
      try
      {
        // Every explicit and inherited rule whose SID is the current user or one of their groups
        // is examined, and only the WriteData bit, value 2 of FileSystemRights, counts. A matching
        // Deny rule returns errorDeny at once, even after an Allow; otherwise at least one
        // matching Allow is needed.
        bool WriteAllowed = false;
        if (!System.IO.Directory.Exists(path))
        {
          return errorInvalidPath;
        }
        var principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in System.IO.Directory.GetAccessControl(path).GetAccessRules(true,
          true, typeof(System.Security.Principal.SecurityIdentifier)))
        {
          if (principal.IsInRole(rule.IdentityReference as System.Security.Principal.SecurityIdentifier))
          {
            if ((2 & (int) rule.FileSystemRights) == 2)
            {
              if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
              {
                WriteAllowed = true;
              }
              else if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Deny)
              {
                return errorDeny;
              }
            }
          }
        }
        return WriteAllowed ? null : errorNotAllowed;
      }
      catch (UnauthorizedAccessException)
      {
        return errorUnauthorizedAccessException;
      }
      catch (Exception ex)
      {
        // The exception message is appended right after errorException, e.g. "Error: " plus the
        // message.
        return errorException + ex.Message;
      }
    }

    /// <summary>
    /// najdu kde je nejvyssi parent visual objektu, muze ale malokdy bude fungovat pro document protoze to je iDocumentPaginatorSource
    /// </summary>
    public static Visual FindVisualTreeRoot(this DependencyObject currentObj)
    {
      // Climbs to the top, taking the visual parent of Visual objects and the logical parent of
      // others, and returns the last object reached; null when that object is not a Visual or
      // currentObj is null.
      DependencyObject parent = null;
      while (currentObj != null)
      {
        parent = currentObj;
        if (currentObj is Visual)
        {
          currentObj = VisualTreeHelper.GetParent(currentObj);
        }
        else currentObj = LogicalTreeHelper.GetParent(currentObj);
      }
      return parent as Visual;
    }

    /// <summary>
    /// Nearest ancestor of type T, found with the same parent rule as FindVisualTreeRoot;
    /// currentObj itself is never returned even when it is a T, and null comes back when no
    /// ancestor is one.
    /// </summary>
    public static T FindVisualParent<T>(this DependencyObject currentObj) where T : Visual
    {
      while (currentObj != null)
      {
        if (currentObj is Visual)
        {
          currentObj = VisualTreeHelper.GetParent(currentObj);
        }
        else currentObj = LogicalTreeHelper.GetParent(currentObj);
        T parent = currentObj as T;
        if (parent != null)
          return parent;
      }

      return null;
    }

    /// <summary>
    /// Follows only logical parents and returns the topmost object, or null for a null start.
    /// </summary>
    public static DependencyObject FindLogicalTreeRoot(this DependencyObject currentObj)
    {
      DependencyObject parent = null;
      while (currentObj != null)
      {
        parent = currentObj;
        currentObj = LogicalTreeHelper.GetParent(currentObj);
      }
      return parent;
    }

    /// <summary>
    /// Nearest logical ancestor of type T, currentObj itself excluded; null when there is none.
    /// </summary>
    public static T FindLogicalParent<T>(this DependencyObject currentObj) where T : DependencyObject
    {
      while (currentObj != null)
      {
        currentObj = LogicalTreeHelper.GetParent(currentObj);
        T parent = currentObj as T;
        if (parent != null)
          return parent;
      }

      return null;
    }

    /// <summary>
    /// Bits per pixel to a WPF pixel format; 16 maps to Bgr555, and counts without a case give
    /// null.
    /// </summary>
    public static PixelFormat? getPixelFormatFromBitCount(int bitCount)
    {
      switch (bitCount)
      {
        case 1:
          return PixelFormats.Indexed1;
        case 4:
          return PixelFormats.Indexed4;
        case 8:
          return PixelFormats.Indexed8;
        case 16:
          return PixelFormats.Bgr555;
        case 24:
          return PixelFormats.Bgr24;
        case 32:
          return PixelFormats.Bgr32;
        default:
          return null;
      }
    }

    /// <summary>
    /// Reads Marshal.SizeOf(t) bytes and unmarshals them into a new object of type t, so the
    /// stream's bytes must follow t's unmanaged layout; Read is called repeatedly because one call
    /// may return fewer bytes than asked.
    /// </summary>
    private static object ReadObject(this Stream stream, Type t)
    {
      byte[] buffer = new byte[Marshal.SizeOf(t)];
      for (var i = 0; i < buffer.Length; i += stream.Read(buffer, i, buffer.Length - i)) ;
      // Pinning keeps the buffer's address fixed while PtrToStructure reads it; the handle is
      // freed afterwards.
      GCHandle gch = GCHandle.Alloc(buffer, GCHandleType.Pinned);
      var result = Marshal.PtrToStructure(gch.AddrOfPinnedObject(), t);
      gch.Free();
      return result;
    }

    /// <summary>
    /// Writes Marshal.SizeOf bytes of o's unmanaged layout to the stream, the form ReadObject reads
    /// back for the same type.
    /// </summary>
    public static void WriteObject(this Stream stream, object o)
    {
      byte[] buffer = new byte[Marshal.SizeOf(o.GetType())];
      GCHandle gch = GCHandle.Alloc(buffer, GCHandleType.Pinned);
      Marshal.StructureToPtr(o, gch.AddrOfPinnedObject(), true);
      stream.Write(buffer, 0, buffer.Length);
      gch.Free();
    }

    /// <summary>
    /// provede konverzi charu, udavajici zakonceni radky - Environment.NewLine na byte
    /// </summary>
    public static byte[] GetNewLineBytes()
    {
      // Each character of Environment.NewLine is cast to a byte, e.g. "\r\n" gives 13 and 10.
      var ba = Environment.NewLine.ToCharArray();
      if (ba == null || ba.Length < 1) return null;
      byte[] nba = new byte[ba.Length];
      for (int i = 0; i < ba.Length; i++)
      {
        nba[i] = (byte)(ba[i]);
      }
      return nba;
    }

    /// <summary>
    /// ceka na task, pokud je cancellationToken zrusen drive, vyhodi OperationCanceledException
    /// </summary>
    public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
    {
      // The token's registration completes tcs, and whichever task finishes first decides:
      // cancellation throws OperationCanceledException, while task itself keeps running as nothing
      // tells it to stop. The registration is disposed once WhenAny returns; when task wins,
      // awaiting it again returns its result or rethrows its exception.
      var tcs = new TaskCompletionSource<bool>();
      using (cancellationToken.Register(
              s => ((TaskCompletionSource<bool>) s).TrySetResult(true), tcs))
        if (task != await Task.WhenAny(task, tcs.Task))
          throw new OperationCanceledException(cancellationToken);
      return await task;
    }

    /// <summary>
    /// dohromady s Conditional se to vlastne optimalizuje cely !!!
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void LogText(string text,
      [System.Runtime.CompilerServices.CallerFilePath] string file = "",
      [System.Runtime.CompilerServices.CallerMemberName] string member = "",
      [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
    }

    /// <summary>
    /// Conditional("DEBUG") makes the compiler drop calls to these methods, argument evaluation
    /// included, wherever DEBUG is not defined at the call site; the Caller attributes let the
    /// compiler fill file, member and line at each call.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void LogException(string subtype, Exception e, string AdditionalInfo = "",
      int maxDepthOfInnerExceptions = 3, int maxWidthOfInnerExceptions = 5,
      [System.Runtime.CompilerServices.CallerFilePath] string file = "",
      [System.Runtime.CompilerServices.CallerMemberName] string member = "",
      [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
      var sb = new StringBuilder();

      if (e != null)
      {
        if (!string.IsNullOrEmpty(AdditionalInfo))
        {
          sb.AppendLine(string.Format("AdditionalInfo: {0}", AdditionalInfo));
        }

        var m = e.Message;

        sb.ToString();
      }
    }

    /// <summary>
    /// Appends a report of e with each line starting with lineStart: message, source, HResult,
    /// target site and stack trace; a null e gives one "Exception is null" line, and a null sb or
    /// maxDepthOfInnerExceptions below 1 adds nothing.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void AddException(this StringBuilder sb, Exception e, int maxDepthOfInnerExceptions,
      int maxWidthOfInnerExceptions, string lineStart)
    {
      if (sb == null || maxDepthOfInnerExceptions < 1) return;

      var ae = e as AggregateException;

      if (e == null)
      {
        sb.AppendLine(string.Format("{0}Exception is null", lineStart));
        return;
      }
      sb.AppendLine(string.Format("{0}Message: {1}", lineStart, e.Message));
      sb.AppendLine(string.Format("{0}Source: {1}", lineStart, e.Source));
      // X8 gives 8 uppercase hex digits, e.g. -2147024891 gives 80070005.
      sb.AppendLine(string.Format("{0}$HResult: 0x{1}", lineStart, e.HResult.ToString("X8")));
      sb.AppendLine(string.Format("{0}TargetSite: {1}", lineStart, e.TargetSite));
      sb.AppendLine(string.Format("{0}StackTrace: {1} {2}", lineStart, Environment.NewLine, e.StackTrace));
      if (ae != null)
      {
        sb.AppendLine(string.Format("{0}InnerExceptions:", lineStart));
        if (ae.InnerExceptions != null)
        {
          foreach (var e2 in ae.InnerExceptions)
          {
          }
        }
      }
      else
      {
        sb.AppendLine(string.Format("{0}InnerException:", lineStart));
      }
    }

    /// <summary>
    /// Calls to LogError and LogWarning are removed the same way in builds without DEBUG.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void LogError(string subtype, string message = "",
      [System.Runtime.CompilerServices.CallerFilePath] string file = "",
      [System.Runtime.CompilerServices.CallerMemberName] string member = "",
      [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
    }

    [System.Diagnostics.Conditional("DEBUG")]
    public static void LogWarning(string subtype, string message = "",
      [System.Runtime.CompilerServices.CallerFilePath] string file = "",
      [System.Runtime.CompilerServices.CallerMemberName] string member = "",
      [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
    }
  }
}
