// Stand-in of the game's world classes for running the plug-in here: the server RPCs (boat
// input, boat skin, bait), the save manager and its current save, money, the spawn point and the
// boat prefab, layers, projectiles, explosions, audio, grills and lava, NPCs and the menus the
// plug-in clones. Each keeps the state the plug-in reads and writes and runs the game's own logic
// where the plug-in patches or calls it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The game's server object. Its RPCs are FishNet-generated pairs: the writer serialises the
/// arguments into a PooledWriter and, one process being both server and client here, hands the
/// bytes to the matching reader, which reads them back and runs the logic.
/// </summary>
public class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>The local driver's boat input: horizontal steers, vertical is throttle.</summary>
    public void SendBoatInput(half horizontal, half vertical)
    {
        RpcWriter___SendBoatInput___1949707525(horizontal, vertical);
    }

    public void RpcWriter___SendBoatInput___1949707525(half move, half turn)
    {
        PooledWriter writer = WriterPool.Retrieve();
        writer.WriteUInt16(move.value);
        writer.WriteUInt16(turn.value);
        LocalRpc.SendServerRpc(writer, RpcReader___SendBoatInput___1949707525, Channel.Unreliable);
        writer.Store();
    }

    public void RpcReader___SendBoatInput___1949707525(PooledReader reader, Channel channel, NetworkConnection conn)
    {
        half move = default;
        move.value = reader.ReadUInt16();
        half turn = default;
        turn.value = reader.ReadUInt16();
        RpcLogic___SendBoatInput___1949707525(move, turn, conn);
    }

    /// <summary>The game knows one boat: the manager's, if the sender is at its wheel.</summary>
    private void RpcLogic___SendBoatInput___1949707525(half move, half turn, NetworkConnection conn)
    {
        Boat boat = BoatManager.Boat;
        if (boat == null || boat.Driver == null || !IsSender(boat.Driver, conn))
        {
            return;
        }

        boat.ServerSetInput(move, turn);
    }

    /// <summary>Asks the server to set the boat's hull skin (the game's skin picker).</summary>
    public void SetBoatSkin(byte skin)
    {
        RpcWriter___SetBoatSkin___1246646286(skin);
    }

    public void RpcWriter___SetBoatSkin___1246646286(byte skin)
    {
        PooledWriter writer = WriterPool.Retrieve();
        writer.WriteUInt8Unpacked(skin);
        LocalRpc.SendServerRpc(writer, RpcReader___SetBoatSkin___1246646286, Channel.Reliable);
        writer.Store();
    }

    public void RpcReader___SetBoatSkin___1246646286(PooledReader reader, Channel channel, NetworkConnection conn)
    {
        byte skin = reader.ReadUInt8Unpacked();
        RpcLogic___SetBoatSkin___1246646286(skin, conn);
    }

    private void RpcLogic___SetBoatSkin___1246646286(byte skin, NetworkConnection conn)
    {
        Boat boat = BoatManager.Boat;
        if (boat != null)
        {
            boat.ServerSetSkin(skin);
        }
    }

    public void ChangeBait(Player player, byte bait)
    {
        if (player != null && player.Inventory != null)
        {
            player.Inventory.SetBait(bait);
        }
    }

    /// <summary>
    /// A client's boat input as it arrives at the server: what the client's writer sent, read by
    /// the server's reader with the client's connection.
    /// </summary>
    internal void ReceiveBoatInputFromClient(NetworkConnection client, half horizontal, half vertical)
    {
        PooledWriter writer = WriterPool.Retrieve();
        writer.WriteUInt16(horizontal.value);
        writer.WriteUInt16(vertical.value);
        LocalRpc.SendServerRpc(client, writer, RpcReader___SendBoatInput___1949707525, Channel.Unreliable);
        writer.Store();
    }

    /// <summary>A client's SetBoatSkin request byte as it arrives at the server.</summary>
    internal void ReceiveBoatSkinFromClient(NetworkConnection client, byte skin)
    {
        PooledWriter writer = WriterPool.Retrieve();
        writer.WriteUInt8Unpacked(skin);
        LocalRpc.SendServerRpc(client, writer, RpcReader___SetBoatSkin___1246646286, Channel.Reliable);
        writer.Store();
    }

    private static bool IsSender(Player player, NetworkConnection conn)
    {
        return conn != null ? Equals(player.Owner, conn) : player == Player.LocalPlayer;
    }
}

/// <summary>The loaded game save: its identity and the boat's unlocks, motor and skin.</summary>
public sealed class ServerSave
{
    public string SaveName;
    public int Money;
    public byte MotorIndex;
    public bool UnlockedBoat;
    public bool UnlockedBoatRadar;
    public byte BoatSkin;
    public Vector3 BoatSpawnPos;

    internal ServerSave Copy()
    {
        return (ServerSave)MemberwiseClone();
    }
}

/// <summary>
/// Keeps the game saves (in memory, and in SaveFolder when one is set) and the one loaded now.
/// SaveServer copies the live boat's unlocks, motor and skin into the current save.
/// </summary>
public class SaveManager : MonoBehaviour
{
    private static readonly Dictionary<string, ServerSave> Saves = new Dictionary<string, ServerSave>(StringComparer.Ordinal);

    public static SaveManager Instance { get; private set; }

    public static ServerSave CurServerSave { get; private set; }

    /// <summary>Where saves are written as "NAME.save.txt"; null keeps them in memory only.</summary>
    public static string SaveFolder { get; set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>Drops the saves kept in memory (the game process ends).</summary>
    internal static void ForgetSaves()
    {
        Saves.Clear();
    }

    /// <summary>Makes the save of this name current, reading it back if it was saved before.</summary>
    internal static ServerSave LoadSave(string saveName)
    {
        ServerSave save;
        // With a save folder the saves on disk are the game's; without one, those kept in memory.
        if (!string.IsNullOrEmpty(SaveFolder) || !Saves.TryGetValue(saveName, out save))
        {
            save = ReadFromFolder(saveName) ?? new ServerSave
            {
                SaveName = saveName,
                Money = 0,
                MotorIndex = 0,
                UnlockedBoat = true,
                UnlockedBoatRadar = true,
                BoatSkin = 0,
                BoatSpawnPos = GameScene.DefaultBoatSpawnPos,
            };
        }

        CurServerSave = save.Copy();
        return CurServerSave;
    }

    public void SaveServer(bool isQuitting)
    {
        ServerSave save = CurServerSave;
        if (save == null)
        {
            return;
        }

        Boat boat = BoatManager.Boat;
        save.UnlockedBoat = boat.BoatUnlocked;
        save.UnlockedBoatRadar = boat.BoatRadarUnlocked;
        save.MotorIndex = boat.MotorIndex;
        save.BoatSkin = boat.CurSkin;
        save.Money = MoneyManager.Money;
        save.BoatSpawnPos = SpawnManager.BoatSpawnPos;

        Saves[save.SaveName] = save.Copy();
        WriteToFolder(save);
    }

    private static void WriteToFolder(ServerSave save)
    {
        if (string.IsNullOrEmpty(SaveFolder))
        {
            return;
        }

        Directory.CreateDirectory(SaveFolder);
        string[] lines =
        {
            "SaveName=" + save.SaveName,
            "Money=" + save.Money.ToString(CultureInfo.InvariantCulture),
            "MotorIndex=" + save.MotorIndex.ToString(CultureInfo.InvariantCulture),
            "UnlockedBoat=" + save.UnlockedBoat,
            "UnlockedBoatRadar=" + save.UnlockedBoatRadar,
            "BoatSkin=" + save.BoatSkin.ToString(CultureInfo.InvariantCulture),
            "BoatSpawnPos=" + save.BoatSpawnPos.x.ToString(CultureInfo.InvariantCulture) + "," +
                save.BoatSpawnPos.y.ToString(CultureInfo.InvariantCulture) + "," +
                save.BoatSpawnPos.z.ToString(CultureInfo.InvariantCulture),
        };
        File.WriteAllLines(Path.Combine(SaveFolder, save.SaveName + ".save.txt"), lines);
    }

    private static ServerSave ReadFromFolder(string saveName)
    {
        if (string.IsNullOrEmpty(SaveFolder))
        {
            return null;
        }

        string path = Path.Combine(SaveFolder, saveName + ".save.txt");
        if (!File.Exists(path))
        {
            return null;
        }

        ServerSave save = new ServerSave { SaveName = saveName, UnlockedBoat = true, UnlockedBoatRadar = true, BoatSpawnPos = GameScene.DefaultBoatSpawnPos };
        foreach (string line in File.ReadAllLines(path))
        {
            int equals = line.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }

            string key = line.Substring(0, equals);
            string value = line.Substring(equals + 1);
            switch (key)
            {
                case "Money": int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out save.Money); break;
                case "MotorIndex": byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out save.MotorIndex); break;
                case "UnlockedBoat": bool.TryParse(value, out save.UnlockedBoat); break;
                case "UnlockedBoatRadar": bool.TryParse(value, out save.UnlockedBoatRadar); break;
                case "BoatSkin": byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out save.BoatSkin); break;
                case "BoatSpawnPos":
                    string[] parts = value.Split(',');
                    float x, y, z;
                    if (parts.Length == 3 &&
                        float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                        float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) &&
                        float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    {
                        save.BoatSpawnPos = new Vector3(x, y, z);
                    }

                    break;
            }
        }

        return save;
    }
}

/// <summary>The player's balance.</summary>
public class MoneyManager : NetworkBehaviour
{
    private int _money;

    public static MoneyManager Instance { get; private set; }

    public static int Money => Instance != null ? Instance._money : 0;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public static bool CanAfford(int amount)
    {
        return Instance != null && Instance._money >= amount;
    }

    public static void AddMoney(int amount, Player player)
    {
        if (Instance != null)
        {
            Instance._money += amount;
        }
    }

    public static void RemoveMoney(int amount, Player player)
    {
        if (Instance != null)
        {
            Instance._money = Math.Max(0, Instance._money - amount);
        }
    }

    internal static void SetMoney(int amount)
    {
        if (Instance != null)
        {
            Instance._money = amount;
        }
    }

    /// <summary>Sells an item for its worth; the item is gone.</summary>
    public static void SellItem(Item item)
    {
        if (item == null)
        {
            return;
        }

        AddMoney(item.TotalWorth, Player.LocalPlayer);
        UnityEngine.Object.Destroy(item.gameObject);
    }
}

/// <summary>Where the boat spawns, and the boat prefab the game spawns it from.</summary>
public class SpawnManager : NetworkBehaviour
{
    private Boat _boatPrefab;
    private Vector3 _boatSpawnPos;
    private Quaternion _boatSpawnRot = Quaternion.identity;

    public static SpawnManager Instance { get; private set; }

    public static Vector3 BoatSpawnPos => Instance != null ? Instance._boatSpawnPos : Vector3.zero;

    public static Quaternion BoatSpawnRot => Instance != null ? Instance._boatSpawnRot : Quaternion.identity;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    internal void Initialise(Boat prefab, Vector3 spawnPos, Quaternion spawnRot)
    {
        _boatPrefab = prefab;
        _boatSpawnPos = spawnPos;
        _boatSpawnRot = spawnRot;
    }

    /// <summary>The player travelled to another island: the boat spawn point moves there.</summary>
    internal void SetBoatSpawn(Vector3 position)
    {
        _boatSpawnPos = position;
    }
}

/// <summary>The game's layers and the masks its projectiles hit.</summary>
public class GameInfo : ScriptableObject
{
    public const int DefaultLayerIndex = 0;
    public const int BoatLayerIndex = 9;
    public const int CreatureLayerIndex = 10;
    public const int PlayerLayerIndex = 11;

    public static LayerMask BoatLayer => 1 << BoatLayerIndex;

    /// <summary>What the players' bullets hit: the world and creatures (not boats).</summary>
    public static LayerMask ProjectileHitLayer => (1 << DefaultLayerIndex) | (1 << CreatureLayerIndex);

    /// <summary>What the NPCs' bullets hit: the world, creatures and players.</summary>
    public static LayerMask NpcProjectileHitLayer => (1 << DefaultLayerIndex) | (1 << CreatureLayerIndex) | (1 << PlayerLayerIndex);
}

/// <summary>A fired bullet.</summary>
public class Projectile
{
    public Projectile(int damage, Player owner)
    {
        Damage = damage;
        Owner = owner;
    }

    public int Damage;

    public Player Owner;
}

/// <summary>A kind of projectile and the sound its hits make.</summary>
public class ProjectileType : ScriptableObject
{
    public string HitSound = "Audio/Hits/Bullet_Hit";

    public float HitSoundVolume = 0.7f;
}

/// <summary>Resolves projectile hits: creatures take the damage; the hit sound plays.</summary>
public class ProjectileManager : NetworkBehaviour
{
    public static ProjectileManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void Hit(Projectile projectile, ProjectileType projectileType, RaycastHit hit)
    {
        if (projectile == null || hit.collider == null)
        {
            return;
        }

        Creature creature = hit.collider.GetComponentInParent<Creature>();
        if (creature != null)
        {
            creature.LocalHit(projectile.Damage, hit.point, projectile.Owner);
            PlayerUI.AddHitMarker(hit.point, creature.IsDead);
        }

        if (projectileType != null)
        {
            AudioManager.PlayClipAt(projectileType.HitSound, hit.point, true, AudioDistance.Medium, projectileType.HitSoundVolume, 0.1f);
        }
    }
}

/// <summary>Explosions: the observers' RPC hurts creatures near the blast.</summary>
public class ExplosionManager : NetworkBehaviour
{
    private const float BlastReach = 6f;
    private const float BlastHurt = 60f;

    public static ExplosionManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void CreateExplosion(Vector3 position)
    {
        AudioManager.PlayClipAt("Audio/Explosions/Dynamite_Explosion", position, true, AudioDistance.Far, 1f, 0.05f);
        ObserverExplosionHit(position);
    }

    public void ObserverExplosionHit(Vector3 position)
    {
        RpcLogic___ObserverExplosionHit___2627372740(position);
    }

    private void RpcLogic___ObserverExplosionHit___2627372740(Vector3 position)
    {
        Creature[] creatures = UnityEngine.Object.FindObjectsByType<Creature>(FindObjectsSortMode.None);
        for (int i = 0; i < creatures.Length; i++)
        {
            float distance = Vector3.Distance(creatures[i].transform.position, position);
            if (distance < BlastReach)
            {
                creatures[i].LocalHit(BlastHurt * (1f - distance / BlastReach), position, null);
            }
        }
    }
}

/// <summary>How far away a played sound can be heard.</summary>
public enum AudioDistance
{
    Close,
    Medium,
    Far,
}

/// <summary>Plays sounds by path: the clip of that name (a silent placeholder) at a point.</summary>
public class AudioManager : MonoBehaviour
{
    private static readonly string[] ClipNames =
    {
        "Punch_Hit", "Melee_Hit", "Bullet_Hit", "Dynamite_Explosion", "NPC_Talk_01", "Boat_Motor", "Ocean_Ambience",
    };

    private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
    private static readonly List<string> Played = new List<string>();

    public static AudioManager Instance { get; private set; }

    /// <summary>The paths played so far (most recent last, at most 64).</summary>
    internal static IReadOnlyList<string> PlayedClips => Played;

    private void Awake()
    {
        Instance = this;
        for (int i = 0; i < ClipNames.Length; i++)
        {
            GetClip(ClipNames[i]);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>The loaded clip for a path ("Audio/NPC/NPC_Talk_01.wav" gives "NPC_Talk_01").</summary>
    internal static AudioClip GetClip(string path)
    {
        string name = Path.GetFileNameWithoutExtension((path ?? string.Empty).Replace('\\', '/'));
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        AudioClip clip;
        if (!Clips.TryGetValue(name, out clip) || clip == null)
        {
            clip = AudioClip.Create(name, 4410, 1, 44100, false);
            Clips[name] = clip;
        }

        return clip;
    }

    public static void PlayClipAt(string clipPath, Vector3 position, bool is3D, AudioDistance distance, float volume, float pitchVariance)
    {
        AudioClip clip = GetClip(clipPath);
        if (clip == null)
        {
            return;
        }

        Played.Add(clipPath);
        if (Played.Count > 64)
        {
            Played.RemoveAt(0);
        }

        GameObject holder = new GameObject("OneShotAudio " + clip.name);
        holder.transform.position = position;
        AudioSource source = holder.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = volume;
        source.spatialBlend = is3D ? 1f : 0f;
        source.Play();
        UnityEngine.Object.Destroy(holder, 1f);
    }
}

/// <summary>A grill: it cooks what lies on it and smokes.</summary>
public class GrillBox : NetworkBehaviour
{
    private float _cookPerTick = 0.05f;
    private ParticleSystem _smokeParticles;

    private void Awake()
    {
        Transform smoke = transform.Find("Smoke");
        _smokeParticles = smoke != null ? smoke.GetComponent<ParticleSystem>() : null;
    }
}

/// <summary>The island's lava lake.</summary>
public class MainLava : MonoBehaviour
{
}

/// <summary>A smaller lava pool.</summary>
public class ExtraLava : MonoBehaviour
{
}

/// <summary>Something that can be bought and inspected.</summary>
public class Purchasable : NetworkBehaviour
{
    public string DisplayName = "Item";
}

/// <summary>A villager who talks (the clip at _audioClipPath).</summary>
public class NPC : MonoBehaviour
{
    private string _audioClipPath = "Audio/NPC/NPC_Talk_01.wav";
}

/// <summary>The customisation menu; _skinButton is its skin tab.</summary>
public class ColorPicker : MonoBehaviour
{
    private Button _skinButton;

    internal void Initialise(Button skinButton)
    {
        _skinButton = skinButton;
    }
}

/// <summary>The settings menu; _sensitivitySlider is its mouse sensitivity slider.</summary>
public class ButtonManager : MonoBehaviour
{
    private Slider _sensitivitySlider;

    internal void Initialise(Slider sensitivitySlider)
    {
        _sensitivitySlider = sensitivitySlider;
    }
}
