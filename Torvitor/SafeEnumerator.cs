/*
 * Wraps an enumerator and holds the given lock from construction until Dispose, which keeps other
 * Monitor users of that object out for a whole foreach.
 */
using System.Threading;
using System.Collections;
using System.Collections.Generic;

namespace Torvitor {

    public class SafeEnumerator<T> : IEnumerator<T>{
        private readonly IEnumerator<T> _inner;
        private readonly object _lock;

        public SafeEnumerator(IEnumerator<T> inner, object @lock){
            _inner = inner;
            _lock = @lock;
            Monitor.Enter(_lock); // ロックTake
        }
        public T Current => _inner.Current;
        object IEnumerator.Current => Current;

        /// <summary>
        /// Monitor.Exit must run on the thread that entered the lock, so dispose on the
        /// constructing thread.
        /// </summary>
        public void Dispose(){ 
            _inner.Dispose();
            Monitor.Exit(_lock); // ロックEXIT
        }

        public bool MoveNext() => _inner.MoveNext();

        public void Reset() => _inner.Reset();
    }

    public sealed class UsageHandle{
        public UsageHandle(){ }
    }
}
