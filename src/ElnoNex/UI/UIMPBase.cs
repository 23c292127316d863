#define STOPWATCH

using static ElnoNex.PLC;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using UTILS;

namespace ElnoNex.UI {

	public class UIMPBase : FrameworkElement {

		public delegate void ErrorListChanged(UIMPBase sender, IReadOnlyList<MPErrorLoger.ErrorLog> errorList);

		public static readonly DependencyProperty ColorScheme_Property;
		public static readonly DependencyProperty Dimensions_Property;
		public static readonly DependencyProperty Settings_Property;

		public static readonly DependencyProperty TogleToRender_Property;
		public static readonly DependencyProperty MPTextUTF16_Property;
		public static readonly DependencyProperty MaxLengthOfOneLine_Property;
		public static readonly DependencyProperty ViewFromLineIdx_Property;
		public static readonly DependencyProperty Caret_Property;
		public static readonly DependencyProperty SelectionIndexes_Property;

		protected IReadOnlyList<string> mpTextUTF16_ = null;
		private List<MPErrorLoger.ErrorLog> listOfOnScreenErrors_ = new List<MPErrorLoger.ErrorLog>();
		public event ErrorListChanged ErrorList_Changed;

		protected List<SHTextRow> listSHRows_ = new List<SHTextRow>();
		protected Range viewIndexes_ = new Range(-1, -2);
		protected Size size_;
		protected Size availableSize_;
		protected Size sizeOfMonoCharacter_;
		protected double verticalOffsetOfRenderLines_ = 0;
		protected int caretMonoCharIdx_ = 0;

		static UIMPBase() {
			MPTextUTF16_Property = DependencyProperty.Register("MPTextUTF16_", typeof(IReadOnlyList<string>), typeof(UIMPBase),
				new FrameworkPropertyMetadata(default(IReadOnlyList<string>), FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
						new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) => {
							UIMPBase t = d as UIMPBase;
							if (t == null) {
								return;
							}
							t.mpTextUTF16_ = e.NewValue as IReadOnlyList<string>;
							t.MPTextUTF16_Updated();
						})));

			MaxLengthOfOneLine_Property = DependencyProperty.Register("MaxLengthOfOneLine_", typeof(int), typeof(UIMPBase),
				new FrameworkPropertyMetadata(250, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
						new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) => {
							UIMPBase t = d as UIMPBase;
							if (t == null) {
								return;
							}
							if ((int)e.NewValue < (int)e.OldValue) {
								t.NewLineMax();
							}
						}), new CoerceValueCallback((DependencyObject d, object newValue) => {
							return Utils.Limit((int)newValue, 1, 510);
						})));

			ViewFromLineIdx_Property = DependencyProperty.Register("ViewFromLineIdx_", typeof(int), typeof(UIMPBase),
				new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure  | FrameworkPropertyMetadataOptions.AffectsRender,
						new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) => {
							UIMPBase t = d as UIMPBase;
							if (t == null) {
								return;
							}
							t.RefreshSHRowsList(t.RenderSize.Height);
						})));

			Caret_Property = DependencyProperty.Register("Caret_", typeof(TextPosition), typeof(UIMPBase),
				new FrameworkPropertyMetadata(new TextPosition(-1, 0), FrameworkPropertyMetadataOptions.AffectsRender));

			SelectionIndexes_Property = DependencyProperty.Register("SelectionIndexes_", typeof(TextSelectionIndexes), typeof(UIMPBase),
							 new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

			Dimensions_Property = UISettingsDP.Dimensions_Property.AddOwner(typeof(UIMPBase),
												new FrameworkPropertyMetadata(UILDimensions.Default,
																			  FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange |
																			  FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault |
																			  FrameworkPropertyMetadataOptions.SubPropertiesDoNotAffectRender,
																			  new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) => {
																				  UIMPBase t = d as UIMPBase;
																				  if (t == null) {
																					  return;
																				  }
																				  t.UpdateFormatedText();
																			  }),
																			  new CoerceValueCallback((DependencyObject d, object newValue) => {
																				  if (!(newValue is UILDimensions)) {
																					  return UILDimensions.Default;
																				  }
																				  return newValue;
																			  })));

			ColorScheme_Property = UISettingsDP.ColorScheme_Property.AddOwner(typeof(UIMPBase),
												new FrameworkPropertyMetadata(UIColorSchemes.Default,
																			  FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits,
																			  new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) => {
																				  UIMPBase t = d as UIMPBase;
																				  if (t == null) {
																					  return;
																				  }
																				  t.ColorSchemeChanged();
																			  }),
																			  new CoerceValueCallback((DependencyObject d, object newValue) => {
																				  if (!(newValue is UIColorScheme)) {
																					  return UIColorSchemes.Default;
																				  }
																				  return newValue;
																			  })));

			Settings_Property = UISettingsDP.Settings_Property.AddOwner(typeof(UIMPBase),
												new FrameworkPropertyMetadata(UILSettings.Default,
																			  FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits,
																			  new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) => {
																				  UIMPBase t = d as UIMPBase;
																				  if (t == null) {
																					  return;
																				  }
																				  t.UpdateFormatedText();
																			  }),
																			  new CoerceValueCallback((DependencyObject d, object newValue) => {
																				  if (!(newValue is UILSettings)) {
																					  return UILSettings.Default;
																				  }
																				  return newValue;
																			  })));
		}

		public UIMPBase():base() {
			this.UseLayoutRounding = true;
			this.SnapsToDevicePixels = true;
		}

		#region public: Dependency properties

		[Description("ColorScheme used by my elements of the window"), Category("ColorScheme")]
		public UIColorScheme ColorScheme { get => (UIColorScheme)GetValue(ColorScheme_Property); set => SetValue(ColorScheme_Property, value); }

		[Description("Side and counted dimensions of blocks, rungs and so on."), Category("Layout")]
		public UILDimensions Dimensions { get => (UILDimensions)GetValue(Dimensions_Property); set => SetValue(Dimensions_Property, value); }

		[Description("UI settings of the ladder and so on"), Category("Settings")]
		public UILSettings Settings { get => (UILSettings)GetValue(Settings_Property); set => SetValue(Settings_Property, value); }

		[Description("MnemonicProgram - lines of program text(utf16)"), Category("MnemonicProgram")]
		public IReadOnlyList<string> MPTextUTF16_ { get => (IReadOnlyList<string>)GetValue(MPTextUTF16_Property); set => SetValue(MPTextUTF16_Property, value); }

		[Description("MnemonicProgram - max length of one line(1-510, default 250(one char utf16 is two 8bit chars))"), Category("MnemonicProgram")]
		public int MaxLengthOfOneLine_ {
			get => (int)GetValue(MaxLengthOfOneLine_Property);
			set => SetValue(MaxLengthOfOneLine_Property, value);
		}


		[Description("MnemonicProgram - view from line with index"), Category("MnemonicProgram")]
		public int ViewFromLineIdx_ {
			get => (int)GetValue(ViewFromLineIdx_Property);
			set => SetValue(ViewFromLineIdx_Property, value);
		}


		[Description("MnemonicProgram - text position of caret"), Category("MnemonicProgram")]
		public TextPosition Caret_ { get => (TextPosition)GetValue(Caret_Property); set => SetValue(Caret_Property, value); }

		[Description("MnemonicProgram - selection indexes of program text(utf16)"), Category("MnemonicProgram")]
		public TextSelectionIndexes SelectionIndexes_ { get => (TextSelectionIndexes)GetValue(SelectionIndexes_Property); set => SetValue(SelectionIndexes_Property, value); }

		#endregion

		#region public: helper functions
		public void SelectAll() {
			if (NoTextRowsOrRenderLines()) {
				return;
			}

			SelectionIndexes_ = new TextSelectionIndexes(new Range(0, mpTextUTF16_.Count - 1), 0, int.MaxValue);
		}

		public void DeselectAll() {
			SelectionIndexes_ = new TextSelectionIndexes(Caret_);
		}

		public string GetNormalizedUTF16TextOfSelection() {
			if (NotSelectedTextRowsValid(MaxLengthOfOneLine_)) {
				return null;
			}

			#region variables

			int rungMaxLength = MaxLengthOfOneLine_;
			Range rows = SelectionIndexes_.Rows_ & new Range(0, mpTextUTF16_.Count - 1);
			int textFrom = Utils.Limit(SelectionIndexes_.TextFrom_, 0, MaxLengthOfOneLine_);
			int textTo = Utils.Limit(SelectionIndexes_.TextTo_, -1, MaxLengthOfOneLine_);

			#endregion

			StringBuilder sb = new StringBuilder((rows.Length + 3) * rungMaxLength); // max possible length(for sure)

			for (int r = rows.from; r <= rows.to; r++) {
				string t = MPEditor.NormalizeTextLine(mpTextUTF16_[r], rungMaxLength);
				if (t == null) {
					t = "";
				}
				if (r == rows.from) {
					if (rows.AreFromAndToEqual) {
						if (textFrom < t.Length) {
							sb.Append(Utils.ExpandWithCharIfNeeded(t, textTo + 1, ' ').Substring(textFrom, textTo - textFrom + 1));
						} else {
							sb.Append(new string(' ', textTo - textFrom + 1));
						}
					} else if (textFrom < t.Length) {
						sb.Append(t.Substring(textFrom));
					}
				} else if (r == rows.to) {
					if (textTo < t.Length) {
						sb.Append(t.Substring(0, textTo + 1));
					} else {
						sb.Append(t);
					}
				} else {
					sb.Append(t);
				}
				if (r != rows.to) {
					sb.AppendLine();
				}
			}
			return sb.ToString();
		}
		#endregion
		#region protected: overrides
		protected override void OnRender(DrawingContext dc) {
			#region stopwatch
#if STOPWATCH
			Stopwatch sw = Stopwatch.StartNew();
#endif
			#endregion
			if (dc == null || listSHRows_ == null) {
				return;
			}

			#region variables
			UIColorScheme cs = ColorScheme;
			UILDimensions dim = Dimensions;
			UILSettings set = Settings;
			TextSelectionIndexes indexes = SelectionIndexes_;
			bool selected = indexes?.IsValid ?? false;
			UpdateSHRowsList(RenderSize.Height);
			double heightOfLine = Dimensions.DynamicRungLineHeight;
			double xOffsetOfRenderLines = Math.Ceiling(GetProgramXoffset());
			double horizontalBarOffset = GetHorizontalBarOffset();
			double horizontalBarHeight = GetHorizontalBarHeight();
			Size allRenderSize = new Size(Math.Max(size_.Width, RenderSize.Width) + GetVerticalBarWidth(),
				Math.Max(size_.Height, RenderSize.Height) + horizontalBarHeight);
			verticalOffsetOfRenderLines_ = viewIndexes_.IsValid && ViewFromLineIdx_ > viewIndexes_.from ? RenderSize.Height - heightOfLine * (listSHRows_.Count + 1) - horizontalBarHeight : 0;
			#endregion

			dc.PushTransform(new TranslateTransform(0, verticalOffsetOfRenderLines_));
			dc.DrawRectangle(cs.BrushBackgroundMain, null, new Rect(new Point(0, 0), allRenderSize));
			#region draw backgroung of selected text area
			int i = 0;
			int idxSHRow = viewIndexes_.from;
			int idxMaxIns = MaxLengthOfOneLine_ - 1;
			foreach (SHTextRow row in listSHRows_) {
				if (row == null) {
					++i;
					++idxSHRow;
					continue;
				}

				dc.PushTransform(new TranslateTransform(xOffsetOfRenderLines, heightOfLine * i));
				if (selected) {
					if (indexes.Rows_.IsValueInRange(idxSHRow)) {
						int monoStart = row.GetCaretMonoIdxFromTextCharIdx(indexes.TextFrom_);
						double x = indexes.Rows_.from == idxSHRow ? monoStart * sizeOfMonoCharacter_.Width : -sizeOfMonoCharacter_.Width;

						int end = Utils.Limit(idxSHRow != indexes.Rows_.to ? row.TextLength - 1 : indexes.TextTo_, -1, idxMaxIns);
						int monoEnd = row.GetCaretMonoIdxFromTextCharIdx(end + 1);

						double width = ((indexes.Rows_.from == idxSHRow ? monoEnd - monoStart : monoEnd)) * sizeOfMonoCharacter_.Width;
						if (indexes.Rows_.from != idxSHRow) {
							width += sizeOfMonoCharacter_.Width;
						}
						if (width > 0) {
							dc.DrawRectangle(cs.BrushBackgroundSelected, null, new Rect(x, 0, width, heightOfLine));
						}
					}
				}
				row.Render(dc, cs.BrushBackgroundError, null);
				dc.Pop();
				++i;
				++idxSHRow;
			}
			#endregion
			#region draw numbers of lines of ladder
			double xOffsetOfText = xOffsetOfRenderLines - 2 * sizeOfMonoCharacter_.Width;
			dc.DrawRectangle(cs.BrushBackgroundLineNumber, null, new Rect(new Point(horizontalBarOffset, 0), new Size(xOffsetOfRenderLines - sizeOfMonoCharacter_.Width, Math.Max(size_.Height, RenderSize.Height))));
			int rowsCount = listSHRows_.Count();
			idxSHRow = viewIndexes_.from;
			for (int r = 0; r < rowsCount; r++) {
				dc.PushTransform(new TranslateTransform(horizontalBarOffset, heightOfLine * r));
				Brush br = idxSHRow == Caret_.RowIdx ? cs.BrushCursor : cs.BrushTextLineNumber;
				++idxSHRow;

				FormattedText ft = SHTextRow.GetFormattedText((idxSHRow).ToString(), br, dim, set);
				ft.TextAlignment = TextAlignment.Right;
				dc.DrawText(ft, new Point(xOffsetOfText, (heightOfLine - ft.Height) / 2));
				dc.Pop();
			}
			#endregion
			dc.Pop();

			#region stopwatch
#if STOPWATCH
			sw.Stop();
#endif
			#endregion
		}

		protected override Size MeasureOverride(Size availableSize) {
			#region stopwatch
#if STOPWATCH
			Stopwatch sw = Stopwatch.StartNew();
#endif
			#endregion

			UpdateSHRowsList(availableSize.Height);
			availableSize_ = availableSize;

			return size_;
		}

		protected Size MeasureLines() {
			if (listSHRows_ == null || listSHRows_.Count < 0) {
				return new Size(0, 0);
			}

			double resY = Dimensions.DynamicRungLineHeight * listSHRows_.Count;
			double resX = ((Math.Max(caretMonoCharIdx_ + 1, MaxLengthOfOneLine_)) + 1) * sizeOfMonoCharacter_.Width; // MaxLengthOfOneLine + 1spacechar
			foreach (SHTextRow line in listSHRows_) {
				if (line == null) {
					continue;
				}

				int spaceCharsCount = line.TextLengthInMonoSpaceCharacters - line.Text_?.Length ?? 0;
				if (spaceCharsCount > 0) {
					double size = ((MaxLengthOfOneLine_ + spaceCharsCount) + 1) * sizeOfMonoCharacter_.Width;
					if (resX < size) {
						resX = size;
					}
				}
			}
			return new Size(Math.Ceiling(resX + GetProgramXoffset()), Math.Ceiling(resY));
		}

		protected void UpdateFormatedText() {
			#region get some variables from ladder element
			UILDimensions dim = Dimensions;
			UIColorScheme cs = ColorScheme;
			UILSettings set = Settings;
			#endregion
			FormattedText ft = SHTextRow.GetFormattedText(("0"), cs.BrushText, dim, set);
			sizeOfMonoCharacter_ = new Size(ft.WidthIncludingTrailingWhitespace, ft.Height);

			foreach (SHTextRow line in listSHRows_) {
				if (line == null) {
					continue;
				}
				line.UpdateFormatedText(dim, cs, set);
			}
		}

		protected void DoSyntaxHighlight() {
			#region stopwatch
#if STOPWATCH 
			Stopwatch sw = Stopwatch.StartNew();
#endif
			#endregion

			UIColorScheme cs = ColorScheme;
			foreach (SHTextRow line in listSHRows_) {
				if (line == null) {
					continue;
				}
				line.DoSyntaxHiglight(cs);
			}

			#region stopwatch
#if STOPWATCH
			sw.Stop();
#endif
			#endregion
		}

		protected virtual void ColorSchemeChanged() { // not only for brushes
			DoSyntaxHighlight();
		}

		protected void NewLineMax() {
			#region some local variables
			UILDimensions dim = Dimensions;
			UIColorScheme cs = ColorScheme;
			UILSettings set = Settings;
			int rungMaxLength = MaxLengthOfOneLine_;
			#endregion

			foreach (SHTextRow line in listSHRows_) {
				if (line == null) {
					continue;
				}
				if (line.Text_?.Length > rungMaxLength) {
					line.NewText(Utils.SubStr(line.Text_, 0, rungMaxLength), dim, cs, set);
				}
			}
		}
		#endregion

		#region protected: helper functions

		protected double GetProgramXoffset() {
			return ((Utils.Limit(Utils.LOG10(mpTextUTF16_?.Count ?? 1), 3, 10)) + 1 + 2 + 1) *
			sizeOfMonoCharacter_.Width;
		}

		protected virtual double GetHorizontalBarOffset() {
			return 0;
		}

		protected virtual double GetHorizontalBarHeight() {
			return 0;
		}

		protected virtual double GetHorizontalBarHeightWithVisibilityCondition() {
			return 0;
		}

		protected virtual double GetVerticalBarWidth() {
			return 0;
		}

		protected bool NoTextRowsOrRenderLines() {
			return mpTextUTF16_ == null || mpTextUTF16_.Count < 0 || listSHRows_ == null || listSHRows_.Count < 1 || !viewIndexes_.IsValid || viewIndexes_.from < 0 || !(viewIndexes_.to < mpTextUTF16_.Count);
		}

		protected bool NotSelectedTextRowsValid(int MaxLengthOfOneLine) {
			if (NoTextRowsOrRenderLines()) {
				return true;
			}

			TextSelectionIndexes indexes = SelectionIndexes_;
			if (indexes.IsValid && (indexes.Rows_.to < mpTextUTF16_.Count)) {
				return indexes.Rows_.AreFromAndToEqual && indexes.TextFrom_ > MaxLengthOfOneLine_;
			}
			return true;
		}

		protected Range GetFullyVisibleTextRows() {
			if (NoTextRowsOrRenderLines()) {
				return new Range(-1, -2);
			}

			#region get available screen size used by color rung editor
			Size avSize = double.IsInfinity(availableSize_.Width) || double.IsInfinity(availableSize_.Height) ? RenderSize : availableSize_;
			#endregion

			Range res = new Range();
			#region get number if completely visible rungs in window
			double horizontalBarHeight = GetHorizontalBarHeightWithVisibilityCondition();
			res.from = (int)Math.Ceiling((-verticalOffsetOfRenderLines_) / Dimensions.DynamicRungLineHeight) + viewIndexes_.from;
			res.to = (int)Math.Floor((avSize.Height + verticalOffsetOfRenderLines_ - horizontalBarHeight) / Dimensions.DynamicRungLineHeight) - 1 + viewIndexes_.from;
			#endregion
			return res &= viewIndexes_;
		}

		protected void RefreshSHRowsList(double renderHeight) {
			if (listSHRows_ == null) {
				listSHRows_ = new List<SHTextRow>();
			}
			#region stopwatch
#if STOPWATCH
			Stopwatch sw = Stopwatch.StartNew();
#endif
			#endregion

			renderHeight -= GetHorizontalBarHeight();
			#region clear everyting and set some default values
			listSHRows_.Clear();
			size_ = new Size(0, 0);
			viewIndexes_ = new Range(-1, -2);
			#endregion
			#region initialize/recalculate values
			viewIndexes_.from = ViewFromLineIdx_;
			int linesToRender = (int)Utils.Limit(Math.Ceiling(renderHeight / Dimensions.DynamicRungLineHeight), 0, int.MaxValue);

			CheckAndFixIndexRange(ref viewIndexes_, mpTextUTF16_?.Count ?? -1, linesToRender);
			if (!viewIndexes_.IsValid) {
				return;
			}
			#endregion

			#region some local variables
			UILDimensions dim = Dimensions;
			UIColorScheme cs = ColorScheme;
			UILSettings set = Settings;
			int rungMaxLength = MaxLengthOfOneLine_;
			#endregion

			#region calculate needed ladder rungs
			for (int r = viewIndexes_.from; r <= viewIndexes_.to; r++) {
				listSHRows_.Add(new SHTextRow(Utils.GetLine1(mpTextUTF16_[r], rungMaxLength), dim, cs, set));
			}
			#endregion

			#region calculate ladder editor logical size
			size_ = MeasureLines();
			#endregion

			#region stopwatch
#if STOPWATCH
			sw.Stop();
#endif
			#endregion
		}

		protected void UpdateSHRowsList(double renderHeight) {
			#region stopwatch
#if STOPWATCH
			Stopwatch sw = Stopwatch.StartNew();
#endif
			#endregion

			if (listSHRows_ == null) {
				listSHRows_ = new List<SHTextRow>();
			}

			renderHeight -= GetHorizontalBarHeight();
			#region some variables
			int linesToRender= (int)Utils.Limit(Math.Ceiling(renderHeight / Dimensions.DynamicRungLineHeight), 0, int.MaxValue);
			Range newIdx = new Range(-1, -2);
			newIdx.from = ViewFromLineIdx_;
			CheckAndFixIndexRange(ref newIdx, mpTextUTF16_?.Count ?? -1, linesToRender);
			Range common = newIdx & viewIndexes_;
			#endregion
			#region check if data is valid
			if (!viewIndexes_.IsValid || !newIdx.IsValid || !common.IsValid) {
				RefreshSHRowsList(renderHeight);
				return;
			}
			if (newIdx == viewIndexes_) {
				return;
			}
			#endregion

			#region some local variables
			UILDimensions dim = Dimensions;
			UIColorScheme cs = ColorScheme;
			UILSettings set = Settings;
			int rungMaxLength = MaxLengthOfOneLine_;
			#endregion

			#region create new rungs list and update size
			List<SHTextRow> newRows = new List<SHTextRow>();

			for (int r = newIdx.from; r < common.from; r++) { // +new
				newRows.Add(new SHTextRow(Utils.GetLine1(mpTextUTF16_[r], rungMaxLength), dim, cs, set));
			}

			newRows.AddRange(listSHRows_.GetRange(common.from - viewIndexes_.from, common.Length)); // common

			for (int r = common.to + 1; r <= newIdx.to; r++) { // +new
				newRows.Add(new SHTextRow(Utils.GetLine1(mpTextUTF16_[r], rungMaxLength), dim, cs, set));
			}

			listSHRows_ = newRows;
			viewIndexes_ = newIdx;
			#endregion

			#region calculate ladder editor logical size
			size_ = MeasureLines();
			#endregion

			#region stopwatch
#if STOPWATCH
			sw.Stop();
#endif
			#endregion
		}

		protected void CheckAndFixIndexRange(ref Range idxView, int MPLinesCount, int RenderLines) {
			#region check and fix wrong data
			if (MPLinesCount < 1 || RenderLines < 1) {
				idxView = new Range(-1, -2);
				return;
			}

			#region fix from and fix if to is out of MPLinesCount
			idxView.from = Utils.Limit(idxView.from, 0, MPLinesCount - 1);
			if ((MPLinesCount - idxView.from) < (RenderLines - 1)) {
				idxView.from = MPLinesCount - RenderLines + 1;
			}
			if (idxView.from < 0) {
				idxView.from = 0;
			}
			idxView.to = idxView.from + RenderLines - 1;
			if (idxView.to > MPLinesCount - 1) {
				idxView.to = MPLinesCount - 1;
			}
			#endregion
			#endregion
		}

		protected static void SyntaxHighlight(FormattedText ft, TokenMaster.TokensInfo<PLC_MPLineToken> tokenInfo, UIColorScheme cs, List<Geometry> higlights, Point pos) {
			if (ft == null || tokenInfo == null || cs == null) {
				return;
			}

			higlights?.Clear();
			// part valid already highlighted(comment)
			ft.SetForegroundBrush(cs.BrushText);

			if (tokenInfo.tokens != null) {
				int opCount = 0;
				int maxOps = -1;
				PLC_Instruction.InsType ins = PLC_Instruction.InsType.invalid;
				bool isLatestOpLong = false;
				foreach (TokenMaster.TokenInfo<PLC_MPLineToken> token in tokenInfo.tokens) {
					if (token.token == null) {
						continue;
					}

					if (token.idxRange.IsValid && token.idxRange.from >= 0) {
						if (token.token.Type_ == PLC_MPLineToken.Type.INS_TYPE) {
							if (opCount != 0) {
								ft.SetForegroundBrush(cs.BrushForegroundError, token.idxRange.from, token.idxRange.Length);
								higlights?.Add(ft.BuildHighlightGeometry(pos, token.idxRange.from, token.idxRange.Length));
							} else {
								ft.SetForegroundBrush(cs.BrushTextIns, token.idxRange.from, token.idxRange.Length);
							}
							if (ins == PLC_Instruction.InsType.invalid) {
								ins = token.token.InsType_;
							}
							if (ins != PLC_Instruction.InsType.invalid && maxOps < 0) {
								maxOps = PLC_Instruction.GetNumOfOperands(ins);
							}
						} else if (token.token.Type_ == PLC_MPLineToken.Type.OPERAND) {
							if (opCount == 0 || opCount > maxOps || ins == PLC_Instruction.InsType.invalid) { // highlight error
								ft.SetForegroundBrush(cs.BrushForegroundError, token.idxRange.from, token.idxRange.Length);
								higlights?.Add(ft.BuildHighlightGeometry(pos, token.idxRange.from, token.idxRange.Length));
							} else {
								bool canBeInvalid1 = PLC_Instruction.ValidateOperand(ins, token.token.Operand_, opCount - 1)
									!= PLC_Instruction.PLCInsRetCode.OK;
								if (ins == PLC_Instruction.InsType.MOV) {
									if (opCount == 1) {
										isLatestOpLong = token.token.Operand_.IsLong_;
									} else if (opCount == 2 && isLatestOpLong) {
										if (!canBeInvalid1) {
											canBeInvalid1 = !token.token.Operand_.IsLong_;
										}
									}
								}

								if (canBeInvalid1) {
									higlights?.Add(ft.BuildHighlightGeometry(pos, token.idxRange.from, token.idxRange.Length));
								}
								ft.SetForegroundBrush(UILC.OpToTextBrush(cs, token.token.Operand_, true), token.idxRange.from, token.idxRange.Length);
							}
						} else {
							higlights?.Add(ft.BuildHighlightGeometry(pos, token.idxRange.from, token.idxRange.Length));
						}
						++opCount;
					}
				}

				if (tokenInfo.idxRangeComment.IsValid && (tokenInfo.idxRangeComment.from >= 2)) {
					ft.SetForegroundBrush(cs.BrushTextBlockComment, tokenInfo.idxRangeComment.from - 2, tokenInfo.idxRangeComment.Length + 2); // highlight comment(just this part) with comment color, +/- 2 far start and end because of CMT
				}
			}
			return;
		}

		protected void MPTextUTF16_Updated() {
			UILDimensions dim = Dimensions;
			UIColorScheme cs = ColorScheme;
			UILSettings set = Settings;
			int MaxLengthOfOneLine = MaxLengthOfOneLine_;

			#region update sh rows
			if (mpTextUTF16_ == null || mpTextUTF16_.Count < 0 || !viewIndexes_.IsValid || viewIndexes_.to >= mpTextUTF16_.Count || viewIndexes_.Length != listSHRows_.Count) {
				RefreshSHRowsList(ActualHeight);
			} else {
				for (int listIdx = 0, mpIdx = viewIndexes_.from; listIdx < listSHRows_.Count && mpIdx <= viewIndexes_.to; listIdx++, mpIdx++) {
					string line = Utils.GetLine1(mpTextUTF16_[mpIdx], MaxLengthOfOneLine);
					if (listSHRows_[listIdx].Text_ != line) {
						listSHRows_[listIdx].NewText(line, dim, cs, set); // updates sizes
					}
				}
			}
			#endregion
			#region update error list and error list event
			if (listOfOnScreenErrors_ == null) {
				listOfOnScreenErrors_ = new List<MPErrorLoger.ErrorLog>();
			}
			listOfOnScreenErrors_.Clear();

			PLC_MnemonicProgram mp = PLC_MnemonicProgram.CompileFromUTF16TextLines(mpTextUTF16_, null);
			if (mp?.HasErrors == true) {

				listOfOnScreenErrors_.AddRange(mp.ErrorList_);
			}
			ErrorList_Changed?.Invoke(this, listOfOnScreenErrors_); // for add error mark in scroll bar, or whatever...
			#endregion
		}
		#endregion

		protected internal class SHTextRow {
			protected string text_;
			protected TokenMaster.TokensInfo<PLC_MPLineToken> tokenInfo_;
			protected FormattedText ft_;
			protected List<Geometry> higlights_ = new List<Geometry>();
			protected double withOfOneMonoChar_ = 10;
			UILDimensions dim_;
			UIColorScheme cs_;
			UILSettings set_;

			public SHTextRow(string normalizedText, UILDimensions dim, UIColorScheme cs, UILSettings set)
				: base() {
				NewText(normalizedText, dim, cs, set);
			}

			public static FormattedText GetFormattedText(string text, Brush b, UILDimensions dim, UILSettings set) {
				return new FormattedText(
						text,
						System.Globalization.CultureInfo.CurrentCulture,
						FlowDirection.LeftToRight,
						set.FontMonoTypeface_,
						dim.FontSizeMnemonicProgramEditor,
						b,
						null,
						TextFormattingMode.Display) {
					TextAlignment = TextAlignment.Left,
					MaxLineCount = 1
				};
			}

			public string Text_ { get => text_; }
			public Size Size_ { get; protected set; } = new Size();
			public int TextLengthInMonoSpaceCharacters { get => (text_ != null) ? (int)Math.Ceiling(Size_.Width / withOfOneMonoChar_) : 0; }
			public int TextLength { get => text_?.Length ?? 0; }

			public void NewText(string normalizedText, UILDimensions dim, UIColorScheme cs, UILSettings set) {
				text_ = normalizedText;
				tokenInfo_ = TokenMaster.Tokenizer<PLC_MPLineToken>.GetTokensAndIdxInfo(text_, new Func<string, PLC_MPLineToken>((str) => { return new PLC_MPLineToken(str, false); }));
				UpdateFormatedText(dim, cs, set);
			}

			public void UpdateFormatedText(UILDimensions dim, UIColorScheme cs, UILSettings set) {
				if (dim == null) {
					throw new ArgumentNullException("dim", "UILDimensions can not be null!");
				}
				if (cs == null) {
					throw new ArgumentNullException("cs", "UILColorScheme can not be null!");
				}
				if (set == null) {
					throw new ArgumentNullException("set", "UILSettings can not be null!");
				}
				dim_ = dim;
				cs_ = cs;
				set_ = set;

				FormattedText monoForMonoSpaceSize = GetFormattedText(("0"), cs_.BrushText, dim_, set_);
				withOfOneMonoChar_ = monoForMonoSpaceSize.WidthIncludingTrailingWhitespace;

				if (text_ == null) {
					ft_ = null;
					Size_ = new Size(0, dim.DynamicRungLineHeight);
					return;
				}
				ft_ = GetFormattedText(text_, cs_.BrushText, dim_, set_);
				Size_ = new Size(ft_.WidthIncludingTrailingWhitespace, ft_.Height);
				DoSyntaxHiglight(cs_);
			}

			public void DoSyntaxHiglight(UIColorScheme cs) {
				if (cs != null) {
					cs_ = cs;
				}
				SyntaxHighlight(ft_, tokenInfo_, cs_, higlights_, new Point(0, 0));
			}

			public void Render(DrawingContext dc, Brush brushHighlight, Pen penHighlight) {
				if (dc == null || ft_ == null) {
					return;
				}

				double deltaY = (dim_.DynamicRungLineHeight - ft_.Height) / 2;
				dc.PushTransform(new TranslateTransform(0, deltaY));

				if (higlights_?.Count > 0) {
					dc.PushTransform(new TranslateTransform(0, ft_.Height / 4));
					dc.PushTransform(new ScaleTransform(1, 0.5));
					foreach (Geometry g in higlights_) {
						if (g != null) {
							dc.DrawGeometry(brushHighlight, penHighlight, g);
						}
					}
					dc.Pop();
					dc.Pop();
				}

				dc.DrawText(ft_, new Point(0, 0));
				dc.Pop();
			}

			public int TryGetIdxAndExactStartOfCharFromX(ref double x, bool goFront) {
				string t = ft_?.Text;
				double fontSize = dim_.FontSizeMnemonicProgramEditor;

				double start = 0;
				if (!string.IsNullOrEmpty(t)) {
					if (Utils.IsInInterval(x, 0, Size_.Width)) {
						// find idx and process x
						for (int i = 0; i < t.Length; i++) {
							double currWith = GetFormattedText(t[i].ToString(), cs_.BrushText, dim_, set_).WidthIncludingTrailingWhitespace;
							double end = start + currWith;

							if (x >= start && x <= end) {
								if (!goFront) {
									x = end;
									return i + 1;
								} else {
									x = x != end ? start : end;
									if (x == end) {
										return i + 1;
									}
									return i;
								}
							}
							start = end;
						}
					}
				}

				// out of rows ft size
				int monoIdx = (int)(x / withOfOneMonoChar_);
				int res = goFront ? monoIdx : monoIdx + 1;
				x = res * withOfOneMonoChar_;
				return TextLength + (int)Math.Ceiling((x - Size_.Width) / withOfOneMonoChar_);
			}

			#region mono/text ¶⇔¶¶¶ 
			public int GetTextCharIdxFromCaretMonoIdx(int monoIdx) {
				double x = monoIdx * withOfOneMonoChar_;
				return TryGetIdxAndExactStartOfCharFromX(ref x, true);
			}

			public int GetCaretMonoIdxFromTextCharIdx(int charIdx) {
				if (ft_ == null || charIdx <= 0) {
					return charIdx;
				}
				if (text_ == null) {
					return charIdx;
				} else if (charIdx < text_.Length) {

					return (int)Math.Ceiling((GetFormattedText(text_.Substring(0, charIdx), cs_.BrushText, dim_, set_).WidthIncludingTrailingWhitespace) / withOfOneMonoChar_);
				} else {
					return charIdx - text_.Length + TextLengthInMonoSpaceCharacters;
				}
			}
			#endregion
		}
	}
}
