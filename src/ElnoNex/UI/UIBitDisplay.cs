using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using UTILS;

namespace ElnoNex.UI
{
    /// <summary>
    /// класс за графичен обект за работа с битове: от PLC - вход, манипулации с клавиатура и курсор - изход
    /// Този обект стои в долна лява секция на главния прозорец и показва данните, асоциирани с текущия operand - напр. Y000..ном
    /// ...също така може да върши работа и за праве конкретна промяна.
    /// </summary>
    public class UIBitDisplay : UIDisplayElement
    {
        #region Public PROPERTIES

        /// <summary>
        /// DependencyProperty за вид на operand-a
        /// Когато от тук ще се иска да се изчертае нов view, вместо това се вика NewViewRange
        /// с ранж равен на (current_FromRowIndex .. current_FromRowIndex + current_NumberOfRows - 1)
        /// </summary>
        [System.ComponentModel.Description("Requested Operand Type")]
        [System.ComponentModel.Category("BitDataDisplay")]
        public PLC_Operand.OpType RequestedOpType
        {
            get { return (PLC_Operand.OpType)this.GetValue(RequestedOpTypeProperty); }
            set { this.SetValue(RequestedOpTypeProperty, value); }
        }

        /// <summary>
        /// Changing the operand type re-requests the currently shown window rather than drawing
        /// directly.
        /// </summary>
        public static readonly DependencyProperty RequestedOpTypeProperty =
            DependencyProperty.Register("RequestedOpType", typeof(PLC_Operand.OpType), typeof(UIBitDisplay),
                new FrameworkPropertyMetadata(PLC_Operand.OpType.NOP, FrameworkPropertyMetadataOptions.None,
                    (d, e) =>
                    {
                        UIBitDisplay bitDataView = d as UIBitDisplay;
                        if (bitDataView != null)
                        {
                            int fromIdx = bitDataView.FromRowIndex;
                            // The range is inclusive. For example, FromRowIndex=5 with 8 rows
                            // requests 5..12.
                            bitDataView.NewViewRange(new UTILS.Range(fromIdx, fromIdx + (bitDataView.NumberOfRows - 1)));
                        }
                    })
        );

        #endregion

        /// <summary>
        /// локален локер
        /// </summary>
        protected static readonly Object padlock_ = new Object();

        /// <summary>
        /// вертикален отстъп
        /// </summary>
        protected const int padV_ = 1;

        /// <summary>
        /// хоризонтален отстъп
        /// </summary>
        protected const int padH_ = 1;

        /// <summary>
        /// допустим брои колони в зависимост от тип операнда: 10 или 16
        /// </summary>
        protected int ndCols_ = 10;

        /// <summary>
        /// колекция от GetBitArrayData-та извлечени от PLCData за всички редове в изчерта-то виждаме в момента поле.
        /// Индекса на всеки елемент от колекцията указва кой ред от изчертаното поле се има пред вид.
        /// </summary>
        protected BitData[] arrBitDataData_;

        /// <summary>
        /// колекцията, изчертана при последния OnRender - ползва се при определяне на операнда под мишката
        /// </summary>
        protected BitData[] renderedBitDataList_;

        /// <summary>
        /// Истина: означава че текущо, с атомарното получаване на копиране на референция към ПЛЦ информацията, -
        /// минало е контакт с ПЛЦ което не е било успешно - т.е. някоя грешка е докладвана.
        /// Задава се в SetBitDataListAndAMG_LOCK(...)
        /// </summary>
        protected bool isPLCError_ = false;

        /// <summary>
        ///  Per Row per Bit flags deciding if editable Bit should show lock image
        /// </summary>
        protected bool[,] arrShowLock_ = null;

        /// <summary>
        /// приближение на desired размер на обекта
        /// </summary>
        protected Size size_ = new Size(0, 0); // start with zero size. No need initially

        /// <summary>
        /// брой линии показващи графично колонни/редови граници
        /// </summary>
        protected int sideLineThick_ = 1;

        /// <summary>
        /// Позиция на мишката (row)
        /// </summary>
        protected int idxMouseOverRow_ = -1;

        /// <summary>
        /// Позиция на мишката (col)
        /// </summary>
        protected int idxMouseOverCol_ = -1;

        /// <summary>
        /// текст на текущия OP под мишката, или null ако мишката е извън полето на обекта
        /// </summary>
        protected string mouseOverOPText_;

        /// <summary>
        /// този списък определя колекцията причини влизаща в ОБЕДИНЕНИЕ, която оправдава
        /// да не бъде ширено "Меко заключение" с червена водна линия през този операнд
        /// </summary>
        protected readonly int[] arrM_specialLock_ = new int[] { // Допустими M
            1300, // Artificial input-less relay - transforms input contacts to +power.
            1400, // 24 hour + year clock
            1515
        };

        /// <summary>
        /// Width-а на колоните за операнди: на всеки от (колоните 0..9/0..F) колона
        /// </summary>
        protected int colDataWidth_;

        /// <summary>
        /// Width-а на колоната с имената на редовете: T100-T137. mnemonic, или NOP_4
        /// </summary>
        protected int colHeadWidth_;

        /// <summary>
        /// височината на един ред
        /// </summary>
        protected int rowHeight_;

        /// <summary>
        /// естествен ПЛЦ брой колони: AMG* е 16 иначе 10
        /// Задава се в SetBitDataListAndAMG_LOCK(...)
        /// </summary>
        protected bool isAMG16_ = false;

        /// <summary>
        /// Брой показани редове
        /// </summary>
        protected int ndRows_ = 0;

        #region Constructor(s)

        /// <summary>
        /// Ctor
        /// </summary>
        public UIBitDisplay() { }

        #endregion

        #region Друго Public

        /// <summary>
        ///  Създава форматиран текст за изчертаване в OnRender.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="b"></param>
        /// <param name="dim"></param>
        /// <param name="set"></param>
        /// <returns></returns>
        public static FormattedText GetFormattedText(string text, Brush b, UILDimensions dim, UILSettings set)
        {
            // Center alignment makes the x of DrawText the middle of the text. That is why every
            // column x adds colDataWidth_/2 and row labels use colHeadWidth_/2.
            FormattedText Rez = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                set.FontMonoTypeface_,
                dim.FontSizeMnemonicProgramEditor,
                b,
                null,
                TextFormattingMode.Display
            ) { TextAlignment = TextAlignment.Center, MaxLineCount = 1 };
            // DemiBold is applied after construction because the Typeface passed in fixes its own
            // weight.
            Rez.SetFontWeight(FontWeights.DemiBold);
            return Rez;
        }

        #endregion

        #region Код поعчертаване и update на dx bounds

        /// <summary>
        /// OnRender override
        /// </summary>
        /// <param name="dc"></param>
        protected override void OnRender(DrawingContext dc)
        {
            lock (padlock_)
            {
                var cs = ColorScheme;
                var dim = Dimensions;
                var sets = Settings;
                BitData[] arrBD = this.arrBitDataData_;
                bool hasBitData = ((arrBD != null) && (arrBD.Length > 0)); // manipulate arrays ONLY if hasBitDataToRender is true.

                var arrL = arrShowLock_;
                // The lock flags are used only if their row count matches the current data. The
                // second dimension is always 16, so any bit index below ndCols_ is in range.
                bool doShowLock = hasBitData && IsEditingEnabled && (arrL != null) && (arrBD.Length == arrL.GetLength(0));
                base.OnRender(dc);

                // base.OnRender has already run, so an empty data set leaves only what the base
                // draws.
                if (!hasBitData) return;

                // A freshly created control has zero size until SetSize_NoLock runs, so only the
                // background is painted.
                if (size_.Height <= 0 || size_.Width <= 0) // e.g. freshly created control (subject of MeasureOverride)
                {
                    dc.DrawRectangle(cs.BrushBackgroundMain, null, new Rect(this.DesiredSize));
                    return; // render nothing else
                }

                Brush txt_rung_num_color = cs.BrushTextRungNumber;
                Brush txt_reg_addr_color = UILC.OpToTextBrush(cs, new PLC_Operand(RequestedOpType), true);
                // The data zone turns to the error brush while the last PLC contact reported an
                // error.
                Brush zone_back_color = isPLCError_ ? cs.BrushBackgroundError : cs.BrushBackgroundRungAndData;
                Brush rung_on_color = cs.BrushItemON;
                Brush txt_color = cs.BrushText;
                Brush rung_off_color = cs.BrushBackgroundInactive;
                Brush back_color = cs.BrushBackgroundMain;
                Brush cursor_color = cs.BrushCursor;         // курсор

                Pen element_border_color = new Pen(cs.BrushGridLine, sideLineThick_);
                // A frozen pen cannot change afterwards, which lets WPF skip change tracking for
                // it during rendering.
                if (element_border_color.CanFreeze) element_border_color.Freeze();

                var sz = size_; // ref to local to create consistency

                // render everything over the momentary BackColor - this is the surrounding in which we render (cheap memset)...
                dc.DrawRectangle(back_color, null, new Rect(new Point(0, 0), sz));

                // render enable zone optically closer to teal - this ("behind") the data rows and their columns
                //  https://docs.microsoft.com/en-us/dotnet/framework/wpf/graphics-multimedia/how-to-draw-a-rectangle
                //  https://docs.microsoft.com/en-us/dotnet/api/system.windows.media.drawingcontext.drawrectangle?view=netframework-4.8
                if (!ReferenceEquals(zone_back_color, cs.BrushBackgroundMain))
                {
                    int zs_x = colHeadWidth_ + sideLineThick_, zs_y = rowHeight_ + sideLineThick_;
                    dc.DrawRectangle(zone_back_color, null,
                        new Rect(zs_x, zs_y, sz.Width - zs_x, sz.Height - zs_y));
                }

                // заглавен ред с номерата на колоните
                int x = colHeadWidth_ + 2 * sideLineThick_ + colDataWidth_ / 2;
                int y = sideLineThick_ + 1;
                for (int i = 0; i < ndCols_; i++)
                {
                    FormattedText gfx_col_off = UIBitDisplay.GetFormattedText(i.ToString(isAMG16_ ? "00" : "0"), (i == idxMouseOverCol_) ? cursor_color : txt_rung_num_color, dim, sets);
                    dc.DrawText(gfx_col_off, new Point(x, y)); // Column Header value
                    x += colDataWidth_ + sideLineThick_;
                }
                // PLC-data rows
                y = sideLineThick_ + rowHeight_; // step down. No need to (re)draw the header row
                BitData bitDataLine;
                // ndRows_ is set from arrBitDataData_ under the same lock in SetSize_NoLock, so it
                // matches arrBD.Length here.
                for (int i = 0; i < ndRows_; i++)
                {
                    bitDataLine = arrBD[i];
                    // A null row means its PLC words were unavailable. Nothing is drawn for it,
                    // but y still advances so later rows keep their places.
                    if (bitDataLine != null) // normally we have at least one bit to render ...
                    {
                        var gfx_row_mnemonic = UIBitDisplay.GetFormattedText(bitDataLine.RowName, ((i == idxMouseOverRow_) ? cursor_color : txt_reg_addr_color), dim, sets);
                        dc.DrawText(gfx_row_mnemonic, new Point(colHeadWidth_ / 2, y + 1)); // Row label: O005

                        x = colHeadWidth_ + 2 * sideLineThick_ + colDataWidth_ / 2;
                        for (byte bit = 0; bit < ndCols_; bit++)
                        {
                            BitData.BitState bs = bitDataLine.GetState(bit);
                            if (bs == BitData.BitState.DISABLED) // render nothing - leave ordinary background
                            {
                                double x1 = x - colDataWidth_ / 2;
                                dc.DrawRectangle(rung_off_color, null, new Rect(x1, y - sideLineThick_, colDataWidth_, rowHeight_));
                            }
                            else
                            {
                                FormattedText gfx_state = null;
                                if (bs == BitData.BitState.ON)
                                {
                                    double x1 = x - colDataWidth_ / 2;
                                    dc.DrawRectangle(rung_on_color, null, new Rect(x1, y - sideLineThick_, colDataWidth_, rowHeight_));
                                    // The "1" uses the zone background brush so it stands out on
                                    // the ON fill.
                                    gfx_state = UIBitDisplay.GetFormattedText("1", zone_back_color, dim, sets);
                                }
                                else
                                    gfx_state = UIBitDisplay.GetFormattedText("0", txt_color, dim, sets);
                                dc.DrawText(gfx_state, new Point(x, y + 1));

                                #region ЕКРАН ЗА ЗАКЛЮЧВАНЕ НА ОТДЕЛНИ БИТОВЕ holding a lock

                                if (doShowLock && arrL[i, bit])
                                {
                                    // The lock glyph is placed at the cell's left edge, just
                                    // inside the grid line.
                                    dc.PushTransform(new TranslateTransform(x - colDataWidth_ / 2 + sideLineThick_, y));
                                    dc.DrawGeometry(cs.BrushLock, null, gLockSmall_);
                                    dc.Pop();
                                }

                                #endregion
                            }
                            x += colDataWidth_ + sideLineThick_;
                        }
                    }
                    y += rowHeight_;
                }

                // Горизонтални линии
                y = rowHeight_ + sideLineThick_;
                for (int i = 0; i < ndRows_; i++)
                {
                    dc.DrawLine(element_border_color, new Point(0, y), new Point(sz.Width, y));
                    y += rowHeight_;
                }
                // колонни разделителни черти (ширина за колоните с данните ...16 или ...10)
                x = colHeadWidth_ + 2 * sideLineThick_;
                for (byte bit = 0; bit < (byte)ndCols_; bit++)
                {
                    dc.DrawLine(element_border_color, new Point(x, 0), new Point(x, sz.Height));
                    x += colDataWidth_ + sideLineThick_;
                }
                // рамка
                dc.DrawRectangle(null, element_border_color, new Rect(sideLineThick_ / 2.0, sideLineThick_ / 2.0, sz.Width - sideLineThick_, sz.Height - sideLineThick_));

                // Display Mouse over text
                if (!string.IsNullOrEmpty(mouseOverOPText_)) // render mouse over OP text
                {
                    FormattedText gfx_presed_op = UIBitDisplay.GetFormattedText(mouseOverOPText_, cursor_color, dim, sets);
                    dc.DrawText(gfx_presed_op, new Point((colHeadWidth_ + sideLineThick_) / 2, sideLineThick_ + 1));
                    // border around the cell under the mouse
                    Pen line_color = new Pen(cursor_color, sideLineThick_);
                    if (line_color.CanFreeze) line_color.Freeze();
                    // Row index +1 skips the header row, so the cursor box lands on the hovered
                    // cell.
                    dc.DrawRectangle(null, line_color, new Rect(
                        colHeadWidth_ + 2 * sideLineThick_ + (colDataWidth_ + sideLineThick_) * idxMouseOverCol_, rowHeight_ * (idxMouseOverRow_ + 1) + sideLineThick_,
                        colDataWidth_ + sideLineThick_, rowHeight_));
                }
                // remember infos:
                // when resolving on mouse over activity need state variables from the above ...:
                renderedBitDataList_ = arrBD;
            }
        }

        /// <summary>
        /// Изчисляване на desired размер
        /// </summary>
        /// <param name="availableSize"></param>
        /// <returns></returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            // availableSize is ignored. The control always asks for the size computed in
            // SetSize_NoLock.
            lock (padlock_)
            {
                return size_; // Гарантирано е също като DesiredSize като се появи в клееви
            }
        }

        #endregion

        #region Mouse events

        /// <summary>
        /// OnMouseMove override
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            // The base handler runs first, before hit testing.
            base.OnMouseMove(e); // хубаво е да не пропускаме базовите събития, но пък не винаги е хубаво да слагаме този код в началото на метода...
                                 // ... в този случай е важно базовия метод OnMouseMove(e) да е РАННО извикан, защото вече сложихме focus върху контрола.
                                 // Надясно и надолу си имаме размери
            Point xy = e.GetPosition(this); // point in CURRENT (window) координати (лявото горно ъгълче на control-a е началото)
            PLC_Operand.OpType opr_notify = PLC_Operand.OpType.invalid;
            int addr = -1;
            // State is changed under padlock_, but the event is raised after the lock is released,
            // so handlers never run while the lock is held.
            lock (padlock_)
            {   // inside this CS mangling with mouse_oper_NOLOCK_ only
                if (UpdateMouseOverOPfromPoint_noLock(xy))
                {   // can be invoked and when OverOP state remain non-existent
                    opr_notify = RequestedOpType;
                    // If the point cleared the hover state, addr stays -1, which tells listeners
                    // the mouse left all operands.
                    if (idxMouseOverRow_ >= 0)
                    {
                        // изчисляваме addr на операнда под мишката и го предаваме като 3ти аргумент в RaiseOPMouseOverEvent-а
                        addr = (FromRowIndex + idxMouseOverRow_) * (isAMG16_ ? 100 : 10) + idxMouseOverCol_;
                    }
                }
            } // lock (padlock_)
            // Only operand types from N to TM, as IsInInterval defines, are reported. invalid
            // means nothing changed.
            if (opr_notify.IsInInterval(PLC_Operand.OpType.N, PLC_Operand.OpType.TM))
            {
                RaiseOPMouseOverEvent(opr_notify, addr, false);
            }
        }

        /// <summary>
        /// OnMouseLeave override
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            PLC_Operand.OpType opr_notify = PLC_Operand.OpType.invalid;

            lock (padlock_)
            {   // inside this CS mangling with mouse_oper_NOLOCK_ only
                if (ClearMouseOverOP_noLock()) // can be invoked and when OverOP state remain non-existent
                {   // mouse over state has changed
                    opr_notify = RequestedOpType;
                }
            } // lock

            if (opr_notify.IsInInterval(PLC_Operand.OpType.N, PLC_Operand.OpType.TM))
            {
                RaiseOPMouseOverEvent(opr_notify, -1, false);
            }
        }

        /// <summary>
        /// OnPreviewMouseLeftButtonDown override
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            Point xy = e.GetPosition(this); // координати (лявото горно ъгълче на control-a е началото)
            PLC_Operand.OpType opr = RequestedOpType;
            RequestForNewDataValue evtRequestNewOpData = null;
            lock (padlock_)
            {   // закл. само за зоната в която работим
                UpdateMouseOverOPfromPoint_noLock(xy);
                if (idxMouseOverRow_ >= 0)
                {
                    int opnum = (FromRowIndex + idxMouseOverRow_) * (isAMG16_ ? 100 : 10) + idxMouseOverCol_;
                    PLC_Operand operand = new PLC_Operand(opr, opnum); // if not rendered then it's has invalid type
                    // Y can never be edited from here, and special M addresses are refused before
                    // any write is attempted.
                    bool isEnable = IsEditingEnabled &&
                                    opr != PLC_Operand.OpType.Y && // Y не може да се задава директно (дори да е празен)
                                    operand.IsValidForWrite() && // така че да може да се визуализира - опитите за запис няма да минат...
                                    !IsSpeciallyLocked(opr, opnum);// Клавиатурата може да обработи тази ситуация но лишаването тук ще спести работа
                    if (isEnable) // without lock override
                    {
                        PLCData.BitState dataBitState = MonitorPLCData?.GetBit(operand) ?? PLCData.BitState.NOT_DEFINED;
                        // Toggle on double click: ON/OFF ...
                        if (e.ClickCount > 1 && (dataBitState == PLCData.BitState.ON || dataBitState == PLCData.BitState.OFF)) // when double click etc.
                        {
                            evtRequestNewOpData = RequestForNewDataValue.New(operand, dataBitState == PLCData.BitState.ON ? 0 : 255);
                        }
                    }
                    else
                        showLockPopup(300, ColorScheme.BrushLock);
                } // mouse is over
            } // lock
            // The change request is raised outside the lock and before the base handler runs.
            if (evtRequestNewOpData?.Operand != null) RaiseRequestToChangeOpDataEvent(evtRequestNewOpData);
            base.OnPreviewMouseLeftButtonDown(e);
        }

        #endregion

        #region Hints and Logic

        /// <summary>
        /// NewViewRange override from the base
        /// </summary>
        /// <param name="newViewRange"></param>
        protected override void NewViewRange(UTILS.Range newViewRange)
        {
            // does NOT register interest to the PLC at this stage
            PLC_Operand.OpType opt = RequestedOpType;
            // The row count comes from the requested range, or else from the whole validity list.
            // If it is not positive, arrShowLock_ keeps its previous table.
            int maxNumberOfRows = -1; // unlimited
            if (newViewRange.IsValidAndPositive) maxNumberOfRows = newViewRange.Length;
            else
            { // Default behaviour when no ViewRange is requested:
                maxNumberOfRows = PLC_Operand.GetAddressValidityMaskList(opt)?.Count ?? -1; // refuse rendering when RO is invalid
            }
            if (maxNumberOfRows > 0)
            { // Confirmed: we can register for display and PLC monitoring
              // To avoid deadlock risk assuming at least 2 threads - dependency property changed always locks the owning dependency object
              // ( e.g. see NumberOfRowsProperty ) so LOCK at most only on ONE time (best/cheapest - for the minimal duration)
                bool[,] tmp = new bool[maxNumberOfRows, 16];
                for (int i = 0; i < maxNumberOfRows; i++)
                {
                    for (int j = 0; j < 16; j++)
                    {
                        // The lock table always uses the row*100+bit numbering and 16 columns, so
                        // one table covers both layouts. A cell shows the lock unless the type is
                        // M or CR, the operand is writable, and it is not in arrM_specialLock_.
                        int nrec = (newViewRange.from + i) * 100 + j;
                        tmp[i, j] = !(((opt == PLC_Operand.OpType.M) || (opt == PLC_Operand.OpType.CR)) &&
                                      new PLC_Operand(opt, nrec).IsValidForWrite() &&
                                      !IsSpeciallyLocked(opt, nrec));
                    }
                }
                // Swapping the reference is enough, because OnRender copies it to a local before
                // use.
                this.arrShowLock_ = tmp; // just replace the array - technically we don't need the lock here
            }
            // Loose some response time (immediate render) and dive into the PLC machinery:
            this.NewPLCData(MonitorPLCData);
        }

        /// <summary>
        /// NewPLCData override from the base
        /// </summary>
        /// <param name="pd"></param>
        protected override void NewPLCData(PLCData pd)
        {   // Unlike NewViewRange(...) always invoked from thread1 here we can be be invoked by PLC dedicated thread ...

            PLC_Operand.OpType opr = RequestedOpType;
            int fromRow = FromRowIndex;           // read when thread1 --> FAST
            int numRows = NumberOfRows;           // read when thread1 --> FAST

            // With no PLC data, rows are cleared and the error background is requested.
            if (pd == null) // we have no knowledge about PLC yet
            {
                SetBitDataListAndAMG_LOCK(null, opr, true);
                return; // not enough data for rendering...
            }

            BitData[] arrBD = null;
            int row_count = -1;
            // calculate maximum row count, render ONLY allowed rows(bits) if max_row_count differs from the number of all rows for this op
            IReadOnlyList<ushort> addressValidityList = PLC_Operand.GetAddressValidityMaskList(opr);
            row_count = addressValidityList?.Count ?? -1; // n = -1 if method fails
            // A row count below 1 means the whole valid range of the operand.
            if (numRows < 1) numRows = row_count; // iow we have no more precise request - use the entire range
                                                  // determine if the zone we want to display is valid whatsoever (in terms of OP) and - how do we read its data.
            UTILS.Range wrange = new UTILS.Range(0, row_count - 1).GetSubRange(fromRow, numRows);
            if (wrange.IsValidAndPositive) // create current cache to be processed
            {
                arrBD = new BitData[wrange.Length];
                if (opr == PLC_Operand.OpType.T || opr == PLC_Operand.OpType.C)
                {
                    for (int i = 0, j = wrange.from; i < arrBD.Length; i++, j++)
                    {   // joggle bits over two words and get the result in LS bits...
                        // T and C rows are 10 bits wide but stored in 16-bit words, so row j spans
                        // bits j*10 to j*10+9 and may straddle two words. For example, j=3 covers
                        // bits 30..39: first_word=1, bit_offset=14, last_word=2.
                        int first_word = j * 10 / 16, bit_offset = (j * 10) % 16, last_word = (j * 10 + 9) / 16;
                        UInt32 full_dword = 0; // <--- this is the way
                        bool hasAllData = true;
                        // Words are packed low-first into one 32-bit value, word k going to bits
                        // (k-first_word)*16 upward. The loop stops at the first word with no data,
                        // and that row is then left null and is not drawn.
                        for (int k = first_word, cntr = 0; k <= last_word && hasAllData; k++, cntr++)
                        {
                            var e = pd.GetBitArrayData(opr, k);
                            hasAllData = e.HasValue;
                            if (hasAllData)
                                full_dword |= ((UInt32)e.Value << (cntr * 16));
                        }
                        if (hasAllData)
                        {
                            // Shifting by bit_offset brings the row's first bit to bit 0. The
                            // 10-bit mask then drops bits belonging to the next row.
                            full_dword >>= bit_offset;
                            full_dword &= 0b11_1111_1111;
                            arrBD[i] = new BitData(PLC_Operand.GetOpName(opr) + j.ToString(), (UInt16)full_dword, addressValidityList[j]);
                        }
                    }
                }
                else
                {   // X Y M R TM
                    for (int i = 0, j = wrange.from; i < arrBD.Length; i++, j++)
                    {
                        var e = pd.GetBitArrayData(opr, j);
                        if (e.HasValue)
                            arrBD[i] = new BitData(PLC_Operand.GetOpName(opr) + j.ToString(), e.Value, addressValidityList[j]);
                    }
                }
            }
            // Any PLC error code other than OK switches the data zone to the error background.
            SetBitDataListAndAMG_LOCK(arrBD, opr, pd == null || pd.ErrorCode != PLCErrorCode.OK);
        }

        /// <summary>
        /// Помощна инструкция - попълване на инфо за рендериране. Контролира base класа за pre-MeasureOverride
        /// </summary>
        /// <param name="aBitData"></param>
        /// <param name="opt"></param>
        /// <param name="isError"></param>
        protected void SetBitDataListAndAMG_LOCK(BitData[] aBitData, PLC_Operand.OpType opt, bool isError)
        {
            lock (padlock_)
            {
                bool isErrorPrior = isPLCError_; // за да може да се определи дали трябва да се InvalidateVisual. Няма нужда да е атомарен достъп
                isPLCError_ = isError;

                // determine if it has been typed with 16 creation as in AMG*F* emitter
                // NOTE: this has nothing to do with ViewRange - it's more about the PLC
                isAMG16_ = (byte)opt <= 1 || (byte)opt >= 11 || PLC_Operand.opInfo_[(int)opt].isAMG16;

                arrBitDataData_ = aBitData;

                Size szc = size_; // copy h-w values
                SetSize_NoLock();
                // When the size changes, the method returns after InvalidateMeasure, so the
                // InvalidateVisual check below is skipped for that call.
                if (size_ != szc) // could there be any meaningful DesiredSize change...?
                {
                    this.InvalidateMeasure();
                    return;
                }

                // Redraw only when data was cleared, differs from what the last OnRender drew, or
                // the error flag toggled. This avoids re-rendering on every PLC poll that brings
                // identical bits.
                if (    (arrBitDataData_ == null && renderedBitDataList_ != null) ||
                        !UTILS.Utils.EqualItemsInSameOrder(arrBitDataData_, renderedBitDataList_) ||
                        isPLCError_ != isErrorPrior)
                {
                    this.InvalidateVisual();
                }

            }
        }

        /// <summary>
        /// Set size NO LOCK
        /// Вика се само след като вече arrBitDataData_-то е инициализирано с референция към data.
        /// новият размер зависи от броя лайнове и наличния font i.e. UILDimensions/Settings
        /// </summary>
        protected void SetSize_NoLock()
        {
            ndRows_ = arrBitDataData_?.Length ?? 0;
            UILDimensions dim = Dimensions;
            FormattedText t0 = UIBitDisplay.GetFormattedText("0", ColorScheme.BrushText, dim, Settings);
            // If no text could be measured, 10 px is used for both the digit width and height.
            int txt_px_length = (int)Math.Ceiling(t0?.WidthIncludingTrailingWhitespace ?? 10.0);
            int txt_px_height = (int)Math.Ceiling(t0?.Height ?? 10.0);

            // For example, with an 8 px digit: the header column is 42 px and a data column is 24
            // px.
            colHeadWidth_ = 5 * txt_px_length + 2;  // colHeadWidth --> frame "Address + 2 bits" --> NOP_4 wide
            colDataWidth_ = 3 * txt_px_length;      // --> frame "0 + 2 bits" --> 1 wide
            sideLineThick_ = dim.LineGridThickness;
            ndCols_ = isAMG16_ ? 16 : 10;
            rowHeight_ = txt_px_height + sideLineThick_ + 2;
            // One header row plus the data rows. With 16 px text and a 1 px line, rowHeight_ is
            // 19, and 4 rows give 19*5+1=96 px.
            int height = rowHeight_ * (1 + ndRows_) + sideLineThick_; // 1 + number_of_rows 
            // For example, 10 columns, a 42 px header, 24 px data columns and a 1 px line give
            // 42+2+25*10=294 px.
            int width = colHeadWidth_ + 2 * sideLineThick_ + (colDataWidth_ + sideLineThick_) * ndCols_;

            size_ = new Size(width, height);
        } // SetSize_NoLock()

        #endregion

        #region Mouse OP на курсора

        /// <summary>
        /// Update при мадкане на курсора на мишката -  възможно е и извън полето. Само тук string.IsNullOrEmpty(mouse_position) определя празен ли е указателя
        /// </summary>
        /// <param name="p"></param>
        /// <returns>true if mousing over has changed. false - otherways.</returns>
        protected bool UpdateMouseOverOPfromPoint_noLock(Point p)
        {
            // p = local координати - лявото горно ъгълче на control-a е началото
            double row_height = rowHeight_;
            double col_width = colDataWidth_ + sideLineThick_;
            // Points over the header row or the label column, or outside the control, clear the
            // hover. A column width under 1 px is rejected before it is used as a divisor.
            if (p.X < (colHeadWidth_ + 2 * sideLineThick_) || p.X > size_.Width ||
                p.Y < row_height || p.Y > size_.Height ||
                col_width < 1.0
            )
            {
                return ClearMouseOverOP_noLock();
            }
            // which column is pointed - translate [x,y компонентите
            int col_idx = (int)((p.X - (colHeadWidth_ + 2 * sideLineThick_)) / col_width);
            if (col_idx.IsNotInInterval(0, ndCols_ - 1))
                return ClearMouseOverOP_noLock();

            int row_idx = (int)((p.Y - row_height) / row_height);
            // Rows missing from the last render, null rows, unnamed rows and disabled bits all
            // count as "not over an operand".
            if (row_idx.IsNotInInterval(0, (renderedBitDataList_?.Length ?? -1) - 1) ||
                    string.IsNullOrEmpty(renderedBitDataList_[row_idx]?.RowName) ||
                    renderedBitDataList_[row_idx].GetState((byte)col_idx) == BitData.BitState.DISABLED)
                return ClearMouseOverOP_noLock();

            // Избрали сме нов operand: avoid overriding the same values i.e. avoid costly rendering
            string new_old_overop_text = $"{renderedBitDataList_[row_idx].RowName}{col_idx.ToString(isAMG16_ ? "00" : "0")}";
            if (new_old_overop_text == mouseOverOPText_) return false;
            mouseOverOPText_ = new_old_overop_text;
            idxMouseOverRow_ = row_idx; // needed from MouseMove event handler
            idxMouseOverCol_ = col_idx;
            this.InvalidateVisual(); // управлява прехвърлянето на изчертан горен ред (или изчертава върнатото от барабар курсора)
            return true;
        }

        /// <summary>
        /// Освобождава указателя дори когато последното вече е преместено върху контрола ...
        /// Ефективен е само за OP под курсора се начертава нещо...
        /// 
        /// Връща: true - ако е освободил натиснат (и чертан) бутон
        /// </summary>
        protected bool ClearMouseOverOP_noLock()
        {
            // The hover counts as set whenever its text is non-null. A redraw is requested only
            // when something was actually shown.
            bool b_wasOccupied = (mouseOverOPText_ != null);
            mouseOverOPText_ = null; // Сега вече ще започне и преначертаването на контрола ...
            idxMouseOverRow_ = -1;
            idxMouseOverCol_ = -1;
            if (b_wasOccupied)
                this.InvalidateVisual(); // управлява прехвърлянето на изчертан горен ред (или изчертава върнатото от барабар курсора)
            return b_wasOccupied;
        }

        #endregion

        #region Външен лок

        /// <summary>
        /// Този метод може да обобщи и поточно отразява характеристиките на ПЛЦ-то.
        /// Тъки че ако име аспекти на PLC-то което не е достижимо през протокола, то той не трябва
        /// и да брани на клавиатура-та да инициира попълване из тия полета - например при избор на споделена памет с LOCAL RAM на НМИ-то.
        /// </summary>
        /// <param name="opt"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected bool IsSpeciallyLocked(PLC_Operand.OpType opt, int value)
        {
            // Only M has specially locked addresses. Every other type returns false.
            return opt switch
            {
                PLC_Operand.OpType.M => arrM_specialLock_.Contains(value), // do not allow enter Test Editor if Invalid Op is pointed...
                _ => false,
            };
        } // IsSpeciallyLocked(...)

        #endregion

        #region BitData Utils

        /// <summary>
        /// Съдържание на актуалните битове на едни ред
        /// </summary>
        public class BitData
        {
            public string RowName { get; }
            public UInt16 Data { get; }
            public UInt16 EnableMask { get; }

            public enum BitState
            { OFF = 0, ON = 1, DISABLED = 2 }

            public BitState Bit0 { get { return GetState(0); } }
            public BitState Bit1 { get { return GetState(1); } }
            public BitState Bit2 { get { return GetState(2); } }
            public BitState Bit3 { get { return GetState(3); } }
            public BitState Bit4 { get { return GetState(4); } }
            public BitState Bit5 { get { return GetState(5); } }
            public BitState Bit6 { get { return GetState(6); } }
            public BitState Bit7 { get { return GetState(7); } }
            public BitState Bit8 { get { return GetState(8); } }
            public BitState Bit9 { get { return GetState(9); } }
            public BitState Bit10 { get { return GetState(10); } }
            public BitState Bit11 { get { return GetState(11); } }
            public BitState Bit12 { get { return GetState(12); } }
            public BitState Bit13 { get { return GetState(13); } }
            public BitState Bit14 { get { return GetState(14); } }
            public BitState Bit15 { get { return GetState(15); } }


            /// <summary>
            /// BitData CTor
            /// </summary>
            /// <param name="rowName"></param>
            /// <param name="data"></param>
            /// <param name="enableMask"></param>
            public BitData(string rowName, UInt16 data, UInt16 enableMask)
            {
                this.RowName = rowName;
                this.Data = data;
                this.EnableMask = enableMask;
            }

            /// <summary>
            /// GetState(...)
            /// </summary>
            /// <param name="bitOffset"></param>
            /// <returns></returns>
            public BitState GetState(byte bitOffset)
            {
                // Offsets above 15 and bits cleared in EnableMask are DISABLED, whatever Data
                // holds.
                if (bitOffset > 15 || (this.EnableMask & (1 << bitOffset)) == 0)
                    return BitState.DISABLED;
                if ((Data & (1 << bitOffset)) > 0) return BitState.ON;
                return BitState.OFF;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as BitData);
            }

            public bool Equals(BitData bd)
            {
                if (bd == null) return false;
                return (this.Data == bd.Data) && (this.EnableMask == bd.EnableMask) && (this.RowName == bd.RowName);
            }

            public override int GetHashCode()
            {
                // Combines the same three fields that Equals compares, so equal rows hash alike. A
                // null RowName uses a fixed constant.
                return (this.RowName?.GetHashCode() ?? 666) ^ (Data) ^ (EnableMask << 16);
            }
        }

        #endregion
    }
}
