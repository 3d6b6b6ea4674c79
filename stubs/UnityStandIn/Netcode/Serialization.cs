// Stand-in for Unity's Netcode for GameObjects API (not the engine): the serialization
// interfaces. Nothing goes over a wire here, so the stand-in never calls NetworkSerialize itself.
namespace Unity.Netcode
{
    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        void SerializeValue<TValue>(ref TValue value);
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter _impl;

        internal BufferSerializer(TReaderWriter impl) { _impl = impl; }

        public bool IsReader => _impl.IsReader;
        public bool IsWriter => _impl.IsWriter;

        public void SerializeValue<TValue>(ref TValue value) => _impl.SerializeValue(ref value);
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }
}
