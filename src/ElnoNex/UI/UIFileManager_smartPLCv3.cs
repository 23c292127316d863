/*
 * Wraps the smartPLC v3 file-manager view model with a WPF progress dialog. Each public transfer
 * method builds an English/Japanese title and passes the view-model call to doTransferAction,
 * which opens the progress dialog and starts the request. The view model's completion callback is
 * marshalled onto the UI dispatcher, where the dialog is closed, any error is reported and the
 * caller's callback runs. Property changes from the view model move the progress bar and close the
 * dialog when the state becomes IDLE. padlock_ guards construction and disposal, and
 * padlockDWProgress_ guards the dialog field; the data classes below carry file and directory
 * transfer details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using UTILS;

namespace ElnoNex.UI
{
#pragma warning disable 1591   // no comment 
    public class UIFileManager_smartPLCv3 : IDisposable
    {
        #region --- public ---


        public UIFileManager_smartPLCv3( )
        {
            // Init_inLock expects this lock to be held, so the constructor takes it even though no
            // other thread can see the instance yet.
            lock (padlock_)
            {
                Init_inLock( );
            }
        }

        /// <summary>
        /// Both the disposing and finalizer paths do the same work here. The handler is detached
        /// before the view model is disposed, so no late property event reaches
        /// VMFM_PropertyChanged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (padlock_)
            {
                // A second Dispose call returns here without touching the view model again.
                if (isDisposed_) return;

                if (null != vmFMsmartPLCv3_) vmFMsmartPLCv3_.PropertyChanged -= VMFM_PropertyChanged;

                vmFMsmartPLCv3_?.Dispose( );

                isDisposed_ = true;
            }
        }

        public void Dispose( )
        {
            Dispose(true);
        }


        /// <summary>
        /// The return value only says whether the read was started; the transfer's outcome arrives
        /// later through callback, on the UI thread. Example: filename "prog.bin" and
        /// pcFilePathWithName "out.bin" give the title smartPLC "prog.bin" -&gt; PC "out.bin".
        /// </summary>
        public bool ReadFileFormSmartPLCv3(
            string filename,
            VMFMFileTransferCallback callback,
            string pcFilePathWithName)
        {
            #region impl.

            EnJpText msg_title = getMSG_titleReadFromPLC(filename, pcFilePathWithName);

            return doTransferAction(msg_title, ( ) =>
            {
                // A null view model yields false through the null-coalescing operator, so
                // doTransferAction then reports FM_FAILED.
                return vmFMsmartPLCv3_?.ReadFileFormSmartPLCv3(filename, (dd, fti, retCode) =>
                {
                    fileTransferFinished(callback, dd, fti, retCode);
                }, pcFilePathWithName) ?? false;
            });
            
            #endregion
        }


        /// <summary>
        /// Passing null as the PC path gives a title with no PC file part. type is forwarded
        /// unchanged to the view model.
        /// </summary>
        public bool ReadDirFormSmartPLCv3(
            string path,
            VMFMDirContentTransferCallback callback,
            DFQ.DirItemDataType type = DFQ.DirItemDataType.DT_UNKNOWN)
        {
            #region impl.

            EnJpText msg_title = getMSG_titleReadFromPLC(path, null);

            return doTransferAction(msg_title, ( ) =>
            {
                return vmFMsmartPLCv3_?.ReadDirFormSmartPLCv3(path, (dd, dcti, retCode) =>
                {
                    dirReadFinished(callback, dd, dcti, retCode);
                }, type) ?? false;
            });

            #endregion
        }


        /// <summary>
        /// This overload sends the file at a PC path; the byte-array overload below sends data
        /// already in memory.
        /// </summary>
        public bool WriteFileToSmartPLCv3(
            string pcFilePathWithName,
            string target_filename,
            VMFMFileTransferCallback callback)
        {
            #region impl.

            EnJpText msg_title = getMSG_titleWriteToPLC(target_filename, pcFilePathWithName);

            return doTransferAction(msg_title, ( ) =>
            {
                return vmFMsmartPLCv3_?.WriteFileToSmartPLCv3(pcFilePathWithName, target_filename, (dd, fti, retCode) =>
                {
                    fileTransferFinished(callback, dd, fti, retCode);
                }) ?? false;
            });

            #endregion
        }    


        /// <summary>
        /// pcFilePathWithName is used here for the title and is also passed to the view model
        /// alongside the in-memory data.
        /// </summary>
        public bool WriteFileToSmartPLCv3(
            byte[] data, 
            string target_filename, 
            VMFMFileTransferCallback callback, 
            string pcFilePathWithName)
        {
            #region impl.

            EnJpText msg_title = getMSG_titleWriteToPLC(target_filename, pcFilePathWithName);

            return doTransferAction(msg_title, ( ) =>
            {
                return vmFMsmartPLCv3_?.WriteFileToSmartPLCv3(data, target_filename, (dd, fti, retCode) =>
                {
                    fileTransferFinished(callback, dd, fti, retCode);
                }, pcFilePathWithName) ?? false;
            });

            #endregion
        }


        public bool DeteteFileFromSmartPLCv3(
            string filename,
            VMFMFileTransferCallback callback)
        {
            #region impl.

            EnJpText msg_title = getMSG_titleDeleteFromPLC(filename);

            return doTransferAction(msg_title, ( ) =>
            {
                return vmFMsmartPLCv3_?.DeteteFileFromSmartPLCv3(filename, (dd, fti, retCode) =>
                {
                    fileTransferFinished(callback, dd, fti, retCode);
                }) ?? false;
            });

            #endregion
        }


        /// <summary>
        /// Null and empty PC paths are treated alike. Example: target "cfg.ini" with an empty PC
        /// path gives PC -&gt; smartPLC "cfg.ini".
        /// </summary>
        public EnJpText getMSG_titleWriteToPLC(string target_filename, string pcFilePathWithName)
        {
            if (false == string.IsNullOrEmpty(pcFilePathWithName))
            {
                return new EnJpText($"PC \"{pcFilePathWithName}\" -> smartPLC \"{target_filename}\"",
                                    $"PC「{pcFilePathWithName}」-> smartPLC「{target_filename}」");
            }

            return new EnJpText($"PC -> smartPLC \"{target_filename}\"",
                                $"PC -> smartPLC「{target_filename}」");
        }
        

        public EnJpText getMSG_titleReadFromPLC(string plc_source_name, string pcTargetFilePathWithName)
        {
            if (false == string.IsNullOrEmpty(pcTargetFilePathWithName))
            {
                return new EnJpText($"smartPLC \"{plc_source_name}\" -> PC \"{pcTargetFilePathWithName}\"",
                                    $"smartPLC「{plc_source_name}」-> PC「{pcTargetFilePathWithName}」");
            }

            return new EnJpText($"smartPLC \"{plc_source_name}\" -> PC",
                                $"smartPLC「{plc_source_name}」-> PC");
        }


        /// <summary>
        /// Deletion has no PC side, so only the PLC file name appears in the title.
        /// </summary>
        public EnJpText getMSG_titleDeleteFromPLC(string filename)
        {
            return new EnJpText($"smartPLC DELETE \"{filename}\"",
                                $"smartPLC「{filename}」削除");
        }


        /// <summary>
        /// progressInit reads this when it creates each dialog, so it must be set before a transfer
        /// starts; a dialog that is already open keeps its old scheme.
        /// </summary>
        public void setColorScheme(UIColorScheme cs)
        {
            cs_ = cs;
        }


        /// <summary>
        /// Used as the Owner of each new progress dialog; null leaves the dialog unowned.
        /// </summary>
        public void setParentWindow(Window win)
        {
            win_ = win;
        }


        public VMFileManager_smartPLCv3 getVMFM()
        {
            return vmFMsmartPLCv3_;
        }


        /// <summary>
        /// Rebuilds a title from the transfer record. fileTransferFinished uses it when no dialog
        /// title could be captured. A null record or an unlisted action gives an empty
        /// English/Japanese pair.
        /// </summary>
        public EnJpText getTitle(FileTransferInfo fti)
        {
            if (null == fti) return new EnJpText("", "");

            switch (fti.FileAction)
            {
            case FMFileAction.READ_FROM_PLC:
                return getMSG_titleReadFromPLC(fti.Name, fti.PCFilePath);

            case FMFileAction.WRITE_TO_PLC:
                return getMSG_titleWriteToPLC(fti.Name, fti.PCFilePath);

            case FMFileAction.DELETE_FROM_PLC:
                return getMSG_titleDeleteFromPLC(fti.Name);
            }

            return new EnJpText("", "");
        }
        #endregion  // --- public --- 



        #region --- private ---

        /// <summary>
        /// The title is read from the dialog before dispatching, because progressClose on the UI
        /// thread sets dwProgress_ to null.
        /// </summary>
        private void dirReadFinished(VMFMDirContentTransferCallback callback,
                                     IDeviceDataReadOnly dd,
                                     DirectoryContentTransferInfo dcti,
                                     RetCode retCode)
        {
            // ERR_DOMAIN is treated as success, so it is neither reported nor passed on to
            // callback.
            if (retCode == RetCode.ERR_DOMAIN) retCode = RetCode.OK;

            EnJpText? msg_title = dwProgress_?.getEnJpTitle();

            Application.Current.Dispatcher.BeginInvoke(new Action(( ) =>
            {
                #region // impl.

                progressClose(); // if imprecice then will do nothing

                if (RetCode.OK != retCode)
                {
                    // Falls back to a title built from the directory path when no dialog existed.
                    if (! msg_title.HasValue) msg_title = getMSG_titleReadFromPLC(dcti?.Path, null);

                    VMFileManager_smartPLCv3.reportError(msg_title.Value, retCode, dd);

                    // Each failure is reported once here, then the view model is told to ignore
                    // the error.
                    vmFMsmartPLCv3_?.IgnoreError( );
                }

                // Runs for both success and failure, after the dialog has been closed.
                callback?.Invoke(dd, dcti, retCode);
                #endregion
            }));
        }


        /// <summary>
        /// Mirrors dirReadFinished, but the fallback title comes from getTitle, so read, write and
        /// delete each get their own wording.
        /// </summary>
        private void fileTransferFinished(VMFMFileTransferCallback callback,
                                          IDeviceDataReadOnly dd,
                                          FileTransferInfo fti,
                                          RetCode retCode)
        {
            if (retCode == RetCode.ERR_DOMAIN) retCode = RetCode.OK;

            EnJpText? msg_title = dwProgress_?.getEnJpTitle();

            Application.Current.Dispatcher.BeginInvoke(new Action(( ) =>
            {
                #region // impl.

                if (! msg_title.HasValue) msg_title = getTitle(fti);

                progressClose(); // if imprecice then will do nothing

                if (RetCode.OK != retCode)
                {
                    VMFileManager_smartPLCv3.reportError(msg_title.Value, retCode, dd);

                    vmFMsmartPLCv3_?.IgnoreError( );
                }

                callback?.Invoke(dd, fti, retCode);
                #endregion
            }));
        }
        
        /// <summary>
        /// Events from any view model other than the current one are ignored.
        /// </summary>
        private void VMFM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            #region // impl.

            var vm = sender as VMFileManager_smartPLCv3;
            if (vm != vmFMsmartPLCv3_ || vm == null) return;

            // Reaching IDLE closes the dialog whichever property raised the event.
            if (FMState.IDLE == vm.State)
            {
                progressClose();

                return;
            }

            // An enqueue error is cleared here without a message box.
            if ("State".Equals(e?.PropertyName) && FMState.ENQUEUE_ERROR == vm.State)
            {
                vm.IgnoreError();
            }

            // Progress values go into the dialog under the dialog lock, so a concurrent
            // progressClose cannot leave a half-updated field.
            if ("Progress".Equals(e?.PropertyName))
            {
                lock (padlockDWProgress_)
                {
                    if (null != dwProgress_) dwProgress_.ProgressValue = vm.Progress;
                }
            }
            #endregion
        }


        private void Init_inLock()
        {
            // Once disposed, no new view model is created and no handler is attached.
            if (isDisposed_) return;

            vmFMsmartPLCv3_ = new VMFileManager_smartPLCv3();
            vmFMsmartPLCv3_.PropertyChanged += VMFM_PropertyChanged;
        }


        /// <summary>
        /// Holds the dialog lock while the dialog is created and the action starts. Monitor locks
        /// are re-entrant, so the nested locks in progressInit and progressClose do not block this
        /// thread. When the action returns false, the error is reported against
        /// DeviceManager.SelectedDevice and the dialog is closed. The queued ShowDialog then finds
        /// the dialog closed or the field null and does nothing.
        /// </summary>
        private bool doTransferAction(EnJpText msg_title, Func<bool> action)
        {
            bool retVal = false;
            lock (padlockDWProgress_)
            {
                progressInit(msg_title, false);
                
                retVal = action.Invoke();

                if (false == retVal)
                {
                    VMFileManager_smartPLCv3.reportError(msg_title, RetCode.FM_FAILED, DeviceManager.SelectedDevice);

                    vmFMsmartPLCv3_?.IgnoreError();

                    progressClose();
                }
            }

            return retVal;
        }


        /// <summary>
        /// Replaces dwProgress_ with a new dialog on each call. When isProgressValueDisabled is
        /// true, the bar becomes indeterminate and the percentage is hidden; the caller shown here
        /// always passes false.
        /// </summary>
        private void progressInit(EnJpText title, bool isProgressValueDisabled)
        {
            #region // impl.

            lock (padlockDWProgress_)
            {
                dwProgress_ = new UIdwProgress(progressCancel, title);
                dwProgress_.ColorScheme = cs_;

                dwProgress_.Owner = win_;
                dwProgress_.ShowInTaskbar = false;
                dwProgress_.ProgressMessage = title.Text;

                if (isProgressValueDisabled)
                {
                    dwProgress_.tbPercent.Visibility = Visibility.Collapsed;
                    dwProgress_.pbStatus.IsIndeterminate = true;
                }

                // ShowDialog is queued on the dispatcher, so the modal loop does not block the
                // caller that starts the transfer.
                Application.Current.Dispatcher.BeginInvoke(new Action(( ) =>
                {
                    lock (padlockDWProgress_)
                    {
                        // Skips showing when the transfer already finished or failed before this
                        // queued action ran, or when the dialog is already visible.
                        if (false == dwProgress_?.IsClosed && false == dwProgress_.IsVisible)
                        {
                            dwProgress_.ShowDialog();
                            // ShowDialog returns only after the dialog closes, so the field is
                            // cleared then.
                            dwProgress_ = null;
                        }
                    }
                }));
            }
            #endregion
        }


        /// <summary>
        /// Given to the dialog as its cancel action, and forwards to the view model's Cancel.
        /// </summary>
        private void progressCancel()
        {
            #region // impl.

            lock (padlockDWProgress_)
            {
                vmFMsmartPLCv3_?.Cancel();
            }
            #endregion
        }


        /// <summary>
        /// With no dialog, the null-conditional comparison is not true, so Close is skipped and the
        /// field is simply set to null again.
        /// </summary>
        private void progressClose()
        {
            #region // impl.

            lock (padlockDWProgress_)
            {
                if (false == dwProgress_?.IsClosed) dwProgress_?.Close();
                dwProgress_ = null;
            }
            #endregion
        }
        #endregion  // --- private --- 


        #region --- data ---
        /// <summary>
        /// Guards construction and disposal. It is protected so derived classes can take the same
        /// lock.
        /// </summary>
        protected readonly object padlock_ = new object();
        /// <summary>
        /// Guards dwProgress_ across the caller's thread, the dispatcher and view-model events.
        /// </summary>
        private readonly object padlockDWProgress_ = new object();
        private bool isDisposed_;        

        /// <summary>
        /// The dialog for the current transfer, or null when none is open.
        /// </summary>
        private UIdwProgress dwProgress_ = null;

        private VMFileManager_smartPLCv3 vmFMsmartPLCv3_ = null;

        private UIColorScheme cs_ = null;
        private Window win_ = null;
        #endregion  // --- data --- 
    }



    /// <summary>
    /// Immutable record of one file read, write or delete; it is handed back to completion
    /// callbacks.
    /// </summary>
    public class FileTransferInfo
    {
        #region --- ctorts & interface ---
        /// <summary>
        /// Stores size exactly as given, even when it does not match the length of data.
        /// </summary>
        public FileTransferInfo(string name,
                                int size, 
								byte[] data,  
                                VMFMFileTransferCallback callback,
                                FMFileAction fileAction, 
                                string pcFilePath = null)
		{
            Name = name;
            Size = size;
            Data = data;
            Callback = callback;
            FileAction = fileAction;
            
            PCFilePath = pcFilePath;
        }

        /// <summary>
        /// Size is taken from data. Example: a 512-byte array gives Size 512, while null or an
        /// empty array gives Size -1 and Data null.
        /// </summary>
        public FileTransferInfo(string name,
                                byte[] data,  
                                VMFMFileTransferCallback callback,
                                FMFileAction fileAction,
                                string pcFilePath = null)
        {
            Name = name;
            PCFilePath = pcFilePath;

            Callback = callback;
            FileAction = fileAction;

            if (null != data && 0 < data.Length)
            {
                Size = data.Length;
                Data = data;
                return;
            }

            Size = -1;
            Data = null;
        }


        /// <summary>
        /// Maps each action to one letter, and '?' for any other action.
        /// </summary>
        static public char FileAction2char(FMFileAction fa)
        {
            if (FMFileAction.READ_FROM_PLC == fa) return 'R';
            if (FMFileAction.WRITE_TO_PLC == fa) return 'W';
            if (FMFileAction.DELETE_FROM_PLC == fa) return 'D';

            return '?';
        }


        public override string ToString()
        {
            // When Data is null, the bracketed length prints empty.
            return $"FI:{FileAction}:\"{Name}\"@{Size}[{Data?.Length}]:\"{PCFilePath}\":{Callback}";
        }
        #endregion  // --- ctorts & interface ---


        #region --- data ---     
        public readonly string Name;
        public readonly string PCFilePath;

        public readonly FMFileAction FileAction;        
        public readonly int Size;
        public readonly byte[] Data;

        public readonly VMFMFileTransferCallback Callback = null;
        #endregion  // --- data --- 
        
    }


    /// <summary>
    /// Immutable directory entry made of a type and a name.
    /// </summary>
    public class DirItem
    {
        #region --- public ---

        public DirItem(DFQ.DirItemDataType dt, string name)
        {
            Type = dt;
            Name = name;
        }
        

        public override string ToString()
        {
            return $"DI@{Type}:\"{Name}\"";
        }
        #endregion  // --- public --- 


        #region --- data ---

        public DFQ.DirItemDataType Type { get; }
        public string Name { get; }
        #endregion  // --- data --- 
    }


    /// <summary>
    /// Result of a directory read: the requested path and type, the entries found, and the caller's
    /// callback.
    /// </summary>
    public class DirectoryContentTransferInfo
    {
        #region --- public ---

        public DirectoryContentTransferInfo(string path,
                                            List<DirItem> content, 
                                            VMFMDirContentTransferCallback callback,
                                            DFQ.DirItemDataType type = DFQ.DirItemDataType.DT_UNKNOWN)
        {
            Path = path;
            Type = type;
            // A null list is replaced with an empty one, so Content is never null after
            // construction.
            Content = content ?? new List<DirItem>();
            Callback = callback;
        }


        public override string ToString()
        {
            // When Type's underlying value is zero, the type part of the text is left empty.
            return $"DCI:\"{Path}\"@{((byte)Type == 0 ? "" : Type.ToString())}[{Content?.Count}]:{Callback}";
        }
        #endregion  // --- public --- 


        #region --- data ---
        public readonly string Path;
        public readonly DFQ.DirItemDataType Type;
        public readonly List<DirItem> Content;
        public readonly VMFMDirContentTransferCallback Callback = null;
        #endregion  // --- data --- 
    }
#pragma warning restore 1591 // no comment 
}
