// Stand-in of FishNet's NetworkManager, ServerManager and ClientManager for running the plug-in here:
// one host process is server and client at once. The server keeps its clients and spawned objects;
// Spawn and Despawn mark objects spawned or not and run their network callbacks.
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing
{
    /// <summary>
    /// The network root. Its ServerManager and ClientManager are components on the same GameObject,
    /// added on first use. Not in FishNet: StartHost starts both.
    /// </summary>
    public sealed class NetworkManager : MonoBehaviour
    {
        private ServerManager _serverManager;
        private ClientManager _clientManager;

        /// <summary>The connection of nobody: owner of unowned objects.</summary>
        public static NetworkConnection EmptyConnection { get; } = new NetworkConnection();

        public ServerManager ServerManager
        {
            get
            {
                if (_serverManager == null)
                {
                    _serverManager = GetComponent<ServerManager>();
                    if (_serverManager == null)
                    {
                        _serverManager = gameObject.AddComponent<ServerManager>();
                    }
                    _serverManager.NetworkManager = this;
                }
                return _serverManager;
            }
        }

        public ClientManager ClientManager
        {
            get
            {
                if (_clientManager == null)
                {
                    _clientManager = GetComponent<ClientManager>();
                    if (_clientManager == null)
                    {
                        _clientManager = gameObject.AddComponent<ClientManager>();
                    }
                    _clientManager.NetworkManager = this;
                }
                return _clientManager;
            }
        }

        public bool IsServerStarted => ServerManager.Started;

        public bool IsClientStarted => ClientManager.Started;

        /// <summary>Not in FishNet: starts the server, then the local client on it.</summary>
        public bool StartHost()
        {
            return ServerManager.StartConnection() && ClientManager.StartConnection();
        }

        private void Awake()
        {
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
        }
    }
}

namespace FishNet.Managing.Server
{
    /// <summary>The server's spawned objects by ObjectId.</summary>
    public sealed class ServerObjects
    {
        private int _nextObjectId;

        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();

        internal int GetNextObjectId()
        {
            return _nextObjectId++;
        }
    }

    public sealed class ServerManager : MonoBehaviour
    {
        private int _nextClientId;

        public NetworkManager NetworkManager { get; internal set; }

        public bool Started { get; private set; }

        /// <summary>Connected clients by ClientId.</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        public ServerObjects Objects { get; } = new ServerObjects();

        public bool StartConnection()
        {
            Started = true;
            return true;
        }

        /// <summary>Despawns every object, drops every client and stops the server.</summary>
        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started)
            {
                return false;
            }
            foreach (NetworkObject nob in Objects.Spawned.Values.ToList())
            {
                if (nob != null && nob.IsSpawned)
                {
                    DespawnNow(nob, DespawnType.Destroy);
                }
            }
            Objects.Spawned.Clear();
            foreach (NetworkConnection connection in Clients.Values)
            {
                connection.IsActive = false;
                connection.Objects.Clear();
            }
            Clients.Clear();
            Started = false;
            if (NetworkManager != null && NetworkManager.ClientManager.Started)
            {
                NetworkManager.ClientManager.StopConnection();
            }
            return true;
        }

        /// <summary>
        /// Not in FishNet: connects another client to this server (another player in the same
        /// process) and returns its connection, for the host and tests.
        /// </summary>
        public NetworkConnection ConnectRemoteClient()
        {
            return AddClient();
        }

        internal NetworkConnection AddClient()
        {
            if (!Started)
            {
                Debug.LogWarning("Cannot add a client because the server is not started.");
                return null;
            }
            NetworkConnection connection = new NetworkConnection(NetworkManager, _nextClientId++);
            connection.IsActive = true;
            Clients[connection.ClientId] = connection;
            return connection;
        }

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default)
        {
            if (go == null)
            {
                Debug.LogWarning("GameObject cannot be spawned because it is null.");
                return;
            }
            NetworkObject nob = go.GetComponent<NetworkObject>();
            if (nob == null)
            {
                Debug.LogWarning("GameObject " + go.name + " cannot be spawned because it does not have a NetworkObject.");
                return;
            }
            Spawn(nob, ownerConnection, scene);
        }

        /// <summary>
        /// Marks the object and the NetworkObjects under it spawned with an ObjectId and owner, then runs
        /// OnStartNetwork, OnStartServer, OnOwnershipServer, OnStartClient, OnOwnershipClient on their
        /// NetworkBehaviours (the host is both server and client).
        /// </summary>
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default)
        {
            if (!Started)
            {
                Debug.LogWarning("Cannot spawn object because the server is not active.");
                return;
            }
            if (nob == null)
            {
                Debug.LogWarning("NetworkObject cannot be spawned because it is null.");
                return;
            }
            if (nob.IsSpawned)
            {
                Debug.LogWarning(nob.name + " is already spawned.");
                return;
            }

            NetworkConnection owner = ownerConnection ?? NetworkManager.EmptyConnection;
            List<NetworkObject> spawned = new List<NetworkObject>();
            foreach (NetworkObject child in nob.GetComponentsInChildren<NetworkObject>(true))
            {
                if (child == null || child.IsSpawned)
                {
                    continue;
                }
                int objectId = Objects.GetNextObjectId();
                child.SetSpawned(NetworkManager, objectId, owner);
                Objects.Spawned[objectId] = child;
                if (owner.IsValid)
                {
                    owner.Objects.Add(child);
                }
                spawned.Add(child);
            }

            foreach (NetworkObject child in spawned)
            {
                child.InvokeStartCallbacks();
            }
        }

        public void Despawn(GameObject go, DespawnType? despawnType = null)
        {
            if (go == null)
            {
                Debug.LogWarning("GameObject cannot be despawned because it is null.");
                return;
            }
            NetworkObject nob = go.GetComponent<NetworkObject>();
            if (nob == null)
            {
                Debug.LogWarning("GameObject " + go.name + " cannot be despawned because it does not have a NetworkObject.");
                return;
            }
            Despawn(nob, despawnType);
        }

        /// <summary>
        /// Runs OnStopClient, OnStopServer, OnStopNetwork, unmarks the object (and the NetworkObjects
        /// under it) and then destroys its GameObject (DespawnType.Destroy, the default) or
        /// deactivates it (DespawnType.Pool).
        /// </summary>
        public void Despawn(NetworkObject networkObject, DespawnType? despawnType = null)
        {
            if (networkObject == null)
            {
                Debug.LogWarning("NetworkObject cannot be despawned because it is null.");
                return;
            }
            if (!networkObject.IsSpawned)
            {
                Debug.LogWarning("Object " + networkObject.name + " cannot be despawned because it is not spawned.");
                return;
            }
            DespawnNow(networkObject, despawnType ?? DespawnType.Destroy);
        }

        private void DespawnNow(NetworkObject nob, DespawnType despawnType)
        {
            NetworkObject[] all = nob.GetComponentsInChildren<NetworkObject>(true);
            for (int i = all.Length - 1; i >= 0; i--)
            {
                NetworkObject child = all[i];
                if (child == null || !child.IsSpawned)
                {
                    continue;
                }
                child.InvokeStopCallbacks();
                Forget(child);
            }

            if (despawnType == DespawnType.Pool)
            {
                nob.gameObject.SetActive(false);
            }
            else
            {
                UnityEngine.Object.Destroy(nob.gameObject);
            }
        }

        /// <summary>Drops a spawned object from the server's books (despawned or destroyed).</summary>
        internal void Forget(NetworkObject nob)
        {
            NetworkObject registered;
            if (Objects.Spawned.TryGetValue(nob.SpawnedObjectId, out registered) && ReferenceEquals(registered, nob))
            {
                Objects.Spawned.Remove(nob.SpawnedObjectId);
            }
            NetworkConnection owner = nob.SpawnedOwner;
            if (owner != null)
            {
                owner.Objects.Remove(nob);
            }
            nob.SetDespawned();
        }

        internal bool IsSpawned(NetworkObject nob)
        {
            NetworkObject registered;
            return Started && nob.SpawnedObjectId >= 0 && Objects.Spawned.TryGetValue(nob.SpawnedObjectId, out registered) && ReferenceEquals(registered, nob);
        }
    }
}

namespace FishNet.Managing.Client
{
    /// <summary>The host's own client: its Connection is the local player's.</summary>
    public sealed class ClientManager : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; internal set; }

        public bool Started { get; private set; }

        /// <summary>The local client's connection (empty until started).</summary>
        public NetworkConnection Connection { get; private set; } = NetworkManager.EmptyConnection;

        /// <summary>Connects the local client to this process's server (which must be started).</summary>
        public bool StartConnection()
        {
            if (Started)
            {
                return true;
            }
            if (NetworkManager == null || !NetworkManager.ServerManager.Started)
            {
                Debug.LogWarning("Cannot start the client: this stand-in's client connects only to the server in the same process, which is not started.");
                return false;
            }
            Connection = NetworkManager.ServerManager.AddClient();
            Started = true;
            return true;
        }

        public bool StopConnection()
        {
            if (!Started)
            {
                return false;
            }
            Connection.IsActive = false;
            if (NetworkManager != null)
            {
                NetworkManager.ServerManager.Clients.Remove(Connection.ClientId);
            }
            Connection = NetworkManager.EmptyConnection;
            Started = false;
            return true;
        }
    }
}
