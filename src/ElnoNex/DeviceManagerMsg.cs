/*
 * Static English/Japanese lookup tables for device-manager messages. They map
 * configuration-manager error codes to sentences, status strings to labels, and version flags to
 * labels, and two shared fallback texts cover an unknown error or status. The tables are built
 * once when the type is first used and are read directly by callers through their indexers or
 * TryGetValue. GetVersionString is the only method: it splits a combined version-flag value into
 * its set flags, looks up each flag's label and joins the labels into one string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using UTILS;

namespace ElnoNex
{
    public static class DeviceManagerMsg
    {
        /// <summary>
        /// Shared fallback texts. Nothing in this class selects them, so a caller whose lookup in
        /// the tables below fails must choose them itself.
        /// </summary>
        public readonly static EnJpText textUnknownError = new EnJpText("Unknown Error", "不明なエラー");
        public readonly static EnJpText textUnknownStatus = new EnJpText("Unknown Status", "不明なステータス");

        /// <summary>
        /// Keys 0 through 54 each map to a sentence, and 99999 maps to a removed device. Reading
        /// any other key with the indexer throws KeyNotFoundException, while TryGetValue returns
        /// false. Keys 25 and 26 carry the same text. Many English texts end in a space, so joining
        /// several of them needs no extra separator.
        /// </summary>
        public readonly static Dictionary<UInt32, EnJpText> ConfigManagerErrorCodeMessage = new Dictionary<UInt32, EnJpText>
        {
            { 0, new EnJpText("This device is working properly. ", "このデバイスは正常に動作しています") },
            { 1, new EnJpText("This device is not configured correctly. ", "このデバイスは正しく設定されていません。") },
            { 2, new EnJpText("Windows cannot load the driver for this device. ", "Windowsはこのデバイスのドライバを読み込めません。") },
            { 3, new EnJpText("The driver for this device might be corrupted, or your system may be running low on memory or other resources. ", "このデバイスのドライバが破損しているか、メモリやその他のリソースが不足している可能性があります。") },
            { 4, new EnJpText("This device is not working properly. One of its drivers or your registry might be corrupted. ", "このデバイスは正常に動作していません。 ドライバまたはレジストリの1つが壊れている可能性があります。") },
            { 5, new EnJpText("The driver for this device needs a resource that Windows cannot manage. ", "このデバイスのドライバには、Windowsが管理できないリソースが必要です。") },
            { 6, new EnJpText("The boot configuration for this device conflicts with other devices. ", "このデバイスのブート設定は他のデバイスと競合します。") },
            { 7, new EnJpText("Cannot filter. ", "フィルターできません。") },
            { 8, new EnJpText("The driver loader for the device is missing. ", "デバイスのドライバローダがありません。") },
            { 9, new EnJpText("This device is not working properly because the controlling firmware is reporting the resources for the device incorrectly. ", "制御ファームウェアがデバイスのリソースを誤って報告しているため、このデバイスは正常に動作していません。") },
            { 10, new EnJpText("This device cannot start. ", "このデバイスは起動できません。") },
            { 11, new EnJpText("This device failed. ", "このデバイスは故障しました。") },
            { 12, new EnJpText("This device cannot find enough free resources that it can use. ", "このデバイスは、使用できる十分な空きリソースを見つけることができません。") },
            { 13, new EnJpText("Windows cannot verify this device's resources. ", "Windowsはこのデバイスのリソースを確認できません。") },
            { 14, new EnJpText("This device cannot work properly until you restart your computer. ", "このデバイスは、コンピュータを再起動するまで正常に動作しません。") },
            { 15, new EnJpText("This device is not working properly because there is probably a re-enumeration problem. ", "おそらく再列挙の問題があるため、このデバイスは正しく動作していません。") },
            { 16, new EnJpText("Windows cannot identify all the resources this device uses. ", "Windowsは、このデバイスが使用するすべてのリソースを識別することはできません。") },
            { 17, new EnJpText("This device is asking for an unknown resource type. ", "このデバイスは、未知のリソースタイプを要求しています。") },
            { 18, new EnJpText("Reinstall the drivers for this device. ", "このデバイスのドライバを再インストールします。") },
            { 19, new EnJpText("Failure using the VxD loader. ", "VxDローダーによる障害。") },
            { 20, new EnJpText("Your registry might be corrupted. ", "レジストリが壊れている可能性があります。") },
            { 21, new EnJpText("System failure: Try changing the driver for this device. If that does not work, see your hardware documentation. Windows is removing this device. ", "システム障害：このデバイスのドライバを変更してみてください。 それでも問題が解決しない場合は、ハードウェアのマニュアルを参照してください。 Windowsはこのデバイスを削除しています。") },
            { 22, new EnJpText("This device is disabled. ", "このデバイスは無効です。") },
            { 23, new EnJpText("System failure: Try changing the driver for this device. If that doesn't work, see your hardware documentation. ", "システム障害：このデバイスのドライバを変更してみてください。 それでも問題が解決しない場合は、ハードウェアのマニュアルを参照してください。") },
            { 24, new EnJpText("This device is not present, is not working properly, or does not have all its drivers installed. ", "このデバイスが存在しないか、正常に動作していないか、またはすべてのドライバがインストールされていません。") },
            { 25, new EnJpText("Windows is still setting up this device. ", "Windowsはまだこのデバイスを設定しています。") },
            { 26, new EnJpText("Windows is still setting up this device. ", "Windowsはまだこのデバイスを設定しています。") },
            { 27, new EnJpText("This device does not have valid log configuration. ", "このデバイスに有効なログ設定がありません。") },
            { 28, new EnJpText("The drivers for this device are not installed. ", "このデバイスのドライバはインストールされていません。") },
            { 29, new EnJpText("Device is disabled. The device firmware did not provide the required resources.", "デバイスは無効です。 デバイスファームウェアは必要なリソースを提供しませんでした。") },
            { 30, new EnJpText("This device is using an Interrupt Request (IRQ) resource that another device is using. ", "このデバイスは、別のデバイスが使用している割り込み要求（IRQ）リソースを使用しています。") },
            { 31, new EnJpText("Device is not working properly. Windows cannot load the required device drivers.", "デバイスが正常に動作していません。 Windowsは必要なデバイスドライバをロードできません。") },
            { 32, new EnJpText("A driver (service) for this device has been disabled.", "このデバイスのドライバ（サービス）が無効になっています。") },
            { 33, new EnJpText("Windows cannot determinewhich resources are required for this device. ", "Windowsは、このデバイスに必要なリソースを特定できません。") },
            { 34, new EnJpText("Windows cannot determine the settings for this device", "Windowsはこのデバイスの設定を判別できません") },
            { 35, new EnJpText("Your computer's system firmware does not include enough information to properly configure and use this device.", "お使いのコンピュータのシステムファームウェアには、このデバイスを適切に設定して使用するための十分な情報が含まれていません。") },
            { 36, new EnJpText("This device is requesting a PCI interrupt but is configured for an ISA interrupt (or vice versa).", "このデバイスはPCI割り込みを要求していますが、ISA割り込み用に構成されています（またはその逆）。") },
            { 37, new EnJpText("Windows cannot initialize the device driver for this hardware.", "Windowsはこのハードウェアのデバイスドライバを初期化できません。") },
            { 38, new EnJpText("Windows cannot load the device driver for this hardware because a previous instance of the device driver is still in memory.", "デバイスドライバの以前のインスタンスがメモリに残っているため、Windowsはこのハードウェアのデバイスドライバをロードできません。") },
            { 39, new EnJpText("Windows cannot load the device driver for this hardware. The driver may be corrupted or missing.", "Windowsはこのハードウェアのデバイスドライバをロードできません。ドライバが破損しているか紛失している可能性があります。") },
            { 40, new EnJpText("Windows cannot access this hardware because its service key information in the registry is missing or recorded incorrectly.", "レジストリ内のサービスキー情報が失われているか、または誤って記録されているため、Windowsはこのハードウェアにアクセスできません。") },
            { 41, new EnJpText("Windows successfully loaded the device driver for this hardware but cannot find the hardware device. ", "Windowsはこのハードウェアのデバイスドライバを正常にロードしましたが、ハードウェアデバイスは見つかりませんでした。") },
            { 42, new EnJpText("Windows cannot load the device driver for this hardware because there is a duplicate device already running in the system.", "システムに既に重複しているデバイスが存在するため、Windowsはこのハードウェア用のデバイスドライバをロードできません。") },
            { 43, new EnJpText("Windows has stopped this device because it has reported problems.", "問題が報告されたため、Windowsはこのデバイスを停止しました。") },
            { 44, new EnJpText("An application or service has shut down this hardware device. ", "アプリケーションまたはサービスがこのハードウェアデバイスをシャットダウンしました。") },
            { 45, new EnJpText("Currently, this hardware device is not connected to the computer.", "現在、このハードウェアデバイスはコンピュータに接続されていません。") },
            { 46, new EnJpText("Windows cannot gain access to this hardware device because the operating system is in the processof shutting down.", "オペレーティングシステムがプロセスをシャットダウンしているため、Windowsはこのハードウェアデバイスにアクセスできません。") },
            { 47, new EnJpText("Windows cannot use this hardware device because it has been prepared for safe removal, but it has not been removed from the computer. ", "このハードウェアデバイスは安全な取り外しの準備が整っていますが、コンピュータから取り外されていないため、使用できません。") },
            { 48, new EnJpText("The software for this device has been blocked from starting because it is known to have problems with Windows. ", "このデバイスのソフトウェアは、Windowsに問題があることが判明しているため、起動がブロックされています。") },
            { 49, new EnJpText("Windows cannot start new hardware devices because the system hive is too large (exceeds the Registry Size Limit).", "システムのハイブが大きすぎる（レジストリサイズ制限を超えている）ため、Windowsは新しいハードウェアデバイスを起動できません。") },
            { 50, new EnJpText("Windows cannot apply all of the properties for this device.", "Windowsは、このデバイスのすべてのプロパティを適用することはできません。") },
            { 51, new EnJpText("This device is currently waiting on another device or set of devices to start.", "このデバイスは現在、別のデバイスまたは一連のデバイスが起動するのを待っています。") },
            { 52, new EnJpText("Windows cannot verify the digital signature for the drivers required for this device. ", "Windowsはこのデバイスに必要なドライバのデジタル署名を確認できません。") },
            { 53, new EnJpText("This device has been reserved for use by the Windows kernel debugger for the duration of this boot session. ", "このデバイスは、このブートセッションの間、Windowsカーネルデバッガで使用するために予約されています。") },
            { 54, new EnJpText("This device has failed and is undergoing a reset. ", "このデバイスは故障し、リセットを受けています。") },
            {  99999, new EnJpText("This device has been removed.", "このデバイスは削除されました。") }
        };

        /// <summary>
        /// Thirteen entries under the default string comparer, which is ordinal and case-sensitive.
        /// "ok" does not find "OK", and the "Lost Comm " key includes its trailing space, so "Lost
        /// Comm" without it is not found.
        /// </summary>
        public static readonly Dictionary<string, EnJpText> StatusMessage = new Dictionary<string, EnJpText>
        {   
            { "OK", new EnJpText("OK", "OK") },       
            { "Error", new EnJpText("Error", "エラー") },
            { "Degraded", new EnJpText("Degraded", "劣化した") },
            { "Unknown", new EnJpText("Unknown", "未知の") },
            { "Pred Fail", new EnJpText("Pred Fail", "Pred失敗") },
            { "Starting", new EnJpText("Starting", "起動") },
            { "Stopping", new EnJpText("Stopping", "停止中") },
            { "Service", new EnJpText("Service", "サービス") },
            { "Stressed", new EnJpText("Stressed", "ストレス") },
            { "NonRecover", new EnJpText("NonRecover", "ノンリカバリ") },
            { "No Contact", new EnJpText("No Contact", "接触無し") },
            { "Lost Comm ", new EnJpText("Lost Comm ", "失われた通信") },
            { "Removed", new EnJpText("Removed", "削除済み") }
        };

        /// <summary>
        /// Each member is a single bit from 0x01 to 0x20, so they combine; OK | BETA is 0x0A. There
        /// is no zero member, so a value of 0 names no flag and GetVersionString returns an empty
        /// string for it.
        /// </summary>
        [Flags] public enum VersionMessageFlag
        {
            UNKOWN       = 0x01,
            OK           = 0x02,
            NOTSUPPORTED = 0x04,
            BETA         = 0x08,
            NOMONITOR    = 0x010,
            MB           = 0x020
        }
        /// <summary>
        /// Holds one entry for each of the six defined flags, so any single defined bit can be
        /// looked up. Combined values and undefined bits have no entry of their own.
        /// </summary>
        public readonly static Dictionary<VersionMessageFlag, EnJpText> VersionFlagMessage = new Dictionary<VersionMessageFlag, EnJpText>
        {
            { VersionMessageFlag.UNKOWN, new EnJpText("Unknown", "不明なバージョン") },
            { VersionMessageFlag.OK, new EnJpText("OK", "OK") },
            { VersionMessageFlag.NOTSUPPORTED, new EnJpText("Not Supported Version", "サポートされていないバージョン") },
            { VersionMessageFlag.BETA, new EnJpText("Beta", "ベータ") },
            { VersionMessageFlag.NOMONITOR, new EnJpText("No Monitoring", "監視なし") },
            { VersionMessageFlag.MB, new EnJpText("MB", "MB") },
        };

        /// <summary>
        /// Builds the result from the flags that Utils.GetSetFlags yields, in the order it yields
        /// them. OK | BETA with ", " gives the Text of the OK entry and the Beta entry joined by ",
        /// ".
        /// </summary>
        public static string GetVersionString(VersionMessageFlag vmf, string separator)
        {
            // 7 is only the starting capacity; the list grows if more flags are yielded.
            List<string> parts = new List<string>(7);
            foreach (VersionMessageFlag flag in Utils.GetSetFlags(vmf))
            {
                // The indexer throws KeyNotFoundException for any flag without an entry, for
                // example a bit 0x40 if GetSetFlags yields it.
                parts.Add(VersionFlagMessage[flag].Text);
            }

            // With no flags set, the method returns an empty string, never null.
            if (parts.Count < 1)
                return "";

            return string.Join(separator, parts);
        }

    }
}
