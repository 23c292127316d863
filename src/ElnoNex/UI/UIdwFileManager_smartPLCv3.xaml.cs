/*
 * Lists the root directory of a smartPLC v3 device and uploads, downloads and deletes files
 * through a UIFileManager_smartPLCv3. Each operation first calls PrepareUIFM and then starts an
 * asynchronous call whose callback re-queries the commands and, where needed, reads the directory
 * again. Commands are enabled only while the file manager's view model reports no operation in
 * progress; download and delete also need a selected item that is not a directory. Without a file
 * manager or view model, the window closes itself in the constructor.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using UTILS;

namespace ElnoNex.UI
{
    //  UI dock window - smartPLC v3 (CB_LPC54606) のファイルマネージャ
    //  Files of the PLC's root directory; upload, download and delete through UIFileManager_smartPLCv3
    //  (which shows UIdwProgress with Cancel during each transfer).
    public partial class UIdwFileManager_smartPLCv3 : UIWindow
    {
        /// <summary>
        /// Only this directory is read and listed.
        /// </summary>
        private const string ROOT = "/";

        private readonly UIFileManager_smartPLCv3 uifm_;

        //  コンストラクタ (uifm が無ければ閉じたまま)
        public UIdwFileManager_smartPLCv3(UIFileManager_smartPLCv3 uifm)
        {
            InitializeComponent();  //  ビューの初期化

            //  ウインドウタイトル
            title_ = new EnJpText("FS Ladder - smartPLC File Manager", "FS Ladder - smartPLCファイルマネージャ");
            Title = title_.Text;

            uifm_ = uifm;
            // Closing here returns before the command bindings are added; ReadDirectory then does
            // nothing because the window is closed.
            if (uifm_?.getVMFM() == null)
            {
                Close();
                return;
            }

            //  コマンドバインドとハンドル
            CommandBindings.Add(new CommandBinding(
                Commands.UploadFileToDevice,
                this.CommandUploadFileToDevice_Executed,
                (s, ce) => ce.CanExecute = IsIdle));
            // Download and delete also need a selected file, through SelectedFile.
            CommandBindings.Add(new CommandBinding(
                Commands.DownloadFileFromDevice,
                this.CommandDownloadFileFromDevice_Executed,
                (s, ce) => ce.CanExecute = IsIdle && SelectedFile != null));
            // The same rules as for download apply to delete.
            CommandBindings.Add(new CommandBinding(
                Commands.DeleteFileFromDevice,
                this.CommandDeleteFileFromDevice_Executed,
                (s, ce) => ce.CanExecute = IsIdle && SelectedFile != null));
        }

        //  ウインドウタイプ
        public override UIWindowType WindowType { get { return UIWindowType.FILE_MANAGER_PLCv3; } }

        //  転送中でない
        protected bool IsIdle { get { return uifm_?.getVMFM()?.IsOperationInProgress == false; } }

        //  選択したファイル
        protected DirItem SelectedFile
        {
            get
            {
                DirItem di = lvFiles.SelectedItem as DirItem;
                // Directory entries count as no selection, so a double click on a folder does
                // nothing.
                return (di != null && di.Type != DFQ.DirItemDataType.DT_DIR) ? di : null;
            }
        }

        #region commands

        private void dw_Loaded(object sender, RoutedEventArgs e)
        {
            // The first listing is read once the window has loaded.
            ReadDirectory();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            ReadDirectory();
        }

        private void lvFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The double click goes through the command, so the same enable rules apply as for the
            // menu or button.
            if (Commands.DownloadFileFromDevice.CanExecute(null, this))
                Commands.DownloadFileFromDevice.Execute(null, this);
        }

        //  PC -> smartPLC
        private void CommandUploadFileToDevice_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            FileManager.FilePath fp;
            // A failed or cancelled file choice does nothing.
            RetCode rc = FileManager.GetFilePathRead(out fp, Commands.UploadFileToDevice.Text);
            if (rc != RetCode.OK || fp == null)
                return;

            PrepareUIFM();
            // The device file gets the PC file's name without its folder.
            uifm_.WriteFileToSmartPLCv3(fp.FullPath, Path.GetFileName(fp.FullPath), (dd, fti, retCode) =>
            {
                // The operation is over when this runs, so IsIdle may have changed and the
                // commands are re-queried.
                CommandManager.InvalidateRequerySuggested();
                // The directory is read again only after a successful upload.
                if (retCode == RetCode.OK)
                    ReadDirectory();
            });
        }

        //  smartPLC -> PC (the PC file is asked for when the data is read)
        private void CommandDownloadFileFromDevice_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            DirItem di = SelectedFile;
            if (di == null)
                return;

            PrepareUIFM();
            uifm_.ReadFileFormSmartPLCv3(di.Name, (dd, fti, retCode) =>
            {
                CommandManager.InvalidateRequerySuggested();
                // Both OK and OK_X lead to saving, with a title taken from the transfer info.
                if (retCode == RetCode.OK || retCode == RetCode.OK_X)
                    VMFileManager_smartPLCv3.SaveReadData_noLock(dd, fti, retCode, uifm_.getTitle(fti));
            }, null);
        }

        //  smartPLC のファイルを削除
        private void CommandDeleteFileFromDevice_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            DirItem di = SelectedFile;
            if (di == null)
                return;

            // The user must confirm with Yes before anything is sent.
            EnJpText title = uifm_.getMSG_titleDeleteFromPLC(di.Name);
            EnJpText question = new EnJpText($"Delete \"{di.Name}\" from the smartPLC?", $"smartPLCから「{di.Name}」を削除しますか？");
            if (MessageBox.Show(this, question.Text, title.Text, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            PrepareUIFM();
            uifm_.DeteteFileFromSmartPLCv3(di.Name, (dd, fti, retCode) =>
            {
                CommandManager.InvalidateRequerySuggested();
                // The directory is read again whatever the result, so the list shows the device's
                // state even after a failed delete.
                ReadDirectory();
            });
        }

        #endregion commands

        //  ルートディレクトリを読む
        protected void ReadDirectory()
        {
            // Covers a window that was closed in the constructor or closed while a callback was
            // pending.
            if (IsClosed || uifm_ == null)
                return;

            PrepareUIFM();
            IDeviceDataReadOnly sel = DeviceManager.SelectedDevice;
            // The device line shows the port and firmware of the selected device, or stays empty
            // without one.
            tbDevice.Text = sel == null ? "" : $"{sel.SerialPortName}  {sel.MonitorReportedFirmwareText}";
            uifm_.ReadDirFormSmartPLCv3(ROOT, (dd, dcti, retCode) =>
            {
                CommandManager.InvalidateRequerySuggested();
                // On failure, or after the window has closed, the old list is kept.
                if (retCode == RetCode.OK && !IsClosed)
                    lvFiles.ItemsSource = dcti?.Content;
            });
        }

        //  進捗ウインドウの親と色
        protected void PrepareUIFM()
        {
            // This runs before every operation, since the progress window gets its parent and
            // colours from uifm_.
            uifm_.setColorScheme(ColorScheme);
            uifm_.setParentWindow(this);
        }
    }
}
