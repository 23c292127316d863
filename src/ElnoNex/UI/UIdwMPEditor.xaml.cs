/*
 * Hosts the mnemonic program editor control in a window and wires settings, commands and error
 * reporting around it. The constructor sets the title, gives the editor a settings object,
 * registers commands, subscribes to setting and error-list events, and runs both setting handlers
 * once so the current font and colors apply at once; OnClosed removes those subscriptions. Compile
 * opens a compile window over the editor's text, closing any earlier one first. Error-list changes
 * collapse or restore the error pane, remembering its last nonzero height.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using UTILS;

namespace ElnoNex.UI
{
    //  UI dock window - MP Editor
    public partial class UIdwMPEditor : UIWindow
    {
        //  コンストラクタ
        public UIdwMPEditor(MPEditor mnemonicProgramEditor, string projectName)
        {
            // Must run first, because mpe, grdErrors and uiErrorList are created here and used
            // below.
            InitializeComponent();  //  ビューの初期化

            //  プロジェクト名
            projectName_ = projectName;

            //  ウインドウタイトル
            string pName = string.IsNullOrEmpty(projectName_) ? "" : " - " + projectName_;
            // With project "A" the suffix is " - A"; a null or empty name adds nothing.
            title_ = new EnJpText("FS Ladder - Mnemonic Program Editor" + pName,
                                  "FS Ladder - ニーモニックプログラムエディタ" + pName);
            Title = title_.Text;

            //  エディタに設定を結合
            mpe.Settings = set_;

            //  エディタにフォーカス
            mpe.Focusable = true;
            mpe.Focus();
            Keyboard.Focus(mpe);

            //  コマンドバインドとハンドル
            CommandBindings.Add(new CommandBinding(
                InternalCommands.CommandOK,
                this.CommandOK_Executed,
                this.Command_CanExecute_True));
            // The command is disabled while the editor has no program attached.
            CommandBindings.Add(new CommandBinding(
                Commands.OpenDisplayCharsSelector,
                this.CommandOpenDisplayCharsSelector_Executed,
                (s, ce) => ce.CanExecute = mpe.MPEditor_ != null));
            CommandBindings.Add(new CommandBinding(
                Commands.Compile,
                this.CommandCompile_Executed,
                this.Command_CanExecute_True));

            //  設定が変わったらやる処理をハンドル
            SettingManager.CSTypeMPE_Changed += SettingManager_CSTypeMPE_Changed;
            SettingManager.FontFamilySourceMPE_Changed += SettingManager_FontFamilySourceMPE_Changed;
            mpe.ErrorList_Changed += MPE_ErrorList_Changed;
            // Called directly once so the current settings apply now, not only after the next
            // change.
            SettingManager_CSTypeMPE_Changed();
            SettingManager_FontFamilySourceMPE_Changed();

            //  ニーモニックプログラム変更
            ChangeMnemonicProgram(mnemonicProgramEditor);
        }

        //  ウインドウタイプ
        public override UIWindowType WindowType { get { return UIWindowType.MP_EDITOR; } }

        //  ビューの内容
        public void ChangeMnemonicProgram(MPEditor mnemonicProgramEditor)
        {
            mpe.MPEditor_ = mnemonicProgramEditor;
        }

        //  ウインドウが閉じたときの処理
        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            //  設定が変わったらやる処理のハンドルを解除
            SettingManager.CSTypeMPE_Changed -= SettingManager_CSTypeMPE_Changed;
            // SettingManager's events are static, so without unsubscribing the closed window stays
            // referenced and keeps handling changes.
            SettingManager.FontFamilySourceMPE_Changed -= SettingManager_FontFamilySourceMPE_Changed;
            mpe.ErrorList_Changed -= MPE_ErrorList_Changed;

            //  開いたウインドウを閉じる
            if (dwc_ != null && !dwc_.IsClosed) dwc_.Close();
        }

        //  フォント設定が変わったとき
        private void SettingManager_FontFamilySourceMPE_Changed()
        {
            // A blank font name leaves the current typeface unchanged.
            if (string.IsNullOrWhiteSpace(SettingManager.FontFamilySourceMPE)) return;

            FontFamily ff = new FontFamily(SettingManager.FontFamilySourceMPE);
            Typeface tf = new Typeface(ff, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            // set_ is the object given to mpe.Settings, so the new typeface lands in the editor's
            // settings.
            set_.FontMonoTypeface_ = tf;
        }

        //  カラースキーム設定が変わったとき
        private void SettingManager_CSTypeMPE_Changed()
        {
            ColorScheme = UIColorSchemes.GetColorScheme(SettingManager.CSTypeMPE);
        }

        //  ディスプレイ表示文字選択用ダイアログ
        private void CommandOpenDisplayCharsSelector_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Guards against the command running with no program loaded.
            if (mpe?.MPEditor_ == null) return;

            UILdwDisplayCharsSelector dw = new UILdwDisplayCharsSelector(0, -1);
            WindowPositionAndSize wps = SettingManager.GetWindowPositionAndSize(dw.WindowType);
            if (wps != null) dw.SetWindowPositionAndSize(wps, true);
            dw.ShowInTaskbar = false;
            dw.Owner = this;
            bool? dwResult = dw.ShowDialog();

            // Only a confirmed dialog inserts text. The operand flag is true when the value uses
            // bits above 16, e.g. 0x00012345 gives true and 0x1234 false.
            if (dwResult == true)
            {
                //  文字列挿入
                PLC_Operand[] os = new PLC_Operand[]
                {
                    new PLC_Operand(PLC_Operand.OpType.N, dw.DataValue_,
                                    (dw.DataValue_ & 0xFFFF0000) != 0, true)
                };
                string insString = os[0]?.ToString();
                if (!string.IsNullOrWhiteSpace(insString))
                    mpe.MPEditor_.InsertMultiLineText(insString);
            }

            //  ウインドウの位置とサイズを保存
            SettingManager.SetWindowPositionAndSize(dw.WindowType, dw.GetWindowPositionAndSize());
            // Position and size are saved whether or not the dialog was confirmed, then focus
            // returns here.
            this.Activate();
        }

        //  エラーリストが変わったとき
        private void MPE_ErrorList_Changed(UIMPBase sender, System.Collections.Generic.IReadOnlyList<MPErrorLoger.ErrorLog> errorList)
        {
            //  エラーリストを更新
            uiErrorList.UpdateErrors(sender as UIMPViewer, errorList);

            //  エラーリストの高さを調整
            double height = grdErrors.Height.Value;
            // Example: pane at 2.5 and errors cleared gives height 0 while last stays 2.5; when
            // errors return, 0 differs from 2.5, so 2.5 is restored.
            if (uiErrorList.NumberOfErrorsInList < 1)
                grdErrors.Height = new GridLength(0.0, GridUnitType.Star);
            else if (this.lastHeightOfErrorList != height)
                grdErrors.Height = new GridLength(height > 0 ? height : this.lastHeightOfErrorList, GridUnitType.Star);
            // Only positive heights are remembered, so a collapsed pane never overwrites the
            // restore height.
            if (height > 0) this.lastHeightOfErrorList = height;
        }

        private void Command_CanExecute_True(object sender, CanExecuteRoutedEventArgs e) { e.CanExecute = true; }
        private void CommandOK_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // WPF rejects DialogResult on a window not opened with ShowDialog, so it is set only
            // when IsModal is true.
            if (IsModal) DialogResult = true;
            this.Close();
        }
        private void CommandCompile_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Keeps at most one compile window open.
            if (dwc_ != null && !dwc_.IsClosed) dwc_.Close();

            // The compile window gets the editor's text as it is when the command runs.
            dwc_ = new UILdwCompile(mpe.MPTextUTF16_, projectName_);
            dwc_.ColorScheme = UIColorSchemes.GetColorScheme(SettingManager.CSTypeMPE);
            dwc_.Owner = this;
            // Centers horizontally: Left 100, Width 800, compile width 400 gives 300.
            dwc_.Left = this.Left + (this.Width - dwc_.Width) / 2;
            dwc_.Top = this.Top + 32;
            dwc_.ShowInTaskbar = false;
            dwc_.ShowDialog();
            this.Activate();
        }

        #region メンバー変数

        /// <summary>
        /// Shared with the editor through mpe.Settings; font changes are written here.
        /// </summary>
        protected UILSettings set_ = new UILSettings();

        /// <summary>
        /// Closed before a new compile and when this window closes.
        /// </summary>
        protected UILdwCompile dwc_;

        protected string projectName_;

        /// <summary>
        /// Starts at 1.0 so errors arriving while the pane is at zero still get a visible height.
        /// </summary>
        private double lastHeightOfErrorList = 1.0;         //  操作中以外にエラーリストの高さが
                                                            //  ゼロになると、高さ再調整がオカシクなるので。

        #endregion
    }
}
