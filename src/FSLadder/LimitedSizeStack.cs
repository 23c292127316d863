/*
 * A LIFO stack with a fixed capacity, kept as a linked list: Push adds at the tail and drops the
 * oldest entries at the head when full, and Pop takes from the tail.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElnoNex
{
    public class LimitedSizeStack<T>
    {
        private LinkedList<T> dataLList_;
        private int size_;
        /// <summary>
        /// The private constructor means every stack has to be created with a capacity.
        /// </summary>
        private LimitedSizeStack() { }

        /// <summary>
        /// スタックと同じような last-in-first-out = LIFO な動きをします
        /// </summary>
        /// <param name="maxSize">スタックと同じ動きを保つ最大の記憶数。</param>
        public LimitedSizeStack(int maxSize)
        {
            this.size_ = maxSize;
            this.dataLList_ = new LinkedList<T>();
        }

        /// <summary>
        /// スタックの深さです
        /// </summary>
        public int Count { get { return dataLList_.Count; } }

        /// <summary>
        /// スタックにデータを積みます
        /// </summary>
        /// <param name="data">データ</param>
        public void Push(T data)
        {
            // Example: capacity 3 holding a, b, c; Push(d) removes a and leaves b, c, d. maxSize
            // must be at least 1: with zero or less the loop reaches an empty list and RemoveFirst
            // throws InvalidOperationException.
            while (dataLList_.Count >= size_)
                dataLList_.RemoveFirst();

            dataLList_.AddLast(data);
        }

        /// <summary>
        /// スタックからデータを一つとって返します
        /// </summary>
        /// <returns>とり出したデータ</returns>
        public T Pop()
        {
            // Popping an empty stack throws instead of returning a default value.
            if (dataLList_.Count < 1)
                throw new InvalidOperationException("FixedSizeStack is empty -> Pop() is an invalid operation.");

            T ret = dataLList_.Last();
            dataLList_.RemoveLast();

            return ret;
        }

        /// <summary>
        /// スタックからなにもかも消します。
        /// </summary>
        public void Clear()
        {
            dataLList_.Clear();
        }
    }
}
