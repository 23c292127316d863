/*
 * Runs the palette dialog in which the user picks a ladder instruction type and fills in up to
 * three operands, which are checked and turned into ResultInstruction_. The constructor builds one
 * OperandViewAndEdit row per slot of operands_, seeding them from an existing instruction. The
 * Loaded handler then selects the requested type. Each later type change, from the combo box or a
 * tab button, goes through newInstructionTypeSelected, which retypes every row. The OK command's
 * CanExecute calls GetResultInstruction on each requery, so the HasError_, Error_ and Warning_
 * properties follow the user's edits. OK then stores the instruction and closes the window, which
 * is placed next to the ladder block's screen rectangle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using System.Text.RegularExpressions;


namespace ElnoNex.UI
{
    /// <summary>
    /// Interaction logic for UILdwInsPalette.xaml
    /// </summary>
    public partial class UILdwInsPalette : UIWindow
    {
        /*** modal dialog ***/
        // result - new instruction
        public PLC_Instruction ResultInstruction_ { get; protected set; }

        // all instructions
        public static readonly DependencyProperty IsAllInsMode_Property = DependencyProperty.Register(
            "IsAllInsMode_",
            typeof(bool),
            typeof(UILdwInsPalette),
            new PropertyMetadata((d, e) => { (d as UILdwInsPalette)?.updateTitleAndPosition(); })
        );
        /// <summary>
        /// A change of value runs updateTitleAndPosition, which retitles, refocuses the first
        /// operand and repositions the window; the CommandModeAllIns binding can only switch it
        /// from false to true.
        /// </summary>
        [Description("Mode - All instructions visible")]
        [Category("Ladder")]
        public bool IsAllInsMode_
        {
            get { return (bool)GetValue(IsAllInsMode_Property); }
            set { SetValue(IsAllInsMode_Property, value); }
        }

        // block comment
        public static readonly DependencyProperty BlockComment_Property = DependencyProperty.Register(
            "BlockComment_",
            typeof(string),
            typeof(UILdwInsPalette)
        );
        /// <summary>
        /// Besides user typing, the Enter handler of the operand grid may overwrite this with text
        /// generated from a special first-operand value.
        /// </summary>
        [Description("Comment Of Block")]
        [Category("Ladder")]
        public string BlockComment_
        {
            get { return (string)GetValue(BlockComment_Property); }
            set { SetValue(BlockComment_Property, value); }
        }

        // informations from instruction check
        protected static readonly DependencyPropertyKey HasError_Key = DependencyProperty.RegisterReadOnly(
            "HasError_",
            typeof(bool),
            typeof(UILdwInsPalette),
            new PropertyMetadata(true)
        );
        /// <summary>
        /// Defaults to true so the dialog counts as invalid until GetResultInstruction has run
        /// once; only the protected key can change it.
        /// </summary>
        public static readonly DependencyProperty HasError_Property = HasError_Key.DependencyProperty;
        [Description("Instruction is not valid - there is error")]
        [Category("Ladder")]
        public bool HasError_
        {
            get { return (bool)GetValue(HasError_Property); }
            protected set { SetValue(HasError_Key, value); }
        }

        protected static readonly DependencyPropertyKey Error_Key = DependencyProperty.RegisterReadOnly(
            "Error_",
            typeof(string),
            typeof(UILdwInsPalette),
            new PropertyMetadata("Not Initialized")
        );
        /// <summary>
        /// Holds "Not Initialized" until the first validation, then an empty string when an
        /// instruction was built, else the message for the validation return code.
        /// </summary>
        public static readonly DependencyProperty Error_Property = Error_Key.DependencyProperty;
        [Description("Instruction is not valid - error message")]
        [Category("Ladder")]
        public string Error_
        {
            get { return (string)GetValue(Error_Property); }
            protected set { SetValue(Error_Key, value); }
        }

        protected static readonly DependencyPropertyKey Warning_Key = DependencyProperty.RegisterReadOnly(
            "Warning_",
            typeof(string),
            typeof(UILdwInsPalette),
            new PropertyMetadata(null)
        );
        /// <summary>
        /// Null means no warning; otherwise it is the message from the warning-ignoring validation
        /// pass.
        /// </summary>
        public static readonly DependencyProperty Warning_Property = Warning_Key.DependencyProperty;
        [Description("Warning message")]
        [Category("Ladder")]
        public string Warning_
        {
            get { return (string)GetValue(Warning_Property); }
            protected set { SetValue(Warning_Key, value); }
        }

        /*** access to UIWindowsAvailable ***/
        // see property in UIWindow

        public override UIWindowType WindowType => UIWindowType.INSTRUCTION_PALETTE;


        /// <summary>
        /// Editor use palette dialog - only if it is needed, for one dialog
        /// </summary>
        protected UILdwInsPalette()
        {
            InitializeComponent();

            // The Title of the single-instruction mode is built in updateTitleAndPosition from
            // reqestedInsType_ instead of title_.
            title_ = new UTILS.EnJpText("FS Ladder - Relay and Instruction Palette", "FS Ladder - ﾘﾚｰパレット表示");
            this.Title = title_.Text;

            // dataGrid ColumnHeaders
            dgcValue.Header = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "値" : "Value";
            dgcLabel.Header = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "ラベル" : "Label";

            // command bindings
            this.CommandBindings.Add(new CommandBinding(InternalCommands.CommandOK, CommandOK_Executed, CommandOK_CanExecute));
            // Cancel is always available, while OK depends on GetResultInstruction producing an
            // instruction.
            this.CommandBindings.Add(new CommandBinding(
                InternalCommands.CommandCancel,
                CommandCancel_Executed,
                (s, ce) => { ce.CanExecute = true; }
            ));
            this.CommandBindings.Add(new CommandBinding(
                InternalCommands.CommandModeAllIns,
                (s, e) => { IsAllInsMode_ = true; },
                (s, ce) => { ce.CanExecute = !IsAllInsMode_; }
            ));
            this.CommandBindings.Add(new CommandBinding(
                Commands.OpenDisplayCharsSelector,
                CommandOpenDisplayCharsSelector_Executed,
                (s, ce) => {
                    // The display-character selector is offered only for an in-range type listed
                    // in GroupCanUseDisplayString whose first operand mask accepts an N operand.
                    ce.CanExecute = selectedInsType_ > 0 && selectedInsType_ < PLC_Instruction.InsType.INSTRUCTION_LAST &&
                                    PLC_Instruction.GroupCanUseDisplayString.Contains(selectedInsType_) &&
                                    (PLC_Instruction.insInfo_[(byte)selectedInsType_].opMasks[0] & PLC_Operand.GetMask(PLC_Operand.OpType.N)) != 0;
                }
            ));
        }

        // private
        protected PLC_Instruction actualIns_;
        /// <summary>
        /// reqestedInsType_ stays fixed and names the window in single-instruction mode;
        /// selectedInsType_ follows the current choice and is what gets validated.
        /// </summary>
        protected PLC_Instruction.InsType reqestedInsType_;
        protected PLC_Instruction.InsType selectedInsType_;
        /// <summary>
        /// Screen rectangle of the edited ladder block, used by SetPosition as the anchor for the
        /// window.
        /// </summary>
        protected Rect blkRect_;

        /// <summary>
        /// Scratch buffer that GetResultInstruction refills and hands to Validate and
        /// NewInstruction; its length of 3 also decides how many grid rows the constructor creates.
        /// </summary>
        protected PLC_Operand[] operands_ = new PLC_Operand[3];
        private ObservableCollection<OperandViewAndEdit> ocOVE_ = new ObservableCollection<OperandViewAndEdit>();
        /// <summary>
        /// Cleared after the first ContentRendered so the window is auto-placed only once from that
        /// event.
        /// </summary>
        protected bool doSetPosition = true;

        // special number in first operand and its copy in block comment
        private static Regex re_spec_number = new Regex(
            "^#(?:0x[0-9a-fA-F]{1,8}|(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.){2}|(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static Regex re_spec_number_comment = new Regex(
            "^\\u200B(?:0x[0-9a-fA-F]{1,8}|(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.){2}|(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?))$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public UILdwInsPalette (PLC_Instruction actualIns, PLC_Instruction.InsType reqestedType, bool  allInsMode, OperandLabelManager onm, Rect blockScreenRectangle)
            : this()
        {
            actualIns_ = actualIns;
            // An out-of-range requested type falls back to the existing instruction's type, and
            // then to AND; for example, type 0 with a null actualIns gives AND.
            reqestedInsType_ = (byte)reqestedType > 0 && (byte)reqestedType < (byte)PLC_Instruction.InsType.INSTRUCTION_LAST ? reqestedType : actualIns?.Type_ ?? PLC_Instruction.InsType.AND;

            IsAllInsMode_ = allInsMode;

            // Each row is created for reqestedInsType_; only the slots where the existing
            // instruction has a non-null operand get a value copied in.
            IReadOnlyList<PLC_Operand> l_op = actualIns_?.GetOperands();
            for (int i = 0; i < operands_.Length; ++i)
            {
                OperandViewAndEdit ove = OperandViewAndEdit.NewOperandViewAndEdit(i, onm, reqestedInsType_);
                if (l_op != null && i < l_op.Count && l_op[i] != null)
                {
                    ove.SetOperand(l_op[i]);
                }
                ocOVE_.Add(ove);
            }
            dgOperand.DataContext = ocOVE_;

            blkRect_ = blockScreenRectangle;
        }


        private void dw_Loaded(object sender, RoutedEventArgs e)
        {
            // Selects the requested type in the combo box, retypes the rows and puts focus on the
            // first operand before the title and position are set.
            updateSelectedValue(reqestedInsType_);
            if (reqestedInsType_ == UILadderCommands.AllLadderInsCommands[0].InstructionType)
            {
                newInstructionTypeSelected();
            }
            updateTitleAndPosition();
        }

        private void dw_ContentRendered(object sender, EventArgs e)
        {
            // ActualWidth and ActualHeight are zero before the first layout, so the placement done
            // here after rendering is what uses the real window size.
            if (doSetPosition)
            {
                SetPosition();
            }
            doSetPosition = false;
        }

        private void cbIns_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The combo box is editable only while it holds keyboard focus, so the user can type
            // an instruction name there.
            if ((bool)e.NewValue)
            {
                cbIns.IsEditable = true;
                cbIns.Padding = new Thickness(5, 4, 5, 5);
                return;
            }
            // Typed text that matches no item leaves SelectedIndex at -1; falling back to item 0
            // keeps some instruction selected when focus leaves.
            if (cbIns.SelectedIndex < 0)
            {
                cbIns.SelectedIndex = 0;
            }
            cbIns.IsEditable = false;
            cbIns.Padding = new Thickness(5, 2, 5, 2);
        }

        private void cbIns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CMDWithLadderIns cmd = cbIns.SelectedItem as CMDWithLadderIns;
            // SelectedItem is null while typed text matches nothing; reselecting the current type
            // is ignored so the rows are not retyped for no change.
            if (cmd == null || selectedInsType_ == cmd.InstructionType) return;

            selectedInsType_ = cmd.InstructionType;
            newInstructionTypeSelected();
        }

        private void anyTabButton_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves all tab buttons; each button carries its command in Tag, and
            // OriginalSource identifies which one was clicked.
            CMDWithLadderIns cmd = (e.OriginalSource as Button)?.Tag as CMDWithLadderIns;
            if (cmd == null) return;

            updateSelectedValue(cmd.InstructionType);
        }

        private void Shared_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter - move to next control
            UIElement uie = e.OriginalSource as UIElement;
            // A plain Enter moves focus to the next control instead of triggering a default button
            // or inserting a line.
            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None && uie != null)
            {
                e.Handled = true;
                uie.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void dgOperand_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter - confirm dialog
            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                // The first DataGrid.CommitEdit commits the cell and the second commits the row,
                // so the typed value reaches the row before OK is tested.
                dgOperand.CommitEdit();
                dgOperand.CommitEdit();
                if (InternalCommands.CommandOK.CanExecute(null, this))
                {
                    InternalCommands.CommandOK.Execute(null, this);
                }
                return;
            }

            DataGridCellInfo dgci = dgOperand.CurrentCell;
            UIElement uie = e.OriginalSource as UIElement;
            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None && uie != null)
            {
                OperandViewAndEdit ove = dgci.Item as OperandViewAndEdit;
                if (ove != null)
                {
                    // Locks the row before committing; dgOperand_GotFocus unlocks it again when a
                    // cell editor regains focus.
                    ove.IsValueAndLabelLocked = true;
                    dgOperand.CommitEdit();
                    dgOperand.CommitEdit();

                    // special number of first operand is copied to block comment
                    if (ove.Idx == 0)
                    {
                        // The comment is replaced only when it is empty or was generated earlier
                        // (zero-width prefix), so a comment the user typed is never overwritten
                        // here.
                        string comment = BlockComment_;
                        if (string.IsNullOrEmpty(comment) || re_spec_number_comment.IsMatch(comment))
                        {
                            if (re_spec_number.IsMatch(ove.Value))
                            {
                                BlockComment_ = string.Format("\u200B{0}", UTILS.Utils.SubStr(ove.Value, 1, -1));
                            }
                            else
                            {
                                BlockComment_ = "";
                            }
                        }
                    }

                    // last operand - move focus to button or comment
                    if (ove.Idx == PLC_Instruction.GetNumOfOperands(ove.InstructionType) - 1)
                    {
                        e.Handled = true;
                        if (btnOK.IsEnabled)
                        {
                            btnOK.Focus();
                            return;
                        }
                        tbBlockComment.Focus();
                    }
                }
                return;
            }

            // digit starts edit of value
            if ((UTILS.Utils.IsNotInInterval(e.Key, Key.NumPad0, Key.NumPad9) && UTILS.Utils.IsNotInInterval(e.Key, Key.D0, Key.D9)) || dgci.Item == null) return;

            DataGridCell cell = dgci.Column?.GetCellContent(dgci.Item)?.Parent as DataGridCell;
            // Editing starts only in the Value column (display index 1) and only when that cell is
            // not already being edited.
            if (dgci.Column?.DisplayIndex == 1 && cell != null && !cell.IsEditing)
            {
                dgOperand.ScrollIntoView(dgci.Item, dgci.Column);
                dgOperand.BeginEdit();
            }
        }

        private void dgOperand_GotFocus(object sender, RoutedEventArgs e)
        {
            // Only cell editor TextBoxes count, so focus moving onto other grid parts does not
            // unlock a row.
            if (!((e.OriginalSource as TextBox)?.Parent is DataGridCell)) return;

            OperandViewAndEdit ove = (dgOperand.SelectedCells.Count > 0 ? dgOperand.SelectedCells[0].Item : dgOperand.CurrentItem) as OperandViewAndEdit;
            if (ove == null) return;

            ove.IsValueAndLabelLocked = false;
        }

        private void dgOperand_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is TextBox)) return;

            OperandViewAndEdit ove = (dgOperand.SelectedCells.Count > 0 ? dgOperand.SelectedCells[0].Item : dgOperand.CurrentItem) as OperandViewAndEdit;
            // When an editor loses focus, each of the other rows rebuilds its label from its
            // operand, so labels change with the edited value.
            foreach (OperandViewAndEdit other in ocOVE_)
            {
                if (other != ove)
                {
                    other?.SetLabelFromOperand(true);
                }
            }
        }

        private void dgOperand_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(e.OriginalSource is TextBox)) return;

            OperandViewAndEdit ove = (dgOperand.SelectedCells.Count > 0 ? dgOperand.SelectedCells[0].Item : dgOperand.CurrentItem) as OperandViewAndEdit;
            if (ove == null) return;

            ove.IsValueAndLabelLocked = true;
        }

        private void tcInsBlocks_GotFocus(object sender, RoutedEventArgs e)
        {
            cbInsFocus();
        }

        private void CommandOK_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // WPF requeries this often, so validation and the error and warning properties are
            // refreshed as the user edits.
            e.CanExecute = GetResultInstruction() != null;
        }

        private void CommandOK_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ResultInstruction_ = GetResultInstruction();
            // The instruction is rebuilt here rather than reused from CanExecute, so the stored
            // result matches the operands at the moment of confirmation.
            if (ResultInstruction_ == null || !ResultInstruction_.IsValid_) return;

            if (IsModal)
            {
                DialogResult = true;
            }
            // Pushes the comment text to its source before closing, in case its binding updates
            // only when the TextBox loses focus.
            tbBlockComment.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            Close();
        }

        private void CommandCancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (IsModal)
            {
                DialogResult = false;
            }
            Close();
        }

        private void CommandOpenDisplayCharsSelector_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (ocOVE_ == null || ocOVE_.Count < 1 || ocOVE_[0] == null) return;

            // actual value of first operand
            int value = 0;
            PLC_Operand op;
            // The selector starts from the current value only when the first operand is an N
            // operand built from characters; otherwise it starts at 0.
            if (ocOVE_[0].GetOperand(out op) && op != null && op.Type_ == PLC_Operand.OpType.N && op.IsFromChars_)
            {
                value = op.Value_;
            }

            UILdwDisplayCharsSelector selector = new UILdwDisplayCharsSelector(value, -1);
            WindowPositionAndSize wps = SettingManager.GetWindowPositionAndSize(selector.WindowType);
            if (wps != null)
            {
                selector.SetWindowPositionAndSize(wps, true);
            }
            selector.ShowInTaskbar = false;
            selector.Owner = this;
            if (selector.ShowDialog() == true)
            {
                // The third argument is true when any bit above the low 16 is set, for example
                // 0x00012345 gives true and 0x1234 gives false.
                ocOVE_[0].SetOperand(new PLC_Operand(PLC_Operand.OpType.N, selector.DataValue_, (selector.DataValue_ & 0xFFFF0000L) != 0L, true));
            }
            // The selector's placement is saved whether it was confirmed or cancelled.
            SettingManager.SetWindowPositionAndSize(selector.WindowType, selector.GetWindowPositionAndSize());

            Activate();
            // After returning, focus goes to the first invalid operand; if every operand is valid,
            // it goes to OK, or to Cancel when OK is disabled.
            if (!startEditFristOperandWithError())
            {
                if (btnOK.IsEnabled)
                {
                    btnOK.Focus();
                    return;
                }
                btnCancel.Focus();
            }
        }


        protected PLC_Instruction GetResultInstruction()
        {
            bool ok = true;
            if (ocOVE_ == null || ocOVE_.Count != 3) ok = false;
            // The loop stops at the first row that is null or whose GetOperand fails, leaving ok
            // false.
            for (int i = 0; ok && (i < 3); ok = ocOVE_[i] != null && ocOVE_[i].GetOperand(out operands_[i]), ++i);

            // create new PLC_Instruction or null
            PLC_Instruction res_ins = null;
            // This pass treats warnings as failures, so an instruction is built only when it has
            // neither errors nor warnings.
            PLC_Instruction.PLCInsRetCode retI = PLC_Instruction.Validate(selectedInsType_, operands_, ignoreWarnings:false);
            if (retI == PLC_Instruction.PLCInsRetCode.OK)
            {
                res_ins = PLC_Instruction.NewInstruction(selectedInsType_, operands_);
            }

            // test result
            bool err = res_ins == null;

            // Error_ gets the message only when no instruction was built and is cleared otherwise.
            string msg = PLC_Instruction.GetMessageFromRetCode(retI, SettingManager.ActiveLanguage_);
            Error_ = err ? msg : String.Empty;
            HasError_ = err;
            // Because the first pass counted warnings as failures, this branch is reached only
            // after a clean OK, and the second pass can then only report a non-OK code as
            // Warning_.
            if (!err && retI == PLC_Instruction.PLCInsRetCode.OK)     // warnings
            {
                retI = PLC_Instruction.Validate(selectedInsType_, operands_, ignoreWarnings:true);
                Warning_ = ((retI == PLC_Instruction.PLCInsRetCode.OK) ? null : PLC_Instruction.GetMessageFromRetCode(retI, SettingManager.ActiveLanguage_));
            }
            else
            {
                Warning_ = null;
            }

            return res_ins;
        }

        protected void updateSelectedValue(PLC_Instruction.InsType inst)
        {
            // finde first instruction type button
            PLC_Instruction.InsType tt = ((byte)inst > 0 && (byte)inst < (byte)PLC_Instruction.InsType.INSTRUCTION_LAST) ? inst : PLC_Instruction.InsType.AND;
            ReadOnlyObservableCollection<CMDWithLadderIns> roCol = UILadderCommands.AllLadderInsCommands;
            for(int i = 0; i < roCol.Count; ++i)
            {
                if(roCol[i]?.InstructionType == tt)
                {
                    cbIns.SelectedItem = roCol[i];
                    selectedInsType_ = roCol[i].InstructionType;
                    newInstructionTypeSelected();
                    startEditFristOperand();
                    return;
                }
            }
            // When no command matches, the first command in AllLadderInsCommands is used, so the
            // collection must not be empty.
            cbIns.SelectedItem = roCol[0];
            selectedInsType_ = roCol[0].InstructionType;
            newInstructionTypeSelected();
            startEditFristOperand();
        }


        protected void newInstructionTypeSelected()
        {
            if (tbInsInfo == null) return;
            // An invalid type hides the operand group but keeps its layout space (Hidden), unlike
            // the Collapsed used for types without operands.
            if(selectedInsType_ <= 0 || selectedInsType_ >= PLC_Instruction.InsType.INSTRUCTION_LAST)
            {
                tbInsInfo.Text = null;
                gbOperand.Visibility = System.Windows.Visibility.Hidden;
                return;
            }

            tbInsInfo.Text = PLC_Instruction.GetComment(selectedInsType_);

            if(ocOVE_ != null)
            {
                foreach(OperandViewAndEdit ove in ocOVE_)
                {
                    // Every row is retyped, so the same three rows are reused across type changes
                    // rather than rebuilt.
                    ove?.SetInstructionType(selectedInsType_);
                }
            }
            gbOperand.Visibility = PLC_Instruction.GetNumOfOperands(selectedInsType_) > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Clearing Height and setting SizeToContent lets the window refit its height to the
            // operand group shown for the new type.
            this.Height = double.NaN;
            this.SizeToContent = System.Windows.SizeToContent.Height;
        }

        protected void updateTitleAndPosition()
        {
            // In single-instruction mode the title shows the requested type, not the one currently
            // selected.
            this.Title = IsAllInsMode_ ? title_.Text : $"FS Ladder - {reqestedInsType_.ToString()}";
            startEditFristOperand();
            SetPosition();
        }

        protected void SetPosition()
        {
            Rect vScreen = UTILS.Utils.VirtualScreenRect_;
            Point setPosition = new Point();
            Point bph = blkRect_.BottomLeft;
            // The window goes below the block if it fits above the virtual screen bottom, else
            // above it; for example, with screen Top 0 and Height 1080, a block from Y 880 to 900
            // and a window 300 high, 900+300 exceeds 1080 so Y becomes 580.
            setPosition.Y = ((bph.Y + this.ActualHeight) < (vScreen.Height + vScreen.Top)) ? bph.Y : (blkRect_.Y - this.ActualHeight);
            if (setPosition.Y < vScreen.Top)
            {
                // If even the space above is too short, the window is pinned to the screen top and
                // moved beside the block, right of it if that fits, else left of its left edge.
                setPosition.Y = vScreen.Top;
                setPosition.X = ((blkRect_.Right + this.ActualWidth) < vScreen.Width + vScreen.Left) ? blkRect_.Right : (bph.X - this.ActualWidth);
            }
            else
            {
                setPosition.X = ((bph.X + this.ActualWidth < vScreen.Width + vScreen.Left)) ? bph.X : (blkRect_.Right - this.ActualWidth);
            }
            // Whatever side was chosen, X is never left of the virtual screen.
            setPosition.X = (setPosition.X < vScreen.Left) ? vScreen.Left : setPosition.X;

            Matrix sfX = UTILS.Utils.getTransformToDeviceMatrix(this);

            // The position is divided by the horizontal and vertical scale of the
            // transform-to-device matrix; at scale 1.5 an X of 900 gives Left 600.
            this.Left = setPosition.X / sfX.M11;
            this.Top = setPosition.Y / sfX.M22;
            this.InvalidateMeasure();
        }

        protected void cbInsFocus()
        {
            cbIns.Focus();
            Keyboard.Focus(cbIns);
            // PART_EditableTextBox is the named editor in the ComboBox template; it exists only
            // after the template is applied, hence the null check.
            TextBox tbOp = (TextBox)cbIns.Template.FindName ("PART_EditableTextBox", cbIns);
            if(tbOp != null)
            {
                // Typed instruction names are limited to 16 characters.
                tbOp.MaxLength = 16;
                tbOp.Focus();
                Keyboard.Focus(tbOp);
            }
        }

        protected bool TryFocus_dgOperand(bool changeFocusToOtherIfNotVisible)
        {
            if(gbOperand.Visibility != Visibility.Visible)
            {
                // change focus to comment or button
                if (changeFocusToOtherIfNotVisible)
                {
                    if (btnOK.IsEnabled)
                    {
                        btnOK.Focus();
                    }
                    else
                    {
                        tbBlockComment.Focus();
                    }
                }
                return false;
            }
            dgOperand.Focus();
            Keyboard.Focus(dgOperand);
            return true;
        }

        protected void startEditFristOperand()
        {
            // With the operand group hidden, focus goes to OK or the block comment and no cell is
            // selected.
            if (!TryFocus_dgOperand(true)) return;

            if(ocOVE_?.Count > 0)
            {
                SelectCell(ocOVE_[0], 1);
            }
        }

        protected bool startEditFristOperandWithError()
        {
            if (!TryFocus_dgOperand(false)) return false;

            OperandViewAndEdit ove = null;
            // Finds the first row that is not valid; ove is reset each pass so it ends null when
            // every row is valid.
            for(int i = 0; i < (ocOVE_?.Count ?? 0); ++i)
            {
                ove = ocOVE_[i];
                if (ove != null && !ove.IsValid) break;
                ove = null;
            }

            return SelectCell(ove, 1);
        }

        protected bool SelectCell(OperandViewAndEdit ove, int idxColumn)
        {
            // Returns false for a null row or an out-of-range column so callers can fall back to
            // another focus target.
            if (ove == null || UTILS.Utils.IsNotInInterval(idxColumn, 0, dgOperand.Columns.Count - 1)) return false;

            DataGridCellInfo dgci = new DataGridCellInfo(ove, dgOperand.Columns[1]);
            dgOperand.SelectedCells.Clear();
            dgOperand.SelectedCells.Add(dgci);
            dgOperand.CurrentCell = dgci;
            dgOperand.ScrollIntoView(ove, dgci.Column);
            // Beginning and at once cancelling an edit leaves the cell current and selected with
            // its value unchanged.
            dgOperand.BeginEdit();
            dgOperand.CancelEdit();

            return true;
        }

        protected override void SettingManager_LanguageChanged()
        {
            // Column headers and the title are rebuilt with the same rules as in the constructor
            // and updateTitleAndPosition, so all three must be kept in step.
            base.SettingManager_LanguageChanged();
            // dataGrid ColumnHeaders
            dgcValue.Header = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "値" : "Value";
            dgcLabel.Header = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "ラベル" : "Label";
            this.Title = IsAllInsMode_ ? title_.Text : $"FS Ladder - {reqestedInsType_.ToString()}";
        }
    }
}
