/*
 * Holds an inclusive span of ints from..to; a span with from > to counts as invalid and is never
 * reordered. The & operator gives the intersection, which TryToJoin and TryToCut use to merge or
 * trim spans, returning null when the result is not one valid range. GetSubRange and SetLength
 * work out new bounds from the existing ones. RangeFromFirst sorts spans by start, then end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UTILS
{
    [Serializable()]
    public struct Range

    {
        public int from;
        public int to;

        public Range(int from, int to)
        {
            this.from = from;
            this.to = to;
        }
        public Range GetSubRange(int newFrom, int newLength)
        {
            if (from > to)
                return new Range(from, to);

            // The start is clamped into the span: for 10..20, GetSubRange(5, 3) starts at 10 and
            // gives 10..12.
            if (newFrom < from)
                newFrom = from;
            else if (newFrom > to)
                newFrom = to;

            int newTo = newFrom + newLength - 1;

            // A length below 1 or an end past the span runs to the span's end: for 10..20,
            // GetSubRange(15, 10) gives 15..20.
            if (newLength < 1 || newTo > to)
                return new Range(newFrom, to);

            return new Range(newFrom, newTo);
        }
        public Range? TryToJoin(Range r)
        {
            if (!this.IsValid || !r.IsValid)
                return null;

            // Joins overlapping or touching spans: 1..5 and 6..9 give 1..9, but 1..5 and 7..9 give
            // null.
            if ((this & r).IsValid || this.from == r.to + 1 || this.to == r.from - 1)
                return new Range(Math.Min(this.from, r.from), Math.Max(this.to, r.to));

            return null;
        }
        public Range? TryToCut(Range r)
        {
            if (!this.IsValid || !r.IsValid)
                return null;

            Range IR = this & r;

            // Null when the spans don't overlap or r covers all of this span.
            if (IR.IsValid && !this.Equals(IR))
            {
                // If r covers this span's end, the left part is kept: 1..10 cut by 8..15 gives
                // 1..7; otherwise the part after the overlap is kept: 1..10 cut by -5..3 gives
                // 4..10.
                if (r.IsValueInRange(this.to))
                    return new Range(this.from, IR.from - 1);

                else
                    return new Range(IR.to + 1, this.to);
            }
            else
                return null;
        }


        public int Length => to - from + 1;
        /// <summary>
        /// Widens to long before subtracting, so spans wider than int.MaxValue still get the right
        /// length.
        /// </summary>
        public long LengthLong => (long)to - (long)from + 1;
        public bool IsValid => from <= to;
        public bool IsValidAndPositive => from >= 0 && from <= to;
        public bool IsNotValid => from > to;
        public bool AreFromAndToEqual => from == to;
        /// <summary>
        /// Adds in long, so two large bounds don't wrap around before halving.
        /// </summary>
        public int Middle => (int)(((long)from + to) / 2);        
        public bool IsValueInRange(int value) => value >= from && value <= to;
        /// <summary>
        /// For 5..9, SetLength(3) gives 5..7, and with keepFrom false it gives 7..9; negative
        /// lengths are ignored unless setToIfMinus is true.
        /// </summary>
        public void SetLength(int newLength, bool keepFrom = true, bool setToIfMinus = false)
        {
            if (newLength < 0 && !setToIfMinus)
                return;
            if (keepFrom)
                to = newLength + from - 1;
            else
                from = to - newLength + 1;
        }


        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (obj.GetType() != GetType())
                return false;

            Range r = (Range)obj;
            return from == r.from && to == r.to;
        }
        public bool Equals(Range r)
        {
            return from == r.from && to == r.to;
        }
        public override int GetHashCode()
        {
            return from + to * 1319;
        }
        public override string ToString()
        {
            // Valid spans print with '→' and invalid ones with '⇹', e.g. "7⇹5".
            return string.Format("{0}{1}{2}", from, (from <= to ? '→' : '⇹'), to);
        }


        public static bool operator ==(Range x, Range y) =>
            (x.from == y.from && x.to == y.to);
        public static bool operator !=(Range x, Range y) =>
            (x.from != y.from || x.to != y.to);
        /// <summary>
        /// May return an invalid span: (1,5) &amp; (7,9) gives from 7, to 5, which callers detect
        /// with IsValid.
        /// </summary>
        public static Range operator &(Range x, Range y) =>
            new Range(Math.Max(x.from, y.from), Math.Min(x.to, y.to));


    }
    public class RangeFromFirst : Comparer<Range>
    {
        public override int Compare(Range x, Range y)
        {
            int i = x.from.CompareTo(y.from);
            if (i != 0)
                return i;

            return x.to.CompareTo(y.to);
        }
    }
}
