/*
 * Keeps a set of unattended boats, keyed by name or by instance ID when unnamed, and on a server
 * each Update pushes their rigidbodies toward staggered slots behind a leader boat. ToggleFollower
 * adds or removes an entry, and selecting also calls BoatCruiseRouting.DisableForBoat on that
 * boat. ResolveFollowers runs before reads and rebinds entries whose boat is gone or inactive to a
 * spawned, active boat with the same name. FollowerBodies caches each follower's rigidbody between
 * frames, and both dictionaries are cleared together for a boat.
 */
using System;
using System.Collections.Generic;
using FishNet;
using UnityEngine;

namespace Syrolor.Boats;

internal static class BoatFollowRouting
{
    /// <summary>
    /// Key is the boat name, or its instance ID string when the name is blank; a value can be null
    /// after ResolveFollowers finds no replacement, so readers filter nulls.
    /// </summary>
    private static readonly Dictionary<string, Boat> Followers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Rigidbody cache filled lazily in Update; a cached body that reads as null is looked up
    /// again.
    /// </summary>
    private static readonly Dictionary<Boat, Rigidbody> FollowerBodies = new();

    internal static bool IsSelectedFollower(Boat boat)
    {
        if (boat == null)
            return false;
        // The value check catches unnamed boats keyed by instance ID, whose blank name cannot
        // match a key; the name check catches a different boat instance carrying a selected name.
        return Followers.ContainsValue(boat) ||
               !string.IsNullOrWhiteSpace(boat.name) && Followers.ContainsKey(boat.name);
    }

    internal static Boat[] GetSelectedFollowers()
    {
        ResolveFollowers();
        var result = new List<Boat>();
        foreach (var kvp in Followers)
        {
            var boat = kvp.Value;
            // Entries that stayed null after resolving, or whose boat is despawned or inactive,
            // are left out, so the array can be shorter than Followers.Count.
            if (boat != null && boat.IsSpawned && boat.gameObject != null && boat.gameObject.activeInHierarchy)
                result.Add(boat);
        }
        return result.ToArray();
    }

    internal static void ToggleFollower(Boat boat, BepInEx.Logging.ManualLogSource logger)
    {
        if (boat == null)
        {
            logger?.LogWarning("Follow selection: stand on or next to the boat you want to select.");
            return;
        }

        // A boat with a driver cannot be selected or deselected here.
        if (boat.Driver != null)
        {
            logger?.LogWarning("Follow selection: the follower boat must be unattended.");
            return;
        }

        var name = string.IsNullOrWhiteSpace(boat.name)
            ? boat.GetInstanceID().ToString(System.Globalization.CultureInfo.InvariantCulture)
            : boat.name;

        // Removal uses the same value-or-name test as IsSelectedFollower, so a respawned boat with
        // a selected name deselects that entry.
        if (IsSelectedFollower(boat))
        {
            string removeKey = null;
            foreach (var kvp in Followers)
            {
                if (kvp.Value == boat || string.Equals(kvp.Key, name, StringComparison.Ordinal))
                {
                    removeKey = kvp.Key;
                    break;
                }
            }
            if (removeKey != null)
                Followers.Remove(removeKey);
            FollowerBodies.Remove(boat);
            logger?.LogInfo($"Follow boat deselected: {boat.name}.");
            return;
        }

        // Assigning by key replaces any earlier boat stored under the same name instead of adding
        // a second entry.
        Followers[name] = boat;
        BoatCruiseRouting.DisableForBoat(boat);
        logger?.LogInfo($"Follow boat selected: {boat.name}. Total followers: {Followers.Count}.");
    }

    internal static void ClearForBoat(Boat boat)
    {
        if (boat == null)
            return;

        string key = null;
        foreach (var kvp in Followers)
        {
            // Matching on boat.name means a nameless boat is found only by its stored value.
            if (kvp.Value == boat || string.Equals(kvp.Key, boat.name, StringComparison.Ordinal))
            {
                key = kvp.Key;
                break;
            }
        }

        if (key != null)
            Followers.Remove(key);
        FollowerBodies.Remove(boat);
    }

    private static void ResolveFollowers()
    {
        // The stale scan and scene search are skipped when every follower is still live, so the
        // FindObjectsByType call only happens after a boat disappears.
        if (Followers.Count == 0)
            return;

        var anyStale = false;
        foreach (var kvp in Followers)
        {
            var b = kvp.Value;
            if (b == null || !b.IsSpawned || b.gameObject == null || !b.gameObject.activeInHierarchy)
            {
                anyStale = true;
                break;
            }
        }

        if (!anyStale)
            return;

        var boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
        // Keys are copied first because the loop assigns into Followers while walking them.
        var keys = new string[Followers.Count];
        Followers.Keys.CopyTo(keys, 0);

        for (var i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            var current = Followers[key];
            if (current != null && current.IsSpawned && current.gameObject != null && current.gameObject.activeInHierarchy)
                continue;

            // The key stays in the dictionary with a null value, so the selection can reattach
            // later to a boat that appears with that name.
            Followers[key] = null;
            for (var b = 0; b < boats.Length; b++)
            {
                var candidate = boats[b];
                if (candidate == null || !candidate.IsSpawned || candidate.gameObject == null || !candidate.gameObject.activeInHierarchy)
                    continue;
                // Only name-keyed entries can match here; an instance-ID key will not equal a boat
                // name.
                if (!string.Equals(candidate.name, key, StringComparison.Ordinal))
                    continue;
                Followers[key] = candidate;
                break;
            }
        }
    }

    internal static void Update()
    {
        ResolveFollowers();
        if (Followers.Count == 0)
            return;

        // The locally driven boat wins; the cruise routing's active boat is the fallback leader.
        Boat leader = Plugin.GetLocallyDrivenBoat();
        if (leader == null)
            leader = BoatCruiseRouting.GetActiveBoat();
        // Forces are only applied when the server is running.
        if (leader == null || !leader.IsSpawned || !InstanceFinder.IsServerStarted)
            return;

        var leaderBody = leader.HiddenPhysicsRig;
        if (leaderBody == null)
            leaderBody = leader.GetComponentInChildren<Rigidbody>();
        if (leaderBody == null)
            return;

        var leaderForward = leader.transform.forward;
        // Directions are flattened onto the horizontal plane; a near-vertical transform falls back
        // to world axes so Normalize never works on a zero vector.
        leaderForward.y = 0f;
        if (leaderForward.sqrMagnitude < 0.0001f)
            leaderForward = Vector3.forward;
        leaderForward.Normalize();

        var leaderRight = leader.transform.right;
        leaderRight.y = 0f;
        if (leaderRight.sqrMagnitude < 0.0001f)
            leaderRight = Vector3.right;
        leaderRight.Normalize();

        var index = 0;
        foreach (var kvp in Followers)
        {
            var follower = kvp.Value;
            // Skipped entries still advance index, so each remaining follower keeps the slot
            // matching its position in the dictionary walk.
            if (follower == null || follower == leader || !follower.IsSpawned || follower.Driver != null)
            {
                index++;
                continue;
            }

            Rigidbody body = null;
            if (!FollowerBodies.TryGetValue(follower, out body) || body == null)
            {
                body = follower.HiddenPhysicsRig;
                if (body == null)
                    body = follower.GetComponentInChildren<Rigidbody>();
                if (body != null)
                {
                    FollowerBodies[follower] = body;
                }
            }

            // Kinematic bodies ignore AddForce, so they are skipped along with boats that have no
            // body.
            if (body == null || body.isKinematic)
            {
                index++;
                continue;
            }

            // Even indices sit left of the leader and odd ones right, with each pair one row
            // further back. For index 0: side -1, row 1, target 9 m behind and 5 m left; index 1
            // is the mirror on the right; index 2 is row 2, 12 m behind and 6.5 m left.
            var sideOffset = index % 2 == 0 ? -1f : 1f;
            var longitudinalOffset = 1f + (index / 2);
            var targetPosition = leaderBody.position - leaderForward * (6f + longitudinalOffset * 3f) + leaderRight * sideOffset * (3.5f + longitudinalOffset * 1.5f);

            var toTarget = targetPosition - body.position;
            toTarget.y = 0f;
            var distance = toTarget.magnitude;

            // Within 2.5 m of the slot the boat only brakes, with horizontal damping of 1.5 times
            // its velocity, and gets no thrust or steering.
            if (distance < 2.5f)
            {
                var stopVelocity = body.linearVelocity;
                stopVelocity.y = 0f;
                body.AddForce(-stopVelocity * 1.5f, ForceMode.Acceleration);
                index++;
                continue;
            }

            var desiredHeading = toTarget.normalized;
            var followerForward = body.transform.forward;
            followerForward.y = 0f;
            if (followerForward.sqrMagnitude < 0.0001f)
                followerForward = desiredHeading;
            followerForward.Normalize();

            var headingError = Vector3.SignedAngle(followerForward, desiredHeading, Vector3.up);
            // Full steering is reached at 30 degrees of heading error; a 15-degree error gives
            // 0.5.
            var steering = Mathf.Clamp(headingError / 30f, -1f, 1f);
            // Alignment is 0 when facing sideways or backwards, which later cuts thrust to 45
            // percent.
            var alignment = Mathf.Clamp01(Vector3.Dot(followerForward, desiredHeading));
            var engineMultiplier = 1.0f;
            // With no motor the multiplier is 0, so the follower only steers and is never pushed
            // forward or back.
            if (MotorRouting.HasNoMotor(follower)) engineMultiplier = 0f;
            else if (MotorRouting.HasSuperBigMotor(follower)) engineMultiplier = 1.25f;
            else if (MotorRouting.HasDualSuperBigMotors(follower)) engineMultiplier = 1.5f;

            var leaderVelocity = leaderBody.linearVelocity;
            leaderVelocity.y = 0f;
            var leaderSpeed = leaderVelocity.magnitude;
            var throttle = BoatCruiseRouting.GetThrottle(leader);
            var baseTargetSpeed = 12.0f * throttle;
            // Followers try to match the leader's actual speed or 12 times its throttle, whichever
            // is larger, then add a catch-up bonus by distance: 30 m away adds 2.
            var targetSpeed = Mathf.Max(leaderSpeed, baseTargetSpeed);
            var spacingBonus = distance > 45f ? 3.5f : distance > 25f ? 2.0f : distance > 10f ? 1f : 0f;
            var desiredSpeed = targetSpeed + spacingBonus;

            var currentVelocity = body.linearVelocity;
            currentVelocity.y = 0f;
            var speedError = desiredSpeed - currentVelocity.magnitude;
            // The speed error is scaled by 1.8 and clamped to -4..6 before motor and alignment
            // scaling. For desired 14 and current 10, 7.2 clamps to 6, giving 6 at full alignment
            // or 2.7 when sideways.
            var thrust = Mathf.Clamp(speedError * 1.8f, -4f, 6f) * engineMultiplier * Mathf.Lerp(0.45f, 1f, alignment);

            body.AddForce(body.transform.forward * thrust, ForceMode.Acceleration);
            body.AddTorque(Vector3.up * steering * 1.8f, ForceMode.Acceleration);

            // The horizontal speed cap is desired speed plus 1.5, never below 2; capping keeps the
            // current vertical velocity.
            var velSpeedCap = Mathf.Max(desiredSpeed + 1.5f, 2f);
            var vel = body.linearVelocity;
            vel.y = 0f;
            if (vel.magnitude > velSpeedCap)
            {
                var capped = vel.normalized * velSpeedCap;
                body.linearVelocity = new Vector3(capped.x, body.linearVelocity.y, capped.z);
            }
            // WakeUp keeps a sleeping body responding to the added force and torque.
            body.WakeUp();

            index++;
        }
    }
}
