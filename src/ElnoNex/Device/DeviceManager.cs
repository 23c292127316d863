/*
 * Keeps a shared table of smartPLC devices and watches the one device the user selects. The table
 * is filled by a timed scan: WMI on Windows, plus one optional device described in the settings. A
 * first call to GetDeviceData, or any non-null selection, starts two one-shot timers that re-arm
 * themselves. The scan timer rebuilds the table through UpdateDeviceList and MergeDeviceList. The
 * poll timer sends FC0 until the firmware answer allows communication, and after that sends FC1
 * for the scan number and microsecond counter. Response callbacks and DFC events update the
 * selected device's monitor fields and raise StaticPropertyChanged for SelectedDevice; Padlock
 * guards the table and scanLock_ serializes scans.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;

namespace ElnoNex
{
   using UTILS;

   //==============================================================================
   /// <summary>
   /// smartPLCデバイスの管理: デバイス(シリアルポートとUSBディスク)の検出、選択したデバイスとのDFC接続、
   /// FW(FC0)とスキャン番号(FC1)のポーリング、要求キュー、ログ、リセット(FC9)
   /// </summary>
   /// <remarks>
   /// Windows: デバイスはWMIで検出 (Win32_PnPEntity のCOMポート、USB Win32_DiskDrive → Win32_DiskPartition → Win32_LogicalDisk)。
   /// シリアルポートとディスクはUSBシリアル番号(共通ID)で結ぶ。
   /// 設定 SmartPLCSerialPort / SmartPLCDiskFolder / SmartPLCDeviceID で1台を追加できる(WMIのないMono/Linux用:
   /// ポートのパス、USBディスクの代わりのフォルダ、ID("F170"で始まればCB_LPC54606)。
   /// </remarks>
   public static class DeviceManager
   {
      //----------------------------------------------------------------------
      public static event PropertyChangedEventHandler StaticPropertyChanged;
      /// <summary>デバイス一覧が変わった</summary>
      public static event Action DeviceList_Updated;
      /// <summary>データを受信した</summary>
      public static event Action dataRx;
      /// <summary>データを送信した</summary>
      public static event Action dataTx;
      /// <summary>選択したデバイスからFWバージョンを受信した</summary>
      public static event Action FirmwareReceived;

      /// <summary>
      /// This ID is the table key of the settings device when SmartPLCDeviceID is blank.
      /// UpdateDeviceList adds the settings device only if no WMI device already has the same ID,
      /// so on a clash the WMI device wins.
      /// </summary>
      private const string SettingsDeviceIDDefault = "SETTINGS";
      /// <summary>FC1(スキャン番号)のポーリング周期</summary>
      private const int PollPeriodMs = 250;
      /// <summary>デバイス検出の周期</summary>
      private const int ScanPeriodMs = 3000;

      /// <summary>
      /// Guards devices_ and the one-time creation of the timers. MergeDeviceList holds it only
      /// while changing the table and writes its log lines after releasing it.
      /// </summary>
      public static object Padlock { get; } = new object();

      /// <summary>
      /// Created during type initialization. NewLogger forwards the logger's "Logs" change as a
      /// static property change, so bindings to Logs refresh.
      /// </summary>
      public static Logger<DeviceManagerLog> Logger { get; } = NewLogger();

      public static IReadOnlyList<DeviceManagerLog> Logs { get { return Logger.Logs; } }

      /// <summary>
      /// The one DFC that every request goes through. Its indication and disconnect handlers are
      /// attached once, in NewDFC.
      /// </summary>
      public static DFC DFCom { get; } = NewDFC();

      /// <summary>選択したデバイス。設定するとDFCでそのシリアルポートに接続する(nullで切断)</summary>
      public static DeviceData SelectedDevice
      {
         get { return selectedDevice_; }
         // Assigning the same connected device again does nothing. Assigning it while it is not
         // connected makes SelectDevice reconnect.
         set { SelectDevice(value); }
      }

      // made on first use: DeviceManager loads without WPF (Mono)
      public static RoutedUICommand StopTxRxAndDeselect { get { return DMCommands.StopTxRxAndDeselect; } }
      public static RoutedUICommand DoDeviceReset { get { return DMCommands.DoDeviceReset; } }
      public static RoutedUICommand OpenFileManager { get { return DMCommands.OpenFileManager; } }

      /// <summary>
      /// The fields of a nested static class are built when that class is first used, not when
      /// DeviceManager is initialized. Each label holds an English and a Japanese text joined by
      /// the U+001E character.
      /// </summary>
      private static class DMCommands
      {
         internal static readonly RoutedUICommand StopTxRxAndDeselect = new CMD("Stop communication and deselect the device\u001E通信を停止してデバイスの選択を解除", nameof(StopTxRxAndDeselect), typeof(DeviceManager));
         internal static readonly RoutedUICommand DoDeviceReset = new CMD("Reset the device\u001Eデバイスをリセット", nameof(DoDeviceReset), typeof(DeviceManager));
         internal static readonly RoutedUICommand OpenFileManager = new CMD("smartPLC file manager\u001EsmartPLCファイルマネージャ", nameof(OpenFileManager), typeof(DeviceManager));
      }

      //----------------------------------------------------------------------
      private static readonly Dictionary<string, DeviceData> devices_ = new Dictionary<string, DeviceData>();
      /// <summary>
      /// Read from timer threads and DFC callbacks without a lock. Every reader copies it into a
      /// local once, so its checks and its use see the same device.
      /// </summary>
      private static volatile DeviceData selectedDevice_ = null;
      /// <summary>
      /// Both timers stay null until StartDeviceMonitoring creates them. Each one fires once per
      /// Change call and is re-armed in the finally block of its tick, so ticks of the same timer
      /// never overlap.
      /// </summary>
      private static Timer scanTimer_ = null;
      private static Timer pollTimer_ = null;
      private static readonly object scanLock_ = new object();
      /// <summary>
      /// The time of the last FC0 request. Outside the OK states, PollSelectedDevice sends another
      /// FC0 only after more than 1000 ms have passed.
      /// </summary>
      private static DateTime lastFirmwareRequest_ = DateTime.MinValue;
      /// <summary>
      /// These hold the previous FC1 sample for the scan time average. They are reset to 0 on each
      /// selection, so the first answer after a connect only seeds them.
      /// </summary>
      private static uint lastScanNumber_ = 0;
      private static ulong lastMicroSeconds_ = 0;

      //----------------------------------------------------------------------
      /// <summary>検出したデバイス。最初の呼び出しで検出を始める</summary>
      public static IEnumerable<DeviceData> GetDeviceData()
      {
         // The first call also runs one scan synchronously, so even the first caller gets a filled
         // list.
         StartDeviceMonitoring();
         lock (Padlock)
         {
            // The copy is taken under Padlock, so the caller can enumerate it while scans change
            // devices_.
            return devices_.Values.ToList();
         }
      }

      /// <summary>デバイスを検出し直す。一覧が変わればDeviceList_Updated</summary>
      internal static void UpdateDeviceList()
      {
         // Serializes scans from the scan timer, from StartDeviceMonitoring and from any other
         // caller, so the WMI queries and the merge of two scans never interleave.
         lock (scanLock_)
         {
            List<DeviceData> found = new List<DeviceData>();
            // IsWindows is false under Mono even on Windows, so there only the settings device can
            // be found.
            if (IsWindows)
            {
               try
               {
                  found.AddRange(FindDevicesWMI());
               }
               catch (Exception ex)
               {
                  // After a failed query, found holds no WMI devices. The merge then marks every
                  // WMI device as disconnected and drops the ones that are not selected.
                  LogException(null, ex);
               }
            }
            DeviceData fromSettings = FindDeviceFromSettings();
            if (fromSettings != null && !found.Any(d => d.ID == fromSettings.ID))
            {
               found.Add(fromSettings);
            }

            // DeviceList_Updated is raised outside Padlock but still inside scanLock_, so a
            // handler that reads GetDeviceData does not block on the table lock.
            if (MergeDeviceList(found))
            {
               DeviceList_Updated?.Invoke();
            }
         }
      }

      /// <summary>FC9 DO_SYSTEM_RESET を選択したデバイスに送る</summary>
      public static void ResetDevice()
      {
         DeviceData dd = selectedDevice_;
         // The reset is sent only when the DFC is connected to the selected device itself;
         // otherwise only a warning is logged.
         if (dd == null || DFCom.Device != dd || !DFCom.IsConnected)
         {
            LogWarning(dd, MSG.DM_SEND_RESET_REQUEST.GetEnJpText(), new EnJpText("The device is not connected.", "デバイスが接続されていません。"));
            return;
         }

         LogInfo(dd, MSG.DM_SEND_RESET_REQUEST.GetEnJpText());
         // Moving the status out of the OK states makes PollSelectedDevice stop FC1 and send FC0
         // at most about once a second. The status becomes OK again only when Firmware_Received
         // gets an answer that allows communication.
         dd.MonitorStatus = DeviceMonitorStatus.DEVICE_RESET;
         DFCom.EnqueueRequestForDevice(DFRequestToSend.New(DFQ.NewDFQ(DataFrameFunctionCode.DO_SYSTEM_RESET), null), false);
         RaiseStaticPropertyChanged(nameof(SelectedDevice));
      }

      /// <summary>応答のエラーコード(PLCの実行状態)をデバイスに記録する</summary>
      public static void SetPLCErrorCode(IDeviceDataReadOnly dd, PLCErrorCode ec)
      {
         DeviceData d = dd as DeviceData;
         // Invalid codes and unchanged codes are ignored, so a run of identical answers writes one
         // log line per change. For example OK, then an error, then the same error, then OK gives
         // one error line followed by one info line.
         if (d == null || !PLC.IsErrorCodeValid(ec) || d.MonitorPlcErrorCode == ec)
         {
            return;   // file function and frame error codes are not the PLC's state
         }

         d.MonitorPlcErrorCode = ec;
         if (ec == PLCErrorCode.OK)
         {
            LogInfo(d, new EnJpText("PLC: " + PLC.GetErrorDisplayText(ec)), PLC.GetErrorMessage(ec));
         }
         else
         {
            LogError(d, new EnJpText("PLC: " + PLC.GetErrorDisplayText(ec)), PLC.GetErrorMessage(ec));
         }
         RaiseStaticPropertyChanged(nameof(SelectedDevice));
      }

      public static bool EnqueueRequestForDevice(DFRequestToSend rs)
      {
         // This public path passes true, while the monitor's own FC0, FC1 and FC9 requests pass
         // false.
         return DFCom.EnqueueRequestForDevice(rs, true);
      }

      public static IDeviceDataReadOnly EnqueueRequestsForDevice(List<DFRequestToSend> rsList)
      {
         return DFCom.EnqueueRequestsForDevice(rsList);
      }

      public static bool NoRequestsInQueueAndActuallySent(DFCResponseCallback matchCallback)
      {
         return DFCom.NoRequestsInQueueAndActuallySent(matchCallback);
      }

      public static bool NoRequestsWithTagInQueueAndActuallySent(object tag)
      {
         return DFCom.NoRequestsWithTagInQueueAndActuallySent(tag);
      }

      //----------------------------------------------------------------------
      public static void LogInfo(IDeviceDataReadOnly dd, EnJpText message, EnJpText? msg = null,
         [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
      {
         // The caller attributes fill member and line with the calling method and source line, so
         // each log entry records where it was written.
         Logger.Add(DeviceManagerLog.Info(dd, message, msg, member, line));
      }

      public static void LogWarning(IDeviceDataReadOnly dd, EnJpText message, EnJpText? msg = null,
         [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
      {
         Logger.Add(DeviceManagerLog.Warning(dd, message, msg, member, line));
      }

      public static void LogError(IDeviceDataReadOnly dd, EnJpText message, EnJpText? msg = null,
         [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
      {
         Logger.Add(DeviceManagerLog.Error(dd, message, msg, member, line));
      }

      public static void LogException(IDeviceDataReadOnly dd, Exception e, EnJpText? additionalInfo = null,
         [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
      {
         Logger.Add(DeviceManagerLog.Exception(dd, e, additionalInfo, member, line));
      }

      //----------------------------------------------------------------------
      private static Logger<DeviceManagerLog> NewLogger()
      {
         var logger = new Logger<DeviceManagerLog>();
         logger.PropertyChanged += (s, e) =>
         {
            if (e?.PropertyName == "Logs")
            {
               RaiseStaticPropertyChanged(nameof(Logs));
            }
         };
         return logger;
      }

      private static DFC NewDFC()
      {
         var dfc = new DFC();
         dfc.RxTxIndicationEvent += DFCom_RxTxIndicationEvent;
         dfc.DisconnectedEvent += DFCom_DisconnectedEvent;
         return dfc;
      }

      private static void RaiseStaticPropertyChanged(string name)
      {
         StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(name));
      }

      /// <summary>
      /// Under Mono the Mono.Runtime type exists, so Windows under Mono counts as not Windows and
      /// WMI is not used.
      /// </summary>
      private static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Type.GetType("Mono.Runtime") == null; } }

      private static void StartDeviceMonitoring()
      {
         lock (Padlock)
         {
            // The scanTimer_ check makes the creation below happen once, however many callers
            // arrive.
            if (scanTimer_ != null)
            {
               return;
            }
            // The scan timer is created stopped, so the first scan below runs on the calling
            // thread. It is armed only after that scan, while polling starts after 250 ms.
            scanTimer_ = new Timer(ScanTick, null, Timeout.Infinite, Timeout.Infinite);
            pollTimer_ = new Timer(PollTick, null, PollPeriodMs, Timeout.Infinite);
         }
         LogInfo(null, MSG.DM_STARTED.GetEnJpText());
         UpdateDeviceList();
         scanTimer_.Change(ScanPeriodMs, Timeout.Infinite);
      }

      private static void ScanTick(object state)
      {
         try
         {
            UpdateDeviceList();
         }
         finally
         {
            // The timer is re-armed even when the scan throws. A slow scan therefore delays the
            // next one instead of running alongside it.
            scanTimer_.Change(ScanPeriodMs, Timeout.Infinite);
         }
      }

      private static void SelectDevice(DeviceData dd)
      {
         if (dd != null)
         {
            StartDeviceMonitoring();
         }
         DeviceData old = selectedDevice_;
         // Returns early when both old and new are null, or when the same device is already
         // connected. Re-selecting the same device after its link dropped falls through, which
         // disconnects it and connects it again.
         if (dd == old && (dd == null || DFCom.Device == dd && DFCom.IsConnected))
         {
            return;
         }

         // The old device is disconnected before the new one is stored, so the DFC never carries
         // two devices.
         if (old != null)
         {
            DFCom.DisconnectDevice();
            old.MonitorStatus = DeviceMonitorStatus.SERIALPORT_IS_NOT_OPEN;
         }
         selectedDevice_ = dd;

         if (dd != null && dd.IsSerialPortReadyToUse)
         {
            // Clears the old firmware data and the FC1 samples, so values from an earlier
            // connection don't show or skew the average.
            dd.MonitorReportedFirmware = null;
            dd.MonitorReportedFirmwareText = null;
            lastFirmwareRequest_ = DateTime.MinValue;
            lastScanNumber_ = 0;
            lastMicroSeconds_ = 0;
            // After a successful connect the status stays DEVICE_NO_MONITOR until
            // Firmware_Received judges the first FC0 answer.
            if (DFCom.ConnectToDevice(dd))
            {
               dd.MonitorStatus = DeviceMonitorStatus.DEVICE_NO_MONITOR;
               RequestFirmware(dd);
            }
            else
            {
               dd.MonitorStatus = DeviceMonitorStatus.SERIALPORT_IS_NOT_OPEN;
            }
         }
         else if (dd != null)
         {
            dd.MonitorStatus = DeviceMonitorStatus.SERIALPORT_IS_NOT_OPEN;
         }

         // Raised for every change of selection, deselection (null) included.
         RaiseStaticPropertyChanged(nameof(SelectedDevice));
      }

      private static void PollTick(object state)
      {
         try
         {
            PollSelectedDevice();
         }
         finally
         {
            pollTimer_.Change(PollPeriodMs, Timeout.Infinite);   // one tick at a time, even while DFC is busy connecting
         }
      }

      private static void PollSelectedDevice()
      {
         DeviceData dd = selectedDevice_;
         // ComState must be exactly CONNECTED; a link that is still connecting is skipped until a
         // later tick.
         if (dd == null || DFCom.Device != dd || DFCom.ComState != DFC.ComTaskCommunicationState.CONNECTED)
         {
            return;
         }

         if (dd.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK || dd.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK_WITH_PROBLEMS)
         {
            // At most one FC1 with this callback is pending at a time. With a 250 ms tick, a slow
            // link waits for its answer instead of piling requests up.
            if (DFCom.NoRequestsInQueueAndActuallySent(ScanNumber_Received))
            {
               DFCom.EnqueueRequestForDevice(DFRequestToSend.New(DFQ.NewDFQ(DataFrameFunctionCode.SCAN_NUMBER_AND_PULSES), ScanNumber_Received), false);
            }
         }
         else if ((DateTime.Now - lastFirmwareRequest_).TotalMilliseconds > 1000)
         {
            RequestFirmware(dd);
         }
      }

      private static void RequestFirmware(DeviceData dd)
      {
         // The same one-pending-request rule as for FC1. The timestamp is set only when a request
         // is actually enqueued.
         if (!DFCom.NoRequestsInQueueAndActuallySent(Firmware_Received))
         {
            return;
         }
         lastFirmwareRequest_ = DateTime.Now;
         DFCom.EnqueueRequestForDevice(DFRequestToSend.New(DFQ.NewDFQ(DataFrameFunctionCode.FIRMWARE), Firmware_Received), false);
      }

      private static void Firmware_Received(IDeviceDataReadOnly d, DFCPair dfcPair)
      {
         DeviceData dd = d as DeviceData;
         // An answer for a device that is no longer selected is dropped, so it can't change the
         // new device's status.
         if (dd == null || dd != selectedDevice_ || dfcPair?.Response == null)
         {
            return;
         }

         FirmwareVersion fw = FirmwareVersion.NewFromDFA(dfcPair.Response);
         // When the answer can't be parsed as a version, the text is built from the raw bytes,
         // with anything outside printable ASCII shown as '?'. For example, bytes 0x41 0x0A give
         // "A?".
         string text = fw?.ToString() ?? new string(dfcPair.Response.Data.Select(b => (b < ' ' || b > '~') ? '?' : (char)b).ToArray());
         // Compared before the overwrite, so an incompatible firmware is logged once per distinct
         // text and not on every retry.
         bool isNew = dd.MonitorReportedFirmwareText != text;
         dd.MonitorReportedFirmware = fw;
         dd.MonitorReportedFirmwareText = text;

         // A null fw, meaning unparsed data, also leads to DEVICE_MONITOR_ERROR. Once the status
         // is OK, polling switches to FC1, so FC0 is sent again only after a reconnect or reset.
         if (fw?.IsCommunicationReady == true)
         {
            dd.MonitorStatus = DeviceMonitorStatus.DEVICE_MONITOR_OK;
            LogInfo(dd, new EnJpText($"Firmware {text}.", $"ファームウェア {text}。"), string.IsNullOrEmpty(fw.Message) ? (EnJpText?)null : new EnJpText(fw.Message));
         }
         else
         {
            dd.MonitorStatus = DeviceMonitorStatus.DEVICE_MONITOR_ERROR;
            if (isNew)
            {
               LogError(dd, new EnJpText($"Firmware {text} can not communicate.", $"ファームウェア {text} とは通信できません。"),
                  new EnJpText($"v{FirmwareVersion.MinimalReqVersionForCommunication}.{FirmwareVersion.MinimalReqSubVersionForCommunication:D2} ({FirmwareVersion.MinimalReqBuildForCommunication}) or newer is needed. {fw?.Message}",
                               $"v{FirmwareVersion.MinimalReqVersionForCommunication}.{FirmwareVersion.MinimalReqSubVersionForCommunication:D2} ({FirmwareVersion.MinimalReqBuildForCommunication}) 以降が必要です。{fw?.Message}"));
            }
         }

         FirmwareReceived?.Invoke();
         RaiseStaticPropertyChanged(nameof(SelectedDevice));
      }

      private static void ScanNumber_Received(IDeviceDataReadOnly d, DFCPair dfcPair)
      {
         DeviceData dd = d as DeviceData;
         ArraySeg<byte> data = dfcPair?.Response?.Data;
         // The 12 bytes are a 4-byte scan number followed by an 8-byte microsecond counter, both
         // little endian.
         if (dd == null || dd != selectedDevice_ || data == null || data.Count < 12)
         {
            return;
         }

         uint scan = (uint)(data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24));
         ulong us = 0;
         // Goes from the last counter byte (data[11]) down to data[4], shifting left each time, so
         // data[4] ends up as the lowest byte.
         for (int i = 7; i >= 0; i--)
         {
            us = (us << 8) | data[4 + i];
         }

         string scanTime = dd.MonitorAverageScanTimeText;
         // Average time = microseconds elapsed / scans elapsed. For example, the samples (1000
         // scans, 500000 µs) and then (1250, 525000) give 25000 / 250 = 100 µs. When the counters
         // go backwards, for example after a device restart, the new sample only replaces the old
         // one.
         if (lastMicroSeconds_ != 0 && scan > lastScanNumber_ && us > lastMicroSeconds_)
         {
            dd.MonitorAverageScanTimeInMicroSeconds = (uint)((us - lastMicroSeconds_) / (scan - lastScanNumber_));
         }
         lastScanNumber_ = scan;
         lastMicroSeconds_ = us;
         dd.MonitorScanNumber = scan;
         dd.MonitorMicroSecondsFromStart = us;
         // The text is compared, so only a visible change of the average raises the event.
         if (scanTime != dd.MonitorAverageScanTimeText)
         {
            RaiseStaticPropertyChanged(nameof(SelectedDevice));   // DeviceData has no change events: its views are bound again
         }
      }

      private static void DFCom_RxTxIndicationEvent(object sender, DFC.RxTxIndicationEventArgs e)
      {
         DeviceData dd = e.Device as DeviceData;
         if (dd != null && dd == selectedDevice_)
         {
            // Problems move OK to OK_WITH_PROBLEMS, and a later transmit without problems moves it
            // back. Every other status is left alone.
            if (e.IsComProblems && dd.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK)
            {
               dd.MonitorStatus = DeviceMonitorStatus.DEVICE_MONITOR_OK_WITH_PROBLEMS;
            }
            else if (!e.IsComProblems && e.IsTx && dd.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK_WITH_PROBLEMS)
            {
               dd.MonitorStatus = DeviceMonitorStatus.DEVICE_MONITOR_OK;
            }
         }

         // The Rx and Tx events fire for any device's traffic, not only the selected device's.
         if (e.IsRx)
         {
            dataRx?.Invoke();
         }
         if (e.IsTx)
         {
            dataTx?.Invoke();
         }
      }

      private static void DFCom_DisconnectedEvent(object sender, DFC.DisconnectedEventArgs e)
      {
         DeviceData dd = e.Device as DeviceData;
         if (dd == null || (DFCom.Device == dd && DFCom.IsConnected))
         {
            return;   // an old connection of a device that is connected again
         }

         // The status is set even for a device that is no longer selected. CANCELED results are
         // not logged as errors; every other result is.
         dd.MonitorStatus = DeviceMonitorStatus.SERIALPORT_IS_NOT_OPEN;
         if (e.Result != DFC.ComTaskResult.CANCELED)
         {
            LogError(dd, new EnJpText($"Device disconnected ({e.Result}).", $"デバイスが切断されました（{e.Result}）。"));
         }
         if (dd == selectedDevice_)
         {
            RaiseStaticPropertyChanged(nameof(SelectedDevice));
         }
      }

      //----------------------------------------------------------------------
      /// <summary>一覧を更新する。変わったらtrue</summary>
      private static bool MergeDeviceList(List<DeviceData> found)
      {
         bool changed = false;
         // Log calls are collected as actions and run after Padlock is released, so logger
         // handlers never run under the table lock.
         List<Action> logs = new List<Action>();
         lock (Padlock)
         {
            foreach (DeviceData f in found)
            {
               if (!devices_.TryGetValue(f.ID, out DeviceData dd))
               {
                  // A new ID stores the scan's own object. A known ID keeps its existing object,
                  // which selectedDevice_ and the DFC may reference, and copies the fresh state
                  // into it.
                  devices_.Add(f.ID, f);
                  logs.Add(() => LogInfo(f, MSG.DM_NEW_DEVICE.GetEnJpText()));
                  changed = true;
                  continue;
               }

               if (dd.IsSerialPortConnected && !f.IsSerialPortConnected)
               {
                  logs.Add(() => LogWarning(dd, MSG.DM_SERIAL_PORT_REMOVED.GetEnJpText()));
               }
               if (dd.IsDiskConnected && !f.IsDiskConnected)
               {
                  logs.Add(() => LogWarning(dd, MSG.DM_DISK_REMOVED.GetEnJpText()));
               }
               changed |= CopyDeviceState(f, dd);
            }

            // The selected device stays in the table with both flags cleared, so it remains
            // visible until it is deselected. While it stays missing, every scan reports a change.
            foreach (DeviceData dd in devices_.Values.Where(d => !found.Any(f => f.ID == d.ID)).ToList())
            {
               if (dd.IsSerialPortConnected)
               {
                  logs.Add(() => LogWarning(dd, MSG.DM_SERIAL_PORT_REMOVED.GetEnJpText()));
               }
               if (dd.IsDiskConnected)
               {
                  logs.Add(() => LogWarning(dd, MSG.DM_DISK_REMOVED.GetEnJpText()));
               }
               dd.IsSerialPortConnected = false;
               dd.IsDiskConnected = false;
               if (dd != selectedDevice_)
               {
                  devices_.Remove(dd.ID);
               }
               changed = true;
            }
         }

         foreach (Action log in logs)
         {
            log();
         }
         return changed;
      }

      private static bool CopyDeviceState(DeviceData from, DeviceData to)
      {
         // Only these fields count as a change, and BinFiles only by its count. Replacing one bin
         // file by another therefore updates BinFiles but reports no change. The fields below are
         // copied whether or not they differ.
         bool changed = to.SerialPortName != from.SerialPortName || to.IsSerialPortConnected != from.IsSerialPortConnected ||
                        to.SerialPortStatus != from.SerialPortStatus || to.SerialPortConfigManagerErrorCode != from.SerialPortConfigManagerErrorCode ||
                        to.DiskID != from.DiskID || to.IsDiskConnected != from.IsDiskConnected || to.SmartPLCDisk != from.SmartPLCDisk ||
                        to.DiskStatus != from.DiskStatus || to.DiskConfigManagerErrorCode != from.DiskConfigManagerErrorCode ||
                        (to.BinFiles?.Count ?? 0) != (from.BinFiles?.Count ?? 0);

         to.SerialPortName = from.SerialPortName;
         to.SerialPortStatus = from.SerialPortStatus;
         to.IsSerialPortStatusOK = from.IsSerialPortStatusOK;
         to.SerialPortConfigManagerErrorCode = from.SerialPortConfigManagerErrorCode;
         to.IsSerialPortConnected = from.IsSerialPortConnected;
         to.IsSmartPLCSerialPort = from.IsSmartPLCSerialPort;
         to.DiskID = from.DiskID;
         to.LogicalDisks = from.LogicalDisks;
         to.BinFiles = from.BinFiles;
         to.DiskStatus = from.DiskStatus;
         to.IsDiskStatusOK = from.IsDiskStatusOK;
         to.DiskConfigManagerErrorCode = from.DiskConfigManagerErrorCode;
         to.IsDiskConnected = from.IsDiskConnected;
         to.SmartPLCDisk = from.SmartPLCDisk;
         return changed;
      }

      /// <summary>設定で指定されたデバイス (ポートのパスとUSBディスクの代わりのフォルダ)</summary>
      private static DeviceData FindDeviceFromSettings()
      {
         // Rebuilt on every scan, so edits to the settings and a port or folder appearing or
         // vanishing show up within one scan period.
         var settings = Properties.Settings.Default;
         string port = settings.SmartPLCSerialPort;
         string folder = settings.SmartPLCDiskFolder;
         if (string.IsNullOrWhiteSpace(port) && string.IsNullOrWhiteSpace(folder))
         {
            return null;
         }

         string id = string.IsNullOrWhiteSpace(settings.SmartPLCDeviceID) ? SettingsDeviceIDDefault : settings.SmartPLCDeviceID;
         var dd = new DeviceData(id);
         if (!string.IsNullOrWhiteSpace(port))
         {
            // On Windows the name must appear in SerialPort.GetPortNames (case ignored); elsewhere
            // the setting is taken as a path that must exist as a file.
            bool exists = IsWindows ? System.IO.Ports.SerialPort.GetPortNames().Contains(port, StringComparer.OrdinalIgnoreCase) : File.Exists(port);
            dd.SerialPortName = port;
            dd.IsSerialPortConnected = exists;
            dd.SerialPortStatus = exists ? "OK" : "Removed";
            dd.IsSerialPortStatusOK = exists;
            dd.SerialPortConfigManagerErrorCode = exists ? 0u : 99999u;
            // Marked as a smartPLC port even when the port is missing, so the settings device
            // always counts as a smartPLC port when a port is set.
            dd.IsSmartPLCSerialPort = true;
         }
         if (!string.IsNullOrWhiteSpace(folder))
         {
            bool exists = Directory.Exists(folder);
            dd.DiskID = folder;
            dd.IsDiskConnected = exists;
            dd.DiskStatus = exists ? "OK" : "Removed";
            dd.IsDiskStatusOK = exists;
            dd.DiskConfigManagerErrorCode = exists ? 0u : 99999u;
            dd.SmartPLCDisk = exists ? folder : null;
            // BinFiles is read again on every scan while the folder exists.
            dd.BinFiles = exists ? GetBinFiles(folder) : null;
         }
         return dd;
      }

      private static List<FirmwareFileInfo> GetBinFiles(string folder)
      {
         try
         {
            // Keeps only the smartPLC*.bin files whose name gives a FirmwareFileInfo with a
            // Version, newest creation time first.
            return new DirectoryInfo(folder).GetFiles("smartPLC*.bin")
               .Select(fi => new FirmwareFileInfo(fi.Name, fi.CreationTime))
               .Where(ffi => ffi.Version != null)
               .OrderByDescending(ffi => ffi.Created)
               .ToList();
         }
         catch (Exception)
         {
            // Any file system error gives null, which CopyDeviceState counts as zero files.
            return null;
         }
      }

      /// <summary>WMIでUSBのCOMポートとUSBディスクを探し、USBシリアル番号(共通ID)で結ぶ</summary>
      private static List<DeviceData> FindDevicesWMI()
      {
         // Ports and disks with the same ID, the last segment of the PNP device ID, end up in the
         // same DeviceData.
         var byID = new Dictionary<string, DeviceData>();

         // COMポート (ポートクラス)
         using (var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT Name, PNPDeviceID, Status, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ClassGuid = '{4d36e978-e325-11ce-bfc1-08002be10318}'"))
         {
            foreach (System.Management.ManagementBaseObject mo in searcher.Get())
            {
               string pnp = mo["PNPDeviceID"] as string;
               string name = mo["Name"] as string;
               // The port name is taken from the last "(COM" up to the next ")"; for example, "USB
               // Serial Device (COM5)" gives "COM5". Entries without it, or whose PNP ID does not
               // start with "USB", are skipped.
               int i1 = name?.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase) ?? -1;
               int i2 = i1 < 0 ? -1 : name.IndexOf(')', i1);
               if (pnp == null || !pnp.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || i2 < 0)
               {
                  continue;
               }
               string id = GetUsbSerialNumber(pnp);
               DeviceData dd = GetOrAdd(byID, id);
               dd.SerialPortName = name.Substring(i1 + 1, i2 - i1 - 1);
               dd.SerialPortStatus = mo["Status"] as string;
               dd.IsSerialPortStatusOK = dd.SerialPortStatus == "OK";
               dd.SerialPortConfigManagerErrorCode = Convert.ToUInt32(mo["ConfigManagerErrorCode"] ?? 0u);
               // Error codes 45 and 24 count as not connected; any other code counts as connected.
               dd.IsSerialPortConnected = dd.SerialPortConfigManagerErrorCode != 45 && dd.SerialPortConfigManagerErrorCode != 24;
            }
         }

         // USBディスク → パーティション → 論理ディスク
         using (var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT DeviceID, PNPDeviceID, Status, ConfigManagerErrorCode FROM Win32_DiskDrive WHERE InterfaceType = 'USB'"))
         {
            foreach (System.Management.ManagementObject disk in searcher.Get())
            {
               string pnp = disk["PNPDeviceID"] as string;
               string diskID = disk["DeviceID"] as string;
               if (pnp == null || diskID == null)
               {
                  continue;
               }
               string id = GetUsbSerialNumber(pnp);
               // Cuts the last '&' and everything after it, so that "ABC123&0" becomes "ABC123"
               // and matches the port's ID. An '&' at index 0 is left alone.
               int amp = id.LastIndexOf('&');
               if (amp > 0)
               {
                  id = id.Remove(amp);   // USBSTOR\...\<serial>&0
               }

               DeviceData dd = GetOrAdd(byID, id);
               dd.DiskID = diskID;
               dd.DiskStatus = disk["Status"] as string;
               dd.IsDiskStatusOK = dd.DiskStatus == "OK";
               dd.DiskConfigManagerErrorCode = Convert.ToUInt32(disk["ConfigManagerErrorCode"] ?? 0u);
               dd.IsDiskConnected = true;
               dd.LogicalDisks = new List<LogicalDiskInfo>();

               foreach (System.Management.ManagementObject part in disk.GetRelated("Win32_DiskPartition"))
               {
                  uint partNo = Convert.ToUInt32(part["Index"] ?? 0u);
                  foreach (System.Management.ManagementBaseObject ld in part.GetRelated("Win32_LogicalDisk"))
                  {
                     var ldi = new LogicalDiskInfo(diskID, ld["VolumeName"] as string, ld["FileSystem"] as string,
                        Convert.ToUInt32(ld["DriveType"] ?? 0u), partNo, Convert.ToUInt64(ld["Size"] ?? 0ul), Convert.ToUInt64(ld["FreeSpace"] ?? 0ul));
                     dd.LogicalDisks.Add(ldi);
                     // The first logical disk that can be a smartPLC disk wins. Its drive ID gets
                     // a trailing backslash to form a root path, for example "E:" becomes "E:\".
                     if (dd.SmartPLCDisk == null && ldi.IsPossibleSmartPLCLogicalDisk)
                     {
                        dd.SmartPLCDisk = (ld["DeviceID"] as string) + "\\";
                        dd.BinFiles = GetBinFiles(dd.SmartPLCDisk);
                     }
                  }
               }
            }
         }

         foreach (DeviceData dd in byID.Values)
         {
            // A port counts as a smartPLC port only when its ID also has a smartPLC disk or is a
            // CB_LPC54606.
            dd.IsSmartPLCSerialPort = !string.IsNullOrEmpty(dd.SerialPortName) && (dd.IsSmartPLCDisk || dd.IsCB_LPC54606);
         }
         // Entries that are neither a smartPLC port nor a smartPLC disk, such as other USB serial
         // adapters or sticks, are dropped here.
         return byID.Values.Where(dd => dd.IsSmartPLCSerialPort || dd.IsSmartPLCDisk).ToList();
      }

      private static string GetUsbSerialNumber(string pnpDeviceID)
      {
         // Returns the text after the last backslash, or the whole string when there is none.
         int i = pnpDeviceID.LastIndexOf('\\');
         return i < 0 ? pnpDeviceID : pnpDeviceID.Substring(i + 1);
      }

      private static DeviceData GetOrAdd(Dictionary<string, DeviceData> byID, string id)
      {
         if (!byID.TryGetValue(id, out DeviceData dd))
         {
            dd = new DeviceData(id);
            byID.Add(id, dd);
         }
         return dd;
      }
   }
}
