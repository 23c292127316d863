/*
 * Shows a window of PLC timers as a grid of rows, each with a label and a status cell: a filled
 * rounded square when the timer is on, its text while running, or a small square otherwise.
 * NewViewRange builds labels for the visible addresses from UsedTimers, falling back to "T" plus
 * the address, recomputes the size and drops old timer data. NewPLCData then fetches TimerData for
 * the same rows and redraws only when the values or the error state change. Layout numbers from
 * SetSize_NoLock drive both OnRender and the mouse hit test. Shared fields are guarded by
 * padlock_, which the _noLock methods expect their caller to hold.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using UTILS;

namespace ElnoNex.UI
{
    public class UITimerDisplay : UIDisplayElement
    {
        /// <summary>
        /// Changing UsedTimers rebuilds the labels for the current window; e.g. FromRowIndex 10
        /// with NumberOfRows 8 gives Range(10, 17).
        /// </summary>
        public static readonly DependencyProperty UsedTimersProperty = DependencyProperty.Register("UsedTimers", typeof(IReadOnlyDictionary<int, PLCTimerInfo>),
                                                                                                    typeof(UITimerDisplay), new FrameworkPropertyMetadata(null,
                                                                                                                                                          FrameworkPropertyMetadataOptions.None,
                                                                                                                                                          delegate (DependencyObject d, DependencyPropertyChangedEventArgs e)
                                                                                                                                                          {
                                                                                                                                                              UITimerDisplay td = d as UITimerDisplay;
                                                                                                                                                              if(td != null)
                                                                                                                                                              {
                                                                                                                                                                  int f = td.FromRowIndex;
                                                                                                                                                                  td.NewViewRange(new Range(f, f + td.NumberOfRows - 1));
                                                                                                                                                              }

                                                                                                                                                              return;
                                                                                                                                                          }));

        [System.ComponentModel.Description("Array segment of info about monitored timers")]
        [System.ComponentModel.Category("DeviceMonitor")]
        public IReadOnlyDictionary<int, PLCTimerInfo> UsedTimers
        {
            get => (IReadOnlyDictionary<int, PLCTimerInfo>)GetValue(UsedTimersProperty);
            set => SetValue(UsedTimersProperty, value);
        }

        public UITimerDisplay() : base()
        {
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The whole render runs under the lock, so labels, values, row count and size form one
            // consistent snapshot.
            lock(padlock_)
            {
                // not null:
                UIColorScheme ucs = ColorScheme;
                UILDimensions dim = Dimensions;
                UILSettings settings = Settings;

                // Labels and values are used only when their array length equals ndRows_, so an
                // array built for a different row count is ignored.
                bool bTimerLabels = aTimerLabels_ != null ? (aTimerLabels_.Length == ndRows_) : false;
                bool bTValuesInMSOk = aTValuesInMS_ != null ? (aTValuesInMS_.Length == ndRows_) : false;

                base.OnRender(dc);

                // A zero size, which SetSize_NoLock produces when there are no rows, paints only
                // the background.
                if(size_.Height <= 0 || size_.Width <= 0)
                {
                    dc.DrawRectangle(ucs.BrushBackgroundMain, null, new Rect(DesiredSize));
                    return;
                }

                Brush brCounterValue = ucs.BrushTextRegister16;
                // A PLC error switches the value column to the error background.
                Brush brCounterDataBkGr= isPLCError_ ? ucs.BrushBackgroundError : ucs.BrushBackgroundRungAndData;
                Brush brCounterValueNum = ucs.BrushTextNumber;
                Brush brBkGr = ucs.BrushBackgroundMain;
                Brush brLabelMouseOver = ucs.BrushCursor;
                Pen penXLines = new Pen(ucs.BrushGridLine, sideLineThick_);
                if(penXLines.CanFreeze) penXLines.Freeze();

                dc.DrawRectangle(brBkGr, null, new Rect(new Point(0, 0), size_));

                double xcol1 = colHeadWidth_ + sideLineThick_;
                double xcol2 = charWidth_ + sideLineThick_;  // first: label
                // The centre of the value column, measured back from the right edge; centred value
                // text and both status squares are placed around it.
                double xcol3 = Math.Round(size_.Width - colTimeValueWidth_ / 2);  // third: timer status + value

                double yLine = sideLineThick_ + 1;

                // These offsets centre the status squares in a row and on xcol3; e.g. rowHeight 20
                // with an on-square of 12 gives yon 4 and xon xcol3 minus 6.
                double yoff = Math.Ceiling((rowHeight_ - bitOffRecSideA_) / 2);
                double xoff = Math.Floor(xcol3 - bitOffRecSideA_ / 2);
                double yon = Math.Ceiling((rowHeight_ - bitOnRecSideA_) / 2);
                double xon = Math.Floor(xcol3 - bitOnRecSideA_ / 2);

                


                // Brushes are compared by reference, so the value column is filled only when its
                // background differs from the main one, e.g. when the error brush was chosen.
                if(brCounterDataBkGr != brBkGr)
                    dc.DrawRectangle(brCounterDataBkGr, null, new Rect(xcol1, 0, colTimeValueWidth_ + sideLineThick_, size_.Height));




                if(bTimerLabels)
                {
                    // yLine advances for every row, blank labels included, so each row stays at
                    // the position of its timer address.
                    for(int i = 0; i < ndRows_; i++)
                    {
                        bool bIsMouseOverIdx = (i == idxMouseOverRow_);
                        string label = aTimerLabels_[i];

                        if(string.IsNullOrWhiteSpace(label) == false)
                        {
                            Brush text = bIsMouseOverIdx ? brLabelMouseOver : brCounterValue;
                            FormattedText ftLabel = GetFormattedText(label, TextAlignment.Left, text, dim, settings);

                            dc.DrawText(ftLabel, new Point(xcol2, yLine));

                            // Status is drawn only for labelled rows, and a row whose TimerData is
                            // null gets no mark.
                            if(bTValuesInMSOk)
                            {
                                TimerData td = aTValuesInMS_[i];

                                if(td != null)
                                {
                                    if(td.IsON)
                                    {
                                        // The on state is checked before running, so a timer that
                                        // is on shows the square rather than its text.
                                        RectangleGeometry rg = new RectangleGeometry(new Rect(xon, yon + i * rowHeight_, bitOnRecSideA_, bitOnRecSideA_), bitOnRecRound_, bitOnRecRound_);
                                        if(rg.CanFreeze) rg.Freeze();
                                        dc.DrawGeometry(ucs.BrushItemON, null, rg);
                                    }
                                    else if(td.IsRunning)
                                    {
                                        FormattedText ftValue = GetFormattedText(td.Text, TextAlignment.Center, brCounterValueNum, dim, settings);
                                        dc.DrawText(ftValue, new Point(xcol3, yLine));
                                    }
                                    else
                                    {
                                        // Neither on nor running: a smaller square in the wire
                                        // brush, offset by i rows.
                                        dc.DrawRectangle(ucs.BrushWire, null, new Rect(xoff, yoff + i * rowHeight_, bitOffRecSideA_, bitOffRecSideA_));
                                    }
                                }

                                // With editing enabled, a small lock glyph appears at the left of
                                // each labelled row whenever the value array matches the row
                                // count.
                                if(IsEditingEnabled)
                                {
                                    dc.PushTransform(new TranslateTransform(2 * sideLineThick_, yLine));
                                    dc.DrawGeometry(ucs.BrushLock, null, gLockSmall_);
                                    dc.Pop();
                                }
                            }
                        }

                        yLine += rowHeight_;
                    }
                }


                // Data separation grid last... Force lines through pixel edges, not through pixel centers...
                double yLineFirst = sideLineThick_ / 2;
                yLine = yLineFirst;
                // ndRows_ + 1 horizontal lines bound the rows, e.g. 8 rows give 9 lines spaced
                // rowHeight_ apart.
                for(int i = 0; i <= ndRows_; i++)
                {
                    dc.DrawLine(penXLines, new Point(0, yLine), new Point(size_.Width, yLine));
                    yLine += rowHeight_;
                }

                // Vertical lines mark the left edge, the border at xcol1 between the label and
                // value columns, and the right edge.
                dc.DrawLine(penXLines, new Point(yLineFirst, 0), new Point(yLineFirst, size_.Height));
                dc.DrawLine(penXLines, new Point(colHeadWidth_ + sideLineThick_ + yLineFirst, 0), new Point(colHeadWidth_ + sideLineThick_ + yLineFirst, size_.Height));
                dc.DrawLine(penXLines, new Point(size_.Width - yLineFirst, 0), new Point(size_.Width - yLineFirst, size_.Height));




                // A hovered row gets its value cell outlined in the cursor brush; idxMouseOverRow_
                // is set together with mouseOverOPText_, so it is a valid row here.
                if(string.IsNullOrEmpty(mouseOverOPText_) == false)
                {
                    Pen mbPen = new Pen(ucs.BrushCursor, sideLineThick_);
                    if(mbPen.CanFreeze) mbPen.Freeze();
                    dc.DrawRectangle(null, mbPen, new Rect(colHeadWidth_ + sideLineThick_ + yLineFirst, rowHeight_ * idxMouseOverRow_ + yLineFirst, colTimeValueWidth_ + sideLineThick_, rowHeight_));
                }

                // Keeps what was drawn, so NewPLCData can skip a redraw when new data matches it.
                aTValuesInMSRendered_ = aTValuesInMS_;
            } // lock(padlock_)
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            lock(padlock_)
            {
                // Reports the cached size_ from SetSize_NoLock, regardless of the space offered.
                return size_;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            Point p = e.GetPosition(this);
            // opidx stays -1 unless the hover moved onto a new valid row; a clear returns true but
            // leaves idxMouseOverRow_ at -1, so no event follows. The event is raised outside the
            // lock.
            int opidx = -1;
            lock(padlock_)
            {
                if(UpdateMouseOverOPfromPoint_noLock(p))
                {
                    if(idxMouseOverRow_ >= 0)
                        opidx = FromRowIndex + idxMouseOverRow_;
                }
            }

            if(opidx.IsInInterval(0, 99))
            {
                RaiseOPMouseOverEvent(PLC_Operand.OpType.T, opidx, false);
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            // An invalid-operand event is raised only if a hover was actually cleared.
            bool bRaiseEvent = false;
            lock(padlock_)
            {
                bRaiseEvent = ClearMouseOverOP_noLock();
            }

            if(bRaiseEvent)
            {
                RaiseOPMouseOverEvent(PLC_Operand.OpType.invalid, -1, false);
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(this);
            lock(padlock_)
            {
                // The hit test is refreshed first because a click can come without a preceding
                // move, and a click on any valid row shows the lock popup.
                UpdateMouseOverOPfromPoint_noLock(p);

                if(idxMouseOverRow_.IsInInterval(0, ndRows_ - 1))
                {
                    showLockPopup(300, ColorScheme.BrushLock);
                }
            }

            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void NewViewRange(Range newViewRange)
        {
            // Labels are built outside the lock: at most 100, one per address from
            // newViewRange.from, using the timer's Text from UsedTimers when present and
            // non-empty, else "T" plus the address, e.g. T5, T6, and so on from 5.
            string[] han = null;

            // An invalid or non-positive range leaves han null, so ndRows_ becomes 0 and the size
            // collapses to zero.
            if(newViewRange.IsValidAndPositive)
            {
                IReadOnlyDictionary<int, PLCTimerInfo> d = UsedTimers;

                han = new string[UTILS.Utils.LimitMax(newViewRange.Length, 100)];
                PLCTimerInfo pcInfo = null;
                for(int i = 0, addr = newViewRange.from; i < han.Length; i++, addr++)
                {
                    han[i] = (d != null && d.TryGetValue(addr, out pcInfo) && !string.IsNullOrEmpty(pcInfo?.Text)) ? pcInfo.Text : "T" + addr.ToString();
                }
            }

            bool isText = false;
            lock(padlock_)
            {
                aTimerLabels_ = han;
                // The timer data is cleared because it belongs to the previous rows; the next
                // NewPLCData fills it for the new labels.
                aTValuesInMS_ = null;
                ndRows_ = aTimerLabels_?.Length > 0 ? aTimerLabels_.Length : 0;
                MonitorPLCData = null;

                // Measure is invalidated after the lock is released, and only when the computed
                // size changed.
                Size ds = size_;
                SetSize_NoLock();
                isText = !ds.Equals(size_);
            }

            if(isText)
                this.InvalidateMeasure();
        }

        protected override void NewPLCData(PLCData pd)
        {
            // The labels are read without the lock, and row r maps to timer FromRowIndex + r, so
            // FromRowIndex must match the range the labels were built for.
            string[] ls = aTimerLabels_;

            TimerData[] han = null;

            if(pd != null && ls != null && ls.Length > 0)
            {
                han = new TimerData[ls.Length];

                for(int r = 0, idx = FromRowIndex; r < han.Length; r++, idx++)
                {
                    han[r] = pd.GetTimerData(idx);
                }
            }


            lock(padlock_)
            {
                bool wasPLCError = isPLCError_;
                // Missing data counts as a PLC error, as does any ErrorCode other than OK.
                isPLCError_ = (pd != null) ? (pd.ErrorCode != PLCErrorCode.OK) : true;

                // The data is kept only with one entry per row; otherwise it is null and OnRender
                // draws labels without status.
                aTValuesInMS_ = han?.Length == ndRows_ ? han : null;

                // A redraw happens only when the values differ item by item from the last rendered
                // array or the error flag changed.
                if(Utils.EqualItemsInSameOrder<TimerData>(aTValuesInMS_, aTValuesInMSRendered_, -1) == false || isPLCError_ != wasPLCError)
                    InvalidateVisual();
            }
        }

        /// <summary>
        /// Reads eight bytes at offset as a big-endian unsigned 64-bit value, e.g. 00 00 00 00 00
        /// 00 01 02 gives 258. It returns 0 when NewFromArraySegment yields null.
        /// </summary>
        private ulong GetULONGfromPDUdata(ArraySeg<byte> data, int offset)
        {
            ArraySeg<byte> os = ArraySeg<byte>.NewFromArraySegment(data, offset, sizeof(UInt64));
            
            return os == null ? 0 :
                   (((UInt64)os[0]) << 56) |
                    (((UInt64)os[1]) << 48) |
                    (((UInt64)os[2]) << 40) |
                    (((UInt64)os[3]) << 32) |
                    (((UInt64)os[4]) << 24) |
                    (((UInt64)os[5]) << 16) |
                    (((UInt64)os[6]) << 8) |
                     ((UInt64)os[7]);
        }

        /// <summary>
        /// Derives all layout metrics from a rendered "0", using 10 when no text comes back: both
        /// columns are 17 characters wide and a row is the text height plus grid thickness plus 2.
        /// E.g. an 8 by 16 character, grid 1 and 8 rows give rowHeight 19, height 153, width 275,
        /// an on-square of 12 with rounding 4, and an off-square of 9. The caller must hold
        /// padlock_.
        /// </summary>
        protected void SetSize_NoLock()
        {
            if(ndRows_ < 1)
            {
                size_ = new Size(0, 0);
                return;
            }

            UILDimensions dim = Dimensions;
            FormattedText ftChar = GetFormattedText("0", TextAlignment.Left, ColorScheme.BrushText, dim, Settings);
            charWidth_ = Math.Ceiling(ftChar?.WidthIncludingTrailingWhitespace ?? 10);
            double charHeight = Math.Ceiling(ftChar?.Height ?? 10);

            colHeadWidth_ = 17 * charWidth_;
            colTimeValueWidth_ = 17 * charWidth_;

            sideLineThick_ = dim.LineGridThickness;
            rowHeight_ = charHeight + sideLineThick_ + 2 * 1;

            double height = rowHeight_ * ndRows_ + sideLineThick_;
            double width = colHeadWidth_ + 3 * sideLineThick_ + colTimeValueWidth_;

            bitOnRecSideA_ = Math.Ceiling(0.6 * rowHeight_);
            bitOnRecRound_ = Math.Ceiling(0.3 * bitOnRecSideA_);
            bitOffRecSideA_ = Math.Floor(rowHeight_ / 2);

            size_ = new Size(width, height);
        }

        /// <summary>
        /// Returns true only when the hover moved to a new valid row. The row is Y divided by
        /// rowHeight_, e.g. Y 45 with rowHeight 19 gives row 2. Staying on the same row returns
        /// false without a redraw, and points above or below the element, rows outside 0..ndRows_-1
        /// or addresses outside 0..99 clear the hover instead.
        /// </summary>
        protected bool UpdateMouseOverOPfromPoint_noLock(Point p)
        {
            double colVHW = colTimeValueWidth_ + sideLineThick_;

            if(p.Y.IsNotInInterval(0, size_.Height) || colVHW < 1)
                return ClearMouseOverOP_noLock(); // outside THE entire 'client' area or command area not available
            else if(p.X.IsInInterval(0, size_.Width))
            {
                int idxRow = (int)(p.Y / rowHeight_);
                if(idxMouseOverRow_ == idxRow) return false;

                int opIdx = FromRowIndex + idxRow;
                if(idxRow.IsNotInInterval(0, ndRows_ - 1) || opIdx.IsNotInInterval(0, 99))
                    return ClearMouseOverOP_noLock();

                mouseOverOPText_ = "T" + opIdx.ToString();
                idxMouseOverRow_ = idxRow;

                InvalidateVisual();
                return true;
            }

            // A point whose X lies outside the width leaves the current hover unchanged.
            return false;
        }

        /// <summary>
        /// Returns whether a hover existed, and redraws only in that case.
        /// </summary>
        protected bool ClearMouseOverOP_noLock()
        {
            bool ret = mouseOverOPText_ != null;
            mouseOverOPText_ = null;
            idxMouseOverRow_ = -1;
            if(ret) InvalidateVisual();
            return ret;
        }

        protected static readonly object padlock_ = new object();
        /// <summary>
        /// One label per visible row, where index 0 is the timer at FromRowIndex.
        /// </summary>
        protected string[] aTimerLabels_ = null;
        protected TimerData[] aTValuesInMS_ = null;
        protected TimerData[] aTValuesInMSRendered_ = null;
        /// <summary>
        /// Equals the label count, or 0 when there are no labels.
        /// </summary>
        protected int ndRows_ = 0;
        protected bool isPLCError_ = false;

        protected Size size_ = new Size(0, 0);

        protected double sideLineThick_ = 1;
        protected const double padH_ = 1;

        protected double bitOnRecSideA_ = 6;
        protected double bitOnRecRound_ = 3;

        protected double bitOffRecSideA_ = 5;

        protected double colHeadWidth_, colTimeValueWidth_;

        protected double charWidth_ = 10;
        protected double rowHeight_;

        /// <summary>
        /// Non-null only while a row is hovered; idxMouseOverRow_ is then that row, otherwise -1.
        /// </summary>
        protected string mouseOverOPText_ = null;
        protected int idxMouseOverRow_ = -1;

    }
}
