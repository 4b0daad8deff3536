// Stands in for Cyotek.CircularBuffer (the Cyotek.Collections.Generic.CircularBuffer<T> package, not served by
// NuGet): a fixed-capacity ring of values; Put adds at the end and, when overwriting is allowed, drops the oldest.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cyotek.Collections.Generic
{
    public class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly T[] buffer;
        private int head;

        public CircularBuffer(int capacity, bool allowOverwrite)
        {
            buffer = new T[capacity];
            AllowOverwrite = allowOverwrite;
        }

        public bool AllowOverwrite { get; }

        public int Capacity => buffer.Length;

        /// <summary>
        /// Number of values held.
        /// </summary>
        public int Size { get; private set; }

        public void Put(T item)
        {
            if (Size == Capacity)
            {
                if (!AllowOverwrite)
                    throw new InvalidOperationException("Buffer is full.");
                head = (head + 1) % Capacity;
                Size--;
            }
            buffer[(head + Size) % Capacity] = item;
            Size++;
        }

        /// <summary>
        /// The values held, oldest first.
        /// </summary>
        public T[] ToArray()
        {
            var result = new T[Size];
            for (int i = 0; i < Size; i++)
                result[i] = buffer[(head + i) % Capacity];
            return result;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)ToArray()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
