/*
 * Shows the selected smartPLC's monitored data in four tabbed displays (bits, timers, counters,
 * registers) fed from a VMDeviceMonitor that is shared with other windows. View-model
 * notifications arrive on another thread, are marshalled to the UI thread and routed through
 * UpdateFromVM, which updates the displays, the compiled-program view and the status lines.
 * Changing the tab, the register operand type or the register scroll position rebuilds the data
 * request through SetMonitorDFQ. Hovering over any display shows that operand with its label and,
 * for registers, its value. Setting VMDM to null on close removes the subscription and the
 * request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UTILS;

namespace ElnoNex.UI
{
    //  UI dock window - デバイスモニタ
    //  Bits, timers, counters and registers of the selected smartPLC (VMDeviceMonitor), editing of values
    //  (UIdwDeviceOpDataEditor / double click -> VMDeviceMonitor.SetDataForOperand), the program read from the PLC.
    public partial class UIdwDeviceMonitor : UIWindow
    {
        //  レジスタ表示の行数
        private const int REGISTER_ROWS = 32;

        /// <summary>
        /// The order here matches the combo items added in the constructor, so
        /// cbBitOpType.SelectedIndex indexes this array directly.
        /// </summary>
        private static readonly PLC_Operand.OpType[] bitOpTypes_ = { PLC_Operand.OpType.X, PLC_Operand.OpType.Y, PLC_Operand.OpType.M, PLC_Operand.OpType.CR };
        /// <summary>
        /// Same index mapping for cbRegOpType.
        /// </summary>
        private static readonly PLC_Operand.OpType[] regOpTypes_ = { PLC_Operand.OpType.DM, PLC_Operand.OpType.CM, PLC_Operand.OpType.TM };

        private VMDeviceMonitor vmDM_ = null;
        private UILadder ladder_ = null;
        private OperandLabelManager olm_ = null;
        /// <summary>
        /// Operand under the mouse pointer; null when the pointer is over no valid operand.
        /// </summary>
        private PLC_Operand opMouseOver_ = null;
        /// <summary>
        /// Display that reported opMouseOver_; its MonitorPLCData supplies the register value shown
        /// in plcDisplay.
        /// </summary>
        private UIDisplayElement deMouseOver_ = null;

        //  コンストラクタ
        public UIdwDeviceMonitor(UILadder uil, OperandLabelManager olm)
        {
            //  表示の寸法と設定はラダーと同じ (子の表示に継承される)
            SetNewLadderAndLabelManager(uil, olm);

            // SetNewLadderAndLabelManager runs before this, while tbOperand is still null, which
            // is why that method checks tbOperand for null.
            InitializeComponent();  //  ビューの初期化

            //  ウインドウタイトル
            title_ = new EnJpText("FS Ladder - Device Monitor", "FS Ladder - デバイスモニタ");
            Title = title_.Text;

            foreach (PLC_Operand.OpType opt in bitOpTypes_) cbBitOpType.Items.Add(PLC_Operand.GetOpName(opt));
            foreach (PLC_Operand.OpType opt in regOpTypes_) cbRegOpType.Items.Add(PLC_Operand.GetOpName(opt));
            // SetMonitorDFQ requests exactly NumberOfRows registers, and the scrollbar's page size
            // uses REGISTER_ROWS, so the two must match.
            registerDisplay.NumberOfRows = REGISTER_ROWS;
            // Both combos start on their first operand type, X for bits and DM for registers.
            cbBitOpType.SelectedIndex = 0;
            cbRegOpType.SelectedIndex = 0;

            // All four displays share the same two handlers; OnClosed removes them from the same
            // four displays.
            foreach (UIDisplayElement de in new UIDisplayElement[] { bitDisplay, timerDisplay, counterDisplay, registerDisplay })
            {
                de.OPMouseOver += Display_OPMouseOver;
                de.RequestToChangeOpData += Display_RequestToChangeOpData;
            }

            //  コマンドバインドとハンドル
            CommandBindings.Add(new CommandBinding(UIRegisterDisplayCommands.ViewFormatDefault, ViewFormatCommand_Executed, (s, ce) => ce.CanExecute = true));
            CommandBindings.Add(new CommandBinding(UIRegisterDisplayCommands.ViewFormatDecimal, ViewFormatCommand_Executed, (s, ce) => ce.CanExecute = true));
            CommandBindings.Add(new CommandBinding(UIRegisterDisplayCommands.ViewFormatHexadecimal, ViewFormatCommand_Executed, (s, ce) => ce.CanExecute = true));
            CommandBindings.Add(new CommandBinding(UIRegisterDisplayCommands.ViewFormatDisplayChars, ViewFormatCommand_Executed, (s, ce) => ce.CanExecute = true));

            // vmDM_ is still null here, so the status shows that no device is monitored.
            UpdateState();
        }

        //  ウインドウタイプ
        public override UIWindowType WindowType { get { return UIWindowType.DEVICE_MONITOR; } }

        //  モニタのビューモデル (MainWindow と共用: ここではタブの要求だけを設定する)
        public VMDeviceMonitor VMDM
        {
            get { return vmDM_; }
            set
            {
                // Assigning the current instance again does nothing, which avoids subscribing
                // twice.
                if (vmDM_ == value) return;
                if (vmDM_ != null)
                {
                    vmDM_.PropertyChanged -= VMDM_PropertyChanged;
                    // Passing null clears this window's request on the old model, so that model
                    // stops asking for data for these tabs.
                    vmDM_.SetMonitorDFQ(null);
                }
                vmDM_ = value;
                if (vmDM_ != null)
                {
                    vmDM_.PropertyChanged += VMDM_PropertyChanged;
                }
                // Builds the request for the current tab on the new model; it returns at once when
                // the model is null.
                SetMonitorDFQ();
                // Replays these four properties so the displays match the new model (or are
                // cleared for null) without waiting for its next notifications.
                foreach (string name in new[] { nameof(VMDeviceMonitor.DataFromPLC), nameof(VMDeviceMonitor.UsedTimers), nameof(VMDeviceMonitor.MPFromDevice), nameof(VMDeviceMonitor.State) })
                    UpdateFromVM(name);
            }
        }

        //  プロジェクトが変わったとき
        public void SetNewLadderAndLabelManager(UILadder uil, OperandLabelManager olm)
        {
            ladder_ = uil;
            olm_ = olm;
            // Without a ladder, the default dimensions and settings are used.
            Dimensions = ladder_?.Dimensions ?? UILDimensions.Default;
            Settings = ladder_?.Settings ?? UILSettings.Default;
            if (tbOperand != null) tbOperand.Text = "";
        }

        //  ウインドウが閉じたときの処理
        protected override void OnClosed(EventArgs e)
        {
            // The base close runs first, and the handlers and view model are released after it.
            base.OnClosed(e);

            foreach (UIDisplayElement de in new UIDisplayElement[] { bitDisplay, timerDisplay, counterDisplay, registerDisplay })
            {
                de.OPMouseOver -= Display_OPMouseOver;
                de.RequestToChangeOpData -= Display_RequestToChangeOpData;
            }
            // The setter unsubscribes and clears the old model's request.
            VMDM = null;
        }

        #region view-model

        //  ビューモデルの通知 (通信スレッドから)
        private void VMDM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property name is captured before queuing, so the queued action does not depend
            // on e later.
            string name = e?.PropertyName;
            // BeginInvoke queues the update on the UI thread and returns without waiting, so the
            // communication thread is not blocked.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The model may have been replaced or cleared before the queued action runs;
                // notifications from an old sender are dropped.
                if (sender == vmDM_) UpdateFromVM(name);
            }));
        }

        /// <summary>
        /// Applies one changed view-model property to the view; any name not listed is ignored.
        /// </summary>
        private void UpdateFromVM(string name)
        {
            VMDeviceMonitor vm = vmDM_;
            switch (name)
            {
                case nameof(VMDeviceMonitor.DataFromPLC):
                    // The same PLCData goes to all four displays; null clears their monitored
                    // data.
                    PLCData pd = vm?.DataFromPLC;
                    foreach (UIDisplayElement de in new UIDisplayElement[] { bitDisplay, timerDisplay, counterDisplay, registerDisplay })
                        de.MonitorPLCData = pd;
                    // New data can change the value of the register under the mouse, so plcDisplay
                    // is refreshed.
                    UpdateOperandValue();
                    break;
                case nameof(VMDeviceMonitor.UsedTimers):
                    timerDisplay.UsedTimers = vm?.UsedTimers;
                    break;
                case nameof(VMDeviceMonitor.MPFromDevice):
                    // A null program clears the compile view, otherwise the program read from the
                    // device is shown.
                    if (vm?.MPFromDevice == null)
                        cvr.ClearCompiledProgram();
                    else
                        cvr.SetCompileResult(vm.MPFromDevice, UICompileViewResult.CompileSourceType.INSTRUCTION_MEMORY, null);
                    break;
                case nameof(VMDeviceMonitor.State):
                    // An enqueue error is acknowledged here through IgnoreError before the state
                    // text is refreshed.
                    if (vm?.State == DMState.ENQUEUE_ERROR) vm.IgnoreError();
                    UpdateState();
                    break;
                case nameof(VMDeviceMonitor.IsPLCError):
                case nameof(VMDeviceMonitor.IsNewerFirmwareInDevice):
                    UpdateState();
                    break;
            }
        }

        /// <summary>
        /// The port, error code and firmware text come from DeviceManager.SelectedDevice; the view
        /// model decides only which message is shown.
        /// </summary>
        private void UpdateState()
        {
            VMDeviceMonitor vm = vmDM_;
            IDeviceDataReadOnly dd = DeviceManager.SelectedDevice;
            // With no model or no device, only the message is shown; a PLC error takes precedence
            // over the firmware text.
            if (vm == null || vm.State == DMState.NO_DEVICE)
                tbState.Text = new EnJpText("No device is monitored.", "モニタしているデバイスはありません。").Text;
            else if (vm.IsPLCError)
                tbState.Text = $"{dd?.SerialPortName}  PLC: {dd?.MonitorPlcErrorCodeDisplay}";
            else
                tbState.Text = $"{dd?.SerialPortName}  {dd?.MonitorReportedFirmwareText}";
            // The comparison with true handles a null model, which leaves the firmware line empty.
            tbFirmware.Text = vm?.IsNewerFirmwareInDevice == true
                ? new EnJpText("The firmware of the device is newer than this program knows.", "デバイスのファームウェアはこのプログラムが知っているものより新しいです。").Text
                : "";
        }

        //  選択したタブの表示に必要なデータを要求する
        private void SetMonitorDFQ()
        {
            VMDeviceMonitor vm = vmDM_;
            // With no model or tab control there is nothing to request.
            if (vm == null || tcMonitor == null) return;

            // dfq stays null when no tab matches or the register range is empty, and
            // SetMonitorDFQ(null) then clears the request.
            DFQ dfq = null;
            if (tcMonitor.SelectedItem == tiBits)
                dfq = DFQ.NewDFQ(DataFrameFunctionCode.READ_BITS);
            else if (tcMonitor.SelectedItem == tiTimers)
                dfq = DFQ.NewDFQ(DataFrameFunctionCode.READ_TIMERS);
            else if (tcMonitor.SelectedItem == tiCounters)
                dfq = DFQ.NewDFQ(DataFrameFunctionCode.READ_COUNTERS);
            else if (tcMonitor.SelectedItem == tiRegisters)
            {
                PLC_Operand.OpType opt = registerDisplay.RequestedOpType;
                int size = PLCData.GetUI16ValueCount(opt);
                int from = registerDisplay.FromRowIndex;
                // Example with 100 values: from 0 gives to = min(32, 100) - 1 = 31, and from 80
                // gives to = 99, so only 20 rows. If from is 100 or more, to < from and nothing is
                // requested.
                int to = Math.Min(from + registerDisplay.NumberOfRows, size) - 1;
                DFQ.FC6Range r = to < from ? null : DFQ.FC6Range.New(opt, new UTILS.Range(from, to));
                if (r != null) dfq = DFQ.NewDFQ_ReadUI16Ranges(new List<DFQ.FC6Range>() { r });
            }
            vm.SetMonitorDFQ(dfq);
        }

        #endregion view-model

        #region displays

        private void tcMonitor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from child selectors such as the combo boxes, so only
            // the tab control's own change rebuilds the request.
            if (e.OriginalSource != tcMonitor) return;  //  子のコンボボックスなど
            SetMonitorDFQ();
        }

        private void cbBitOpType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is -1 when the selection is cleared; that leaves the display unchanged.
            if (cbBitOpType.SelectedIndex < 0) return;
            // The request is not rebuilt here because the bits tab always requests READ_BITS,
            // whatever the type.
            bitDisplay.RequestedOpType = bitOpTypes_[cbBitOpType.SelectedIndex];
            // Marks the event handled so it does not bubble further as a tab change.
            e.Handled = true;
        }

        private void cbRegOpType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbRegOpType.SelectedIndex < 0) return;
            PLC_Operand.OpType opt = regOpTypes_[cbRegOpType.SelectedIndex];
            int size = PLCData.GetUI16ValueCount(opt);
            // Reset to row 0 before the type changes, so the row index cannot exceed a smaller
            // operand's range.
            registerDisplay.FromRowIndex = 0;
            registerDisplay.RequestedOpType = opt;
            // Example: 1000 values gives Maximum 968, so with a 32-row viewport the last page
            // shows rows 968 to 999. Types with 32 values or fewer get 0.
            sbRegisters.Maximum = Math.Max(0, size - REGISTER_ROWS);
            sbRegisters.LargeChange = REGISTER_ROWS;
            sbRegisters.ViewportSize = REGISTER_ROWS;
            // If this raises ValueChanged, that handler returns early because FromRowIndex is
            // already 0.
            sbRegisters.Value = 0;
            e.Handled = true;
            // The request is rebuilt once for the new type and row 0.
            SetMonitorDFQ();
        }

        private void sbRegisters_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Scrollbar values are doubles and are rounded to a row index; an unchanged index does
            // not trigger a new request.
            int from = (int)Math.Round(e.NewValue);
            if (from == registerDisplay.FromRowIndex) return;
            registerDisplay.FromRowIndex = from;
            SetMonitorDFQ();
        }

        private void ViewFormatCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == UIRegisterDisplayCommands.ViewFormatDefault)
                registerDisplay.DefaultViewFormat = ViewFormat.DEFAULT;
            else if (e.Command == UIRegisterDisplayCommands.ViewFormatDecimal)
                registerDisplay.DefaultViewFormat = ViewFormat.DECIMAL;
            else if (e.Command == UIRegisterDisplayCommands.ViewFormatHexadecimal)
                registerDisplay.DefaultViewFormat = ViewFormat.HEX;
            else if (e.Command == UIRegisterDisplayCommands.ViewFormatDisplayChars)
                registerDisplay.DefaultViewFormat = ViewFormat.CHAR;
            // Forces a redraw so the new default format shows at once.
            registerDisplay.InvalidateVisual();
        }

        //  マウスの下のオペランド: 名前とラベル、レジスタの値を表示文字で (smartPLC の表示)
        private void Display_OPMouseOver(UIDisplayElement sender, PLC_Operand.OpType opType, int address, bool is32bit)
        {
            // A negative address or a type outside the range between N and invalid (both excluded)
            // means no operand. The check relies on the order of the OpType values.
            opMouseOver_ = (address < 0 || opType <= PLC_Operand.OpType.N || opType >= PLC_Operand.OpType.invalid) ? null : new PLC_Operand(opType, address, is32bit, false);
            // The display is kept only together with a valid operand.
            deMouseOver_ = opMouseOver_ == null ? null : sender;
            if (opMouseOver_ == null)
                tbOperand.Text = "";
            else
            {
                string label = olm_?.GetOpLabel(opMouseOver_);
                // Without a label, only the operand name is shown.
                tbOperand.Text = string.IsNullOrEmpty(label) ? opMouseOver_.ToString() : $"{opMouseOver_}  {label}";
            }
            UpdateOperandValue();
        }

        private void UpdateOperandValue()
        {
            PLC_Operand op = opMouseOver_;
            // Only DM, CM and TM show a value; for bits, timers and counters plcDisplay is hidden.
            bool isRegister = op != null && (op.Type_ == PLC_Operand.OpType.DM || op.Type_ == PLC_Operand.OpType.CM || op.Type_ == PLC_Operand.OpType.TM);
            // The value comes from the data of the display that reported the operand; null (no
            // data, or not a register) hides plcDisplay.
            int? value = isRegister ? deMouseOver_?.MonitorPLCData?.GetReg(op) : null;
            if (value == null)
            {
                plcDisplay.Visibility = Visibility.Collapsed;
                return;
            }
            // 32-bit operands are shown as a double word, all others as 16-bit.
            plcDisplay.DisplayMode_ = op.IsLong_ ? UIPLCDisplay.DisplayMode.DATA32BIT : UIPLCDisplay.DisplayMode.DATA16BIT;
            plcDisplay.DataToDisplay_ = value.Value;
            plcDisplay.Visibility = Visibility.Visible;
        }

        //  値の変更要求 -> FC8
        private void Display_RequestToChangeOpData(UIDisplayElement sender, RequestForNewDataValue request)
        {
            // A request without an operand is ignored.
            if (request?.Operand == null) return;
            // On failure only a warning is logged for the selected device; nothing is retried.
            if (!VMDeviceMonitor.SetDataForOperand(request, null))
            {
                DeviceManager.LogWarning(DeviceManager.SelectedDevice,
                    new EnJpText($"{request.Operand}: the new value was not sent.", $"{request.Operand}: 新しい値は送信されませんでした。"));
            }
        }

        #endregion displays
    }
}
