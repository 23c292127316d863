/*
 * Holds what is known about one device, identified by an ID that is shared by its serial port and
 * its physical disk, together with values from live monitoring. The internal setters are filled in
 * by other code in the assembly. The *Text properties turn the stored status strings and error
 * codes into messages through DeviceManagerMsg, and fall back to an unknown-status or
 * unknown-error text. The Monitor* properties compare this object with DeviceManager.DFCom's
 * current device, so connection state applies only to the device that connection refers to. The
 * device counts as connected when either its serial port or its disk is seen.
 */
using System;
using System.Collections.Generic;

namespace ElnoNex
{
   //==============================================================================
   /// <summary>デバイスの情報群</summary>
   public class DeviceData : IDeviceDataReadOnly
   {
      //----------------------------------------------------------------------
      /// <summary>シリアルポートとドライブの共通ID</summary>
      public string ID { get; private set; }
      /// <summary>シリアルポートのシステム名</summary>
      /// <remarks>COM1, COM2とか</remarks>
      public string SerialPortName { get; internal set; }
      /// <summary>シリアルポートに問題がないかの状態</summary>
      public string SerialPortStatus { get; internal set; }
      /// <summary>
      /// シリアルポートに問題がないかの状態のテキスト
      /// </summary>
      public string SerialPortStatusText
      {
         get
         {
            // A null or empty status skips the lookup; the fallback below covers both that case
            // and any status string that has no entry in the map.
            if (!string.IsNullOrEmpty(SerialPortStatus) && DeviceManagerMsg.StatusMessage.TryGetValue(SerialPortStatus, out UTILS.EnJpText m))
            {
               return m.Text;
            }

            return DeviceManagerMsg.textUnknownStatus.Text;
         }
      }
      /// <summary>シリアルポートに問題がないかの状態・OK判定用</summary>
      public bool IsSerialPortStatusOK { get; internal set; }
      /// <summary>シリアルポートが面倒を起こしているかどうか(エラー番号)</summary>
      /// <remarks>0なら問題なし</remarks>
      public uint SerialPortConfigManagerErrorCode { get; internal set; }

      /// <summary>
      /// エラー番号に対応するエラー文章
      /// </summary>
      public string SerialPortConfigManagerErrorCodeText
      {
         get
         {
            // Any code without an entry in the map, including an unlisted nonzero code, yields the
            // generic unknown-error text.
            if (DeviceManagerMsg.ConfigManagerErrorCodeMessage.TryGetValue(SerialPortConfigManagerErrorCode, out UTILS.EnJpText m))
            {
               return m.Text;
            }

            return DeviceManagerMsg.textUnknownError.Text;
         }
      }

      /// <summary>シリアルポートの状態が問題ない状態だけでなく、認識しているシリアルポートが有効
      /// 接続切断されていない状態かどうか</summary>
      public bool IsSerialPortReadyToUse
      {
         get
         {
            // Unlike IsDiskReadyToUse, this does not look at SerialPortConfigManagerErrorCode; it
            // needs only the connected flag, an OK status and a nonempty port name.
            return IsSerialPortConnected &&
                   IsSerialPortStatusOK &&
                   !string.IsNullOrEmpty(SerialPortName);
         }
      }
      /// <summary>シリアルポートが接続されているかどうか</summary>
      /// <remarks>非接続状態でも認識できるのでステータスをチェック</remarks>
      public bool IsSerialPortConnected { get; internal set; }
      /// <summary>
      /// SmartPLCに関連があるシリアルポートかどうか
      /// </summary>
      public bool IsSmartPLCSerialPort { get; internal set; }
      /// <summary>
      /// Set once in the constructor from the ID prefix, so the private setter never changes it
      /// afterwards.
      /// </summary>
      public bool IsCB_LPC54606 { get; private set; } = false;

      public FirmwareVersion MonitorReportedFirmware { get; internal set; } // デバイスから得られたファームバージョン情報
      public string MonitorReportedFirmwareText { get; internal set; } // デバイスから得られたファームバージョン情報テキスト

      // このデバイスのシリアルポートと接続中かどうか
      public bool MonitorIsSerialPortOpen { get { return (this == DeviceManager.DFCom?.Device && DeviceManager.DFCom.IsConnected); } }

      /// <summary>
      /// 上記接続中で互換なFWならばtrue
      /// </summary>
      public bool MonitorIsActiveConnectionToSmartPLC
      {
         get
         {
            // The null-conditional makes the comparison false when there is no DFCom, so
            // IsConnected is read only when DFCom exists and refers to this object.
            if(this == DeviceManager.DFCom?.Device && DeviceManager.DFCom.IsConnected)
            {
               // A connection without any reported firmware counts as inactive; otherwise the
               // firmware's version check decides.
               return (MonitorReportedFirmware?.IsCommunicationReady ?? false);
            }
            return false;
         }
      }
      public DeviceMonitorStatus MonitorStatus { get; internal set; }         // デバイスの状態
      public uint MonitorScanNumber { get; internal set; }                    // スキャン経過回数
      public ulong MonitorMicroSecondsFromStart { get; internal set; }        // MCUリセットから経過したマイクロ秒
      /// <summary>
      /// MonitorAverageScanTimeText divides this by 1000 and formats it with one decimal using the
      /// current culture; 1240 becomes "1.2ms" and 12345 becomes "12.3ms".
      /// </summary>
      public uint MonitorAverageScanTimeInMicroSeconds { get; internal set; } // 平均周期時間(単位μ秒)
      // 平均周期時間の表示用テキスト X.Xms とか
      public string MonitorAverageScanTimeText { get { return $"{(MonitorAverageScanTimeInMicroSeconds / 1000.0):N1}ms"; } }

      /// <summary>
      /// 周期処理の結果・通信エラーの場合はPLCErrorCode.ExecutionOrder_CommError
      /// </summary>
      public PLCErrorCode MonitorPlcErrorCode { get; internal set; }

      /// <summary>
      /// モニター用テキスト
      /// </summary>
      public string MonitorPlcErrorCodeDisplay { get { return PLC.GetErrorDisplayText(MonitorPlcErrorCode); } }

      /// <summary>
      /// モニター用テキスト
      /// </summary>
      public string MonitorPlcErrorCodeMessage { get { return PLC.GetErrorMessage(MonitorPlcErrorCode).Text; } }

      /// <summary>
      /// Only the exact OK code counts; a communication-error code also makes this false.
      /// </summary>
      public bool MonitorPlcIsOK { get { return (MonitorPlcErrorCode == PLCErrorCode.OK); } }

      /// <summary>ディスクのPnP情報からのDeviceID</summary>
      /// <remarks>
      /// ディスク全体を示す物理ドライブ(例えば\\.\\PHYSICALDRIVE0)
      /// から始まる文字列で、パーティションを特定するものではないので注意
      /// </remarks>
      public string DiskID { get; internal set; }
      /// <summary>物理ディスクに存在する論理ディスクの情報群</summary>
      public List<LogicalDiskInfo> LogicalDisks { get; internal set; } = null;
      /// <summary>SmartPLC_NN.binらしきファイル情報</summary>
      public List<FirmwareFileInfo> BinFiles { get; internal set; } = null;
      /// <summary>物理ディスクに問題がないかの状態</summary>
      public string DiskStatus { get; internal set; }
      /// <summary>物理ディスクに問題がないかの状態のテキスト</summary>
      public string DiskStatusText
      {
         get
         {
            if (!string.IsNullOrEmpty(DiskStatus) && DeviceManagerMsg.StatusMessage.TryGetValue(DiskStatus, out UTILS.EnJpText m))
            {
               return m.Text;
            }

            return DeviceManagerMsg.textUnknownStatus.Text;
         }
      }
      /// <summary>物理ディスクに問題がないかの状態　OK判定用</summary>
      public bool IsDiskStatusOK { get; internal set; }
      /// <summary>物理ディスクが面倒を起こしているかどうか(エラー番号)</summary>
      /// <remarks>0なら問題なし</remarks>
      public uint DiskConfigManagerErrorCode { get; internal set; }
      /// <summary>
      /// エラー番号に対応するエラー文章
      /// </summary>
      public string DiskConfigManagerErrorCodeText
      {
         get
         {
            if (DeviceManagerMsg.ConfigManagerErrorCodeMessage.TryGetValue(DiskConfigManagerErrorCode, out UTILS.EnJpText m))
            {
               return m.Text;
            }

            return DeviceManagerMsg.textUnknownError.Text;
         }
      }
      /// <summary>物理ディスクの状態が問題ない状態だけでなく、認識している物理ディスクが有効
      /// 接続切断されていない状態かどうか</summary>
      public bool IsDiskReadyToUse
      {
         get
         {
            // All four conditions must hold, so a disk that is connected and has an OK status
            // still counts as not ready while its error code is nonzero.
            return IsDiskConnected &&
                   DiskConfigManagerErrorCode == 0 &&
                   IsDiskStatusOK &&
                   !string.IsNullOrEmpty(DiskID);
         }
      }
      /// <summary>物理ディスクが接続されているかどうか</summary>
      /// <remarks>非接続状態でも認識できるのでステータスをチェック</remarks>
      public bool IsDiskConnected { get; internal set; } = false;
      /// <summary>
      /// SmartPLCに関連がある物理ディスクならパーティション番号を返す
      /// </summary>
      public string SmartPLCDisk { get; internal set; } = null;

      /// <summary>
      /// SmartPLCに関連がある物理ディスクかどうか
      /// </summary>
      public bool IsSmartPLCDisk { get { return !string.IsNullOrEmpty(SmartPLCDisk); } }

      /// <summary>このデバイスがシリアルポートやドライブ双方認識していない場合はfalse</summary>
      public bool IsDeviceConnected { get { return (IsSerialPortConnected || IsDiskConnected); } }

      //----------------------------------------------------------------------
      /// <summary>コンストラクタ</summary>
      public DeviceData(string id)
      {
         // The ID is fixed at construction and is the key that joins the serial port and disk
         // information.
         ID = id;
         // A null ID yields false because of the ?? fallback; otherwise it is true only when the
         // ID begins with "F170".
         IsCB_LPC54606 = id?.StartsWith("F170") ?? false;
      }
      public override string ToString()
      {
         // Produces DD[id]{port, disk}; a port or disk that is null shows as empty between the
         // commas.
         return string.Format("DD[{0}]{{{1}, {2}}}", ID, SerialPortName, DiskID);
      }
   }
}
