/*
 * A row-number label at the left of the ladder panel that also starts row selection from the
 * mouse. Each label is named "rowNum" plus its number, so getRowNumber and rowShift depend on the
 * name tracking num_. The static frm_ must be set through init before any label is looked up or
 * clicked, because lookups, the context menu and drag handling all go through it. A press arms
 * leftOrRightMouseButtonPressed, moving while armed extends the selection to the row under the
 * cursor, and a release disarms it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ElnoNex
{
    public class RowNumber : PictureBox
    {
        public const string HEAD_ROWNUM = "rowNum";
        protected int num_;
        private bool leftOrRightMouseButtonPressed = false;
        /// <summary>
        /// Shared by every label and set once through init.
        /// </summary>
        private static frmBase frm_;
        /// <summary>
        /// 
        /// </summary>
        /// <param name="num"></param>
        /// <param name="top"></param>
        public RowNumber(int num, int top)
        {
            newInit(num, top);
            Size = new Size(Block.SIDE, Block.SIDE);
            Paint += new PaintEventHandler(pic_Paint);
            MouseDown += new MouseEventHandler(rowNumber_MouseDown);
            MouseUp += new MouseEventHandler(rowNumber_MouseUp);
            MouseMove += new MouseEventHandler(rowNumber_MouseMove);
        }
        /// <summary>
        /// Starts hidden and disabled; newInit later gives it a number and a position and shows it.
        /// </summary>
        public RowNumber()
        {
            Enabled = false;
            Visible = false;
            Size = new Size(Block.SIDE, Block.SIDE);
            Paint += new PaintEventHandler(pic_Paint);
            MouseDown += new MouseEventHandler(rowNumber_MouseDown);
            MouseUp += new MouseEventHandler(rowNumber_MouseUp);
            MouseMove += new MouseEventHandler(rowNumber_MouseMove);
        }
        public static void init(frmBase frm)
        {
            frm_ = frm;
        }
        public static RowNumber getRowNumber(int rowNumber)
        {
            return (RowNumber)frm_.getPanel().Controls[HEAD_ROWNUM + rowNumber.ToString()];
        }
        public void newInit(int num, int top)
        {
            num_ = num;
            Name = HEAD_ROWNUM + num_.ToString();
            // Only Location is set here; the size comes from the constructors and stays a
            // Block.SIDE square.
            Location = new Point(0, top);
            Enabled = true;
            Visible = true;
        }
        public void rowShift(int offset)
        {
            num_ += offset;
            // Renaming keeps getRowNumber finding this label under its new number.
            Name = HEAD_ROWNUM + num_.ToString();
        }

        private void rowNumber_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)//left mouse button
            {
                Block.doSelectRow(num_);
                leftOrRightMouseButtonPressed = true;
            }
            else if (e.Button == MouseButtons.Right)//right mouse button
            {
                //Blockとは動作が異なる。
                //マルチ選択中でなければ対象の行を選択する。
                if (!Block.isMultiSelection_)
                {
                    leftOrRightMouseButtonPressed = true;
                    Block.doSelectRow(num_);
                }
            }
        }
        private void rowNumber_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)//left mouse button
            {
                leftOrRightMouseButtonPressed = false;
            }
            else if (e.Button == MouseButtons.Right)//right mouse button
            {
                // A right release opens the form's context menu at the cursor, converted to screen
                // coordinates, whether or not the press selected the row.
                leftOrRightMouseButtonPressed = false;
                Point ps = PointToScreen(e.Location);
                frm_.contextMenuStrip.Show(ps);
            }
        }
        private void rowNumber_MouseMove(object sender, MouseEventArgs e)
        {
            //行番号上でボタンを押したままドラッグするとマルチ選択にする。
            if (!leftOrRightMouseButtonPressed)
            {
                return;
            }
            // Scans every panel control for the Block or label under the cursor, converting
            // through screen coordinates. Each hit scrolls into view and extends the selection.
            foreach (Control element in frm_.getPanel().Controls)
            {
                int rowNumber = -1;
                Block block = element as Block;
                if (block != null)
                {
                    //ClientRectangleはAutoScrollで動かない。RectangleはAutoScrolで座標が動くためPanelの座標系ではないので暫定措置
                    if (block.ClientRectangle.Contains(block.PointToClient(PointToScreen(e.Location))))
                    {
                        rowNumber = block.getRow();
                        frm_.getPanel().ScrollControlIntoView(element);
                    }
                }
                else
                {
                    RowNumber rowNum = element as RowNumber;
                    if (rowNum != null)
                    {
                        if (rowNum.ClientRectangle.Contains(rowNum.PointToClient(PointToScreen(e.Location))))
                        {
                            rowNumber = rowNum.num_;
                            frm_.getPanel().ScrollControlIntoView(element);
                        }
                    }
                }
                if (rowNumber >= 0)
                {
                    // The multi-selection cursor goes on column 9, the last of a full row, so the
                    // selection reaches the row's right edge. The scan stops if that row has no
                    // Block there.
                    block = Block.getBlock(rowNumber, 9);
                    if (block == null)
                    {
                        break;
                    }
                    Block.setMulitiselectCursor(block);
                }
            }
        }


        public void pic_Paint(object sender, PaintEventArgs e)
        {
            // Formats the number as three digits, so row 7 shows "007". The text starts half a
            // SIDE in from the top-left corner.
            e.Graphics.DrawString(num_.ToString("000"), Block.blockFont_, Block.blockBlackBrush_, Block.SIDE >> 1, Block.SIDE >> 1);
        }
    }
}
