// Stand-in of the game's player, item and creature classes for running the plug-in here: the
// local player with its holding, hands, inventory, punching, kill score and UI; items (discs,
// melee weapons, a gun) and creatures (fish). Each keeps the state the plug-in reads and runs the
// game's own logic where the plug-in patches or calls it (HitTarget, LocalHit, AddKillScore,
// FireBullet, MoveItemToHoldPosRot, CurrentHandTransforms, LocalTrySelectSlot ...).
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A player. The local one is Player.LocalPlayer; the camera follows it.</summary>
public class Player : NetworkBehaviour
{
    private const float EyeHeight = 1.6f;
    private const float InteractReach = 3f;

    private Boat _drivenBoat;
    private PlayerHolding _holding;
    private PlayerInventory _inventory;
    private readonly List<Item> _caught = new List<Item>();

    public static Player LocalPlayer { get; private set; }

    public Transform Transform => transform;

    public PlayerHolding Holding => _holding != null ? _holding : (_holding = GetComponent<PlayerHolding>());

    public PlayerInventory Inventory => _inventory != null ? _inventory : (_inventory = GetComponent<PlayerInventory>());

    /// <summary>The boat whose wheel this player holds, or null.</summary>
    public Boat DrivenBoat => _drivenBoat;

    /// <summary>Caught items (fish) waiting to be sold.</summary>
    internal List<Item> Caught => _caught;

    internal static void SetLocalPlayer(Player player)
    {
        LocalPlayer = player;
    }

    internal void SetDrivenBoat(Boat boat)
    {
        _drivenBoat = boat;
    }

    /// <summary>The camera's place: the player's eyes, looking where the player looks.</summary>
    internal Vector3 EyePosition => transform.position + Vector3.up * EyeHeight;

    private void Start()
    {
        // In play the game holds the cursor locked to the view (menus free it).
        if (this == LocalPlayer)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }

    private void Update()
    {
        if (this != LocalPlayer)
        {
            return;
        }

        // The interaction prompt: a BoatInteractable under the crosshair within reach hovers.
        Camera camera = Camera.main;
        if (camera == null)
        {
            return;
        }

        RaycastHit hit;
        if (Physics.Raycast(camera.transform.position, camera.transform.forward, out hit, InteractReach))
        {
            BoatInteractable interactable = hit.collider != null ? hit.collider.GetComponentInParent<BoatInteractable>() : null;
            if (interactable != null && interactable.isActiveAndEnabled)
            {
                interactable.Hover();
            }
        }
    }

    private void LateUpdate()
    {
        // At the wheel the player stands at the boat's seat and faces the bow.
        if (_drivenBoat != null)
        {
            Transform seat = _drivenBoat.Seat;
            transform.SetPositionAndRotation(seat.position, _drivenBoat.transform.rotation);
        }

        if (this == LocalPlayer && Camera.main != null)
        {
            Camera.main.transform.SetPositionAndRotation(EyePosition, transform.rotation);
        }
    }

    private void OnDestroy()
    {
        if (LocalPlayer == this)
        {
            LocalPlayer = null;
        }
    }
}

/// <summary>What the player holds and where the held item is kept.</summary>
public class PlayerHolding : NetworkBehaviour
{
    private static readonly Vector3 HoldOffset = new Vector3(0.35f, 1.3f, 0.6f);

    private Player _player;
    private Item _heldItem;

    public Item HeldItem => _heldItem;

    private void Awake()
    {
        _player = GetComponent<Player>();
    }

    internal void SetHeldItem(Item item)
    {
        if (_player == null)
        {
            _player = GetComponent<Player>();
        }

        _heldItem = item;
        if (item != null)
        {
            item.gameObject.SetActive(true);
            MoveItemToHoldPosRot();
        }
    }

    private void Update()
    {
        if (_player == null || _player != Player.LocalPlayer)
        {
            return;
        }

        ChangeSkinInput();
        MoveItemToHoldPosRot();
    }

    /// <summary>Puts the held item at the hold point in front of the player.</summary>
    public void MoveItemToHoldPosRot()
    {
        if (_heldItem == null)
        {
            return;
        }

        Vector3 position = CalculateHoldTargetPos();
        Quaternion rotation = CalculateHoldTargetRot();
        Rigidbody body = _heldItem.Rig;
        if (body != null)
        {
            body.position = position;
            body.rotation = rotation;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        _heldItem.transform.SetPositionAndRotation(position, rotation);
    }

    private Vector3 CalculateHoldTargetPos()
    {
        Transform origin = _player != null ? _player.transform : transform;
        return origin.position + origin.rotation * HoldOffset;
    }

    private Quaternion CalculateHoldTargetRot()
    {
        Transform origin = _player != null ? _player.transform : transform;
        return origin.rotation;
    }

    /// <summary>The key that switches the held item's skin.</summary>
    private void ChangeSkinInput()
    {
        if (_heldItem != null && Input.GetKeyDown(KeyCode.K))
        {
            _heldItem.SkinIndex = (_heldItem.SkinIndex + 1) % 4;
        }
    }
}

/// <summary>The grip points hands take on an item or on the wheel.</summary>
public class HandTransforms : MonoBehaviour
{
}

/// <summary>Places the player's hands on the current grip (wheel, held item or none).</summary>
public class PlayerHands : NetworkBehaviour
{
    private Player _player;
    private Transform _leftHand;
    private Transform _rightHand;

    private Boat _drivenBoat => _player != null ? _player.DrivenBoat : null;

    private Item _heldItem => _player != null && _player.Holding != null ? _player.Holding.HeldItem : null;

    private void Awake()
    {
        _player = GetComponent<Player>();
        _leftHand = transform.Find("LeftHand");
        _rightHand = transform.Find("RightHand");
    }

    private HandTransforms CurrentHandTransforms(bool right)
    {
        Boat boat = _drivenBoat;
        if (boat != null)
        {
            return boat.GetComponentInChildren<HandTransforms>(true);
        }

        Item item = _heldItem;
        if (item != null)
        {
            return right ? item.HandTransformsRight : item.HandTransformsLeft;
        }

        return null;
    }

    private void LateUpdate()
    {
        PlaceHand(_leftHand, CurrentHandTransforms(false));
        PlaceHand(_rightHand, CurrentHandTransforms(true));
    }

    private static void PlaceHand(Transform hand, HandTransforms grip)
    {
        if (hand != null && grip != null)
        {
            hand.position = grip.transform.position;
        }
    }
}

/// <summary>The hotbar (8 slots) and the selected bait.</summary>
public class PlayerInventory : NetworkBehaviour
{
    private const int SlotCount = 8;
    private static readonly byte[] Baits = { 1, 2, 3 };

    private readonly Item[] _slots = new Item[SlotCount];
    private int _selectedSlot = -1;
    private byte _currentBait;

    public int SelectedSlot => _selectedSlot;

    public byte CurrentBait => _currentBait;

    internal void SetSlot(int slot, Item item)
    {
        if (slot >= 0 && slot < SlotCount)
        {
            _slots[slot] = item;
        }
    }

    internal void SetBait(byte bait)
    {
        _currentBait = bait;
    }

    public bool LocalTrySelectSlot(int slot)
    {
        if (slot < 0 || slot >= SlotCount)
        {
            return false;
        }

        _selectedSlot = slot;
        PlayerHolding holding = GetComponent<PlayerHolding>();
        if (holding != null)
        {
            holding.SetHeldItem(_slots[slot]);
        }

        return true;
    }

    /// <summary>The bait after the current one, wrapping; with includeNone the cycle passes 0.</summary>
    public byte GetNextAvailableBait(bool includeNone)
    {
        List<byte> cycle = new List<byte>();
        if (includeNone)
        {
            cycle.Add(0);
        }

        cycle.AddRange(Baits);
        int index = cycle.IndexOf(_currentBait);
        return cycle[(index + 1) % cycle.Count];
    }
}

/// <summary>The fists: HitTarget(index) hits _curTarget[index] at _targetHitPoint[index] (local).</summary>
public class PlayerPunching : NetworkBehaviour
{
    private const int MaxTargets = 4;

    private int _damage = 10;
    private Transform[] _curTarget = new Transform[MaxTargets];
    private Vector3[] _targetHitPoint = new Vector3[MaxTargets];
    private string _levelHitSound = "Audio/Hits/Punch_Hit";
    private float _levelHitSoundVol = 0.8f;

    /// <summary>One punch at a target: the game's target slot 0 is filled and hit.</summary>
    internal void Punch(Transform target, Vector3 worldPoint)
    {
        _curTarget[0] = target;
        _targetHitPoint[0] = target != null ? target.InverseTransformPoint(worldPoint) : worldPoint;
        HitTarget(0);
    }

    private void HitTarget(int index)
    {
        if (index < 0 || index >= _curTarget.Length || _curTarget[index] == null)
        {
            return;
        }

        Transform target = _curTarget[index];
        Vector3 point = target.TransformPoint(_targetHitPoint[index]);
        Creature creature = target.GetComponentInParent<Creature>();
        if (creature != null)
        {
            creature.LocalHit(_damage, point, GetComponentInParent<Player>());
            PlayerUI.AddHitMarker(point, creature.IsDead);
        }

        AudioManager.PlayClipAt(_levelHitSound, point, true, AudioDistance.Close, _levelHitSoundVol, 0.1f);
        _curTarget[index] = null;
    }
}

/// <summary>A melee weapon's current edge.</summary>
public class Sharpness
{
    private readonly float _damage;

    public Sharpness(float damage)
    {
        _damage = damage;
    }

    public float Damage => _damage;
}

/// <summary>Any item a player can hold, sell or throw.</summary>
public class Item : NetworkBehaviour
{
    private Rigidbody _rig;
    private int _worth = 10;
    private HandTransforms _handTransformsLeft;
    private HandTransforms _handTransformsRight;

    public Rigidbody Rig => _rig != null ? _rig : (_rig = GetComponent<Rigidbody>());

    public int TotalWorth => _worth;

    public HandTransforms HandTransformsLeft => _handTransformsLeft;

    public HandTransforms HandTransformsRight => _handTransformsRight;

    internal int SkinIndex { get; set; }

    internal void SetWorth(int worth)
    {
        _worth = worth;
    }

    internal void SetHandTransforms(HandTransforms left, HandTransforms right)
    {
        _handTransformsLeft = left;
        _handTransformsRight = right;
    }

    protected virtual void Awake()
    {
        _rig = GetComponent<Rigidbody>();
    }
}

/// <summary>A melee weapon: HitTarget(index) deals the current sharpness's damage.</summary>
public class Melee : Item
{
    private const int MaxTargets = 4;

    private Transform[] _curTarget = new Transform[MaxTargets];
    private Vector3[] _targetHitPoint = new Vector3[MaxTargets];
    private Sharpness _sharpness = new Sharpness(25f);
    private string _levelHitSound = "Audio/Hits/Melee_Hit";
    private float _levelHitSoundVol = 0.9f;

    internal void SetSharpness(float damage)
    {
        _sharpness = new Sharpness(damage);
    }

    /// <summary>One swing at a target: the game's target slot 0 is filled and hit.</summary>
    internal void Swing(Transform target, Vector3 worldPoint)
    {
        _curTarget[0] = target;
        _targetHitPoint[0] = target != null ? target.InverseTransformPoint(worldPoint) : worldPoint;
        HitTarget(0);
    }

    private Sharpness GetCurSharpness()
    {
        return _sharpness;
    }

    private void HitTarget(int index)
    {
        if (index < 0 || index >= _curTarget.Length || _curTarget[index] == null)
        {
            return;
        }

        Transform target = _curTarget[index];
        Vector3 point = target.TransformPoint(_targetHitPoint[index]);
        Creature creature = target.GetComponentInParent<Creature>();
        if (creature != null)
        {
            creature.LocalHit(GetCurSharpness().Damage, point, Player.LocalPlayer);
            PlayerUI.AddHitMarker(point, creature.IsDead);
        }

        AudioManager.PlayClipAt(_levelHitSound, point, true, AudioDistance.Close, _levelHitSoundVol, 0.1f);
        _curTarget[index] = null;
    }
}

/// <summary>A throwable disc: a fast enough hit damages what it strikes, once per update.</summary>
public class Disc : Item
{
    private float _minDamageMagnitude = 3f;
    private bool _hitThisUpdate;
    private int _discDamage = 20;

    private void FixedUpdate()
    {
        _hitThisUpdate = false;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (_hitThisUpdate || collision == null)
        {
            return;
        }

        if (collision.relativeVelocity.magnitude < _minDamageMagnitude)
        {
            return;
        }

        Creature creature = collision.collider != null ? collision.collider.GetComponentInParent<Creature>() : null;
        if (creature != null)
        {
            _hitThisUpdate = true;
            creature.LocalHit(_discDamage, collision.contactCount > 0 ? collision.GetContact(0).point : transform.position, Player.LocalPlayer);
        }
    }
}

/// <summary>The player's gun: FireBullet shoots along the camera's aim.</summary>
public class Gun : Item
{
    private const float Range = 300f;

    private int _bulletDamage = 35;
    private ProjectileType _projectileType;

    internal void SetProjectileType(ProjectileType type)
    {
        _projectileType = type;
    }

    internal void Shoot()
    {
        FireBullet();
    }

    private void FireBullet()
    {
        Camera camera = Camera.main;
        if (camera == null)
        {
            return;
        }

        Ray ray = camera.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
        RaycastHit hit;
        if (!Physics.Raycast(ray, out hit, Range, GameInfo.ProjectileHitLayer))
        {
            return;
        }

        Creature creature = hit.collider.GetComponentInParent<Creature>();
        if (creature != null)
        {
            creature.LocalHit(_bulletDamage, hit.point, Player.LocalPlayer);
            PlayerUI.AddHitMarker(hit.point, creature.IsDead);
        }

        if (_projectileType != null)
        {
            AudioManager.PlayClipAt(_projectileType.HitSound, hit.point, true, AudioDistance.Medium, _projectileType.HitSoundVolume, 0.1f);
        }
    }
}

/// <summary>A living thing players can hit and kill; a dead one can be picked up as an item.</summary>
public class Creature : Item
{
    private float _health = 30f;
    private int _killScore = 40;
    private bool _dead;

    public bool IsDead => _dead;

    internal void SetHealth(float health)
    {
        _health = health;
        _dead = health <= 0f;
    }

    public void LocalHit(float damage, Vector3 hitPoint, Player attacker)
    {
        if (_dead || damage <= 0f)
        {
            return;
        }

        _health -= damage;
        if (_health > 0f)
        {
            return;
        }

        _dead = true;
        PlayerKillScore score = attacker != null ? attacker.GetComponent<PlayerKillScore>() : null;
        if (score != null)
        {
            score.AddKillScore(this, _killScore);
        }
    }
}

/// <summary>A fish: a creature that is caught and sold.</summary>
public class Fish : Creature
{
}

/// <summary>The player's hunting score.</summary>
public class PlayerKillScore : NetworkBehaviour
{
    private int _score;

    public int Score => _score;

    public void AddKillScore(Creature creature, int score)
    {
        _score += score;
    }
}

/// <summary>
/// The HUD: the inspect panel, hover prompt, hit markers and damage numbers, all UI Text on one
/// canvas.
/// </summary>
public class PlayerUI : MonoBehaviour
{
    private Text _inspectTitle;
    private Text _hoverText;
    private int _hitMarkers;
    private int _hoverFrame = -1;

    public static PlayerUI Instance { get; private set; }

    /// <summary>How many hit markers were shown, and whether the last one marked a kill.</summary>
    internal static int HitMarkerCount => Instance != null ? Instance._hitMarkers : 0;

    internal static bool LastHitMarkerKilled { get; private set; }

    internal void Initialise(Text inspectTitle, Text hoverText)
    {
        _inspectTitle = inspectTitle;
        _hoverText = hoverText;
    }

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

    private void LateUpdate()
    {
        // The hover prompt shows only on frames something is hovered.
        if (_hoverText != null && _hoverText.gameObject.activeSelf && Time.frameCount > _hoverFrame + 1)
        {
            _hoverText.gameObject.SetActive(false);
        }
    }

    public static void ShowInspectInfo(Purchasable purchasable, string title, string description)
    {
        if (Instance == null)
        {
            return;
        }

        if (Instance._inspectTitle != null)
        {
            Instance._inspectTitle.text = purchasable != null && string.IsNullOrEmpty(title) ? purchasable.DisplayName : title;
            Instance._inspectTitle.gameObject.SetActive(true);
        }

        WeaponUI weaponUi = WeaponUI.Instance;
        if (weaponUi != null)
        {
            weaponUi.ShowInspectText(description);
        }
    }

    public static void HideInspectInfo()
    {
        if (Instance != null && Instance._inspectTitle != null)
        {
            Instance._inspectTitle.text = string.Empty;
            Instance._inspectTitle.gameObject.SetActive(false);
        }
    }

    public static void AddHitMarker(Vector3 position, bool killed)
    {
        LastHitMarkerKilled = killed;
        if (Instance != null)
        {
            Instance._hitMarkers++;
        }
    }

    /// <summary>A floating damage number on the HUD for 1.5 s.</summary>
    public static void AddDamageNumber(Vector3 position, int damage, bool killed)
    {
        if (Instance == null)
        {
            return;
        }

        GameObject number = new GameObject("DamageNumber", typeof(RectTransform));
        number.transform.SetParent(Instance.transform, false);
        Text text = number.AddComponent<Text>();
        text.text = killed ? damage + "!" : damage.ToString();
        Object.Destroy(number, 1.5f);
    }

    internal static void ShowHoverText(string text)
    {
        if (Instance == null || Instance._hoverText == null)
        {
            return;
        }

        Instance._hoverFrame = Time.frameCount;
        Instance._hoverText.text = text;
        Instance._hoverText.gameObject.SetActive(true);
    }
}

/// <summary>The weapon panel, whose text shows an inspected item's description.</summary>
public class WeaponUI : MonoBehaviour
{
    private Text _inspectedWeaponText;

    public static WeaponUI Instance { get; private set; }

    internal void Initialise(Text inspectedWeaponText)
    {
        _inspectedWeaponText = inspectedWeaponText;
    }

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

    internal void ShowInspectText(string description)
    {
        if (_inspectedWeaponText != null)
        {
            _inspectedWeaponText.text = description ?? string.Empty;
            _inspectedWeaponText.gameObject.SetActive(true);
        }
    }

    public void HideInspectText()
    {
        if (_inspectedWeaponText != null)
        {
            _inspectedWeaponText.text = string.Empty;
            _inspectedWeaponText.gameObject.SetActive(false);
        }
    }
}
