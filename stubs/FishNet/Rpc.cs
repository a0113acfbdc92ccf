// Stand-in of FishNet's RPC delivery for running the plug-in here: server and clients are one process,
// so an RPC writer's bytes go straight to the matching reader. The game stand-in's RpcWriter___X writes
// its arguments with a PooledWriter and calls LocalRpc.SendServerRpc(writer, RpcReader___X); the reader
// gets a PooledReader over a copy of those bytes, the channel and the sending client's connection.
using System;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object.Delegating;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Object.Delegating
{
    /// <summary>Reads a ServerRpc's arguments on the server: (reader, channel, sending connection).</summary>
    public delegate void ServerRpcDelegate(PooledReader reader, Channel channel, NetworkConnection sender);
}

namespace FishNet.Object
{
    /// <summary>
    /// Not part of FishNet: in-process RPC delivery. A ServerRpc is sent by the current sender: the
    /// host's own client (ClientManager.Connection), or inside SendAs the connection given there (a
    /// second player made with ServerManager.ConnectRemoteClient).
    /// </summary>
    public static class LocalRpc
    {
        private static NetworkConnection _senderOverride;

        /// <summary>The connection ServerRpcs are sent from right now.</summary>
        public static NetworkConnection Sender
        {
            get
            {
                if (_senderOverride != null)
                {
                    return _senderOverride;
                }
                NetworkManager manager = InstanceFinder.NetworkManager;
                return manager == null ? NetworkManager.EmptyConnection : manager.ClientManager.Connection;
            }
        }

        /// <summary>Runs send (e.g. a game RpcWriter call) as the client of the given connection.</summary>
        public static void SendAs(NetworkConnection sender, Action send)
        {
            NetworkConnection previous = _senderOverride;
            _senderOverride = sender;
            try
            {
                send();
            }
            finally
            {
                _senderOverride = previous;
            }
        }

        /// <summary>
        /// Client to server: hands the written bytes to reader with the Sender's connection. Needs a
        /// started server and, without SendAs, a started local client (as FishNet would).
        /// </summary>
        public static void SendServerRpc(PooledWriter writer, ServerRpcDelegate reader, Channel channel = Channel.Reliable)
        {
            SendServerRpc(Sender, writer, reader, channel);
        }

        /// <summary>Client to server from the given connection (e.g. a remote client's).</summary>
        public static void SendServerRpc(NetworkConnection sender, PooledWriter writer, ServerRpcDelegate reader, Channel channel = Channel.Reliable)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            NetworkManager manager = InstanceFinder.NetworkManager;
            if (manager == null || !manager.IsServerStarted)
            {
                Debug.LogWarning("Cannot send ServerRpc because the server is not active.");
                return;
            }
            if (sender == null || !sender.IsActive)
            {
                Debug.LogWarning("Cannot send ServerRpc because the sending client is not connected.");
                return;
            }
            PooledReader pooledReader = ReaderPool.Retrieve(Copy(writer), manager);
            try
            {
                reader(pooledReader, channel, sender);
            }
            finally
            {
                pooledReader.Store();
            }
        }

        private static byte[] Copy(Writer writer)
        {
            ArraySegment<byte> written = writer.GetArraySegment();
            byte[] bytes = new byte[written.Count];
            Buffer.BlockCopy(written.Array, written.Offset, bytes, 0, written.Count);
            return bytes;
        }
    }
}
