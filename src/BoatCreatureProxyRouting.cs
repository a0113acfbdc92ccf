/*
 * Gives each spawned boat a child object carrying a trigger BoxCollider sized to the boat and a
 * disabled Creature component standing in for it, and maps that Creature back to its Boat.
 * InstallLifecycleGuards places a prefix on Creature's Unity lifecycle methods that returns false
 * for proxies, so Harmony skips those bodies for proxies while real creatures run normally.
 * EnsureForBoat builds or refreshes the proxy: it copies layer and tag from an active real
 * creature, sizes the box from the boat's renderers or colliders, and seeds health and alive or
 * dead fields. TryGetBoat resolves a proxy through the dictionary or the marker component;
 * DisableForSinking and ForgetBoat wind a proxy down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatCreatureProxyRouting
    {
        /// <summary>
        /// Keyed by proxy Creature; keys destroyed by Unity compare equal to null, which ForgetBoat
        /// uses to prune them.
        /// </summary>
        private static readonly Dictionary<Creature, Boat> ProxyBoats = new Dictionary<Creature, Boat>();
        private static readonly HashSet<MethodBase> LifecyclePatched = new HashSet<MethodBase>();
        private static ManualLogSource _logger;
        /// <summary>
        /// Shared by both warning paths, so only the first of either is logged.
        /// </summary>
        private static bool _unsupportedLogged;

        /// <summary>
        /// Without DeclaredOnly, inherited methods with these names are matched too; failures to
        /// patch are ignored.
        /// </summary>
        internal static void InstallLifecycleGuards(Harmony harmony, ManualLogSource logger)
        {
            _logger = logger;
            if (harmony == null) return;
            var prefix = AccessTools.Method(typeof(BoatCreatureProxyRouting), nameof(CreatureLifecyclePrefix));
            if (prefix == null) return;
            string[] names = { "Awake", "Start", "OnEnable", "Update", "FixedUpdate", "LateUpdate", "OnDisable", "OnDestroy" };
            MethodInfo[] methods;
            try
            {
                methods = typeof(Creature).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch { methods = null; }
            if (methods == null) return;
            for (int i = 0; i < methods.Length; i++)
            {
                var method = methods[i];
                if (method == null || method.IsAbstract || method.IsGenericMethodDefinition || LifecyclePatched.Contains(method)) continue;
                bool allowed = false;
                for (int j = 0; j < names.Length; j++)
                {
                    if (method.Name == names[j]) { allowed = true; break; }
                }
                if (!allowed) continue;
                try
                {
                    harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                    LifecyclePatched.Add(method);
                }
                catch { }
            }
        }

        /// <summary>
        /// A Harmony prefix returning false skips the original method, so for a proxy the lifecycle
        /// body never runs.
        /// </summary>
        private static bool CreatureLifecyclePrefix(Creature __instance)
        {
            return !IsProxy(__instance);
        }

        /// <summary>
        /// Repeat calls reuse the child found by name and its collider, marker and creature,
        /// refreshing layer, tag, box size, boat link and seeded fields each time. The Creature
        /// type check runs before anything is created.
        /// </summary>
        internal static void EnsureForBoat(Boat boat)
        {
            if (boat == null || !boat.IsSpawned) return;
            var creatureType = typeof(Creature);
            if (creatureType.IsAbstract || !typeof(Component).IsAssignableFrom(creatureType))
            {
                if (!_unsupportedLogged)
                {
                    _unsupportedLogged = true;
                    _logger?.LogWarning("Boat Creature proxy unavailable because Creature cannot be added as a Unity component in this game build.");
                }
                return;
            }

            int nativeLayer;
            string nativeTag;
            ResolveNativeCreatureTargeting(out nativeLayer, out nativeTag);

            var existing = boat.transform.Find("Syrolor Boat Creature Target");
            GameObject target = existing == null ? null : existing.gameObject;
            if (target == null)
            {
                target = new GameObject("Syrolor Boat Creature Target");
                target.transform.SetParent(boat.transform, false);
                target.transform.localPosition = Vector3.zero;
                target.transform.localRotation = Quaternion.identity;
                target.transform.localScale = Vector3.one;
            }
            // -1 means no real creature was found, so the new object's default layer stays.
            if (nativeLayer >= 0 && nativeLayer <= 31)
            {
                target.layer = nativeLayer;
            }
            if (!string.IsNullOrEmpty(nativeTag))
            {
                // Unity throws when the tag is not defined, so a failed copy leaves the tag
                // unchanged.
                try { target.tag = nativeTag; } catch { }
            }

            Bounds bounds;
            // With no bounds the call returns before adding a collider or creature, leaving a bare
            // child that a later call can complete.
            if (!TryGetBoatProxyBounds(boat, out bounds))
            {
                return;
            }
            var box = target.GetComponent<BoxCollider>();
            if (box == null)
            {
                box = target.AddComponent<BoxCollider>();
            }
            // BoxCollider center and size are in local units, so the world bounds are mapped back;
            // for example 6 m of world width under a lossy x scale of 2 gives size.x 3. The 0.0001
            // floor avoids dividing by a zero scale.
            Vector3 localCenter = target.transform.InverseTransformPoint(bounds.center);
            Vector3 scale = target.transform.lossyScale;
            box.center = localCenter;
            box.size = new Vector3(
                bounds.size.x / Mathf.Max(0.0001f, Mathf.Abs(scale.x)),
                bounds.size.y / Mathf.Max(0.0001f, Mathf.Abs(scale.y)),
                bounds.size.z / Mathf.Max(0.0001f, Mathf.Abs(scale.z)));
            box.isTrigger = true;
            box.enabled = true;

            var marker = target.GetComponent<BoatCreatureProxyMarker>();
            if (marker == null)
            {
                marker = target.AddComponent<BoatCreatureProxyMarker>();
            }
            // The marker is linked before the Creature is added, so when AddComponent runs Awake
            // the prefix already sees a marker with a Boat and skips it.
            marker.Boat = boat;

            Creature creature = marker.ProxyCreature;
            if (creature == null)
            {
                creature = target.GetComponent<Creature>();
                if (creature == null)
                {
                    try { creature = target.AddComponent(creatureType) as Creature; }
                    catch (Exception ex)
                    {
                        if (!_unsupportedLogged)
                        {
                            _unsupportedLogged = true;
                            _logger?.LogWarning("Could not create Boat Creature target proxy: " + ex.Message);
                        }
                        return;
                    }
                }
                marker.ProxyCreature = creature;
            }
            if (creature == null) return;
            // Disabling stops Unity's Update calls; the prefix covers lifecycle calls that still
            // happen.
            try { creature.enabled = false; } catch { }
            InitializeProxyCreature(creature);
            ProxyBoats[creature] = boat;
        }

        /// <summary>
        /// Takes the first active non-proxy creature in an unsorted search and copies the layer and
        /// tag of its first child collider's object, or of the creature itself. Leaves -1 and empty
        /// when none qualifies.
        /// </summary>
        private static void ResolveNativeCreatureTargeting(out int layer, out string tag)
        {
            layer = -1;
            tag = string.Empty;
            Creature[] creatures;
            try { creatures = UnityEngine.Object.FindObjectsByType<Creature>(FindObjectsSortMode.None); }
            catch { creatures = null; }
            if (creatures == null) return;
            for (int i = 0; i < creatures.Length; i++)
            {
                Creature creature = creatures[i];
                if (creature == null || IsProxy(creature) || creature.gameObject == null || !creature.gameObject.activeInHierarchy) continue;
                Collider collider = creature.GetComponentInChildren<Collider>();
                GameObject source = collider != null ? collider.gameObject : creature.gameObject;
                layer = source.layer;
                try { tag = source.tag; } catch { tag = string.Empty; }
                return;
            }
        }

        /// <summary>
        /// Unions enabled, active renderers under the boat, skipping the proxy's own object, and
        /// grows the box by 0.2 per axis (0.1 each side). Without renderers it unions the manager
        /// colliders that are enabled and not collision proxies, without growth.
        /// </summary>
        private static bool TryGetBoatProxyBounds(Boat boat, out Bounds bounds)
        {
            bounds = new Bounds();
            if (boat == null) return false;

            Renderer[] renderers;
            try { renderers = boat.GetComponentsInChildren<Renderer>(true); }
            catch { renderers = null; }
            bool found = false;
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null || !renderer.enabled || renderer.gameObject == null || !renderer.gameObject.activeInHierarchy) continue;
                    if (renderer.gameObject.name == "Syrolor Boat Creature Target") continue;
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
                bounds.Expand(new Vector3(0.2f, 0.2f, 0.2f));
                return true;
            }

            Collider[] colliders = BoatInteractionRouting.GetManagerColliders(boat);
            if (colliders == null) return false;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider.enabled || BoatHitboxRouting.IsCollisionProxy(collider.transform)) continue;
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
        /// Walks from the concrete type up to MonoBehaviour using DeclaredOnly at each level, so
        /// private base-class fields are reached. Readonly fields are skipped. Fields named exactly
        /// "health" or containing "currenthealth" get 7500; a name like "maxhealth" matches neither
        /// and is untouched. Bool fields containing "dead" become false and those containing
        /// "alive" become true.
        /// </summary>
        private static void InitializeProxyCreature(Creature creature)
        {
            if (creature == null) return;
            for (Type type = creature.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                FieldInfo[] fields;
                try { fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
                catch { fields = null; }
                if (fields == null) continue;
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (field == null || field.IsInitOnly) continue;
                    string name = field.Name.ToLowerInvariant();
                    try
                    {
                        if ((name == "health" || name.Contains("currenthealth")) && field.FieldType == typeof(float)) field.SetValue(creature, 7500f);
                        else if ((name == "health" || name.Contains("currenthealth")) && field.FieldType == typeof(int)) field.SetValue(creature, Mathf.RoundToInt(7500f));
                        else if (name.Contains("dead") && field.FieldType == typeof(bool)) field.SetValue(creature, false);
                        else if (name.Contains("alive") && field.FieldType == typeof(bool)) field.SetValue(creature, true);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Checks the dictionary first; an entry whose Boat is destroyed falls through to the
        /// marker, and a marker hit is cached back into the dictionary.
        /// </summary>
        internal static bool TryGetBoat(Creature creature, out Boat boat)
        {
            boat = null;
            if (creature == null) return false;
            if (ProxyBoats.TryGetValue(creature, out boat) && boat != null) return true;
            BoatCreatureProxyMarker marker = creature.GetComponent<BoatCreatureProxyMarker>();
            if (marker == null || marker.Boat == null) return false;
            boat = marker.Boat;
            ProxyBoats[creature] = boat;
            return true;
        }

        internal static bool IsProxy(Creature creature)
        {
            Boat unused;
            return TryGetBoat(creature, out unused);
        }

        /// <summary>
        /// Only the first collider on the proxy child is turned off; the Creature and its
        /// dictionary entry remain, so TryGetBoat still resolves it.
        /// </summary>
        internal static void DisableForSinking(Boat boat)
        {
            if (boat == null) return;
            var existing = boat.transform.Find("Syrolor Boat Creature Target");
            if (existing == null) return;
            Collider collider = existing.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
            }
        }

        /// <summary>
        /// Keys are gathered first and removed afterward, because changing a Dictionary while
        /// enumerating it throws. Entries with a destroyed key or boat are dropped along with those
        /// for this boat.
        /// </summary>
        internal static void ForgetBoat(Boat boat)
        {
            if (boat == null || ProxyBoats.Count == 0) return;
            List<Creature> remove = new List<Creature>();
            foreach (var pair in ProxyBoats)
            {
                if (pair.Key == null || pair.Value == null || pair.Value == boat) remove.Add(pair.Key);
            }
            for (int i = 0; i < remove.Count; i++) ProxyBoats.Remove(remove[i]);
        }
    }
}
