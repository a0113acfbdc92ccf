// Stand-in of the game's scene for running the plug-in here: instead of a scene file, Build
// creates in code what a game load creates (camera, local player, managers, the boat prefab and
// the original boat, UI and menus), and Load saves and swaps scenes as loading a game save does.
// The static methods below are the game's part of the example host's commands (drive, leave,
// walk, island, shoot, fire, punch, melee, disc, explode, bump, lava, grill, catch, sellfish,
// client, clientinput, money), so the host only parses text and calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

public static class GameScene
{
    public static readonly Vector3 DefaultBoatSpawnPos = new Vector3(0f, 0f, 20f);

    internal const string BoatShaderName = BoatSkins.BoatShaderName;
    internal const string ScreenShaderName = "Unlit/Texture";
    internal const string GlassShaderName = "Universal Render Pipeline/Lit";

    /// <summary>Where the player stands after a load: on the dock, 6 m behind the boat.</summary>
    private static readonly Vector3 PlayerOffsetFromSpawn = new Vector3(0f, 0.5f, -6f);
    private static readonly Vector3 HullSize = new Vector3(2.4f, 1f, 5.5f);

    private static NetworkConnection _clientConnection;
    private static Player _clientPlayer;
    private static Gun _gun;
    private static Melee _melee;
    private static Disc _disc;
    private static GameObject _grillPrefab;
    private static GameSceneRunner _runner;

    /// <summary>The save the scene was built for.</summary>
    public static string CurrentSaveName { get; private set; }

    /// <summary>Builds the scene of a loaded game save.</summary>
    public static void Build(string saveName)
    {
        CurrentSaveName = saveName;
        EnsureNetwork();
        ServerSave save = SaveManager.LoadSave(saveName);
        LayerMask.SetLayerName(GameInfo.BoatLayerIndex, "Boat");
        LayerMask.SetLayerName(GameInfo.CreatureLayerIndex, "Creature");
        LayerMask.SetLayerName(GameInfo.PlayerLayerIndex, "Player");

        GameObject cameraObject = new GameObject("Main Camera");
        cameraObject.tag = "MainCamera";
        cameraObject.AddComponent<Camera>();

        _runner = new GameObject("GameSceneRunner").AddComponent<GameSceneRunner>();
        new GameObject("SaveManager").AddComponent<SaveManager>();
        new GameObject("AudioManager").AddComponent<AudioManager>();
        Server server = AddNetworked<Server>("Server");
        BoatManager boatManager = AddNetworked<BoatManager>("BoatManager");
        MoneyManager moneyManager = AddNetworked<MoneyManager>("MoneyManager");
        SpawnManager spawnManager = AddNetworked<SpawnManager>("SpawnManager");
        ProjectileManager projectileManager = AddNetworked<ProjectileManager>("ProjectileManager");
        ExplosionManager explosionManager = AddNetworked<ExplosionManager>("ExplosionManager");
        MoneyManager.SetMoney(save.Money);

        BuildUi();
        new GameObject("Villager").AddComponent<NPC>();

        Boat prefab = BuildBoatPrefab();
        _grillPrefab = BuildGrillPrefab();
        spawnManager.Initialise(prefab, save.BoatSpawnPos, Quaternion.identity);

        Player player = BuildPlayer("Player", SpawnManager.BoatSpawnPos + PlayerOffsetFromSpawn);
        Player.SetLocalPlayer(player);
        BuildItems(player);

        Spawn(server.gameObject, null);
        Spawn(boatManager.gameObject, null);
        Spawn(moneyManager.gameObject, null);
        Spawn(spawnManager.gameObject, null);
        Spawn(projectileManager.gameObject, null);
        Spawn(explosionManager.gameObject, null);
        Spawn(player.gameObject, InstanceFinder.ClientManager.Connection);

        Boat boat = UnityEngine.Object.Instantiate(prefab, SpawnManager.BoatSpawnPos, SpawnManager.BoatSpawnRot);
        boat.gameObject.name = "Boat";
        ApplySave(boat, save);
        Spawn(boat.gameObject, null);
        BoatManager.SetBoat(boat.GetComponentsInChildren<Collider>(true), boat);

        _clientConnection = null;
        _clientPlayer = null;
    }

    /// <summary>The network root (kept across loads), started as host.</summary>
    private static void EnsureNetwork()
    {
        NetworkManager manager = InstanceFinder.NetworkManager;
        if (manager == null)
        {
            manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        }

        if (!manager.IsServerStarted || !manager.IsClientStarted)
        {
            manager.StartHost();
        }
    }

    /// <summary>Saves the current game, unloads its scene and builds the scene of another save.</summary>
    public static void Load(string saveName)
    {
        SaveGame(false);
        Engine.UnloadScene();
        // The loading screen: the chosen save is current for a frame before its scene is built.
        SaveManager.LoadSave(saveName);
        Engine.Step();
        Build(saveName);
    }

    /// <summary>The game's save (SaveManager.SaveServer); an exception is logged, as Unity does.</summary>
    public static void SaveGame(bool isQuitting)
    {
        if (SaveManager.Instance == null)
        {
            return;
        }

        try
        {
            SaveManager.Instance.SaveServer(isQuitting);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    /// <summary>The game saves as it does on quit (SaveManager.SaveServer(true)).</summary>
    public static void Save()
    {
        SaveGame(true);
    }

    /// <summary>The game exits: every scene object goes, and the saves it kept in memory with it.</summary>
    public static void Exit()
    {
        foreach (UnityEngine.Object obj in Resources.FindObjectsOfTypeAll(typeof(GameObject)))
        {
            if (obj != null && ((GameObject)obj).transform.parent == null) UnityEngine.Object.DestroyImmediate(obj);
        }
        SaveManager.ForgetSaves();
    }

    /// <summary>
    /// What the player could see, one item a line: "money M"; "player slot=N item=NAME/- bait=B";
    /// one "boat I ..." line a boat (name order); "text \"...\"" for each shown UI Text and
    /// TextMesh, newlines as \n.
    /// </summary>
    public static List<string> State()
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        List<string> lines = new List<string>();
        lines.Add("money " + MoneyManager.Money.ToString(c));
        Player player = Player.LocalPlayer;
        if (player != null)
        {
            Item held = player.Holding.HeldItem;
            lines.Add("player slot=" + player.Inventory.SelectedSlot.ToString(c) + " item=" + (held != null ? held.name : "-")
                + " bait=" + player.Inventory.CurrentBait.ToString(c));
        }

        Boat[] boats = GetBoats();
        for (int i = 0; i < boats.Length; i++)
        {
            Boat boat = boats[i];
            Vector3 p = boat.transform.position;
            StringBuilder line = new StringBuilder();
            line.Append("boat ").Append((i + 1).ToString(c)).Append(" \"").Append(boat.name).Append('"');
            line.Append(" spawned=").Append(boat.IsSpawned ? '1' : '0');
            line.Append(" active=").Append(boat.gameObject.activeInHierarchy ? '1' : '0');
            line.Append(" pos=").Append(p.x.ToString("F2", c)).Append(',').Append(p.y.ToString("F2", c)).Append(',').Append(p.z.ToString("F2", c));
            line.Append(" motorIndex=").Append(boat.MotorIndex.ToString(c));
            line.Append(" skin=").Append(boat.CurSkin.ToString(c));
            string[] parts = { "hull", "wheel", "throttle", "motor", "mount", "radar" };
            for (int j = 0; j < parts.Length; j++)
            {
                line.Append(' ').Append(parts[j]).Append('=').Append(PartColour(GetPartRenderer(boat, parts[j])));
            }

            line.Append(" driver=").Append(boat.Driver != null ? boat.Driver.name : "-");
            lines.Add(line.ToString());
        }

        foreach (Text text in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
        {
            if (text.isActiveAndEnabled && !string.IsNullOrEmpty(text.text))
            {
                lines.Add("text \"" + text.text.Replace("\n", "\\n") + "\"");
            }
        }

        foreach (TextMesh mesh in UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
        {
            if (mesh.gameObject.activeInHierarchy && !string.IsNullOrEmpty(mesh.text))
            {
                lines.Add("text \"" + mesh.text.Replace("\n", "\\n") + "\"");
            }
        }

        return lines;
    }

    /// <summary>The first material colour of a renderer as RRGGBB (_BaseColor, else _Color), or "-".</summary>
    private static string PartColour(Renderer renderer)
    {
        Material[] materials = renderer != null ? renderer.sharedMaterials : null;
        Material material = materials != null && materials.Length > 0 ? materials[0] : null;
        if (material == null)
        {
            return "-";
        }

        Color colour;
        if (material.HasProperty("_BaseColor"))
        {
            colour = material.GetColor("_BaseColor");
        }
        else if (material.HasProperty("_Color"))
        {
            colour = material.GetColor("_Color");
        }
        else
        {
            return "-";
        }

        return ColorUtility.ToHtmlStringRGB(colour);
    }

    /// <summary>The live boats in name order (the original "Boat" first).</summary>
    public static Boat[] GetBoats()
    {
        Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
        Array.Sort(boats, (a, b) => string.CompareOrdinal(a.name, b.name));
        return boats;
    }

    /// <summary>Boat N (1-based, in name order), or null.</summary>
    public static Boat GetBoat(int number)
    {
        Boat[] boats = GetBoats();
        return number >= 1 && number <= boats.Length ? boats[number - 1] : null;
    }

    /// <summary>
    /// The first renderer of a part of a boat: "hull", "wheel", "throttle", "motor", "mount" or
    /// "radar" (motor and mount of the motor fitted now).
    /// </summary>
    public static Renderer GetPartRenderer(Boat boat, string part)
    {
        if (boat == null)
        {
            return null;
        }

        string name;
        Transform root = boat.transform;
        switch (part)
        {
            case "hull": name = "Boat"; break;
            case "wheel": name = "Wheel"; break;
            case "throttle": name = "ThrottleLever"; break;
            case "radar": name = "RadarBase"; break;
            case "motor":
            case "mount":
                name = part == "motor" ? "Engine" : "MotorMount";
                root = boat.CurrentMotor != null ? boat.CurrentMotor.transform : null;
                break;
            default: return null;
        }

        if (root == null)
        {
            return null;
        }

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i].gameObject.name == name)
            {
                return renderers[i];
            }
        }

        return null;
    }

    public static void SetMoney(int amount)
    {
        MoneyManager.SetMoney(amount);
    }

    /// <summary>
    /// The player buys motor upgrade N (0-2) at the game's shop: the original boat gets that motor
    /// and the current save records it as bought.
    /// </summary>
    public static bool BuyMotor(int motorIndex)
    {
        Boat boat = GetBoat(1);
        ServerSave save = SaveManager.CurServerSave;
        if (boat == null || save == null || motorIndex < 0 || motorIndex > 2)
        {
            return false;
        }

        boat.SetMotorFromSave((byte)motorIndex);
        save.MotorIndex = (byte)motorIndex;
        return true;
    }

    /// <summary>The local player steps to boat N's wheel and uses it (BoatInteractable.Interact).</summary>
    public static bool Drive(int number)
    {
        Boat boat = GetBoat(number);
        Player player = Player.LocalPlayer;
        if (boat == null || player == null)
        {
            return false;
        }

        if (player.DrivenBoat == boat)
        {
            return true;
        }

        player.transform.position = boat.Seat.position;
        BoatInteractable interactable = boat.GetComponentInChildren<BoatInteractable>(true);
        if (interactable == null)
        {
            return false;
        }

        interactable.Interact();
        return boat.Driver == player;
    }

    /// <summary>The local player lets go of the wheel (BoatInteractable.Interact again).</summary>
    public static bool Leave()
    {
        Player player = Player.LocalPlayer;
        Boat boat = player != null ? player.DrivenBoat : null;
        if (boat == null)
        {
            return false;
        }

        BoatInteractable interactable = boat.GetComponentInChildren<BoatInteractable>(true);
        if (interactable != null)
        {
            interactable.Interact();
        }

        return player.DrivenBoat == null;
    }

    /// <summary>The local player walks to a point (leaving the wheel first).</summary>
    public static void Walk(Vector3 position)
    {
        Player player = Player.LocalPlayer;
        if (player == null)
        {
            return;
        }

        if (player.DrivenBoat != null)
        {
            Leave();
        }

        player.transform.position = position;
    }

    /// <summary>The player travels to another island: the boat spawn point moves there.</summary>
    public static void Island(Vector3 position)
    {
        if (SpawnManager.Instance != null)
        {
            SpawnManager.Instance.SetBoatSpawn(position);
        }
    }

    /// <summary>A bullet of the given damage flies at boat N from its side (ProjectileManager.Hit).</summary>
    public static bool Shoot(int number, float damage)
    {
        Boat boat = GetBoat(number);
        if (boat == null || ProjectileManager.Instance == null)
        {
            return false;
        }

        Vector3 target = boat.transform.position + Vector3.up * 0.4f;
        Vector3 origin = target + boat.transform.right * 12f;
        RaycastHit hit;
        if (!Physics.Raycast(origin, (target - origin).normalized, out hit, 20f, GameInfo.ProjectileHitLayer, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        ProjectileManager.Instance.Hit(new Projectile(Mathf.RoundToInt(damage), null), BulletType, hit);
        return true;
    }

    /// <summary>The player aims the camera at boat N and fires the gun (Gun.FireBullet).</summary>
    public static bool Fire(int number)
    {
        Boat boat = GetBoat(number);
        Player player = Player.LocalPlayer;
        Camera camera = Camera.main;
        if (boat == null || player == null || camera == null || _gun == null)
        {
            return false;
        }

        player.Holding.SetHeldItem(_gun);
        Vector3 eye = player.EyePosition;
        Vector3 target = boat.transform.position + Vector3.up * 0.4f;
        camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye, Vector3.up));
        _gun.Shoot();
        return true;
    }

    /// <summary>The player punches boat N's hull (PlayerPunching.HitTarget).</summary>
    public static bool Punch(int number)
    {
        Boat boat = GetBoat(number);
        Player player = Player.LocalPlayer;
        PlayerPunching punching = player != null ? player.GetComponent<PlayerPunching>() : null;
        Collider hull = GetHullCollider(boat);
        if (punching == null || hull == null)
        {
            return false;
        }

        player.Holding.SetHeldItem(null);
        punching.Punch(hull.transform, hull.bounds.ClosestPoint(player.EyePosition));
        return true;
    }

    /// <summary>The player swings a melee weapon of the given damage at boat N (Melee.HitTarget).</summary>
    public static bool MeleeHit(int number, float damage)
    {
        Boat boat = GetBoat(number);
        Player player = Player.LocalPlayer;
        Collider hull = GetHullCollider(boat);
        if (player == null || hull == null || _melee == null)
        {
            return false;
        }

        _melee.SetSharpness(damage);
        player.Holding.SetHeldItem(_melee);
        _melee.Swing(hull.transform, hull.bounds.ClosestPoint(player.EyePosition));
        return true;
    }

    /// <summary>
    /// The player takes the disc, and a frame later throws it at boat N at 12 m/s; it strikes the
    /// hull (a collision the host reports: Disc.OnCollisionEnter).
    /// </summary>
    public static bool ThrowDisc(int number)
    {
        Boat boat = GetBoat(number);
        Player player = Player.LocalPlayer;
        Collider hull = GetHullCollider(boat);
        if (player == null || hull == null || _disc == null || _runner == null)
        {
            return false;
        }

        player.Holding.SetHeldItem(_disc);
        _runner.StartCoroutine(ThrowDiscLater(player, hull));
        return true;
    }

    private static IEnumerator ThrowDiscLater(Player player, Collider hull)
    {
        yield return null;
        if (player == null || hull == null || _disc == null)
        {
            yield break;
        }

        player.Holding.SetHeldItem(null);
        Vector3 contact = hull.bounds.ClosestPoint(player.EyePosition);
        Vector3 direction = contact - player.EyePosition;
        direction.y = 0f;
        direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
        Vector3 velocity = direction * 12f;
        _disc.transform.position = contact - direction * 0.1f;
        Rigidbody body = _disc.Rig;
        if (body != null)
        {
            body.position = _disc.transform.position;
            body.linearVelocity = velocity;
        }

        Collider discCollider = _disc.GetComponent<Collider>();
        Physics.ReportCollision(discCollider, hull, velocity - (hull.attachedRigidbody != null ? hull.attachedRigidbody.linearVelocity : Vector3.zero), contact);
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
        }
    }

    /// <summary>An explosion at a point (ExplosionManager.CreateExplosion).</summary>
    public static void Explode(Vector3 position)
    {
        if (ExplosionManager.Instance != null)
        {
            ExplosionManager.Instance.CreateExplosion(position);
        }
    }

    /// <summary>Boat N's bow strikes a rock at the given speed (a collision the host reports).</summary>
    public static bool Bump(int number, float speed)
    {
        Boat boat = GetBoat(number);
        Collider hull = GetHullCollider(boat);
        if (hull == null)
        {
            return false;
        }

        Vector3 bow = boat.transform.position + boat.transform.forward * (HullSize.z * 0.5f);
        GameObject rock = new GameObject("Rock");
        rock.transform.position = bow + boat.transform.forward * 0.5f;
        BoxCollider rockCollider = rock.AddComponent<BoxCollider>();
        rockCollider.size = Vector3.one;
        bool reported = Physics.ReportCollision(hull, rockCollider, boat.transform.forward * speed, bow);
        UnityEngine.Object.Destroy(rock);
        return reported;
    }

    /// <summary>Boat N lies on the shore beside a lava pool.</summary>
    public static bool Lava(int number)
    {
        Boat boat = GetBoat(number);
        if (boat == null)
        {
            return false;
        }

        Beach(boat);
        GameObject lava = new GameObject("Lava");
        lava.transform.position = boat.transform.position + boat.transform.right * 2.5f;
        lava.AddComponent<BoxCollider>().isTrigger = true;
        lava.AddComponent<MainLava>();
        return true;
    }

    /// <summary>Boat N lies on the shore beside a smoking grill (one of the grill prefab).</summary>
    public static bool Grill(int number)
    {
        Boat boat = GetBoat(number);
        if (boat == null || _grillPrefab == null)
        {
            return false;
        }

        Beach(boat);
        GameObject grill = UnityEngine.Object.Instantiate(_grillPrefab, boat.transform.position + boat.transform.right * 2f, Quaternion.identity);
        grill.name = "Grill";
        Spawn(grill, null);
        return true;
    }

    /// <summary>The boat is hauled onto the shore: its hull 1 m above the sea, out of the water.</summary>
    private static void Beach(Boat boat)
    {
        Vector3 position = boat.transform.position;
        position.y = Boat.SeaLevel + 1f;
        boat.transform.position = position;
    }

    /// <summary>The player kills a fish beside them (kill score) and keeps it to sell.</summary>
    public static Fish Catch()
    {
        Player player = Player.LocalPlayer;
        if (player == null)
        {
            return null;
        }

        GameObject go = new GameObject("Fish");
        go.layer = GameInfo.CreatureLayerIndex;
        go.transform.position = player.transform.position + player.transform.forward;
        go.AddComponent<NetworkObject>();
        Fish fish = go.AddComponent<Fish>();
        fish.SetWorth(50);
        fish.SetHealth(10f);
        Spawn(go, null);
        fish.LocalHit(100f, go.transform.position, player);
        player.Caught.Add(fish);
        return fish;
    }

    /// <summary>The player sells every caught fish (MoneyManager.SellItem); returns how many.</summary>
    public static int SellFish()
    {
        Player player = Player.LocalPlayer;
        if (player == null)
        {
            return 0;
        }

        int sold = 0;
        foreach (Item item in player.Caught.ToArray())
        {
            if (item != null)
            {
                MoneyManager.SellItem(item);
                sold++;
            }
        }

        player.Caught.Clear();
        return sold;
    }

    /// <summary>A second player, on a client connection, at boat N's wheel sends a SetBoatSkin byte.</summary>
    public static bool ClientSkin(int number, byte request)
    {
        Boat boat = SeatClient(number);
        if (boat == null || Server.Instance == null)
        {
            return false;
        }

        Server.Instance.ReceiveBoatSkinFromClient(_clientConnection, request);
        return true;
    }

    /// <summary>The client player at boat N's wheel sends boat input (throttle, steering).</summary>
    public static bool ClientInput(int number, float throttle, float steering)
    {
        Boat boat = SeatClient(number);
        if (boat == null || Server.Instance == null)
        {
            return false;
        }

        Server.Instance.ReceiveBoatInputFromClient(_clientConnection, (half)steering, (half)throttle);
        return true;
    }

    private static Boat SeatClient(int number)
    {
        Boat boat = GetBoat(number);
        if (boat == null)
        {
            return null;
        }

        if (_clientPlayer == null)
        {
            _clientConnection = InstanceFinder.ServerManager.ConnectRemoteClient();
            _clientPlayer = BuildPlayer("Client Player", boat.Seat.position);
            Spawn(_clientPlayer.gameObject, _clientConnection);
        }

        if (_clientPlayer.DrivenBoat != null && _clientPlayer.DrivenBoat != boat)
        {
            _clientPlayer.DrivenBoat.TrySetDriver(null);
        }

        if (boat.Driver != _clientPlayer && !boat.TrySetDriver(_clientPlayer))
        {
            return null;
        }

        return boat;
    }

    private static ProjectileType _bulletType;

    private static ProjectileType BulletType
    {
        get
        {
            if (_bulletType == null)
            {
                _bulletType = ScriptableObject.CreateInstance<ProjectileType>();
                _bulletType.name = "Bullet";
            }

            return _bulletType;
        }
    }

    private static Collider GetHullCollider(Boat boat)
    {
        if (boat == null)
        {
            return null;
        }

        Transform hull = boat.transform.Find(HullColliderName);
        return hull != null ? hull.GetComponent<Collider>() : null;
    }

    private const string HullColliderName = "HullCollider";

    private static T AddNetworked<T>(string name) where T : NetworkBehaviour
    {
        GameObject go = new GameObject(name);
        go.AddComponent<NetworkObject>();
        return go.AddComponent<T>();
    }

    private static void Spawn(GameObject go, NetworkConnection owner)
    {
        InstanceFinder.ServerManager.Spawn(go, owner);
    }

    private static void ApplySave(Boat boat, ServerSave save)
    {
        if (save.UnlockedBoat)
        {
            boat.UnlockBoat();
        }

        if (save.UnlockedBoatRadar)
        {
            boat.UnlockRadar();
        }

        boat.SetMotorFromSave(save.MotorIndex);
        boat.ServerSetSkin(save.BoatSkin);
    }

    private static Player BuildPlayer(string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.layer = GameInfo.PlayerLayerIndex;
        go.transform.position = position;
        new GameObject("LeftHand").transform.SetParent(go.transform, false);
        new GameObject("RightHand").transform.SetParent(go.transform, false);
        go.AddComponent<NetworkObject>();
        Player player = go.AddComponent<Player>();
        go.AddComponent<PlayerHolding>();
        go.AddComponent<PlayerHands>();
        go.AddComponent<PlayerInventory>();
        go.AddComponent<PlayerPunching>();
        go.AddComponent<PlayerKillScore>();
        return player;
    }

    private static void BuildItems(Player player)
    {
        _gun = BuildItem<Gun>("Revolver", 150, false);
        _gun.SetProjectileType(BulletType);
        _melee = BuildItem<Melee>("Machete", 80, false);
        _disc = BuildItem<Disc>("Disc", 20, true);
        PlayerInventory inventory = player.Inventory;
        inventory.SetSlot(0, _gun);
        inventory.SetSlot(1, _melee);
        inventory.SetSlot(2, _disc);
    }

    private static T BuildItem<T>(string name, int worth, bool physical) where T : Item
    {
        GameObject go = new GameObject(name);
        GameObject left = new GameObject("LeftGrip");
        left.transform.SetParent(go.transform, false);
        GameObject right = new GameObject("RightGrip");
        right.transform.SetParent(go.transform, false);
        HandTransforms leftGrip = left.AddComponent<HandTransforms>();
        HandTransforms rightGrip = right.AddComponent<HandTransforms>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.isKinematic = !physical;
        if (physical)
        {
            go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.05f, 0.3f);
        }

        go.AddComponent<NetworkObject>();
        T item = go.AddComponent<T>();
        item.SetWorth(worth);
        item.SetHandTransforms(leftGrip, rightGrip);
        Spawn(go, null);
        return item;
    }

    private static void BuildUi()
    {
        GameObject canvasObject = new GameObject("PlayerUI", typeof(RectTransform));
        canvasObject.AddComponent<Canvas>();
        PlayerUI playerUi = canvasObject.AddComponent<PlayerUI>();
        Text title = AddText(canvasObject.transform, "InspectTitle", string.Empty, false);
        Text hover = AddText(canvasObject.transform, "HoverText", string.Empty, false);
        playerUi.Initialise(title, hover);

        GameObject weaponObject = new GameObject("WeaponUI", typeof(RectTransform));
        weaponObject.transform.SetParent(canvasObject.transform, false);
        WeaponUI weaponUi = weaponObject.AddComponent<WeaponUI>();
        weaponUi.Initialise(AddText(weaponObject.transform, "InspectedWeaponText", string.Empty, false));

        // The menus (closed): the customisation tab and the settings slider the plug-in clones.
        GameObject menus = new GameObject("Menus", typeof(RectTransform));
        menus.transform.SetParent(canvasObject.transform, false);
        GameObject picker = new GameObject("ColorPicker", typeof(RectTransform));
        picker.transform.SetParent(menus.transform, false);
        picker.AddComponent<Image>();
        GameObject tab = new GameObject("SkinButton", typeof(RectTransform));
        tab.transform.SetParent(picker.transform, false);
        tab.AddComponent<Image>();
        Button button = tab.AddComponent<Button>();
        AddText(tab.transform, "Text", "Skin", true);
        picker.AddComponent<ColorPicker>().Initialise(button);

        GameObject settings = new GameObject("Settings", typeof(RectTransform));
        settings.transform.SetParent(menus.transform, false);
        GameObject sliderObject = new GameObject("SensitivitySlider", typeof(RectTransform));
        sliderObject.transform.SetParent(settings.transform, false);
        Slider slider = sliderObject.AddComponent<Slider>();
        settings.AddComponent<ButtonManager>().Initialise(slider);
        menus.SetActive(false);
    }

    private static Text AddText(Transform parent, string name, string content, bool active)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Text text = go.AddComponent<Text>();
        text.text = content;
        go.SetActive(active);
        return text;
    }

    /// <summary>
    /// The boat prefab: a hierarchy out of the scene (Engine.MarkAsPrefab) whose children carry
    /// the names, materials and fields the game and the plug-in look for.
    /// </summary>
    private static Boat BuildBoatPrefab()
    {
        GameObject root = new GameObject("Boat");
        root.SetActive(false);
        root.layer = GameInfo.BoatLayerIndex;

        GameObject hullCollider = Child(root.transform, HullColliderName, new Vector3(0f, 0.3f, 0f));
        hullCollider.layer = GameInfo.BoatLayerIndex;
        hullCollider.AddComponent<BoxCollider>().size = HullSize;
        Child(root.transform, Boat.SeatName, new Vector3(0f, 0.4f, -1.2f));

        GameObject visual = Child(root.transform, Boat.VisualName, Vector3.zero);
        Material hull = BoatSkins.Get(0);
        GameObject hullRenderer = AddRenderer(visual.transform, "Boat", Vector3.zero, hull, ColoredMaterial("BoatGlass", Shader.Find(GlassShaderName), new Color(0.8f, 0.9f, 1f, 0.3f)));
        hullRenderer.GetComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, HullSize);
        AddRenderer(visual.transform, "Boat.001", new Vector3(0f, 0.2f, 0f), hull, ColoredMaterial("BoatWater", Shader.Find(GlassShaderName), new Color(0.1f, 0.3f, 0.5f, 0.6f)));
        AddRenderer(visual.transform, "Plank", new Vector3(0f, 0.45f, 0.5f), hull);

        GameObject steering = Child(visual.transform, Boat.SteeringWheelName, new Vector3(0f, 1f, -0.6f));
        GameObject wheel = AddRenderer(steering.transform, Boat.WheelName, Vector3.zero, Accessory("SteeringWheelMat", new Color32(90, 60, 40, 255)));
        Child(wheel.transform, "WheelGrip", new Vector3(0.2f, 0f, 0f)).AddComponent<HandTransforms>();
        GameObject interact = Child(steering.transform, "Interact", Vector3.zero);
        BoxCollider interactCollider = interact.AddComponent<BoxCollider>();
        interactCollider.size = new Vector3(0.8f, 0.8f, 0.4f);
        interactCollider.isTrigger = true;
        interact.AddComponent<BoatInteractable>();

        GameObject throttle = Child(visual.transform, "Throttle", new Vector3(0.5f, 0.9f, -0.9f));
        AddRenderer(throttle.transform, "ThrottleLever", Vector3.zero, Accessory("ThrottleMat", new Color32(25, 25, 25, 255)));

        GameObject radar = Child(visual.transform, Boat.RadarName, new Vector3(0f, 1.6f, -0.2f));
        AddRenderer(radar.transform, "RadarBase", Vector3.zero, Accessory("RadarBody", new Color32(220, 220, 220, 255)));
        AddRenderer(radar.transform, "RadarScreen", new Vector3(0f, 0.1f, 0.05f), RadarScreenMaterial());

        GameObject motors = Child(visual.transform, Boat.MotorsName, new Vector3(0f, 0.2f, -2.7f));
        BuildMotor(motors.transform, "Motor", 1f);
        BuildMotor(motors.transform, "BigMotor", 1.25f);
        BuildMotor(motors.transform, "DualMotor", 1.5f);

        Rigidbody body = root.AddComponent<Rigidbody>();
        body.mass = 115f;
        body.useGravity = false;
        root.AddComponent<NetworkObject>();
        Boat boat = root.AddComponent<Boat>();

        Engine.MarkAsPrefab(root);
        root.SetActive(true);
        return boat;
    }

    /// <summary>The grill prefab the game keeps loaded (a placeable): a GrillBox with its smoke particles.</summary>
    private static GameObject BuildGrillPrefab()
    {
        GameObject grill = new GameObject("Grill");
        GameObject smoke = Child(grill.transform, "Smoke", Vector3.zero);
        smoke.AddComponent<ParticleSystem>();
        grill.AddComponent<NetworkObject>();
        grill.AddComponent<GrillBox>();
        Engine.MarkAsPrefab(grill);
        return grill;
    }

    private static void BuildMotor(Transform parent, string name, float scale)
    {
        GameObject motor = Child(parent, name, Vector3.zero);
        motor.transform.localScale = Vector3.one * scale;
        AddRenderer(motor.transform, "MotorMount", new Vector3(0f, 0.3f, 0f), Accessory("MotorMountMat", new Color32(50, 50, 55, 255)));
        GameObject pivot = Child(motor.transform, BoatMotor.PivotName, Vector3.zero);
        AddRenderer(pivot.transform, "Engine", new Vector3(0f, 0.1f, -0.2f), Accessory("MotorMat", new Color32(70, 70, 75, 255)));
        AddRenderer(pivot.transform, "Propeller", new Vector3(0f, -0.4f, -0.3f), Accessory("PropellerMat", new Color32(180, 180, 180, 255)));
        GameObject sound = Child(motor.transform, "MotorSound", Vector3.zero);
        AudioSource source = sound.AddComponent<AudioSource>();
        source.clip = AudioManager.GetClip("Boat_Motor");
        source.loop = true;
        motor.AddComponent<BoatMotor>();
    }

    private static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static GameObject AddRenderer(Transform parent, string name, Vector3 localPosition, params Material[] materials)
    {
        GameObject go = Child(parent, name, localPosition);
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        return go;
    }

    private static Material Accessory(string name, Color32 color)
    {
        return ColoredMaterial(name, GameShaders.Accessory(), color);
    }

    private static Material ColoredMaterial(string name, Shader shader, Color color)
    {
        Material material = new Material(shader);
        material.name = name;
        material.SetColor("_BaseColor", color);
        return material;
    }

    private static Material RadarScreenMaterial()
    {
        Texture2D screen = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        screen.name = "RadarScreenTexture";
        Color32[] pixels = new Color32[16];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = new Color32(20, 120, 40, 255);
        }

        screen.SetPixels32(pixels);
        screen.Apply();
        Material material = new Material(Shader.Find(ScreenShaderName));
        material.name = "RadarScreen";
        material.SetTexture("_MainTex", screen);
        return material;
    }
}

/// <summary>Runs the game scene's timed steps (a thrown disc's flight) as coroutines.</summary>
public class GameSceneRunner : MonoBehaviour
{
}
