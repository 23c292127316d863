/*
 * Represents a selection in a ladder diagram and converts it to and from a byte list.
 * LadderPosition is a rung/column pair that also converts to an int as ir * 10 + ic, and its
 * arithmetic and hash rely on that encoding. LadderSelection keeps two cursors (apc and psc), a
 * rung range and a column range. Depending on isModeRungs, it holds either whole rungs or a grid
 * of blocks, and the item list must match the ranges for the selection to count as selected.
 * Serialization writes a header (ToBinNoItems) followed by the items, and NewFromBin reads that
 * layout back, validating each field and checking items through Ladder.DetectMBStepByStep.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UTILS;

namespace ElnoNex
{
    /// <summary>
    /// Rung index ir and column index ic. As a value type, each copy is independent.
    /// </summary>
    public struct LadderPosition
    {
        public int ir;
        public int ic;

        public LadderPosition(int idxRung, int idxCol)
        {
            ir = idxRung;
            ic = idxCol;
        }

        public static LadderPosition Default => new LadderPosition(0, 0);

        public static LadderPosition Invalid => new LadderPosition(-1, -1);

        public override string ToString()
        {
            return $"R{ir}, C{ic}";
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;
            LadderPosition other = (LadderPosition)obj;
            return ir == other.ir && ic == other.ic;
        }

        public bool Equals(LadderPosition p)
        {
            return ir == p.ir && ic == p.ic;
        }

        public override int GetHashCode()
        {
            // Uses the same encoding as the int conversion, so (2, 3) hashes to 23.
            return 10 * ir + ic;
        }

        public static bool operator ==(LadderPosition p1, LadderPosition p2)
        {
            return p1.ir == p2.ir && p1.ic == p2.ic;
        }

        public static bool operator !=(LadderPosition p1, LadderPosition p2)
        {
            return p1.ir != p2.ir || p1.ic != p2.ic;
        }

        /// <summary>
        /// Decodes with truncating division: 37 becomes (3, 7), and -1 becomes (0, -1) because -1 /
        /// 10 is 0 and -1 % 10 is -1. A position whose column is outside 0..9 does not survive a
        /// round trip: (0, 12) becomes 12 and then (1, 2).
        /// </summary>
        public static implicit operator LadderPosition(int i)
        {
            return new LadderPosition { ir = i / 10, ic = i % 10 };
        }

        public static implicit operator int(LadderPosition p)
        {
            return p.ir * 10 + p.ic;
        }

        /// <summary>
        /// Addition goes through the int encoding, so columns carry into rungs: (0, 7) + (0, 5) = 7
        /// + 5 = 12 = (1, 2).
        /// </summary>
        public static LadderPosition operator +(LadderPosition p1, LadderPosition p2)
        {
            return (LadderPosition)((int)p1 + (int)p2);
        }

        /// <summary>
        /// Subtraction borrows the same way: (2, 1) - (0, 3) = 21 - 3 = 18 = (1, 8).
        /// </summary>
        public static LadderPosition operator -(LadderPosition p1, LadderPosition p2)
        {
            return (LadderPosition)((int)p1 - (int)p2);
        }
    }

    public class LadderSelection : ICanDoBin
    {
        const byte FLAG_MODE_RUNGS = 1;
        const byte FLAG_SELECTED = 2;

        /// <summary>
        /// The two cursors. When apc equals psc, nothing counts as selected, and Clear deselects by
        /// making them equal.
        /// </summary>
        public LadderPosition apc;
        public LadderPosition psc;
        /// <summary>
        /// The selected rung and column ranges. Clear resets both to Range(-1, -2).
        /// </summary>
        public Range riRungs;
        public Range riCols;
        /// <summary>
        /// Chooses which list holds the items: rungs when true, blocks when false.
        /// </summary>
        public bool isModeRungs;
        public List<Rung> rungs;
        public List<Block> blocks;

        /// <summary>
        /// Clear(false) sets psc equal to apc, and both are the default (0, 0), so a new selection
        /// is empty.
        /// </summary>
        public LadderSelection()
        {
            Clear(false);
        }

        /// <summary>
        /// Items are written only when IsSomethingSelected holds. Any null item, or any item that
        /// fails to serialize, makes the whole result null rather than a truncated list.
        /// </summary>
        public List<byte> ToBin()
        {
            List<byte> bin = ToBinNoItems();
            if (!IsSomethingSelected)
                return bin;

            if (isModeRungs)
            {
                foreach (Rung rung in rungs)
                {
                    List<byte> rungBin = rung?.ToBin();
                    if (rungBin == null)
                        return null;
                    bin.AddRange(rungBin);
                }
            }
            else
            {
                foreach (Block block in blocks)
                {
                    List<byte> blockBin = block?.ToBin();
                    if (blockBin == null)
                        return null;
                    bin.AddRange(blockBin);
                }
            }
            return bin;
        }

        public BinDataType GetBinDataType()
        {
            return BinDataType.SELECTION;
        }

        /// <summary>
        /// Layout: the apc position, then one flag byte (2 = selected, 1 = rung mode). If selected,
        /// it continues with the psc position, the rung range as two ints, and the column range as
        /// two bytes. The parser reads the flag at offset 5, so a position takes 5 bytes and a
        /// selected header is 21 bytes long.
        /// </summary>
        public List<byte> ToBinNoItems()
        {
            bool selected = IsSomethingSelected;
            List<byte> bin = new List<byte>();
            Utils.AddPosition(bin, apc);
            bin.Add((byte)((selected ? FLAG_SELECTED : 0) | (isModeRungs ? FLAG_MODE_RUNGS : 0)));
            if (!selected)
                return bin;

            Utils.AddPosition(bin, psc);
            Utils.AddInt(bin, riRungs.from);
            Utils.AddInt(bin, riRungs.to);
            bin.Add((byte)riCols.from);
            bin.Add((byte)riCols.to);
            return bin;
        }

        /// <summary>
        /// Reads the header written by ToBinNoItems, starting at index. On success, index moves
        /// past the header. On failure the method returns null and leaves index unchanged, because
        /// index is assigned only on success. An unselected header sets psc to apc, so the result
        /// reports nothing selected.
        /// </summary>
        public static LadderSelection NewFromBinNoItems(List<byte> binData, ref int index)
        {
            if (index < 0)
                return null;

            LadderSelection sel = new LadderSelection();
            sel.apc = new LadderPosition(-1, -2);
            sel.riRungs = new Range(-1, -2);
            sel.riCols = new Range(-1, -2);
            sel.isModeRungs = false;

            // At least six bytes are needed: the 5-byte apc position and the flag byte.
            if (binData == null || binData.Count <= index + 5)
                return null;
            // The cursor's rung must be non-negative and its column at most
            // Ladder.NUMBER_OF_COLUMNS.
            if (!Utils.GetPosition(binData, out sel.apc, index) || sel.apc.ir < 0 || sel.apc.ic > Ladder.NUMBER_OF_COLUMNS)
                return null;
            sel.psc = sel.apc;

            byte flags = binData[index + 5];
            sel.isModeRungs = (flags & FLAG_MODE_RUNGS) == FLAG_MODE_RUNGS;
            bool selected = (flags & FLAG_SELECTED) == FLAG_SELECTED;
            int pos = index + 6;
            if (!selected)
            {
                index = pos;
                return sel;
            }

            // position (5) + two ints (8) + two column bytes (2)
            if (binData.Count <= pos + 14)
                return null;
            if (!Utils.GetPosition(binData, out sel.psc, pos) || sel.psc.ir < 0 || sel.psc.ic > Ladder.NUMBER_OF_COLUMNS)
                return null;
            pos += 5;
            if (!Utils.GetInt(binData, out sel.riRungs.from, pos) || sel.riRungs.from < 0)
                return null;
            pos += 4;
            if (!Utils.GetInt(binData, out sel.riRungs.to, pos) || sel.riRungs.to < 0)
                return null;
            pos += 4;
            sel.riCols.from = binData[pos++];
            // Column bounds are stored as single bytes and must lie in 0..10.
            if (sel.riCols.from < 0 || sel.riCols.from > 10)
                return null;
            sel.riCols.to = binData[pos++];
            if (sel.riCols.to < 0 || sel.riCols.to > 10)
                return null;
            if (sel.riRungs.Length < 1)
                return null;
            int width = sel.riCols.Length;
            // A block selection may be 1 to 10 columns wide, while a rung selection must span
            // exactly 10 columns.
            if (width < 1 || width > 10 || sel.isModeRungs && width != 10)
                return null;

            index = pos;
            return sel;
        }

        /// <summary>
        /// Reads the header and then the items: height rungs in rung mode, otherwise height * width
        /// blocks (2 rungs by 3 columns gives 6 blocks). One detectData instance is shared across
        /// all items, so DetectMBStepByStep checks them as a sequence. An item it rejects, or one
        /// that fails to parse, gives null, and index advances only on success.
        /// </summary>
        public static LadderSelection NewFromBin(List<byte> binData, ref int index)
        {
            int pos = index;
            LadderSelection sel = NewFromBinNoItems(binData, ref pos);
            if (sel == null)
                return null;

            int height = sel.riRungs.Length;
            int width = sel.riCols.Length;
            // When either range is empty, only the header is consumed and the selection holds no
            // items.
            if (height < 1 || width < 1)
            {
                index = pos;
                return sel;
            }

            Ladder.DetectMB_KeepDataBetweenSteps detectData = new Ladder.DetectMB_KeepDataBetweenSteps();
            if (sel.isModeRungs)
            {
                sel.rungs = new List<Rung>();
                for (int i = 0; i < height; i++)
                {
                    Rung rung = Rung.NewFromBin(binData, ref pos);
                    if (rung == null)
                        return null;
                    sel.rungs.Add(rung);
                    if (rung.RungType_ == Rung.RungType.BLOCK)
                    {
                        // A rung typed BLOCK must actually be a BlockRung, otherwise the data is
                        // rejected.
                        BlockRung blockRung = rung as BlockRung;
                        if (blockRung == null)
                            return null;
                        if (!Ladder.DetectMBStepByStep(detectData, blockRung))
                            return null;
                    }
                }
            }
            else
            {
                sel.blocks = new List<Block>();
                int count = height * width;
                for (int i = 0; i < count; i++)
                {
                    Block block = Block.NewFromBin(binData, ref pos);
                    if (block == null)
                        return null;
                    sel.blocks.Add(block);
                    if (!Ladder.DetectMBStepByStep(detectData, block, MBRowCheckMode.SELECTION))
                        return null;
                }
            }

            index = pos;
            return sel;
        }

        public static LadderSelection NewFromBin(List<byte> binData)
        {
            if (binData == null || binData.Count < 1)
                return null;
            int index = 0;
            LadderSelection sel = NewFromBin(binData, ref index);
            if (sel == null)
                return null;
            // Trailing bytes after the selection make the whole buffer invalid.
            if (index != binData.Count)
                return null;
            return sel;
        }

        /// <summary>
        /// The top-left corner, taken from the start of both ranges. BRC below gives the
        /// bottom-right corner from their ends.
        /// </summary>
        public LadderPosition TLC => new LadderPosition(riRungs.from, riCols.from);

        public LadderPosition BRC => new LadderPosition(riRungs.to, riCols.to);

        public int Height => riRungs.Length;

        public int Width => riCols.Length;

        /// <summary>
        /// True only when the cursors differ, both ranges are non-empty, and the item list for the
        /// current mode matches the ranges. That means height rungs in rung mode, or height * width
        /// blocks otherwise (3 rungs by 4 columns needs 12 blocks).
        /// </summary>
        public bool IsSomethingSelected
        {
            get
            {
                if (apc == psc)
                    return false;
                int height = riRungs.Length;
                if (height < 1)
                    return false;
                int width = riCols.Length;
                if (width < 1)
                    return false;
                if (isModeRungs && (rungs == null || rungs.Count != height))
                    return false;
                if (!isModeRungs && (blocks == null || blocks.Count != height * width))
                    return false;
                return true;
            }
        }

        public bool IsBlocksSelected
        {
            get
            {
                if (isModeRungs)
                    return false;
                if (apc == psc)
                    return false;
                int height = riRungs.Length;
                if (height < 1)
                    return false;
                int width = riCols.Length;
                if (width < 1)
                    return false;
                return blocks != null && blocks.Count == height * width;
            }
        }

        /// <summary>
        /// Unlike IsSomethingSelected, this also requires the column range to be exactly 10 wide.
        /// </summary>
        public bool IsRungsSelected
        {
            get
            {
                if (!isModeRungs)
                    return false;
                if (apc == psc)
                    return false;
                int height = riRungs.Length;
                if (height < 1)
                    return false;
                if (riCols.Length != 10)
                    return false;
                return rungs != null && rungs.Count == height;
            }
        }

        /// <summary>
        /// Copies only the two cursors; the ranges and items are not part of the returned value.
        /// </summary>
        public LadderSelectionForUndoMaster GetSelectionForUndoMaster()
        {
            return new LadderSelectionForUndoMaster { apc = apc, psc = psc, NotNull = true };
        }

        /// <summary>
        /// Compares the mode, cursors and ranges only; the rung and block lists are ignored.
        /// </summary>
        public bool HeaderEquals(LadderSelection x)
        {
            if (x == null)
                return false;
            if (isModeRungs != x.isModeRungs)
                return false;
            if (!apc.Equals(x.apc))
                return false;
            if (!psc.Equals(x.psc))
                return false;
            if (!riRungs.Equals(x.riRungs))
                return false;
            if (!riCols.Equals(x.riCols))
                return false;
            return true;
        }

        /// <summary>
        /// Setting psc to apc is what makes IsSomethingSelected false. With doDeselect, Deselect is
        /// called on each item before the lists are emptied. The list objects themselves are kept
        /// for reuse.
        /// </summary>
        public void Clear(bool doDeselect)
        {
            psc = apc;
            riRungs = new Range(-1, -2);
            riCols = new Range(-1, -2);
            isModeRungs = false;
            if (rungs != null)
            {
                if (doDeselect)
                {
                    foreach (Rung rung in rungs)
                        rung?.Deselect();
                }
                rungs.Clear();
            }
            if (blocks != null)
            {
                if (doDeselect)
                {
                    foreach (Block block in blocks)
                        block?.Deselect();
                }
                blocks.Clear();
            }
        }

        /// <summary>
        /// When a selection exists, moves apc to the top-left corner and psc to the bottom-right
        /// corner of the ranges.
        /// </summary>
        public void CursorsToCorners()
        {
            if (!IsSomethingSelected)
                return;
            apc = TLC;
            psc = BRC;
        }

        /// <summary>
        /// Builds debug text: the cursors and ranges, then each rung's row with its block or
        /// comment row. For each block it adds row_column, the first three letters of its type, and
        /// for MB blocks the first letter of the MB type.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"apc[{apc}], psc[{psc}], ");
            sb.Append($"r<{riRungs}>, c<{riCols}>, ");
            if (rungs == null || rungs.Count < 1)
            {
                sb.Append("noRungs, ");
            }
            else
            {
                sb.Append("Rungs{");
                Rung lastRung = rungs.Last();
                foreach (Rung rung in rungs)
                {
                    sb.Append($"{rung.Row_}");
                    if (rung.RungType_ == Rung.RungType.BLOCK)
                        sb.Append($"BR{(rung as BlockRung)?.BlockRow_}");
                    else if (rung.RungType_ == Rung.RungType.COMMENT)
                        sb.Append($"CR{(rung as CommentRung)?.CommentRow_}");
                    else
                        sb.Append("?R?");
                    if (!ReferenceEquals(rung, lastRung))
                        sb.Append(", ");
                }
                sb.Append("}, ");
            }
            if (blocks == null || blocks.Count < 1)
            {
                sb.Append("noBlocks");
            }
            else
            {
                sb.Append("Blocks{");
                Block lastBlock = blocks.Last();
                foreach (Block block in blocks)
                {
                    sb.Append($"{block.Row_}_{block.Col_}");
                    sb.Append(Utils.SubStr($"{block.BlockType_:G}", 0, 3));
                    if (block.BlockType_ == Block.BlockType.MB)
                        sb.Append(Utils.SubStr($"{block.BlockMBType_:G}", 0, 1));
                    if (!ReferenceEquals(block, lastBlock))
                        sb.Append(", ");
                }
                sb.Append("}");
            }
            return sb.ToString();
        }
    }
}
