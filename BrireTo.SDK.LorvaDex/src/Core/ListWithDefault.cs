/*
 * List wrapper whose indexer read returns a fallback value instead of throwing for an out-of-range
 * index; every other member, including the indexer setter, passes straight through to an inner
 * List<T> and keeps its index checks.
 */
using System.Collections;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class ListWithDefault<T> : IList<T>
    {
        public ListWithDefault(T defaultValue)
        {
            _defaultValue = defaultValue;
        }

        /// <summary>
        /// Virtual so a subclass can compute the fallback on each read instead of returning the
        /// stored value.
        /// </summary>
        protected virtual T GetDefault()
        {
            return _defaultValue;
        }

        /// <summary>
        /// With default -1 and two items, this[5] and this[-1] both read -1, but assigning this[5]
        /// still throws ArgumentOutOfRangeException.
        /// </summary>
        public T this[int index] { get => index < 0 || index >= _internal.Count ? GetDefault() : _internal[index]; set => _internal[index] = value; }   

        public int Count => ((ICollection<T>)_internal).Count;

        /// <summary>
        /// Always false, as the inner List&lt;T&gt; is writable.
        /// </summary>
        public bool IsReadOnly => ((ICollection<T>)_internal).IsReadOnly;

        public void Add(T item)
        {
            ((ICollection<T>)_internal).Add(item);
        }

        public void Clear()
        {
            ((ICollection<T>)_internal).Clear();
        }

        public bool Contains(T item)
        {
            return ((ICollection<T>)_internal).Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            ((ICollection<T>)_internal).CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_internal).GetEnumerator();
        }

        public int IndexOf(T item)
        {
            return ((IList<T>)_internal).IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            ((IList<T>)_internal).Insert(index, item);
        }

        public bool Remove(T item)
        {
            return ((ICollection<T>)_internal).Remove(item);
        }

        public void RemoveAt(int index)
        {
            ((IList<T>)_internal).RemoveAt(index);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_internal).GetEnumerator();
        }

        private readonly T        _defaultValue;
        private List<T> _internal = new List<T>();
    }
}
