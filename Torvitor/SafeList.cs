/*
 * Wraps a List<T> so that each single call takes one private lock, which serializes individual
 * calls across threads but not sequences of them: Exists followed by Insert, as in
 * RefreshIPAddresses, is two separate holds of the lock. Linq calls such as FirstOrDefault and
 * Where go through GetEnumerator, so they run under the enumerator's hold on the same lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Torvitor {

    /// <summary>
    /// A list guarded by one lock object; enumeration holds the lock until the enumerator is
    /// disposed (see SafeEnumerator).
    /// </summary>
    public class SafeList<T> : IEnumerable<T>{
        private readonly List<T> _inner = new List<T>();
        private readonly object _lock = new object();

        public int Count { get { lock (_lock) return _inner.Count; } }

        public void Add(T item){ lock (_lock) _inner.Add(item); }

        public void AddRange(IEnumerable<T> items){ lock (_lock) _inner.AddRange(items); }

        public void Insert(int index, T item){ lock (_lock) _inner.Insert(index, item); }

        public bool Remove(T item){ lock (_lock) return _inner.Remove(item); }

        public int RemoveAll(Predicate<T> match){ lock (_lock) return _inner.RemoveAll(match); }

        public void Clear(){ lock (_lock) _inner.Clear(); }

        public bool Contains(T item){ lock (_lock) return _inner.Contains(item); }

        public bool Exists(Predicate<T> match){ lock (_lock) return _inner.Exists(match); }

        public void Sort(Comparison<T> comparison){ lock (_lock) _inner.Sort(comparison); }

        public IEnumerator<T> GetEnumerator(){ lock (_lock) return new SafeEnumerator<T>(_inner.GetEnumerator(), _lock); }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
