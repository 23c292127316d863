/*
 * Builds log records for device-manager events. Each record holds a severity, a few identifying
 * device values, English/Japanese brief and detail texts, the calling member and line, a local
 * timestamp, and a sequence number from a counter shared by all instances. The static factories
 * Info, CommInfo, Warning, Error and Exception all call the one constructor. They pass on the
 * compiler-filled caller parameters, so the record names the code that called the factory rather
 * than the factory itself. Exception turns an exception into a one-line brief and a multi-line
 * detail. ToString renders a record as one comma-separated line.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;

using UTILS;

namespace ElnoNex
{
    public class DeviceManagerLog
    {
        /// <summary>
        /// Holds its own values for four device properties, read when the log is made, so later
        /// reassignment of the device's properties does not change an existing record.
        /// </summary>
        public class BasicDeviceInfo
        {
            public string ID              { get; private set; }
            public string SerialPortName  { get; private set; }
            public string FirmwareText    { get; private set; }
            public string SmartPLCDisk    { get; private set; }

            public BasicDeviceInfo(IDeviceDataReadOnly device)
            {
                // A null device leaves all four properties null, and ToString then yields only the
                // separators.
                if (device == null)
                    return;

                ID              = device.ID;
                SerialPortName  = device.SerialPortName;
                // Prefers the monitor-reported text. If that is null or empty, it falls back to
                // the name of the first bin file, and it is null when BinFiles is null or has no
                // entries.
                FirmwareText    = string.IsNullOrEmpty(device.MonitorReportedFirmwareText) ? (device.BinFiles == null || device.BinFiles.Count < 1 ? null : device.BinFiles[0].Name) : device.MonitorReportedFirmwareText;
                SmartPLCDisk    = device.SmartPLCDisk;
            }

            public override string ToString()
            {
                // The order is ID, port, disk, firmware, and null parts become empty; for example,
                // ID "D1" on "COM3" with no disk or firmware gives "D1, COM3, , ".
                return ID + Separator + SerialPortName + Separator + SmartPLCDisk + Separator + FirmwareText;
            }
        }

        /// <summary>
        /// Although these are combinable flags, the constructor stores only INFO, COMM_INFO or
        /// WARNING as given and everything else as ERROR.
        /// </summary>
        [Flags] public enum DeviceManagerLogType
        {
            NONE      = 0x00, 
            ERROR     = 0x01,
            WARNING   = 0x02,
            INFO      = 0x04,
            COMM_INFO = 0x08,
            ALL       = ERROR | WARNING | INFO | COMM_INFO
        }
        public const string Separator = ", ";
        public EnJpText TextBrief      { get; }
        public EnJpText? TextDetail    { get; }
        public DeviceManagerLogType Type    { get; private set; }
        public BasicDeviceInfo DeviceData   { get; private set; }
        public string CallerMember          { get; private set; }
        public int CallerLine               { get; private set; }
        public DateTime Time                { get; private set; }
        public UInt64    LogID              { get; private set; }

        /// <summary>
        /// Process-wide counter behind LogID. Because of the post-increment, the first record gets
        /// 0, the next 1, and so on.
        /// </summary>
        private static UInt32 netxID = 0;

        public const string TimeFormat = "HH:mm:ss.fff";

        /// <summary>
        /// member and line are filled in by the compiler at the call site unless the caller passes
        /// them explicitly.
        /// </summary>
        public DeviceManagerLog(DeviceManagerLogType type, IDeviceDataReadOnly deviceData, EnJpText messageBrief, EnJpText? messageDetail = null, [System.Runtime.CompilerServices.CallerMemberName] string member = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            TextBrief     = messageBrief;
            TextDetail    = messageDetail;
            // NONE, ALL or a combination such as WARNING | INFO does not equal any of the three
            // kept values, so it is recorded as ERROR.
            Type          = type == DeviceManagerLogType.INFO || type == DeviceManagerLogType.COMM_INFO || type == DeviceManagerLogType.WARNING ? type : DeviceManagerLogType.ERROR;
            DeviceData    = deviceData == null ? null : new BasicDeviceInfo(deviceData);
            CallerMember  = member;
            CallerLine    = line;
            Time          = DateTime.Now;
            LogID         = netxID++;
        }

        public static DeviceManagerLog Info(IDeviceDataReadOnly deviceData, EnJpText messageBrief, EnJpText? messageDetail = null, [System.Runtime.CompilerServices.CallerMemberName] string member = "",[System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            // The caller values are forwarded explicitly; without this, the attributes would
            // record "Info" and this line instead of the real caller.
            return new DeviceManagerLog(DeviceManagerLogType.INFO, deviceData, messageBrief: messageBrief, messageDetail: messageDetail, member: member, line: line);
        }

        public static DeviceManagerLog CommInfo(IDeviceDataReadOnly deviceData, EnJpText messageBrief, EnJpText? messageDetail = null, [System.Runtime.CompilerServices.CallerMemberName] string member = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            return new DeviceManagerLog(DeviceManagerLogType.COMM_INFO, deviceData, messageBrief: messageBrief, messageDetail: messageDetail, member: member, line: line);
        }

        public static DeviceManagerLog Exception(IDeviceDataReadOnly deviceData, Exception e, EnJpText? AdditionalInfo = null, [System.Runtime.CompilerServices.CallerMemberName] string member = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            EnJpText brief;
            EnJpText? detail = null;
            if (e == null)
            {
                // With no exception to describe, the brief names the caller as member#line and the
                // detail is just AdditionalInfo, which may be null.
                brief  = new EnJpText($"Exception is null. {member}#{line}", $"例外はnullです。{member}#{line}");
                detail = AdditionalInfo;
            }
            else
            {
                var ae = e as AggregateException;
                if (ae != null)
                    e = ae.Flatten();
                StringBuilder sb_detail_EN = new StringBuilder();
                var message    = e.Message?.TrimEnd();
                var shortLine  = message == null ? null : Utils.GetLine1(message);
                // True when the first line is shorter than the trimmed message, meaning more text
                // follows. If GetLine1 returns "Timeout" for "Timeout\nport closed", the brief
                // reads "Timeout..." and the full message goes into the detail. A null message
                // makes both lengths 0 and the flag false.
                bool line1Only = (shortLine?.Length ?? 0) < (message?.Length ?? 0);
                if (line1Only)
                {
                    shortLine += "...";
                }

                if (!string.IsNullOrEmpty(AdditionalInfo?.EN))
                {
                    sb_detail_EN.AppendLine($"AdditionalInfo: {AdditionalInfo?.EN}");
                }
                sb_detail_EN.AppendLine($"Type: {e.GetType()?.FullName}");
                if (line1Only)
                    sb_detail_EN.AppendLine($"Message: {message}");
                sb_detail_EN.AppendLine($"Source: {e.Source}");
                // X8 prints all 32 bits as eight uppercase hex digits, so an HResult of -1 appears
                // as 0xFFFFFFFF.
                sb_detail_EN.AppendLine($"HResult: 0x{e.HResult.ToString("X8")}");

                // The Japanese detail repeats the English one line for line, with the same values
                // and the same conditions.
                StringBuilder sb_detail_JP = new StringBuilder();
                if (!string.IsNullOrEmpty(AdditionalInfo?.EN))
                {
                    sb_detail_JP.AppendLine($"追加情報: {AdditionalInfo?.EN}");
                }
                sb_detail_JP.AppendLine($"タイプ：{e.GetType()?.FullName}");
                if (line1Only)
                    sb_detail_JP.AppendLine($"メッセージ: {message}");
                sb_detail_JP.AppendLine($"ソース：{e.Source}");
                sb_detail_JP.AppendLine($"HResult: 0x{e.HResult.ToString("X8")}");

                brief  = new EnJpText($"Exception: {shortLine}", $"例外: {shortLine}");
                detail = new EnJpText(sb_detail_EN.ToString(), sb_detail_JP.ToString());
            }

            return new DeviceManagerLog(type: DeviceManagerLogType.ERROR, 
                                        deviceData: deviceData, 
                                        messageBrief: brief, 
                                        messageDetail: detail, 
                                        member: member, 
                                        line: line);
        }

        public static DeviceManagerLog Error(IDeviceDataReadOnly deviceData, EnJpText messageBrief, EnJpText? messageDetail = null, [System.Runtime.CompilerServices.CallerMemberName] string member = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            return new DeviceManagerLog(type: DeviceManagerLogType.ERROR, deviceData: deviceData, messageBrief: messageBrief, messageDetail: messageDetail, member: member, line: line);
        }
        public static DeviceManagerLog Warning(IDeviceDataReadOnly deviceData, EnJpText messageBrief, EnJpText? messageDetail = null, [System.Runtime.CompilerServices.CallerMemberName] string member = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            return new DeviceManagerLog(type: DeviceManagerLogType.WARNING, deviceData: deviceData, messageBrief: messageBrief, messageDetail: messageDetail, member: member, line: line);
        }

        public override string ToString()
        {
            // Example: "#00042, 13:05:09.123, ERR, D1, COM3, , , Connect, 120, text". D5 pads the
            // ID to at least five digits. INFO and COMM_INFO both print INF. A null DeviceData
            // leaves an empty field. Only the English brief is included.
            return $"#{LogID:D5}" + Separator + Time.ToString(TimeFormat) + Separator + (Type == DeviceManagerLogType.ERROR ? "ERR" : Type == DeviceManagerLogType.WARNING ? "WRN" : "INF") + Separator + DeviceData + Separator + CallerMember + Separator + CallerLine + Separator + TextBrief.EN;
        }
    }

}
