/*
 * Abstract base for ladder rows, holding the selection flag, the overall row index and the rung
 * type. Its static NewFromBin reads the type code from the upper bits of the first byte and
 * dispatches to the BlockRung or CommentRung decoder. Base defaults are conservative: a plain Rung
 * reports itself dead and never default until a subclass overrides these.
 */
using static ElnoNex.Ladder;
using static ElnoNex.Block;
using System;
using System.Collections.Generic;
using System.Linq;
using UTILS;

namespace ElnoNex {
    public abstract class Rung : ICanPrepareToDie, ICanBeSelected, ICanDoBin {
        /// <summary>
        /// BLOCK is 0 and COMMENT is 1, matching the codes stored in the upper bits of each
        /// serialized rung's first byte; TYPE_MAX_NOT_A_TYPE is an alias of invalid.
        /// </summary>
        public enum RungType { BLOCK, COMMENT, invalid, TYPE_MAX_NOT_A_TYPE = invalid }
        protected bool selected_;
        /// <summary>
        /// Index among all rungs; subclass decoders check their own per-kind index against it.
        /// </summary>
        protected int row_ = -1; //only informational, do not change it unless you really know what you are doing
        protected RungType rungType_ = RungType.invalid;

        protected Rung() { }

        /// <summary>
        /// Defaults to dead so that a type not overriding this is treated as unusable.
        /// </summary>
        public virtual bool IsDead {
            get { return true; } //used for situations like "what if I grabbed a reference to this object, but then it was actually deleted?" 
        }
        public virtual void PrepareToDie() { }
        /// <summary>
        /// Dispatches on the stored type to the matching subclass; any other type yields null.
        /// </summary>
        public virtual List<byte> ToBin() {
            if (rungType_ == RungType.BLOCK) {
                BlockRung rth = this as BlockRung;
                if (rth == null) { return null; }
                return rth.ToBin();
            } else if (rungType_ == RungType.COMMENT) {
                CommentRung rth = this as CommentRung;
                if (rth == null) { return null; }
                return rth.ToBin();
            }
            return null;
        }
        public BinDataType GetBinDataType() {
            return BinDataType.RUNG;
        }
        public static Rung NewFromBin(List<byte> binData, ref int index) {
            // Only a minimal length is checked here; each subclass decoder applies its own
            // stricter header and size checks.
            if (binData == null || index < 0 || binData.Count <= index + 10) { return null; }
            int typeInt = binData[index] >> 2;
            // Only codes 0 and 1 are decodable; the invalid code 2 and anything higher are
            // rejected.
            if (typeInt < 0 || typeInt >= 2) { return null; }
            RungType rungType = (RungType)typeInt;
            if (rungType == RungType.BLOCK) {
                return BlockRung.NewFromBin(binData, ref index);
            } else if (rungType == RungType.COMMENT) {
                return CommentRung.NewFromBin(binData, ref index);
            }
            return null;
        }
        /// <summary>
        /// Whole-buffer variant: the data must decode to exactly one rung with no trailing bytes.
        /// </summary>
        public static Rung NewFromBin(List<byte> binData) {
            if (binData == null || binData.Count < 1) { return null; }
            int idx = 0;
            Rung ret = NewFromBin(binData, ref idx);
            if (ret == null) { return null; }
            if (idx != binData.Count) { return null; }
            return ret;
        }

        public virtual bool IsSelected {
            get { return selected_; }
            // Routes through the virtual Select and Deselect so subclass overrides run when the
            // flag is set.
            set { if (value) { Select(); } else { Deselect(); } }
        }
        public virtual void Select() {
            selected_ = true;
        }
        public virtual void Deselect() {
            selected_ = false;
        }
        public int Row_ {
            get { return row_; }
            internal set { row_ = value; }
        }
        public RungType RungType_ {
            get { return rungType_; }
        }
        /// <summary>
        /// Base rungs are never default; BlockRung overrides this to check its blocks.
        /// </summary>
        public virtual bool IsDefault_ {
            get { return false; }
        }
        public virtual void DoEmpty() { }
    }
}
