/*
 * Holds an optional Block reference and reports its Row_ and BlockRow_ values, returning -1 for
 * each when no block is assigned.
 */
namespace ElnoNex
{
    class FirstENDConnector
    {
        private Block blk_;
        public Block FirstEND
        {
            get { return blk_; }
            set { blk_ = value; }
        }
        public int FirstENDRungIdx
        {
            get { return blk_ != null ? blk_.Row_ : -1; }
        }
        public int FirstENDBlockRungIdx
        {
            get { return blk_ != null ? blk_.BlockRow_ : -1; }
        }

        public bool IsValid { get { return (blk_ != null && blk_.Row_ >= 0); } }
        /// <summary>
        /// Negation of IsValid: a null block and a negative Row_ both count.
        /// </summary>
        public bool IsNotValid { get { return (blk_ == null || blk_.Row_ < 0); } }
    }
}
