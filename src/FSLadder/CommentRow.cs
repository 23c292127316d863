/*
 * Shows a one-line comment strip attached to a ladder row and keeps a static registry that maps
 * each comment's number to its row. Each comment is a control named "Comment" plus its number, so
 * the static helpers find a comment by looking that name up in the form's panel. newInit names the
 * control and records its row. rowShift moves the registry entry and row_ together, and getRow
 * reads the row back from a control's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace ElnoNex
{
    /// <summary>
    /// 行に付けるコメントを表示するBlock
    /// </summary>
    public class CommentRow : Block
    {
        /// <summary>
        /// The key is the number embedded in the control name and the value is the row it belongs
        /// to. The dictionary is shared by all instances.
        /// </summary>
        static public Dictionary<int, int> cntRow_ = new Dictionary<int, int>();
        public const string HEAD_COMM = "Comment";
        public const int MAX_COMMENT_ROW_LIMIT = 400;
        static public int LEFT = LEFT_MARGINE;
        static public int HEIGHT = SIDE/3;
        static public int WIDTH = 10 * SIDE;
        private int cnt_;
        public CommentRow(int top, string com, int row, string name = "")
        {
            newInit(top, com, row, name);
            drawMethod_ = getDefaultComment();
        }
        public CommentRow()
        {
            this.Left = LEFT; this.Height = HEIGHT; this.Width = WIDTH;
            drawMethod_ = getDefaultComment();
        }
        /// <summary>
        /// Block.SIDEに合わせて寸法を計算し直す
        /// </summary>
        static public void newBlockSIDE()
        {
            // The static sizes are set once when the type is initialised, so this must run after
            // SIDE changes or later comments keep the old size. Existing controls are not resized
            // here.
            LEFT = LEFT_MARGINE;
            HEIGHT = SIDE / 3;
            WIDTH = 10 * SIDE;
        }

        /// <summary>
        /// Returns the comment numbers on the given row, ordered by Top. As a side effect, numbers
        /// whose control is no longer on the panel are removed from cntRow_. The comments on one
        /// row need distinct Top values, because SortedDictionary.Add throws on a repeated key.
        /// </summary>
        static public int[] rowCntTopAscend(int row)
        {
            var dic = cntRow_.Where(p => p.Value == row).ToDictionary(p => p.Key, p => p.Value);
            var keys = dic.Keys.ToArray<int>();
            if (keys.Length == 0) return new int[0];

            //topで昇順ソートする
            SortedDictionary<int, int> topCnt = new SortedDictionary<int, int>();
            for (int i = 0; i < keys.Length; i++)
            {
                CommentRow c = getCommentRow(keys[i]);
                if (c != null)
                {
                    topCnt.Add(c.Top, keys[i]);
                }
                else
                {
                    cntRow_.Remove(keys[i]);
                }
            }
            int index = 0;
            // Shrinks the array to the surviving comments before refilling it in Top order.
            Array.Resize<int>(ref keys, topCnt.Count);
            foreach (var p in topCnt)
            {
                keys[index++] = p.Value;
            }
            return keys;
        }
        public static int getRow(string name)
        {
            // Parses the digits after the prefix, so "Comment12" reads entry 12. A name without a
            // numeric suffix throws FormatException, and an unregistered number throws
            // KeyNotFoundException.
            int cnt = int.Parse(name.Substring(HEAD_COMM.Length));
            return cntRow_[cnt];
        }
        public static CommentRow getCommentRow(int cnt)
        {
            // The name indexer returns null when no control has that name, and the cast throws if
            // a control of another type uses the name.
            return (CommentRow)frm_.getPanel().Controls[HEAD_COMM + cnt.ToString()];
        }
        public static int GetNumOfCommentRowsOnTheRow(int row)
        {
            return cntRow_.Where(x => x.Value == row).Count();
        }

        public static List<CommentRow> GetCommentRowsOnTheRowOrderByTop(int row)
        {
            List<CommentRow> commentRowsOnTheRow = new List<CommentRow>();

            // Unlike rowCntTopAscend, this leaves stale registry entries in place. Entries without
            // a control sort first with a null Top and are then skipped.
            foreach (var pair in cntRow_.Where(x => x.Value == row).OrderBy(x => getCommentRow(x.Key)?.Top ))
            {
                CommentRow commentRow = getCommentRow(pair.Key);
                if (commentRow != null)
                {
                    commentRowsOnTheRow.Add(commentRow);
                }
            }
            return commentRowsOnTheRow;
        }

        public void newInit(int top, string com, int row, string name = "")
        {
            comment_ = com;
            this.Top = top;
            this.Left = LEFT;
            this.Height = HEIGHT;
            this.Width = WIDTH;
            // Sets Name, row_ and the registry entry that getRow and getCommentRow rely on.
            setNameAndMakeRecordIn_cntRow_(row, name);
            this.Enabled = true;
            this.Visible = true;
        }
        /// <summary>
        /// コメントを差し替えて選択する。
        /// </summary>
        /// <param name="str"></param>
        public void replaceRowComment(string str)
        {
            comment_ = str;
            doSelect(true, true);
        }
        public PaintEvent getDefaultComment()
        {
            return (e) =>
            {
                setPenType(Line.dash);
                e.Graphics.DrawLines(pen_, Funx.horizonP(Bias.lower, WIDTH, HEIGHT, pen_.Width));
                setPenType(Line.bold);
                e.Graphics.DrawLines(pen_, Funx.verticalP(Bias.left, 0, HEIGHT));
                e.Graphics.DrawLines(pen_, Funx.verticalP(Bias.right, WIDTH, HEIGHT));
                // The text is inset by a quarter of HEIGHT on both axes: if SIDE were 60, HEIGHT
                // is 20 and the inset is 5 pixels.
                e.Graphics.DrawString(comment_, blockFont_, blockBlackBrush_, HEIGHT >> 2, HEIGHT >> 2);
            };
        }
        public int getCnt() { return cnt_; }
        /// <summary>
        /// Call this when the control is discarded so the registry drops its number; removing an
        /// absent key does nothing.
        /// </summary>
        public void RemoveFromCntRowDictionary() { cntRow_.Remove(cnt_); }
        /// <summary>
        /// Nameを"Comment" + 番号に設定し、cntRow_に行を記録する。
        /// </summary>
        private void setNameAndMakeRecordIn_cntRow_(int row, string name)
        {
            row_ = row;
            col_ = 0;
            cnt_ = -1;
            if (string.IsNullOrEmpty(name))
            {
                // A new number is one past the largest in use, not the first gap: with keys {0, 3}
                // the next comment is Comment4.
                cnt_ = ( cntRow_.Keys.Count < 1) ? 0 : (cntRow_.Keys.Max() + 1);
                Name = (HEAD_COMM + cnt_.ToString());
                cntRow_.Add(cnt_, row);
            }
            else
            {
                // A given name is reused only if it starts with the prefix and ends in an integer.
                // Otherwise the name is kept as it is with no registry entry, and cnt_ stays -1
                // when the prefix is missing or becomes 0 when the suffix does not parse.
                if (name.IndexOf(HEAD_COMM) == 0 && int.TryParse(name.Substring(HEAD_COMM.Length), out cnt_))
                {
                    //cnt_はTryParseの呼び出しによって代入されている。
                    if (cntRow_.ContainsKey(cnt_))
                    {
                        if (cntRow_[cnt_] != row)
                        {
                            // If the number is already recorded for another row, an existing
                            // control with this name counts as a clash. This control then gets a
                            // unique "ERR" name and is left out of the registry.
                            foreach (Control c in frm_.getPanel().Controls)
                            {
                                CommentRow comment = c as CommentRow;
                                if (comment != null)
                                {
                                    if (comment.Name == name)
                                    {
                                        this.Name = name + "ERR" + Environment.TickCount.ToString();
                                        return;
                                    }
                                }
                            }
                            cntRow_[cnt_] = row;    //名前が重複しないことが保証されているので。
                        }
                    }
                    else
                    {
                        cntRow_.Add(cnt_, row);
                    }
                }
                Name = name;
            }
        }
        public override SerializeBlock getSerializeBlock()
        {
            SerializeBlock sb = new SerializeBlock();
            // Only the text and the name are copied; no position is stored in this block.
            sb.comment_ = (comment_ == null) ? null : string.Copy(comment_);
            sb.name_ = (Name == null) ? null : string.Copy(Name);
            return sb;
        }
        protected override void rowShift(int rowShift)
        {
            // Shifts the registry entry and row_ by the same amount so that getRow(Name) and row_
            // keep agreeing.
            cntRow_[cnt_] += rowShift;
            row_ += rowShift;
        }

        public override int GetHashCode() { return cnt_; }
        public override string ToString()
        {
            // getRow(Name) throws if this control's name is not a registered Comment number.
            return Name + " = { cnt_ = " + cnt_.ToString() +
                       ", \"" + comment_ + "\"" +
                       ", getRow(Name) = " + getRow(Name).ToString() +
                       ", row_ = " + row_.ToString() +
                       ", col_ = " + col_.ToString() +
                       ", top = " + this.Top.ToString() +
                       "}" + ", cntRow_.Count = " + cntRow_.Count.ToString();
        }
    }
}
