/*
 * A last-in-first-out stack that holds at most maxSize items, discarding the oldest when a push
 * would exceed the limit. The linked list's first node is the bottom and its last node the top.
 */
namespace UTILS
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class LimitedSizeStack<T>
    {
        private LimitedSizeStack() { }
        public LimitedSizeStack(int maxSize)
        {
            size_ = maxSize;
            if (size_ < 1)
            {
                size_ = 1;
            }
            dataLList_ = new LinkedList<T>();
        }
        public int Count { get { return dataLList_.Count; } }
        public void Push(T data)
        {
            // Example with size 3 holding 1, 2, 3: pushing 4 drops 1, leaving 2, 3, 4, and Pop
            // then returns 4.
            while (dataLList_.Count >= size_)
            {
                dataLList_.RemoveFirst();
            }
            dataLList_.AddLast(data);
        }
        public T Pop()
        {
            if (dataLList_.Count < 1)
            {
                throw new System.InvalidOperationException("FixedSizeStack is empty -> Pop() is an invalid operation.");
            }
            T data = dataLList_.Last();
            dataLList_.RemoveLast();
            return data;
        }

        public void Clear()
        {
            dataLList_.Clear();
        }

        private LinkedList<T> dataLList_;
        private int size_;
    }

}
