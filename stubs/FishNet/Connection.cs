// Stand-in of FishNet's NetworkConnection for running the plug-in here: one host process, where the
// server hands out client ids; the host's own client has a connection, and a test or the host can
// add more client connections (ServerManager.ConnectRemoteClient) to act as other players.
using System;
using System.Collections.Generic;
using FishNet.Managing;

namespace FishNet.Connection
{
    /// <summary>A client as the server knows it. Two connections are equal when their ClientId is.</summary>
    public class NetworkConnection : IEquatable<NetworkConnection>
    {
        public const int UNSET_CLIENTID_VALUE = -1;

        /// <summary>An empty (invalid) connection, ClientId -1.</summary>
        public NetworkConnection()
        {
            ClientId = UNSET_CLIENTID_VALUE;
        }

        public NetworkConnection(NetworkManager manager, int clientId)
        {
            NetworkManager = manager;
            ClientId = clientId;
        }

        public NetworkManager NetworkManager { get; private set; }

        public int ClientId { get; private set; }

        /// <summary>True for a connection with a client id (not the empty connection).</summary>
        public bool IsValid => ClientId >= 0;

        /// <summary>True while the client is connected to the server.</summary>
        public bool IsActive { get; internal set; }

        /// <summary>True when this is the local client's own connection (the host's).</summary>
        public bool IsLocalClient
        {
            get
            {
                if (!IsValid || (object)NetworkManager == null)
                {
                    return false;
                }
                NetworkConnection local = NetworkManager.ClientManager.Connection;
                return local != null && local.IsValid && local.ClientId == ClientId;
            }
        }

        /// <summary>Spawned objects this connection owns.</summary>
        public HashSet<FishNet.Object.NetworkObject> Objects { get; } = new HashSet<FishNet.Object.NetworkObject>();

        public bool Equals(NetworkConnection other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return IsValid && other.IsValid && ClientId == other.ClientId;
        }

        public override bool Equals(object obj) => Equals(obj as NetworkConnection);

        public override int GetHashCode() => ClientId;

        public override string ToString()
        {
            return "Id [" + ClientId + "] Address [" + (IsLocalClient ? "localhost" : "remote") + "]";
        }
    }
}
