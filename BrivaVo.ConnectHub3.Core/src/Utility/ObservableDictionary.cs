/*
 * An observable list of key/value entries that also answers dictionary-style lookups by key.
 * Adding raises CollectionChanged(Add) with the new entry and its index, removing by key raises
 * Remove with the old entry, so list views and the hub's listeners can follow the printers. A key
 * appears at most once. Keys and Values return snapshots.
 */
using System.Collections.ObjectModel;

namespace BrivaVo.ConnectHub3.Core.Utility
{
    public class ObservableDictionary<TKey, TValue> : ObservableCollection<ObservableKeyValuePair<TKey, TValue>>
    {
        public List<TKey> Keys => this.Select(pair => pair.Key).ToList();

        public List<TValue> Values => this.Select(pair => pair.Value).ToList();

        public TValue this[TKey key]
        {
            get
            {
                int index = IndexOfKey(key);
                if (index < 0) throw new KeyNotFoundException($"The key '{key}' was not found.");
                return this[index].Value;
            }
        }

        public void Add(TKey key, TValue value) => Add(new ObservableKeyValuePair<TKey, TValue>(key, value));

        public bool Remove(TKey key)
        {
            int index = IndexOfKey(key);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public bool ContainsKey(TKey key) => IndexOfKey(key) >= 0;

        public bool TryGetValue(TKey key, out TValue value)
        {
            int index = IndexOfKey(key);
            value = index >= 0 ? this[index].Value : default!;
            return index >= 0;
        }

        /// <summary>
        /// Key of the entry at a list index (e.g. a CollectionChanged NewStartingIndex), default when out of range.
        /// </summary>
        public TKey? GetKeyFromIndex(int index) => index >= 0 && index < Count ? this[index].Key : default;

        protected override void InsertItem(int index, ObservableKeyValuePair<TKey, TValue> item)
        {
            if (ContainsKey(item.Key)) throw new ArgumentException($"An item with the key '{item.Key}' has already been added.");
            base.InsertItem(index, item);
        }

        private int IndexOfKey(TKey key)
        {
            var comparer = EqualityComparer<TKey>.Default;
            for (int i = 0; i < Count; i++)
            {
                if (comparer.Equals(this[i].Key, key)) return i;
            }
            return -1;
        }
    }
}
