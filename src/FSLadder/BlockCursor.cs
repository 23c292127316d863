/*
 * A value-type row/column pair that locates a Block on the grid, with inclusive range tests and
 * value equality so cursors can be compared and used as hash keys.
 */
using System.Windows.Forms;

namespace ElnoNex
{
    /// <summary>
    /// 行と列でBlockの位置を表す構造体。
    /// </summary>
    public struct BlockCursor
    {
        public int row;
        public int col;

        /// <summary>
        /// The test is inclusive and works whichever bound is larger: for r1 = 5 and r2 = 2, rows 2
        /// through 5 match.
        /// </summary>
        public bool isRowInRange(int r1, int r2)
        {
            if (r1 < r2)
            {
                return row >= r1 && row <= r2;
            }
            else
            {
                return row <= r1 && row >= r2;
            }
        }

        public bool isColInRange(int c1, int c2)
        {
            if (c1 < c2)
            {
                return col >= c1 && col <= c2;
            }
            else
            {
                return col >= c2 && col <= c1;
            }
        }

        public bool isInRange(int r1, int r2, int c1, int c2)
        {
            return isRowInRange(r1, r2) && isColInRange(c1, c2);
        }

        public override string ToString()
        {
            return string.Format("row = {0}, col = {1}", row, col);
        }
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType()) return false;

            BlockCursor c = (BlockCursor)obj;
            return (row == c.row && col == c.col);
        }

        /// <summary>
        /// Mixes row and column with a small prime, so row 2, col 3 gives 37. Equal cursors always
        /// hash alike because Equals compares the same two fields.
        /// </summary>
        public override int GetHashCode()
        {
            const int p = 17;
            return p * row + col;
        }

        /// <summary>
        /// Compares the fields directly, giving the same result as Equals without boxing.
        /// </summary>
        public static bool operator ==(BlockCursor c1, BlockCursor c2)
        {
            return c1.row == c2.row && c1.col == c2.col;
        }

        public static bool operator !=(BlockCursor c1, BlockCursor c2)
        {
            return c1.row != c2.row || c1.col != c2.col;
        }
    }
}
