using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DradeZa.Calvilia.Base.Utility.Collections
{
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Utility", "1.0")]
    internal class CircularBuffer<T> : IList<T>
    {
        public CircularBuffer(int capacity) : this(capacity, new T[0])
        {            
        }

        public CircularBuffer(int capacity, IEnumerable<T> items)
        {
            if(capacity < 1)
                throw new System.ArgumentException ("Circular buffer cannot have negative or zero capacity.", "capacity");
            if(items == null)
                throw new System.ArgumentNullException ("items");

            _buffer = new T[capacity];

            int i = 0;
            foreach(T item in items)
            {
                if(i == capacity)                
                    throw new System.ArgumentException ("Too many items to fit circular buffer", "items");

                _buffer[i] = item;
                ++i;
            }
            _count = i;

            _start = 0;
            _end = _count == capacity ? 0 : _count;
        }

        public CircularBuffer(int capacity, T[] items)
        {
            if(capacity < 1)
                throw new System.ArgumentException ("Circular buffer cannot have negative or zero capacity.", "capacity");
            if(items == null)
                throw new System.ArgumentNullException ("items");
            if(items.Length > capacity)
                throw new System.ArgumentException ("Too many items to fit circular buffer", "items");

            _buffer = new T[capacity];
            
            System.Array.Copy(items, _buffer, items.Length);
            _count = items.Length;
            
            _start = 0;
            _end = _count == capacity ? 0 : _count;
        }

        public int Capacity 
        {
            get { return _buffer.Length; }
        }

        public bool IsFull
        {
            get { return Count == Capacity; }
        }

        public bool IsEmpty
        {
            get { return Count == 0; }
        }

        public int Count
        {
            get { return _count; }
        }

        public bool IsReadOnly { get { return false; } }

        public T Front() 
        {
            ThrowIfEmpty();

            return _buffer[_start];
        }

        public T Back()
        {
            ThrowIfEmpty();

            return _buffer[(_end != 0 ? _end : Capacity) - 1];
        }

        void IList<T>.RemoveAt(int index)
        {
            RemoveAt(index); 
        }
        
        public T this[int index]
        {
            get
            {
                if(index >= _count)
                    throw new System.ArgumentOutOfRangeException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Cannot access index {0}. Buffer Count is {1}", index, _count));
    
                int localIndex = InternalIndex(index);
                return _buffer[localIndex];
            }
            set
            {
                if (index >= _count)
                    throw new System.ArgumentOutOfRangeException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Cannot access index {0}. Buffer Count is {1}", index, _count));

                int localIndex = InternalIndex(index);
                _buffer[localIndex] = value;
            }
        }

        public void PushBack(T item)
        {
            T evicted;
            PushBack(item, out evicted);
        }

        public bool PushBack(T item, out T evicted)
        {
            if(!IsFull)            
            {
                evicted = default(T);
                _buffer[_end] = item;
                Increment(ref _end);
                ++_count;
                return false;
            }
            else
            {
                evicted = Front();
                _buffer[_end] = item;
                Increment(ref _end);
                _start = _end;

                return true;
            }
        }

        public void PushFront(T item)
        {
            T evicted;
            PushFront(item, out evicted);
        }

        public bool PushFront(T item, out T evicted)
        {
            if (!IsFull)
            {
                evicted = default(T);
                Decrement(ref _start);
                _buffer[_start] = item;
                ++_count;
                return false;
            }
            else
            {
                evicted = Back();
                Decrement(ref _start);
                _end = _start;
                _buffer[_start] = item;

                return true;
            }
        }

        public void Add(T item)
        {
            PushBack(item);
        }

        public void Clear()
        {
            int index = InternalIndex(0);
            for (int i = 0; i < _count; i++)
            { 
                _buffer[index] = default(T);
                Increment(ref index);
            }
            
            _start = 0;
            _end = 0;
            _count = 0;
        }
    
        public bool Contains(T item)
        {
            return IndexOf(item) != -1;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            if (IsEmpty)
                return;

            int arrayTotalCopied = arrayIndex;
            foreach (System.ArraySegment<T> segment in GetArraySegments())
            {
                System.Array.Copy(segment.Array, segment.Offset, array, arrayTotalCopied, segment.Count);
                arrayTotalCopied += segment.Count;
            }
        }

        public bool Remove(T item)
        {
            var index = IndexOf(item);
            if (index != -1)
            {
                RemoveAt(index);
                return true;
            }
            return false;
        }

        public int IndexOf(T item)
        {
            if (_count == 0)
                return -1;

            var i = 0;
            for (; i < _count; i++)
            {
                if (Equals(this[i], item)) break;
            }

            if (i == _count)
                return -1;

            return i;
        }

        public T RemoveAt(int index)
        {
            int localIndex = InternalIndex(index);
            int nextIndex = localIndex;
            Increment(ref nextIndex);
            T item = _buffer[localIndex];
            for (int i = _count - index - 1; i > 0; i--)
            {
                _buffer[localIndex] = _buffer[nextIndex];
                Increment(ref localIndex);
                Increment(ref nextIndex);
            }
            PopBack();

            return item;
        }

        public void Insert(int index, T item)
        {
            T discarded;
            Insert(index, item, out discarded);
        }

        public bool Insert (int index, T item, out T evicted)
        {
            if (index > _count)
                throw new System.InvalidOperationException ("Cannot insert item passed the end of the collection");

            if (index < 0)
                throw new System.InvalidOperationException ("Negative insert indexes are not supported.");

            int localIndex = InternalIndex (index);

            bool full = IsFull;
            if (full)
                evicted = _buffer[_end];
            else
                evicted = default(T);

            if (full && index == 0)
            {
                _buffer[localIndex] = item;
            }
            else
            {
                if (full)
                    Increment (ref _start);

                if (_count != 0 && localIndex != _end)
                {
                    int end = _end;
                    int rend = end;
                    Decrement(ref rend);
                    while (end != localIndex)
                    {
                        _buffer[end] = _buffer[rend];
                        Decrement(ref rend);
                        Decrement(ref end);
                    }
                }

                _buffer[localIndex] = item;
                Increment (ref _end);
                if (!full)
                    _count++;
            }

            return full;
        }

        public T PopBack()
        {
            ThrowIfEmpty("Cannot take elements from an empty buffer.");

            Decrement(ref _end);
            T value = _buffer[_end];
            _buffer[_end] = default(T);
            _count--;

            return value;
        }

        public T PopFront()
        {
            ThrowIfEmpty("Cannot take elements from an empty buffer.");

            T value = _buffer[_start];
            _buffer[_start] = default(T);
            Increment(ref _start);           
            --_count;
            
            return value;
        }

        public T[] ToArray()
        {
            T[] newArray = new T[_count];
            CopyTo(newArray, 0);
            return newArray;
        }

        public IEnumerator<T> GetEnumerator()
        {
            if (IsEmpty)
                yield break;

            foreach (System.ArraySegment<T> segment in GetArraySegments())
            {
                for (int i = 0; i < segment.Count; i++)
                {
                    yield return segment.Array[segment.Offset + i];
                }
            }
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
             return GetEnumerator();
        }

        private void ThrowIfEmpty(string message = "Cannot access an empty buffer.")
        {
            if (IsEmpty)
                throw new System.InvalidOperationException(message);
        }

        private void Increment(ref int index)
        {
            if (++index == Capacity)
                index = 0;
        }

        private void Decrement(ref int index)
        {
            if (index == 0)
                index = Capacity;
            index--;
        }

        private int InternalIndex(int index)
        {
            return _start + (index < (Capacity - _start) ? index : index - Capacity);
        } 

        private System.Collections.Generic.IEnumerable<System.ArraySegment<T>> GetArraySegments()
        {
            if (_start < _end)
            {
                yield return new System.ArraySegment<T>(_buffer, _start, _end - _start);
            }
            else
            {
                yield return new System.ArraySegment<T>(_buffer, _start, _buffer.Length - _start);
                yield return new System.ArraySegment<T>(_buffer, 0, _end);
            }
        }

        readonly T[] _buffer;
        int _start;
        int _end;
        int _count;
    };
}
