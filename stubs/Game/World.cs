using FishNet.Object;
using UnityEngine;

public class Server : NetworkBehaviour
{
    public void RpcWriter___SendBoatInput___1949707525(Unity.Mathematics.half move, Unity.Mathematics.half turn) {}
    public void RpcReader___SendBoatInput___1949707525(FishNet.Serializing.PooledReader reader, FishNet.Transporting.Channel channel, FishNet.Connection.NetworkConnection conn) {}
}
public class SaveManager : MonoBehaviour
{
    public void SaveServer(bool a) {}
}
public class MoneyManager : NetworkBehaviour {}
public class SpawnManager : NetworkBehaviour {}
public class GameInfo : ScriptableObject {}
public class ProjectileManager : NetworkBehaviour {}
public class Projectile {}
public enum ProjectileType { Bullet }
public class ExplosionManager : NetworkBehaviour {}
public class AudioManager : MonoBehaviour {}
public class GrillBox : NetworkBehaviour {}
public class MainLava : MonoBehaviour {}
public class ExtraLava : MonoBehaviour {}
public class Purchasable : NetworkBehaviour {}
public class NPC : MonoBehaviour {}
public class ColorPicker : MonoBehaviour {}
public class ButtonManager : MonoBehaviour {}
