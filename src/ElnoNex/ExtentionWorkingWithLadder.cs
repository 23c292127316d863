/*
 * Extension methods that check column and row ranges against a ladder and convert source positions
 * between block-rung and all-rung coordinates. Each conversion returns a position already of the
 * target kind without needing the ladder. Otherwise it needs a non-null ladder and a position of
 * the other ladder kind, and returns Invalid if either is missing.
 */
using System;
using System.Linq;

namespace ElnoNex
{
    public static class ExtentionWorkingWithLadder
    {
        static public bool IsValidColumnRangeForLadder(this UTILS.Range cols)
        {
            // Both bounds are inclusive, so columns 0 through 9 pass; from 3 to 9 is valid, but to
            // 10 or from above to is rejected.
            if (cols.from > cols.to ||
                cols.from< 0 ||
                cols.to >9)
            {
                return false;
            }

            return true;
        }
        static public bool IsValidRowRangeForLadder(this UTILS.Range rows, Ladder ldr)
        {
            if (ldr?.AllRungs_ == null)
            {
                return false;
            }

            // The upper bound is an inclusive rung index, so with 5 rungs rows 0..4 pass and to =
            // 5 fails.
            if (rows.from > rows.to ||
                rows.from < 0 ||
                rows.to >= ldr.AllRungs_.Count)
            {
                return false;
            }

            return true;
        }




        static public SourceReferencePosition ToBlockRungPos(this SourceReferencePosition pos, Ladder ldr)
        {
            if (pos.IsBlockRungLadderPosition)
            {
                return pos;
            }

            if (ldr == null || !pos.IsAllRungLadderPosition)
            {
                return SourceReferencePosition.Invalid;
            }

            var blk = ldr.GetBlock(pos.Row, pos.Col);
            if (blk == null)
            {
                // With no block at this spot, the result is a block-rung position with row -1 and
                // the original column, not Invalid.
                return new SourceReferencePosition(-1, pos.Col,
                    SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG);
            }
            return new SourceReferencePosition(blk.BlockRow_, blk.Col_,
                SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG);
        }
        static public SourceReferencePosition ToAllRungPos(this SourceReferencePosition pos, Ladder ldr)
        {
            if (pos.IsAllRungLadderPosition)
            {
                return pos;
            }

            if (ldr == null || !pos.IsBlockRungLadderPosition)
            {
                return SourceReferencePosition.Invalid;
            }

            // Only the row is translated through the ladder; the column carries over unchanged.
            return new SourceReferencePosition(ldr.GetAllRungIdxFromBRIdx(pos.Row), pos.Col,
                SourceReferencePosition.SourceReferencePositionType.LADDER_ALL_RUNG);
        }
        static public LadderPosition ToLadderPosition(this SourceReferencePosition pos, Ladder ldr)
        {
            if (pos.IsAllRungLadderPosition)
            {
                // All-rung coordinates map directly, so this branch works even when ldr is null.
                return new LadderPosition(pos.Row, pos.Col);
            }

            if (ldr == null || !pos.IsBlockRungLadderPosition)
            {
                return LadderPosition.Invalid;
            }

            return new LadderPosition(ldr.GetAllRungIdxFromBRIdx(pos.Row), pos.Col);
        }
    }
}
