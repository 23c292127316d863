/*
 * Draws a ladder diagram with WPF, either as a FrameworkElement through OnRender or by callers
 * that hand in their own DrawingContext. The constructor fixes the rung range, picks default
 * dimensions, settings and colours for any null argument, and calls IntitData. IntitData fills
 * aRowHeightAndOffsetInfo_ with one height and top offset per rung, sizes the control and builds
 * the frozen pens. RenderRungs moves the drawing context down to each rung and calls RenderRung,
 * then RenderBlockRung or RenderCommentRung, then RenderBlock, which picks a static painter from
 * the drawBlock table by block type. The cursor, loose-wire, network-label and network-graph
 * overlays, and the Y-to-rung mappings, all read the same row table, and each checks first that
 * the table matches RungsToRender.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Globalization;


namespace ElnoNex.UI
{
    public class UILadderRenderer : FrameworkElement
    {
        #region Fields
        /// <summary>
        /// One entry per rung in RungsToRender, at index rung index minus RungsToRender.from.
        /// Height is the rung's drawn height minus one grid-line thickness. OffsetY is the rung's
        /// top, measured from the top of the rung area.
        /// </summary>
        protected struct RowInfo
        {
            public int Height;
            public int OffsetY;
        }


        protected Ladder ladder_;
        protected Size sizeRungs_;  // Size of only rungs
        protected Size sizeAll_;    // rungs + comment
        /// <summary>
        /// Built by IntitData and left null when there is nothing to render. RenderRungs, the
        /// overlay methods and the Y mappings return early unless the array exists and its length
        /// equals RungsToRender.Length.
        /// </summary>
        protected RowInfo[] aRowHeightAndOffsetInfo_;
        /// <summary>
        /// Decides whether background rectangles are filled by OnRender, RenderRungs, RenderRung,
        /// RenderCommentRung and RenderBlockRung (per block).
        /// </summary>
        protected bool renderBackground_;
        /// <summary>
        /// This pen and the pens below are created and frozen once in IntitData from CS and Dim.
        /// They stay null if IntitData returns early.
        /// </summary>
        protected Pen penGridLine_;
        protected Pen penWireSide_;
        protected Pen penWire_;
        protected Pen penWireOn_;
        protected Pen penWireInactive_;
        protected Pen penShape_;
        protected Pen penShapeOn_;
        protected Pen penShapeInactive_;
        protected Pen penCursor_;
        protected Pen penErrorFront_;
        protected Dictionary<uint, WriteableBitmap> blockBuffer_;
        private Dictionary<uint, DrawingVisual> dictBlockShapes_ = new ();
        /// <summary>
        /// Absolute Y of the first rung in range. RungIdxToOffsetY computes it on first need; NaN
        /// means it has not been computed yet.
        /// </summary>
        protected double absoluteOffsetYOfTheFirstRenderedRung_ = Double.NaN;

        #endregion Fields





        #region Constructors
        /// <summary>
        /// Null dimension, settings or colour-scheme arguments fall back to their Default
        /// instances. RungsToRender and those three properties are get-only, so the layout made
        /// here holds for the life of the renderer.
        /// </summary>
        public UILadderRenderer(Ladder ldr, UTILS.Range rReq, bool renderBacground, UILDimensions uilDim, UILSettings uilSet, UIColorScheme uiCS)
        {
            ladder_ = ldr;
            RungsToRender = rReq;
            renderBackground_ = renderBacground;
            Dim = uilDim != null ? uilDim : UILDimensions.Default;
            Set = uilSet != null ? uilSet : UILSettings.Default;
            CS = uiCS != null ? uiCS : UIColorSchemes.Default;
            // When the ladder or its usage monitor is missing this becomes -1, and RenderRung then
            // treats every rung as lying before END, so none is drawn inactive.
            RungIdxOfEND = ladder_?.OperanUsageMonitor_?.LowestRungIdxOfEND ?? -1;
            // Must run last, because it reads RungsToRender, Dim and CS to build the row table and
            // the pens.
            IntitData();
        }

        #endregion Constructors






        #region Properties
        public UILDimensions Dim { get; }
        public UILSettings Set { get; }
        public UIColorScheme CS { get; }
        /// <summary>
        /// Inclusive range: every loop here runs from `from` up to and including `to`.
        /// </summary>
        public UTILS.Range RungsToRender { get; }
        public int RungIdxOfEND { get; }

        #endregion Properties








        #region Methods
        /// <summary>
        /// Chooses the operand whose live value is shown under a block. For timer instructions and
        /// CNT it asks Oper1_ for a derived operand. For any other instruction it takes the last
        /// operand. A null block, a null instruction or an instruction with no operands yields
        /// null.
        /// </summary>
        public static PLC_Operand GetMonitorOpForBlock(Block blk)
        {
            PLC_Instruction ins = blk?.Ins_;
            if (ins == null || ins.NumOfOperands_ < 1)
                return null;

            PLC_Instruction.InsType insType = ins.Type_;
            PLC_Operand op = null;
            if (PLC_Instruction.GroupTimer_.Contains(insType) || insType == PLC_Instruction.InsType.CNT)
                op = ins.Oper1_?.GetTimerCounterHackOperand(insType, 0, false);
            else
                op = ins.GetOperands()?[ins.NumOfOperands_ - 1];

            // A missing operand is mapped to OpType.invalid, so it goes through the same
            // IsNotInInterval check as a real one. The result is returned only when that check
            // against C and TM passes.
            if (UTILS.Utils.IsNotInInterval(op?.Type_ ?? PLC_Operand.OpType.invalid, PLC_Operand.OpType.C, PLC_Operand.OpType.TM))
                return null;
            return op;
        }


        /// <summary>
        /// Draws every rung in range, stacked with dashed grid lines, then the two vertical side
        /// wires over the full height. The guard stops any drawing unless the row table was built
        /// for exactly this range and the rung area has a positive size.
        /// </summary>
        public void RenderRungs(DrawingContext dc, bool useCursorBrush, PLCData pd)
        {
            if (dc == null || ladder_ == null || ladder_.IsDead || sizeRungs_.Width <= 0 || sizeRungs_.Height <= 0 || aRowHeightAndOffsetInfo_ == null ||
                    RungsToRender.IsValidAndPositive == false || RungsToRender.Length != aRowHeightAndOffsetInfo_.Length)
                return;

            // Starts at x = Dim.Side, so the rung-number column on the left keeps the control's
            // own background.
            if (renderBackground_)
                dc.DrawRectangle(CS.BrushBackgroundRungAndData, null, new Rect(new Point(Dim.Side, 0), new Point(Dim.RungSize.Width, sizeRungs_.Height)));

            int idx = 0;
            int offsetX = 0;
            int gridLineY = Dim.LineGridThickness;
            int gridLineX = Dim.Block0OffsetX;
            // This line lies at y = LineGridThickness, which is the OffsetY that IntitData gives
            // the first rung.
            dc.DrawLine(penGridLine_, new Point(gridLineX, gridLineY), new Point(Dim.RungSize.Width, gridLineY));    // The first grid line
            // idx walks the row table in step with yIdx, so entry idx always belongs to rung yIdx.
            for (int yIdx = RungsToRender.from; yIdx <= RungsToRender.to; yIdx++, idx++)
            {
                Rung r = ladder_.GetRung(yIdx);
                // A rung that is missing now is not drawn, but its grid line still moves down. If
                // IntitData also skipped it, its entry is all zeros and the line moves only one
                // grid thickness.
                if (r != null)
                {
                    // RenderRung draws at its own origin, so this translate to the rung's OffsetY
                    // places it. Pop restores the context for the grid line drawn next.
                    dc.PushTransform(new TranslateTransform(offsetX, aRowHeightAndOffsetInfo_[idx].OffsetY));
                    // The cursor row is passed only when useCursorBrush is set. -1 matches no row,
                    // so no rung number is highlighted.
                    RenderRung(dc, r, useCursorBrush ? ladder_?.Selection_?.apc.ir ?? -1 : -1, aRowHeightAndOffsetInfo_[idx].Height, pd);
                    dc.Pop();
                }

                // Keeps the grid line on the boundary between rows. Example with thickness 1 and
                // entries {Height 39, OffsetY 1} and {59, 41}: the line starts at 1, moves to
                // 1+39+1 = 41 (the second rung's top), then to 41+59+1 = 101, which equals
                // sizeRungs_.Height.
                gridLineY += aRowHeightAndOffsetInfo_[idx].Height + Dim.LineGridThickness;
                dc.DrawLine(penGridLine_, new Point(gridLineX, gridLineY), new Point(Dim.RungSize.Width, gridLineY));
            }

            // Render the wire            
            offsetX = Dim.Side + Dim.WireSideOffset;
            // Left side wire, just right of the rung-number column.
            dc.DrawLine(penWireSide_, new Point(offsetX, 0), new Point(offsetX, sizeRungs_.Height));
            // Right side wire, set in from the full rung width by the side-wire thickness. The
            // result is cast to int like the other pixel offsets.
            offsetX = (int)(Dim.RungSize.Width - Dim.WireSideThickness + Dim.WireSideOffset);
            dc.DrawLine(penWireSide_, new Point(offsetX, 0), new Point(offsetX, sizeRungs_.Height));
        }

        /// <summary>
        /// Draws the column numbers 01 to 10 across the block columns, centred on each column. The
        /// column at the selection's ic is drawn with the cursor brush when useCursorBrush is set.
        /// </summary>
        public void RenderHeaderWithoutBackground(DrawingContext dc, bool useCursorBrush)
        {
            if (dc == null)
                return;

            // Block0OffsetX + Side1to2 is the x of the first column's centre. Centre alignment
            // makes the number straddle it.
            int offsetX = Dim.Block0OffsetX + Dim.Side1to2;
            int offsetY = Dim.FontSize / 2;
            // Holds -1, so no column matches, when the cursor is not wanted or there is no
            // selection. ic is 0-based, like the loop counter i.
            int cursor = useCursorBrush ? ladder_.Selection_?.apc.ic ?? -1 : -1;
            for (int i = 0; i < 10; i++)
            {
                // Shows i+1 with two digits, e.g. i = 0 gives "01" and i = 9 gives "10".
                FormattedText ft = new FormattedText(string.Format("{0:D2}", i + 1), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Set.FontTypeface_, Dim.FontSizeRungNumber, cursor == i ? CS.BrushCursor : CS.BrushTextRungNumber, null, TextFormattingMode.Display);
                ft.TextAlignment = TextAlignment.Center;
                dc.DrawText(ft, new Point(offsetX, offsetY));
                offsetX += Dim.SideWithGridLine;
            }
        }


        public void RenderBlock(DrawingContext dc, Block blk, bool isActive, bool renderBackground, LadderPosition apc, LadderPosition psc, PLCData pd)
        {
            if (blk == null)
                return;

            LadderPosition lPos = blk.Pos_;
            bool isON = GetIsON(blk, pd);
            // Any PLC error code other than OK switches the ON shape pen and the value strip to
            // the error colours.
            bool isPLCError = pd != null && pd.ErrorCode != PLCErrorCode.OK;

            DrawSettings ds = GetDrawSettings(apc, psc, 
                    lPos, 
                    blk.IsSelected, 
                    blk.Col_, 
                    blk.IsMultiBlock_ && blk.BlockMBType_ != Block.BlockMBType.TAIL, 
                    isActive, 
                    isON,
                    isPLCError);

            // Brushes are compared by reference. A block whose background equals the rung
            // background is not filled again, because the rung has already been painted with it.
            if (renderBackground && ds.background != CS.BrushBackgroundRungAndData)
                dc.DrawRectangle(ds.background, null, new Rect(Dim.BlockSize));

            // Render the vertical line from below
            int row = blk.BlockRow_;
            int x = Dim.Side;
            if (row > 0)
            {
                // BlockRungs_ is indexed by block-row number, so row - 1 is the block rung just
                // above. If that block's right side goes down, a wire is drawn from the top of
                // this cell to its middle line.
                BlockRung br = ladder_.BlockRungs_?[row - 1];
                Block b = br?.GetBlock(blk.Col_);
                // The line runs one grid thickness past each end, so it meets the upper cell's
                // wire across the grid line.
                if (b != null && b.IsWireRightSideDown_ == true)
                    dc.DrawLine(ds.pWireOut, new Point(x, -Dim.LineGridThickness), new Point(x, Dim.Side1to2 + Dim.LineGridThickness));
            }

            // Render the vertical line in the middle
            if (blk.IsWireRightSideDown_ == true)
                dc.DrawLine(ds.pWireOut, new Point(x, Dim.Side1to2 - Dim.LineGridThickness), new Point(x, Dim.SideWithGridLine));

            // The cast works only while the drawBlock table keeps the same order as
            // Block.BlockType. A null entry, such as the one for NONE, draws no shape.
            DrawBlock db = drawBlock[(int)blk.BlockType_];
            // No bitmap is given and shape drawing is on, so every DrawMaster call goes straight
            // to dc.
            db?.Invoke(new DrawMaster(dc, true, null), blk, ref ds);

            // Render the operand value
            if (isActive == false)
                return;

            // Returns null for bit blocks, for blocks without PLC data and for blocks without a
            // monitored operand. Nothing is then drawn under the block.
            string newRenderValue = GetNewRenderValue(blk, pd);
            if (string.IsNullOrEmpty(newRenderValue))
                return;

            dc.DrawRectangle(isPLCError ? CS.BrushBackgroundError : CS.BrushBackgroundDisplay, null, new Rect(0, GetYFromLineNumber(Dim, 3) + Dim.LineGridThickness, Dim.Side, Dim.FontSizeBlock));
            drawTextToLineAlignCenter(dc, newRenderValue, 3, ref ds, CS.BrushDisplayDotOn);
        }

        /// <summary>
        /// Outlines the cursor. With no block at the cursor it frames the whole rung between the
        /// side wires. Otherwise it frames one cell, and for a multi-block it stretches over every
        /// item and moves up to the head. Example: a 3-item multi-block with the cursor two rows
        /// below the head gets height Side + CursorLineThickness + 2·SideWithGridLine, and offsetY
        /// moves up by 2·SideWithGridLine.
        /// </summary>
        public void RenderCursorRectangle(DrawingContext dc)
        {
            if (dc == null || ladder_ == null || ladder_.IsDead || aRowHeightAndOffsetInfo_ == null || RungsToRender.IsValidAndPositive == false || RungsToRender.Length != aRowHeightAndOffsetInfo_.Length)
                return;

            // The fallback position is used only when there is no ladder. The range check below
            // decides whether anything is drawn.
            LadderPosition apc = ladder_?.Selection_.apc ?? new(-2, -3);
            if (RungsToRender.IsValueInRange(apc.ir) == false)
                return;

            // apc.ir is in the range at this point, so this index is within the row table.
            int offsetInAllRungs = apc.ir - RungsToRender.from;
            double rungHeight = aRowHeightAndOffsetInfo_[offsetInAllRungs].Height;
            // A null result means the cursor is treated as being on the rung itself, not on a
            // cell.
            Block _b = ladder_.GetBlock();

            double offsetX;
            // Moves up by the line thickness and by CursorLineOffset, so the outline sits around
            // the cell edge and does not cover its content.
            double offsetY = aRowHeightAndOffsetInfo_[offsetInAllRungs].OffsetY - Dim.CursorLineThickness + Dim.CursorLineOffset;
            double width, height;
            if (_b == null)
            {
                offsetX = Dim.Side + Dim.WireSideOffset;
                width = Dim.RungSize.Width - Dim.Side - Dim.WireSideThickness;
                height = rungHeight + Dim.CursorLineThickness;
            }
            else
            {
                offsetX = Dim.GetBlockOffset(apc.ic) - Dim.CursorLineThickness + Dim.CursorLineOffset;
                width = Dim.Side + Dim.CursorLineThickness;
                double sidePlusLine = Dim.SideWithGridLine;
                height = Dim.Side + Dim.CursorLineThickness;

                if (_b.IsMultiBlock_)
                {
                    // Adds one grid step for each item beyond the first, so the frame covers every
                    // row of the multi-block.
                    height += sidePlusLine * (_b.MB_.Items_.Count - 1);

                    LadderPosition lpHead = _b.MB_.Head_.Pos_;
                    // Shifts the frame up to the head's row when the cursor sits on a later item,
                    // so the frame always starts at the head.
                    if (lpHead != _b.Pos_)
                        offsetY -= (_b.Pos_.ir - lpHead.ir) * sidePlusLine;
                }
            }

            dc.DrawRectangle(null, penCursor_, new(offsetX, offsetY, width, height));
        }

        /// <summary>
        /// Draws a filled circle with an error outline for each loose-wire position whose rung lies
        /// in range. Positions outside the range are skipped one by one, and an empty or null list
        /// draws nothing.
        /// </summary>
        public void RenderErrorMarks(DrawingContext dc, List<LadderPosition> looseWireList)
        {
            if (dc == null || ladder_ == null || ladder_.IsDead || aRowHeightAndOffsetInfo_ == null || RungsToRender.IsValidAndPositive == false || RungsToRender.Length != aRowHeightAndOffsetInfo_.Length || looseWireList == null || looseWireList.Count < 1)
                return;

            double radius = Dim.Side1to16;
            double centerOffset = Dim.Side1to2;

            foreach (LadderPosition pos in looseWireList)
            {
                if (RungsToRender.IsValueInRange(pos.ir) == false)
                    continue;

                int offsetInAllRungs = pos.ir - RungsToRender.from;

                double offsetY = aRowHeightAndOffsetInfo_[offsetInAllRungs].OffsetY;

                // Lands on the right grid line of column ic. For example ic = 0 gives
                // Block0OffsetX + SideWithGridLine - LineGridThickness.
                double offsetX = Dim.Block0OffsetX + (pos.ic + 1) * Dim.SideWithGridLine - Dim.LineGridThickness;

                // Puts the circle centre on the cell's middle line, where the horizontal wires
                // run.
                offsetY += centerOffset;
                dc.DrawEllipse(CS.BrushBackgroundError, penErrorFront_, new(offsetX, offsetY), radius, radius);
            }
        }

        /// <summary>
        /// Diagnostic overlay for network data. For each cell in range that belongs to a network,
        /// it writes "network id, node type" at the cell's top-left. Below that, in one strip on
        /// the middle line, it lists wire indices in three parts: incoming on the left,
        /// through-wires in the centre, and outgoing or vertical on the right.
        /// </summary>
        public void RenderSimpleNodeAndWireMarks(DrawingContext dc, LadderNetworkManager netManager)
        {
            if (dc == null || ladder_ == null || ladder_.IsDead || aRowHeightAndOffsetInfo_ == null || RungsToRender.IsValidAndPositive == false || RungsToRender.Length != aRowHeightAndOffsetInfo_.Length || netManager == null || netManager.Networks.Count < 1)
                return;

            double radius = Dim.Side1to2;
            IReadOnlyList<Rung> rws = ladder_.AllRungs_;
            if (rws == null || rws.Count < 1)
                return;

            // Stops at whichever comes first, the end of the range or the end of AllRungs_.
            // Comment rungs are skipped by the cast below.
            for (int r = RungsToRender.from; r <= RungsToRender.to && r < rws.Count; r++)
            {
                BlockRung blockRung = rws[r] as BlockRung;
                if (blockRung == null)
                    continue;

                // Takes the row-table index from the block rung's own Row_.
                int offsetInAllRungs = blockRung.Row_ - RungsToRender.from;
                Point pLine = new Point(0, aRowHeightAndOffsetInfo_[offsetInAllRungs].OffsetY);

                for (int c = 0; c < 10; c++)
                {
                    // Network positions use block-row numbering (BlockRow_), not the overall rung
                    // index.
                    LadderNetworkManager.NetworkInfoForPosition nInfo = netManager.GetNetworkInfoFromBRPosition(new(blockRung.BlockRow_, c, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG));
                    LadderNetwork nt = nInfo?.Net;
                    if (nt == null)
                        continue;

                    int ox = (int)pLine.X + Dim.Block0OffsetX + c * Dim.SideWithGridLine + Dim.LineGridOffset;

                    RenderText(dc, $"{nt.NetID},{nInfo?.LNNode?.NodeType}", new Point(ox, pLine.Y), Brushes.DeepPink, new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)));

                    // There could be multiple wires in the same segment
                    string[] aWires = new string[] { "", "", "" };
                    // Index 0 is the left part, 1 the centre part and 2 the right part, matching
                    // the aWires slots.
                    TextAlignment[] aTextAlignment = new TextAlignment[] { TextAlignment.Left, TextAlignment.Center, TextAlignment.Right };
                    foreach (LadderNetwork.WireSegment ws in nInfo.WireSegments)
                    {
                        LadderNetwork.Wire w = nt.GetWire(ws);
                        // A segment flagged HWIRE goes to the centre only. Other segments may be
                        // listed both left (HIN) and right (HOUT, VUP or VDOWN).
                        if (ws.SegmentType.HasFlag(LadderNetwork.WireSegmentType.HWIRE))
                        {
                            // Joins indices with a comma, e.g. wires 3 and 7 give "3, 7".
                            aWires[1] += string.IsNullOrEmpty(aWires[1]) ? w.Idx.ToString() : $", {w.Idx}";
                        }
                        else
                        {
                            if (ws.SegmentType.HasFlag(LadderNetwork.WireSegmentType.HIN))
                                aWires[0] += string.IsNullOrEmpty(aWires[0]) ? w.Idx.ToString() : $", {w.Idx}";
                            if (ws.SegmentType.HasFlag(LadderNetwork.WireSegmentType.HOUT) || ws.SegmentType.HasFlag(LadderNetwork.WireSegmentType.VUP) || ws.SegmentType.HasFlag(LadderNetwork.WireSegmentType.VDOWN))
                                aWires[2] += string.IsNullOrEmpty(aWires[2]) ? w.Idx.ToString() : $", {w.Idx}";
                        }
                    }
                    bool firstWire = true;
                    // radius is Side1to2 here, so the strip is centred on the cell's middle line
                    // and is one DynamicRungLineHeight tall.
                    Point pWire = new(pLine.X + Dim.Block0OffsetX + c * Dim.SideWithGridLine + Dim.LineGridOffset, pLine.Y + radius - Dim.DynamicRungLineHeight / 2);
                    Rect rWire = new(pWire, new Size(Dim.BlockSize.Width, Dim.DynamicRungLineHeight));
                    for (int lbl = 0; lbl < 3; lbl++)
                    {
                        if (string.IsNullOrEmpty(aWires[lbl]) == true)
                            continue;

                        // The translucent backing is drawn once per cell, and only when at least
                        // one part has text.
                        if (firstWire == true)
                        {
                            firstWire = false;
                            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), null, rWire);
                        }
                        RenderText(dc, aWires[lbl], rWire, Brushes.Chartreuse, null, aTextAlignment[lbl]);
                    }
                }
            }
        }




        /// <summary>
        /// Draws the network graphs over the ladder. The first pass collects the distinct graphs
        /// used by cells in range; the HashSet drops repeats, since many cells share one network.
        /// The second pass draws each graph's virtual nodes as dots, arrows to the standard nodes
        /// they connect to, and lines between consecutive multiple-input nodes.
        /// </summary>
        public void RenderLNGraph(DrawingContext dc, LadderNetworkManager netManager, int reducedGraphIdx)
        {
            if (dc == null || ladder_ == null || ladder_.IsDead || aRowHeightAndOffsetInfo_ == null || RungsToRender.IsValidAndPositive == false || RungsToRender.Length != aRowHeightAndOffsetInfo_.Length || netManager == null || netManager.Networks.Count < 1)
                return;

            HashSet<NGraph> hnt = new HashSet<NGraph>();
            // These brushes and the pens below are frozen because each is reused across many draw
            // calls.
            SolidColorBrush brNormal = new SolidColorBrush(Color.FromArgb(120, 0, 255, 153)); if (brNormal.CanFreeze == true) brNormal.Freeze();
            SolidColorBrush brDriving = new SolidColorBrush(Color.FromArgb(120, 0, 153, 255)); if (brDriving.CanFreeze == true) brDriving.Freeze();
            SolidColorBrush brError = new SolidColorBrush(Color.FromArgb(120, 255, 0, 0)); if (brError.CanFreeze == true) brError.Freeze();


            IReadOnlyList<Rung> rws = ladder_.AllRungs_;
            if (rws == null || rws.Count < 1)
                return;

            for (int r = RungsToRender.from; r <= RungsToRender.to && r < rws.Count; r++)
            {
                BlockRung blockRung = rws[r] as BlockRung;
                if (blockRung == null)
                    continue;

                for (int c = 0; c < 10; c++)
                {
                    SourceReferencePosition ssp = new(blockRung.BlockRow_, c, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG);
                    LadderNetwork nt = netManager.GetNetworkInfoFromBRPosition(ssp)?.Net;
                    if (nt == null)
                        continue;

                    // LimitMax is given the last valid reduced-graph index as its bound. With a
                    // null or empty ReducedGraphs the bound is -1, and a negative index selects
                    // the full NetGraph.
                    int reducedGraphIndexToUse = UTILS.Utils.LimitMax<int>(reducedGraphIdx, (nt.ReducedGraphs?.Count ?? 0) - 1);
                    NGraph g = reducedGraphIndexToUse < 0 ? nt.NetGraph : nt.ReducedGraphs[reducedGraphIndexToUse];
                    if (g?.VirtualNodes != null)
                        hnt.Add(g);
                }
            }

            foreach (NGraph g in hnt)
            {
                // Graphs with errors are drawn red. The others alternate by NetID: odd ids use
                // brNormal and even ids use brDriving.
                SolidColorBrush br = g.HasErrors ? brError : g.NetID % 2 == 1 ? brNormal : brDriving;
                Pen pen = new Pen(br, Dim.WireThickness); if (pen.CanFreeze == true) pen.Freeze();
                // Created once per graph, so each standard node gets its disc and label once per
                // graph even when several virtual nodes point at it.
                HashSet<StandardNode> markedNodes = new();
                foreach (VirtualNode vn in g.VirtualNodes)
                {
                    // A null list counts as empty, because `null > 0` is false. Virtual nodes with
                    // no connection on either side are skipped.
                    if (vn == null || (vn.ConnectedToSNInput?.Count > 0 == false && vn.ConnectedToSNOutput?.Count > 0 == false))
                        continue;

                    Point p = GetCenterPointOfBlockFromUniversalPosition(vn.Position);
                    // The dot sits a quarter side below the block centre and half a grid step to
                    // the right, between two cells.
                    double vnY = p.Y + Dim.Side1to4;
                    double vnX = p.X + Dim.SideWithGridLine / 2;

                    Pen penOO = null;
                    // Source and terminal virtual nodes are moved above the centre and get a thin
                    // yellow outline.
                    if (vn.IsSource || vn.IsTerminal)
                    {
                        penOO = new Pen(Brushes.Yellow, Dim.Side1to72); if (penOO.CanFreeze == true) penOO.Freeze();

                        vnY = p.Y - Dim.Side3to8;
                    }
                    // The pen is null here for ordinary virtual nodes, so they are filled with no
                    // outline.
                    dc.DrawEllipse(br, penOO, new Point(vnX, vnY), Dim.Side1to8, Dim.Side1to8);

                    // Input and output markers
                    DrawArrowsAndStandardNodes(dc, vn.ConnectedToSNInput, vnX, vnY, true, br, pen, markedNodes);
                    // Input connections are drawn with the arrow tip at the standard node. Output
                    // connections point the other way, back toward the virtual node.
                    DrawArrowsAndStandardNodes(dc, vn.ConnectedToSNOutput, vnX, vnY, false, br, pen, markedNodes);
                }

                // OUTPUT IS CONNECTED TO MULTIPLE INPUTS
                if (g.HasOutputWithMmultipleInputs == true)
                    for (int i = 0; i < g.MultipleInputNodes.Count - 1; i++)
                    {
                        Point p1 = GetCenterPointOfBlockFromUniversalPosition(g.MultipleInputNodes[i].Position);
                        Point p2 = GetCenterPointOfBlockFromUniversalPosition(g.MultipleInputNodes[i + 1].Position);
                        dc.DrawLine(pen, new(p1.X, p1.Y + Dim.Side1to4 - Dim.Side1to72), new(p2.X, p2.Y - Dim.Side1to4 + Dim.Side1to72));
                    }
            }
        }


        /// <summary>
        /// Returns a rung's top Y, or NaN for a rung the ladder does not have. In relative mode,
        /// rungs in range come straight from the row table. Rungs out of range are converted from
        /// absolute values and can be negative for rungs above the range. Absolute mode adds up
        /// heights from the first rung down to rung idx.
        /// </summary>
        public double RungIdxToOffsetY(int idx, bool relativeToTheFirstRungOnScreen)
        {
            if (ladder_?.GetRung(idx) == null)
                return Double.NaN;

            if (relativeToTheFirstRungOnScreen)
            {
                if (aRowHeightAndOffsetInfo_ == null || RungsToRender.IsValidAndPositive == false || RungsToRender.Length != aRowHeightAndOffsetInfo_.Length)
                    return Double.NaN;

                if (RungsToRender.IsValueInRange(idx))
                {
                    int offsetInAllRungs = idx - RungsToRender.from;
                    return aRowHeightAndOffsetInfo_[offsetInAllRungs].OffsetY;
                }
                else
                {
                    // Computed once per instance. RungsToRender cannot change, so the first rung
                    // stays the same.
                    if (Double.IsNaN(absoluteOffsetYOfTheFirstRenderedRung_))
                        absoluteOffsetYOfTheFirstRenderedRung_ = RungIdxToOffsetY(RungsToRender.from, false);
                    return RungIdxToOffsetY(idx, false) - absoluteOffsetYOfTheFirstRenderedRung_;
                }
            }
            else
            {
                double offsetY = Dim.LineGridThickness;
                if (idx == 0)
                    return offsetY;

                // Without comment rungs every rung has the fixed height, e.g. idx 3 with height 40
                // and thickness 1 gives 1 + 120 = 121.
                IReadOnlyList<CommentRung> ics = ladder_.CommentRungs_;
                if (ics == null || ics.Count < 1)
                    return offsetY + idx * Dim.RungSize.Height;

                int cntIC = 0;
                foreach (CommentRung cr in ics)
                {
                    // Comment rungs with no row (null, or a negative Row_) are ignored.
                    if (cr == null || cr.Row_ < 0)
                        continue;

                    // Stops at the first comment rung at or after idx, so this sum is right only
                    // if CommentRungs_ is ordered by Row_.
                    if (cr.Row_ >= idx)
                        break;

                    offsetY += Dim.GetDynamicRungHeight(cr.NumberOfLines);
                    cntIC++;
                }

                // Comment rungs use their dynamic height and all other rungs use the fixed one.
                // Example with idx 5, one comment rung at row 2 of dynamic height 60,
                // RungSize.Height 40 and thickness 1: 1 + 60 + (5-1)·40 = 221.
                offsetY += (idx - cntIC) * Dim.RungSize.Height;
                return offsetY;
            }
        }


        /// <summary>
        /// Maps a Y in rung-area coordinates to a rung index. It returns -2 for a negative Y or an
        /// unusable row table, and -1 for a Y above the first rung's top or below the last rung's
        /// bottom.
        /// </summary>
        public int GetRungIdxFromY(double y)
        {
            if (y < 0 || aRowHeightAndOffsetInfo_ == null || RungsToRender.IsValidAndPositive == false || RungsToRender.Length != aRowHeightAndOffsetInfo_.Length)
                return -2;

            int maxIdx = aRowHeightAndOffsetInfo_.Length - 1;
            for (int i = 0; i <= maxIdx; i++)
            {
                // The first row whose top is below y tells that the row before it holds y. Example
                // with offsets 1 and 41: y = 20 gives from + 0, and y = 0.5 gives -1.
                if (y < aRowHeightAndOffsetInfo_[i].OffsetY)
                {
                    int result = i - 1;
                    return result >= 0 ? RungsToRender.from + result : -1;
                }
            }
            RowInfo ri = aRowHeightAndOffsetInfo_[maxIdx];
            // Past every row top, y belongs to the last row unless it goes beyond that row's
            // bottom, e.g. 150 > 41 + 59 gives -1.
            return y > ri.OffsetY + ri.Height ? -1 : RungsToRender.from + maxIdx;
        }


        /// <summary>
        /// Drawing used when the element is shown on its own: main background, then the rungs moved
        /// down to leave room for the column-number header, then the header. No cursor and no PLC
        /// data are used.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (renderBackground_)
                dc.DrawRectangle(CS.BrushBackgroundMain, null, new Rect(DesiredSize));

            // The shift matches the extra CommentRungMinSize.Height that IntitData adds to
            // sizeAll_.
            dc.PushTransform(new TranslateTransform(0, Dim.CommentRungMinSize.Height - Dim.LineGridThickness));
            RenderRungs(dc, false, null);
            dc.Pop();
            RenderHeaderWithoutBackground(dc, false);
        }


        /// <summary>
        /// Ignores the available size. If IntitData returned early, sizeAll_ was never set and
        /// stays an empty Size.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            return sizeAll_;
        }


        /// <summary>
        /// Draws a block rung: nine dashed vertical lines that split the ten columns, an optional
        /// "B" number, then the ten cells, each drawn by RenderBlock in its own translated space.
        /// </summary>
        protected void RenderBlockRung(DrawingContext dc, BlockRung br, bool isActive, PLCData pd)
        {
            if (br == null)
                return;

            const int offsetY = 0;
            double lineHeight = Dim.SideWithGridLine; // From one grid line to the next one  
            int lineWidth = Dim.SideWithGridLine;

            // Render the grid lines around the codes block
            int x = 2 * Dim.Side + Dim.WireSideThickness + Dim.LineGridOffset;
            for (int i = 0; i < 9; i++)
            {
                dc.DrawLine(penGridLine_, new Point(x, offsetY), new Point(x, lineHeight));
                x += lineWidth;
            }


            if (Properties.Settings.Default.IsShowBlockRungNumbers)
            {
                // The block-row number is shown 1-based with five digits, e.g. BlockRow_ 0 gives
                // "B00001".
                FormattedText ft = new(
                                        string.Format("B{0:D5}", br.BlockRow_ + 1), 
                                        CultureInfo.InvariantCulture, 
                                        FlowDirection.LeftToRight,
                                        Set.FontTypeface_, 
                                        Dim.FontSize, 
                                        isActive ? CS.BrushTextBlockRungNumber : CS.BrushTextInactive, 
                                        null, TextFormattingMode.Display);
                ft.TextAlignment = TextAlignment.Center;
                dc.DrawText(ft, new Point(Dim.Side1to2, Dim.Side1to72));
            }




            // Render blocks
            LadderPosition apc = ladder_?.Selection_?.apc ?? new(-1, -1);
            LadderPosition psc = ladder_?.Selection_?.psc ?? new(-1, -1);
            // True when the selection is in rung mode and covers this rung. RenderRung has then
            // already painted the whole rung with the selected background.
            bool isSelectedRung = ladder_ != null && ladder_.Selection_?.IsRungsSelected == true && ladder_.Selection_.riRungs.IsValueInRange(br.Row_);
            x = Dim.Block0OffsetX;
            for (int c = 0; c < 10; c++)
            {
                dc.PushTransform(new TranslateTransform(x, 0));

                Block b = br.GetBlock(c);
                // In a selected rung, only the block at psc draws its own background, so the other
                // cells keep the rung's selected colour.
                bool renderBackground = renderBackground_ && (isSelectedRung == false || b.Pos_ == psc);
                RenderBlock(dc, b, isActive, renderBackground, apc, psc, pd);

                dc.Pop();

                x += lineWidth;
            }
        }


        /// <summary>
        /// Draws a comment rung: the selected-cursor background when psc differs from apc and sits
        /// on this row, a "C" number for comments with more than one line, then the text wrapped to
        /// the comment width and height and cut with an ellipsis.
        /// </summary>
        protected void RenderCommentRung(DrawingContext dc, CommentRung cr, bool isActive)
        {
            if (cr == null)
                return;
            
            if (renderBackground_)
            {
                LadderSelection ls = ladder_?.Selection_;
                if (ls != null && ls.psc != ls.apc)
                {
                    // Row_ - RungsToRender.from indexes this rung's entry, so the fill matches the
                    // rung's height.
                    if (cr.Row_ == ls.psc.ir)
                        dc.DrawRectangle(CS.BrushBackgroundSelectedCursor, null, new Rect(Dim.Block0OffsetX, 0, Dim.RungSize.Width - Dim.Side - 2 * Dim.WireSideThickness, aRowHeightAndOffsetInfo_[cr.Row_ - RungsToRender.from].Height));
                }
            }


            if (Properties.Settings.Default.IsShowCommentRungNumbers && cr.NumberOfLines > 1)
            {
                FormattedText ftNumber = new(string.Format("C{0:D5}", cr.CommentRow_ + 1), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Set.FontTypeface_, Dim.FontSize, isActive ? CS.BrushTextCommentRungNumber : CS.BrushTextInactive, null, TextFormattingMode.Display);
                ftNumber.TextAlignment = TextAlignment.Center;
                dc.DrawText(ftNumber, new Point(Dim.Side1to2, Dim.Side1to72));
            }


            string text = cr.Text_;
            if (string.IsNullOrEmpty(text))
                return;

            // User text is shaped with the current culture. Numbers and labels elsewhere use
            // InvariantCulture.
            FormattedText ft = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Set.FontTypeface_, Dim.FontSize, isActive ? CS.BrushText : CS.BrushTextInactive, null, TextFormattingMode.Display);
            ft.MaxTextWidth = Dim.MaxCommentRungTextWidth;
            ft.TextAlignment = TextAlignment.Left;
            ft.LineHeight = Dim.DynamicRungLineHeight;
            ft.Trimming = TextTrimming.CharacterEllipsis;
            ft.MaxTextHeight = Dim.MaxCommentRungTextHeight;

            double offsetX = Dim.Block0OffsetX + Dim.FontSizeHalfOffset;
            dc.DrawText(ft, new Point(offsetX, Dim.FontSizeHalfOffset));
        }

        /// <summary>
        /// Draws a rung's background and its right-aligned 1-based number, then hands off by rung
        /// type. A rung after END is passed on as inactive, so its blocks and text take the
        /// inactive colours.
        /// </summary>
        protected void RenderRung(DrawingContext dc, Rung r, int cursorRow, double height, PLCData pd)
        {
            if (r == null)
                return;

            // True when END was not found, or when this row is at or before the END row.
            bool isOnBeforeEND = RungIdxOfEND < 0 || r.Row_ <= RungIdxOfEND;

            if (renderBackground_)
            {
                LadderSelection ls = ladder_?.Selection_;
                // A rung-mode selection covering this row wins. Otherwise a rung before END uses
                // the main brush and a rung after END the inactive one.
                Brush brRungAndData = ls != null && ls.isModeRungs == true && ls.riRungs.IsValueInRange(r.Row_) ? CS.BrushBackgroundSelected : isOnBeforeEND == true ? CS.BrushBackgroundMain : CS.BrushBackgroundInactive;
                // The main brush is already on screen from OnRender or the caller, so it is not
                // drawn again.
                if (brRungAndData != CS.BrushBackgroundMain)
                    dc.DrawRectangle(brRungAndData, null, new Rect(new Size(Dim.RungSize.Width, aRowHeightAndOffsetInfo_[r.Row_ - RungsToRender.from].Height)));
            }


            FormattedText ft = new(string.Format("{0:D5}", r.Row_ + 1), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Set.FontTypeface_, Dim.FontSizeRungNumber, cursorRow == r.Row_ ? CS.BrushCursor : isOnBeforeEND == true ? CS.BrushTextRungNumber : CS.BrushTextInactive, null, TextFormattingMode.Display);
            ft.TextAlignment = TextAlignment.Center;
            // Centres the number vertically, e.g. height 39 with font size 12 gives floor(13.5) =
            // 13.
            dc.DrawText(ft, new Point(Dim.Side1to2, Math.Floor((height - Dim.FontSizeRungNumber) / 2.0)));


            // Only block and comment rungs have content. Any other type shows just its background
            // and number.
            if (r.RungType_ == Rung.RungType.BLOCK)
                RenderBlockRung(dc, r as BlockRung, isOnBeforeEND, pd);
            else if (r.RungType_ == Rung.RungType.COMMENT)
                RenderCommentRung(dc, r as CommentRung, isOnBeforeEND);
        }



        /// <summary>
        /// Builds the text shown under a non-bit block. Bit blocks show their state by pen colour,
        /// so they get null. Timers take TimerData.Text; other operands take the register value in
        /// decimal. Missing data gives null, and RenderBlock then draws nothing.
        /// </summary>
        protected string GetNewRenderValue(Block blk, PLCData pd)
        {
            if (pd == null || blk == null || GroupBitBlocks_.Contains(blk.BlockType_))
                return null;

            PLC_Operand op = GetMonitorOpForBlock(blk);
            if (op == null)
                return null;

            string result = null;
            if (op.Type_ == PLC_Operand.OpType.T)
            {
                TimerData td = pd.GetTimerData(op.Value_);
                if (td?.Text != null)
                    result = td.IsRunning == true && td.IsON == false ? UTILS.Utils.SubStr(td.Text, 0, td.Text.Length - 1) : td.Text;
            }
            else
            {
                int? val = pd.GetReg(op);
                if (val != null)
                    result = PLC_Operand.GetFromatedValueString(op, val.Value, ViewFormat.DECIMAL, false, null);
            }
            return result;
        }


        /// <summary>
        /// Packs the per-block drawing choices. Background priority: the selected cursor (psc that
        /// is not apc), then selected, then active, then inactive. Shape pen priority: inactive,
        /// then OFF, then ON with a PLC error, which uses the error pen, then ON.
        /// </summary>
        protected DrawSettings GetDrawSettings(LadderPosition apc, LadderPosition psc, LadderPosition blkPos, bool isSelected, int col, bool isMBAfterHead, bool isActive, bool isON, bool isPLCError)
        {
            return new DrawSettings
            {
                isActive = isActive,
                dim = Dim,
                set = Set,
                cs = CS,
                background = blkPos == psc && blkPos != apc ? CS.BrushBackgroundSelectedCursor : isSelected == true ? CS.BrushBackgroundSelected : isActive == true ? CS.BrushBackgroundRungAndData : CS.BrushBackgroundInactive,
                pShape = isActive == false ? penShapeInactive_ : isON == false ? penShape_ : isPLCError ? penErrorFront_ : penShapeOn_,
                pWireIn = isActive == false ? penWireInactive_ : penWire_,
                pWireOut = isActive == false ? penWireInactive_ : penWire_,
                olm = ladder_?.OperandLabelManager_,
            };
        }


        /// <summary>
        /// Tells whether a block counts as ON. Timers and counters read the T or C bit numbered by
        /// Oper1_.Value_. Other blocks need exactly one operand and a type in GroupCanBeON_ or an
        /// instruction in GroupInsCanBeON_. Missing data always gives false.
        /// </summary>
        protected static bool GetIsON(Block blk, PLCData pd)
        {
            if (pd == null || blk?.Ins_ == null)
                return false;

            PLC_Instruction ins = blk.Ins_;
            PLC_Instruction.InsType insType = blk.Ins_.Type_;

            if (insType == PLC_Instruction.InsType.CNT || PLC_Instruction.GroupTimer_.Contains(insType))
            {
                // A missing Oper1_ becomes -1 and is rejected just below.
                int? val = ins.Oper1_?.Value_ ?? -1;
                if (val < 0)
                    return false;

                return pd.GetBit(new PLC_Operand(insType == PLC_Instruction.InsType.CNT ? PLC_Operand.OpType.C : PLC_Operand.OpType.T, val.Value, false, false)) == PLCData.BitState.ON;
            }
            else if (ins.NumOfOperands_ != 1 || GroupCanBeON_.Contains(blk.BlockType_) == false && GroupInsCanBeON_.Contains(insType) == false)
                return false;

            // Barred coil and contact are ON when their bit is OFF.
            if (blk.BlockType_ == Block.BlockType.CLB || blk.BlockType_ == Block.BlockType.CTB)
                return pd.GetBit(ins.Oper1_) == PLCData.BitState.OFF;

            return pd.GetBit(ins.Oper1_) == PLCData.BitState.ON;

        }


        /// <summary>
        /// Shape painters draw in block-cell coordinates from 0 to Side. Wires end at the cell's
        /// middle line, reach left past the grid line and right to SideWithGridLine, so they join
        /// the neighbouring cells. The contact is two vertical strokes, at Side3to8 and Side5to8,
        /// with a gap in the wire between them.
        /// </summary>
        protected static void drawShapeContact(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;

            dm.DrawLine(ds.pWireIn, new Point(-dim.LineGridThickness, dim.Side1to2), new Point(dim.Side3to8, dim.Side1to2));
            dm.DrawLine(ds.pWireIn, new Point(dim.Side5to8, dim.Side1to2), new Point(dim.SideWithGridLine, dim.Side1to2));
            dm.DrawLine(ds.pShape, new Point(dim.Side3to8, dim.Side3to8), new Point(dim.Side3to8, dim.Side5to8));
            dm.DrawLine(ds.pShape, new Point(dim.Side5to8, dim.Side3to8), new Point(dim.Side5to8, dim.Side5to8));
        }


        /// <summary>
        /// Coil: a circle on the cell centre whose radius is Side1to8 less Side1to72, with the wire
        /// broken around it.
        /// </summary>
        protected static void drawShapeCoil(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;
            dm.DrawLine(ds.pWireIn, new Point(-dim.LineGridThickness, dim.Side1to2), new Point(dim.Side3to8 + dim.ShapeLineOffset, dim.Side1to2));
            dm.DrawLine(ds.pWireIn, new Point(dim.Side5to8, dim.Side1to2), new Point(dim.SideWithGridLine, dim.Side1to2));
            dm.DC.DrawEllipse(null, ds.pShape, new Point(dim.Side1to2, dim.Side1to2), dim.Side1to8 - dim.Side1to72, dim.Side1to8 - dim.Side1to72);
        }


        /// <summary>
        /// A slash from lower left to upper right, drawn over the shape. It marks the barred
        /// variants CLB, CTB, FEB and REB.
        /// </summary>
        protected static void drawShapeBar(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;
            dm.DC.DrawLine(ds.pShape, new Point(dim.Side3to8 - dim.Side1to72, dim.Side5to8), new Point(dim.Side5to8 + dim.Side1to72, dim.Side3to8));
        }


        /// <summary>
        /// Vertical stem plus a filled triangle with its apex at Side3to8 and its base just above
        /// the centre. Used by RE and REB.
        /// </summary>
        protected static void drawShapeArrowUp(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;
            dm.DrawLine(ds.pShape, new Point(dim.Side1to2, dim.Side3to8 + dim.Side1to72), new Point(dim.Side1to2, dim.Side5to8));

            // The geometry is frozen after it is built, so it can no longer be changed while it is
            // drawn.
            StreamGeometry sg = new();
            sg.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext sgc = sg.Open())
            {
                sgc.BeginFigure(new(dim.Side1to2 - dim.Side1to16, dim.Side1to2 - dim.ShapeLineThickness), true, true);
                sgc.LineTo(new(dim.Side1to2, dim.Side3to8), true, false);
                sgc.LineTo(new(dim.Side1to2 + dim.Side1to16, dim.Side1to2 - dim.ShapeLineThickness), true, false);
            }
            sg.Freeze();

            dm.DC.DrawGeometry(ds.pShape.Brush, ds.pShape, sg);
        }


        /// <summary>
        /// Mirror image of the up arrow: the apex is at Side5to8 and the base just below the
        /// centre. Used by FE and FEB.
        /// </summary>
        protected static void drawShapeArrowDown(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;
            dm.DrawLine(ds.pShape, new Point(dim.Side1to2, dim.Side3to8), new Point(dim.Side1to2, dim.Side5to8 - dim.Side1to72));

            StreamGeometry sg = new();
            sg.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext sgc = sg.Open())
            {
                sgc.BeginFigure(new(dim.Side1to2 - dim.Side1to16, dim.Side1to2 + dim.ShapeLineThickness), true, true);
                sgc.LineTo(new(dim.Side1to2, dim.Side5to8), true, false);
                sgc.LineTo(new(dim.Side1to2 + dim.Side1to16, dim.Side1to2 + dim.ShapeLineThickness), true, false);
            }
            sg.Freeze();

            dm.DC.DrawGeometry(ds.pShape.Brush, ds.pShape, sg);
        }


        /// <summary>
        /// Box sides at Side1to8 and Side7to8, with the wire ending at each side.
        /// </summary>
        protected static void drawShapeIns(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;
            dm.DrawLine(ds.pWireIn, new Point(-dim.LineGridThickness, dim.Side1to2), new Point(dim.Side1to8, dim.Side1to2));
            dm.DrawLine(ds.pWireIn, new Point(dim.Side7to8, dim.Side1to2), new Point(dim.SideWithGridLine, dim.Side1to2));
            dm.DrawLine(ds.pShape, new Point(dim.Side1to8, dim.Side3to8), new Point(dim.Side1to8, dim.Side5to8));
            dm.DrawLine(ds.pShape, new Point(dim.Side7to8, dim.Side3to8), new Point(dim.Side7to8, dim.Side5to8));
        }


        /// <summary>
        /// An outlined rectangle from Side1to8, Side1to4 tall. The wire leaves it Side1to8 from the
        /// right edge.
        /// </summary>
        protected static void drawShapeEnd(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;
            dm.DrawLine(ds.pWireIn, new Point(-dim.LineGridThickness, dim.Side1to2), new Point(dim.Side1to8, dim.Side1to2));
            dm.DrawLine(ds.pWireIn, new Point(dim.Side - dim.Side1to8, dim.Side1to2), new Point(dim.SideWithGridLine, dim.Side1to2));
            dm.DrawRectangle(null, ds.pShape, new Rect(dim.Side1to8, dim.Side3to8, dim.Side1to2 + dim.Side1to4, dim.Side1to4));
        }


        /// <summary>
        /// Multi-block head: a top bar at Side3to8 and two sides that run down to the cell's
        /// bottom, so they join the next item's sides.
        /// </summary>
        protected static void drawShapeMB_Head(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;
            dm.DrawLine(ds.pWireIn, new Point(-dim.LineGridThickness, dim.Side1to2), new Point(dim.Side1to8, dim.Side1to2));
            dm.DrawLine(ds.pWireIn, new Point(dim.Side7to8, dim.Side1to2), new Point(dim.SideWithGridLine, dim.Side1to2));
            dm.DrawLine(ds.pShape, new Point(dim.Side1to8, dim.Side3to8 - dim.ShapeLineOffset), new Point(dim.Side1to8, dim.SideWithGridLine));
            dm.DrawLine(ds.pShape, new Point(dim.Side7to8, dim.Side3to8 - dim.ShapeLineOffset), new Point(dim.Side7to8, dim.SideWithGridLine));
            dm.DrawLine(ds.pShape, new Point(dim.Side1to8, dim.Side3to8), new Point(dim.Side7to8, dim.Side3to8));
        }


        /// <summary>
        /// Middle input item: sides through the full height, and a wire entering from x = 0.
        /// </summary>
        protected static void drawShapeMB_In(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;
            dm.DrawLine(ds.pWireIn, new Point(0, dim.Side1to2), new Point(dim.Side1to8, dim.Side1to2));
            dm.DrawLine(ds.pShape, new Point(dim.Side1to8, -dim.LineGridThickness), new Point(dim.Side1to8, dim.SideWithGridLine));
            dm.DrawLine(ds.pShape, new Point(dim.Side7to8, -dim.LineGridThickness), new Point(dim.Side7to8, dim.SideWithGridLine));
        }


        /// <summary>
        /// Last item: sides that stop just below Side5to8, closed by a bottom bar at Side5to8.
        /// </summary>
        protected static void drawShapeMB_Tail(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;
            dm.DrawLine(ds.pWireIn, new Point(0, dim.Side1to2), new Point(dim.Side1to8, dim.Side1to2));
            dm.DrawLine(ds.pShape, new Point(dim.Side1to8, -dim.LineGridThickness), new Point(dim.Side1to8, dim.Side5to8 + dim.ShapeLineOffset));
            dm.DrawLine(ds.pShape, new Point(dim.Side7to8, -dim.LineGridThickness), new Point(dim.Side7to8, dim.Side5to8 + dim.ShapeLineOffset));
            int _y = dim.Side5to8;
            dm.DrawLine(ds.pShape, new Point(dim.Side1to8, _y), new Point(dim.Side7to8, _y));
        }


        /// <summary>
        /// Filler item with sides only and no wire, for multi-block rows that take no input.
        /// </summary>
        protected static void drawShapeMB_Spacer(DrawMaster dm, ref DrawSettings ds)
        {
            if (dm == null)
                return;

            UILDimensions dim = ds.dim;
            dm.DrawLine(ds.pShape, new Point(dim.Side1to8, -dim.LineGridThickness), new Point(dim.Side1to8, dim.SideWithGridLine));
            dm.DrawLine(ds.pShape, new Point(dim.Side7to8, -dim.LineGridThickness), new Point(dim.Side7to8, dim.SideWithGridLine));
        }


        /// <summary>
        /// Operand label such as name + number + "L" for long operands, centred above the shape in
        /// the band from 0 to Side3to8.
        /// </summary>
        protected static void drawTextContactOrCoil(DrawingContext dc, PLC_Operand op, ref DrawSettings ds)
        {
            if (dc == null || op == null)
                return;

            UILDimensions dim = ds.dim;
            string text = string.Format("{0}{1}{2}", PLC_Operand.GetOpName(op.Type_), op.Value_.ToString(), op.IsLong_ ? "L" : "");
            if (String.IsNullOrWhiteSpace(text))
                return;

            FormattedText ft = new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, ds.set.FontTypeface_, dim.FontSizeBlock, UILC.OpToTextBrush(ds.cs, op, ds.isActive), null, TextFormattingMode.Display);
            ft.TextAlignment = TextAlignment.Center;
            dc.DrawText(ft, new Point(dim.Side1to2, (dim.Side3to8 - ft.Height) / 2.0));
        }


        protected static void drawTextComment(DrawingContext dc, Block blk, ref DrawSettings ds)
        {
            if (dc == null || blk == null)
                return;

            string text = blk.GetBlockComment(ds.olm);
            if (string.IsNullOrWhiteSpace(text))
                return;

            UILDimensions dim = ds.dim;
            FormattedText ft = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, ds.set.FontTypeface_, dim.FontSizeBlock, ds.isActive ? ds.cs.BrushTextBlockComment : ds.cs.BrushTextInactive, null, TextFormattingMode.Display);
            ft.TextAlignment = TextAlignment.Left;
            ft.LineHeight = dim.FontSizeBlock;
            ft.Trimming = TextTrimming.None;
            ft.MaxTextWidth = dim.Side;


            double height = GetYFromLineNumber(dim, 4);
            // Text beyond two lines is cut off, since Trimming is None.
            ft.MaxTextHeight = 2.0 * ft.LineHeight;

            dc.DrawText(ft, new Point(0, height + dim.Side1to72 + (dim.Side - height - ft.Height) / 2.0));
        }







        protected static void drawTextIns(DrawingContext dc, PLC_Instruction ins, ref DrawSettings ds)
        {
            if (dc == null || ins == null)
                return;

            int opIdx = 0;
            int opCnt = ins.NumOfOperands_;
            drawTextToLineAlignCenter(dc, ins.InsName_, opIdx++, ref ds, ds.isActive ? ds.cs.BrushTextIns : ds.cs.BrushTextInactive);

            if (opCnt < 1)
                return;

            IReadOnlyList<PLC_Operand> operations = ins.GetOperands();
            // Draws no operands if the list is shorter than the instruction's operand count.
            if (operations == null || operations.Count < opCnt)
                return;
            for (int i=0; i < opCnt; i++)
            {
                PLC_Operand op = operations[i];
                if (op != null)
                    drawTextToLineAlignCenter(dc, op.ToString(), opIdx + i, ref ds, UILC.OpToTextBrush(ds.cs, op, ds.isActive));
            }


        }

        protected static void drawTextCNT(DrawingContext dc, IReadOnlyList<PLC_Operand> opList, ref DrawSettings ds)
        {
            int opCnt = PLC_Instruction.GetNumOfOperands(PLC_Instruction.InsType.CNT);
            if (dc == null || opList == null || opList.Count < opCnt || opCnt < 3)
                return;

            drawTextToLine(dc, PLC_Instruction.GetInsName(PLC_Instruction.InsType.CNT), 0, ds.dim.Side1to2, ref ds, ds.isActive ? ds.cs.BrushTextIns : ds.cs.BrushTextInactive, TextAlignment.Right);

            int opIdx = 0;
            PLC_Operand op = opList[opIdx++]; if (op != null)
                drawTextToLine(dc, op.ToString(), 0, ds.dim.Side1to2 + ds.dim.Side1to16, ref ds, UILC.OpToTextBrush(ds.cs, op, ds.isActive), TextAlignment.Left);
            while (opIdx < opCnt)
            {
                op = opList[opIdx]; if (op != null)
                    drawTextToLineAlignCenter(dc, op.ToString(), opIdx, ref ds, UILC.OpToTextBrush(ds.cs, op, ds.isActive));
                opIdx++;
            }
        }


        /// <summary>
        /// Draws text at text line lineNumber and at the given x and alignment, with no shrinking.
        /// </summary>
        protected static void drawTextToLine(DrawingContext dc, string text, int lineNumber, double x, ref DrawSettings ds, Brush bText, TextAlignment align)
        {
            if (dc == null || string.IsNullOrWhiteSpace(text) || lineNumber < 0)
                return;


            UILDimensions dim = ds.dim;

            double y = GetYFromLineNumber(dim, lineNumber);
            FormattedText ft = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, ds.set.FontTypeface_, dim.FontSizeBlock, bText, null, TextFormattingMode.Display);
            ft.TextAlignment = align;
            dc.DrawText(ft, new Point(x, y));
        }


        /// <summary>
        /// Draws centred text on a line and shrinks the font one point at a time until it fits
        /// BlockSize.Width. Example: with block font 10, a width of 70 at size 10 and 63 at size 9
        /// against a block width 64, size 9 is used.
        /// </summary>
        protected static void drawTextToLineAlignCenter(DrawingContext dc, string text, int lineNumber, ref DrawSettings ds, Brush bText)
        {
            if (dc == null || string.IsNullOrWhiteSpace(text) || lineNumber < 0)
                return;


            UILDimensions dim = ds.dim;

            double y = GetYFromLineNumber(dim, lineNumber);
            int fontSize = dim.FontSizeBlock;
            FormattedText ft = null;
            while (true)
            {
                ft = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, ds.set.FontTypeface_, fontSize, bText, null, TextFormattingMode.Display);
                // Below 3 points the text is drawn even if it still overflows, so the loop always
                // ends.
                if (fontSize < 3)
                    break;

                if (ft.Width <= dim.BlockSize.Width)
                    break;

                fontSize--;
            }

            ft.TextAlignment = TextAlignment.Center;
            dc.DrawText(ft, new Point(dim.Side1to2, y));
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static double GetYFromLineNumber(UILDimensions dim, int lineNumber)
        {
            return 2.0 * dim.Side1to72 + lineNumber * dim.Side1to6;
        }


        /// <summary>
        /// Draws the multi-block input name for inputIndex (0 head, 1 middle, 2 tail), left-aligned
        /// just inside the box and centred vertically in the cell.
        /// </summary>
        protected static void drawTextMBinput(DrawingContext dc, PLC_Instruction ins, int inputIndex, ref DrawSettings ds)
        {
            if (dc == null || ins == null || inputIndex < 0)
                return;

            UILDimensions dim = ds.dim;
            string text = ins.GetInputNameOfMB(inputIndex);
            if (string.IsNullOrWhiteSpace(text))
                return;

            FormattedText ft = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, ds.set.FontTypeface_, dim.FontSizeBlock, ds.isActive ? ds.cs.BrushTextMBInput : ds.cs.BrushTextInactive, null, TextFormattingMode.Display);
            ft.TextAlignment = TextAlignment.Left;
            dc.DrawText(ft, new Point(dim.Side1to8 + dim.Side1to72, (dim.Side - ft.Height) / 2.0));
        }





        // /////////// BLOCK DRAW's START HERE
        protected static void drawBLockCL(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            // Each painter lays down the shape first, then the operand label, then the block
            // comment, so the text sits on top.
            drawShapeCoil(dm, ref ds);
            drawTextContactOrCoil(dm.DC, blk.Ins_?.Oper1_, ref ds);

            drawTextComment(dm.DC, blk, ref ds);
        }


        protected static void drawBLockCLB(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            drawShapeCoil(dm, ref ds);
            // The bar goes after the coil, so the slash crosses the circle.
            drawShapeBar(dm, ref ds);
            drawTextContactOrCoil(dm.DC, blk.Ins_?.Oper1_, ref ds);

            drawTextComment(dm.DC, blk, ref ds);
        }


        protected static void drawBLockCT(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            drawShapeContact(dm, ref ds);
            // Plain contact with its operand label and comment.
            drawTextContactOrCoil(dm.DC, blk.Ins_?.Oper1_, ref ds);

            drawTextComment(dm.DC, blk, ref ds);
        }


        protected static void drawBLockCTB(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            drawShapeContact(dm, ref ds);
            // Barred contact: contact, then the slash.
            drawShapeBar(dm, ref ds);
            drawTextContactOrCoil(dm.DC, blk.Ins_?.Oper1_, ref ds);

            drawTextComment(dm.DC, blk, ref ds);
        }


        protected static void drawBLockFE(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            drawShapeContact(dm, ref ds);
            // Falling-edge contact: the contact with the down arrow between its strokes.
            drawShapeArrowDown(dm, ref ds);
            drawTextContactOrCoil(dm.DC, blk.Ins_?.Oper1_, ref ds);

            drawTextComment(dm.DC, blk, ref ds);
        }


        protected static void drawBLockFEB(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            drawShapeContact(dm, ref ds);
            drawShapeArrowDown(dm, ref ds);
            // Barred falling edge adds the slash last.
            drawShapeBar(dm, ref ds);
            drawTextContactOrCoil(dm.DC, blk.Ins_?.Oper1_, ref ds);

            drawTextComment(dm.DC, blk, ref ds);
        }


        protected static void drawBLockINS(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            drawShapeIns(dm, ref ds);

            if (blk.Ins_?.Type_ == PLC_Instruction.InsType.CNT)
                drawTextCNT(dm.DC, blk.Ins_.GetOperands(), ref ds);
            else
                drawTextIns(dm.DC, blk.Ins_, ref ds);

            drawTextComment(dm.DC, blk, ref ds);
        }


        protected static void drawBLockMB(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null || blk.IsMultiBlock_ == false)
                return;

            UIColorScheme cs = ds.cs;
            // Picks the shape and input name for the item type. Items that are not head, tail or
            // IN get the spacer.
            if (blk.BlockMBType_ == Block.BlockMBType.HEAD)
            {
                drawShapeMB_Head(dm, ref ds);
                drawTextMBinput(dm.DC, blk.Ins_, 0, ref ds);
                drawTextToLineAlignCenter(dm.DC, blk.Ins_.InsName_, 4, ref ds, ds.isActive ? cs.BrushTextIns : cs.BrushTextInactive);
            }
            else if (blk.BlockMBType_ == Block.BlockMBType.TAIL)
            {
                drawShapeMB_Tail(dm, ref ds);
                drawTextMBinput(dm.DC, blk.Ins_, 2, ref ds);

                drawTextComment(dm.DC, blk, ref ds);
            }
            else if (blk.BlockMBType_ == Block.BlockMBType.IN)
            {
                drawShapeMB_In(dm, ref ds);
                drawTextMBinput(dm.DC, blk.Ins_, 1, ref ds);
            }
            else
                drawShapeMB_Spacer(dm, ref ds);

            // Drawing the first param value for all three block types
            if (blk.Row_ == blk.MB_.Head_.Row_ + 1)
            {
                PLC_Operand op = blk.Ins_.Oper1_;
                if (op != null)
                {
                    string text = string.Format("{0}{1}{2}", PLC_Operand.GetOpName(op.Type_), op.Value_.ToString(), op.IsLong_ ? "L" : "");
                    drawTextToLineAlignCenter(dm.DC, text, 0, ref ds, UILC.OpToTextBrush(cs, op, ds.isActive));
                }
            }
        }


        protected static void drawBLockRE(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            drawShapeContact(dm, ref ds);
            // Rising-edge contact: contact plus up arrow.
            drawShapeArrowUp(dm, ref ds);
            drawTextContactOrCoil(dm.DC, blk.Ins_?.Oper1_, ref ds);

            drawTextComment(dm.DC, blk, ref ds);
        }


        protected static void drawBLockREB(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            drawShapeContact(dm, ref ds);
            drawShapeArrowUp(dm, ref ds);
            // Barred rising edge adds the slash last.
            drawShapeBar(dm, ref ds);
            drawTextContactOrCoil(dm.DC, blk.Ins_?.Oper1_, ref ds);


            drawTextComment(dm.DC, blk, ref ds);
        }


        protected static void drawBLockWIRE(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            UILDimensions dim = ds.dim;
            // One straight wire through the cell at the middle line.
            dm.DrawLine(ds.pWireIn, new Point(-dim.LineGridThickness, dim.Side1to2), new Point(dim.SideWithGridLine, dim.Side1to2));

            drawTextComment(dm.DC, blk, ref ds);
        }


        protected static void drawBLockEND(DrawMaster dm, Block blk, ref DrawSettings ds)
        {
            if (dm == null || blk == null)
                return;

            UILDimensions dim = ds.dim;
            UIColorScheme cs = ds.cs;
            drawShapeEnd(dm, ref ds);


            FormattedText ft = new(PLC_Instruction.GetInsName(PLC_Instruction.InsType.END), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, ds.set.FontTypeface_, dim.FontSizeBlock, ds.isActive ? cs.BrushTextIns : cs.BrushTextInactive, null, TextFormattingMode.Display);
            ft.TextAlignment = TextAlignment.Center;
            // "END" is centred in the cell, raised by half of Side1to6.
            dm.DC.DrawText(ft, new Point(dim.Side1to2, (dim.Side - dim.Side1to6) / 2));
            
            drawTextComment(dm.DC, blk, ref ds);
        }


        /// <summary>
        /// For each standard node, marks it once per graph and draws an arrow on the line between
        /// it and the virtual node. The arrow ends Side1to8 from the virtual node and starts
        /// Side1to4 from the standard node, outside its disc.
        /// </summary>
        protected void DrawArrowsAndStandardNodes(DrawingContext dc, IReadOnlyList<StandardNode> stdNodeList, double vnX, double vnY,
                                                    bool isToStdNode, Brush br, Pen pen, HashSet<StandardNode> markedNodes)
        {
            if (stdNodeList == null || ladder_ == null)
                return;

            foreach (StandardNode stdN in stdNodeList)
            {
                if (stdN == null)
                    continue;

                Point pDrivingStandardNode = GetCenterPointOfBlockFromUniversalPosition(stdN.Position);

                if (markedNodes.Add(stdN) == true)
                    MarkNode(dc, stdN, pDrivingStandardNode, br);


                // len1 is the distance between the nodes. Dividing the offset by len1/Side1to4
                // gives a vector of length Side1to4, e.g. distance 100 and Side1to4 10 move 10
                // units.
                double len1 = Math.Sqrt((pDrivingStandardNode.X - vnX) * (pDrivingStandardNode.X - vnX) + (pDrivingStandardNode.Y - vnY) * (pDrivingStandardNode.Y - vnY));
                double ratio1 = len1 / Dim.Side1to4;
                double ratio2 = len1 / Dim.Side1to8;
                Point pArrowTip = new Point(vnX + (pDrivingStandardNode.X - vnX) / ratio2, vnY + (pDrivingStandardNode.Y - vnY) / ratio2);
                Point pArrowStart = new Point(pDrivingStandardNode.X - (pDrivingStandardNode.X - vnX) / ratio1, pDrivingStandardNode.Y - (pDrivingStandardNode.Y - vnY) / ratio1);

                // isToStdNode picks which end gets the arrowhead, so inputs point at the standard
                // node and outputs away from it.
                dc.DrawGeometry(br, pen, GetArrowGeometry(pArrowTip, pArrowStart, Dim.Side1to16, Dim.Side1to16 / 2, isToStdNode));
            }
        }

        /// <summary>
        /// Marks a standard node with a disc of radius Side1to4. A group node gets one letter per
        /// node type it holds, in a smaller font, then the first letter of its mode plus "G". Any
        /// other node gets the first three characters of its type name.
        /// </summary>
        protected void MarkNode(DrawingContext dc, StandardNode stdNode, Point p, Brush br)
        {
            if (dc == null || stdNode == null)
                return;

            dc.DrawEllipse(br, null, new Point(p.X, p.Y), Dim.Side1to4, Dim.Side1to4);

            double x = p.X - Dim.Side1to4;
            double y = p.Y - Dim.Side1to4;
            double fs;
            string information;

            if (stdNode is GroupNode gn)
            {
                fs = Dim.FontSize * 4 / 5;
                information = "";
                // Each flag set adds its letter and a space, e.g. CONTACT and OUTPUT give "C O ".
                if (gn.NodeTypesInGroup.HasFlag(NodeType.CONTACT)) information += "C ";
                if (gn.NodeTypesInGroup.HasFlag(NodeType.END)) information += "E ";
                if (gn.NodeTypesInGroup.HasFlag(NodeType.FUNCTION)) information += "F ";
                if (gn.NodeTypesInGroup.HasFlag(NodeType.GROUP)) information += "G ";
                if (gn.NodeTypesInGroup.HasFlag(NodeType.OUTPUT)) information += "O ";
                if (gn.NodeTypesInGroup.HasFlag(NodeType.SOURCE)) information += "s ";
                if (gn.NodeTypesInGroup.HasFlag(NodeType.TERMINAL)) information += "t ";
                if (gn.NodeTypesInGroup.HasFlag(NodeType.VIRTUAL)) information += "v ";

                // The letter list goes in the lower part of the disc. x and y then move so the
                // mode label below lands higher and further right.
                RenderText(dc, information, new(x + Dim.Side1to16 + Dim.Side1to16 / 2, y + Dim.Side1to4), Brushes.Yellow, null, TextAlignment.Left, fs);
                information = UTILS.Utils.SubStr(gn.Mode.ToString(), 0, 1) + "G";
                x += Dim.Side1to16 + (5 * Dim.Side1to16 / 4);
                y += Dim.Side1to16;
            }
            else
            {
                information = UTILS.Utils.SubStr(stdNode.Type.ToString(), 0, 3);
                fs = Dim.FontSize;
                x += Dim.Side1to16 + Dim.Side1to16 / 2;
                y += Dim.Side1to8;
            }
            RenderText(dc, information, new(x, y), Brushes.Yellow, null, TextAlignment.Left, fs);
        }

        /// <summary>
        /// Draws text at a point. The optional backing rectangle follows the alignment: for Right
        /// it lies left of pos, for Center it straddles pos, and otherwise it starts at pos, which
        /// matches where the text is laid out when no maximum width is set.
        /// </summary>
        protected void RenderText(DrawingContext dc, string text, Point pos, Brush foreground,
            Brush background = null, TextAlignment align = TextAlignment.Left, double fontSize = Double.NaN)
        {
            if (dc == null || string.IsNullOrEmpty(text))
                return;

            FormattedText ft = new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Set.FontTypeface_, Double.IsNaN(fontSize) ? Dim.FontSize : fontSize, foreground, null, TextFormattingMode.Display);
            ft.TextAlignment = align;

            if (background != null)
            {
                if (align == TextAlignment.Right)
                    dc.DrawRectangle(background, null, new Rect(pos.X - ft.Width, pos.Y, ft.Width, ft.Height));
                else if (align == TextAlignment.Center)
                    dc.DrawRectangle(background, null, new Rect(pos.X - ft.Width / 2, pos.Y, ft.Width, ft.Height));
                else
                    dc.DrawRectangle(background, null, new Rect(pos.X, pos.Y, ft.Width, ft.Height));
            }
            dc.DrawText(ft, pos);
        }

        /// <summary>
        /// Draws text wrapped and clipped to rect. The optional background fills the whole rect,
        /// not just the text.
        /// </summary>
        protected void RenderText(DrawingContext dc, string text, Rect rect, Brush foreground,
            Brush background = null, TextAlignment align = TextAlignment.Left)
        {
            FormattedText ft = new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Set.FontTypeface_, Dim.FontSize, foreground, null, TextFormattingMode.Display);

            ft.TextAlignment = align;
            ft.MaxTextWidth = rect.Width;
            ft.MaxTextHeight = rect.Height;

            if (background != null)
                dc.DrawRectangle(background, null, rect);
            Point p = new Point(rect.X, rect.Y);
            dc.DrawText(ft, p);
        }



        /// <summary>
        /// Builds an unfilled shaft from PointNock to a base point ArrowHeadBaseToTip short of
        /// PointHead, plus a filled triangle. With isTipOnTip, the triangle's apex is PointHead and
        /// it points away from the nock. Otherwise the apex is the base point and the triangle's
        /// wide side lies at PointHead. Example: L = 20 and head length 4 give ratio 0.8, so the
        /// base is 4 units before the head.
        /// </summary>
        protected Geometry GetArrowGeometry(Point PointNock, Point PointHead, double ArrowHeadBaseToTip, double ArrowHeadBaseHalf, bool isTipOnTip)
        {
            // compute the angle and the length between
            // the Nock and the Head of the arrow

            double angle = Math.Atan2(PointNock.Y - PointHead.Y, PointNock.X - PointHead.X);
            // angle points from the head toward the nock, so (cos, sin) steps back along the shaft
            // and (-sin, cos) is perpendicular to it.
            double sin = Math.Sin(angle);
            double cos = Math.Cos(angle);
            double L = Math.Sqrt((PointHead.X - PointNock.X) * (PointHead.X - PointNock.X) + (PointHead.Y - PointNock.Y) * (PointHead.Y - PointNock.Y));
            double ratio = (L - ArrowHeadBaseToTip) / L;
            Point PointArrowBase = new Point((1 - ratio) * PointNock.X + ratio * PointHead.X, (1 - ratio) * PointNock.Y + ratio * PointHead.Y);
            Point PointSide_1;
            Point PointSide_2;

            if (isTipOnTip == true)
            {
                PointSide_1 = new Point(PointHead.X + ArrowHeadBaseToTip * cos - ArrowHeadBaseHalf * sin, PointHead.Y + ArrowHeadBaseToTip * sin + ArrowHeadBaseHalf * cos);
                PointSide_2 = new Point(PointHead.X + ArrowHeadBaseToTip * cos + ArrowHeadBaseHalf * sin, PointHead.Y + ArrowHeadBaseToTip * sin - ArrowHeadBaseHalf * cos);
            }
            else
            {
                PointSide_1 = new Point(PointHead.X - ArrowHeadBaseHalf * sin, PointHead.Y + ArrowHeadBaseHalf * cos);
                PointSide_2 = new Point(PointHead.X + ArrowHeadBaseHalf * sin, PointHead.Y - ArrowHeadBaseHalf * cos);
            }

            StreamGeometry streamGeometry = new StreamGeometry();
            streamGeometry.FillRule = FillRule.Nonzero;
            using (StreamGeometryContext context = streamGeometry.Open())
            {
                // The first figure is not filled, so the shaft is drawn only by the pen.
                context.BeginFigure(PointNock, false, false);
                context.LineTo(PointArrowBase, true, false);
                context.BeginFigure(isTipOnTip ? PointHead : PointArrowBase, true, true);
                context.LineTo(PointSide_1, true, false);
                context.LineTo(PointSide_2, true, false);
            }
            streamGeometry.Freeze();
            return streamGeometry;
        }



        /// <summary>
        /// Converts a network position to a ladder position and then to a point. It returns (-1,
        /// -1) when there is no ladder.
        /// </summary>
        protected Point GetCenterPointOfBlockFromUniversalPosition(SourceReferencePosition pos)
        {
            if (ladder_ == null)
                return new Point(-1, -1);

            return GetCenterPointOfBlockFromLadderPosition(pos.ToLadderPosition(ladder_));
        }

        /// <summary>
        /// Block centre point, used by the graph overlay. An invalid range or an out-of-ladder row
        /// gives (-1, -1). A row whose offset is NaN is placed as if at offset 0.
        /// </summary>
        protected Point GetCenterPointOfBlockFromLadderPosition(LadderPosition lp)
        {
            if (ladder_ == null || RungsToRender.IsValidAndPositive == false || RungsToRender.Length != aRowHeightAndOffsetInfo_.Length || lp.ir < 0 || lp.ir >= ladder_.RungsCount_)
                return new Point(-1, -1);

            double rungOffsetY = RungIdxToOffsetY(lp.ir, true);
            // Drops below the rung top by DynamicRungLineHeight plus half a side.
            double y = (Double.IsNaN(rungOffsetY) ? 0 : rungOffsetY) + Dim.DynamicRungLineHeight + Dim.Side1to2;

            return new Point(Dim.Block0OffsetX + lp.ic * Dim.Side + Dim.Side1to2 + Dim.LineGridThickness, y);
        }



        /// <summary>
        /// Builds the row table, the control sizes and the pens. It returns early with a null table
        /// and an empty rung size when there is no ladder, the range is invalid, or the range
        /// starts past the last rung. Pens and sizeAll_ are then left unset.
        /// </summary>
        protected void IntitData()
        {
            if (ladder_ == null || RungsToRender.IsValidAndPositive == false || RungsToRender.from >= ladder_.RungsCount_)
            {
                sizeRungs_ = new Size();
                aRowHeightAndOffsetInfo_ = null;
                return;
            }
            aRowHeightAndOffsetInfo_ = new RowInfo[RungsToRender.Length];

            int sumH = Dim.LineGridThickness;
            int offsetInAllRungs;
            for (int yIdx = RungsToRender.from; yIdx <= RungsToRender.to; yIdx++)
            {
                Rung r = ladder_.GetRung(yIdx);
                if (r == null)
                    continue;

                // Rungs with a line count take their dynamic height; all others take the fixed
                // rung height.
                int height = r is DynamicHeightRung _dhr ? Dim.GetDynamicRungHeight(_dhr.NumberOfLines): (int)Dim.RungSize.Height;
                offsetInAllRungs = yIdx - RungsToRender.from;
                // Height excludes the grid line that follows the rung. OffsetY is the running
                // total, which starts at one grid thickness. Example: rungs of 40 and 60 with
                // thickness 1 give {39, 1}, then {59, 41}, and sumH ends at 101.
                aRowHeightAndOffsetInfo_[offsetInAllRungs] = new RowInfo() { Height = height - Dim.LineGridThickness, OffsetY = sumH };
                sumH += height;
            }


            sizeRungs_ = new Size(Dim.RungSize.Width, sumH);
            // Adds CommentRungMinSize.Height for the header row that OnRender places above the
            // rungs.
            sizeAll_ = new Size(Dim.RungSize.Width, sumH + Dim.CommentRungMinSize.Height);

            // The dash pattern {2, 3} is measured in pen thicknesses, and its offset is derived
            // from WireSideThickness. Like the other pens it is frozen so it can be shared.
            penGridLine_ = new Pen(CS.BrushGridLine, Dim.LineGridThickness); penGridLine_.DashStyle = new DashStyle(new double[] { 2, 3 }, (Dim.WireSideThickness + 1) / 2); if (penGridLine_.CanFreeze == true) penGridLine_.Freeze();
            penWireSide_ = new Pen(CS.BrushWire, Dim.WireSideThickness); if (penWireSide_.CanFreeze == true) penWireSide_.Freeze();
            penWire_ = new Pen(CS.BrushWire, Dim.WireThickness); if (penWire_.CanFreeze == true) penWire_.Freeze();
            penWireOn_ = new Pen(CS.BrushItemON, Dim.WireThickness); if (penWireOn_.CanFreeze == true) penWireOn_.Freeze();
            penWireInactive_ = new Pen(CS.BrushForegroundInactive, Dim.WireThickness); if (penWireInactive_.CanFreeze == true) penWireInactive_.Freeze();
            penShape_ = new Pen(CS.BrushShape, Dim.ShapeLineThickness); if (penShape_.CanFreeze == true) penShape_.Freeze();
            penShapeOn_ = new Pen(CS.BrushItemON, Dim.ShapeLineThickness); if (penShapeOn_.CanFreeze == true) penShapeOn_.Freeze();
            penShapeInactive_ = new Pen(CS.BrushForegroundInactive, Dim.ShapeLineThickness); if (penShapeInactive_.CanFreeze == true) penShapeInactive_.Freeze();
            penCursor_ = new Pen(CS.BrushCursor, Dim.CursorLineThickness); if (penCursor_.CanFreeze == true) penCursor_.Freeze();
            penErrorFront_ = new Pen(CS.BrushForegroundError, Dim.ShapeLineThickness); if (penErrorFront_.CanFreeze == true) penErrorFront_.Freeze();
        }


        #endregion Methods








        #region static
        // This array is indexded with the value of the Block.BlockType, so don't move the items. ORDER IS THE SAME AS IN THE enum Block.BlockType
        protected static DrawBlock[] drawBlock = new DrawBlock[]
        {
            null, // BLOCK_TYPE::NONE
            drawBLockCL,    // BLOCK_TYPE::CL
            drawBLockCLB,   // BLOCK_TYPE::CLB
            drawBLockCT,    // BLOCK_TYPE::CT
            drawBLockCTB,   // BLOCK_TYPE::CTB
            drawBLockFE,    // BLOCK_TYPE::FE
            drawBLockFEB,   // BLOCK_TYPE::FEB
            drawBLockINS,   // BLOCK_TYPE::INS
            drawBLockINS,   // BLOCK_TYPE::INSNC
            drawBLockMB,    // BLOCK_TYPE::MB
            drawBLockRE,    // BLOCK_TYPE::RE
            drawBLockREB,   // BLOCK_TYPE::REB
            drawBLockWIRE,  // BLOCK_TYPE::WIRE
            drawBLockEND,  // BLOCK_TYPE::END
        };


        /// <summary>
        /// Signature of the block painters in the drawBlock table. Settings are passed by ref, so
        /// every painter reads the one struct that RenderBlock built.
        /// </summary>
        protected delegate void DrawBlock(DrawMaster dm, Block blk, ref DrawSettings ds);


        /// <summary>
        /// Block types that GetIsON may report as ON, together with the instructions in
        /// GroupInsCanBeON_.
        /// </summary>
        public static readonly HashSet<Block.BlockType> GroupCanBeON_ = new HashSet<Block.BlockType>() {   Block.BlockType.CL, 
                                                                                                            Block.BlockType.CLB,
                                                                                                            Block.BlockType.CT, 
                                                                                                            Block.BlockType.CTB };

        /// <summary>
        /// Instructions that GetIsON checks for ON even when their block type is not in
        /// GroupCanBeON_.
        /// </summary>
        public static readonly HashSet<PLC_Instruction.InsType> GroupInsCanBeON_ = new HashSet<PLC_Instruction.InsType>() {   PLC_Instruction.InsType.AND,
                                                                                                                                PLC_Instruction.InsType.CMP,
                                                                                                                                PLC_Instruction.InsType.LD, };


        /// <summary>
        /// Blocks that show their state by colour only. GetNewRenderValue returns no text for them.
        /// </summary>
        public static readonly HashSet<Block.BlockType> GroupBitBlocks_ = new HashSet<Block.BlockType>() {  Block.BlockType.CL,
                                                                                                            Block.BlockType.CLB,
                                                                                                            Block.BlockType.CT,
                                                                                                            Block.BlockType.CTB,
                                                                                                            Block.BlockType.FE,
                                                                                                            Block.BlockType.FEB,
                                                                                                            Block.BlockType.RE,
                                                                                                            Block.BlockType.REB };





        /// <summary>
        /// Sends line and rectangle drawing either into a WriteableBitmap in Pbgra32 format or,
        /// with no bitmap, to the DrawingContext when IsDCDrawShape is set. With neither, nothing
        /// is drawn. Ellipses, geometry and text are drawn by painters through DC directly, so they
        /// never reach the bitmap.
        /// </summary>
        protected class DrawMaster
        {
            protected WriteableBitmap wb_;
            protected bool IsDCDrawShape;


            public DrawMaster(DrawingContext dc, bool isDCDrawShape,  WriteableBitmap wb)
            {
                DC = dc;
                wb_ = wb;
                IsDCDrawShape = isDCDrawShape;
            }


            public void DrawLine(Pen pen, Point p1, Point p2)
            {
                if (pen == null)
                    return;

                if (wb_ != null)
                {
                    // The bitmap path handles only solid-colour brushes. Any other brush becomes
                    // transparent and the line is skipped.
                    Color cl = (pen.Brush as SolidColorBrush)?.Color ?? Colors.Transparent;
                    if (cl == Colors.Transparent)
                        return;

                    // The thickness is truncated to int and raised to at least 1.
                    UTILS.UtilsWriteableBitmap.DrawLinePbgra32(wb_, p1, p2, cl, UTILS.Utils.LimitMin<int>((int)pen.Thickness, 1));
                }
                else if (IsDCDrawShape)
                    DC?.DrawLine(pen, p1, p2);
            }


            public void DrawRectangle(Brush brush, Pen pen, Rect rect)
            {
                if (wb_ != null)
                {
                    Color clBrush = (brush as SolidColorBrush)?.Color ?? Colors.Transparent;
                    Color clPen = (pen.Brush as SolidColorBrush)?.Color ?? Colors.Transparent;
                    // The rectangle is skipped only when both fill and outline resolve to
                    // transparent.
                    if (clPen == Colors.Transparent && clBrush == Colors.Transparent)
                        return;

                    UTILS.UtilsWriteableBitmap.DrawRectanglePbgra32(wb_, clBrush, clPen, rect, (int)pen.Thickness);
                }
                else if (IsDCDrawShape)
                    DC?.DrawRectangle(brush, pen, rect);
            }


            public DrawingContext DC { get; }
        }






        /// <summary>
        /// A snapshot of one block's look, built by GetDrawSettings and read by every painter and
        /// text helper.
        /// </summary>
        protected struct DrawSettings
        {
            public Brush background;
            public Pen pWireIn;
            public Pen pWireOut;
            public Pen pShape;
            public UIColorScheme cs;
            public UILSettings set;
            public UILDimensions dim;
            public bool isActive;
            /// <summary>
            /// Used by drawTextComment to look up the block's comment text.
            /// </summary>
            public OperandLabelManager olm;
        }
        #endregion static
    }
}
