// Replacement for the networking library's synchronized collections (SyncList, SyncDictionary,
// SyncHashSet). Server and client share the collection in this process, so each change raises
// Callback at once, with the arguments the client's callback gets when the change arrives.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public class SyncList<T> : IList<T>, IReadOnlyList<T>
    {
        public enum Operation : byte { OP_ADD, OP_SET, OP_INSERT, OP_REMOVEAT, OP_CLEAR }

        // (operation, index, old item, new item); default for the side that does not apply.
        public Action<Operation, int, T, T> Callback;

        readonly List<T> objects = new List<T>();
        readonly IEqualityComparer<T> comparer = EqualityComparer<T>.Default;

        public int Count => objects.Count;
        /// <summary>
        /// Always false here, so any side may change the list and nothing is refused; in the
        /// library, IsReadOnly is true on a side that may not write the collection, and a change
        /// made there throws InvalidOperationException.
        /// </summary>
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => objects[index];
            set
            {
                T old = objects[index];
                if (comparer.Equals(old, value))
                    return;
                objects[index] = value;
                Callback?.Invoke(Operation.OP_SET, index, old, value);
            }
        }

        public void Add(T item)
        {
            objects.Add(item);
            Callback?.Invoke(Operation.OP_ADD, objects.Count - 1, default, item);
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (T item in range)
                Add(item);
        }

        public void Insert(int index, T item)
        {
            objects.Insert(index, item);
            Callback?.Invoke(Operation.OP_INSERT, index, default, item);
        }

        public void RemoveAt(int index)
        {
            T old = objects[index];
            objects.RemoveAt(index);
            Callback?.Invoke(Operation.OP_REMOVEAT, index, old, default);
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public int RemoveAll(Predicate<T> match)
        {
            int removed = 0;
            for (int i = objects.Count - 1; i >= 0; --i)
            {
                if (match(objects[i]))
                {
                    RemoveAt(i);
                    ++removed;
                }
            }
            return removed;
        }

        public void Clear()
        {
            objects.Clear();
            Callback?.Invoke(Operation.OP_CLEAR, 0, default, default);
        }

        public int IndexOf(T item) => objects.FindIndex(x => comparer.Equals(x, item));
        public bool Contains(T item) => IndexOf(item) >= 0;
        public int FindIndex(Predicate<T> match) => objects.FindIndex(match);
        public T Find(Predicate<T> match) => objects.Find(match);
        public List<T> FindAll(Predicate<T> match) => objects.FindAll(match);
        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);

        public List<T>.Enumerator GetEnumerator() => objects.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    public class SyncDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        public enum Operation : byte { OP_ADD, OP_CLEAR, OP_REMOVE, OP_SET }

        // (operation, key, item): the new value for add and set, the old one for remove.
        public Action<Operation, TKey, TValue> Callback;

        readonly Dictionary<TKey, TValue> objects = new Dictionary<TKey, TValue>();

        public int Count => objects.Count;
        public bool IsReadOnly => false;
        public ICollection<TKey> Keys => objects.Keys;
        public ICollection<TValue> Values => objects.Values;
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => objects.Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => objects.Values;

        public TValue this[TKey key]
        {
            get => objects[key];
            set
            {
                bool existed = objects.ContainsKey(key);
                objects[key] = value;
                Callback?.Invoke(existed ? Operation.OP_SET : Operation.OP_ADD, key, value);
            }
        }

        public void Add(TKey key, TValue value)
        {
            objects.Add(key, value);
            Callback?.Invoke(Operation.OP_ADD, key, value);
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            if (!objects.TryGetValue(key, out TValue old))
                return false;
            objects.Remove(key);
            Callback?.Invoke(Operation.OP_REMOVE, key, old);
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            if (!Contains(item))
                return false;
            return Remove(item.Key);
        }

        public void Clear()
        {
            objects.Clear();
            Callback?.Invoke(Operation.OP_CLEAR, default, default);
        }

        public bool ContainsKey(TKey key) => objects.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => objects.TryGetValue(key, out value);
        public bool Contains(KeyValuePair<TKey, TValue> item) => objects.TryGetValue(item.Key, out TValue value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int index) => ((ICollection<KeyValuePair<TKey, TValue>>)objects).CopyTo(array, index);

        public Dictionary<TKey, TValue>.Enumerator GetEnumerator() => objects.GetEnumerator();
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    public class SyncHashSet<T> : ICollection<T>, IReadOnlyCollection<T>
    {
        public enum Operation : byte { OP_ADD, OP_REMOVE, OP_CLEAR }

        // (operation, item): default item for clear.
        public Action<Operation, T> Callback;

        readonly HashSet<T> objects = new HashSet<T>();

        public int Count => objects.Count;
        public bool IsReadOnly => false;

        public bool Add(T item)
        {
            if (!objects.Add(item))
                return false;
            Callback?.Invoke(Operation.OP_ADD, item);
            return true;
        }

        void ICollection<T>.Add(T item) => Add(item);

        public bool Remove(T item)
        {
            if (!objects.Remove(item))
                return false;
            Callback?.Invoke(Operation.OP_REMOVE, item);
            return true;
        }

        public void Clear()
        {
            objects.Clear();
            Callback?.Invoke(Operation.OP_CLEAR, default);
        }

        public bool Contains(T item) => objects.Contains(item);
        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);

        public HashSet<T>.Enumerator GetEnumerator() => objects.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }
}
