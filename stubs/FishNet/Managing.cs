namespace FishNet.Managing
{
    public sealed class NetworkManager : UnityEngine.MonoBehaviour {}
    public sealed class ServerManager : UnityEngine.MonoBehaviour {}
}
