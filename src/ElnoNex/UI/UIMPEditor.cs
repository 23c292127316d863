/*
 * Edits the text lines of a mnemonic program by mirroring an MPEditor model in a WPF control.
 * Dependency properties for the model, text, caret and selection are kept in two-way sync. The
 * isChangeOf flags stop a value pushed in one direction from being echoed back in the other.
 * Keyboard commands and text input go either to the model's edit methods or to CursorMove
 * delegates. After each edit the caret is re-read and its mono-character column is refreshed
 * through FixCaretCharIndexes. Rendering adds a blinking caret and a selection cursor over the
 * base view, and most handlers take padlock_.
 */
using UTILS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;

namespace ElnoNex.UI
{
    /*\
   * * UIMPEditor
   \*/

    /// <summary>
    /// Class <c>UIMPEditor</c> is for editing text (text lines) as mnemonic
    /// program using <c>MPEditor</c> object.
    /// </summary>
    public class UIMPEditor : UIMPViewer
    {
        /*\
       * * UIMPEditor_Property fields
        \*/

        public static readonly DependencyProperty MPEditor_Property;

        /// <summary>
        /// Animates the caret brush to transparent and back again, forever. It is kept as a field
        /// so ColorSchemeChanged can attach it to a replacement brush.
        /// </summary>
        protected ColorAnimation caretColorAnimation_;
        /// <summary>
        /// Re-entrancy guards. While one is true, the view is pushing its own value, so the
        /// matching dependency-property callback and the model event handler return early instead
        /// of writing the value back.
        /// </summary>
        protected bool isChangeOfText_;
        protected bool isChangeOfCaret_;
        protected bool isChangeOfSelection_;

        /*\
       * * UIMPEditor_Property management
        \*/

        static UIMPEditor()
        {
            // Registers the model property with UIMPBase as owner type. The coerce callback turns
            // any non-MPEditor value, including null, into a fresh MPEditor, so a null assignment
            // still yields a usable model.
            MPEditor_Property = DependencyProperty.Register(
                "MPEditor_",
                typeof(MPEditor),
                typeof(UIMPBase),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    new PropertyChangedCallback(
                        (d, e) => {
                            UIMPEditor mpe = d as UIMPEditor;
                            if (mpe == null) return;
                            lock (mpe.padlock_)
                            {
                                // Unhooks the previous model so its later changes no longer drive
                                // this view.
                                MPEditor mp_old = e.OldValue as MPEditor;
                                if (mp_old != null)
                                    mp_old.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(mpe.MPEditor_PropertyChanged);
                                MPEditor mp_new = e.NewValue as MPEditor;
                                if (mp_new != null)
                                {
                                    mp_new.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(mpe.MPEditor_PropertyChanged);
                                    // All three guards are raised before the new model's state is
                                    // copied in. Without them, the text, caret and selection
                                    // callbacks would push the same values straight back into the
                                    // model.
                                    mpe.isChangeOfText_ = true;
                                    mpe.isChangeOfCaret_ = true;
                                    mpe.isChangeOfSelection_ = true;
                                    mpe.MPTextUTF16_ = mp_new.MPData_;  // sets only due to 'mpe.isChangeOfText_'
                                    TextPosition t_pos = mp_new.Caret_;
                                    mpe.Caret_ = t_pos;
                                    mpe.SelectionIndexes_ = mp_new.Selection_;
                                    // The guards are cleared only after all three values are
                                    // copied, so later external assignments reach the model again.
                                    mpe.isChangeOfText_ = false;
                                    mpe.isChangeOfCaret_ = false;
                                    mpe.isChangeOfSelection_ = false;
                                }
                                else
                                    mpe.MPTextUTF16_ = null;
                            }
                        }
                    ),
                    new CoerceValueCallback(
                        (d, newValue) => { return (newValue is MPEditor) ? newValue : new MPEditor(); }
                    )
                )
            );

            // Adds this type as owner of the shared text property. An external text assignment is
            // forwarded to the model, and a non-list value is coerced into an empty List<string>.
            UIMPBase.MPTextUTF16_Property.AddOwner(
                typeof(UIMPEditor),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    new PropertyChangedCallback(
                        (d, e) => {
                            UIMPEditor mpe = d as UIMPEditor;
                            if (mpe == null) return;
                            lock (mpe.padlock_)
                            {
                                // Text arriving from the model sync, such as from the MPData_
                                // branch of MPEditor_PropertyChanged, must not be sent back.
                                if (mpe.isChangeOfText_) return;  // protect self
                                mpe.isChangeOfText_ = true;
                                // The model raises MPData_ in response, and the handler writes
                                // MPTextUTF16_ back while this guard is still true, so the loop
                                // stops at the check above.
                                mpe.MPEditor_.SetNewMnemonicProgram(e.NewValue as IReadOnlyList<string>);  // to be sure
                                mpe.isChangeOfText_ = false;
                            }
                        }
                    ),
                    new CoerceValueCallback(
                        (d, newValue) => { return (newValue is IReadOnlyList<string>) ? newValue : new List<string>(); }
                    )
                )
            );

            // Caret property with default (0, 0). An external caret assignment is sent to the
            // model through SetCaret, then snapped by FixCaretCharIndexes, which also refreshes
            // caretMonoCharIdx_.
            UIMPBase.Caret_Property.AddOwner(
                typeof(UIMPEditor),
                new FrameworkPropertyMetadata(
                    new TextPosition(0, 0),
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    new PropertyChangedCallback(
                        (d, e) => {
                            UIMPEditor mpe = d as UIMPEditor;
                            if (mpe == null) return;
                            lock (mpe.padlock_)
                            {
                                if (mpe.isChangeOfCaret_) return;
                                mpe.isChangeOfCaret_ = true;
                                mpe.MPEditor_.SetCaret((TextPosition)e.NewValue);
                                // Reads the already coerced caret. Writing the fixed position back
                                // re-enters this callback, but it returns at the guard.
                                TextPosition t_pos = mpe.Caret_;
                                mpe.FixCaretCharIndexes(true, true, ref t_pos, ref mpe.caretMonoCharIdx_);  // update 'caretMonoCharIdx_' too
                                mpe.Caret_ = t_pos;
                                mpe.isChangeOfCaret_ = false;
                            }
                        }
                    ),
                    new CoerceValueCallback(
                        (d, newValue) => {
                            // Clamps the row to the existing lines and the column to 0 through
                            // MaxLengthOfOneLine_ - 1. For example, with 3 lines and a maximum
                            // length of 80, (5, 100) becomes (2, 79).
                            TextPosition newTP = (TextPosition)newValue;
                            UIMPEditor mpe = d as UIMPEditor;
                            // When the object is not a UIMPEditor there is no text to clamp
                            // against, so only negative indexes are raised to 0.
                            if (mpe == null) return new TextPosition(newTP.RowIdx.LimitMin(0), newTP.CharIdx.LimitMin(0));
                            // With no text lines the only valid caret is (0, 0).
                            if (mpe.mpTextUTF16_.Count < 1) return new TextPosition(0, 0);
                            return new TextPosition(newTP.RowIdx.Limit(0, mpe.mpTextUTF16_.Count - 1), newTP.CharIdx.Limit(0, mpe.MaxLengthOfOneLine_ - 1));
                        }
                    )
                )
            );

            // Selection property. External assignments are sent to the model, and null is coerced
            // into a selection starting at (0, 0) with no second position.
            UIMPBase.SelectionIndexes_Property.AddOwner(
                typeof(UIMPEditor),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    new PropertyChangedCallback(
                        (d, e) => {
                            UIMPEditor mpe = d as UIMPEditor;
                            if (mpe == null) return;
                            lock (mpe.padlock_)
                            {
                                if (mpe.isChangeOfSelection_) return;
                                mpe.isChangeOfSelection_ = true;
                                // A Selection_ event raised by the model in reply is ignored by
                                // the guard in MPEditor_PropertyChanged.
                                mpe.MPEditor_.SetSelection(e.NewValue as TextSelectionIndexes);
                                mpe.isChangeOfSelection_ = false;
                            }
                        }
                    ),
                    new CoerceValueCallback(
                        (d, newValue) => { return (newValue is TextSelectionIndexes) ? newValue : new TextSelectionIndexes(new TextPosition(0, 0), null); }
                    )
                )
            );
        }

        /*\
       * * UIMPEditor fields
        \*/

        protected SolidColorBrush caretBrush_ = new SolidColorBrush(Colors.Brown);
        /// <summary>
        /// Brush for the second cursor drawn at the moving end of a selection. Both brushes are
        /// replaced in ColorSchemeChanged.
        /// </summary>
        protected SolidColorBrush selectCursorBrush_ = new SolidColorBrush(Colors.Beige);

        /*\
       * * UIMPEditor constructors
        \*/

        /// <summary>
        /// Constructor for UIMPEditor.
        /// </summary>
        public UIMPEditor() : base()
        {
            // Keyboard focus is required for text input, the command bindings and caret drawing.
            this.Focusable = true;

            // No From value is set, so each cycle starts from the brush's current color. With
            // AutoReverse, one full blink lasts one second.
            caretColorAnimation_ = new ColorAnimation();
            caretColorAnimation_.To = Colors.Transparent;
            caretColorAnimation_.AutoReverse = true;
            caretColorAnimation_.RepeatBehavior = RepeatBehavior.Forever;
            caretColorAnimation_.Duration = TimeSpan.FromSeconds(0.5);
            caretBrush_.BeginAnimation(SolidColorBrush.ColorProperty, caretColorAnimation_);

            // Navigation and editing commands share one CanExecute handler. EnterParagraphBreak is
            // bound to the same line-break handler as EnterLineBreak.
            this.CommandBindings.Add(new CommandBinding(Commands.MoveLeft, new ExecutedRoutedEventHandler(CommandMoveLeft_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.MoveRight, new ExecutedRoutedEventHandler(CommandMoveRight_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.MoveUp, new ExecutedRoutedEventHandler(CommandMoveUp_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.MoveDown, new ExecutedRoutedEventHandler(CommandMoveDown_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.MoveToEnd, new ExecutedRoutedEventHandler(CommandMoveToEnd_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.MoveToHome, new ExecutedRoutedEventHandler(CommandMoveToHome_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.MoveToPageDown, new ExecutedRoutedEventHandler(CommandMoveToPageDown_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.MoveToPageUp, new ExecutedRoutedEventHandler(CommandMoveToPageUp_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.SelectLeft, new ExecutedRoutedEventHandler(CommandSelectionLeft_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.SelectRight, new ExecutedRoutedEventHandler(CommandSelectionRight_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.SelectUp, new ExecutedRoutedEventHandler(CommandSelectionUp_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.SelectDown, new ExecutedRoutedEventHandler(CommandSelectionDown_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.SelectToEnd, new ExecutedRoutedEventHandler(CommandSelectionToEnd_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.SelectToHome, new ExecutedRoutedEventHandler(CommandSelectionToHome_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.SelectToPageDown, new ExecutedRoutedEventHandler(CommandSelectionToPageDown_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.SelectToPageUp, new ExecutedRoutedEventHandler(CommandSelectionToPageUp_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.EnterLineBreak, new ExecutedRoutedEventHandler(CommandEnterLineBreak_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.EnterParagraphBreak, new ExecutedRoutedEventHandler(CommandEnterLineBreak_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.Backspace, new ExecutedRoutedEventHandler(CommandBackspace_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.Delete, new ExecutedRoutedEventHandler(CommandDelete_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.Cut, new ExecutedRoutedEventHandler(CommandCut_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            this.CommandBindings.Add(new CommandBinding(Commands.Paste, new ExecutedRoutedEventHandler(CommandPaste_Executed), new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
            // Undo and Redo are enabled only by the model's readiness flags, and a null model
            // disables them.
            this.CommandBindings.Add(new CommandBinding(Commands.Undo, new ExecutedRoutedEventHandler((s, e) => { MPEditor_.Undo(); }), new CanExecuteRoutedEventHandler((s, ce) => { ce.CanExecute = MPEditor_?.IsReadyForUndo_ ?? false; })));
            this.CommandBindings.Add(new CommandBinding(Commands.Redo, new ExecutedRoutedEventHandler((s, e) => { MPEditor_.Redo(); }), new CanExecuteRoutedEventHandler((s, ce) => { ce.CanExecute = MPEditor_?.IsReadyForRedo_ ?? false; })));

            // This assignment goes through the MPEditor_ changed callback, which subscribes to the
            // model and copies its text, caret and selection into the view.
            MPEditor_ = new MPEditor();
        }

        #region *** Public properies *****************************************

        /*\
       * * UIMPEditor_Property implementations
        \*/

        [System.ComponentModel.Description("Mnemonic Program Editor")]
        [System.ComponentModel.Category("MnemonicProgram")]
        public MPEditor MPEditor_
        {
            get
            {
                return (MPEditor)GetValue(MPEditor_Property);
            }
            set
            {
                // Setting the model runs the coerce and changed callbacks registered in the static
                // constructor.
                SetValue(MPEditor_Property, value);
            }
        }
        #endregion Public properies

        /*\
       * * UIMPViewer overridings
        \*/

        /// <summary>
        /// Method <c>OnRender</c> draws a visual content of <c>UIMPEditor</c>.
        /// </summary>
        /// <param name="dc">Drawing context.</param>
        protected override void OnRender(DrawingContext dc)
        {
            // Rendering runs under the same lock as editing and layout, so the caret and selection
            // are read as a consistent pair.
            lock (padlock_)
            {
                base.OnRender(dc);
                // The caret and selection cursor are drawn only while focus is within.
                // OnIsKeyboardFocusedChanged invalidates the view so they appear and disappear.
                if (IsKeyboardFocusWithin)
                {
                    // The caret's x position comes from the cached mono-character column, not from
                    // Caret_.CharIdx.
                    renderCaretOrCursor(dc, Caret_.RowIdx, caretMonoCharIdx_, caretBrush_);

                    TextSelectionIndexes t_sel = SelectionIndexes_;
                    // A selection cursor is drawn only for a valid selection, at its TPSC_ end.
                    if (t_sel?.IsValid == true)
                        renderCaretOrCursor(dc, t_sel.TPSC_.RowIdx, GetMonoIdxFromTextPosition(t_sel.TPSC_), selectCursorBrush_);
                }
            }
        }

        /// <summary>
        /// Draws a 1-pixel-wide, full-line-high bar, only for rows inside the current view range.
        /// </summary>
        protected void renderCaretOrCursor(DrawingContext dc, int rowIdx, int monoIdx, Brush b)
        {
            if (viewIndexes_.IsValueInRange(rowIdx))
            {
                // The +1 and the final subtraction cancel, leaving (row - first visible row) *
                // line height + vertical offset. For example, row 12, first row 10, height 20 and
                // offset -5 give 35.
                double topCaret = (rowIdx - viewIndexes_.from + 1) * Dimensions.DynamicRungLineHeight + verticalOffsetOfRenderLines_ - Dimensions.DynamicRungLineHeight;
                double xOffset = GetProgramXoffset();
                // For example, with an x offset of 40.3, column 5, character width 8 and
                // horizontal scroll 16, the result is 41 + 40 - 16 = 65.
                double xCaret = (double)Math.Ceiling(xOffset) + monoIdx * sizeOfMonoCharacter_.Width - sbHorizontal_.Value;
                // A bar scrolled more than one character width left of the program area is not
                // drawn.
                if (xCaret >= xOffset - sizeOfMonoCharacter_.Width)
                    dc.DrawRectangle(b, null, new Rect(xCaret, topCaret, 1d, Dimensions.DynamicRungLineHeight));
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Layout takes the same lock as rendering and editing.
            lock (padlock_)
                return base.MeasureOverride(availableSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            lock (padlock_)
                return base.ArrangeOverride(finalSize);
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            lock (padlock_)
            {
                // The base handler runs first. Then the model inserts the typed text, which may
                // span several lines, and its result decides whether the event is handled.
                base.OnTextInput(e);

                e.Handled = MPEditor_.InsertMultiLineText(e.Text);

                // The model's caret change has reached Caret_ through MPEditor_PropertyChanged.
                // Fixing it again here keeps caretMonoCharIdx_ in step with the new text.
                TextPosition t_pos = Caret_;
                FixCaretCharIndexes(true, true, ref t_pos, ref caretMonoCharIdx_);  // update 'caretMonoCharIdx_' too
                Caret_ = t_pos;
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            lock (padlock_)
            {
                // This override only acts after the base handler has marked the event handled.
                base.OnPreviewMouseLeftButtonDown(e);

                if (!e.Handled) return;  // event will be treated in 'OnMouseDown(…)'

                // Converts the click's x position to a column. For example, X 100, offset 40,
                // scroll 16 and width 8 give 76 / 8 = 9.5, truncated to 9. Because the int cast
                // truncates toward zero, a click less than one width left of the area also gives
                // 0.
                int numChar = (int)((e.GetPosition(this).X - GetProgramXoffset() + sbHorizontal_.Value)
                              / sizeOfMonoCharacter_.Width);
                if (numChar.IsInInterval(0, MaxLengthOfOneLine_))
                {
                    // Only the cached column changes here, followed by a redraw. Caret_ itself is
                    // left untouched.
                    caretMonoCharIdx_ = numChar;
                    this.InvalidateVisual();
                }
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);  // to form and set TextPosition of 'Caret_' and TextSelectionIndexes 'Selection_'

            // Takes both logical and keyboard focus so the caret becomes visible and keys and
            // commands route to this control.
            this.Focus();
            Keyboard.Focus(this);
        }

        protected override void OnIsKeyboardFocusedChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusedChanged(e);
            this.InvalidateVisual();  // if this element is focused/unfocused, draw/remove caret
        }

        /*\
       * * UIMPEditor methods
        \*/

        protected void MPEditor_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Model-to-view sync, run whenever the model raises PropertyChanged. Each branch
            // raises its guard so the property callbacks do not forward the value back to the
            // model.
            lock (padlock_)
            {
                // A null argument resets everything. The text null is coerced to an empty list,
                // the caret goes to (0, 0) with column 0, and the selection null is coerced to an
                // empty selection.
                if (e == null)  // invalid selection (SetNewMnemonicProgram(…) call)
                {
                    // text
                    isChangeOfText_ = true;
                    MPTextUTF16_ = null;
                    isChangeOfText_ = false;
                    // caret
                    isChangeOfCaret_ = true;
                    Caret_ = new TextPosition(0, 0);
                    caretMonoCharIdx_ = 0;
                    isChangeOfCaret_ = false;
                    // selection
                    isChangeOfSelection_ = true;
                    SelectionIndexes_ = null;
                    isChangeOfSelection_ = false;
                    return;
                }
                if (e.PropertyName == "MPData_")
                {
                    // The previous flag is saved and restored rather than cleared. This event can
                    // arrive while the text callback already holds the guard, and clearing it
                    // there would reopen the loop.
                    bool old_changeText = isChangeOfText_;
                    isChangeOfText_ = true;
                    MPTextUTF16_ = MPEditor_.MPData_;
                    isChangeOfText_ = old_changeText;
                }
                else if (e.PropertyName == "Caret_")
                {
                    // The caret change started in this view, for example in the Caret_ callback,
                    // so it is not copied back.
                    if (isChangeOfCaret_) return;
                    isChangeOfCaret_ = true;
                    Caret_ = MPEditor_.Caret_;
                    isChangeOfCaret_ = false;
                }
                else if (e.PropertyName == "Selection_")
                {
                    if (isChangeOfSelection_) return;
                    isChangeOfSelection_ = true;
                    SelectionIndexes_ = MPEditor_.Selection_;
                    isChangeOfSelection_ = false;
                }
                // Runs after text, selection or any other property change, unless a caret push is
                // in progress. It refreshes the mono column for edited text and scrolls the caret
                // into view.
                if (isChangeOfCaret_) return;
                TextPosition t_pos = Caret_;
                FixCaretCharIndexes(true, true, ref t_pos, ref caretMonoCharIdx_);  // update 'caretMonoCharIdx_' too
                Caret_ = t_pos;
                ScrollToPosition(Caret_.RowIdx, caretMonoCharIdx_);  // ensure that position is visible
            }
        }

        #region *** Command handlers ******************************************

        /// <summary>
        /// Each move command returns handled only if the caret actually moved. At an edge the
        /// command stays unhandled.
        /// </summary>
        private void CommandMoveLeft_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveCaret(CursorMoveLeft);
        }
        private void CommandMoveRight_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveCaret(CursorMoveRight);
        }
        private void CommandMoveUp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveCaret(CursorMoveUp);
        }
        private void CommandMoveDown_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveCaret(CursorMoveDown);
        }
        private void CommandMoveToHome_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveCaret(CursorMoveToHome);
        }
        private void CommandMoveToEnd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveCaret(CursorMoveToEnd);
        }
        private void CommandMoveToPageUp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveCaret(CursorMoveToPageUp);
        }
        private void CommandMoveToPageDown_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveCaret(CursorMoveToPageDown);
        }

        /// <summary>
        /// Selection commands use the same move functions, but they move the selection's second
        /// position and keep the caret as the anchor.
        /// </summary>
        private void CommandSelectionLeft_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveSelectionCursor(CursorMoveLeft);
        }
        private void CommandSelectionRight_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveSelectionCursor(CursorMoveRight);
        }
        private void CommandSelectionUp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveSelectionCursor(CursorMoveUp);
        }
        private void CommandSelectionDown_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveSelectionCursor(CursorMoveDown);
        }
        private void CommandSelectionToHome_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveSelectionCursor(CursorMoveToHome);
        }
        private void CommandSelectionToEnd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveSelectionCursor(CursorMoveToEnd);
        }
        private void CommandSelectionToPageUp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveSelectionCursor(CursorMoveToPageUp);
        }
        private void CommandSelectionToPageDown_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = MoveSelectionCursor(CursorMoveToPageDown);
        }

        private void CommandEnterLineBreak_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The model inserts the break. The caret, already updated through the model event,
            // then gets its mono column recomputed against the changed lines.
            e.Handled = MPEditor_.InsertLineBreak();
            TextPosition t_pos = Caret_;
            FixCaretCharIndexes(true, true, ref t_pos, ref caretMonoCharIdx_);  // update 'caretMonoCharIdx_' too
            Caret_ = t_pos;
        }
        private void CommandBackspace_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Same pattern as the line break: the model edits, then the caret column is refreshed.
            e.Handled = MPEditor_.Backspace();
            TextPosition t_pos = Caret_;
            FixCaretCharIndexes(true, true, ref t_pos, ref caretMonoCharIdx_);  // update 'caretMonoCharIdx_' too
            Caret_ = t_pos;
        }
        private void CommandDelete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Deletes either the character or the current selection, as the model decides, then
            // refreshes the caret column.
            e.Handled = MPEditor_.DeleteCharOrSelection();
            TextPosition t_pos = Caret_;
            FixCaretCharIndexes(true, true, ref t_pos, ref caretMonoCharIdx_);  // update 'caretMonoCharIdx_' too
            Caret_ = t_pos;
        }

        private void CommandCut_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            lock (padlock_)
            {
                // The selection is copied before deleting, because deleting first would leave
                // nothing to copy. The event is marked handled even when nothing was selected.
                CopySelectedText_noLock();
                MPEditor_.DeleteSelectedText();
                TextPosition t_pos = Caret_;
                FixCaretCharIndexes(true, true, ref t_pos, ref caretMonoCharIdx_);  // update 'caretMonoCharIdx_' too
                Caret_ = t_pos;
                e.Handled = true;
            }
        }
        private void CommandPaste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            lock (padlock_)
            {
                // An empty or missing clipboard text leaves the event unhandled and the text
                // unchanged.
                string t_text = Clipboard.GetText(TextDataFormat.UnicodeText);
                if (String.IsNullOrEmpty(t_text)) return;
                e.Handled = MPEditor_.InsertMultiLineText(t_text);
                TextPosition t_pos = Caret_;
                FixCaretCharIndexes(true, true, ref t_pos, ref caretMonoCharIdx_);  // update 'caretMonoCharIdx_' too
                Caret_ = t_pos;
            }
        }
        #endregion Command handlers

        /*\
       * * UIMPViewer methods/functions
        \*/

        protected override void ColorSchemeChanged()
        {
            lock (padlock_)
            {
                // Restarts the blinking on a clone of the scheme's cursor brush. The old brush's
                // animation is stopped first, and a null scheme falls back to
                // UIColorSchemes.Default.
                base.ColorSchemeChanged();
                UIColorScheme new_cs = ColorScheme ?? UIColorSchemes.Default;
                caretBrush_.BeginAnimation(SolidColorBrush.ColorProperty, null, HandoffBehavior.SnapshotAndReplace);
                // A clone is used because scheme brushes can be frozen, and an animation needs an
                // unfrozen copy.
                caretBrush_ = (new_cs.BrushCursor as SolidColorBrush)?.Clone();
                caretBrush_.BeginAnimation(SolidColorBrush.ColorProperty, caretColorAnimation_, HandoffBehavior.SnapshotAndReplace);
                selectCursorBrush_ = (new_cs.BrushBackgroundSelectedCursor as SolidColorBrush)?.Clone();
            }
        }

        /// <summary>
        /// Method <c>CopySelectedText_noLock</c> copies selected text in Clipboard.
        /// </summary>
        protected override void CopySelectedText_noLock()
        {
            // Takes no lock of its own, because callers such as CommandCut_Executed already hold
            // padlock_. It returns early when the selected rows are not valid for the current line
            // length.
            if (NotSelectedTextRowsValid(MaxLengthOfOneLine_)) return;
            string t_text = MPEditor_.GetSelectedText();
            if (t_text == null) return;
            Clipboard.SetText(t_text, TextDataFormat.UnicodeText);
        }

        /// <summary>
        /// A move function takes a position and its mono column by reference. Every implementation
        /// below returns false without touching either argument when no move is possible.
        /// </summary>
        protected delegate bool CursorMove(ref TextPosition tpc, ref int monoCharIndex);

        /// <summary>
        /// Steps one column left, or wraps to the end of the previous row's text. For example, (3,
        /// 0) becomes (2, length of row 2), and (0, 0) fails.
        /// </summary>
        protected bool CursorMoveLeft(ref TextPosition tpc, ref int monoCharIdx)
        {
            if (tpc.CharIdx > 0)
                tpc = tpc.NewCharIndex(tpc.CharIdx - 1);
            else if (tpc.RowIdx > 0)
                tpc = new TextPosition(tpc.RowIdx - 1, GetTextLengthOnRow(tpc.RowIdx - 1));
            else return false;

            FixCaretCharIndexes(true, true, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            return true;
        }

        /// <summary>
        /// Advances up to MaxLengthOfOneLine_ - 1, whatever the row's text length, and wraps to
        /// column 0 of the next row only at that limit. For example, with a maximum of 80, (1, 79)
        /// becomes (2, 0).
        /// </summary>
        protected bool CursorMoveRight(ref TextPosition tpc, ref int monoCharIdx)
        {
            if (tpc.CharIdx < MaxLengthOfOneLine_ - 1)
                tpc = tpc.NewCharIndex(tpc.CharIdx + 1);
            else if (tpc.RowIdx < mpTextUTF16_.Count - 1)
                tpc = new TextPosition(tpc.RowIdx + 1, 0);
            else return false;

            FixCaretCharIndexes(true, true, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            return true;
        }

        /// <summary>
        /// Keeps the character index and changes only the row. Like every vertical jump here, it
        /// passes false as the second flag, while horizontal moves pass true.
        /// </summary>
        protected bool CursorMoveUp(ref TextPosition tpc, ref int monoCharIdx)
        {
            if (tpc.RowIdx < 1) return false;
            tpc = tpc.NewRowIndex(tpc.RowIdx - 1);
            FixCaretCharIndexes(true, false, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            return true;
        }

        protected bool CursorMoveDown(ref TextPosition tpc, ref int monoCharIdx)
        {
            // Fails on the last line, and also when there is no text.
            if (tpc.RowIdx >= mpTextUTF16_.Count - 1) return false;
            tpc = tpc.NewRowIndex(tpc.RowIdx + 1);
            FixCaretCharIndexes(true, false, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            return true;
        }

        /// <summary>
        /// The first press goes to column 0. A second press, already at column 0, jumps to row 0.
        /// It fails only at (0, 0).
        /// </summary>
        protected bool CursorMoveToHome(ref TextPosition tpc, ref int monoCharIdx)
        {
            if (tpc.CharIdx > 0)
            {
                tpc = tpc.NewCharIndex(0);
                FixCaretCharIndexes(true, true, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            }
            else if (tpc.RowIdx > 0)
            {
                tpc = tpc.NewRowIndex(0);
                FixCaretCharIndexes(true, false, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            }
            else return false;
            return true;
        }

        /// <summary>
        /// The first press goes to the end of the current row's text. A second press jumps to the
        /// last row, at the current column capped to that row's length. For example, (2, 10) with
        /// row 2 of length 10 and last row 7 of length 4 gives (7, 4).
        /// </summary>
        protected bool CursorMoveToEnd(ref TextPosition tpc, ref int monoCharIdx)
        {
            int posRow = mpTextUTF16_.Count - 1;
            int newCharIdx = GetTextLengthOnRow(tpc.RowIdx);
            if (tpc.CharIdx < newCharIdx)
            {
                tpc = tpc.NewCharIndex(newCharIdx);
                FixCaretCharIndexes(true, true, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            }
            else if (tpc.RowIdx < posRow)
            {
                tpc = new TextPosition(posRow, Math.Min(tpc.CharIdx, GetTextLengthOnRow(posRow)));
                FixCaretCharIndexes(true, false, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            }
            else return false;

            return true;
        }

        /// <summary>
        /// Moves up by the number of fully visible rows. On row 0 it goes to column 0 instead.
        /// </summary>
        protected bool CursorMoveToPageUp(ref TextPosition tpc, ref int monoCharIdx)
        {
            if (tpc.RowIdx > 0)
            {
                tpc = tpc.NewRowIndex(tpc.RowIdx - GetFullyVisibleTextRows().Length);
                FixCaretCharIndexes(true, false, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            }
            else if (tpc.CharIdx > 0)
            {
                tpc = tpc.NewCharIndex(0);
                FixCaretCharIndexes(true, true, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            }
            else return false;

            return true;
        }

        /// <summary>
        /// Moves down by the number of fully visible rows. On the last row it goes to the end of
        /// that row's text, and it fails if the caret is already there.
        /// </summary>
        protected bool CursorMoveToPageDown(ref TextPosition tpc, ref int monoCharIdx)
        {
            int posRow = mpTextUTF16_.Count - 1;
            if (tpc.RowIdx < posRow)
            {
                tpc = tpc.NewRowIndex(tpc.RowIdx + GetFullyVisibleTextRows().Length);
                FixCaretCharIndexes(true, false, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            }
            else
            {
                int newCharIdx = GetTextLengthOnRow(tpc.RowIdx);
                if (tpc.CharIdx < newCharIdx)
                    tpc = tpc.NewCharIndex(newCharIdx);
                else return false;
                FixCaretCharIndexes(true, true, ref tpc, ref monoCharIdx);  // update 'caretMonoCharIdx_' too
            }
            return true;
        }

        /// <summary>
        /// Runs a move on a copy of Caret_, passing caretMonoCharIdx_ directly by reference. Only
        /// on success is Caret_ assigned, which reaches the model through SetCaret, and the caret
        /// scrolled into view.
        /// </summary>
        protected bool MoveCaret(CursorMove cm)
        {
            if (cm == null) return false;
            lock (padlock_)
            {
                TextPosition t_pos = Caret_;
                if (!cm(ref t_pos, ref caretMonoCharIdx_)) return false;
                Caret_ = t_pos;

                ScrollToPosition(Caret_.RowIdx, caretMonoCharIdx_);  // there 'InvalidateVisual()'
                return true;
            }
        }

        /// <summary>
        /// Extends a selection from the current caret, which stays fixed as the anchor. The moving
        /// end starts at the caret when no valid selection exists, otherwise at the existing TPSC_.
        /// </summary>
        protected bool MoveSelectionCursor(CursorMove cm)
        {
            if (cm == null) return false;
            lock (padlock_)
            {
                TextSelectionIndexes t_sel = SelectionIndexes_;
                TextPosition posOrigin = Caret_;

                TextPosition posCursor;
                int monoCurrent;
                if (t_sel == null || !t_sel.IsValid)
                {  // text has not been selected yet
                    posCursor = Caret_;
                    monoCurrent = caretMonoCharIdx_;
                }
                else
                {  // selection already present
                    posCursor = t_sel.TPSC_;
                    // The column is recomputed from the position because only the caret has a
                    // cached mono column. monoCurrent is a local, so caretMonoCharIdx_ is never
                    // changed by selection moves.
                    monoCurrent = GetMonoIdxFromTextPosition(posCursor);
                }

                if (!cm(ref posCursor, ref monoCurrent)) return false;

                t_sel = new TextSelectionIndexes(posOrigin, posCursor);
                // Assigning the new selection sends it to the model through the selection
                // callback. The view then scrolls to the moving end rather than to the caret.
                SelectionIndexes_ = t_sel;
                ScrollToPosition(t_sel.TPSC_.RowIdx, GetMonoIdxFromTextPosition(t_sel.TPSC_));  // also there 'InvalidateVisual()'
                return true;
            }
        }
    }
}
