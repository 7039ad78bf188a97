/*
 * List<T> whose Sync methods run add, remove and a caller's function under one lock. The inherited
 * List methods take no lock.
 */
using System;
using System.Collections.Generic;

namespace Deployment_Client.Fluent
{
    internal class SyncedList<T> : List<T>
    {
        /// <summary>
        /// Static, so every SyncedList with the same T shares this one lock.
        /// </summary>
        static readonly object _lock = new object();
        internal void AddSync(T item)
        {
            lock (_lock)
            {
                base.Add(item);
            }
        }
        internal void RemoveSync(T item)
        {
            lock (_lock)
            {
                base.Remove(item);
            }
        }
        internal void RemoveAllSync(Predicate<T> match)
        {
            lock (_lock)
            {
                base.RemoveAll(match);
            }
        }
        internal T RunSync(Func<T> func)
        {
            lock (_lock)
            {
               return func();
            }
        }
    }
}
