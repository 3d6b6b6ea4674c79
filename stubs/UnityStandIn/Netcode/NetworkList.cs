// Stand-in for Unity's Netcode for GameObjects API (not the engine): a replicated list. Changes
// apply at once and raise OnListChanged with the event Unity would send to every peer.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public struct NetworkListEvent<T>
    {
        public enum EventType : byte
        {
            Add,
            RemoveAt,
            Value,
            Clear,
        }

        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> where T : IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        public event OnListChangedDelegate OnListChanged;

        private readonly List<T> _items = new List<T>();

        public NetworkList() { }

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set
            {
                T previous = _items[index];
                // An equal value is no change and sends nothing.
                if (previous.Equals(value)) return;
                _items[index] = value;
                Raise(NetworkListEvent<T>.EventType.Value, value, index, previous);
            }
        }

        public void Add(T item)
        {
            _items.Add(item);
            Raise(NetworkListEvent<T>.EventType.Add, item, _items.Count - 1);
        }

        public void RemoveAt(int index)
        {
            T item = _items[index];
            _items.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.RemoveAt, item, index);
        }

        public void Clear()
        {
            _items.Clear();
            Raise(NetworkListEvent<T>.EventType.Clear, default, 0);
        }

        // Walks by index, so a change made while iterating does not throw (as with Unity's list).
        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < _items.Count; i++)
                yield return _items[i];
        }

        private void Raise(NetworkListEvent<T>.EventType type, T value, int index, T previous = default)
        {
            OnListChanged?.Invoke(new NetworkListEvent<T>
            {
                Type = type,
                Value = value,
                Index = index,
                PreviousValue = previous,
            });
        }
    }
}
