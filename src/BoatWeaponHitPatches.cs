/*
 * Routes player melee, projectile and thrown-disc hits onto boats through Harmony patches, passing
 * damage to BoatDamageRouting. The fist and melee bridges are patched by hand through their
 * Install methods, which find the exact HitTarget(int) overload and cache reflection handles. At
 * hit time each prefix uses the game's own target index to read the target Transform and local hit
 * point, resolves the Boat, and applies damage. The projectile getters add the boat layer to the
 * hit masks, and the ProjectileManager.Hit patch points BoatManager at the struck boat for the
 * duration of the game's Hit, with its postfix restoring the previous boat. The disc patch arms a
 * per-disc state through UpdateThrowState while the disc is held, then deals one fixed hit to the
 * first boat it strikes fast enough after release.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    /// <summary>
    /// Applies fist damage to boats at PlayerPunching.HitTarget(int), using the game's
    /// own target index and hit point.
    /// </summary>
    internal static class BoatExactFistHitBridge
    {
        /// <summary>
        /// Reflection handles set by Install. Each stays null until Install runs, or when
        /// PlayerPunching has no such field, and the readers below then return their fallback
        /// values instead of throwing.
        /// </summary>
        private static FieldInfo _damageField;
        private static FieldInfo _curTargetField;
        private static FieldInfo _targetHitPointField;

        /// <summary>
        /// Install must run before any punch for boat damage to apply. DeclaredOnly plus the single
        /// int parameter picks only the HitTarget(int) declared on PlayerPunching itself, not
        /// inherited or other overloads. If that method is missing or abstract, nothing is patched
        /// and the field handles stay unset.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource logger)
        {
            if (harmony == null)
            {
                return;
            }

            MethodInfo exactHit = typeof(PlayerPunching).GetMethod(
                "HitTarget",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly,
                null,
                new[] { typeof(int) },
                null);
            if (exactHit == null || exactHit.IsAbstract)
            {
                logger?.LogWarning("Boat fist damage: exact PlayerPunching.HitTarget(int) was not found.");
                return;
            }

            // Fields are looked up only once the hook target exists. A missing field just leaves
            // its handle null.
            _damageField = typeof(PlayerPunching).GetField(
                "_damage",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _curTargetField = typeof(PlayerPunching).GetField(
                "_curTarget",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _targetHitPointField = typeof(PlayerPunching).GetField(
                "_targetHitPoint",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            MethodInfo prefix = AccessTools.Method(typeof(BoatExactFistHitBridge), nameof(HitTargetPrefix));
            if (prefix == null)
            {
                return;
            }

            try
            {
                // A patch failure is logged and swallowed, so plugin startup continues without
                // fist damage on boats.
                harmony.Patch(exactHit, prefix: new HarmonyMethod(prefix));
                logger?.LogInfo("Boat fist damage hooked exact PlayerPunching.HitTarget(int).");
            }
            catch (Exception exception)
            {
                logger?.LogWarning("Boat fist damage could not hook PlayerPunching.HitTarget(int): " + exception.Message);
            }
        }

        /// <summary>
        /// Harmony prefix; __0 is HitTarget's int argument, bound by position. Returning false
        /// skips the game's HitTarget entirely, and returning true lets it run after any boat
        /// damage has been applied. Every path except the editor check returns true.
        /// </summary>
        private static bool HitTargetPrefix(PlayerPunching __instance, int __0)
        {
            // While the boat color editor is open, the punch is cancelled outright, including the
            // game's own handling.
            if (Plugin.IsBoatColorEditorOpen())
            {
                return false;
            }

            if (__instance == null || __0 < 0)
            {
                return true;
            }

            Player localPlayer = Player.LocalPlayer;
            if (localPlayer == null)
            {
                return true;
            }

            // Punches from another player's hierarchy are left to the game alone. A PlayerPunching
            // with no Player parent is treated as the local player's.
            Player ownerPlayer = __instance.GetComponentInParent<Player>();
            if (ownerPlayer != null && ownerPlayer != localPlayer)
            {
                return true;
            }

            Transform targetTransform = GetTargetAt(__instance, __0);
            if (targetTransform == null)
            {
                return true;
            }

            Boat boat = ResolveBoat(targetTransform);
            if (boat == null || BoatDamageRouting.IsSinking(boat))
            {
                return true;
            }

            // Each fist hit on a boat deals a fixed 1 damage, whatever value the punch's own
            // damage field holds.
            float damage = 1f;
            Vector3 worldHitPoint = ResolveWorldHitPoint(__instance, targetTransform, __0);
            BoatDamageRouting.ApplyExactFistDamage(boat, damage, worldHitPoint);

            return true;
        }

        /// <summary>
        /// Reads the _curTarget array and returns its element at index. It returns null when the
        /// field is missing, the read throws, the index is past the end, or the element is not a
        /// Transform. Transform[] takes a direct path; any other array type goes through
        /// Array.GetValue and an 'as Transform' cast.
        /// </summary>
        private static Transform GetTargetAt(PlayerPunching punching, int index)
        {
            if (punching == null || index < 0 || _curTargetField == null)
            {
                return null;
            }

            object targetValue;
            try
            {
                targetValue = _curTargetField.GetValue(punching);
            }
            catch
            {
                return null;
            }

            if (targetValue is Transform[] targetArray)
            {
                return index < targetArray.Length ? targetArray[index] : null;
            }

            if (targetValue is Array array && index < array.Length)
            {
                try
                {
                    return array.GetValue(index) as Transform;
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the punch's current damage value; returns -1 when none is available.
        /// </summary>
        private static float ResolveRealFistDamage(PlayerPunching punching)
        {
            if (punching == null || _damageField == null)
            {
                return -1f;
            }

            object result;
            try
            {
                result = _damageField.GetValue(punching);
            }
            catch
            {
                return -1f;
            }

            // Only a positive int or float counts as damage. For example, an int 12 gives 12f,
            // while 0, a negative value or any other type gives -1.
            if (result is int intDamage && intDamage > 0)
            {
                return intDamage;
            }

            if (result is float floatDamage && floatDamage > 0f)
            {
                return floatDamage;
            }

            return -1f;
        }

        /// <summary>
        /// Treats _targetHitPoint entries as points local to the target and converts them to world
        /// space with TransformPoint. For example, local (0,1,0) on an unrotated, unscaled target
        /// at (5,0,0) gives (5,1,0). If no usable Vector3 exists at the index, it returns the
        /// target's world position, and Vector3.zero only when the target itself is null.
        /// </summary>
        private static Vector3 ResolveWorldHitPoint(PlayerPunching punching, Transform targetTransform, int index)
        {
            if (punching == null || targetTransform == null || index < 0 || _targetHitPointField == null)
            {
                return targetTransform != null ? targetTransform.position : Vector3.zero;
            }

            object pointValue;
            try
            {
                pointValue = _targetHitPointField.GetValue(punching);
            }
            catch
            {
                pointValue = null;
            }

            if (pointValue is Vector3[] pointArray && index < pointArray.Length)
            {
                return targetTransform.TransformPoint(pointArray[index]);
            }

            if (pointValue is Array genericArray && index < genericArray.Length)
            {
                try
                {
                    object candidate = genericArray.GetValue(index);
                    if (candidate is Vector3 localPoint)
                    {
                        return targetTransform.TransformPoint(localPoint);
                    }
                }
                catch
                {
                }
            }

            return targetTransform.position;
        }

        /// <summary>
        /// First looks for a Boat in the target's parent chain. Failing that, it scans every
        /// spawned boat's manager colliders. A collider on the same transform as the target, or in
        /// an ancestor or descendant relation with it, returns that boat at once. Otherwise it
        /// keeps the boat whose collider bounds lie nearest the target.
        /// </summary>
        private static Boat ResolveBoat(Transform targetTransform)
        {
            if (targetTransform == null)
            {
                return null;
            }

            Boat owner = targetTransform.GetComponentInParent<Boat>();
            if (owner != null)
            {
                return owner;
            }

            Vector3 targetPosition = targetTransform.position;
            // Scans the whole scene on every hit that misses the parent-chain lookup, so the cost
            // grows with the number of boats. Results are unsorted, and since the comparison below
            // is strict, the first boat found wins a tie in distance.
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            Boat closestBoat = null;
            float closestDistance = float.MaxValue;

            for (int index = 0; index < boats.Length; index++)
            {
                Boat candidate = boats[index];
                if (candidate == null || !candidate.IsSpawned)
                {
                    continue;
                }

                Collider[] colliders = BoatInteractionRouting.GetManagerColliders(candidate);
                if (colliders == null)
                {
                    continue;
                }

                for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
                {
                    Collider collider = colliders[colliderIndex];
                    if (collider == null)
                    {
                        continue;
                    }

                    Transform colliderTransform = collider.transform;
                    if (targetTransform == colliderTransform ||
                        targetTransform.IsChildOf(colliderTransform) ||
                        colliderTransform.IsChildOf(targetTransform))
                    {
                        return candidate;
                    }

                    // Bounds.ClosestPoint returns the position itself when it lies inside the
                    // axis-aligned bounds, so a target inside a collider's box has distance 0.
                    Vector3 collisionPoint = collider.bounds.ClosestPoint(targetPosition);
                    float distance = Vector3.Distance(targetPosition, collisionPoint);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestBoat = candidate;
                    }
                }
            }

            // The distance fallback counts only when the target's own layer is in the BoatLayer
            // mask and the nearest bounds are within 1.25 units. For example, a target on layer 9
            // needs bit 1<<9 (512) set in the mask; at 1.0 units it is accepted, at 1.3 it is
            // rejected.
            bool boatLayer = (GameInfo.BoatLayer.value & (1 << targetTransform.gameObject.layer)) != 0;
            return boatLayer && closestBoat != null && closestDistance <= 1.25f
                ? closestBoat
                : null;
        }
    }

    /// <summary>
    /// Applies melee damage to boats at Melee.HitTarget(int), using the damage of the
    /// weapon's current sharpness.
    /// </summary>
    internal static class BoatExactMeleeHitBridge
    {
        /// <summary>
        /// Reflection handles filled by Install, with null meaning unavailable. Both sharpness
        /// handles depend on GetCurSharpness being found first.
        /// </summary>
        private static FieldInfo _curTargetField;
        private static FieldInfo _targetHitPointField;
        private static MethodInfo _getCurSharpnessMethod;
        private static PropertyInfo _sharpnessDamageProperty;
        private static FieldInfo _sharpnessDamageField;

        /// <summary>
        /// Works the same way as the fist bridge's Install but targets Melee. It must run before
        /// melee hits can damage boats.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource logger)
        {
            if (harmony == null)
            {
                return;
            }

            MethodInfo exactHit = typeof(Melee).GetMethod(
                "HitTarget",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly,
                null,
                new[] { typeof(int) },
                null);
            if (exactHit == null || exactHit.IsAbstract)
            {
                logger?.LogWarning("Boat melee damage: exact Melee.HitTarget(int) was not found.");
                return;
            }

            _curTargetField = typeof(Melee).GetField(
                "_curTarget",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _targetHitPointField = typeof(Melee).GetField(
                "_targetHitPoint",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // GetCurSharpness must be parameterless and declared on Melee. Its return type decides
            // where the Damage property and the _damage field are looked up.
            _getCurSharpnessMethod = typeof(Melee).GetMethod(
                "GetCurSharpness",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly,
                null,
                Type.EmptyTypes,
                null);
            if (_getCurSharpnessMethod != null)
            {
                Type sharpnessType = _getCurSharpnessMethod.ReturnType;
                _sharpnessDamageProperty = sharpnessType.GetProperty(
                    "Damage",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _sharpnessDamageField = sharpnessType.GetField(
                    "_damage",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }

            MethodInfo prefix = AccessTools.Method(typeof(BoatExactMeleeHitBridge), nameof(HitTargetPrefix));
            if (prefix == null)
            {
                return;
            }

            try
            {
                harmony.Patch(exactHit, prefix: new HarmonyMethod(prefix));
                logger?.LogInfo("Boat melee damage hooked exact Melee.HitTarget(int).");
            }
            catch (Exception exception)
            {
                logger?.LogWarning("Boat melee damage could not hook Melee.HitTarget(int): " + exception.Message);
            }
        }

        /// <summary>
        /// A void prefix never skips the original, so the game's HitTarget runs every time. Boat
        /// damage is added before it.
        /// </summary>
        private static void HitTargetPrefix(Melee __instance, int __0)
        {
            if (__instance == null || __0 < 0)
            {
                return;
            }

            Player localPlayer = Player.LocalPlayer;
            if (localPlayer == null)
            {
                return;
            }

            // When the local player holds an item, only a Melee that is that item, or is linked to
            // it by transform hierarchy in either direction, counts. When nothing is held, no
            // ownership filter applies.
            Component heldItem = localPlayer.Holding == null ? null : localPlayer.Holding.HeldItem;
            if (heldItem != null)
            {
                bool ownedByHeldWeapon = heldItem == __instance ||
                    __instance.transform.IsChildOf(heldItem.transform) ||
                    heldItem.transform.IsChildOf(__instance.transform);
                if (!ownedByHeldWeapon)
                {
                    return;
                }
            }

            Transform targetTransform = GetTargetAt(__instance, __0);
            if (targetTransform == null)
            {
                return;
            }

            Boat boat = ResolveBoat(targetTransform);
            if (boat == null || BoatDamageRouting.IsSinking(boat))
            {
                return;
            }

            // Melee damage comes from the weapon's current sharpness. If no positive value can be
            // read, the hit does nothing to the boat.
            float realDamage = ResolveRealDamage(__instance);
            if (realDamage <= 0f)
            {
                return;
            }

            Vector3 worldHitPoint = ResolveWorldHitPoint(__instance, targetTransform, __0);
            BoatDamageRouting.ApplyExactMeleeDamage(boat, realDamage, worldHitPoint);
        }

        /// <summary>
        /// Has the same lookup and fallbacks as the fist bridge's GetTargetAt, reading Melee's
        /// _curTarget.
        /// </summary>
        private static Transform GetTargetAt(Melee melee, int index)
        {
            if (melee == null || index < 0 || _curTargetField == null)
            {
                return null;
            }

            object targetValue;
            try
            {
                targetValue = _curTargetField.GetValue(melee);
            }
            catch
            {
                return null;
            }

            if (targetValue is Transform[] targetArray)
            {
                return index < targetArray.Length ? targetArray[index] : null;
            }

            if (targetValue is Array array && index < array.Length)
            {
                try
                {
                    return array.GetValue(index) as Transform;
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Converts the local hit point at index to world space, falling back to the target
        /// position just as the fist version does.
        /// </summary>
        private static Vector3 ResolveWorldHitPoint(Melee melee, Transform targetTransform, int index)
        {
            if (melee == null || targetTransform == null || index < 0 || _targetHitPointField == null)
            {
                return targetTransform != null ? targetTransform.position : Vector3.zero;
            }

            object pointValue;
            try
            {
                pointValue = _targetHitPointField.GetValue(melee);
            }
            catch
            {
                pointValue = null;
            }

            if (pointValue is Vector3[] pointArray && index < pointArray.Length)
            {
                return targetTransform.TransformPoint(pointArray[index]);
            }

            if (pointValue is Array genericArray && index < genericArray.Length)
            {
                try
                {
                    object candidate = genericArray.GetValue(index);
                    if (candidate is Vector3 localPoint)
                    {
                        return targetTransform.TransformPoint(localPoint);
                    }
                }
                catch
                {
                }
            }

            return targetTransform.position;
        }

        /// <summary>
        /// Uses the same boat resolution as the fist bridge: the parent chain first, then
        /// manager-collider hierarchy matches, then the nearest bounds within 1.25 units when the
        /// target is on the boat layer.
        /// </summary>
        private static Boat ResolveBoat(Transform targetTransform)
        {
            if (targetTransform == null)
            {
                return null;
            }

            Boat owner = targetTransform.GetComponentInParent<Boat>();
            if (owner != null)
            {
                return owner;
            }

            Vector3 targetPosition = targetTransform.position;
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            Boat closestBoat = null;
            float closestDistance = float.MaxValue;

            for (int index = 0; index < boats.Length; index++)
            {
                Boat candidate = boats[index];
                if (candidate == null || !candidate.IsSpawned)
                {
                    continue;
                }

                Collider[] colliders = BoatInteractionRouting.GetManagerColliders(candidate);
                if (colliders == null)
                {
                    continue;
                }

                for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
                {
                    Collider collider = colliders[colliderIndex];
                    if (collider == null)
                    {
                        continue;
                    }

                    Transform colliderTransform = collider.transform;
                    if (targetTransform == colliderTransform ||
                        targetTransform.IsChildOf(colliderTransform) ||
                        colliderTransform.IsChildOf(targetTransform))
                    {
                        return candidate;
                    }

                    Vector3 collisionPoint = collider.bounds.ClosestPoint(targetPosition);
                    float distance = Vector3.Distance(targetPosition, collisionPoint);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestBoat = candidate;
                    }
                }
            }

            bool boatLayer = (GameInfo.BoatLayer.value & (1 << targetTransform.gameObject.layer)) != 0;
            return boatLayer && closestBoat != null && closestDistance <= 1.25f
                ? closestBoat
                : null;
        }

        /// <summary>
        /// Reads the damage of the weapon's current sharpness; returns -1 when none is available.
        /// </summary>
        private static float ResolveRealDamage(Melee melee)
        {
            if (melee == null || _getCurSharpnessMethod == null)
            {
                return -1f;
            }

            object sharpness;
            try
            {
                // Calls GetCurSharpness on each hit, so the damage follows the weapon's current
                // sharpness rather than a cached value.
                sharpness = _getCurSharpnessMethod.Invoke(melee, null);
            }
            catch
            {
                return -1f;
            }

            if (sharpness == null)
            {
                return -1f;
            }

            object damageValue = null;
            // The Damage property is tried first. The _damage field is read only when the property
            // is missing, unreadable or throws, or yields a value TryConvertDamage rejects.
            if (_sharpnessDamageProperty != null && _sharpnessDamageProperty.CanRead)
            {
                try
                {
                    damageValue = _sharpnessDamageProperty.GetValue(sharpness, null);
                }
                catch
                {
                    damageValue = null;
                }
            }

            if (TryConvertDamage(damageValue, out float damage))
            {
                return damage;
            }

            if (_sharpnessDamageField != null)
            {
                try
                {
                    damageValue = _sharpnessDamageField.GetValue(sharpness);
                }
                catch
                {
                    damageValue = null;
                }

                if (TryConvertDamage(damageValue, out damage))
                {
                    return damage;
                }
            }

            return -1f;
        }

        /// <summary>
        /// Accepts int, float, double, byte or short and rejects any other type. The result must
        /// lie strictly between 0 and 100000. For example, an int 25 gives true with 25f, while 0
        /// sets damage to 0 and returns false. Callers use damage only when the method returns
        /// true.
        /// </summary>
        private static bool TryConvertDamage(object value, out float damage)
        {
            damage = -1f;
            if (value is int intDamage)
            {
                damage = intDamage;
            }
            else if (value is float floatDamage)
            {
                damage = floatDamage;
            }
            else if (value is double doubleDamage)
            {
                damage = (float)doubleDamage;
            }
            else if (value is byte byteDamage)
            {
                damage = byteDamage;
            }
            else if (value is short shortDamage)
            {
                damage = shortDamage;
            }
            else
            {
                return false;
            }

            return damage > 0f && damage < 100000f;
        }
    }

    /// <summary>
    /// Adds the boat layer to the projectile raycast masks.
    /// </summary>
    [HarmonyPatch(typeof(GameInfo), "get_ProjectileHitLayer")]
    internal static class BoatProjectileHitLayerPatch
    {
        /// <summary>
        /// ORs the boat layer bits into every result of the getter, so projectile raycasts built
        /// from this mask can strike boat colliders.
        /// </summary>
        private static void Postfix(ref LayerMask __result)
        {
            __result = __result.value | GameInfo.BoatLayer.value;
        }
    }

    /// <summary>
    /// Applies the same widening to the mask used for NPC projectiles.
    /// </summary>
    [HarmonyPatch(typeof(GameInfo), "get_NpcProjectileHitLayer")]
    internal static class BoatNpcProjectileHitLayerPatch
    {
        private static void Postfix(ref LayerMask __result)
        {
            __result = __result.value | GameInfo.BoatLayer.value;
        }
    }

    /// <summary>
    /// Applies projectile damage to boats and, while ProjectileManager.Hit runs, points
    /// the boat manager at the hit boat, restoring the previous boat afterwards.
    /// </summary>
[HarmonyPatch(typeof(ProjectileManager), "Hit")]
internal static class BoatProjectileManagerHitPatch
{
    /// <summary>
    /// Carried from Prefix to Postfix through Harmony's __state. A null state means Postfix has
    /// nothing to restore.
    /// </summary>
    private sealed class ProjectileBoatHitState
    {
        internal Boat HitBoat;
        internal Boat PreviousManagerBoat;
        internal bool ManagerWasRedirected;
    }

    /// <summary>
    /// Returning false skips the game's Hit for a null projectile, a missing, disabled or inactive
    /// collider, or a damage call that fails on a destroyed or null object. In those cases __state
    /// stays null, so Postfix does nothing.
    /// </summary>
    private static bool Prefix(Projectile __0,
        ProjectileType __1,
        RaycastHit __2,
        out ProjectileBoatHitState __state)
    {
        __state = null;
        if (__0 == null)
        {
            return false;
        }

        var hitCollider = __2.collider;
        var hitTransform = __2.transform;
        if (hitCollider == null ||
            hitTransform == null)
        {
            return false;
        }

        try
        {
            // Accessing a destroyed collider can throw, so the whole check is guarded and any
            // failure cancels the hit.
            if (hitCollider.enabled == false ||
                hitCollider.gameObject == null ||
                hitCollider.gameObject.activeInHierarchy == false)
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        // The boat is resolved before damage is applied and is used only to decide the manager
        // redirect below.
        var hitBoat = BoatDamageRouting.FindBoatForProjectileHit(__2);
        try
        {
            BoatDamageRouting.TryApplyProjectileDamage(__0, __1, __2);
        }
        catch (UnityEngine.MissingReferenceException)
        {
            return false;
        }
        catch (NullReferenceException)
        {
            return false;
        }

        // Hits that reach no spawned boat, or that occur when no BoatManager instance exists, go
        // to the game's Hit without redirecting the manager.
        if (hitBoat == null || !hitBoat.IsSpawned || BoatManager.Instance == null)
        {
            return true;
        }

        var state = new ProjectileBoatHitState();
        state.HitBoat = hitBoat;
        state.PreviousManagerBoat = BoatManager.Boat;

        // The manager is redirected only when it points at a different boat. The contact guard is
        // told about the switch before SetBoat runs. ManagerWasRedirected is true only if the
        // manager really ended up on hitBoat, so Postfix undoes only a switch that took effect.
        if (state.PreviousManagerBoat != hitBoat)
        {
            try
            {
                BoatManagerContactGuard.AllowExplicitSwitch(hitBoat);
                BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(hitBoat), hitBoat);
                state.ManagerWasRedirected = BoatManager.Boat == hitBoat;
            }
            catch
            {
                state.ManagerWasRedirected = false;
            }
        }

        __state = state;
        return true;
    }

    /// <summary>
    /// Runs after the game's Hit. It restores the previous boat if that boat is still spawned and
    /// active, and otherwise clears the manager with an empty collider array and a null boat.
    /// Errors are swallowed, and the finally block withdraws the explicit-switch allowance for both
    /// boats in every case.
    /// </summary>
    private static void Postfix(ProjectileBoatHitState __state)
    {
        if (__state == null || !__state.ManagerWasRedirected || BoatManager.Instance == null)
        {
            return;
        }

        try
        {
            var previous = __state.PreviousManagerBoat;
            if (previous != null && previous.IsSpawned && previous.gameObject != null && previous.gameObject.activeInHierarchy)
            {
                BoatManagerContactGuard.AllowExplicitSwitch(previous);
                BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(previous), previous);
            }
            else
            {
                BoatManager.SetBoat(Array.Empty<Collider>(), null);
            }
        }
        catch
        {
        }
        finally
        {
            BoatManagerContactGuard.ClearExplicitSwitch(__state.HitBoat);
            if (__state.PreviousManagerBoat != null)
            {
                BoatManagerContactGuard.ClearExplicitSwitch(__state.PreviousManagerBoat);
            }
        }
    }
}

[HarmonyPatch(typeof(Disc), "OnCollisionEnter")]
internal static class BoatDiscNativeCollisionPatch
{
    /// <summary>
    /// Per-disc throw state. WasHeld arms the disc while it is in the local player's hand, and
    /// Consumed marks that the current throw has already damaged a boat.
    /// </summary>
    private sealed class ThrowState
    {
        internal bool WasHeld;
        internal bool Consumed;
    }

    /// <summary>
    /// Keyed by the Disc instance and filled lazily by GetState.
    /// </summary>
    private static readonly Dictionary<Disc, ThrowState> ThrowStates = new Dictionary<Disc, ThrowState>();
    /// <summary>
    /// Resolved once when the type initializes. A field missing from the game leaves its handle
    /// null, and the readers then use their defaults.
    /// </summary>
    private static readonly FieldInfo DiscMinimumDamageMagnitudeField =
        AccessTools.Field(typeof(Disc), "_minDamageMagnitude");
    private static readonly FieldInfo DiscHitThisUpdateField =
        AccessTools.Field(typeof(Disc), "_hitThisUpdate");
    private static readonly FieldInfo ItemRigidbodyField = AccessTools.Field(typeof(Item), "_rig");

    /// <summary>
    /// Must be called while the local player holds a disc for that disc's next throw to count. It
    /// arms the disc and clears Consumed, so each new throw can deal damage once.
    /// </summary>
    internal static void UpdateThrowState()
    {
        var localPlayer = Player.LocalPlayer;
        if (localPlayer == null || localPlayer.Holding == null)
        {
            return;
        }

        var disc = localPlayer.Holding.HeldItem as Disc;
        if (disc == null)
        {
            return;
        }

        var state = GetState(disc);
        state.WasHeld = true;
        state.Consumed = false;
    }

    /// <summary>
    /// A void prefix, so the game's OnCollisionEnter runs every time. Boat damage needs at least
    /// one contact, an armed and unconsumed state, and a disc that has left the local player's
    /// hand.
    /// </summary>
    private static void Prefix(Disc __instance, Collision __0)
    {
        if (__instance == null || __0 == null || __0.contactCount <= 0)
        {
            return;
        }

        var state = GetState(__instance);
        if (!state.WasHeld || state.Consumed)
        {
            return;
        }

        var localPlayer = Player.LocalPlayer;
        if (localPlayer != null && localPlayer.Holding != null && localPlayer.Holding.HeldItem == __instance)
        {
            return;
        }

        Boat hitBoat = FindHitBoat(__0);
        if (hitBoat == null || !hitBoat.IsSpawned || BoatDamageRouting.IsSinking(hitBoat))
        {
            return;
        }

        Rigidbody rigidbody = ReadBody(__instance);
        if (rigidbody == null)
        {
            return;
        }

        Vector3 velocity = rigidbody.linearVelocity;
        // Only horizontal speed counts, and vertical velocity is ignored. For example, velocity
        // (3,-5,4) gives speed 5.
        float speed = new Vector2(velocity.x, velocity.z).magnitude;
        float gameMinimum = ReadMinimumMagnitude(__instance);
        // The boat threshold is the larger of 1.35 times the game's minimum and the minimum plus
        // 0.75. For a minimum of 3 it is max(4.05, 3.75) = 4.05, and for a minimum of 1 it is
        // max(1.35, 1.75) = 1.75. The multiplier takes over above a minimum of about 2.14.
        float boatMinimum = Mathf.Max(gameMinimum * 1.35f, gameMinimum + 0.75f);
        if (speed < boatMinimum)
        {
            return;
        }

        // Consumed is set before damage is applied, so further collisions in the same throw do
        // nothing until UpdateThrowState arms the disc again.
        state.Consumed = true;
        Vector3 worldHitPoint;
        try
        {
            // Uses the first contact point. If reading it fails, the point falls back to the
            // struck collider's bounds centre, or to the boat's position.
            worldHitPoint = __0.GetContact(0).point;
        }
        catch
        {
            worldHitPoint = __0.collider != null ? __0.collider.bounds.center : hitBoat.transform.position;
        }

        // Every qualifying disc hit deals a fixed 30 damage.
        BoatDamageRouting.ApplyDiscDamage(hitBoat, 30f, worldHitPoint);
        try
        {
            // The write goes through reflection, and a failure is ignored, so the boat damage
            // already applied stands.
            if (DiscHitThisUpdateField != null)
            {
                DiscHitThisUpdateField.SetValue(__instance, true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates and stores a fresh state on first use, and also replaces any null entry.
    /// </summary>
    private static ThrowState GetState(Disc disc)
    {
        if (!ThrowStates.TryGetValue(disc, out ThrowState state) || state == null)
        {
            state = new ThrowState();
            ThrowStates[disc] = state;
        }

        return state;
    }

    /// <summary>
    /// Prefers the rigidbody held in Item's _rig field and falls back to GetComponent on the disc.
    /// It returns null only when both fail.
    /// </summary>
    private static Rigidbody ReadBody(Disc disc)
    {
        try
        {
            if (ItemRigidbodyField != null && ItemRigidbodyField.GetValue(disc) is Rigidbody body && body != null)
            {
                return body;
            }
        }
        catch
        {
        }

        try
        {
            return disc.GetComponent<Rigidbody>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Defaults to 3 when the field is missing or its value cannot be converted. A null field value
    /// converts to 0, and negative values are clamped to 0.
    /// </summary>
    private static float ReadMinimumMagnitude(Disc disc)
    {
        float value = 3f;
        try
        {
            if (DiscMinimumDamageMagnitudeField != null)
            {
                value = Convert.ToSingle(DiscMinimumDamageMagnitudeField.GetValue(disc), CultureInfo.InvariantCulture);
            }
        }
        catch
        {
            value = 3f;
        }

        return Mathf.Max(0f, value);
    }

    /// <summary>
    /// Tries the collider's parent chain, then the collision transform's parent chain, and then the
    /// manager colliders of every spawned boat. Unlike ResolveBoat, there is no distance fallback,
    /// so a disc near a boat but not touching one of its colliders gets null.
    /// </summary>
    private static Boat FindHitBoat(Collision collision)
    {
        if (collision == null)
        {
            return null;
        }

        Collider contactedCollider = collision.collider;
        if (contactedCollider != null)
        {
            Boat directOwner = contactedCollider.GetComponentInParent<Boat>();
            if (directOwner != null && directOwner.IsSpawned)
            {
                return directOwner;
            }
        }

        Transform contactedTransform = collision.transform;
        if (contactedTransform != null)
        {
            Boat owner = contactedTransform.GetComponentInParent<Boat>();
            if (owner != null && owner.IsSpawned)
            {
                return owner;
            }
        }

        Boat[] boats;
        try
        {
            boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
        }
        catch
        {
            return null;
        }

        if (boats == null)
        {
            return null;
        }

        for (int boatIndex = 0; boatIndex < boats.Length; boatIndex++)
        {
            Boat boat = boats[boatIndex];
            if (boat == null || !boat.IsSpawned)
            {
                continue;
            }

            Collider[] colliders = BoatInteractionRouting.GetManagerColliders(boat);
            if (colliders == null)
            {
                continue;
            }

            for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
            {
                Collider boatCollider = colliders[colliderIndex];
                if (boatCollider == null)
                {
                    continue;
                }

                // An identical collider matches even when the collision transform is null. The
                // hierarchy tests below need both transforms.
                if (boatCollider == contactedCollider)
                {
                    return boat;
                }

                Transform boatTransform;
                try
                {
                    boatTransform = boatCollider.transform;
                }
                catch
                {
                    continue;
                }

                if (boatTransform == null || contactedTransform == null)
                {
                    continue;
                }

                try
                {
                    if (boatTransform == contactedTransform || contactedTransform.IsChildOf(boatTransform) || boatTransform.IsChildOf(contactedTransform))
                    {
                        return boat;
                    }
                }
                catch
                {
                }
            }
        }

        return null;
    }
}
}
