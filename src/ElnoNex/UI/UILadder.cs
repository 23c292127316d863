/*
 * A WPF control that draws a ladder program on a LadderView surface with two scroll bars, and
 * turns commands, keys and mouse input into editing calls on the Ladder object. Each edit runs
 * through EditLadder, which records it in the undo manager. AfterEdit then marks the project
 * changed, scrolls the cursor into view and calls UpdateAll. UpdateAll recounts the scroll bars,
 * redraws, rebuilds the set of operands for the monitor and restarts a 300 ms timer; when the
 * timer fires, the ladder is compiled for the error list. idxFirstRung_ and offsetX_ are the
 * scroll position shared by rendering, hit testing and the scroll bars. renderer_ is rebuilt on
 * each render and reused for hit tests. Events from other threads are posted to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UTILS;


namespace ElnoNex.UI
{
    /// <summary>
    /// The ladder editor: shows ProjectData.ldr through UILadderRenderer (scrolling, cursor, selection),
    /// binds the ladder commands to the Ladder editing API with undo recording, compiles the ladder in the
    /// background for the error list, and collects the operands on screen for the monitor.
    /// </summary>
    public class UILadder : UIUserControl
    {
        #region Delegates and events
        /// <summary>
        /// errorList is null when there is no ladder, the ladder is dead, or the compile returned
        /// no program.
        /// </summary>
        public delegate void ErrorListChangedHandler(UILadder sender, IReadOnlyList<MPErrorLoger.ErrorLog> errorList);
        /// <summary>
        /// reqOpers is the set kept as RequestedOperandData; the control replaces it with a new set
        /// rather than changing it in place.
        /// </summary>
        public delegate void RequestedoperandDataForMonitoringChanged(UILadder sender, HashSet<PLC_Operand> reqOpers);

        /// <summary>
        /// Raised after every compile, even when the list is the same as before.
        /// </summary>
        public event ErrorListChangedHandler ErrorList_Changed;
        /// <summary>
        /// Raised only while IsGenerateOperandData is true and the new set differs from the
        /// previous one.
        /// </summary>
        public event RequestedoperandDataForMonitoringChanged RequestedOperandDataForMonitoring_Changed;

        #endregion Delegates and events



        #region Dependency properties
        /// <summary>
        /// Inherits passes the project to child elements; the change callback moves the DataUpdated
        /// subscription to the new ladder and resets the scroll and monitor state.
        /// </summary>
        public static readonly DependencyProperty ProjectData_Property = DependencyProperty.Register(
            "ProjectData",
            typeof(ProjectData),
            typeof(UILadder),
            new FrameworkPropertyMetadata(null,
                                          FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits,
                                          (d, e) => (d as UILadder)?.ProjectDataChanged(e.OldValue as ProjectData, e.NewValue as ProjectData)));

        /// <summary>
        /// Shared with UISettingsDP through AddOwner; changes are caught in OnPropertyChanged,
        /// which recounts the scroll bars because rung sizes depend on them.
        /// </summary>
        public static readonly DependencyProperty Dimensions_Property = UISettingsDP.Dimensions_Property.AddOwner(typeof(UILadder));
        public static readonly DependencyProperty Settings_Property = UISettingsDP.Settings_Property.AddOwner(typeof(UILadder));

        /// <summary>
        /// A change only makes WPF query CanExecute again, so the edit commands become enabled or
        /// disabled; nothing else reads the old value.
        /// </summary>
        public static readonly DependencyProperty IsReadOnly_Property = DependencyProperty.Register(
            "IsReadOnly",
            typeof(bool),
            typeof(UILadder),
            new FrameworkPropertyMetadata(false, (d, e) => CommandManager.InvalidateRequerySuggested()));

        [Description("Project data")]
        [Category("Ladder")]
        public ProjectData ProjectData
        {
            get { return (ProjectData)GetValue(ProjectData_Property); }
            set { SetValue(ProjectData_Property, value); }
        }

        [Description("Side and counted dimensions of blocks, rungs and so on.")]
        [Category("Layout")]
        public UILDimensions Dimensions
        {
            get { return (UILDimensions)GetValue(Dimensions_Property); }
            set { SetValue(Dimensions_Property, value); }
        }

        [Description("UI settings of the ladder and so on")]
        [Category("Settings")]
        public UILSettings Settings
        {
            get { return (UILSettings)GetValue(Settings_Property); }
            set { SetValue(Settings_Property, value); }
        }

        [Description("The ladder can not be edited")]
        [Category("Ladder")]
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnly_Property); }
            set { SetValue(IsReadOnly_Property, value); }
        }

        #endregion Dependency properties



        #region Fields
        protected readonly LadderView view_;
        protected readonly ScrollBar sbVertical_;
        protected readonly ScrollBar sbHorizontal_;
        /// <summary>
        /// One-shot, restartable delay, so a burst of edits leads to a single compile.
        /// </summary>
        protected readonly DispatcherTimer compileTimer_;
        /// <summary>
        /// Keeps the last cut or copied data; its Ladder_ is kept equal to ladder_ in
        /// ProjectDataChanged.
        /// </summary>
        protected readonly LadderClipboard clip_ = new LadderClipboard();

        /// <summary>
        /// Cached ProjectData.ldr with a DataUpdated subscription; replace it only in
        /// ProjectDataChanged so subscribe and unsubscribe stay paired.
        /// </summary>
        protected Ladder ladder_;
        protected UILadderRenderer renderer_;       // the one of the last OnRender, for the mouse hit test
        /// <summary>
        /// Can be out of range for a while; GetRungsOnScreen, RenderLadder, UpdateScrollBars and
        /// ScrollRungs clamp it to 0..RungsCount_-1.
        /// </summary>
        protected int idxFirstRung_;                // first rung on screen
        /// <summary>
        /// Horizontal scroll in WPF units; UpdateScrollBars clamps it to 0..(rung width - view
        /// width).
        /// </summary>
        protected double offsetX_;
        /// <summary>
        /// True only while a left-button drag holds the mouse capture of view_.
        /// </summary>
        protected bool isMouseSelecting_;
        /// <summary>
        /// Set while UpdateScrollBars writes the bars, so their ValueChanged handlers do not write
        /// the rounded values back into the scroll state.
        /// </summary>
        protected bool isUpdatingScrollBars_;

        protected PLCData plcData_;
        /// <summary>
        /// Results of the last compile for the error marks and the error list; null when there is
        /// nothing to check.
        /// </summary>
        protected List<LadderPosition> looseWires_;
        protected IReadOnlyList<MPErrorLoger.ErrorLog> errorList_;
        protected bool isGenerateOperandData_;
        protected HashSet<PLC_Operand> requestedOperandData_ = new HashSet<PLC_Operand>();

        #endregion Fields



        #region Constructors
        public UILadder()
        {
            // Focus is needed so that the key gestures, OnKeyDown and the command bindings reach
            // this control; the null style hides the focus rectangle.
            Focusable = true;
            IsTabStop = true;
            FocusVisualStyle = null;
            ClipToBounds = true;

            view_ = new LadderView(this);
            // The vertical bar counts rungs (one rung per arrow click); the horizontal bar counts
            // WPF units (16 per arrow click).
            sbVertical_ = new ScrollBar() { Orientation = Orientation.Vertical, SmallChange = 1, Minimum = 0 };
            sbHorizontal_ = new ScrollBar() { Orientation = Orientation.Horizontal, SmallChange = 16, Minimum = 0 };
            sbVertical_.ValueChanged += SbVertical__ValueChanged;
            sbHorizontal_.ValueChanged += SbHorizontal__ValueChanged;

            // The view fills the star cell, with the vertical bar to its right and the horizontal
            // bar below it.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            Grid.SetColumn(view_, 0); Grid.SetRow(view_, 0);
            Grid.SetColumn(sbVertical_, 1); Grid.SetRow(sbVertical_, 0);
            Grid.SetColumn(sbHorizontal_, 0); Grid.SetRow(sbHorizontal_, 1);
            grid.Children.Add(view_);
            grid.Children.Add(sbVertical_);
            grid.Children.Add(sbHorizontal_);
            Content = grid;

            // Background priority lets input and rendering run first; StartCompile restarts the
            // 300 ms interval, so the compile follows the last change.
            compileTimer_ = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(300) };
            compileTimer_.Tick += CompileTimer__Tick;

            AddCommandBindings();

            // These static events hold a reference to this control until Window_Closed detaches
            // them.
            ProjectManager.StaticPropertyChanged += ProjectManager_StaticPropertyChanged;
            OperandLabelManager.OpLabelChanged += OperandLabelManager_OpLabelChanged;

            // The property callback fires only when AP is not null (the default is null); it then
            // hooks the ladder and runs UpdateAll.
            ProjectData = ProjectManager.AP;
        }

        #endregion Constructors



        #region Properties
        public bool IsDead
        {
            // A control without project data counts as dead, which disables every command.
            get { return ProjectData?.IsDead ?? true; }
        }

        /// <summary>Request the operands on screen for the monitor (RequestedOperandData, RequestedOperandDataForMonitoring_Changed)</summary>
        public bool IsGenerateOperandData
        {
            get { return isGenerateOperandData_; }
            set
            {
                // Switching it off makes the set empty without raising the event; switching it on
                // computes the set and raises the event if the set is not empty.
                isGenerateOperandData_ = value;
                UpdateRequestedOperandData();
            }
        }

        /// <summary>Operands of the blocks on screen, whose PLC data the monitor shall read</summary>
        public HashSet<PLC_Operand> RequestedOperandData
        {
            get { return requestedOperandData_; }
        }

        #endregion Properties



        #region Public methods
        /// <summary>Redraw, recount the scroll bars and the operands on screen, recompile for the error list</summary>
        public void UpdateAll()
        {
            // The scroll bars come first because they clamp idxFirstRung_, which the redraw and
            // the operand collection then read.
            UpdateScrollBars();
            InvalidateView();
            UpdateRequestedOperandData();
            StartCompile();
        }

        public void SetMonitorPLCData(PLCData pd)
        {
            // Can be called from any thread; from a foreign thread it is re-posted with
            // BeginInvoke and returns before the data is stored.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetMonitorPLCData(pd)));
                return;
            }
            plcData_ = pd;
            InvalidateView();
        }

        public void MakePositionVisibleAndUpdate(LadderPosition pos)
        {
            MakePositionVisible(pos);
            UpdateAll();
        }

        #endregion Public methods



        #region Project and ladder
        protected void ProjectDataChanged(ProjectData oldPD, ProjectData newPD)
        {
            // Detach from the old ladder first, so its updates no longer redraw this control.
            if (ladder_ != null)
                ladder_.DataUpdated -= Ladder__DataUpdated;

            ladder_ = newPD?.ldr;
            if (ladder_ != null)
                ladder_.DataUpdated += Ladder__DataUpdated;

            clip_.Ladder_ = ladder_;
            // A new project starts at the top left, with no monitor values, loose wires or errors
            // from the old ladder.
            idxFirstRung_ = 0;
            offsetX_ = 0;
            plcData_ = null;
            looseWires_ = null;
            errorList_ = null;
            UpdateAll();
            // Whether a command can execute depends on the ladder, so WPF must ask again.
            CommandManager.InvalidateRequerySuggested();
        }

        private void ProjectManager_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ProjectManager_StaticPropertyChanged(sender, e)));
                return;
            }
            // Follows the project that ProjectManager has made active.
            if (ProjectData != ProjectManager.AP)
                ProjectData = ProjectManager.AP;
        }

        private void Ladder__DataUpdated(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Ladder__DataUpdated(sender, e)));
                return;
            }
            // The number of rungs can change too, but only the redraw and the delayed compile run
            // here; the scroll bars are recounted by the next UpdateAll.
            InvalidateView();
            StartCompile();
        }

        private void OperandLabelManager_OpLabelChanged(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Labels are drawn in the blocks, so a changed label only needs a redraw.
                Dispatcher.BeginInvoke(new Action(() => InvalidateView()));
                return;
            }
            InvalidateView();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Rung and header sizes depend on these values, so the scroll bar ranges are recounted
            // before the redraw.
            if (e.Property == Dimensions_Property || e.Property == Settings_Property || e.Property == ColorScheme_Property)
            {
                UpdateScrollBars();
                InvalidateView();
            }
        }

        protected override void Window_Closed()
        {
            base.Window_Closed();
            // Without these steps the static events and the ladder would keep calling into a
            // control whose window is closed.
            compileTimer_.Stop();
            ProjectManager.StaticPropertyChanged -= ProjectManager_StaticPropertyChanged;
            OperandLabelManager.OpLabelChanged -= OperandLabelManager_OpLabelChanged;
            if (ladder_ != null)
                ladder_.DataUpdated -= Ladder__DataUpdated;
        }

        #endregion Project and ladder



        #region Compile for the error list
        protected void StartCompile()
        {
            // Stop and then Start restarts the full interval, so calls 100 ms apart keep
            // postponing the compile until 300 ms after the last one.
            compileTimer_.Stop();
            compileTimer_.Start();
        }

        private void CompileTimer__Tick(object sender, EventArgs e)
        {
            // Stopped at once so that each StartCompile gives exactly one compile.
            compileTimer_.Stop();
            CompileForErrorList();
        }

        protected void CompileForErrorList()
        {
            // A local copy, so that one ladder is used for the whole compile.
            Ladder ldr = ladder_;
            if (ldr == null || ldr.IsDead)
            {
                errorList_ = null;
                looseWires_ = null;
            }
            else
            {
                // The compile gets the project name and the ladder's GetAllRungIdxFromBRIdx as
                // convertBRtoAR.
                PLC_MnemonicProgram mp = PLC_MnemonicProgram.CompileFromLadder(ldr,
                    new PLC_MnemonicProgram.MPSettings(ProjectData?.ProjectName, convertBRtoAR: ldr.GetAllRungIdxFromBRIdx));
                errorList_ = mp?.ErrorList_;
                // These loose wires are drawn by RenderErrorMarks in RenderLadder.
                looseWires_ = ldr.GetLooseWiresAll(false);
            }
            InvalidateView();
            ErrorList_Changed?.Invoke(this, errorList_);
        }

        #endregion Compile for the error list



        #region Monitor
        protected void UpdateRequestedOperandData()
        {
            HashSet<PLC_Operand> ops = new HashSet<PLC_Operand>();
            Ladder ldr = ladder_;
            if (isGenerateOperandData_ && ldr != null && !ldr.IsDead)
            {
                // Partly visible rungs count too (false), so each block that can be seen gets
                // monitor data.
                Range r = GetRungsOnScreen(false);
                for (int ir = r.from; ir <= r.to; ir++)
                {
                    // Rungs that are not BlockRungs, such as comment rungs, have no operands.
                    BlockRung br = ldr.GetRung(ir) as BlockRung;
                    if (br == null)
                        continue;

                    for (int ic = 0; ic < Ladder.NUMBER_OF_COLUMNS; ic++)
                    {
                        Block blk = br.GetBlock(ic);
                        PLC_Instruction ins = blk?.Ins_;
                        if (ins == null)
                            continue;

                        PLC_Instruction.InsType it = ins.Type_;
                        // Counter and timer blocks are ON by their own bit: a CNT whose first
                        // operand has Value_ 5 adds C with value 5, and a timer adds T with that
                        // value.
                        PLC_Operand op1 = ins.Oper1_;
                        // the bit which says whether the block is ON (UILadderRenderer.GetIsON)
                        if (op1 != null && (it == PLC_Instruction.InsType.CNT || PLC_Instruction.GroupTimer_.Contains(it)))
                            ops.Add(new PLC_Operand(it == PLC_Instruction.InsType.CNT ? PLC_Operand.OpType.C : PLC_Operand.OpType.T, op1.Value_));
                        else if (op1 != null && op1.Type_ != PLC_Operand.OpType.N && ins.NumOfOperands_ == 1 &&
                                 (UILadderRenderer.GroupCanBeON_.Contains(blk.BlockType_) || UILadderRenderer.GroupInsCanBeON_.Contains(it)))
                            ops.Add(op1);

                        // the value shown in the block (UILadderRenderer.GetNewRenderValue)
                        PLC_Operand opValue = UILadderRenderer.GroupBitBlocks_.Contains(blk.BlockType_) ? null : UILadderRenderer.GetMonitorOpForBlock(blk);
                        // Bit blocks have no shown value; for other blocks UILadderRenderer picks
                        // the operand, or null when there is none.
                        if (opValue != null)
                            ops.Add(opValue);
                    }
                }
            }

            // Scrolling inside the same operands gives an equal set, so no event is raised and the
            // monitor keeps its request.
            if (ops.SetEquals(requestedOperandData_))
                return;

            requestedOperandData_ = ops;
            if (isGenerateOperandData_)
                RequestedOperandDataForMonitoring_Changed?.Invoke(this, requestedOperandData_);
        }

        #endregion Monitor



        #region Rendering and scrolling
        protected double HeaderHeight
        {
            // The header sits above the rungs; it is one comment rung minimum height tall, less
            // one grid line.
            get { return Dimensions.CommentRungMinSize.Height - Dimensions.LineGridThickness; }
        }

        protected int GetRungHeight(Ladder ldr, int idx)
        {
            UILDimensions dim = Dimensions;
            // Comment-like rungs with many lines grow by their NumberOfLines; all other rungs have
            // the fixed RungSize height.
            return ldr.GetRung(idx) is DynamicHeightRung dhr ? dim.GetDynamicRungHeight(dhr.NumberOfLines) : (int)dim.RungSize.Height;
        }

        /// <summary>Rungs from idxFirstRung_ which fit (fullyVisible) or can be seen on the screen</summary>
        protected Range GetRungsOnScreen(bool fullyVisible)
        {
            Ladder ldr = ladder_;
            int count = ldr?.RungsCount_ ?? 0;
            // Range(0, -1) has from > to, so loops over it run zero times.
            if (count < 1)
                return new Range(0, -1);

            // Clamped locally only; the field is written back by RenderLadder and
            // UpdateScrollBars.
            int from = Math.Max(0, Math.Min(idxFirstRung_, count - 1));
            double available = view_.ActualHeight - HeaderHeight;
            double sum = Dimensions.LineGridThickness;
            int to = from;
            for (int i = from; i < count; i++)
            {
                sum += GetRungHeight(ldr, i);
                if (fullyVisible && sum > available && i > from)
                    break;
                to = i;
                if (sum >= available)
                    break;
            }
            return new Range(from, to);
        }

        protected void RenderLadder(DrawingContext dc, Size size)
        {
            UIColorScheme cs = ColorScheme;
            UILDimensions dim = Dimensions;
            dc.DrawRectangle(cs.BrushBackgroundMain, null, new Rect(size));

            Ladder ldr = ladder_;
            renderer_ = null;
            if (ldr == null || ldr.IsDead || ldr.RungsCount_ < 1)
                return;

            Range rungs = GetRungsOnScreen(false);
            // Stores the clamped first rung, so the hit tests agree with what is drawn.
            idxFirstRung_ = rungs.from;
            // Kept after drawing, because HitTest and GetScreenRect use the positions from this
            // renderer.
            renderer_ = new UILadderRenderer(ldr, rungs, true, dim, Settings, cs);

            double headerHeight = HeaderHeight;
            dc.PushClip(new RectangleGeometry(new Rect(size)));

            // Rungs are drawn under the header and shifted left by the horizontal scroll.
            dc.PushTransform(new TranslateTransform(-offsetX_, headerHeight));
            renderer_.RenderRungs(dc, true, plcData_);
            renderer_.RenderErrorMarks(dc, looseWires_);
            renderer_.RenderCursorRectangle(dc);
            dc.Pop();

            // The header band is painted over any drawing of the rungs that reaches it, then the
            // header is drawn, scrolled horizontally only.
            dc.DrawRectangle(cs.BrushBackgroundMain, null, new Rect(0, 0, size.Width, headerHeight));
            dc.PushTransform(new TranslateTransform(-offsetX_, 0));
            renderer_.RenderHeaderWithoutBackground(dc, true);
            dc.Pop();

            // Pops the clip pushed before the rungs.
            dc.Pop();
        }

        protected void InvalidateView()
        {
            view_.InvalidateVisual();
        }

        protected void UpdateScrollBars()
        {
            // The try/finally clears the flag even on an exception; a flag left set would turn off
            // scrolling with the bars.
            isUpdatingScrollBars_ = true;
            try
            {
                int count = Math.Max(0, ladder_?.RungsCount_ ?? 0);
                Range onScreen = GetRungsOnScreen(true);
                int visible = Math.Max(1, onScreen.Length);
                idxFirstRung_ = Utils.LimitMax(Math.Max(0, idxFirstRung_), Math.Max(0, count - 1));
                // Example: 20 rungs with 5 fully visible give Maximum 19, ViewportSize 5 and
                // LargeChange 4, so a page click keeps one rung from the old page on screen.
                sbVertical_.Maximum = Math.Max(0, count - 1);
                sbVertical_.ViewportSize = visible;
                sbVertical_.LargeChange = Math.Max(1, visible - 1);
                sbVertical_.Value = idxFirstRung_;

                double width = view_.ActualWidth;
                // Example: a rung 1200 wide in a view 800 wide gives a maximum of 400; when the
                // whole rung fits, the bar is hidden and offsetX_ becomes 0.
                double max = Math.Max(0, Dimensions.RungSize.Width - width);
                offsetX_ = Math.Max(0, Math.Min(offsetX_, max));
                sbHorizontal_.Maximum = max;
                sbHorizontal_.ViewportSize = Math.Max(1, width);
                // A page step keeps one block side of the old view.
                sbHorizontal_.LargeChange = Math.Max(1, width - Dimensions.Side);
                sbHorizontal_.Value = offsetX_;
                sbHorizontal_.Visibility = max > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                isUpdatingScrollBars_ = false;
            }
        }

        private void SbVertical__ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (isUpdatingScrollBars_)
                return;
            // The bar gives a double; it is rounded to a rung index.
            idxFirstRung_ = (int)Math.Round(e.NewValue);
            InvalidateView();
            // Other rungs are on screen now, so the monitor operands are collected again;
            // horizontal scrolling doesn't change them.
            UpdateRequestedOperandData();
        }

        private void SbHorizontal__ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (isUpdatingScrollBars_)
                return;
            offsetX_ = e.NewValue;
            InvalidateView();
        }

        protected void ScrollRungs(int delta)
        {
            int count = ladder_?.RungsCount_ ?? 0;
            // With no rungs, Min gives -1 and Max turns it into 0.
            idxFirstRung_ = Math.Max(0, Math.Min(idxFirstRung_ + delta, count - 1));
            UpdateScrollBars();
            InvalidateView();
            UpdateRequestedOperandData();
        }

        /// <summary>Scrolls so that the rung and column of pos are on screen</summary>
        protected void MakePositionVisible(LadderPosition pos)
        {
            Ladder ldr = ladder_;
            if (ldr == null || ldr.IsDead || pos.ir < 0 || pos.ir >= ldr.RungsCount_)
                return;

            if (pos.ir < idxFirstRung_)
                idxFirstRung_ = pos.ir;
            else if (pos.ir > GetRungsOnScreen(true).to)
            {
                double available = view_.ActualHeight - HeaderHeight;
                double sum = Dimensions.LineGridThickness + GetRungHeight(ldr, pos.ir);
                int first = pos.ir;
                while (first > 0 && sum + GetRungHeight(ldr, first - 1) <= available)
                    sum += GetRungHeight(ldr, --first);
                idxFirstRung_ = first;
            }

            if (pos.ic >= 0 && pos.ic < Ladder.NUMBER_OF_COLUMNS)
            {
                UILDimensions dim = Dimensions;
                double left = dim.GetBlockOffset(pos.ic);
                double right = left + dim.SideWithGridLine;
                double width = view_.ActualWidth;
                // A block cut off on the left or right is scrolled in with one block side of
                // margin; a negative value is clamped in UpdateScrollBars.
                if (left < offsetX_)
                    offsetX_ = left - dim.Side;
                else if (right > offsetX_ + width)
                    offsetX_ = right + dim.Side - width;
            }
            // Clamps and shows the new position; redrawing is left to the caller.
            UpdateScrollBars();
        }

        protected void MakeCursorVisible(bool selectCursor)
        {
            // selectCursor chooses the selection cursor psc, otherwise the active cursor apc.
            LadderSelection sel = ladder_?.Selection_;
            if (sel != null)
                MakePositionVisible(selectCursor ? sel.psc : sel.apc);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Deferred to Render priority so that view_ already has its new ActualWidth and
            // ActualHeight when rows and widths are counted.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                UpdateScrollBars();
                UpdateRequestedOperandData();
            }));
        }

        #endregion Rendering and scrolling



        #region Mouse
        /// <summary>Ladder position under the point of the view, null if there is no rung. limitToScreen: a point above/below the rungs gives the first/last rung on screen.</summary>
        protected LadderPosition? HitTest(Point p, bool limitToScreen)
        {
            // The renderer of the last render; it is null before the first render and when there
            // are no rungs, and then nothing is hit.
            UILadderRenderer rnd = renderer_;
            if (rnd == null)
                return null;

            UILDimensions dim = Dimensions;
            // y is measured from the top of the rungs, below the header.
            double y = p.Y - HeaderHeight;
            int ir = rnd.GetRungIdxFromY(y);
            if (ir < 0)
            {
                if (!limitToScreen)
                    return null;
                // During a drag a point above or below the rungs takes the first or last rung on
                // screen.
                ir = y < 0 ? rnd.RungsToRender.from : rnd.RungsToRender.to;
            }

            // Example: Block0OffsetX 20, SideWithGridLine 50, offsetX_ 0 and x 125 give floor(105
            // / 50) = column 2; the column is then limited to 0..IdxLastCol.
            int ic = (int)Math.Floor((p.X + offsetX_ - dim.Block0OffsetX) / dim.SideWithGridLine);
            ic = Math.Max(0, Math.Min(ic, Ladder.IdxLastCol));
            return new LadderPosition(ir, ic);
        }

        protected void ViewMouseDown(MouseButtonEventArgs e)
        {
            // Focus moves here first, so the key commands work after a click.
            Focus();
            Keyboard.Focus(this);
            if (e.ChangedButton != MouseButton.Left || e.ClickCount > 1)
                return; // a double click is the gesture of UILadderCommands.HiddenCommandEdit

            Ladder ldr = ladder_;
            LadderPosition? pos = HitTest(e.GetPosition(view_), false);
            if (ldr == null || ldr.IsDead || pos == null)
                return;

            // With Shift the selection grows to the point; otherwise the cursor moves there.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                ldr.MoveSelectCursorToPosition(pos.Value, false, false);
            else
                ldr.MoveCursorToPosition(pos.Value, true, false);

            // The capture keeps drag moves coming when the mouse leaves the view; the drag starts
            // only if the capture succeeds.
            isMouseSelecting_ = view_.CaptureMouse();
            e.Handled = true;
            AfterCursorMove(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        }

        protected void ViewMouseMove(MouseEventArgs e)
        {
            Ladder ldr = ladder_;
            if (!isMouseSelecting_ || e.LeftButton != MouseButtonState.Pressed || ldr == null || ldr.IsDead)
                return;

            Point p = e.GetPosition(view_);
            // Dragging over the header or below the view scrolls one rung on each mouse move.
            if (p.Y < HeaderHeight && idxFirstRung_ > 0)
                ScrollRungs(-1);
            else if (p.Y > view_.ActualHeight)
                ScrollRungs(1);

            LadderPosition? pos = HitTest(p, true);
            // Nothing to do while the selection cursor stays on the same block.
            if (pos == null || pos.Value == ldr.Selection_.psc)
                return;

            ldr.MoveSelectCursorToPosition(pos.Value, false, false);
            InvalidateView();
        }

        protected void ViewMouseUp(MouseButtonEventArgs e)
        {
            if (!isMouseSelecting_)
                return;
            isMouseSelecting_ = false;
            // OnLostMouseCapture of the view also clears the flag when the capture is lost in
            // another way.
            view_.ReleaseMouseCapture();
            // A new selection changes what Cut, Copy and Delete can do.
            CommandManager.InvalidateRequerySuggested();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (e.Handled)
                return;
            // Three rungs per wheel event, whatever the size of Delta.
            ScrollRungs(e.Delta > 0 ? -3 : 3);
            e.Handled = true;
        }

        #endregion Mouse



        #region Keyboard
        /// <summary>The instruction commands have key shortcuts instead of input gestures.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;

            // The first command whose shortcut matches wins; the key is marked handled even when
            // the command can't execute, so no other handler gets it.
            KeyShortcut ks = KeyShortcut.getShortcut(e);
            if (ks == null)
                return;

            foreach (CMDWithLadderIns cmd in UILadderCommands.AllLadderInsCommands)
            {
                if (cmd != null && cmd.HasKeyShortcut(ks))
                {
                    if (cmd.CanExecute(null, this))
                        cmd.Execute(null, this);
                    e.Handled = true;
                    return;
                }
            }
        }

        #endregion Keyboard



        #region Command bindings
        protected void AddCommandBindings()
        {
            // HiddenCommandEdit first: it shares Enter and the double click with InsPallete and EditCommentRung
            Bind(UILadderCommands.HiddenCommandEdit, CommandHiddenEdit_Executed, (s, e) => e.CanExecute = CanEdit && (ladder_.GetBlock() != null || ladder_.GetRung() is CommentRung));

            // Cut runs inside EditLadder, so it is undoable; a redo repeats the lambda, which puts
            // the data on the system clipboard again.
            Bind(Commands.Cut, (s, e) => EditLadder(() => { RetCode ret = clip_.Cut(); LadderClipboard.SetClipDataToSystemClipboard(clip_.ClipData_); return ret; }), CanEdit_CanExecute);
            // Copy doesn't change the ladder, so it works in read-only mode too.
            Bind(Commands.Copy, CommandCopy_Executed, (s, e) => e.CanExecute = !IsDead);
            Bind(Commands.Paste, CommandPaste_Executed, CanEdit_CanExecute);
            Bind(Commands.Delete, (s, e) => EditLadder(() => ladder_.Delete(false)), CanEdit_CanExecute);
            Bind(Commands.Undo, (s, e) => UndoRedo(true), (s, e) => e.CanExecute = CanEdit && ProjectData.um?.CanUndo == true);
            Bind(Commands.Redo, (s, e) => UndoRedo(false), (s, e) => e.CanExecute = CanEdit && ProjectData.um?.CanRedo == true);

            Bind(Commands.MoveLeft, (s, e) => MoveCursor(l => l.MoveCursor(Direction.LEFT), false), CanMove_CanExecute);
            Bind(Commands.MoveRight, (s, e) => MoveCursor(l => l.MoveCursor(Direction.RIGHT), false), CanMove_CanExecute);
            Bind(Commands.MoveUp, (s, e) => MoveCursor(l => l.MoveCursor(Direction.UP), false), CanMove_CanExecute);
            Bind(Commands.MoveDown, (s, e) => MoveCursor(l => l.MoveCursor(Direction.DOWN), false), CanMove_CanExecute);
            Bind(Commands.MoveToCommentRungUp, (s, e) => MoveCursor(l => l.MoveCursorRT(Direction.UP, Rung.RungType.COMMENT), false), CanMove_CanExecute);
            Bind(Commands.MoveToCommentRungDown, (s, e) => MoveCursor(l => l.MoveCursorRT(Direction.DOWN, Rung.RungType.COMMENT), false), CanMove_CanExecute);
            Bind(Commands.MoveToEnd, (s, e) => MoveCursor(l => l.MoveCursorToEnd(), false), CanMove_CanExecute);
            Bind(Commands.MoveToHome, (s, e) => MoveCursor(l => l.MoveCursorToHome(), false), CanMove_CanExecute);
            // Page moves are counted from the active cursor by RungsPerPage; example: 6 fully
            // visible rungs give a step of 5.
            Bind(Commands.MoveToPageUp, (s, e) => MoveCursor(l => l.MoveCursorToPosition(new LadderPosition(l.Selection_.apc.ir - RungsPerPage, l.Selection_.apc.ic), false, true), false), CanMove_CanExecute);
            Bind(Commands.MoveToPageDown, (s, e) => MoveCursor(l => l.MoveCursorToPosition(new LadderPosition(l.Selection_.apc.ir + RungsPerPage, l.Selection_.apc.ic), false, true), false), CanMove_CanExecute);

            // Select all: the cursor goes home, then the selection cursor goes to the last column
            // of the last rung.
            Bind(Commands.SelectAll, (s, e) => MoveCursor(l => { l.MoveCursorToHome(); l.MoveSelectCursorToPosition(new LadderPosition(l.RungsCount_ - 1, Ladder.IdxLastCol), true, false); }, true), CanMove_CanExecute);
            Bind(Commands.SelectLeft, (s, e) => MoveCursor(l => l.MoveSelectCursor(Direction.LEFT), true), CanMove_CanExecute);
            Bind(Commands.SelectRight, (s, e) => MoveCursor(l => l.MoveSelectCursor(Direction.RIGHT), true), CanMove_CanExecute);
            Bind(Commands.SelectUp, (s, e) => MoveCursor(l => l.MoveSelectCursor(Direction.UP), true), CanMove_CanExecute);
            Bind(Commands.SelectDown, (s, e) => MoveCursor(l => l.MoveSelectCursor(Direction.DOWN), true), CanMove_CanExecute);
            Bind(Commands.SelectToEnd, (s, e) => MoveCursor(l => l.MoveSelectCursorToEnd(), true), CanMove_CanExecute);
            Bind(Commands.SelectToHome, (s, e) => MoveCursor(l => l.MoveSelectCursorToHome(), true), CanMove_CanExecute);
            Bind(Commands.SelectToPageUp, (s, e) => MoveCursor(l => l.MoveSelectCursorToPosition(new LadderPosition(l.Selection_.psc.ir - RungsPerPage, l.Selection_.psc.ic), false, true), true), CanMove_CanExecute);
            Bind(Commands.SelectToPageDown, (s, e) => MoveCursor(l => l.MoveSelectCursorToPosition(new LadderPosition(l.Selection_.psc.ir + RungsPerPage, l.Selection_.psc.ic), false, true), true), CanMove_CanExecute);
            Bind(UILadderCommands.SelectRungUp, (s, e) => MoveCursor(l => SelectRungs(l, -1), true), CanMove_CanExecute);
            Bind(UILadderCommands.SelectRungDown, (s, e) => MoveCursor(l => SelectRungs(l, 1), true), CanMove_CanExecute);

            Bind(UILadderCommands.WireLeft, (s, e) => Wire(Direction.LEFT, SetMode.TOGGLE), CanEditBlock_CanExecute);
            // Each wire command runs through EditLadder, so each is one undo step.
            Bind(UILadderCommands.WireRight, (s, e) => Wire(Direction.RIGHT, SetMode.SET), CanEditBlock_CanExecute);
            Bind(UILadderCommands.WireUp, (s, e) => Wire(Direction.UP, SetMode.TOGGLE), CanEditBlock_CanExecute);
            Bind(UILadderCommands.WireDown, (s, e) => Wire(Direction.DOWN, SetMode.TOGGLE), CanEditBlock_CanExecute);
            Bind(UILadderCommands.WireDownSet, (s, e) => Wire(Direction.DOWN, SetMode.SET), CanEditBlock_CanExecute);
            Bind(UILadderCommands.WireDownReset, (s, e) => Wire(Direction.DOWN, SetMode.RESET), CanEditBlock_CanExecute);

            Bind(UILadderCommands.DeleteRung, (s, e) => EditLadder(() => ladder_.Delete(true)), CanEdit_CanExecute);
            Bind(UILadderCommands.InsertBlockRung, (s, e) => EditLadder(() => ladder_.InsertBlockRung(out BlockRung br)), CanEdit_CanExecute);
            Bind(UILadderCommands.InsertCommentRung, (s, e) => InsertCommentRung(), CanEdit_CanExecute);
            Bind(UILadderCommands.EditCommentRung, (s, e) => EditCommentRung(), (s, e) => e.CanExecute = CanEdit && ladder_.GetRung() is CommentRung);
            Bind(UILadderCommands.InsPallete, (s, e) => InsertInstructionWithPalette(PLC_Instruction.InsType.NOP, true), CanEditBlock_CanExecute);
            Bind(UILadderCommands.ContactABChange, (s, e) => ContactABChange(), (s, e) => e.CanExecute = CanEdit && GetComplementInstruction() != null);

            // Each instruction command opens the palette for its own instruction type; an
            // instruction without operands is inserted at once.
            foreach (CMDWithLadderIns cmd in UILadderCommands.AllLadderInsCommands)
                Bind(cmd, (s, e) => InsertInstructionWithPalette(((CMDWithLadderIns)e.Command).InstructionType, false), CanEditBlock_CanExecute);
        }

        protected void Bind(ICommand cmd, ExecutedRoutedEventHandler executed, CanExecuteRoutedEventHandler canExecute)
        {
            // The executed handler is wrapped so that the event is marked handled after it runs.
            CommandBindings.Add(new CommandBinding(cmd, (s, e) => { executed(s, e); e.Handled = true; }, canExecute));
        }

        protected bool CanEdit
        {
            get { return !IsReadOnly && !IsDead && ladder_ != null; }
        }

        private void CanEdit_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanEdit;
        }

        private void CanEditBlock_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Needs a block under the cursor as well as an editable ladder.
            e.CanExecute = CanEdit && ladder_.GetBlock() != null;
        }

        private void CanMove_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !IsDead && ladder_ != null && ladder_.RungsCount_ > 0;
        }

        protected int RungsPerPage
        {
            // The number of fully visible rungs less one, at least 1, so a page move keeps one
            // rung of overlap.
            get { return Math.Max(1, GetRungsOnScreen(true).Length - 1); }
        }

        #endregion Command bindings



        #region Command handlers
        /// <summary>
        /// One edit of the ladder, recorded for undo: the edit is repeated by Redo after the selection before it is restored.
        /// </summary>
        protected RetCode EditLadder(Func<RetCode> edit, bool informAboutFailure = false)
        {
            ProjectData pd = ProjectData;
            // Without edit rights or an undo manager, the edit is not run and DEAD is returned.
            if (!CanEdit || pd.um == null)
                return RetCode.DEAD;

            pd.um.RecStart();
            RetCode ret = edit();
            // Redo reruns the lambda, so an edit should use values captured before the call (as
            // ContactABChange and InsertInstruction do), not state that may change in between.
            bool changed = pd.um.RecStop(p => edit() == RetCode.OK);
            AfterEdit(changed);

            // Only callers that pass informAboutFailure show a failure to the user.
            if (ret != RetCode.OK && informAboutFailure)
                ProjectManager.InformUserAboutFailureOrSuccess(Title, ret);
            return ret;
        }

        protected void AfterEdit(bool changed)
        {
            // The project counts as changed only when the recorder reports a change.
            if (changed && ProjectData != null)
                ProjectData.IsChangedAfterSave = true;
            MakeCursorVisible(false);
            UpdateAll();
            CommandManager.InvalidateRequerySuggested();
        }

        protected void AfterCursorMove(bool selectCursor)
        {
            MakeCursorVisible(selectCursor);
            InvalidateView();
            UpdateRequestedOperandData();
            CommandManager.InvalidateRequerySuggested();
        }

        protected void MoveCursor(Action<Ladder> move, bool selectCursor)
        {
            Ladder ldr = ladder_;
            if (ldr == null || ldr.IsDead)
                return;
            move(ldr);
            AfterCursorMove(selectCursor);
        }

        protected static void SelectRungs(Ladder ldr, int direction)
        {
            LadderSelection sel = ldr.Selection_;
            // If rungs aren't selected yet, the cursor's rung is selected first; the selection
            // cursor then moves one rung up or down, at the last column.
            if (!sel.IsRungsSelected)
                ldr.SelectRungIdx(sel.apc.ir);
            ldr.MoveSelectCursorToPosition(new LadderPosition(sel.psc.ir + direction, Ladder.IdxLastCol), true, false);
        }

        protected string Title
        {
            // Used as the title of failure messages; the fallback applies when the control has no
            // window.
            get { return Window.GetWindow(this)?.Title ?? "FS Ladder"; }
        }

        private void CommandCopy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The system clipboard is set only when the copy succeeded; the redraw shows the
            // selection.
            if (clip_.Copy() == RetCode.OK)
                LadderClipboard.SetClipDataToSystemClipboard(clip_.ClipData_);
            InvalidateView();
        }

        private void CommandPaste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The system clipboard comes first, the internal clip is the fallback; the data chosen
            // is kept for the next paste.
            LadderClipboard.ClipData cd = LadderClipboard.GetClipDataFromSystemClipboard() ?? clip_.ClipData_;
            if (cd == null)
                return;
            clip_.ClipData_ = cd;
            EditLadder(() => ladder_.PasteClipData(cd), true);
        }

        protected void UndoRedo(bool undo)
        {
            ProjectData pd = ProjectData;
            if (!CanEdit || pd.um == null)
                return;
            RetCode ret = undo ? pd.um.Undo() : pd.um.Redo();
            // Undo and redo mark the project changed only when they succeeded.
            AfterEdit(ret == RetCode.OK);
        }

        protected void Wire(Direction dir, SetMode sm)
        {
            // The wire lambda always returns OK, so the recorder replays it on redo.
            EditLadder(() => { ladder_.MoveCursorWire(dir, sm); return RetCode.OK; });
        }

        private void CommandHiddenEdit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (ladder_.GetRung() is CommentRung)
                EditCommentRung();
            else
                InsertInstructionWithPalette(PLC_Instruction.InsType.NOP, true);
        }

        protected PLC_Instruction GetComplementInstruction()
        {
            PLC_Instruction ins = ladder_?.GetBlock()?.Ins_;
            if (ins == null)
                return null;
            PLC_Instruction.InsType it = PLC_Instruction.GetInsComplementType(ins.Type_);
            // Keeps the operands; null when the type has no complement, which disables
            // ContactABChange.
            return it == PLC_Instruction.InsType.invalid ? null : new PLC_Instruction(it, ins.GetOperands());
        }

        /// <summary>Contact A (N.O.) &lt;-&gt; B (N.C.), and OUT &lt;-&gt; OUB</summary>
        protected void ContactABChange()
        {
            Block blk = ladder_.GetBlock();
            PLC_Instruction ins = GetComplementInstruction();
            if (blk == null || ins == null)
                return;
            // Position and block text are captured before the edit, so a redo writes the same
            // block.
            LadderPosition pos = blk.Pos_;
            string text = blk.Text_;
            EditLadder(() => ladder_.InsertInstruction(ins, pos.ir, pos.ic, text), true);
        }

        /// <summary>
        /// Opens the palette for the block under the cursor; requested: the instruction of an instruction command
        /// (an instruction without operands is inserted at once), or NOP for the palette with all instructions.
        /// </summary>
        protected void InsertInstructionWithPalette(PLC_Instruction.InsType requested, bool allInsMode)
        {
            Ladder ldr = ladder_;
            Block blk = ldr?.GetBlock();
            if (blk == null || !CanEdit)
                return;

            LadderPosition pos = blk.Pos_;
            // An instruction command without operands needs no palette.
            if (!allInsMode && PLC_Instruction.GetNumOfOperands(requested) == 0)
            {
                InsertInstruction(new PLC_Instruction(requested), pos, blk.Text_);
                return;
            }

            // Scroll, redraw and UpdateLayout before GetScreenRect, so the palette opens over the
            // block as it is now shown.
            MakePositionVisible(pos);
            InvalidateView();
            UpdateLayout();
            UILdwInsPalette palette = new UILdwInsPalette(blk.Ins_, requested, allInsMode, ProjectData.olm, GetScreenRect(pos, Dimensions.BlockSize));
            palette.Owner = Window.GetWindow(this);
            palette.BlockComment_ = blk.Text_;
            // A cancelled palette can still have changed labels in the OperandLabelManager, hence
            // the redraw.
            if (palette.ShowDialog() == true && palette.ResultInstruction_ != null)
                InsertInstruction(palette.ResultInstruction_, pos, palette.BlockComment_);
            else
                InvalidateView(); // labels may have been changed
            // The dialog took the focus; it comes back here so the keys work again.
            Focus();
        }

        /// <summary>
        /// Inserts the instruction at pos; an instruction that must be in the last column is put there,
        /// with a wire from pos to it.
        /// </summary>
        protected void InsertInstruction(PLC_Instruction ins, LadderPosition pos, string comment)
        {
            if (ins == null)
                return;
            // Example: an instruction of that group at column 3 gets a wire over columns
            // 3..IdxLastCol-1 and is put at IdxLastCol, all in one undo step.
            bool toLastColumn = PLC_Instruction.GroupHasToGoToTheLastColumn_.Contains(ins.Type_) && pos.ic < Ladder.IdxLastCol;
            RetCode ret = EditLadder(() =>
            {
                if (toLastColumn)
                {
                    RetCode retWire = ladder_.WireHorizontal(pos.ir, new Range(pos.ic, Ladder.IdxLastCol - 1));
                    // A failed wire ends the edit before anything is inserted.
                    if (retWire != RetCode.OK)
                        return retWire;
                }
                return ladder_.InsertInstruction(ins, pos.ir, toLastColumn ? Ladder.IdxLastCol : pos.ic, comment);
            }, true);

            // The cursor follows the instruction to the last column.
            if (ret == RetCode.OK && toLastColumn)
            {
                ladder_.MoveCursorToPosition(new LadderPosition(pos.ir, Ladder.IdxLastCol), true, false);
                AfterCursorMove(false);
            }
        }

        protected void InsertCommentRung()
        {
            if (!CanEdit)
                return;

            // the comment rung is inserted with its text only if the editor is closed with OK
            string text = ShowCommentRungTextEditor(ladder_.Selection_.apc.ir, null);
            // null means the editor was cancelled, so no rung is inserted.
            if (text == null)
                return;
            EditLadder(() =>
            {
                RetCode ret = ladder_.InsertCommentRung(out CommentRung cr);
                if (ret != RetCode.OK)
                    return ret;
                // EditCommentRungText takes no rung, so the cursor is put on the new rung first.
                ladder_.MoveCursorToRung(cr);
                return ladder_.EditCommentRungText(text);
            }, true);
        }

        protected void EditCommentRung()
        {
            CommentRung cr = ladder_?.GetRung() as CommentRung;
            if (cr == null || !CanEdit)
                return;

            string text = ShowCommentRungTextEditor(cr.Row_, cr.Text_);
            // An unchanged text makes no undo step and doesn't mark the project changed.
            if (text != null && text != cr.Text_)
                EditLadder(() => ladder_.EditCommentRungText(text), true);
        }

        /// <summary>Opens the comment rung editor over the rung ir with text; the new text, or null if cancelled</summary>
        protected string ShowCommentRungTextEditor(int ir, string text)
        {
            MakePositionVisible(new LadderPosition(ir, 0));
            InvalidateView();
            UpdateLayout();

            UILDimensions dim = Dimensions;
            // The editor covers the rung from the block area to the right wire, at the largest
            // comment rung height.
            Rect r = GetScreenRect(new LadderPosition(ir, 0), new Size(dim.RungSize.Width - dim.Block0OffsetX - dim.WireSideThickness, dim.CommentRungMaxSize.Height));
            // GetScreenRect gives device pixels and the window wants WPF units; example: at a
            // scale of 1.5, 300 pixels become 200.
            Matrix toDevice = Utils.getTransformToDeviceMatrix(this);
            UILdwCommentRungTextEditor editor = new UILdwCommentRungTextEditor(new Rect(0, 0, r.Width / toDevice.M11, r.Height / toDevice.M22), ColorScheme, dim, Settings);
            editor.Owner = Window.GetWindow(this);
            editor.WindowStartupLocation = WindowStartupLocation.Manual;
            editor.Left = r.X / toDevice.M11;
            editor.Top = r.Y / toDevice.M22;
            editor.Text_ = text;
            bool ok = editor.ShowDialog() == true;
            Focus();
            return ok ? editor.Text_ : null;
        }

        /// <summary>Screen rectangle (device pixels) of size at the block position pos (ic 0: left side of the rung)</summary>
        protected Rect GetScreenRect(LadderPosition pos, Size size)
        {
            UILDimensions dim = Dimensions;
            // The rung offset comes from the last renderer; without one, or for NaN, the top of
            // the rungs is used.
            double y = HeaderHeight + (renderer_?.RungIdxToOffsetY(pos.ir, true) ?? 0);
            if (double.IsNaN(y))
                y = HeaderHeight;
            double x = dim.GetBlockOffset(Math.Max(0, pos.ic)) - offsetX_;
            // PointToScreen throws when the view has no PresentationSource, so view coordinates
            // are returned instead.
            if (PresentationSource.FromVisual(view_) == null)
                return new Rect(x, y, size.Width, size.Height);
            Point p1 = view_.PointToScreen(new Point(x, y));
            Point p2 = view_.PointToScreen(new Point(x + size.Width, y + size.Height));
            return new Rect(p1, p2);
        }

        #endregion Command handlers



        #region LadderView
        /// <summary>The drawing surface of UILadder</summary>
        protected class LadderView : FrameworkElement
        {
            /// <summary>
            /// Drawing and mouse input are passed to the owner, which holds all the state.
            /// </summary>
            private readonly UILadder owner_;

            public LadderView(UILadder owner)
            {
                owner_ = owner;
                ClipToBounds = true;
                SnapsToDevicePixels = true;
            }

            protected override void OnRender(DrawingContext dc)
            {
                owner_.RenderLadder(dc, RenderSize);
            }

            protected override void OnMouseDown(MouseButtonEventArgs e)
            {
                base.OnMouseDown(e);
                owner_.ViewMouseDown(e);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                owner_.ViewMouseMove(e);
            }

            protected override void OnMouseUp(MouseButtonEventArgs e)
            {
                base.OnMouseUp(e);
                owner_.ViewMouseUp(e);
            }

            protected override void OnLostMouseCapture(MouseEventArgs e)
            {
                base.OnLostMouseCapture(e);
                // Losing the capture (for example to another window) ends the drag selection.
                owner_.isMouseSelecting_ = false;
            }
        }

        #endregion LadderView
    }
}
