/*
 * Shows program text lines read-only, with two scroll bars added as visual children, mouse
 * selection, Copy and SelectAll on top of the rendering done by UIMPBase. The vertical bar sets
 * the first shown line through ViewFromLineIdx_, while the horizontal bar's pixel value shifts the
 * drawing in OnRender and is reported to the base through GetHorizontalBarOffset. Caret moves go
 * through FixCaretCharIndexes, which clamps the position and syncs the char index with the caret
 * column, and then ScrollToPosition brings that spot into view. Public methods and the mouse
 * handlers change caret and selection only while holding padlock_.
 */
using UTILS;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ElnoNex.UI {

	/// <summary>
	/// Read only view of a mnemonic program (text lines) with caret, selection, scroll bars, Copy and SelectAll.
	/// Base of <c>UIMPEditor</c>.
	/// </summary>
	public class UIMPViewer : UIMPBase {

		/// <summary>
		/// Guards caret, selection and scroll state; C# lock is reentrant, so OnMouseDown can call
		/// MoveCaret while already holding it.
		/// </summary>
		protected readonly object padlock_ = new object();
		protected ScrollBar sbHorizontal_;
		protected ScrollBar sbVertical_;
		/// <summary>
		/// True only while a left-button drag that began in the text area holds the mouse capture;
		/// it is taken from CaptureMouse's result, so a failed capture starts no drag selection.
		/// </summary>
		protected bool isMouseSelecting_ = false;

		public UIMPViewer() : base() {
			sbHorizontal_ = new ScrollBar() { Orientation = System.Windows.Controls.Orientation.Horizontal };
			sbVertical_ = new ScrollBar() { Orientation = System.Windows.Controls.Orientation.Vertical, SmallChange = 1 };
			sbHorizontal_.ValueChanged += (s, e) => { InvalidateVisual(); };
			// Scroll is raised only by user action on the bar, so the Value that UpdateScrollBars
			// sets does not feed back into the view start; the horizontal bar uses ValueChanged
			// instead, so values set in code also redraw.
			sbVertical_.Scroll += (s, e) => { ViewFromLineIdx_ = (int)Math.Round(e.NewValue); };
			AddVisualChild(sbHorizontal_);
			AddVisualChild(sbVertical_);

			this.CommandBindings.Add(new CommandBinding(Commands.Copy, (s, e) => { CopySelectedText(); e.Handled = true; }, new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
			this.CommandBindings.Add(new CommandBinding(Commands.SelectAll, (s, e) => { SelectAll(); e.Handled = true; }, new CanExecuteRoutedEventHandler(Command_CanExecute_IfThisIsReadyAndVisible)));
		}

		#region public: helper functions
		public void CopySelectedText() {
			lock (padlock_) {
				CopySelectedText_noLock();
			}
		}

		/// <summary>
		/// Passing fromCharIdx true recomputes the remembered column from the clamped char index,
		/// so later up and down moves start from the new column.
		/// </summary>
		public void MoveCaret(TextPosition tp) {
			lock (padlock_) {
				int monoIdx = caretMonoCharIdx_;
				FixCaretCharIndexes(true, true, ref tp, ref monoIdx);
				caretMonoCharIdx_ = monoIdx;
				Caret_ = tp;
				ScrollToPosition(Caret_.RowIdx, caretMonoCharIdx_);
			}
		}
		#endregion

		#region protected: overrides
		/// <summary>
		/// The text is drawn directly in OnRender; only the two bars are child visuals.
		/// </summary>
		protected override int VisualChildrenCount { get => 2; }

		protected override Visual GetVisualChild(int index) {
			return index == 0 ? sbHorizontal_ : index == 1 ? (Visual)sbVertical_ : throw new ArgumentOutOfRangeException(nameof(index));
		}

		protected override Size MeasureOverride(Size availableSize) {
			Size res = base.MeasureOverride(availableSize); // logical size of the text
			sbHorizontal_.Measure(availableSize);
			sbVertical_.Measure(availableSize);
			return new Size(Math.Min(res.Width, availableSize.Width), Math.Min(res.Height, availableSize.Height)); // the rest is reached by the scroll bars
		}

		protected override Size ArrangeOverride(Size finalSize) {
			double h = GetHorizontalBarHeight();
			double w = GetVerticalBarWidth();
			// The horizontal bar stops short of the vertical bar's width and the vertical bar
			// short of the horizontal bar's height, leaving the corner empty; Math.Max keeps the
			// rectangles valid when the control is smaller than the bars.
			sbHorizontal_.Arrange(new Rect(0, Math.Max(0, finalSize.Height - h), Math.Max(0, finalSize.Width - w), h));
			sbVertical_.Arrange(new Rect(Math.Max(0, finalSize.Width - w), 0, w, Math.Max(0, finalSize.Height - h)));
			UpdateScrollBars(finalSize);
			return finalSize;
		}

		protected override void OnRender(DrawingContext dc) {
			if (dc == null) {
				return;
			}
			dc.PushTransform(new TranslateTransform(-sbHorizontal_.Value, 0)); // line numbers stay in place: GetHorizontalBarOffset()
			base.OnRender(dc);
			dc.Pop();
		}

		protected virtual void CopySelectedText_noLock() {
			if (SelectionIndexes_ == null) { // nothing selected yet
				return;
			}
			string text = GetNormalizedUTF16TextOfSelection();
			if (text == null) {
				return;
			}
			Clipboard.SetText(text, TextDataFormat.UnicodeText);
		}

		protected override double GetHorizontalBarOffset() {
			return sbHorizontal_.Value;
		}

		protected override double GetHorizontalBarHeight() {
			return SystemParameters.HorizontalScrollBarHeight;
		}

		protected override double GetHorizontalBarHeightWithVisibilityCondition() {
			// Gives 0 when the bar is hidden, for layout that should not reserve its strip.
			return sbHorizontal_.IsVisible ? GetHorizontalBarHeight() : 0;
		}

		protected override double GetVerticalBarWidth() {
			return SystemParameters.VerticalScrollBarWidth;
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e) {
			base.OnMouseWheel(e);
			int from = viewIndexes_.IsValid ? viewIndexes_.from : ViewFromLineIdx_;
			// Example with WheelScrollLines 3: Delta -120 (one notch down) gives from + 3, Delta
			// 120 gives from - 3, clamped at 0; integer division makes a partial notch such as
			// Delta 60 scroll nothing.
			ViewFromLineIdx_ = Math.Max(0, from - e.Delta / Mouse.MouseWheelDeltaForOneLine * SystemParameters.WheelScrollLines);
			e.Handled = true;
		}

		protected override void OnMouseDown(MouseButtonEventArgs e) {
			base.OnMouseDown(e);
			Point p = e.GetPosition(this);
			// Clicks in the scroll bar strips are left to the bars; other buttons and empty text
			// are ignored.
			if (e.ChangedButton != MouseButton.Left || NoTextRowsOrRenderLines() || p.X >= RenderSize.Width - GetVerticalBarWidth() || p.Y >= RenderSize.Height - GetHorizontalBarHeight()) {
				return; // scroll bars
			}
			lock (padlock_) {
				TextPosition tp = GetTextPositionFromPoint(p);
				// Shift extends the selection from the unchanged caret; a plain click moves the
				// caret, collapses the selection onto it and starts a drag.
				if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) {
					SelectionIndexes_ = new TextSelectionIndexes(Caret_, tp);
				} else {
					MoveCaret(tp);
					SelectionIndexes_ = new TextSelectionIndexes(Caret_);
					isMouseSelecting_ = CaptureMouse();
				}
			}
			e.Handled = true;
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			if (!isMouseSelecting_ || e.LeftButton != MouseButtonState.Pressed || NoTextRowsOrRenderLines()) {
				return;
			}
			lock (padlock_) {
				TextPosition tp = GetTextPositionFromPoint(e.GetPosition(this));
				// The caret set on mouse down stays as the anchor while the far end follows the
				// pointer, and the view scrolls to keep that end visible.
				SelectionIndexes_ = new TextSelectionIndexes(Caret_, tp);
				ScrollToPosition(tp.RowIdx, GetMonoIdxFromTextPosition(tp));
			}
		}

		protected override void OnMouseUp(MouseButtonEventArgs e) {
			base.OnMouseUp(e);
			if (isMouseSelecting_ && e.ChangedButton == MouseButton.Left) {
				isMouseSelecting_ = false;
				ReleaseMouseCapture();
			}
		}
		#endregion

		#region protected: helper functions
		protected void Command_CanExecute_IfThisIsReadyAndVisible(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = IsLoaded && IsVisible && mpTextUTF16_ != null;
		}

		/// <summary>
		/// Limits <paramref name="tp"/> to the text and sets the char index and the mono(caret column) index from each other:
		/// fromCharIdx = true: mono index from char index; false: char index from mono index (moving up and down keeps the column).
		/// </summary>
		protected void FixCaretCharIndexes(bool updateMonoIdx, bool fromCharIdx, ref TextPosition tp, ref int monoIdx) {
			if (mpTextUTF16_ == null || mpTextUTF16_.Count < 1) {
				tp = new TextPosition(0, 0);
				if (updateMonoIdx) {
					monoIdx = 0;
				}
				return;
			}
			// The char index is limited by the maximum line length, not by this row's length; with
			// MaxLengthOfOneLine_ 0 it becomes 0.
			int maxCharIdx = Math.Max(0, MaxLengthOfOneLine_ - 1);
			// Example with 5 rows: row 9 becomes 4 and row -2 becomes 0.
			tp = tp.NewRowIndex(Utils.Limit(tp.RowIdx, 0, mpTextUTF16_.Count - 1));
			SHTextRow row = GetSHTextRow(tp.RowIdx);
			int charIdx = fromCharIdx ? tp.CharIdx : (row?.GetTextCharIdxFromCaretMonoIdx(Math.Max(0, monoIdx)) ?? monoIdx);
			tp = tp.NewCharIndex(Utils.Limit(charIdx, 0, maxCharIdx));
			if (updateMonoIdx) {
				monoIdx = row?.GetCaretMonoIdxFromTextCharIdx(tp.CharIdx) ?? tp.CharIdx;
			}
		}

		protected int GetMonoIdxFromTextPosition(TextPosition tp) {
			return GetSHTextRow(tp.RowIdx)?.GetCaretMonoIdxFromTextCharIdx(tp.CharIdx) ?? tp.CharIdx;
		}

		protected int GetTextLengthOnCaretRow() {
			return GetTextLengthOnRow(Caret_.RowIdx);
		}

		protected int GetTextLengthOnRow(int rowIdx) {
			if (mpTextUTF16_ == null || !rowIdx.IsInInterval(0, mpTextUTF16_.Count - 1)) {
				return 0;
			}
			return Utils.GetLine1(mpTextUTF16_[rowIdx], MaxLengthOfOneLine_)?.Length ?? 0;
		}

		/// <summary>Scrolls so that the row and the mono(caret column) index are visible.</summary>
		protected void ScrollToPosition(int rowIdx, int monoIdx) {
			if (mpTextUTF16_ != null && rowIdx.IsInInterval(0, mpTextUTF16_.Count - 1)) {
				double lineHeight = Dimensions.DynamicRungLineHeight;
				// Example: height 200, bar 17, line height 20 gives floor(183 / 20) = 9 lines; row
				// 15 with from 3 lies past 11, so from becomes 7 and row 15 is the last visible
				// line.
				int visibleLines = Math.Max(1, (int)Math.Floor((RenderSize.Height - GetHorizontalBarHeight()) / lineHeight));
				// The start actually rendered is preferred over the requested one, which may not
				// have been drawn yet.
				int from = viewIndexes_.IsValid ? viewIndexes_.from : ViewFromLineIdx_;
				if (rowIdx < from) {
					ViewFromLineIdx_ = rowIdx;
				} else if (rowIdx > from + visibleLines - 1) {
					ViewFromLineIdx_ = rowIdx - visibleLines + 1;
				}
			}

			double charWidth = sizeOfMonoCharacter_.Width;
			// Width left for text after the vertical bar and the program's x offset, which is not
			// scrolled.
			double visibleWidth = RenderSize.Width - GetVerticalBarWidth() - Math.Ceiling(GetProgramXoffset());
			if (charWidth > 0 && visibleWidth > charWidth && monoIdx >= 0) {
				double x = monoIdx * charWidth;
				if (x < sbHorizontal_.Value) {
					sbHorizontal_.Value = x;
				} else if (x + charWidth > sbHorizontal_.Value + visibleWidth) {
					// Maximum is refreshed first so the new value is not cut down by a stale
					// Maximum.
					UpdateScrollBars(RenderSize);
					// Example: char width 8, visible width 400, column 60 gives x 480; 488 exceeds
					// 0 + 400, so the value becomes 88.
					sbHorizontal_.Value = Math.Min(x + charWidth - visibleWidth, sbHorizontal_.Maximum);
				}
			}
			InvalidateVisual();
		}

		protected TextPosition GetTextPositionFromPoint(Point p) {
			double lineHeight = Dimensions.DynamicRungLineHeight;
			int from = viewIndexes_.IsValid ? viewIndexes_.from : 0;
			// Example: line height 20, first line at y 4, click at y 47 gives from + floor(43 /
			// 20) = from + 2.
			int rowIdx = from + (int)Math.Floor((p.Y - verticalOffsetOfRenderLines_) / lineHeight);
			double charWidth = sizeOfMonoCharacter_.Width;
			// Adding the bar value turns screen x into text x; rounding to the nearest gap puts a
			// click past a character's middle after that character.
			int monoIdx = charWidth > 0 ? (int)Math.Round((p.X - Math.Ceiling(GetProgramXoffset()) + sbHorizontal_.Value) / charWidth) : 0;
			TextPosition tp = new TextPosition(rowIdx, 0);
			FixCaretCharIndexes(true, false, ref tp, ref monoIdx);
			return tp;
		}

		/// <summary>Syntax highlighted row: the one on screen, or a new one for a row out of view.</summary>
		protected SHTextRow GetSHTextRow(int rowIdx) {
			if (mpTextUTF16_ == null || !rowIdx.IsInInterval(0, mpTextUTF16_.Count - 1)) {
				return null;
			}
			// Rows on screen reuse their rendered highlighting so the column mapping matches what
			// is shown; other rows are built anew.
			if (viewIndexes_.IsValueInRange(rowIdx) && listSHRows_ != null && rowIdx - viewIndexes_.from < listSHRows_.Count) {
				return listSHRows_[rowIdx - viewIndexes_.from];
			}
			return new SHTextRow(Utils.GetLine1(mpTextUTF16_[rowIdx], MaxLengthOfOneLine_), Dimensions, ColorScheme, Settings);
		}

		protected void UpdateScrollBars(Size renderSize) {
			int count = mpTextUTF16_?.Count ?? 0;
			int visibleLines = Math.Max(1, (int)Math.Floor((renderSize.Height - GetHorizontalBarHeight()) / Dimensions.DynamicRungLineHeight));
			// The vertical bar counts lines, and Maximum leaves a full last page: 50 lines with 9
			// visible give values 0 to 41.
			sbVertical_.Maximum = Math.Max(0, count - visibleLines);
			sbVertical_.ViewportSize = visibleLines;
			sbVertical_.LargeChange = visibleLines;
			sbVertical_.Value = Utils.Limit(viewIndexes_.IsValid ? viewIndexes_.from : 0, 0, (int)sbVertical_.Maximum);

			double visibleWidth = Math.Max(0, renderSize.Width - GetVerticalBarWidth());
			// The horizontal bar counts pixels of the logical text width beyond the visible width,
			// with a small step of one mono character.
			sbHorizontal_.Maximum = Math.Max(0, size_.Width - visibleWidth);
			sbHorizontal_.ViewportSize = visibleWidth;
			sbHorizontal_.LargeChange = Math.Max(1, visibleWidth / 2);
			sbHorizontal_.SmallChange = Math.Max(1, sizeOfMonoCharacter_.Width);
		}
		#endregion
	}
}
