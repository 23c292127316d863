/*
 * Holds a rectangular multi-selection: the Blocks in it, the top-left cursor, and its size in
 * Blocks and in points. Because this is a struct, copies share the same list. Clear on one copy
 * therefore empties the list for all copies but resets only that copy's numbers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ElnoNex
{
    /// <summary>
    /// 名前からクラスらしく見えるが、構造体
    /// </summary>
    public struct MultiSelectionData
    {
        public List<Block> selectedBlocks;   // 選択された全てのBlock(空、null含む)のリスト
        public BlockCursor topLeft;          // 左上のBlockCursor
        public int blocksWidth;              // Blockの単位で見た選択域のの幅
        public int blocksHeight;             // Blockの単位で見た選択域のの高さ
        public int pointsHeight;             // Pointの単位で見た選択域の高さ

        public void Clear()
        {
            if (selectedBlocks != null)
            {
                selectedBlocks.Clear();
            }
            topLeft.row = 0;
            topLeft.col = 0;
            pointsHeight = 0;
            blocksHeight = 0;
            blocksWidth = 0;
        }

        public int getNumOfBlocksInSelection()
        {
            // Returns 0 unless the list exists, every dimension is non-zero, topLeft is valid and
            // the list has at least width × height entries; a 2 × 3 selection needs 6. A longer
            // list is counted in full.
            if (selectedBlocks == null || blocksHeight == 0 || pointsHeight == 0
                || blocksWidth == 0 || !Block.isBlockCursorValid(topLeft)) return 0;

            if (selectedBlocks.Count < blocksHeight * blocksWidth) 
            {
                return 0; 
            }

            return selectedBlocks.Count;
        }

        public bool isCompleteRow()
        {
            // A full row starts at column 0 and spans 10 columns, numbered 0 to 9.
            return topLeft.col == 0 && blocksWidth == 10;
        }

        public override string ToString()
        {
            string str = string.Format("blocksWidth = {0}, blocksHeight = {1}, pointHeight = {2}, topLeft = {{{3}}}",
                                        blocksWidth, blocksHeight, pointsHeight, topLeft);

            str += Environment.NewLine;
            str += "    selectedBlocks = ";
            if (selectedBlocks == null)
            {
                str += "null";
            }
            else
            {
                str += "{";
                bool first = true;
                foreach (Block b in selectedBlocks)
                {
                    if (!first)
                    {
                        str += ", " + Environment.NewLine + "               ";
                    }
                    str += "{" + b + "}";
                    first = false;
                }
                str += "}";
            }
            return str;
        }

    }

}
