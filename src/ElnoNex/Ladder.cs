/*
 * Holds an editable ladder diagram as an ordered list of rungs, each either a block rung of
 * NUMBER_OF_COLUMNS blocks or a comment rung, and keeps two typed index lists, a selection, an
 * operand usage monitor and undo records in step with every edit. Public editing methods work at
 * the cursor held in sel_ or at given positions. They route through the insert, remove, wire and
 * paste helpers, notify opUM_ when block contents change, and raise DataUpdated on success. While
 * recording is on, each helper first snapshots what it is about to change as an UndoActionRecord,
 * and RecDoUndoActions later replays these records in reverse. ToBin and NewFromBin serialise the
 * ladder, storing only non-default rungs and rebuilding multiblocks while reading. After
 * PrepareToDie, most public members see IsDead and return null, -1, false or RetCode.DEAD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using UTILS;

namespace ElnoNex
{
    /// <summary>
    /// Owns every rung it holds: removed rungs get PrepareToDie, and the whole ladder tears itself
    /// down through PrepareToDie.
    /// </summary>
    public class Ladder : ICanPrepareToDie, ICanDoBin, ICanUndoRedo<Ladder.UndoActionRecord, LadderSelectionForUndoMaster>
    {
        /// <summary>
        /// Also written as a single byte into the binary, and NewFromBin rejects data whose byte
        /// differs, so changing this value makes existing data unreadable.
        /// </summary>
        public const int NUMBER_OF_COLUMNS = 10;
        /// <summary>
        /// Index of the rightmost column; vertical wire links and loose-wire checks stop one column
        /// before it.
        /// </summary>
        public const int IdxLastCol = NUMBER_OF_COLUMNS - 1;
        /// <summary>
        /// Insert methods refuse, or clamp to, this many rungs, and NewFromBin rejects a larger
        /// stored count.
        /// </summary>
        public const int MAX_NUMBER_OF_RUNGS = 20000;

        /// <summary>
        /// Read only when a pasted block is turned into comment text; set from outside through
        /// OperandLabelManager_.
        /// </summary>
        protected OperandLabelManager olm_;
        /// <summary>
        /// Gate checked by every Rec* helper; while false, edits leave no undo records.
        /// </summary>
        protected bool isRecordingOn_;
        /// <summary>
        /// Created in the constructor with this ladder as its target; PrepareToDie clears and drops
        /// it.
        /// </summary>
        private UndoMaster<UndoActionRecord, LadderSelectionForUndoMaster> um_;

        /// <summary>
        /// Raised after successful edits and once during PrepareToDie, after which all subscribers
        /// are removed.
        /// </summary>
        public event EventHandler DataUpdated;

        public Ladder()
        {
            // The undo manager is handed this instance, so it must be built here, not in a field
            // initializer.
            um_ = UndoMaster<UndoActionRecord, LadderSelectionForUndoMaster>.New(this, 50, 50);
        }
        /// <summary>
        /// Master list in row order; every rung's Row_ equals its index here, kept by
        /// updateIdxOfFollowingRungs after each insert or removal.
        /// </summary>
        private List<Rung> allRungs_ = new List<Rung>(MAX_NUMBER_OF_RUNGS + 1);
        /// <summary>
        /// The block rungs of allRungs_, in the same relative order, with BlockRow_ equal to the
        /// index in this list.
        /// </summary>
        private List<BlockRung> blockRungs_ = new List<BlockRung>(MAX_NUMBER_OF_RUNGS + 1);
        /// <summary>
        /// The comment rungs of allRungs_, in the same relative order, with CommentRow_ equal to
        /// the index in this list.
        /// </summary>
        private List<CommentRung> commentRungs_ = new List<CommentRung>(MAX_NUMBER_OF_RUNGS + 1);

        /// <summary>
        /// Mirrors the operands used by blocks; edits remove a block from it before changing the
        /// block and add it back afterwards.
        /// </summary>
        private OperandUsageMonitor opUM_ = new OperandUsageMonitor();

        /// <summary>
        /// Treats the ladder as dead when any core field is null.
        /// </summary>
        public bool IsDead
        {
            get
            {
                if (allRungs_ == null || blockRungs_ == null || commentRungs_ == null || sel_ == null
                    || um_ == null || undoActionRecords_ == null || opUM_ == null)
                {
                    // A partly torn-down state (some fields null, others not) is finished off
                    // here, so later calls find every field null.
                    if (allRungs_ != null || blockRungs_ != null || commentRungs_ != null || sel_ != null
                        || um_ != null || undoActionRecords_ != null || opUM_ != null)
                    { PrepareToDie(); }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Tears the ladder down in a fixed order and leaves IsDead true; calling it again is
        /// harmless because each step checks for null.
        /// </summary>
        public void PrepareToDie()
        {
            // Recording goes off first so the rung teardown below cannot append new undo records.
            isRecordingOn_ = false;

            // undoActionRecords_ has to be killed before allRungs_,
            //     because when the blocks here are removed, undoActionRecords_ tries
            //     to cretate a copy of a block
            undoActionRecords_?.Clear();
            undoActionRecords_ = null;

            // Clear(true) also resets the selection flag of the selected items before the
            // selection is dropped.
            sel_?.Clear(true);
            sel_ = null;

            um_?.ClearAll();
            um_ = null;

            opUM_?.PrepareToDie();
            opUM_ = null;

            blockRungs_?.Clear();
            blockRungs_ = null;

            commentRungs_?.Clear();
            commentRungs_ = null;

            if (allRungs_ != null)
            {
                // Each rung releases its own blocks before the list is emptied.
                foreach (Rung r in allRungs_)
                { r?.PrepareToDie(); }

                allRungs_.Clear();
                allRungs_ = null;
            }

            olm_ = null;

            // Subscribers get one last notification, now seeing a dead ladder, before they are
            // detached.
            DataUpdated?.Invoke(this, null);
            ClassUtils.RemoveAllEventSubscribers(ref DataUpdated);
        }

        /// <summary>
        /// Serialises the header, the selection without its items and every non-default rung;
        /// returns null when dead or when any part fails to serialise. Several header ints start as
        /// -1 placeholders and are overwritten once their values are known.
        /// </summary>
        public List<byte> ToBin()
        {
            if (IsDead) { return null; }

            // Capacity is an estimate of 256 bytes per rung; the list grows past it if needed.
            List<byte> res = new List<byte>(256 * allRungs_.Count);

            // Fixed marker that NewFromBin reads back as vers and must match exactly.
            res.AddInt(0x6F52444C);
            res.AddInt(-1);                        // Bin size - do at the end!!!
            res.AddInt(allRungs_.Count);
            res.AddInt(blockRungs_.Count);
            res.AddInt(commentRungs_.Count);
            res.AddInt(-1);                        // number of stored rungs - do at the end!!!

            int nOfStoredRungs = 0;                       
            res.AddInt(-1);                        // number of stored block rungs - do at the end!!!

            int nOfStoredBlockRungs = 0;
            res.AddInt(-1);                        // offset of beginning of binary of rungs - do at the end!!!

            // Header is eight ints (32 bytes) followed by this one byte, so the selection starts
            // at offset 33.
            res.Add(NUMBER_OF_COLUMNS);            // for when NUMBER_OF_COLUMNS changes in the future.

            // Only the selection's cursors and ranges are stored; NewFromBin rebuilds the selected
            // items from the loaded rungs.
            List<byte> subRes = sel_.ToBinNoItems();
            if (subRes == null) { return null; }
            res.AddRange(subRes);

            // Offset 28 receives the current length, which is where the first rung will start; the
            // reader checks that parsing the selection ends exactly there.
            if (!res.InsertInt(res.Count, 28)) { return null; }

            // Rungs are written in row order, so the reader can match each stored rung to its row
            // by comparing Row_ with a running row counter.
            for (int r = 0; r < allRungs_.Count; r++) // Start writing rungs<===
            {
                Rung rg = allRungs_[r];
                if (rg == null)
                { return null; }

                // NewFromBin fills every row missing from the stored list with a freshly built
                // BlockRung, so a skipped default rung comes back as one.
                if (rg.IsDefault_)
                { continue; }

                subRes = rg.ToBin();
                if (subRes == null) { return null; }
                res.AddRange(subRes);
                nOfStoredRungs++;

                // Counts stored block rungs separately for the header field at offset 24.
                if (rg.RungType_ == Rung.RungType.BLOCK)
                { nOfStoredBlockRungs++; }
            } // <=== Done writing rungs

            // The counts and the total length are known only now; offset 4 gets the final size,
            // which the reader compares with the bytes available.
            if (!res.InsertInt(nOfStoredRungs, 20)) { return null; }
            if (!res.InsertInt(nOfStoredBlockRungs, 24)) { return null; }
            if (!res.InsertInt(res.Count, 4)) { return null; }

            return res;
        }

        //  < internals >
        //  version         4
        //  (length         4)
        //  nOfRungs        4
        //  nOfBRs          4
        //  nOfCRs          4
        //  nOfRungsStored  4
        //  nOfBRsStored    4
        //  startIndRungs   4
        //  NOC             1
        //  < selection >
        //  < stored rungs >

        public BinDataType GetBinDataType() { return BinDataType.LADDER; }

        /// <summary>
        /// Reads one ladder starting at index and, on success, moves index to the byte after it;
        /// returns null on any inconsistency without moving index. Header fields are range-checked
        /// against each other first, then the selection and the stored rungs are read, and finally
        /// all rows are rebuilt with multiblocks reassembled.
        /// </summary>
        public static Ladder NewFromBin(List<byte> binData, ref int index)
        {
            // The header and the NUMBER_OF_COLUMNS byte take 33 bytes, and at least 40 bytes must
            // be present after index.
            if (binData == null || index < 0 || binData.Count <= index + 32 + 7) { return null; }

            int vers; if (!binData.GetInt(out vers, index) || vers != 0x6F52444C) { return null; }
            // The stored length must fit in the buffer from index onwards.
            int len; if (!binData.GetInt(out len, index + 4) || len < 15 || binData.Count < index + len) { return null; }
            int nOfRungs; if (!binData.GetInt(out nOfRungs, index + 8) || nOfRungs < 0 || nOfRungs > MAX_NUMBER_OF_RUNGS) { return null; }
            int nOfBRs; if (!binData.GetInt(out nOfBRs, index + 12) || nOfBRs < 0 || nOfBRs > nOfRungs) { return null; }
            int nOfCRs; if (!binData.GetInt(out nOfCRs, index + 16) || nOfCRs < 0 || nOfCRs > nOfRungs) { return null; }
            int nOfSvdRungs; if (!binData.GetInt(out nOfSvdRungs, index + 20) || nOfSvdRungs < 0 || nOfSvdRungs > nOfRungs) { return null; }
            int nOfSvdBRs; if (!binData.GetInt(out nOfSvdBRs, index + 24) || nOfSvdBRs < 0 || nOfSvdBRs > nOfBRs) { return null; }

            int startIndOfBlRungData; 
                if (!binData.GetInt(out startIndOfBlRungData, (index + 28)) || 
                    startIndOfBlRungData < 0 || startIndOfBlRungData > len) { return null; }

            // Data written with a different column count is rejected instead of being
            // reinterpreted.
            if (binData[index + 32] != NUMBER_OF_COLUMNS) { return null; }

            // ===> read selection data

            int ioi = index + 33; // after version and length and the lengths and the nOfCol

            // ioi advances past the selection; it must then land on the rung offset stored in the
            // header.
            LadderSelection sel = LadderSelection.NewFromBinNoItems(binData, ref ioi);
            if (sel == null) { return null; }
            if (startIndOfBlRungData + index != ioi) { return null; }
            // ===> read allRungs_

            List<Rung> listOfRungDefaultsFromFile = new List<Rung>();
            // Exactly nOfSvdRungs stored rungs follow back to back; the first one that fails to
            // parse rejects the whole ladder.
            for (int ic = 0; ic < nOfSvdRungs; ic++)
            {
                Rung tskIn = Rung.NewFromBin(binData, ref ioi);
                if (tskIn == null) { return null; }
                listOfRungDefaultsFromFile.Add(tskIn);
            }

            // ===>  Ladder
            var res = new Ladder();
            int iActStdRng = 0;
            // actStdTsk is the next stored rung still waiting for its row, or null once all are
            // used.
            Rung actStdTsk = iActStdRng < listOfRungDefaultsFromFile.Count ? listOfRungDefaultsFromFile[iActStdRng] : null;

            // ===>  DetectMB_KeepDataBetweenSteps()
            var keepDta = new DetectMB_KeepDataBetweenSteps();
            if (keepDta == null) { return null; }

            // Rebuilds every row 0..nOfRungs-1, taking the next stored rung when its Row_ equals
            // the row and otherwise creating an empty BlockRung. Example: nOfRungs 4 with stored
            // rungs on rows 1 and 3 gives new, stored, new, stored.
            for (int ir = 0; ir < nOfRungs; ir++)
            {
                bool BlockRungTypeWasZero = true;

                Rung act = null;

                if (actStdTsk != null)
                {
                    // Stored rungs must be strictly ascending by Row_; a duplicate row or a row
                    // already passed makes the data invalid.
                    if (actStdTsk.Row_ < ir) { return null; }

                    if (actStdTsk.Row_ == ir)
                    {
                        act = actStdTsk;
                        iActStdRng++;
                        actStdTsk = iActStdRng < listOfRungDefaultsFromFile.Count ? listOfRungDefaultsFromFile[iActStdRng] : null;
                    }
                }

                if (act == null)
                {
                    // A filler rung gets the next free block index, which keeps BlockRow_ equal to
                    // its position in blockRungs_.
                    act = new BlockRung(ir, res.blockRungs_.Count);
                    if (act == null) { return null; }
                    BlockRungTypeWasZero = false;
                }

                if (act.Row_ != ir) { return null; }

                res.allRungs_.Add(act);

                if (act.RungType_ == Rung.RungType.BLOCK)
                {
                    BlockRung br = act as BlockRung;
                    if (br == null) { return null; }
                    // A stored block rung must carry the block index that its position in
                    // blockRungs_ implies; otherwise the data is rejected.
                    if (br.BlockRow_ != res.blockRungs_.Count) { return null; }
                    res.blockRungs_.Add(br);

                    // Every block rung, stored or filler, goes through the multiblock detector in
                    // order, so chains spanning several block rungs are reassembled.
                    if (!DetectMBStepByStep(keepDta, br)) { return null; }
                    
                    // Only rungs read from the data are reported to opUM_; freshly built filler
                    // rungs are not.
                    if (BlockRungTypeWasZero)
                    { res.opUM_.AddBlockListNotifyOnce(br.GetBlockList()); }  // Use ___NotifyOnce() Funtions

                }
                else if (act.RungType_ == Rung.RungType.COMMENT)
                {
                    CommentRung cr = act as CommentRung;
                    if (cr == null) { return null; }
                    // Same positional rule for comment rungs and CommentRow_.
                    if (cr.CommentRow_ != res.commentRungs_.Count) { return null; }
                    res.commentRungs_.Add(cr);
                }
                else
                { return null; }
            }

            // The anchor is copied and MoveSelectCursorToPosition rebuilds the selected items from
            // the restored rungs; HeaderEquals then compares the rebuilt selection with the stored
            // one, rejecting data whose selection no longer fits.
            res.sel_.apc = sel.apc;
            res.MoveSelectCursorToPosition(sel.psc, sel.isModeRungs, false);
            if (!res.sel_.HeaderEquals(sel)) { return null; }
            index = ioi;

            return res;
        }

        /// <summary>
        /// Requires the ladder to fill the whole buffer: any trailing bytes after it make the
        /// result null.
        /// </summary>
        public static Ladder NewFromBin(List<byte> binData)
        {
            if (binData == null || binData.Count < 1) { return null; }
            var index = 0;
            Ladder res = NewFromBin(binData, ref index);

            if (res == null) { return null; }
            if (index != binData.Count) { return null; }

            return res;
        }

        /// <summary>
        /// Runs the per-block detector over the columns in dmb.rMBcols of one block rung; other
        /// columns are not examined. Returns false on a missing block or a malformed chain.
        /// </summary>
        static internal bool DetectMBStepByStep(DetectMB_KeepDataBetweenSteps dmb, BlockRung br)
        {
            if (dmb?.ActMBblk == null || dmb.blkListForMB == null || br == null)
            { return false; }

            for (int C = dmb.rMBcols.from; C <= dmb.rMBcols.to; C++)
            {
                {
                    Block b = br.GetBlock(C);
                    if (b == null) { return false; }

                    if (!DetectMBStepByStep(dmb, b))
                    { return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// Tracks multiblock chains column by column across successive calls. In a column, a HEAD
        /// block opens a list, later MB blocks are appended, and a TAIL closes the list by building
        /// the MultiBlock with the head's instruction, after which the column is reset. Example:
        /// HEAD on row 3, middle on row 4 and TAIL on row 5 in one column give the list [row 3, row
        /// 4, row 5]. Non-MB blocks are passed over even while a chain is open.
        /// </summary>
        static internal bool DetectMBStepByStep(DetectMB_KeepDataBetweenSteps dmb, Block blk, MBRowCheckMode CheckRows = MBRowCheckMode.STRICT)
        {
            if (dmb?.ActMBblk == null || dmb.blkListForMB == null || blk == null)
            { return false;  }

            // Blocks outside the tracked column range are accepted without effect.
            if (!dmb.rMBcols.IsValueInRange(blk.Col_))
            { return true; }

            // The column is turned into an offset into the per-column arrays of dmb.
            int iCol = blk.Col_ - dmb.rMBcols.from;

            if (blk.BlockType_ == Block.BlockType.MB)
            {
                // With no open chain in this column, only a HEAD may start one, and a leftover
                // list means the state is inconsistent.
                if (dmb.ActMBblk[iCol] == null)
                {
                    if (blk.BlockMBType_ != Block.BlockMBType.HEAD)
                    { return false; }

                    if (dmb.blkListForMB[iCol] != null)
                    { return false; }

                    dmb.blkListForMB[iCol] = new List<Block>();
                    if (dmb.blkListForMB[iCol] == null)
                    { return false; }

                    dmb.blkListForMB[iCol].Add(blk);
                    dmb.ActMBblk[iCol] = blk;
                }
                else
                {
                    // Inside an open chain a second HEAD is invalid.
                    if (blk.BlockMBType_ == Block.BlockMBType.HEAD)
                    { return false; }

                    if (dmb.blkListForMB[iCol] == null || dmb.blkListForMB[iCol].Count < 1)
                    { return false; }

                    dmb.blkListForMB[iCol].Add(blk);
                    dmb.ActMBblk[iCol] = blk;

                    if (blk.BlockMBType_ == Block.BlockMBType.TAIL)
                    {
                        // A null result means the collected blocks do not form a valid multiblock;
                        // CheckRows is passed through unchanged.
                        if (Block.MultiBlock.NewOnPresetBlocks(dmb.blkListForMB[iCol], dmb.blkListForMB[iCol][0].Ins_, CheckRows) == null)
                        { return false; }

                        dmb.blkListForMB[iCol] = null;
                        dmb.ActMBblk[iCol] = null;
                        return true;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Starts a fresh recording: clears the collected records and enables isRecordingOn_, after
        /// which every Rec* helper appends to undoActionRecords_.
        /// </summary>
        public void RecStart()
        {
            if (IsDead) { return; }
            undoActionRecords_.Clear();
            isRecordingOn_ = true;
        }

        /// <summary>
        /// Stops recording and returns the ladder's own record list, not a copy; the next RecStart
        /// clears that same list in place.
        /// </summary>
        public List<UndoActionRecord> RecStop()
        {
            isRecordingOn_ = false;
            return undoActionRecords_;
        }

        /// <summary>
        /// Replays records from last to first, so each record meets the ladder as it was right
        /// after that record was written. Example: an InsertMultiblock that had to add rows
        /// recorded PASTE of the original blocks, then DELETE of the new rows; replay deletes the
        /// rows first and then pastes the blocks back. Replaying uses the ordinary editing methods,
        /// which record their own inverse actions while recording is on. The first failing record
        /// ends the replay.
        /// </summary>
        public RetCode RecDoUndoActions(List<UndoActionRecord> uarList)
        {
            if (IsDead) { return RetCode.DEAD; }
            if (uarList == null || uarList.Count < 1) { return RetCode.INV_PARAM; }

            RetCode ret = RetCode.OK;
            for (int i = uarList.Count - 1; i >= 0; i--)
            {
                UndoActionRecord uar = uarList[i];
                // if ACTION:PASTE Pasting CD at UAR.POS,
                if (uar.type == UndoActionType.PASTE)
                {
                    // A PASTE record restores a snapshot of clip data at the recorded top-left
                    // position.
                    ret = PasteClipData(uar.cd, uar.pos);
                    if (ret != RetCode.OK)
                    { return ret; }
                    continue;
                }

                // if ACTION:DELETE    Remove UAR.NOR at UAR.POSITION:ROW
                if (uar.type == UndoActionType.DELETE)
                {
                    // A DELETE record removes the rows an insert added; anything other than the
                    // exact count fails the replay.
                    if (RemoveRungs(uar.pos.ir, uar.nRowsToDel) != uar.nRowsToDel)
                    { return RetCode.FAIL; }
                    continue;
                }

                // if ACTION:TEXT      Set UAR.TEXT at UAR.POSITION
                if (uar.type == UndoActionType.TEXT)
                {
                    // A TEXT record puts back earlier text, on the comment rung itself or on the
                    // block in column pos.ic of a block rung.
                    Rung rg = GetRung(uar.pos.ir);
                    if (rg == null) { return RetCode.NO_RUNG; }

                    if (rg.RungType_ == Rung.RungType.COMMENT)
                    {
                        CommentRung cr = rg as CommentRung;
                        if (cr == null) { return RetCode.NO_COMMENT_RUNG; }
                        cr.Text_ = uar.text;
                    }
                    else if (rg.RungType_ == Rung.RungType.BLOCK)
                    {
                        BlockRung br = rg as BlockRung;
                        if (br == null) { return RetCode.NO_BLOCK_RUNG; }

                        Block b = br.GetBlock(uar.pos.ic);
                        if (b == null) { return RetCode.NO_BLOCK; }

                        b.Text_ = uar.text;
                    }
                    else
                    { return RetCode.INV_TYPE; }

                    continue;
                }

                // A record of any other type aborts the replay.
                return RetCode.INV_TYPE;
            }



            if (ret == RetCode.OK) { DataUpdated?.Invoke(this, null); }
            return ret;
        }

        /// <summary>
        /// Cursor snapshot for UndoMaster; without a selection the value carries NotNull false,
        /// which RestoreSelection ignores.
        /// </summary>
        public LadderSelectionForUndoMaster GetSelection()
        {
            if (sel_ != null)
            {
                return sel_.GetSelectionForUndoMaster();
            }
            return new LadderSelectionForUndoMaster() { NotNull = false };
        }

        /// <summary>
        /// The anchor is placed first, clamped as a flat cell, and the selection cursor second with
        /// rung mode preferred, since the selection range is built from the existing anchor.
        /// </summary>
        public void RestoreSelection(LadderSelectionForUndoMaster selUM)
        {
            if (!selUM.NotNull)
            { return; }

            ClearSelection();
            MoveCursorToPosition(selUM.apc, false, false);
            MoveSelectCursorToPosition(selUM.psc, true, false);
        }

        /// <summary>
        /// -1 in place of a count signals a dead ladder.
        /// </summary>
        public int RungsCount_
        {
            get { return IsDead ? -1 : allRungs_.Count; }
        }

        public int BlockRungsCount_
        {
            get { return IsDead ? -1 : blockRungs_.Count; }
        }

        public int CommentRungsCount_
        {
            get { return IsDead ? -1 : commentRungs_.Count; }
        }

        /// <summary>
        /// Holds the anchor cursor apc, the selection cursor psc, the selected ranges and the
        /// selected items; the cursor helpers change its fields in place through ref.
        /// </summary>
        protected LadderSelection sel_ = new LadderSelection();
        public LadderSelection Selection_
        {
            get { return IsDead ? null : sel_; }
        }

        /// <summary>
        /// Read-only wrappers over the live lists, so they show later edits; null when dead.
        /// </summary>
        public IReadOnlyList<Rung> AllRungs_
        {
            get { return IsDead ? null : allRungs_.AsReadOnly(); }
        }

        public IReadOnlyList<BlockRung> BlockRungs_
        {
            get { return IsDead ? null : blockRungs_.AsReadOnly(); }
        }

        public IReadOnlyList<CommentRung> CommentRungs_
        {
            get { return IsDead ? null : commentRungs_.AsReadOnly(); }
        }

        /// <summary>
        /// Assignments to a dead ladder are ignored.
        /// </summary>
        public OperandLabelManager OperandLabelManager_
        {
            get
            { return IsDead ? null : olm_; }
            set
            {
                if (IsDead) { return; }
                olm_ = value; 
            }
        }

        public bool IsRecordingOn_
        {
            get { return IsDead ? false : isRecordingOn_; }
        }

        /// <summary>
        /// Records gathered between RecStart and RecStop; RecAdd recreates the list if it is null.
        /// </summary>
        private List<UndoActionRecord> undoActionRecords_ = new List<UndoActionRecord>();
        public IReadOnlyList<UndoActionRecord> UndoActionRecord_
        {
            get { return IsDead ? null : undoActionRecords_?.AsReadOnly(); }
        }

        public UndoMaster<UndoActionRecord, LadderSelectionForUndoMaster> UndoMaster_
        {
            get { return IsDead ? null : um_; }
        }

        /// <summary>
        /// Exposes only the read-only view of the monitor.
        /// </summary>
        public OperandUsageMonitorReadOnly OperanUsageMonitor_
        {
            get { return IsDead ? null : opUM_.ReadOnly; }
        }

        /// <summary>
        /// Direction is used as bit flags, so a combined value applies each set direction in the
        /// order left, right, up, down. The selection is dropped and psc is set onto apc, leaving
        /// an empty selection at the new cursor.
        /// </summary>
        public void MoveCursor(Direction dir)
        {
            if (IsDead) { return; }

            sel_.Clear(true);

            if ((dir & Direction.LEFT) == Direction.LEFT) { MoveCursorPositionLeft(ref sel_.apc); }
            if ((dir & Direction.RIGHT) == Direction.RIGHT) { MoveCursorPositionRight(ref sel_.apc); }
            if ((dir & Direction.UP) == Direction.UP) { MoveCursorPositionUp(ref sel_.apc); }
            if ((dir & Direction.DOWN) == Direction.DOWN) { MoveCursorPositionDown(ref sel_.apc); }

            sel_.psc = sel_.apc;
        }

        /// <summary>
        /// Repeated calls step further each time; the stages are in the ref overload
        /// MoveCursorToEnd.
        /// </summary>
        public void MoveCursorToEnd()
        {
            if (IsDead) { return; }

            sel_.Clear(true);
            MoveCursorToEnd(ref sel_.apc);
            sel_.psc = sel_.apc;
        }

        public void MoveCursorToHome()
        {
            if (IsDead) { return; }

            sel_.Clear(true);
            MoveCursorToHome(ref sel_.apc);
            sel_.psc = sel_.apc;
        }

        public void MoveCursorToBlock(Block blk)
        {
            if (IsDead) { return; }

            sel_.Clear(true);
            MoveCursorPositionToBlock(ref sel_.apc, blk);
            sel_.psc = sel_.apc;
        }

        public void MoveCursorToRung(Rung rng)
        {
            if (IsDead) { return; }

            sel_.Clear(true);
            MoveCursorPositionToRung(ref sel_.apc, rng);
            sel_.psc = sel_.apc;
        }

        /// <summary>
        /// Only the row changes; the column stays, clamped by the helper.
        /// </summary>
        public void MoveCursorToRungIdx(int idx)
        {
            if (IsDead) { return; }

            sel_.Clear(true);
            MoveCursorPositionToRungIdx(ref sel_.apc, idx);
            sel_.psc = sel_.apc;
        }

        /// <summary>
        /// With doNotChangeIfInvalid an out-of-range position is ignored; otherwise it is clamped
        /// by MoveCursorPositionToPosition.
        /// </summary>
        public void MoveCursorToPosition(LadderPosition pos, bool doNotChangeIfInvalid, bool limitIRICSeparately)
        {
            if (IsDead) { return; }

            if (doNotChangeIfInvalid)
            {
                if (pos.ic < 0 || pos.ic > IdxLastCol ||
                    pos.ir < 0 || pos.ir >= allRungs_.Count)
                {
                    return;
                }
            }

            sel_.Clear(true);
            MoveCursorPositionToPosition(ref sel_.apc, pos, limitIRICSeparately);
            sel_.psc = sel_.apc;
        }

        /// <summary>
        /// Like MoveCursor, but the cursor only lands on rungs of type rungt, and up or down first
        /// jump over a multiblock under the cursor.
        /// </summary>
        public void MoveCursorRT(Direction dir, Rung.RungType rungt)
        {
            if (IsDead) { return; }

            sel_.Clear(true);

            if ((dir & Direction.LEFT) == Direction.LEFT) { MoveCursorPositionLeftRT(ref sel_.apc, rungt); }
            if ((dir & Direction.RIGHT) == Direction.RIGHT) { MoveCursorPositionRightRT(ref sel_.apc, rungt); }
            if ((dir & Direction.UP) == Direction.UP) { MoveCursorPositionUpRT(ref sel_.apc, rungt, true); }
            if ((dir & Direction.DOWN) == Direction.DOWN) { MoveCursorPositionDownRT(ref sel_.apc, rungt, true); }

            sel_.psc = sel_.apc;
        }

        /// <summary>
        /// Moves only psc from where it is, keeping apc as the anchor; SetNewSelectCursorPositon
        /// then recomputes the selected rectangle or rung range between the two.
        /// </summary>
        public void MoveSelectCursor(Direction dir)
        {
            if (IsDead) { return; }

            LadderPosition npsc = sel_.psc;

            if ((dir & Direction.LEFT) == Direction.LEFT) { MoveCursorPositionLeft(ref npsc); }
            if ((dir & Direction.RIGHT) == Direction.RIGHT) { MoveCursorPositionRight(ref npsc); }
            if ((dir & Direction.UP) == Direction.UP) { MoveCursorPositionUp(ref npsc); }
            if ((dir & Direction.DOWN) == Direction.DOWN) { MoveCursorPositionDown(ref npsc); }
            SetNewSelectCursorPositon(npsc, ref sel_, true, true);
        }

        public void MoveSelectCursorToEnd()
        {
            if (IsDead) { return; }

            LadderPosition npsc = sel_.psc;
            MoveCursorToEnd(ref npsc);
            SetNewSelectCursorPositon(npsc, ref sel_, true, true);
        }

        public void MoveSelectCursorToHome()
        {
            if (IsDead) { return; }

            LadderPosition npsc = sel_.psc;
            MoveCursorToHome(ref npsc);
            SetNewSelectCursorPositon(npsc, ref sel_, true, true);
        }

        public void MoveSelectCursorToBlock(Block blk)
        {
            if (IsDead) { return; }

            LadderPosition npsc = sel_.psc;
            MoveCursorPositionToBlock(ref npsc, blk);
            SetNewSelectCursorPositon(npsc, ref sel_, true, true);
        }

        /// <summary>
        /// Target position is clamped before the selection is recomputed; preferRungMode lets a
        /// full-width span become a rung selection.
        /// </summary>
        public void MoveSelectCursorToPosition(LadderPosition pos, bool preferRungMode, bool limitIRICSeparately)
        {
            if (IsDead) { return; }

            LadderPosition npsc = sel_.psc;
            MoveCursorPositionToPosition(ref npsc, pos, limitIRICSeparately);
            SetNewSelectCursorPositon(npsc, ref sel_, preferRungMode, true);
        }

        /// <summary>
        /// Moves the cursor within block rungs and draws wire along the path with mode sm. Left
        /// moves first and then wires the block it lands on; right wires the current block and
        /// moves only if that succeeded. A vertical link belongs to the right side of the block in
        /// column ic-1, so up and down are skipped in column 0: up moves first and sets the link on
        /// the new row, down sets it on the current row and then moves.
        /// </summary>
        public void MoveCursorWire(Direction dir, SetMode sm)
        {
            if (IsDead) { return; }

            // Nothing happens unless the cursor is on a block, which excludes comment rungs.
            if (GetBlock() == null) { return; }

            sel_.Clear(true);

            // Comparing with oldPos tells whether a move took place; at an edge nothing is wired.
            LadderPosition oldPos = sel_.apc;

            if ((dir & Direction.LEFT) == Direction.LEFT)
            {
                MoveCursorPositionLeftRT(ref sel_.apc, Rung.RungType.BLOCK);
                if (oldPos != sel_.apc) { /* sel_.apc.ic lies right to the needed wire */
                    Wire(Direction.HORIZONTAL, sm); }
            }

            if ((dir & Direction.RIGHT) == Direction.RIGHT)
            {
                if (Wire(Direction.HORIZONTAL, sm) == RetCode.OK)
                {
                    MoveCursorPositionRightRT(ref sel_.apc, Rung.RungType.BLOCK);
                }
            }

            if (sel_.apc.ic > 0)
            {
                if ((dir & Direction.UP) == Direction.UP)
                {
                    MoveCursorPositionUpRT(ref sel_.apc, Rung.RungType.BLOCK, false);
                    if (oldPos != sel_.apc) 
                    { Wire(Direction.VERTICAL, sm, sel_.apc.ir, sel_.apc.ic - 1); }
                }

                if ((dir & Direction.DOWN) == Direction.DOWN)
                {
                    if (Wire(Direction.VERTICAL, sm, sel_.apc.ir, sel_.apc.ic - 1) == RetCode.OK)
                    { MoveCursorPositionDownRT(ref sel_.apc, Rung.RungType.BLOCK, false); }
                }
            }

            sel_.psc = sel_.apc;
            DataUpdated?.Invoke(this, null);
        }

        /// <summary>
        /// Selects one whole rung: anchor at column 0, selection cursor at the last column, with
        /// rung mode preferred so the full-width span becomes a rung selection. Out-of-range
        /// indices are ignored.
        /// </summary>
        public void SelectRungIdx(int idx)
        {
            if (IsDead) { return; }
            if (idx < 0 || idx >= allRungs_.Count) { return; }

            sel_.Clear(true);
            sel_.apc = new LadderPosition(idx, 0);
            SetNewSelectCursorPositon(new LadderPosition(idx, IdxLastCol), ref sel_, true, true);
        }

        public void ClearSelection()
        {
            if (IsDead) { return; }

            sel_.Clear(true);
        }

        public Block GetBlock()
        {
            return IsDead ? null : GetBlock(sel_.apc.ir, sel_.apc.ic);
        }

        public Rung GetRung()
        {
            return IsDead ? null : GetRung(sel_.apc.ir);
        }

        /// <summary>
        /// Maps a blockRungs_ index to the rung's row in allRungs_; -1 when dead, out of range or
        /// null.
        /// </summary>
        public int GetAllRungIdxFromBRIdx(int idxBR)
        {
            if (IsDead || idxBR.IsNotInInterval(0, blockRungs_.Count - 1))
            { return -1; }

            return blockRungs_[idxBR]?.Row_ ?? -1;
        }

        /// <summary>
        /// Empties the ladder in one go. The selection is reset first, then a snapshot of every
        /// rung is recorded so undo can paste them back, and only then are the lists and the
        /// monitor cleared and every rung torn down.
        /// </summary>
        public RetCode RemoveAllRungs()
        {
            if (IsDead) { return RetCode.DEAD; }

            sel_.apc = new LadderPosition(0, 0);
            sel_.Clear(true);  // This will force the sel_.psc = sel_.apc

            RecUndoActionPasteRungs(new Range(0, allRungs_.Count - 1));

            blockRungs_.Clear();
            commentRungs_.Clear();

            // The monitor is cleared in one step instead of block by block.
            opUM_.Clear();

            foreach (var t in allRungs_)
            { t.PrepareToDie(); }

            allRungs_.Clear();
            DataUpdated?.Invoke(this, null);

            return RetCode.OK;
        }

        /// <summary>
        /// Inserts one block rung at the cursor row, pushing the cursor's rung down; br is null
        /// unless the result is OK.
        /// </summary>
        public RetCode InsertBlockRung(out BlockRung br)
        {
            br = null;

            if (IsDead) { return RetCode.DEAD; }

            List<BlockRung> brList;
            RetCode ret = InsertBlockRungs(sel_.apc.ir, false, out brList, 1);
            if (ret == RetCode.OK)
            {
                if (brList == null || brList.Count != 1) { return RetCode.FAIL; }
                br = brList[0];
                DataUpdated?.Invoke(this, null);
            }

            return ret;
        }

        public RetCode InsertCommentRung(out CommentRung cr)
        {
            cr = null;

            if (IsDead) { return RetCode.DEAD; }

            List<CommentRung> crList;
            // goBeforeMultiBlock true moves the comment above a multiblock covering the cursor row
            // instead of failing with MB_IN_WAY.
            RetCode ret = InsertCommentRungs(sel_.apc.ir, false, out crList, 1, true);
            if (ret == RetCode.OK)
            {
                if (crList == null || crList.Count != 1) { return RetCode.FAIL; }
                cr = crList[0];
                DataUpdated?.Invoke(this, null);
            }

            return ret;
        }

        /// <summary>
        /// Works only when the cursor is on a comment rung; the old text is recorded before being
        /// replaced so a TEXT record can restore it.
        /// </summary>
        public RetCode EditCommentRungText(string text)
        {
            if (IsDead) { return RetCode.DEAD; }

            CommentRung cr = GetRung() as CommentRung;
            if (cr == null) { return RetCode.NO_COMMENT_RUNG; }

            RecUndoActionText(new LadderPosition(cr.Row_, 0), cr.Text_);
            cr.Text_ = text;

            DataUpdated?.Invoke(this, null);

            return RetCode.OK;
        }

        public RetCode InsertInstruction(PLC_Instruction ins, string text = null)
        {
            if (IsDead) { return RetCode.DEAD; }

            RetCode ret = InsertInstruction(ins, sel_.apc.ir, sel_.apc.ic, text);
            if (ret == RetCode.OK) { DataUpdated?.Invoke(this, null); }
            return ret;
        }

        public RetCode InsertMultiblock(PLC_Instruction ins, int nSpacer1, int nSpacer2)
        {
            if (IsDead) { return RetCode.DEAD; }

            RetCode ret = InsertMultiblock(ins, nSpacer1, nSpacer2, sel_.apc.ir, sel_.apc.ic);
            if (ret == RetCode.OK) { DataUpdated?.Invoke(this, null); }
            return ret;
        }

        public RetCode Wire(Direction dir, SetMode sm)
        {
            if (IsDead) { return RetCode.DEAD; }
            return Wire(dir, sm, sel_.apc.ir, sel_.apc.ic);
        }

        /// <summary>
        /// Outcome depends on the selection and RemoveBlockRungs. With a selection and
        /// RemoveBlockRungs, all selected rows go; in rung mode without it, comment rungs are
        /// removed and block rungs only emptied; in block mode the selected blocks are emptied.
        /// Without a selection, the block at the cursor is emptied, or the cursor's rung is removed
        /// when RemoveBlockRungs is set or the cursor is on a comment rung.
        /// </summary>
        public RetCode Delete(bool RemoveBlockRungs)
        {
            if (IsDead) { return RetCode.DEAD; }
            RetCode ret = RetCode.OK;

            if (sel_.IsSomethingSelected)
            {
                if (RemoveBlockRungs || sel_.isModeRungs)
                {
                    int newClIdx = sel_.riRungs.from;
                    int nR = sel_.riRungs.Length;

                    if (RemoveBlockRungs)
                    {
                        if (RemoveRungs(sel_.riRungs.from, nR) != nR) { ret = RetCode.FAIL; }
                    }
                    else
                    {
                        // newClIdx follows the cursor's rung as comment rungs above it disappear.
                        // Example: cursor on row 6 with comment rungs on rows 2 and 4 removed
                        // moves it to 5 and then 4.
                        newClIdx = sel_.apc.ir;

                        foreach (Rung rng in sel_.rungs)
                        {
                            if (rng != null)
                            {
                                if (rng.RungType_ != Rung.RungType.BLOCK)
                                {
                                    if (RemoveRungs(rng.Row_, 1) != 1) { ret = RetCode.FAIL; }
                                    else if (rng.Row_ < newClIdx) { newClIdx--; }
                                }
                                else
                                {
                                    BlockRung br = rng as BlockRung;
                                    if (br == null) { ret = RetCode.NO_BLOCK_RUNG; }
                                    else
                                    {
                                        // The rung is snapshotted and its blocks are withdrawn
                                        // from opUM_ before DoEmpty, so the monitor still sees the
                                        // old operands when they are removed.
                                        RecUndoActionPasteBlocksToBlockRung(br);

                                        opUM_.RemoveBlockListNotifyOnce(br.GetBlockList());  // Use ___NotifyOnce() Funtions

                                        br.DoEmpty();
                                    }
                                }
                            }
                        }
                    }

                    MoveCursorToRungIdx(newClIdx);
                    if (ret == RetCode.OK) { DataUpdated?.Invoke(this, null); }
                    return ret;
                }
                else
                {
                    // One snapshot of the whole selection is the undo for every block emptied
                    // below.
                    RecUndoActionPasteSelection(sel_);

                    foreach (Block blk in sel_.blocks)
                    {
                        if (blk != null)
                        {
                            opUM_.RemoveBlock(blk, true); // the oum has to be notified first
                            blk.doEmpty(true, true);
                        }
                    }
                    if (ret == RetCode.OK) { DataUpdated?.Invoke(this, null); }
                    return ret;
                }
            }
            else
            {
                // RemoveBlockRungs skips block emptying and goes straight to removing the cursor's
                // rung.
                var ablk = RemoveBlockRungs ? null : GetBlock();

                if (ablk != null)
                {
                    RecUndoActionPasteBlock(ablk);
                    opUM_.RemoveBlock(ablk, true); // the oum has to be notified first
                    ablk.doEmpty(true, false);

                    if (ret == RetCode.OK) { DataUpdated?.Invoke(this, null); }
                    return ret;
                }
                else
                {
                    // Also reached on a comment rung, where GetBlock gives null; afterwards the
                    // cursor is re-clamped to the same row index, which now holds the next rung.
                    if (RemoveRungs(sel_.apc.ir, 1) != 1)
                    { ret = RetCode.FAIL; }

                    MoveCursorToRungIdx(sel_.apc.ir);
                    return ret;
                }


            }
        }

        public RetCode PasteClipData(LadderClipboard.ClipData cd)
        {
            if (IsDead) { return RetCode.DEAD; }
            if (cd == null || cd.binData_ == null) { return RetCode.INV_PARAM; }
            RetCode ret = PasteClipData(cd, sel_.apc);
            if (ret == RetCode.OK) { DataUpdated?.Invoke(this, null); }
            return ret;
        }

        // cd must contain one of these BinDataTypes: BLOCK, MULTIBLOCK_DEFINE, RUNG, SELECTION

        public RetCode PasteClipData(LadderClipboard.ClipData cd, LadderPosition pos)
        {
            // Dispatches on the clip data's type; any other type returns INV_PARAM. Clearing the
            // selection before pasting keeps the pasted content from looking already selected.
            if (IsDead) { return RetCode.DEAD; }
            if (cd == null || cd.binData_ == null) { return RetCode.INV_PARAM; }

            // Unselect here because in case they select the same
            //          stuff and then past a new block it is not immediately
            //          apparent that the block was pasted since they appear
            //          selected. Thus we unselect instead.
            sel_.Clear(true);

            RetCode ret = RetCode.INV_PARAM;
            if (cd.dataType_ == BinDataType.BLOCK)
            {
                ret = PasteBlockFromClipData(cd, pos);
            }
            else if (cd.dataType_ == BinDataType.MULTIBLOCK_DEFINE)
            {
                ret = PasteMultiblockFromClipData(cd, pos);
            }
            else if (cd.dataType_ == BinDataType.RUNG)
            {
                ret = PasteRungFromClipData(cd, pos);
            }
            else if (cd.dataType_ == BinDataType.SELECTION)
            {
                ret = PasteSelectionFromClipData(cd, pos);
            }
            if (ret == RetCode.OK) { DataUpdated?.Invoke(this, null); }
            return ret;
        }

        /// <summary>
        /// Inserts nRungs empty block rungs before row toIdx, with toIdx clamped to 0..count so
        /// count appends. brList receives the new rungs on success.
        /// </summary>
        public RetCode InsertBlockRungs(int toIdx, bool allowNotExactInsert, out List<BlockRung> brList, int nRungs = 1)
        {
            brList = null;
            if (IsDead) { return RetCode.DEAD; }

            if (nRungs < 1) { return RetCode.INV_PARAM; }

            // With allowNotExactInsert the count is cut to the room left. Example: 19998 rungs and
            // a request for 5 inserts 2; at 20000 rungs the cut count is 0 and RUNG_MAX is
            // returned.
            if (allRungs_.Count + nRungs > MAX_NUMBER_OF_RUNGS)
            {
                if (allowNotExactInsert) { nRungs = MAX_NUMBER_OF_RUNGS - allRungs_.Count; }
                else { return RetCode.RUNG_MAX; }
            }

            if (nRungs < 1) { return RetCode.RUNG_MAX; }

            sel_.Clear(true);

            if (toIdx < 0) { toIdx = 0; }
            if (toIdx > allRungs_.Count) { toIdx = allRungs_.Count; }

            // Position in blockRungs_ for the new rungs: the first block rung at or after toIdx,
            // or the list's count when none follows.
            int idxBR = FindBlockRungIdxFromAllRungIdx(toIdx, true, true);
            BlockRung[] newBRungs = new BlockRung[nRungs];

            // Code to carry over the Wire right side down status in case of
            //              of a single row inesrt.

            List<int> idxWireDownList = nRungs == 1 ? GetIsWireDownIdxList(idxBR - 1) : null;

            for (int r = 0; r < newBRungs.Length; r++)
            {
                newBRungs[r] = new BlockRung(toIdx + r, idxBR + r);
            }

            // Only a single-row insert copies the right-side-down flags of the block rung above
            // (block index idxBR-1) onto the new rung, so vertical links crossing the insert point
            // keep running down; multi-row inserts leave the flags clear.
            if (idxWireDownList != null)
            {
                List<Block> downSideBlocks = newBRungs[0].GetBlockList();

                foreach (int iCol in idxWireDownList)
                { downSideBlocks[iCol].IsWireRightSideDown_= true; }
            }

            // The undo of an insert is deleting the same number of rows at toIdx.
            RecUndoActionDelete(new LadderPosition(toIdx, 0), nRungs);

            // Both lists are renumbered from the end of the inserted run; the new rungs already
            // got correct indices from their constructor.
            allRungs_.InsertRange(toIdx, newBRungs);
            updateIdxOfFollowingRungs(toIdx + nRungs);
            blockRungs_.InsertRange(idxBR, newBRungs);
            updateBRIdxOfFollowingBlockRungs(idxBR + nRungs);

            brList = newBRungs.ToList();

            // At row 0 there is no rung above, so no multiblock can enclose the new rows.
            if (toIdx < 1)
            {
                DataUpdated?.Invoke(this, null);
                return RetCode.OK;
            }
            // < multibock tail on first row check {

            BlockRung prevBlkRng = AllRungs_[toIdx - 1] as BlockRung;

            // A comment rung directly above ends the multiblock check.
            if (prevBlkRng == null)
            {
                DataUpdated?.Invoke(this, null);
                return RetCode.OK;
            }

            // Column range from blockInfo_ entry 9, the same range the multiblock detector scans.
            Range rMBcols = Block.blockInfo_[9].vCols;

            for (int iCol = rMBcols.from; iCol <= rMBcols.to; iCol++)
            {
                Block blkI = prevBlkRng.GetBlock(iCol);

                // A multiblock block above that is not a tail means its chain continues below, so
                // the new rows now lie inside it: their blocks in that column are handed to the
                // multiblock as spacers and the multiblock is rechecked. A failure here returns
                // after the rungs were already inserted and recorded.
                if (blkI != null && blkI.IsMultiBlock_ && blkI.BlockMBType_ != Block.BlockMBType.TAIL)
                {
                    List<Block> blkList = new List<Block>();

                    for (int iNext = 0; iNext < newBRungs.Length; iNext++)
                    {
                        var blkN = newBRungs[iNext].GetBlock(iCol);

                        if (blkN != null)
                        { blkList.Add(blkN); }
                    }

                    if (!blkI.MB_.InsertSpacerBlocks(blkList))
                    { return RetCode.FAIL; }

                    if (!blkI.MB_.IsValid(MBRowCheckMode.STRICT, true, true, true))
                    { return RetCode.INV_MB; }
                }
            }
            // < mutlibock tail on first row check }

            DataUpdated?.Invoke(this, null);
            return RetCode.OK;
        }

        /// <summary>
        /// Inserts nRungs empty comment rungs before row toIdx; a comment rung may never sit inside
        /// a multiblock, so the insert row is first checked and, if allowed, moved up.
        /// </summary>
        public RetCode InsertCommentRungs(int toIdx, bool allowNotExactInsert, out List<CommentRung> crList, int nRungs = 1, bool goBeforeMultiBlock = false)
        {
            crList = null;
            if (IsDead) { return RetCode.DEAD; }

            if (nRungs < 1) { return RetCode.INV_PARAM; }

            if (allRungs_.Count + nRungs > MAX_NUMBER_OF_RUNGS)
            {
                if (allowNotExactInsert) { nRungs = MAX_NUMBER_OF_RUNGS - allRungs_.Count; }
                else { return RetCode.RUNG_MAX; }
            }

            if (nRungs < 1) { return RetCode.RUNG_MAX; }

            sel_.Clear(true);

            if (toIdx < 0) { toIdx = 0; }
            if (toIdx > allRungs_.Count) { toIdx = allRungs_.Count; }

            // < comment rung cannot be inserted inside a multiblock {

            int aFtrPos = toIdx;

            if (aFtrPos < allRungs_.Count)
            {
                // The loop stops at row 0 because nothing can enclose the first rung; appending at
                // the end skips the check.
                while (aFtrPos > 0)
                {
                    BlockRung anAftrBR = AllRungs_[aFtrPos] as BlockRung;

                    if (anAftrBR == null)
                    { break; }

                    Range rMBcols = Block.blockInfo_[9].vCols;

                    bool BreakWhile = true;
                    for (int iAftr = rMBcols.from; iAftr <= rMBcols.to; iAftr++)
                    {
                        Block aftrBlk = anAftrBR.GetBlock(iAftr);

                        // A non-head multiblock block on the insert row means the row lies inside
                        // a multiblock below its head. Example: head on row 4, tail on row 6 and
                        // toIdx 5 move the insert to row 4, above the head; the loop then rechecks
                        // row 4 in case that head sits inside another multiblock in a different
                        // column.
                        if (aftrBlk != null && aftrBlk.IsMultiBlock_ && aftrBlk.BlockMBType_ != Block.BlockMBType.HEAD)
                        {
                            if (!goBeforeMultiBlock)
                            { return RetCode.MB_IN_WAY; }

                            if (aftrBlk.MB_?.Head_ == null)
                            { return RetCode.INV_MB; }

                            aFtrPos = aftrBlk.MB_.Head_.Row_;
                            BreakWhile = false;
                            break;
                        }
                    }

                    if (BreakWhile) { break; }

                }
            }


            // Position in commentRungs_ for the new rungs, found the same way as for block rungs.
            int idxCR = FindCommentRungIdxFromAllRungIdx(aFtrPos, true, true);

            CommentRung[] newCRungs = new CommentRung[nRungs];
            for (int r = 0; r < newCRungs.Length; r++)
            {
                newCRungs[r] = new CommentRung(aFtrPos + r, idxCR + r, null);
            }

            // Recorded at the adjusted row, since that is where the rows really went.
            RecUndoActionDelete(new LadderPosition(aFtrPos, 0), nRungs);

            allRungs_.InsertRange(aFtrPos, newCRungs);
            updateIdxOfFollowingRungs(aFtrPos + nRungs);
            commentRungs_.InsertRange(idxCR, newCRungs);
            updateCRIdxOfFollowingCommentRungs(idxCR + nRungs);

            crList = newCRungs.ToList();
            DataUpdated?.Invoke(this, null);
            return RetCode.OK;
        }

        /// <summary>
        /// Inserts the given rung objects themselves at toIdx and slots them into the typed lists,
        /// registering block rungs with opUM_.
        /// </summary>
        public RetCode InsertRungs(List<Rung> rungList, int toIdx)
        {
            if (IsDead) { return RetCode.DEAD; }

            if (rungList == null) { return RetCode.INV_PARAM; }

            // The caller's list is changed: null entries are dropped from it.
            rungList.RemoveAll(item => item == null);

            if (rungList.Count < 1) { return RetCode.EMPTY; }

            if (allRungs_.Count + rungList.Count > MAX_NUMBER_OF_RUNGS) { return RetCode.RUNG_MAX; }

            sel_.Clear(true);

            if (toIdx < 0) { toIdx = 0; }
            if (toIdx > allRungs_.Count) { toIdx = allRungs_.Count; }

            // Inserting just above a non-head multiblock block would split the multiblock, so that
            // case is refused; unlike InsertCommentRungs there is no move to the head.
            if (toIdx < allRungs_.Count)
            {
                // rungs cannot be inserted inside a multiblock
                BlockRung anAftrBR = AllRungs_[toIdx] as BlockRung;

                if (anAftrBR != null)
                {
                    Range rMBcols = Block.blockInfo_[9].vCols;

                    for (int iAftr = rMBcols.from; iAftr <= rMBcols.to; iAftr++)
                    {
                        Block aftrBlk = anAftrBR.GetBlock(iAftr);

                        if (aftrBlk != null && aftrBlk.IsMultiBlock_ && aftrBlk.BlockMBType_ != Block.BlockMBType.HEAD)
                        { return RetCode.MB_IN_WAY; }
                    }
                }
            }

            List<BlockRung> brinList = new List<BlockRung>();
            List<CommentRung> crinList = new List<CommentRung>();

            // Every entry is typed before anything changes, so a rung of an unknown type fails
            // with the ladder untouched.
            for (int s = 0; s < rungList.Count; s++)
            {
                Rung srunglist = rungList[s];

                if (srunglist.RungType_ == Rung.RungType.BLOCK)
                {
                    BlockRung br = srunglist as BlockRung;
                    if (br == null) { return RetCode.FAIL; }
                    brinList.Add(br);
                }
                else if (srunglist.RungType_ == Rung.RungType.COMMENT)
                {
                    CommentRung cr = srunglist as CommentRung;
                    if (cr == null) { return RetCode.FAIL; }
                    crinList.Add(cr);
                }
                else { return RetCode.FAIL; }
            }

            // Typed insertion points are found before allRungs_ changes, because the search walks
            // allRungs_.
            int idxBR = brinList.Count > 0
                ? FindBlockRungIdxFromAllRungIdx(toIdx, true, true)
                : -1;
            int idxCR = crinList.Count > 0
                ? FindCommentRungIdxFromAllRungIdx(toIdx, true, true)
                : -1;

            RecUndoActionDelete(new LadderPosition(toIdx, 0), rungList.Count);
            allRungs_.InsertRange(toIdx, rungList);
            // Renumbering starts at toIdx, so the inserted rungs get their new Row_ here; the
            // BlockRow_ and CommentRow_ updates below likewise start at the insertion point.
            updateIdxOfFollowingRungs(toIdx);
            if (idxBR >= 0)
            {
                blockRungs_.InsertRange(idxBR, brinList);
                updateBRIdxOfFollowingBlockRungs(idxBR);
                // Only block rungs are registered with the monitor.
                opUM_.AddBlockRungListNotifyOnce(brinList); // Use ___NotifyOnce() Funtions
            }
            if (idxCR >= 0)
            {
                commentRungs_.InsertRange(idxCR, crinList);
                updateCRIdxOfFollowingCommentRungs(idxCR);
            }
            DataUpdated?.Invoke(this, null);
            return RetCode.OK;
        }

        /// <summary>
        /// Places an instruction into the block at (idxRung, col). The block type comes from the
        /// instruction's insInfo_ entry, and the column must be allowed for that type. Ordinary
        /// blocks are modified in place; a multiblock instruction either changes the instruction of
        /// a same-type multiblock already there or builds a new multiblock.
        /// </summary>
        public RetCode InsertInstruction(PLC_Instruction ins, int idxRung, int col, string text = null)
        {
            if (IsDead) { return RetCode.DEAD; }

            if (ins == null || !ins.IsValid_) { return RetCode.INV_PARAM; }

            Block.BlockType blkTypWanted = PLC_Instruction.insInfo_[(int)ins.Type_].blkt;
            if (blkTypWanted >= Block.BlockType.invalid)
            { return RetCode.INV_PARAM; }

            if (!(Block.blockInfo_[(int)blkTypWanted].vCols).IsValueInRange(col))
            { return RetCode.INV_COL; }

            if (idxRung < 0 || idxRung >= allRungs_.Count()) { return RetCode.INV_PARAM; }

            Block blk = GetBlock(idxRung, col);
            if (blk == null) { return RetCode.NO_BLOCK; }

            if (blkTypWanted != Block.BlockType.MB)
            {
                RecUndoActionPasteBlock(blk);

                // Removing the block from opUM_ before Modify and adding it back afterwards keep
                // the monitor in step with the change, even when Modify fails.
                opUM_.RemoveBlock(blk, true);

                // Result is 1 or -1 cast to RetCode.
                int ret = blk.Modify(blkTypWanted, ins, text) ? 1 : -1;

                opUM_.AddBlock(blk);

                if (ret == 1) { DataUpdated?.Invoke(this, null); }
                return (RetCode)ret;
            }

            // if it is already a multiblock of the same instruction, modify the multiblock instead of inserting a new one

            if (blk.IsMultiBlock_ && blk.Ins_ != null && blk.Ins_.Type_ == ins.Type_)
            {
                // The snapshot covers the whole multiblock before its instruction changes.
                RecUndoActionPasteBlock(blk);

                opUM_.RemoveBlock(blk, true);

                int ret = blk.MB_.ModifyInstruction(ins) ? 1 : -1; // Multiblock instruction change

                opUM_.AddBlock(blk);

                if (ret == 1) { DataUpdated?.Invoke(this, null); }

                return (RetCode)ret;
            }

            // No spacers are requested, so the new multiblock has the minimum size.
            return InsertMultiblock(ins, 0, 0, idxRung, col); // Create new mb (and create missing rgs)
        }

        /// <summary>
        /// Builds a multiblock with its head at (idxRung, col) and its other blocks in the same
        /// column on the rows below, adding block rungs where rows are missing. Negative spacer
        /// counts become 0; instructions needing fewer than two blocks fail.
        /// </summary>
        public RetCode InsertMultiblock(PLC_Instruction ins, int nSpacer1, int nSpacer2, int idxRung, int col)
        {
            if (IsDead) { return RetCode.DEAD; }

            if (ins == null || !ins.IsMultiBlock_) { return RetCode.INV_PARAM; }

            if (!Block.blockInfo_[(int)Block.BlockType.MB].vCols.IsValueInRange(col))
            { return RetCode.INV_COL; }

            if (idxRung < 0 || idxRung >= allRungs_.Count()) { return RetCode.INV_PARAM; }

            Block blk = GetBlock(idxRung, col);
            if (blk == null) { return RetCode.NO_BLOCK; }

            if (nSpacer1 < 0) { nSpacer1 = 0; }
            if (nSpacer2 < 0) { nSpacer2 = 0; }

            int nOfreqBlks = PLC_Instruction.GetNumOfReqBlocks(ins.Type_);

            if (nOfreqBlks < 2) return RetCode.FAIL;

            List<Block> mbPresetBlocks = new List<Block>(); // preset blocks from existing multiblock
            // Rows needed below the head: with nSpacer1 1 and nSpacer2 2, idxOfMiddleBlk is 2 and
            // nBlocksToAdd is 2+2+1 = 5, rows idxRung+1 to idxRung+5. A two-block instruction uses
            // idxOfMiddleBlk as the count, so with no spacers one block follows the head.
            int idxOfMiddleBlk = nSpacer1 + 1;
            int nBlocksToAdd = idxOfMiddleBlk + nSpacer2 + 1; // one for input and...
            if (nOfreqBlks == 2) { nBlocksToAdd = idxOfMiddleBlk; } // if only 2 blocks => one is mid=input and one is output and there cannot be a spacer

            mbPresetBlocks.Add(blk);

            // Stays true while every needed row already has a block; set to false once rungs had
            // to be inserted.
            bool noOfNewRows = true; // memorize if rungs present or rungs are created

            for (int i = 1; i <= nBlocksToAdd; i++)
            {
                blk = GetBlock(idxRung + i, col);

                // A missing block means the row is past the end or is a comment rung. Example: 5
                // blocks needed and row idxRung+3 missing give nOfNewRows 5+1-3 = 3. The blocks
                // collected so far are snapshotted and withdrawn from opUM_ first, so the PASTE
                // record precedes the DELETE record written by InsertBlockRungs and reverse replay
                // works.
                if (blk == null)
                {
                    // memorize that rungs are missing
                    int nOfNewRows = nBlocksToAdd + 1 - i; // not the i-th
                    if (noOfNewRows) // mulitblock blocks only removed once - only those for which there are rungs
                    {
                        RecUndoActionPasteMBListBlock(mbPresetBlocks);

                        opUM_.RemoveBlockListNotifyOnce(mbPresetBlocks);  // Use ___NotifyOnce() Funtions
                    }

                    noOfNewRows = false;

                    // Block rungs go in at that row, pushing a comment rung there downward; all
                    // remaining rows then exist, so this branch runs at most once.
                    RetCode rcRows = InsertBlockRungs(idxRung + i, false, out List<BlockRung> newBRsDummy, nOfNewRows);
                    if (rcRows != RetCode.OK) { return rcRows; }
                    if (newBRsDummy == null || newBRsDummy.Count != nOfNewRows) { return RetCode.FAIL; }

                    blk = GetBlock(idxRung + i, col);
                    if (blk == null) { return RetCode.FAIL; }
                }

                mbPresetBlocks.Add(blk);
            }

            // When no rungs were added, the full list is snapshotted and withdrawn here instead.
            if (noOfNewRows) // if all were removed, remove these too
            {
                RecUndoActionPasteMBListBlock(mbPresetBlocks);

                opUM_.RemoveBlockListNotifyOnce(mbPresetBlocks);  // Use ___NotifyOnce() Funtions
            }

            // idxOfMiddleBlk tells MultiBlock.New which preset block is the middle one; all
            // presets go back into opUM_ whether or not it succeeds.
            int ret = Block.MultiBlock.New(mbPresetBlocks, ins, idxOfMiddleBlk) != null ? 1 : -1;

            opUM_.AddBlockListNotifyOnce(mbPresetBlocks);  // Use ___NotifyOnce() Funtions since these blocks are added newly

            if (ret == 1) { DataUpdated?.Invoke(this, null); }

            return (RetCode)ret;
        }


        /// <summary>
        /// HORIZONTAL turns the block itself into or out of a wire; VERTICAL sets the flag linking
        /// the block's right side down to the next block rung. SET forces on, RESET forces off and
        /// any other mode toggles. Other directions give INV_PARAM.
        /// </summary>
        public RetCode Wire(Direction dir, SetMode sm, int idxRung, int col)
        {
            if (IsDead) { return RetCode.DEAD; }

            switch (dir)
            {
                case Direction.HORIZONTAL:
                case Direction.VERTICAL:
                    if (col < 0 || col > IdxLastCol) { return RetCode.INV_PARAM; }
                    // A vertical link leaves from a block's right side and is refused in the last
                    // column.
                    if (dir == Direction.VERTICAL && col == IdxLastCol) { return RetCode.INV_COL; }
                    if (idxRung < 0 || idxRung >= allRungs_.Count()) { return RetCode.INV_PARAM; }

                    Block blk = GetBlock(idxRung, col);
                    if (blk == null) { return RetCode.NO_BLOCK; }

                    // Save undo inside
                    RecUndoActionPasteBlock(blk);

                    RetCode ret = RetCode.OK;

                    if (dir == Direction.HORIZONTAL)
                    {
                        opUM_.RemoveBlock(blk, true);

                        if (sm == SetMode.SET)
                        {
                            if (blk.BlockType_ != Block.BlockType.WIRE)
                            { ret = (RetCode)(blk.Modify(Block.BlockType.WIRE, null, null) ? 1 : -1); }
                        }
                        else if (sm == SetMode.RESET)
                        {
                            if (blk.BlockType_ != Block.BlockType.EMPTY)
                            {
                                blk.doEmpty(true, false);
                            }
                        }
                        else
                        {
                            // The toggle keeps the block's text when turning it into a wire.
                            if (blk.BlockType_ == Block.BlockType.WIRE)
                            { blk.doEmpty(true, false); }
                            else
                            { ret = (RetCode)(blk.Modify(Block.BlockType.WIRE, null, blk.Text_) ? 1 : -1); }
                        }
                    }
                    else
                    {
                        // The last block rung has no block rung below to link to.
                        if (blk.BlockRow_ >= blockRungs_.Count() - 1)
                        { return RetCode.LAST_BLOCK_RUNG; }

                        if (sm == SetMode.SET)
                        {
                            blk.IsWireRightSideDown_ = true;
                        }
                        else if (sm == SetMode.RESET)
                        {
                            blk.IsWireRightSideDown_ = false;
                        }
                        else
                        {
                            blk.IsWireRightSideDown_ = !blk.IsWireRightSideDown_;
                        }
                    }

                    if (ret == RetCode.OK) { DataUpdated?.Invoke(this, null); }
                    return ret;
            }

            return RetCode.INV_PARAM;
        }

        /// <summary>
        /// Turns every block in cols of one block rung into a wire, keeping block text; the whole
        /// rung is snapshotted once beforehand. A failure part-way leaves the earlier columns
        /// changed.
        /// </summary>
        public RetCode WireHorizontal(int idxRung, Range cols)
        {
            if (IsDead) { return RetCode.DEAD; }
            if (idxRung < 0 || idxRung >= allRungs_.Count()) { return RetCode.INV_PARAM; }
            if (!cols.IsValidColumnRangeForLadder()) { return RetCode.INV_PARAM; }

            BlockRung br = allRungs_[idxRung] as BlockRung;
            if (br == null) { return RetCode.NO_BLOCK_RUNG; }
            RecUndoActionPasteBlocksToBlockRung(br);

            for (int iC = cols.from; iC <= cols.to; iC++)
            {
                var blkI = br.GetBlock(iC);
                if (blkI == null) { return RetCode.NO_BLOCK; }
                opUM_.RemoveBlock(blkI, true);
                if (!blkI.Modify(Block.BlockType.WIRE, null, blkI.Text_)) { return RetCode.FAIL; }
            }

            DataUpdated?.Invoke(this, null);
            return RetCode.OK;
        }



        public Rung GetRung(int idx)
        {
            if (IsDead) { return null; }
            if (idx < 0 || idx >= allRungs_.Count) { return null; }
            return allRungs_[idx];
        }

        /// <summary>
        /// Null for comment rungs as well as for positions out of range.
        /// </summary>
        public Block GetBlock(int idxRung, int col)
        {
            if (IsDead) { return null; }
            if (col < 0 || col > IdxLastCol) { return null; }
            if (idxRung < 0 || idxRung >= allRungs_.Count) { return null; }
            var br = allRungs_[idxRung] as BlockRung;
            if (br == null) { return null; }
            return br.GetBlock(col);
        }

        public Block GetBlock(LadderPosition pos)
        {
            if (IsDead) { return null; }
            if (pos.ic < 0 || pos.ic > IdxLastCol) { return null; }
            if (pos.ir < 0 || pos.ir >= allRungs_.Count) { return null; }
            var br = allRungs_[pos.ir] as BlockRung;
            if (br == null) { return null; }
            return br.GetBlock(pos.ic);
        }

        /// <summary>
        /// Counts wire ends meeting at the right edge of the block at pos: its own wire out, its
        /// down link, the next block's wire in, and the down link in the same column of the
        /// previous block rung. Exactly one end means a dangling wire. Example: a wire out with
        /// nothing to its right and no links gives 1, loose; a wire out plus the next block's wire
        /// in gives 2, not loose. Counting stops once it passes one.
        /// </summary>
        public bool IsLooseWire(LadderPosition pos)
        {
            if (IsDead) { return false; }
            // The last column has no right-hand neighbour and is never loose.
            if (pos.ic < 0 || pos.ic >= IdxLastCol)
            { return false; }
            if (pos.ir < 0 || pos.ir >= allRungs_.Count) { return false; }

            var br = allRungs_[pos.ir] as BlockRung;
            if (br == null) { return false; }

            int brIdx = br.BlockRow_;

            Block blk = br.GetBlock(pos.ic);
            if (blk == null) { return false; }

            int nEl = blk.HasWireOut ? 1 : 0;
            if (blk.IsWireRightSideDown_) { nEl++; }
            if (nEl > 1) { return false; }

            blk = br.GetBlock(pos.ic + 1);
            if (blk?.HasWireIn == true) { nEl++; }
            if (nEl > 1) { return false; }

            // The block rung before this one in blockRungs_, skipping comment rungs; block row 0
            // has none.
            if (brIdx.IsInInterval(1, blockRungs_.Count - 1))
            {
                blk = blockRungs_[brIdx - 1]?.GetBlock(pos.ic);
                if (blk != null && blk.IsWireRightSideDown_) { nEl++; }
            }

            return nEl == 1;
        }

        /// <summary>
        /// Loose wires of a single rung, using the block rung above for incoming down links; null
        /// for a comment rung or a bad index.
        /// </summary>
        public List<LadderPosition> GetLooseWiresOnRung(int rungIdx)
        {
            if (IsDead) { return null; }
            if (rungIdx < 0 || rungIdx >= allRungs_.Count) { return null; }

            var brung = allRungs_[rungIdx] as BlockRung;
            if (brung == null) { return null; }

            int brIdx = brung.BlockRow_;

            List<Block> currBlockList = brung.GetBlockList();
            if (currBlockList == null) { return null; }

            List<Block> previousBlockList =
                brIdx.IsInInterval(1, blockRungs_.Count - 1)
                ? blockRungs_[brIdx - 1]?.GetBlockList()
                : null;

            List<LadderPosition> looseWires = new List<LadderPosition>();

            GetLooseWiresOnRung(ref looseWires, currBlockList, previousBlockList);

            return looseWires;
        }

        /// <summary>
        /// Scans block rungs idxBRFrom to idxBRTo, pairing each with the block rung before it. A
        /// negative or too large idxBRTo means to the end, and when opUM_.LowestBlockRungIdxOfEND
        /// lies before the last block rung it becomes that end.
        /// </summary>
        public List<LadderPosition> GetLooseWiresOnBlockRungs(int idxBRFrom, int idxBRTo, bool contineAfterEndInstruction)
        {
            if (IsDead) { return null; }

            int idxBRMax = blockRungs_.Count - 1;

            if (idxBRFrom < 0) { idxBRFrom = 0; }
            if (idxBRFrom > idxBRMax) { return null; }

            if (opUM_.LowestBlockRungIdxOfEND.IsInInterval(0, idxBRMax - 1))
            { idxBRMax = opUM_.LowestBlockRungIdxOfEND; }

            if (idxBRTo.IsNotInInterval(0, idxBRMax)) { idxBRTo = idxBRMax; }

            List<Block> previousBlockList = idxBRFrom > 0
               ? blockRungs_[idxBRFrom - 1]?.GetBlockList()
               : null;

            List<LadderPosition> looseWires = new List<LadderPosition>();

            for (int iBR = idxBRFrom; iBR <= idxBRTo; iBR++)
            {
                List<Block> currBlockList = blockRungs_[iBR]?.GetBlockList();

                // A null rung breaks the chain, so the next rung is checked without an upper
                // neighbour.
                if (currBlockList == null)
                { previousBlockList = null; continue; }

                GetLooseWiresOnRung(ref looseWires, currBlockList, previousBlockList);

                previousBlockList = currBlockList;
            }

            return looseWires;
        }

        /// <summary>
        /// -1 as upper bound selects the whole range up to the limit described above.
        /// </summary>
        public List<LadderPosition> GetLooseWiresAll(bool contineAfterEndInstruction)
        {
            return GetLooseWiresOnBlockRungs(0, -1, contineAfterEndInstruction);
        }

        /// <summary>
        /// Removes up to nRungsToRemove rows from idxFrom and returns how many went: -1 for a bad
        /// start or a dead ladder, 0 for a count below 1. The count is cut at the end of the list,
        /// and removing everything from row 0 goes through RemoveAllRungs.
        /// </summary>
        public int RemoveRungs(int idxFrom, int nRungsToRemove)
        {
            if (IsDead) { return -1; }

            if (idxFrom < 0 || idxFrom >= allRungs_.Count) { return -1; }
            if (nRungsToRemove < 1) { return 0; }
            if (idxFrom + nRungsToRemove > allRungs_.Count)
            { nRungsToRemove = allRungs_.Count - idxFrom; }

            int nOfRungs0 = allRungs_.Count;
            if (idxFrom == 0 && nRungsToRemove >= allRungs_.Count)
            {
                RemoveAllRungs();
                return nOfRungs0;
            }

            int idxTo = idxFrom + nRungsToRemove - 1;

            // The snapshot is taken while the rows still exist, so undo can paste them back.
            RecUndoActionPasteRungs(new Range(idxFrom, idxTo));

            // idxRem is the first block rung at or after idxFrom and is used only if its row lies
            // inside the removed range; idxRem2 is the last block rung at or before idxTo.
            // Example: removing rows 3 to 5, where rows 3 and 5 are block rungs with BlockRow_ 2
            // and 3 and row 4 is a comment, gives idxRem 2, idxRem2 3, and both leave blockRungs_.
            int idxRem = FindBlockRungIdxFromAllRungIdx(idxFrom, true, false); if (idxRem >= 0 && idxRem < blockRungs_.Count && blockRungs_[idxRem].Row_ >= 0 && blockRungs_[idxRem].Row_ <= idxTo)
            {
                int idxRem2 = FindBlockRungIdxFromAllRungIdx(idxTo, false, false);
                if (idxRem2 < 0) { idxRem2 = idxRem; }
                int nR = idxRem2 - idxRem + 1;
                // Above 100 block rungs the monitor is not told rung by rung; it is rebuilt from
                // the remaining block rungs after the removal.
                bool moreThanLimit = nR > 100;
                if (!moreThanLimit)  // A problem with deleting so many things.
                { opUM_.RemoveBlockRungListNotifyOnce(blockRungs_.GetRange(idxRem, nR)); }
                blockRungs_.RemoveRange(idxRem, idxRem2 - idxRem + 1);
                updateBRIdxOfFollowingBlockRungs(idxRem);
                if (moreThanLimit)  // Here's the workaround for deleteing multiple rungs
                { opUM_.DoMonitNotifyOnce(blockRungs_); }
            }

            // Comment rungs are handled the same way. The typed lists must be trimmed before
            // allRungs_, since the searches walk allRungs_ using the old rows.
            idxRem = FindCommentRungIdxFromAllRungIdx(idxFrom, true, false);

            if (idxRem >= 0 && idxRem < commentRungs_.Count && commentRungs_[idxRem].Row_ >= 0 && commentRungs_[idxRem].Row_ <= idxTo)
            {
                int idxRem2 = FindCommentRungIdxFromAllRungIdx(idxTo, false, false);
                if (idxRem2 < 0) { idxRem2 = idxRem; }
                commentRungs_.RemoveRange(idxRem, idxRem2 - idxRem + 1);
                updateCRIdxOfFollowingCommentRungs(idxRem);
            }

            // Removed rungs are torn down before they leave the master list.
            for (int i = idxFrom; i <= idxTo; i++)
            {
                allRungs_[i].PrepareToDie();
            }
            allRungs_.RemoveRange(idxFrom, nRungsToRemove);
            updateIdxOfFollowingRungs(idxFrom);

            DataUpdated?.Invoke(this, null);
            return nOfRungs0 - allRungs_.Count;
        }

        public bool IsPositionValid(LadderPosition pos)
        {
            if (IsDead) { return false; }
            if (pos.ir < 0 || pos.ir >= allRungs_.Count) { return false; }
            if (pos.ic < 0 || pos.ic > IdxLastCol) { return false; }
            return true;
        }

        /// <summary>
        /// Debug text: both cursor positions, the rung count, then each row with a four-digit index
        /// and '&gt;' marking the cursor's row.
        /// </summary>
        public override string ToString()
        {
            if (IsDead) { return "Ladder is dead!"; }

            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("Ladder: AC[{0},{1}]; SC[{2},{3}]; Rungs[{4}]: \r\n", sel_.apc.ir, sel_.apc.ic, sel_.psc.ir, sel_.psc.ic, allRungs_.Count));
            for (int i = 0; i < allRungs_.Count; i++)
            {
                Rung tsk = allRungs_[i];
                if (tsk == null)
                { sb.Append(string.Format("{0:D4}: null\r\n", i)); }
                else { sb.Append(string.Format("{0:D4}:{1}{2}\r\n", i, sel_.apc.ir == i ? '>' : ' ', tsk)); }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Per-column state for DetectMBStepByStep, indexed by column minus rMBcols.from: the
        /// blocks of the open chain and its latest block. One instance must last across all rungs
        /// of a load so chains spanning rows can close.
        /// </summary>
        internal class DetectMB_KeepDataBetweenSteps
        {
            public List<Block>[] blkListForMB;
            public Block[] ActMBblk;
            public Range rMBcols;

            public DetectMB_KeepDataBetweenSteps()
            {
                // The range comes from blockInfo_ entry 9 and its Length sizes both arrays.
                this.rMBcols = Block.blockInfo_[9].vCols;
                int iLbl = this.rMBcols.Length;
                ActMBblk = new Block[iLbl];
                blkListForMB = new List<Block>[iLbl];
            }
        }

        /// <summary>
        /// Maps an allRungs_ row to a blockRungs_ index by walking from idx towards the end or the
        /// start until a block rung appears. Example: rows [block 0, comment, block 1] with idx 1
        /// give 1 forwards and 0 backwards. When the row is out of range or none is found,
        /// returnValidOrCount picks 0 or the count instead of -1.
        /// </summary>
        protected int FindBlockRungIdxFromAllRungIdx(int idx, bool searchTowardsEnd, bool returnValidOrCount)
        {
            if (idx < 0)
            {
                return returnValidOrCount ? 0 : -1;
            }
            if (idx >= allRungs_.Count)
            {
                return returnValidOrCount ? blockRungs_.Count : -1;
            }

            int inc = searchTowardsEnd ? 1 : -1;

            while (idx >= 0 && idx < allRungs_.Count)
            {
                if (allRungs_[idx].RungType_ == Rung.RungType.BLOCK)
                {
                    BlockRung br = allRungs_[idx] as BlockRung;
                    if (br != null)
                    {
                        return br.BlockRow_;
                    }
                }
                idx = idx + inc;
            }

            return returnValidOrCount ? blockRungs_.Count : -1;
        }

        /// <summary>
        /// Same search as FindBlockRungIdxFromAllRungIdx, for comment rungs and CommentRow_.
        /// </summary>
        protected int FindCommentRungIdxFromAllRungIdx(int idx, bool searchTowardsEnd, bool returnValidOrCount)
        {
            if (idx < 0)
            {
                return returnValidOrCount ? 0 : -1;
            }
            if (idx >= allRungs_.Count)
            {
                return returnValidOrCount ? commentRungs_.Count : -1;
            }

            int inc = searchTowardsEnd ? 1 : -1;

            while (idx >= 0 && idx < allRungs_.Count)
            {
                if (allRungs_[idx].RungType_ == Rung.RungType.COMMENT)
                {
                    CommentRung cr = allRungs_[idx] as CommentRung;
                    if (cr != null)
                    {
                        return cr.CommentRow_;
                    }
                }
                idx = idx + inc;
            }

            return returnValidOrCount ? commentRungs_.Count : -1;
        }

        /// <summary>
        /// Returns a row in allRungs_, not a typed index; -1 when none of that type lies in the
        /// search direction.
        /// </summary>
        protected int FindNearestIdxOfRungOfTypeFromIdx(Rung.RungType rungt, int idx, bool searchTowardsEnd)
        {
            if (rungt >= Rung.RungType.TYPE_MAX_NOT_A_TYPE || idx < 0 || idx >= allRungs_.Count)
            { return -1; }
            int inc = searchTowardsEnd ? 1 : -1;

            if (rungt == Rung.RungType.BLOCK)
            {
                while (idx >= 0 && idx < allRungs_.Count)
                {
                    if (allRungs_[idx] is BlockRung)
                    { return idx; }
                    idx += inc;
                }
            }
            else if (rungt == Rung.RungType.COMMENT)
            {
                while (idx >= 0 && idx < allRungs_.Count)
                {
                    if (allRungs_[idx] is CommentRung)
                    { return idx; }
                    idx += inc;
                }
            }

            return -1;
        }

        /// <summary>
        /// Treats the position as a flat cell number through LadderPosition's int conversion; the
        /// last valid cell is rung count times NUMBER_OF_COLUMNS minus 1, e.g. 29 for three rungs.
        /// On a block rung the number drops by one; on a comment rung the cursor goes to the last
        /// column of the rung above. Values past the end are pulled back to the last cell, and 0 or
        /// 1 give 0.
        /// </summary>
        protected void MoveCursorPositionLeft(ref LadderPosition cur)
        {
            int act = cur;
            int to = allRungs_ == null || allRungs_.Count < 1 ? 0 : allRungs_.Count * NUMBER_OF_COLUMNS - 1;

            if (act > to) { act = to; }
            else if (act > 1)
            {
                var rung = GetRung(cur.ir);
                if (rung is BlockRung)
                { act--; }
                else
                {
                    cur = new LadderPosition(cur.ir, IdxLastCol);
                    MoveCursorPositionUp(ref cur);
                    return;
                }
            }
            else
            { act = 0; }

            cur = act;
        }

        /// <summary>
        /// Mirror of MoveCursorPositionLeft: on a comment rung the cursor goes to column 0 of the
        /// rung below, and negative values become 0.
        /// </summary>
        protected void MoveCursorPositionRight(ref LadderPosition cur)
        { // first block can be set with that function too
            int act = cur;
            int to = allRungs_ == null || allRungs_.Count < 1 ? 0 : allRungs_.Count * NUMBER_OF_COLUMNS - 1;

            if (act < 0) { act = 0; }
            else if (act < to)
            {
                var rung = GetRung(cur.ir);
                if (rung is BlockRung)
                { act++; }
                else // Comment
                {
                    cur = new LadderPosition(cur.ir, 0);
                    MoveCursorPositionDown(ref cur);
                    return;
                }
            }
            else { act = to; }

            cur = act;
        }

        /// <summary>
        /// Starts from the multiblock head when the cursor is on a multiblock, so one step up
        /// leaves the multiblock. Keeps the column and stops at row 0.
        /// </summary>
        protected void MoveCursorPositionUp(ref LadderPosition cur)
        {
            int min = 0;

            Block blk = GetBlock(cur.ir, cur.ic);
            if (blk != null && blk.IsMultiBlock_ && blk.MB_.Head_ != null)
            { cur = blk.MB_.Head_.Pos_; }

            int ir = cur.ir;
            int max = allRungs_ == null || allRungs_.Count < 1 ? min : allRungs_.Count - 1;

            if (ir > max) { ir = max; }
            else if (ir > 1)
            { ir--; }
            else
            { ir = min; }

            cur.ir = ir;
        }

        /// <summary>
        /// Starts from the multiblock tail when the cursor is on a multiblock, so one step down
        /// leaves the multiblock; stops at the last row.
        /// </summary>
        protected void MoveCursorPositionDown(ref LadderPosition cur)
        {
            Block blk = GetBlock(cur.ir, cur.ic);
            if (blk != null && blk.IsMultiBlock_ && blk.MB_.Tail_ != null)
            { cur = blk.MB_.Tail_.Pos_; }

            int min = 0;
            int ir = cur.ir;
            int max = allRungs_ == null || allRungs_.Count < 1 ? min : allRungs_.Count - 1;

            if (ir < min) { ir = min; }
            else if (ir < max)
            { ir++; }
            else
            { ir = max; }

            cur.ir = ir;
        }

        /// <summary>
        /// Successive calls move further: first to the last column of the current block rung, then
        /// to the LowestRungIdxOfEND row of opUM_ if the cursor is above it, then to the last rung.
        /// </summary>
        protected void MoveCursorToEnd(ref LadderPosition cur)
        {
            if (cur.ic < IdxLastCol && cur.ir >= 0 && cur.ir < allRungs_.Count && allRungs_[cur.ir].RungType_ == Rung.RungType.BLOCK)
            {
                cur.ic = IdxLastCol;
            }
            else if (cur.ir < opUM_.LowestRungIdxOfEND)
            {
                cur.ir = opUM_.LowestRungIdxOfEND;
            }
            else
            {
                int min = 0;
                int max = allRungs_ == null || allRungs_.Count < 1 ? min : allRungs_.Count - 1;

                cur.ir = max;
            }
        }

        /// <summary>
        /// Reverse of MoveCursorToEnd: first column 0 of a block rung, then the LowestRungIdxOfEND
        /// row if below it, then row 0.
        /// </summary>
        protected void MoveCursorToHome(ref LadderPosition cur)
        {
            if (cur.ic > 0 && cur.ir >= 0 && cur.ir < allRungs_.Count && allRungs_[cur.ir].RungType_ == Rung.RungType.BLOCK)
            {
                cur.ic = 0;
            }
            else if (cur.ir > opUM_.LowestRungIdxOfEND)
            {
                cur.ir = opUM_.LowestRungIdxOfEND;
            }
            else
            {
                cur.ir = 0;
            }
        }

        /// <summary>
        /// Goes to the block's own cell, clamped to the ladder; a null block gives cell 0.
        /// </summary>
        protected void MoveCursorPositionToBlock(ref LadderPosition cur, Block blk)
        {
            int act = blk == null ? -1 : blk.Pos_;
            int to = allRungs_ == null || allRungs_.Count < 1 ? 0 : allRungs_.Count * NUMBER_OF_COLUMNS - 1;

            if (act < 0) { cur = 0; }
            else if (act > to) { cur = to; }
            else { cur = act; }
        }

        /// <summary>
        /// Goes to column 0 of the rung's row, computed as Row_ times NUMBER_OF_COLUMNS; a null
        /// rung gives cell 0.
        /// </summary>
        protected void MoveCursorPositionToRung(ref LadderPosition cur, Rung rng)
        {
            int act = rng == null ? -1 : rng.Row_ * NUMBER_OF_COLUMNS;
            int to = allRungs_ == null || allRungs_.Count < 1 ? 0 : allRungs_.Count * NUMBER_OF_COLUMNS - 1;
            if (act < 0) { cur = 0; }
            else if (act > to) { cur = to; }
            else { cur = act; }
        }

        /// <summary>
        /// Only the row changes. With no rungs the upper limit is -1, so any non-negative idx sets
        /// ir to -1.
        /// </summary>
        protected void MoveCursorPositionToRungIdx(ref LadderPosition cur, int idx)
        {
            int to = allRungs_ == null || allRungs_.Count < 1 ? -1 : allRungs_.Count - 1;

            if (idx > to)
            { cur.ir = to; }
            else if (idx < 0)
            { cur.ir = 0; }
            else
            { cur.ir = idx; }
        }
        /// <summary>
        /// Two clamping modes: row and column limited separately, or the whole position clamped as
        /// one flat cell. Example: (2, 12) with three rungs and separate limits gives (2, 9).
        /// </summary>
        protected void MoveCursorPositionToPosition(ref LadderPosition cur, LadderPosition pos, bool limitIRICSeparately)
        {
            if (limitIRICSeparately)
            {
                int rMax = allRungs_ == null || allRungs_.Count < 1 ? 0 : allRungs_.Count - 1;

                int irb = pos.ir.Limit(0, rMax);
                int icb = pos.ic.Limit(0, IdxLastCol);

                cur = new LadderPosition(irb, icb);
                return;
            }

            int act = pos;
            int to = allRungs_ == null || allRungs_.Count < 1 ? 0 : allRungs_.Count * NUMBER_OF_COLUMNS - 1;

            if (act < 0) { cur = 0; }
            else if (act > to) { cur = to; }
            else { cur = act; }
        }

        /// <summary>
        /// Moves left among rungs of type rungt. For block rungs the column drops, wrapping to the
        /// last column of the nearest block rung above; for comment rungs the cursor jumps to the
        /// nearest comment rung above, or to the previous one when already on one. With no target
        /// the cursor stays.
        /// </summary>
        protected void MoveCursorPositionLeftRT(ref LadderPosition cur, Rung.RungType rungt)
        {
            int idxTmp = FindNearestIdxOfRungOfTypeFromIdx(rungt, cur.ir, false);
            if (idxTmp < 0) { return; }

            if (rungt == Rung.RungType.BLOCK)
            {
                // Only when the cursor already sits on a block rung does it move within that rung.
                if (cur.ir == idxTmp && cur.ic > 0)
                {
                    cur.ic--;
                    return;
                }
                idxTmp = FindNearestIdxOfRungOfTypeFromIdx(rungt, cur.ir - 1, false);
                if (idxTmp < 0) { return; }
                cur.ir = idxTmp;
                cur.ic = IdxLastCol;
                return;
            }

            if (cur.ir > idxTmp)
            {
                cur.ir = idxTmp;
                return;
            }

            idxTmp = FindNearestIdxOfRungOfTypeFromIdx(rungt, cur.ir - 1, false);
            if (idxTmp < 0) { return; }
            cur.ir = idxTmp;
        }

        /// <summary>
        /// Mirror of MoveCursorPositionLeftRT towards the end, wrapping block rungs to column 0 of
        /// the next block rung.
        /// </summary>
        protected void MoveCursorPositionRightRT(ref LadderPosition cur, Rung.RungType rungt)
        {
            int idxTmp = FindNearestIdxOfRungOfTypeFromIdx(rungt, cur.ir, true);
            if (idxTmp < 0) { return; }

            if (rungt == Rung.RungType.BLOCK)
            {
                if (cur.ir == idxTmp && cur.ic < IdxLastCol)
                {
                    cur.ic++;
                    return;
                }
                idxTmp = FindNearestIdxOfRungOfTypeFromIdx(rungt, cur.ir + 1, true);
                if (idxTmp < 0) { return; }
                cur.ir = idxTmp;
                cur.ic = 0;
                return;
            }

            if (cur.ir < idxTmp)
            {
                cur.ir = idxTmp;
                return;
            }

            idxTmp = FindNearestIdxOfRungOfTypeFromIdx(rungt, cur.ir + 1, true);
            if (idxTmp < 0) { return; }
            cur.ir = idxTmp;
        }

        /// <summary>
        /// Moves to the nearest rung of type rungt above; with jumpOverMB the start row is first
        /// set to the multiblock head. That check reads the block under sel_.apc through
        /// GetBlock(), not under cur; the callers pass sel_.apc itself.
        /// </summary>
        protected void MoveCursorPositionUpRT(ref LadderPosition cur, Rung.RungType rungt, bool jumpOverMB)
        {
            if (jumpOverMB && rungt == Rung.RungType.BLOCK)
            {
                Block blk = GetBlock();
                if (blk != null && blk.IsMultiBlock_ && blk.MB_.Head_ != null)
                { cur.ir = blk.MB_.Head_.Row_; }
            }

            int idxTmp = FindNearestIdxOfRungOfTypeFromIdx(rungt, cur.ir, false);
            if (idxTmp < 0) { return; }

            if (cur.ir > idxTmp)
            {
                cur.ir = idxTmp;
                return;
            }

            idxTmp = FindNearestIdxOfRungOfTypeFromIdx(rungt, cur.ir - 1, false);
            if (idxTmp < 0) { return; }
            cur.ir = idxTmp;
        }

        /// <summary>
        /// Mirror of MoveCursorPositionUpRT, jumping to the multiblock tail and then to the next
        /// rung of the type below.
        /// </summary>
        protected void MoveCursorPositionDownRT(ref LadderPosition cur, Rung.RungType rungt, bool jumpOverMB)
        {
            if (jumpOverMB && rungt == Rung.RungType.BLOCK)
            {
                Block blk = GetBlock();
                if (blk != null && blk.IsMultiBlock_ && blk.MB_.Tail_ != null)
                { cur.ir = blk.MB_.Tail_.Row_; }
            }

            int idxTmp = FindNearestIdxOfRungOfTypeFromIdx(rungt, cur.ir, true);
            if (idxTmp < 0) { return; }

            if (cur.ir < idxTmp)
            {
                cur.ir = idxTmp;
                return;
            }

            idxTmp = FindNearestIdxOfRungOfTypeFromIdx(rungt, cur.ir + 1, true);
            if (idxTmp < 0) { return; }
            cur.ir = idxTmp;
        }

        /// <summary>
        /// Rebuilds the selection between the anchor sel.apc and the new position. Any row that is
        /// not a block rung forces rung mode over the full width. The row range is then widened to
        /// whole multiblocks, items outside are deselected and items inside selected and stored.
        /// changeSelectionBitOfItems false builds a selection without touching the items' selection
        /// flags, which the Rec* helpers use for snapshots.
        /// </summary>
        protected void SetNewSelectCursorPositon(LadderPosition npSelCur, ref LadderSelection sel, bool preferRungMode, bool changeSelectionBitOfItems)
        {
            // The new position must lie inside the existing rungs.
            if (PositionIsNotValid(npSelCur, false)) { return; }
            if (sel == null) { sel = new LadderSelection(); }
            // An unchanged psc needs no work, except that a position converting to 0 is always
            // processed.
            if (npSelCur != 0 && npSelCur == sel.psc) { return; }

            // Reaching the anchor, or another block of the anchor's multiblock, collapses the
            // selection to nothing.
            if (npSelCur == sel.apc || IsPositionsSameMultiblock(npSelCur, sel.apc))
            {
                sel.Clear(changeSelectionBitOfItems);
                sel.psc = npSelCur;
                return;
            }

            Range newRangeRows = new Range(Math.Min(npSelCur.ir, sel.apc.ir), Math.Max(npSelCur.ir, sel.apc.ir));
            Range newRangeCols = new Range(Math.Min(npSelCur.ic, sel.apc.ic), Math.Max(npSelCur.ic, sel.apc.ic));
            bool newIsRungMode = false;

            // A comment rung anywhere in the rows switches to rung mode covering all columns.
            for (int i = newRangeRows.from; i <= newRangeRows.to; i++)
            {
                if (!(GetRung(i) is BlockRung))
                {
                    newIsRungMode = true;
                    newRangeCols.from = 0;
                    newRangeCols.to = IdxLastCol;
                    break;
                }
            }

            // Columns examined for multiblocks are the selected ones combined with blockInfo_
            // entry 9's range through Range's & operator.
            Range selCols2 = newRangeCols & Block.blockInfo_[9].vCols;
            bool incBlockRugsToMultiblock = true; // iterate until done
            int iBR = newRangeRows.from;

            // extend the row range to whole multiblocks

            for (bool chRows = true, firstR = true; chRows;)
            {
                // First pass works on the top row: if a non-head multiblock block there has its
                // head above, the top moves up to the head row and is checked again. Second pass
                // does the same on the bottom row towards tails. Example: rows 5 to 6 selected
                // inside a multiblock spanning 4 to 7 become 4 to 7. Only the current top and
                // bottom rows are examined.
                chRows = false;

                BlockRung brbs = GetRung(iBR) as BlockRung;
                if (brbs != null)
                {
                    for (int iCol = selCols2.from; iCol <= selCols2.to; iCol++)
                    {
                        Block blc = brbs.GetBlock(iCol);
                        if (blc != null && blc.IsMultiBlock_)
                        {
                            if (firstR)
                            {
                                if (blc.BlockMBType_ != Block.BlockMBType.HEAD && blc.MB_.Head_ != null && blc.MB_.Head_.Row_ < iBR)
                                {
                                    iBR = blc.MB_.Head_.Row_;
                                    chRows = incBlockRugsToMultiblock;
                                    break;
                                }
                            }

                            else if (blc.BlockMBType_ != Block.BlockMBType.TAIL
                                && blc.MB_.Tail_ != null && blc.MB_.Tail_.Row_ > iBR)
                            { iBR = blc.MB_.Tail_.Row_; chRows = incBlockRugsToMultiblock; break; }

                        } // if (blc != null && blc.IsMultiBlock_)
                    }
                } // if (brbs != null)

                // When the top row is settled, its value is stored and the pass switches to the
                // bottom row; when that is settled, the bottom is stored and the loop ends.
                if (!chRows)
                {
                    if (firstR)
                    {
                        newRangeRows.from = iBR;
                        firstR = false; // stop at first rung, but remember it
                        iBR = newRangeRows.to;
                        chRows = true;
                    }
                    else { newRangeRows.to = iBR; }
                }
            }
            // < Re-instate the test  ======================
            if (preferRungMode && newRangeCols.from == 0 && newRangeCols.to == IdxLastCol)
            {
                // A block selection spanning every column also counts as a rung selection when the
                // caller prefers rung mode.
                newIsRungMode = true;
            }
            // Re-instate the test  <======================
            sel.psc = npSelCur;

            // The same ranges and mode mean the items are already correct, so only psc is updated.
            if (newRangeRows == sel.riRungs && newRangeCols == sel.riCols && newIsRungMode == sel.isModeRungs)
            { return; }

            // Without flag changes, the item lists are simply emptied; the refill below then adds
            // items without selecting them.
            if (changeSelectionBitOfItems)
            {
                DeselectAllOutsideRanges(newRangeRows, newRangeCols, newIsRungMode, ref sel.rungs, ref sel.blocks);
            }
            else
            {
                sel.rungs?.Clear();
                sel.blocks?.Clear();
            }

            SelecAllInsideRanges(newRangeRows, newRangeCols, newIsRungMode, ref sel.rungs, ref sel.blocks, changeSelectionBitOfItems);

            sel.riRungs = newRangeRows;
            sel.riCols = newRangeCols;
            sel.isModeRungs = newIsRungMode;

        }

        /// <summary>
        /// accepcRungEqCount also admits row equal to the rung count, an insert position after the
        /// last rung, and an empty ladder.
        /// </summary>
        protected bool PositionIsNotValid(LadderPosition p, bool accepcRungEqCount)
        {
            return accepcRungEqCount
                ? allRungs_ == null || allRungs_.Count < 0 || p.ir < 0 || p.ir > allRungs_.Count || p.ic < 0 || p.ic > IdxLastCol
                : allRungs_ == null || allRungs_.Count < 1 || p.ir < 0 || p.ir >= allRungs_.Count || p.ic < 0 || p.ic > IdxLastCol;
        }

        /// <summary>
        /// Pastes a block's contents into the block at pos, or, on a comment rung, replaces the
        /// comment text with the block's comment produced with olm_. The target is snapshotted
        /// before the change.
        /// </summary>
        protected RetCode PasteBlockFromClipData(LadderClipboard.ClipData cd, LadderPosition pos)
        {
            if (cd == null || cd.dataType_ != BinDataType.BLOCK || PositionIsNotValid(pos, false))
            { return RetCode.INV_PARAM; }

            Rung rg = GetRung(pos.ir);
            if (rg == null) { return RetCode.INV_PARAM; }

            Block theBlk = Block.NewFromBin(cd.binData_);
            if (theBlk == null) { return RetCode.INV_BIN_DATA; }

            if (rg.RungType_ == Rung.RungType.BLOCK)
            {
                BlockRung br = rg as BlockRung;
                if (br == null) { return RetCode.NO_BLOCK_RUNG; }

                Block blk = br.GetBlock(pos.ic);
                if (blk == null) { return RetCode.NO_BLOCK; }

                RecUndoActionPasteBlock(blk);

                opUM_.RemoveBlock(blk, true);
                RetCode ret = blk.Modify(theBlk);
                opUM_.AddBlock(blk);

                return ret;
            }

            else if (rg.RungType_ == Rung.RungType.COMMENT)
            {
                CommentRung cr = rg as CommentRung;
                if (cr == null) { return RetCode.NO_COMMENT_RUNG; }

                RecUndoActionText(new LadderPosition(cr.Row_, 0), cr.Text_);
                cr.Text_ = theBlk.GetBlockComment(olm_);

                return RetCode.OK;
            }

            return RetCode.FAIL;
        }

        /// <summary>
        /// Rebuilds a multiblock from its definition by converting the stored middle index into
        /// spacer counts.
        /// </summary>
        protected RetCode PasteMultiblockFromClipData(LadderClipboard.ClipData cd, LadderPosition pos)
        {
            if (cd == null || cd.dataType_ != BinDataType.MULTIBLOCK_DEFINE || PositionIsNotValid(pos, false))
            { return RetCode.INV_PARAM; }

            Block.MBDefine mBDef = Block.MBDefine.NewFromBin(cd.binData_);
            if (mBDef == null) { return RetCode.INV_BIN_DATA; }

            if (mBDef.idxOfMiddleInput < 0)
            {
                return InsertMultiblock(mBDef.ins, mBDef.nOfBlocks - 2, 0, pos.ir, pos.ic);
            }

            // Example: nOfBlocks 6 and idxOfMiddleInput 2 give nSpacer1 1 and nSpacer2 2, so
            // InsertMultiblock again places the middle block at index 2 and adds 5 blocks below
            // the head, 6 in all.
            return InsertMultiblock(mBDef.ins,
                mBDef.idxOfMiddleInput - 1, mBDef.nOfBlocks - 2 - mBDef.idxOfMiddleInput, pos.ir, pos.ic);

        }

        /// <summary>
        /// A rung is inserted as a new row at pos.ir, so a row equal to the rung count appends it.
        /// </summary>
        protected RetCode PasteRungFromClipData(LadderClipboard.ClipData cd, LadderPosition pos)
        {
            if (cd == null || cd.dataType_ != BinDataType.RUNG || PositionIsNotValid(pos, true))
            { return RetCode.INV_PARAM; }

            Rung aRung = Rung.NewFromBin(cd.binData_);
            if (aRung == null) { return RetCode.INV_BIN_DATA; }

            return InsertRungs(new List<Rung>() { aRung }, pos.ir);
        }

        /// <summary>
        /// Pastes a stored selection at pos and makes the pasted content the current selection:
        /// whole rungs are inserted as new rows, blocks overwrite existing blocks.
        /// </summary>
        protected RetCode PasteSelectionFromClipData(LadderClipboard.ClipData cd, LadderPosition pos)
        {
            if (cd == null || cd.dataType_ != BinDataType.SELECTION || PositionIsNotValid(pos, true))
            { return RetCode.INV_PARAM; }

            LadderSelection csel = LadderSelection.NewFromBin(cd.binData_);
            if (csel == null) { return RetCode.INV_BIN_DATA; }

            RetCode ret = RetCode.FAIL;

            if (csel.isModeRungs)
            {
                ret = InsertRungs(csel.rungs, pos.ir);
                if (ret != RetCode.OK) { return ret; }

                // The selection now refers to the inserted rung objects themselves; their
                // selection flags are not set here.
                sel_.rungs = csel.rungs;
                sel_.apc = new LadderPosition(pos.ir, 0);
                sel_.isModeRungs = true;
                // The selection cursor keeps the stored height. Example: stored rows 3 to 5 pasted
                // at row 10 give psc row 12 in the last column.
                sel_.psc = new LadderPosition(csel.psc.ir - csel.apc.ir + pos.ir, IdxLastCol);
            }
            else
            {
                ret = pasteBlocks(csel.blocks, pos, csel.Width, csel.Height);
                if (ret != RetCode.OK) { return ret; }

                sel_.blocks = csel.blocks;
                sel_.apc = pos;
                sel_.isModeRungs = false;
                // The selection cursor is offset from the new anchor by the stored rectangle's
                // extent between its corners.
                sel_.psc = csel.BRC - csel.TLC + sel_.apc;
            }
            sel_.riRungs = new Range(sel_.apc.ir, sel_.psc.ir);
            sel_.riCols = new Range(sel_.apc.ic, sel_.psc.ic);
            return RetCode.OK;
        }

        /// <summary>
        /// Overwrites a width by height rectangle of blocks starting at pos with blkList, read row
        /// by row. All checks run before anything changes, so a rejected paste leaves the ladder
        /// untouched.
        /// </summary>
        protected RetCode pasteBlocks(List<Block> blkList, LadderPosition pos, int width, int height)
        {
            if (blkList == null || PositionIsNotValid(pos, false) || width < 1 || height < 1)
            { return RetCode.INV_PARAM; }

            // The list must hold exactly one block per cell.
            if (height * width != blkList.Count())
            { return RetCode.INV_PARAM; }

            // is there room for the selection
            if (pos.ic + width > NUMBER_OF_COLUMNS)
            { return RetCode.OUT_OF_AREA; }

            // The rectangle must fit horizontally. Example: column 7 with width 3 reaches column 9
            // and fits; width 4 gives OUT_OF_AREA.
            Block blk = GetBlock(pos);
            if (blk == null)
            { return RetCode.NO_BLOCK; }

            int idxBR = blk.BlockRow_;

            // Enough block rungs must follow the starting block rung.
            if (idxBR + height > blockRungs_.Count())
            {
                return RetCode.OUT_OF_AREA;
            }

            Block blk1 = GetBlock(pos.ir + height - 1, pos.ic + width - 1);
            // The bottom-right target must be height-1 rows below in both row numbering and
            // block-row numbering; a comment rung in between breaks this and gives NBR_IN_WAY.
            if (blk1 == null || pos.ir + height - 1 != blk1.Row_ || idxBR + height - 1 != blk1.BlockRow_)
            {
                return RetCode.NBR_IN_WAY;
            }

            // is input correct
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    Block b = blkList[r * width + c];
                    if (b == null) { return RetCode.NULL_IN_LIST; }
                    // Each block's type must be allowed in the column it will land in.
                    if (!Block.blockInfo_[(int)b.BlockType_].vCols.IsValueInRange(pos.ic + c))
                    { return RetCode.INV_COL; }
                }
            }

            // paste the selection
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    Block bi = blkList[r * width + c];
                    if (bi == null) { return RetCode.FAIL; }

                    // Each target is snapshotted and withdrawn from opUM_ before SetBlock, and the
                    // block that ends up in the rung is added back.
                    Block bi0 = blockRungs_[idxBR + r]?.GetBlock(pos.ic + c);

                    RecUndoActionPasteBlock(bi0);

                    opUM_.RemoveBlock(bi0, true);
                    Block pb = blockRungs_[idxBR + r]?.SetBlock(pos.ic + c, bi);
                    opUM_.AddBlock(pb);

                    // SetBlock must place the given block object itself; anything else fails the
                    // paste part-way.
                    if (pb != bi) { return RetCode.FAIL; }
                }
            }
            return RetCode.OK;
        }

        /// <summary>
        /// In rung mode, rungs outside the new rows are deselected and every block loses its
        /// selection; in block mode, every rung is deselected and blocks outside the new rectangle
        /// lose theirs. Null entries are dropped from the lists.
        /// </summary>
        protected void DeselectAllOutsideRanges(Range riRungs, Range riCols, bool isRungMode, ref List<Rung> rungs, ref List<Block> blocks)
        {
            if (rungs != null)
            {
                if (isRungMode)
                {
                    for (int iR = rungs.Count - 1; iR >= 0; iR--)
                    {
                        Rung rg = rungs[iR];
                        if (rg == null) { rungs.RemoveAt(iR); }
                        else if (!riRungs.IsValueInRange(rg.Row_)) { rg.Deselect(); }
                    }
                }
                else
                {
                    foreach (Rung rg in rungs)
                    { if (rg != null) { rg.Deselect(); } }
                    rungs.Clear();
                }
            }
            if (blocks != null)
            {
                if (isRungMode)
                {
                    foreach (Block blk in blocks)
                    { if (blk != null) { blk.Deselect(); } }
                    blocks.Clear();
                }
                else
                {
                    for (int iB = blocks.Count - 1; iB >= 0; iB--)
                    {
                        Block blk = blocks[iB];
                        if (blk == null) { blocks.RemoveAt(iB); }
                        else if (!riRungs.IsValueInRange(blk.Row_) || !riCols.IsValueInRange(blk.Col_))
                        { blk.Deselect(); }
                    }
                }
            }
        }

        /// <summary>
        /// Refills the item list for the chosen mode from scratch with every rung, or every block
        /// of every block rung, inside the ranges; doSelect also sets their selection flags.
        /// </summary>
        protected void SelecAllInsideRanges(Range riRungs, Range riCols, bool isRungMode, ref List<Rung> rungs, ref List<Block> blocks, bool doSelect)
        {
            if (isRungMode)
            {
                if (rungs == null) { rungs = new List<Rung>(); }
                rungs.Clear();
                for (int iR = riRungs.from; iR <= riRungs.to; iR++)
                {
                    Rung rg = allRungs_[iR];
                    if (rg != null)
                    {
                        if (doSelect) { rg.Select(); }
                        rungs.Add(rg);
                    }
                }
            }
            else
            {
                if (blocks == null) { blocks = new List<Block>(); }
                blocks.Clear();
                for (int iBR = riRungs.from; iBR <= riRungs.to; iBR++)

                {
                    BlockRung br = allRungs_[iBR] as BlockRung;
                    if (br != null)
                    {
                        for (int iC = riCols.from; iC <= riCols.to; iC++)
                        {
                            Block blk = br.GetBlock(iC);
                            if (blk != null)
                            {
                                if (doSelect) { blk.Select(); }
                                blocks.Add(blk);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when both positions hold blocks of the same multiblock object.
        /// </summary>
        protected bool IsPositionsSameMultiblock(LadderPosition x, LadderPosition y)
        {
            Block blk1 = GetBlock(x.ir, x.ic);
            if (blk1 == null || !blk1.IsMultiBlock_) { return false; }

            Block blk2 = GetBlock(y.ir, y.ic);
            if (blk2 == null || !blk2.IsMultiBlock_) { return false; }

            return blk1.MB_ == blk2.MB_;
        }

        /// <summary>
        /// Adds every loose wire of one block rung to looseWireList using the counting rule of
        /// IsLooseWire; upperBlockList is the previous block rung's blocks or null.
        /// </summary>
        protected void GetLooseWiresOnRung(ref List<LadderPosition> looseWireList, List<Block> blockList, List<Block> upperBlockList)
        {
            if (blockList == null) { return; }
            if (looseWireList == null) { looseWireList = new List<LadderPosition>(); }

            // The last column is skipped so that iC + 1 is always a valid neighbour.
            for (int iC = 0; iC < IdxLastCol; iC++)
            {
                int nEl = 0;
                Block blk = blockList[iC];
                if (blk == null) { continue; }

                // Positions are reported with the block's row in allRungs_.
                int row = blk.Row_;
                if (blk.HasWireOut) { nEl++; }
                if (blk.IsWireRightSideDown_) { nEl++; }
                if (nEl > 1) { continue; }

                blk = blockList[iC + 1];
                if (blk?.HasWireIn == true) { nEl++; }
                if (nEl > 1) { continue; }

                if (upperBlockList != null)
                {
                    blk = upperBlockList[iC];
                    if (blk != null && blk.IsWireRightSideDown_) { nEl++; }
                }

                if (nEl == 1)
                { looseWireList.Add(new LadderPosition(row, iC)); }
            }
        }

        /// <summary>
        /// Columns of the block rung at brIdx whose right side links down; null for an index out of
        /// range.
        /// </summary>
        protected List<int> GetIsWireDownIdxList(int brIdx)
        {
            if (brIdx.IsNotInInterval(0, (blockRungs_?.Count ?? -1) - 1)) { return null; }
            return blockRungs_[brIdx]?.GetIsWireDownIdxList();
        }

        /// <summary>
        /// Rewrites Row_ from idx to the end. Example: after inserting 2 rungs at row 3, call with
        /// 5 and rows 5 onward get 5, 6 and so on.
        /// </summary>
        private void updateIdxOfFollowingRungs(int idx)
        {
            if (idx < 0) { idx = 0; }
            for (int i = idx; i < allRungs_.Count; i++)
            {
                allRungs_[i].Row_ = i;
            }
        }

        /// <summary>
        /// Rewrites BlockRow_ from idxBR to the end of blockRungs_.
        /// </summary>
        private void updateBRIdxOfFollowingBlockRungs(int idxBR)
        {
            if (idxBR < 0) { idxBR = 0; }
            for (int i = idxBR; i < blockRungs_.Count; i++)
            {
                blockRungs_[i].BlockRow_ = i;
            }
        }

        /// <summary>
        /// Rewrites CommentRow_ from idxCR to the end of commentRungs_.
        /// </summary>
        private void updateCRIdxOfFollowingCommentRungs(int idxCR)
        {
            if (idxCR < 0) { idxCR = 0; }
            for (int i = idxCR; i < commentRungs_.Count; i++)
            {
                commentRungs_[i].CommentRow_ = i;
            }
        }

        /// <summary>
        /// <para> Record an UndoActionRecord of a whole UAR on range irRungs of rungs.</para>
        /// </summary>
        /// <param name="irRungs"> Rungs on which the paste action should be saved to </param>
        private void RecUndoActionPasteRungs(Range irRungs)
        {
            // Snapshots whole rows. The temporary selection may widen to whole multiblocks and
            // cover more rows than irRungs; then a DELETE record for the extra count follows the
            // PASTE. Example: removing rows 5 to 6 of a multiblock spanning 4 to 7 snapshots rows
            // 4 to 7 and records DELETE of 2 at row 4; replay first removes the two leftover rows,
            // then pastes all four back.
            if (!isRecordingOn_) { return; }

            if (!irRungs.IsValidRowRangeForLadder(this)) { return; }

            // The temporary selection leaves the items' selection flags untouched.
            LadderSelection sel = new LadderSelection();
            sel.apc = new LadderPosition(irRungs.from, 0);
            SetNewSelectCursorPositon(new LadderPosition(irRungs.to, IdxLastCol), ref sel, true, false);
            sel.CursorsToCorners();

            UndoActionRecord uar = new UndoActionRecord();
            uar.pos = sel.apc;
            uar.type = UndoActionType.PASTE;

            if (LadderClipboard.CreateClipData(this, sel, out uar.cd) != RetCode.OK)
            { return; }

            RecAdd(uar);

            // A snapshot that does not contain the requested rows gets no DELETE record.
            if (sel.riRungs.Length < irRungs.Length || sel.riRungs.from > irRungs.from || sel.riRungs.to < irRungs.to)
            { return; }

            if (sel.riRungs.Length == irRungs.Length) { return; }

            uar = new UndoActionRecord();
            uar.pos = sel.apc;
            uar.type = UndoActionType.DELETE;
            uar.nRowsToDel = sel.riRungs.Length - irRungs.Length;
            RecAdd(uar);
        }

        /// <summary>
        /// Snapshots one block rung as a block selection across all columns; nothing is recorded if
        /// the selection came out in rung mode or without blocks.
        /// </summary>
        private void RecUndoActionPasteBlocksToBlockRung(BlockRung br)
        {
            if (!isRecordingOn_) { return; }
            if (br == null) { return; }

            LadderSelection sel = new LadderSelection();
            sel.apc = new LadderPosition(br.Row_, 0);
            SetNewSelectCursorPositon(new LadderPosition(br.Row_, IdxLastCol), ref sel, false, false);
            sel.CursorsToCorners();
            if (sel.blocks == null || sel.isModeRungs) { return; }

            UndoActionRecord uar = new UndoActionRecord();
            uar.pos = sel.apc;
            uar.type = UndoActionType.PASTE;

            if (LadderClipboard.CreateClipData(this, sel, out uar.cd) != RetCode.OK)
            { return; }

            RecAdd(uar);
        }

        /// <summary>
        /// Snapshots the cell of one block; for a multiblock block the snapshot is anchored at the
        /// multiblock's head.
        /// </summary>
        private void RecUndoActionPasteBlock(Block blk)
        {
            if (!isRecordingOn_) { return; }

            if (blk == null) { return; }

            LadderSelection sel = new LadderSelection();

            if (blk.IsMultiBlock_)
            { sel.apc = new LadderPosition(blk.MB_.Head_.Row_, blk.MB_.Head_.Col_); }
            else
            { sel.apc = new LadderPosition(blk.Row_, blk.Col_); }

            SetNewSelectCursorPositon(sel.apc, ref sel, false, false);
            sel.CursorsToCorners();

            UndoActionRecord uar = new UndoActionRecord();
            uar.pos = sel.apc;
            uar.type = UndoActionType.PASTE;

            if (LadderClipboard.CreateClipData(this, sel, out uar.cd) != RetCode.OK)
            { return; }

            RecAdd(uar);
        }

        /// <summary>
        /// Snapshots the span from the first block, or its multiblock head, to the last block, or
        /// its multiblock tail.
        /// </summary>
        private void RecUndoActionPasteMBListBlock(List<Block> blkList)
        {
            if (!isRecordingOn_) { return; }
            if (blkList == null || blkList.Count < 1 || blkList[0] == null) { return; }

            LadderSelection sel = new LadderSelection();

            Block blk = blkList[0];
            if (blk.IsMultiBlock_)
            { sel.apc = new LadderPosition(blk.MB_.Head_.Row_, blk.MB_.Head_.Col_); }
            else
            { sel.apc = new LadderPosition(blk.Row_, blk.Col_); }

            blk = blkList.Last();
            if (blk == null) { return; }
            if (blk.IsMultiBlock_)
            { SetNewSelectCursorPositon(new LadderPosition(blk.MB_.Tail_.Row_, blk.MB_.Tail_.Col_), ref sel, false, false); }
            else
            { SetNewSelectCursorPositon(new LadderPosition(blk.Row_, blk.Col_), ref sel, false, false); }

            sel.CursorsToCorners();

            UndoActionRecord uar = new UndoActionRecord();
            uar.pos = sel.apc;
            uar.type = UndoActionType.PASTE;

            if (LadderClipboard.CreateClipData(this, sel, out uar.cd) != RetCode.OK)
            { return; }

            RecAdd(uar);
        }

        /// <summary>
        /// Snapshots an existing selection; CursorsToCorners is applied to the object passed in,
        /// which in Delete is sel_ itself.
        /// </summary>
        private void RecUndoActionPasteSelection(LadderSelection sel)
        {
            if (!isRecordingOn_) { return; }
            if (sel == null) { return; }

            sel.CursorsToCorners();

            UndoActionRecord uar = new UndoActionRecord();
            uar.pos = sel.apc;
            uar.type = UndoActionType.PASTE;

            if (LadderClipboard.CreateClipData(this, sel, out uar.cd) != RetCode.OK)
            { return; }

            RecAdd(uar);
        }

        /// <summary>
        /// A DELETE record is the undo of an insert of numOfRungs rows at pos.
        /// </summary>
        private void RecUndoActionDelete(LadderPosition pos, int numOfRungs)
        {
            if (!isRecordingOn_) { return; }

            if (numOfRungs < 1) { return; }

            UndoActionRecord uar = new UndoActionRecord();
            uar.pos = pos;
            uar.type = UndoActionType.DELETE;
            uar.nRowsToDel = numOfRungs;

            RecAdd(uar);
        }

        /// <summary>
        /// Stores the text as it was before the change.
        /// </summary>
        private void RecUndoActionText(LadderPosition pos, string text)
        {
            if (!isRecordingOn_) { return; }

            UndoActionRecord uar = new UndoActionRecord();
            uar.pos = pos;
            uar.type = UndoActionType.TEXT;
            uar.text = text;

            RecAdd(uar);
        }

        /// <summary>
        /// Records are kept in the order edits happen, which RecDoUndoActions replays backwards.
        /// </summary>
        private void RecAdd(UndoActionRecord uar)
        {
            if (!isRecordingOn_) { return; }

            if (undoActionRecords_ == null)
            { undoActionRecords_ = new List<UndoActionRecord>(); }

            undoActionRecords_.Add(uar);
        }

        /// <summary>
        /// Kinds of undo step: paste back a snapshot, delete inserted rows, or restore text.
        /// </summary>
        public enum UndoActionType : byte { PASTE, DELETE, TEXT }
        /// <summary>
        /// Plain value record; which fields matter depends on type.
        /// </summary>
        public struct UndoActionRecord
        {
            public UndoActionType type;
            public LadderPosition pos; // top-left position of the recorded action
            public int nRowsToDel;     // needed only for DELETE action type
            public LadderClipboard.ClipData cd; // needed only for PASTE action type
            public string text;       // needed only for TEXT action type
        }
    }
}
