/*
 * Four cooperating static helpers for boats, each driven by its own periodic update.
 * BoatClosestPhysicsRouting keeps a per-player context boat: the boat a player drives, otherwise
 * the nearest spawned boat within 5 units, measured to collider surfaces. BoatInteractionRouting
 * reads the local player's context and turns on interactables for that boat or for the one the
 * local player drives, so its result is only as fresh as the context class's last refresh.
 * BoatAnchorRouting, on the server, clamps an anchored boat's rigidbody to a square around its
 * drop point and cancels outward horizontal velocity. BoatPhysicsKeepAlive, also server-only,
 * stops boat physics bodies from sleeping.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using FishNet;
using UnityEngine;

namespace Syrolor.Boats
{
    /// <summary>
    /// Caches one boat per player in _contextByPlayer, refreshed at most every 0.10 s and read by
    /// the other routing classes through GetContextBoat and its variants.
    /// </summary>
    internal static class BoatClosestPhysicsRouting
    {
        /// <summary>
        /// Upper bound for an undriven boat to become context; a driven boat ignores it.
        /// </summary>
        private const float MaximumContextDistance = 5f;
        /// <summary>
        /// Holds only players seen active in the latest refresh; Update prunes the others after its
        /// main loop.
        /// </summary>
        private static readonly Dictionary<Player, Boat> _contextByPlayer = new Dictionary<Player, Boat>();
        /// <summary>
        /// Unscaled time before which Update does nothing; resetting it to zero makes the next
        /// Update run at once.
        /// </summary>
        private static float _nextRefresh;

        internal static void Update()
        {
            // Uses unscaled time, so the refresh keeps running while Time.timeScale is zero.
            if (Time.unscaledTime < _nextRefresh)
                return;

            _nextRefresh = Time.unscaledTime + 0.10f;
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            Player[] players = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
            // Records every player that passed the checks this pass, so the pruning loop below can
            // drop entries for players that vanished or became inactive.
            HashSet<Player> aliveLivePlayers = new HashSet<Player>();
            for (int i = 0; i < players.Length; i++)
            {
                Player player = players[i];
                if (player == null || player.Transform == null || player.gameObject == null || !player.gameObject.activeInHierarchy)
                    continue;

                aliveLivePlayers.Add(player);
                // Driving takes precedence over distance: a driven boat becomes context even if
                // another boat is closer or it is farther than 5 units.
                Boat drivenBoat = FindDrivenBoat(player, boats);
                if (drivenBoat != null)
                {
                    _contextByPlayer[player] = drivenBoat;
                    // SetBoat is called only for the local player and only when the manager holds
                    // a different boat, so a steady context does not re-register every refresh.
                    if (player == Player.LocalPlayer && BoatManager.Instance != null && BoatManager.Boat != drivenBoat)
                        BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(drivenBoat), drivenBoat);
                    continue;
                }

                float contextDistance;
                Boat closestBoat = FindClosestBoat(player.Transform.position, boats, out contextDistance);
                // For example, a surface distance of 4.8 keeps the boat as context, while 5.2
                // removes the player's entry.
                if (closestBoat != null && contextDistance <= MaximumContextDistance)
                {
                    _contextByPlayer[player] = closestBoat;
                    if (player == Player.LocalPlayer && BoatManager.Instance != null && BoatManager.Boat != closestBoat)
                        BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(closestBoat), closestBoat);
                }
                else
                {
                    _contextByPlayer.Remove(player);
                }
            }

            // Keys are copied first because removing from a Dictionary while enumerating it throws
            // InvalidOperationException.
            Player[] stalePlayers = new Player[_contextByPlayer.Count];
            _contextByPlayer.Keys.CopyTo(stalePlayers, 0);
            for (int i = 0; i < stalePlayers.Length; i++)
            {
                Player player = stalePlayers[i];
                // Unity's overloaded == treats destroyed players as null, so their entries are
                // removed here too.
                if (player == null || !aliveLivePlayers.Contains(player))
                    _contextByPlayer.Remove(player);
            }
        }

        /// <summary>
        /// Drops a player's context and zeroes the timer, so the next Update rebuilds context
        /// immediately instead of waiting up to 0.10 s.
        /// </summary>
        internal static void ClearContext(Player player)
        {
            if (player != null)
                _contextByPlayer.Remove(player);
            _nextRefresh = 0f;
        }


        internal static void ForceRefresh()
        {
            _nextRefresh = 0f;
            Update();
        }

        /// <summary>
        /// Runs a fresh scene search and ignores the cached context, returning the closest spawned,
        /// active boat only if it lies within maximumDistance.
        /// </summary>
        internal static Boat FindNearestPhysicalBoat(Player player, float maximumDistance)
        {
            if (player == null || player.Transform == null)
                return null;

            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            float distance;
            Boat closestBoat = FindClosestBoat(player.Transform.position, boats, out distance);
            if (closestBoat == null || distance > maximumDistance)
                return null;

            return closestBoat;
        }
        /// <summary>
        /// Returns the cached boat only while it is still spawned; a despawned entry yields null
        /// here but stays in the map until a later refresh replaces or prunes it.
        /// </summary>
        internal static Boat GetContextBoat(Player player)
        {
            if (player == null)
                return null;

            Boat boat;
            if (_contextByPlayer.TryGetValue(player, out boat) && boat != null && boat.IsSpawned)
                return boat;

            return null;
        }
        /// <summary>
        /// Distance is recomputed from the player's current position, so a boat cached at 4 units
        /// is rejected when the caller passes 2.5.
        /// </summary>
        internal static Boat GetContextBoatNearPlayer(Player player, float maximumDistance)
        {
            if (player == null || player.Transform == null)
                return null;

            Boat contextBoat = GetContextBoat(player);
            if (contextBoat == null)
                return null;

            float distance = GetDistanceToNativeBoat(contextBoat, player.Transform.position);
            return distance <= maximumDistance ? contextBoat : null;
        }

        /// <summary>
        /// A boat driven by this player, found by a fresh search, decides the answer regardless of
        /// distance; otherwise the cached context must also be within maximumDistance.
        /// </summary>
        internal static bool IsClosestInteractBoat(Player player, Boat boat, float maximumDistance)
        {
            if (player == null || boat == null || player.Transform == null)
                return false;

            Boat drivenBoat = FindDrivenBoat(player, UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None));
            if (drivenBoat != null)
                return drivenBoat == boat;

            Boat interactBoat = GetContextBoatNearPlayer(player, maximumDistance);
            return interactBoat == boat;
        }

        /// <summary>
        /// Returns the first match in array order, and FindObjectsSortMode.None leaves that order
        /// unspecified if a player were driver of several boats.
        /// </summary>
        private static Boat FindDrivenBoat(Player player, Boat[] boats)
        {
            if (player == null || boats == null)
                return null;

            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                if (boat != null && boat.IsSpawned && boat.Driver == player)
                    return boat;
            }
            return null;
        }

        /// <summary>
        /// Strict less-than keeps the first boat found on equal distances; with no qualifying boat
        /// it returns null and leaves closestDistance at float.MaxValue.
        /// </summary>
        private static Boat FindClosestBoat(Vector3 playerPosition, Boat[] boats, out float closestDistance)
        {
            closestDistance = float.MaxValue;
            Boat closestBoat = null;
            if (boats == null)
                return null;

            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy)
                    continue;

                float distance = GetDistanceToNativeBoat(boat, playerPosition);

                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestBoat = boat;
                }
            }

            return closestBoat;
        }

        /// <summary>
        /// Measures to the nearest surface of the boat's enabled, non-trigger, non-proxy colliders
        /// via ClosestPoint, comparing squared lengths so only the winner needs a square root.
        /// </summary>
        private static float GetDistanceToNativeBoat(Boat boat, Vector3 playerPosition)
        {
            Collider[] colliders = BoatInteractionRouting.GetManagerColliders(boat);
            float closestSqr = float.MaxValue;
            bool found = false;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider col = colliders[i];
                if (col == null || !col.enabled || col.isTrigger || BoatHitboxRouting.IsCollisionProxy(col.transform))
                    continue;
                // A player 3 units from the hull but 8 from the rig's origin therefore reads as 3.
                Vector3 point = col.ClosestPoint(playerPosition);
                float sqr = (point - playerPosition).sqrMagnitude;
                if (sqr < closestSqr)
                {
                    closestSqr = sqr;
                    found = true;
                }
            }
            if (found)
                return Mathf.Sqrt(closestSqr);

            // When no collider qualifies, falls back to the distance to the physics rig's origin,
            // or to the boat's own origin if there is no rig.
            Transform fallback = boat.HiddenPhysicsRig != null ? boat.HiddenPhysicsRig.transform : boat.transform;
            return Vector3.Distance(playerPosition, fallback.position);
        }
    }/// <summary>
    /// Presentation-only visible interact routing. Keep intentionally disabled
    /// interact colliders offline until Syrolor context says the local player is
    /// near that boat or drives it.
    /// </summary>
    
    internal static class BoatInteractionRouting
    {
        /// <summary>
        /// Tighter than the 5-unit context range, so a context boat between 2.5 and 5 units away
        /// gets no interactables enabled.
        /// </summary>
        private const float ClosestInteractDistance = 2.5f;
        private static float _nextRefresh;

        /// <summary>
        /// Includes colliders on inactive children and allocates new arrays on every call; the
        /// result feeds both BoatManager.SetBoat and the surface-distance measurement.
        /// </summary>
        internal static Collider[] GetManagerColliders(Boat boat)
        {
            if (boat == null)
                return Array.Empty<Collider>();

            Collider[] all = boat.GetComponentsInChildren<Collider>(true);
            List<Collider> filtered = new List<Collider>();
            for (int i = 0; i < all.Length; i++)
            {
                Collider col = all[i];
                if (col == null || BoatHitboxRouting.IsCollisionProxy(col.transform))
                    continue;
                filtered.Add(col);
            }
            return filtered.ToArray();
        }

        internal static void Update()
        {
            if (Time.unscaledTime < _nextRefresh)
                return;

            _nextRefresh = Time.unscaledTime + 0.10f;
            Player localPlayer = Player.LocalPlayer;
            // Null when there is no local player or its context boat is not within 2.5 units.
            Boat contextBoat = localPlayer == null ? null : BoatClosestPhysicsRouting.GetContextBoatNearPlayer(localPlayer, ClosestInteractDistance);

            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy)
                    continue;

                bool driving = boat.Driver != null && boat.Driver == localPlayer;
                // An undriven boat qualifies only as the local context boat; a driven boat
                // qualifies only when the local player drives it, so a boat someone else drives is
                // skipped even at zero distance.
                bool withinInteractDistance = boat.Driver == null ? boat == contextBoat : driving;
                if (!withinInteractDistance)
                    continue;

                // This class only enables; nothing here disables interactables again once the
                // player moves away.
                EnableBoatInteractables(boat);
            }
        }

        internal static void ForceRefresh()
        {
            _nextRefresh = 0f;
            Update();
        }

        /// <summary>
        /// Same 2.5-unit rule as Update, but answered on demand rather than from the throttled
        /// pass.
        /// </summary>
        internal static bool IsLocalClosestInteractBoat(Boat boat)
        {
            Player localPlayer = Player.LocalPlayer;
            if (localPlayer == null || boat == null)
                return false;

            return BoatClosestPhysicsRouting.IsClosestInteractBoat(localPlayer, boat, ClosestInteractDistance);
        }

        /// <summary>
        /// For every interactable, including inactive ones, activates its GameObject, enables the
        /// component and enables its non-proxy child colliders.
        /// </summary>
        private static void EnableBoatInteractables(Boat boat)
        {
            BoatInteractable[] interactables = boat.GetComponentsInChildren<BoatInteractable>(true);
            for (int i = 0; i < interactables.Length; i++)
            {
                BoatInteractable interactable = interactables[i];
                if (interactable == null)
                    continue;

                GameObject go = interactable.gameObject;
                if (!go.activeSelf)
                    go.SetActive(true);

                Behaviour behaviour = interactable;
                if (behaviour != null && !behaviour.enabled)
                    behaviour.enabled = true;

                Collider[] cols = go.GetComponentsInChildren<Collider>(true);
                for (int j = 0; j < cols.Length; j++)
                {
                    Collider col = cols[j];
                    if (col != null && !BoatHitboxRouting.IsCollisionProxy(col.transform))
                    {
                        col.enabled = true;
                    }
                }
            }
        }
    }/// <summary>
    /// Server-side anchor for native boats. The server clamps the native boat
    /// to a 10m x 10m local anchor area (5m in each direction) and damps
    /// movement heading farther out of it while preserving the boat rotation.
    /// </summary>
    
    internal static class BoatAnchorRouting
    {
        /// <summary>
        /// Gives a 10 by 10 square measured along the boat's horizontal axes at drop time.
        /// </summary>
        private const float HorizontalHalfExtent = 5f;

        /// <summary>
        /// Center and axes are captured once when the anchor drops, so later turning of the boat
        /// does not rotate the allowed area.
        /// </summary>
        private sealed class AnchorState
        {
            internal Vector3 Center;
            internal Vector3 Forward;
            internal Vector3 Right;
        }

        /// <summary>
        /// Presence of a key means the boat is anchored; FixedUpdate removes keys for boats that
        /// despawn, deactivate or sink.
        /// </summary>
        private static readonly Dictionary<Boat, AnchorState> Anchors = new Dictionary<Boat, AnchorState>();

        /// <summary>
        /// Raising needs no server check, but dropping does, so clients can only clear entries.
        /// </summary>
        internal static void Toggle(Boat boat, ManualLogSource logger)
        {
            if (boat == null || !boat.IsSpawned)
                return;

            if (Anchors.ContainsKey(boat))
            {
                Anchors.Remove(boat);
                logger?.LogInfo("Boat anchor raised.");
                return;
            }

            if (!InstanceFinder.IsServerStarted)
            {
                logger?.LogWarning("Boat anchor can only be changed on the host/server.");
                return;
            }

            Rigidbody body = ResolveBody(boat);
            if (body == null)
            {
                logger?.LogWarning("Boat anchor could not find the boat physics body.");
                return;
            }

            // The heading is flattened onto the horizontal plane; a boat pointing straight up or
            // down falls back to world forward.
            Vector3 forward = body.rotation * Vector3.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.forward;
            else
                forward.Normalize();

            // Up crossed with a flat unit forward gives the horizontal right axis; forward (0,0,1)
            // gives right (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            if (right.sqrMagnitude < 0.0001f)
                right = Vector3.right;
            else
                right.Normalize();

            Anchors[boat] = new AnchorState
            {
                Center = body.position,
                Forward = forward,
                Right = right
            };
            body.WakeUp();
            logger?.LogInfo("Boat anchor dropped. Drift area: 10 m x 10 m (5 m each direction).");
        }

        internal static bool IsAnchored(Boat boat)
        {
            return boat != null && Anchors.ContainsKey(boat);
        }

        internal static string GetStateText(Boat boat)
        {
            return IsAnchored(boat) ? "Dropped" : "Raised";
        }

        internal static void FixedUpdate()
        {
            if (!InstanceFinder.IsServerStarted || Anchors.Count == 0)
                return;

            // Created only when needed, and removal waits until after the foreach because the
            // dictionary cannot change during enumeration.
            List<Boat> invalid = null;
            foreach (KeyValuePair<Boat, AnchorState> pair in Anchors)
            {
                Boat boat = pair.Key;
                AnchorState anchor = pair.Value;
                if (boat == null || anchor == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy || BoatDamageRouting.IsSinking(boat))
                {
                    if (invalid == null)
                        invalid = new List<Boat>();
                    invalid.Add(boat);
                    continue;
                }

                Rigidbody body = ResolveBody(boat);
                // Kinematic bodies are left alone but stay anchored.
                if (body == null || body.isKinematic)
                    continue;

                Vector3 position = body.position;
                Vector3 offset = position - anchor.Center;
                // Height is ignored, so vertical motion is never clamped.
                offset.y = 0f;

                // Example: center (0,0,0), forward (0,0,1), right (1,0,0), boat at (2,y,7) gives
                // localForward 7 and localRight 2, clamped to 5 and 2.
                float localForward = Vector3.Dot(offset, anchor.Forward);
                float localRight = Vector3.Dot(offset, anchor.Right);
                float clampedForward = Mathf.Clamp(localForward, -HorizontalHalfExtent, HorizontalHalfExtent);
                float clampedRight = Mathf.Clamp(localRight, -HorizontalHalfExtent, HorizontalHalfExtent);
                // Approximately absorbs float noise so a boat resting exactly on the edge is not
                // treated as outside.
                bool outsideForward = !Mathf.Approximately(clampedForward, localForward);
                bool outsideRight = !Mathf.Approximately(clampedRight, localRight);

                if (!outsideForward && !outsideRight)
                    continue;

                Vector3 inside = anchor.Center + anchor.Forward * clampedForward + anchor.Right * clampedRight;
                // In the example the body moves to (2,y,5); height and rotation are kept.
                body.position = new Vector3(inside.x, position.y, inside.z);

                // Continuing the example, a forward speed of 3 is removed while sideways speed and
                // vertical velocity are kept.
                Vector3 velocity = body.linearVelocity;
                Vector3 horizontalVelocity = new Vector3(velocity.x, 0f, velocity.z);
                float forwardSpeed = Vector3.Dot(horizontalVelocity, anchor.Forward);
                float rightSpeed = Vector3.Dot(horizontalVelocity, anchor.Right);

                // Only damp movement that is heading farther away from the
                // center. Recovery back toward the anchor is allowed even if the
                // boat is still clamped to the edge.
                if ((localForward > HorizontalHalfExtent && forwardSpeed > 0f) || (localForward < -HorizontalHalfExtent && forwardSpeed < 0f))
                    horizontalVelocity -= anchor.Forward * forwardSpeed;

                if ((localRight > HorizontalHalfExtent && rightSpeed > 0f) || (localRight < -HorizontalHalfExtent && rightSpeed < 0f))
                    horizontalVelocity -= anchor.Right * rightSpeed;

                velocity.x = horizontalVelocity.x;
                velocity.z = horizontalVelocity.z;
                body.linearVelocity = velocity;
                body.WakeUp();
            }

            if (invalid == null)
                return;

            // Removes dead, despawned or sinking boats collected above, so their anchors are
            // released.
            for (int i = 0; i < invalid.Count; i++)
                Anchors.Remove(invalid[i]);
        }

        /// <summary>
        /// Prefers the hidden physics rig and otherwise takes the first Rigidbody on an active
        /// child; any exception from the lookup yields null.
        /// </summary>
        private static Rigidbody ResolveBody(Boat boat)
        {
            if (boat == null)
                return null;

            Rigidbody body = boat.HiddenPhysicsRig;
            if (body != null)
                return body;

            try
            {
                return boat.GetComponentInChildren<Rigidbody>();
            }
            catch
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Every 0.5 s on the server, sets each spawned boat rig's sleep threshold to zero, keeps
    /// collision detection on and wakes it, so physics keeps simulating it.
    /// </summary>
    internal static class BoatPhysicsKeepAlive
    {
        private static float _nextRefresh;

        internal static void Update()
        {
            if (!InstanceFinder.IsServerStarted || Time.unscaledTime < _nextRefresh)
                return;

            _nextRefresh = Time.unscaledTime + 0.5f;

            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy)
                    continue;

                Rigidbody body = boat.HiddenPhysicsRig;
                // Kinematic rigs and boats without a rig are skipped.
                if (body == null || body.isKinematic)
                    continue;

                body.sleepThreshold = 0f;
                body.detectCollisions = true;
                body.WakeUp();
            }
        }
    }
}
