/*
 * Declares the enums used for multi-block link roles, directions, pen kinds and a three-valued
 * result, plus the serializable BlockStatic record that Block.getSBStatic fills and setFmSBStatic
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;

namespace ElnoNex
{
#region 列挙型
    public enum ParentChild
    {
        parent = 0,
        child0,
        child1,
        unlinked,
        divided,
        /// <summary>
        /// ancestor is another name for parent, value 0.
        /// </summary>
        ancestor = parent,
    }

    public enum Bias
    {
        none = 0,
        left,
        right,
        center,
        upper,
        lower,
        rightUpper,
        rightLower,
        up = upper,
        down = lower,
    }

    public enum Line
    {
        bold = 0,
        dash,
        normal,
        selected,
    }

    public enum Calc
    {
        TRUE = 0,
        HALF,
        FALSE,
    }
    #endregion
    [Serializable]
    public struct BlockStatic
    {
        public string lastName_;
        public int max_row_;

        /// <summary>
        /// Maps the number after HEAD_COMM in a comment row's name to the row that comment row sits
        /// above.
        /// </summary>
        public Dictionary<int, int> cntRow_;
    }
}
