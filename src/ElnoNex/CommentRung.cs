/*
 * Represents a rung that holds free text, and converts it to and from bytes using the same
 * first-byte type/selection scheme as block rungs, with type code 1. NumberOfLines, inherited from
 * DynamicHeightRung, is recalculated from the text in the constructor and in the Text_ setter. A
 * null text doubles as the dead state, so emptying the rung also kills it.
 */
using static ElnoNex.Ladder;
using System;
using System.Collections.Generic;
using System.Text;
using UTILS;

namespace ElnoNex {
    public class CommentRung : DynamicHeightRung {
        protected CommentRung() {
            rungType_ = RungType.COMMENT;
        }
        public CommentRung(int allRungs_idx, int CommentRungs_idx, string comment=null) {
            rungType_ = RungType.COMMENT;
            row_ = allRungs_idx;
            commentRow_ = CommentRungs_idx;
            this.text_ = comment;
            // Line count is derived from the text right away, so a rung built without text reports
            // 0 lines.
            NumberOfLines = Text_ == null ? 0 : Utils.NumberOfLines(Text_);
        }
        /// <summary>
        /// Liveness depends only on the text; DoEmpty and PrepareToDie both null it, so either
        /// makes the rung dead.
        /// </summary>
        public override bool IsDead {
            get { return text_ == null; }
        }
        public override void PrepareToDie() {
            text_ = null;
        }
        /// <summary>
        /// Layout is the type byte, a 4-byte size (17 as a placeholder), the row, the comment-row
        /// index, then the string in Utils.AddString's encoding; the final length is put at offset
        /// 1.
        /// </summary>
        public override List<byte> ToBin() {
            if (rungType_ != RungType.COMMENT) { return null; }
            List<byte> bin = new List<byte>(255);
            byte firstByte = (byte)(((int)rungType_ << 2) | (selected_ ? 1 : 0));
            bin.Add(firstByte);
            Utils.AddInt(bin, 17); //size
            Utils.AddInt(bin, row_);
            Utils.AddInt(bin, commentRow_);
            Utils.AddString(bin, text_);
            if (!Utils.InsertInt(bin, bin.Count, 1)) { return null; }
            return bin;
        }
        public static CommentRung NewFromBin(List<byte> binData, ref int index) {
            // Requires at least 17 bytes from index, enough for the 13 fixed header bytes plus
            // part of the string encoding.
            if (binData == null || index < 0 || binData.Count <= index + 16) { return null; }
            int typeInt = binData[index] >> 2;
            if (typeInt != 1) { return null; }
            bool sel = ((binData[index] & 0x1) == 1);
            if (!Utils.GetInt(binData, out int size, index + 1)) { return null; }
            if (size < 15 || binData.Count < index + size) { return null; }

            if (!Utils.GetInt(binData, out int rRow, index + 1 + 4)) { return null; }
            if (!Utils.GetInt(binData, out int commentRRow, index + 1 + 8)) { return null; }
            // As with block rungs, a comment-row index above the overall row index is rejected.
            if (commentRRow > rRow) { return null; }
            
            string text;
            // The string begins after the 13 fixed bytes; GetString advances str_idx past it, and
            // that becomes the caller's new index.
            int str_idx = index + 1 + 12;
            if (!Utils.GetString(binData, out text, ref str_idx)) { return null; }
            //--------------------now create the rung and return it
            CommentRung ret = new CommentRung(rRow, commentRRow, text);
            if (ret == null) { return null; }
            ret.selected_ = sel;
            index = str_idx;
            return ret;
        }
        /// <summary>
        /// Whole-buffer variant: decoding must consume every byte or the result is null.
        /// </summary>
        public static CommentRung NewFromBin(List<byte> binData) {
            if (binData == null || binData.Count < 1) { return null; }
            int idx = 0;
            CommentRung ret = NewFromBin(binData, ref idx);
            if (ret == null) { return null; }
            if (idx != binData.Count) { return null; }
            return ret;
        }


        private string text_;
        /// <summary>
        /// Position counted among comment rungs only, separate from row_; the decoder rejects
        /// values above row_.
        /// </summary>
        private int commentRow_ = -1; //only informational, do not change it unless you really know what you are doing
        

        public int CommentRow_ {
            get { return commentRow_; }
            set { commentRow_ = value; }
        }
        public string Text_ {
            get { return text_; }
            // Setting null also sets the line count to 0 and makes the rung dead.
            set { text_ = value; NumberOfLines = Text_ == null ? 0 : Utils.NumberOfLines(Text_); }
        }
        public override void DoEmpty() {
            text_ = null;
        }
        public override string ToString() {
            // Example: an unselected rung with commentRow_ 4 and text "start" prints CR-004
            // {"start"}.
            return string.Format("CR{0}{1:D3} {{\"{2}\"}}", selected_?'#':'-', commentRow_, text_);
        }
    }
}
