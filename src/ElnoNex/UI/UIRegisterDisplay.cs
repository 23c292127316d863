/*
 * Draws a two-column grid of PLC registers for one operand type. The left column holds one 16-bit
 * register per row. The right column sits half a row lower, and each of its entries joins 16-bit
 * rows i and i+1 into one 32-bit value. NewViewRange builds the register arrays and the layout,
 * NewPLCData fills in the values, and OnRender paints both from the same fields. Mouse hover
 * highlights a register, a left click opens a modal value editor, and a right click cycles the
 * register's view format. All of this state is guarded by one static lock shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using UTILS;

namespace ElnoNex.UI
{
	public class UIRegisterDisplay : UIDisplayElement
	{
		/// <summary>
		/// Changing the operand type keeps the current starting row and row count and rebuilds the
		/// register arrays for the new type through NewViewRange.
		/// </summary>
		public static readonly DependencyProperty RequestedOpTypeProperty = DependencyProperty.Register(
			"RequestedOpType", typeof(PLC_Operand.OpType), typeof(UIRegisterDisplay),
			new FrameworkPropertyMetadata(PLC_Operand.OpType.NOP,
				FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange
				| FrameworkPropertyMetadataOptions.AffectsRender,
				new PropertyChangedCallback((d, e) =>
				{
					UIRegisterDisplay uiElLL = d as UIRegisterDisplay;
					if (uiElLL != null)
					{
						int usFrom = uiElLL.FromRowIndex;
						uiElLL.NewViewRange(new UTILS.Range(usFrom, usFrom + uiElLL.NumberOfRows - 1));
					}
				}))
		);
		/// <summary>
		/// Coercion never stores DEFAULT: setting DEFAULT clears every per-operand format chosen by
		/// right click, in all instances, and stores DECIMAL instead.
		/// </summary>
		public static readonly DependencyProperty DefaultViewFormatProperty = DependencyProperty.Register(
			"DefaultViewFormat", typeof(ViewFormat), typeof(UIRegisterDisplay),
			new FrameworkPropertyMetadata(ViewFormat.DECIMAL, FrameworkPropertyMetadataOptions.AffectsRender,
				null, new CoerceValueCallback((d, o) => {
					UIRegisterDisplay uiReg = d as UIRegisterDisplay;
					if (uiReg == null) return o;
					ViewFormat vieFo = (ViewFormat)o;
					if (vieFo == ViewFormat.DEFAULT)
					{
						uiReg.SetDefaultFormat_LOCK();
						return ViewFormat.DECIMAL;
					}
					else return vieFo;
				})));

		[System.ComponentModel.Description("Requested Operand Type"), System.ComponentModel.Category("RegisterDataDisplay")]
		public PLC_Operand.OpType RequestedOpType
		{
			get { return (PLC_Operand.OpType)GetValue(RequestedOpTypeProperty); }
			set { SetValue(RequestedOpTypeProperty, value); }
		}
		[System.ComponentModel.Description("Default View Format (ViewFormat.DECIMAL)"), System.ComponentModel.Category("RegisterDataDisplay")]
		public ViewFormat DefaultViewFormat
		{
			get { return (ViewFormat)GetValue(DefaultViewFormatProperty); }
			set { SetValue(DefaultViewFormatProperty, value); }
		}

		/// <summary>
		/// Static, so one lock serialises rendering, data updates and mouse handling across every
		/// instance and also guards the shared format dictionary; methods named _noLock do not take
		/// it themselves.
		/// </summary>
		protected static readonly object padlock_ = new object();
        /// <summary>
        /// Per-operand view formats chosen by right click, keyed by operand and shared by all
        /// instances, so a change shows wherever that operand is displayed.
        /// </summary>
        private static Dictionary<PLC_Operand, ViewFormat> dictViewFormatUser_ = new Dictionary<PLC_Operand, ViewFormat>() ;
		/// <summary>
		/// Immutable snapshot of one operand plus the display flags derived from it when it is
		/// built.
		/// </summary>
		public class Register
		{
			public string Name { get; }
			public PLC_Operand Operand { get; }
			public bool IsEnabled { get; }
			public bool IsInactive { get; }
			public bool IsValidForWrite { get; }
			public bool IsShowLock { get; }

			/// <summary>
			/// Flags derive in order: IsEnabled needs the caller's flag and a readable operand,
			/// IsInactive follows from not enabled or the caller's flag, and IsShowLock from not
			/// writable or inactive. A null operand therefore gives disabled, inactive, locked and
			/// a null Name.
			/// </summary>
			public Register(PLC_Operand operand, bool isEnabled, bool isInactive)
			{
				Operand = operand;
				this.IsValidForWrite = operand?.IsValidForWrite() ?? false;
				bool isValidForRead = operand?.IsValidForRead() ?? false;
				IsEnabled = isEnabled && isValidForRead;
				IsInactive = !IsEnabled || isInactive;
				IsShowLock = !IsValidForWrite || IsInactive;
				this.Name = Operand?.ToString();
			}
			/// <summary>
			/// Only IsEnabled and Operand are compared, so two registers for the same operand that
			/// differ only in the isInactive argument count as equal.
			/// </summary>
			public override bool Equals(object obj)
			{
				Register r = obj as Register;
				if (r == null) return false;
				return this.IsEnabled == r.IsEnabled && PLC_Operand.Equals(this.Operand, r.Operand);
			}
			public bool Equals(Register rd)
			{
				if (rd == null) return false;
				return this.IsEnabled == rd.IsEnabled && PLC_Operand.Equals(this.Operand, rd.Operand);
			}
			public override int GetHashCode()
			{
				// XOR with -1 flips every bit for disabled registers; a null operand uses a fixed
				// seed, and the hash uses the same two members as Equals, keeping them consistent.
				return (this.Operand?.GetHashCode() ?? 13561) ^ (this.IsEnabled ? 0 : -1);
			}
		}

		/// <summary>
		/// Holds one entry per row (length ndRows_); entry i of aRegs32_ spans 16-bit rows i and
		/// i+1, so that array is one shorter.
		/// </summary>
		protected Register[] aRegs16_ = null;
		protected Register[] aRegs32_ = null;
		/// <summary>
		/// Values parallel to aRegs16_; null until NewPLCData delivers an array whose length
		/// matches ndRows_.
		/// </summary>
		protected ushort?[] aReg16Values_ = null;
		/// <summary>
		/// References to the arrays last drawn, which NewPLCData compares against to skip redraws
		/// when nothing changed.
		/// </summary>
		protected ushort?[] aReg16ValuesRendered_ = null;
		/// <summary>
		/// Bit states, filled only for type C.
		/// </summary>
		protected PLCData.BitState[] aBitValues_ = null;
		protected PLCData.BitState[] aBitValuesRendered_ = null;
		protected int ndRows_ = 0;
		protected Size size_ = new Size(0, 0);
		/// <summary>
		/// The clipped row range the register arrays were built from.
		/// </summary>
		protected UTILS.Range? rAcceptMBRegs_ = null;
		protected bool isPLCError_ = false;

		/// <summary>
		/// Vertical padding added above and below the text in each row.
		/// </summary>
		protected const int padH_ = 1;
		/// <summary>
		/// Layout metrics below are recomputed by SetSize_NoLock from the font and grid thickness.
		/// </summary>
		protected int gridLineThick_ = 1;
		protected int colHeadWidth_ = 0;
		protected int colData16Width_ = 0;
		protected int colData32Width_ = 0;
		protected int charWidth_ = 10;
		protected int widthHD16_ = 0;
		protected int rowHeight_ = 0;
		protected int row32YOffset_ = 0;
		/// <summary>
		/// -1 and a null mouseOverOPText_ mean no register is hovered.
		/// </summary>
		protected int idxMouseOverRow_ = -1;
		protected string mouseOverOPText_ = null;
		protected bool isMouseOver32BitReg_;

		public UIRegisterDisplay() : base()
		{
		}

		/// <summary>
		/// Paints backgrounds, then each row's name, value, lock icon and bit indicator, then the
		/// grid and hover outlines, and finally records which value arrays were drawn.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			lock (padlock_)
			{
				UIColorScheme colors = this.ColorScheme;
				UILDimensions dims = this.Dimensions;
				UILSettings setting = this.Settings;
				ViewFormat defViewForm = this.DefaultViewFormat;
				// Arrays can be out of step with ndRows_, since NewViewRange nulls the values
				// until the next data update, so each one is used only when its length matches.
				bool hasRegs16 = this.aRegs16_ != null && this.aRegs16_.Length == this.ndRows_;
				bool hasRegs32 = this.aRegs32_ != null && this.aRegs32_.Length == this.ndRows_ - 1;
				bool hasVals = this.aReg16Values_ != null && this.aReg16Values_.Length == this.ndRows_;
				// The 32-bit value reads element i+1, so at least two values are needed.
				bool hasReg16ValsFull = hasVals && this.aReg16Values_.Length > 1;
				bool hasBitVals = this.aBitValues_ != null && this.aBitValues_.Length == this.ndRows_;

				base.OnRender(dc);

				// size_ is zero when there are no rows; only the background is filled.
				if (this.size_.Height <= 0 || this.size_.Width <= 0)
				{
					dc.DrawRectangle(colors.BrushBackgroundMain, null, new Rect(this.DesiredSize));
					return;
				}

				Brush brOpText16 = colors.BrushTextRegister16, brOpText32 = colors.BrushTextRegister32;
				Brush brOpTextOff = colors.BrushTextInactive;
				// The whole data area turns to the error colour when the last PLC data was missing
				// or carried an error code.
				Brush brBgOpData = isPLCError_ ? colors.BrushBackgroundError : colors.BrushBackgroundRungAndData;
				Brush brNumText16 = colors.BrushTextNumber, brNumText32 = colors.BrushTextNumber32;
				Brush brNumTextOff = colors.BrushBackgroundInactive, brBgAll = colors.BrushBackgroundMain;
				Brush brCursor = colors.BrushCursor;
				Pen penGrid = new Pen(colors.BrushGridLine, this.gridLineThick_);
				if (penGrid.CanFreeze) penGrid.Freeze();
				Size drawSize = size_;
				int widthToRig = (int)drawSize.Width;

				dc.DrawRectangle(brBgAll, null, new Rect(new Point(0, 0), drawSize));
				// vertical wires
				int wirLeft = this.colHeadWidth_ + this.gridLineThick_, tX1L16 = this.charWidth_ + this.gridLineThick_,
					widthData32 = widthToRig - this.widthHD16_,
					rigAlig16 = this.widthHD16_ - this.charWidth_ * 2 / 3,
					leftOverData32 = this.widthHD16_ + this.charWidth_ + this.gridLineThick_,
					rigAlig32V = widthToRig - this.charWidth_ * 2 / 3;
				int tY1L16 = this.gridLineThick_ + padH_,
					tY1L32 = tY1L16 + this.row32YOffset_, rowShift = this.row32YOffset_;
				// Bit indicator geometry, for example with rowHeight_ 20: rowShift 10 and wirTop 5
				// centre a 10-unit OFF square, while wirTop2 12 (60%, rounded up), wirRad 4 and
				// wirYOff 4 centre a 12-unit rounded ON square.
				int wirTop = (this.rowHeight_ - rowShift + 1) / 2, lev16 = wirLeft + wirTop;
				int wirTop2 = (this.rowHeight_ * 6 + 9) / 10,
					wirRad = (wirTop2 * 3 + 9) / 10,
					wirYOff = (this.rowHeight_ - wirTop2 + 1) / 2,
					wirXOff = wirLeft + wirYOff;

				// The separate data background is painted only when it differs from the main
				// background.
				if (brBgOpData != colors.BrushBackgroundMain)
				{
					dc.DrawRectangle(brBgOpData, null, new Rect((double)wirLeft, 0, this.colData16Width_ + this.gridLineThick_, drawSize.Height));
					if (hasRegs32) dc.DrawRectangle(brBgOpData, null, new Rect(this.widthHD16_ + this.colHeadWidth_, this.row32YOffset_ - this.gridLineThick_,
							this.colData32Width_ + this.gridLineThick_, drawSize.Height - this.rowHeight_));
				}
				// registers
				if (hasRegs16)
				{
					// Both text baselines advance one row per pass; the 32-bit baseline stays half
					// a row lower.
					for (int i = 0; i < this.ndRows_; ++i, tY1L16 += this.rowHeight_, tY1L32 += this.rowHeight_)
					{
						// A row is also highlighted when the hovered 32-bit register starts on the
						// previous row, because that register covers this row too.
						bool isMOver = i == this.idxMouseOverRow_ || (this.isMouseOver32BitReg_ && i == this.idxMouseOverRow_ + 1);
						Register reg16 = this.aRegs16_[i];
						if (reg16 != null)
						{
							if (!reg16.IsEnabled)
							{
								dc.DrawRectangle(brNumTextOff, null, new Rect(0, i * rowHeight_, this.widthHD16_, this.rowHeight_));
							}
							if (!string.IsNullOrWhiteSpace(reg16.Name))
							{
								Brush regNameBr = reg16.IsEnabled ? (isMOver ? brCursor : brOpText16) : brOpTextOff;
								FormattedText FTregName =
									UIBaseElement.GetFormattedText(reg16.Name, TextAlignment.Left, regNameBr, dims, setting);
								dc.DrawText(FTregName, new Point(tX1L16, tY1L16));
							}
							// A value is drawn only for enabled registers that have one; a missing
							// value leaves the cell blank.
							if (hasVals && reg16.IsEnabled && this.aReg16Values_[i].HasValue)
							{
								Brush brushDev = reg16.IsEnabled ? brNumText16 : brOpTextOff;
								FormattedText FTregVal =
									UIBaseElement.GetFormattedText(
										PLC_Operand.GetFromatedValueString(reg16.Operand, this.aReg16Values_[i].Value,
											defViewForm, false, dictViewFormatUser_),
										TextAlignment.Right, brushDev, dims, setting);
								dc.DrawText(FTregVal, new Point(rigAlig16, tY1L16));
							}
							if(IsEditingEnabled && reg16.IsShowLock)
							{
								dc.PushTransform(new TranslateTransform(2 * gridLineThick_, tY1L16));
								dc.DrawGeometry(colors.BrushLock, null, gLockSmall_);
								dc.Pop();
							}
							// ON draws a filled rounded square and OFF a small wire-coloured
							// square; any other state draws nothing.
							if (hasBitVals)
							{
								if (this.aBitValues_[i] == PLCData.BitState.ON)
								{
									Geometry g = new RectangleGeometry(
										new Rect(wirXOff, wirYOff, wirTop2, wirTop2), wirRad, wirRad);
									if (g.CanFreeze) g.Freeze();
									dc.DrawGeometry(colors.BrushItemON, null, g);
								}
								else if (this.aBitValues_[i] == PLCData.BitState.OFF)
								{
									dc.DrawRectangle(colors.BrushWire, null, new Rect(lev16, wirTop, rowShift, rowShift));
								}
								wirTop += this.rowHeight_;
								wirYOff += this.rowHeight_;
							}
							// The 32-bit register of the same index is drawn in this pass, half a
							// row lower in the right column.
							if (hasRegs32 && i < this.aRegs32_.Length)
							{
								Register reg32 = this.aRegs32_[i];
								if (reg32 != null)
								{
									if (reg32.IsInactive || !reg32.IsEnabled)
									{
										dc.DrawRectangle(brNumTextOff, null,
											new Rect(this.widthHD16_, i * rowHeight_ + this.row32YOffset_, widthData32, this.rowHeight_));
										// Disabled 32-bit registers get only the shaded
										// background; continue skips the rest of this pass, and
										// the loop's increments still run.
										if (!reg32.IsEnabled) continue;
									}
									if (!string.IsNullOrWhiteSpace(reg32.Name))
									{
										Brush brText32 = reg32.IsInactive ? brOpTextOff :
											this.isMouseOver32BitReg_ && i == this.idxMouseOverRow_ ? brCursor : brOpText32;
										FormattedText FTregName32 =
											UIBaseElement.GetFormattedText(reg32.Name, TextAlignment.Left, brText32, dims, setting);
										dc.DrawText(FTregName32, new Point(tX1L16 + this.widthHD16_, tY1L32));
									}
									if (hasReg16ValsFull && this.aReg16Values_[i].HasValue
										&& this.aReg16Values_[i + 1].HasValue)
									{
										// Row i is the low word and row i+1 the high word. For
										// example, 0x0001 and 0x0002 give 0x00020001 = 131073, and
										// a high word of 0x8000 or more lands in the int sign bit,
										// giving a negative value.
										int val32 = this.aReg16Values_[i].Value | (this.aReg16Values_[i + 1].Value << 16);
										Brush brushDev = reg32.IsInactive ? brOpTextOff : brNumText32;
										FormattedText FTregVal32 =
											UIBaseElement.GetFormattedText(
												PLC_Operand.GetFromatedValueString(reg32.Operand, val32,
													defViewForm, false, dictViewFormatUser_),
												TextAlignment.Right, brushDev, dims, setting,
												rigAlig32V - this.widthHD16_ - this.colHeadWidth_);
										dc.DrawText(FTregVal32, new Point(rigAlig32V, tY1L32));
									}
									if (IsEditingEnabled && reg32.IsShowLock)
									{
										dc.PushTransform(new TranslateTransform(leftOverData32 - charWidth_ + gridLineThick_, tY1L32));
										dc.DrawGeometry(colors.BrushLock, null, gLockSmall_);
										dc.Pop();
									}
								}
							}
						}
					}
				}

				// draw grid
				tY1L16 = this.gridLineThick_;
				// ndRows_ + 1 horizontal lines bound the rows of the left column.
				for (int i = 0; i <= this.ndRows_; ++i, tY1L16 += this.rowHeight_)
				{
					dc.DrawLine(penGrid, new Point(0, tY1L16), new Point(this.widthHD16_, tY1L16));
				}
				if (hasRegs32)
				{
					tY1L32 = this.row32YOffset_;
					// The right column's lines start half a row down, so ndRows_ lines bound its
					// ndRows_ - 1 rows.
					for (int i = 0; i < this.ndRows_; ++i, tY1L32 += this.rowHeight_)
					{
						dc.DrawLine(penGrid, new Point(this.widthHD16_, tY1L32), new Point(drawSize.Width, tY1L32));
					}
				}
				// These are the vertical lines at the left edge, after the name column, and at the
				// right edge of the 16-bit section.
				dc.DrawLine(penGrid, new Point(this.gridLineThick_, 0), new Point(this.gridLineThick_, drawSize.Height));
				dc.DrawLine(penGrid, new Point(this.colHeadWidth_ + this.gridLineThick_, 0), new Point(this.colHeadWidth_ + this.gridLineThick_, drawSize.Height));
				dc.DrawLine(penGrid, new Point(this.widthHD16_, 0), new Point(this.widthHD16_, drawSize.Height));
				if (hasRegs32)
				{
					dc.DrawLine(penGrid, new Point(this.widthHD16_ + this.colHeadWidth_, this.row32YOffset_), new Point(this.widthHD16_ + this.colHeadWidth_, drawSize.Height - this.row32YOffset_ - this.gridLineThick_));
					dc.DrawLine(penGrid, new Point(drawSize.Width, this.row32YOffset_), new Point(drawSize.Width, drawSize.Height - this.row32YOffset_ - this.gridLineThick_));
				}
				// Outlines the hovered value cell; a 32-bit hover outlines both underlying 16-bit
				// cells as well as the 32-bit cell.
				if (!string.IsNullOrEmpty(this.mouseOverOPText_))
				{
					Pen penCursor = new Pen(brCursor, this.gridLineThick_);
					if (penCursor.CanFreeze) penCursor.Freeze();
					dc.DrawRectangle(null, penCursor, new Rect(wirLeft,
						this.rowHeight_ * this.idxMouseOverRow_ + this.gridLineThick_,
						this.colData16Width_ + 2 * this.gridLineThick_, this.rowHeight_));
					if (this.isMouseOver32BitReg_)
					{
						dc.DrawRectangle(null, penCursor, new Rect(wirLeft,
							this.rowHeight_ * (this.idxMouseOverRow_ + 1) + this.gridLineThick_,
							this.colData16Width_ + 2 * this.gridLineThick_, this.rowHeight_));
						dc.DrawRectangle(null, penCursor, new Rect(this.widthHD16_ + this.colHeadWidth_,
							this.row32YOffset_ + this.rowHeight_ * this.idxMouseOverRow_,
							this.colData32Width_ + 2 * this.gridLineThick_, this.rowHeight_));
					}
				}

				// Stored by reference so NewPLCData can tell whether newer values differ from what
				// is on screen.
				aReg16ValuesRendered_ = aReg16Values_;
				aBitValuesRendered_ = aBitValues_;
			}
		}

		/// <summary>
		/// Returns the size precomputed by SetSize_NoLock whatever space is offered.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			lock(padlock_)
			{
				return this.size_;
			}
		}

		/// <summary>
		/// The hover event is raised only when the hover changed. On a clear, the row index is -1
		/// and the address stays -1; on a 32-bit hover, the address of the 16-bit register on the
		/// same row is sent.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			Point locCurs = e.GetPosition(this);
			PLC_Operand.OpType opType = PLC_Operand.OpType.invalid;
			int prgrmAddr = -1;
            
			lock (padlock_)
			{
				if (UpdateMouseOverOPfromPoint_noLock(locCurs))
				{
					opType = RequestedOpType;
					if (idxMouseOverRow_.IsInInterval(0, (aRegs16_?.Length ?? 0) - 1))
					{
						prgrmAddr = aRegs16_[idxMouseOverRow_]?.Operand?.Value_ ?? -1;
					}
				}
			}
			// The event is raised after the lock is released, and only for operand types within
			// the N..TM enum range.
			if (opType.IsInInterval(PLC_Operand.OpType.N, PLC_Operand.OpType.TM))
			RaiseOPMouseOverEvent(opType, prgrmAddr, isMouseOver32BitReg_);

		}

		/// <summary>
		/// Leaving the control clears the hover and, when something had been hovered, reports
		/// address -1.
		/// </summary>
		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
            PLC_Operand.OpType opType = PLC_Operand.OpType.invalid;
            lock (padlock_)
			{
				if (ClearMouseOverOP_noLock()) opType = RequestedOpType;
			}
			if (opType.IsInInterval(PLC_Operand.OpType.N, PLC_Operand.OpType.TM))
			RaiseOPMouseOverEvent(opType, -1, isMouseOver32BitReg_);
		}

		/// <summary>
		/// The hover is recomputed from the click point so a click without a prior move still
		/// selects a register.
		/// </summary>
		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			Point locCursor = e.GetPosition(this);
			RequestForNewDataValue rfndv = null;
			lock (padlock_)
			{
				UpdateMouseOverOPfromPoint_noLock(locCursor);
				// The upper bound is the last valid index of the array about to be used: Length-1
				// for 16-bit rows and Length-2 for aRegs32_. A null aRegs16_ yields -1, so nothing
				// matches.
				if (idxMouseOverRow_.IsInInterval(0, (aRegs16_?.Length -
					(isMouseOver32BitReg_ ? 2 : 1)) ?? -1))
				{
					// TryEditValue shows a modal dialog, so the lock stays held until the dialog
					// closes.
					rfndv = TryEditValue(isMouseOver32BitReg_ ?
						aRegs32_[idxMouseOverRow_] : aRegs16_[idxMouseOverRow_]);
				}
			}
			// The change request is raised outside the lock, only when the dialog returned a
			// value.
			if (rfndv?.Operand != null)
			{
				RaiseRequestToChangeOpDataEvent(rfndv);
			}
			base.OnPreviewMouseLeftButtonDown(e);
		}

		/// <summary>
		/// Cycles the hovered operand's view format and stores it in the shared dictionary, so
		/// every instance showing that operand changes.
		/// </summary>
		protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
		{
			Point locCursor = e.GetPosition(this);
			lock (padlock_)
			{
				UpdateMouseOverOPfromPoint_noLock(locCursor);
				if (idxMouseOverRow_.IsInInterval(0, (aRegs16_?.Length -
					(isMouseOver32BitReg_ ? 2 : 1)) ?? -1))
				{
					PLC_Operand reg = isMouseOver32BitReg_ ?
						aRegs32_[idxMouseOverRow_]?.Operand : aRegs16_[idxMouseOverRow_]?.Operand;
					// Asking without the user dictionary gives the operand's own format, which
					// shows whether SPECIAL is available to it.
					ViewFormat vFmt = PLC_Operand.GetViewFormatForOp(reg, null);
					bool hasSp = vFmt == ViewFormat.SPECIAL;
					vFmt = PLC_Operand.GetViewFormatForOp(reg, dictViewFormatUser_);
					if (vFmt == ViewFormat.DEFAULT)
					{
						vFmt = this.DefaultViewFormat;
					}
					// Steps to the next format and wraps back to DECIMAL once past value 4, or
					// past 5 when the operand has a SPECIAL format.
					vFmt += 1;
					if (vFmt.IsNotInInterval(ViewFormat.DECIMAL, (ViewFormat)(hasSp ? 5 : 4)))
						vFmt = ViewFormat.DECIMAL;
					dictViewFormatUser_[reg] = vFmt;
				}
			}
			this.InvalidateVisual();
			base.OnPreviewMouseLeftButtonDown(e);
		}

		/// <summary>
		/// Builds the register arrays for the requested rows, clipped to the operand type's address
		/// space, and swaps them in under the lock.
		/// </summary>
		protected override void NewViewRange(UTILS.Range newViewRange)
		{
			bool reMeasure = false;
			PLC_Operand.OpType optType = this.RequestedOpType;
			// Register counts per type; any other type gives 0..-1, which leaves no rows. TM's 148
			// indices cover addresses 0..99 and, after FillRegs_noLock's remap, 900 onward.
			int totalNOp = optType == PLC_Operand.OpType.DM ? 2000 :
				optType == PLC_Operand.OpType.CM ? 10 :
				optType == PLC_Operand.OpType.C ? 100 :
				optType == PLC_Operand.OpType.TM ? 148 : -1;
			UTILS.Range rNewNorm = (new UTILS.Range(0, totalNOp) & newViewRange);
			UTILS.Range? rAccReg = null;
			Register[] aNewReg16 = null;
			Register[] aNewReg32 = null;
			int noRows = rNewNorm.Length;
			if (noRows > 0)
			{
				rAccReg = rNewNorm;
				aNewReg16 = new Register[noRows];
				FillRegs_noLock(optType, aNewReg16, rNewNorm.from, false);
				// Type C and single-row views get no 32-bit column.
				if (noRows > 1 && optType != PLC_Operand.OpType.C)
				{
					aNewReg32 = new Register[noRows - 1];
					FillRegs_noLock(optType, aNewReg32, rNewNorm.from, true);
				}
			}
			// The arrays are built before taking the lock; the swap also drops the stale values so
			// OnRender shows none until new data arrives.
			lock (padlock_)
			{
				this.ndRows_ = noRows;
				this.aRegs16_ = aNewReg16;
				this.aRegs32_ = aNewReg32;
				this.aReg16Values_ = null;
				this.rAcceptMBRegs_ = rAccReg;
				this.MonitorPLCData = null; // to prompt rendering
				Size prevSize = this.size_;
				this.SetSize_NoLock();
				// A new measure pass is requested only when the computed size actually changed.
				reMeasure = !prevSize.Equals(this.size_);
			}
			if (reMeasure)
			{
				this.InvalidateMeasure();
			}
		}

		/// <summary>
		/// Reads one value per 16-bit register (plus bit states for type C) outside the lock, then
		/// publishes them under the lock.
		/// </summary>
		protected override void NewPLCData(PLCData pd)
		{
			Register[] regs16 = this.aRegs16_;
			PLC_Operand.OpType opType = this.RequestedOpType;
			ushort?[] nval16 = null;
			PLCData.BitState[] nvalB = null;
			if (pd != null && regs16 != null && regs16.Length > 0)
			{
				nval16 = new ushort?[regs16.Length];
				if (opType == PLC_Operand.OpType.C)
					nvalB = new PLCData.BitState[regs16.Length];
				for (int i = 0; i < regs16.Length; ++i)
				{
					nval16[i] = pd.GetReg16(regs16[i]?.Operand);
					if (opType == PLC_Operand.OpType.C)
						nvalB[i] = pd.GetBit(regs16[i]?.Operand);
				}
			}
			lock (padlock_)
			{
				bool prevSCErr = this.isPLCError_;
				// Missing data counts as a PLC error.
				this.isPLCError_ = pd == null || (pd.ErrorCode != PLCErrorCode.OK);
				// The view may have changed while values were read; a length that no longer
				// matches ndRows_ discards them.
				if (nval16?.Length == this.ndRows_)
				{
					this.aReg16Values_ = nval16;
					this.aBitValues_ = nvalB;
				}
				else
				{
					this.aReg16Values_ = null;
					this.aBitValues_ = null;
				}
				// Redraws only when the values, bit states or error state differ from what was
				// last drawn.
				if (!((this.aReg16Values_).EqualItemsInSameOrder(this.aReg16ValuesRendered_))
					|| (opType == PLC_Operand.OpType.C &&
						!((this.aBitValues_).EqualItemsInSameOrder(this.aBitValuesRendered_)))
					|| (this.isPLCError_ != prevSCErr))
				{
					this.InvalidateVisual();
				}
			}
		}

		/// <summary>
		/// Takes the lock itself, unlike the _noLock methods; clears the per-operand formats for
		/// all instances.
		/// </summary>
		protected void SetDefaultFormat_LOCK()
		{
			lock (padlock_)
			{
				dictViewFormatUser_.Clear();
			}
		}

		/// <summary>
		/// DM addresses in 1100..1299 whose 32-bit register stays active.
		/// </summary>
		private static readonly HashSet<int> _dm1100_1299_32bitVals = new HashSet<int> { 1213, 1222, 1230, 1232, 1234, 1238, 1240 };
		/// <summary>
		/// Fills every slot with consecutive addresses from idxBase; a null array is ignored. For
		/// TM, indices of 100 and up shift by 800, so index 100 becomes address 900.
		/// </summary>
		private static void FillRegs_noLock(PLC_Operand.OpType opt, Register[] a, int idxBase,
			bool is32bit)
		{
			if (a == null) return;
			if (opt == PLC_Operand.OpType.TM)
			{
				for (int i = 0; i < a.Length; ++i)
				{
					int addr = idxBase + i;
					if (addr >= 100) addr += 800;
					PLC_Operand op = new PLC_Operand(PLC_Operand.OpType.TM, addr, is32bit, false);
					a[i] = new Register(op, true, is32bit && IsMarkReg32Inactive_noLock(op));
				}
			}
			else
			{
				for (int i = 0; i < a.Length; ++i)
				{
					PLC_Operand op = new PLC_Operand(opt, idxBase + i, is32bit, false);
					a[i] = new Register(op, true, is32bit && IsMarkReg32Inactive_noLock(op));
				}
			}
		}

		/// <summary>
		/// Returns true when a 32-bit register should be shown greyed and locked; null is always
		/// inactive. TM: below 99 active, odd inactive, even active only at 902, 904, 914, 916 or
		/// from 924 (920 inactive). DM: below 999 active, 1000..1099 active only when ending in 1
		/// (1011 yes, 1010 no), 1100..1299 only when in the set, the rest active. Other types are
		/// active.
		/// </summary>
		protected static bool IsMarkReg32Inactive_noLock(PLC_Operand operand)
		{
			if (operand == null) return true;
			if (operand.Type_ == PLC_Operand.OpType.TM)
			{
				if (operand.Value_ < 99) return false;
				if ((operand.Value_ % 2) != 0)
					return true;
				if (operand.Value_ >= 924 || operand.Value_ == 902 || operand.Value_ == 904
					|| operand.Value_ == 914 || operand.Value_ == 916) return false;
				else return true;
			}
			if (operand.Type_ == PLC_Operand.OpType.DM)
			{
				if (operand.Value_ < 999) return false;
				if (operand.Value_.IsInInterval(1000, 1099))
				{
					return !(operand.Value_ % 10 == 1);
				}
				else if (operand.Value_.IsInInterval(1100, 1299))
				{
					return !_dm1100_1299_32bitVals.Contains(operand.Value_);
				}
				else return false;
			}
			return false;
		}
		/// <summary>
		/// Layout from the width of "0" (fallback 10). Example, char 8x16 and grid 1: columns 72,
		/// 80, 104; widthHD16_ 155; rowHeight_ 19, offset 9; 10 rows give height 191 and width 155
		/// + 72 + 1 + 104 + 1 = 333.
		/// </summary>
		protected void SetSize_NoLock()
		{
			if (this.ndRows_ < 1 || this.aRegs16_ == null)
			{
				size_ = new Size(0, 0);
				return; // nothing needs drawing
			}
			UILDimensions dims = this.Dimensions;
			FormattedText ft = UIBaseElement.GetFormattedText("0", TextAlignment.Left, ColorScheme.BrushText,
				dims, Settings, -1);
			charWidth_ = (int)Math.Ceiling(ft?.WidthIncludingTrailingWhitespace ?? 10);
			int charHeight = (int)Math.Ceiling(ft?.Height ?? 10);
			colHeadWidth_ = 9 * charWidth_;
			colData16Width_ = 10 * charWidth_;
			colData32Width_ = 13 * charWidth_;
			gridLineThick_ = dims.LineGridThickness;
			widthHD16_ = colHeadWidth_ + 3 * gridLineThick_ + colData16Width_;

			rowHeight_ = charHeight + gridLineThick_ + 2 * padH_;
			row32YOffset_ = rowHeight_ / 2;

			double dHeight = rowHeight_ * ndRows_ + gridLineThick_;
			double dWidth = widthHD16_ + (((aRegs32_?.Length ?? 0) > 0) ?
				(colHeadWidth_ + gridLineThick_ + colData32Width_ + gridLineThick_) : 0);
			size_ = new Size(dWidth, dHeight);
		}

		/// <summary>
		/// Returns true only when the hover changed, including a clear from a hovered state; an
		/// unchanged hover or a point beside both sections returns false.
		/// </summary>
		protected bool UpdateMouseOverOPfromPoint_noLock(Point p)
		{
			double widthWire = this.colData16Width_ + this.gridLineThick_;
			if (p.Y.IsNotInInterval(0, this.size_.Height) || widthWire < 1)
			{
				return ClearMouseOverOP_noLock();
			}
			if (p.X.IsInInterval(0, this.widthHD16_))
			{
				// For example, with rowHeight_ 19, y = 30 hits left row 1; in the right section
				// (30 - 9) / 19 also gives row 1.
				int idxRow = (int)(p.Y / this.rowHeight_);
				if (idxRow.IsNotInInterval(0, this.ndRows_ - 1))
				{
					return ClearMouseOverOP_noLock();
				}
				string name = this.aRegs16_?[idxRow]?.Name;
				if (string.IsNullOrEmpty(name) || aRegs16_?[idxRow]?.IsEnabled != true)
				{
					return ClearMouseOverOP_noLock();
				}
				if (name == this.mouseOverOPText_ && !this.isMouseOver32BitReg_)
					return false;
				this.mouseOverOPText_ = name;
				this.idxMouseOverRow_ = idxRow;
				this.isMouseOver32BitReg_ = false;
				this.InvalidateVisual();
				return true;
			}
			else if ((aRegs32_?.Length ?? 0) > 0 && p.X.IsInInterval(this.widthHD16_, this.size_.Width)
				&& p.Y >= this.row32YOffset_)
			{
				// The right column starts half a row down and has one row fewer, hence the offset
				// subtraction and the ndRows_ - 2 limit.
				int idxRow = (int)((p.Y - row32YOffset_) / rowHeight_);
				if (idxRow.IsNotInInterval(0, this.ndRows_ - 2))
				{
					return ClearMouseOverOP_noLock();
				}
				// A 32-bit hover stores the name of the 16-bit register on the same row, while its
				// enabled check uses the 32-bit register.
				string name = this.aRegs16_?[idxRow]?.Name;
				if (string.IsNullOrEmpty(name) || aRegs32_?[idxRow]?.IsEnabled != true)
				{
					return ClearMouseOverOP_noLock();
				}
				if (name == this.mouseOverOPText_ && this.isMouseOver32BitReg_)
					return false;
				this.mouseOverOPText_ = name;
				this.idxMouseOverRow_ = idxRow;
				this.isMouseOver32BitReg_ = true;
				this.InvalidateVisual();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns a change request, or null when the operand is missing, editing is refused (a
		/// lock popup then shows) or the dialog is cancelled.
		/// </summary>
		protected RequestForNewDataValue TryEditValue(Register reg)
		{
			UILDimensions dims = this.Dimensions;
			int idxRow = this.idxMouseOverRow_;
			PLC_Operand operand = reg?.Operand;
			if (idxRow.IsNotInInterval(0, this.ndRows_) || dims == null || operand == null)
			{
				return null;
			}
			if (!IsEditingEnabled || !reg.IsValidForWrite || reg.IsInactive)
			{
				showLockPopup(300, ColorScheme.BrushLock);
				return null;
			}
			bool is32bit = operand.IsLong_;
			// The editor rectangle sits over the value cell, enlarged by the wire side thickness
			// on each side.
			Point locWire = is32bit ? new Point(this.widthHD16_ + colHeadWidth_ - dims.WireSideThickness,
						row32YOffset_ + idxRow * rowHeight_ - dims.WireSideThickness) :
						new Point(this.colHeadWidth_ + 2 * this.gridLineThick_ - dims.WireSideThickness,
							idxRow * rowHeight_ - dims.WireSideThickness);

			Point locWireScreen = this.PointToScreen(locWire); // need to convert to screen coordinates
			UIdwDeviceOpDataEditor uiDevOpData = new UIdwDeviceOpDataEditor(
				new Rect(this.TranslatePoint(locWire, this),
					new Size((is32bit ? this.colData32Width_ + 2 * this.gridLineThick_ : this.colData16Width_) + 2 * dims.WireSideThickness,
						this.rowHeight_ + 2 * dims.WireSideThickness)),
				operand, this.ColorScheme, dims, this.Settings);
			uiDevOpData.ShowInTaskbar = false;
			uiDevOpData.Owner = Utils.FindVisualParent<Window>(this);
			// The editor gets the user's format only when it is one of the four it handles,
			// otherwise the default format.
			ViewFormat vFmt = PLC_Operand.GetViewFormatForOp(operand, dictViewFormatUser_);
			uiDevOpData.ActualViewFormat = (vFmt == ViewFormat.DECIMAL || vFmt == ViewFormat.HEX ||
				vFmt == ViewFormat.CHAR || vFmt == ViewFormat.IP) ? vFmt : this.DefaultViewFormat;
            // Dividing the screen point by the device transform's scale converts physical pixels
            // to the window units used by Left and Top.
            Matrix scMat = Utils.getTransformToDeviceMatrix(this);
			uiDevOpData.Left = locWireScreen.X/scMat.M11;
			uiDevOpData.Top = locWireScreen.Y / scMat.M22;
			bool? b = uiDevOpData.ShowDialog(); // direct call
			if (b == true && uiDevOpData.DataValue != null)
			{
				return RequestForNewDataValue.New(operand, uiDevOpData.DataValue.Value);
			}
			return null;
		}

		/// <summary>
		/// Returns whether something had been hovered, and redraws only in that case.
		/// </summary>
		protected bool ClearMouseOverOP_noLock()
		{
			bool ret = this.mouseOverOPText_ != null;
			this.mouseOverOPText_ = null;
			this.idxMouseOverRow_ = -1;
			this.isMouseOver32BitReg_ = false;
			if (ret) this.InvalidateVisual();
			return ret;
		}

	}
}
