// Stand-in for Unity's Netcode for GameObjects API (not the engine): RPC declarations. The host
// is every peer, so an RPC method is a plain method that runs where it is called.
using System;

namespace Unity.Netcode
{
    public enum SendTo
    {
        Owner,
        NotOwner,
        Server,
        Everyone,
        ClientsAndHost,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { }
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }

    // A default value names client 0, the host itself: every RPC is sent by the local peer.
    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }
}
