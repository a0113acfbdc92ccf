/*
 * Buys extra boats and respawns the original boat after it sinks, both only while this instance
 * runs the FishNet server. A purchase checks hosting, the boat limit, money and the boat prefab,
 * which is read by reflection from SpawnManager. It then spawns the boat beside an anchor boat,
 * waits for its network spawn, and only then charges, records, names and saves it. The respawn
 * path either resets a surviving original or spawns a replacement, restores its saved look and
 * state, and hands it to a repair coroutine that reapplies the skin and palette. The name helpers
 * keep records numbered as "Custom Boat N" and also read the older "Boat N" form.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Syrolor.Boats;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Waits one unscaled second, then makes up to 600 passes until the server and BoatManager
    /// exist. A still-spawned cached original is reset in place; otherwise a new boat is spawned
    /// from the prefab at the default spawn and becomes the cached original. Either path charges
    /// the fee, saves and starts RepairOriginalHullAfterRespawn.
    /// </summary>
    private System.Collections.IEnumerator RespawnOriginalBoatAfterSink()
    {
        // Unscaled time keeps the one-second delay running even when the time scale is changed or
        // set to zero.
        float readyAt = Time.unscaledTime + 1f;
        while (Time.unscaledTime < readyAt)
        {
            yield return null;
        }

        // This only tests whether 200 can be afforded; ChargeOriginalBoatRespawnFee takes the
        // money later, once a boat is actually in place.
        if (MoneyManager.Instance == null || !MoneyManager.CanAfford(200))
        {
            Logger.LogWarning("Original boat was destroyed, but you need 200 game money to respawn it. It will not respawn.");
            yield break;
        }

        // Each pass ends in a yield or a break, so there are at most 600 passes. A pass that waits
        // for a replacement's network spawn can itself last up to 181 frames.
        for (int waitFrame = 0; waitFrame < 600; waitFrame++)
        {
            if (!FishNet.InstanceFinder.IsServerStarted || BoatManager.Instance == null)
            {
                yield return null;
                continue;
            }

            // A surviving original is moved back and reset instead of spawning a second boat
            // beside it.
            Boat existingOriginal = GetCachedOriginalBoat();
            if (existingOriginal != null && existingOriginal.IsSpawned)
            {
                PlaceOriginalBoatAtDefaultSpawn(existingOriginal);
                // The suppression window ends 4 unscaled seconds from now, or earlier if
                // RepairOriginalHullAfterRespawn finishes its retries and sets it to 0.
                _suppressOriginalNativeHullDetectionUntil = Time.unscaledTime + 4f;
                BoatDamageRouting.SetSavedHealth(existingOriginal, BoatDamageRouting.MaximumHealth);
                BoatFuelRouting.SetFuel(existingOriginal, 1.5f);
                if (_save != null && _save.hasSelectedSkin)
                {
                    BoatSkinRouting.SetSavedFinish(existingOriginal, _save.selectedSkinStyleMode);
                    BoatSkinRouting.SetSavedStripeSecondarySkin(existingOriginal, _save.selectedStripeSecondarySkinIndex);
                    BoatSkinRouting.ApplySkin(existingOriginal, _save.selectedSkinIndex);
                    // Finish modes 6 and 8 combined with a skin index above 13 also get a separate
                    // rebuild coroutine after ApplySkin.
                    if ((_save.selectedSkinStyleMode == 6 || _save.selectedSkinStyleMode == 8) && _save.selectedSkinIndex > 13)
                    {
                        StartCoroutine(RebuildOriginalSpecialFinishAfterLoad(existingOriginal, _save.selectedSkinIndex, _save.selectedSkinStyleMode));
                    }
                }
                if (_save != null && _save.hasSelectedRadar)
                {
                    BoatGpsRouting.SetVisible(existingOriginal, _save.selectedRadarVisible);
                }
                // Reset the generic-hull palette application gate so the original hull
                // can pick up the 1024 palette again after respawn.
                StartCoroutine(RepairOriginalHullAfterRespawn(existingOriginal));
                // The fee is taken only after a boat has been reset, so passes that keep failing
                // never take money.
                ChargeOriginalBoatRespawnFee();
                SaveBoats();
                yield break;
            }

            // GetBoatPrefab returns object, and the type pattern also rejects null. A missing
            // SpawnManager or field therefore just costs one more frame.
            object boatPrefabObject = GetBoatPrefab();
            if (!(boatPrefabObject is Boat boatPrefab))
            {
                yield return null;
                continue;
            }

            Boat replacement = TrySpawnExtraBoat(boatPrefab, SpawnManager.BoatSpawnPos, SpawnManager.BoatSpawnRot);
            if (replacement == null)
            {
                yield return null;
                continue;
            }

            for (int spawnFrame = 0; spawnFrame < 180 && !replacement.IsSpawned; spawnFrame++)
            {
                yield return null;
            }

            // The local instance that never network-spawned is destroyed before the retry, so
            // failed passes do not pile up objects in the scene.
            if (!replacement.IsSpawned)
            {
                if (replacement.gameObject != null) UnityEngine.Object.Destroy(replacement.gameObject);
                yield return null;
                continue;
            }

            PlaceOriginalBoatAtDefaultSpawn(replacement);
            _suppressOriginalNativeHullDetectionUntil = Time.unscaledTime + 4f;
            // Only the replacement path re-applies the saved motor; a reused original keeps the
            // motor it already had.
            EnsureBoatUnlocked(replacement);
            if (_save != null && _save.hasSelectedMotor)
            {
                MotorRouting.ApplyMotor(replacement, _save.selectedMotorIndex);
            }
            if (_save != null)
            {
                // An explicit saved skin wins; otherwise the red external-palette index is used if
                // an "ORIGINAL|HULL" palette entry exists, else 0. For example, no saved skin plus
                // that key gives RedSkinIndexForExternalPalette. Indexes above 13 go through
                // RebuildSavedFinishLikeManualSelection rather than ApplySkin.
                bool paletteHull = _palette1024Selections.ContainsKey("ORIGINAL|HULL");
                // The hull-specific finish and stripe fields take precedence over the skin-level
                // fields whenever their has-flags are set.
                byte savedFinish = _save.hasSelectedHullFinish ? _save.selectedHullFinishMode : _save.selectedSkinStyleMode;
                byte savedStripeSecondary = _save.hasSelectedStripeSecondary ? _save.selectedStripeSecondaryIndex : _save.selectedStripeSecondarySkinIndex;
                BoatSkinRouting.SetSavedFinish(replacement, savedFinish);
                BoatSkinRouting.SetSavedStripeSecondarySkin(replacement, savedStripeSecondary);
                byte respawnSkinIndex = _save.hasSelectedSkin ? _save.selectedSkinIndex : (paletteHull ? BoatSkinRouting.RedSkinIndexForExternalPalette : (byte)0);
                if (respawnSkinIndex > 13)
                {
                    BoatSkinRouting.RebuildSavedFinishLikeManualSelection(replacement, respawnSkinIndex);
                }
                else
                {
                    BoatSkinRouting.ApplySkin(replacement, respawnSkinIndex);
                }
            }
            BoatDamageRouting.SetSavedHealth(replacement, BoatDamageRouting.MaximumHealth);
            BoatFuelRouting.SetFuel(replacement, 1.5f);
            // Caching the replacement and pushing _nextOriginalBoatRefresh one second ahead makes
            // it the original that the rest of this class resolves.
            _cachedOriginalBoat = replacement;
            _nextOriginalBoatRefresh = Time.unscaledTime + 1f;
            if (_save != null && _save.hasSelectedRadar)
            {
                BoatGpsRouting.SetVisible(replacement, _save.selectedRadarVisible);
            }
            StartCoroutine(RepairOriginalHullAfterRespawn(replacement));
            ChargeOriginalBoatRespawnFee();
            SaveBoats();
            Logger.LogInfo("Original boat respawned at its default game location after sinking.");
            yield break;
        }

        // Reached only after all 600 passes ended without a boat in place, so no fee was charged.
        Logger.LogWarning("Original boat could not be respawned yet because the map/server boat prefab was not ready.");
    }

    /// <summary>
    /// Waits up to 180 frames for the boat to be spawned with its skin renderers ready. It then
    /// applies the saved skin, the original's palette and radar visibility 12 times, 12 frames
    /// apart, and stops early if the boat stops being spawned.
    /// </summary>
    private System.Collections.IEnumerator RepairOriginalHullAfterRespawn(Boat boat)
    {
        if (boat == null) yield break;

        // Give Harbour, palette extension, hull material, and colour initialisation a moment
        // to spawn their renderers. Reapplying only once can miss the newly snapped hull after
        // a sink/respawn, leaving the driver hull stuck on the old palette and the hidden hull
        // on the new palette.
        for (int readyFrame = 0; readyFrame < 180; readyFrame++)
        {
            if (boat != null && boat.IsSpawned && BoatSkinRouting.AreSkinRenderersReady(boat)) break;
            yield return null;
        }

        // Continues even when the renderers never reported ready, as long as the boat still exists
        // and is spawned.
        if (boat == null || !boat.IsSpawned) yield break;

        for (int retry = 0; retry < 12; retry++)
        {
            if (boat == null || !boat.IsSpawned)
            {
                yield break;
            }

            if (_save != null)
            {
                // Uses the same skin choice as the respawn path and repeats it on each retry, so a
                // renderer that appears late still gets the saved look.
                bool paletteHull = _palette1024Selections.ContainsKey("ORIGINAL|HULL");
                byte savedFinish = _save.hasSelectedHullFinish ? _save.selectedHullFinishMode : _save.selectedSkinStyleMode;
                byte savedStripeSecondary = _save.hasSelectedStripeSecondary ? _save.selectedStripeSecondaryIndex : _save.selectedStripeSecondarySkinIndex;
                BoatSkinRouting.SetSavedFinish(boat, savedFinish);
                BoatSkinRouting.SetSavedStripeSecondarySkin(boat, savedStripeSecondary);
                byte respawnSkinIndex = _save.hasSelectedSkin ? _save.selectedSkinIndex : (paletteHull ? BoatSkinRouting.RedSkinIndexForExternalPalette : (byte)0);
                if (respawnSkinIndex > 13)
                {
                    BoatSkinRouting.RebuildSavedFinishLikeManualSelection(boat, respawnSkinIndex);
                }
                else
                {
                    BoatSkinRouting.ApplySkin(boat, respawnSkinIndex);
                }
            }

            ApplyPalette1024ForBoatKey(boat, "ORIGINAL");
            if (_save != null && _save.hasSelectedRadar)
            {
                BoatGpsRouting.SetVisible(boat, _save.selectedRadarVisible);
            }
            // 12 retries with 12 settle frames each give about 144 frames of reapplication after
            // the readiness wait.
            for (int settleFrame = 0; settleFrame < 12; settleFrame++)
            {
                yield return null;
            }
        }

        // Zeroing both timestamps makes the palette repair due at once and ends the hull-detection
        // suppression. An early yield break skips this, leaving the 4-second window to run out on
        // its own.
        _nextPalette1024RepairAt = 0f;
        _suppressOriginalNativeHullDetectionUntil = 0f;
    }

    /// <summary>
    /// Sets both the transform and the physics rigidbody, and zeroes the rigidbody's velocities, so
    /// the boat carries no motion from before into the spawn pose.
    /// </summary>
    private static void PlaceOriginalBoatAtDefaultSpawn(Boat boat)
    {
        if (boat == null) return;

        Vector3 pos = SpawnManager.BoatSpawnPos;
        Quaternion rot = SpawnManager.BoatSpawnRot;

        boat.transform.SetPositionAndRotation(pos, rot);

        Rigidbody rig = boat.HiddenPhysicsRig;
        if (rig == null)
        {
            // Falls back to the first Rigidbody among the boat's children when HiddenPhysicsRig is
            // null.
            rig = boat.GetComponentInChildren<Rigidbody>();
        }

        if (rig != null)
        {
            rig.position = pos;
            rig.rotation = rot;
            rig.linearVelocity = Vector3.zero;
            rig.angularVelocity = Vector3.zero;
            rig.WakeUp();
        }
    }

    /// <summary>
    /// Attempts a network despawn, then deactivates and destroys the local object whether or not
    /// the despawn succeeded.
    /// </summary>
    private static void ForceRemoveBoat(Boat boat)
    {
        if (boat == null) return;

        DespawnBoat(boat);

        // Tested again after DespawnBoat, using Unity's overloaded null check, before touching the
        // GameObject.
        if (boat != null && boat.gameObject != null)
        {
            boat.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(boat.gameObject);
        }
    }

    /// <summary>
    /// Tries, by reflection, every method named Despawn on the boat's NetworkObject, then
    /// ServerManager's Despawn overloads whose first parameter accepts the GameObject or the
    /// NetworkObject. The first invocation that does not throw returns true. Exceptions are
    /// swallowed per candidate, and false means none succeeded.
    /// </summary>
    private static bool DespawnBoat(Boat boat)
    {
        if (boat == null) return false;

        object net = boat.NetworkObject;
        if (net != null)
        {
            MethodInfo[] methods = net.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != "Despawn") continue;
                // A startIndex of 0 fills every parameter with its default, a zeroed value type or
                // null.
                object[] args = BuildDefaultArguments(methods[i].GetParameters(), 0, null);
                try
                {
                    methods[i].Invoke(net, args);
                    return true;
                }
                catch
                {
                }
            }
        }

        MethodInfo[] serverMethods = FishNet.InstanceFinder.ServerManager.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        for (int i = 0; i < serverMethods.Length; i++)
        {
            if (serverMethods[i].Name != "Despawn") continue;

            ParameterInfo[] parameters = serverMethods[i].GetParameters();
            // Parameterless overloads are skipped because the first argument must identify the
            // boat.
            if (parameters.Length == 0) continue;

            object first = null;
            // The GameObject is tried first. A Despawn(GameObject, …) overload receives
            // boat.gameObject, while one taking the NetworkObject type receives net.
            if (parameters[0].ParameterType.IsInstanceOfType(boat.gameObject)) first = boat.gameObject;
            else if (parameters[0].ParameterType.IsInstanceOfType(net)) first = net;
            if (first == null) continue;

            object[] args = BuildDefaultArguments(parameters, 1, first);
            try
            {
                serverMethods[i].Invoke(FishNet.InstanceFinder.ServerManager, args);
                return true;
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Each slot gets the declared default if there is one, otherwise a zeroed value type via
    /// Activator, otherwise null. A startIndex of 1 puts firstArgument in slot 0. For example,
    /// (GameObject g, bool b = true, int n) with startIndex 1 gives [first, true, 0].
    /// </summary>
    private static object[] BuildDefaultArguments(ParameterInfo[] parameters, int startIndex, object firstArgument)
    {
        object[] args = new object[parameters.Length];
        if (startIndex == 1) args[0] = firstArgument;

        for (int i = startIndex; i < parameters.Length; i++)
        {
            if (parameters[i].HasDefaultValue)
            {
                args[i] = parameters[i].DefaultValue;
            }
            else if (parameters[i].ParameterType.IsValueType)
            {
                args[i] = Activator.CreateInstance(parameters[i].ParameterType);
            }
            else
            {
                args[i] = null;
            }
        }

        return args;
    }

    /// <summary>
    /// Coroutine behind the F8 hold. Spawns one extra boat beside the driven boat (else the nearby
    /// one, else the original) on the side chosen, waits for its network spawn, and only then
    /// charges the price, registers the boat and saves. Refuses when the boat limit is reached or
    /// the price cannot be paid.
    /// </summary>
    private System.Collections.IEnumerator TryPurchaseBoat(int spawnXDirection)
    {
        // Set before the try so the finally clears it on every yield break and on normal
        // completion.
        _purchaseInProgress = true;
        try
        {
            if (!FishNet.InstanceFinder.IsServerStarted || BoatManager.Instance == null)
            {
                Logger.LogWarning("A boat can only be bought while hosting a loaded map.");
                yield break;
            }

            // Every Boat in the scene counts, the original included, as in RestoreSavedBoats.
            if (UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None).Length >= MaximumBoats)
            {
                Logger.LogInfo(string.Format("You already have the maximum of {0} boats.", MaximumBoats));
                yield break;
            }

            if (MoneyManager.Instance == null || !MoneyManager.CanAfford(BoatCost))
            {
                Logger.LogInfo(string.Format("You need {0:N0} game money to buy a boat.", BoatCost));
                yield break;
            }

            if (!(GetBoatPrefab() is Boat boatPrefab))
            {
                Logger.LogWarning("A boat could not be bought yet because the map/server boat prefab was not ready.");
                yield break;
            }

            // The anchor is the boat driven locally, else the cached nearby boat, else the
            // original. If all three are null, GetBoatSpawnPosition falls back to the default
            // spawn point.
            Boat steeringBoat = GetLocallyDrivenBoat();
            if (steeringBoat == null) steeringBoat = GetCachedNearbyBoat();
            if (steeringBoat == null) steeringBoat = GetCachedOriginalBoat();

            // The side offset is computed first, then nudged away from any boat standing too
            // close.
            Vector3 spawnPosition = SeparateFromExistingBoats(GetBoatSpawnPosition(steeringBoat, spawnXDirection));
            Boat boat = TrySpawnExtraBoat(boatPrefab, spawnPosition);
            if (boat == null)
            {
                Logger.LogWarning("The boat could not be spawned. No money was charged.");
                yield break;
            }

            // Held as a custom boat being set up, so the original boat's selections and lookups
            // never land on it while it waits.
            _restoringCustomBoats.Add(boat);
            // The boat waits up to 180 frames to become network-spawned. If it never does, the
            // local object is destroyed and nothing is charged.
            for (int frame = 0; frame < 180 && !IsNetworkSpawned(boat); frame++)
            {
                yield return null;
            }

            if (!IsNetworkSpawned(boat))
            {
                _restoringCustomBoats.Remove(boat);
                if (boat != null) UnityEngine.Object.Destroy(boat.gameObject);
                Logger.LogWarning("The boat did not finish spawning on the network and was removed. No money was charged.");
                yield break;
            }

            // A cached original that points at the new boat is cleared and its refresh made due,
            // so the purchased boat is not treated as the original.
            if (_cachedOriginalBoat == boat)
            {
                _cachedOriginalBoat = null;
                _nextOriginalBoatRefresh = 0f;
            }

            // Same charge as the repair: if more than the price was taken, the difference is
            // added back so exactly the price is charged.
            int moneyBefore = MoneyManager.Money;
            MoneyManager.RemoveMoney(BoatCost, Player.LocalPlayer);
            int expectedMoneyAfterCost = moneyBefore - BoatCost;
            // For example, with 5,000 before and a price of 1,000, any balance under 4,000 after
            // the removal is topped back up to exactly 4,000.
            if (MoneyManager.Money < expectedMoneyAfterCost)
            {
                MoneyManager.AddMoney(expectedMoneyAfterCost - MoneyManager.Money, null);
            }

            EnsureBoatUnlocked(boat);
            // RegisterPurchasedBoat appends the record and saves. The boat leaves
            // _restoringCustomBoats only after it has a record.
            RegisterPurchasedBoat(boat);
            _restoringCustomBoats.Remove(boat);
            // The new record is last, so it is the one renamed if its number was already taken.
            EnsureUniqueCustomBoatNames();
            BoatSaveRecord record = _save.boats[_save.boats.Count - 1];
            boat.name = record.boatName;
            // Recomputed after the renaming so the next suggested name skips the number just
            // assigned.
            _nextBoatName = GetNextCustomBoatName();
            SaveBoats();

            // As with restored boats, the driven boat is never changed by a purchase; the new
            // boat is selected only when none is driven.
            if (GetLocallyDrivenBoat() == null)
            {
                ActivateBoat(boat);
            }

            Logger.LogInfo(string.Format("Bought {0} for {1:N0} game money.", boat.name, BoatCost));
        }
        finally
        {
            _purchaseInProgress = false;
        }
    }

    /// <summary>
    /// Passes the boat's manager colliders to BoatManager.SetBoat and records the boat as
    /// _activeBoat.
    /// </summary>
    private void ActivateBoat(Boat boat)
    {
        if (boat == null) return;

        Collider[] managerColliders = BoatInteractionRouting.GetManagerColliders(boat);
        BoatManager.SetBoat(managerColliders, boat);
        _activeBoat = boat;

        Logger.LogInfo("Active drivable boat changed to " + boat.name + ".");
    }

    /// <summary>
    /// A boat that is spawned but inactive in the hierarchy counts as not spawned.
    /// </summary>
    private static bool IsNetworkSpawned(Boat boat)
    {
        return boat != null && boat.gameObject != null && boat.gameObject.activeInHierarchy && boat.IsSpawned;
    }

    /// <summary>
    /// The physics rig's pose is preferred over the transform's. A positive direction goes 4.5
    /// units against the boat's horizontal right axis, a negative one 4.5 units along it, and zero
    /// goes 10 units ahead. For a boat at the origin facing +Z: 1 gives (-4.5,0,0), -1 gives
    /// (4.5,0,0), and 0 gives (0,0,10).
    /// </summary>
    private static Vector3 GetBoatSpawnPosition(Boat steeringBoat, int spawnXDirection)
    {
        if (steeringBoat == null) return SpawnManager.BoatSpawnPos;

        Vector3 steeringBoatPos = steeringBoat.HiddenPhysicsRig != null
            ? steeringBoat.HiddenPhysicsRig.position
            : steeringBoat.transform.position;

        Quaternion steeringBoatRot = steeringBoat.HiddenPhysicsRig != null
            ? steeringBoat.HiddenPhysicsRig.rotation
            : steeringBoat.transform.rotation;

        Vector3 baseSpawnDir = steeringBoatRot * Vector3.right;
        baseSpawnDir = Vector3.ProjectOnPlane(baseSpawnDir, Vector3.up).normalized;
        // If the axis is nearly vertical, its horizontal projection normalizes to about zero, so
        // world right is used instead.
        if (baseSpawnDir.sqrMagnitude < 0.01f) baseSpawnDir = Vector3.right;

        if (spawnXDirection > 0)
        {
            return steeringBoatPos - baseSpawnDir * 4.5f;
        }
        if (spawnXDirection < 0)
        {
            return steeringBoatPos + baseSpawnDir * 4.5f;
        }

        Vector3 boatDir = steeringBoatRot * Vector3.forward;
        boatDir = Vector3.ProjectOnPlane(boatDir, Vector3.up).normalized;
        if (boatDir.sqrMagnitude < 0.01f) boatDir = Vector3.forward;

        return steeringBoatPos + boatDir * 10f;
    }

    /// <summary>
    /// Checks whether any boat lies within 3 horizontal units (squared distance 9) and, if so,
    /// shifts 4 units along the default spawn's horizontal right. This is done up to three times.
    /// The last shift is not checked, so a point blocked each time ends 12 units away.
    /// </summary>
    private static Vector3 SeparateFromExistingBoats(Vector3 position)
    {
        Vector3 dir = SpawnManager.BoatSpawnRot * Vector3.right;
        dir = Vector3.ProjectOnPlane(dir, Vector3.up).normalized;
        if (dir.sqrMagnitude < 0.01f) dir = Vector3.right;

        // The boat list is taken once, and transform positions are compared rather than rigidbody
        // positions.
        Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            bool clear = true;
            for (int i = 0; i < boats.Length; i++)
            {
                if (boats[i] == null) continue;

                Vector3 delta = boats[i].transform.position - position;
                delta.y = 0f;
                if (delta.sqrMagnitude < 9f)
                {
                    clear = false;
                    break;
                }
            }

            if (clear) break;
            position += dir * 4f;
        }

        return position;
    }

    /// <summary>
    /// Instantiates the prefab with the given rotation, or the default spawn rotation, and spawns
    /// it on the server. If Spawn throws, the error is logged, the instance is destroyed and null
    /// is returned.
    /// </summary>
    private Boat TrySpawnExtraBoat(Boat prefab, Vector3 position, Quaternion? rotation = default(Quaternion?))
    {
        Boat boat = UnityEngine.Object.Instantiate<Boat>(prefab, position, rotation ?? SpawnManager.BoatSpawnRot);
        if (boat == null) return null;

        try
        {
            FishNet.InstanceFinder.ServerManager.Spawn(boat.gameObject, null, default(UnityEngine.SceneManagement.Scene));
            return boat;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex);
            UnityEngine.Object.Destroy(boat.gameObject);
            return null;
        }
    }

    /// <summary>
    /// Reads SpawnManager's private _boatPrefab field by reflection and returns null if either the
    /// manager or the field is missing. Callers type-test the result.
    /// </summary>
    private static object GetBoatPrefab()
    {
        SpawnManager spawn = UnityEngine.Object.FindAnyObjectByType<SpawnManager>();
        if (spawn == null) return null;

        FieldInfo field = typeof(SpawnManager).GetField("_boatPrefab", BindingFlags.Instance | BindingFlags.NonPublic);
        return field != null ? field.GetValue(spawn) : null;
    }

/// <summary>
/// Collects the numbers of saved boats that are spawned and active, preferring each record's name
/// over the object's name, and returns the smallest positive number not in use. For example, used
/// {1,2,4} gives "Custom Boat 3". Inactive or despawned boats reserve no number.
/// </summary>
private string GetNextCustomBoatName()
{
    HashSet<int> usedNumbers = new HashSet<int>();

    foreach (KeyValuePair<string, Boat> pair in _savedBoats)
    {
        Boat boat = pair.Value;
        if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy)
        {
            continue;
        }

        string currentName = boat.name;

        if (_save != null && _save.boats != null)
        {
            BoatSaveRecord record = _save.boats.Find(item => item.id == pair.Key);
            if (record != null && !string.IsNullOrWhiteSpace(record.boatName))
            {
                currentName = record.boatName;
            }
        }

        int boatNumber;
        if (TryGetCustomBoatNumber(currentName, out boatNumber))
        {
            usedNumbers.Add(boatNumber);
        }
    }

    int nextNumber = 1;
    while (usedNumbers.Contains(nextNumber))
    {
        nextNumber++;
    }

    return string.Format("Custom Boat {0}", nextNumber);
}

/// <summary>
/// Walks the records in list order. The first record to claim a number keeps it, rewritten in
/// "Custom Boat N" form, and later duplicates or unparseable names take the smallest free number at
/// that point. For example, ["Boat 2", "Custom Boat 2", "x"] becomes 2, 1 and 3.
/// </summary>
private void EnsureUniqueCustomBoatNames()
{
    if (_save == null || _save.boats == null) return;

    HashSet<int> usedNumbers = new HashSet<int>();

    for (int i = 0; i < _save.boats.Count; i++)
    {
        BoatSaveRecord record = _save.boats[i];

        int boatNumber;
        if (TryGetCustomBoatNumber(record.boatName, out boatNumber) && !usedNumbers.Contains(boatNumber))
        {
            usedNumbers.Add(boatNumber);
            record.boatName = string.Format("Custom Boat {0}", boatNumber);
            continue;
        }

        int nextNumber = 1;
        while (usedNumbers.Contains(nextNumber))
        {
            nextNumber++;
        }

        usedNumbers.Add(nextNumber);
        record.boatName = string.Format("Custom Boat {0}", nextNumber);
    }
}

/// <summary>
/// A parseable name is rewritten in canonical form; otherwise fallbackNumber is used, raised to 1
/// when it is zero or negative.
/// </summary>
private static string NormalizeCustomBoatName(string name, int fallbackNumber)
{
    int number;
    if (TryGetCustomBoatNumber(name, out number))
    {
        return string.Format("Custom Boat {0}", number);
    }

    return string.Format("Custom Boat {0}", Mathf.Max(1, fallbackNumber));
}

/// <summary>
/// Trims the name and accepts either prefix, case-insensitively. The rest is parsed with the
/// invariant culture and must be at least 1. "  boat 07 " gives 7, while "Custom Boat 0", "Custom
/// Boat x" or a value overflowing int give false.
/// </summary>
private static bool TryGetCustomBoatNumber(string name, out int number)
{
    number = 0;

    if (string.IsNullOrWhiteSpace(name))
    {
        return false;
    }

    string value = name.Trim();

    string numberText = null;

    // New preferred format: "Custom Boat 1"
    if (value.StartsWith("Custom Boat ", StringComparison.OrdinalIgnoreCase))
    {
        numberText = value.Substring("Custom Boat ".Length);
    }
    // Old format: "Boat 1"
    else if (value.StartsWith("Boat ", StringComparison.OrdinalIgnoreCase))
    {
        numberText = value.Substring("Boat ".Length);
    }

    int parsedNumber;
    if (numberText == null ||
        !int.TryParse(numberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedNumber) ||
        parsedNumber < 1)
    {
        return false;
    }

    number = parsedNumber;
    return true;
}

    /// <summary>
    /// Creates a record with a 32-hex-digit GUID id and a snapshot of the boat's current motor,
    /// skin, finish, radar and wheel settings read from the routing helpers. It adds the record to
    /// _save.boats and _savedBoats, sets fuel to 0.5 on both the record and the boat, stores the
    /// transform, and saves.
    /// </summary>
    private void RegisterPurchasedBoat(Boat boat)
    {
        // Computed before the boat enters _savedBoats, so the number is free among the other live
        // saved boats.
        string newBoatName = GetNextCustomBoatName();

        BoatSaveRecord record = new BoatSaveRecord
        {
            id = Guid.NewGuid().ToString("N"),
            ownerId = GetLocalOwnerId(),
            boatName = newBoatName,
            motorIndex = boat.MotorIndex,
            radarUnlocked = BoatGpsRouting.HasRadar(boat),
            radarVisible = BoatGpsRouting.IsVisible(boat),
            skinIndex = BoatSkinRouting.GetSkinIndex(boat),
            skinStyleMode = BoatSkinRouting.GetStyleMode(boat),
            stripeSecondarySkinIndex = BoatSkinRouting.GetStripeSecondarySkinIndex(boat),
            controlSkinIndex = BoatControlSkinRouting.GetSkinIndex(boat),
            motorSkinIndex = BoatMotorSkinRouting.GetSkinIndex(boat),
            motorFinishMode = BoatMotorSkinRouting.GetFinishMode(boat),
            radarSkinIndex = BoatRadarSkinRouting.GetSkinIndex(boat),
            steeringWheelFinishMode = BoatControlSkinRouting.GetSteeringWheelFinishMode(boat),
            throttleFinishMode = BoatControlSkinRouting.GetThrottleFinishMode(boat),
            motorMountFinishMode = BoatControlSkinRouting.GetMotorMountFinishMode(boat),
            radarFinishMode = BoatRadarSkinRouting.GetFinishMode(boat),
            motorMountUsesControls = BoatControlSkinRouting.IsMotorMountUsingControls(boat),
            skinMetallic = BoatSkinRouting.IsMetallicFinish(boat),
            fuel = 0.5f,
            radarOffsetX = BoatGpsRouting.GetRadarOffset(boat).x,
            radarOffsetY = BoatGpsRouting.GetRadarOffset(boat).y,
            radarOffsetZ = BoatGpsRouting.GetRadarOffset(boat).z,
            radarYaw = BoatGpsRouting.GetRadarYaw(boat),
            radarScale = BoatGpsRouting.GetRadarScale(boat),
            steeringWheelScale = BoatSteeringWheelScaleRouting.GetScale(boat)
        };

        _save.boats.Add(record);
        _savedBoats[record.id] = boat;

        BoatFuelRouting.SetFuel(boat, 0.5f);

        boat.name = newBoatName;
        UpdateRecordTransform(record, boat);
        _nextBoatName = GetNextCustomBoatName();
        SaveBoats();
    }
}
