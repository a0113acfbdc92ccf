/*
 * Part of the plugin class that finds the relevant boats and drives the per-part colour selections
 * for them. Boat lookups (the boat the local player drives, the nearest boat, the "original"
 * unsaved boat, a boat count) are cached per frame or per short interval to limit scene searches.
 * Selections live in `_palette1024Selections`, keyed as "boatKey|TARGET", where the boat key is a
 * saved boat's id or "ORIGINAL". Each stored int is either a palette index, a packed RGB or HSB
 * value, or, for the *_FINISH targets, a finish mode. Cycling methods update an entry, apply it
 * through `ApplyPalette1024ToTarget`, mark the store dirty with a debounce time and request a
 * save.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Object;
using FishNet.Transporting;

namespace Syrolor.Boats
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Makes the boat count as unlocked, trying progressively broader means and swallowing
        /// every exception. It calls `UnlockBoat`, then a writable `BoatUnlocked` property, then
        /// any field whose lowercase name contains "unlock" but not "radar". Bool fields are set to
        /// true directly. For other fields, the field's object gets a writable bool `Value`
        /// property set to true. The field loop stops as soon as `BoatUnlocked` reads true.
        /// </summary>
        private static void EnsureBoatUnlocked(Boat boat)
        {
            if (boat == null) return;
            try { boat.UnlockBoat(); } catch { }
            if (boat.BoatUnlocked) return;
            var property = AccessTools.Property(typeof(Boat), "BoatUnlocked");
            if (property != null && property.CanWrite)
            {
                try { property.SetValue(boat, true, null); } catch { }
            }
            var fields = typeof(Boat).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            for (var i = 0; i < fields.Length && !boat.BoatUnlocked; i++)
            {
                var field = fields[i]; var key = field.Name.ToLowerInvariant();
                if (!key.Contains("unlock") || key.Contains("radar")) continue;
                try
                {
                    if (field.FieldType == typeof(bool)) { field.SetValue(boat, true); continue; }
                    var value = field.GetValue(boat); var valueProperty = value?.GetType().GetProperty("Value", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    if (valueProperty != null && valueProperty.CanWrite && valueProperty.PropertyType == typeof(bool)) valueProperty.SetValue(value, true, null);
                }
                catch { }
            }
        }

        /// <summary>
        /// False when no plugin instance exists, so static callers can query it at any time.
        /// </summary>
        internal static bool IsBoatColorEditorOpen()
        {
            return Instance != null && Instance._boatColorEditorOpen;
        }

        /// <summary>
        /// Returns the boat whose `Driver` is the local player, caching the answer for the current
        /// frame number. A cached boat is returned only while it is still driven locally. If it has
        /// lost its driver, the cache is rebuilt within the same frame. A cached null is also
        /// reused for the rest of the frame, so repeated calls with no driven boat do not rescan
        /// the scene.
        /// </summary>
        internal static Boat GetLocallyDrivenBoat()
        {
            var frame = Time.frameCount;
            if (_drivenBoatCacheFrame == frame)
            {
                if (_cachedLocallyDrivenBoat != null && _cachedLocallyDrivenBoat.Driver == Player.LocalPlayer)
                    return _cachedLocallyDrivenBoat;
                if (_cachedLocallyDrivenBoat == null)
                    return null;
            }
            // The frame is stamped before the lookup, so the early null return for a missing local
            // player is also remembered for this frame.
            _drivenBoatCacheFrame = frame;
            _cachedLocallyDrivenBoat = null;
            var player = Player.LocalPlayer;
            if (player == null)
                return null;

            // `BoatManager.Boat` is checked first, so the full scene search below runs only when
            // the manager's boat is not the one being driven.
            var managerBoat = BoatManager.Instance == null ? null : BoatManager.Boat;
            if (managerBoat != null && managerBoat.Driver == player)
            {
                _cachedLocallyDrivenBoat = managerBoat;
                return managerBoat;
            }

            var boats = FindObjectsByType<Boat>(FindObjectsSortMode.None);
            for (var i = 0; i < boats.Length; i++)
            {
                var boat = boats[i];
                if (boat != null && boat.Driver == player)
                {
                    _cachedLocallyDrivenBoat = boat;
                    return boat;
                }
            }
            return null;
        }

        /// <summary>
        /// Frame numbers are never negative, so -1 forces the next `GetLocallyDrivenBoat` call to
        /// search again even within the same frame.
        /// </summary>
        internal static void InvalidateDrivenBoatCache()
        {
            _drivenBoatCacheFrame = -1;
            _cachedLocallyDrivenBoat = null;
        }

        /// <summary>
        /// Returns the nearest physical boat within 3.5 units of the local player, searching at
        /// most once per 0.15 s of unscaled time. A cached boat that has despawned or become
        /// inactive is dropped early. A null result is not kept, so every call searches again until
        /// a boat is found.
        /// </summary>
        private Boat GetCachedNearbyBoat()
        {
            var player = Player.LocalPlayer;
            if (player == null)
            {
                _cachedNearbyBoat = null;
                return null;
            }

            if (Time.unscaledTime < _nextNearbyBoatRefresh
                && _cachedNearbyBoat != null
                && _cachedNearbyBoat.IsSpawned
                && _cachedNearbyBoat.gameObject != null
                && _cachedNearbyBoat.gameObject.activeInHierarchy)
                return _cachedNearbyBoat;

            _nextNearbyBoatRefresh = Time.unscaledTime + 0.15f;
            _cachedNearbyBoat = BoatClosestPhysicsRouting.FindNearestPhysicalBoat(player, 3.5f);
            return _cachedNearbyBoat;
        }

        /// <summary>
        /// Counts `Boat` objects in the scene at most once per second of unscaled time; between
        /// refreshes the last count is returned.
        /// </summary>
        private int GetCachedBoatCount()
        {
            if (Time.unscaledTime >= _nextBoatCountRefresh)
            {
                _nextBoatCountRefresh = Time.unscaledTime + 1f;
                _cachedBoatCount = FindObjectsByType<Boat>(FindObjectsSortMode.None).Length;
            }
            return _cachedBoatCount;
        }

        /// <summary>
        /// Finds the "original" boat: the first spawned, active boat that is not a saved custom
        /// boat, is not currently being restored, and does not carry a saved custom name. The set
        /// of saved boats is rebuilt on each call, so a cached boat is revalidated against the
        /// current save list before reuse. The search runs at most once per second while a valid
        /// cached boat exists. With no match, it runs on every call.
        /// </summary>
        private Boat GetCachedOriginalBoat()
        {
            var managed = new HashSet<Boat>(_savedBoats.Values);
            if (Time.unscaledTime < _nextOriginalBoatRefresh
                && _cachedOriginalBoat != null
                && _cachedOriginalBoat.IsSpawned
                && _cachedOriginalBoat.gameObject != null
                && _cachedOriginalBoat.gameObject.activeInHierarchy
                && !managed.Contains(_cachedOriginalBoat)
                && !_restoringCustomBoats.Contains(_cachedOriginalBoat)
                && !IsSavedCustomBoatName(_cachedOriginalBoat.name))
                return _cachedOriginalBoat;

            _nextOriginalBoatRefresh = Time.unscaledTime + 1f;
            _cachedOriginalBoat = null;
            var boats = FindObjectsByType<Boat>(FindObjectsSortMode.None);
            for (var i = 0; i < boats.Length; i++)
            {
                var boat = boats[i];
                if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy || managed.Contains(boat) || _restoringCustomBoats.Contains(boat) || IsSavedCustomBoatName(boat.name))
                    continue;
                _cachedOriginalBoat = boat;
                return boat;
            }
            return null;
        }

        /// <summary>
        /// Points `BoatManager` at the locally driven boat, swapping in that boat's colliders,
        /// unless the boat is sinking or no manager exists. `_activeBoat` is updated even when the
        /// manager already held the driven boat.
        /// </summary>
        private void SyncDrivenBoatWithManager()
        {
            var driven = GetLocallyDrivenBoat();
            if (driven == null || BoatDamageRouting.IsSinking(driven) || BoatManager.Instance == null)
                return;
            if (BoatManager.Boat != driven)
                BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(driven), driven);
            _activeBoat = driven;
        }

        /// <summary>
        /// Lets inventory hotkeys work while driving. It only runs when the colour editor is
        /// closed, a locally driven boat and inventory exist, and the cursor is locked.
        /// </summary>
        private void UpdateBoatInventoryControls()
        {
            if (_boatColorEditorOpen)
                return;
            var boat = GetLocallyDrivenBoat();
            var player = Player.LocalPlayer;
            var inventory = player == null ? null : player.Inventory;
            if (boat == null || inventory == null || UnityEngine.Cursor.lockState != CursorLockMode.Locked)
                return;

            // Keys 1 to 8 map to slots 0 to 7 through the `KeyCode` enum's consecutive digit
            // values. Only the first key pressed this frame is used.
            for (var slot = 0; slot < 8; slot++)
            {
                if (!Input.GetKeyDown(KeyCode.Alpha1 + slot))
                    continue;
                var method = AccessTools.Method(typeof(PlayerInventory), "LocalTrySelectSlot");
                method?.Invoke(inventory, new object[] { slot });
                break;
            }

            if (!Input.GetKeyDown(KeyCode.B))
                return;
            // Both methods are looked up by name through reflection. If either is missing, or no
            // server instance exists, the B key does nothing.
            var baitMethod = AccessTools.Method(typeof(PlayerInventory), "GetNextAvailableBait");
            var changeBait = AccessTools.Method(typeof(Server), "ChangeBait");
            if (baitMethod == null || changeBait == null || Server.Instance == null)
                return;

            try
            {
                // The unboxing cast throws if the method does not return a byte. That throw, like
                // any failure inside the invoked methods, lands in the catch and is only logged.
                var next = (byte)baitMethod.Invoke(inventory, new object[] { false });
                changeBait.Invoke(Server.Instance, new object[] { player, next });
            }
            catch (System.Exception exception)
            {
                Logger.LogWarning($"Could not change bait while driving: {exception.Message}");
            }
        }

        /// <summary>
        /// Steps the hull palette index by `direction` and wraps around both ends of the palette. A
        /// direction of 0 counts as +1. With palette length N and no valid entry, +1 gives 0 and -1
        /// gives N-1. A stored RGB or HSB value counts as no valid entry, so cycling restarts at an
        /// end of the palette.
        /// </summary>
        private void CycleHullColorCombined(Boat boat, int direction)
        {
            if (boat == null)
                return;

            var boatKey = GetPalette1024BoatKey(boat);
            if (string.IsNullOrEmpty(boatKey))
                return;

            var key = boatKey + "|HULL";
            if (!_palette1024Selections.TryGetValue(key, out var index) || index < 0 || index >= ScreenshotPalette1024.Length)
                index = direction < 0 ? 0 : -1;

            var step = direction == 0 ? 1 : direction;
            var next = index + step;
            // The while loops fold steps larger than the palette back into range. For example,
            // from N-2 a step of +5 gives N+3, which wraps to 3.
            while (next < 0)
                next += ScreenshotPalette1024.Length;
            while (next >= ScreenshotPalette1024.Length)
                next -= ScreenshotPalette1024.Length;

            _palette1024Selections[key] = next;
            ApplyPalette1024ToTarget(boat, "HULL", next);
            _palette1024Dirty = true;
            _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;
            SavePalette1024(false);
        }

        /// <summary>
        /// Cycles a part's palette entry, treating "no entry" as a default position beyond both
        /// ends. Single steps off either end remove the entry through `SelectDefaultPaletteTarget`,
        /// so the part returns to its original colour. Steps of any other size wrap around. For
        /// example, index 0 with -1 goes to default, while index N-20 with +32 gives N+12, which
        /// wraps to 12.
        /// </summary>
        private void CyclePalette1024WithDefault(Boat boat, string target, int direction)
        {
            if (boat == null || string.IsNullOrEmpty(target))
                return;

            var boatKey = GetPalette1024BoatKey(boat);
            if (string.IsNullOrEmpty(boatKey))
                return;

            var key = boatKey + "|" + target;
            var step = direction == 0 ? 1 : direction;
            if (_palette1024Selections.TryGetValue(key, out var index) && index >= 0 && index < ScreenshotPalette1024.Length)
            {
                var next = index + step;
                if (Mathf.Abs(step) == 1)
                {
                    if (next < 0 || next >= ScreenshotPalette1024.Length)
                    {
                        SelectDefaultPaletteTarget(boat, boatKey, target);
                        return;
                    }
                }
                else
                {
                    while (next < 0)
                        next += ScreenshotPalette1024.Length;
                    while (next >= ScreenshotPalette1024.Length)
                        next -= ScreenshotPalette1024.Length;
                }

                _palette1024Selections[key] = next;
                ApplyPalette1024ToTarget(boat, target, next);
                _palette1024Dirty = true;
                _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;
                SavePalette1024(false);
                return;
            }

            // Starting from default (or from an RGB or HSB value), a forward single step lands on
            // 0 and a backward one on N-1. A step of size 32 lands on 31 going forward and on N-32
            // going back. Other step sizes start at 0 or N-1 as a single step does.
            var startAt = step > 0
                ? (Mathf.Abs(step) == 32 ? 31 : 0)
                : (Mathf.Abs(step) == 32 ? ScreenshotPalette1024.Length - 32 : ScreenshotPalette1024.Length - 1);
            _palette1024Selections[key] = startAt;
            ApplyPalette1024ToTarget(boat, target, startAt);
            _palette1024Dirty = true;
            _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;
            SavePalette1024(false);
        }

        /// <summary>
        /// Drops the part's palette entry and restores its original or default colour through the
        /// matching routing class. On success it records the new state in the save data. Only
        /// CONTROLS, STEERING_WHEEL, THROTTLE, MOTOR, MOTOR_MOUNT and RADAR have restore branches.
        /// For any other target, such as HULL, only the entry is removed and the palette store is
        /// saved.
        /// </summary>
        private void SelectDefaultPaletteTarget(Boat boat, string boatKey, string target)
        {
            if (boat == null || string.IsNullOrEmpty(boatKey) || string.IsNullOrEmpty(target))
                return;

            _palette1024Selections.Remove(boatKey + "|" + target);
            _palette1024Dirty = true;
            _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;

            var changed = false;
            if (target == "CONTROLS")
            {
                changed = BoatControlSkinRouting.ApplyOriginalColor(boat);
                if (changed)
                {
                    RememberSelectedControlSkin(boat);
                    RememberCustomBoatControlSkin(boat, BoatControlSkinRouting.GetSkinIndex(boat));
                }
            }
            else if (target == "STEERING_WHEEL")
            {
                var previousFinish = BoatControlSkinRouting.GetSteeringWheelFinishMode(boat);
                changed = BoatControlSkinRouting.ApplyDefaultSteeringWheelColor(boat);
                // When the finish mode was 12 before the restore, that mode is set again with its
                // flag true after the default colour is applied. The remembered finish is then
                // read back from the boat.
                if (changed && previousFinish == 12)
                {
                    BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, previousFinish, true);
                }
                if (changed)
                    RememberAccessoryFinish(boat, target, BoatControlSkinRouting.GetSteeringWheelFinishMode(boat));
            }
            else if (target == "THROTTLE")
            {
                var previousFinish = BoatControlSkinRouting.GetThrottleFinishMode(boat);
                changed = BoatControlSkinRouting.ApplyDefaultThrottleColor(boat);
                if (changed && previousFinish == 12)
                {
                    BoatControlSkinRouting.SetThrottleFinishMode(boat, previousFinish, true);
                }
                if (changed)
                    RememberAccessoryFinish(boat, target, BoatControlSkinRouting.GetThrottleFinishMode(boat));
            }
            else if (target == "MOTOR")
            {
                changed = BoatMotorSkinRouting.ApplyOriginalColor(boat);
                if (changed)
                {
                    RememberSelectedMotorSkin(boat);
                }
            }
            else if (target == "MOTOR_MOUNT")
            {
                var previousFinish = BoatControlSkinRouting.GetMotorMountFinishMode(boat);
                changed = BoatControlSkinRouting.ApplyOriginalMotorMountColor(boat);
                if (changed && previousFinish == 12)
                {
                    BoatControlSkinRouting.SetMotorMountFinishMode(boat, previousFinish, true);
                }
                if (changed)
                {
                    RememberMotorMountMode(boat);
                    RememberAccessoryFinish(boat, target, BoatControlSkinRouting.GetMotorMountFinishMode(boat));
                }
            }
            else if (target == "RADAR")
            {
                changed = BoatRadarSkinRouting.ApplyOriginalColor(boat);
                if (changed)
                {
                    RememberSelectedRadarSkin(boat);
                    RememberCustomBoatRadarSkin(boat, BoatRadarSkinRouting.GetSkinIndex(boat));
                }
            }

            // Boat records are saved only when a restore reported a change; the palette store is
            // always saved because its entry was removed.
            if (changed)
                SaveBoats();
            SavePalette1024(false);
        }

        private void CyclePalette1024(Boat boat, string target, int direction)
        {
            if (boat == null) return;
            var boatKey = GetPalette1024BoatKey(boat);
            if (string.IsNullOrEmpty(boatKey)) return;
            var key = boatKey + "|" + target;
            // A missing entry, or a stored RGB or HSB colour outside the palette, gets the same
            // start as the hull cycle.
            if (!_palette1024Selections.TryGetValue(key, out var index) || index < 0 || index >= ScreenshotPalette1024.Length)
            {
                index = direction < 0 ? 0 : -1;
            }
            var step = direction == 0 ? 1 : direction;
            var next = index + step;
            while (next < 0) next += ScreenshotPalette1024.Length;
            while (next >= ScreenshotPalette1024.Length) next -= ScreenshotPalette1024.Length;
            _palette1024Selections[key] = next;
            ApplyPalette1024ToTarget(boat, target, next);
            _palette1024Dirty = true;
            _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;
            SavePalette1024(false);
        }

        /// <summary>
        /// Checks the original boat under "ORIGINAL" and each saved boat under its save key. Null
        /// saved entries are skipped.
        /// </summary>
        private void DetectNativeHullSkinSelection()
        {
            var original = GetCachedOriginalBoat();
            if (original != null)
            {
                DetectNativeHullSkinSelectionForBoat(original, "ORIGINAL");
            }

            foreach (var pair in _savedBoats)
            {
                if (pair.Value == null)
                    continue;
                DetectNativeHullSkinSelectionForBoat(pair.Value, pair.Key);
            }
        }

        /// <summary>
        /// Detects that the boat's native hull skin has taken over from a palette hull selection,
        /// and hands the hull back to that native skin. It acts only when a HULL entry exists for
        /// this key and the native skin index is 13 or lower. A higher index leaves the palette
        /// selection in place.
        /// </summary>
        private void DetectNativeHullSkinSelectionForBoat(Boat boat, string boatKey)
        {
            if (boat == null || string.IsNullOrEmpty(boatKey))
            {
                return;
            }

            var hullPaletteKey = boatKey + "|HULL";

            // Shortly after ORIGINAL appears, do not trust its native skin index. It can already be
            // named ORIGINAL while the previous boat's radar/hull native state is still being applied.
            if (string.Equals(boatKey, "ORIGINAL", System.StringComparison.Ordinal)
                && Time.unscaledTime < _suppressOriginalNativeHullDetectionUntil)
            {
                return;
            }
            
            if (!_palette1024Selections.ContainsKey(hullPaletteKey))
            {
                return;
            }

            var nativeIndex = BoatSkinRouting.GetSkinIndex(boat);
            if (nativeIndex > 13)
            {
                return;
            }

            // The entry is removed before the palette colour is cleared, so a later
            // `ApplyPalette1024Selections` pass cannot reapply the old hull colour.
            _palette1024Selections.Remove(hullPaletteKey);
            _palette1024Dirty = true;
            _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;

            // Important: do not fall back to the previous stripe secondary here.
            // When leaving a 1024 solid, restore the real 0..13 native skin.
            BoatSkinRouting.ClearScreenshotPaletteColor(boat);

            if (boatKey == "ORIGINAL")
            {
                RememberSelectedSkin(boat);
            }
            else
            {
                // For a saved boat, the first save record whose id equals the key gets the native
                // skin index and style mode. Without a matching record, nothing is stored beyond
                // the palette change.
                for (var i = 0; i < _save.boats.Count; i++)
                {
                    var record = _save.boats[i];
                    if (record == null || record.id != boatKey)
                    {
                        continue;
                    }

                    record.skinIndex = nativeIndex;
                    record.skinStyleMode = BoatSkinRouting.GetStyleMode(boat);
                    break;
                }
            }

            SavePalette1024(false);
            SaveBoats();
        }

        /// <summary>
        /// Reapplies every stored selection: first to the original boat, then to each non-null
        /// saved boat.
        /// </summary>
        private void ApplyPalette1024Selections()
        {
            var original = GetCachedOriginalBoat();
            if (original != null) ApplyPalette1024ForBoatKey(original, "ORIGINAL");

            foreach (var pair in _savedBoats)
            {
                if (pair.Value != null) ApplyPalette1024ForBoatKey(pair.Value, pair.Key);
            }
        }

        /// <summary>
        /// Applies all stored entries for one boat key in a fixed order. For ORIGINAL, finish modes
        /// kept in the save data are set first with their flag false. For each part, its finish and
        /// secondary entries run before its main colour entry, and HULL_FADESECONDARY runs before
        /// HULL. Reordering changes which call runs last on the same part.
        /// </summary>
        private void ApplyPalette1024ForBoatKey(Boat boat, string boatKey)
        {
            if (boat != null
                && string.Equals(boatKey, "ORIGINAL", System.StringComparison.Ordinal)
                && _save != null)
            {
                if (_save.hasSelectedSteeringWheelFinish)
                    BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, _save.selectedSteeringWheelFinish, false);
                if (_save.hasSelectedThrottleFinish)
                    BoatControlSkinRouting.SetThrottleFinishMode(boat, _save.selectedThrottleFinish, false);
                if (_save.hasSelectedMotorMountFinish)
                    BoatControlSkinRouting.SetMotorMountFinishMode(boat, _save.selectedMotorMountFinish, false);
                if (_save.hasSelectedRadarFinish)
                    BoatRadarSkinRouting.SetFinishMode(boat, _save.selectedRadarFinish, false);
                if (_save.hasSelectedMotorFinish)
                    BoatMotorSkinRouting.SetFinishMode(boat, _save.selectedMotorFinish, false);
            }

            ApplyPalette1024ForTarget(boat, boatKey, "HULL_FADESECONDARY");
            ApplyPalette1024ForTarget(boat, boatKey, "HULL");
            ApplyPalette1024ForTarget(boat, boatKey, "CONTROLS");
            ApplyPalette1024ForTarget(boat, boatKey, "STEERING_WHEEL_FINISH");
            ApplyPalette1024ForTarget(boat, boatKey, "STEERING_WHEEL_PEARLSECONDARY");
            // Steering wheel and throttle are always re-coloured, even without a stored entry.
            // Finish mode 0 gets the default colour. Any other mode is set again with its flag
            // true.
            var steeringKey = boatKey + "|STEERING_WHEEL";
            if (_palette1024Selections.ContainsKey(steeringKey))
                ApplyPalette1024ForTarget(boat, boatKey, "STEERING_WHEEL");
            else
            {
                var fm = BoatControlSkinRouting.GetSteeringWheelFinishMode(boat);
                if (fm == 0)
                    BoatControlSkinRouting.ApplyDefaultSteeringWheelColor(boat);
                else
                    BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, fm, true);
            }
            ApplyPalette1024ForTarget(boat, boatKey, "THROTTLE_FINISH");
            ApplyPalette1024ForTarget(boat, boatKey, "THROTTLE_PEARLSECONDARY");
            var throttleKey = boatKey + "|THROTTLE";
            if (_palette1024Selections.ContainsKey(throttleKey))
                ApplyPalette1024ForTarget(boat, boatKey, "THROTTLE");
            else
            {
                var fm = BoatControlSkinRouting.GetThrottleFinishMode(boat);
                if (fm == 0)
                    BoatControlSkinRouting.ApplyDefaultThrottleColor(boat);
                else
                    BoatControlSkinRouting.SetThrottleFinishMode(boat, fm, true);
            }
            ApplyPalette1024ForTarget(boat, boatKey, "MOTOR_PEARLSECONDARY");
            ApplyPalette1024ForTarget(boat, boatKey, "MOTOR_LEDSECONDARY");
            ApplyPalette1024ForTarget(boat, boatKey, "MOTOR");
            ApplyPalette1024ForTarget(boat, boatKey, "MOTOR_MOUNT_FINISH");
            ApplyPalette1024ForTarget(boat, boatKey, "MOTOR_MOUNT_PEARLSECONDARY");
            ApplyPalette1024ForTarget(boat, boatKey, "MOTOR_MOUNT");
            ApplyPalette1024ForTarget(boat, boatKey, "RADAR_FINISH");
            ApplyPalette1024ForTarget(boat, boatKey, "RADAR_PEARLSECONDARY");
            ApplyPalette1024ForTarget(boat, boatKey, "RADAR");
        }

        /// <summary>
        /// Missing entries are skipped, so that part keeps whatever colour it already has.
        /// </summary>
        private void ApplyPalette1024ForTarget(Boat boat, string boatKey, string target)
        {
            if (_palette1024Selections.TryGetValue(boatKey + "|" + target, out var index))
            {
                ApplyPalette1024ToTarget(boat, target, index);
            }
        }

        private static bool IsHsbSelection(int value)
        {
            return value >= HsbSelectionBase && value <= HsbSelectionMaximum;
        }

        /// <summary>
        /// Packs clamped hue, saturation and brightness into one int above `HsbSelectionBase`, as
        /// base + (hue * A + saturation) * A + brightness with A = `HsbAxisSize`. For example, hue
        /// 2, saturation 3, brightness 4 gives base + (2A + 3) * A + 4.
        /// </summary>
        private static int EncodeHsbSelection(int hue, int saturation, int brightness)
        {
            hue = Mathf.Clamp(hue, 0, HsbHueMaximum);
            saturation = Mathf.Clamp(saturation, 0, HsbSaturationMaximum);
            brightness = Mathf.Clamp(brightness, 0, HsbBrightnessMaximum);
            return HsbSelectionBase + ((hue * HsbAxisSize + saturation) * HsbAxisSize + brightness);
        }

        /// <summary>
        /// Reverses `EncodeHsbSelection` with remainder and division by the axis size: brightness
        /// first, then saturation, then hue. On failure the outputs stay at hue 0 and full
        /// saturation and brightness. Unpacked parts beyond their maximums make it return false.
        /// </summary>
        private static bool TryDecodeHsbSelection(int value, out int hue, out int saturation, out int brightness)
        {
            hue = 0;
            saturation = HsbSaturationMaximum;
            brightness = HsbBrightnessMaximum;
            if (!IsHsbSelection(value))
            {
                return false;
            }

            var packed = value - HsbSelectionBase;
            brightness = packed % HsbAxisSize;
            packed /= HsbAxisSize;
            saturation = packed % HsbAxisSize;
            hue = packed / HsbAxisSize;
            return hue >= 0 && hue <= HsbHueMaximum
                && saturation >= 0 && saturation <= HsbSaturationMaximum
                && brightness >= 0 && brightness <= HsbBrightnessMaximum;
        }

        private static bool IsRgbSelection(int value)
        {
            return value >= RgbSelectionBase && value <= RgbSelectionMaximum;
        }

        /// <summary>
        /// Packs clamped 0 to 255 channels as base + red * C * C + green * C + blue with C =
        /// `RgbChannelSize`. For example, red 1, green 2, blue 3 gives base + C² + 2C + 3.
        /// </summary>
        private static int EncodeRgbSelection(int red, int green, int blue)
        {
            red = Mathf.Clamp(red, 0, 255);
            green = Mathf.Clamp(green, 0, 255);
            blue = Mathf.Clamp(blue, 0, 255);
            return RgbSelectionBase + red * RgbChannelSize * RgbChannelSize + green * RgbChannelSize + blue;
        }

        /// <summary>
        /// Unpacks red as the top digit in base C, then green, then blue. On failure all three
        /// outputs stay 255, and any channel above 255 makes the decode fail.
        /// </summary>
        private static bool TryDecodeRgbSelection(int value, out int red, out int green, out int blue)
        {
            red = 255;
            green = 255;
            blue = 255;
            if (!IsRgbSelection(value))
            {
                return false;
            }

            var packed = value - RgbSelectionBase;
            red = packed / (RgbChannelSize * RgbChannelSize);
            packed %= (RgbChannelSize * RgbChannelSize);
            green = packed / RgbChannelSize;
            blue = packed % RgbChannelSize;
            return red >= 0 && red <= 255 && green >= 0 && green <= 255 && blue >= 0 && blue <= 255;
        }

        /// <summary>
        /// Accepts a palette index, or a value in the HSB or RGB range. Finish modes are not
        /// checked here.
        /// </summary>
        private static bool IsValidColorSelection(int value)
        {
            return (value >= 0 && value < ScreenshotPalette1024.Length) || IsHsbSelection(value) || IsRgbSelection(value);
        }

        /// <summary>
        /// Resolves a stored selection to a colour, trying a palette index first, then RGB, then
        /// HSB. Anything else returns false with white.
        /// </summary>
        private static bool TryGetColorFromSelection(int value, out Color color)
        {
            color = Color.white;
            if (value >= 0 && value < ScreenshotPalette1024.Length)
            {
                color = ScreenshotPalette1024[value];
                return true;
            }
            if (TryDecodeRgbSelection(value, out var redValue, out var greenValue, out var blueValue))
            {
                color = new Color32((byte)redValue, (byte)greenValue, (byte)blueValue, 255);
                return true;
            }
            if (!TryDecodeHsbSelection(value, out var hue, out var saturation, out var brightness))
            {
                return false;
            }

            // A hue at or above `HsbHueMaximum` maps to 0, the same point on the colour wheel.
            // Other hues are divided by 360 for Unity's 0 to 1 hue. The last argument true lets
            // `HSVToRGB` skip clamping; alpha is then forced opaque.
            var normalizedHue = hue >= HsbHueMaximum ? 0f : hue / 360f;
            color = Color.HSVToRGB(normalizedHue, saturation / 100f, brightness / 100f, true);
            color.a = 1f;
            return true;
        }

        /// <summary>
        /// RGB and HSB values show their components. Palette indices show 1-based, so index 0 reads
        /// "Custom Skin 1". Any other value, including negatives, reads "Default".
        /// </summary>
        private static string GetColorSelectionDisplayName(int value)
        {
            if (TryDecodeRgbSelection(value, out var redValue, out var greenValue, out var blueValue))
            {
                return string.Format("R {0}  G {1}  B {2}", redValue, greenValue, blueValue);
            }
            if (TryDecodeHsbSelection(value, out var hue, out var saturation, out var brightness))
            {
                return string.Format("H {0}°  S {1}%  B {2}%", hue, saturation, brightness);
            }
            return value >= 0 && value < ScreenshotPalette1024.Length
                ? string.Format("Custom Skin {0}", value + 1)
                : "Default";
        }

        /// <summary>
        /// Returns the palette index closest to `color` by squared RGB distance, ignoring alpha.
        /// Ties keep the lower index, and an empty palette returns 0.
        /// </summary>
        private static int FindNearestPalette1024Index(Color color)
        {
            var best = 0;
            var bestScore = float.MaxValue;
            for (var i = 0; i < ScreenshotPalette1024.Length; i++)
            {
                var candidate = (Color)ScreenshotPalette1024[i];
                var dr = candidate.r - color.r;
                var dg = candidate.g - color.g;
                var db = candidate.b - color.b;
                var score = dr * dr + dg * dg + db * db;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Applies one stored value to one part of the boat. *_FINISH targets use the value as a
        /// finish mode clamped to 0 to 255 and always report true. Every other target first turns
        /// the value into a colour and fails if that is impossible. A negative value fails for
        /// every target.
        /// </summary>
        private static bool ApplyPalette1024ToTarget(Boat boat, string target, int index)
        {
            if (boat == null || index < 0)
            {
                return false;
            }

            if (target == "RADAR_FINISH")
            {
                var finish = (byte)Mathf.Clamp(index, 0, 255);
                BoatRadarSkinRouting.SetFinishMode(boat, finish, true);
                return true;
            }

            if (target == "STEERING_WHEEL_FINISH")
            {
                BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, (byte)Mathf.Clamp(index, 0, 255), true);
                return true;
            }
            if (target == "THROTTLE_FINISH")
            {
                BoatControlSkinRouting.SetThrottleFinishMode(boat, (byte)Mathf.Clamp(index, 0, 255), true);
                return true;
            }
            if (target == "MOTOR_MOUNT_FINISH")
            {
                BoatControlSkinRouting.SetMotorMountFinishMode(boat, (byte)Mathf.Clamp(index, 0, 255), true);
                return true;
            }

            if (!TryGetColorFromSelection(index, out var color))
            {
                return false;
            }

            if (string.Equals(target, "HULL_FADESECONDARY", System.StringComparison.Ordinal))
            {
                BoatSkinRouting.ApplyScreenshotDualFadeSecondaryColor(boat, color);
                return true;
            }

            if (string.Equals(target, "MOTOR_LEDSECONDARY", System.StringComparison.Ordinal))
            {
                BoatDualLedGridRouting.SetSecondaryColor(boat, color);
                return true;
            }

            // "MOTOR_MOUNT_PEARLSECONDARY" becomes base target "MOTOR_MOUNT", and
            // "RADAR_PEARLSECONDARY" becomes "RADAR".
            if (target.EndsWith("_PEARLSECONDARY", System.StringComparison.Ordinal))
            {
                var baseTarget = target.Substring(0, target.Length - "_PEARLSECONDARY".Length);
                BoatPearlescentRouting.SetSecondaryColor(boat, baseTarget, color);
                return true;
            }

            if (target == "HULL")
                return BoatSkinRouting.ApplyScreenshotPaletteColor(boat, color);
            if (target == "CONTROLS")
                return BoatControlSkinRouting.ApplyScreenshotPaletteColor(boat, color);
            if (target == "STEERING_WHEEL")
                return BoatControlSkinRouting.ApplyScreenshotSteeringWheelPaletteColor(boat, color);
            if (target == "THROTTLE")
                return BoatControlSkinRouting.ApplyScreenshotThrottlePaletteColor(boat, color);
            if (target == "MOTOR")
                return BoatMotorSkinRouting.ApplyScreenshotPaletteColor(boat, color);
            if (target == "MOTOR_MOUNT")
                return BoatControlSkinRouting.ApplyScreenshotMotorMountPaletteColor(boat, color);
            if (target == "RADAR")
                return BoatRadarSkinRouting.ApplyScreenshotPaletteColor(boat, color);

            // An unrecognised target name applies nothing and reports false.
            return false;
        }

        /// <summary>
        /// Saved boats map to their save key by identity. A boat that is being restored or carries
        /// a saved custom name gets null, which makes every caller skip it. Every other boat maps
        /// to "ORIGINAL", so all unsaved boats share one set of selections.
        /// </summary>
        private string GetPalette1024BoatKey(Boat boat)
        {
            if (boat == null)
                return null;

            foreach (var pair in _savedBoats)
            {
                if (pair.Value == boat)
                    return pair.Key;
            }

            // Do not let a restored/loaded custom boat become "ORIGINAL" while the
            // game is still finishing its native spawn/setup pass. Otherwise the first
            // panel-color cycle that belongs to the custom boat is applied to the original boat.
            if (_restoringCustomBoats.Contains(boat) || IsSavedCustomBoatName(boat.name))
            {
                return null;
            }

            return "ORIGINAL";
        }

        /// <summary>
        /// Reports only stored values that form a valid colour selection; anything else comes back
        /// as false with index -1. A stored finish mode outside the colour ranges therefore reads
        /// as missing.
        /// </summary>
        private bool TryGetPalette1024Selection(Boat boat, string target, out int index)
        {
            index = -1;
            var boatKey = GetPalette1024BoatKey(boat);
            if (string.IsNullOrEmpty(boatKey))
            {
                return false;
            }

            if (_palette1024Selections.TryGetValue(boatKey + "|" + target, out index) && IsValidColorSelection(index))
            {
                return true;
            }
            index = -1;
            return false;
        }

        private bool TryGetPalette1024Color(Boat boat, string target, out Color color)
        {
            color = Color.white;
            if (!TryGetPalette1024Selection(boat, target, out var index))
            {
                return false;
            }

            return TryGetColorFromSelection(index, out color);
        }

        /// <summary>
        /// RADAR and MOTOR_MOUNT text also carries the part's current finish name. Without a valid
        /// selection, the caller's fallback text is returned.
        /// </summary>
        private string GetPalette1024HudText(Boat boat, string target, string fallback)
        {
            if (TryGetPalette1024Selection(boat, target, out var index))
            {
                if (target == "RADAR")
                {
                    return GetColorSelectionDisplayName(index) + " " + BoatRadarSkinRouting.GetFinishName(boat);
                }
                if (target == "MOTOR_MOUNT")
                {
                    return GetColorSelectionDisplayName(index) + " " + BoatControlSkinRouting.GetMotorMountFinishName(boat);
                }
                return GetColorSelectionDisplayName(index);
            }
            return fallback;
        }

        /// <summary>
        /// Without a palette hull selection, this shows the native skin name, stripe secondary text
        /// and finish text. With one, it shows the selection name plus finish text. For a stripes
        /// finish it also adds a "/" secondary, taken from the stored HULL_FADESECONDARY entry when
        /// there is one and from the native stripe secondary otherwise.
        /// </summary>
        private string GetHullPaletteHudText(Boat boat)
        {
            if (!TryGetPalette1024Selection(boat, "HULL", out var index))
            {
                return "Skin " + BoatSkinRouting.GetSkinDisplayName(boat) + BoatSkinRouting.GetStripeSecondaryHudText(boat) + BoatSkinRouting.GetFinishHudText(boat);
            }

            var text = GetColorSelectionDisplayName(index);
            if (BoatSkinRouting.IsStripesFinish(boat))
            {
                if (TryGetPalette1024Selection(boat, "HULL_FADESECONDARY", out var secondaryIndex))
                {
                    // A palette secondary is shown 1-based, an RGB or HSB one by its values.
                    text += secondaryIndex >= 0 && secondaryIndex < ScreenshotPalette1024.Length
                        ? string.Format("/{0}", secondaryIndex + 1)
                        : "/" + GetColorSelectionDisplayName(secondaryIndex);
                }
                else
                {
                    text += BoatSkinRouting.GetStripeSecondaryHudText(boat);
                }
            }
            text += BoatSkinRouting.GetFinishHudText(boat);
            return text;
        }
    }

}
