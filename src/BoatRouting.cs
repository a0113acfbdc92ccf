/*
 * Helpers for choosing, resetting and re-motoring boats. BoatRouting picks a boat for a player in
 * priority order: a context boat close to the player, then the nearest boat hit by a forward ray,
 * then the nearest boat anywhere. It also releases other boats the player is driving.
 * BoatCommandRouting moves a boat to the spawn pose and keeps re-applying that pose for a few
 * frames, which relies on UpdatePendingResets being called every frame. MotorRouting converts
 * motor indices to request bytes and back, and reads the purchased motor tier from the save
 * through reflection. It also cycles motors and writes the chosen one into the boat's motor sync
 * field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using FishNet.Object;
using HarmonyLib;

namespace Syrolor.Boats;

internal static class BoatRouting
{
    /// <summary>
    /// Every boat except selectedBoat that has this player as driver is stopped and loses its
    /// driver; passing a null selectedBoat releases all of them.
    /// </summary>
    internal static void ReleaseOtherBoat(Player player, Boat selectedBoat)
    {
        if (player == null) return;
        Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
        for (int i = 0; i < boats.Length; i++)
        {
            Boat other = boats[i];
            if (other == null || other == selectedBoat || other.Driver != player) continue;
            Plugin.StopBoatInputAndMotion(other, false);
            other.TrySetDriver(null);
        }
    }

    /// <summary>
    /// Returns null only when the player has no transform or no boat is both spawned and unlocked.
    /// </summary>
    internal static Boat FindBestBoat(Player player)
    {
        if (player == null || player.Transform == null) return null;

        Boat context = BoatClosestPhysicsRouting.GetContextBoatNearPlayer(player, 3f);
        // A context boat that is not spawned or not unlocked falls through to the raycast.
        if (context != null && context.IsSpawned && context.BoatUnlocked) return context;

        Transform t = player.Transform;
        Vector3 origin = t.position + Vector3.up;
        // The ray starts one unit above the player's position and reaches 15 units forward; the
        // mask excludes layer 2, Unity's built-in Ignore Raycast layer, and trigger colliders are
        // included.
        RaycastHit[] hits = Physics.RaycastAll(origin, t.forward, 15f, ~(1 << 2), QueryTriggerInteraction.Collide);
        // RaycastAll returns hits in no set order, so they are sorted so that the closest boat
        // along the ray wins.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        for (int i = 0; i < hits.Length; i++)
        {
            if (hits[i].collider == null || BoatHitboxRouting.IsCollisionProxy(hits[i].collider.transform)) continue;
            // GetComponentInParent also finds a Boat on the collider's own object, so hull
            // colliders and child part colliders both map to their boat.
            Boat boat = hits[i].collider.GetComponentInParent<Boat>();
            if (boat != null && boat.IsSpawned && boat.BoatUnlocked) return boat;
        }
        // This last fallback has no range limit; comparing squared distances gives the same order
        // as real distances without a square root.
        Boat nearest = null;
        float best = float.MaxValue;
        Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
        Vector3 p = t.position;
        for (int i = 0; i < boats.Length; i++)
        {
            Boat b = boats[i];
            if (b == null || !b.IsSpawned || !b.BoatUnlocked) continue;
            float d = (b.transform.position - p).sqrMagnitude;
            if (d < best) { best = d; nearest = b; }
        }
        return nearest;
    }
}

internal static class BoatCommandRouting
{
    /// <summary>
    /// The value does not clash with the motor request bytes: IsMotorRequest(239) is false, because
    /// 239 is neither 236–238 nor at least 240.
    /// </summary>
    internal const byte ResetSignal = 239;
    /// <summary>
    /// Only one reset is tracked at a time, so a new reset replaces any boat still pending.
    /// </summary>
    private static Boat _pendingBoat;
    private static int _resetUntilFrame;

    internal static bool ResetToDefaultSpawn(Boat boat)
    {
        if (boat == null) return false;
        Plugin.StopBoatInputAndMotion(boat, true);
        _pendingBoat = boat;
        // With a reset at frame 100, UpdatePendingResets re-applies the pose through frame 106 and
        // clears the pending boat at frame 107.
        _resetUntilFrame = Time.frameCount + 6;
        ApplyResetPose(boat);
        BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(boat), boat);
        return true;
    }

    internal static void UpdatePendingResets()
    {
        // Once the window has passed the pending boat is cleared, so later calls do nothing until
        // the next reset.
        if (_pendingBoat == null || Time.frameCount > _resetUntilFrame) { _pendingBoat = null; return; }
        ApplyResetPose(_pendingBoat);
    }

    private static void ApplyResetPose(Boat boat)
    {
        Vector3 pos = SpawnManager.BoatSpawnPos;
        Quaternion rot = SpawnManager.BoatSpawnRot;
        // Both the transform and the rigidbody get the pose, and the velocities are zeroed, so the
        // body does not carry earlier momentum away from the spawn point.
        boat.transform.SetPositionAndRotation(pos, rot);
        Rigidbody body = boat.HiddenPhysicsRig;
        if (body != null)
        {
            body.position = pos;
            body.rotation = rot;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.WakeUp();
        }
    }
}

internal static class MotorRouting
{
    /// <summary>
    /// Request bytes and motor indices are separate encodings. Regular index i maps to 240+i (for
    /// example 2 becomes 242). The special indices 255, 254 and 253 map to 238, 237 and 236.
    /// </summary>
    internal const byte NoMotorRequest = 238;
    internal const byte SuperBigMotorRequest = 237;
    internal const byte DualSuperBigMotorRequest = 236;
    internal const byte RequestBase = 240;
    internal const byte NoMotorIndex = 255;
    internal const byte SuperBigMotorIndex = 254;
    internal const byte DualSuperBigMotorIndex = 253;
    /// <summary>
    /// Stays at its last value, starting at 0, whenever the save or its MotorIndex field cannot be
    /// read.
    /// </summary>
    internal static byte PurchasedMaximum { get; private set; }
    private static readonly FieldInfo MotorIndexField = AccessTools.Field(typeof(Boat), "_motorIndex");
    private static readonly MethodInfo MotorChangeMethod = AccessTools.Method(typeof(Boat), "OnMotorChange");
    private static readonly FieldInfo CurrentMotorField = AccessTools.Field(typeof(Boat), "_curMotor");
    private static readonly FieldInfo MotorsField = AccessTools.Field(typeof(Boat), "_motors");

    /// <summary>
    /// Both ObservePurchasedMotor overloads ignore their argument and only re-read the save.
    /// </summary>
    internal static void ObservePurchasedMotor(Boat boat) => RefreshPurchasedMaximumFromSave();

    private static void RefreshPurchasedMaximumFromSave()
    {
        // CurServerSave is read as a static property; an int MotorIndex is clamped to 0–2, and any
        // type other than byte or int leaves PurchasedMaximum unchanged.
        PropertyInfo currentSaveProperty = AccessTools.Property(typeof(SaveManager), "CurServerSave");
        object saveData = currentSaveProperty != null ? currentSaveProperty.GetValue(null, null) : null;
        if (saveData == null) return;
        FieldInfo field = saveData.GetType().GetField("MotorIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        object value = field != null ? field.GetValue(saveData) : null;
        byte purchased;
        if (value is byte) purchased = (byte)value;
        else if (value is int) purchased = (byte)Mathf.Clamp((int)value, 0, 2);
        else return;
        PurchasedMaximum = (byte)Mathf.Clamp(purchased, 0, 2);
    }
    internal static void ObservePurchasedMotor(byte motorIndex) => RefreshPurchasedMaximumFromSave();

    internal static bool IsMotorUnlocked(byte motorIndex)
    {
        RefreshPurchasedMaximumFromSave();
        // The special motors need purchased tier 2. Regular ones need index at most the tier: with
        // tier 1, index 1 is unlocked, while 2 and 254 are locked.
        if (motorIndex == NoMotorIndex || motorIndex == SuperBigMotorIndex || motorIndex == DualSuperBigMotorIndex)
            return PurchasedMaximum >= 2;
        return motorIndex <= PurchasedMaximum;
    }

    internal static bool IsMotorRequest(byte value)
    {
        return value == NoMotorRequest || value == SuperBigMotorRequest ||
               value == DualSuperBigMotorRequest || value >= RequestBase;
    }

    internal static byte EncodeMotorRequest(byte motorIndex)
    {
        if (motorIndex == DualSuperBigMotorIndex) return DualSuperBigMotorRequest;
        if (motorIndex == SuperBigMotorIndex) return SuperBigMotorRequest;
        if (motorIndex == NoMotorIndex) return NoMotorRequest;
        return (byte)(RequestBase + motorIndex);
    }

    internal static byte DecodeMotorRequest(byte value)
    {
        if (value == DualSuperBigMotorRequest) return DualSuperBigMotorIndex;
        if (value == SuperBigMotorRequest) return SuperBigMotorIndex;
        if (value == NoMotorRequest) return NoMotorIndex;
        return (byte)(value - RequestBase);
    }

    internal static bool HasNoMotor(Boat boat) => boat != null && boat.MotorIndex == NoMotorIndex;
    internal static bool HasSuperBigMotor(Boat boat) => boat != null && boat.MotorIndex == SuperBigMotorIndex;
    internal static bool HasDualSuperBigMotors(Boat boat) => boat != null && boat.MotorIndex == DualSuperBigMotorIndex;
    internal static float GetFuelUseMultiplier(Boat boat)
    {
        // Fuel use grows with the motor tier. Having no motor means no fuel use, and both super
        // big variants use the full rate.
        if (boat == null || HasNoMotor(boat)) return 0f;
        if (HasSuperBigMotor(boat) || HasDualSuperBigMotors(boat)) return 1f;
        switch (boat.MotorIndex)
        {
            case 0: return 0.5f;
            case 1: return 0.75f;
            case 2: return 1f;
            default: return 1f;
        }
    }

    internal static string GetDisplayName(Boat boat)
    {
        if (boat == null || HasNoMotor(boat)) return "No Motor";
        if (HasSuperBigMotor(boat)) return "Super Big Motor";
        if (HasDualSuperBigMotors(boat)) return "Dual Super Big Motors";
        // Any regular index other than 0 or 1 is shown as Dual Motors.
        return boat.MotorIndex == 0 ? "Default Motor" : boat.MotorIndex == 1 ? "Big Motor" : "Dual Motors";
    }
    internal static float GetSelectedMotorMass(Boat boat)
    {
        if (boat == null || HasNoMotor(boat)) return 0f;
        if (HasSuperBigMotor(boat) || HasDualSuperBigMotors(boat))
        {
            // A super big motor's mass is taken from motor slot 1's rigidbodies, and doubled for
            // the dual variant.
            GameObject bigMotor = GetMotorObject(boat, 1);
            float oneBigMotor = GetObjectRigidbodyMass(bigMotor, boat.HiddenPhysicsRig);
            return HasDualSuperBigMotors(boat) ? oneBigMotor * 2f : oneBigMotor;
        }
        GameObject current = GetCurrentMotorObject(boat);
        // When _curMotor holds nothing usable, the slot at the boat's motor index is used instead.
        if (current == null) current = GetMotorObject(boat, boat.MotorIndex);
        return GetObjectRigidbodyMass(current, boat.HiddenPhysicsRig);
    }

    internal static GameObject GetCurrentMotorObject(Boat boat)
    {
        if (boat == null) return null;
        // The field may hold either a GameObject or a Component, so both are unwrapped to a
        // GameObject.
        object value = CurrentMotorField?.GetValue(boat);
        GameObject objectValue = value as GameObject;
        if (objectValue != null) return objectValue;
        Component component = value as Component;
        return component != null ? component.gameObject : null;
    }

    internal static GameObject GetMotorObject(Boat boat, int motorIndex)
    {
        if (boat == null || motorIndex < 0) return null;
        object motors = MotorsField?.GetValue(boat);
        if (motors == null) return null;
        PropertyInfo item = motors.GetType().GetProperty("Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (item == null) return null;
        object value;
        // The indexer is called by reflection; an out-of-range index throws, and that is turned
        // into null.
        try { value = item.GetValue(motors, new object[] { motorIndex }); }
        catch { return null; }
        GameObject objectValue = value as GameObject;
        if (objectValue != null) return objectValue;
        Component component = value as Component;
        return component != null ? component.gameObject : null;
    }

    private static float GetObjectRigidbodyMass(GameObject root, Rigidbody boatBody)
    {
        if (root == null) return 0f;
        Rigidbody[] bodies;
        // Inactive children are included. The boat's own rigidbody is skipped, so a motor nested
        // under the hull does not add the hull's mass.
        try { bodies = root.GetComponentsInChildren<Rigidbody>(true); }
        catch { bodies = null; }
        if (bodies == null || bodies.Length == 0) return 0f;
        float mass = 0f;
        HashSet<Rigidbody> counted = new HashSet<Rigidbody>();
        for (int i = 0; i < bodies.Length; i++)
        {
            Rigidbody body = bodies[i];
            if (body == null || body == boatBody || !counted.Add(body)) continue;
            // Negative masses count as zero, and the set keeps any body from being added twice.
            mass += Mathf.Max(0f, body.mass);
        }
        return mass;
    }

    internal static bool TryGetCycledMotor(Boat boat, int direction, out byte motorIndex)
    {
        motorIndex = 0;
        if (boat == null) return false;
        RefreshPurchasedMaximumFromSave();

        int max = PurchasedMaximum;
        if (max < 1) return false;

        int next;
        if (max < 2)
        {
            // Before Super Big is bought, keep the two-item cycle: Default <-> available upgrades.
            int current = boat.MotorIndex <= max ? boat.MotorIndex : max;
            next = current + direction;
            if (next < 0) next = max;
            else if (next > max) next = 0;
        }
        else
        {
            // At tier 2 the forward ring is 0 → 1 → 2 → 254 → 253 → 255 → 0, and the backward
            // direction walks the same ring in reverse.
            if (HasNoMotor(boat)) next = direction > 0 ? 0 : DualSuperBigMotorIndex;
            else if (HasSuperBigMotor(boat)) next = direction > 0 ? DualSuperBigMotorIndex : max;
            else if (HasDualSuperBigMotors(boat)) next = direction > 0 ? NoMotorIndex : SuperBigMotorIndex;
            else
            {
                next = boat.MotorIndex + direction;
                if (next < 0) next = NoMotorIndex;
                else if (next > max) next = SuperBigMotorIndex;
            }
        }

        motorIndex = (byte)next;
        // motorIndex is still set when this returns false, which happens when the target equals
        // the current motor or is locked.
        return motorIndex != boat.MotorIndex && IsMotorUnlocked(motorIndex);
    }

    internal static bool ApplyMotor(Boat boat, byte motorIndex)
    {
        if (boat == null) return false;
        RefreshPurchasedMaximumFromSave();
        if (!IsMotorUnlocked(motorIndex)) return false;
        BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(boat), boat);
        byte old = boat.MotorIndex;
        object motorIndexSyncVar = MotorIndexField?.GetValue(boat);
        // _motorIndex holds a sync-variable object, and its Value property is written by
        // reflection; if that property is missing or setting it throws, the call reports failure.
        PropertyInfo valueProperty = motorIndexSyncVar?.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (valueProperty == null) return false;
        try { valueProperty.SetValue(motorIndexSyncVar, motorIndex, null); }
        catch { return false; }
        if (old != motorIndex && MotorChangeMethod != null)
        {
            // OnMotorChange gets the old index, the new index and true. Its exceptions are
            // swallowed, so ApplyMotor still returns true after the value was written.
            try { MotorChangeMethod.Invoke(boat, new object[] { old, motorIndex, true }); }
            catch { }
        }
        return true;
    }
}
