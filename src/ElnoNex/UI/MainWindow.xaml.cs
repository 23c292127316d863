/*
 * Implements the main window of a ladder editing application. It hosts the ladder control and an
 * error list, and binds routed commands to handlers. It turns their key gestures into a shortcut
 * table that the preview key handler consults. Auxiliary windows (settings, device usage status,
 * label editor, compile, device monitor, mnemonic editor, help, file manager, print preview) are
 * cached in fields, reopened when closed, and shown through showDialogWindow, which restores saved
 * positions. In-ladder monitoring links the ladder's requested operand set to a VMDeviceMonitor
 * shared with the device monitor window, and a 10-second timer stops monitoring when the monitor
 * state stays not OK. On close, handlers are detached, child windows are closed and settings are
 * saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows.Input;
using UTILS;

namespace ElnoNex.UI
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class MainWindow : UIWindow, IDisposable
    {
        #region dependency properties
        /// <summary>
        /// Registers the SideLength dependency property with a default of 72. The constructor
        /// overwrites it from SettingManager.BlockSideLength, and the change handler keeps it in
        /// sync.
        /// </summary>
        public static readonly System.Windows.DependencyProperty
            SideLength_Property = System.Windows.DependencyProperty.Register(
                "SideLength",
                typeof(double),
                typeof(MainWindow),
                new FrameworkPropertyMetadata(72.00));
        [Description("Side length of Block of the ladder"), Category("Ladder")]
        public double SideLength
        {
            get { return (double)GetValue(SideLength_Property); }
            set { SetValue(SideLength_Property, value); }
        }
        /// <summary>
        /// Registers a read-only dependency property. Only this class can set it, through the key;
        /// others read it through IsDeviceMonitorWindowOpenedProperty. It becomes true when the
        /// device monitor command runs and false in DeviceMonitorWindow_Closed.
        /// </summary>
        public static readonly System.Windows.DependencyPropertyKey
            IsDeviceMonitorWindowOpenedPropertyKey = System.Windows.DependencyProperty.RegisterReadOnly(
                "IsDeviceMonitorWindowOpened",
                typeof(bool),
                typeof(MainWindow),
                new FrameworkPropertyMetadata(false));
        public static readonly System.Windows.DependencyProperty
            IsDeviceMonitorWindowOpenedProperty = IsDeviceMonitorWindowOpenedPropertyKey.DependencyProperty;
        [Description("Is Device Monitor Window Opened (Read Only)"), Category("CATEGORY")]
        public bool IsDeviceMonitorWindowOpened
        {
            get { return (bool)GetValue(IsDeviceMonitorWindowOpenedProperty); }
            private set { SetValue(IsDeviceMonitorWindowOpenedPropertyKey, value); }
        }
        #endregion

        public override UIWindowType WindowType
        {
            get { return UIWindowType.MAIN; }
        }

        /// <summary>
        /// Maps key shortcuts to actions. The constructor fills it from the gestures of the bound
        /// commands, mw_PreviewKeyDown looks keys up in it, and the help window receives it for
        /// display.
        /// </summary>
        Dictionary<KeyShortcut, ActionData>
            shortcuts_ = new Dictionary<KeyShortcut, ActionData>();
        /// <summary>
        /// Cached auxiliary windows: each command reuses its window while it is open and creates a
        /// new one once the field is null or the window reports IsClosed.
        /// </summary>
        UILdwDeviceUsageStatus dus_ = null;
        UIdwMPEditor mpe_ = null;
        UILdwCompile dwc_ = null;
        UIdwDeviceMonitor wdm_ = null;
        WindowHelp winHelp_ = null;
        /// <summary>
        /// Static, so the lock in CommandDeviceMonitor_Executed is shared by every MainWindow
        /// instance, not just this one.
        /// </summary>
        private static readonly object ladderReadOnlypadlock_ = new object();

        /// <summary>
        /// Created lazily by either the device monitor command or StartMonitorInLadder, whichever
        /// runs first, and then shared by both.
        /// </summary>
        VMDeviceMonitor vmDM_ = null;
        UIFileManager_smartPLCv3 uiFMsmartPLCv3_ = null;
        UIdwFileManager_smartPLCv3 dwfm_ = null;
        /// <summary>
        /// The operand set most recently reported by the ladder; a null report is stored but not
        /// forwarded to the view model.
        /// </summary>
        HashSet<PLC_Operand> ladderReqOperData_ = null;
        /// <summary>
        /// Watchdog for in-ladder monitoring: started when the monitor state leaves OK, stopped
        /// when it returns to OK; if it ticks, monitoring is stopped.
        /// </summary>
        DispatcherTimer
            timeVMDM_IsNotOK = new DispatcherTimer(DispatcherPriority.Input);
        /// <summary>
        /// Created up front so the constructor can subscribe to its AskUILadderRefreshEvent before
        /// the settings window is ever shown.
        /// </summary>
        UILdwSettings dws_ = new UILdwSettings();

        /// <summary>
        /// Remembers the last non-zero star height of the error row, so the row can get its height
        /// back after being collapsed while there were no errors.
        /// </summary>
        double lastHeightOfErrorList = 1.00;

        public MainWindow()
        {
            // Standard application-settings upgrade: while the flag is true, Upgrade copies values
            // from the previous settings store. Clearing and saving the flag makes this happen
            // once.
            if (Properties.Settings.Default.UpgradeSettings)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpgradeSettings = false;
                Properties.Settings.Default.Save();
            }
            InitializeComponent();
            title_ = new EnJpText("FS Ladder - " + ProjectManager.ActualProjectName);
            Title = title_.Text;
            ProjectManager.StaticPropertyChanged +=
                new PropertyChangedEventHandler(ProjectManager_StaticPropertyChanged);
            // Each binding pairs a command with an execute handler and a can-execute handler. All
            // five project commands (New, Close, Open, Save, SaveAs) share one pair that forwards
            // to ProjectManager.
            CommandBinding cmddb = null;
            cmddb = new CommandBinding(
                Commands.Help,
                CommandOpenHelp_Executed,
                Command_CanExecute_True);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.OpenSettings,
                CommandOpenSettings_Executed,
                Command_CanExecute_True);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.DeviceUsageStatus,
                CommandDeviceUsageStatus_Executed,
                CommandDeviceUsageStatusAndOperandLabelEditor_CanExecute);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.OperandLabelEditor,
                CommandOperandLabelEditor_Executed,
                CommandDeviceUsageStatusAndOperandLabelEditor_CanExecute);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.Compile,
                CommandCompile_Executed,
                Command_CanExecute_True);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.MonitorInLadder,
                CommandMonitorInLadder_Executed,
                CommandMonitorInLadder_CanExecute);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.DeviceMonitor,
                CommandDeviceMonitor_Executed,
                Command_CanExecute_True);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.OpenMPEditor,
                CommandOpenMPEditor_Executed,
                Command_CanExecute_True);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.New,
                CommandProjectCMD_Executed,
                CommandProjectCMD_CanExecute);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.Close,
                CommandProjectCMD_Executed,
                CommandProjectCMD_CanExecute);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.Open,
                CommandProjectCMD_Executed,
                CommandProjectCMD_CanExecute);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.Save,
                CommandProjectCMD_Executed,
                CommandProjectCMD_CanExecute);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
                Commands.SaveAs,
                CommandProjectCMD_Executed,
                CommandProjectCMD_CanExecute);
            this.CommandBindings.Add(cmddb);
            cmddb = new CommandBinding(
            Commands.PrintPreview,
            CommandPrintPreview_Executed,
            CommandPrintPreview_CanExecute);
            this.CommandBindings.Add(cmddb);
            // The uiDM bindings are added before the scan below, so their gestures become
            // shortcuts too. The scan turns every KeyGesture of a RoutedCommand into a table
            // entry, and a later gesture for the same key overwrites an earlier one. The stored
            // action returns false without executing when CanExecute fails, which leaves the key
            // unhandled.
            this.CommandBindings.AddRange(uiDM.CommandBindings);
            // the key table of mw_PreviewKeyDown: the key gestures of the commands bound here
            // (no text: WindowHelp lists these commands from the bindings already)
            foreach (CommandBinding cb in this.CommandBindings)
                foreach (InputGesture ig in (cb.Command as RoutedCommand)?.InputGestures ?? new InputGestureCollection())
                    if (ig is KeyGesture kg)
                        shortcuts_[new KeyShortcut(kg.Key, kg.Modifiers.HasFlag(ModifierKeys.Shift), kg.Modifiers.HasFlag(ModifierKeys.Alt), kg.Modifiers.HasFlag(ModifierKeys.Control))]
                            = new ActionData() { action = () => { var cmd = (RoutedCommand)cb.Command; if (!cmd.CanExecute(null, this)) return false; cmd.Execute(null, this); return true; } };
            // The subscriptions made here are removed again in mw_Closed.
            SettingManager.CSTypeLadder_Changed
                += new SettingManager.ValueChanged(SettingManager_CSTypeLadder_Changed);
            SettingManager.BlockSideLength_Changed
                += new SettingManager.ValueChanged(SettingManager_BlockSideLength_Changed);
            ladder.ErrorList_Changed += new UILadder.ErrorListChangedHandler(
                Ladder_ErrorList_Changed);
            // Initial synchronisation: the side length and colour scheme are applied by hand,
            // because the change handlers only run on later changes.
            SideLength = SettingManager.BlockSideLength;
            // Calling the handler directly also subscribes to user colour scheme edits when the
            // current scheme type is USER.
            SettingManager_CSTypeLadder_Changed();
            Application.Current.MainWindow = this;
            DeviceManager.StaticPropertyChanged +=
                new PropertyChangedEventHandler(DeviceManager_StaticPropertyChanged);
            // Ten seconds of a non-OK monitor state before the tick handler ends in-ladder
            // monitoring.
            timeVMDM_IsNotOK.Interval = new TimeSpan(0, 0, 10);
            timeVMDM_IsNotOK.Tick += new EventHandler(TimeVMDM_IsNotOK_Tick);
            dws_.AskUILadderRefreshEvent
                += new EventHandler(DWS__AskUILadderRefreshEvent);
            // One file manager model is created for the window's lifetime and passed to both the
            // compile window and the file manager window.
            uiFMsmartPLCv3_ = new UIFileManager_smartPLCv3();
        }

        #region dispose pattern
        /// <summary>
        /// Dispose closes and disposes only the device usage status window and clears this window's
        /// bindings; the other windows are closed in mw_Closed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            System.Windows.Data.BindingOperations.ClearAllBindings(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (dus_ != null)
                {
                    dus_.Close();
                    dus_.Dispose();
                }
                dus_ = null;
            }
        }
        #endregion

        /// <summary>
        /// One-shot: the timer stops itself before ending monitoring, so it won't tick again until
        /// the view model's state leaves OK once more.
        /// </summary>
        private void TimeVMDM_IsNotOK_Tick(object sender, EventArgs e)
        {
            timeVMDM_IsNotOK.Stop();
            StopMonitorInLadder();
        }

        /// <summary>
        /// A change of the selected device re-evaluates every CanExecute, for example
        /// MonitorInLadder, which depends on SelectedDevice.
        /// </summary>
        private void DeviceManager_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ("SelectedDevice".Equals(e?.PropertyName))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void SettingManager_BlockSideLength_Changed()
        {
            SideLength = SettingManager.BlockSideLength;
        }

        /// <summary>
        /// Applies the scheme for the current type. It subscribes to user scheme edits when
        /// switching to USER and unsubscribes when switching away from USER, judged by
        /// CSTypeLadderLast. Removing a new delegate works because delegates with the same target
        /// and method compare equal.
        /// </summary>
        private void SettingManager_CSTypeLadder_Changed()
        {
            ColorSchemeType cst = SettingManager.CSTypeLadder;
            ColorScheme = UIColorSchemes.GetColorScheme(cst);
            if (ColorSchemeType.USER == cst)
            {
                SettingManager.CSUser.Changed += new EventHandler(CSUser_Changed);
            }
            else if (ColorSchemeType.USER == SettingManager.CSTypeLadderLast)
            {
                SettingManager.CSUser.Changed -= new EventHandler(CSUser_Changed);
            }
        }

        private void CSUser_Changed(object sender, EventArgs e)
        {
            this.ladder.UpdateAll();
        }

        private void DWS__AskUILadderRefreshEvent(object sender, EventArgs e)
        {
            this.ladder.UpdateAll();
        }

        /// <summary>
        /// Shortcut dispatch: Handled takes the action's result, so a command that can't execute
        /// lets the key continue. Keys that aren't in the table fall through to the base handler.
        /// </summary>
        private void mw_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            UTILS.KeyShortcut ks = UTILS.KeyShortcut.getShortcut(e);
            if (null == ks)
            {
                return;
            }
            UTILS.ActionData ad;
            if (shortcuts_.TryGetValue(ks, out ad) && ad.action != null)
            {
                e.Handled = ad.action.Invoke();
            }
            else
            {
                base.OnPreviewKeyDown(e);
            }
        }

        /// <summary>
        /// Restores the saved window placement, then runs New so the window starts with a project.
        /// </summary>
        private void mw_Loaded(object sender, RoutedEventArgs e)
        {
            WindowPositionAndSize wpaz = SettingManager.GetWindowPositionAndSize(WindowType);
            SetWindowPositionAndSize(wpaz, true);
            Commands.New.Execute(null, this);
        }

        /// <summary>
        /// Order matters here. Monitoring is stopped first, while the ladder and view model
        /// subscriptions are still in place. Static events are detached so the managers no longer
        /// hold this window. Child windows are closed, and their Closed handlers store their
        /// positions, before SaveSettings persists everything.
        /// </summary>
        private void mw_Closed(object sender, EventArgs e)
        {
            if (true == tgbMonitorInLadder.IsChecked)
            {
                StopMonitorInLadder();
            }
            DeviceManager.SelectedDevice = null;
            ProjectManager.StaticPropertyChanged -=
                new PropertyChangedEventHandler(ProjectManager_StaticPropertyChanged);
            SettingManager.SetWindowPositionAndSize(WindowType, GetWindowPositionAndSize());
            SettingManager.CSTypeLadder_Changed
                -= new SettingManager.ValueChanged(SettingManager_CSTypeLadder_Changed);
            SettingManager.BlockSideLength_Changed
                -= new SettingManager.ValueChanged(SettingManager_BlockSideLength_Changed);
            ladder.ErrorList_Changed -= new UILadder.ErrorListChangedHandler(Ladder_ErrorList_Changed);
            timeVMDM_IsNotOK.Tick -= new EventHandler(TimeVMDM_IsNotOK_Tick);
            dws_.AskUILadderRefreshEvent
                -= new EventHandler(DWS__AskUILadderRefreshEvent);
            CloseAllOpenedWindows();
            SettingManager.SaveSettings();
        }

        private void mw_Closing(object sender, CancelEventArgs e)
        {
            // Passes the closing message to the project manager; if it reports that the action
            // can't continue, the close is cancelled.
            e.Cancel = !ProjectManager.canActionContinue_FileChangedCheck(EnumToString.GetText(MSG.CLOSING));
        }


        #region Event Handlers
        private void ProjectManager_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            APchanged();
        }

        /// <summary>
        /// Collapses the error row when the list is empty and restores it otherwise. Example: the
        /// row is at 0* and last is 1.5; new errors arrive, 0 differs from 1.5, and the row is set
        /// to 1.5*. A current height of 2.0 with errors is kept, and last becomes 2.0. The height
        /// is read before any change, so the collapsing update never stores 0.
        /// </summary>
        private void Ladder_ErrorList_Changed(
            UILadder sender,
            IReadOnlyList<MPErrorLoger.ErrorLog> errorList)
        {
            uiErrorList.UpdateErrors(sender, errorList);
            var height = grdErrors.Height.Value;
            if (uiErrorList.NumberOfErrorsInList < 1)
            {
                grdErrors.Height = new GridLength(0.00, GridUnitType.Star);
            }
            else if (lastHeightOfErrorList != height)
            {
                grdErrors.Height = new GridLength(height > 0.00 ? height : lastHeightOfErrorList, GridUnitType.Star);
            }
            if (height > 0.00)
            {
                lastHeightOfErrorList = height;
            }
        }

        /// <summary>
        /// Events from a view model other than the current vmDM_ are ignored. OK stops the
        /// watchdog. ENQUEUE_ERROR is acknowledged with IgnoreError and then starts it, like any
        /// other non-OK state. New PLC data is passed straight to the ladder for display.
        /// </summary>
        private void VmDMLadder__PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender != vmDM_ || null == vmDM_)
            {
                return;
            }
            if ("State".Equals(e?.PropertyName))
            {
                if (DMState.OK == vmDM_.State)
                {
                    this.timeVMDM_IsNotOK.Stop();
                }
                else
                {
                    if (DMState.ENQUEUE_ERROR == vmDM_.State)
                    {
                        vmDM_.IgnoreError();
                        this.timeVMDM_IsNotOK.Start();
                    }
                    else
                    {
                        this.timeVMDM_IsNotOK.Start();
                    }
                }
            }
            else if ("DataFromPLC".Equals(e?.PropertyName))
            {
                ladder.SetMonitorPLCData(vmDM_.DataFromPLC);
            }
        }

        /// <summary>
        /// Called while monitoring whenever the ladder changes the operands it wants; the view
        /// model is asked for data on the new set.
        /// </summary>
        private void Ladder_RequestedOperandDataForMonitoring_Changed(
            UILadder sender,
            HashSet<PLC_Operand> reqOpers)
        {
            this.ladderReqOperData_ = reqOpers;
            if (null == this.ladderReqOperData_)
            {
                return;
            }
            this.vmDM_.GetDataForOpers(this.ladderReqOperData_);
        }
        #endregion

        #region Commands Execution
        private void Command_CanExecute_True(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandOpenSettings_Executed(object sender, ExecutedRoutedEventArgs e)
        {

            if (null == dws_ || dws_.IsClosed)
            {
                dws_ = new UILdwSettings();
                dws_.Closed += new EventHandler(DialogWindow_Closed);
            }
            // When the mnemonic editor is open and visible, the settings window is told to show
            // the editor settings before it appears.
            if (null != mpe_ && false == mpe_.IsClosed && Visibility.Visible == mpe_.Visibility)
            {
                dws_.ShowMPEditorSettings();
            }
            showDialogWindow(dws_, false);
        }

        private void CommandDeviceUsageStatusAndOperandLabelEditor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Both commands need an operand label manager in the active project; with no active
            // project, AP is null and the commands are disabled.
            e.CanExecute = null != ProjectManager.AP?.olm;
        }

        private void CommandDeviceUsageStatus_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The new window follows this window's ColorScheme. The second binding has no path, so
            // it passes the ladder object itself, one way, into the window's UILadder property.
            if (null == dus_ || dus_.IsClosed)
            {
                dus_ = new UILdwDeviceUsageStatus();
                Binding b1 = new Binding("ColorScheme");
                b1.Source = this;
                dus_.SetBinding(UIWindow.ColorScheme_Property, b1);
                Binding b2 = new Binding();
                b2.Source = this.ladder;
                b2.Mode = BindingMode.OneWay;
                b2.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                dus_.SetBinding(UILdwDeviceUsageStatus.UILadder_Property, b2);
                dus_.Closed += new EventHandler(DialogWindow_Closed);
            }
            showDialogWindow(dus_, false);
        }

        private void CommandOperandLabelEditor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // A new label editor is created on each call and shown modally; the ladder is redrawn
            // only when the dialog returns true.
            UILdwOpLabelEditor uiOLE = UILdwOpLabelEditor.New(ProjectManager.AP?.olm);
            uiOLE.Closed += new EventHandler(DialogWindow_Closed);
            if (showDialogWindow(uiOLE, true))
            {
                ladder.UpdateAll();
            }
        }

        private void CommandPrintPreview_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Print preview needs a ladder in the active project and a live ladder control.
            e.CanExecute = ProjectManager.AP?.ldr != null && this.ladder != null && !ladder.IsDead;
        }

        private void CommandPrintPreview_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            UIdwPrintPreview dw;
            // Monitoring is stopped before the modal preview opens, which also clears live PLC
            // data from the ladder through SetMonitorPLCData(null).
            if (true == tgbMonitorInLadder.IsChecked)
            {
                StopMonitorInLadder();
            }
            dw = new UIdwPrintPreview(this.ladder);
            dw.Closed += new EventHandler(DialogWindow_Closed);
            dw.ColorScheme = this.ColorScheme;
            showDialogWindow(dw, true);
        }

        private void CommandOpenHelp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help window is built once from the window's and the ladder's command bindings,
            // the shortcut table and the ladder instruction commands, and is reused until closed.
            if (null == winHelp_ || winHelp_.IsClosed)
            {
                CommandBindingCollection cbc = new CommandBindingCollection();
                cbc.AddRange(this.CommandBindings);
                cbc.AddRange(this.ladder.CommandBindings);
                winHelp_ = new WindowHelp(shortcuts_, UILadderCommands.AllLadderInsCommands, cbc);
                winHelp_.Closed += new EventHandler(DialogWindow_Closed);
            }
            showDialogWindow(winHelp_, false);
        }

        private void CommandCompile_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The compile window is always recreated for the current ladder; any open one is
            // closed first. It is shown modally.
            if (null != dwc_ && !dwc_.IsClosed) dwc_.Close();
            dwc_ = new UILdwCompile(this.ladder);
            dwc_.setUIFM(uiFMsmartPLCv3_);
            Binding b = new Binding("ColorScheme");
            b.Source = this;
            dwc_.SetBinding(UILdwCompile.ColorScheme_Property, b);
            dwc_.Closed += new EventHandler(DialogWindow_Closed);
            showDialogWindow(dwc_, true);
        }

        private void CommandMonitorInLadder_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // With parameter "TB" the toggle button has already changed its own IsChecked, so only
            // other sources (menu, key) flip it here; a null state counts as unchecked and becomes
            // true.
            if (!"TB".Equals(e?.Parameter))
            {
                tgbMonitorInLadder.IsChecked =
                    tgbMonitorInLadder.IsChecked != null ? !tgbMonitorInLadder.IsChecked : true;
            }
            // Example: a key press with the toggle unchecked sets it to true, so monitoring
            // starts. Only a null IsChecked falls back to checking whether the selected device's
            // monitor status is OK_WITH_PROBLEMS.
            if (tgbMonitorInLadder.IsChecked.HasValue
                ? (bool)tgbMonitorInLadder.IsChecked
                : DeviceManager.SelectedDevice.MonitorStatus == DeviceMonitorStatus.DEVICE_MONITOR_OK_WITH_PROBLEMS
                )
            {
                StartMonitorInLadder();
            }
            else
            {
                StopMonitorInLadder();
            }
        }

        private void CommandMonitorInLadder_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Stays enabled while monitoring is running, even with no selected device, so
            // monitoring can still be switched off.
            e.CanExecute =
                DeviceManager.SelectedDevice != null
                || this.ladder.IsGenerateOperandData;
        }

        private void CommandDeviceMonitor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The window is created once, bound to this window's ColorScheme and given the shared
            // view model, which is created here if in-ladder monitoring hasn't created it yet.
            lock (ladderReadOnlypadlock_)
            {
                IsDeviceMonitorWindowOpened = true;
                if (null == wdm_ || wdm_.IsClosed)
                {
                    wdm_ = new UIdwDeviceMonitor(ladder, ladder.ProjectData?.olm);
                    Binding b = new Binding("ColorScheme");
                    b.Source = this;
                    wdm_.SetBinding(UIWindow.ColorScheme_Property, b);
                    wdm_.Closed += new EventHandler(DeviceMonitorWindow_Closed);
                    if (null == vmDM_)
                    {
                        vmDM_ = new VMDeviceMonitor();
                    }
                    wdm_.VMDM = vmDM_;
                }
                showDialogWindow(wdm_, false);
            }
        }

        private void CommandOpenMPEditor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // With no active project the command shows nothing. A project without a mnemonic
            // program gets a default five-line program with placeholder comments and END, and the
            // caret is set to TextPosition(2, 0).
            if (null == mpe_ || mpe_.IsClosed)
            {
                mpe_ = null;
                if (null == ProjectManager.AP)
                {
                    return;
                }
                else if (null == ProjectManager.AP.MPE)
                {
                    ProjectManager.AP.MPE = new MPEditor(
                        new List<string>() {
                            "//$PROJECT_NAME$",
                            "//$DATE$",
                            "",
                            "END",
                            ""
                        } as IReadOnlyList<string>);
                    ProjectManager.AP.MPE.SetCaret(new TextPosition(2, 0));
                }
                mpe_ = new UIdwMPEditor(ProjectManager.AP.MPE, ProjectManager.AP.ProjectName);
                mpe_.Closed += new EventHandler(DialogWindow_Closed);
            }
            showDialogWindow(mpe_, false);
        }

        private void CommandProjectCMD_Executed(object target, ExecutedRoutedEventArgs e)
        {
            // Project commands do nothing while the ladder is read-only; the can-execute handler
            // below disables them in the same case.
            if (true == ladder.IsReadOnly) return;
            ProjectManager.ProjectCmdExecuted(target, e);
        }

        private void CommandProjectCMD_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (true == ladder.IsReadOnly)
            {
                e.CanExecute = false;
            }
            else
            {
                ProjectManager.ProjectCmdCanExecute(sender, e);
            }
        }

        internal void showFileManager()
        {
            // The file manager window can already be closed when its constructor returns; in that
            // case nothing is bound or shown.
            if (null == dwfm_ || dwfm_.IsClosed)
            {
                dwfm_ = null;
                dwfm_ = new UIdwFileManager_smartPLCv3(uiFMsmartPLCv3_);
                if (dwfm_.IsClosed)
                {
                    return;
                }

                Binding b = new Binding("ColorScheme");
                b.Source = this;
                dwfm_.SetBinding(UIdwFileManager_smartPLCv3.ColorScheme_Property, b);
                dwfm_.Closed += new EventHandler(DialogWindow_Closed);
            }
            showDialogWindow(dwfm_, false);
        }

        /// <summary>
        /// Returns false for a null or closed window. A saved placement is reused if one exists.
        /// Otherwise the window is centred horizontally over this window, 32 units below its top:
        /// Left 100, Width 800 and a 400-wide window give Left 300. Modal windows are owned by this
        /// window and return the dialog result, with null read as false. Modeless windows are
        /// shown, restored if minimised, activated, and always return false.
        /// </summary>
        protected bool showDialogWindow(UIWindow dw, bool showAsDialog)
        {
            if (null == dw || dw.IsClosed) return false;
            if (showAsDialog) dw.Owner = this;

            WindowPositionAndSize wpz = SettingManager.GetWindowPositionAndSize(dw.WindowType);
            if (null != wpz)
            {
                dw.SetWindowPositionAndSize(wpz, true);
            }
            else
            {
                dw.Left = Left + (Width - dw.Width) / 2.00;
                dw.Top = Top + 32.00;
                dw.CheckAndMoveIfNotInVisibleArea();
            }
            if (showAsDialog)
            {
                dw.ShowInTaskbar = false;
                {
                    var result = dw.ShowDialog();
                    if (null == result) return false;
                    return (bool)result;
                }
            }
            else
            {
                dw.Show();
                if (System.Windows.WindowState.Minimized == dw.WindowState)
                {
                    dw.WindowState = System.Windows.WindowState.Normal;
                }
                if (!dw.IsActive) dw.Activate();
                return false;
            }
        }

        /// <summary>
        /// Shared close handler: it detaches itself and saves the window's placement. It also
        /// clears the bindings that tie the closed window to this one, such as ColorScheme, and
        /// brings the main window to the front.
        /// </summary>
        private void DialogWindow_Closed(object sender, EventArgs e)
        {
            UIWindow dw = sender as UIWindow;
            if (null == dw) return;
            dw.Closed -= new EventHandler(DialogWindow_Closed);
            SettingManager.SetWindowPositionAndSize(dw.WindowType, dw.GetWindowPositionAndSize());
            System.Windows.Data.BindingOperations.ClearAllBindings(dw);
            this.Activate();
        }

        /// <summary>
        /// Besides saving placement and clearing bindings, it drops the window reference and clears
        /// IsDeviceMonitorWindowOpened. The shared view model is kept for in-ladder monitoring.
        /// </summary>
        private void DeviceMonitorWindow_Closed(object sender, EventArgs e)
        {
            wdm_.Closed -= new EventHandler(DeviceMonitorWindow_Closed);
            SettingManager.SetWindowPositionAndSize(wdm_.WindowType, wdm_.GetWindowPositionAndSize());
            BindingOperations.ClearAllBindings(wdm_);
            wdm_ = null;
            IsDeviceMonitorWindowOpened = false;
            this.Activate();
        }
        #endregion

        protected void APchanged()
        {
            // The title shows only "FS Ladder" when there is no project name.
            title_ = new EnJpText(ProjectManager.ActualProjectName == null ? "FS Ladder" : $"FS Ladder - {ProjectManager.ActualProjectName}");
            Title = title_.Text;
            if (null != mpe_ && !mpe_.IsClosed)
            {
                // With no active project, the method returns here while the mnemonic editor is
                // open, so the device monitor and compile steps below are skipped in that case.
                if (null == ProjectManager.AP)
                {
                    return;
                }
                else if (null == ProjectManager.AP.MPE)
                {
                    // The open editor follows the new project's mnemonic program, or is closed
                    // when the project has none.
                    mpe_.Close();
                }
                else
                {
                    mpe_.ChangeMnemonicProgram(ProjectManager.AP.MPE);
                }
            }
            // The device monitor is pointed at the ladder and label manager of the new project
            // data. Any compile window is closed, since it was created for the previous ladder.
            if (null != wdm_ && !wdm_.IsClosed)
                wdm_.SetNewLadderAndLabelManager(this.ladder, ladder.ProjectData?.olm);
            if (null != dwc_ && !dwc_.IsClosed)
                dwc_.Close();
            dwc_ = null;
        }

        /// <summary>
        /// Each cached window is closed if still open, and every field is set to null so the next
        /// command creates a fresh window.
        /// </summary>
        private void CloseAllOpenedWindows()
        {
            if (null != this.dus_ && !dus_.IsClosed)
            {
                dus_.Close();
            }
            dus_ = null;
            if (null != mpe_ && !mpe_.IsClosed)
            {
                mpe_.Close();
            }
            mpe_ = null;
            if (null != dws_ && !dws_.IsClosed)
            {
                // The settings window gets DoCloseNotHide before Close; it is the only window here
                // that receives this flag.
                dws_.DoCloseNotHide = true;
                dws_.Close();
            }
            dws_ = null;
            if (null != this.dwc_ && !dwc_.IsClosed)
            {
                dwc_.Close();
            }
            dwc_ = null;
            if (null != wdm_ && !wdm_.IsClosed)
            {
                wdm_.Close();
            }
            wdm_ = null;
            if (null != winHelp_ && !winHelp_.IsClosed)
            {
                winHelp_.Close();
            }
            winHelp_ = null;

            if (null != dwfm_ && !dwfm_.IsClosed)
            {
                dwfm_.Close();
            }
            dwfm_ = null;
        }

        /// <summary>
        /// Creates the view model if needed and subscribes to its state and data changes and to the
        /// ladder's operand requests. It then switches on operand generation and requests data for
        /// the ladder's current operand set.
        /// </summary>
        protected void StartMonitorInLadder()
        {
            if (null == vmDM_)
            {
                vmDM_ = new VMDeviceMonitor();
            }
            vmDM_.PropertyChanged += new PropertyChangedEventHandler(VmDMLadder__PropertyChanged);
            ladder.RequestedOperandDataForMonitoring_Changed
                += new UILadder.RequestedoperandDataForMonitoringChanged(
                    Ladder_RequestedOperandDataForMonitoring_Changed);
            ladder.IsGenerateOperandData = true;
            vmDM_.GetDataForOpers(ladder.RequestedOperandData);
        }

        /// <summary>
        /// Reverses StartMonitorInLadder and unchecks the toggle. It dereferences vmDM_, so it
        /// depends on the view model having been created. The ladder's live data is cleared, and
        /// the view model is asked for data on a null set.
        /// </summary>
        protected void StopMonitorInLadder()
        {
            ladder.IsGenerateOperandData = false;
            tgbMonitorInLadder.IsChecked = false;
            vmDM_.PropertyChanged -= new PropertyChangedEventHandler(VmDMLadder__PropertyChanged);
            ladder.RequestedOperandDataForMonitoring_Changed
                -= new UILadder.RequestedoperandDataForMonitoringChanged(
                    Ladder_RequestedOperandDataForMonitoring_Changed);
            ladder.SetMonitorPLCData(null);
            vmDM_.GetDataForOpers(null);
        }
    }

}
