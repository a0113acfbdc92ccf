/*
 * Keeps the plugin's extra boats tied to the current game save. A context key is hashed from
 * identity members read by reflection off the server save object, and that key picks a per-save
 * text file in the BepInEx config folder whose records fill the shared _save state. A restore
 * coroutine waits for the server and the boat prefab, spawns one boat per record up to
 * MaximumBoats, and reapplies transform, skins, finishes, radar, scale, health and fuel over many
 * frames before registering each boat in _savedBoats. When the boat spawn point moves by at least
 * one unit, a second coroutine stops boats, marks undriven non-followers as left behind, parks
 * selected followers near the new spawn and writes the save. Switching context saves the old file
 * first, then clears all per-context state before loading the new one.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rebuilds saved boats one record at a time, yielding between steps so that network
        /// spawning, renderer setup and physics can catch up. A boat counts as restored only once
        /// it is stored in _savedBoats; if none could be rebuilt, _restoreStarted is cleared so a
        /// later call can try again.
        /// </summary>
        private IEnumerator RestoreSavedBoats()
        {
            UnityEngine.Object prefabObject = null;
            // Waits up to 600 frames for a running server, a BoatManager and a prefab that is a
            // Boat; the prefab is not looked up until the first two are ready.
            for (int waitFrame = 0; waitFrame < 600; waitFrame++)
            {
                if (!InstanceFinder.IsServerStarted || BoatManager.Instance == null)
                {
                    yield return null;
                    continue;
                }

                prefabObject = (UnityEngine.Object)GetBoatPrefab();
                if (prefabObject is Boat)
                    break;

                yield return null;
            }

            // Without a usable prefab the restore is abandoned and _restoreStarted is reset, so
            // the caller can start it again later.
            if (!(prefabObject is Boat))
            {
                _restoreStarted = false;
                yield break;
            }

            if (_save == null || _save.boats == null || _save.boats.Count == 0)
                yield break;

            // The loop is bounded both by the record count and by MaximumBoats, so records past
            // that cap are never spawned.
            for (int i = 0; i < _save.boats.Count && i < MaximumBoats; i++)
            {
                // The scene is counted again on every pass because each spawn adds to it; boats
                // that were not restored by this loop also count against the cap.
                Boat[] currentBoats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
                if (currentBoats.Length >= MaximumBoats)
                    break;

                BoatSaveRecord record = _save.boats[i];
                // Records already mapped to a live boat are skipped, so running the restore a
                // second time does not duplicate boats.
                if (_savedBoats.ContainsKey(record.id))
                    continue;

                Vector3 savedPosition = new Vector3(record.x, record.y, record.z);
                Quaternion savedRotation = new Quaternion(record.qx, record.qy, record.qz, record.qw);
                Boat boat = null;
                // Up to five spawn attempts with 30 frames after each failure, so a record gives
                // up after about 150 frames of retrying.
                for (int spawnAttempt = 0; spawnAttempt < 5 && boat == null; spawnAttempt++)
                {
                    boat = TrySpawnExtraBoat((Boat)prefabObject, savedPosition, savedRotation);
                    if (boat == null)
                        for (int delay = 0; delay < 30; delay++) yield return null;
                }
                if (boat == null) continue;

                // While the boat is in _restoringCustomBoats it is marked as mid-restore; it is
                // removed from that set on every exit path below that reaches it.
                _restoringCustomBoats.Add(boat);
                // Waits up to 180 frames for the network spawn; a boat that never spawns is
                // destroyed and its record is skipped.
                for (int frame = 0; frame < 180 && !boat.IsSpawned; frame++)
                    yield return null;
                if (!boat.IsSpawned)
                {
                    _restoringCustomBoats.Remove(boat);
                    UnityEngine.Object.Destroy(boat.gameObject);
                    continue;
                }

                // Both the transform and the physics body are placed, and the velocities are
                // cleared, so the body does not pull the boat back or keep drifting from the spawn
                // point.
                boat.transform.SetPositionAndRotation(savedPosition, savedRotation);
                Rigidbody restoredBody = boat.HiddenPhysicsRig;
                if (restoredBody == null)
                    restoredBody = boat.GetComponentInChildren<Rigidbody>();
                if (restoredBody != null)
                {
                    restoredBody.position = savedPosition;
                    restoredBody.rotation = savedRotation;
                    restoredBody.linearVelocity = Vector3.zero;
                    restoredBody.angularVelocity = Vector3.zero;
                    restoredBody.WakeUp();
                }

                // Names use the 1-based record position, so the first record (i = 0) is normalized
                // with index 1; the normalized name is written back into the record as well.
                record.boatName = NormalizeCustomBoatName(record.boatName, i + 1);
                boat.name = record.boatName;
                // If the new boat had been cached as the original boat, that cache and its
                // control-skin restore flags are dropped so that the original is looked up again.
                if (_cachedOriginalBoat == boat)
                {
                    _cachedOriginalBoat = null;
                    _nextOriginalBoatRefresh = 0f;
                    _selectedControlSkinRestored = false;
                    _selectedControlSkinRestoredBoat = null;
                }
                EnsureBoatUnlocked(boat);
                BoatGpsRouting.SetRadarUnlocked(boat, record.radarUnlocked);
                MotorRouting.ApplyMotor(boat, record.motorIndex);
                // A nonzero skinStyleMode wins; otherwise the older skinMetallic flag maps to
                // style 1, or to 0 when false. For example, skinStyleMode 0 with skinMetallic true
                // gives 1.
                byte restoredStyle = record.skinStyleMode != 0
                    ? record.skinStyleMode
                    : (record.skinMetallic ? (byte)1 : (byte)0);
                BoatSkinRouting.SetSavedFinish(boat, restoredStyle);
                BoatSkinRouting.SetSavedStripeSecondarySkin(boat, record.stripeSecondarySkinIndex);
                // Waits up to 120 frames for the skin renderers; after a timeout the skin is still
                // applied.
                for (int materialFrame = 0; materialFrame < 120 && !BoatSkinRouting.AreSkinRenderersReady(boat); materialFrame++)
                    yield return null;
                BoatSkinRouting.ApplySkin(boat, record.skinIndex);
                // The skin is applied, left to settle for 6 frames and then applied again,
                // followed by six more passes 10 frames apart, which keeps the saved finish in
                // place over roughly 60 further frames.
                for (int settleFrame = 0; settleFrame < 6; settleFrame++)
                    yield return null;
                BoatSkinRouting.SetSavedFinish(boat, restoredStyle);
                BoatSkinRouting.SetSavedStripeSecondarySkin(boat, record.stripeSecondarySkinIndex);
                BoatSkinRouting.ApplySkin(boat, record.skinIndex);
                BoatSkinRouting.EnsureSavedFinishMaterialState(boat);
                for (int visualRetry = 0; visualRetry < 6; visualRetry++)
                {
                    for (int retryFrame = 0; retryFrame < 10; retryFrame++)
                        yield return null;
                    BoatSkinRouting.SetSavedFinish(boat, restoredStyle);
                    BoatSkinRouting.SetSavedStripeSecondarySkin(boat, record.stripeSecondarySkinIndex);
                    BoatSkinRouting.ApplySkin(boat, record.skinIndex);
                    BoatSkinRouting.EnsureSavedFinishMaterialState(boat);
                }

                // Special finishes on added skins are rebuilt once more after
                // a short settle, the same way a manual selection does.
                if ((restoredStyle == 6 || restoredStyle == 8) && record.skinIndex > 13)
                {
                    for (int specialFinishSettleFrame = 0; specialFinishSettleFrame < 30; specialFinishSettleFrame++)
                        yield return null;
                    BoatSkinRouting.SetSavedFinish(boat, restoredStyle);
                    BoatSkinRouting.RebuildSavedSpecialFinishLikeManualSelection(boat, record.skinIndex);
                }
                // Motor, radar and control parts follow the same pattern: set the finish with
                // false, apply the skin, then up to eight retries a few frames apart that set
                // false, ensure the skin and set true again.
                BoatMotorSkinRouting.SetFinishMode(boat, record.motorFinishMode, false);
                BoatMotorSkinRouting.ApplySkin(boat, record.motorSkinIndex);
                for (int motorRestoreRetry = 0; motorRestoreRetry < 8; motorRestoreRetry++)
                {
                    for (int motorWait = 0; motorWait < 6; motorWait++) yield return null;
                    // A boat destroyed or despawned during the waits ends the retries for that
                    // part.
                    if (boat == null || !boat.IsSpawned) break;
                    BoatMotorSkinRouting.SetFinishMode(boat, record.motorFinishMode, false);
                    BoatMotorSkinRouting.EnsureDesiredSkin(boat, record.motorSkinIndex);
                    BoatMotorSkinRouting.SetFinishMode(boat, record.motorFinishMode, true);
                }
                BoatRadarSkinRouting.SetFinishMode(boat, record.radarFinishMode, false);
                BoatRadarSkinRouting.ApplySkin(boat, record.radarSkinIndex);
                for (int radarColorRetry = 0; radarColorRetry < 8; radarColorRetry++)
                {
                    for (int radarColorWait = 0; radarColorWait < 6; radarColorWait++) yield return null;
                    if (boat == null || !boat.IsSpawned) break;
                    BoatRadarSkinRouting.SetFinishMode(boat, record.radarFinishMode, false);
                    BoatRadarSkinRouting.EnsureDesiredSkin(boat, record.radarSkinIndex);
                    BoatRadarSkinRouting.SetFinishMode(boat, record.radarFinishMode, true);
                }
                // All three control finish modes and the motor mount mode are set before the
                // control skin is applied, and again on every retry before the skin is ensured.
                BoatControlSkinRouting.SetMotorMountMode(boat, record.motorMountUsesControls, false);
                BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, record.steeringWheelFinishMode, false);
                BoatControlSkinRouting.SetThrottleFinishMode(boat, record.throttleFinishMode, false);
                BoatControlSkinRouting.SetMotorMountFinishMode(boat, record.motorMountFinishMode, false);
                BoatControlSkinRouting.ApplySkin(boat, record.controlSkinIndex);
                for (int controlRestoreRetry = 0; controlRestoreRetry < 8; controlRestoreRetry++)
                {
                    for (int controlWait = 0; controlWait < 8; controlWait++) yield return null;
                    if (boat == null || !boat.IsSpawned) break;
                    BoatControlSkinRouting.SetMotorMountMode(boat, record.motorMountUsesControls, false);
                    BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, record.steeringWheelFinishMode, false);
                    BoatControlSkinRouting.SetThrottleFinishMode(boat, record.throttleFinishMode, false);
                    BoatControlSkinRouting.SetMotorMountFinishMode(boat, record.motorMountFinishMode, false);
                    BoatControlSkinRouting.EnsureDesiredSkin(boat, record.controlSkinIndex);
                    BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, record.steeringWheelFinishMode, true);
                    BoatControlSkinRouting.SetThrottleFinishMode(boat, record.throttleFinishMode, true);
                    BoatControlSkinRouting.SetMotorMountFinishMode(boat, record.motorMountFinishMode, true);
                }
                // The GPS is shown only when the record has the radar both unlocked and visible.
                BoatGpsRouting.SetVisible(boat, record.radarUnlocked && record.radarVisible);
                Vector3 savedRadarOffset = new Vector3(record.radarOffsetX, record.radarOffsetY, record.radarOffsetZ);
                // Each setter reports success; it is retried once per frame for up to 120 frames,
                // and after a timeout the restore simply moves on to the next setting.
                for (int radarFrame = 0; radarFrame < 120 && !BoatGpsRouting.SetRadarOffset(boat, savedRadarOffset); radarFrame++)
                    yield return null;
                for (int radarRotationFrame = 0; radarRotationFrame < 120 && !BoatGpsRouting.SetRadarYaw(boat, record.radarYaw); radarRotationFrame++)
                    yield return null;
                for (int radarScaleFrame = 0; radarScaleFrame < 120 && !BoatGpsRouting.SetRadarScale(boat, record.radarScale); radarScaleFrame++)
                    yield return null;
                for (int steeringScaleFrame = 0; steeringScaleFrame < 120 && !BoatSteeringWheelScaleRouting.SetScale(boat, record.steeringWheelScale); steeringScaleFrame++)
                    yield return null;
                // Never change the controlled boat merely because another
                // boat was restored; only select one when none is driven.
                if (GetLocallyDrivenBoat() == null)
                    BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(boat), boat);
                BoatDamageRouting.SetSavedHealth(boat, record.health);
                BoatFuelRouting.SetFuel(boat, record.fuel);
                // Palette selections are keyed by the record id, the same key that _savedBoats
                // uses.
                ApplyPalette1024ForBoatKey(boat, record.id);
                // A final pass with true on all finish modes runs after health, fuel and palette
                // have been applied, so those later steps do not leave a finish half set.
                BoatMotorSkinRouting.SetFinishMode(boat, record.motorFinishMode, true);
                BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, record.steeringWheelFinishMode, true);
                BoatControlSkinRouting.SetThrottleFinishMode(boat, record.throttleFinishMode, true);
                BoatControlSkinRouting.SetMotorMountFinishMode(boat, record.motorMountFinishMode, true);
                BoatRadarSkinRouting.SetFinishMode(boat, record.radarFinishMode, true);
                BoatSkinRouting.EnsureSavedFinishMaterialState(boat);
                // Registering under the record id is what the skip check at the top of the loop
                // relies on.
                _savedBoats[record.id] = boat;
                _restoringCustomBoats.Remove(boat);
                boat = null;
            }

            // The returned local boat is selected once. Saved extras do not
            // take driving control away from the player.
            SyncDrivenBoatWithManager();

            // If no persisted extra could be rebuilt, allow the restore to
            // run again once state/prefab/context are ready.
            if (_save != null && _save.boats != null && _save.boats.Count > 0 && _savedBoats.Count == 0)
                _restoreStarted = false;
        }

        /// <summary>
        /// Returns "fishnet:" followed by the client id of the local player's owner, so client id 3
        /// gives "fishnet:3"; with no local player or owner it returns "local-host".
        /// </summary>
        private string GetLocalOwnerId()
        {
            if (Player.LocalPlayer != null && Player.LocalPlayer.Owner != null)
                return "fishnet:" + Player.LocalPlayer.Owner.ClientId;
            return "local-host";
        }

        /// <summary>
        /// The first call only records the spawn point. After that, a change with squared distance
        /// under 1 (under one unit) is ignored; for example, a move of (0.5, 0, 0.5) has a squared
        /// length of 0.5 and does nothing. _isIslandTransition blocks further checks until the
        /// coroutine clears it.
        /// </summary>
        private void UpdateIslandAnchor()
        {
            if (!InstanceFinder.IsServerStarted || BoatManager.Instance == null || _isIslandTransition)
                return;

            Vector3 spawnPosition = SpawnManager.BoatSpawnPos;
            if (!_hasRuntimeSpawnAnchor)
            {
                _runtimeSpawnAnchor = spawnPosition;
                _hasRuntimeSpawnAnchor = true;
                return;
            }

            if ((spawnPosition - _runtimeSpawnAnchor).sqrMagnitude < 1f)
                return;

            _runtimeSpawnAnchor = spawnPosition;
            _isIslandTransition = true;
            StartCoroutine(HandleBoatsForIslandChange());
        }

        /// <summary>
        /// Runs once per detected spawn move. It first zeroes input on every boat, then handles
        /// saved boats one physics step apart, then moves followers, and finally saves and clears
        /// _isIslandTransition.
        /// </summary>
        private IEnumerator HandleBoatsForIslandChange()
        {
            // Neutralize input on every boat before moving rigidbodies.
            StopAllBoatInput();
            // One physics step passes after input is zeroed and before any body is stopped or
            // moved.
            yield return new WaitForFixedUpdate();

            Boat[] selectedFollowers = BoatFollowRouting.GetSelectedFollowers();

            // Record and stop boats other than selected followers. Only the
            // selected follower set is carried; all other non-driven boats
            // are intentionally left. A copy is walked, because the map may change during the
            // waits below.
            foreach (KeyValuePair<string, Boat> pair in new List<KeyValuePair<string, Boat>>(_savedBoats))
            {
                Boat boat = pair.Value;
                if (boat == null)
                    continue;

                // A saved boat with no matching record is still stopped, but nothing is written
                // for it.
                BoatSaveRecord record = _save.boats.Find(item => item.id == pair.Key);
                if (BoatFollowRouting.IsSelectedFollower(boat))
                {
                    if (record != null)
                        record.leftBehind = false;
                    continue;
                }

                // Driven boats are neither stopped nor marked; they move with their driver.
                if (boat.Driver != null)
                    continue;

                if (record != null)
                {
                    record.leftBehind = true;
                    UpdateRecordTransform(record, boat);
                }
                // Each stopped boat is followed by one physics step, so this loop takes at least
                // one step per boat it stops.
                StopBoatInputAndMotion(boat, true);
                yield return new WaitForFixedUpdate();
            }

            // Read again because the follower set can change during the waits above.
            selectedFollowers = BoatFollowRouting.GetSelectedFollowers();
            for (int followerIndex = 0; followerIndex < selectedFollowers.Length; followerIndex++)
            {
                Boat selectedFollower = selectedFollowers[followerIndex];
                if (selectedFollower == null ||
                    !selectedFollower.IsSpawned ||
                    selectedFollower.Driver != null)
                {
                    continue;
                }

                Rigidbody followerBody = selectedFollower.HiddenPhysicsRig;
                if (followerBody == null)
                    followerBody = selectedFollower.GetComponentInChildren<Rigidbody>();

                // Stage this selected boat near the spawn with only a short
                // parking-berth offset.
                float side = followerIndex % 2 == 0 ? -1f : 1f;
                // Followers alternate left and right and advance one row every two boats. Index 0
                // gives side -1, row 1, offset x -6, z -9; index 1 gives x +6, z -9; index 2 gives
                // side -1, row 2, offset x -8, z -12.
                float row = 1f + followerIndex / 2;
                Vector3 carryPosition = SpawnManager.BoatSpawnPos +
                    Vector3.right * side * (4f + row * 2f) -
                    Vector3.forward * (6f + row * 3f);
                // Only position is changed; rotation is kept. The body is woken so that physics
                // resumes from the new spot.
                selectedFollower.transform.position = carryPosition;
                if (followerBody != null)
                {
                    followerBody.position = carryPosition;
                    followerBody.linearVelocity = Vector3.zero;
                    followerBody.angularVelocity = Vector3.zero;
                    followerBody.WakeUp();
                }

                // Finds the save key by a linear search over the map, because the map is keyed by
                // id rather than by boat.
                foreach (KeyValuePair<string, Boat> pair in _savedBoats)
                {
                    if (pair.Value != selectedFollower)
                        continue;

                    BoatSaveRecord record = _save.boats.Find(item => item.id == pair.Key);
                    if (record == null)
                        break;

                    record.leftBehind = false;
                    UpdateRecordTransform(record, selectedFollower);
                    break;
                }
            }

            // The file is written before the flag is cleared, so a new transition cannot start
            // while this one is still unsaved.
            SaveBoats();

            _isIslandTransition = false;
            Logger.LogInfo("Island transition complete; selected Follow boats carried forward.");
        }

        /// <summary>
        /// Covers every Boat in the scene, saved or not, and only zeroes input without stopping
        /// motion.
        /// </summary>
        private static void StopAllBoatInput()
        {
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            for (int index = 0; index < boats.Length; index++)
                StopBoatInputAndMotion(boats[index], false);
        }

        /// <summary>
        /// With stopMotion false, a boat with Cruise enabled keeps its cruise (the persistent
        /// cruise is updated and its input is left alone), while any other boat gets zero input.
        /// With stopMotion true, input is always zeroed and every child rigidbody is stilled and
        /// put to sleep.
        /// </summary>
        internal static void StopBoatInputAndMotion(Boat boat, bool stopMotion)
        {
            if (boat == null)
                return;

            // Normal Cruise should not fight the boat handler's throttle safety.
            if (!stopMotion && BoatCruiseRouting.EnabledFor(boat))
            {
                BoatCruiseRouting.UpdatePersistentCruise();
                return;
            }

            boat.ServerSetInput(Unity.Mathematics.half.zero, Unity.Mathematics.half.zero);

            if (!stopMotion)
                return;

            Rigidbody[] bodies = boat.GetComponentsInChildren<Rigidbody>();
            for (int index = 0; index < bodies.Length; index++)
            {
                bodies[index].linearVelocity = Vector3.zero;
                bodies[index].angularVelocity = Vector3.zero;
                bodies[index].Sleep();
            }
        }

        /// <summary>
        /// Returns false when no save key can be found. Returns true without reloading when the
        /// key, path and loaded save all match; otherwise it swaps to the new context and loads it.
        /// </summary>
        private bool EnsurePerGameSaveContext()
        {
            string contextKey;
            if (!TryGetGameSaveContextKey(out contextKey) || string.IsNullOrEmpty(contextKey))
                return false;

            // The file name holds the hashed key, for example Syrolor.Boats. followed by 16 hex
            // digits and .boats.txt, so each game save gets its own file.
            string desiredPath = Path.Combine(Paths.ConfigPath, "Syrolor.Boats." + contextKey + ".boats.txt");
            if (string.Equals(_saveContextKey, contextKey, StringComparison.Ordinal) &&
                string.Equals(_savePath, desiredPath, StringComparison.Ordinal) &&
                _save != null)
            {
                return true;
            }

            // If the context changes, write the finished state under its old
            // hashed name before loading the replacement context.
            if (!string.IsNullOrEmpty(_saveContextKey) && !string.IsNullOrEmpty(_savePath) && _save != null)
            {
                SaveBoats();
                SavePalette1024(true);
            }

            // Everything from here to the load is per-context state; all of it is reset so that
            // nothing from the previous save can leak into the new one.
            _saveContextKey = contextKey;
            _savePath = desiredPath;
            _palette1024SavePath = _savePath + ".palette1024.txt";
            _palette1024Selections.Clear();
            _palette1024Dirty = false;
            _savedBoats.Clear();
            _restoringCustomBoats.Clear();
            BoatGpsRouting.ClearAllExplicitRadarOwnership();
            _save = new BoatSaveFile();
            _nextBoatName = "Custom Boat 1";
            _restoreStarted = false;
            _selectedMotorRestored = false;
            _selectedSkinRestored = false;
            _selectedControlSkinRestored = false;
            _selectedControlSkinRestoredBoat = null;
            _selectedMotorMountRestored = false;
            _selectedMotorMountRestoredBoat = null;
            BoatMotorSkinRouting.ClearAllRuntime();
            // Coroutines started for the previous context are stopped so that they do not apply
            // its data to the new one.
            if (_selectedControlSkinRestoreRoutine != null)
            {
                StopCoroutine(_selectedControlSkinRestoreRoutine);
                _selectedControlSkinRestoreRoutine = null;
            }
            if (_originalMaterialFinishRestoreRoutine != null)
            {
                StopCoroutine(_originalMaterialFinishRestoreRoutine);
                _originalMaterialFinishRestoreRoutine = null;
            }
            _selectedRadarPositionRestored = false;
            _originalHealthRestored = false;
            _originalCooknessRestored = false;
            _activeBoat = null;
            LoadBoatSave();
            LoadPalette1024();
            // The selected original boat may already be live. Load the new
            // context and reapply that live boat's saved color/style/material
            // data right away.
            if (_originalMaterialFinishRestoreRoutine != null)
            {
                StopCoroutine(_originalMaterialFinishRestoreRoutine);
                _originalMaterialFinishRestoreRoutine = null;
            }
            // The original-boat finish restore starts only when a server is running and a
            // BoatManager exists.
            if (BoatManager.Instance != null && InstanceFinder.IsServerStarted)
                _originalMaterialFinishRestoreRoutine = StartCoroutine(RestoreOriginalMaterialFinishesAfterMapLoad());
            if (_save.boats != null)
                _nextBoatName = GetNextCustomBoatName();

            Logger.LogInfo("Loaded boat data for map/save " + contextKey + " from " + _savePath);
            return true;
        }

        /// <summary>
        /// Reads the static CurServerSave property through Harmony's AccessTools and builds a key
        /// from identity members of that object. The full type name is included before hashing, so
        /// identical values on different save types give different keys.
        /// </summary>
        private static bool TryGetGameSaveContextKey(out string contextKey)
        {
            contextKey = null;
            PropertyInfo current = AccessTools.Property(typeof(SaveManager), "CurServerSave");
            object save = current == null ? null : current.GetValue(null, null);
            if (save == null)
                return false;

            Type type = save.GetType();
            // Names are tried in order. Each value found is added, and the search stops at the
            // first found name containing guid, seed, path or file or ending in id. For example, a
            // save with only SaveName "A" and Name "B" yields both parts, while a WorldSeed is
            // found before SaveName and stops the search at once.
            string[] names = new string[]
            {
                "SaveGuid", "SaveGUID", "SaveId", "SaveID", "WorldGuid", "WorldGUID", "WorldId", "WorldID",
                "MapGuid", "MapGUID", "MapId", "MapID", "WorldSeed", "MapSeed", "Seed", "SaveName",
                "FileName", "SavePath", "SlotId", "SlotID", "SaveSlot", "Slot", "Guid", "GUID", "Id", "ID", "Name"
            };
            List<string> identityParts = new List<string>();
            for (int i = 0; i < names.Length; i++)
            {
                string value;
                if (TryReadStableSaveMember(save, type, names[i], out value))
                {
                    identityParts.Add(names[i] + "=" + value);
                    string lower = names[i].ToLowerInvariant();
                    if (lower.Contains("guid") || lower.Contains("seed") || lower.Contains("path") || lower.Contains("file") || lower.EndsWith("id"))
                        break;
                }
            }

            // The fallback takes every instance field and property whose name looks like an
            // identity, skipping indexers and getters that throw.
            if (identityParts.Count == 0)
            {
                // Game builds can rename the persistent save object members.
                // Include all clear save/world/map/slot identity fields.
                List<string> discovered = new List<string>();
                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (!LooksLikeSaveIdentityName(fields[i].Name))
                        continue;
                    string value;
                    if (TryFormatStableIdentityValue(fields[i].GetValue(save), out value))
                        discovered.Add(fields[i].Name + "=" + value);
                }
                PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                for (int i = 0; i < properties.Length; i++)
                {
                    PropertyInfo property = properties[i];
                    if (property.GetIndexParameters().Length != 0 || !property.CanRead)
                        continue;
                    if (!LooksLikeSaveIdentityName(property.Name))
                        continue;
                    try
                    {
                        string value;
                        if (TryFormatStableIdentityValue(property.GetValue(save, null), out value))
                            discovered.Add(property.Name + "=" + value);
                    }
                    catch
                    {
                    }
                }

                // Sorting makes the key independent of reflection order; only the first 12 sorted
                // entries are kept.
                discovered.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < discovered.Count && i < 12; i++)
                    identityParts.Add(discovered[i]);
            }

            if (identityParts.Count == 0)
                return false;

            string material = type.FullName + "|" + string.Join("|", identityParts.ToArray());
            contextKey = ComputeStableContextHash(material);
            return !string.IsNullOrEmpty(contextKey);
        }

        /// <summary>
        /// A field is tried first, then a property of the same name, so a field with an unusable
        /// value still lets the property supply one. Exceptions from reading count as no value.
        /// </summary>
        private static bool TryReadStableSaveMember(object save, Type saveType, string name, out string value)
        {
            value = null;
            FieldInfo field = saveType.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null)
            {
                try
                {
                    if (TryFormatStableIdentityValue(field.GetValue(save), out value))
                        return true;
                }
                catch
                {
                }
            }

            PropertyInfo property = saveType.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
            {
                try
                {
                    if (TryFormatStableIdentityValue(property.GetValue(save, null), out value))
                        return true;
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Only three kinds of value are accepted: trimmed non-blank strings (" Slot 1 " gives
        /// "Slot 1"), non-empty Guids as 32 hex digits without hyphens, and enums or integral
        /// numbers in invariant culture. Floats, bools and every other type are rejected.
        /// </summary>
        private static bool TryFormatStableIdentityValue(object raw, out string value)
        {
            value = null;
            if (raw == null)
                return false;

            Type type = raw.GetType();
            string text = raw as string;
            if (text != null)
            {
                if (string.IsNullOrWhiteSpace(text))
                    return false;
                value = text.Trim();
                return true;
            }

            if (raw is Guid)
            {
                Guid guid = (Guid)raw;
                value = guid.ToString("N");
                return guid != Guid.Empty;
            }

            // Enums and integer-like identities are stable.
            if (type.IsEnum || raw is byte || raw is sbyte || raw is short || raw is ushort ||
                raw is int || raw is uint || raw is long || raw is ulong)
            {
                value = Convert.ToString(raw, CultureInfo.InvariantCulture);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the exact name "name", any name ending in "id", and any name containing save,
        /// world, map, seed, slot, guid, file or path. For example, "worldName" matches but
        /// "displayName" does not.
        /// </summary>
        private static bool LooksLikeSaveIdentityName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            string lower = name.ToLowerInvariant();
            if (lower == "name")
                return true;
            bool identityWord = lower.Contains("save") || lower.Contains("world") || lower.Contains("map") ||
                                lower.Contains("seed") || lower.Contains("slot") || lower.Contains("guid") ||
                                lower.Contains("file") || lower.Contains("path") || lower == "id" || lower.EndsWith("id");
            return identityWord;
        }

        /// <summary>
        /// Null or empty input returns null, which the caller treats as failure.
        /// </summary>
        private static string ComputeStableContextHash(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            unchecked
            {
                // FNV-1a gives the same hash in every process, unlike
                // string.GetHashCode.
                ulong hash = 14695981039346656037UL;
                // The UTF-8 bytes are each XORed into the hash and then multiplied; unchecked lets
                // the multiply wrap modulo 2^64.
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                for (int i = 0; i < bytes.Length; i++)
                {
                    hash ^= bytes[i];
                    hash *= 1099511628211UL;
                }
                // Formatted as 16 lowercase hex digits with leading zeros, so the key length stays
                // fixed.
                return hash.ToString("x16", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A missing file keeps the current _save. After loading, names are normalized by 1-based
        /// position and the next name is computed. If any exception occurs, it falls back to an
        /// empty save and the default name, and in that case the Cruise persistence is not
        /// configured.
        /// </summary>
        private void LoadBoatSave()
        {
            try
            {
                if (File.Exists(_savePath))
                {
                    _save = DeserializeSave(File.ReadAllLines(_savePath));
                    Logger.LogInfo("Loaded " + (_save.boats == null ? 0 : _save.boats.Count) + " custom boat record(s) for " + _saveContextKey +
                        " from " + _savePath);
                }
                else
                {
                    Logger.LogInfo("Boat save file does not exist yet; it will be created at " + _savePath);
                }

                if (_save.boats == null)
                    _save.boats = new List<BoatSaveRecord>();
                for (int i = 0; i < _save.boats.Count; i++)
                    _save.boats[i].boatName = NormalizeCustomBoatName(_save.boats[i].boatName, i + 1);
                _nextBoatName = GetNextCustomBoatName();
                // Load whichever Cruise power was saved with this boat-save
                // file; a file without a saved power resets it to 1.0x.
                BoatCruiseRouting.ConfigurePersistence(_save.hasCruisePower ? _save.cruisePower : 1f,
                    RememberCruisePower);
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not load boat save: " + exception);
                _save = new BoatSaveFile();
                _nextBoatName = "Custom Boat 1";
            }
        }
    }
}
