// Stand-in of FishNet's NetworkObject and NetworkBehaviour for running the plug-in here: an object is
// spawned while the server's book (ServerManager.Objects.Spawned) holds it, so a copy made by
// Instantiate is never spawned until it is spawned itself; behaviours answer from their NetworkObject.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using UnityEngine;

namespace FishNet.Object
{
    public enum DespawnType : byte
    {
        Destroy = 0,
        Pool = 1
    }

    /// <summary>The networked identity of a GameObject: ObjectId, owner and spawned state.</summary>
    public class NetworkObject : MonoBehaviour
    {
        [NonSerialized]
        private int _objectId = -1;

        [NonSerialized]
        private NetworkConnection _owner;

        [NonSerialized]
        private NetworkManager _networkManager;

        /// <summary>Id given by the server on spawn; -1 when not spawned.</summary>
        public int ObjectId => IsSpawned ? _objectId : -1;

        /// <summary>True while the server has this object spawned.</summary>
        public bool IsSpawned
        {
            get
            {
                if (this == null || _networkManager == null || _objectId < 0)
                {
                    return false;
                }
                return _networkManager.ServerManager.IsSpawned(this);
            }
        }

        /// <summary>The owning connection; the empty connection when unowned or not spawned.</summary>
        public NetworkConnection Owner => IsSpawned && _owner != null ? _owner : NetworkManager.EmptyConnection;

        /// <summary>True when the local client owns this object.</summary>
        public bool IsOwner => IsSpawned && Owner.IsLocalClient;

        public NetworkManager NetworkManager => _networkManager != null ? _networkManager : InstanceFinder.NetworkManager;

        public ServerManager ServerManager => NetworkManager == null ? null : NetworkManager.ServerManager;

        public ClientManager ClientManager => NetworkManager == null ? null : NetworkManager.ClientManager;

        public bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;

        public bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;

        /// <summary>Despawns this object on the server (destroys it by default).</summary>
        public void Despawn(DespawnType? despawnType = null)
        {
            ServerManager server = ServerManager;
            if (server == null)
            {
                Debug.LogWarning("Cannot despawn " + name + " because there is no NetworkManager.");
                return;
            }
            server.Despawn(this, despawnType);
        }

        internal void SetSpawned(NetworkManager manager, int objectId, NetworkConnection owner)
        {
            _networkManager = manager;
            _objectId = objectId;
            _owner = owner;
        }

        /// <summary>The owner recorded at spawn or ownership change, spawned or not.</summary>
        internal NetworkConnection SpawnedOwner => _owner;

        /// <summary>The id recorded at spawn, spawned or not (a copy made by Instantiate keeps it).</summary>
        internal int SpawnedObjectId => _objectId;

        internal void SetDespawned()
        {
            _objectId = -1;
            _owner = null;
        }

        /// <summary>The NetworkBehaviours whose NetworkObject is this one.</summary>
        internal List<NetworkBehaviour> GetBehaviours()
        {
            List<NetworkBehaviour> result = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour != null && ReferenceEquals(behaviour.NetworkObject, this))
                {
                    result.Add(behaviour);
                }
            }
            return result;
        }

        internal void InvokeStartCallbacks()
        {
            List<NetworkBehaviour> behaviours = GetBehaviours();
            NetworkConnection unowned = NetworkManager.EmptyConnection;
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartNetwork();
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartServer();
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnOwnershipServer(unowned);
            if (IsClientStarted)
            {
                foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartClient();
                foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnOwnershipClient(unowned);
            }
        }

        internal void InvokeStopCallbacks()
        {
            List<NetworkBehaviour> behaviours = GetBehaviours();
            if (IsClientStarted)
            {
                foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStopClient();
            }
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStopServer();
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStopNetwork();
        }

        // Destroying a spawned object without despawning it takes it off the server's books.
        private void OnDestroy()
        {
            if (_networkManager != null && _objectId >= 0)
            {
                _networkManager.ServerManager.Forget(this);
            }
        }
    }

    /// <summary>
    /// A networked script. Its NetworkObject is the nearest one on its GameObject or a parent; the
    /// spawned state, owner and roles come from it. The On* callbacks run on spawn, despawn and
    /// ownership change, as FishNet's do.
    /// </summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>The nearest NetworkObject on this GameObject or its parents (inactive ones too).</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                if (this == null)
                {
                    return null;
                }
                for (Transform current = transform; current != null; current = current.parent)
                {
                    NetworkObject found = current.GetComponent<NetworkObject>();
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }
        }

        public bool IsSpawned
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob != null && nob.IsSpawned;
            }
        }

        public int ObjectId
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob == null ? -1 : nob.ObjectId;
            }
        }

        public NetworkConnection Owner
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob == null ? NetworkManager.EmptyConnection : nob.Owner;
            }
        }

        public bool IsOwner
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob != null && nob.IsOwner;
            }
        }

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob != null ? nob.NetworkManager : InstanceFinder.NetworkManager;
            }
        }

        public ServerManager ServerManager => NetworkManager == null ? null : NetworkManager.ServerManager;

        public ClientManager ClientManager => NetworkManager == null ? null : NetworkManager.ClientManager;

        public bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;

        public bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;

        /// <summary>Despawns this behaviour's NetworkObject.</summary>
        public void Despawn(DespawnType? despawnType = null)
        {
            NetworkObject nob = NetworkObject;
            if (nob == null)
            {
                Debug.LogWarning("Cannot despawn " + name + " because it has no NetworkObject.");
                return;
            }
            nob.Despawn(despawnType);
        }

        public virtual void OnStartNetwork()
        {
        }

        public virtual void OnStopNetwork()
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnOwnershipServer(NetworkConnection prevOwner)
        {
        }

        public virtual void OnOwnershipClient(NetworkConnection prevOwner)
        {
        }
    }
}
