/*
 * Runs on the server only and checks the rigidbody of each spawned, active boat once per call.
 * Each finite reading is speed-capped and recorded as that boat's safe state in a shared
 * dictionary. A later non-finite reading snaps the body back to that record with zero velocity.
 * Records for boats no longer live are pruned at the end of each call.
 */
using System.Collections.Generic;
using FishNet;
using UnityEngine;

namespace Syrolor.Boats
{
    // Server-side guard: restores the last finite rigidbody state of a boat
    // when its transform or velocity becomes non-finite, and caps excessive
    // linear and angular speeds.
    internal static class BoatRuntimeStabilityRouting
    {
        /// <summary>
        /// Velocity and AngularVelocity are recorded, but a restore uses only Position and Rotation
        /// and zeroes both velocities.
        /// </summary>
        private sealed class SafeState
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Velocity;
            internal Vector3 AngularVelocity;
        }

        /// <summary>
        /// Keyed by Boat instance. During pruning, Unity's overloaded equality makes a destroyed
        /// boat compare equal to null, so its record is removed.
        /// </summary>
        private static readonly Dictionary<Boat, SafeState> LastSafeStates =
            new Dictionary<Boat, SafeState>();

        /// <summary>
        /// Rigidbody speeds in units per second (250 is 900 km/h by the speed file's factor) and
        /// radians per second.
        /// </summary>
        private const float MaximumReasonableLinearSpeed = 250f;
        private const float MaximumReasonableAngularSpeed = 80f;

        private static bool IsFinite(float value)
        {
            // Rejects NaN and both infinities.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(Quaternion value)
        {
            return IsFinite(value.x) && IsFinite(value.y) &&
                   IsFinite(value.z) && IsFinite(value.w);
        }

        internal static void FixedUpdate()
        {
            // FishNet's InstanceFinder is used so that clients leave boat physics alone.
            if (!InstanceFinder.IsServerStarted) return;

            Boat[] boats;
            try { boats = Object.FindObjectsByType<Boat>(FindObjectsSortMode.None); }
            catch { return; }

            HashSet<Boat> live = new HashSet<Boat>();
            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                // Unspawned or inactive boats are not counted as live, so their records are pruned
                // below.
                if (boat == null || !boat.IsSpawned || boat.gameObject == null ||
                    !boat.gameObject.activeInHierarchy)
                    continue;

                live.Add(boat);
                Rigidbody rb = boat.HiddenPhysicsRig;
                if (rb == null)
                {
                    try { rb = boat.GetComponentInChildren<Rigidbody>(); }
                    catch { rb = null; }
                }
                // Kinematic bodies are skipped but still count as live, so their last record is
                // kept.
                if (rb == null || rb.isKinematic) continue;

                Vector3 position = rb.position;
                Quaternion rotation = rb.rotation;
                Vector3 velocity = rb.linearVelocity;
                Vector3 angularVelocity = rb.angularVelocity;
                bool stateFinite = IsFinite(position) && IsFinite(rotation);
                bool velocityFinite = IsFinite(velocity) && IsFinite(angularVelocity);

                SafeState previous;
                LastSafeStates.TryGetValue(boat, out previous);

                // No record is written for a bad step, so the previous one stays valid. Without a
                // record, bad velocities are zeroed, but a bad position or rotation with finite
                // velocity is left as it is.
                if (!stateFinite || !velocityFinite)
                {
                    if (previous != null)
                    {
                        rb.position = previous.Position;
                        rb.rotation = previous.Rotation;
                        rb.linearVelocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                        // WakeUp makes a sleeping body resume simulation after being moved.
                        rb.WakeUp();
                    }
                    else if (!velocityFinite)
                    {
                        rb.linearVelocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                    }
                    continue;
                }

                // A velocity of (300, 0, 400) has a magnitude of 500, which is over 250, so it is
                // rescaled to (150, 0, 200). The capped values are the ones recorded.
                float speed = velocity.magnitude;
                if (speed > MaximumReasonableLinearSpeed)
                {
                    rb.linearVelocity = velocity.normalized *
                        MaximumReasonableLinearSpeed;
                    velocity = rb.linearVelocity;
                }
                float angularSpeed = angularVelocity.magnitude;
                if (angularSpeed > MaximumReasonableAngularSpeed)
                {
                    rb.angularVelocity = angularVelocity.normalized *
                        MaximumReasonableAngularSpeed;
                    angularVelocity = rb.angularVelocity;
                }

                LastSafeStates[boat] = new SafeState
                {
                    Position = position,
                    Rotation = rotation,
                    Velocity = velocity,
                    AngularVelocity = angularVelocity
                };
            }

            // Equal counts with every recorded boat still live mean nothing to prune. Keys are
            // copied first because a Dictionary can't be modified while it is enumerated.
            if (LastSafeStates.Count == live.Count && live.IsSupersetOf(LastSafeStates.Keys)) return;
            // Keys are snapshotted so that removing entries doesn't disturb enumeration.
            Boat[] keys = new Boat[LastSafeStates.Count];
            LastSafeStates.Keys.CopyTo(keys, 0);
            for (int i = 0; i < keys.Length; i++)
            {
                Boat boat = keys[i];
                if (boat == null || !live.Contains(boat))
                    LastSafeStates.Remove(boat);
            }
        }
    }
}
