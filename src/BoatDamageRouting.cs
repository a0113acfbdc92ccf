/*
 * Tracks a health value for each spawned Boat and turns hits from projectiles, collisions,
 * explosions, melee and intercepted native attack calls into health loss, hit feedback and damage
 * text. At zero health a boat starts a kinematic downward sink, and the server later hands it to
 * the plugin for removal. Update rescans the scene twice a second, and the EnsureBoat calls it
 * makes create the per-boat state and attach a BoatDamageReceiver to each boat's body. Update also
 * checks sink timers every frame, while FixedUpdate moves the sinking bodies. Every damage entry
 * point funnels into ApplyDamage, which owns the States dictionary and calls BeginSinking once
 * health reaches zero. Damage amounts come from call arguments or from reflection over the attack
 * source, scored by member names, with fixed fallbacks; per-boat and per-object timestamps
 * debounce repeated hits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using FishNet;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Syrolor.Boats
{
    /// <summary>
    /// Boat durability and destruction.
    ///
    /// Global routing rules:
    /// - Every boat has 7500 durability.
    /// - All boats have direct bullet/projectile/weapon-hit detection, including modded boats.
    /// - Destroyed boats do not instantly vanish: they rapidly sink tiltedly/top-down into the water.
    /// - After sinking, the server permanently removes the boat.
    /// </summary>
    internal static class BoatDamageRouting
    {
        /// <summary>
        /// Starting health of every new DamageState, and the upper clamp used by GetHealth and
        /// SetSavedHealth.
        /// </summary>
        internal const float MaximumHealth = 7500f;

        /// <summary>
        /// Used when no damage value can be read for a ranged attack. The fist fallback below is
        /// zero, and ApplyDamage and ApplyNativeDamagePathToBoat both reject amounts of zero or
        /// less, so a melee hit with no readable damage removes no health.
        /// </summary>
        private const float FallbackShotDamage = 250f;
        private const float FallbackFistDamage = 0f;
        /// <summary>
        /// Seconds of unscaled time between BeginSinking and the point where
        /// ProcessExpiredSinkingBoats hands the boat to the plugin on the server.
        /// </summary>
        private const float SinkDeleteDelay = 10f;
        /// <summary>
        /// Collisions slower than this are ignored by TryApplyImpactDamage. The damage formula
        /// there uses a lower base of 2.5, so the weakest accepted impact still yields at least 1.0
        /// of excess speed.
        /// </summary>
        private const float MinimumImpactSpeed = 3.5f;

        /// <summary>
        /// Keyed by Boat reference. EnsureBoat creates entries lazily; ForgetBoat removes them, and
        /// so does CleanupDeadReferences once a boat is destroyed, inactive or no longer spawned.
        /// </summary>
        private static readonly Dictionary<Boat, DamageState> States = new Dictionary<Boat, DamageState>();
        /// <summary>
        /// Maps an instance ID from GetImpactIdentity to the unscaled time of its last accepted
        /// impact. Entries older than 2 seconds are pruned on the 0.5 s refresh.
        /// </summary>
        private static readonly Dictionary<int, float> RecentImpactObjects = new Dictionary<int, float>();
        /// <summary>
        /// One timestamp per boat is shared by several attack paths, each with its own window (0.12
        /// s, 0.055 s and 0.045 s). A hit accepted through one path therefore also blocks a
        /// near-simultaneous hit through another path on the same boat.
        /// </summary>
        private static readonly Dictionary<Boat, float> RecentDirectShots = new Dictionary<Boat, float>();

        /// <summary>
        /// Last damage value read from a real (non-proxy) creature hit's arguments. Attack handlers
        /// use it as a fallback for up to 1.0 s, or 0.75 s in HandleCreatureDamagePathAttack, when
        /// they can find no damage of their own.
        /// </summary>
        private static float _lastObservedNativeCreatureDamage;
        private static float _lastObservedNativeCreatureDamageAt;

        /// <summary>
        /// Unscaled time at which Update next rescans the scene for boats and prunes stale entries.
        /// </summary>
        private static float _nextRefresh;

        /// <summary>
        /// Mutable per-boat record. Sinking is only ever set to true, by BeginSinking, so after
        /// that point ApplyDamage and every attack entry point ignore the boat.
        /// </summary>
        private sealed class DamageState
        {
            internal float Health = MaximumHealth;
            internal bool Sinking;
            /// <summary>
            /// Unscaled time compared against Time.unscaledTime in ProcessExpiredSinkingBoats. It
            /// is only meaningful once Sinking is true.
            /// </summary>
            internal float DeleteAt;
            /// <summary>
            /// Cached rigidbody. ResolveBody looks it up again when the cached reference has been
            /// destroyed.
            /// </summary>
            internal Rigidbody Body;
            internal Vector3 SinkAngularVelocity;
            /// <summary>
            /// Accumulated sink orientation. BeginSinking seeds it and FixedUpdate rotates it
            /// further on every physics step.
            /// </summary>
            internal Quaternion SinkRotation;
        }

        /// <summary>
        /// The scene scan is throttled to once per 0.5 s of unscaled time, so a boat spawned in
        /// between gets no state until then, unless a damage path calls EnsureBoat first. The
        /// expiry check below runs on every call.
        /// </summary>
        internal static void Update()
        {
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 0.5f;

                // Registering every boat here means a BoatDamageReceiver is normally attached
                // before any hit arrives, since EnsureBoat adds one as a side effect.
                Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
                for (int i = 0; i < boats.Length; i++)
                {
                    EnsureBoat(boats[i]);
                }

                // Cleanup runs after registration in the same pass, so a boat that was just found
                // inactive or unspawned is registered neither here (EnsureBoat returns null for
                // unspawned boats) nor kept.
                CleanupDeadReferences();
                CleanupImpactDebounce();
            }

            ProcessExpiredSinkingBoats();
        }

        /// <summary>
        /// Drives the visible sink of each boat whose state has Sinking set. Boats that are not
        /// sinking are left to their normal physics.
        /// </summary>
        internal static void FixedUpdate()
        {
            if (States.Count == 0)
            {
                return;
            }

            // Loops over a snapshot of the keys rather than enumerating the dictionary directly.
            var keys = new List<Boat>(States.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                Boat boat = keys[i];
                DamageState state;
                // The boat == null test uses Unity's overloaded equality, so a destroyed boat that
                // is still a key is skipped here and removed later by CleanupDeadReferences.
                if (boat == null || !States.TryGetValue(boat, out state) || state == null || !state.Sinking)
                {
                    continue;
                }

                // When the body cannot be found this step, the boat simply does not move this
                // step.
                Rigidbody body = ResolveBody(boat, state);
                if (body == null)
                {
                    continue;
                }

                // Kinematic mode and disabled collisions are reapplied on every step, so the sink
                // continues even if something changed them after BeginSinking.
                if (!body.isKinematic)
                {
                    body.isKinematic = true;
                }

                body.detectCollisions = false;

                // Direct downward descent + slow rotation: visually reads as tilt and sink.
                Vector3 nextPosition = body.position + Vector3.down * (2.25f * Time.fixedDeltaTime);
                // The rotation step is a fixed increment per physics step, so its speed depends on
                // the step rate: at 50 steps per second it comes to about 10°, 1.5° and 17° per
                // second on the three axes. The descent scales with fixedDeltaTime, giving 2.25
                // units per second, or about 22.5 units over the 10 s before deletion at a time
                // scale of 1.
                state.SinkRotation = state.SinkRotation * Quaternion.Euler(0.20f, 0.03f, 0.34f);

                // Writing position and rotation on a kinematic body moves it directly, with no
                // forces involved. The body's own velocities were zeroed in BeginSinking.
                body.position = nextPosition;
                body.rotation = state.SinkRotation;
            }
        }

        /// <summary>
        /// Read-only query. Unlike GetHealth it does not call EnsureBoat, so a boat that has no
        /// state yet reports false.
        /// </summary>
        internal static bool IsSinking(Boat boat)
        {
            if (boat == null)
            {
                return false;
            }

            DamageState state;
            return States.TryGetValue(boat, out state) && state != null && state.Sinking;
        }

        /// <summary>
        /// Registers the boat if needed, so the first call on a spawned boat returns 7500. A null
        /// or unspawned boat reports 0.
        /// </summary>
        internal static float GetHealth(Boat boat)
        {
            if (boat == null)
            {
                return 0f;
            }

            DamageState state = EnsureBoat(boat);
            if (state == null)
            {
                return 0f;
            }

            return Mathf.Clamp(state.Health, 0f, MaximumHealth);
        }

        /// <summary>
        /// Clamps the stored value to 0..7500: for example 9000 is stored as 7500, and -50 is
        /// stored as 0 and starts the sink. Health is set even on a boat that is already sinking,
        /// but Sinking is never cleared here, so such a boat stays destroyed.
        /// </summary>
        internal static void SetSavedHealth(Boat boat, float health)
        {
            if (boat == null)
            {
                return;
            }

            DamageState state = EnsureBoat(boat);
            if (state == null)
            {
                return;
            }

            float clamped = Mathf.Clamp(health, 0f, MaximumHealth);
            state.Health = clamped;

            if (clamped <= 0f && !state.Sinking)
            {
                BeginSinking(boat, state);
            }
        }

        /// <summary>
        /// Rounds the stored health for display with invariant culture digits. A boat with 0.4
        /// health shows "0" even though it is not yet sinking.
        /// </summary>
        internal static string GetHealthText(Boat boat)
        {
            if (boat == null)
            {
                return "0";
            }

            DamageState state = EnsureBoat(boat);
            if (state == null)
            {
                return "0";
            }

            return Mathf.RoundToInt(Mathf.Max(0f, state.Health)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Drops only the health state. The attached BoatDamageReceiver and any debounce timestamps
        /// stay, and a boat that is still spawned gets fresh full-health state on its next
        /// EnsureBoat call.
        /// </summary>
        internal static void ForgetBoat(Boat boat)
        {
            if (boat == null)
            {
                return;
            }

            States.Remove(boat);
        }

        /// <summary>
        /// Overload for non-lethal text.
        /// </summary>
        internal static void ShowCollisionStyleDamageText(Vector3 worldPosition, float damage)
        {
            ShowCollisionStyleDamageText(worldPosition, damage, false);
        }

        /// <summary>
        /// lethalHit is passed both to the native text path and to the local popup, which colours
        /// it pure red.
        /// </summary>
        internal static void ShowCollisionStyleDamageText(Vector3 worldPosition, float damage, bool lethalHit)
        {
            // The native game has its own RPC-based damage text and knows the final collider-specific
            // multiplier. Prefer that exact path for native melee/fist hits. If native text is unavailable,
            // fall back to our own pop-up for destroyed boats or non-native bullet paths.
            if (!BoatNativeAttackBridge.TryShowNativeDamageText(worldPosition, damage, lethalHit))
            {
                ShowDamagePopup(worldPosition, damage, lethalHit);
            }
        }

        /// <summary>
        /// Unlike the heat, fist, melee, explosion and projectile paths, this one shows neither the
        /// feedback nor the damage text when health did not change.
        /// </summary>
        internal static void ApplyDiscDamage(Boat boat, float damage, Vector3 hitPoint)
        {
            if (boat == null || damage <= 0f || IsSinking(boat))
            {
                return;
            }

            // ApplyDamage returns true only when health actually dropped, which fails for a boat
            // that is unspawned or already sinking.
            bool damageChanged = ApplyDamage(boat, damage);
            // Match creature melee behavior: only high-quality native feedback is shown, and only
            // when the native/server path actually changed the boat's health.
            if (!damageChanged)
            {
                return;
            }

            // IsSinking is read after the damage, so the hit that brings health to zero is the one
            // flagged as lethal.
            BoatNativeHitFeedbackRouting.Show(hitPoint, damage, IsSinking(boat));
            ShowCollisionStyleDamageText(hitPoint, damage, IsSinking(boat));
        }

        /// <summary>
        /// Damage text is shown whether or not health changed. For example, on an unspawned boat
        /// EnsureBoat returns null and no health is lost, but the number still appears.
        /// </summary>
        internal static void ApplyHeatDamage(Boat boat, float damage, Vector3 hitPoint)
        {
            if (boat == null || damage <= 0f || IsSinking(boat))
            {
                return;
            }

            bool damageChanged = ApplyDamage(boat, damage);
            if (damageChanged)
            {
                BoatNativeHitFeedbackRouting.Show(hitPoint, damage, IsSinking(boat));
            }
            ShowCollisionStyleDamageText(hitPoint, damage, IsSinking(boat));
        }

        /// <summary>
        /// Uses the same pattern as the heat path: the caller supplies the exact damage, feedback
        /// needs a real health change, and the text is shown unconditionally.
        /// </summary>
        internal static void ApplyExactFistDamage(Boat boat, float damage, Vector3 hitPoint)
        {
            if (boat == null || damage <= 0f || IsSinking(boat))
            {
                return;
            }

            bool damageChanged = ApplyDamage(boat, damage);
            // Keep native fist/faraway punch feedback limited to the native/server path. Display the
            // actual native-resolved damage value only after a real boat HP change.
            if (damageChanged)
            {
                BoatNativeHitFeedbackRouting.Show(hitPoint, damage, IsSinking(boat));
            }
            ShowCollisionStyleDamageText(hitPoint, damage, IsSinking(boat));
        }

        /// <summary>
        /// Identical flow to ApplyExactFistDamage; the two differ only in which callers reach them.
        /// </summary>
        internal static void ApplyExactMeleeDamage(Boat boat, float damage, Vector3 hitPoint)
        {
            if (boat == null || damage <= 0f || IsSinking(boat))
            {
                return;
            }

            bool damageChanged = ApplyDamage(boat, damage);
            if (damageChanged)
            {
                BoatNativeHitFeedbackRouting.Show(hitPoint, damage, IsSinking(boat));
            }
            ShowCollisionStyleDamageText(hitPoint, damage, IsSinking(boat));
        }

        /// <summary>
        /// Missing values are replaced with defaults of radius 8 and damage 1000. Damage falls off
        /// linearly from full strength at the boat's bounds down to 35% at the radius edge. For
        /// example, damage 1000 and radius 8 with the nearest bounds point 4 away gives normalized
        /// 0.5, a factor of Lerp(0.35, 1, 0.5) = 0.675, and 675 damage.
        /// </summary>
        internal static void ApplyExplosionDamage(Vector3 explosionPosition, float damage, float radius)
        {
            if (radius <= 0f) radius = 8f;
            if (damage <= 0f) damage = 1000f;

            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            if (boats == null) return;

            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                // Unspawned and already-sinking boats are skipped, so a chain of explosions cannot
                // damage a wreck.
                if (boat == null || !boat.IsSpawned || IsSinking(boat)) continue;

                Bounds boatBounds;
                if (!TryGetBoatDamageBounds(boat, out boatBounds))
                {
                    continue;
                }

                // Distance is measured to the nearest point of the boat's box, not its centre, so
                // an explosion inside the bounds gives distance 0 and full damage.
                Vector3 closest = boatBounds.ClosestPoint(explosionPosition);
                float distance = Vector3.Distance(explosionPosition, closest);
                if (distance > radius) continue;

                float normalized = 1f - Mathf.Clamp01(distance / Mathf.Max(0.01f, radius));
                // Scaled damage never drops below 1, so any boat within the radius loses health.
                float scaled = Mathf.Max(1f, damage * Mathf.Lerp(0.35f, 1f, normalized));
                bool dealt = ApplyDamage(boat, scaled);
                if (dealt)
                {
                    BoatNativeHitFeedbackRouting.Show(closest, scaled, IsSinking(boat));
                }
                ShowCollisionStyleDamageText(closest, scaled, IsSinking(boat));
            }
        }

        /// <summary>
        /// Picks the nearest boat in front of the main camera. The projection of the boat's bounds
        /// centre on the view direction must lie between -0.25 and 5 plus the bounds' extent
        /// magnitude. The reach point on the ray is clamped to 0..5 units, and the bounds must lie
        /// within 1.15 units of it sideways. The lowest score of along + 2 × side wins.
        /// </summary>
        internal static void ApplyMeleeDamageFromPlayer(Player player, float damage)
        {
            if (player == null) player = Player.LocalPlayer;
            Camera camera = Camera.main;
            if (player == null || camera == null) return;

            // Our replacement melee pass intentionally does not use the native slap damage path.
            // This is the legacy fallback helper; the exact path above uses the native candidate + aim target.
            if (damage <= 0f) damage = 0f;

            Vector3 origin = camera.transform.position;
            Vector3 direction = camera.transform.forward.normalized;
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            if (boats == null) return;

            Boat target = null;
            Vector3 hitPoint = Vector3.zero;
            float best = float.MaxValue;

            for (int i = 0; i < boats.Length; i++)
            {
                Boat candidate = boats[i];
                if (candidate == null || !candidate.IsSpawned || IsSinking(candidate)) continue;

                Bounds visualBounds;
                if (!TryGetBoatDamageBounds(candidate, out visualBounds))
                {
                    continue;
                }

                Vector3 toBoat = visualBounds.center - origin;
                float forward = Vector3.Dot(toBoat, direction);
                // Example: a boat whose bounds centre is 7 units ahead with an extent magnitude of
                // 3 passes (7 ≤ 8), but its reach point is clamped to 5 units along the ray.
                if (forward < -0.25f || forward > 5.0f + visualBounds.extents.magnitude)
                {
                    continue;
                }

                float along = Mathf.Clamp(forward, 0.0f, 5.0f);
                Vector3 reach = origin + direction * along;
                Vector3 closest = visualBounds.ClosestPoint(reach);
                float side = Vector3.Distance(reach, closest);
                if (side > 1.15f) continue;

                // Sideways distance is weighted twice as much as depth, so a boat directly in line
                // at 3 units (score 3) beats one at 1 unit but 1.1 units to the side (score 3.2).
                float score = along + side * 2.0f;
                if (score >= best) continue;

                best = score;
                target = candidate;
                hitPoint = closest;
            }

            if (target == null) return;

            float last;
            // Debounced per target boat for 0.12 s, using the timestamp shared with the other
            // attack paths.
            if (RecentDirectShots.TryGetValue(target, out last) && Time.unscaledTime - last < 0.12f)
            {
                return;
            }
            // The timestamp is recorded before damage is applied, so a blocked repeat is dropped
            // even when the first hit did no damage.
            RecentDirectShots[target] = Time.unscaledTime;

            bool changed = ApplyDamage(target, damage);
            // Here both the feedback and the text require a real health change.
            if (changed)
            {
                BoatNativeHitFeedbackRouting.Show(hitPoint, damage, IsSinking(target));
                ShowCollisionStyleDamageText(hitPoint, damage, IsSinking(target));
            }
        }

        /// <summary>
        /// Builds a world-space box that is the union of the boat's enabled, active renderers. It
        /// falls back to the colliders from BoatInteractionRouting only when no renderer qualifies.
        /// The logic matches TryGetBoatWorldBounds.
        /// </summary>
        private static bool TryGetBoatDamageBounds(Boat boat, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (boat == null)
            {
                return false;
            }

            bool found = false;

            // Use actual renderers instead of phydisc's root-transform position as the visual target.
            // The underlying phydisc can have a transform origin that is not the visible boat center,
            // which made malfunctional/physics-style boats appear to take damage from their origin.
            Renderer[] renderers;
            try
            {
                // Passing true includes inactive children, but the loop below filters them out
                // again by activeInHierarchy.
                renderers = boat.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                renderers = null;
            }
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null || !renderer.enabled || renderer.gameObject == null || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // The first qualifying bounds seed the result, because encapsulating into the
                    // default Bounds would stretch the union to include the world origin.
                    if (!found)
                    {
                        bounds = renderer.bounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }
            }

            if (found)
            {
                return true;
            }

            // Unlike the renderer pass, the fallback colliders are filtered only by their enabled
            // flag, not by whether their GameObject is active.
            Collider[] colliders = BoatInteractionRouting.GetManagerColliders(boat);
            if (colliders == null)
            {
                return false;
            }

            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider.enabled)
                {
                    continue;
                }

                if (!found)
                {
                    bounds = collider.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }

            return found;
        }

        /// <summary>
        /// Resolves which boat a raycast hit belongs to. It first checks the parent chain of the
        /// hit collider, then that of the hit transform, then scans every spawned boat's manager
        /// colliders. Returns null when none matches or the match is not spawned.
        /// </summary>
        internal static Boat FindBoatForProjectileHit(RaycastHit hit)
        {
            Collider hitCollider = hit.collider;
            Transform hitTransform = hit.transform;
            if (hitCollider == null || hitTransform == null)
            {
                return null;
            }

            // Prefer an exact collider/transform relationship. This is important because
            // Boat.GetComponentInParent<T>() can be unreliable if the hit is on a child
            // renderer that is not exactly parented under the replaced vanilla boat.
            Boat result = null;
            try
            {
                // GetComponentInParent checks the collider's own GameObject first and then its
                // ancestors.
                result = hitCollider.GetComponentInParent<Boat>();
            }
            catch
            {
                result = null;
            }

            if (result == null)
            {
                try
                {
                    result = hitTransform.GetComponentInParent<Boat>();
                }
                catch
                {
                    result = null;
                }
            }

            // A manager collider matches when it is the same collider, shares the hit transform,
            // or either transform is a descendant of the other.
            if (result == null)
            {
                Boat[] allBoats;
                try
                {
                    allBoats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
                }
                catch
                {
                    allBoats = null;
                }

                if (allBoats != null)
                {
                    // The search stops at the first matching boat. FindObjectsSortMode.None gives
                    // no defined order, so if two boats' colliders both match, which one is chosen
                    // is not fixed.
                    for (int i = 0; i < allBoats.Length && result == null; i++)
                    {
                        Boat candidate = allBoats[i];
                        if (candidate == null || !candidate.IsSpawned)
                        {
                            continue;
                        }

                        Collider[] colliders = BoatInteractionRouting.GetManagerColliders(candidate);
                        if (colliders == null)
                        {
                            continue;
                        }

                        for (int j = 0; j < colliders.Length; j++)
                        {
                            Collider col = colliders[j];
                            if (col == null)
                            {
                                continue;
                            }

                            Transform candidateTransform;
                            try
                            {
                                candidateTransform = col.transform;
                            }
                            catch
                            {
                                continue;
                            }

                            if (candidateTransform == null)
                            {
                                continue;
                            }

                            bool sameColliderOrTransform = col == hitCollider || candidateTransform == hitTransform;
                            if (!sameColliderOrTransform)
                            {
                                try
                                {
                                    sameColliderOrTransform =
                                        hitTransform.IsChildOf(candidateTransform) ||
                                        candidateTransform.IsChildOf(hitTransform);
                                }
                                catch
                                {
                                    sameColliderOrTransform = false;
                                }
                            }

                            if (sameColliderOrTransform)
                            {
                                result = candidate;
                                break;
                            }
                        }
                    }
                }
            }

            // The final spawn check also covers boats found through the parent-chain lookups,
            // which did not test IsSpawned.
            return result != null && result.IsSpawned ? result : null;
        }

        /// <summary>
        /// Applies a projectile's own damage value to the boat it hit and shows feedback using the
        /// projectile type.
        /// </summary>
        internal static void TryApplyProjectileDamage(Projectile projectile, ProjectileType projectileType, RaycastHit hit)
        {
            if (projectile == null)
            {
                return;
            }

            Collider hitCollider = hit.collider;
            Transform hitTransform = hit.transform;
            if (hitCollider == null || hitTransform == null)
            {
                return;
            }

            try
            {
                // Hits on disabled colliders or on inactive objects do nothing.
                if (!hitCollider.enabled || hitCollider.gameObject == null || !hitCollider.gameObject.activeInHierarchy)
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            Boat boat = FindBoatForProjectileHit(hit);
            if (boat == null || IsSinking(boat))
            {
                return;
            }

            // Damage is at least 1, so a projectile that reports zero damage still removes 1
            // health.
            float damage = Mathf.Max(1, projectile.Damage);
            bool damageChanged = ApplyDamage(boat, damage);

            // Prefer the exact projectile hit point. In fixed-tick/projectile pools, hit.point can be
            // occasionally zero while hit.transform is still valid, which made damage text appear from
            // (0,0,0). Fall back to the collider/transform only when needed.
            Vector3 feedbackPoint = hit.point;
            // Only an exact zero vector triggers the fallback, so a real hit at the world origin
            // would also be moved to the transform position.
            if (feedbackPoint == Vector3.zero)
            {
                feedbackPoint = hitTransform != null ? hitTransform.position : boat.transform.position;
            }

            if (damageChanged)
            {
                BoatNativeHitFeedbackRouting.Show(feedbackPoint, damage, IsSinking(boat), projectileType);
            }

            ShowCollisionStyleDamageText(feedbackPoint, damage, IsSinking(boat));
        }

        /// <summary>
        /// Turns a collision against a boat into damage. It ignores the boat's own colliders,
        /// anything under a Disc, non-boat objects that look like projectiles, and speeds below
        /// 3.5. A second boat is not excluded, so boat-to-boat collisions count.
        /// </summary>
        internal static void TryApplyImpactDamage(Boat boat, Collider other, float impactSpeed, Vector3? hitPoint = null)
        {
            if (boat == null || other == null)
            {
                return;
            }

            Boat otherBoat = other.GetComponentInParent<Boat>();
            if (otherBoat == boat)
            {
                return;
            }

            Disc disc = other.GetComponentInParent<Disc>();
            if (disc != null)
            {
                return;
            }

            if (otherBoat == null && LooksLikeProjectile(other))
            {
                return;
            }

            if (impactSpeed < MinimumImpactSpeed)
            {
                return;
            }

            // The debounce is keyed only by the other object, not by the boat and object together.
            // One object touching two boats within 0.2 s therefore damages only the first boat.
            int identity = GetImpactIdentity(other);
            float last;
            if (RecentImpactObjects.TryGetValue(identity, out last) && Time.unscaledTime - last < 0.2f)
            {
                return;
            }
            RecentImpactObjects[identity] = Time.unscaledTime;

            float speedAboveThreshold = Mathf.Max(0f, impactSpeed - 2.5f);
            // Damage grows with the square of the speed above 2.5 and is clamped to 2..500. For
            // example, speed 3.5 gives 1² × 2 = 2; speed 10 gives 7.5² × 2 = 112.5; from about
            // 18.3 upward the result is capped at 500.
            float damage = Mathf.Clamp(speedAboveThreshold * speedAboveThreshold * 2f, 2f, 500f);

            bool damageChanged = ApplyDamage(boat, damage);
            // Without an explicit contact point, the feedback appears at the centre of the other
            // collider's bounds.
            Vector3 contactPoint = hitPoint.HasValue ? hitPoint.Value : other.bounds.center;
            if (damageChanged)
            {
                BoatNativeHitFeedbackRouting.Show(contactPoint, damage, IsSinking(boat));
            }
            ShowCollisionStyleDamageText(contactPoint, damage, IsSinking(boat));
        }

        /// <summary>
        /// Handles a left-mouse press on the frame it happens, unless the boat colour editor is
        /// open. The player counts as melee-like with 3.5 units of reach when holding nothing, and
        /// as ranged with 250 units of reach otherwise.
        /// </summary>
        private static void TryApplyUniversalAttackFallback()
        {
            if (Plugin.IsBoatColorEditorOpen())
            {
                return;
            }

            bool fireInput = Input.GetMouseButtonDown(0);
            if (!fireInput)
            {
                return;
            }

            Player player = Player.LocalPlayer;
            Camera camera = Camera.main;
            if (player == null || camera == null)
            {
                return;
            }

            Component heldItem = player.Holding == null ? null : player.Holding.HeldItem;
            bool meleeLike = heldItem == null;
            float maxRange = meleeLike ? 3.5f : 250f;

            Boat targetBoat;
            Vector3 hitPoint;
            // The ray goes through the screen centre, so targeting follows the crosshair rather
            // than the mouse position.
            Ray aimRay = camera.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
            if (!TryFindBoatNearAimLine(aimRay.origin, aimRay.direction, maxRange, out targetBoat, out hitPoint))
            {
                return;
            }

            // The held item is preferred as the damage source, and the player itself is used when
            // nothing is held.
            ApplyAttackToBoat(targetBoat, hitPoint, heldItem != null ? heldItem : (object)player, meleeLike);
        }

        /// <summary>
        /// Chooses the boat best aligned with an aim line. A boat qualifies when its bounds centre
        /// projects onto the line between 0 and maximumDistance, and either its box lies within a
        /// size-based sideways tolerance of that point or its centre lies within a size- and
        /// distance-based angle. The lowest combined score wins.
        /// </summary>
        private static bool TryFindBoatNearAimLine(Vector3 origin, Vector3 direction, float maximumDistance, out Boat targetBoat, out Vector3 hitPoint)
        {
            targetBoat = null;
            hitPoint = Vector3.zero;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            // Normalizing makes the dot product below a distance in world units.
            direction.Normalize();
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            float bestScore = float.MaxValue;
            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // EnsureBoat also registers boats that are seen here for the first time.
                DamageState state = EnsureBoat(boat);
                if (state != null && state.Sinking)
                {
                    continue;
                }

                // Generic final-hit fallback. This deliberately does not depend on the old vanilla boat model.
                Bounds bounds;
                if (!TryGetBoatWorldBounds(boat, out bounds))
                {
                    continue;
                }

                Vector3 toBoat = bounds.center - origin;
                float along = Vector3.Dot(toBoat, direction);
                // Only the projection of the bounds centre is range-checked, so a long boat whose
                // centre lies just past maximumDistance is rejected even if its near end is in
                // reach.
                if (along < 0f || along > maximumDistance)
                {
                    continue;
                }

                Vector3 lineHit = origin + direction * along;
                Vector3 closest = bounds.ClosestPoint(lineHit);
                float side = Vector3.Distance(lineHit, closest);
                // The sideways tolerance is 30% of the extent magnitude, clamped to 0.65..2.5. For
                // example, magnitude 5 gives 1.5, magnitude 1 gives 0.65, and magnitude 20 gives
                // 2.5.
                float acceptedSide = Mathf.Max(0.65f, Mathf.Min(2.5f, bounds.extents.magnitude * 0.3f));

                Vector3 toCenter = (bounds.center - origin).normalized;
                float centerAngle = Vector3.Angle(direction, toCenter);
                // The angle tolerance widens for big or close boats. For example, magnitude 5 at
                // 20 units gives 2 + 5/20 × 20 = 7°; at 100 units it gives 3°. Distances under 2
                // are treated as 2, and the result is clamped to 2..9°.
                float acceptedAngle = Mathf.Clamp(2f + (bounds.extents.magnitude / Mathf.Max(2f, along) * 20f), 2f, 9f);
                bool acceptedBySide = side <= acceptedSide;
                bool acceptedByAngle = centerAngle <= acceptedAngle;
                if (!acceptedBySide && !acceptedByAngle)
                {
                    continue;
                }

                // Sideways miss is weighted 4 per unit and angle 2 per degree on top of distance.
                // A boat slightly off-line but closer can therefore still beat a farther boat that
                // is dead centre.
                float score = along + side * 4f + centerAngle * 2f;
                if (score < bestScore)
                {
                    bestScore = score;
                    targetBoat = boat;
                    // A boat accepted only by angle reports its bounds centre as the hit point
                    // instead of the nearest box point.
                    hitPoint = acceptedBySide ? closest : bounds.center;
                }
            }

            return targetBoat != null;
        }

        /// <summary>
        /// Same union-of-renderers, then-colliders box as TryGetBoatDamageBounds. It is used by the
        /// aim-line search.
        /// </summary>
        private static bool TryGetBoatWorldBounds(Boat boat, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (boat == null)
            {
                return false;
            }

            bool found = false;
            Renderer[] renderers;
            try
            {
                renderers = boat.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                renderers = null;
            }
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null || !renderer.enabled || renderer.gameObject == null || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    if (!found)
                    {
                        bounds = renderer.bounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }
            }

            if (found)
            {
                return true;
            }

            Collider[] colliders = BoatInteractionRouting.GetManagerColliders(boat);
            if (colliders == null)
            {
                return false;
            }

            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider.enabled)
                {
                    continue;
                }

                if (!found)
                {
                    bounds = collider.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }

            return found;
        }

        /// <summary>
        /// Applies one attack to the chosen boat, debounced per boat for 0.055 s. Feedback requires
        /// a real health change, but the damage text is requested whether or not health changed.
        /// </summary>
        private static void ApplyAttackToBoat(Boat targetBoat, Vector3 hitPoint, object damageSource, bool meleeLike)
        {
            if (targetBoat == null)
            {
                return;
            }

            float lastFallback;
            if (RecentDirectShots.TryGetValue(targetBoat, out lastFallback) && Time.unscaledTime - lastFallback < 0.055f)
            {
                return;
            }
            RecentDirectShots[targetBoat] = Time.unscaledTime;

            // Melee attacks fall back to zero, which ApplyDamage ignores; ranged attacks fall back
            // to 250 when reflection finds no damage value.
            float damage = ResolveRealDamageDeep(damageSource, meleeLike ? FallbackFistDamage : FallbackShotDamage);
            bool damageChanged = ApplyDamage(targetBoat, damage);

            if (damageChanged)
            {
                BoatNativeHitFeedbackRouting.Show(hitPoint, damage, IsSinking(targetBoat));
            }

            if (!BoatNativeAttackBridge.TryShowNativeDamageText(hitPoint, damage))
            {
                ShowDamagePopup(hitPoint, damage);
            }
        }

        /// <summary>
        /// Entry point for an intercepted native attack call, given its source object, arguments
        /// and method. Damage is taken, in order, from a damage-like argument, from the source's
        /// object graph, from the held item, from the player's components, from a creature hit seen
        /// within the last second, and finally from the fixed fallback.
        /// </summary>
        internal static void HandleExactNativeAttack(object attackSource, object[] arguments, MethodBase originalMethod, bool meleeLike)
        {
            Player player = Player.LocalPlayer;
            Camera camera = Camera.main;
            if (player == null || camera == null)
            {
                return;
            }

            Component heldItem = player.Holding == null ? null : player.Holding.HeldItem;
            string methodName = originalMethod == null ? string.Empty : originalMethod.Name;
            // Calls from these methods are treated as per-frame checks, so they count only on the
            // frame the left mouse button goes down.
            bool continuousCheck = methodName == "FindPunchTarget" || methodName == "PunchInput" || methodName == "UpdateFist";
            if (Plugin.IsBoatColorEditorOpen())
            {
                return;
            }

            if (continuousCheck && !Input.GetMouseButtonDown(0))
            {
                return;
            }

            // Slightly longer reach than the fallback paths: 3.75 for melee and 300 for ranged
            // attacks.
            float maxRange = meleeLike ? 3.75f : 300f;
            Ray aimRay = camera.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
            Boat targetBoat;
            Vector3 hitPoint;
            if (!TryFindBoatNearAimLine(aimRay.origin, aimRay.direction, maxRange, out targetBoat, out hitPoint))
            {
                return;
            }

            float nativeDamage;
            if (!TryResolveDamageFromNativeArguments(originalMethod, arguments, out nativeDamage))
            {
                // Prefer the exact value from the native slap path when the call itself does not
                // receive a damage argument. This covers normal throwables, tools, and fist/faraway
                // attacks that keep their original melee semantics.
                float attackDamage = ResolveRealDamageDeep(attackSource, -1f);
                if (attackDamage <= 0f && heldItem != null)
                {
                    attackDamage = ResolveRealDamageDeep(heldItem, -1f);
                }
                if (attackDamage <= 0f)
                {
                    attackDamage = ResolveRealDamageFromPlayerHierarchy(player);
                }

                // Values of zero or less from every reflection step fall through to the
                // creature-hit cache and then to the fixed fallback.
                if (attackDamage > 0f)
                {
                    nativeDamage = attackDamage;
                }
                else if (_lastObservedNativeCreatureDamage > 0f && Time.unscaledTime - _lastObservedNativeCreatureDamageAt < 1.0f)
                {
                    nativeDamage = _lastObservedNativeCreatureDamage;
                }
                else
                {
                    nativeDamage = meleeLike ? FallbackFistDamage : FallbackShotDamage;
                }
            }

            ApplyNativeDamagePathToBoat(targetBoat, hitPoint, nativeDamage);
        }

        /// <summary>
        /// Scans every component under the player for a readable damage value and ranks them by
        /// type name: 50 for shoot, gun or weapon, 30 for punch or melee, and 0 otherwise. The
        /// comparison is strict, so among components of equal rank the first one in hierarchy order
        /// wins. Returns -1 when none has a value.
        /// </summary>
        private static float ResolveRealDamageFromPlayerHierarchy(Player player)
        {
            if (player == null)
            {
                return -1f;
            }

            Component[] components;
            try
            {
                components = player.GetComponentsInChildren<Component>(true);
            }
            catch
            {
                return -1f;
            }
            if (components == null)
            {
                return -1f;
            }

            float best = -1f;
            int bestScore = int.MinValue;
            for (int i = 0; i < components.Length; i++)
            {
                Component candidate = components[i];
                if (candidate == null)
                {
                    continue;
                }

                Type type = candidate.GetType();
                string name = type.Name.ToLowerInvariant();
                // The checks run in order, so a type name containing both "gun" and "punch" gets
                // 50.
                int namePriority =
                    name.Contains("shoot") || name.Contains("gun") || name.Contains("weapon") ? 50 :
                    name.Contains("punch") || name.Contains("melee") ? 30 :
                    0;

                float damage;
                if (!TryReadDamageValue(candidate, out damage))
                {
                    continue;
                }

                // bestScore starts at int.MinValue, so even a rank-0 component with a readable
                // damage value is used when nothing better exists.
                if (namePriority > bestScore)
                {
                    bestScore = namePriority;
                    best = damage;
                }
            }

            return best;
        }

        /// <summary>
        /// Applies a hit that native creature code delivered to a proxy creature standing in for a
        /// boat. Damage comes from the call arguments or falls back through the held item or
        /// player, the player's components, the recent creature-hit cache and the fixed fallback.
        /// The proxy's position is used as the hit point unless the aim line picks the same boat.
        /// </summary>
        internal static void HandleCreatureProxyHit(Boat boat, Creature proxy, object[] arguments, MethodBase originalMethod)
        {
            if (boat == null || proxy == null || IsSinking(boat))
            {
                return;
            }

            float nativeDamage;
            if (!TryResolveDamageFromNativeArguments(originalMethod, arguments, out nativeDamage))
            {
                Player player = Player.LocalPlayer;
                Component heldItem = player == null || player.Holding == null ? null : player.Holding.HeldItem;
                // With nothing held, the player object itself is searched as the damage source.
                nativeDamage = ResolveRealDamageDeep(heldItem != null ? (object)heldItem : player, -1f);
                if (nativeDamage <= 0f && player != null)
                {
                    nativeDamage = ResolveRealDamageFromPlayerHierarchy(player);
                }
                if (nativeDamage <= 0f && _lastObservedNativeCreatureDamage > 0f && Time.unscaledTime - _lastObservedNativeCreatureDamageAt < 1.0f)
                {
                    nativeDamage = _lastObservedNativeCreatureDamage;
                }
                if (nativeDamage <= 0f)
                {
                    // With nothing held this lands on the zero fist fallback, which
                    // ApplyNativeDamagePathToBoat then rejects.
                    nativeDamage = heldItem == null ? FallbackFistDamage : FallbackShotDamage;
                }
            }

            // Put normal melee and bullet effects on the exact impact point the native creature
            // hit code selected. Re-raycasting through a moving proxy can put the text at the
            // camera/weapon side even while the damage routing is otherwise correct.
            Vector3 hitPoint = proxy.transform.position;
            Camera camera = Camera.main;
            if (camera != null)
            {
                Ray aimRay = camera.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
                Boat targetBoat;
                Vector3 boatHitPoint;
                const float centreAimRange = 300f;
                // The aim-derived point replaces the proxy position only when the aim-line search
                // picks this same boat, so aiming at a different boat cannot move the text.
                if (TryFindBoatNearAimLine(aimRay.origin, aimRay.direction, centreAimRange, out targetBoat, out boatHitPoint) && targetBoat == boat)
                {
                    hitPoint = boatHitPoint;
                }
            }

            ApplyNativeDamagePathToBoat(boat, hitPoint, nativeDamage);
        }

        /// <summary>
        /// Records the damage from hits on real creatures so that boat attack paths can reuse it
        /// shortly afterwards. Proxy creatures are excluded, so boat hits never feed back into the
        /// cache.
        /// </summary>
        internal static void ObserveNativeCreatureHit(Creature creature, object[] arguments, MethodBase originalMethod)
        {
            if (creature == null || BoatCreatureProxyRouting.IsProxy(creature))
            {
                return;
            }

            float nativeDamage;
            if (!TryResolveDamageFromNativeArguments(originalMethod, arguments, out nativeDamage))
            {
                return;
            }

            _lastObservedNativeCreatureDamage = nativeDamage;
            _lastObservedNativeCreatureDamageAt = Time.unscaledTime;
        }

        /// <summary>
        /// Handles a native creature-health call made during an attack. It treats the attack as
        /// melee when nothing is held or when the method or its declaring type names a fist, punch,
        /// melee, hands or kick. Unlike HandleExactNativeAttack it checks neither the colour editor
        /// nor the mouse button.
        /// </summary>
        internal static void HandleCreatureDamagePathAttack(object attackSource, object[] arguments, MethodBase originalMethod)
        {
            Player player = Player.LocalPlayer;
            Camera camera = Camera.main;
            if (player == null || camera == null)
            {
                return;
            }

            // Consume the exact native fist/weapon value when the creature health path asks for
            // damage. This makes both faraway fist and normal melee/shotgun/raygun flow through
            // the same value source instead of a generic fallback.
            Component heldItem = player.Holding == null ? null : player.Holding.HeldItem;
            bool meleeLike = heldItem == null;
            if (originalMethod != null)
            {
                string declaring = originalMethod.DeclaringType == null ? string.Empty : originalMethod.DeclaringType.Name;
                string methodName = originalMethod.Name;
                string nativeName = (declaring + " " + methodName).ToLowerInvariant();
                // Example: a method UpdateFist declared on a type PlayerHands gives "playerhands
                // updatefist", which contains "fist", so reach drops to 3.5 and the fallback
                // becomes 0.
                if (nativeName.Contains("fist") || nativeName.Contains("punch") || nativeName.Contains("melee") || nativeName.Contains("hands") || nativeName.Contains("kick"))
                {
                    meleeLike = true;
                }
            }

            float range = meleeLike ? 3.5f : 250f;
            Ray aimRay = camera.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
            Boat targetBoat;
            Vector3 hitPoint;
            if (!TryFindBoatNearAimLine(aimRay.origin, aimRay.direction, range, out targetBoat, out hitPoint))
            {
                return;
            }

            float nativeDamage;
            if (!TryResolveDamageFromNativeArguments(originalMethod, arguments, out nativeDamage))
            {
                // The explicit attack source is searched first, then the held item, then the
                // player.
                float sourceDamage = ResolveRealDamageDeep(attackSource != null ? attackSource : (heldItem != null ? (object)heldItem : (object)player), -1f);
                if (sourceDamage > 0f)
                {
                    nativeDamage = sourceDamage;
                }
                else if (_lastObservedNativeCreatureDamage > 0f && Time.unscaledTime - _lastObservedNativeCreatureDamageAt < 0.75f)
                {
                    nativeDamage = _lastObservedNativeCreatureDamage;
                }
                else
                {
                    nativeDamage = meleeLike ? FallbackFistDamage : FallbackShotDamage;
                }
            }

            ApplyNativeDamagePathToBoat(targetBoat, hitPoint, nativeDamage);
        }

        /// <summary>
        /// Final step of the native attack paths, with the shortest per-boat debounce at 0.045 s.
        /// It rejects damage of zero or less before touching the debounce, so the zero fist
        /// fallback leaves no timestamp behind.
        /// </summary>
        private static void ApplyNativeDamagePathToBoat(Boat targetBoat, Vector3 hitPoint, float damage)
        {
            if (targetBoat == null || damage <= 0f)
            {
                return;
            }

            float lastNativeHit;
            if (RecentDirectShots.TryGetValue(targetBoat, out lastNativeHit) && Time.unscaledTime - lastNativeHit < 0.045f)
            {
                return;
            }
            // Recorded before damage is applied, so the timestamp also blocks the other paths that
            // share RecentDirectShots.
            RecentDirectShots[targetBoat] = Time.unscaledTime;

            bool damageChanged = ApplyDamage(targetBoat, damage);
            if (damageChanged)
            {
                BoatNativeHitFeedbackRouting.Show(hitPoint, damage, IsSinking(targetBoat));
            }

            // Native text is preferred because it is emitted by whichever fist/weapon game path
            // actually resolved the damage. Fall back to our own popup only if no native text
            // can be shown in the current scene.
            if (!BoatNativeAttackBridge.TryShowNativeDamageText(hitPoint, damage))
            {
                ShowDamagePopup(hitPoint, damage);
            }
        }

        /// <summary>
        /// Extracts a damage value from intercepted call arguments in two ways. A numeric argument
        /// counts when its parameter name scores above zero. Any argument object with a readable
        /// damage member counts with a score of at least 40. The highest-scoring positive value up
        /// to 100000 wins.
        /// </summary>
        private static bool TryResolveDamageFromNativeArguments(MethodBase method, object[] arguments, out float damage)
        {
            damage = 0f;
            if (arguments == null || arguments.Length == 0)
            {
                return false;
            }

            ParameterInfo[] parameters = null;
            try
            {
                parameters = method == null ? null : method.GetParameters();
            }
            catch
            {
                parameters = null;
            }

            // Only trust a positive actual argument with a damage-like parameter name. This prevents
            // collider dimensions or distances from being mistaken for attack damage.
            int bestScore = int.MinValue;
            float best = 0f;
            for (int i = 0; i < arguments.Length; i++)
            {
                object raw = arguments[i];
                if (raw == null)
                {
                    continue;
                }

                // Parameter names are matched by position. When the parameters cannot be read,
                // every name is empty and only argument objects with damage members can qualify.
                string pname = (parameters != null && i < parameters.Length && parameters[i] != null) ? parameters[i].Name : string.Empty;
                int score = GetNativeDamageParameterScore(pname);
                float value;
                if (score > 0 && TryConvertPositiveDamage(raw, out value) && value <= 100000f && score > bestScore)
                {
                    bestScore = score;
                    best = value;
                }

                // If the native method does not name the argument well enough, still accept an argument
                // object that exposes a damage-like member as an exact damage candidate.
                if (TryReadDamageValue(raw, out value) && value > 0f && value <= 100000f)
                {
                    // Example: an "amount" argument of 20 scores 35, while a hit-info argument
                    // whose Damage field holds 45 scores max(40, 0) = 40, so 45 is chosen.
                    int argScore = Math.Max(40, score);
                    if (argScore > bestScore)
                    {
                        bestScore = argScore;
                        best = value;
                    }
                }
            }

            // If only zero-scored names appear and no argument object carries damage, no value is
            // reported and callers use their fallbacks.
            if (bestScore <= 0 || best <= 0f)
            {
                return false;
            }

            damage = best;
            return true;
        }

        /// <summary>
        /// Scores a parameter name by how surely it holds damage. For example, "damage" scores 100,
        /// "baseDamage" 90, "hitPower" 70, "amount" 35 and "radius" 0. The checks run in order, so
        /// "damageValue" gets 90 rather than 35.
        /// </summary>
        private static int GetNativeDamageParameterScore(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }

            string n = name.ToLowerInvariant();
            if (n == "damage" || n == "dmg") return 100;
            if (n.Contains("damage") || n.Contains("dmg")) return 90;
            if (n.Contains("hitpower") || n.Contains("attackpower") || n.Contains("power")) return 70;
            if (n.Contains("amount") || n.Contains("value")) return 35;
            return 0;
        }

        /// <summary>
        /// Aim-line variant for native attacks that carry no arguments. An empty hand forces melee
        /// reach (3.5) and the melee fallback of zero, even when meleeLike is false.
        /// </summary>
        internal static void HandleNativeAttack(object attackSource, bool meleeLike)
        {
            Player player = Player.LocalPlayer;
            Camera camera = Camera.main;
            if (player == null || camera == null)
            {
                return;
            }

            Component heldItem = player.Holding == null ? null : player.Holding.HeldItem;
            float maxRange = meleeLike || heldItem == null ? 3.5f : 250f;

            Boat targetBoat;
            Vector3 hitPoint;
            Ray aimRay = camera.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
            if (!TryFindBoatNearAimLine(aimRay.origin, aimRay.direction, maxRange, out targetBoat, out hitPoint))
            {
                return;
            }

            ApplyAttackToBoat(targetBoat, hitPoint, attackSource != null ? attackSource : (heldItem != null ? (object)heldItem : player), meleeLike || heldItem == null);
        }

        /// <summary>
        /// Picks the spawned, non-sinking boat whose visual or collider boxes the ray enters first
        /// within maximumDistance. Each match lowers the limit, so later boats must be hit closer
        /// to win.
        /// </summary>
        private static bool TryFindAimedBoat(Ray ray, float maximumDistance, out Boat targetBoat, out Vector3 hitPoint)
        {
            targetBoat = null;
            hitPoint = Vector3.zero;
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            float bestDistance = maximumDistance;
            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy)
                {
                    continue;
                }

                DamageState boatState = EnsureBoat(boat);
                if (boatState != null && boatState.Sinking)
                {
                    continue;
                }

                float distance;
                Vector3 boatHitPoint;
                if (!TryIntersectBoatVisualBounds(boat, ray, bestDistance, out distance, out boatHitPoint))
                {
                    continue;
                }

                bestDistance = distance;
                targetBoat = boat;
                hitPoint = boatHitPoint;
            }

            return targetBoat != null;
        }


        /// <summary>
        /// Finds the nearest non-negative entry distance of the ray into any enabled, active
        /// renderer box or manager-collider box of the boat. Colliders are tested even after a
        /// renderer hit, and a closer collider box replaces the renderer result.
        /// </summary>
        private static bool TryIntersectBoatVisualBounds(Boat boat, Ray ray, float maximumDistance, out float distance, out Vector3 hitPoint)
        {
            distance = maximumDistance;
            hitPoint = Vector3.zero;
            bool found = false;

            Renderer[] renderers;
            try
            {
                renderers = boat.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                renderers = null;
            }
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null || !renderer.enabled || renderer.gameObject == null || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    float hitDistance;
                    if (!renderer.bounds.IntersectRay(ray, out hitDistance) || hitDistance < 0f || hitDistance > distance)
                    {
                        continue;
                    }

                    found = true;
                    distance = hitDistance;
                    hitPoint = ray.GetPoint(hitDistance);
                }
            }

            Collider[] colliders = BoatInteractionRouting.GetManagerColliders(boat);
            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || !collider.enabled || collider.gameObject == null || !collider.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    float hitDistance;
                    if (!collider.bounds.IntersectRay(ray, out hitDistance) || hitDistance < 0f || hitDistance > distance)
                    {
                        continue;
                    }

                    found = true;
                    distance = hitDistance;
                    hitPoint = ray.GetPoint(hitDistance);
                }
            }

            // distance starts at maximumDistance and only decreases, so whenever a box was hit the
            // final comparison also holds.
            return found && distance <= maximumDistance;
        }

        /// <summary>
        /// Builds a world-space TextMesh 0.35 units above the point, coloured pure red for a lethal
        /// hit and orange-red otherwise, drawn with a high sorting order. BoatDamagePopup is
        /// attached to it, and the object is destroyed after 1.05 s.
        /// </summary>
        private static void ShowDamagePopup(Vector3 worldPosition, float damage, bool lethalHit = false)
        {
            GameObject go = new GameObject("Syrolor Boat Damage Text");
            go.transform.position = worldPosition + Vector3.up * 0.35f;
            TextMesh text = go.AddComponent<TextMesh>();
            // The shown value is never below 1, so a damage of 0.4 displays "1". Mathf.RoundToInt
            // rounds halves to the even integer, so 48.5 shows "48" and 49.5 shows "50".
            text.text = Mathf.Max(1, Mathf.RoundToInt(damage)).ToString(CultureInfo.InvariantCulture);
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.fontSize = 42;
            text.characterSize = 0.055f;
            text.color = lethalHit ? Color.red : new Color(1f, 0.28f, 0.18f, 1f);
            text.fontStyle = FontStyle.Bold;
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.sortingOrder = 5000;
            }

            BoatDamagePopup popup = go.AddComponent<BoatDamagePopup>();
            popup.Initialize(text);
            Object.Destroy(go, 1.05f);
        }

        /// <summary>
        /// Lazily creates the state of a spawned boat and, on every call, makes sure the boat's
        /// body object has a BoatDamageReceiver pointing back at this boat. Most queries and damage
        /// paths call it, so it doubles as the registration hook. Returns null for unspawned boats.
        /// </summary>
        private static DamageState EnsureBoat(Boat boat)
        {
            if (boat == null || !boat.IsSpawned)
            {
                return null;
            }

            DamageState state;
            if (!States.TryGetValue(boat, out state) || state == null)
            {
                state = new DamageState();
                // The hidden physics rig is preferred, and the first Rigidbody in the boat's
                // hierarchy is used otherwise.
                state.Body = boat.HiddenPhysicsRig ?? boat.GetComponentInChildren<Rigidbody>();
                States[boat] = state;
            }

            // The receiver goes on the rigidbody's GameObject when one exists, and on the boat's
            // own transform otherwise.
            Transform bodyTransform = ResolveBody(boat, state) != null ? state.Body.transform : boat.transform;
            BoatDamageReceiver receiver = bodyTransform.GetComponent<BoatDamageReceiver>();
            if (receiver == null)
            {
                receiver = bodyTransform.gameObject.AddComponent<BoatDamageReceiver>();
            }
            // Reassigned on every call, so a receiver that was copied or reused always ends up
            // referring to the current boat.
            receiver.Boat = boat;

            return state;
        }

        /// <summary>
        /// Looks the body up again when the cached reference is missing or destroyed, using Unity's
        /// null check. It does not touch States.
        /// </summary>
        private static Rigidbody ResolveBody(Boat boat, DamageState state)
        {
            if (state.Body == null)
            {
                state.Body = boat.HiddenPhysicsRig ?? boat.GetComponentInChildren<Rigidbody>();
            }

            return state.Body;
        }

        /// <summary>
        /// The only place health is reduced. For example, 7500 minus 250 leaves 7250 and returns
        /// true; a boat at 100 health hit for 250 drops to 0, starts sinking and still returns
        /// true. Null, unspawned or sinking boats and non-positive amounts return false.
        /// </summary>
        private static bool ApplyDamage(Boat boat, float amount)
        {
            if (boat == null || amount <= 0f)
            {
                return false;
            }

            DamageState state = EnsureBoat(boat);
            if (state == null || state.Sinking)
            {
                return false;
            }

            float previousHealth = state.Health;
            // Health is floored at zero, so overkill never produces a negative value.
            state.Health = Mathf.Max(0f, state.Health - amount);
            bool changed = state.Health < previousHealth;

            if (state.Health <= 0f)
            {
                BeginSinking(boat, state);
            }

            return changed;
        }

        /// <summary>
        /// Turns a boat into a sinking wreck, once only. It pins health to 0, starts the deletion
        /// timer, stops the follow and cruise routines and the driver, disables water-related
        /// components, and freezes the rigidbody into kinematic mode for FixedUpdate to move.
        /// </summary>
        private static void BeginSinking(Boat boat, DamageState state)
        {
            if (boat == null || state == null || state.Sinking)
            {
                return;
            }

            state.Health = 0f;
            state.Sinking = true;
            // The timer uses unscaled time, so pausing or slowing time scale does not delay server
            // deletion, even though the sink motion in FixedUpdate runs on physics steps.
            state.DeleteAt = Time.unscaledTime + SinkDeleteDelay;
            state.SinkAngularVelocity = new Vector3(0.16f, 0.05f, 0.24f);
            // This is an interim orientation; it is overwritten below by the body's rotation
            // whenever a body is found.
            state.SinkRotation = boat.HiddenPhysicsRig != null ? boat.HiddenPhysicsRig.rotation : boat.transform.rotation;

            // Abandon competing follow/cruise motion immediately so stale follow or cruise targets
            // cannot finish the approach after destruction.
            BoatFollowRouting.ClearForBoat(boat);
            BoatCruiseRouting.DisableForBoat(boat);

            try
            {
                // TrySetDriver(null) is attempted only when a driver is present.
                if (boat.Driver != null) boat.TrySetDriver(null);
            }
            catch
            {
                // Releasing the driver is best effort; the boat keeps sinking either way.
            }

            // Vanilla and phydisc boats can be pulled back up by their water/buoyancy components
            // if a broad disable sweep misses one of their private hook points. A destroyed boat
            // is a visual sinking object now, so explicitly remove/disable water-force behavior on
            // the boat hierarchy before handing it to the kinematic downward sink motion.
            DisableWaterBuoyancy(boat);

            // Water components are disabled before the body becomes kinematic, so no buoyancy code
            // runs against the frozen body.
            Rigidbody body = ResolveBody(boat, state);
            if (body != null)
            {
                // Velocities are zeroed while the body is still non-kinematic, then gravity and
                // collisions are turned off.
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.useGravity = false;
                body.detectCollisions = false;
                body.isKinematic = true;
                state.SinkRotation = body.rotation;
            }
        }

        /// <summary>
        /// Disables every behaviour under the boat whose type name or GameObject name looks water-
        /// or buoyancy-related. It also disables every trigger collider in the hierarchy, whatever
        /// its name.
        /// </summary>
        private static void DisableWaterBuoyancy(Boat boat)
        {
            if (boat == null)
            {
                return;
            }

            Behaviour[] behaviours;
            try
            {
                behaviours = boat.GetComponentsInChildren<Behaviour>(true);
            }
            catch
            {
                behaviours = null;
            }

            if (behaviours != null)
            {
                for (int i = 0; i < behaviours.Length; i++)
                {
                    Behaviour behaviour = behaviours[i];
                    // The object cast compares references, so the Boat component itself is never
                    // disabled.
                    if (behaviour == null || (object)behaviour == boat)
                    {
                        continue;
                    }

                    string typeName = behaviour.GetType().Name;
                    string objectName = behaviour.gameObject == null ? string.Empty : behaviour.gameObject.name;
                    if (!LooksLikeWaterBuoyancyName(typeName) && !LooksLikeWaterBuoyancyName(objectName))
                    {
                        continue;
                    }

                    try
                    {
                        behaviour.enabled = false;
                    }
                    catch
                    {
                        // Continue disabling any remaining water/buoyancy components; the
                        // kinematic sink remains authoritative if an object has disappeared.
                    }
                }
            }

            Collider[] colliders;
            try
            {
                colliders = boat.GetComponentsInChildren<Collider>(true);
            }
            catch
            {
                colliders = null;
            }

            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    // Only trigger colliders are disabled; solid colliders stay enabled, since the
                    // body's detectCollisions is turned off instead.
                    if (collider == null || !collider.isTrigger)
                    {
                        continue;
                    }

                    // Water trigger volumes can re-enable/consume an otherwise zero-density body on
                    // later physics updates. The server still keeps its own sink timer, so
                    // disabling the destroyed boat's trigger volumes only removes its buoyancy path.
                    try
                    {
                        collider.enabled = false;
                    }
                    catch
                    {
                        // Non-fatal. Visual sink remains active either way.
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring test. For example, "BuoyancyPoint" matches "buoy" and
        /// "OceanSampler" matches "ocean".
        /// </summary>
        private static bool LooksLikeWaterBuoyancyName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string lower = value.ToLowerInvariant();
            return lower.Contains("buoy") ||
                   lower.Contains("float") ||
                   lower.Contains("water") ||
                   lower.Contains("ocean") ||
                   lower.Contains("sea");
        }

        /// <summary>
        /// Runs only while the plugin instance exists and a FishNet server is started. Clients
        /// still show the sink but never remove the boat themselves. Expired boats are collected
        /// first and handed to the plugin afterwards, so the handler can change States without
        /// invalidating the enumeration.
        /// </summary>
        private static void ProcessExpiredSinkingBoats()
        {
            if (States.Count == 0)
            {
                return;
            }

            if (Plugin.Instance == null || !InstanceFinder.IsServerStarted)
            {
                return;
            }

            List<Boat> expired = new List<Boat>();
            foreach (KeyValuePair<Boat, DamageState> pair in States)
            {
                Boat boat = pair.Key;
                DamageState state = pair.Value;
                if (boat == null || state == null || !state.Sinking)
                {
                    continue;
                }

                if (Time.unscaledTime >= state.DeleteAt)
                {
                    expired.Add(boat);
                }
            }

            for (int i = 0; i < expired.Count; i++)
            {
                Boat boat = expired[i];
                if (boat == null)
                {
                    continue;
                }

                Plugin.Instance.HandleDestroyedBoatAfterSink(boat);
            }
        }

        /// <summary>
        /// Looks for a damage value in three stages. It first reads the source directly, then, for
        /// a component, checks ResolveRealDamage. Last it walks the source's object graph
        /// breadth-first, following only object-typed members whose names suggest item, weapon or
        /// damage data. The walk stops after 96 objects and returns the fallback when nothing is
        /// found.
        /// </summary>
        private static float ResolveRealDamageDeep(object source, float fallback)
        {
            if (source == null)
            {
                return fallback;
            }

            float direct;
            if (TryReadDamageValue(source, out direct))
            {
                return direct;
            }

            Component root = source as Component;
            if (root != null)
            {
                direct = ResolveRealDamage(root, -1f);
                if (direct > 0f)
                {
                    return direct;
                }
            }

            Queue<object> pending = new Queue<object>();
            // Reference identity keeps cycles from looping forever and stops objects with
            // overridden equality from being treated as already seen.
            HashSet<object> seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            pending.Enqueue(source);
            seen.Add(source);

            int visited = 0;
            // Some native guns keep damage in a private field, property, or an item-data object referenced
            // from maybe five layers of serialized/runtime objects. Walk only object graph roots the attack
            // method/gun gave us: no global scene scans, no constant placeholder damage, no per-frame reads
            // after the first value is found.
            while (pending.Count > 0 && visited < 96)
            {
                // Nulls and the source itself count toward the 96-object budget.
                object current = pending.Dequeue();
                visited++;
                if (current == null)
                {
                    continue;
                }

                // The source is skipped because it was already read before the walk began.
                if (current != source && TryReadDamageValue(current, out direct))
                {
                    return direct;
                }

                Type type = current.GetType();
                FieldInfo[] fields;
                try
                {
                    // Private fields are included, since damage is often held in non-public
                    // serialized members.
                    fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch
                {
                    fields = null;
                }

                if (fields != null)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo field = fields[i];
                        if (field == null || !ShouldInspectNestedDamageMember(field.Name, field.FieldType))
                        {
                            continue;
                        }

                        object child;
                        try
                        {
                            child = field.GetValue(current);
                        }
                        catch
                        {
                            continue;
                        }

                        if (child != null && seen.Add(child))
                        {
                            pending.Enqueue(child);
                        }
                    }
                }

                PropertyInfo[] properties;
                try
                {
                    properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch
                {
                    properties = null;
                }

                if (properties == null)
                {
                    continue;
                }

                for (int i = 0; i < properties.Length; i++)
                {
                    PropertyInfo property = properties[i];
                    // Indexers are skipped because they cannot be read without arguments.
                    if (property == null || !property.CanRead || property.GetIndexParameters().Length != 0 || !ShouldInspectNestedDamageMember(property.Name, property.PropertyType))
                    {
                        continue;
                    }

                    object child;
                    try
                    {
                        child = property.GetValue(current, null);
                    }
                    catch
                    {
                        continue;
                    }

                    if (child != null && seen.Add(child))
                    {
                        pending.Enqueue(child);
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// Decides whether a field or property is worth following in the graph walk. Primitives,
        /// enums, strings and Unity objects other than components and scriptable objects are
        /// excluded. The member name must then contain one of the listed words. For example,
        /// "weaponData" is followed, a Transform named "parent" is not, and a Material named
        /// "damageMaterial" is not.
        /// </summary>
        private static bool ShouldInspectNestedDamageMember(string memberName, Type memberType)
        {
            if (memberType == null || memberType.IsPrimitive || memberType.IsEnum || memberType == typeof(string))
            {
                return false;
            }

            // Object-like members only: scriptable definitions, weapon/gun data, stats, component graphs,
            // and native model/settings objects. Avoid Unity Objects that are not components/scriptables
            // because following arbitrary asset references could inspect unrelated scene objects.
            if (typeof(UnityEngine.Object).IsAssignableFrom(memberType) && !typeof(Component).IsAssignableFrom(memberType) && !typeof(ScriptableObject).IsAssignableFrom(memberType))
            {
                return false;
            }

            string lower = string.IsNullOrEmpty(memberName) ? string.Empty : memberName.ToLowerInvariant();
            return lower.Contains("item") || lower.Contains("data") || lower.Contains("stat") ||
                   lower.Contains("config") || lower.Contains("weapon") || lower.Contains("gun") ||
                   lower.Contains("ammo") || lower.Contains("projectile") || lower.Contains("attack") ||
                   lower.Contains("damage") || lower.Contains("definition") || lower.Contains("settings");
        }

        /// <summary>
        /// Searches a component's neighbourhood in order: the source itself, the other components
        /// on its GameObject, every component under it, and finally every component under its
        /// rigidbody. The first readable value wins, which keeps a gun's own damage ahead of child
        /// projectile or explosion parts.
        /// </summary>
        private static float ResolveRealDamage(Component source, float fallback)
        {
            if (source == null)
            {
                return fallback;
            }

            float damage;
            if (TryReadDamageValue(source, out damage))
            {
                return damage;
            }

            // Prefer the exact direct weapon component first. Explodable objects can carry an Explosion,
            // InspectionSegment, fuel/flame or Projectile child. Checking those child components
            // before the direct gun produced the bogus 500 value shown for near-50 normal guns.
            Component[] direct;
            try
            {
                direct = source.GetComponents<Component>();
            }
            catch
            {
                direct = null;
            }

            if (direct != null)
            {
                for (int i = 0; i < direct.Length; i++)
                {
                    Component component = direct[i];
                    if (component == null || component == source)
                    {
                        continue;
                    }

                    if (TryReadDamageValue(component, out damage))
                    {
                        return damage;
                    }
                }
            }

            // Then search native child weapon/projectile pieces, but not outer wrappers/parents first.
            Component[] children;
            try
            {
                // The children list also contains the components on the source's own GameObject,
                // so those are read a second time here.
                children = source.GetComponentsInChildren<Component>(true);
            }
            catch
            {
                children = null;
            }

            if (children != null)
            {
                for (int i = 0; i < children.Length; i++)
                {
                    Component component = children[i];
                    if (component == null || component == source)
                    {
                        continue;
                    }

                    if (TryReadDamageValue(component, out damage))
                    {
                        return damage;
                    }
                }
            }

            // The rigidbody is taken from the collider's attachment when the source is a collider;
            // otherwise it comes from the parent chain, which includes the source's own
            // GameObject.
            Rigidbody body = null;
            Collider collider = source as Collider;
            if (collider != null)
            {
                body = collider.attachedRigidbody;
            }

            if (body == null)
            {
                try
                {
                    body = source.GetComponentInParent<Rigidbody>();
                }
                catch
                {
                    body = null;
                }
            }

            if (body == null)
            {
                try
                {
                    body = source.GetComponent<Rigidbody>();
                }
                catch
                {
                    body = null;
                }
            }

            if (body != null)
            {
                Component[] bodyComponents;
                try
                {
                    bodyComponents = body.GetComponentsInChildren<Component>(true);
                }
                catch
                {
                    bodyComponents = null;
                }

                if (bodyComponents != null)
                {
                    for (int i = 0; i < bodyComponents.Length; i++)
                    {
                        Component component = bodyComponents[i];
                        if (component == null)
                        {
                            continue;
                        }

                        if (TryReadDamageValue(component, out damage))
                        {
                            return damage;
                        }
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// Reads the best damage-like numeric member of an object through reflection. All fields
        /// are scored first, then readable non-indexed properties, and the highest score with a
        /// positive value wins. Ties favour the member seen first, so a field beats a property of
        /// equal score. For example, members damage = 50 and explosionDamage = 500 score 100 and
        /// 80, giving 50.
        /// </summary>
        private static bool TryReadDamageValue(object source, out float damage)
        {
            damage = 0f;
            if (source == null)
            {
                return false;
            }

            Type type = source.GetType();

            // Vanilla weapons vary heavily in how damage is exposed. Some keep it on the weapon/gun,
            // some on a projectile/bullet component, some in item stats/configuration, and some use
            // different naming. Prefer explicit player-weapon/item damage names before projectile
            // names, and keep a fallback to any plausible damage-like numeric field/property.
            FieldInfo[] fields;
            try
            {
                fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            catch
            {
                fields = null;
            }

            float detailedDamage = 0f;
            int bestDetailedScore = int.MinValue;

            if (fields != null)
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (field == null)
                    {
                        continue;
                    }

                    int score = GetDamageMemberScore(field.Name);
                    if (score <= 0)
                    {
                        continue;
                    }

                    object raw;
                    try
                    {
                        raw = field.GetValue(source);
                    }
                    catch
                    {
                        continue;
                    }

                    float value;
                    if (!TryConvertPositiveDamage(raw, out value))
                    {
                        continue;
                    }

                    // Replacement requires a strictly higher score, so equal-scored members never
                    // override each other.
                    if (score > bestDetailedScore)
                    {
                        bestDetailedScore = score;
                        detailedDamage = value;
                    }
                }
            }

            PropertyInfo[] properties;
            try
            {
                properties = type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            catch
            {
                properties = null;
            }

            if (properties != null)
            {
                for (int i = 0; i < properties.Length; i++)
                {
                    PropertyInfo property = properties[i];
                    if (property == null || !property.CanRead || property.GetIndexParameters().Length != 0)
                    {
                        continue;
                    }

                    int score = GetDamageMemberScore(property.Name);
                    if (score <= 0)
                    {
                        continue;
                    }

                    object raw;
                    try
                    {
                        raw = property.GetValue(source, null);
                    }
                    catch
                    {
                        continue;
                    }

                    float value;
                    if (!TryConvertPositiveDamage(raw, out value))
                    {
                        continue;
                    }

                    if (score > bestDetailedScore)
                    {
                        bestDetailedScore = score;
                        detailedDamage = value;
                    }
                }
            }

            if (bestDetailedScore > 0 && detailedDamage > 0f && !float.IsNaN(detailedDamage) && !float.IsInfinity(detailedDamage))
            {
                damage = detailedDamage;
                return true;
            }

            // Do not fall back to size/scale/distance/radius/range/extents/random power/strength
            // numbers. Those were the source of bogus 500 damage on booms and old guns. We only accept
            // explicit damage-like names above.
            return false;
        }

        /// <summary>
        /// Ranks member names after lowercasing and stripping underscores and spaces. Exact damage
        /// or dmg scores 100; named weapon, bullet or base damage scores 95; other names ending in
        /// damage score 80; names merely containing damage or dmg score 60. Multipliers, scales,
        /// radii and falloffs score 0. For example, "_baseDamage" scores 95, "m_Damage" becomes
        /// "mdamage" and scores 80, "dmgBonus" scores 60 and "damageMultiplier" scores 0.
        /// </summary>
        private static int GetDamageMemberScore(string memberName)
        {
            if (string.IsNullOrEmpty(memberName))
            {
                return 0;
            }

            string lowerRaw = memberName.ToLowerInvariant();
            // Stripping lets "bullet_damage" and "Bullet Damage" match the exact name
            // "bulletdamage".
            string lower = lowerRaw.Replace("_", string.Empty).Replace(" ", string.Empty);

            // Exact/high-confidence direct weapon damage names. Explosion components also have
            // a stat named Damage, but a direct gun's Damage wins when present because source damage
            // resolution now checks the weapon before its children/projectile containers.
            if (lower == "damage" || lower == "dmg")
            {
                return 100;
            }

            if (lower == "projectiledamage" || lower == "bulletdamage" || lower == "weapondamage" ||
                lower == "hitdamage" || lower == "basedamage" || lower == "directdamage")
            {
                return 95;
            }

            // Named damage-like member before nested projectile score. Ignore
            // multipliers/distances so we do not pick radii/falloff values as health loss.
            if (lower.EndsWith("damage") && !lower.Contains("multiplier") && !lower.Contains("scale") && !lower.Contains("radius") && !lower.Contains("falloff"))
            {
                return 80;
            }

            if ((lower.Contains("damage") || lower.Contains("dmg")) && !lower.Contains("multiplier") && !lower.Contains("scale") && !lower.Contains("radius") && !lower.Contains("falloff") && !lower.Contains("received"))
            {
                return 60;
            }

            return 0;
        }

        /// <summary>
        /// Accepts only the listed numeric types and only finite values above zero. Other numeric
        /// types such as decimal, sbyte and ulong are rejected, and long values are converted to
        /// float with its usual precision loss.
        /// </summary>
        private static bool TryConvertPositiveDamage(object raw, out float value)
        {
            value = 0f;
            if (raw == null)
            {
                return false;
            }

            try
            {
                if (raw is float) value = (float)raw;
                else if (raw is double) value = (float)(double)raw;
                else if (raw is int) value = (int)raw;
                else if (raw is uint) value = (uint)raw;
                else if (raw is short) value = (short)raw;
                else if (raw is ushort) value = (ushort)raw;
                else if (raw is byte) value = (byte)raw;
                else if (raw is long) value = (long)raw;
                else return false;
            }
            catch
            {
                return false;
            }

            return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Tests the component's GameObject name, then the type name and object name of every
        /// component beneath it (inactive ones included), for weapon words.
        /// </summary>
        private static bool LooksLikeWeapon(Component component)
        {
            if (component == null)
            {
                return false;
            }

            if (ContainsWeaponWord(component.name))
            {
                return true;
            }

            Component[] components = component.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component c = components[i];
                if (c == null)
                {
                    continue;
                }

                if (ContainsWeaponWord(c.GetType().Name) || ContainsWeaponWord(c.name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Treats a collider as a projectile when its own name, its root's name, or the type or
        /// object name of any component on it or its parents contains a projectile word.
        /// </summary>
        private static bool LooksLikeProjectile(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }

            if (ContainsProjectileWord(collider.name))
            {
                return true;
            }

            Transform root = collider.transform.root;
            if (root != null && ContainsProjectileWord(root.name))
            {
                return true;
            }

            Component[] components = collider.GetComponentsInParent<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component c = components[i];
                if (c == null)
                {
                    continue;
                }

                if (ContainsProjectileWord(c.GetType().Name) || ContainsProjectileWord(c.name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring match against a fixed list of weapon words.
        /// </summary>
        private static bool ContainsWeaponWord(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string lower = value.ToLowerInvariant();
            return lower.Contains("gun") || lower.Contains("weapon") || lower.Contains("rifle") ||
                   lower.Contains("pistol") || lower.Contains("shotgun") || lower.Contains("revolver") ||
                   lower.Contains("firearm") || lower.Contains("crossbow") || lower.Contains("bow") ||
                   lower.Contains("harpoon");
        }

        /// <summary>
        /// Case-insensitive substring match against a fixed list of projectile and ammunition
        /// words.
        /// </summary>
        private static bool ContainsProjectileWord(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string lower = value.ToLowerInvariant();
            return lower.Contains("bullet") || lower.Contains("projectile") || lower.Contains("pellet") ||
                   lower.Contains("arrow") || lower.Contains("bolt") || lower.Contains("harpoon") ||
                   lower.Contains("ammo") || lower.Contains("round") || lower.Contains("shell");
        }

        /// <summary>
        /// Picks the identity used for impact debouncing. That is the attached rigidbody's
        /// GameObject, so all colliders of one moving body share one timer, or else the root of the
        /// collider's hierarchy.
        /// </summary>
        private static int GetImpactIdentity(Collider collider)
        {
            if (collider == null)
            {
                return 0;
            }

            Rigidbody body = collider.attachedRigidbody;
            if (body != null)
            {
                return body.gameObject.GetInstanceID();
            }

            Transform root = collider.transform.root;
            return root != null ? root.gameObject.GetInstanceID() : collider.gameObject.GetInstanceID();
        }

        /// <summary>
        /// Removes states of boats that are destroyed, inactive or no longer spawned, collecting
        /// keys first so the dictionary is not changed while it is enumerated.
        /// </summary>
        private static void CleanupDeadReferences()
        {
            if (States.Count == 0)
            {
                return;
            }

            var remove = new List<Boat>();
            foreach (KeyValuePair<Boat, DamageState> pair in States)
            {
                Boat boat = pair.Key;
                if (boat == null || boat.gameObject == null || !boat.gameObject.activeInHierarchy || !boat.IsSpawned)
                {
                    remove.Add(boat);
                }
            }

            for (int i = 0; i < remove.Count; i++)
            {
                States.Remove(remove[i]);
            }
        }

        /// <summary>
        /// Drops impact and attack timestamps older than 2 seconds. The longest debounce window is
        /// 0.2 s, so pruning never cuts a window short; it only keeps both dictionaries from
        /// growing without bound.
        /// </summary>
        private static void CleanupImpactDebounce()
        {
            if (RecentImpactObjects.Count == 0)
            {
                return;
            }

            float cutoff = Time.unscaledTime - 2f;
            var remove = new List<int>();
            foreach (KeyValuePair<int, float> pair in RecentImpactObjects)
            {
                if (pair.Value < cutoff)
                {
                    remove.Add(pair.Key);
                }
            }

            for (int i = 0; i < remove.Count; i++)
            {
                RecentImpactObjects.Remove(remove[i]);
            }

            if (RecentDirectShots.Count > 0)
            {
                var staleShots = new List<Boat>();
                foreach (KeyValuePair<Boat, float> pair in RecentDirectShots)
                {
                    // Destroyed boats are dropped regardless of age, using Unity's null check on
                    // the key.
                    if (pair.Key == null || pair.Value < cutoff)
                    {
                        staleShots.Add(pair.Key);
                    }
                }

                for (int i = 0; i < staleShots.Count; i++)
                {
                    RecentDirectShots.Remove(staleShots[i]);
                }
            }
        }

        /// <summary>
        /// Compares by reference and hashes with RuntimeHelpers.GetHashCode, which ignores any
        /// overridden Equals or GetHashCode on the objects met during the graph walk.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public new bool Equals(object left, object right)
            {
                return ReferenceEquals(left, right);
            }

            public int GetHashCode(object value)
            {
                return RuntimeHelpers.GetHashCode(value);
            }
        }
    }
}
