/*
 * Describes positions and selections in a multi-row text. TextPosition is a row and character
 * index pair, ordered by row first and then by character; a negative index marks an invalid
 * position. TextSelectionIndexes holds a selection both as caret and selection-cursor positions
 * and as a normalized span. The span is a row range from the earlier row to the later one, the
 * first selected character on the first row, and the inclusive last selected character on the last
 * row. Each constructor derives one form from the other, and IsCharSelected tests characters
 * against the span.
 */
namespace UTILS
{
    using System;

    public struct TextPosition : IComparable
    {
        public TextPosition(int rowIndex, int charIndex) 
        {
            rowIdx_ = rowIndex;
            charIdx_ = charIndex;
        }
        /// <summary>
        /// Returns a new position with the row replaced; no member changes an existing
        /// TextPosition.
        /// </summary>
        public TextPosition NewRowIndex(int rowIndex)
        {
            return new TextPosition(rowIndex, charIdx_);
        }
        public TextPosition NewCharIndex(int charIndex)
        {
            return new TextPosition(rowIdx_, charIndex);
        }
        /// <summary>
        /// IsNotValid is true for this value, as for any position with a negative index.
        /// </summary>
        public static TextPosition Invalid { get { return new TextPosition(-1, -1); } }

        // IComparable
        public int CompareTo(object obj)
        {
            // A null object sorts before any position; a boxed value of another type throws
            // ArgumentException.
            if (null == obj)
            {
                return 1;
            }
            if (obj.GetType() != typeof(TextPosition))
            {
                throw new System.ArgumentException("Object is not a TextPosition");
            }
            return CompareTo((TextPosition)obj);
        }
        /// <summary>
        /// Rows decide first and characters only break ties: (1, 50) sorts before (2, 0).
        /// </summary>
        public int CompareTo(TextPosition tp)
        {
            if (rowIdx_ < tp.rowIdx_)
            {
                return -1;
            }
            else if (rowIdx_ > tp.rowIdx_)
            {
                return 1;
            }
            // else if rowIdx_ == tp.rowIdx_
            if (charIdx_ < tp.charIdx_)
            {
                return -1;
            }
            else if (charIdx_ > tp.charIdx_)
            {
                return 1;
            }
            return 0; // if rowIdx_ == tp.rowIdx_ && charIdx_ == tp.charIdx_
        }

        // ACCESSORS
        public int RowIdx { get { return rowIdx_; } }
        public int CharIdx { get { return charIdx_; } }
        public bool IsNotValid { get { return (rowIdx_ < 0) || (charIdx_ < 0); } }

        // REPLACED METHODS
        public override string ToString()
        {
            return string.Format("[R{0}, Ch{1}]", rowIdx_, charIdx_);
        }
        public override bool Equals(object obj)
        {
            if (null == obj || this.GetType() != obj.GetType())
            {
                return false;
            }
            return Equals((TextPosition)obj);
        }
        public bool Equals(TextPosition tp)
        {
            return (rowIdx_ == tp.rowIdx_) && (charIdx_ == tp.charIdx_);
        }
        public override int GetHashCode()
        {
            // Row times 10007 plus character; positions that are equal under Equals always hash
            // the same.
            return rowIdx_ * 10007 + charIdx_;
        }

        // OPERATORS
        public static bool operator <(TextPosition tpLeft, TextPosition tpRight)
        {
            if (tpLeft.rowIdx_ < tpRight.rowIdx_)
            {
                return true;
            }
            else if ((tpLeft.rowIdx_ == tpRight.rowIdx_) && (tpLeft.charIdx_ < tpRight.charIdx_))
            {
                return true;
            }
            return false;
        }
        public static bool operator >(TextPosition tpLeft, TextPosition tpRight)
        {
            if (tpLeft.rowIdx_ > tpRight.rowIdx_)
            {
                return true;
            }
            else if ((tpLeft.rowIdx_ == tpRight.rowIdx_) && (tpLeft.charIdx_ > tpRight.charIdx_))
            {
                return true;
            }
            return false;
        }
        public static bool operator <=(TextPosition tpLeft, TextPosition tpRight)
        {// !>
            if (tpLeft.rowIdx_ < tpRight.rowIdx_)
            {
                return true;
            }
            else if ((tpLeft.rowIdx_ == tpRight.rowIdx_) && (tpLeft.charIdx_ <= tpRight.charIdx_))
            {
                return true;
            }
            return false;
        }
        public static bool operator >=(TextPosition tpLeft, TextPosition tpRight)
        {
            if (tpLeft.rowIdx_ > tpRight.rowIdx_)
            {
                return true;
            }
            else if ((tpLeft.rowIdx_ == tpRight.rowIdx_) && (tpLeft.charIdx_ >= tpRight.charIdx_))
            {
                return true;
            }
            return false;
        }
        public static bool operator ==(TextPosition tpLeft, TextPosition tpRight)
        {
            if ((tpLeft.rowIdx_ == tpRight.rowIdx_) && (tpLeft.charIdx_ == tpRight.charIdx_))
            {// それぞれの行のインデックスと、その行の中の文字のインデックスが同じ場合
                return true;
            }
            return false;
        }
        public static bool operator !=(TextPosition tpLeft, TextPosition tpRight)// !=
        {
            return (tpLeft.rowIdx_ != tpRight.rowIdx_ || tpLeft.charIdx_ != tpRight.charIdx_);
        }

        private int rowIdx_;  // 行のインデックスがこの数字
        private int charIdx_; // drawingString内の文字のインデックスがこの数字
    }

    public class TextSelectionIndexes
    {
        public TextSelectionIndexes(Range rows, int textFrom = 0, int textTo = int.MaxValue)
        {
            rows_ = rows;
            textFrom_ = textFrom;
            textTo_ = textTo;
            tpCaret_ = new TextPosition(rows_.from, textFrom_);
            // The cursor goes one past textTo, so textTo is the last selected character: textTo 4
            // puts the cursor at character 5. int.MaxValue is kept unchanged because adding 1
            // would wrap to a negative index.
            tpSC_ = new TextPosition(rows_.to, textTo_ == int.MaxValue ? int.MaxValue : textTo_ + 1);
        }
        public TextSelectionIndexes(TextPosition tpCaret, TextPosition? tpSelectionCursorOrNull = null)
        {
            tpCaret_ = tpCaret;
            // Without a cursor both positions are the caret, so textTo ends one below textFrom.
            // That is an empty selection, which IsValid reports as false since both ends share a
            // row.
            tpSC_ = (null == tpSelectionCursorOrNull ? tpCaret : tpSelectionCursorOrNull.Value);
            // Caret and cursor can come in either order; the earlier one supplies the start and
            // the later one, minus 1, the inclusive end. Example: caret (2, 7) and cursor (0, 3)
            // give rows 0 to 2, textFrom 3 and textTo 6.
            if (tpCaret_ > tpSC_)
            {
                rows_ = new Range(tpSC_.RowIdx, tpCaret_.RowIdx);
                textFrom_ = tpSC_.CharIdx;
                textTo_ = tpCaret_.CharIdx - 1;
            }
            else
            {
                rows_ = new Range(tpCaret_.RowIdx, tpSC_.RowIdx);
                textFrom_ = tpCaret_.CharIdx;
                textTo_ = tpSC_.CharIdx - 1;
            }
        }
        public static TextSelectionIndexes NewFromTo(TextPosition tpFrom, TextPosition tpTo)
        {
            // tpTo's character is passed as the inclusive end, so the resulting cursor sits one
            // past it, with the caret at tpFrom.
            return new TextSelectionIndexes(new Range(tpFrom.RowIdx, tpTo.RowIdx), tpFrom.CharIdx, tpTo.CharIdx);
        }
        public TextSelectionIndexes NewCaretPosition(TextPosition tpCaret)
        {
            // Keeps the selection cursor and recomputes the span, so moving the caret grows or
            // shrinks the selection around the fixed cursor.
            return new TextSelectionIndexes(tpCaret, tpSC_);
        }
        public TextSelectionIndexes NewSelectionCursor(TextPosition tpSelectionCursor)
        {
            return new TextSelectionIndexes(tpCaret_, tpSelectionCursor);
        }

        public Range Rows_ { get { return rows_; } }
        public int TextFrom_ { get { return textFrom_; } }
        public int TextTo_ { get { return textTo_; } }
        public TextPosition TPFrom_ { get { return new TextPosition(rows_.from, textFrom_); } }
        /// <summary>
        /// The inclusive last character, whereas the later of caret and cursor sits one past it.
        /// </summary>
        public TextPosition TPTo_ { get { return new TextPosition(rows_.to, textTo_); } }
        public TextPosition TPCaret_ { get { return tpCaret_; } }
        public TextPosition TPSC_ { get { return tpSC_; } }

        /// <summary>
        /// Also requires a non-negative first row and, on a single row, at least one character:
        /// from 3 to 2 is invalid, while from 3 to 3 selects one character.
        /// </summary>
        public bool IsValid { get { return rows_.IsValid && (rows_.from >= 0) && (rows_.from != rows_.to || TextFrom_ <= TextTo_); } }
        public bool IsCharSelected(int idxOfRow, int idxOfCharInTextOfTheRow)
        {
            if (false == rows_.IsValueInRange(idxOfRow))
            {
                return false;
            }
            else if (idxOfRow == rows_.from && idxOfCharInTextOfTheRow < textFrom_)
            {
                return false;
            }
            else if (idxOfRow == rows_.to && idxOfCharInTextOfTheRow > textTo_)
            {
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            return String.Format("[R{0}, Ch{1}]{2}[R{3}, Ch{4}] tpCaret_ = {5}, tpSC_ = {6} ", rows_.from, textFrom_, IsValid ? "->" : "-!-", rows_.to, textTo_, tpCaret_, tpSC_);
        }

        // OVERRIDE METHODS
        public override bool Equals(object obj)
        {
            if(null == obj || this.GetType() != obj.GetType())
            {
                return false;
            }
            return Equals((TextSelectionIndexes)obj);
        }
        public bool Equals(TextSelectionIndexes tsi)
        {
            if (null == tsi)
            {
                return false;
            }
            if(object.ReferenceEquals(this, tsi))
            {
                return true;
            }
            // Compares caret and cursor, not the span, so the same characters selected in opposite
            // directions are not equal.
            return tpCaret_ == tsi.tpCaret_ && tpSC_ == tsi.tpSC_;
        }
        public override int GetHashCode()
        {
            // Hashes the same two positions that Equals compares, so equal selections hash alike.
            return tpCaret_.GetHashCode() * 1000007 + tpSC_.GetHashCode();
        }

        // 描画で使うため、行のインデックスを連続した順番にしている
        private Range rows_;            // テキストの行のインデックスの部分
        private int textFrom_;          // テキスト行の文字ignoreRowFromのインデックスがここ
        private int textTo_;            // テキスト行の文字ignoreRowTo + 1のインデックスがここ
        private TextPosition tpCaret_;
        private TextPosition tpSC_;
    }
}
