namespace SoundFingerprinting.Alsavio.Utils
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    ///  Fast, allocation efficient ring buffer
    /// </summary>
    /// <typeparam name="T">type parameter</typeparam>
    public class RingBuffer<T> : IEnumerable<T>
    {
        private readonly T[] values;

        private int start;

        /// <summary>
        ///  Initializes a new instance of the <see cref="RingBuffer{T}"/> class.
        /// </summary>
        /// <param name="capacity">capacity of the ring buffer</param>
        public RingBuffer(int capacity)
        {
            // A capacity of at least one keeps every modulo below from dividing by zero.
            if (capacity < 1)
            {
                throw new ArgumentException($"Length ({capacity}) must be positive", nameof(capacity));
            }

            this.values = new T[capacity];
        }

        /// <summary>
        ///  Initializes a new instance of the <see cref="RingBuffer{T}"/> class.
        /// </summary>
        /// <param name="values">initial values</param>
        public RingBuffer(IEnumerable<T> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values), "Cannot initialize with null values");
            }

            // An array argument is used as storage without copying, so writes through the indexer
            // show up in the caller's array. The buffer starts full, with the head at slot zero.
            this.values = values as T[] ?? values.ToArray();
            if (!this.values.Any())
            {
                throw new ArgumentException("Cannot initialize with empty values", nameof(values));
            }

            this.Count = this.values.Length;
        }

        /// <summary>
        ///  Gets ring buffer capacity
        /// </summary>
        public int Capacity => this.values.Length;

        /// <summary>
        ///  Gets number of elements currently in the buffer
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        ///  Index operator
        /// </summary>
        /// <param name="index">index to insert/extract value</param>
        public T this[int index]
        {
            get => this.values[this.GetInternalIndex(index)];

            set => this.values[this.GetInternalIndex(index)] = value;
        }

        /// <summary>
        /// Maps a position counted from the head to a slot. With capacity 4 and start 3, index 2
        /// gives (2 + 3) % 4 = 1. Only 0 to Count - 1 are accepted.
        /// </summary>
        private int GetInternalIndex(int externalIndex)
        {
            if (0 > externalIndex || externalIndex >= this.Count)
            {
                throw new IndexOutOfRangeException($"Index ({externalIndex}) is out of range");
            }

            return (externalIndex + this.start) % this.values.Length;
        }

        /// <summary>
        ///  Add value to the head of the buffer
        /// </summary>
        /// <param name="value">new head-value</param>
        public void AddFirst(T value)
        {
            // Steps start back one, wrapping 0 to Length - 1. When full, this lands on the tail
            // slot, so the last element is overwritten and Count stays at capacity.
            this.start = (this.start > 0 ? this.start : this.values.Length) - 1;
            this.values[this.start] = value;
            if (this.Count < this.values.Length)
            {
                this.Count++;
            }
        }

        /// <summary>
        /// Add value to the end of the buffer
        /// </summary>
        /// <param name="value">new end-value</param>
        public void AddLast(T value)
        {
            // Writes the slot after the tail. When full, that is the head slot, so the oldest
            // element is overwritten and start moves past it.
            this.values[(this.start + this.Count) % this.values.Length] = value;
            if (this.Count < this.values.Length)
            {
                this.Count++;
            }
            else
            {
                this.start = (this.start + 1) % this.values.Length;
            }
        }

        /// <summary>
        ///  Removes head value
        /// </summary>
        /// <returns>removed value</returns>
        public T RemoveFirst()
        {
            if (this.Count == 0)
            {
                throw new InvalidOperationException("Buffer is empty");
            }

            T removed = this.values[this.start];
            // Clearing the slot drops the buffer's reference to the removed value.
            this.values[this.start] = default;
            
            this.start = (this.start + 1) % this.values.Length;
            
            this.Count--;
            return removed;
        }

        /// <summary>
        ///  Removes end value
        /// </summary>
        /// <returns>removed end value</returns>
        public T RemoveLast()
        {
            if (this.Count == 0)
            {
                throw new InvalidOperationException("Buffer is empty");
            }

            // The tail slot: with start 3, Count 2 and capacity 4, (3 + 2 - 1) % 4 = 0. start is
            // left unchanged and only Count shrinks.
            int index = ((this.start + this.Count) - 1) % this.values.Length;
            T removed = this.values[index];

            this.values[index] = default;
            
            this.Count--;
            return removed;
        }

        /// <summary>
        /// Enumerator
        /// </summary>
        /// <returns>elements in the buffer</returns>
        public IEnumerator<T> GetEnumerator()
        {
            // Yields from head to tail through the indexer.
            for (int i = 0; i < this.Count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
