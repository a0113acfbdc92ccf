namespace FishNet.Object
{
    public class NetworkObject : UnityEngine.MonoBehaviour {}
    public abstract class NetworkBehaviour : UnityEngine.MonoBehaviour {}
}
