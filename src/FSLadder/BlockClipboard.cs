/*
 * Keeps a copy of ladder blocks for copy and paste: a single block or a whole multiblock chain, a
 * single comment row, or a rectangular multiselection. Each save method first calls Clear. It then
 * fills sbList_ with SerializeBlock snapshots and sets the flags and dimensions for that kind of
 * content; isEmpty_ becomes false last. The paste methods read the same state back into target
 * blocks through setFromSB, insertRowComment or Block.insertMultiSelectedRowsFromBlockClipboard,
 * and they rely on the order the save methods used in sbList_. While the clipboard is empty, the
 * public getters report neutral values (false, -1 or 0), so callers can read them without checking
 * IsEmpty_ first.
 */
using System;
using System.Windows.Forms;

using ElnoNex.Properties;

namespace ElnoNex
{
  public class BlockClipboard
  {
    /// <summary>
    /// Each save starts with Clear, so this stays true until a save reaches its end.
    /// </summary>
    private bool isEmpty_ = true;        // True if there is nothing in the clipboard.

    // Common:
    private int row_ = -1, col_ = -1;
    /// <summary>
    /// Order matters to pasteToBlock. For a block, the parent comes first, followed by each child
    /// down the chain. For a multiselection, each row contributes its comment rows (top first),
    /// then its blocks from left to right.
    /// </summary>
    private System.Collections.Generic.List<SerializeBlock> sbList_ = new System.Collections.Generic.List<SerializeBlock>();

    // Specific of a row comment.
    private bool isCommentRow_;

    // Specific of a single block.
    private PLC_Instruction ins_;

    // Specific of a multiblock:
    private bool isMultiBlock_;
    /// <summary>
    /// These hold the parentAbove_ values read from the links of the child0 and child1 blocks in
    /// the saved chain; -1 means no such child was found. saveBlock checks them against the
    /// instruction type.
    /// </summary>
    private int idx_mbChild0_ = -1;
    private int idx_mbChild1_ = -1;

    // Specific of the multiselection:
    private bool isMultiSelection_;
    /// <summary>
    /// Width and height are counted in grid cells. The points height is the sum of Height values:
    /// each saved comment row plus one block per row.
    /// </summary>
    private int multiSelectionBlocksWidth_;
    private int multiSelectionBlocksHeight_;
    private int multiSelectionPointsHeight_;
    private int multiSelectionNumCommentRows_;

    /// <summary>
    /// When this is set, paste selects the first inserted comment row instead of the top-left
    /// pasted block.
    /// </summary>
    private bool multiSelectionTopCursorWasOnCommentRow_;

    public BlockClipboard()
    {
      Clear();
    }

    /// <summary>
    /// Returns the live list, not a copy, so changes made through it change the clipboard's
    /// content.
    /// </summary>
    public System.Collections.Generic.List<SerializeBlock> SbList_
    {
      get
      {
        return sbList_;
      }
    }

    // Common
    public bool IsEmpty_
    {
      get
      {
        return isEmpty_;
      }
    }

    // Specific for a single comment row.
    public bool IsCommentRow_
    {
      get
      {
        if (isEmpty_)
          return false;
        return isCommentRow_;
      }
    }

    // Specific for a single multiblock.
    public bool IsMultiBlock_
    {
      get
      {
        if (isEmpty_)
          return false;
        return isMultiBlock_;
      }
    }

    // Specific for a multiselection:
    public bool IsMultiSelection_
    {
      get
      {
        if (isEmpty_)
          return false;
        return isMultiSelection_;
      }
    }
    /// <summary>
    /// A width of 10 spans columns 0 to 9, the full range used by the column loops in pasteToBlock.
    /// Such clipboards are pasted by inserting whole rows instead of overwriting cells.
    /// </summary>
    public bool IsCompleteRowInMultiSelection_
    {
      get
      {
        if (isEmpty_)
          return false;
        return (isMultiSelection_ && multiSelectionBlocksWidth_ == 10);
      }
    }

    public int Row_
    {
      get
      {
        if (isEmpty_)
          return -1;
        return row_;
      }
    }
    public int Col_
    {
      get
      {
        if (isEmpty_)
          return -1;
        return col_;
      }
    }

    // Common:
    public int NumOfSavedBlocks_
    {
      get
      {
        if (isEmpty_ || sbList_ == null)
          return 0;
        return sbList_.Count;
      }
    }

    /// <summary>
    /// Reads the three characters after the "block_" prefix in the first saved name, which is the
    /// parent's, as a row number and subtracts the row the save started from. Example: parent at
    /// row 5, saved from row 7, gives 5 - 7 = -2. Returns 0 when the number cannot be parsed.
    /// </summary>
    public int parentOffsetOfMultiBlock_ // Parent offset of the multiblock added as reference for the next Inlist and Drum blocks.
    {
      get
      {
        if (isEmpty_ || !isMultiBlock_ || sbList_ == null || sbList_.Count < 2)
          return 0;
        int parentRow;
        if (Int32.TryParse(sbList_[0].name_.Substring("block_".Length, 3), out parentRow))
          return parentRow - row_; // Block parent offset

        // This should be an error
        return 0;
      }
    }

    /// <summary>
    /// These four getters return 0 unless the clipboard holds a multiselection.
    /// </summary>
    public int MultiSelectionBlocksWidth_
    {
      get
      {
        if (isEmpty_ || !isMultiSelection_ || sbList_ == null) 
          return 0;
        return multiSelectionBlocksWidth_;
      }
    }
    public int MultiSelectionBlocksHeight_
    {
      get
      {
        if (isEmpty_ || !isMultiSelection_ || sbList_ == null) 
          return 0;
        return multiSelectionBlocksHeight_;
      }
    }
    public int MultiSelectionNumCommentRows_
    {
      get
      {
        if (isEmpty_ || !isMultiSelection_ || sbList_ == null) 
          return 0;
        return multiSelectionNumCommentRows_;
      }
    }
    public int MultiSelectionPointsHeight_
    {
      get
      {
        if (isEmpty_ || !isMultiSelection_ || sbList_ == null) 
          return 0;
        return multiSelectionPointsHeight_;
      }
    }

    /// <summary>
    /// The first entry is the parent of a chain, the comment row itself, or the first item of a
    /// multiselection.
    /// </summary>
    public string CommentOfTheFirstSavedBlock_
    {
      get
      {
        if (isEmpty_ || sbList_ == null || sbList_.Count < 1)
          return "";
        return sbList_[0].comment_;
      }
    }

    /// <summary>
    /// Block.getLastBlock supplies the currently selected block; when there is none, nothing is
    /// saved and the previous content is kept.
    /// </summary>
    public bool saveSelectedBlock()
    {
      Block block = Block.getLastBlock();
      if (block == null)
        return false;

      return saveBlock(block);
    }

    /// <summary>
    /// For an ordinary block, this validates the links, then walks from the parent through getChild
    /// and stores one snapshot per block. It then checks that the recorded child indices fit the
    /// parent's instruction type. For a comment row, it stores a single snapshot. The clipboard is
    /// marked non-empty only after all checks pass.
    /// </summary>
    public bool saveBlock(Block block)
    {
      if (block == null)
        return false;

      // First clear previously data saved:
      Clear();

      CommentRow cr = block as CommentRow;
      if (cr == null)
      {
        row_ = block.getRow();
        col_ = block.getCol();

        // The link of the selected block itself decides below whether this is a multiblock. It is
        // read before the loop reuses lb for each chain member.
        LinkedBlock lb = block.Linked_;
        if (lb == null)
        {
          showErrorAndClear("ERROR: BlockClipboard.saveBlock(Block block) -> " + block.Name + ".linked_ == null");
          return false;
        }

        Block parentBlock = block.getParent();
        if (parentBlock == null)
        {
          showErrorAndClear("ERROR: BlockClipboard.saveBlock(Block block) -> " + block.Name + ".getParent() == null");
          return false;
        }

        if (parentBlock.Linked_ == null)
        {
          showErrorAndClear("ERROR: BlockClipboard.saveBlock(Block block), block.Name = " + block.Name + " -> PARENT BLOCK " + parentBlock.Name + ".linked_ == null");
          return false;
        }

        // In multiblocks the last block will be Keep or Jog and it will be at the start position of this loop.
        // For all other blocks it will also work.
        ins_ = PLC_Instruction.GetNewInstruction(parentBlock.StrIns_); // Only the last block has valid comment. But still checking for errors, therefore instruction is created for all blocks.

        isMultiBlock_ = (lb.parentChild_ != ParentChild.unlinked);
        // A block that is linked into a multiblock but whose parent instruction is not a
        // multiblock type is rejected as inconsistent.
        if (isMultiBlock_ && !ins_.IsMultiBlock_)
        {
          showErrorAndClear("ERROR: BlockClipboard.saveBlock(Block block) ->  (isMultiBlock_ && !ins_.IsMultiBlock_)");
          return false;
        }

        // The loop ends when getChild returns null. After it, lb holds the link of the last block
        // in the chain, and the check below reads bottom_ from that link.
        while (parentBlock != null)
        {
          SerializeBlock sb = parentBlock.getSerializeBlock();
          if (sb == null)
          {
            showErrorAndClear("ERROR: BlockClipboard.saveBlock(Block block) ->  (b.getSerializeBlock() == null), b.Name = " + parentBlock.Name);
            return false;
          }
          sbList_.Add(sb);

          lb = parentBlock.Linked_;
          if (lb == null)
          {
            showErrorAndClear("ERROR: BlockClipboard.saveBlock(Block block) ->  b.Linked_ == null, b.Name = " + parentBlock.Name);
            return false;
          }

          if (lb.parentChild_ == ParentChild.child0)
            idx_mbChild0_ = lb.parentAbove_;
          if (lb.parentChild_ == ParentChild.child1)
            idx_mbChild1_ = lb.parentAbove_;

          parentBlock = parentBlock.getChild();
        }

        // Rejected cases are: a multiblock without a child0 index of at least 1, or with child0
        // not below child1 when child1 is present; a plain block that recorded any child index;
        // KEEP with a child1 or with child0 different from bottom_; JOG with child1 below 2 or
        // different from bottom_. Example: JOG with child0 = 1, child1 = 2 and bottom_ = 2 passes.
        if ((isMultiBlock_ && ((idx_mbChild0_ < 1) || ((idx_mbChild0_ >= idx_mbChild1_) && (idx_mbChild1_ >= 0)))) ||
            (!isMultiBlock_ && (((idx_mbChild0_ != -1) || (idx_mbChild1_ != -1)))) ||
            (ins_.Type_ == PLC_Instruction.InsType.KEEP && ((idx_mbChild1_ != -1 || idx_mbChild0_ != lb.bottom_)) ||
            (ins_.Type_ == PLC_Instruction.InsType.JOG && ((idx_mbChild1_ < 2 || idx_mbChild1_ != lb.bottom_))))
           )
        {
          showErrorAndClear("ERROR: BlockClipboard.saveBlock(Block block) -> idx_mbChild0_ or idx_mbChild1_ has wrong value.");
          return false;
        }

        isEmpty_ = false;
      }
      else
      {
        // A null comment or a negative row returns false. Clear has already run, so the getters
        // still report an empty clipboard.
        row_ = cr.getRow();
        col_ = 0;

        if (cr.Comment_ == null || row_ < 0)
          return false;
        isCommentRow_ = true;

        SerializeBlock sb = cr.getSerializeBlock();
        if (sb == null)
        {
          showErrorAndClear("ERROR: BlockClipboard.saveBlock(Block block) ->  (cr.getSerializeBlock() == null), cr = {" + cr.ToString() + "}");
          return false;
        }
        sbList_.Add(sb);

        isEmpty_ = false;
      }

      return true;
    }

    // Save multi selection corner to corner.
    public bool saveMultiSelection()
    {
      // Holds Block.multiSelectLock_ so that other code locking the same object cannot change the
      // corners or cursors while they are read. The two corners must be valid and different.
      Block topCursorBlock = null;
      Block bottomRight = null;
      lock (Block.multiSelectLock_)
      {
        // Earliest condition check to make shure that the selection that we have is a real multiselection:
        if (!Block.isBlockCursorValid(Block.cursorMultiSelectCorner1_) || !Block.isBlockCursorValid(Block.cursorMultiSelectCorner2_)
            || Block.cursorMultiSelectCorner1_ == Block.cursorMultiSelectCorner2_)
          return false;

        // Clear any previously savd blocks:
        Clear();

        // The top cursor is the last selected block. Block.multiSelectCursor_ replaces it when
        // there is no last block or when the multiselect cursor sits higher (smaller Top).
        topCursorBlock = Block.getLastBlock();
        if (topCursorBlock == null || (Block.multiSelectCursor_ != null && topCursorBlock.Top > Block.multiSelectCursor_.Top))
          topCursorBlock = Block.multiSelectCursor_;

        if (topCursorBlock != null && topCursorBlock is CommentRow)
          multiSelectionTopCursorWasOnCommentRow_ = true;

        // Find the top-left block area and bottom-right block area:
        int rowFirst = (Block.cursorMultiSelectCorner1_.row < Block.cursorMultiSelectCorner2_.row) ? Block.cursorMultiSelectCorner1_.row : Block.cursorMultiSelectCorner2_.row;
        // The corners are normalised so the drag direction does not matter. Example: corners (5,3)
        // and (2,7) give rows 2 to 5 and columns 3 to 7.
        int rowLast = (Block.cursorMultiSelectCorner1_.row > Block.cursorMultiSelectCorner2_.row) ? Block.cursorMultiSelectCorner1_.row : Block.cursorMultiSelectCorner2_.row;
        int colFirst = (Block.cursorMultiSelectCorner1_.col < Block.cursorMultiSelectCorner2_.col) ? Block.cursorMultiSelectCorner1_.col : Block.cursorMultiSelectCorner2_.col;
        int colLast = (Block.cursorMultiSelectCorner1_.col > Block.cursorMultiSelectCorner2_.col) ? Block.cursorMultiSelectCorner1_.col : Block.cursorMultiSelectCorner2_.col;

        // Check for top-left and bottom-right block and get reference to them:
        Block topLeft = Block.getBlock(rowFirst, colFirst);
        if (topLeft == null)
        {
          showErrorAndClear("ERROR: BlockClipboard.saveMultiselection() -> getBlock(" + rowFirst.ToString() + ", " + colFirst.ToString() + ") == null");
          return false;
        }
        bottomRight = Block.getBlock(rowLast, colLast);
        if (bottomRight == null)
        {
          showErrorAndClear("ERROR: BlockClipboard.saveMultiselection() -> getBlock(" + rowLast.ToString() + ", " + colLast.ToString() + ") == null");
          return false;
        }

        row_ = rowFirst;
        col_ = colFirst;

        // Store comment rows and blocks on each row:
        for (int row = rowFirst; row <= rowLast; ++row)
        {

          // Only comment rows flagged isMultiSelected_ are saved, ahead of the blocks of the same
          // row. pasteToBlock recognises them by a name starting with "Comment".
          System.Collections.Generic.List<CommentRow> crList = CommentRow.GetCommentRowsOnTheRowOrderByTop(row);
          foreach (CommentRow cr in crList)
          {
            if (cr.isMultiSelected_)
            {
              SerializeBlock srCr = cr.getSerializeBlock();
              if (srCr == null)
              {
                showErrorAndClear("ERROR: BlockClipboard.saveMultiselection() ->  (cr.getSerializeBlock() == null), cr = {" + cr.ToString() + "}");
                return false;
              }
              multiSelectionPointsHeight_ += cr.Height;
              ++multiSelectionNumCommentRows_;
              sbList_.Add(srCr);
            }
          }

          Block blk = null;
          for (int col = colFirst; col <= colLast; ++col)
          {
            blk = Block.getBlock(row, col);
            if (blk == null)
            {
              // It must exist.
              showErrorAndClear("ERROR: BlockClipboard.saveMultiselection() -> getBlock(" + row.ToString() + ", " + col.ToString() + ") == null");
              continue;
            }

            // Only blocks flagged isMultiSelected_ are stored. pasteToBlock refuses a
            // multiselection whose list holds fewer entries than width times height.
            if (blk.isMultiSelected_)
            {
              SerializeBlock sr = blk.getSerializeBlock();
              if (sr == null)
              {
                showErrorAndClear("ERROR: BlockClipboard.saveMultiselection() ->  (blk.getSerializeBlock() == null), blk = {" + blk.ToString() + "}");
                return false;
              }
              sbList_.Add(sr);
            }
          }

          // Add the heights of the comments and selected blocks for the current row:
          if (blk != null)
            multiSelectionPointsHeight_ += blk.Height;
        }

        // Save dimensions.
        multiSelectionBlocksWidth_ = colLast - colFirst + 1;
        multiSelectionBlocksHeight_ = rowLast - rowFirst + 1;
        isMultiSelection_ = true;
        isEmpty_ = false;

        // The top-left block, or the comment row the cursor was on, is selected again. After the
        // lock is released, the multiselect cursor is moved to the bottom-right block, so the
        // on-screen selection again spans the saved rectangle.
        if (!multiSelectionTopCursorWasOnCommentRow_)
          topLeft.doSelect(true, true);
        else
          topCursorBlock.doSelect(true, true);
      }

      Block.setMulitiselectCursor(bottomRight);
      return true;
    }

    // Save all blocks between the given corners. The selection on the screen is not changed.
    public bool saveMultiSelection(BlockCursor multiSelectionCorner1, BlockCursor multiSelectionCorner2, Block cursorBlock = null)
    {
      // Unlike the overload above, this one takes no lock, ignores isMultiSelected_, and stores
      // every block in the rectangle. Corners must be valid and different.
      if (!Block.isBlockCursorValid(multiSelectionCorner1) || !Block.isBlockCursorValid(multiSelectionCorner2)
          || multiSelectionCorner1 == multiSelectionCorner2)
        return false;

      // Clear any previously savd blocks:
      Clear();

      bool cursorIsCommentRow = cursorBlock is CommentRow;
      if (cursorBlock != null && cursorIsCommentRow)
        multiSelectionTopCursorWasOnCommentRow_ = true;

      // Find the top-left block area and bottom-right block area:
      int rowFirst = Math.Min(multiSelectionCorner1.row, multiSelectionCorner2.row);
      int rowLast = Math.Max(multiSelectionCorner1.row, multiSelectionCorner2.row);
      int colFirst = Math.Min(multiSelectionCorner1.col, multiSelectionCorner2.col);
      int colLast = Math.Max(multiSelectionCorner1.col, multiSelectionCorner2.col);

      // Check for top-left and bottom-right block:
      Block topLeft = Block.getBlock(rowFirst, colFirst);
      if (topLeft == null)
      {
        showErrorAndClear("ERROR: BlockClipboard.saveMultiselection(..) -> getBlock(" + rowFirst.ToString() + ", " + colFirst.ToString() + ") == null");
        return false;
      }
      Block bottomRight = Block.getBlock(rowLast, colLast);
      if (bottomRight == null)
      {
        showErrorAndClear("ERROR: BlockClipboard.saveMultiselection(..) -> getBlock(" + rowLast.ToString() + ", " + colLast.ToString() + ") == null");
        return false;
      }

      row_ = rowFirst;
      col_ = colFirst;

      // Store comment rows and blocks on each row:
      for (int row = rowFirst; row <= rowLast; ++row)
      {
        System.Collections.Generic.List<CommentRow> crList = CommentRow.GetCommentRowsOnTheRowOrderByTop(row);
        foreach (CommentRow cr in crList)
        {
          // On the first row only the comment rows from the cursor comment row downwards are taken.
          if (row == rowFirst)
          {
            if (cursorBlock == null || !cursorIsCommentRow)
              break;
            if (cr.Top < cursorBlock.Top)
              continue;
          }

          SerializeBlock srCr = cr.getSerializeBlock();
          if (srCr == null)
          {
            showErrorAndClear("ERROR: BlockClipboard.saveMultiselection(..) ->  (cr.getSerializeBlock() == null), cr = {" + cr.ToString() + "}");
            return false;
          }
          multiSelectionPointsHeight_ += cr.Height;
          ++multiSelectionNumCommentRows_;
          sbList_.Add(srCr);
        }

        Block blk = null;
        for (int col = colFirst; col <= colLast; ++col)
        {
          blk = Block.getBlock(row, col);
          if (blk == null)
          {
            showErrorAndClear("ERROR: BlockClipboard.saveMultiselection(..) -> getBlock(" + row.ToString() + ", " + col.ToString() + ") == null");
            continue;
          }

          SerializeBlock sr = blk.getSerializeBlock();
          if (sr == null)
          {
            showErrorAndClear("ERROR: BlockClipboard.saveMultiselection(..) ->  (blk.getSerializeBlock() == null), blk = {" + blk.ToString() + "}");
            return false;
          }
          sbList_.Add(sr);
        }

        // As in the other overload, the last column's block supplies the row's height.
        if (blk != null)
          multiSelectionPointsHeight_ += blk.Height;
      }

      // Save dimensions.
      multiSelectionBlocksWidth_ = colLast - colFirst + 1;
      multiSelectionBlocksHeight_ = rowLast - rowFirst + 1;
      isMultiSelection_ = true;
      isEmpty_ = false;

      return true;
    }

    public bool pasteToSelectedBlock(bool inteligentLinesOnTheRight)
    {
      // Uses the currently selected block as the paste target; returns false when nothing is
      // selected.
      Block block = Block.getLastBlock();
      if (block == null)
        return false;

      return pasteToBlock(block, inteligentLinesOnTheRight);
    }

    /// <summary>
    /// Routes by clipboard kind and target. A comment-row clipboard inserts a new comment row. A
    /// complete-row multiselection inserts whole rows. A narrower multiselection overwrites a
    /// rectangle of cells. A block or multiblock chain is written downward from the target. A
    /// comment-row target only takes the first entry's comment text.
    /// </summary>
    public bool pasteToBlock(Block block, bool inteligentLinesOnTheRight, 
                             bool tryToAvoidSpread = false, bool doRefresh = true, bool forceOriginalCommentRowName = false, 
                             bool checkForMultiBlocks = true, // Check for multblocks before inserting data rows
                             bool doSelect = false
                            )
    {
      // Check data consistency.
      if (block == null && !IsCompleteRowInMultiSelection_)
        return false;

      if (!isEmpty_ && (sbList_.Count < 1 || sbList_[0] == null))
        return false;

      // Rejects a multiselection whose list holds fewer snapshots than cells in its rectangle.
      if (isMultiSelection_ && (multiSelectionBlocksWidth_ < 1 || multiSelectionBlocksHeight_ < 1 ||
                               multiSelectionBlocksWidth_ * multiSelectionBlocksHeight_ > sbList_.Count))
        return false;

      if (isEmpty_)
        return false;

      CommentRow cr = block as CommentRow;
      if (cr == null || IsCompleteRowInMultiSelection_)
      {
        if (isCommentRow_)
        {
          // The new comment row is created through the target block. The saved name is reused only
          // when forceOriginalCommentRowName is set. The selection moves to the new row if the
          // target was selected.
          cr = block.insertRowComment(sbList_[0].comment_ ?? "", forceOriginalCommentRowName ? sbList_[0].name_ : "", null);
          if (cr == null)
            return false;

          if (block.isSelected_)
            cr.doSelect(doRefresh, true);
          return true;
        }

        int blockRow = (block == null) ? Block.MAX_ROW : block.getRow();
        int blockCol = (block == null) ? 0 : block.getCol();

        // The pasted columns blockCol to blockCol + width - 1 must stay within columns 0 to 9.
        // Example: column 7 with width 4 gives 11 > 10, so the paste is refused.
        if (isMultiSelection_ && multiSelectionBlocksWidth_ != 10 && (blockCol + multiSelectionBlocksWidth_) > 10)
        {
          if (isMultiSelection_)
            MessageBox.Show(Resources.BlockClipboard_pasteToBlock_multiselectColMax, 
                            frmHelp.AssemblyProduct_ + String.Format(Resources.BlockClipboard_pasteToBlock_PasteBlocksWH, multiSelectionBlocksWidth_, multiSelectionBlocksHeight_), 
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);

          return false;
        }

        Block firstBlockChanged = null;
        Block lastBlockChanged = null;
        Block tmpBlock = null;

        int linesToAdd;
        int rowLastAffected;
        if (IsCompleteRowInMultiSelection_)
        {
          // Option 1: Check for and do work around for multiblocks.

          // Block instructions like KeepBlocks and JogBlocks may be in the middle of a multiblock.
          // In this case we will need to show some info.
          if (checkForMultiBlocks && block != null)
          {
            // A child block in any column of the target row means the row lies inside a
            // multiblock, and rows are not inserted there.
            for (int col = 0; col < 10; ++col) // If you get something like +#+#+#, there are blocks in between.
            {
              tmpBlock = Block.getBlock(blockRow, col);
              if (tmpBlock != null && tmpBlock.isChild())
              {
                MessageBox.Show(Resources.BlockClipboard_pasteToBlock_CanNotInsrtRowsInTheMiddleOfMultiblock, frmHelp.AssemblyProduct_ + String.Format(Resources.frmBase_action_paste_PastingWH, multiSelectionBlocksWidth_, multiSelectionBlocksHeight_), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
              }
            }
          }

          // Insert the selected block rows based on the clipboard:
          if (!Block.insertMultiSelectedRowsFromBlockClipboard(block, this, forceOriginalCommentRowName, true, doRefresh))
            return false;

          // Just check and fix.
          checkAndFixAfterInsertion(blockRow, blockRow + MultiSelectionBlocksHeight_ - 1, 0, 9, doRefresh, inteligentLinesOnTheRight);
          return true;
        }
        
        // A multiselection adds its height in rows; a block clipboard adds one row per saved chain
        // member, so 1 for a plain block.
        linesToAdd = (isMultiSelection_) ? multiSelectionBlocksHeight_ : sbList_.Count;

        // If new block is inserted in the middle of a multiblock we have to move it down to its start position.
        tmpBlock = block;
        int lastRowInMultiblock;
        // A multiblock saved from a row other than its parent's row is shifted so the parent lands
        // the same distance above the target. Example: offset -2 and target row 10 start writing
        // at row 8. The start is clamped to row 0.
        if (isMultiBlock_ && Int32.TryParse(sbList_[0].name_.Substring("block_".Length, 3), out lastRowInMultiblock) && sbList_.Count > 1 && row_ != lastRowInMultiblock)
        {
          blockRow += (lastRowInMultiblock - row_); // Block parent offset
          if (blockRow < 0)
            blockRow = 0;

          tmpBlock = Block.getBlock(blockRow, block.getCol());
        }

        // Now determine the last row that is affected after paste.
        // blockRow is now adjusted to original blockRow - current multiblock parent's offset in clipboard
        rowLastAffected = blockRow + linesToAdd;

        // Check for comment rows in the middle of a multiblock.
        if (isMultiBlock_ || (isMultiSelection_ && !IsCompleteRowInMultiSelection_))
        {
          // Rows after the first within the pasted range must have no comment rows. Otherwise the
          // multiblock or rectangle would be split, so the paste is refused.
          for (int r = blockRow + 1; r < blockRow + linesToAdd; ++r)
          {
            if (CommentRow.GetNumOfCommentRowsOnTheRow(r) > 0)
            {
              MessageBox.Show(String.Format(Resources.BlockClipboard_pasteToBlock_MutiSelectOrMultiblockInClipAndCommentInTargetArea, IsMultiSelection_ ? Resources.BlockClipboard_pasteToBlock_MultipleBlocks : Resources.BlockClipboard_pasteToBlock_Multiblock), frmHelp.AssemblyProduct_ + String.Format(Resources.frmBase_action_paste_PastingWH, IsMultiSelection_ ? multiSelectionBlocksWidth_ : 1, linesToAdd), MessageBoxButtons.OK, MessageBoxIcon.Warning);
              return false;
            }
          }
        }

        // Handle spread of overall output in the paste location.
        if ((!tryToAvoidSpread && rowLastAffected >= Block.MAX_ROW) || (tryToAvoidSpread && rowLastAffected > Block.MAX_ROW))
        {
          // Without tryToAvoidSpread, reaching Block.MAX_ROW already spreads and asks for ten
          // extra rows. With it, spreading starts only past MAX_ROW and asks for one extra row.
          // Example: start 95, 6 lines, no avoidance gives gap 111.
          int gap = blockRow + linesToAdd + (tryToAvoidSpread ? 1 : 10);

          Block.spread(Math.Min(gap, 200), true); // Prevent crash for gaps higher than 200. And when there are not enough free rows we spread too much. This is ok.
        }

        // If still the last row is out of Ladder bounds we can not paste because we can not overwrite any block's.
        if (rowLastAffected > Block.MAX_ROW)
        {
          MessageBox.Show(String.Format(Resources.BlockClipboard_pasteToBlock_CanNotMSorMB_ColMax, IsMultiSelection_ ? Resources.BlockClipboard_pasteToBlock_MultipleBlocks : Resources.BlockClipboard_pasteToBlock_Multiblock), frmHelp.AssemblyProduct_ + String.Format(Resources.frmBase_action_paste_PastingWH, isMultiSelection_ ? multiSelectionBlocksWidth_ : 1, linesToAdd), MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return false;
        }

        // At this point it should be save to deselect the selected block.
        Block.removeSlectionFromLastBlock(null, true, doRefresh);

        // crCnt is a single cursor through sbList_, consumed in the order the save produced. At
        // the start of each row, consecutive entries named "Comment..." become inserted comment
        // rows; the cells then consume the following entries.
        if (isMultiSelection_)
        {
          int rowLast = blockRow + multiSelectionBlocksHeight_ - 1;
          int colLast = blockCol + multiSelectionBlocksWidth_ - 1;
          int crCnt = 0;

          // Insert to new and copy block content:
          for (int row = blockRow; row <= rowLast; ++row)
          {
            tmpBlock = Block.getBlock(row, blockCol);
            if (tmpBlock == null)
              continue;

            while (crCnt < sbList_.Count  && (!string.IsNullOrEmpty(sbList_[crCnt].name_) && sbList_[crCnt].name_.IndexOf("Comment") == 0))
            {
              CommentRow newCr = tmpBlock.insertRowComment(sbList_[crCnt].comment_ ?? "", forceOriginalCommentRowName ? sbList_[crCnt].name_ : "", null);
              if (newCr != null && crCnt == 0 && multiSelectionTopCursorWasOnCommentRow_)
                firstBlockChanged = newCr;
              ++crCnt;
            }            

            for (int col = blockCol; col <= colLast; ++col)
            {
              // Writing stops once every snapshot is used; any remaining cells keep their old
              // content.
              if (crCnt >= sbList_.Count)
                break;

              tmpBlock = Block.getBlock(row, col);
              if (tmpBlock == null)
                continue;

              tmpBlock.setFromSB(sbList_[crCnt++]);
              tmpBlock.isSelected_ = false;

              // On the top and bottom pasted rows, the vertical links on the right are copied from
              // the neighbour outside the rectangle, so lines crossing its edge stay connected. At
              // the edge of the grid they are switched off.
              if (inteligentLinesOnTheRight)
              {
                if (row == blockRow)
                {
                  Block tmpR = Block.getBlock(row - 1, col);
                  if (tmpR != null)
                    tmpBlock.isRightUp_ = tmpR.isRightDown_;
                  else
                    tmpBlock.isRightUp_ = false;
                }
                if (row == rowLast)
                {
                  Block tmpR = Block.getBlock(row + 1, col);
                  if (tmpR != null)
                    tmpBlock.isRightDown_ = tmpR.isRightUp_;
                  else
                    tmpBlock.isRightDown_ = false;
                }
              }

              tmpBlock.drawRelayUnlinked();
              
              // Each cell's comment is rebuilt from its own pasted instruction, because a
              // multiselection can hold many instruction types. Invalid instructions keep the
              // copied comment.
              PLC_Instruction tmp = PLC_Instruction.GetNewInstruction(tmpBlock.StrIns_);
              if (tmp != null && tmp.Type_ != PLC_Instruction.InsType.invalid)
                tmpBlock.Comment_ = tmp.GetBlockComment(tmpBlock.Comment_);
              
              if (doRefresh)
                tmpBlock.Refresh();

              if (!multiSelectionTopCursorWasOnCommentRow_)
              {
                if (row == blockRow && col == blockCol)
                  firstBlockChanged = tmpBlock;
              }
              if (row == rowLast && col == colLast)
                lastBlockChanged = tmpBlock;

              // Multiblock parts cut off at the top or bottom edge of the rectangle are checked
              // and removed.
              if (row == blockRow)
                tmpBlock.checkForAndRemovePartsOfDamagedMultiblock(true, false, doRefresh);
              if (row == rowLast)
                tmpBlock.checkForAndRemovePartsOfDamagedMultiblock(false, false, doRefresh);
            }
          }

          // Do select:
          if (firstBlockChanged != null)
          {
            // Selecting the first changed block and moving the multiselect cursor to the last one
            // recreates the selection around the pasted area.
            firstBlockChanged.doSelect(doRefresh, true);
            Block.setMulitiselectCursor(lastBlockChanged);
          }
        }
        else
        {
          // Insert to new and copy block content:
          for (int r = 0; r < linesToAdd && tmpBlock != null; tmpBlock = tmpBlock.getNext(Bias.lower), ++r)
          {
            tmpBlock.setFromSB(sbList_[r]);
            tmpBlock.isSelected_ = block.isSelected_;

            if (inteligentLinesOnTheRight)
            {
              Block fb = Block.getBlock(tmpBlock.getRow() - 1, tmpBlock.getCol());
              if (fb != null)
                tmpBlock.isRightUp_ = fb.isRightDown_;

              fb = Block.getBlock(tmpBlock.getRow() + 1, tmpBlock.getCol());
              if (fb != null)
                tmpBlock.isRightDown_ = fb.isRightUp_;
            }

            tmpBlock.drawRelayUnlinked();

            // ins_ belongs to the saved parent, so every written block of the chain gets its
            // comment from the same instruction.
            if (ins_ != null)
              tmpBlock.Comment_ = ins_.GetBlockComment(tmpBlock.Comment_); // Updates Comment_ for pasted new block.

            if (doRefresh)
              tmpBlock.Refresh();
          }

          // After the loop, tmpBlock is the block below the last one written, or null, and it is
          // checked for a broken multiblock there.
          if (tmpBlock != null)
            tmpBlock.checkForAndRemovePartsOfDamagedMultiblock(false, true, doRefresh);

          // Get last block for final bezier drawing:
          tmpBlock = Block.getBlock(blockRow, block.getCol());
          if (tmpBlock == null)
            return false;
          tmpBlock.checkForAndRemovePartsOfDamagedMultiblock(true, false, doRefresh);
          if (doSelect)
            tmpBlock.doSelect(doRefresh, true);
        }
      }
      else // if (cr != null)
      {
        // SelectedBlock is a comment row.
        if (isEmpty_ || isMultiSelection_)
        {
          // A comment row target cannot take a multiselection. A block or comment-row clipboard
          // only gives its first entry's comment text.
          if (isMultiSelection_)
            MessageBox.Show(Resources.BlockClipboard_pasteToBlock_CanNotMS_CommentRow, frmHelp.AssemblyProduct_ + String.Format(Resources.BlockClipboard_pasteToBlock_PasteBlocksWH, multiSelectionBlocksWidth_, multiSelectionBlocksHeight_), MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return false;
        }
        
        cr.Comment_ = sbList_[0].comment_;
        if (doRefresh)
          cr.Refresh();
      }

      return true;
    }
    
    // This is only called when multiselection is comment row complete
    public void insertCommentRowOnTheBeginngOfTheMultiSelection(CommentRow cr)
    {
      // The row is prepended, so it is pasted before anything else. Its height is added to the
      // points height.
      if (cr == null)
        return;

      SerializeBlock srCr = cr.getSerializeBlock();
      if (srCr == null)
        return;

      sbList_.Insert(0, srCr);
      multiSelectionPointsHeight_ += cr.Height;
    }

    /// <summary>
    /// The list object is kept and emptied, so references obtained through SbList_ see it empty
    /// too.
    /// </summary>
    public void Clear()
    {
      isEmpty_ = true;
      sbList_.Clear();

      // Common:
      isCommentRow_ = false;
      ins_ = null;
      row_ = -1;
      col_ = -1;

      // Multiblock stuff:
      isMultiBlock_ = false;
      idx_mbChild0_ = -1;
      idx_mbChild1_ = -1;

      // Multi selection:
      isMultiSelection_ = false;
      multiSelectionBlocksWidth_ = 0;
      multiSelectionBlocksHeight_ = 0;
      multiSelectionPointsHeight_ = 0;
      multiSelectionNumCommentRows_ = 0;
      multiSelectionTopCursorWasOnCommentRow_ = false;
    }

    /// <summary>
    /// Strings and the instruction string array are copied element by element, and links through
    /// the LinkedBlock copy constructor. Changes to either clipboard's snapshots then do not reach
    /// the other.
    /// </summary>
    public BlockClipboard DeepCopy()
    {
      BlockClipboard bc = new BlockClipboard();
      bc.isEmpty_ = isEmpty_;
      bc.isCommentRow_ = isCommentRow_;
      bc.ins_ = new PLC_Instruction(ins_);
      bc.row_ = row_;
      bc.col_ = col_;
      bc.isMultiBlock_ = isMultiBlock_;
      bc.idx_mbChild0_ = idx_mbChild0_;
      bc.idx_mbChild1_ = idx_mbChild1_;
      bc.sbList_ = sbList_.ConvertAll(sb =>
      {
        if (sb == null)
          return (SerializeBlock)null;

        SerializeBlock newSb = new SerializeBlock();
        newSb.comment_ = (sb.comment_ == null) ? null : String.Copy(sb.comment_);

        if (sb.strIns_ == null)
          newSb.strIns_ = null;
        else
        {
          newSb.strIns_ = new string[sb.strIns_.Length];
          for (int i = 0; i < sb.strIns_.Length; ++i)
            newSb.strIns_[i] = (sb.strIns_[i] == null) ? null : String.Copy(sb.strIns_[i]);
        }

        newSb.linked_ = (sb.linked_ == null) ? null : new LinkedBlock(sb.linked_);
        newSb.isRightDown_ = sb.isRightDown_;
        newSb.isRightUp_ = sb.isRightUp_;
        newSb.isHorizon_ = sb.isHorizon_;
        newSb.name_ = (sb.name_ == null) ? null : String.Copy(sb.name_);

        return newSb;
      }
                                                             );
      bc.isMultiSelection_ = isMultiSelection_;
      bc.multiSelectionBlocksWidth_ = multiSelectionBlocksWidth_;
      bc.multiSelectionBlocksHeight_ = multiSelectionBlocksHeight_;
      bc.multiSelectionPointsHeight_ = multiSelectionPointsHeight_;
      bc.multiSelectionNumCommentRows_ = multiSelectionNumCommentRows_;
      bc.multiSelectionTopCursorWasOnCommentRow_ = multiSelectionTopCursorWasOnCommentRow_;
      
      return bc;
    }

    /// <summary>
    /// Builds a multi-line dump of every field and snapshot for diagnostics. The multiblock offset
    /// is read through its getter, so it shows 0 when it does not apply.
    /// </summary>
    public override string ToString()
    {
      string str = "row_ = " + row_.ToString() + ", ";
      str += "col_ = " + col_.ToString() + ", ";
      str += "isEmpty_ = " + isEmpty_.ToString() + ", ";
      str += "isCommentRow_ = " + isCommentRow_.ToString() + ", ";

      str += "NumOfSavedBlocks_ = " + NumOfSavedBlocks_.ToString() + ", ";
      str += "ins_ = " + ((ins_ != null) ? (ins_.Type_ != PLC_Instruction.InsType.invalid) ? ins_.ToString() : "invalid" : "null") + ", ";

      str += Environment.NewLine + "    isMultiBlock_ = " + isMultiBlock_.ToString() + ", ";
      str += "parentOffsetOfMultiblock_ = " + parentOffsetOfMultiBlock_.ToString() + ", ";
      str += "idx_mbChild0_ = " + idx_mbChild0_.ToString() + ", ";
      str += "idx_mbChild1_ = " + idx_mbChild1_.ToString() + ", ";

      str += Environment.NewLine + "    isMultiSelection_ = " + isMultiSelection_.ToString() + ", ";
      str += "multiSelectionBlocksWidth_ = " + multiSelectionBlocksWidth_.ToString() + ", ";
      str += "multiSelectionBlocksHeight_ = " + multiSelectionBlocksHeight_.ToString() + ", ";
      str += "multiSelectionPointsHeight_ = " + multiSelectionPointsHeight_.ToString() + ", ";
      str += "multiSelectionNumCommentRows_ = " + multiSelectionNumCommentRows_.ToString() + ", ";
      str += "multiSelectionCursorIsComment_ = " + multiSelectionTopCursorWasOnCommentRow_.ToString() + ", ";

      str += Environment.NewLine + "    sbList_ = ";
      if (sbList_ == null)
        str += "null";
      else
      {
        str += "{";
        bool first = true;
        foreach (SerializeBlock sb in sbList_)
        {
          if (!first)
            str += ", " + Environment.NewLine + "               ";
          str += (sb == null) ? "null" : "{" + sb.ToString() + "}";
          first = false;
        }
        str += "}";
      }

      return str;
    }

    private void showErrorAndClear(string msg)
    {
      Clear();
    }

    /// <summary>
    /// Visits only the first and last rows of the range, not the rows between them: row jumps from
    /// rowFirst straight to rowLast. Example: rows 4 to 7 visit 4 then 7, while a single-row range
    /// is visited once. On those rows, right-side links are matched to the outside neighbours and
    /// broken multiblock parts are removed.
    /// </summary>
    private static void checkAndFixAfterInsertion(int rowFirst, int rowLast, int colFirst, int colLast, bool doRefresh, bool checkLinesOnTheRight)
    {
      for (int row = rowFirst; ; )
      {
        for (int col = colFirst; col <= colLast; ++col)
        {
          Block blk = Block.getBlock(row, col);
          if (blk == null)
            continue;

          if (checkLinesOnTheRight)
          {
            if (row == rowFirst)
            {
              Block blkR = Block.getBlock(row - 1, col);
              if (blkR != null)
                blk.isRightUp_ = blkR.isRightDown_;
            }
            if (row == rowLast)
            {
              Block blkR = Block.getBlock(row + 1, col);
              if (blkR != null)
                blk.isRightDown_ = blkR.isRightUp_;
            }
          }
          if (row == rowFirst)
            blk.checkForAndRemovePartsOfDamagedMultiblock(true, false, doRefresh);
          if (row == rowLast)
            blk.checkForAndRemovePartsOfDamagedMultiblock(false, false, doRefresh);
        }
        if (row == rowFirst)
        {
          if (rowFirst >= rowLast)
            break;
          row = rowLast;
        }
        else if (row == rowLast)
          break;
      }
    }
  }
}
