/*
 * Reads the local player's keyboard and mouse each frame to drive the boat mod's controls, and
 * writes the results to the boats, the save data and an on-screen HUD. The colour editor's pick
 * methods store palette selections under "boatKey|target" keys, apply them, and mark the palette
 * dirty with a debounced save time. The Update methods send key presses to the cruise, follow,
 * anchor, GPS, horn, motor and reset routing classes. Radar and steering-wheel changes update
 * either a saved boat's record or the global defaults in _save, then call SaveBoats. The boost HUD
 * is built on first use by EnsureBoostHud, and _nextBoostHudRefresh limits how often its text is
 * rewritten.
 */
using BepInEx;
using FishNet;
using HarmonyLib;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System;
using System.Reflection;
using UnityEngine;

namespace Syrolor.Boats
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Sets the colour editor's current target to a palette index. The editing-secondary flag
        /// is cleared first, so a rejected pick (no boat, invalid index or empty key) still returns
        /// editing to the primary colour. When no source mode is passed, one is inferred from the
        /// index. After applying the colour it forces a HUD refresh and marks the palette dirty.
        /// </summary>
        private void SelectBoatColorEditorIndex(int index, string sourceMode = null)
        {
            _boatColorEditorEditingSecondaryColor = false;
            if (_boatColorEditorBoat == null || !IsValidColorSelection(index))
            {
                return;
            }

            string key = GetPalette1024BoatKey(_boatColorEditorBoat);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // Selections are keyed by the boat key plus the target joined with "|". A second pick
            // for the same pair overwrites the first.
            _palette1024Selections[key + "|" + _boatColorEditorTarget] = index;
            if (string.IsNullOrEmpty(sourceMode))
            {
                sourceMode = InferBoatColorEditorColorSourceMode(index);
            }
            SetBoatColorEditorColorSourceMode(_boatColorEditorBoat, _boatColorEditorTarget, sourceMode);
            ApplyPalette1024ToTarget(_boatColorEditorBoat, _boatColorEditorTarget, index);
            // Zeroing the refresh time makes the next UpdateBoatBoostSelection call rewrite the
            // HUD text, even when the text is also written just below.
            _nextBoostHudRefresh = 0f;
            if (_boostTextComponent != null)
            {
                SetBoostHudText(_boatColorEditorBoat);
            }
            _palette1024Dirty = true;
            // Each pick pushes the not-before time forward, so rapid picks collapse into one save.
            // For example, picks at t=10 and t=10.5 leave the earliest save at 10.5 plus the
            // debounce.
            _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;
        }

        /// <summary>
        /// The selection the HSB, RGB and HEX controls edit: the stored secondary while the
        /// secondary colour is being edited, otherwise the target's own selection.
        /// </summary>
        private int GetBoatColorEditorActiveSelection(int selectedIndex)
        {
            if (!_boatColorEditorEditingSecondaryColor)
                return selectedIndex;

            string secondaryTarget = GetBoatEditorSecondaryTarget();
            int secondarySelection;
            // Falls back to the target's own selection when there is no secondary target or
            // nothing is stored for it yet.
            if (secondaryTarget != null && TryGetPalette1024Selection(_boatColorEditorBoat, secondaryTarget, out secondarySelection))
                return secondarySelection;
            return selectedIndex;
        }

        /// <summary>
        /// While the secondary colour is being edited the pick goes to the finish's secondary slot,
        /// the same way a pasted secondary is stored; otherwise it goes through
        /// SelectBoatColorEditorIndex.
        /// </summary>
        private void SelectBoatColorEditorActiveIndex(int index, string sourceMode)
        {
            // The secondary branch repeats the store, apply, refresh and dirty steps of
            // SelectBoatColorEditorIndex, with two differences. It does not infer a source mode
            // when sourceMode is empty, and it leaves the editing-secondary flag set, so later
            // edits keep going to the secondary slot.
            string secondaryTarget = _boatColorEditorEditingSecondaryColor ? GetBoatEditorSecondaryTarget() : null;
            if (secondaryTarget == null)
            {
                SelectBoatColorEditorIndex(index, sourceMode);
                return;
            }

            if (_boatColorEditorBoat == null || !IsValidColorSelection(index))
                return;
            string key = GetPalette1024BoatKey(_boatColorEditorBoat);
            if (string.IsNullOrEmpty(key))
                return;

            _palette1024Selections[key + "|" + secondaryTarget] = index;
            SetBoatColorEditorColorSourceMode(_boatColorEditorBoat, secondaryTarget, sourceMode);
            ApplyPalette1024ToTarget(_boatColorEditorBoat, secondaryTarget, index);
            _nextBoostHudRefresh = 0f;
            if (_boostTextComponent != null)
            {
                SetBoostHudText(_boatColorEditorBoat);
            }
            _palette1024Dirty = true;
            _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;
        }

        /// <summary>
        /// Edge-triggered hold detector whose state lives in the caller's refs. It returns true
        /// once per continuous hold, on the first frame at least requiredSeconds after the hold
        /// began. Releasing the key resets both refs. Example with requiredSeconds 3: press at t=5
        /// records 5, t=7.9 returns false, t=8.0 returns true and sets triggered, and later frames
        /// return false until release.
        /// </summary>
        private static bool IsHoldKeyTriggered(KeyCode key, ref float holdStart, ref bool triggered, float requiredSeconds)
        {
            if (!Input.GetKey(key))
            {
                holdStart = -1f;
                triggered = false;
                return false;
            }

            if (triggered)
                return false;

            // The first held frame only records the start time, so a hold never triggers on the
            // frame it begins.
            if (holdStart < 0f)
            {
                holdStart = Time.unscaledTime;
                return false;
            }

            if (Time.unscaledTime - holdStart < requiredSeconds)
            {
                return false;
            }

            triggered = true;
            return true;
        }

        /// <summary>
        /// Inline version of the hold logic for E with a 3-second threshold, which fires
        /// RecoverBoatInteractionState once per hold. While the colour editor is open it returns
        /// before touching the hold state, so the start time and triggered flag keep their values.
        /// </summary>
        private void UpdateInteractionRecoveryHold()
        {
            if (_boatColorEditorOpen)
                return;

            if (!Input.GetKey(KeyCode.E))
            {
                _interactionRecoveryHoldStart = -1f;
                _interactionRecoveryTriggered = false;
                return;
            }

            if (_interactionRecoveryTriggered)
                return;

            if (_interactionRecoveryHoldStart < 0f)
            {
                _interactionRecoveryHoldStart = Time.unscaledTime;
                return;
            }

            if (Time.unscaledTime - _interactionRecoveryHoldStart < 3f)
                return;

            _interactionRecoveryTriggered = true;
            RecoverBoatInteractionState();
        }

        /// <summary>
        /// Detaches the local player from every boat it drives and clears the interaction routing
        /// state. Each driven boat is stopped before its driver is cleared. Exceptions from
        /// TrySetDriver and BoatManager.SetBoat are swallowed, so one failing boat does not stop
        /// the remaining resets. With no local player no boat is touched, but the switch clearing,
        /// context clearing and refreshes still run.
        /// </summary>
        private void RecoverBoatInteractionState()
        {
            Player localPlayer = Player.LocalPlayer;
            BoatManagerContactGuard.ClearAllExplicitSwitches();

            // Scans the whole scene for boats without sorting, once per recovery rather than every
            // frame.
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            if (localPlayer != null)
            {
                for (int i = 0; i < boats.Length; i++)
                {
                    Boat boat = boats[i];
                    if (boat == null || boat.Driver != localPlayer)
                        continue;

                    StopBoatInputAndMotion(boat, false);
                    try
                    {
                        boat.TrySetDriver(null);
                    }
                    catch
                    {
                    }
                }
            }

            // Done after the driver loop, so the routing context is cleared only once the boats no
            // longer list the player as driver.
            BoatClosestPhysicsRouting.ClearContext(localPlayer);
            _lastLocallyDrivenBoat = null;
            if (BoatManager.Instance != null)
            {
                try
                {
                    // An empty collider array with a null boat clears the manager's current boat.
                    BoatManager.SetBoat(Array.Empty<Collider>(), null);
                }
                catch
                {
                }
            }

            // Both routings are refreshed last, after all state they read has been reset.
            BoatInteractionRouting.ForceRefresh();
            BoatClosestPhysicsRouting.ForceRefresh();
            Logger.LogWarning("Boat interaction state reset after holding E for 3 seconds.");
        }

        /// <summary>
        /// Adds yawDelta to the radar's current yaw. If the setter refuses the value, nothing is
        /// saved. Otherwise the value is saved to the boat's save record when the boat is one of
        /// the saved boats, or to the global selected-yaw default when it is not.
        /// </summary>
        private void RotateRadarAndSave(Boat boat, float yawDelta)
        {
            if (boat == null)
                return;

            float selectedYaw = BoatGpsRouting.GetRadarYaw(boat) + yawDelta;
            if (!BoatGpsRouting.SetRadarYaw(boat, selectedYaw))
            {
                return;
            }
            // Reads the yaw back so the saved value is the one the boat now holds, not the
            // requested sum.
            selectedYaw = BoatGpsRouting.GetRadarYaw(boat);

            bool isSavedBoat = false;
            foreach (Boat savedBoat in _savedBoats.Values)
            {
                if (savedBoat == boat)
                {
                    isSavedBoat = true;
                    break;
                }
            }

            // An unsaved boat has no record in _save.boats, so the loop below finds no match and
            // only these global fields change. For a saved boat the loop updates its record
            // instead.
            if (!isSavedBoat)
            {
                _save.hasSelectedRadarRotation = true;
                _save.selectedRadarYaw = selectedYaw;
            }

            for (int i = 0; i < _save.boats.Count; i++)
            {
                // Records are matched by id through _savedBoats and by object identity, so a
                // record whose id maps to another boat is skipped.
                if (_savedBoats.TryGetValue(_save.boats[i].id, out Boat savedBoat) && savedBoat == boat)
                {
                    _save.boats[i].radarYaw = selectedYaw;
                    break;
                }
            }

            SaveBoats();
        }

        /// <summary>
        /// Moves the radar scale one step up (positive direction) or down (negative) through
        /// StepRadarScale. A zero direction or a refused set changes and saves nothing, and the
        /// value stored afterwards is read back before saving.
        /// </summary>
        private void AdjustRadarScaleAndSave(Boat boat, int direction)
        {
            if (boat == null || direction == 0)
                return;

            float previousScale = BoatGpsRouting.GetRadarScale(boat);
            float selectedScale = BoatGpsRouting.StepRadarScale(previousScale, direction);
            if (!BoatGpsRouting.SetRadarScale(boat, selectedScale))
            {
                return;
            }
            selectedScale = BoatGpsRouting.GetRadarScale(boat);

            bool isSavedBoat = false;
            foreach (Boat savedBoat in _savedBoats.Values)
            {
                if (savedBoat == boat)
                {
                    isSavedBoat = true;
                    break;
                }
            }

            if (!isSavedBoat)
            {
                _save.hasSelectedRadarScale = true;
                _save.selectedRadarScale = selectedScale;
            }

            for (int i = 0; i < _save.boats.Count; i++)
            {
                if (_savedBoats.TryGetValue(_save.boats[i].id, out Boat savedBoat) && savedBoat == boat)
                {
                    _save.boats[i].radarScale = selectedScale;
                    break;
                }
            }

            SaveBoats();
            Logger.LogInfo($"Radar scale: {selectedScale:0.00}x");
        }

        /// <summary>
        /// Same step, read-back and save pattern as the radar scale, applied to the steering wheel.
        /// </summary>
        private void AdjustSteeringWheelScaleAndSave(Boat boat, int direction)
        {
            if (boat == null || direction == 0)
                return;

            float selectedScale = BoatSteeringWheelScaleRouting.StepScale(BoatSteeringWheelScaleRouting.GetScale(boat), direction);
            if (!BoatSteeringWheelScaleRouting.SetScale(boat, selectedScale))
                return;

            selectedScale = BoatSteeringWheelScaleRouting.GetScale(boat);
            bool isSavedBoat = false;
            foreach (Boat savedBoat in _savedBoats.Values)
            {
                if (savedBoat == boat)
                {
                    isSavedBoat = true;
                    break;
                }
            }

            if (!isSavedBoat)
            {
                _save.hasSelectedSteeringWheelScale = true;
                _save.selectedSteeringWheelScale = selectedScale;
                // Reset to 0 together with the global steering-wheel default; it is set only on
                // this unsaved-boat path.
                _nextOriginalSteeringWheelScaleRestore = 0f;
            }

            for (int i = 0; i < _save.boats.Count; i++)
            {
                if (_savedBoats.TryGetValue(_save.boats[i].id, out Boat savedBoat) && savedBoat == boat)
                {
                    _save.boats[i].steeringWheelScale = selectedScale;
                    break;
                }
            }

            SaveBoats();
            Logger.LogInfo($"Steering Wheel scale: {selectedScale:0.00}x");
        }

        /// <summary>
        /// Unlike the rotate and scale methods, the move result is not checked. The offset is read
        /// back and saved after every call.
        /// </summary>
        private void MoveRadarAndSave(Boat boat, Vector3 localDelta)
        {
            if (boat == null)
                return;

            BoatGpsRouting.MoveRadar(boat, localDelta);
            Vector3 selectedOffset = BoatGpsRouting.GetRadarOffset(boat);

            bool isSavedBoat = false;
            foreach (Boat savedBoat in _savedBoats.Values)
            {
                if (savedBoat == boat)
                {
                    isSavedBoat = true;
                    break;
                }
            }

            if (!isSavedBoat)
            {
                _save.hasSelectedRadarPosition = true;
                _save.selectedRadarOffsetX = selectedOffset.x;
                _save.selectedRadarOffsetY = selectedOffset.y;
                _save.selectedRadarOffsetZ = selectedOffset.z;
                // Cleared so the global radar position is marked as not yet restored after it
                // changes.
                _selectedRadarPositionRestored = false;
            }

            for (int i = 0; i < _save.boats.Count; i++)
            {
                if (_savedBoats.TryGetValue(_save.boats[i].id, out Boat savedBoat) && savedBoat == boat)
                {
                    _save.boats[i].radarOffsetX = selectedOffset.x;
                    _save.boats[i].radarOffsetY = selectedOffset.y;
                    _save.boats[i].radarOffsetZ = selectedOffset.z;
                    break;
                }
            }

            SaveBoats();
        }


        /// <summary>
        /// Per-frame driving controls, skipped while the colour editor is open. The motor-control
        /// target is the boat the player drives, or else the cached nearby boat, so cruise, anchor,
        /// motor and scale keys also work when standing near a boat. GPS, horn and reset need the
        /// player in the driver seat. Everything except the early return requires a locked cursor.
        /// </summary>
        private void UpdateBoatMotorAndGpsControls()
        {
            if (_boatColorEditorOpen)
                return;

            Boat drivenBoat = GetLocallyDrivenBoat();
            Boat motorControlTarget = drivenBoat;
            if (motorControlTarget == null)
                motorControlTarget = GetCachedNearbyBoat();

            if (Cursor.lockState == CursorLockMode.Locked &&
                Input.GetKeyDown(KeyCode.O) &&
                motorControlTarget != null)
            {
                // O toggles cruise on the current target.
                BoatCruiseRouting.Toggle(motorControlTarget, Logger);
            }

            // Unmodified PageUp/PageDown adjust cruise throttle, while Ctrl and Alt with
            // PageUp/PageDown are kept for steering-wheel and radar scale below. Each press moves
            // the throttle by 0.1.
            if (Cursor.lockState == CursorLockMode.Locked &&
                !Input.GetKey(KeyCode.LeftAlt) &&
                !Input.GetKey(KeyCode.RightAlt) &&
                !Input.GetKey(KeyCode.LeftControl) &&
                !Input.GetKey(KeyCode.RightControl) &&
                motorControlTarget != null &&
                BoatCruiseRouting.EnabledFor(motorControlTarget))
            {
                if (Input.GetKeyDown(KeyCode.PageUp))
                    BoatCruiseRouting.AdjustThrottle(motorControlTarget, 0.1f);
                else if (Input.GetKeyDown(KeyCode.PageDown))
                    BoatCruiseRouting.AdjustThrottle(motorControlTarget, -0.1f);
            }

            if (Cursor.lockState == CursorLockMode.Locked && Input.GetKeyDown(KeyCode.P))
            {
                if (drivenBoat != null)
                {
                    Logger.LogWarning("Follow selection: exit the driver seat and stand on the boat you want to follow you, then press P.");
                }
                else
                {
                    // Follow picks the nearest physical boat within 3.5 of the local player, which
                    // may be null when none is near.
                    Boat followTarget = BoatClosestPhysicsRouting.FindNearestPhysicalBoat(Player.LocalPlayer, 3.5f);
                    BoatFollowRouting.ToggleFollower(followTarget, Logger);
                }
            }

            if (Cursor.lockState == CursorLockMode.Locked &&
                drivenBoat == null &&
                motorControlTarget != null &&
                BoatCruiseRouting.EnabledFor(motorControlTarget))
            {
                // Left and right arrows together cancel out to 0. The heading changes by 55 per
                // second of unscaled time, so one frame at 60 fps adds about 0.92 in either
                // direction. This steering applies only when the player is not driving and cruise
                // is on.
                float autopilotTurnInput = 0f;
                if (Input.GetKey(KeyCode.LeftArrow))
                    autopilotTurnInput -= 1f;
                if (Input.GetKey(KeyCode.RightArrow))
                    autopilotTurnInput += 1f;

                if (!Mathf.Approximately(autopilotTurnInput, 0f))
                {
                    BoatCruiseRouting.AdjustAutopilotHeading(
                        motorControlTarget,
                        autopilotTurnInput * 55f * Time.unscaledDeltaTime);
                }
            }

            // Every control below this point needs a locked cursor.
            if (Cursor.lockState != CursorLockMode.Locked)
                return;
            // Resolves to the same boat as motorControlTarget.
            Boat controlTarget = drivenBoat != null ? drivenBoat : GetCachedNearbyBoat();
            if (controlTarget != null)
            {
                // An else-if chain, so at most one scale change happens per frame. Ctrl is checked
                // before Alt, so Ctrl+Alt+PageUp changes only the steering-wheel scale.
                if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
                         Input.GetKeyDown(KeyCode.PageUp))
                {
                    AdjustSteeringWheelScaleAndSave(controlTarget, 1);
                }
                else if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
                         Input.GetKeyDown(KeyCode.PageDown))
                {
                    AdjustSteeringWheelScaleAndSave(controlTarget, -1);
                }
                else if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) &&
                         Input.GetKeyDown(KeyCode.PageUp))
                {
                    AdjustRadarScaleAndSave(controlTarget, 1);
                }
                else if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) &&
                         Input.GetKeyDown(KeyCode.PageDown))
                {
                    AdjustRadarScaleAndSave(controlTarget, -1);
                }

                MotorRouting.ObservePurchasedMotor(controlTarget);

                // The value is 0 unless M was pressed this frame with no Alt held. Shift+M gives
                // -1 (cycle backward) and plain M gives +1.
                int motorDirection = Input.GetKey(KeyCode.LeftAlt) ||
                                     Input.GetKey(KeyCode.RightAlt) ||
                                     !Input.GetKeyDown(KeyCode.M)
                    ? 0
                    : (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                        ? -1
                        : 1);
                if (motorDirection != 0)
                {
                    if (MotorRouting.TryGetCycledMotor(controlTarget, motorDirection, out byte motor))
                    {
                        // On the host the motor is applied and saved directly, and remembered only
                        // if the apply succeeds. A client can change only the boat it drives: it
                        // remembers the motor locally and sends an encoded request through
                        // SetBoatSkin without saving. Both paths start a coroutine to reapply
                        // controls after the change.
                        if (InstanceFinder.IsServerStarted)
                        {
                            if (MotorRouting.ApplyMotor(controlTarget, motor))
                            {
                                RememberSelectedMotor(motor, true);
                                StartCoroutine(ReapplyControlsAfterMotorChange(controlTarget));
                                SaveBoats();
                            }
                        }
                        else if (Server.Instance != null && controlTarget == drivenBoat)
                        {
                            RememberSelectedMotor(motor, true);
                            Server.Instance.SetBoatSkin(MotorRouting.EncodeMotorRequest(motor));
                            StartCoroutine(ReapplyControlsAfterMotorChange(controlTarget));
                        }
                    }
                }
            }

            // End toggles the anchor on the driven boat or the nearby boat.
            if (controlTarget != null && Input.GetKeyDown(KeyCode.End))
            {
                BoatAnchorRouting.Toggle(controlTarget, Logger);
            }

            // GPS, horn and reset below apply only to the boat being driven.
            if (drivenBoat == null)
                return;

            if (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt) && Input.GetKeyDown(KeyCode.G))
            {
                BoatGpsRouting.Toggle(drivenBoat, Logger);
                // Stores the radar visibility as it is after the toggle.
                RememberSelectedRadar(drivenBoat, BoatGpsRouting.IsVisible(drivenBoat), true);
            }

            // Only left Alt selects horn cycling, backward with Shift. With right Alt, an H press
            // falls through and plays the horn.
            if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKeyDown(KeyCode.H))
            {
                bool hornBackward = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                int hornDirection = hornBackward ? -1 : 1;
                BoatHornRouting.CycleHorn(hornDirection, Logger);
            }
            else if (Input.GetKeyDown(KeyCode.H))
            {
                BoatHornRouting.Play(drivenBoat, Logger);
            }

            // The reset fires on the frame the second key of the pair goes down, in either order.
            // Holding R and then pressing Ctrl fires on the Ctrl press, and holding Ctrl and then
            // pressing R fires on the R press. Holding both does not repeat it.
            bool resetModifierHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool resetRequested = (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl))
                ? Input.GetKey(KeyCode.R)
                : resetModifierHeld && Input.GetKeyDown(KeyCode.R);
            if (resetRequested)
            {
                // The host resets the boat to its default spawn directly. A client sends
                // ResetSignal through SetBoatSkin.
                if (InstanceFinder.IsServerStarted)
                    BoatCommandRouting.ResetToDefaultSpawn(drivenBoat);
                else if (Server.Instance != null)
                    Server.Instance.SetBoatSkin(BoatCommandRouting.ResetSignal);
            }
        }

        /// <summary>
        /// Shows the boost HUD for the driven boat, or else the nearby boat, and hides it when
        /// neither exists. The text is rewritten at most every 0.2 s unless another method zeroes
        /// _nextBoostHudRefresh. Only a driver can change the multiplier, with the scroll wheel.
        /// </summary>
        private void UpdateBoatBoostSelection()
        {
            if (_boatColorEditorOpen)
                return;

            Boat drivenBoat = GetLocallyDrivenBoat();
            Boat hudBoat = drivenBoat != null ? drivenBoat : GetCachedNearbyBoat();
            if (hudBoat == null)
            {
                if (_boostHudObject != null)
                    _boostHudObject.SetActive(false);
                return;
            }

            // EnsureBoostHud is called before SetActive, so the HUD is built on first use. If the
            // build fails, _boostHudObject stays null and the build is retried on the next frame.
            EnsureBoostHud();
            if (_boostHudObject != null)
                _boostHudObject.SetActive(true);

            if (Time.unscaledTime >= _nextBoostHudRefresh)
            {
                _nextBoostHudRefresh = Time.unscaledTime + 0.2f;
                SetBoostHudText(hudBoat);
            }

            if (drivenBoat == null)
                return;

            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Approximately(scroll, 0f))
            {
                return;
            }

            // The step is a fixed ±0.25 whatever the scroll amount. The clamp keeps the value in
            // 1.25–5, so 1.25 plus one scroll up gives 1.5, and scrolling up at 5 leaves it at 5.
            float step = scroll > 0f
                ? 0.25f
                : -0.25f;

            BoatBoostRouting.SelectedMultiplier = Mathf.Clamp(
                BoatBoostRouting.SelectedMultiplier + step,
                1.25f,
                5f);
            // The text is written right away, so the timed refresh is pushed back to avoid a
            // second write within 0.2 s.
            _nextBoostHudRefresh = Time.unscaledTime + 0.2f;
            SetBoostHudText(hudBoat);
        }

        /// <summary>
        /// Builds the HUD once through reflection, using runtime type names rather than
        /// compile-time UI references. It returns early when both the HUD object and text already
        /// exist. If Canvas, CanvasScaler or a text type cannot be found, it creates nothing. Where
        /// possible it uses the game's own damage-text component type and font, so the HUD matches
        /// the game's style.
        /// </summary>
        private void EnsureBoostHud()
        {
            if (_boostHudObject != null && _boostTextComponent != null)
                return;

            Type canvasType = FindRuntimeType("UnityEngine.Canvas");
            Type canvasScalerType = FindRuntimeType("UnityEngine.UI.CanvasScaler");
            Type textType = FindRuntimeType("UnityEngine.UI.Text");
            Type shadowType = FindRuntimeType("UnityEngine.UI.Shadow");
            Component nativeDamageText = FindNativeDamageTextTemplate();
            Type hudTextType = nativeDamageText != null ? nativeDamageText.GetType() : textType;
            if (canvasType == null || canvasScalerType == null || hudTextType == null)
            {
                return;
            }

            _boostHudObject = new GameObject("Syrolor Boat Boost HUD");
            _boostHudObject.transform.SetParent(null, false);
            // Kept across scene loads, so the HUD is built only once per session.
            UnityEngine.Object.DontDestroyOnLoad(_boostHudObject);

            Component canvasComponent = _boostHudObject.AddComponent(canvasType);
            SetEnumProperty(canvasComponent, "renderMode", "ScreenSpaceOverlay");
            // A screen-space overlay canvas with sorting order 4000 draws above overlay canvases
            // with lower sorting orders.
            SetRuntimeProperty(canvasComponent, "sortingOrder", 4000);

            Component scalerComponent = _boostHudObject.AddComponent(canvasScalerType);
            SetEnumProperty(scalerComponent, "uiScaleMode", "ScaleWithScreenSize");
            // With ScaleWithScreenSize at 1920x1080, the offsets and sizes below are in reference
            // pixels and scale with the real screen.
            SetRuntimeProperty(scalerComponent, "referenceResolution", new Vector2(1920f, 1080f));

            GameObject panelObject = new GameObject("Boat Boost Panel", typeof(RectTransform));
            panelObject.transform.SetParent(_boostHudObject.transform, false);
            RectTransform panelRect = (RectTransform)panelObject.transform;
            panelRect.anchorMin = new Vector2(0f, 1f);
            panelRect.anchorMax = new Vector2(0f, 1f);
            panelRect.pivot = new Vector2(0f, 1f);
            // The panel is pinned to the top-left corner, 20 pixels in from the left and 20 down
            // from the top, and is 760x300.
            panelRect.anchoredPosition = new Vector2(20f, -20f);
            panelRect.sizeDelta = new Vector2(760f, 300f);

            GameObject textObject = new GameObject("Boat Boost Text", typeof(RectTransform));
            textObject.transform.SetParent(panelObject.transform, false);
            RectTransform textRect = (RectTransform)textObject.transform;
            // The text is anchored along the panel's top edge with a top-left pivot and is 290
            // pixels tall.
            textRect.anchorMin = new Vector2(0f, 1f);
            textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0f, 1f);
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = new Vector2(760f, 290f);

            _boostTextComponent = textObject.AddComponent(hudTextType);
            if (nativeDamageText != null)
            {
                CopyNativeDamageTextFont(nativeDamageText, _boostTextComponent);
            }
            else
            {
                // Font fallback order: the game's UI font first, then the built-in Arial.ttf,
                // loaded through reflection on Resources.GetBuiltinResource(Type, string).
                object nativeGameUiFont = FindNativeGameUiFont();
                if (nativeGameUiFont == null)
                {
                    MethodInfo getBuiltinResourceMethod = typeof(Resources)
                        .GetMethod("GetBuiltinResource", new[] { typeof(Type), typeof(string) });
                    nativeGameUiFont = getBuiltinResourceMethod?.Invoke(null, new object[]
                    {
                        FindRuntimeType("UnityEngine.Font"),
                        "Arial.ttf"
                    });
                }
                SetRuntimeProperty(_boostTextComponent, "font", nativeGameUiFont);
            }
            // TextMeshPro types are detected by the "TMPro." namespace prefix. TextMeshPro uses a
            // float font size, TopLeft alignment, enableWordWrapping and overflowMode. Legacy Text
            // uses an int size, UpperLeft alignment and separate horizontal and vertical overflow
            // settings.
            bool hudTextIsTextMeshPro = _boostTextComponent.GetType().FullName != null
                && _boostTextComponent.GetType().FullName.StartsWith("TMPro.", StringComparison.Ordinal);
            if (hudTextIsTextMeshPro)
            {
                SetRuntimeProperty(_boostTextComponent, "fontSize", 16f);
                SetEnumProperty(_boostTextComponent, "fontStyle", "Bold");
                SetEnumProperty(_boostTextComponent, "alignment", "TopLeft");
                SetRuntimeProperty(_boostTextComponent, "color", Color.white);
                SetRuntimeProperty(_boostTextComponent, "enableWordWrapping", false);

                object hudTextOverflow = ParseEnumValue(_boostTextComponent, "overflowMode", "Overflow");
                SetRuntimeProperty(_boostTextComponent, "overflowMode", hudTextOverflow);
            }
            else
            {
                SetRuntimeProperty(_boostTextComponent, "fontSize", 16);
                SetEnumProperty(_boostTextComponent, "fontStyle", "Bold");
                SetEnumProperty(_boostTextComponent, "alignment", "UpperLeft");
                SetRuntimeProperty(_boostTextComponent, "color", Color.white);
                SetEnumProperty(_boostTextComponent, "horizontalOverflow", "Overflow");
                SetEnumProperty(_boostTextComponent, "verticalOverflow", "Overflow");
            }
            // Legacy Text names the rich-text switch supportRichText and TextMeshPro names it
            // richText, so both are set.
            SetRuntimeProperty(_boostTextComponent, "richText", true);
            SetRuntimeProperty(_boostTextComponent, "supportRichText", true);

            if (shadowType != null)
            {
                Component shadowComponent = textObject.AddComponent(shadowType);
                // A 60% black shadow offset 1.5 right and 1.5 down.
                SetRuntimeProperty(shadowComponent, "effectColor", new Color(0f, 0f, 0f, 0.6f));
                SetRuntimeProperty(shadowComponent, "effectDistance", new Vector2(1.5f, -1.5f));
            }

            // Fills the text at once for the driven or nearby boat, so the HUD does not appear
            // empty.
            Boat drivenBoat = GetLocallyDrivenBoat();
            if (drivenBoat == null)
                drivenBoat = GetCachedNearbyBoat();
            if (drivenBoat != null)
                SetBoostHudText(drivenBoat);
        }

        /// <summary>
        /// Returns the driver's Steam persona name, or "Player" when the driver is null, no Steam
        /// id is found, the Steamworks SteamFriends type is not loaded, or no overload yields a
        /// non-blank name. Any exception thrown inside the outer try also returns "Player".
        /// </summary>
        private static string GetFleetDriverNameFromSteamId(Player driver)
        {
            if (driver == null) return "Player";
            try
            {
                Type driverType = driver.GetType();
                object steamId = null;
                // The id comes from a SteamID property first and then a _steamID field, including
                // non-public members.
                PropertyInfo steamIdProperty = driverType.GetProperty("SteamID",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (steamIdProperty != null)
                {
                    steamId = steamIdProperty.GetValue(driver);
                }

                if (steamId == null)
                {
                    FieldInfo steamIdField = driverType.GetField("_steamID",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (steamIdField != null)
                    {
                        steamId = steamIdField.GetValue(driver);
                    }
                }

                if (steamId == null)
                    return "Player";

                // Tries the assembly-qualified type name first, then scans every loaded assembly
                // for the type.
                Type steamFriendsType = Type.GetType("Steamworks.SteamFriends, com.rlabrecque.steamworks.net", false);
                if (steamFriendsType == null)
                {
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asm == null)
                        {
                            continue;
                        }
                        steamFriendsType = asm.GetType("Steamworks.SteamFriends", false);
                        if (steamFriendsType != null)
                        {
                            break;
                        }
                    }
                }
                if (steamFriendsType == null)
                    return "Player";

                MethodInfo[] methods = steamFriendsType.GetMethods(BindingFlags.Public | BindingFlags.Static);
                // Tries each public static one-parameter GetFriendPersonaName in turn and returns
                // the first non-blank name, trimmed.
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || method.Name != "GetFriendPersonaName")
                        continue;

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters == null || parameters.Length != 1)
                        continue;

                    Type parameterType = parameters[0].ParameterType;
                    object steamIdArg = steamId;
                    // When the id is not already the parameter's type, it is turned into a ulong,
                    // either directly or from an m_SteamID property on the id object. The
                    // parameter type is then built from that ulong with its constructor. An
                    // overload whose conversion or construction fails is skipped. An exception
                    // while reading m_SteamID inside the catch reaches the outer catch and ends
                    // the search.
                    if (!parameterType.IsInstanceOfType(steamIdArg))
                    {
                        ulong numericSteamId;
                        try
                        {
                            numericSteamId = Convert.ToUInt64(steamId, CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            PropertyInfo mSteamIdProperty = steamId.GetType().GetProperty("m_SteamID",
                                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (mSteamIdProperty == null)
                                continue;
                            numericSteamId = Convert.ToUInt64(mSteamIdProperty.GetValue(steamId, null), CultureInfo.InvariantCulture);
                        }

                        try
                        {
                            steamIdArg = Activator.CreateInstance(parameterType, numericSteamId);
                        }
                        catch
                        {
                            continue;
                        }
                    }

                    string personaName = method.Invoke(null, new[] { steamIdArg }) as string;
                    if (!string.IsNullOrWhiteSpace(personaName))
                    {
                        return personaName.Trim();
                    }
                }
            }
            catch
            {
            }

            return "Player";
        }

        /// <summary>
        /// Formats fuel with two decimals and an invariant culture, so the decimal separator is
        /// always a dot, for example "Fuel: 0.15 L". At 0.2 or more the text is plain. Between
        /// 0.0001 and 0.2 it flashes between light red and plain. At 0.0001 or less it alternates
        /// between two reds.
        /// </summary>
        private static string GetFleetFuelHudText(Boat boat)
        {
            float fuel = BoatFuelRouting.GetFuel(boat);
            string text = "Fuel: " + fuel.ToString("0.00", CultureInfo.InvariantCulture) + " L";
            if (fuel >= 0.2f)
                return text;

            if (fuel <= 0.0001f)
            {
                // (int)(time*4)&1 flips every 0.25 s. At t=1.1 it gives 4, even, so the first
                // colour; at t=1.3 it gives 5, odd, so the second.
                return ((int)(Time.unscaledTime * 4f) & 1) == 0
                    ? "<color=#FF3030>" + text + "</color>"
                    : "<color=#FF6B6B>" + text + "</color>";
            }

            bool flashOn = ((int)(Time.unscaledTime * 4f) & 1) == 0;
            return flashOn
                ? "<color=#FF6B6B>" + text + "</color>"
                : text;
        }
    }
}
