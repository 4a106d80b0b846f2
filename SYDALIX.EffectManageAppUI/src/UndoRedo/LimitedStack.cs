/*
 * A fixed-capacity stack over a circular array: once Size items are held, each further push
 * overwrites the oldest slot, so only the latest Size items remain. Push, Pop and Peek share
 * _currentIndex, which points at the top element, and Count, which is capped at Size. Enumeration,
 * Contains and CopyTo work on a snapshot that ToArray builds in bottom-to-top order. The
 * collection reports itself read-only and rejects Add and Remove, while Push and Pop lock on a
 * private object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SYDALIX.EffectManageAppUI.UndoRedo
{
    internal class LimitedStack<T> : ICollection<T>, ICloneable
    {
        private readonly object _lock = new object();

        #region  使用array实现
        /// <summary>
        /// Ring buffer of Size slots; _currentIndex is the slot holding the top element.
        /// </summary>
        private T[] _array;
        private int _currentIndex = 0;

        public int Size { get; }

        /* Count 返回真实元素个数 */
        public int Count { get; private set; }

        public LimitedStack(int size)
        {
            this.Size = size;
            _array = new T[size];
            this._currentIndex = 0;
            this.Count = 0;
        }

        public void Push(T element)
        {
            lock (_lock)
            {
                // The index advances before the write and wraps at Size; with Size 5 and index 4
                // the next push lands in slot 0, overwriting the oldest item when the stack is
                // full.
                this._currentIndex++;
                if (this._currentIndex >= Size)
                {
                    this._currentIndex -= Size;
                }

                Count++;
                // Count never exceeds Size, so a push onto a full stack drops the oldest element
                // instead of growing.
                if (Count > Size)
                {
                    Count = Size;
                }

                this._array[this._currentIndex] = element;
            }
        }

        public T Pop()
        {
            lock (_lock)
            {
                // Popping an empty stack throws IndexOutOfRangeException; UndoRedoImp exposes
                // IsStackUndoEmpty so callers can check this first.
                if (Count <= 0)
                {
                    throw new IndexOutOfRangeException();
                }

                T result = this._array[this._currentIndex];

                // The index moves back one slot, wrapping from 0 to Size - 1; the popped slot
                // itself is left as it was.
                this._currentIndex -= 1;
                if (this._currentIndex < 0)
                {
                    this._currentIndex += Size;
                }
                Count--;
                return result;
            }
        }

        public T Peek()
        {
            // Same empty check as Pop; reads the top slot without moving the index.
            if (Count <= 0)
            {
                throw new IndexOutOfRangeException();
            }

            return this._array[this._currentIndex];
        }

        public void Clear()
        {
            // Only Count is reset; slots keep their old references and _currentIndex stays put, so
            // later pushes continue from that position.
            this.Count = 0;
        }

        protected T[] ToArray()
        {
            var resultArray = new T[Count];

            for (int i = 0; i < Count; i++)
            {
                // Element i lies Count - i - 1 slots below the top, wrapping by Size. With Size 5,
                // top at slot 1 and Count 3, the result reads slots 4, 0, 1, so index 0 holds the
                // oldest element.
                int arrayIndex = _currentIndex - (Count - i - 1);
                if (arrayIndex < 0)
                {
                    arrayIndex += Size;
                }

                resultArray[i] = _array[arrayIndex];
            }
            return resultArray;
        }
        #endregion

        #region  ICollection 接口实现及ICloneable接口

        public IEnumerator<T> GetEnumerator()
        {
            return ToArray().AsEnumerable().GetEnumerator();
        }

        /// <summary>
        /// The copy gets its own array through Array.Clone, which is shallow, so pushes and pops on
        /// either stack leave the other alone while the elements are shared.
        /// </summary>
        public object Clone()
        {
            return new LimitedStack<T>(Size)
            {
                _array = _array.Clone() as T[],
                Count = Count,
                _currentIndex = _currentIndex
            };
        }

        public void Add(T item)
        {
            throw new NotSupportedException();
        }

        public bool Contains(T item)
        {
            return ToArray().Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            ToArray().CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Reported read-only because Add and Remove throw; Push, Pop and Clear still change the
        /// stack.
        /// </summary>
        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool Remove(T item)
        {
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<T>) this).GetEnumerator();
        }
        #endregion

    }
}
