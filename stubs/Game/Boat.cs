// Stand-in of the game's boat classes (Boat, BoatManager, BoatMotor, BoatInteractable and the
// native hull skins) for running the plug-in here: each holds the state the plug-in reads and
// writes (driver, input, motor index, skin, radar, wheel) and runs the game's own logic where the
// plug-in patches or calls it (TrySetDriver, ServerSetInput and the physics step, OnMotorChange,
// ServerSetSkin/OnSkinChange, Interact, Hover).
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The game's boat. The scene builds it from code (GameScene.BuildBoatPrefab); its children carry
/// the names the plug-in searches. Its Rigidbody (HiddenPhysicsRig) sits on the boat's root, so the
/// physics step moves the whole boat.
/// </summary>
public class Boat : NetworkBehaviour
{
    /// <summary>Names of the parts that Awake binds, so a copied boat points at its own parts.</summary>
    internal const string VisualName = "VisualBoat";
    internal const string MotorsName = "Motors";
    internal const string RadarName = "Radar";
    internal const string SteeringWheelName = "SteeringWheel";
    internal const string WheelName = "Wheel";
    internal const string SeatName = "DriverSeat";

    /// <summary>The sea's surface height; a hull more than WaterDepthTolerance above it is out of the water.</summary>
    internal const float SeaLevel = 0f;
    private const float WaterDepthTolerance = 0.5f;

    /// <summary>Forward acceleration (m/s² at full throttle) of each stock motor, by index.</summary>
    private static readonly float[] MotorAcceleration = { 6f, 8f, 10f };
    private const float WaterDrag = 1.2f;
    private const float TurnAcceleration = 1.6f;
    private const float TurnDrag = 2.5f;
    private const float InputSmoothing = 4f;

    private Player _driver;
    private SyncVar<byte> _motorIndex = new SyncVar<byte>();
    private List<GameObject> _motors = new List<GameObject>();
    private GameObject _curMotor;
    private GameObject _radarHolder;
    private Transform _steeringWheel;
    private Transform _wheel;
    private Transform _seat;
    private GameObject _visualBoat;
    private Rigidbody _rig;
    private Vector2 _curSmoothedInput;
    private Vector2 _targetInput;
    private bool _isInWater = true;
    private bool _boatUnlocked;
    private bool _boatRadarUnlocked;
    private byte _skin;

    public Player Driver => _driver;

    public byte MotorIndex => _motorIndex == null ? (byte)0 : _motorIndex.Value;

    public bool BoatUnlocked
    {
        get => _boatUnlocked;
        private set => _boatUnlocked = value;
    }

    public bool BoatRadarUnlocked
    {
        get => _boatRadarUnlocked;
        private set => _boatRadarUnlocked = value;
    }

    public byte CurSkin => _skin;

    public Rigidbody HiddenPhysicsRig => _rig;

    public GameObject VisualBoat => _visualBoat;

    public Vector3 Velocity => _rig != null ? _rig.linearVelocity : Vector3.zero;

    /// <summary>Where the driver stands while at the wheel.</summary>
    internal Transform Seat => _seat != null ? _seat : transform;

    /// <summary>The motor object fitted now.</summary>
    internal GameObject CurrentMotor => _curMotor;

    /// <summary>The loaded save's motor: the SyncVar and the motor shown.</summary>
    internal void SetMotorFromSave(byte motorIndex)
    {
        byte previous = MotorIndex;
        _motorIndex.Value = motorIndex;
        OnMotorChange(previous, motorIndex, true);
    }

    private void Awake()
    {
        BindParts();
    }

    /// <summary>
    /// Finds the boat's own parts by name. A boat copied from the prefab gets fresh lists and
    /// references to its own children, and a fresh motor SyncVar holding the copied value.
    /// </summary>
    internal void BindParts()
    {
        byte motorIndex = _motorIndex == null ? (byte)0 : _motorIndex.Value;
        _motorIndex = new SyncVar<byte>();
        _motorIndex.Value = motorIndex;

        _rig = GetComponent<Rigidbody>();
        Transform visual = transform.Find(VisualName);
        _visualBoat = visual != null ? visual.gameObject : null;
        Transform root = visual != null ? visual : transform;

        Transform radar = root.Find(RadarName);
        _radarHolder = radar != null ? radar.gameObject : null;
        _steeringWheel = root.Find(SteeringWheelName);
        _wheel = _steeringWheel != null ? _steeringWheel.Find(WheelName) : null;
        _seat = transform.Find(SeatName);

        _motors = new List<GameObject>();
        Transform motors = root.Find(MotorsName);
        if (motors != null)
        {
            for (int i = 0; i < motors.childCount; i++)
            {
                Transform child = motors.GetChild(i);
                if (child.GetComponent<BoatMotor>() != null)
                {
                    _motors.Add(child.gameObject);
                }
            }
        }

        _curMotor = motorIndex < _motors.Count ? _motors[motorIndex] : (_motors.Count > 0 ? _motors[0] : null);
        for (int i = 0; i < _motors.Count; i++)
        {
            _motors[i].SetActive(_motors[i] == _curMotor);
        }
    }

    /// <summary>
    /// The game's seat logic: a player takes a free wheel, the driver leaves it with null. Returns
    /// whether the seat is now as asked.
    /// </summary>
    public bool TrySetDriver(Player player)
    {
        if (player == null)
        {
            Player previous = _driver;
            _driver = null;
            _targetInput = Vector2.zero;
            if (previous != null)
            {
                previous.SetDrivenBoat(null);
            }

            return true;
        }

        if (_driver != null && _driver != player)
        {
            return false;
        }

        _driver = player;
        player.SetDrivenBoat(this);
        return true;
    }

    /// <summary>
    /// The server's copy of the driver's input: horizontal is steering, vertical is throttle. The
    /// physics step turns it into thrust and turning.
    /// </summary>
    public void ServerSetInput(half horizontal, half vertical)
    {
        float steer = (float)horizontal;
        float throttle = (float)vertical;
        _targetInput = new Vector2(float.IsNaN(steer) ? 0f : steer, float.IsNaN(throttle) ? 0f : throttle);
    }

    public void UnlockBoat()
    {
        BoatUnlocked = true;
    }

    public void UnlockRadar()
    {
        BoatRadarUnlocked = true;
    }

    /// <summary>Sets one of the native hull skins (0-13) and swaps the hull materials at once.</summary>
    public void ServerSetSkin(byte skin)
    {
        if (skin >= BoatSkins.Count)
        {
            return;
        }

        byte previous = _skin;
        _skin = skin;
        OnSkinChange(previous, skin, true);
    }

    private void OnSkinChange(byte prev, byte next, bool asServer)
    {
        Material skin = BoatSkins.Get(next);
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (!BoatSkins.IsHullPart(renderer.gameObject.name))
            {
                continue;
            }

            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                continue;
            }

            // The first slot of each hull part is its skin slot; glass and water slots stay.
            materials[0] = skin;
            renderer.sharedMaterials = materials;

            // The skin's type keyword of the boat shader goes to every slot of the part (Unity
            // refuses it, with an error, on slots of another shader).
            LocalKeyword skinType = new LocalKeyword(skin.shader, BoatSkins.TypeKeyword(next));
            for (int j = 0; j < materials.Length; j++)
            {
                if (materials[j] != null)
                {
                    materials[j].SetKeyword(skinType, true);
                }
            }
        }
    }

    /// <summary>Shows the motor of the new index; an index past the motor list leaves the current one.</summary>
    private void OnMotorChange(byte prev, byte next, bool asServer)
    {
        if (_motors == null || next >= _motors.Count)
        {
            return;
        }

        for (int i = 0; i < _motors.Count; i++)
        {
            if (_motors[i] != null)
            {
                _motors[i].SetActive(i == next);
            }
        }

        _curMotor = _motors[next];
    }

    private void Update()
    {
        Player local = Player.LocalPlayer;
        if (_driver != null && _driver == local && Server.Instance != null)
        {
            float steer = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float throttle = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            Server.Instance.SendBoatInput((half)steer, (half)throttle);
        }
    }

    private void FixedUpdate()
    {
        _isInWater = transform.position.y <= SeaLevel + WaterDepthTolerance;
        float dt = Time.fixedDeltaTime;
        float step = InputSmoothing * dt * Mathf.Max(1f, _targetInput.magnitude);
        _curSmoothedInput = new Vector2(
            Mathf.MoveTowards(_curSmoothedInput.x, _targetInput.x, step),
            Mathf.MoveTowards(_curSmoothedInput.y, _targetInput.y, step));

        if (_rig == null || _rig.isKinematic || !_isInWater)
        {
            return;
        }

        Vector3 forward = transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude > 0.0001f)
        {
            forward.Normalize();
        }

        byte motor = MotorIndex;
        float acceleration = motor < MotorAcceleration.Length
            ? MotorAcceleration[motor]
            : motor == 255 ? 0f : MotorAcceleration[MotorAcceleration.Length - 1];

        Vector3 velocity = _rig.linearVelocity;
        Vector3 flatVelocity = new Vector3(velocity.x, 0f, velocity.z);
        Vector3 thrust = forward * (_curSmoothedInput.y * acceleration);
        _rig.AddForce(thrust - flatVelocity * WaterDrag, ForceMode.Acceleration);

        // Turning bites harder with speed through the water, and reverses when going backwards.
        float forwardSpeed = Vector3.Dot(flatVelocity, forward);
        float grip = Mathf.Clamp(Mathf.Abs(forwardSpeed) / 3f, 0.35f, 1.5f) * (forwardSpeed < -0.1f ? -1f : 1f);
        Vector3 angular = _rig.angularVelocity;
        Vector3 turn = Vector3.up * (_curSmoothedInput.x * TurnAcceleration * grip);
        _rig.AddTorque(turn - new Vector3(0f, angular.y, 0f) * TurnDrag, ForceMode.Acceleration);
    }

    private void LateUpdate()
    {
        if (_wheel != null)
        {
            _wheel.localRotation = Quaternion.Euler(0f, 0f, -_curSmoothedInput.x * 90f);
        }

        BoatMotor motor = _curMotor != null ? _curMotor.GetComponent<BoatMotor>() : null;
        if (motor != null)
        {
            motor.SetRotation(_curSmoothedInput.x);
        }
    }

    private void OnDestroy()
    {
        if (_driver != null)
        {
            _driver.SetDrivenBoat(null);
            _driver = null;
        }
    }
}

/// <summary>
/// The game's single boat manager: it knows one boat (the one the local player uses). The plug-in
/// points it at the boat the player drives.
/// </summary>
public class BoatManager : NetworkBehaviour
{
    private Boat _boat;

    public static BoatManager Instance { get; private set; }

    public static Boat Boat => Instance != null ? Instance._boat : null;

    public static void SetBoat(Collider[] colliders, Boat boat)
    {
        if (Instance == null)
        {
            return;
        }

        Instance._boat = boat;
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
}

/// <summary>A motor model: the transforms in _toRotate turn with the steering.</summary>
public class BoatMotor : MonoBehaviour
{
    internal const string PivotName = "Pivot";
    private const float MaxSteerAngle = 35f;

    private Transform[] _toRotate = new Transform[0];

    private void Awake()
    {
        Transform pivot = transform.Find(PivotName);
        _toRotate = pivot != null ? new[] { pivot } : new Transform[0];
    }

    public void SetRotation(float input)
    {
        if (_toRotate == null)
        {
            return;
        }

        for (int i = 0; i < _toRotate.Length; i++)
        {
            if (_toRotate[i] != null)
            {
                _toRotate[i].localRotation = Quaternion.Euler(0f, -Mathf.Clamp(input, -1f, 1f) * MaxSteerAngle, 0f);
            }
        }
    }
}

/// <summary>
/// The wheel's interaction point. Interact works on the boat the BoatManager holds: the local
/// player takes its wheel, or leaves it when already driving.
/// </summary>
public class BoatInteractable : MonoBehaviour
{
    /// <summary>The frame Hover last ran (the prompt is shown on that frame).</summary>
    internal int LastHoverFrame { get; private set; } = -1;

    public void Interact()
    {
        Boat boat = BoatManager.Boat;
        Player player = Player.LocalPlayer;
        if (boat == null || player == null)
        {
            return;
        }

        if (boat.Driver == player)
        {
            boat.TrySetDriver(null);
            return;
        }

        if (boat.Driver == null)
        {
            Boat current = player.DrivenBoat;
            if (current != null && current != boat)
            {
                current.TrySetDriver(null);
            }

            boat.TrySetDriver(player);
        }
    }

    public void Hover()
    {
        LastHoverFrame = Time.frameCount;
        PlayerUI.ShowHoverText(BoatManager.Boat != null && BoatManager.Boat.Driver == Player.LocalPlayer
            ? "Leave wheel"
            : "Drive");
    }
}

/// <summary>
/// The game's 14 native hull skins, each a material on the game's boat shader whose _Colors and
/// _MainTex carry a small authored texture: 5 is camo in two greens, 9 red and white stripes,
/// 10 a dark hull with a blue contour.
/// </summary>
internal static class BoatSkins
{
    internal const int Count = 14;
    internal const string BoatShaderName = "Shader Graphs/Boat";
    private const int Size = 16;

    private static readonly Material[] Materials = new Material[Count];

    private static readonly Color32[] PlainColors =
    {
        new Color32(150, 105, 60, 255),  // 0 wood
        new Color32(235, 235, 230, 255), // 1 white
        new Color32(30, 30, 32, 255),    // 2 black
        new Color32(190, 40, 35, 255),   // 3 red
        new Color32(40, 80, 190, 255),   // 4 blue
        new Color32(0, 0, 0, 255),       // 5 camo (drawn below)
        new Color32(230, 200, 50, 255),  // 6 yellow
        new Color32(230, 120, 30, 255),  // 7 orange
        new Color32(120, 60, 170, 255),  // 8 purple
        new Color32(0, 0, 0, 255),       // 9 stripes (drawn below)
        new Color32(0, 0, 0, 255),       // 10 blue contour (drawn below)
        new Color32(230, 130, 170, 255), // 11 pink
        new Color32(40, 160, 150, 255),  // 12 teal
        new Color32(200, 165, 70, 255),  // 13 gold
    };

    /// <summary>The boat shader's keyword of a skin's type: the patterned skins (5, 9, 10) or a plain colour.</summary>
    internal static string TypeKeyword(byte skin)
    {
        return skin == 5 || skin == 9 || skin == 10 ? "_SKIN_TYPE_PATTERN" : "_SKIN_TYPE_PLAIN";
    }

    internal static bool IsHullPart(string objectName)
    {
        return objectName == "Plank" || objectName == "Boat" || objectName == "Boat.001" || objectName == "Boat2";
    }

    internal static Material Get(byte skin)
    {
        int index = Mathf.Clamp(skin, 0, Count - 1);
        if (Materials[index] == null)
        {
            Materials[index] = Create(index);
        }

        return Materials[index];
    }

    private static Material Create(int index)
    {
        Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        texture.name = "BoatSkin" + index + "_Colors";
        texture.SetPixels32(BuildPixels(index));
        texture.Apply();

        Material material = new Material(GameShaders.Boat());
        material.name = "BoatSkin" + index;
        material.SetColor("_BaseColor", Color.white);
        material.SetTexture("_Colors", texture);
        material.SetTexture("_MainTex", texture);
        material.SetFloat("_Cookness", 0f);
        material.SetFloat("_MetallicMetallicness", 0.8f);
        material.SetFloat("_MetallicSmoothness", 0.6f);
        material.SetFloat("_PlasticSmoothness", 0.3f);
        material.SetFloat("_PlasticMetallicness", 0f);
        return material;
    }

    private static Color32[] BuildPixels(int index)
    {
        Color32[] pixels = new Color32[Size * Size];
        Color32 darkGreen = new Color32(74, 91, 86, 255);
        Color32 lightGreen = new Color32(108, 138, 118, 255);
        Color32 stripeRed = new Color32(244, 25, 51, 255);
        Color32 stripeWhite = new Color32(255, 255, 255, 255);
        Color32 contourBlue = new Color32(30, 90, 230, 255);
        Color32 hullDark = new Color32(40, 40, 48, 255);

        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                Color32 pixel;
                switch (index)
                {
                    case 5:
                        // Blotches: a fixed pattern of light patches over the dark green.
                        pixel = ((x / 3 + y / 2) % 3 == 0 || (x * 7 + y * 3) % 11 < 3) ? lightGreen : darkGreen;
                        break;
                    case 9:
                        pixel = (y / 2) % 2 == 0 ? stripeRed : stripeWhite;
                        break;
                    case 10:
                        pixel = (x < 2 || y < 2 || x >= Size - 2 || y >= Size - 2) ? contourBlue : hullDark;
                        break;
                    default:
                        Color32 basis = PlainColors[index];
                        // A faint grain so the texture is not flat.
                        int shade = (y % 4 == 0) ? -12 : 0;
                        pixel = new Color32(
                            (byte)Mathf.Clamp(basis.r + shade, 0, 255),
                            (byte)Mathf.Clamp(basis.g + shade, 0, 255),
                            (byte)Mathf.Clamp(basis.b + shade, 0, 255),
                            255);
                        break;
                }

                pixels[y * Size + x] = pixel;
            }
        }

        return pixels;
    }
}

/// <summary>The game's own shaders (shader graphs), registered with their property lists.</summary>
internal static class GameShaders
{
    internal const string AccessoryShaderName = "Shader Graphs/Accessory";

    internal static Shader Boat()
    {
        return Shader.Find(BoatSkins.BoatShaderName) ?? Shader.Create(
            BoatSkins.BoatShaderName,
            ("_BaseColor", ShaderPropertyType.Color),
            ("_Colors", ShaderPropertyType.Texture),
            ("_MainTex", ShaderPropertyType.Texture),
            ("_Cookness", ShaderPropertyType.Float),
            ("_MetallicMetallicness", ShaderPropertyType.Range),
            ("_MetallicSmoothness", ShaderPropertyType.Range),
            ("_PlasticSmoothness", ShaderPropertyType.Range),
            ("_PlasticMetallicness", ShaderPropertyType.Range));
    }

    /// <summary>Controls, motors and the radar body: coloured, no texture (so no _MainTex).</summary>
    internal static Shader Accessory()
    {
        return Shader.Find(AccessoryShaderName) ?? Shader.Create(
            AccessoryShaderName,
            ("_BaseColor", ShaderPropertyType.Color),
            ("_Metallic", ShaderPropertyType.Range),
            ("_Smoothness", ShaderPropertyType.Range),
            ("_EmissionColor", ShaderPropertyType.Color));
    }
}
