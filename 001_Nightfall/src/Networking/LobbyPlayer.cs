/*
 * Entry serialized as ClientId, Name, Vote in that order; Equals compares all three fields, so a
 * change of name or vote counts as a different value.
 */
using Unity.Collections;
using Unity.Netcode;

namespace Nightfall.Networking
{
    /// <summary>Ein Eintrag in der gespiegelten Lobbyliste.</summary>
    public struct LobbyPlayer : INetworkSerializable, System.IEquatable<LobbyPlayer>
    {
        public ulong ClientId;
        public FixedString32Bytes Name;
        public int Vote;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref ClientId);
            serializer.SerializeValue(ref Name);
            serializer.SerializeValue(ref Vote);
        }

        public bool Equals(LobbyPlayer other) => ClientId == other.ClientId && Name.Equals(other.Name) && Vote == other.Vote;
    }
}
