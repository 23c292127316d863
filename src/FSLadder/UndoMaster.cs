/*
 * Keeps undo and redo history for the ladder editor by snapshotting the whole ladder. Each Action
 * method calls record(), which copies every block and the selection into a BlockClipboard and
 * holds it as pending. setReDoPreparation then pushes that snapshot together with its redo
 * callback. DoUndo pops and restores a snapshot, moving it to the redo stack when it has a redo.
 * DoReDo reselects the saved block and replays the callback. Both stacks are created with a limit
 * of 100, and changes are announced through PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace ElnoNex
{
    /// <summary>
    /// Undo/ReDoの記録。Action～()で操作の前のラダー全体をBlockClipboardに写し、
    /// 操作のあとsetReDoPreparation()でReDoの処理と一緒に記録を確定する。
    /// DoUndo()は写したラダーに戻し、DoReDo()は同じ選択から操作をやり直す。
    /// ラダー全体を写すので、UndoRedoDataのほかの欄（refCR, manipulatorName, isTheVerticalLine, row/col, AP～）は使わない。
    /// </summary>
    public class UndoMaster : INotifyPropertyChanged
    {
        private const int UNDO_LIMIT = 100;
        private Panel panelBlocks_;
        private LimitedSizeStack<UndoRedoData> undoStack_ = new LimitedSizeStack<UndoRedoData>(UNDO_LIMIT);
        private LimitedSizeStack<UndoRedoData> redoStack_ = new LimitedSizeStack<UndoRedoData>(UNDO_LIMIT);
        /// <summary>
        /// Valid only while hasPending_ is true: taken before an operation, it waits for
        /// setReDoPreparation to commit it.
        /// </summary>
        private UndoRedoData pending_;
        private bool hasPending_ = false;
        /// <summary>
        /// Set during a replay so that a record committed by the replayed operation does not clear
        /// the redo history.
        /// </summary>
        private bool isReDoing_ = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public UndoMaster(Panel panelBlocks)
        {
            panelBlocks_ = panelBlocks;
        }

        public bool IsReadyForUndo_ { get { return undoStack_.Count > 0; } }
        public bool IsReadyForReDo_ { get { return redoStack_.Count > 0; } }
        // 縦線の操作の前に、その縦線があったか
        public bool IsTheVerticalLine_ { get; private set; }

        /// <summary>
        /// Records a snapshot regardless of the arguments.
        /// </summary>
        public bool ActionChangeBlocks(List<Block> blocks, int fillRows = 0)
        {
            return record();
        }

        public bool ActionPaste(BlockClipboard bc, Block target, out bool isCommentWithBlocks)
        {
            // 貼り付けそのものはfrmBaseが行う
            isCommentWithBlocks = false;
            // A null or empty clipboard records nothing and returns false.
            return bc != null && !bc.IsEmpty_ && record();
        }

        // 選択はrecord()がラダー全体と一緒に写しているので、ここで残すものはない
        public void saveMultiSelectionForUnDoOfPasteMutiselectedRows()
        {
        }

        public bool ActionDeleteCommentRow(CommentRow cr, Block nextToTarget)
        {
            return cr != null && record();
        }

        /// <summary>
        /// 選択中のブロックの上に（targetがあればその上に）コメント行を入れて選択する。そのあとfrmBaseが編集する。
        /// </summary>
        public bool ActionInsertCommentRow(string comment, Block target)
        {
            // Without a target, the comment row goes above the block returned by getLastBlock("").
            if (target == null)
                target = Block.getLastBlock("");
            if (target == null || !record())
                return false;
            CommentRow cr = target.insertRowComment(comment, "", null);
            // On failure the pending snapshot is dropped so that a later setReDoPreparation cannot
            // commit it.
            if (cr == null)
            {
                hasPending_ = false;
                return false;
            }
            cr.doSelect(true, true);
            return true;
        }

        public bool ActionEditCommentRow(ref CommentRow cr)
        {
            return cr != null && record();
        }

        public bool ActionInsertRow(Block block)
        {
            return block != null && record();
        }

        public bool ActionDeleteRowAndFixSideLines(Block block)
        {
            return block != null && record();
        }

        public bool ActionDeleteMultiSelectedRowsAndFixSideLines()
        {
            return Block.isMultiSelection_ && record();
        }

        public bool ActionDrawOrRemoveVertical(Block block)
        {
            if (block == null || !record())
                return false;
            Block left = block.getNext(Bias.left, 1);
            // Records whether the cell to the left already had a downward line before the toggle.
            IsTheVerticalLine_ = left != null && left.isRightDown_;
            return true;
        }

        /// <summary>
        /// 記録を確定する。redoがnullならReDoはできない（すぐDoUndo()で戻すとき）。
        /// </summary>
        public void setReDoPreparation(UndoReDoAction redo)
        {
            // Nothing is pushed without a pending record, for example when the Action call
            // returned false.
            if (!hasPending_)
                return;
            pending_.redoPreparation = redo;
            undoStack_.Push(pending_);
            hasPending_ = false;
            // A new operation discards the redo history; a replay from DoReDo keeps it.
            if (!isReDoing_)
                redoStack_.Clear();
            notify();
        }

        public bool DoUndo()
        {
            // Any uncommitted record is discarded first.
            hasPending_ = false;
            if (undoStack_.Count < 1)
                return false;
            UndoRedoData data = undoStack_.Pop();
            // If the restore fails, the entry has already left the undo stack and does not go to
            // redo.
            if (data.undo == null || !data.undo())
            {
                notify();
                return false;
            }
            // Entries committed with a null redo are dropped after the undo.
            if (data.redoPreparation != null)
            {
                data.redo = data.redoPreparation;
                redoStack_.Push(data);
            }
            notify();
            return true;
        }

        public bool DoReDo()
        {
            hasPending_ = false;
            if (redoStack_.Count < 1)
                return false;
            UndoRedoData data = redoStack_.Pop();
            // The selection is restored before the replay, so the redo callback acts on the same
            // selection as the original operation.
            select(data.lastBlockName, data.multiSelectionCursorName);
            bool ret;
            isReDoing_ = true;
            try
            {
                ret = data.redo();
            }
            finally
            {
                // The flag is reset even if the callback throws.
                isReDoing_ = false;
            }
            notify();
            return ret;
        }

        /// <summary>
        /// 確定していない記録を捨てる
        /// </summary>
        public void Clear(bool dropPending, bool doNotify)
        {
            if (dropPending)
                hasPending_ = false;
            if (doNotify)
                notify();
        }

        public void ClearAll()
        {
            hasPending_ = false;
            undoStack_.Clear();
            redoStack_.Clear();
            notify();
        }

        // ラダー全体と選択を写す
        private bool record()
        {
            // With no rows there is nothing to snapshot.
            if (Block.MAX_ROW < 1)
                return false;
            Block last = Block.getLastBlock("");
            BlockClipboard bc = new BlockClipboard();
            List<CommentRow> firstRowComments = CommentRow.GetCommentRowsOnTheRowOrderByTop(0);
            BlockCursor c1 = new BlockCursor { row = 0, col = 0 };
            BlockCursor c2 = new BlockCursor { row = Block.MAX_ROW - 1, col = 9 };
            // Saves the full range from row 0, column 0 to the last row, column 9. The first
            // comment row on row 0 is passed along when there is one.
            if (!bc.saveMultiSelection(c1, c2, firstRowComments.Count > 0 ? firstRowComments[0] : null))
                return false;
            UndoRedoData data = new UndoRedoData();
            data.bcList = new List<BlockClipboard>() { bc };
            data.maxRow = Block.MAX_ROW;
            data.lastBlockName = last == null ? null : last.Name;
            data.multiSelectionCursorName = Block.multiSelectCursor_ == null ? null : Block.multiSelectCursor_.Name;
            // The lambda captures this data object, so undo restores exactly this snapshot.
            data.undo = () => restore(data);
            pending_ = data;
            hasPending_ = true;
            return true;
        }

        // 写したラダーに戻す。コメント行の行はBlockClipboardの並び（行ごとにコメント行、ブロック10個）から分かる。
        private bool restore(UndoRedoData data)
        {
            BlockClipboard bc = data.bcList[0];
            BlockStatic sta = new BlockStatic();
            sta.max_row_ = data.maxRow;
            sta.lastName_ = data.lastBlockName;
            sta.cntRow_ = new Dictionary<int, int>();
            // A comment row's row is the number of block entries before it divided by 10. Example:
            // a comment entry after 20 blocks gets row 2, keyed by the number after HEAD_COMM in
            // its name.
            int cells = 0;
            foreach (SerializeBlock sb in bc.SbList_)
            {
                int cnt;
                if (sb.name_ != null && sb.name_.StartsWith(CommentRow.HEAD_COMM) &&
                    int.TryParse(sb.name_.Substring(CommentRow.HEAD_COMM.Length), out cnt))
                    sta.cntRow_[cnt] = cells / 10;
                else
                    cells++;
            }
            // Static ladder state is set before the block list is rebuilt.
            Block.setFmSBStatic(sta);
            if (!Block.setFormSBList(bc.SbList_))
                return false;
            select(data.lastBlockName, data.multiSelectionCursorName);
            return true;
        }

        private static void select(string lastBlockName, string multiSelectionCursorName)
        {
            // If the saved block no longer exists, the selection is left as it is.
            Block last = string.IsNullOrEmpty(lastBlockName) ? null : Block.getLastBlock(lastBlockName);
            if (last == null)
                return;
            last.doSelect(true, true);
            Block msc = string.IsNullOrEmpty(multiSelectionCursorName) ? null : Block.getLastBlock(multiSelectionCursorName);
            if (msc != null)
                Block.setMulitiselectCursor(msc);
        }

        private void notify()
        {
            // A single notification named IsReadyForUndo_ is raised for changes to both undo and
            // redo availability.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsReadyForUndo_"));
        }
    }
}
