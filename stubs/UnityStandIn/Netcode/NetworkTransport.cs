// Stand-in for Unity's Netcode for GameObjects API (not the engine): the transport base and the
// Unity Transport component. No socket is opened; the address is only kept.
using System;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : UnityEngine.MonoBehaviour
    {
        public abstract ulong GetCurrentRtt(ulong clientId);
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData
            {
                Address = ipv4Address,
                Port = port,
                ServerListenAddress = listenAddress,
            };
        }

        // Every peer is in this process: no round trip.
        public override ulong GetCurrentRtt(ulong clientId) => 0;
    }
}
