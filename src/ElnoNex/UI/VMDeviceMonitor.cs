/*
 * A view model that watches the device selected in DeviceManager and keeps three things up to
 * date. It reads the device's 6000-word instruction memory chunk by chunk, compiles it into a
 * mnemonic program, and collects the timers that program uses. Reading starts in
 * MonitorInit_inLock, continues from MemInstruction_Respose_Received until the end is detected,
 * and then compiles on a background task. Operand polling is driven by SetMonitorDFQ and
 * GetDataForOpers, which store the next query and operand set. TryMakeNextRequestGroup_Lock turns
 * these into a RequestGroup, and RequestGroup_Finished stores its result as DataFromPLC and starts
 * the next group. Shared fields are guarded by padlock_.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using UTILS;

namespace ElnoNex.UI
{
    public class VMDeviceMonitor : VMWithPadlock, IDisposable
    {
        public const int                                    MP_COMMENT_OFFSET               = 20;
        /// <summary>
        /// The most instruction words asked for in one read: 0x7E is 126 words, which is 504 bytes
        /// at 4 bytes per word.
        /// </summary>
        private const int                                   INSTRUCTION_DATA_LENGTH_PER_ADU_MAX = 0x7E;

        private PLCData?                                    DataFromPLCFiled_               = null;
        private bool                                        IsPLCErrorFiled_;
        private PLC_MnemonicProgram?                        MPFromDeviceFiled_              = null;
        private DMState                                     StateFiled_;
        private IReadOnlyDictionary<int, PLCTimerInfo>?     UsedTimersFiled_                = null;
        private bool                                        IsNewerFirmwareInDeviceFiled_   = false;

        private bool                                        isDisposed_                     = false;

        protected IDeviceDataReadOnly?                      device_                         = null;
        protected Task?                                     taskProgramFromDeviceCompile_   = null;

        /// <summary>
        /// While this group is set and its requests are still queued, no new group is built.
        /// </summary>
        private RequestGroup?                               activeRequestGroup_             = null;
        /// <summary>
        /// The latest query and operand set are each replaced on every call, never merged; the next
        /// group built uses whatever they hold at that moment.
        /// </summary>
        private DFQ?                                        dfqNext_                        = null;
        private HashSet<PLC_Operand>?                       opersNext_                      = null;

        public VMDeviceMonitor()
        {
            // These static subscriptions are removed only in Dispose.
            DeviceManager.StaticPropertyChanged += DeviceManager_StaticPropertyChanged;
            DeviceManager.FirmwareReceived      += DeviceManager_FirmwareReceived;

            lock (padlock_)
            {
                // Starts the first instruction-memory read when a device is already selected and
                // OK.
                MonitorInit_inLock();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (padlock_)
            {
                // A second Dispose call returns here, so the unsubscriptions and clearing run
                // once.
                if (isDisposed_) { return; }

                DeviceManager.StaticPropertyChanged -= DeviceManager_StaticPropertyChanged;
                DeviceManager.FirmwareReceived      -= DeviceManager_FirmwareReceived;

                DataFromPLCFiled_                   =  null;
                UsedTimersFiled_                    =  null;
                MPFromDeviceFiled_                  =  null;

                dfqNext_                            =  null;
                opersNext_?.Clear();
                opersNext_                          =  null;

                PropertyChangedRemoveAllEventSubscribers();
                isDisposed_ = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        #region Properties
        [Description("smartPLC data (Read Only)")]
        [Category("DeviceMonitor")]
        public PLCData? DataFromPLC
        {
            get { return DataFromPLCFiled_; }
            protected set
            {
                NotPulbicSetProperty(ref DataFromPLCFiled_, value);
            }
        }

        [Description("is smartPLC error (Read Only)")]
        [Category("DeviceMonitor")]
        public bool IsPLCError
        {
            get { return IsPLCErrorFiled_; }
            protected set 
            { 
                NotPulbicSetProperty(ref IsPLCErrorFiled_, value); 
            }
        }

        [Description("Mnemonic Program from device (Read Only)")]
        [Category("DeviceMonitor")]
        public PLC_MnemonicProgram? MPFromDevice
        {
            get { return MPFromDeviceFiled_; }
            protected set
            {
                NotPulbicSetProperty(ref MPFromDeviceFiled_, value);
            }
        }

        [Description("State of Device Monitor (Read Only)")]
        [Category("DeviceMonitor")]
        public DMState State
        {
            get { return StateFiled_;}
            protected set
            {
                NotPulbicSetProperty(ref StateFiled_, value);
            }
        }

        [Description("Used Timers In Program (Read Only)")]
        [Category("DeviceMonitor")]
        public IReadOnlyDictionary<int, PLCTimerInfo>? UsedTimers
        {
            get { return UsedTimersFiled_; }
            protected set
            {
                NotPulbicSetProperty(ref UsedTimersFiled_, value);
            }
        }

        [Description("DeviceHasNewerFirmWare (Read Only)")]
        [Category("DeviceMonitor")]
        public bool IsNewerFirmwareInDevice
        {
            get { return IsNewerFirmwareInDeviceFiled_; }
            protected set
            {
                NotPulbicSetProperty(ref IsNewerFirmwareInDeviceFiled_, value);
            }
        }
        #endregion Properties

        /// <summary>
        /// The query is stored without taking the lock. If a group is still active, it is picked up
        /// later when RequestGroup_Finished calls TryMakeNextRequestGroup_Lock.
        /// </summary>
        public void SetMonitorDFQ(DFQ? dfq)
        {
            if (isDisposed_) { return; }
            dfqNext_    = dfq;
            TryMakeNextRequestGroup_Lock();
        }

        public void GetDataForOpers(HashSet<PLC_Operand>? hs)
        {
            if (isDisposed_) { return; }
            opersNext_  = hs;
            TryMakeNextRequestGroup_Lock();
        }

        /// <summary>
        /// 可能なら、operation requestをqueueに積む。
        /// </summary>
        public static bool SetDataForOperand(RequestForNewDataValue reqNDV, DFCResponseCallback callback)
        {
            // Static and independent of this instance's state. It returns false when the query or
            // request cannot be built or the enqueue fails.
            DFQ? dFQ_Set        = DFQ.NewDFQ_SetOperandData(reqNDV);
            DFRequestToSend? rq = DFRequestToSend.New(dFQ_Set, callback);
            return rq == null  ? false : DeviceManager.EnqueueRequestForDevice(rq);
        }

        /// <summary>
        /// stateがENQUEUE_ERRORの場合、OKに戻す。
        /// </summary>
        public void IgnoreError()
        {
            LockDoActionAndAfterEmitEvents(() =>
            {
                if (State == DMState.ENQUEUE_ERROR) { State = DMState.OK; }
            });
        }

        #region private

        private void DeviceManager_StaticPropertyChanged(object? sender, PropertyChangedEventArgs? e)
        {
            // Only SelectedDevice changes matter here.
            if (String.Equals("SelectedDevice", e?.PropertyName))
            {
                // Reinitialises when there is no device, a different device, or a status other
                // than OK or OK_WITH_PROBLEMS. MonitorInit_inLock accepts only DEVICE_MONITOR_OK,
                // so a newly selected device in OK_WITH_PROBLEMS ends in NO_DEVICE.
                if (    DeviceManager.SelectedDevice == null
                    || (DeviceManager.SelectedDevice != device_)
                    || !(   DeviceManager.SelectedDevice.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK
                         || DeviceManager.SelectedDevice.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK_WITH_PROBLEMS))
                {
                    LockDoActionAndAfterEmitEvents(MonitorInit_inLock);
                    return;
                }

                TryMakeNextRequestGroup_Lock();
                LockDoActionAndAfterEmitEvents(() =>
                {
                    IsPLCError = device_?.MonitorPlcIsOK == false;
                });
            }
        }
        private void DeviceManager_FirmwareReceived()
        {
            LockDoActionAndAfterEmitEvents(MonitorInit_inLock);
        }

        private async void MemInstruction_Respose_Received(IDeviceDataReadOnly dd, DFCPair dfcPair)
        {
            if (    dfcPair?.Response == null 
                ||  dfcPair.Response.FunctionCode != DataFrameFunctionCode.READ_INSTRUCTION_MEMORY_RANGES)  { return; }

            Action? action = null;

            lock (padlock_)
            {
                if (isDisposed_) { return; }

                // Drops late responses that belong to a previously monitored device.
                if (dd == null || dd != device_){ return; }

                IReadOnlyList<UTILS.Range>? fc5RangeList = dfcPair.Request?.FC5RangeList;
                if(fc5RangeList == null || fc5RangeList.Count < 1)          { return; }

                // The 6000-word buffer travels as the request Tag, so every chunk of one read
                // fills the same array.
                uint[]? insMem = dfcPair.Tag as uint[];
                if (insMem == null || insMem.Length != 6000)                { return; }

                ArraySeg<byte> rawData = dfcPair?.Response.Data;
                int offset = 0;

                foreach (UTILS.Range range in fc5RangeList)
                {
                    // Each word is 4 bytes, little-endian: bytes 01 02 03 04 give 0x04030201. The
                    // loop stops early if the response holds fewer bytes than the range asks for.
                    for (int adr = range.from; adr <= range.to && offset + 3 < rawData.Count; adr++, offset += 4)
                    {
                        insMem[adr] = (uint)(((uint)rawData[offset + 3] << 24) | ((uint)rawData[offset + 2] << 16) | ((uint)rawData[offset + 1] << 8) | rawData[offset]);
                    }
                }

                int lastAdr = fc5RangeList.Last().to;
                // End detection: the chunk reached address 5999, or its last four words are zero.
                // For example, chunk 0..125 ending in four zero words triggers compiling;
                // otherwise reading continues at 126.
                if (lastAdr >= 5999 || (lastAdr > 3 && insMem[lastAdr] == 0 && insMem[lastAdr - 1] == 0 && insMem[lastAdr - 2] == 0 && insMem[lastAdr - 3] == 0))
                {
                    action = () => { CompileAndFindTimers(insMem); };
                }
                else
                {
                    // Passing -1 makes the next chunk use the default size of 126 words.
                    SendInstructionMemoryReadADU_noLock(lastAdr + 1, -1, insMem);
                }
            }

            if (action != null)
            {
                try
                {
                    // Awaiting the previous compile keeps only one compile running at a time. The
                    // await happens outside the lock, because await is not allowed inside lock.
                    if (taskProgramFromDeviceCompile_ != null)
                    {
                        try { await taskProgramFromDeviceCompile_; } catch (Exception ex) { DeviceManager.LogException(null, ex); }
                        taskProgramFromDeviceCompile_.Dispose();
                    }

                    // CompileAndFindTimers runs on a thread-pool thread and sets properties from
                    // there.
                    taskProgramFromDeviceCompile_ = Task.Run(action);
                }
                catch(Exception ex)
                {
                    DeviceManager.LogException(null, ex);
                }
            }

            // Events are emitted after the lock has been released.
            EmitEvents_Lock();
        }


        private void RequestGroup_Finished(RequestGroup rg)
        {
            // activeRequestGroup_ is read here without taking padlock_.
            var arg = activeRequestGroup_;

            if (isDisposed_) { return; }

            // Only the group this instance is waiting for updates DataFromPLC; a stale group still
            // triggers the next attempt below.
            if(rg == arg && rg != null)
            {
                activeRequestGroup_ = null;

                IReadOnlyList<DFCPair>? dfcPairs = rg.ReceivedDataList;
                if(dfcPairs != null)
                {
                    DataFromPLC = new PLCData(dfcPairs);
                }
            }

            TryMakeNextRequestGroup_Lock();

            EmitEvents_Lock();
        }

        private void CompileAndFindTimers(uint[] insMem)
        {
            var mpState = PLC_MnemonicProgram.CompileFromInsMemory(insMem, new PLC_MnemonicProgram.MPSettings(null, MP_COMMENT_OFFSET, 0, -1, true, null, 200, null));

            IReadOnlyList<PLC_MnemonicProgram.MPLine>? mpLines = mpState?.MPLines_;

            // An empty or failed compile still publishes the program state, with no timers.
            if(mpLines == null || mpLines.Count < 1)
            {
                UsedTimers      = null;
                MPFromDevice    = mpState;
                EmitEvents_Lock();
                return;
            }

            Dictionary<int, PLCTimerInfo>? dict = null;

            // For each timer number, the first line that uses it wins; later lines with the same
            // number are skipped.
            foreach(PLC_MnemonicProgram.MPLine mpLine in mpLines)
            {
                if (mpLine?.IsInstructionValid != true) { continue; }
                PLC_Instruction.InsType insType = mpLine.Instruction?.Type_ ?? PLC_Instruction.InsType.invalid;
                if (! PLC_Instruction.GroupTimer_.Contains(insType)) { continue; }
                int timerNumber = mpLine.Instruction.Oper1_?.Value_ ?? -1;
                if (UTILS.Utils.IsNotInInterval(timerNumber, 0, 99)) { continue; }
                if (dict?.ContainsKey(timerNumber) == true) { continue; }

                PLCTimerInfo? timerInfo = PLCTimerInfo.New(mpLine.Instruction);
                if (timerInfo != null)
                {
                    dict ??= new Dictionary<int, PLCTimerInfo>();
                    dict.Add(timerNumber, timerInfo);
                }
            }

            // When no timers are found, UsedTimers is null rather than an empty dictionary.
            if (dict == null || dict.Count < 1) 
            {
                UsedTimers      = null;
            }
            else
            {
                UsedTimers      = dict;
            }

            MPFromDevice        = mpState;

            EmitEvents_Lock();
        }

        /// <summary>
        /// Clears the program and data. Only a device in DEVICE_MONITOR_OK becomes device_ and gets
        /// a read from address 0 with a fresh buffer.
        /// </summary>
        private void MonitorInit_inLock()
        {
            if (isDisposed_) { return; }

            MPFromDevice        = null;
            DataFromPLC         = null;
            if (DeviceManager.SelectedDevice?.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK)
            {
                device_ = DeviceManager.SelectedDevice;
                IsNewerFirmwareInDevice = device_?.MonitorReportedFirmware?.IsNewerThanElnoNexKnows == true;
                State           = DMState.OK;
                SendInstructionMemoryReadADU_noLock(0, -1, null);
            }
            else
            {
                IsNewerFirmwareInDevice = false;
                State           = DMState.NO_DEVICE;
                device_         = null;
            }

            IsPLCError          = device_?.MonitorPlcIsOK == false;
        }

        private void SendInstructionMemoryReadADU_noLock(int fromAdr, int nADRtoRead, uint[]? insMem)
        {
            // Any state other than OK, including ENQUEUE_ERROR, stops the chunk chain until
            // IgnoreError or a reinit.
            if(isDisposed_  ||  State != DMState.OK || Utils.IsNotInInterval(fromAdr, 0, 5999)) { return; }

            // A size outside 1..126, such as -1, becomes 126.
            if (Utils.IsNotInInterval(nADRtoRead, 1, INSTRUCTION_DATA_LENGTH_PER_ADU_MAX)){ nADRtoRead = INSTRUCTION_DATA_LENGTH_PER_ADU_MAX; }

            // Clamps the read at the end of memory: from 5940, 126 becomes 60, giving range
            // 5940..5999.
            if((fromAdr + nADRtoRead) > 6000) { nADRtoRead = 6000 - fromAdr; }

            // Returns without sending when DeviceManager reports false for requests with this
            // callback.
            if(!DeviceManager.NoRequestsInQueueAndActuallySent(MemInstruction_Respose_Received)) { return; }
            if(insMem == null || insMem.Length != 6000) { insMem = new uint[6000]; }

            if (! DeviceManager.EnqueueRequestForDevice(DFRequestToSend.New(DFQ.NewDFQ_ReadInsMemory(new List<UTILS.Range>() { new UTILS.Range(fromAdr, fromAdr + (nADRtoRead -1)) }), MemInstruction_Respose_Received, insMem)))
            {
                // A failed enqueue moves the monitor into ENQUEUE_ERROR, which blocks further
                // chunk reads.
                State = DMState.ENQUEUE_ERROR;
            }
        }

        /// <summary>
        /// Builds one set of queries made of dfqNext_ plus FC7 word reads for requested operands
        /// that dfqNext_ does not already cover. The group is created only when that set is not
        /// empty.
        /// </summary>
        private void TryMakeNextRequestGroup_Lock()
        {
            HashSet<DFQ>    hs = new();
            lock (padlock_)
            {
                if (isDisposed_) { return; }
                if (activeRequestGroup_ != null)
                {
                    // The active group is dropped once none of its requests remain queued;
                    // otherwise building waits.
                    if (DeviceManager.NoRequestsWithTagInQueueAndActuallySent(activeRequestGroup_))
                    {
                        activeRequestGroup_ = null;
                    }
                    else { return; }
                }

                if (dfqNext_ != null) { hs.Add(dfqNext_); }
                if (opersNext_ != null && opersNext_.Count > 0)
                {
                    HashSet<DFQ.FC7Value>   hs7val      = new();
                    DFQ.FC7Value?           fc7_tmp     = null;

                    foreach (PLC_Operand operand in opersNext_)
                    {
                        PLC_Operand.OpType opType = operand?.Type_ ?? PLC_Operand.OpType.invalid;
                        // Operand types are compared by enum order; those outside C..TM are
                        // skipped.
                        if(Utils.IsNotInInterval(opType, PLC_Operand.OpType.C, PLC_Operand.OpType.TM)) { continue; }
                        // isAMG16 operands are requested per block of 100: operand value 245 asks
                        // for block 2.
                        if (PLC_Operand.opInfo_[(byte)opType].isAMG16)
                        {
                            if (dfqNext_?.CheckIsOperIsRequested(operand) != true)
                            {
                                fc7_tmp = DFQ.FC7Value.New(opType, operand.Value_ / 100);
                                if (fc7_tmp != null) { hs7val.Add(fc7_tmp); }
                            }
                        }
                        else
                        {
                            // TM numbers from 900 up are shifted down by 800: TM 905 is read as
                            // 105.
                            int tmpValue = opType == PLC_Operand.OpType.TM && operand.Value_ >= 900
                                           ?    operand.Value_ - 800
                                           :    operand.Value_;

                            // A long operand takes two words. The second word, value+1, is added
                            // unless dfqNext_ already requests it.
                            if (operand.IsLong_ && dfqNext_?.CheckIsOperIsRequested(new PLC_Operand(opType, operand.Value_ + 1, false, false)) != true)
                            {
                                fc7_tmp = DFQ.FC7Value.New(opType, tmpValue + 1);
                                if (fc7_tmp != null) { hs7val.Add(fc7_tmp); }
                            }

                            if (dfqNext_?.CheckIsOperIsRequested(operand.IsLong_ ? new PLC_Operand(opType, operand.Value_, false, false) : operand) != true)
                            {
                                fc7_tmp = DFQ.FC7Value.New(opType, tmpValue);
                                if (fc7_tmp != null) { hs7val.Add(fc7_tmp); }
                            }
                        }
                    }

                    // The FC7 values are split into DFQs by NewDFQList_ReadUI16Values; null items
                    // are skipped.
                    if (hs7val.Count > 0)
                    {
                        List<DFQ>? dfqs7 = DFQ.NewDFQList_ReadUI16Values(hs7val.ToList());
                        if (dfqs7 != null)
                        {
                            foreach (DFQ dfqItem in dfqs7)
                            {
                                if (dfqItem != null) { hs.Add(dfqItem); }
                            }
                        }
                    }
                }
            }

            if (hs.Count > 0)
            {
                // The group is created and assigned after padlock_ has been released.
                activeRequestGroup_ = new RequestGroup(hs, RequestGroup_Finished);
            }
        }
        #endregion private
    }
}
