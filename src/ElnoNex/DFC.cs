/*
 * Runs one background task per connected device that sends queued requests over a serial port one
 * at a time and turns each reply into a request/response pair. ConnectToDevice starts
 * ComTaskAsync, which opens the port and loops through the step methods INIT, IDLE, TX, RX_START,
 * RX_DFA and WORKING, each acting only when dfcState_ names its state. Callers add DFRequestToSend
 * items to requestQueue_ under padlock_, and the task takes them out. Results, RX/TX activity and
 * the end of the task reach callers through a Progress object, which invokes callbacks and events
 * outside the task. Every open, write, read and close of the port runs under serialRWprotector_,
 * and the flags isSerialPortError_ and closingSerialPort_ cut steps short.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UTILS;
using SerialPort = ElnoNex.DFCSerialPort;   // System.IO.Ports.SerialPort on Windows, a POSIX terminal on Mono

namespace ElnoNex
{
  /// <summary> DataFrameClient </summary>
  public class DFC : IDisposable
  {
    #region EVENTS

    public event EventHandler<RxTxIndicationEventArgs> RxTxIndicationEvent;

    public event EventHandler<DisconnectedEventArgs> DisconnectedEvent;
    #endregion

    /// <summary>
    /// Turns the result of a finished task into one log entry. An AggregateException is split so
    /// that each inner exception is logged on its own. Results with no branch here, such as OK,
    /// CANCELED or SERIAL_PORT_CLOSED, log nothing, and nothing is logged when the device is null.
    /// </summary>
    public static void LogDisconnectReason(DisconnectedEventArgs dea)
    {
      if (dea.Device == null) return;

      if (dea.Result == ComTaskResult.EXCEPTION)
      {
        if (dea.Exception is AggregateException aex)
        {
          // Returning true marks every inner exception as handled, so Handle does not rethrow any
          // of them.
          aex.Handle(ex => { HandleOneDFCException(dea.Device, ex); return true; });
          return;
        }
        HandleOneDFCException(dea.Device, dea.Exception);
        return;
      }

      if (dea.Result == ComTaskResult.ERROR_MAX_REPEATS_REACHED)
      {
        LogError(dea.Device, message: EnumToString.GetEnJpText(MSG.RX_TIMEOUT_MAX));
        return;
      }

      if (dea.Result == ComTaskResult.ERROR_RECEIVE_INVALID_DATA)
      {
        LogError(dea.Device, message: EnumToString.GetEnJpText(MSG.RX_INVALID_DATA));
        return;
      }

      if (dea.Result == ComTaskResult.ERROR_MAX_TX_REPEATS_REACHED)
      {
        LogError(dea.Device, message: EnumToString.GetEnJpText(MSG.TX_TIMEOUT_MAX));
        return;
      }

      if (dea.Result == ComTaskResult.SERIAL_PORT_ERROR)
      {
        LogError(dea.Device, message: EnumToString.GetEnJpText(MSG.SP_ERROR));
        return;
      }

      if (dea.Result == ComTaskResult.DISPOSED)
      {
        LogError(dea.Device, message: EnumToString.GetEnJpText(MSG.SP_ERROR));
        return;
      }
    }

    #region PRIVATE VARIABLES

    /// <summary>
    /// Serializes the public calls: connect, disconnect, dispose, enqueue and the queue queries.
    /// The background task never takes this lock.
    /// </summary>
    readonly object padlock_ = new object();

    private volatile bool isDisposed_ = false;

    /// <summary>
    /// The volatile fields are written by public callers under padlock_ and read by the background
    /// task, or the other way round.
    /// </summary>
    protected volatile IDeviceDataReadOnly device_ = null;

    protected volatile Task<ComTaskResult> comTask_ = null;

    protected volatile CancellationTokenSource cts_ = null;

    protected volatile Progress<ProgressOfComTask> progressReport_ = null;

    /// <summary>
    /// Written by the task and polled without a lock by ConnectToDevice's spin-wait, IsConnected
    /// and ComState.
    /// </summary>
    protected volatile ComTaskCommunicationState comTaskState_ = ComTaskCommunicationState.BOOT;

    /// <summary>
    /// ComTaskSTOP replaces the queue with a new instance, which drops every pending request. The
    /// task only reads the field while it is running.
    /// </summary>
    protected volatile ConcurrentQueue<DFRequestToSend> requestQueue_ = new System.Collections.Concurrent.ConcurrentQueue<DFRequestToSend>();

    protected ConcurrentQueue<RxBuffer> rxQueue_ = new System.Collections.Concurrent.ConcurrentQueue<RxBuffer>();

    /// <summary>
    /// Time since a read cycle in comTaskRXreadSerialAsync began. It is compared against 100 ms, or
    /// 1000 ms for file and directory reads, to decide on a resend.
    /// </summary>
    System.Diagnostics.Stopwatch sw_rx_time_ = new System.Diagnostics.Stopwatch();

    protected AutoResetEvent waitDataRx_ = new AutoResetEvent(false);

    /// <summary>
    /// A single slot, so opening, writing, reading and closing the port never overlap. Every step
    /// acquires it with a timeout.
    /// </summary>
    protected SemaphoreSlim serialRWprotector_ = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Counts completed writes. It is reset to 0 each time the task starts.
    /// </summary>
    protected long numOfFDQsent_ = 0;

    /// <summary>
    /// Holds the bytes of a single read. It is cleared at the start of each read cycle and after
    /// its bytes are moved into dfaBuffer_.
    /// </summary>
    protected RxBuffer rxBuffer_ = null;

    /// <summary>
    /// Gathers the bytes of the frame being assembled, across several reads, until DFA.NewDFA
    /// accepts them. It holds up to 1028 bytes, and extra bytes are dropped.
    /// </summary>
    protected RxBuffer dfaBuffer_ = null;

    /// <summary>
    /// Carries across reads whether the last byte scanned was 0xFF. This lets a 0xFF at the end of
    /// one chunk pair with a 0x99 at the start of the next.
    /// </summary>
    protected bool isDFSB0Found_ = false;

    /// <summary>
    /// The request currently being written or awaited, or null between requests. The queue-query
    /// methods treat it as still pending.
    /// </summary>
    protected DFRequestToSend sentRequest_ = null;

    /// <summary>
    /// Raised by one each time comTaskIDLE resends the same request. Above 5 it marks the TX report
    /// as a com problem, and above 61 the loop ends. The main loop therefore allows up to 63
    /// transmissions of one request: the first send plus 62 resends.
    /// </summary>
    protected uint sendRepeatedTimes_ = 0;

    /// <summary>
    /// Counts receive failures since the last completed exchange: more than 512 bytes without a
    /// frame start, or a failed parse with at least 512 bytes gathered. Above 21 the task ends with
    /// ERROR_RECEIVE_INVALID_DATA.
    /// </summary>
    protected uint numOfContinuousReceiveErrors_ = 0;

    /// <summary>
    /// Bytes read without finding a frame start since the last start was found. It is checked
    /// against 512 in comTaskRX_START.
    /// </summary>
    protected uint numOfReceivedInvalidBytes_ = 0;

    /// <summary>
    /// Set when a read gets no data in time, when invalid bytes pile up, or when DFCPair.New
    /// rejects the reply. The main loop then clears dfaBuffer_ and returns to IDLE, where
    /// sentRequest_ is kept and written again.
    /// </summary>
    protected bool doResend_ = false;

    protected DataFrameCommunicationState dfcState_ = DataFrameCommunicationState.INIT;

    protected DFA dfa_ = null;

    protected CancellationToken ct_;

    protected IProgress<ProgressOfComTask> progress_ = null;

    /// <summary>
    /// Set by the port's ErrorReceived and Disposed handlers. It is checked at the top of each loop
    /// pass and in comTaskTX, and cleared only when comTaskINIT actually runs.
    /// </summary>
    protected bool isSerialPortError_ = false;
    /// <summary>
    /// True while the port is being opened or closed. While it is set, the step methods return OK
    /// without touching the port.
    /// </summary>
    protected bool closingSerialPort_ = false;
    #endregion

    #region PUBLIC PROPERTIES AND METHODS

    /// <summary>
    /// Returns false once the client is disposed. Otherwise it returns true only while the task is
    /// in CONNECTED, which lasts from a successful open until the loop ends.
    /// </summary>
    public bool IsConnected
    {
      get
      {
        lock (padlock_)
        {
          if (isDisposed_) return false;
          return comTaskState_ == ComTaskCommunicationState.CONNECTED;
        }
      }
    }
    public ComTaskCommunicationState ComState
    {
      get
      {
        // int はアトミックな操作を行う
        return comTaskState_;
      }
    }

    public IDeviceDataReadOnly Device
    {
      get
      {
        // ポインタのコピーはアトミックな操作
        return device_;
      }
    }

    /// <summary>
    /// Runs under padlock_, so it cannot interleave with ConnectToDevice or DisconnectDevice.
    /// </summary>
    public void Dispose()
    {
      lock (padlock_)
      {
        Dispose(true);
      }
    }

    /// <summary>
    /// A second call does nothing. With disposing set, it first stops the task, and ComTaskSTOP
    /// blocks until the port is closed. It then drops the device and progress objects and removes
    /// every subscriber of both events.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!isDisposed_)
      {
        if (disposing)
        {
          // dispose managed state (managed objects).
          ComTaskSTOP();
        }

        this.isDisposed_ = true;
        this.device_ = null;
        this.progress_ = null;
        this.progressReport_ = null;
        UTILS.ClassUtils.RemoveAllEventSubscribers<RxTxIndicationEventArgs>(ref this.RxTxIndicationEvent);
        UTILS.ClassUtils.RemoveAllEventSubscribers<DisconnectedEventArgs>(ref this.DisconnectedEvent);
      }
    }

    /// <summary>
    /// If the same device object is already connected, it only empties the pending queue; a request
    /// already in flight keeps running. Otherwise it stops any earlier task and starts a new one.
    /// It then blocks, holding padlock_, for up to 60 s until the task leaves BOOT, and returns
    /// whether the task reached CONNECTED.
    /// </summary>
    public bool ConnectToDevice(IDeviceDataReadOnly device)
    {
      lock (padlock_)
      {
        if (isDisposed_) return false;

        // IDeviceDataReadOnly is an interface, so == compares references.
        if (device_ == device && IsConnected)
        {
          while (requestQueue_.Count > 0)
            requestQueue_.TryDequeue(out _);
          return true;
        }

        DisconnectDevice();
        device_ = device;
        progressReport_ = new Progress<ProgressOfComTask>(ReportProgessCallback);
        cts_ = new CancellationTokenSource();
        comTask_ = ComTaskAsync(progressReport_, cts_.Token);
        // When ComTaskAsync returns null, it has already set BOOT_FALIED, so this wait ends at
        // once.
        SpinWait.SpinUntil(() => { return comTaskState_ != ComTaskCommunicationState.BOOT; }, 60 * 1000);
        return comTaskState_ == ComTaskCommunicationState.CONNECTED;
      }
    }

    public void DisconnectDevice()
    {
      lock (padlock_)
      {
        if (isDisposed_) return;
        ComTaskSTOP();
      }
    }

    /// <summary>
    /// Returns true whenever the client is connected and rs is not null, even when a duplicate
    /// check skips the enqueue. With DoCheckOfQueue set, rs is added only if no equal request is
    /// queued or in flight.
    /// </summary>
    public bool EnqueueRequestForDevice(DFRequestToSend rs, bool DoCheckOfQueue)
    {
      lock (padlock_)
      {
        if (!IsConnected || rs == null) return false;

        if (!DoCheckOfQueue || NoRequestsInQueueAndActuallySent(rs))
        {
          requestQueue_.Enqueue(rs);
        }
      }

      return true;
    }

    /// <summary>
    /// Entries without a TxBuffer are skipped. It returns the device when at least one entry was
    /// queued, and null otherwise.
    /// </summary>
    public IDeviceDataReadOnly EnqueueRequestsForDevice(List<DFRequestToSend> rsList)
    {
      lock (padlock_)
      {
        if (!IsConnected || rsList == null || rsList.Count < 1) return null;

        bool doNotify = false;
        foreach (DFRequestToSend rs in rsList)
        {
          if (rs?.DFRequest?.TxBuffer != null)
          {
            requestQueue_.Enqueue(rs);
            doNotify = true;
          }
        }

        return doNotify ? device_ : null;
      }
    }

    /// <summary>
    /// True when no queued or in-flight request carries this callback. Delegate equality applies,
    /// meaning the same method and target. A null callback asks whether nothing at all is pending.
    /// </summary>
    public bool NoRequestsInQueueAndActuallySent(DFCResponseCallback matchCallback)
    {
      lock (padlock_)
      {
        if (!IsConnected) return false;

        if (matchCallback == null)
          return requestQueue_.Count < 1 && sentRequest_ == null;

        if (sentRequest_?.Callback == matchCallback) return false;

        foreach (DFRequestToSend rs in requestQueue_)
        {
          if (rs == null) continue;
          if (rs.Callback == matchCallback) return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Matching relies on DFRequestToSend.Equals, so what counts as a duplicate is decided there. A
    /// null rs asks whether nothing at all is pending.
    /// </summary>
    public bool NoRequestsInQueueAndActuallySent(DFRequestToSend rs)
    {
      lock (padlock_)
      {
        if (!IsConnected) return false;

        if (rs == null)
          return requestQueue_.Count < 1 && sentRequest_ == null;

        if (rs.Equals(sentRequest_)) return false;

        foreach (DFRequestToSend rs2 in requestQueue_)
        {
          if (rs.Equals(rs2)) return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Tags are compared with object ==, that is, by reference unless the tag type defines
    /// otherwise.
    /// </summary>
    public bool NoRequestsWithTagInQueueAndActuallySent(Object tag)
    {
      lock (padlock_)
      {
        if (!IsConnected) return false;

        if (sentRequest_?.Tag == tag) return false;

        foreach (DFRequestToSend rs2 in requestQueue_)
        {
          if (rs2 == null) continue;
          if (rs2.Tag == tag) return false;
        }

        return true;
      }
    }
    #endregion

    /// <summary>
    /// Runs wherever Progress&lt;T&gt; posts: the SynchronizationContext captured when
    /// ConnectToDevice created it, or the thread pool. device_ is read at call time, so it may
    /// already be null after ComTaskSTOP. A single report can carry an RX/TX indication, a
    /// completed pair for the request's callback, or end-of-task data.
    /// </summary>
    protected void ReportProgessCallback(ProgressOfComTask poct)
    {
      if (poct.IsRx || poct.IsTx)
        this.RxTxIndicationEvent?.Invoke(this, new RxTxIndicationEventArgs(device_, poct.IsRx, poct.IsTx, poct.IsComProblems));

      poct.Callback?.Invoke(device_, poct.DFCPair);

      if (poct.DEA != null)
      {
        this.DisconnectedEvent?.Invoke(this, poct.DEA.Value);
      }
    }

    private void SerialPort_Disposed(object sender, EventArgs e)
    {
      isSerialPortError_ = true;
    }

    private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
      isSerialPortError_ = true;
    }

    /// <summary>
    /// The logging helpers pass the caller's member name and line to DeviceManager.Logger, so each
    /// entry points at the step that logged it.
    /// </summary>
    static void LogInfo(IDeviceDataReadOnly deviceData, EnJpText message,
      EnJpText? details = null,
      [CallerMemberName] string member = "",
      [CallerLineNumber] int line = 0)
    {
      DeviceManager.Logger.Add(DeviceManagerLog.Info(deviceData, message, details, member, line));
    }

    static void LogWarning(IDeviceDataReadOnly deviceData, EnJpText message,
      EnJpText? details = null,
      [CallerMemberName] string member = "",
      [CallerLineNumber] int line = 0)
    {
      DeviceManager.Logger.Add(DeviceManagerLog.Warning(deviceData, message, details, member, line));
    }

    static void LogError(IDeviceDataReadOnly deviceData, EnJpText message,
      EnJpText? details = null,
      [CallerMemberName] string member = "",
      [CallerLineNumber] int line = 0)
    {
      DeviceManager.Logger.Add(DeviceManagerLog.Error(deviceData, message, details, member, line));
    }

    static void LogException(IDeviceDataReadOnly deviceData, Exception e,
      EnJpText? additionalInfo = null,
      [CallerMemberName] string member = "",
      [CallerLineNumber] int line = 0)
    {
      DeviceManager.Logger.Add(DeviceManagerLog.Exception(deviceData, e, additionalInfo, member, line));
    }

    /// <summary>
    /// UnauthorizedAccessException becomes a message that the port cannot be opened. IOException
    /// becomes a message looked up from its HResult. Any other exception, or any exception when dd
    /// is null, is logged as a plain exception.
    /// </summary>
    private static void HandleOneDFCException(IDeviceDataReadOnly dd, Exception ex, string additionalInfo = null,
      [CallerMemberName] string member = "",
      [CallerLineNumber] int line = 0)
    {
      if (ex is UnauthorizedAccessException && dd != null)
      {
        LogError(dd, message:
          new EnJpText($"Can not open serial port({dd.SerialPortName}).",
          $"シリアルポート（{dd.SerialPortName}）を開くことができません。"),
          details:
          new EnJpText("The serial port is already opened by another process, or the access is denied.",
          "シリアルポートはすでに別のプロセスによって開かれているか、またはアクセスが拒否されています。")
          );
        return;
      }
      if (ex is System.IO.IOException && dd != null)
      {
        EnJpText? mainMessage = EnumToString.GetEnJpText((HRESULT)ex.HResult);
        EnJpText? impleInfo = null;

        if (mainMessage == null)
        {
          // The HResult is printed as 8 uppercase hex digits; for example, 0x1234 becomes "
          // (0x00001234)". It is appended to the generic IO text because no message matched the
          // code.
          string id = $" (0x{ex.HResult:X8})";
          mainMessage = new EnJpText(
            EnumToString.GetText(RetCode.IO_EXCEPTION, Language.English) + id,
            EnumToString.GetText(RetCode.IO_EXCEPTION, Language.Japanese) + id);
          string msg = ex.Message;
          if (!string.IsNullOrWhiteSpace(msg))
          {
            impleInfo = new EnJpText(msg);
          }
        }

        LogError(dd, mainMessage.Value, details: impleInfo);
        return;
      }
      LogException(dd, ex);
    }

    /// <summary>
    /// Logs first, then reports. DisconnectedEvent is raised later, when Progress delivers the
    /// report.
    /// </summary>
    private static void ReportAndLogEndOfTask(IProgress<ProgressOfComTask> progress, DisconnectedEventArgs dea)
    {
      DFC.LogDisconnectReason(dea);
      progress.Report(new ProgressOfComTask(dea));
    }

    /// <summary>
    /// Stop USB COMMUNICATION THREAD
    /// </summary>
    protected void ComTaskSTOP()
    {
      // Cancels the task, then Wait blocks until the loop and its finally block, which closes the
      // port, have finished. If Wait or Dispose throws, the exception is only logged. The fields
      // below are reset either way.
      if (comTask_ != null)
      {
        try
        {
          cts_?.Cancel();
          comTask_?.Wait();
          comTask_?.Dispose();
          cts_?.Dispose();
        }
        catch (Exception ex)
        {
          LogException(device_, ex);
        }
      }
      comTask_ = null;
      cts_ = null;
      progressReport_ = null;
      // Pending requests are dropped, not carried over to the next connection.
      requestQueue_ = new ConcurrentQueue<DFRequestToSend>();
      device_ = null;
    }

    /// <summary>
    /// Returns null and sets BOOT_FALIED when there is no progress sink, the client is disposed, or
    /// the device has no port name. Otherwise the loop runs on the thread pool. ct_ and progress_
    /// are stored in fields for the step methods to read.
    /// </summary>
    protected Task<ComTaskResult> ComTaskAsync(IProgress<ProgressOfComTask> progress, CancellationToken ct)
    {
      comTaskState_ = ComTaskCommunicationState.BOOT;
      if (progress == null || isDisposed_ || string.IsNullOrWhiteSpace(device_?.SerialPortName))
      {
        comTaskState_ = ComTaskCommunicationState.BOOT_FALIED;
        return null;
      }

      ct_ = ct;
      progress_ = progress;
      return Task.Run(async () =>
      {
        ComTaskResult result = ComTaskResult.OK;
        dfcState_ = DataFrameCommunicationState.INIT;
        SerialPort serialPort = null;

        try
        {
          // 指定したシリアルポートを開く
          try
          {
            // 初期化
            rxBuffer_ = new RxBuffer(514); // 512
            // The frame buffer is twice the read buffer's size plus room, so bytes from several
            // reads can be gathered into one frame.
            dfaBuffer_ = new RxBuffer(1028);

            numOfFDQsent_ = 0;
            // dfcState_ was just set to INIT, so this call resets every counter and buffer before
            // the port opens.
            comTaskINIT();
            closingSerialPort_ = true;

            await serialRWprotector_.WaitAsync(ct_);
            try
            {
              string serialPortName = device_?.SerialPortName;
              // 921600 baud by default, or 500000 baud when the device reports IsCB_LPC54606.
              int baudrate = 921600;         // 921.6 kbps
              if (device_?.IsCB_LPC54606 == true)
                baudrate = 500000;          // 500.0 kbps

              serialPort = GetConnectedSerialPort(serialPortName, baudrate);
            }
            catch (Exception)
            {
              // BOOT_FALIED lets ConnectToDevice's wait end with false. The rethrown exception
              // reaches the outer catch, which reports it as EXCEPTION.
              comTaskState_ = ComTaskCommunicationState.BOOT_FALIED;
              LogInfo(device_, new EnJpText($"Open serial port ({device_.SerialPortName}).", $"シリアルポート（{device_.SerialPortName}）を開きます。"));
              // finally 節で serialRWprotector_.Release() のため
              throw;
            }
            finally
            {
              serialRWprotector_.Release();
            }

            if (serialPort != null)
            {
              serialPort.ErrorReceived += SerialPort_ErrorReceived;
              serialPort.Disposed += SerialPort_Disposed;
            }

            // Returning here skips the ENDING report. The outer finally still closes the port and
            // sets DISCONNECTED.
            if (serialPort?.IsOpen != true)
              return ComTaskResult.SERIAL_PORT_CLOSED;

            closingSerialPort_ = false;

            comTaskState_ = ComTaskCommunicationState.CONNECTED;
            LogInfo(device_, new EnJpText($"Serial port ({device_.SerialPortName}) is opened.", $"シリアルポート（{device_.SerialPortName}）が開かれました。"));

            // Each pass calls every step in order. Each step acts only in its own state and may
            // advance dfcState_, so one pass can carry a request from IDLE through WORKING. Any
            // result other than OK ends the loop.
            while (result == ComTaskResult.OK)
            {
              // シリアルポートが開いているかを確認
              if (isSerialPortError_)
              {
                result = ComTaskResult.SERIAL_PORT_ERROR;
                break;
              }

              // Throwing sends cancellation through the same catch as other cancellations, which
              // reports CANCELED.
              if (ct_.IsCancellationRequested)
                throw new TaskCanceledException();

              ComTaskResult r = comTaskINIT();
              if (r != ComTaskResult.OK)
              {
                result = r;
                break;
              }

              ComTaskResult r2 = await comTaskIDLE();
              if (r2 != ComTaskResult.OK)
              {
                result = r2;
                break;
              }

              ComTaskResult r3 = await comTaskTX(serialPort);
              if (r3 != ComTaskResult.OK)
              {
                result = r3;
                break;
              }

              ComTaskResult r4 = await comTaskRX_START(serialPort);
              if (r4 != ComTaskResult.OK)
              {
                result = r4;
                break;
              }

              ComTaskResult r5 = await comTaskRX_DFA(serialPort);
              if (r5 != ComTaskResult.OK)
              {
                result = r5;
                break;
              }

              ComTaskResult r6 = comTaskWORKING();
              if (r6 != ComTaskResult.OK)
              {
                result = r6;
                break;
              }

              // The result is set without break, and the while condition ends the loop because the
              // result is no longer OK.
              if (numOfContinuousReceiveErrors_ > 21)
              {
                result = ComTaskResult.ERROR_RECEIVE_INVALID_DATA;
              }
              else if (doResend_)
              {
                // The partial frame is discarded. At IDLE the same request is kept and counted as
                // a resend.
                dfaBuffer_.DataLength = 0;
                dfcState_ = DataFrameCommunicationState.IDLE;
                if (sendRepeatedTimes_ > 61)
                  result = ComTaskResult.ERROR_MAX_REPEATS_REACHED;
              }
            }

            // Reached when a step returned a result other than OK. That result is logged and
            // reported to DisconnectedEvent subscribers.
            comTaskState_ = ComTaskCommunicationState.ENDING;
            ReportAndLogEndOfTask(progress, new DisconnectedEventArgs(device_, result, null));
          }
          catch (TaskCanceledException)
          {
            comTaskState_ = ComTaskCommunicationState.ENDING;
            ReportAndLogEndOfTask(progress, new DisconnectedEventArgs(device_, ComTaskResult.CANCELED, null));
            result = ComTaskResult.CANCELED;
          }
          catch (Exception e)
          {
            comTaskState_ = ComTaskCommunicationState.ENDING;
            ReportAndLogEndOfTask(progress, new DisconnectedEventArgs(device_, ComTaskResult.EXCEPTION, e));
            result = ComTaskResult.EXCEPTION;
          }
          return result;
        }
        finally
        {
          // 終了処理とエラー取得
          closingSerialPort_ = true;

          if (serialPort != null)
          {
            try
            {
              serialPort.ErrorReceived -= SerialPort_ErrorReceived;
              serialPort.Disposed -= SerialPort_Disposed;
            }
            catch (Exception) { }
          }

          // Waits up to 1000 ms for a pending read or write to leave the port, then closes it
          // either way.
          await serialRWprotector_.WaitAsync(1000);
          try
          {
            try { if (serialPort?.IsOpen == true) serialPort.Close(); }
            catch (Exception) { }
            try { serialPort?.Dispose(); }
            catch (Exception) { }
            serialPort = null;
          }
          finally
          {
            serialRWprotector_.Release();
            // DISCONNECTED is set only after the port is disposed, so a new ConnectToDevice sees a
            // closed port.
            comTaskState_ = ComTaskCommunicationState.DISCONNECTED;
            LogInfo(device_, new EnJpText($"Serial port ({device_?.SerialPortName}) is closed.", $"シリアルポート（{device_?.SerialPortName}）が閉じています。"));
          }
        }
      }, ct_);
    }

    /// <summary>
    /// Acts only in INIT: it clears the per-request state, the buffers and the error counters, then
    /// moves to IDLE. It is reached at task start, after a completed exchange, and after an empty
    /// request. It also trims rxQueue_ to at most one item and clears the serial error flag.
    /// </summary>
    protected ComTaskResult comTaskINIT()
    {
      if (dfcState_ != DataFrameCommunicationState.INIT) return ComTaskResult.OK;

      doResend_ = false;
      sentRequest_ = null;
      sendRepeatedTimes_ = 0;
      isDFSB0Found_ = false;
      dfaBuffer_.DataLength = 0;
      rxBuffer_.DataLength = 0;
      numOfReceivedInvalidBytes_ = 0;
      numOfContinuousReceiveErrors_ = 0;
      dfa_ = null;
      dfcState_ = DataFrameCommunicationState.IDLE;
      while (rxQueue_.Count > 1)
        rxQueue_.TryDequeue(out _);
      isSerialPortError_ = false;
      return ComTaskResult.OK;
    }

    /// <summary>
    /// For a resend, it keeps sentRequest_ and counts the repeat. Otherwise it polls the queue
    /// every 20 ms until it gets a non-null request, and null entries it takes out are discarded.
    /// Cancellation during Task.Delay throws TaskCanceledException, which the outer catch turns
    /// into CANCELED.
    /// </summary>
    protected async Task<ComTaskResult> comTaskIDLE()
    {
      if (dfcState_ != DataFrameCommunicationState.IDLE)
        return ComTaskResult.OK;

      if (doResend_ && sentRequest_ != null)
      {
        sendRepeatedTimes_++;
      }
      else
      {
        sendRepeatedTimes_ = 0;
        sentRequest_ = null;
        while (!requestQueue_.TryDequeue(out sentRequest_) || sentRequest_ == null)
        {
          if (ct_.IsCancellationRequested)
            return ComTaskResult.CANCELED;

          if (sentRequest_ == null)
            await Task.Delay(20, ct_);
        }
      }

      dfcState_ = DataFrameCommunicationState.TX;
      return ComTaskResult.OK;
    }

    /// <summary>
    /// Exceptions from a port in a bad state are swallowed, so a cleanup attempt never ends the
    /// task.
    /// </summary>
    protected static void TryDiscardBuffers(SerialPort serialPort)
    {
      try
      {
        if (serialPort?.IsOpen == true)
        {
          serialPort?.DiscardInBuffer();
          serialPort?.DiscardOutBuffer();
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// A request with no bytes is dropped by returning to INIT. Otherwise it waits 8 ms, or 16 ms
    /// before a resend and 32 ms before a retry, then writes under the semaphore. It allows at most
    /// 3 attempts, counting both TimeoutExceptions and the 2 s watchdog timer.
    /// </summary>
    protected async Task<ComTaskResult> comTaskTX(SerialPort serialPort)
    {
      if (dfcState_ != DataFrameCommunicationState.TX)
        return ComTaskResult.OK;

      if (sentRequest_?.DFRequest?.TxBuffer == null || sentRequest_.DFRequest.ByteCount < 1)
      {
        dfcState_ = DataFrameCommunicationState.INIT;
        return ComTaskResult.OK;
      }
      int waitTime = doResend_ ? 16 : 8;
      doResend_ = false;
      int txCount = 0;
      bool doTx = true;
      while (doTx)
      {
        // After three failed write attempts the task ends with ERROR_MAX_TX_REPEATS_REACHED.
        if (txCount >= 3)
        {
          return ComTaskResult.ERROR_MAX_TX_REPEATS_REACHED;
        }

        if (closingSerialPort_)
          return ComTaskResult.OK;

        await Task.Delay(waitTime, ct_);

        waitTime = 32;
        if (closingSerialPort_)
          return ComTaskResult.OK;

        // シリアルポートの操作を排他的に実行する
        bool result = await serialRWprotector_.WaitAsync(2000, ct_);
        if (!result)
          return ComTaskResult.SERIAL_PORT_ERROR;

        if (closingSerialPort_)
          return ComTaskResult.OK;

        // シリアルポートが開いているかを確認
        if (isSerialPortError_)
          return ComTaskResult.SERIAL_PORT_ERROR;

        if (serialPort?.IsOpen != true)
          return ComTaskResult.SERIAL_PORT_CLOSED;

        if (ct_.IsCancellationRequested)
          return ComTaskResult.CANCELED;

        Timer timedoutTimer = null;
        try
        {
          if (txCount > 0)
          {
            // 再送前に IN バッファ、OUT バッファをクリアしておく。
            TryDiscardBuffers(serialPort);
          }

          // A one-shot timer: due after 2000 ms with period -1. If Write is still blocked by then,
          // it discards both buffers and counts a failed attempt. If Write then returns, doTx is
          // already false and the loop ends with txCount above 0.
          timedoutTimer = new Timer(state =>
          {
            TryDiscardBuffers(serialPort);
            LogWarning(device_, EnumToString.GetEnJpText(MSG.TX_TIMEOUT));
            txCount++;
          }, null, 2000, -1);
          serialPort?.Write(sentRequest_.DFRequest.TxBuffer, 0, (int)sentRequest_.DFRequest.ByteCount);
          doTx = false;
        }
        catch (TimeoutException)
        {
          // ハングアップしたタイミングによって、入出力のバッファにゴミが入る場合があるので、
          // リトライ前にバッファをクリアする。
          txCount++;
        }
        finally
        {
          timedoutTimer?.Dispose();
          serialRWprotector_.Release();
        }
      }
      // PCP送信回数
      numOfFDQsent_++;

      if (ct_.IsCancellationRequested)
        return ComTaskResult.CANCELED;

      // The TX report is flagged as a com problem when any write was retried or the request has
      // been resent more than 5 times.
      progress_.Report(
        new ProgressOfComTask(
        isRx: false,
        isTx: true,
        dfcPair: null,
        callback: null,
        isComProblems: txCount > 0 || sendRepeatedTimes_ > 5));

      // A system-reset request expects no reply. After 3 s the state returns to IDLE, which takes
      // the next request, so this request's callback is never invoked.
      if (sentRequest_.DFRequest.FunctionCode == DataFrameFunctionCode.DO_SYSTEM_RESET)
      {
        // シリアルポートで送信が可能になるまで待つ
        await Task.Delay(3000, ct_);
        dfcState_ = DataFrameCommunicationState.IDLE;
      }
      else
      {
        dfcState_ = DataFrameCommunicationState.RX_START;
      }

      return ct_.IsCancellationRequested ? ComTaskResult.CANCELED : ComTaskResult.OK;
    }

    /// <summary>
    /// Clears rxBuffer_ and repeats single reads under the semaphore until at least one byte
    /// arrives. Empty reads are 10 ms apart. The timeout check runs only after an empty read, so
    /// the wait can exceed 100 ms by the length of one read. Other exceptions become
    /// SERIAL_PORT_ERROR, or CANCELED once cancellation was requested.
    /// </summary>
    protected async Task<ComTaskResult> comTaskRXreadSerialAsync(SerialPort serialPort)
    {
      // clear holder 
      rxBuffer_.DataLength = 0;
      sw_rx_time_.Restart();
      while (true)
      {
        bool result = await serialRWprotector_.WaitAsync(2000, ct_);
        if (!result)
          return ComTaskResult.SERIAL_PORT_ERROR;

        try
        {
          if (closingSerialPort_)
            return ComTaskResult.OK;

          // シリアルポートが開いているかを確認
          if (serialPort?.IsOpen != true)
            return ComTaskResult.SERIAL_PORT_CLOSED;

          if (ct_.IsCancellationRequested)
            return ComTaskResult.CANCELED;

          RxBuffer rxb = rxBuffer_;
          rxb.DataLength = await serialPort.BaseStream.ReadAsync(rxBuffer_.Buffer, 0, rxBuffer_.Buffer.Length, ct_).WithCancellation(ct_);
          rxb = null;
          if (rxBuffer_.DataLength > 0) break;
        }
        catch (TaskCanceledException)
        {
          TryDiscardBuffers(serialPort);
          return ComTaskResult.CANCELED;
        }
        catch (Exception)
        {
          rxBuffer_.DataLength = 0;
          if (ct_.IsCancellationRequested)
            return ComTaskResult.CANCELED;
          return ComTaskResult.SERIAL_PORT_ERROR;
        }
        finally
        {
          serialRWprotector_.Release();
        }

        // The limit is 1000 ms when the function code lies between READ_FILE and READ_DIR, as
        // judged by UTILS.Utils.IsInInterval, and 100 ms otherwise. After that, a resend is
        // requested.
        if (sw_rx_time_.ElapsedMilliseconds > (sentRequest_ != null && UTILS.Utils.IsInInterval(sentRequest_.DFRequest.FunctionCode, DataFrameFunctionCode.READ_FILE, DataFrameFunctionCode.READ_DIR) ? 1000 : 100))
        {
          doResend_ = true;
          break;
        }

        if (ct_.IsCancellationRequested)
          return ComTaskResult.CANCELED;

        await Task.Delay(10, ct_);
        if (ct_.IsCancellationRequested)
          return ComTaskResult.CANCELED;
      }
      sw_rx_time_.Stop();

      if (doResend_)
        return ComTaskResult.OK;

      // The RX indication is reported only when bytes actually arrived, not when the read timed
      // out.
      progress_.Report(new ProgressOfComTask(isRx: true, isTx: false, dfcPair: null, callback: null));
      return ComTaskResult.OK;
    }

    /// <summary>
    /// Reads one chunk and searches for 0xFF followed by 0x99. When found, dfaBuffer_ gets 0xFF and
    /// then the bytes from the 0x99 onward. For example, chunk [0x00,0xFF,0x99,0x10] gives idx 2
    /// and dfaBuffer_ [0xFF,0x99,0x10] of length 3. The 0xFF is written explicitly because it may
    /// have arrived in an earlier chunk.
    /// </summary>
    protected async Task<ComTaskResult> comTaskRX_START(SerialPort serialPort)
    {
      if (dfcState_ != DataFrameCommunicationState.RX_START)
        return ComTaskResult.OK;

      if (sentRequest_?.DFRequest?.TxBuffer == null || sentRequest_.DFRequest.ByteCount < 1)
      {
        dfcState_ = DataFrameCommunicationState.INIT;
        return ComTaskResult.OK;
      }
      ComTaskResult rt = await comTaskRXreadSerialAsync(serialPort);
      if (rt != ComTaskResult.OK) return rt;

      if (doResend_) return ComTaskResult.OK;

      int idx = FindDFStartReturnDFSB1Idx(rxBuffer_, ref isDFSB0Found_);
      if (idx >= 0)
      {
        isDFSB0Found_ = false;
        dfaBuffer_.Buffer[0] = 0xFF;
        dfaBuffer_.DataLength = 1;
        for (int i = idx; i < rxBuffer_.DataLength && dfaBuffer_.DataLength < dfaBuffer_.Buffer.Length; i++)
        {
          dfaBuffer_.Buffer[dfaBuffer_.DataLength] = rxBuffer_.Buffer[i];
          dfaBuffer_.DataLength++;
        }
        rxBuffer_.DataLength = 0;
        numOfReceivedInvalidBytes_ = 0;
        dfcState_ = DataFrameCommunicationState.RX_DFA;
      }
      else
      {
        // Bytes without a frame start add up across reads. For example, after 600 such bytes the
        // total passes 512, which counts one receive error and requests a resend.
        if (rxBuffer_.DataLength > 0)
          numOfReceivedInvalidBytes_ += (UInt32)rxBuffer_.DataLength;

        if (numOfReceivedInvalidBytes_ > 512)
        {
          numOfContinuousReceiveErrors_ += 1;
          numOfReceivedInvalidBytes_ = 0;
          doResend_ = true;
          return ComTaskResult.OK;
        }
      }

      // Without a start, the state still moves to RX_DFA, which keeps reading and re-searches what
      // it gathers.
      dfcState_ = DataFrameCommunicationState.RX_DFA;
      return ComTaskResult.OK;
    }

    /// <summary>
    /// Appends reads to dfaBuffer_ until DFA.NewDFA accepts it, then moves to WORKING. It reads
    /// again whenever fewer than 8 bytes are gathered or the last parse set rescan. Bytes that do
    /// not fit in the full buffer are dropped. If no parse succeeds and no further start is found,
    /// it returns to RX_START.
    /// </summary>
    protected async Task<ComTaskResult> comTaskRX_DFA(SerialPort serialPort)
    {
      if (dfcState_ != DataFrameCommunicationState.RX_DFA)
        return ComTaskResult.OK;

      if (sentRequest_?.DFRequest?.TxBuffer == null || sentRequest_.DFRequest.ByteCount < 1)
      {
        dfcState_ = DataFrameCommunicationState.INIT;
        return ComTaskResult.OK;
      }

      bool rescan = false;
      while (true)
      {
        // The |= keeps a rescan request from the previous parse. On entry only a short buffer
        // forces a read.
        rescan |= dfaBuffer_.DataLength < 8;
        if (rescan)
        {
          ComTaskResult rt = await comTaskRXreadSerialAsync(serialPort);
          if (rt != ComTaskResult.OK) return rt;
          if (doResend_) return ComTaskResult.OK;
        }

        for (int i = 0; i < rxBuffer_.DataLength && dfaBuffer_.DataLength < dfaBuffer_.Buffer.Length; i++)
        {
          dfaBuffer_.Buffer[dfaBuffer_.DataLength] = rxBuffer_.Buffer[i];
          dfaBuffer_.DataLength++;
        }
        rxBuffer_.DataLength = 0;
        // A null result with rescan true means more bytes are needed. With rescan false, the data
        // gathered so far is rejected.
        dfa_ = DFA.NewDFA(dfaBuffer_.Buffer, out rescan, dfaBuffer_.DataLength);
        if (dfa_ != null)
        {
          // 成功。次の操作へ移行する。
          break;
        }
        // 失敗。

        if (rescan == false)
        {
          if (dfaBuffer_.DataLength >= 512)
            numOfContinuousReceiveErrors_++;
          // The search starts at offset 1 to skip the current frame start. When a later 0x99
          // follows a 0xFF, the bytes from that 0x99 onward move to the front and the parse is
          // retried.
          int idx = FindDFStartReturnDFSB1Idx(dfaBuffer_, ref isDFSB0Found_, 1);
          int dataLenOld = dfaBuffer_.DataLength;

          dfaBuffer_.DataLength = 0;
          if (idx > 0)
          {
            for (int i = idx; i < dataLenOld; i++)
            {
              dfaBuffer_.Buffer[dfaBuffer_.DataLength] = dfaBuffer_.Buffer[i];
              dfaBuffer_.DataLength++;
            }
          }
          else
          {
            break;
          }
        }
      }

      if (dfa_ == null)
      {
        dfcState_ = DataFrameCommunicationState.RX_START;
        return ComTaskResult.OK;
      }

      dfcState_ = DataFrameCommunicationState.WORKING;
      return ComTaskResult.OK;
    }

    protected ComTaskResult comTaskWORKING()
    {
      if (dfcState_ != DataFrameCommunicationState.WORKING)
        return ComTaskResult.OK;

      // A reply that DFCPair.New cannot pair with the request leads to a resend instead of a
      // callback.
      DFCPair dfcp = DFCPair.New(sentRequest_.DFRequest, dfa_, sentRequest_.Tag);
      if (dfcp == null)
      {
        doResend_ = true;
        return ComTaskResult.OK;
      }

      ProgressOfComTask poct = new ProgressOfComTask(isRx: false, isTx: false, dfcPair: dfcp, callback: sentRequest_.Callback);
      // sentRequest_ is cleared before reporting, so the queue queries already treat the request
      // as done when its callback runs.
      sentRequest_ = null;
      progress_.Report(poct);

      DeviceManager.SetPLCErrorCode(device_, dfcp.Response.ErrorCode);

      // INIT makes the next pass reset the counters and take the next request.
      dfcState_ = DataFrameCommunicationState.INIT;
      dfa_ = null;
      return ComTaskResult.OK;
    }

    /// <summary>
    /// Returns the index of a 0x99 that directly follows a 0xFF, including a 0xFF seen in an
    /// earlier call through the ref flag. Any other byte after a 0xFF clears the flag, but a
    /// repeated 0xFF keeps it. For example, [0xFF,0xFF,0x99] gives 2, while [0xFF,0x00,0x99] gives
    /// -1. On -1, the flag tells whether the last byte scanned was 0xFF.
    /// </summary>
    protected static int FindDFStartReturnDFSB1Idx(RxBuffer rxb, ref bool isDFSB0Found, int startOffset = 0)
    {
      if (rxb == null) return -1;
      // An offset outside 0 to DataLength-1, as judged by Utils.IsNotInInterval, falls back to 0.
      if (UTILS.Utils.IsNotInInterval(startOffset, 0, rxb.DataLength - 1)) startOffset = 0;

      for (int i = startOffset; i < rxb.DataLength; i++)
      {
        if (isDFSB0Found)
        {
          if (rxb.Buffer[i] == 0x99) return i;
          isDFSB0Found = rxb.Buffer[i] == 0xFF;
          continue;
        }

        if (rxb.Buffer[i] == 0xFF)
        {
          isDFSB0Found = true;
          continue;
        }
      }
      return -1;
    }

    /// <summary>
    /// Opens the port as 8 data bits, even parity, one stop bit and no handshake, with DTR and RTS
    /// on, 500 ms timeouts and 16384-byte buffers. A failing Open throws to ComTaskAsync, which
    /// reports BOOT_FALIED.
    /// </summary>
    protected static SerialPort GetConnectedSerialPort(string portName, int baudrate)
    {
      SerialPort serialPort = new SerialPort()
      {
        PortName = portName,
        BaudRate = baudrate,
        Parity = Parity.Even,
        DataBits = 8,
        StopBits = StopBits.One,
        Handshake = Handshake.None,
        DiscardNull = false,
        ReceivedBytesThreshold = 1,
        ReadTimeout = 500,
        WriteTimeout = 500,
        ReadBufferSize = 16384,
        WriteBufferSize = 16384,
        DtrEnable = true,
        RtsEnable = true,
      };
      serialPort.Open();
      return serialPort;
    }


    #region RxBuffer

    /// <summary>
    /// A fixed-size byte array plus the count of valid bytes. DataLength starts at -1 until
    /// something sets it.
    /// </summary>
    public class RxBuffer
    {
      public byte[] Buffer { get; }
      public int DataLength { get; set; } = -1;

      public RxBuffer(int size = 514)
      {
        if (size < 1) size = 514;
        Buffer = new byte[size];
      }

      /// <summary>
      /// Returns the bytes as text when each one is printable ASCII, CR, LF or TAB, and as a hex
      /// dump otherwise. It returns "NO Rx!" when DataLength lies outside 1 to Buffer.Length. For
      /// example, "OK\r\n" gives the quoted text, while 0x41 0x00 gives the hex form.
      /// </summary>
      public string GetRxString()
      {
        if (Buffer == null || Buffer.Length < 1 || UTILS.Utils.IsNotInInterval(DataLength, 1, Buffer.Length))
          return "NO Rx!";

        // Rxデータを配列から文字列へ
        System.Text.StringBuilder sb = new System.Text.StringBuilder(DataLength + 2);
        bool isOnlyPrintableCharacters = true; // ASCII codes（0x20～0x7E）, CR, LF, TAB only

        for (int i = 0; i < DataLength; i++)
        {
          byte code = Buffer[i];
          switch (code)
          {
            case 0x0A: // LF
            case 0x0D: // CR
            case 0x09: // TAB
              break;
            default:
              if (code < 0x20 || code > 0x7E)
              {
                isOnlyPrintableCharacters = false;
              }
              break;
          }
          // At the first non-printable byte, text building stops, and the whole buffer is shown as
          // hex instead.
          if (!isOnlyPrintableCharacters) break;
          sb.Append((char)code);
        }

        if (!isOnlyPrintableCharacters)
        {
          return $"Rx = {{ {UTILS.Utils.ToHex(Buffer, -1, ' ', 1, DataLength)}}}";
        }

        return $"Rx = \"{sb.ToString()}\"";
      }

      /// <summary>
      /// The copy always has the default 514-byte size, so DataLength must lie between 0 and 514
      /// for Array.Copy to succeed.
      /// </summary>
      public RxBuffer Copy()
      {
        RxBuffer rbTgt = new RxBuffer();
        Array.Copy(Buffer, rbTgt.Buffer, DataLength);
        rbTgt.DataLength = DataLength;
        return rbTgt;
      }
    }
    #endregion

    #region DISCONNECT DATA

    /// <summary>
    /// In the shown code, Exception is set only when Result is EXCEPTION.
    /// </summary>
    public struct DisconnectedEventArgs
    {
      public IDeviceDataReadOnly Device { get; }
      public ComTaskResult Result { get; }
      public Exception Exception { get; }

      public DisconnectedEventArgs(IDeviceDataReadOnly device, ComTaskResult result, Exception ex)
      {
        Device = device;
        Result = result;
        Exception = ex;
      }
    }

    /// <summary>
    /// A single message type for the three kinds of report that ReportProgessCallback handles:
    /// RX/TX activity, a completed pair with its callback, and end-of-task data in DEA.
    /// </summary>
    protected struct ProgressOfComTask
    {
      public bool IsRx { get; }
      public bool IsTx { get; }
      public bool IsComProblems { get; }
      public DFCResponseCallback Callback { get; }
      public DFCPair DFCPair { get; }
      public DisconnectedEventArgs? DEA { get; }

      public ProgressOfComTask(bool isRx, bool isTx, DFCPair dfcPair, DFCResponseCallback callback, bool isComProblems = false)
      {
        IsRx = isRx;
        IsTx = isTx;
        IsComProblems = isComProblems;
        DFCPair = dfcPair;
        Callback = callback;
        DEA = null;
      }

      public ProgressOfComTask(DisconnectedEventArgs dea)
      {
        IsRx = false;
        IsTx = false;
        IsComProblems = false;
        DFCPair = null;
        Callback = null;
        DEA = dea;
      }
    }
    #endregion

    #region RX/TX INDICATOR

    /// <summary>
    /// Carries the RX/TX flags and the device to RxTxIndicationEvent subscribers.
    /// </summary>
    public struct RxTxIndicationEventArgs
    {
      public bool IsRx { get; }
      public bool IsTx { get; }
      public bool IsComProblems { get; }

      public IDeviceDataReadOnly Device { get; }

      public RxTxIndicationEventArgs(IDeviceDataReadOnly device, bool isRx, bool isTx, bool isProblems)
      {
        Device = device;
        IsRx = isRx;
        IsTx = isTx;
        IsComProblems = isProblems;
      }
    }
    #endregion

    #region ENUMERATION

    /// <summary>
    /// BOOT lasts until the open attempt ends. CONNECTED lasts from a successful open until the
    /// loop ends, ENDING covers the end report, and DISCONNECTED follows the port's close.
    /// </summary>
    public enum ComTaskCommunicationState : int
    {
      BOOT = 0,
      BOOT_FALIED,
      CONNECTED,
      ENDING,
      DISCONNECTED,
    }

    /// <summary>
    /// Every step returns OK to keep the loop running; any other value ends the task with that
    /// value.
    /// </summary>
    public enum ComTaskResult : int
    {
      OK = 0,
      SERIAL_PORT_CLOSED,
      SERIAL_PORT_ERROR,
      ERROR_RECEIVE_INVALID_DATA,
      ERROR_MAX_REPEATS_REACHED,
      ERROR_MAX_TX_REPEATS_REACHED,
      EXCEPTION,
      CANCELED,
      DISPOSED,
    }

    /// <summary>
    /// The steps cycle INIT, IDLE, TX, RX_START, RX_DFA, WORKING and back to INIT. A resend jumps
    /// back to IDLE, and a failed parse returns to RX_START.
    /// </summary>
    public enum DataFrameCommunicationState : int
    {
      INIT = 0,
      IDLE = 1,
      TX = 2,
      RX_START = 3,
      RX_DFA = 4,
      WORKING = 5,
    }
    #endregion
  }
}
