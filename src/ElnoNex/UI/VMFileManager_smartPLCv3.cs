/*
 * Moves files and directory listings between the PC and the selected device by chaining request
 * frames through DeviceManager's queue. Each public operation checks disposal, the busy flag and
 * State, then enqueues an open request. Its reply handler parses a little-endian header, stores or
 * appends the payload, and enqueues the next chunk request with the same handler until the device
 * sets the close bit. State, IsOperationInProgress, Progress and device_ are shared between UI
 * calls and reply handlers and are changed under padlock_, with property events emitted afterwards
 * by the base class helpers. A change of selected device or a firmware receipt re-runs
 * Init_inLock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using UTILS;

namespace ElnoNex.UI
{
    public class VMFileManager_smartPLCv3 : VMWithPadlock, IDisposable
    {
        /// <summary>
        /// High bit of the 16-bit id word at the start of every reply marks the last frame; e.g.
        /// bytes 0x05,0x80 give 0x8005, so the close bit is set and the id is 5.
        /// </summary>
        private const UInt16 FILE_CLOSE_MASK = 0x8000;
        /// <summary>
        /// Low 15 bits of the same word are the file or directory id; the read handlers treat an id
        /// of zero as a failed reply.
        /// </summary>
        private const UInt16 FILE_ID_MASK = 0x7FFF;

        /// <summary>
        /// Upper bound in bytes (15,728,640) for transfers; both write overloads and the file-read
        /// handler check against it.
        /// </summary>
        private const uint MAX_FILE_SIZE = 0xF00000;

        // -------- IDisposable

        private bool isDisposed_ = false;

        /// <summary>
        /// Subscribes to device-selection and firmware events before the first Init_inLock, so
        /// State starts as OK or NO_DEVICE depending on the device selected at construction.
        /// </summary>
        public VMFileManager_smartPLCv3()
        {
            DeviceManager.StaticPropertyChanged += DeviceManager_StaticPropertyChanged;
            DeviceManager.FirmwareReceived += DeviceManager_FirmwareReceived;
            lock (padlock_)
            {
                Init_inLock();
            }
        }

        /// <summary>
        /// A second call returns at the isDisposed_ check. Fields are reset directly rather than
        /// through the properties, so no change notifications are queued, and subscribers are
        /// removed afterwards; the disposing flag is not used. Replies that arrive later return
        /// early on isDisposed_.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (padlock_)
            {
                if (isDisposed_)
                    return;

                DeviceManager.StaticPropertyChanged -= DeviceManager_StaticPropertyChanged;
                DeviceManager.FirmwareReceived -= DeviceManager_FirmwareReceived;

                RootField_ = null;
                ProgressField_ = -1;
                IsOperationInProgressField_ = false;
                IsReadErrorField_ = false;
                IsWriteErrorField_ = false;

                PropertyChangedRemoveAllEventSubscribers();

                isDisposed_ = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        // ------------- Propeties ----------------------

        private bool IsReadErrorField_ = false;

        /// <summary>
        /// Set by failed file reads and directory listings and also by failed write replies;
        /// nothing in this class clears it except Dispose.
        /// </summary>
        [Description("is read error (Read Only)")]
        [Category("FileManager_smartPLCv3")]
        public bool IsReadError
        {
            get => IsReadErrorField_;
            protected set => this.NotPulbicSetProperty(ref IsReadErrorField_, value, nameof(IsReadError));
        }

        private bool IsWriteErrorField_ = false;

        /// <summary>
        /// Set by failed write or delete replies; like IsReadError it is only cleared by Dispose.
        /// </summary>
        [Description("is write error (Read Only)")]
        [Category("FileManager_smartPLCv3")]
        public bool IsWriteError
        {
            get => IsWriteErrorField_;
            protected set => this.NotPulbicSetProperty(ref IsWriteErrorField_, value, nameof(IsWriteError));
        }

        private bool IsOperationInProgressField_ = false;

        /// <summary>
        /// Enqueue_reqest sets the backing field directly, bypassing the setter; the handlers,
        /// Cancel and Init_inLock clear it through the property.
        /// </summary>
        [Description("is operation in progress (Read Only)")]
        [Category("FileManager_smartPLCv3")]
        public bool IsOperationInProgress
        {
            get => IsOperationInProgressField_;
            protected set => this.NotPulbicSetProperty(ref IsOperationInProgressField_, value, nameof(IsOperationInProgress));
        }

        private int ProgressField_;

        /// <summary>
        /// Enqueue_reqest sets the percentage already transferred before each request, reaching 99
        /// for the final chunk; it goes back to -1 when an operation ends or fails.
        /// </summary>
        [Description("progress % (Read Only)(negative values are no operation)(100 and more job done)")]
        [Category("FileManager_smartPLCv3")]
        public int Progress
        {
            get => ProgressField_;
            protected set => this.NotPulbicSetProperty(ref ProgressField_, value, nameof(Progress));
        }

        private FMState StateField_;

        /// <summary>
        /// New operations start only from OK, after IgnoreError has turned ENQUEUE_ERROR or
        /// CANCELED back into OK. NO_DEVICE blocks them until Init_inLock finds a suitable device.
        /// </summary>
        [Description("State of File Manager of smartPLC v3 (controlled by CB_LPC54606) (Read Only)")]
        [Category("FileManager_smartPLCv3")]
        public FMState State
        {
            get => StateField_;
            protected set => this.NotPulbicSetProperty(ref StateField_, value, nameof(State));
        }

        private IReadOnlyList<DirItem> RootField_ = null;

        /// <summary>
        /// Replaced with the collected list when a listing ends with the close bit, and set to null
        /// by Init_inLock; a failed listing leaves the previous value.
        /// </summary>
        [Description("Content of root directory of smartPLC v3 (controlled by CB_LPC54606) (Read Only)")]
        [Category("FileManager_smartPLCv3")]
        public IReadOnlyList<DirItem> Root
        {
            get => RootField_;
            protected set => this.NotPulbicSetProperty(ref RootField_, value, nameof(Root));
        }

        // ------------- Methods ----------------------

        public void IgnoreError() => LockDoActionAndAfterEmitEvents(() => { if (State == FMState.ENQUEUE_ERROR || State == FMState.CANCELED) State = FMState.OK; });

        /// <summary>
        /// Only marks the state. Requests already queued still get replies, and each reply handler
        /// turns CANCELED into FM_OPERATION_CANCELED for the callback and enqueues nothing more.
        /// The next operation's IgnoreError resets it to OK.
        /// </summary>
        public void Cancel() => LockDoActionAndAfterEmitEvents(() => { State = FMState.CANCELED; IsOperationInProgress = false; });

        /// <summary>
        /// Enqueues an open request for the device file and carries the PC path and callback in a
        /// FileTransferInfo with no buffer yet. ReadFile_Respose_Received allocates the buffer once
        /// the open reply states the length. Returns false when disposed, busy, not OK,
        /// DeviceManager still reports read requests for this handler, or the request cannot be
        /// built or queued.
        /// </summary>
        public bool ReadFileFormSmartPLCv3(string filename, VMFMFileTransferCallback callback, string pcFilePathWithName) => LockDoFunctionAndAfterEmitEvents(() =>
        {
            if (isDisposed_)
                return false;

            if (IsOperationInProgress)
                return false;

            // Lets a new read start after a cancel or an enqueue failure without a separate reset.
            IgnoreError();

            if (State != FMState.OK)
                return false;

            if (!DeviceManager.NoRequestsInQueueAndActuallySent(ReadFile_Respose_Received))
                return false;

            DFRequestToSend rs = DFRequestToSend.New(DFQ.NewDFQ_OpenFile(filename, false, false, -1), ReadFile_Respose_Received,
                new FileTransferInfo(filename, null, callback, FMFileAction.READ_FROM_PLC, pcFilePathWithName));
            if (rs == null)
                return false;

            // Goes to DeviceManager directly rather than through Enqueue_reqest, so
            // IsOperationInProgress and Progress stay unchanged until the open reply is handled.
            return DeviceManager.EnqueueRequestForDevice(rs);
        });

        /// <summary>
        /// Reads the whole PC file into memory and hands it to the byte-array overload. Empty
        /// files, files over MAX_FILE_SIZE, a short read and any exception all return false instead
        /// of throwing.
        /// </summary>
        public bool WriteFileToSmartPLCv3(string pcFilePathWithName, string target_filename, VMFMFileTransferCallback callback)
        {
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(pcFilePathWithName);

                long l = fi.Length;
                if (l < 1 || l > MAX_FILE_SIZE)
                    return false;
                byte[] data = new byte[l];
                int c = 0;

                // A single Read call; if it returns fewer bytes, the c != data.Length check
                // rejects the file rather than reading again.
                using (System.IO.FileStream fs = fi.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    c = fs.Read(data, 0, data.Length);

                if (c != data.Length)
                    return false;

                return WriteFileToSmartPLCv3(data, target_filename, callback, pcFilePathWithName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Size checks run before the lock is taken. The open request announces the full length,
        /// and WriteFile_Respose_Received then sends blocks cut from this same array, checking on
        /// every reply that the block came from it.
        /// </summary>
        public bool WriteFileToSmartPLCv3(byte[] data, string target_filename, VMFMFileTransferCallback callback, string pcFilePathWithName)
        {
            if (data == null || data.Length < 1 || data.Length > MAX_FILE_SIZE)
                return false;

            return LockDoFunctionAndAfterEmitEvents(() =>
            {
                if (isDisposed_)
                    return false;

                if (IsOperationInProgress)
                    return false;

                IgnoreError();

                if (State != FMState.OK)
                    return false;

                if (!DeviceManager.NoRequestsInQueueAndActuallySent(WriteFile_Respose_Received))
                    return false;

                DFRequestToSend rs = DFRequestToSend.New(DFQ.NewDFQ_OpenFile(target_filename, false, true, data.Length), WriteFile_Respose_Received,
                    new FileTransferInfo(target_filename, data, callback, FMFileAction.WRITE_TO_PLC, pcFilePathWithName));
                if (rs == null)
                    return false;

                return DeviceManager.EnqueueRequestForDevice(rs);
            });
        }

        /// <summary>
        /// Reuses the write reply handler, so the reply is only processed if its function code is
        /// WRITE_FILE. The FileTransferInfo has size -1 and no data: an error reply maps to
        /// FM_DEL_FILE_FAILED, a reply with the close bit completes with OK, and any other reply
        /// ends with FM_FAILED at the null-data check.
        /// </summary>
        public bool DeteteFileFromSmartPLCv3(string filename, VMFMFileTransferCallback callback) => LockDoFunctionAndAfterEmitEvents(() =>
        {
            if (isDisposed_)
                return false;

            if (IsOperationInProgress)
                return false;

            IgnoreError();

            if (State != FMState.OK)
                return false;

            if (!DeviceManager.NoRequestsInQueueAndActuallySent(WriteFile_Respose_Received))
                return false;

            DFRequestToSend rs = DFRequestToSend.New(DFQ.NewDFQ_DeleteFile(filename), WriteFile_Respose_Received,
                new FileTransferInfo(filename, -1, null, callback, FMFileAction.DELETE_FROM_PLC, null));
            if (rs == null)
                return false;

            return DeviceManager.EnqueueRequestForDevice(rs);
        });

        /// <summary>
        /// Unlike the file operations, this goes through Enqueue_reqest, so the busy flag and
        /// Progress are set as soon as the open request is queued.
        /// </summary>
        public bool ReadDirFormSmartPLCv3(string path = "/", VMFMDirContentTransferCallback callback = null, DFQ.DirItemDataType type = DFQ.DirItemDataType.DT_UNKNOWN) => LockDoFunctionAndAfterEmitEvents(() =>
        {
            return ReadDirectory_noLock(path, callback, type);
        });

        /// <summary>
        /// Queued asynchronously on the UI dispatcher, so it returns before anything is logged. The
        /// log entry pairs English and Japanese texts built from the same RetCode, and the user
        /// message uses the title's Text.
        /// </summary>
        public static void reportError(UTILS.EnJpText msg_title, RetCode retCode, IDeviceDataReadOnly dd)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)delegate
            {
                DeviceManager.LogError(dd, new EnJpText(string.Format("{0}: {1}", msg_title.EN, ProjectManager.GetFailMessageString(retCode, Language.English)),
                    string.Format("{0}:{1}", msg_title.JP, ProjectManager.GetFailMessageString(retCode, Language.Japanese))));
                ProjectManager.InformUserAboutFailureOrSuccess(msg_title.Text, retCode, null);
            });
        }

        /// <summary>
        /// Static and lock-free; everything after the null-buffer check runs later on the UI
        /// dispatcher. OK_X is folded into OK first, so it counts as success.
        /// </summary>
        public static void SaveReadData_noLock(IDeviceDataReadOnly dd, FileTransferInfo fi, RetCode retCode, UTILS.EnJpText msg_title)
        {
            if (fi?.Data == null)
                return;

            if (retCode == RetCode.OK_X)
                retCode = RetCode.OK;

            Application.Current.Dispatcher.BeginInvoke((Action)delegate
            {
                if (retCode != RetCode.OK)
                {
                    reportError(msg_title, retCode, dd);
                    return;
                }

                // The stored PC path is tried first. If it does not parse, the device file name
                // and then "data" become the proposal and FileManager.GetFilePath asks for the
                // location; any result other than OK stops without saving.
                FileManager.FilePath path = FileManager.FilePath.New(fi.PCFilePath);
                if (path == null)
                {
                    path = FileManager.FilePath.New(fi?.Name);
                    if (path == null)
                        path = FileManager.FilePath.New(null, "data");
                    
                    retCode = FileManager.GetFilePath(true, ref path, msg_title.Text);
                    if (retCode != RetCode.OK)
                        return;
                }

                FileManager.FilePath renamed_path;
                // An existing target file is renamed to a backup first, with OK_X also counted as
                // success. If the backup fails the user is asked whether to save anyway, and any
                // answer other than Yes stops.
                retCode = FileManager.RenameToBackupIfExists(path, out renamed_path);
                if (retCode != RetCode.OK && retCode != RetCode.OK_X)
                {
                    DeviceManager.LogError(dd, new EnJpText(string.Format("Create backup of \"{0}\" failed.", path?.FullPath),
                        string.Format("「{0}」のバックアップを作成できませんでした。", path?.FullPath)), msg: ProjectManager.GetFailMessage(retCode));
                    if (ProjectManager.InformUserAboutFailureOrSuccess(EnumToString.GetText(MSG.IO_CREATE_BACKUP), retCode, EnumToString.GetText(MSG.IO_Q_IGNORE_ERR_AND_TRY_SAVE), MessageBoxButton.YesNo, MessageBoxImage.Error) != MessageBoxResult.Yes)
                        return;
                }

                if (renamed_path != null)
                {
                    DeviceManager.LogInfo(dd, new EnJpText(string.Format("\"{0}\" renamed to \"{1}\".", path?.FullPath, renamed_path?.FullPath),
                        string.Format("「{0}」は「{1}」に名前変更されました。", path?.FullPath, renamed_path?.FullPath)));
                }

                // Writes the whole buffer in one call; the lambda always reports OK, so any
                // failure comes from FileManager.Save itself.
                retCode = FileManager.Save(path, (os) =>
                {
                    os.Write(fi.Data, 0, fi.Data.Length);
                    return RetCode.OK;
                });

                if (retCode == RetCode.OK)
                {
                    EnJpText ok_text = new EnJpText(string.Format("SmartPLC file \"{0}\" saved to \"{1}\".", fi.Name, path?.FullPath),
                        string.Format("SmartPLCのファイル「{0}」を 「{1}」に保存しました。", fi.Name, path?.FullPath));

                    DeviceManager.LogInfo(dd, ok_text);
                    ProjectManager.InformUserAboutFailureOrSuccess(Commands.SaveToDevice.Text, retCode, ok_text.Text, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                reportError(new EnJpText(string.Format("Failed to save \"{0}\".", path?.FullPath),
                    string.Format("「{0}」の保存に失敗しました。", path?.FullPath)), retCode, dd);
            });
        }

        // ------------ private data members -------------------------

        protected IDeviceDataReadOnly device_ = null;

        // ------------- static calback functions


        void DeviceManager_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-initialises only on SelectedDevice changes, and only when the selection is gone,
            // differs from device_, is monitored as neither OK nor OK_WITH_PROBLEMS, or has
            // IsCB_LPC54606 false. A change that keeps the same healthy device leaves a running
            // transfer alone.
            if (string.Equals(nameof(DeviceManager.SelectedDevice), e?.PropertyName))
                if (DeviceManager.SelectedDevice == null || DeviceManager.SelectedDevice != device_ ||
                    ((DeviceManager.SelectedDevice.MonitorStatus != DeviceMonitorStatus.DEVICE_MONITOR_OK && DeviceManager.SelectedDevice.MonitorStatus != DeviceMonitorStatus.DEVICE_MONITOR_OK_WITH_PROBLEMS) ||
                    !DeviceManager.SelectedDevice.IsCB_LPC54606))
                    LockDoActionAndAfterEmitEvents(Init_inLock);
        }

        /// <summary>
        /// Every firmware receipt re-runs Init_inLock, clearing Root and the busy flag and
        /// re-checking the selected device.
        /// </summary>
        private void DeviceManager_FirmwareReceived()
        {
            LockDoActionAndAfterEmitEvents(Init_inLock);
        }

        // ------------- private calback functions

        private void ReadDirectory_Respose_Received(IDeviceDataReadOnly dd, DFCPair dfcPair)
        {
            // Replies that are not directory reads, or have no request, return here without
            // calling the callback or emitting events.
            if (dfcPair?.Response == null || dfcPair.Response.FunctionCode != DataFrameFunctionCode.READ_DIR)
                return;

            if (dfcPair.Request == null)
                return;

            // The entry list in dcti travels through every follow-up request and grows by one item
            // per reply.
            DirectoryContentTransferInfo dcti = dfcPair.Tag as DirectoryContentTransferInfo;
            // Stays null while the listing continues; any value set before the lock is left ends
            // the operation in the finally block.
            RetCode? ret = null;

            try
            {

                lock (padlock_)
                {
                    if (isDisposed_)
                        return;

                    if (State == FMState.CANCELED)
                    {
                        ret = RetCode.FM_OPERATION_CANCELED;
                        return;
                    }

                    // A reply from any device other than the one captured by Init_inLock fails the
                    // operation.
                    if (dd == null || dd != device_)
                    {
                        ret = RetCode.FM_FAILED;
                        return;
                    }

                    if (string.IsNullOrEmpty(dcti?.Path))
                    {
                        ret = RetCode.FAIL;
                        return;
                    }

                    ArraySeg<byte> data = dfcPair?.Response.Data;

                    // Error codes at or above FC_11_C5 are failures. A request without FC12V is
                    // the open request, so the directory is reported as missing; otherwise a later
                    // read failed.
                    if (dfcPair.Response.ErrorCode >= ResponseErrorCode.FC_11_C5)
                    {
                        IsReadError = true;
                        IsOperationInProgress = false;
                        if (dfcPair.Request?.FC12V == null)
                        {
                            Progress = -1;
                            ret = RetCode.FM_OPEN_FAILED;
                            DeviceManager.LogError(dd, new EnJpText(string.Format("SmartPLC: Directory \"{0}\" not exists.", dcti?.Path), String.Format("SmartPLC: ディレクトリ 「{0}」は存在しません。", dcti?.Path)));
                            return;
                        }

                        ret = RetCode.FM_READ_FAILED;
                        IsReadError = true;
                        DeviceManager.LogError(dd, new EnJpText(string.Format("SmartPLC: Failed to read \"{0}\".", dcti?.Path), String.Format("SmartPLC: 「{0}」の読み取りに失敗しました。", dcti?.Path)));
                        return;
                    }

                    // At least the two-byte id/close header is required.
                    if (data == null || data.Count < 2)
                    {
                        ret = RetCode.FM_FAILED;
                        IsReadError = true;
                        return;
                    }

                    int counter = 0;
                    UInt16 file_id_close = (UInt16)((data[counter + 1] << 8) | data[counter]); counter += 2;
                    bool file_close = (file_id_close & FILE_CLOSE_MASK) > 0;
                    UInt16 file_id = (UInt16)(file_id_close & FILE_ID_MASK);
                    if (file_id == 0)
                    {
                        ret = RetCode.FM_FAILED;
                        IsReadError = true;
                        return;
                    }
                    DFQ.FC12Value rcv_FC12V = dfcPair.Request.FC12V;
                    // FC12V is null only for the open request, whose reply carries no entry. If
                    // that reply already has the close bit, the directory is empty and Root
                    // becomes the empty list.
                    if (rcv_FC12V == null)
                    {
                        if (file_close == true)
                        {
                            Root = dcti.Content;
                            ret = RetCode.OK;
                            return;
                        }
                        // continue
                    }
                    else
                    {
                        // A two-byte reply that echoes the requested id with the close bit is the
                        // end marker and adds nothing. Every other read reply must parse as one
                        // entry, or the listing fails.
                        if (!(data.Count == 2 && file_id == rcv_FC12V.dirID && file_close)
                        && AppendReadDataToDirInfo(dcti, rcv_FC12V, file_id, ArraySeg<byte>.NewFromArraySegment(data, counter, data.Count - counter)) == false)
                        {
                            ret = RetCode.FM_READ_FAILED;
                            IsReadError = true;
                            IsOperationInProgress = false;
                            return;
                        }
                    }

                    if (file_close == true)
                    {
                        Root = dcti.Content;
                        ret = RetCode.OK;
                        return;
                    }

                    if (State == FMState.CANCELED)
                    {
                        ret = RetCode.FM_OPERATION_CANCELED;
                        return;
                    }
                    // Asks for the next entry under the same id. Enqueue_reqest sets ENQUEUE_ERROR
                    // when queuing fails, and this becomes FM_FAILED so the callback still fires.
                    ReadNextDirData_noLock(file_id, dcti);
                    if (State == FMState.ENQUEUE_ERROR)
                        ret = RetCode.FM_FAILED;
                }

            }
            finally
            {
                // Runs on every exit past the function-code checks, including the early returns
                // inside the lock. The callback therefore fires, and queued property events go
                // out, on failures too.
                EmitEventsAndCallCallback(dd, dcti, ret);
            }
        }

        private void ReadFile_Respose_Received(IDeviceDataReadOnly dd, DFCPair dfcPair)
        {
            if (dfcPair?.Response == null || dfcPair.Response.FunctionCode != DataFrameFunctionCode.READ_FILE)
                return;

            if (dfcPair.Request == null)
                return;

            // On the open reply this is replaced by a copy holding the allocated buffer; that copy
            // is what later requests, the finally block and the callback receive.
            FileTransferInfo fti = dfcPair.Tag as FileTransferInfo;
            RetCode? ret = null;

            try
            {

                lock (padlock_)
                {
                    if (isDisposed_)
                        return;

                    if (State == FMState.CANCELED)
                    {
                        ret = RetCode.FM_OPERATION_CANCELED;
                        return;
                    }

                    if (dd == null || dd != device_)
                    {
                        ret = RetCode.FM_FAILED;
                        return;
                    }

                    if (string.IsNullOrEmpty(fti?.Name))
                    {
                        ret = RetCode.FAIL;
                        return;
                    }

                    ArraySeg<byte> data = dfcPair?.Response.Data;

                    if (dfcPair.Response.ErrorCode >= ResponseErrorCode.FC_11_C5)
                    {
                        IsReadError = true;
                        IsOperationInProgress = false;
                        // A request without FC10V is the open request, so the file is reported as
                        // missing and Progress is reset.
                        if (dfcPair.Request?.FC10V == null)
                        {
                            Progress = -1;
                            ret = RetCode.FM_OPEN_FAILED;
                            DeviceManager.LogError(dd, new EnJpText(string.Format("SmartPLC: File \"{0}\" not exists.", fti?.Name), String.Format("SmartPLC: ファイル「{0}」は存在しません。", fti?.Name)));
                            return;
                        }

                        ret = RetCode.FM_READ_FAILED;
                        IsReadError = true;
                        DeviceManager.LogError(dd, new EnJpText(string.Format("SmartPLC: Failed to read \"{0}\".", fti?.Name), String.Format("SmartPLC: 「{0}」の読み取りに失敗しました。", fti?.Name)));
                        return;
                    }

                    // The header is six bytes: the id/close word, then a four-byte little-endian
                    // value.
                    if (data == null || data.Count < 6)
                    {
                        ret = RetCode.FM_FAILED;
                        IsReadError = true;
                        return;
                    }

                    int counter = 0;
                    UInt16 file_id_close = (UInt16)((data[counter + 1] << 8) | data[counter]); counter += 2;
                    bool file_close = (file_id_close & FILE_CLOSE_MASK) > 0;
                    UInt16 file_id = (UInt16)(file_id_close & FILE_ID_MASK);
                    // Holds the total file length in the open reply and the chunk's start offset
                    // in read replies; e.g. bytes 0xE8,0x03,0x00,0x00 give 1000. Negative values
                    // or values above MAX_FILE_SIZE fail the read.
                    Int32 file_length = ((data[counter + 3] << 24) | (data[counter + 2] << 16) | (data[counter + 1] << 8) | data[counter]); counter += 4;
                    if (file_length < 0 || file_length > MAX_FILE_SIZE)
                    {
                        ret = RetCode.FM_FAILED;
                        IsReadError = true;
                        return;
                    }
                    if (file_id == 0)
                    {
                        ret = RetCode.FM_FAILED;
                        IsReadError = true;
                        return;
                    }
                    DFQ.FC10Value rcv_FC10V = dfcPair.Request.FC10V;
                    int ret_bytes = 0;
                    // For the open reply, a close bit means nothing follows and the read ends with
                    // OK. Otherwise a buffer of the announced length is allocated, and reading
                    // starts at offset 0 because ret_bytes stays 0.
                    if (rcv_FC10V == null)
                    {
                        if (file_close == true)
                        {
                            ret = RetCode.OK;
                            return;
                        }

                        fti = new FileTransferInfo(fti.Name, file_length, new byte[file_length], fti.Callback, fti.FileAction, fti.PCFilePath);
                    }

                    else
                    {
                        // Returns the offset just past the copied bytes, or -1 on a mismatch or
                        // overflow, which fails the read below.
                        ret_bytes = AppendReadDataToFileInfo(fti, dfcPair.Request?.FC10V, file_id_close, file_length, ArraySeg<byte>.NewFromArraySegment(data, counter, data.Count - counter));
                    }

                    if (ret_bytes < 0)
                    {
                        ret = RetCode.FM_READ_FAILED;
                        IsReadError = true;
                        IsOperationInProgress = false;
                        return;
                    }

                    if (file_close == true)
                    {
                        ret = RetCode.OK;
                        return;
                    }

                    if (State == FMState.CANCELED)
                    {
                        ret = RetCode.FM_OPERATION_CANCELED;
                        return;
                    }

                    // A data_len of -1 lets ReadNextData_noLock size the chunk from the bytes
                    // still missing.
                    ReadNextData_noLock(file_id, fti, ret_bytes, -1);
                    if (State == FMState.ENQUEUE_ERROR)
                        ret = RetCode.FM_FAILED;
                }

            }
            finally
            {
                EmitEventsAndCallCallback(dd, fti, ret);
            }
        }

        private void WriteFile_Respose_Received(IDeviceDataReadOnly dd, DFCPair dfcPair)
        {
            if (dfcPair?.Response == null || dfcPair.Response.FunctionCode != DataFrameFunctionCode.WRITE_FILE)
                return;

            if (dfcPair.Request == null)
                return;

            FileTransferInfo fti = dfcPair.Tag as FileTransferInfo;
            RetCode? ret = null;

            try
            {

                lock (padlock_)
                {
                    if (isDisposed_)
                        return;

                    if (State == FMState.CANCELED)
                    {
                        ret = RetCode.FM_OPERATION_CANCELED;
                        return;
                    }

                    if (dd == null || dd != device_)
                    {
                        ret = RetCode.FM_FAILED;
                        return;
                    }

                    if (string.IsNullOrEmpty(fti?.Name))
                    {
                        ret = RetCode.FAIL;
                        return;
                    }

                    ArraySeg<byte> data = dfcPair?.Response.Data;

                    // Error replies set IsReadError as well as IsWriteError. A request without
                    // FC11V is the open or delete request, and the size tells them apart because
                    // delete infos carry -1.
                    if (dfcPair.Response.ErrorCode >= ResponseErrorCode.FC_11_C5)
                    {
                        IsReadError = true;
                        IsOperationInProgress = false;
                        IsWriteError = true;
                        if (dfcPair.Request?.FC11V == null)
                        {
                            Progress = -1;
                            ret = (fti.Size < 1) ? RetCode.FM_DEL_FILE_FAILED : RetCode.FM_WRITE_FAILED;
                            DeviceManager.LogError(dd, new EnJpText(string.Format("SmartPLC: Can not create file \"{0}\".", fti?.Name), String.Format("SmartPLC: ファイル「{0}」を作成できません。", fti?.Name)));
                            return;
                        }

                        ret = RetCode.FM_WRITE_FAILED;
                        DeviceManager.LogError(dd, new EnJpText(string.Format("SmartPLC: Failed to write \"{0}\".", fti?.Name), String.Format("SmartPLC: 「{0}」の書き込みに失敗しました。", fti?.Name)));
                        return;
                    }

                    // The header is the id/close word, then a 16-bit block id, both little-endian.
                    if (data == null || data.Count < 4)
                    {
                        IsWriteError = true;
                        ret = RetCode.FM_FAILED;
                        return;
                    }

                    int counter = 0;
                    UInt16 file_id_close = (UInt16)((data[counter + 1] << 8) | data[counter]); counter += 2;
                    bool file_close = (file_id_close & FILE_CLOSE_MASK) > 0;
                    UInt16 block_id = (UInt16)((data[counter + 1] << 8) | data[counter]); counter += 2;
                    DFQ.FC11Value rcv_FC11V = dfcPair.Request.FC11V;
                    // For the open or delete reply, the close bit ends the operation with OK,
                    // which is how a delete completes. Otherwise a zero-length segment at offset 0
                    // of fti.Data is built with the reply's word and block id, so
                    // WriteNextData_noLock starts at byte 0 with the next block id.
                    if (rcv_FC11V == null)
                    {
                        if (file_close == true)
                        {
                            ret = RetCode.OK;
                            return;
                        }
                        if (file_id_close == 0)
                        {
                            IsWriteError = true;
                            ret = RetCode.FM_FAILED;
                            return;
                        }

                        byte[] target = fti.Data;


                        if (target == null)
                        {
                            ret = RetCode.FM_FAILED;
                            return;
                        }

                        rcv_FC11V = DFQ.FC11Value.New(file_id_close, block_id, new ArraySeg<byte>(target, 0, 0), false);
                    }

                    // Every reply must echo the id/close word and block id of the block just sent,
                    // and that block must come from this transfer's buffer; any mismatch fails the
                    // write.
                    if (rcv_FC11V == null || rcv_FC11V.fileID != file_id_close || rcv_FC11V.blockID != block_id || fti.Data != rcv_FC11V.data?.BaseArray)
                    {
                        IsWriteError = true;
                        ret = RetCode.FM_FAILED;
                        return;
                    }

                    if (file_close == true)
                    {
                        ret = RetCode.OK;
                        return;
                    }

                    if (State == FMState.CANCELED)
                    {
                        ret = RetCode.FM_OPERATION_CANCELED;
                        return;
                    }

                    // Sends the block that follows rcv_FC11V in the buffer.
                    WriteNextData_noLock(rcv_FC11V, fti, -1);
                    if (State == FMState.ENQUEUE_ERROR)
                        ret = RetCode.FM_FAILED;
                }

            }
            finally
            {
                EmitEventsAndCallCallback(dd, fti, ret);
            }
        }

        /// <summary>
        /// The constructor calls this inside lock(padlock_), and the event handlers go through
        /// LockDoActionAndAfterEmitEvents. Root is cleared and the busy flag reset, and State is
        /// overwritten, so neither CANCELED nor ENQUEUE_ERROR survives. Only a device monitored as
        /// DEVICE_MONITOR_OK with IsCB_LPC54606 becomes device_; OK_WITH_PROBLEMS leads to
        /// NO_DEVICE.
        /// </summary>
        private void Init_inLock()
        {
            if (isDisposed_)
                return;

            DeviceData devData = DeviceManager.SelectedDevice;

            Root = null;
            IsOperationInProgress = false;
            
            if (devData != null && devData.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK && devData.IsCB_LPC54606)
            {
                device_ = devData;
                State = FMState.OK;
            }
            else
            {
                State = FMState.NO_DEVICE;
                device_ = null;
            }
        }

        // -------- others


        private void EmitEventsAndCallCallback(IDeviceDataReadOnly dd, FileTransferInfo fti, RetCode? ret)
        {
            // A null ret means more requests are pending, so only events are emitted. A value ends
            // the operation: the busy flag and progress are cleared before the callback runs
            // outside padlock_. Exceptions thrown by the callback are swallowed.
            if (ret != null)
            {
                try
                {
                    IsOperationInProgress = false;
                    Progress = -1;
                    fti?.Callback?.Invoke(dd, fti, (RetCode)ret);
                }
                catch (Exception)
                {
                }
            }

            // Reached whether or not the operation ended, so property changes made by the handler
            // are always published.
            EmitEvents_Lock();
        }

        private void EmitEventsAndCallCallback(IDeviceDataReadOnly dd, DirectoryContentTransferInfo dcti, RetCode? ret)
        {
            // Same ending logic as the file overload, applied to directory listings.
            if (ret != null)
            {
                try
                {
                    IsOperationInProgress = false;
                    Progress = -1;
                    dcti?.Callback?.Invoke(dd, dcti, (RetCode)ret);
                }
                catch (Exception)
                {
                }
            }

            EmitEvents_Lock();
        }

        /// <summary>
        /// Copies one chunk into the buffer and returns the next offset. The request's id and start
        /// offset must match the reply's, otherwise -1 is returned; here file_id is the whole
        /// id/close word. An empty chunk returns from_byte unchanged. E.g. from_byte 498 with 498
        /// bytes fills Data[498..995] and returns 996; a chunk running past the buffer end fails
        /// and sets IsReadError.
        /// </summary>
        private int AppendReadDataToFileInfo(FileTransferInfo fi, DFQ.FC10Value FC10V, UInt16 file_id, int from_byte, ArraySeg<byte> data)
        {
            if (FC10V == null)
                return -1;
            if (FC10V.fileID != file_id)
                return -1;
            if (FC10V.fromByte != from_byte)
                return -1;

            if (data == null || data.Count <= 0)
                return from_byte;

            if (fi?.Data == null)
            {
                IsReadError = true;
                return -1;
            }

            if (fi.Data.Length < from_byte + data.Count)
            {
                IsReadError = true;
                return -1;
            }

            foreach (var d in data)
                fi.Data[from_byte++] = d;

            return from_byte;
        }

        private void ReadNextData_noLock(UInt16 file_id, FileTransferInfo fi, int from_byte, int data_len)
        {
            // A missing or empty buffer, a negative offset or a zero length turns the request into
            // a close request with no data.
            bool f_close = (fi?.Data == null || fi.Data.Length < 1 || from_byte < 0 || data_len == 0);
            if (from_byte < 0)
                from_byte = 0;

            int remain = f_close ? 0 : fi.Data.Length - from_byte;
            if (remain < 1)
            {
                f_close = true;
                remain = 0;
            }

            int progress = remain < 1 || fi.Data.Length < 1 ? 99 : (from_byte * 100) / fi.Data.Length;

            if (data_len < 0)
                data_len = remain;

            // Chunks are capped at 498 bytes, and the chunk that reaches the end carries the close
            // flag. E.g. for 1000 bytes: offset 0 (498 bytes, 0%), 498 (498 bytes, 49%), 996 (4
            // bytes, close, 99%).
            data_len = Math.Min(498, data_len);

            if (data_len == remain)
                f_close = true;

            DFRequestToSend rs = DFRequestToSend.New(DFQ.NewDFQ_ReadFile(DFQ.FC10Value.New(file_id, from_byte, (UInt16)data_len, f_close)), ReadFile_Respose_Received, fi);

            Enqueue_reqest(rs, progress);
        }

        private void WriteNextData_noLock(DFQ.FC11Value FC11V, FileTransferInfo fi, int data_len)
        {
            bool f_close = (fi?.Data == null || fi.Data.Length < 1 || data_len == 0);
            ArraySeg<byte> data = null;

            // The next block starts right after the previous segment (offset plus count); the
            // first block starts at 0 because of the zero-length segment built on the open reply.
            int from_byte = FC11V.data == null ? 0 : FC11V.data.Offset + FC11V.data.Count;
            if (from_byte < 0)
                from_byte = 0;

            int remain = f_close ? 0 : fi.Data.Length - from_byte;
            if (remain < 1)
            {
                f_close = true;
                remain = 0;
            }

            int progress = remain < 1 || fi.Data.Length < 1 ? 99 : (from_byte * 100) / fi.Data.Length;

            if (data_len < 0)
                data_len = remain;

            // Blocks are capped at 245 bytes and numbered one above the previous block id, and the
            // block that reaches the end is marked close. E.g. for 600 bytes: bytes 0–244 (0%),
            // 245–489 (40%), 490–599 with close (81%).
            data_len = Math.Min(245, data_len);

            if (data_len == remain)
                f_close = true;

            if (fi?.Data != null)
                data = new ArraySeg<byte>(fi.Data, from_byte, data_len);

            FC11V = DFQ.FC11Value.New(FC11V.fileID, (UInt16)(FC11V.blockID + 1), data, f_close);

            DFRequestToSend rs = DFRequestToSend.New(DFQ.NewDFQ_WriteFile(FC11V), WriteFile_Respose_Received, fi);

            Enqueue_reqest(rs, progress);
        }

        /// <summary>
        /// Parses one entry: the first byte is the item type, with values above DT_DIR becoming
        /// DT_UNKNOWN. The bytes between the first and the last become the name, one char per byte.
        /// The entry is rejected unless the byte read by data[-1] is zero, and a payload shorter
        /// than two bytes is accepted with nothing added.
        /// </summary>
        private bool AppendReadDataToDirInfo(DirectoryContentTransferInfo dcti, DFQ.FC12Value FC12V, UInt16 dir_id, ArraySeg<byte> data)
        {
            if (FC12V == null)
                return false;
            if (FC12V.dirID != dir_id)
                return false;

            if (data == null || data.Count < 2)
                return true;

            DFQ.DirItemDataType type = (DFQ.DirItemDataType)data[0];
            if ((byte)type > (byte)DFQ.DirItemDataType.DT_DIR)
                type = DFQ.DirItemDataType.DT_UNKNOWN;

            if (data[-1] != 0)
                return false;

            StringBuilder str = new StringBuilder(data.Count);
            for (int i = 1; i < data.Count - 1; i++)
                str.Append((char)data[i]);

            DirItem dirItem = new DirItem(type, str.ToString());

            dcti.Content.Add(dirItem);

            return true;
        }

        /// <summary>
        /// Requests the next entry of the open directory. The progress shown is the number of
        /// entries collected so far, passed through Utils.Limit with 0 and 99, not a percentage.
        /// </summary>
        private void ReadNextDirData_noLock(UInt16 dir_id, DirectoryContentTransferInfo dcti)
        {
            DFRequestToSend rs = DFRequestToSend.New(DFQ.NewDFQ_ReadDir(DFQ.FC12Value.New(dir_id, dcti?.Type ?? DFQ.DirItemDataType.DT_UNKNOWN, false)), ReadDirectory_Respose_Received, dcti);

            Enqueue_reqest(rs,
                Utils.Limit(dcti?.Content?.Count ?? 0, 0, 99)
                );
        }

        /// <summary>
        /// Refuses to start while DeviceManager still reports directory or file read requests for
        /// these handlers. Each listing gets a fresh empty entry list, and the requested type is
        /// reused in every follow-up request.
        /// </summary>
        private bool ReadDirectory_noLock(string path = @"/", VMFMDirContentTransferCallback callback = null, DFQ.DirItemDataType type = DFQ.DirItemDataType.DT_UNKNOWN)
        {
            if (isDisposed_)
                return false;

            if (IsOperationInProgress)
                return false;

            IgnoreError();

            if (State != FMState.OK)
                return false;

            if (!DeviceManager.NoRequestsInQueueAndActuallySent(ReadDirectory_Respose_Received))
                return false;

            if (!DeviceManager.NoRequestsInQueueAndActuallySent(ReadFile_Respose_Received))
                return false;

            DirectoryContentTransferInfo dcti = new DirectoryContentTransferInfo(path, new List<DirItem>(), callback, type);

            DFRequestToSend rs = DFRequestToSend.New(DFQ.NewDFQ_OpenDir(path, false), ReadDirectory_Respose_Received, dcti);

            return Enqueue_reqest(rs, 0);
        }

        /// <summary>
        /// Marks the operation busy through the backing field before queuing. On failure it rolls
        /// back and sets ENQUEUE_ERROR, which the reply handlers turn into FM_FAILED and the next
        /// IgnoreError clears.
        /// </summary>
        private bool Enqueue_reqest(DFRequestToSend rs, int progress)
        {
            Progress = progress;
            IsOperationInProgressField_ = true;

            if (!DeviceManager.EnqueueRequestForDevice(rs))
            {
                Progress = -1;
                IsOperationInProgressField_ = false;

                State = FMState.ENQUEUE_ERROR;
                return false;
            }

            return true;
        }

    }
}
