/*
 * Represents a firmware version made of major, sub and build numbers plus MB and beta flags, and
 * decides whether the firmware can communicate and whether it is newer than this program knows.
 * NewFromDFA builds an instance from a device response by reading the data bytes as printable
 * ASCII and matching a text like v3-2-YYYY-MM-DD; it packs the date into one YYYYMMDD integer.
 * Message sets flags by version range and passes them to DeviceManagerMsg to build text. ToString
 * chooses among three layouts depending on whether the numbers and the date parts are valid.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ElnoNex
{
   using UTILS;

   //==============================================================================
   /// <summary>FWのバージョン番号に関する情報</summary>
   public class FirmwareVersion
   {
      //----------------------------------------------------------------------
      /// <summary>FW想定のメジャーバージョン番号</summary>
      public const int ActualVersion = 3;
      /// <summary>FW想定のサブバージョン番号</summary>
      public const int ActualSubVersion = 2;
      /// <summary>通信するのに最低限必要なFWのメジャーバージョン</summary>
      public const int MinimalReqVersionForCommunication = 2;
      /// <summary>通信するのに最低限必要なFWのサブバージョン</summary>
      public const int MinimalReqSubVersionForCommunication = 5;
      /// <summary>通信するのに最低限必要なFWのリリース日</summary>
      public const int MinimalReqBuildForCommunication = 20181225;

      //----------------------------------------------------------------------
      /// <summary>バージョン番号</summary>
      public int Version { get; private set; }
      /// <summary>サブバージョン番号</summary>
      public int Subversion { get; private set; }
      /// <summary>リリース日(YYYYMMDD形式)</summary>
      public int Build { get; private set; }
      /// <summary>
      /// MB((CCB+CPB) = 統合ボード)かどうか
      /// Normalの場合はfalse
      /// </summary>
      public bool IsMB { get; private set; }
      /// <summary>ベータ版かどうか</summary>
      public bool IsBeta { get; private set; }
      /// <summary>データ的に正常かどうか</summary>
      public bool IsOK { get { return (Version >= 0 && Subversion >= 0 && Build >= 0); } }
      /// <summary>
      /// Any major version above the minimum passes whatever its sub and build are; at the minimum
      /// major, both sub and build must reach their minimums. For example, 3.0 passes, 2.4 fails,
      /// and 2.5 with a build below the minimum also fails.
      /// </summary>
      public bool IsCommunicationReady
      {
         get
         {
            return (Version > MinimalReqVersionForCommunication ||
                    (Version == MinimalReqVersionForCommunication &&
                     Subversion >= MinimalReqSubVersionForCommunication &&
                     Build >= MinimalReqBuildForCommunication));
         }
      }

      /// <summary>これが使っているバージョンよりも新しいかどうか</summary>
      public bool IsNewerThanElnoNexKnows
      {
         get
         {
            // The build date is ignored here: 3.3 and 4.0 return true, while 3.2 and 2.9 return
            // false.
            return (Version > ActualVersion ||
                   (Version == ActualVersion &&
                    Subversion > ActualSubVersion));
         }
      }

      /// <summary>上手くいった場合用の汎用メッセージ</summary>
      public string Message
      {
         get
         {
            // Flags start empty and are ORed together, so a single version can carry several notes
            // such as NOMONITOR, BETA and MB.
            var flag = (DeviceManagerMsg.VersionMessageFlag)0;
            // Versions outside 1 to 3, negative ones included, get only UNKOWN and skip the
            // version-specific flags below.
            if (Version.IsNotInInterval(1, 3))
            {
               flag |= DeviceManagerMsg.VersionMessageFlag.UNKOWN; // 不明・対応していないかも？
            }
            else if (Version == 1)
            {
               flag |= DeviceManagerMsg.VersionMessageFlag.NOTSUPPORTED; // 非対応
               flag |= DeviceManagerMsg.VersionMessageFlag.NOMONITOR;    // モニタ非対応
            }
            else if (Version == 2 && Subversion < 5) // v2.5未満は古い
            {
               // This applies only to 2.0 through 2.4; 2.5 and later get no version flag.
               flag |= DeviceManagerMsg.VersionMessageFlag.NOMONITOR;    // モニタ非対応
            }

            if (IsBeta)
            {
               flag |= DeviceManagerMsg.VersionMessageFlag.BETA; // ベータ版
            }

            if (IsMB)
            {
               flag |= DeviceManagerMsg.VersionMessageFlag.MB; // 統合ボード
            }

            return DeviceManagerMsg.GetVersionString(flag, ", ");
         }
      }

      //----------------------------------------------------------------------
      /// <summary>コンストラクタ</summary>
      /// <param name="version">バージョン番号</param>
      /// <param name="subver">サブバージョン番号</param>
      /// <param name="build">リリース日(YYYYMMDD形式)</param>
      /// <param name="isMB">MB(統合ボード)かどうか</param>
      /// <param name="isBeta">ベータ版かどうか</param>
      public FirmwareVersion(int version, int subver, int build, bool isMB, bool isBeta = false)
      {
         Version = version;
         Subversion = subver;
         Build = build;
         IsMB = isMB;
         IsBeta = isBeta;
      }
      //----------------------------------------------------------------------
      static Regex regexVersion_ = new Regex(@"^v([0-9]+)-([0-9]+)-([0-9]{4})([-~])([0-9]{2})([-~])([0-9]{2})$",
                                          RegexOptions.IgnoreCase |
                                          RegexOptions.CultureInvariant);

      /// <summary>
      /// DFAから作成
      /// </summary>
      /// <param name="dfa">作成元となるDFA</param>
      /// <returns>作成できない場合はnull</returns>
      public static FirmwareVersion NewFromDFA(DFA dfa)
      {
         // A missing payload or an error code that PLC rejects returns null before any text is
         // built.
         if (dfa?.Data == null || !PLC.IsErrorCodeValid(dfa.ErrorCode))
         {
            return null;
         }   

         var sb = new StringBuilder(dfa.Data.Count + 2);
         foreach (var b in dfa.Data)
         {
            // Only printable ASCII from space to tilde is allowed; any other byte rejects the
            // whole response instead of being skipped.
            if (b < ' ' || b > '~') // 範囲外は使用しないのでエラー処理
            {
               return null;
            }

            sb.Append((char)b);
         }

         var str = sb.ToString();
         var match = regexVersion_.Match(str);
         // Both date separators must be the same, so v3-2-YYYY-MM~DD is rejected, while -…- and
         // ~…~ are both accepted.
         if (match == null || !match.Success || match.Groups.Count < 8 || match.Groups[4].Value != match.Groups[6].Value)
         {
            return null;
         }

         int version = match.Groups[1].Value.ToIntOrMinusOne();
         int subVersion = match.Groups[2].Value.ToIntOrMinusOne();
         int year = match.Groups[3].Value.ToIntOrMinusOne();
         int month = match.Groups[5].Value.ToIntOrMinusOne();
         int day = match.Groups[7].Value.ToIntOrMinusOne(); ;
         // The date is packed as year*10000 + month*100 + day; a zero year, month or day, for
         // example month 00, gives -1, which makes IsOK false.
         int build = (year > 0 && month > 0 && day > 0) ? (year * 10000 + month * 100 + day) : -1;
         // The tilde separator marks an MB board; IsBeta is always false for versions built from a
         // DFA.
         bool isMB = (match.Groups[4].Value == "~");
         return new FirmwareVersion(version, subVersion, build, isMB, false);
      }
      //----------------------------------------------------------------------
      public override string ToString()
      {
         // If any of the three numbers is negative, it is shown as ? placeholders; for example, a
         // version of -1 prints as "v?." followed by the rest.
         if(!IsOK)
         {
            return string.Format("v{0}.{1}{2}{3}_{4}",
                                 (Version < 0)    ? "?"    : Version.ToString(),
                                 (Subversion < 0) ? "??"   : string.Format("{0:D2}", Subversion), // 01, 10みたいなサブバージョン
                                 (IsBeta)                              ? "Beta" : "",
                                 (IsMB)                                ? "MB"   : "",
                                 (Build < 0)      ? "????" : Build.ToString());
         }

         // Splits the packed YYYYMMDD build back into year, month and day by integer division and
         // remainder.
         int year = Build / 10000;
         int month = Build % 10000 / 100;
         int day = Build % 100;
         // A build that does not decode to a plausible date is printed as the raw number; for
         // example, 3.2 with build 12345 gives "v3.02_12345".
         if( !year.IsInInterval(2000, 9999) || !month.IsInInterval(1, 12) || !day.IsInInterval(1, 31))
         {
            return string.Format("v{0}.{1:D2}{2}{3}_{4}",
                                 Version, Subversion,
                                 (IsBeta) ? "Beta" : "",
                                 (IsMB)   ? "MB"   : "",
                                 Build);
         }

         // The sub version is always two digits and the date is dashed, giving "v3.02_YYYY-MM-DD",
         // with Beta and MB inserted before the underscore when they are set.
         return string.Format("v{0}.{1:D2}{2}{3}_{4}-{5:D2}-{6:D2}",
                              Version, Subversion,
                              (IsBeta) ? "Beta" : "",
                              (IsMB)   ? "MB"   : "",
                              year, month, day );
      }
   }
}
