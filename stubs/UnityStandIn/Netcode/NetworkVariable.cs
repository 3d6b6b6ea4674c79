// Stand-in for Unity's Netcode for GameObjects API (not the engine): a replicated value. Every
// peer is the host here, so a write is the authoritative value and raises OnValueChanged at once.
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission
    {
        Everyone,
        Owner,
    }

    public enum NetworkVariableWritePermission
    {
        Server,
        Owner,
    }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        // A public field as in Unity, so callers subscribe with += and -=.
        public OnValueChangedDelegate OnValueChanged;

        private T _value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                // Only a real change counts, as Unity compares before marking the value dirty.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }
}
