/*
 * Builds and runs the ladder grid: PictureBox cells MAX_COL wide and up to MAX_ROW_LIMIT rows
 * tall, with row-number controls and comment rows on the form's panel. All cells share static
 * state: the grid_ rows, rowNumbers_, the current selection lastBlock_ and the multi-selection
 * fields. init must run first to set frm_, and several static methods return early while frm_ is
 * null. Row insertion and deletion keep the Block controls where they are and copy contents with
 * getSerializeBlock/setFromSB; relayout then sets every position from the top. Selection goes
 * through doSelect and setMulitiselectCursor into updateMultiSelection, and loading goes through
 * setFmSBStatic followed by setFormSBList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ElnoNex
{
    /// <summary>
    /// ラダーの1マス（10列 x 最大200行）。frmBase.panelBlocksの上に"block_RRR_CC"の名前で並ぶ。
    /// 行番号（RowNumber）とコメント行（CommentRow）もここで配置する。
    /// </summary>
    public class Block : PictureBox
    {
        #region static
        /// <summary>
        /// getName writes the column with two digits and parseName expects a fixed 12-character
        /// name, so the column count has to stay below 100.
        /// </summary>
        public const int MAX_COL = 10;
        public const int MAX_ROW_LIMIT = 200;
        /// <summary>
        /// Number of rows that init creates, and the row count used when a reset has nothing
        /// better: deleting every row, or loading a static record whose max_row_ is zero or less.
        /// </summary>
        private const int APPEND_ROWS = 10;
        /// <summary>
        /// Number of live rows; after spread or removeRows, grid_ and rowNumbers_ hold exactly this
        /// many entries.
        /// </summary>
        public static int MAX_ROW = 0;
        /// <summary>
        /// Cell edge in pixels, recalculated from the screen DPI by newSIDE; LEFT_MARGINE follows
        /// it so the row-number column is one cell wide.
        /// </summary>
        public static int SIDE = 80;
        public static int LEFT_MARGINE = 80;
        public static Font blockFont_ = new Font(FontFamily.GenericSansSerif, 7f);
        public static Brush blockBlackBrush_ = Brushes.Black;
        /// <summary>
        /// Inset points for each symbol kind, measured from the cell corner and used by the drawing
        /// helpers; newSIDE refills them whenever SIDE changes.
        /// </summary>
        public static Dictionary<Relay, Point> points = new Dictionary<Relay, Point>();
        /// <summary>
        /// Row and column of the two rectangle corners, written by updateMultiSelection; both are
        /// -1,-1 while there is no multi-selection.
        /// </summary>
        public static BlockCursor cursorMultiSelectCorner1_;
        public static BlockCursor cursorMultiSelectCorner2_;
        /// <summary>
        /// Second corner of a multi-selection; the first corner is always lastBlock_.
        /// </summary>
        public static Block multiSelectCursor_ = null;
        public static bool isMultiSelection_ = false;
        /// <summary>
        /// Only setMulitiselectCursor takes this lock; the other paths that change selection state
        /// do not.
        /// </summary>
        public static object multiSelectLock_ = new object();
        protected static frmBase frm_;

        /// <summary>
        /// One array of MAX_COL cells per row, indexed as grid_[row][col]; a cell's row_ matches
        /// its index because rows are only added or removed at the end.
        /// </summary>
        private static List<Block[]> grid_ = new List<Block[]>();
        private static List<RowNumber> rowNumbers_ = new List<RowNumber>();
        private static Block lastBlock_ = null;
        private static List<Block> multiSelected_ = new List<Block>();
        /// <summary>
        /// Selection name saved by setFmSBStatic and used once by setFormSBList after the cells are
        /// filled, because the named cell may not hold content until then.
        /// </summary>
        private static string lastNameToSelect_ = null;
        private static PLC_DisplayToolTip toolTip_;
        /// <summary>
        /// Shared pens keyed by Line. setPenType points pen_ at these, so the table must be filled
        /// before the first Block constructor reads Line.normal.
        /// </summary>
        private static readonly Dictionary<Line, Pen> pens_ = new Dictionary<Line, Pen>();

        /// <summary>
        /// Runs newSIDE before any Block exists, so SIDE, points and pens_ are ready for the
        /// constructor and for the first paint.
        /// </summary>
        static Block()
        {
            newSIDE();
        }

        /// <summary>
        /// 画面の解像度からSIDEと記号の寸法を計算し直す
        /// </summary>
        public static void newSIDE()
        {
            // If the screen Graphics cannot be obtained, dpi stays at 96 and SIDE comes out at 80.
            float dpi = 96f;
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    dpi = g.DpiX;
            }
            catch (Exception)
            {
            }
            // Example: at 144 DPI, SIDE = 80 * 144 / 96 = 120.
            SIDE = (int)(80 * dpi / 96f);
            LEFT_MARGINE = SIDE;
            // With SIDE 80 these give narrow (30, 25), wide (10, 25) and circle (25, 25); the
            // integer division truncates at other sizes.
            points[Relay.narrow] = new Point(SIDE * 3 / 8, SIDE * 5 / 16);
            points[Relay.upArr] = points[Relay.narrow];
            points[Relay.lowArr] = points[Relay.narrow];
            points[Relay.wide] = new Point(SIDE / 8, SIDE * 5 / 16);
            points[Relay.circle] = new Point(SIDE * 5 / 16, SIDE * 5 / 16);
            points[Relay.rect] = new Point(SIDE / 8, SIDE * 5 / 16);
            points[Relay.or] = points[Relay.rect];
            points[Relay.keep] = points[Relay.wide];
            points[Relay.jog] = points[Relay.wide];
            points[Relay.mps] = points[Relay.rect];
            points[Relay.none] = new Point(0, 0);
            // The pens are rebuilt, not changed in place; drawCell and OnPaint pick pens from this
            // table again on every paint, so cells draw with the new ones.
            pens_.Clear();
            pens_[Line.bold] = new Pen(Color.Black, 3f);
            pens_[Line.dash] = new Pen(Color.Gray, 1f) { DashStyle = DashStyle.Dash };
            pens_[Line.normal] = new Pen(Color.Black, 2f);
            pens_[Line.selected] = new Pen(Color.RoyalBlue, 3f);
        }

        /// <summary>
        /// Entry point for the grid: stores the form, forgets all row records, empties the
        /// comment-row map and creates the first APPEND_ROWS rows.
        /// </summary>
        public static void init(frmBase frm)
        {
            frm_ = frm;
            initMaxRow();
            CommentRow.cntRow_.Clear();
            spread(APPEND_ROWS, true);
        }

        /// <summary>
        /// パネルの中身が全部消されたあとで、行の記録をなくす
        /// </summary>
        public static void initMaxRow()
        {
            // Only clears bookkeeping; no control is removed or disposed here. The next spread
            // numbers rows from 0 again.
            MAX_ROW = 0;
            grid_.Clear();
            rowNumbers_.Clear();
            lastBlock_ = null;
            multiSelectCursor_ = null;
            multiSelected_.Clear();
            isMultiSelection_ = false;
        }

        /// <summary>
        /// 先頭を表示し、選択がなければ先頭のブロックを選ぶ。rowsは最低限用意する行数。
        /// </summary>
        public static void defaultScreen(int rows)
        {
            if (frm_ == null)
                return;
            // This method only ever adds rows, never removes them; with rows at or below MAX_ROW
            // the grid is left as it is.
            if (MAX_ROW < rows)
                spread(rows, true);
            // Scrolls to the top first; when a selection is made afterwards, doSelect scrolls cell
            // (0,0) into view anyway.
            frm_.getPanel().AutoScrollPosition = new Point(0, 0);
            if (lastBlock_ == null)
            {
                Block b = getBlock(0, 0);
                if (b != null)
                    b.doSelect(true, true);
            }
        }

        /// <summary>
        /// rows行までブロックを増やす（最大200行）
        /// </summary>
        public static void spread(int rows, bool refresh)
        {
            if (frm_ == null)
                return;
            // The request is clamped to MAX_ROW_LIMIT, so spread(250) builds up to 200 rows and
            // returns at once if 200 already exist.
            rows = Math.Min(rows, MAX_ROW_LIMIT);
            if (rows <= MAX_ROW)
                return;
            Panel p = frm_.getPanel();
            List<Control> added = new List<Control>();
            // New rows are numbered from the current MAX_ROW, so each cell's name and row_ match
            // its index in grid_.
            for (int r = MAX_ROW; r < rows; r++)
            {
                grid_.Add(newRow(r, added));
                RowNumber rn = new RowNumber(r, 0);
                rowNumbers_.Add(rn);
                added.Add(rn);
            }
            MAX_ROW = rows;
            // All new controls are added in one batch with layout suspended; relayout then sets
            // their positions.
            p.SuspendLayout();
            p.Controls.AddRange(added.ToArray());
            p.ResumeLayout(false);
            relayout();
        }

        /// <summary>
        /// rows行の空のラダーに戻す
        /// </summary>
        public static void reSpread(int rows)
        {
            if (frm_ == null)
                return;
            // Selection is cleared and every comment row removed before setRows. Because of this,
            // removeRows has no comment rows to shift and no references point at rows that are
            // about to go.
            removeSlectionFromLastBlock(null, true, false);
            foreach (CommentRow cr in frm_.getPanel().Controls.OfType<CommentRow>().ToList())
                removeCommentRowControl(cr);
            CommentRow.cntRow_.Clear();
            // setRows can grow or shrink the grid and clamps the count to the range 1 to
            // MAX_ROW_LIMIT.
            setRows(rows);
            foreach (Block b in allCells())
                b.clearState();
            relayout();
        }

        public static Block getBlock(int row, int col)
        {
            // Returns null for any position outside the live grid. Both MAX_ROW and grid_.Count
            // are checked, so a stale MAX_ROW cannot index past the list.
            if (row < 0 || row >= MAX_ROW || row >= grid_.Count || col < 0 || col >= MAX_COL)
                return null;
            return grid_[row][col];
        }

        /// <summary>
        /// 名前がなければ現在選択中のブロック（コメント行のこともある）、名前があればその名前のブロック
        /// </summary>
        public static Block getLastBlock(string name = "")
        {
            // An empty name returns the current selection, which may be a CommentRow. A
            // block-style name such as "block_012_03" is looked up in the grid as row 12, column
            // 3. Any other name, for example a comment row's, is looked up among the panel
            // controls.
            if (string.IsNullOrEmpty(name))
                return lastBlock_;
            int row, col;
            if (parseName(name, out row, out col))
                return getBlock(row, col);
            return frm_ == null ? null : frm_.getPanel().Controls[name] as Block;
        }

        public static string getName(int row, int col)
        {
            // Example: getName(5, 3) gives "block_005_03", which is 12 characters long, the exact
            // length parseName requires.
            return "block_" + row.ToString("000") + "_" + col.ToString("00");
        }

        /// <summary>
        /// Linear index in row-major order: "block_012_03" gives 12 * 10 + 3 = 123. A name that is
        /// not a block name gives -1.
        /// </summary>
        public static int getNumber(string blockName)
        {
            int row, col;
            if (!parseName(blockName, out row, out col))
                return -1;
            return row * MAX_COL + col;
        }

        public static bool isBlockCursorValid(BlockCursor cursor)
        {
            return cursor.row >= 0 && cursor.row < MAX_ROW && cursor.col >= 0 && cursor.col < MAX_COL;
        }

        /// <summary>
        /// With block null, the current selection is the target. lastBlock_ is cleared only when
        /// the target is the current selection, and the multi-selection is dropped only when
        /// clearMultiSelection is set.
        /// </summary>
        public static void removeSlectionFromLastBlock(Block block, bool clearMultiSelection, bool refresh)
        {
            Block target = block ?? lastBlock_;
            if (target != null)
            {
                target.isSelected_ = false;
                if (target == lastBlock_)
                    lastBlock_ = null;
                target.repaint(refresh);
            }
            if (clearMultiSelection)
            {
                multiSelectCursor_ = null;
                updateMultiSelection(refresh);
            }
        }

        /// <summary>
        /// 複数選択の2つ目の角（1つ目は選択中のブロック）
        /// </summary>
        public static void setMulitiselectCursor(Block block)
        {
            lock (multiSelectLock_)
            {
                // Choosing the anchor itself as the second corner cancels the multi-selection
                // instead of making a one-cell rectangle.
                multiSelectCursor_ = (block == lastBlock_) ? null : block;
                updateMultiSelection(true);
            }
        }

        public static MultiSelectionData getMultiSelectionData()
        {
            // With no multi-selection the result holds an empty list. Otherwise rows are walked
            // top to bottom: first the row's multi-selected comment rows, then the rectangle's
            // cells. pointsHeight adds one SIDE per row plus each comment row's height, so 3 rows
            // with one selected 20-pixel comment row give 3 * SIDE + 20.
            MultiSelectionData msd = new MultiSelectionData();
            msd.selectedBlocks = new List<Block>();
            if (!isMultiSelection_)
                return msd;
            int rowFirst, rowLast, colFirst, colLast;
            getMultiSelectionRect(out rowFirst, out rowLast, out colFirst, out colLast);
            for (int r = rowFirst; r <= rowLast; r++)
            {
                // Comment rows carry the row number of the block row they sit above; relayout
                // places them just before that row.
                foreach (CommentRow cr in CommentRow.GetCommentRowsOnTheRowOrderByTop(r))
                {
                    if (cr.isMultiSelected_)
                    {
                        msd.selectedBlocks.Add(cr);
                        msd.pointsHeight += cr.Height;
                    }
                }
                for (int c = colFirst; c <= colLast; c++)
                    msd.selectedBlocks.Add(getBlock(r, c));
                msd.pointsHeight += SIDE;
            }
            msd.topLeft.row = rowFirst;
            msd.topLeft.col = colFirst;
            msd.blocksWidth = colLast - colFirst + 1;
            msd.blocksHeight = rowLast - rowFirst + 1;
            return msd;
        }

        /// <summary>
        /// Ctrl+上下：上または下のコメント行を選択する
        /// </summary>
        public static void selectCommentRow(bool up)
        {
            // Picks the comment row with the nearest Top above or below the current selection.
            // Comment rows whose row number is MAX_ROW or more sit after the last row and are left
            // out.
            if (frm_ == null || lastBlock_ == null)
                return;
            int top = lastBlock_.Top;
            IEnumerable<CommentRow> crs = frm_.getPanel().Controls.OfType<CommentRow>().Where(c => c.getRow() < MAX_ROW);
            CommentRow target = up ? crs.Where(c => c.Top < top).OrderByDescending(c => c.Top).FirstOrDefault()
                                   : crs.Where(c => c.Top > top).OrderBy(c => c.Top).FirstOrDefault();
            if (target != null)
                target.doSelect(true, true);
        }

        /// <summary>
        /// 行全体の選択を上または下に広げる
        /// </summary>
        public static void doSelectRow(bool up)
        {
            if (lastBlock_ == null)
                return;
            // This is a full-row selection when the anchor is in column 0 and the second corner is
            // a block in the last column. Only then is the span extended; otherwise the anchor's
            // own row is selected first.
            bool isRowSelection = isMultiSelection_ && lastBlock_.getCol() == 0 && multiSelectCursor_ != null &&
                !(multiSelectCursor_ is CommentRow) && multiSelectCursor_.getCol() == MAX_COL - 1;
            if (!isRowSelection)
            {
                doSelectRow(lastBlock_.getRow());
                return;
            }
            // Moves the second corner one row. Example: anchor (4,0) and corner (6,9) with up
            // false move the corner to (7,9). At the first or last row getBlock returns null and
            // nothing changes.
            Block next = getBlock(multiSelectCursor_.getRow() + (up ? -1 : 1), MAX_COL - 1);
            if (next != null)
                setMulitiselectCursor(next);
        }

        /// <summary>
        /// 1行（0～9列）を選択する
        /// </summary>
        public static void doSelectRow(int row)
        {
            // Selects column 0 as the anchor and the last column as the second corner, so the
            // rectangle covers the whole row.
            Block first = getBlock(row, 0);
            if (first == null)
                return;
            first.doSelect(true, true);
            setMulitiselectCursor(getBlock(row, MAX_COL - 1));
        }

        public static void deleteRowComment(CommentRow cr)
        {
            if (cr == null)
                return;
            removeCommentRowControl(cr);
            relayout();
        }

        /// <summary>
        /// 複数選択の行（と選択されたコメント行）を削除する
        /// </summary>
        public static void deleteMultiSelectedRows()
        {
            // Deletes every row the rectangle touches, even when only some columns are selected,
            // together with the comment rows that are selected.
            if (!isMultiSelection_)
                return;
            int rowFirst, rowLast, colFirst, colLast;
            getMultiSelectionRect(out rowFirst, out rowLast, out colFirst, out colLast);
            // The selected comment rows are captured first, because clearing the selection below
            // empties multiSelected_.
            List<CommentRow> selectedCRs = multiSelected_.OfType<CommentRow>().ToList();
            removeSlectionFromLastBlock(null, true, false);
            foreach (CommentRow cr in selectedCRs)
                removeCommentRowControl(cr);
            int count = rowLast - rowFirst + 1;
            // When the selection covers every row, the grid is reset to APPEND_ROWS empty rows
            // instead, so at least one row is always left. Example: all 10 of 10 rows selected
            // leads to reSpread(10).
            if (count >= MAX_ROW)
            {
                reSpread(APPEND_ROWS);
                getBlock(0, 0).doSelect(true, true);
                return;
            }
            removeRows(rowFirst, count);
            // Selects the row that moved up into the deleted position; when the deletion reached
            // the end, it selects the new last row.
            Block sel = getBlock(Math.Min(rowFirst, MAX_ROW - 1), 0);
            if (sel != null)
                sel.doSelect(true, true);
        }

        /// <summary>
        /// クリップボードの完全な行（コメント行を含む）をatの位置に挿入する。atがnullなら最後に追加する。
        /// </summary>
        public static bool insertMultiSelectedRowsFromBlockClipboard(Block at, BlockClipboard bc, bool forceOriginalCommentRowName, bool doSelect, bool refresh)
        {
            // Accepts only clipboards that hold complete rows, and fails without changes when the
            // result would go over MAX_ROW_LIMIT, for example 195 rows plus 10.
            if (bc == null || !bc.IsCompleteRowInMultiSelection_ || frm_ == null)
                return false;
            int rows = bc.MultiSelectionBlocksHeight_;
            if (MAX_ROW + rows > MAX_ROW_LIMIT)
                return false;
            // First row to fill: the end of the grid when appending, otherwise the row of at,
            // which insertRow pushes down.
            int row = at == null ? MAX_ROW : at.getRow();
            removeSlectionFromLastBlock(null, true, false);
            if (at == null)
                spread(MAX_ROW + rows, refresh);
            else
                at.insertRow(refresh, rows);
            // The clipboard list is read in row-major order. For each row, leading entries named
            // with HEAD_COMM become comment rows above that row, and the next MAX_COL entries fill
            // columns 0 to 9. A short list leaves the remaining new cells empty.
            List<SerializeBlock> sbl = bc.SbList_;
            int i = 0;
            for (int r = row; r < row + rows; r++)
            {
                while (i < sbl.Count && sbl[i] != null && sbl[i].name_ != null && sbl[i].name_.StartsWith(CommentRow.HEAD_COMM))
                {
                    // With forceOriginalCommentRowName the saved name is kept; otherwise an empty
                    // name is passed to insertRowComment. A null return, when the comment-row
                    // limit is reached, is ignored and the entry is still consumed.
                    getBlock(r, 0).insertRowComment(sbl[i].comment_ ?? "", forceOriginalCommentRowName ? sbl[i].name_ : "", null);
                    i++;
                }
                for (int c = 0; c < MAX_COL && i < sbl.Count; c++, i++)
                {
                    Block b = getBlock(r, c);
                    b.setFromSB(sbl[i]);
                    b.drawRelayUnlinked();
                }
            }
            if (doSelect)
            {
                // Selects the inserted block as a full-width rectangle from its first to its last
                // row.
                getBlock(row, 0).doSelect(refresh, true);
                setMulitiselectCursor(getBlock(row + rows - 1, MAX_COL - 1));
            }
            return true;
        }

        public static BlockStatic getSBStatic()
        {
            BlockStatic sta = new BlockStatic();
            sta.lastName_ = lastBlock_ == null ? "" : lastBlock_.Name;
            sta.max_row_ = MAX_ROW;
            // The comment-row map is copied into a new dictionary, so later edits to
            // CommentRow.cntRow_ do not change the snapshot.
            sta.cntRow_ = new Dictionary<int, int>(CommentRow.cntRow_);
            return sta;
        }

        /// <summary>
        /// ファイルなどから読んだ行数とコメント行の記録を使う。中身はsetFormSBListで入れる。
        /// </summary>
        public static void setFmSBStatic(BlockStatic sta)
        {
            // Must run before setFormSBList: it loads the comment-row map that setFormSBList uses
            // to find each comment row's row, and it sizes the grid to max_row_, or APPEND_ROWS
            // when that is zero or less.
            if (frm_ == null)
                return;
            removeSlectionFromLastBlock(null, true, false);
            foreach (CommentRow cr in frm_.getPanel().Controls.OfType<CommentRow>().ToList())
                removeCommentRowControl(cr);
            CommentRow.cntRow_.Clear();
            if (sta.cntRow_ != null)
            {
                foreach (var kv in sta.cntRow_)
                    CommentRow.cntRow_[kv.Key] = kv.Value;
            }
            setRows(sta.max_row_ > 0 ? sta.max_row_ : APPEND_ROWS);
            lastNameToSelect_ = sta.lastName_;
        }

        /// <summary>
        /// 保存されたブロックとコメント行でラダー全体を作り直す
        /// </summary>
        public static bool setFormSBList(List<SerializeBlock> sbList)
        {
            // Empties every cell and then applies the entries in order. The first entry with no
            // name, an unknown comment number or a cell outside the grid stops the load with
            // false, leaving the entries already applied in place.
            if (frm_ == null || sbList == null)
                return false;
            foreach (Block b in allCells())
                b.clearState();
            Panel p = frm_.getPanel();
            int order = 0;
            foreach (SerializeBlock sb in sbList)
            {
                if (sb == null || string.IsNullOrEmpty(sb.name_))
                    return false;
                if (sb.name_.StartsWith(CommentRow.HEAD_COMM))
                {
                    int cnt, row;
                    // A comment-row entry's name ends in a number after HEAD_COMM; cntRow_ maps
                    // that number to the row the comment row sits above.
                    if (!int.TryParse(sb.name_.Substring(CommentRow.HEAD_COMM.Length), out cnt) ||
                        !CommentRow.cntRow_.TryGetValue(cnt, out row) || row < 0 || row >= MAX_ROW)
                        return false;
                    // order grows with list position and goes in the argument where
                    // insertRowComment passes Top - 1.
                    CommentRow cr = new CommentRow(order++, sb.comment_ ?? "", row, sb.name_);
                    p.Controls.Add(cr);
                    continue;
                }
                int r, c;
                if (!parseName(sb.name_, out r, out c) || getBlock(r, c) == null)
                    return false;
                Block blk = getBlock(r, c);
                blk.setFromSB(sb);
                blk.drawRelayUnlinked();
            }
            // Positions are set before selecting, so the selected cell is already in place when it
            // is scrolled into view. If the saved name does not resolve, cell (0,0) is selected.
            relayout();
            Block sel = string.IsNullOrEmpty(lastNameToSelect_) ? null : getLastBlock(lastNameToSelect_);
            lastNameToSelect_ = null;
            if (sel == null)
                sel = getBlock(0, 0);
            if (sel != null)
                sel.doSelect(true, true);
            return true;
        }
        #endregion

        #region instance
        protected string comment_ = "";
        protected int row_;
        protected int col_;
        /// <summary>
        /// Paint routine that OnPaint calls after the selection background; the constructor and
        /// drawRelayUnlinked set it to drawCell.
        /// </summary>
        protected PaintEvent drawMethod_;
        protected Pen pen_;
        /// <summary>
        /// Holds the instruction at index 0 and up to three operands after it; emptyIns and symbol
        /// always produce four entries.
        /// </summary>
        private string[] strIns_ = emptyIns();
        private LinkedBlock linked_ = new LinkedBlock();
        /// <summary>
        /// Horizontal wire through the cell; drawCell draws it only when the cell has no
        /// instruction.
        /// </summary>
        private bool isHorizon_;
        /// <summary>
        /// Set by a left-button press on this cell and cleared on release; while set, MouseMove
        /// extends the selection to the cell under the pointer.
        /// </summary>
        private bool isLeftDrag_;

        public Block()
        {
            // Reads the shared pens, which the static constructor has already filled. The name,
            // row, column and size are set afterwards by newRow.
            pen_ = pens_[Line.normal];
            drawMethod_ = drawCell;
            BackColor = Color.White;
            MouseDown += block_MouseDown;
            MouseMove += block_MouseMove;
            MouseUp += block_MouseUp;
            MouseEnter += block_MouseEnter;
            DoubleClick += block_DoubleClick;
        }

        /// <summary>
        /// Right-edge vertical line halves; addVirticalLeft sets them in pairs with the neighbour's
        /// opposite half, so a line across a row boundary shows in both cells.
        /// </summary>
        public bool isRightUp_ { get; set; }
        public bool isRightDown_ { get; set; }
        public string Comment_ { get { return comment_; } set { comment_ = value; } }
        /// <summary>
        /// Setting null stores four empty strings, so getIns and getOpr never see a null array
        /// through this property.
        /// </summary>
        public string[] StrIns_ { get { return strIns_; } set { strIns_ = value ?? emptyIns(); } }
        public LinkedBlock Linked_ { get { return linked_; } }
        public bool isSelected_ { get; set; }
        /// <summary>
        /// Only updateMultiSelection changes this, so it always agrees with multiSelected_.
        /// </summary>
        public bool isMultiSelected_ { get; private set; }

        public int getRow() { return row_; }
        public int getCol() { return col_; }

        /// <summary>
        /// n個先の隣のブロック。右は行をまたいで続き最後のブロックで止まる（自分）、左は左端で終わる（null）。コメント行からは、その下の行と上の行。
        /// </summary>
        public Block getNext(Bias dir, int n = 1)
        {
            // A comment row has no column of its own, so it uses the column of the selected block;
            // this keeps the column when vertical moves pass through a comment row.
            int col = (this is CommentRow && lastBlock_ != null && !(lastBlock_ is CommentRow)) ? lastBlock_.getCol() : col_;
            switch (dir)
            {
                case Bias.upper:
                    return getBlock(row_ - n, col);
                case Bias.lower:
                    // A comment row sits above its row_, so one step down from it lands on row_
                    // itself.
                    return getBlock(this is CommentRow ? row_ + n - 1 : row_ + n, col);
                case Bias.left:
                case Bias.right:
                    if (this is CommentRow)
                        return null;
                    // Right moves in row-major order and wraps, so (3,9) plus 1 gives index 40,
                    // which is (4,0). Past the last cell getBlock returns null and the cell
                    // returns itself. Left does not wrap: when col_ is less than n it returns
                    // null.
                    int idx = row_ * MAX_COL + col_ + (dir == Bias.left ? -n : n);
                    if (idx < 0 || (dir == Bias.left && col_ < n))
                        return null;
                    return getBlock(idx / MAX_COL, idx % MAX_COL) ?? this;
            }
            return null;
        }

        /// <summary>
        /// 複数ブロック命令の一番上のブロック（リンクがなければ自分）
        /// </summary>
        public Block getParent()
        {
            // parentAbove_ is the distance up to the top part; a parent position outside the grid
            // gives null.
            if (linked_ == null || linked_.parentChild_ == ParentChild.unlinked)
                return this;
            return getBlock(row_ - linked_.parentAbove_, col_);
        }

        /// <summary>
        /// 複数ブロック命令の次の段（なければnull）
        /// </summary>
        public Block getChild()
        {
            // A part has a child while parentAbove_ is less than bottom_. For a three-part
            // instruction with bottom_ 2, parts 0 and 1 have a child and part 2 has none.
            if (linked_ == null || linked_.parentChild_ == ParentChild.unlinked || linked_.parentAbove_ >= linked_.bottom_)
                return null;
            return getBlock(row_ + 1, col_);
        }

        public bool isChild() { return linked_ != null && linked_.isChild(); }
        public bool isRelay() { return getIns() != ""; }
        public bool isHorLine() { return isHorizon_ && getIns() == ""; }
        public bool isEmpty() { return !isHorizon_ && getIns() == ""; }
        /// <summary>
        /// True when the cell has something to save besides an instruction; makeSB writes only
        /// cells that are relays or have such properties.
        /// </summary>
        public bool isDrawProperty()
        {
            return isHorizon_ || isRightUp_ || isRightDown_ || !string.IsNullOrEmpty(comment_) ||
                (linked_ != null && linked_.parentChild_ != ParentChild.unlinked);
        }

        public string getIns()
        {
            return (strIns_ != null && strIns_.Length > 0 && strIns_[0] != null) ? strIns_[0] : "";
        }

        public string getOpr()
        {
            if (strIns_ == null)
                return "";
            // Joins only the non-empty operands, so {"MOV", "D0", "", "D1"} gives "D0 D1".
            return string.Join(" ", strIns_.Skip(1).Where(s => !string.IsNullOrEmpty(s)));
        }

        /// <summary>
        /// 命令記号を置く。s = {コメント, 命令, オペランド1, 2, 3}、{"", "erase"}なら消す。
        /// doLink: 複数ブロック命令（KEEP/JOG）なら下の段をつなげて作る。
        /// </summary>
        public void symbol(bool doLink, string[] s, Bias bias, bool refresh)
        {
            // An existing multi-block link is removed first, so the old instruction's other parts
            // are cleared before this cell is changed.
            if (s == null || s.Length < 2)
                return;
            if (linked_.parentChild_ != ParentChild.unlinked)
                removeMultiBlock(refresh);
            if (s[1] == "erase")
            {
                clearState();
                repaint(refresh);
                return;
            }
            comment_ = s[0] ?? "";
            // Missing or null parts of s become empty strings, so strIns_ always has four entries.
            strIns_ = new string[] { s[1], s.Length > 2 ? s[2] ?? "" : "", s.Length > 3 ? s[3] ?? "" : "", s.Length > 4 ? s[4] ?? "" : "" };
            isHorizon_ = false;
            linked_ = new LinkedBlock();
            PLC_Instruction.InsType it = PLC_Instruction.GetInsType(s[1]);
            // With doLink false, only this cell is set, even for a multi-block instruction type.
            if (doLink && PLC_Instruction.multiBlockInstructions_.ContainsKey(it))
            {
                int n = PLC_Instruction.multiBlockInstructions_[it].nblocks;
                // Grows the grid when the parts would run past the last row. spread stops at
                // MAX_ROW_LIMIT, so getBlock can still return null and the loop ends early.
                // Example: a 3-part instruction at row 5 takes rows 5, 6 and 7 with link indexes
                // 0, 1 and 2.
                if (row_ + n > MAX_ROW)
                    spread(row_ + n, refresh);
                linked_ = new LinkedBlock(0, s[1]);
                for (int i = 1; i < n; i++)
                {
                    Block b = getBlock(row_ + i, col_);
                    if (b == null)
                        break;
                    // A part that falls on another multi-block instruction removes that whole
                    // instruction first.
                    if (b.linked_.parentChild_ != ParentChild.unlinked)
                        b.removeMultiBlock(refresh);
                    b.comment_ = comment_;
                    // Each part gets its own copy of the instruction array, so later edits to one
                    // part do not change the others.
                    b.strIns_ = (string[])strIns_.Clone();
                    b.isHorizon_ = false;
                    b.linked_ = new LinkedBlock(i, s[1]);
                    b.repaint(refresh);
                }
            }
            repaint(refresh);
        }

        public void drawHorizon()
        {
            // Any multi-block link is removed without an immediate repaint; this cell only
            // invalidates itself.
            if (linked_.parentChild_ != ParentChild.unlinked)
                removeMultiBlock(false);
            strIns_ = emptyIns();
            comment_ = "";
            isHorizon_ = true;
            Invalidate();
        }

        /// <summary>
        /// setFromSBのあとで、状態のとおりに描き直す
        /// </summary>
        public void drawRelayUnlinked()
        {
            // drawCell reads the current state when it paints, so setting the routine and
            // invalidating is enough to show the content setFromSB loaded.
            drawMethod_ = drawCell;
            Invalidate();
        }

        /// <summary>
        /// 右下（次のブロックの左の縦線）の縦線を引く・消す
        /// </summary>
        public void addVirticalLeft(Bias dir, bool set, bool refresh)
        {
            Block other;
            // rightUpper sets this cell's upper half and the upper neighbour's lower half; the
            // other direction sets this cell's lower half and the lower neighbour's upper half.
            // The vertical line thus always spans the boundary.
            if (dir == Bias.rightUpper)
            {
                isRightUp_ = set;
                other = getNext(Bias.upper, 1);
                if (other != null)
                    other.isRightDown_ = set;
            }
            else
            {
                isRightDown_ = set;
                other = getNext(Bias.lower, 1);
                if (other != null)
                    other.isRightUp_ = set;
            }
            repaint(refresh);
            if (other != null)
                other.repaint(refresh);
        }

        /// <summary>
        /// 貼り付けの境界で、壊れた複数ブロック命令の残りを消す。
        /// top: 上の境界（上のブロックも調べる）、でなければ下の境界（下のブロックも調べる）
        /// </summary>
        public void checkForAndRemovePartsOfDamagedMultiblock(bool top, bool isOutside, bool refresh)
        {
            // Checks this cell and its neighbour across the boundary; each is emptied if its
            // multi-block instruction is no longer complete.
            removeIfDamaged(this, refresh);
            removeIfDamaged(getNext(top ? Bias.upper : Bias.lower, 1), refresh);
        }

        /// <summary>
        /// 縦にすぐ下または上のコメント行かブロック
        /// </summary>
        public Block getBlockOrCommentRowDirectlyBelowOrAbove(bool below)
        {
            // Vertical walk order: a row's comment rows by Top, then that row's blocks, then the
            // next row's comment rows. Coming from a comment row, the column is taken from the
            // selected block, or column 0 if there is none.
            int col = (this is CommentRow) ? ((lastBlock_ != null && !(lastBlock_ is CommentRow)) ? lastBlock_.getCol() : 0) : col_;
            if (this is CommentRow)
            {
                List<CommentRow> same = CommentRow.GetCommentRowsOnTheRowOrderByTop(row_);
                int i = same.IndexOf((CommentRow)this);
                if (below)
                    return (i + 1 < same.Count) ? same[i + 1] : getBlock(row_, col);
                if (i > 0)
                    return same[i - 1];
                return getBlock(row_ - 1, col);
            }
            if (below)
            {
                List<CommentRow> next = CommentRow.GetCommentRowsOnTheRowOrderByTop(row_ + 1);
                // Comment rows counted as MAX_ROW or more sit after the last row and are skipped
                // here.
                return (next.Count > 0 && row_ + 1 < MAX_ROW) ? next[0] : getBlock(row_ + 1, col);
            }
            List<CommentRow> here = CommentRow.GetCommentRowsOnTheRowOrderByTop(row_);
            return here.Count > 0 ? here[here.Count - 1] : getBlock(row_ - 1, col);
        }

        /// <summary>
        /// このブロックを選択中にする。clearMultiSelection: 複数選択をやめる
        /// </summary>
        public void doSelect(bool refresh, bool clearMultiSelection)
        {
            // The previous selection is unmarked and repainted. The rectangle is then rebuilt even
            // when the second corner is kept, so it follows the new anchor.
            Block old = lastBlock_;
            lastBlock_ = this;
            isSelected_ = true;
            if (old != null && old != this)
            {
                old.isSelected_ = false;
                old.repaint(refresh);
            }
            if (clearMultiSelection)
                multiSelectCursor_ = null;
            updateMultiSelection(refresh);
            repaint(refresh);
            if (frm_ != null)
                frm_.getPanel().ScrollControlIntoView(this);
        }

        /// <summary>
        /// この行の位置にcount行の空の行を入れる。
        /// コメント行なら、そのコメント行より上に入れる（コメント行は下の行と一緒に下がる）。
        /// </summary>
        public void insertRow(bool refresh, int count)
        {
            // Rejects counts below 1 and any result above MAX_ROW_LIMIT, for example 195 rows plus
            // 10.
            if (count < 1 || MAX_ROW + count > MAX_ROW_LIMIT)
                return;
            int row = row_;
            CommentRow at = this as CommentRow;
            // Comment rows are shifted before the grid grows. From a block, only comment rows of
            // later rows move, so this row's own comment rows stay above the new empty rows. From
            // a comment row, that comment row and the ones below it move down with the content.
            foreach (CommentRow cr in frm_.getPanel().Controls.OfType<CommentRow>().ToList())
            {
                int r = cr.getRow();
                if (r > row || (r == row && at != null && cr.Top >= at.Top))
                    ((Block)cr).rowShift(count);
            }
            // ブロックはその位置のまま、中身を下へ写す（Redoが覚えているブロックの位置を変えない）
            spread(MAX_ROW + count, false);
            // Copies from the bottom up so no source row is overwritten before it is read.
            // Example: row 2, count 1, MAX_ROW 11: row 10 takes row 9, down to row 3 taking row 2,
            // and row 2 is cleared.
            for (int r = MAX_ROW - 1; r >= row; r--)
            {
                for (int c = 0; c < MAX_COL; c++)
                {
                    if (r >= row + count)
                    {
                        grid_[r][c].setFromSB(grid_[r - count][c].getSerializeBlock());
                        grid_[r][c].Invalidate();
                    }
                    else
                        grid_[r][c].clearState();
                }
            }
            relayout();
        }

        /// <summary>
        /// この行を削除して、下の行を上げる。境目の縦線は上下両方にあるときだけ残す。
        /// </summary>
        public void deleteRow()
        {
            // The last remaining row is never deleted. The selection is cleared only when it is on
            // the deleted row, and then the same column is selected in the row that moved up.
            if (MAX_ROW <= 1)
                return;
            int row = row_;
            if (lastBlock_ != null && !(lastBlock_ is CommentRow) && lastBlock_.getRow() == row)
                removeSlectionFromLastBlock(null, true, false);
            removeRows(row, 1);
            Block sel = getBlock(Math.Min(row, MAX_ROW - 1), col_);
            if (sel != null)
                sel.doSelect(true, true);
        }

        /// <summary>
        /// この行の上にコメント行を入れる（コメント行ならその上）。nameがあればその名前を使う。
        /// </summary>
        public CommentRow insertRowComment(string comment, string name, CommentRow cr)
        {
            // Returns null at the comment-row limit. Top - 1 places the new comment row after this
            // row's existing comment rows, or just before this cell when called on a comment row.
            if (frm_ == null || CommentRow.cntRow_.Count >= CommentRow.MAX_COMMENT_ROW_LIMIT)
                return null;
            if (cr == null)
                cr = new CommentRow(Top - 1, comment ?? "", row_, name);
            else
                cr.newInit(Top - 1, comment ?? "", row_, name);
            // A name that does not start with HEAD_COMM or that contains "ERR" is rejected: the
            // control is disposed and null is returned.
            if (!cr.Name.StartsWith(CommentRow.HEAD_COMM) || (cr.Name.Contains("ERR")))
            {
                cr.Dispose();
                return null;
            }
            frm_.getPanel().Controls.Add(cr);
            relayout();
            return cr;
        }

        public virtual SerializeBlock getSerializeBlock()
        {
            SerializeBlock sb = new SerializeBlock();
            // Strings and the instruction array are copied, and linked_ goes through the
            // LinkedBlock copy constructor.
            sb.comment_ = comment_ == null ? null : string.Copy(comment_);
            sb.strIns_ = strIns_ == null ? null : (string[])strIns_.Clone();
            sb.linked_ = new LinkedBlock(linked_);
            sb.isRightDown_ = isRightDown_;
            sb.isRightUp_ = isRightUp_;
            sb.isHorizon_ = isHorizon_;
            sb.name_ = Name == null ? null : string.Copy(Name);
            return sb;
        }

        public void setFromSB(SerializeBlock sb)
        {
            // A null record is ignored. This method neither repaints nor renames; callers
            // invalidate afterwards.
            if (sb == null)
                return;
            comment_ = sb.comment_ ?? "";
            strIns_ = sb.strIns_ == null ? emptyIns() : (string[])sb.strIns_.Clone();
            linked_ = LinkedBlock.nullSafe(sb.linked_);
            isRightDown_ = sb.isRightDown_;
            isRightUp_ = sb.isRightUp_;
            isHorizon_ = sb.isHorizon_;
        }

        /// <summary>
        /// The Name is renamed with the row so that name-based lookups still find the control after
        /// a shift.
        /// </summary>
        protected virtual void rowShift(int rowShift)
        {
            row_ += rowShift;
            Name = getName(row_, col_);
        }

        protected void setPenType(Line line)
        {
            pen_ = pens_[line];
        }

        public override string ToString()
        {
            return Name + " = { " + string.Join(", ", strIns_) + ", \"" + comment_ + "\", H" + isHorizon_ +
                   ", RU" + isRightUp_ + ", RD" + isRightDown_ + ", " + linked_ + " }";
        }
        #endregion

        #region painting
        /// <summary>
        /// Painting order is selection fill, then the drawMethod_ content, then the selection
        /// outline, so the outline stays on top of the symbols.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            if (isSelected_ || isMultiSelected_)
            {
                using (Brush b = new SolidBrush(isSelected_ ? Color.LightSkyBlue : Color.LightCyan))
                    pe.Graphics.FillRectangle(b, ClientRectangle);
            }
            if (drawMethod_ != null)
                drawMethod_(pe);
            if (isSelected_)
            {
                setPenType(Line.selected);
                pe.Graphics.DrawRectangle(pen_, 1, 1, Width - 3, Height - 3);
            }
        }

        private void drawCell(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int s = SIDE;
            // Bold power rails are drawn on the left edge of column 0 and the right edge of the
            // last column.
            if (col_ == 0)
            {
                setPenType(Line.bold);
                g.DrawLines(pen_, Funx.verticalP(Bias.left, s, s, pen_.Width));
            }
            if (col_ == MAX_COL - 1)
            {
                setPenType(Line.bold);
                g.DrawLines(pen_, Funx.verticalP(Bias.right, s, s, pen_.Width));
            }
            setPenType(Line.normal);
            if (isRightUp_)
                g.DrawLines(pen_, Funx.verticalP(Bias.rightUpper, s, s, pen_.Width));
            if (isRightDown_)
                g.DrawLines(pen_, Funx.verticalP(Bias.rightLower, s, s, pen_.Width));
            if (isHorizon_ && getIns() == "")
                g.DrawLines(pen_, Funx.horizonP(Bias.none, s, s));
            string ins = getIns();
            if (ins != "")
            {
                // A linked part is always drawn as a multi-block, whatever its instruction.
                // Otherwise contact mnemonics get a contact, OUT and OUB get a coil, and anything
                // else gets a box.
                if (linked_.parentChild_ != ParentChild.unlinked)
                    drawMultiBlock(g, s);
                else if (Funx.matchStr(ins, new string[] { "LD", "LDB", "LDP", "LDF", "AND", "ANB", "ANP", "ANF", "OR", "ORB", "ORP", "ORF" }))
                    drawContact(g, s, ins);
                else if (ins == "OUT" || ins == "OUB")
                    drawCoil(g, s, ins == "OUB");
                else
                    drawBox(g, s, ins);
            }
            // The comment is drawn only on unlinked cells and on the top part of a multi-block,
            // inside the top band that ends at the narrow symbol's inset.
            if (!string.IsNullOrEmpty(comment_) && (linked_.parentChild_ == ParentChild.unlinked || linked_.parentAbove_ == 0))
                g.DrawString(comment_, blockFont_, blockBlackBrush_, new RectangleF(2, 1, s - 4, points[Relay.narrow].Y - 1));
        }

        private void drawContact(Graphics g, int s, string ins)
        {
            g.DrawLines(pen_, Funx.relayP(Relay.narrow, Bias.left, s));
            g.DrawLines(pen_, Funx.relayP(Relay.narrow, Bias.right, s));
            // The B forms add a bar; the P and F forms add an up or down arrow.
            if (ins == "LDB" || ins == "ANB" || ins == "ORB")
                g.DrawLines(pen_, Funx.relayBar(Bias.none, s));
            else if (ins == "LDP" || ins == "ANP" || ins == "ORP")
                g.DrawPath(pen_, Funx.relayArrowGP(Relay.upArr, s, pen_.Width));
            else if (ins == "LDF" || ins == "ANF" || ins == "ORF")
                g.DrawPath(pen_, Funx.relayArrowGP(Relay.lowArr, s, pen_.Width));
            drawOperands(g, s);
        }

        /// <summary>
        /// OUB adds the same bar over the coil that the B contacts use.
        /// </summary>
        private void drawCoil(Graphics g, int s, bool isBar)
        {
            g.DrawLines(pen_, Funx.relayP(Relay.circle, Bias.left, s, false));
            g.DrawLines(pen_, Funx.relayP(Relay.circle, Bias.right, s, false));
            g.DrawEllipse(pen_, Funx.relayRect(Relay.circle, s));
            if (isBar)
                g.DrawLines(pen_, Funx.relayBar(Bias.none, s));
            drawOperands(g, s);
        }

        private void drawBox(Graphics g, int s, string ins)
        {
            Rectangle rc = Funx.relayRect(Relay.rect, s);
            g.DrawLines(pen_, Funx.relayP(Relay.rect, Bias.left, s, false));
            g.DrawLines(pen_, Funx.relayP(Relay.rect, Bias.right, s, false));
            // The box is filled white before its outline so that lines behind it are hidden. The
            // text puts the instruction on the first line and the operands on the second.
            g.FillRectangle(Brushes.White, rc);
            g.DrawRectangle(pen_, rc);
            g.DrawString(ins + "\n" + getOpr(), blockFont_, blockBlackBrush_, new RectangleF(rc.X + 2, rc.Y + 1, rc.Width - 3, rc.Height - 2));
        }

        private void drawMultiBlock(Graphics g, int s)
        {
            Point p = points[Relay.wide];
            g.DrawLines(pen_, Funx.relayP(Relay.wide, Bias.left, s, false));
            // The top part draws the right connector and the instruction text. The bottom part and
            // the middle parts draw their own link segments.
            if (linked_.parentAbove_ == 0)
            {
                g.DrawLines(pen_, Funx.relayP(Relay.wide, Bias.right, s, false));
                g.DrawLines(pen_, Funx.linkedRelay(Bias.upper, s));
                g.DrawString(getIns() + " " + getOpr(), blockFont_, blockBlackBrush_, new RectangleF(p.X + 2, p.Y + 2, s - 2 * p.X - 3, s - p.Y - 2));
            }
            else if (linked_.isBottom())
                g.DrawLines(pen_, Funx.linkedRelay(Bias.lower, s));
            else
            {
                g.DrawLines(pen_, Funx.linkedRelay(Bias.center, s, Bias.left));
                g.DrawLines(pen_, Funx.linkedRelay(Bias.center, s, Bias.right));
            }
            // Every part draws the label for its own index at mid-height; with SIDE 80 that is y =
            // 42.
            g.DrawString(linked_.getStrIn(linked_.parentAbove_), blockFont_, blockBlackBrush_, p.X + 2, (s >> 1) + 2);
        }

        private void drawOperands(Graphics g, int s)
        {
            // Operands go in the bottom band; with SIDE 80 and narrow Y 25 the text starts at y =
            // 56 and is 23 pixels high.
            Point p = points[Relay.narrow];
            g.DrawString(getOpr(), blockFont_, blockBlackBrush_, new RectangleF(2, s - p.Y + 1, s - 4, p.Y - 2));
        }
        #endregion

        #region mouse
        private void block_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Shift with a left click extends from the current anchor; a plain click selects
                // this cell and drops the multi-selection.
                if ((ModifierKeys & Keys.Shift) != 0 && lastBlock_ != null)
                    setMulitiselectCursor(this);
                else
                    doSelect(true, true);
                isLeftDrag_ = true;
            }
            else if (e.Button == MouseButtons.Right)
            {
                // A right click inside an existing multi-selection keeps it, so the context menu
                // acts on the whole rectangle.
                if (!isMultiSelection_ || !isMultiSelected_)
                    doSelect(true, true);
            }
        }

        private void block_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isLeftDrag_ || e.Button != MouseButtons.Left || frm_ == null)
                return;
            Panel p = frm_.getPanel();
            // Move events keep coming to the cell where the button was pressed, so the pointer is
            // mapped into panel coordinates to find the cell under it.
            Block b = p.GetChildAtPoint(p.PointToClient(PointToScreen(e.Location))) as Block;
            // The corner is not reset while the pointer is still on the starting cell and no
            // corner has been set.
            if (b != null && b != multiSelectCursor_ && (b != this || multiSelectCursor_ != null))
            {
                setMulitiselectCursor(b);
                p.ScrollControlIntoView(b);
            }
        }

        private void block_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                isLeftDrag_ = false;
            else if (e.Button == MouseButtons.Right && frm_ != null)
                frm_.contextMenuStrip.Show(PointToScreen(e.Location));
        }

        private void block_DoubleClick(object sender, EventArgs e)
        {
            if (frm_ != null)
                frm_.addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.LD, null, null, null), true);
        }

        // 説明文：命令とコメント（Nのオペランドは表示文字も）
        private void block_MouseEnter(object sender, EventArgs e)
        {
            // One tooltip object is created on first use and shared by all cells.
            if (toolTip_ == null)
                toolTip_ = new PLC_DisplayToolTip();
            string ins = this is CommentRow ? "" : (getIns() + " " + getOpr()).Trim();
            // The instruction line and the comment line are joined, leaving out empty ones; an
            // empty result clears the tooltip.
            string text = string.Join(Environment.NewLine, new string[] { ins, comment_ ?? "" }.Where(t => t != ""));
            toolTip_.Ins_ = ins == "" ? null : PLC_Instruction.GetNewInstruction(strIns_);
            toolTip_.SetToolTip(this, text == "" ? null : text);
        }
        #endregion

        #region private
        private static string[] emptyIns()
        {
            // Each call returns a new array, so cells never share one instruction array.
            return new string[] { "", "", "", "" };
        }

        private static bool parseName(string name, out int row, out int col)
        {
            row = col = -1;
            // Parses the fixed layout: characters 6 to 8 are the row and characters 10 to 11 the
            // column.
            return name != null && name.Length == 12 && name.StartsWith("block_") &&
                int.TryParse(name.Substring(6, 3), out row) && int.TryParse(name.Substring(10), out col);
        }

        /// <summary>
        /// Cells are created without a location; relayout positions them after they are added to
        /// the panel.
        /// </summary>
        private static Block[] newRow(int row, List<Control> added)
        {
            Block[] cells = new Block[MAX_COL];
            for (int c = 0; c < MAX_COL; c++)
            {
                Block b = new Block();
                b.row_ = row;
                b.col_ = c;
                b.Name = getName(row, c);
                b.Size = new Size(SIDE, SIDE);
                cells[c] = b;
                added.Add(b);
            }
            return cells;
        }

        private static IEnumerable<Block> allCells()
        {
            // Only the first MAX_ROW rows are used, so arrays beyond the live count are never
            // visited.
            return grid_.Take(MAX_ROW).SelectMany(r => r);
        }

        private void clearState()
        {
            comment_ = "";
            strIns_ = emptyIns();
            linked_ = new LinkedBlock();
            isRightUp_ = false;
            isRightDown_ = false;
            isHorizon_ = false;
            Invalidate();
        }

        private void repaint(bool refresh)
        {
            // Refresh paints at once; Invalidate queues a paint for the next message-loop pass.
            if (refresh)
                Refresh();
            else
                Invalidate();
        }

        // このブロックが属する複数ブロック命令を全部消す
        private void removeMultiBlock(bool refresh)
        {
            // Finds the top part through parentAbove_ and walks down to bottom_. Only parts whose
            // index and instruction still match are unlinked, and of those only the other parts
            // are emptied; this cell keeps its content for the caller to replace. With the top
            // part outside the grid, only this cell's link is cleared.
            Block parent = getBlock(row_ - linked_.parentAbove_, col_);
            int bottom = linked_.bottom_;
            string ins = getIns();
            linked_ = new LinkedBlock();
            if (parent == null)
                return;
            for (int i = 0; i <= bottom; i++)
            {
                Block b = getBlock(parent.row_ + i, col_);
                if (b == null || b.linked_.parentChild_ == ParentChild.unlinked || b.linked_.parentAbove_ != i || b.getIns() != ins)
                    continue;
                b.linked_ = new LinkedBlock();
                if (b != this)
                {
                    b.strIns_ = emptyIns();
                    b.comment_ = "";
                    b.repaint(refresh);
                }
            }
        }

        /// <summary>
        /// Checks every part from the top down to bottom_ for matching index, bottom_, instruction
        /// and operands. Any gap or mismatch unlinks the whole instruction and empties this cell.
        /// </summary>
        private static void removeIfDamaged(Block b, bool refresh)
        {
            if (b == null || b.linked_.parentChild_ == ParentChild.unlinked)
                return;
            Block parent = getBlock(b.row_ - b.linked_.parentAbove_, b.col_);
            bool ok = parent != null;
            for (int i = 0; ok && i <= b.linked_.bottom_; i++)
            {
                Block part = getBlock(b.row_ - b.linked_.parentAbove_ + i, b.col_);
                ok = part != null && part.linked_.parentChild_ != ParentChild.unlinked && part.linked_.parentAbove_ == i &&
                     part.linked_.bottom_ == b.linked_.bottom_ && part.getIns() == b.getIns() && part.getOpr() == b.getOpr();
            }
            if (ok)
                return;
            b.removeMultiBlock(refresh);
            b.strIns_ = emptyIns();
            b.comment_ = "";
            b.repaint(refresh);
        }

        private static void removeCommentRowControl(CommentRow cr)
        {
            // Every static reference to the comment row is dropped before it is disposed, so no
            // selection field keeps a disposed control.
            if (cr == lastBlock_)
                lastBlock_ = null;
            if (cr == multiSelectCursor_)
                multiSelectCursor_ = null;
            multiSelected_.Remove(cr);
            cr.RemoveFromCntRowDictionary();
            if (frm_ != null)
                frm_.getPanel().Controls.Remove(cr);
            cr.Dispose();
        }

        // 行数をrowsにする（ブロックを作るか末尾から削る）
        private static void setRows(int rows)
        {
            // Clamps to 1 to MAX_ROW_LIMIT, then grows with spread or trims rows from the end.
            rows = Math.Max(1, Math.Min(rows, MAX_ROW_LIMIT));
            if (rows > MAX_ROW)
                spread(rows, false);
            else if (rows < MAX_ROW)
                removeRows(rows, MAX_ROW - rows);
        }

        // row行からcount行を取り除いて下の行を上げる
        private static void removeRows(int row, int count)
        {
            // Example: row 3, count 2, MAX_ROW 10: rows 3 to 7 take the content of rows 5 to 9,
            // and the controls of rows 8 and 9 are removed.
            Panel p = frm_.getPanel();
            List<Control> removed = new List<Control>();
            // ブロックはその位置のまま、中身を上へ写して末尾の行を取り除く
            for (int r = row; r + count < MAX_ROW; r++)
            {
                for (int c = 0; c < MAX_COL; c++)
                {
                    grid_[r][c].setFromSB(grid_[r + count][c].getSerializeBlock());
                    grid_[r][c].Invalidate();
                }
            }
            for (int r = MAX_ROW - count; r < MAX_ROW; r++)
            {
                foreach (Block b in grid_[r])
                {
                    if (b == lastBlock_)
                        lastBlock_ = null;
                    if (b == multiSelectCursor_)
                        multiSelectCursor_ = null;
                    removed.Add(b);
                }
            }
            // Comment rows below the range move up by count. A comment row on a deleted row keeps
            // its row number, and so sits above the content that moved up, unless no row is left
            // below it; then it is removed.
            foreach (CommentRow cr in p.Controls.OfType<CommentRow>().ToList())
            {
                int r = cr.getRow();
                if (r >= row + count)
                    ((Block)cr).rowShift(-count);
                else if (r >= row && row + count >= MAX_ROW)
                    removeCommentRowControl(cr);
            }
            // The tail arrays are dropped because their content was already copied up; these are
            // the same Block objects collected in removed.
            grid_.RemoveRange(MAX_ROW - count, count);
            for (int i = 0; i < count; i++)
            {
                RowNumber rn = rowNumbers_[rowNumbers_.Count - 1];
                rowNumbers_.RemoveAt(rowNumbers_.Count - 1);
                removed.Add(rn);
            }
            MAX_ROW -= count;
            // Removed controls leave the multi-selection list before being disposed.
            multiSelected_.RemoveAll(b => removed.Contains(b));
            p.SuspendLayout();
            foreach (Control c in removed)
                p.Controls.Remove(c);
            p.ResumeLayout(false);
            foreach (Control c in removed)
                c.Dispose();
            // 削除した行の上下の境目の縦線は、両方にあるときだけ残す
            if (row > 0 && row < MAX_ROW)
            {
                for (int c = 0; c < MAX_COL; c++)
                {
                    Block top = getBlock(row - 1, c), bottom = getBlock(row, c);
                    bool line = top.isRightDown_ && bottom.isRightUp_;
                    top.isRightDown_ = line;
                    bottom.isRightUp_ = line;
                    top.Invalidate();
                    bottom.Invalidate();
                }
            }
            else if (row >= MAX_ROW && MAX_ROW > 0)
            {
                foreach (Block b in grid_[MAX_ROW - 1])
                {
                    b.isRightDown_ = false;
                    b.Invalidate();
                }
            }
            relayout();
        }

        private static void getMultiSelectionRect(out int rowFirst, out int rowLast, out int colFirst, out int colLast)
        {
            // Sorts the two corners so that the loops can always run from First to Last.
            rowFirst = Math.Min(cursorMultiSelectCorner1_.row, cursorMultiSelectCorner2_.row);
            rowLast = Math.Max(cursorMultiSelectCorner1_.row, cursorMultiSelectCorner2_.row);
            colFirst = Math.Min(cursorMultiSelectCorner1_.col, cursorMultiSelectCorner2_.col);
            colLast = Math.Max(cursorMultiSelectCorner1_.col, cursorMultiSelectCorner2_.col);
        }

        // 2つの角から複数選択のブロックを決めて描き直す
        private static void updateMultiSelection(bool refresh)
        {
            List<Block> old = new List<Block>(multiSelected_);
            multiSelected_.Clear();
            // A multi-selection exists only when both corners are set and differ.
            isMultiSelection_ = lastBlock_ != null && multiSelectCursor_ != null && multiSelectCursor_ != lastBlock_;
            if (isMultiSelection_)
            {
                cursorMultiSelectCorner1_ = new BlockCursor { row = lastBlock_.getRow(), col = lastBlock_.getCol() };
                cursorMultiSelectCorner2_ = new BlockCursor { row = multiSelectCursor_.getRow(), col = multiSelectCursor_.getCol() };
                // If either corner is a comment row, the rectangle spans all columns, because a
                // comment row is full width.
                if (lastBlock_ is CommentRow || multiSelectCursor_ is CommentRow)
                {
                    cursorMultiSelectCorner1_.col = 0;
                    cursorMultiSelectCorner2_.col = MAX_COL - 1;
                }
                int rowFirst, rowLast, colFirst, colLast;
                getMultiSelectionRect(out rowFirst, out rowLast, out colFirst, out colLast);
                // Corners are compared by pixel Top, not by row, because a comment row shares its
                // row number with the blocks below it.
                Block topCorner = lastBlock_.Top <= multiSelectCursor_.Top ? lastBlock_ : multiSelectCursor_;
                Block bottomCorner = topCorner == lastBlock_ ? multiSelectCursor_ : lastBlock_;
                for (int r = rowFirst; r <= rowLast; r++)
                {
                    foreach (CommentRow cr in CommentRow.GetCommentRowsOnTheRowOrderByTop(r))
                    {
                        // A comment row is included if it is on a row below the first one, or on
                        // the first row at or below a top corner that is a comment row. It is left
                        // out on the last row when it lies below a bottom corner that is a comment
                        // row.
                        bool sel = (r > rowFirst || (topCorner is CommentRow && cr.Top >= topCorner.Top)) &&
                                   !(bottomCorner is CommentRow && r == rowLast && cr.Top > bottomCorner.Top);
                        if (sel)
                            multiSelected_.Add(cr);
                    }
                    for (int c = colFirst; c <= colLast; c++)
                        multiSelected_.Add(getBlock(r, c));
                }
            }
            else
            {
                cursorMultiSelectCorner1_ = new BlockCursor { row = -1, col = -1 };
                cursorMultiSelectCorner2_ = new BlockCursor { row = -1, col = -1 };
            }
            // Only cells whose state changed are repainted.
            foreach (Block b in old.Except(multiSelected_))
            {
                b.isMultiSelected_ = false;
                b.repaint(refresh);
            }
            foreach (Block b in multiSelected_.Except(old))
            {
                b.isMultiSelected_ = true;
                b.repaint(refresh);
            }
        }

        // 行番号、コメント行、ブロックを上から並べ直す
        private static void relayout()
        {
            if (frm_ == null)
                return;
            Panel p = frm_.getPanel();
            // AutoScrollPosition is negative while scrolled, and control locations are in
            // displayed coordinates, so it is added to every logical y. Example: one 20-pixel
            // comment row on row 0 puts row 0 at 20 and row 1 at 20 + SIDE, before the scroll
            // offset.
            Point scroll = p.AutoScrollPosition;
            Dictionary<int, List<CommentRow>> crs = p.Controls.OfType<CommentRow>().GroupBy(c => c.getRow())
                .ToDictionary(g => g.Key, g => g.OrderBy(c => c.Top).ToList());
            p.SuspendLayout();
            int y = 0;
            for (int r = 0; r < MAX_ROW; r++)
            {
                List<CommentRow> list;
                if (crs.TryGetValue(r, out list))
                {
                    foreach (CommentRow cr in list)
                    {
                        // Comment rows start at LEFT_MARGINE, level with column 0; row numbers sit
                        // at x 0.
                        place(cr, LEFT_MARGINE + scroll.X, y + scroll.Y);
                        y += cr.Height;
                    }
                }
                place(rowNumbers_[r], scroll.X, y + scroll.Y);
                for (int c = 0; c < MAX_COL; c++)
                    place(grid_[r][c], LEFT_MARGINE + c * SIDE + scroll.X, y + scroll.Y);
                y += SIDE;
            }
            p.ResumeLayout(true);
        }

        private static void place(Control c, int x, int y)
        {
            // Location is set only when it differs, which avoids a move and layout for each
            // control already in place.
            if (c.Left != x || c.Top != y)
                c.Location = new Point(x, y);
        }
        #endregion
    }
}
