/*
 * Represents a ladder row of exactly ten Block cells, indexed by column, and converts it to and
 * from a flat byte list. Serialization writes a 15-byte header: a type/selection byte, a 4-byte
 * size, the row index, the block-row index, the slot count and the block count. It then writes
 * only the non-trivial blocks. Decoding reverses this and rebuilds the missing columns as EMPTY
 * blocks, so a round trip always yields ten cells. Most members first check IsDead, which turns
 * false only while the ten-slot array is in place.
 */
using static ElnoNex.Ladder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UTILS;

namespace ElnoNex {
    public class BlockRung : Rung {
        /// <summary>
        /// Leaves row_ and blockRow_ at -1 and fills all ten columns with fresh EMPTY blocks owned
        /// by this rung.
        /// </summary>
        protected BlockRung() {
            rungType_ = RungType.BLOCK;
            initBlocks();
        }
        public BlockRung(int allRungs_idx, int blockRungs_idx) {
            rungType_ = RungType.BLOCK;
            row_ = allRungs_idx;
            this.blockRow_ = blockRungs_idx;
            initBlocks();
        }
        /// <summary>
        /// Adopts the given array as-is, without creating, reparenting or re-indexing any block;
        /// NewFromBin passes null here and assigns the finished array later.
        /// </summary>
        protected BlockRung(int allRungs_idx, int blockRungs_idx, Block[] blocks) {
            rungType_ = RungType.BLOCK;
            row_ = allRungs_idx;
            this.blockRow_ = blockRungs_idx;
            blocks_ = blocks;
        }

        /// <summary>
        /// Any array length other than ten counts as dead, and such an array is released through
        /// PrepareToDie as a side effect of reading this property.
        /// </summary>
        public override bool IsDead {
            get {
                if (blocks_ == null || blocks_.Length != 10) { if (blocks_ != null) { PrepareToDie(); } return true; }
                return false;
            }
        }
        /// <summary>
        /// Each block gets its own PrepareToDie before its slot is cleared; nulling blocks_
        /// afterwards makes IsDead return true from then on.
        /// </summary>
        public override void PrepareToDie() {
            if (blocks_ != null) {
                for (int i = 0; i < blocks_.Length; ++i) {
                    if (blocks_[i] != null) {
                        blocks_[i].PrepareToDie(); blocks_[i] = null;
                    }
                }
                blocks_ = null;
            }
        }
        public override List<byte> ToBin() {
            if (IsDead) { return null; }
            List<byte> bin = new List<byte>(255);
            // Type code in the upper bits and selection in bit 0; for a block rung (code 0) a
            // selected rung gives byte 0x01.
            byte firstByte = (byte)(((int)rungType_ << 2) | (selected_ ? 1 : 0));
            bin.Add(firstByte);
            // Placeholder only; the real total length is put at offset 1 at the end, where
            // NewFromBin reads the size.
            Utils.AddInt(bin, 15); //size init
            Utils.AddInt(bin, row_);
            Utils.AddInt(bin, blockRow_);
            bin.Add((byte)(blocks_.Length & 0xFF));
            // Offset 14 holds the count of serialized blocks and is patched after the loop,
            // because skipped blocks are not known in advance.
            bin.Add((byte)0); //number of blocks init
            int numOfBlocks = 0;
            for (int i = 0; i < 10; ++i) {
                Block bk = blocks_[i];
                if (bk == null || bk.BlockType_ == Block.BlockType.invalid) { continue; }
                // An unselected EMPTY block with no wire going down carries no information, so it
                // is left out; the decoder recreates it as a plain EMPTY block.
                if (bk.BlockType_ == Block.BlockType.EMPTY && bk.IsSelected == false && bk.IsWireRightSideDown_ == false) { continue; }

                List<byte> rbk = bk.ToBin();
                // If any single block fails to serialize, the whole rung yields null rather than a
                // partial encoding.
                if (rbk == null) { return null; }
                bin.AddRange(rbk);
                numOfBlocks++;
            }
            // Example: if only columns 3 and 7 hold real content, bin[14] becomes 2 and the block
            // data follows the 15 header bytes.
            bin[14] = (byte)(numOfBlocks & 0xFF); 
            if (!Utils.InsertInt(bin, bin.Count, 1)) { return null; }
            return bin;
        }
        public static BlockRung NewFromBin(List<byte> binData, ref int index) {
            // Rejects input that cannot hold the 15-byte header starting at index; index is
            // advanced only on success.
            if (binData == null || index < 0 || binData.Count <= index + 14) { return null; }
            int typeInt = binData[index] >> 2;
            // Type code 0 is RungType.BLOCK; the low bit of the same byte is the selection flag.
            if (typeInt != 0) { return null; }
            bool sel = ((binData[index] & 0x1) == 1);
            if (!Utils.GetInt(binData, out int size, index + 1)) { return null; }
            if (size < 15 || binData.Count < index + size) { return null; }

            if (!Utils.GetInt(binData, out int rRow, index + 1 + 4)) { return null; }
            if(!Utils.GetInt(binData, out int blockRRow, index + 1 + 8)) { return null; }
            // A block-row index larger than the overall row index is treated as corrupt.
            if (blockRRow > rRow) { return null; }
            int blks = binData[index + 1 + 8 + 4];
            // The stored slot count must be exactly ten, matching IsDead's invariant.
            if (blks != 10) { return null; }
            int blkcnt = binData[index + 1 + 8 + 4 + 1];
            if (blkcnt > blks) { return null; }
            // Block data starts right after the 15 header bytes.
            int blkidx = index + 13 + 2;
            int lastblkcol = -1;
            Stack<Block> stk = new Stack<Block>();
            for (int i = 0; i < blkcnt; ++i) {
                Block blk = Block.NewFromBin(binData, ref blkidx);
                // Columns must be strictly increasing in stream order, which also rejects
                // duplicates. For example, columns 2, 5, 5 fails at the second 5.
                if (blk == null || blk.Col_ <= lastblkcol) { return null; }
                stk.Push(blk);
                lastblkcol = blk.Col_;
            }
            if (blkcnt != stk.Count) { return null; }
            //-------------special case: blank row 
            if (blkcnt == 0) {
                BlockRung ret1 = new BlockRung(rRow, blockRRow);
                if (ret1 == null) { return null; }
                ret1.selected_ = sel;
                index = blkidx;
                return ret1;
            }
            // At least one block was read, so the cursor must have moved beyond the header.
            if (blkidx <= index + 1 + 14) { return null; }

            // Uses the null-array constructor so no placeholder blocks are built before the
            // assembled array is assigned.
            BlockRung ret = new BlockRung(rRow, blockRRow, null);
            if (ret == null) { return null; }
            ret.selected_ = sel;
            // The stack top holds the highest column, so the sweep below runs from column 9 down
            // to 0.
            Block blk_top = stk.Pop();
            //now the order won't be good, so order it...
            Block[] blocks = new Block[10];
            if (blocks == null) { return null; }
            // Example: decoded columns 2 and 7 give EMPTY blocks at 9 and 8, the decoded block at
            // 7, EMPTY blocks at 6 to 3, the decoded block at 2, and EMPTY blocks at 1 and 0.
            for (int j = blocks.Length - 1; j >= 0; --j) {
                if (blk_top != null && blk_top.Col_ == j) {
                    // Each decoded block is re-owned by the new rung before the next lower column
                    // is popped.
                    blk_top.Rung_ = ret; blocks[j] = blk_top; blk_top = stk.Count > 0 ? stk.Pop() : null;
                } else {
                    //create empty block
                    blocks[j] = Block.New(ret, j, Block.BlockType.EMPTY, false);
                }
                if (blocks[j] == null) { return null; }
            }

            // Any block still on the stack after the sweep makes the whole decode fail.
            if (stk.Count != 0) { return null; }
            ret.blocks_ = blocks; //set
            index = blkidx;
            return ret;
        }
        /// <summary>
        /// Whole-buffer variant: the data must hold exactly one rung, with no trailing bytes.
        /// </summary>
        public static BlockRung NewFromBin(List<byte> binData) {
            if (binData == null || binData.Count < 1) { return null; }
            int idx = 0;
            BlockRung ret = NewFromBin(binData, ref idx);
            if (ret == null) { return null; }
            if (idx != binData.Count) { return null; }
            return ret;
        }


        private Block[] blocks_;
        /// <summary>
        /// Position counted among block rungs only, distinct from row_, which counts all rungs; the
        /// decoder requires it not to exceed row_.
        /// </summary>
        private int blockRow_ = -1; //only informational, do not change it unless you really know what you are doing

        public int BlockRow_ {
            get { return blockRow_; }
            set { blockRow_ = value; }
        }

        /// <summary>
        /// Default means unselected and every one of the ten blocks reporting its own default
        /// state; a null slot or a dead rung is never default.
        /// </summary>
        public override bool IsDefault_ {
            get {
                if (IsDead) { return false; }
                if (selected_) { return false; }
                foreach (Block blk in blocks_) {
                    if (blk == null) { return false; }
                    if (!blk.IsDefault_) { return false; }
                }
                return true;
            }
        }

        /// <summary>
        /// A column outside 0 to 9 also returns null, so callers cannot tell a bad column from an
        /// empty slot.
        /// </summary>
        public Block GetBlock(int col) { //returns null if error or if there's nothing at that col
            if (IsDead) { return null; }
            if (col < 0 || col >= blocks_.Length) { return null; }
            return blocks_[col];
        }
        public List<Block> GetBlockList() {
            if (IsDead) { return null; }
            // Returns a new list, so adding or removing list items does not change the rung's
            // slots.
            return blocks_.ToList<Block>();
        }
        /// <summary>
        /// Replacing a slot with the block already there is a no-op that returns it. Otherwise the
        /// old block is emptied and detached, and the new one is attached to this rung with its
        /// Col_ set to col.
        /// </summary>
        public Block SetBlock(int col, Block newBlk) {
            if (IsDead) { return null; }
            if (newBlk == null) { return null; }
            if (col < 0 || col >= blocks_.Length) { return null; }
            if (blocks_[col] == newBlk) { return blocks_[col]; }
            blocks_[col].doEmpty(true, true);
            blocks_[col].Rung_ = null;
            blocks_[col] = newBlk;
            blocks_[col].Rung_ = this;
            blocks_[col].Col_ = col;
            return blocks_[col];
        }

        /// <summary>
        /// Only columns 0 to 8 are checked for a wire going down on the right side. The result is
        /// null, not an empty list, when none is found.
        /// </summary>
        public List<int> GetIsWireDownIdxList() {
            if (IsDead) { return null; }
            List<int> l = new List<int>();
            for (int i = 0; i < 9; ++i) {
                if (blocks_[i].IsWireRightSideDown_) {
                    l.Add(i);
                }
            }
            if (l.Count <= 0) { return null; }
            return l;
        }


        /// <summary>
        /// Empties every block in place; the ten-slot array and its block objects stay, so the rung
        /// remains alive.
        /// </summary>
        public override void DoEmpty() {
            if (IsDead) { return; }
            foreach (Block b in blocks_) {
                b.doEmpty(true, true);
            }
        }
        public override string ToString() {
            if (IsDead) { return "BlockRung is dead!"; }
            StringBuilder sb = new StringBuilder();
            // Example: a selected rung with blockRow_ 5 starts "BR#005 {".
            sb.Append(string.Format("BR{0}{1:D3} {{", selected_?'#':'-', blockRow_));
            for (int i = 0; i <= 9; ++i) {
                Block b = blocks_[i];
                if (b == null) {
                    sb.AppendFormat(" B-{0}       null:", i); continue;
                } else if (b.BlockType_ == Block.BlockType.MB) {
                    // Multi-block cells show their MB type and instruction, and mark a wire going
                    // down with ';' instead of '╻'.
                    sb.Append(string.Format(" B{0}{1} {2,-10}{3}", 
                        b.IsSelected ? '#' : '-', 
                        i, b.Ins_ == null ? "MBnoI" : b.BlockMBType_+" "+b.Ins_, b.IsWireRightSideDown_ ? ';' : ':'));
                } else {
                    if (b.Ins_ != null) {
                        sb.Append(string.Format(" B{0}{1} {2,-10}{3}", 
                            b.IsSelected ? '#' : '-', 
                            i, b.Ins_.ToString(), b.IsWireRightSideDown_ ? '╻' : ':')); 
                    } else {
                        sb.Append(string.Format(" B{0}{1} {2,-10}{3}",
                             b.IsSelected ? '#' : '-', 
                             i, b.BlockType_, b.IsWireRightSideDown_ ? '╻' : ':')); 
                    }
                }
            }
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Each slot gets a new EMPTY block bound to this rung and its column index.
        /// </summary>
        private void initBlocks() {
            blocks_ = new Block[10];
            for (int i = 0; i < blocks_.Length; ++i) {
                blocks_[i] = Block.New(this, i, Block.BlockType.EMPTY, false, null);
            }
        }

    }
}
