// Stand-in for Unity's Netcode for GameObjects API (not the engine): the serialization
// interfaces. Nothing goes over a wire here, so the stand-in never calls NetworkSerialize itself.
namespace Unity.Netcode
{
    public interface IReaderWriter
    {
    }

    // Never constructed: only the game's NetworkSerialize methods name it.
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        public void SerializeValue<TValue>(ref TValue value) { }
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }
}
