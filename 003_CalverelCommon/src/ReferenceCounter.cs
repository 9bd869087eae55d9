using System.Collections.Generic;

namespace Calverel.Common
{
    public class ReferenceCounter<TKey>
    {
        private readonly Dictionary<TKey, int> _dir;
        private readonly object _lock;

        public ReferenceCounter(IEqualityComparer<TKey> comparer)
        {
            _dir = new Dictionary<TKey, int>(comparer);
            _lock = new object();
        }

        public void Rename(TKey oldKey, TKey newKey)
        {
            lock (_lock)
            {
                if (!_dir.ContainsKey(oldKey))
                    return;

                var count = _dir[oldKey];
                _dir.Remove(oldKey);
                _dir[newKey] = count;
            }
        }

        public void Increment(TKey key)
        {
            lock (_lock)
            {
                if (!_dir.ContainsKey(key))
                    _dir[key] = 0;

                _dir[key]++;
            }
        }

        /// <returns>True if the reference counter was removed from the dictionary, false otherwise</returns>
        public bool Decrement(TKey key)
        {
            lock (_lock)
            {
                if (!_dir.ContainsKey(key))
                    return false;

                // Decrement the counter and check for removal of item
                if (--_dir[key] == 0)
                {
                    _dir.Remove(key);
                    return true;
                }

                return false;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _dir.Clear();
            }
        }

        public bool IsReferenced(TKey key)
        {
            lock (_lock)
            {
                return _dir.ContainsKey(key);
            }
        }
    }
}
