/*
 * Gives a view of Count consecutive elements starting at Offset inside an array, without copying
 * the array; only ToArray makes a copy. The constructor throws on bad bounds, while New,
 * NewFromArraySegment and NewFromIntersectionOfArraySegments return null instead. Derived segments
 * keep the same base array, so every view sees later writes to it. The indexer, enumerator and
 * ToString turn segment positions into base positions by adding Offset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace UTILS
{
	public class ArraySeg<T> : IEnumerable<T>
	{
		public T[] BaseArray { get; }
		public int Count { get; }
		public int Offset { get; }


		public ArraySeg(T[] baseArray, int offset, int count)
		{
			if (baseArray == null)
				throw new ArgumentNullException(nameof(baseArray));

			// offset + count may equal the array length: with 10 elements, offset 7 and count 3
			// pass this test, while count 4 throws.
			if (offset.IsNotInInterval(0, baseArray.Length - 1) || offset + count > baseArray.Length)
				throw new ArgumentOutOfRangeException();

			BaseArray = baseArray;
			Count = count;
			Offset = offset;
		}
		public ArraySeg<T> New(T[] array, int offset, int count)
		{
			// Runs the constructor's checks up front so bad input gives null rather than an
			// exception.
			if (array == null || offset.IsNotInInterval(0, array.Length - 1) || offset + count > array.Length)
				return null;
			return new ArraySeg<T>(array, offset, count);
		}
		public static ArraySeg<T> NewFromArraySegment(ArraySeg<T> asBase, int offset, int count)
		{
			if (asBase?.BaseArray == null || offset.IsNotInInterval(0, asBase.Count - 1) || offset + count > asBase.Count)
				return null;
			// offset is relative to the parent and bounded by the parent's Count: a parent at
			// Offset 3 with sub-offset 2 starts at base index 5.
			return new ArraySeg<T>(asBase.BaseArray, asBase.Offset + offset, count);
		}
		public static ArraySeg<T> NewFromIntersectionOfArraySegments(ArraySeg<T> as1, ArraySeg<T> as2)
		{
			// Both segments must reference the same array instance, otherwise there is nothing to
			// intersect.
			if (as1?.BaseArray == null || as1.BaseArray != as2?.BaseArray)
				return null;

			int iOffset = Math.Max(as1.Offset, as2.Offset);
			// Segments 2..6 and 4..9 of one array give iOffset 4 and Length min(7, 10) - 4 = 3;
			// disjoint segments give Length below 1 and return null.
			int Length = Math.Min(as1.Offset + as1.Count, as2.Offset + as2.Count) - iOffset;
			if (Length < 1)
				return null;

			return new ArraySeg<T>(as1.BaseArray, iOffset, Length);
		}

		public T this[int index]
		{
			get
			{
				if (index < 0)
				{
					// Negative indexes count from the end: with Count 5, index -1 reads element 4
					// and -6 throws.
					index = Count + index;
					if (index < 0)
						throw new IndexOutOfRangeException(nameof(index));
				}

				if (index >= Count)
					throw new IndexOutOfRangeException(nameof(index));

				index += Offset;
				if (index >= BaseArray.Length)
					throw new IndexOutOfRangeException(nameof(index));

				return BaseArray[index];
			}
		}

		public T[] ToArray()
		{
			T[] Br = new T[Count];
			Array.Copy(BaseArray, Offset, Br, 0, Count);
			return Br;
		}
		public IEnumerator<T> GetEnumerator()
		{
			// Reads the base array lazily, so writes made during enumeration are visible.
			for (int i = Offset; i < Offset + Count; i++)
				yield return BaseArray[i];
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			// Produces text such as "AS(OF 2)[3] = {a, b, null}", with null elements spelled out.
			sb.Append($"AS(OF {Offset})[{Count}] = {{");
			for (int i = Offset; i < Offset + Count; i++)
			{
				if (i > Offset)
					sb.Append(", ");
				sb.Append(BaseArray[i]?.ToString() ?? "null");
			}
			sb.Append("}");
			return sb.ToString();
		}

	}
}
