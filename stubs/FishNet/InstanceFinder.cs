// Stand-in of FishNet's InstanceFinder for running the plug-in here: finds the scene's NetworkManager
// and answers from it (IsServerStarted is true on the host once its ServerManager is started).
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        private static NetworkManager _networkManager;

        /// <summary>The first live NetworkManager in the scene, or null.</summary>
        public static NetworkManager NetworkManager
        {
            get
            {
                if (_networkManager == null)
                {
                    NetworkManager[] found = UnityEngine.Object.FindObjectsByType<NetworkManager>(FindObjectsSortMode.None);
                    _networkManager = found.Length > 0 ? found[0] : null;
                }
                return _networkManager;
            }
        }

        public static ServerManager ServerManager
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager == null ? null : manager.ServerManager;
            }
        }

        public static ClientManager ClientManager
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager == null ? null : manager.ClientManager;
            }
        }

        public static bool IsServerStarted
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager != null && manager.IsServerStarted;
            }
        }

        public static bool IsClientStarted
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager != null && manager.IsClientStarted;
            }
        }
    }
}
