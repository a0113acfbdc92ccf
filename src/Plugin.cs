/*
 * Serves as the BepInEx entry point for a boat mod. On load it binds hotkey and editor-position
 * settings, wraps Unity's log handler, applies Harmony patches and installs the hit and input
 * bridges; on unload it saves and undoes these steps. Update, LateUpdate and FixedUpdate each do
 * work only while a FishNet server is started, and each wraps that work in a try/catch that logs
 * rather than rethrows. The Update path first notices a changed BoatManager instance, saves and
 * resets every restore flag so saved state is applied again to the new scene, then runs restore
 * steps, routing helpers and hotkeys for radar nudging, buying, removing, repairing and fuel
 * trading. Boat state is written through SaveBoats after money-changing actions and on a
 * five-second timer.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Object;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Syrolor.Boats
{
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	public sealed partial class Plugin : BaseUnityPlugin
	{
		public const string PluginGuid = "Syrolor.Boats";

		public const string PluginName = "Syrolor.Boats";

		public const string PluginVersion = "1.0.11";

		/// <summary>
		/// Purchase price in game money, also shown in the load message written by Awake.
		/// </summary>
		private const int BoatCost = 250;

		private const int MaximumBoats = 10;

		private ConfigEntry<KeyboardShortcut> _purchaseKey;

		private ConfigEntry<KeyboardShortcut> _removeAllKey;

		private ConfigEntry<float> _boatColorEditorPositionX;

		private ConfigEntry<float> _boatColorEditorPositionY;

		/// <summary>
		/// Blocks a new purchase coroutine from starting while one is still running, even if the
		/// purchase key hold fires again.
		/// </summary>
		private bool _purchaseInProgress;

		private Boat _activeBoat;

		private Harmony _harmony;

		private string _savePath;

		/// <summary>
		/// Starts null in Awake. The saved-boat restore in UpdateUnsafe waits until this is
		/// non-empty.
		/// </summary>
		private string _saveContextKey;

		/// <summary>
		/// Set once a RestoreSavedBoats coroutine has been started for the current BoatManager. It
		/// is cleared when the manager instance changes, so a new scene restores again.
		/// </summary>
		private bool _restoreStarted;

		/// <summary>
		/// The BoatManager.Instance seen on the previous Update. A mismatch, including a change to
		/// or from null, triggers the full reset block in UpdateUnsafe.
		/// </summary>
		private BoatManager _knownBoatManager;

		/// <summary>
		/// Unscaled time of the next periodic save. It starts at 0, so the first server Update
		/// saves at once and then every five seconds.
		/// </summary>
		private float _nextAutoSave;

		private bool _hasRuntimeSpawnAnchor;

		private Vector3 _runtimeSpawnAnchor;

		/// <summary>
		/// While true, losing the driven boat in a frame does not clear _lastLocallyDrivenBoat.
		/// </summary>
		private bool _isIslandTransition;

		private Component _collisionIgnoredItem;

		private Boat _collisionIgnoredBoat;

		/// <summary>
		/// Last boat the local player drove. After a manager change it is used to put the player
		/// back in as driver if that boat is still spawned.
		/// </summary>
		private Boat _lastLocallyDrivenBoat;

		private bool _selectedMotorRestored;

		private bool _selectedSkinRestored;

		private bool _selectedControlSkinRestored;

		private Boat _selectedControlSkinRestoredBoat;

		private bool _selectedMotorMountRestored;

		private Boat _selectedMotorMountRestoredBoat;

		private Coroutine _selectedControlSkinRestoreRoutine;

		private Coroutine _originalMaterialFinishRestoreRoutine;

		private bool _selectedRadarPositionRestored;

		private float _nextOriginalSteeringWheelScaleRestore;

		private bool _originalHealthRestored;

		private bool _originalFuelRestored;

		private bool _originalCooknessRestored;

		private ILogHandler _previousUnityLogHandler;

		private GameObject _boostHudObject;

		private Component _boostTextComponent;

		private float _nextBoostHudRefresh;

		private float _nextNearbyBoatRefresh;

		private Boat _cachedNearbyBoat;

		private float _nextBoatCountRefresh;

		private int _cachedBoatCount;

		private float _nextOriginalBoatRefresh;

		private Boat _cachedOriginalBoat;

		private float _suppressOriginalNativeHullDetectionUntil;

		private static Boat _cachedLocallyDrivenBoat;

		private static int _drivenBoatCacheFrame = -1;

		private bool _interactionRecoveryTriggered;

		private string _palette1024SavePath;

		private bool _palette1024Dirty;

		/// <summary>
		/// The palette file is written only once changes have settled for this long, so rapid edits
		/// do not cause a write each frame.
		/// </summary>
		private const float Palette1024SaveDebounceSeconds = 0.75f;

		/// <summary>
		/// How often UpdateUnsafe reapplies the stored 1024-colour palette selections while any
		/// exist.
		/// </summary>
		private const float Palette1024RepairIntervalSeconds = 0.5f;

		private float _palette1024SaveNotBefore;

		private float _nextPalette1024RepairAt;

		/// <summary>
		/// Remove-all and remove-current must be held this long before they fire, so a brief tap
		/// does nothing destructive.
		/// </summary>
		private const float DestructiveKeyHoldSeconds = 0.3f;

		private const float ColorHoldInitialDelay = 0.3f;

		private const float ColorHoldRepeatInterval = 0.08f;

		private float _boatColorEditorArrowRepeatAt;

		private bool _boatColorEditorHueInputFocused;

		private int _boatColorEditorSliderMode;

		private bool _boatColorEditorHexInputFocused;

		private bool _boatColorEditorOpen;

		private bool _boatColorEditorMaterialDropdownOpen;

		private Rect _boatColorEditorMaterialButtonRect;

		private bool _boatColorEditorEditingSecondaryColor;

		private bool _boatColorEditorHasCopiedColor;

		private string _boatColorEditorCopiedColorSourceMode;

		private bool _boatColorEditorCopiedHasSecondary;

		private Boat _boatColorEditorBoat;

		private CursorLockMode _boatColorEditorPreviousCursorLock;

		private bool _boatColorEditorPreviousCursorVisible;

		private GUIStyle _boatColorEditorTitleStyle;

		private GUIStyle _boatColorEditorTabStyle;

		private GUIStyle _boatColorEditorSelectedTabStyle;

		private GUIStyle _boatColorEditorButtonStyle;

		private GUIStyle _boatColorEditorRandomModeStyle;

		private GUIStyle _boatColorEditorRandomSelectedModeStyle;

		private GUIStyle _boatColorEditorSmallStyle;

		private GUIStyle _boatColorEditorHueInputStyle;

		private Font _boatColorEditorHudFont;

		private bool _boatColorEditorHudFontSearched;

		private Texture2D _boatColorEditorWhiteTexture;

		private Texture2D _boatColorEditorPanelTexture;

		private Texture2D _boatColorEditorButtonTexture;

		private Texture2D _boatColorEditorButtonHoverTexture;

		private Texture2D _boatColorEditorSelectedTexture;

		private Texture2D _boatColorEditorTransparentTexture;

		private Texture2D _boatColorEditorInspectSelectedTexture;

		private Texture2D _boatColorEditorBlackTexture;

		private Texture2D _boatColorEditorBlackSelectionTexture;

		private Texture2D _boatColorEditorSecondaryMarkerTexture;

		private Texture2D _boatColorEditorSecondaryMarkerBlackTexture;

		private Texture2D _boatColorEditorPaletteAtlasTexture;

		private bool _boatColorEditorResetSnapshotValid;

		private Boat _boatColorEditorResetSnapshotBoat;

		private byte _boatColorEditorResetHullSkin;

		private byte _boatColorEditorResetHullFinish;

		private byte _boatColorEditorResetStripeSecondarySkin;

		private byte _boatColorEditorResetControlSkin;

		private byte _boatColorEditorResetMotorSkin;

		private byte _boatColorEditorResetRadarSkin;

		private byte _boatColorEditorResetMotorFinish;

		private byte _boatColorEditorResetRadarFinish;

		private byte _boatColorEditorResetSteeringFinish;

		private byte _boatColorEditorResetThrottleFinish;

		private byte _boatColorEditorResetMotorMountFinish;

		private bool _boatColorEditorResetMotorMountUsesControls;

		private bool _purchaseKeyHoldTriggered;

		/// <summary>
		/// Set when a hold of the purchase key has already started a purchase. It stays set until
		/// the key is fully released, so one hold buys one boat and its release does not count as a
		/// tap.
		/// </summary>
		private bool _purchaseSpawnConsumedForCurrentF8Hold;

		private bool _f8HudDetailsTapStarted;

		/// <summary>
		/// Toggled by a short tap of the purchase key, meaning a press and release with no purchase
		/// in between.
		/// </summary>
		private bool _showCustomHudBoatColorDetails;

		private bool _removeAllKeyHoldTriggered;

		private bool _deleteKeyHoldTriggered;

		private bool _insertKeyHoldTriggered;

		private const float FuelSellHoldStepSeconds = 0.4f;

		/// <summary>
		/// Number of sell steps already done during the current Home hold, one step per
		/// FuelSellHoldStepSeconds held.
		/// </summary>
		private int _homeFuelSellSteps;

		private const float RadarHoldInitialDelay = 0.3f;

		private const float RadarHoldRepeatInterval = 0.1f;

		private bool _radarHeldVerticalAxis;

		private float _radarHoldNextTime;

		private const int HsbSelectionBase = 10000000;

		private const int HsbHueMaximum = 360;

		private const int HsbSaturationMaximum = 100;

		private const int HsbBrightnessMaximum = 100;

		private const int HsbAxisSize = 101;

		/// <summary>
		/// Equals HsbSelectionBase + 361 * 101 * 101 - 1: hue 0..360 times saturation and
		/// brightness axes of HsbAxisSize steps each, packed above the base.
		/// </summary>
		private const int HsbSelectionMaximum = 13682560;

		private const int RgbSelectionBase = 20000000;

		private const int RgbChannelSize = 256;

		/// <summary>
		/// Equals RgbSelectionBase + 256^3 - 1, which is one slot for every 24-bit RGB value above
		/// the base.
		/// </summary>
		private const int RgbSelectionMaximum = 36777215;

		private BoatNativeEditorUi _boatNativeEditorUi;

		private float _boatNativeEditorRetryAt;

		private GUIStyle _boatSliderHitTrack;

		private GUIStyle _boatSliderHitThumb;

		/// <summary>
		/// Set in Awake and cleared in OnDestroy only if it still points at this instance.
		/// </summary>
		internal static Plugin Instance { get; private set; }

		private void Awake()
		{
			// Published first so that patches installed below can reach the plugin as soon as they
			// run.
			Instance = this;
			_purchaseKey = Config.Bind("Controls", "PurchaseBoatKey", new KeyboardShortcut(KeyCode.F8), "Buys and spawns a boat for 250. Up to four boats may exist.");
			_removeAllKey = Config.Bind("Controls", "RemoveAllBoatsKey", new KeyboardShortcut(KeyCode.F9), "Despawns every boat and clears all saved purchased boats.");
			_boatColorEditorPositionX = Config.Bind("Boat Color Editor", "PositionX", 120f, "Remembered horizontal position of the F10 Boat Color Editor.");
			_boatColorEditorPositionY = Config.Bind("Boat Color Editor", "PositionY", 30f, "Remembered vertical position of the F10 Boat Color Editor.");
			// Restores the editor window to the last saved position before it is ever drawn.
			_boatColorEditorRect.x = _boatColorEditorPositionX.Value;
			_boatColorEditorRect.y = _boatColorEditorPositionY.Value;
			_saveContextKey = null;
			// Boats waiting to be restored are kept in a text file in the BepInEx config folder.
			_savePath = Path.Combine(Paths.ConfigPath, "Syrolor.Boats.pending.boats.txt");
			_save = new BoatSaveFile();
			// Cruise power is saved through RememberCruisePower; the 1f is passed as the first
			// persistence setting.
			BoatCruiseRouting.ConfigurePersistence(1f, RememberCruisePower);
			try
			{
				_previousUnityLogHandler = Debug.unityLogger.logHandler;
				// The check keeps the handler from being wrapped twice when a wrapper is already
				// installed. The original handler is kept so OnDestroy can put it back.
				if (!(_previousUnityLogHandler is SkinKeywordNoiseLogHandler))
				{
					Debug.unityLogger.logHandler = new SkinKeywordNoiseLogHandler(_previousUnityLogHandler);
				}
			}
			catch
			{
				// If the logger cannot be read or replaced, nothing is restored on unload.
				_previousUnityLogHandler = null;
			}
			_harmony = new Harmony(PluginGuid);
			// PatchAll must run before the bridges install their own patches on the same Harmony
			// instance, because UnpatchAll in OnDestroy removes everything registered under this
			// id.
			_harmony.PatchAll();
			BoatNativeAttackBridge.Install(_harmony, Logger);
			BoatF10Mouse1BlockBridge.Install(_harmony, Logger);
			BoatAdditionalDamageBridge.Install(_harmony, Logger);
			BoatExactMeleeHitBridge.Install(_harmony, Logger);
			BoatExactFistHitBridge.Install(_harmony, Logger);
			Logger.LogInfo(string.Format("{0} {1} loaded. Press F8 to buy a boat for {2:N0}.", PluginName, PluginVersion, BoatCost));
			Logger.LogInfo("1024-color 32x32 screenshot palette enabled.");
			Logger.LogInfo("Press F10 to open the Boat Color Editor.");
		}

		private void OnDestroy()
		{
			if (Instance == this)
			{
				Instance = null;
			}
			// Shutdown order: the editor is closed without saving its position, held-item
			// collisions are re-enabled, and the HUD object is destroyed before boats and palette
			// are saved. The true argument makes the palette write happen now instead of after the
			// debounce delay.
			CloseBoatColorEditor(false);
			RestoreHeldItemCollisions();
			if (_boostHudObject != null)
			{
				Object.Destroy(_boostHudObject);
			}
			SaveBoats();
			SavePalette1024(true);
			try
			{
				// The original is restored only if our wrapper is still the active handler, so a
				// handler installed later by other code is left in place.
				if (_previousUnityLogHandler != null && Debug.unityLogger.logHandler is SkinKeywordNoiseLogHandler)
				{
					Debug.unityLogger.logHandler = _previousUnityLogHandler;
				}
			}
			catch
			{
			}
			// Removes only patches owned by this plugin's Harmony id.
			_harmony?.UnpatchAll(_harmony.Id);
		}

		private void Update()
		{
			try
			{
				// Nothing runs without a started server, so clients and menus never touch boat
				// state.
				if (!InstanceFinder.IsServerStarted)
				{
					return;
				}
				UpdateUnsafe();
			}
			catch (Exception ex)
			{
				// Logging instead of rethrowing keeps one failing step from stopping every later
				// frame's work. The rest of that frame's UpdateUnsafe is skipped.
				Logger?.LogError("[Boat Stability] Update exception prevented: " + ex);
			}
		}

		private void LateUpdate()
		{
			try
			{
				if (!InstanceFinder.IsServerStarted)
				{
					return;
				}
				LateUpdateUnsafe();
			}
			catch (Exception ex)
			{
				Logger?.LogError("[Boat Stability] LateUpdate exception prevented: " + ex);
			}
		}

		private void FixedUpdate()
		{
			try
			{
				if (!InstanceFinder.IsServerStarted)
				{
					return;
				}
				// Stability routing runs before the other fixed-step routing each physics tick.
				BoatRuntimeStabilityRouting.FixedUpdate();
				FixedUpdateUnsafe();
			}
			catch (Exception ex)
			{
				Logger?.LogError("[Boat Stability] FixedUpdate exception prevented: " + ex);
			}
		}

		/// <summary>
		/// Main per-frame logic for the server. Reset handling must come before the restore calls,
		/// because they test the flags cleared there. Hotkeys come later, so they act on boats
		/// already synced to the manager.
		/// </summary>
		private void UpdateUnsafe()
		{
			EnsurePerGameSaveContext();
			UpdateBoatColorEditorToggle();
			BoatManager instance = BoatManager.Instance;
			bool managerChanged = instance != _knownBoatManager;
			if (managerChanged)
			{
				// Pending boats are written out before the list is cleared, so they are not lost
				// when the scene changes.
				if (_savedBoats.Count > 0 && _save != null && !string.IsNullOrEmpty(_savePath))
				{
					SaveBoats();
				}
				_knownBoatManager = instance;
				_restoreStarted = false;
				_selectedMotorRestored = false;
				_selectedSkinRestored = false;
				_selectedControlSkinRestored = false;
				_selectedControlSkinRestoredBoat = null;
				_selectedMotorMountRestored = false;
				_selectedMotorMountRestoredBoat = null;
				// A control-skin restore still running would otherwise apply to boats from the
				// previous scene.
				if (_selectedControlSkinRestoreRoutine != null)
				{
					StopCoroutine(_selectedControlSkinRestoreRoutine);
					_selectedControlSkinRestoreRoutine = null;
				}
				_selectedRadarPositionRestored = false;
				_nextOriginalSteeringWheelScaleRestore = 0f;
				BoatMotorSkinRouting.ClearAllRuntime();
				_originalHealthRestored = false;
				_originalFuelRestored = false;
				_originalCooknessRestored = false;
				_savedBoats.Clear();
				_restoringCustomBoats.Clear();
				// Radar positions cached at runtime are dropped only when the manager is gone,
				// which is the case when leaving a game.
				if (instance == null)
				{
					BoatGpsRouting.ClearRadarPositionRuntimeCache();
				}
				if (_originalMaterialFinishRestoreRoutine != null)
				{
					StopCoroutine(_originalMaterialFinishRestoreRoutine);
					_originalMaterialFinishRestoreRoutine = null;
				}
				// Original material finishes are restored by a coroutine after the new map loads.
				// It only starts when a new manager exists.
				if (instance != null && InstanceFinder.IsServerStarted)
				{
					_originalMaterialFinishRestoreRoutine = StartCoroutine(RestoreOriginalMaterialFinishesAfterMapLoad());
				}
				if (InstanceFinder.IsServerStarted)
				{
					StopAllBoatInput();
				}
				Boat locallyDrivenBoat = GetLocallyDrivenBoat();
				// If the manager changed while the player was driving, the last driven boat is put
				// back into the manager with its colliders, and the local player is made its
				// driver again.
				if (locallyDrivenBoat == null && _lastLocallyDrivenBoat != null && _lastLocallyDrivenBoat.IsSpawned && Player.LocalPlayer != null && InstanceFinder.IsServerStarted)
				{
					BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(_lastLocallyDrivenBoat), _lastLocallyDrivenBoat);
					_lastLocallyDrivenBoat.TrySetDriver(Player.LocalPlayer);
				}
			}
			SyncDrivenBoatWithManager();
			RestoreSelectedMotorIfNeeded();
			RestoreSelectedMotorSkinIfNeeded();
			RestoreSelectedSkinIfNeeded();
			RestoreSelectedControlSkinIfNeeded();
			RestoreSelectedMotorMountModeIfNeeded();
			RestoreSelectedRadarPositionIfNeeded();
			RestoreSelectedRadarRotationIfNeeded();
			RestoreSelectedRadarScaleIfNeeded();
			RestoreSelectedSteeringWheelScaleIfNeeded();
			RestoreSelectedRadarSkinIfNeeded();
			RestoreOriginalHealthIfNeeded();
			RestoreOriginalFuelIfNeeded();
			RestoreOriginalCooknessIfNeeded();
			BoatCommandRouting.UpdatePendingResets();
			UpdateIslandAnchor();
			UpdateBoatInventoryControls();
			UpdateBoatMotorAndGpsControls();
			UpdateHeldItemBoatCollisions();
			UpdateBoatBoostSelection();
			BoatHitboxRouting.Update();
			BoatDamageRouting.Update();
			BoatDiscNativeCollisionPatch.UpdateThrowState();
			BoatDamageVisualRouting.Update();
			BoatMotorSkinRouting.Update();
			BoatControlSkinRouting.Update();
			BoatRadarSkinRouting.Update();
			DetectNativeHullSkinSelection();
			// Palette selections are reapplied at most every 0.5 s of unscaled time instead of
			// every frame.
			if (_palette1024Selections.Count > 0 && Time.unscaledTime >= _nextPalette1024RepairAt)
			{
				_nextPalette1024RepairAt = Time.unscaledTime + Palette1024RepairIntervalSeconds;
				ApplyPalette1024Selections();
			}
			if (_palette1024Dirty)
			{
				SavePalette1024(false);
			}
			BoatFuelRouting.Update();
			BoatCookingRouting.Update();
			BoatCooknessInspectRouting.Update();
			BoatMassRouting.Update();
			BoatPhysicsKeepAlive.Update();
			BoatInteractionRouting.Update();
			BoatClosestPhysicsRouting.Update();
			UpdateInteractionRecoveryHold();
			Boat drivenBoat = GetLocallyDrivenBoat();
			// Alt plus an arrow nudges the driven boat's radar. Only the first held arrow counts,
			// in the order Left, Right, Up, Down.
			if (drivenBoat != null && Input.GetKey(KeyCode.LeftAlt))
			{
				bool shiftHeld = Input.GetKey(KeyCode.LeftShift);
				KeyCode pressedArrow = KeyCode.None;
				if (Input.GetKey(KeyCode.LeftArrow))
				{
					pressedArrow = KeyCode.LeftArrow;
				}
				else if (Input.GetKey(KeyCode.RightArrow))
				{
					pressedArrow = KeyCode.RightArrow;
				}
				else if (Input.GetKey(KeyCode.UpArrow))
				{
					pressedArrow = KeyCode.UpArrow;
				}
				else if (Input.GetKey(KeyCode.DownArrow))
				{
					pressedArrow = KeyCode.DownArrow;
				}
				if (pressedArrow != KeyCode.None)
				{
					// Changing the arrow or toggling Shift counts as a new press, so it acts at
					// once and restarts the initial delay.
					bool arrowOrShiftChanged = pressedArrow != _radarHeldDirection || shiftHeld != _radarHeldVerticalAxis;
					bool pressedThisFrame = Input.GetKeyDown(pressedArrow);
					bool repeatDue = !pressedThisFrame && !arrowOrShiftChanged && Time.unscaledTime >= _radarHoldNextTime;
					if (pressedThisFrame || arrowOrShiftChanged || repeatDue)
					{
						// Shift+Left/Right rotates by 5 degrees. Without Shift, Left/Right move
						// 0.025 on local Z and Up/Down move 0.025 on X; with Shift, Up/Down move
						// on Y instead.
						if (shiftHeld && pressedArrow == KeyCode.LeftArrow)
						{
							RotateRadarAndSave(drivenBoat, -5f);
						}
						else if (shiftHeld && pressedArrow == KeyCode.RightArrow)
						{
							RotateRadarAndSave(drivenBoat, 5f);
						}
						else if (pressedArrow == KeyCode.LeftArrow)
						{
							MoveRadarAndSave(drivenBoat, new Vector3(0f, 0f, -0.025f));
						}
						else if (pressedArrow == KeyCode.RightArrow)
						{
							MoveRadarAndSave(drivenBoat, new Vector3(0f, 0f, 0.025f));
						}
						else if (pressedArrow == KeyCode.UpArrow)
						{
							MoveRadarAndSave(drivenBoat, shiftHeld ? new Vector3(0f, 0.025f, 0f) : new Vector3(-0.025f, 0f, 0f));
						}
						else if (pressedArrow == KeyCode.DownArrow)
						{
							MoveRadarAndSave(drivenBoat, shiftHeld ? new Vector3(0f, -0.025f, 0f) : new Vector3(0.025f, 0f, 0f));
						}
						// Example: Alt+Left pressed at t=0 moves once, waits until t=0.3, then
						// repeats at 0.4, 0.5 and so on while held.
						_radarHoldNextTime = Time.unscaledTime + ((pressedThisFrame || arrowOrShiftChanged) ? RadarHoldInitialDelay : RadarHoldRepeatInterval);
					}
					_radarHeldDirection = pressedArrow;
					_radarHeldVerticalAxis = shiftHeld;
				}
				else
				{
					_radarHeldDirection = KeyCode.None;
					_radarHoldNextTime = 0f;
				}
			}
			else
			{
				_radarHeldDirection = KeyCode.None;
				_radarHoldNextTime = 0f;
			}
			if (drivenBoat != null)
			{
				// A null driven boat keeps the old reference during a manager change or island
				// transition, so the re-driving step above can still use it.
				_lastLocallyDrivenBoat = drivenBoat;
			}
			else if (!managerChanged && !_isIslandTransition)
			{
				_lastLocallyDrivenBoat = null;
			}
			// The purchase key serves two purposes: a tap toggles the HUD colour details, and a
			// hold of 0.3 s buys a boat. The tap flag is only honoured on release if no purchase
			// was made during that hold.
			if (Input.GetKeyDown(_purchaseKey.Value.MainKey))
			{
				_f8HudDetailsTapStarted = true;
			}
			if (Input.GetKeyUp(_purchaseKey.Value.MainKey))
			{
				if (_f8HudDetailsTapStarted && !_purchaseSpawnConsumedForCurrentF8Hold)
				{
					_showCustomHudBoatColorDetails = !_showCustomHudBoatColorDetails;
				}
				_f8HudDetailsTapStarted = false;
			}
			if (!Input.GetKey(_purchaseKey.Value.MainKey))
			{
				_purchaseSpawnConsumedForCurrentF8Hold = false;
			}
			if (!_purchaseInProgress && !_purchaseSpawnConsumedForCurrentF8Hold && IsHoldKeyTriggered(_purchaseKey.Value.MainKey, ref _purchaseKeyHoldStart, ref _purchaseKeyHoldTriggered, 0.3f))
			{
				_purchaseSpawnConsumedForCurrentF8Hold = true;
				// Left/A gives +1 and Right/D gives -1 as the spawn side, and neither gives 0.
				// Left or A wins when both sides are held.
				int spawnXDirection = ((Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) ? 1 : ((Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) ? (-1) : 0));
				StartCoroutine(TryPurchaseBoat(spawnXDirection));
			}
			if (IsHoldKeyTriggered(_removeAllKey.Value.MainKey, ref _removeAllKeyHoldStart, ref _removeAllKeyHoldTriggered, DestructiveKeyHoldSeconds))
			{
				RemoveAllBoats();
			}
			if (IsHoldKeyTriggered(KeyCode.Delete, ref _deleteKeyHoldStart, ref _deleteKeyHoldTriggered, DestructiveKeyHoldSeconds))
			{
				RemoveCurrentBoat();
			}
			if (IsHoldKeyTriggered(KeyCode.Insert, ref _insertKeyHoldStart, ref _insertKeyHoldTriggered, 0.3f))
			{
				TryRepairNearbyBoat();
			}
			UpdateHomeFuelBuySellControl();
			// Keeps BoatManager pointing at the boat actually being driven, with that boat's
			// manager colliders.
			if (drivenBoat != null && BoatManager.Instance != null && BoatManager.Boat != drivenBoat)
			{
				BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(drivenBoat), drivenBoat);
			}
			// The restore starts only once per manager, and only after a save context, a save
			// path, a running server and a manager all exist.
			if (!_restoreStarted && !string.IsNullOrEmpty(_saveContextKey) && !string.IsNullOrEmpty(_savePath) && InstanceFinder.IsServerStarted && BoatManager.Instance != null)
			{
				_restoreStarted = true;
				StartCoroutine(RestoreSavedBoats());
			}
			if (InstanceFinder.IsServerStarted && Time.unscaledTime >= _nextAutoSave)
			{
				_nextAutoSave = Time.unscaledTime + 5f;
				SaveBoats();
			}
		}

		private void LateUpdateUnsafe()
		{
			BoatCruiseRouting.UpdatePersistentCruise();
			BoatSkinRouting.UpdateCustomSkins();
			BoatSkinRouting.UpdateRainbowSkins();
		}

		private void FixedUpdateUnsafe()
		{
			BoatFollowRouting.Update();
			BoatAnchorRouting.FixedUpdate();
			BoatDamageRouting.FixedUpdate();
		}

		/// <summary>
		/// A tap of Home buys fuel, and holding it sells. Example: Home held for 1.0 s gives
		/// floor(1.0 / 0.4) = 2 sell steps, so two sales and no buy on release. Released after 0.3
		/// s, it gives 0 steps and one buy.
		/// </summary>
		private void UpdateHomeFuelBuySellControl()
		{
			if (Input.GetKeyDown(KeyCode.Home))
			{
				_homeFuelHoldStart = Time.unscaledTime;
				_homeFuelSellSteps = 0;
			}
			// A negative start time means no press was seen in this session, which ignores a key
			// already down when the game gained focus.
			if (Input.GetKey(KeyCode.Home) && _homeFuelHoldStart >= 0f)
			{
				float heldSeconds = Mathf.Max(0f, Time.unscaledTime - _homeFuelHoldStart);
				int dueSellSteps = Mathf.FloorToInt(heldSeconds / FuelSellHoldStepSeconds);
				// The loop catches up on every step that became due, so a long frame still sells
				// once per 0.4 s held.
				while (_homeFuelSellSteps < dueSellSteps)
				{
					_homeFuelSellSteps++;
					TrySellFuelNearbyBoat();
				}
			}
			if (Input.GetKeyUp(KeyCode.Home))
			{
				if (_homeFuelHoldStart >= 0f && _homeFuelSellSteps == 0)
				{
					TryBuyFuelNearbyBoat();
				}
				_homeFuelHoldStart = -1f;
				_homeFuelSellSteps = 0;
			}
		}

		/// <summary>
		/// Sells 0.5 L for 1 money from the driven boat, or else the nearest cached boat, and saves
		/// afterwards.
		/// </summary>
		private void TrySellFuelNearbyBoat()
		{
			if (!InstanceFinder.IsServerStarted)
			{
				return;
			}
			Boat boat = GetLocallyDrivenBoat();
			if (boat == null)
			{
				boat = GetCachedNearbyBoat();
			}
			if (boat == null || !boat.IsSpawned)
			{
				Logger.LogInfo("Move close to a boat before holding Home to sell fuel.");
				return;
			}
			float fuel = BoatFuelRouting.GetFuel(boat);
			// Fuel is rounded to two decimals before the check, so float drift such as 0.4999
			// counts as 0.50.
			float roundedFuel = Mathf.Round(fuel * 100f) / 100f;
			if (roundedFuel < 0.5f)
			{
				Logger.LogInfo(string.Format("Boat needs at least {0:0.00} Liter of fuel to sell. Fuel: {1:0.00} / 5 Liter.", 0.5f, roundedFuel));
				return;
			}
			float remainingFuel = Mathf.Max(0f, roundedFuel - 0.5f);
			BoatFuelRouting.SetFuel(boat, remainingFuel);
			if (MoneyManager.Instance != null)
			{
				MoneyManager.AddMoney(1, Player.LocalPlayer);
			}
			SaveBoats();
			Logger.LogInfo(string.Format("Sold {0:0.00} Liter of boat fuel for {1} game money. Fuel: {2:0.##} / 5 Liter.", 0.5f, 1, BoatFuelRouting.GetFuel(boat)));
		}

		/// <summary>
		/// Buys 0.5 L for 1 money, capped at BoatFuelRouting.MaximumFuel. Fuel above 4.5 L (after
		/// rounding) is refused, so a purchase never goes over a full 5 L tank.
		/// </summary>
		private void TryBuyFuelNearbyBoat()
		{
			if (!InstanceFinder.IsServerStarted)
			{
				return;
			}
			Boat boat = GetLocallyDrivenBoat();
			if (boat == null)
			{
				boat = GetCachedNearbyBoat();
			}
			if (boat == null || !boat.IsSpawned)
			{
				Logger.LogInfo("Move close to a boat before tapping Home to buy fuel.");
				return;
			}
			float fuel = BoatFuelRouting.GetFuel(boat);
			float roundedFuel = Mathf.Round(fuel * 100f) / 100f;
			if (roundedFuel > 4.5f)
			{
				Logger.LogInfo("Boat fuel is above 4.50 Liter, so no more fuel can be purchased.");
				return;
			}
			if (roundedFuel >= BoatFuelRouting.MaximumFuel)
			{
				Logger.LogInfo("Boat fuel tank is already full at 5 Liter.");
				return;
			}
			if (MoneyManager.Instance == null || !MoneyManager.CanAfford(1))
			{
				Logger.LogInfo("You need 1 game money to buy 0.50 Liter of boat fuel.");
				return;
			}
			int money = MoneyManager.Money;
			MoneyManager.RemoveMoney(1, Player.LocalPlayer);
			// Example: with 10 money, 9 is expected after removal. If the call left 8, 1 is added
			// back so the net charge is exactly 1.
			int expectedMoney = money - 1;
			if (MoneyManager.Money < expectedMoney)
			{
				int restoreAmount = expectedMoney - MoneyManager.Money;
				MoneyManager.AddMoney(restoreAmount, null);
			}
			BoatFuelRouting.SetFuel(boat, Mathf.Min(BoatFuelRouting.MaximumFuel, roundedFuel + 0.5f));
			SaveBoats();
			Logger.LogInfo(string.Format("Bought {0:0.##} Liter of boat fuel for {1} game money. Fuel: {2:0.##} / 5 Liter.", 0.5f, 1, BoatFuelRouting.GetFuel(boat)));
		}

		/// <summary>
		/// Repairs the driven boat, or else the nearest cached boat, to full health for
		/// GetBoatRepairCost. Sinking boats and boats within 0.01 of full health are rejected
		/// before any money is taken.
		/// </summary>
		private void TryRepairNearbyBoat()
		{
			if (!InstanceFinder.IsServerStarted)
			{
				return;
			}
			Boat boat = GetLocallyDrivenBoat();
			if (boat == null)
			{
				boat = GetCachedNearbyBoat();
			}
			if (boat == null || !boat.IsSpawned)
			{
				Logger.LogInfo("Move close to a boat before pressing Insert to repair it.");
				return;
			}
			if (BoatDamageRouting.IsSinking(boat))
			{
				Logger.LogInfo("This boat is already sinking and cannot be repaired.");
				return;
			}
			float health = BoatDamageRouting.GetHealth(boat);
			float missingHealth = Mathf.Max(0f, BoatDamageRouting.MaximumHealth - health);
			if (missingHealth <= 0.01f)
			{
				Logger.LogInfo("Boat health is already 7500. No repair needed and no money was charged.");
				return;
			}
			int boatRepairCost = GetBoatRepairCost(boat);
			if (MoneyManager.Instance == null || !MoneyManager.CanAfford(boatRepairCost))
			{
				Logger.LogInfo(string.Format("You need {0:N0} game money to repair this boat.", boatRepairCost));
				return;
			}
			int money = MoneyManager.Money;
			MoneyManager.RemoveMoney(boatRepairCost, Player.LocalPlayer);
			int expectedMoney = money - boatRepairCost;
			if (MoneyManager.Money < expectedMoney)
			{
				// Same correction as in the fuel purchase: any amount taken beyond boatRepairCost
				// is added back.
				int restoreAmount = expectedMoney - MoneyManager.Money;
				MoneyManager.AddMoney(restoreAmount, null);
			}
			BoatDamageRouting.SetSavedHealth(boat, BoatDamageRouting.MaximumHealth);
			SaveBoats();
			Logger.LogInfo(string.Format("Boat repaired to 7500 health for {0:N0} game money.", boatRepairCost));
		}

		/// <summary>
		/// First trusts the current boat's own unlocked flag. If that is not set, it reads the
		/// UnlockedBoat field of the static SaveManager.CurServerSave through reflection. A missing
		/// property, a null save, a missing field or a non-bool value all give false.
		/// </summary>
		private static bool IsBaseGameBoatUnlocked()
		{
			Boat boat = BoatManager.Boat;
			if (boat != null && boat.BoatUnlocked)
			{
				return true;
			}
			PropertyInfo propertyInfo = AccessTools.Property(typeof(SaveManager), "CurServerSave");
			object serverSave = ((propertyInfo != null) ? propertyInfo.GetValue(null, null) : null);
			if (serverSave != null)
			{
				FieldInfo field = serverSave.GetType().GetField("UnlockedBoat", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				object unlockedValue = ((field != null) ? field.GetValue(serverSave) : null);
				if (unlockedValue is bool)
				{
					return (bool)unlockedValue;
				}
			}
			return false;
		}
	}
}
