/*
 * Keeps a key-to-item dictionary in step with a Collection<T> by overriding its insert, remove,
 * set and clear hooks, so items can be found by position or by the key the indexer function
 * computes. Keys must be unique and must not change while the item is held, because removal
 * recomputes the key to find the entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Pulse
{
    public class IndexedCollection<K, T> : Collection<T>
    {
        Func<T, K> _indexer;
        private IDictionary<K, T> _index = new Dictionary<K, T>();

        public IndexedCollection(Func<T, K> indexer)
        {
            _indexer = indexer;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            // A duplicate key makes this dictionary add throw ArgumentException.
            _index.Add(new KeyValuePair<K, T>(_indexer.Invoke(item), item));
        }

        protected override void RemoveItem(int index)
        {
            var item = base[index];
            // Removing through the key-value pair deletes the entry only when both the key and the
            // item match.
            _index.Remove(new KeyValuePair<K, T>(_indexer.Invoke(item), item));
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            var oldItem = base[index];
            _index.Remove(new KeyValuePair<K, T>(_indexer.Invoke(oldItem), oldItem));
            base.SetItem(index, item);
            _index.Add(new KeyValuePair<K, T>(_indexer.Invoke(item), item));
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            _index.Clear();
        }

        public T this[K i]
        {
            get
            {
                // Throws KeyNotFoundException for an unknown key; TryGetValue avoids that.
                return _index[i];
            }
        }

        public bool TryGetValue(K i, out T value)
        {
            return _index.TryGetValue(i, out value);
        }
    }
}
