/*
 * Counts references per key under one lock, with key equality from the supplied comparer. A key
 * stays in the dictionary only while its count is above zero, so IsReferenced just checks
 * presence.
 */
using System.Collections.Generic;

namespace Calverel.Common
{
    public class ReferenceCounter<TKey>
    {
        private readonly Dictionary<TKey, int> _counts;
        private readonly object _lock;

        public ReferenceCounter(IEqualityComparer<TKey> comparer)
        {
            _counts = new Dictionary<TKey, int>(comparer);
            _lock = new object();
        }

        /// <summary>
        /// An unknown oldKey does nothing; any count already at newKey is overwritten, not added
        /// to.
        /// </summary>
        public void Rename(TKey oldKey, TKey newKey)
        {
            lock (_lock)
            {
                if (!_counts.ContainsKey(oldKey))
                    return;

                var count = _counts[oldKey];
                _counts.Remove(oldKey);
                _counts[newKey] = count;
            }
        }

        public void Increment(TKey key)
        {
            lock (_lock)
            {
                if (!_counts.ContainsKey(key))
                    _counts[key] = 0;

                _counts[key]++;
            }
        }

        /// <returns>True if the reference counter was removed from the dictionary, false otherwise</returns>
        public bool Decrement(TKey key)
        {
            // An unknown key returns false unchanged; a count of 2 becomes 1 and returns false,
            // while 1 becomes 0, is removed and returns true.
            lock (_lock)
            {
                if (!_counts.ContainsKey(key))
                    return false;

                // Decrement the counter and check for removal of item
                if (--_counts[key] == 0)
                {
                    _counts.Remove(key);
                    return true;
                }

                return false;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _counts.Clear();
            }
        }

        public bool IsReferenced(TKey key)
        {
            lock (_lock)
            {
                return _counts.ContainsKey(key);
            }
        }
    }
}
