/*
 * Hooks the game's ExplosionManager explosion methods with a Harmony postfix, digs a position,
 * damage and radius out of each call's arguments and the manager instance by reflection, and
 * forwards them to BoatDamageRouting.ApplyExplosionDamage. Install must run first: it stores the
 * logger and patches each matching method once, recording it in Patched. Extraction matches
 * lowercase member names and recurses into objects, filling damage and radius only while they are
 * still unset, then falls back to the manager's own fields, its transform position and fixed
 * defaults. Static timestamps shared across calls throttle repeated explosions near one spot, and
 * separately throttle punch and melee hits before they go to
 * BoatDamageRouting.ApplyMeleeDamageFromPlayer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatAdditionalDamageBridge
    {
        /// <summary>
        /// Methods already patched; it is checked before patching, so calling Install again does
        /// not stack a second postfix on the same method.
        /// </summary>
        private static readonly HashSet<MethodBase> Patched = new HashSet<MethodBase>();
        private static ManualLogSource _logger;
        /// <summary>
        /// Starting at -10 lets the first explosion pass the 0.18 s throttle, since unscaledTime
        /// minus -10 is at least 10.
        /// </summary>
        private static float _lastExplosionAt = -10f;
        private static Vector3 _lastExplosionPosition = Vector3.zero;
        /// <summary>
        /// Punch and melee keep separate timestamps, so a punch does not throttle a melee hit or
        /// the reverse; -10 lets the first of each pass.
        /// </summary>
        private static float _lastPunchAt = -10f;
        private static float _lastMeleeAt = -10f;

        internal static void Install(Harmony harmony, ManualLogSource logger)
        {
            // The logger is stored before the null check, so later warnings can still be written
            // even when harmony is null.
            _logger = logger;
            if (harmony == null) return;
            // Every declared overload carrying one of these three names receives the same postfix.
            PatchNamedMethods(harmony, typeof(ExplosionManager), new[] { "CreateExplosion", "ObserverExplosionHit", "RpcLogic___ObserverExplosionHit___2627372740" }, nameof(ExplosionPostfix));
        }

        /// <summary>
        /// Resolves the postfix by name on this class and looks only at methods declared on the
        /// type itself, skipping abstract, open generic and bodiless methods because Harmony needs
        /// a method body to patch. Reflection failures end the call quietly; a failure on one
        /// method is logged and the loop moves on.
        /// </summary>
        private static void PatchNamedMethods(Harmony harmony, Type type, string[] names, string postfixName)
        {
            if (type == null || names == null) return;
            var postfix = AccessTools.Method(typeof(BoatAdditionalDamageBridge), postfixName);
            if (postfix == null) return;
            MethodInfo[] methods;
            try { methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
            catch { return; }
            if (methods == null) return;
            for (int i = 0; i < methods.Length; i++)
            {
                var method = methods[i];
                if (method == null || method.IsAbstract || method.IsGenericMethodDefinition || method.GetMethodBody() == null || Patched.Contains(method)) continue;
                bool allowed = false;
                for (int j = 0; j < names.Length; j++)
                {
                    if (method.Name == names[j]) { allowed = true; break; }
                }
                if (!allowed) continue;
                try
                {
                    harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                    // Recorded only after Patch succeeds, so a method that failed can be tried
                    // again by a later call.
                    Patched.Add(method);
                    _logger?.LogInfo("Boat damage hooked " + type.Name + "." + method.Name + ".");
                }
                catch (Exception ex) { _logger?.LogWarning("Boat damage could not hook " + type.Name + "." + method.Name + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Harmony fills __args and __originalMethod; parameter names are paired with argument
        /// values by index so the name rules in ExtractExplosionContext can apply. Arguments are
        /// read before the instance, so an argument's damage or radius wins over the instance's,
        /// but a position-named vector on the instance still overwrites an argument position.
        /// </summary>
        private static void ExplosionPostfix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            // Zero position and negative numbers mean "not found yet"; extraction only fills
            // damage and radius while they are at or below zero.
            Vector3 position = Vector3.zero;
            float damage = -1f;
            float radius = -1f;

            ParameterInfo[] parameters = null;
            try { parameters = __originalMethod == null ? null : __originalMethod.GetParameters(); }
            catch { }
            if (__args != null)
            {
                for (int i = 0; i < __args.Length; i++)
                {
                    object value = __args[i];
                    // With no matching parameter the name is empty, so a vector is only taken if
                    // position is still zero and a number is ignored.
                    string name = parameters != null && i < parameters.Length && parameters[i] != null ? parameters[i].Name ?? string.Empty : string.Empty;
                    ExtractExplosionContext(value, name, 0, ref position, ref damage, ref radius);
                }
            }

            ExtractExplosionContext(__instance, string.Empty, 0, ref position, ref damage, ref radius);
            // An explosion genuinely at the world origin looks the same as "not found" here and is
            // replaced by the transform position or dropped below.
            if (position == Vector3.zero)
            {
                var component = __instance as Component;
                if (component != null) position = component.transform.position;
            }

            ResolveExplosionValues(__instance, ref damage, ref radius);
            if (position == Vector3.zero) return;
            // Defaults apply only after every source failed: 8 for radius, 1000 for damage.
            if (radius <= 0f) radius = 8f;
            if (damage <= 0f) damage = 1000f;
            // Example: an explosion forwarded at t=5.00 at (10,0,0) blocks one at t=5.10 at
            // (10.5,0,0), 0.1 s later and 0.5 m away; one at t=5.10 at (20,0,0) is 10 m away and
            // passes.
            if (Time.unscaledTime - _lastExplosionAt < 0.18f && Vector3.Distance(position, _lastExplosionPosition) < 1.5f) return;
            _lastExplosionAt = Time.unscaledTime;
            _lastExplosionPosition = position;
            BoatDamageRouting.ApplyExplosionDamage(position, damage, radius);
        }

        /// <summary>
        /// Recursion stops past depth 2, so it reads an argument, its fields and their fields but
        /// no deeper. A vector is taken when position is unset or its name mentions position,
        /// point, origin or center, so a later named vector replaces an earlier one. Positive int,
        /// float or double values go to radius when the name has "radius" or "range" (checked
        /// first), otherwise to damage when it has "damage"; any other number is dropped without
        /// recursion.
        /// </summary>
        private static void ExtractExplosionContext(object value, string memberName, int depth, ref Vector3 position, ref float damage, ref float radius)
        {
            if (value == null || depth > 2) return;
            string name = (memberName ?? string.Empty).ToLowerInvariant();
            if (value is Vector3 vector)
            {
                if (position == Vector3.zero || name.Contains("position") || name.Contains("point") || name.Contains("origin") || name.Contains("center"))
                {
                    position = vector;
                }
                return;
            }
            float number;
            if (value is int intValue) number = intValue;
            else if (value is float f) number = f;
            else if (value is double d) number = (float)d;
            else number = float.NaN;
            if (!float.IsNaN(number) && number > 0f)
            {
                if ((name.Contains("radius") || name.Contains("range")) && radius <= 0f) radius = number;
                else if (name.Contains("damage") && damage <= 0f) damage = number;
                return;
            }

            Type type = value.GetType();
            // Primitives that were not used above, such as zero, negatives, bools or longs, along
            // with enums and strings, end here without recursion.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return;
            FieldInfo[] fields;
            try { fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
            catch { fields = null; }
            if (fields != null)
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    var field = fields[i];
                    // Every instance field is walked whatever its name, with the field name passed
                    // down as context.
                    if (field == null || field.IsStatic) continue;
                    try { ExtractExplosionContext(field.GetValue(value), field.Name, depth + 1, ref position, ref damage, ref radius); }
                    catch { }
                }
            }
            PropertyInfo[] properties;
            try { properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
            catch { properties = null; }
            if (properties == null) return;
            for (int i = 0; i < properties.Length; i++)
            {
                var property = properties[i];
                if (property == null || !property.CanRead || property.GetIndexParameters().Length != 0) continue;
                string propertyName = property.Name.ToLowerInvariant();
                // Properties are filtered by name before being read, which limits which getters
                // run; "explosion" lets a nested object be walked so its own members can supply
                // names.
                if (!propertyName.Contains("position") && !propertyName.Contains("point") && !propertyName.Contains("origin") && !propertyName.Contains("center") && !propertyName.Contains("damage") && !propertyName.Contains("radius") && !propertyName.Contains("range") && !propertyName.Contains("explosion")) continue;
                try { ExtractExplosionContext(property.GetValue(value, null), property.Name, depth + 1, ref position, ref damage, ref radius); }
                catch { }
            }
        }

        /// <summary>
        /// Reads only direct instance fields of int or float type with positive values, without
        /// recursion or an upper bound, and fills damage and radius only if they are still unset.
        /// </summary>
        private static void ResolveExplosionValues(object source, ref float damage, ref float radius)
        {
            if (source == null) return;
            Type type = source.GetType();
            FieldInfo[] fields;
            try { fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
            catch { return; }
            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                if (field == null) continue;
                string name = field.Name.ToLowerInvariant();
                try
                {
                    object value = field.GetValue(source);
                    float number;
                    if (value is int intValue) number = intValue;
                    else if (value is float floatValue) number = floatValue;
                    else continue;
                    if (damage <= 0f && name.Contains("damage") && number > 0f) damage = number;
                    if (radius <= 0f && name.Contains("radius") && number > 0f) radius = number;
                }
                catch { }
            }
        }

        /// <summary>
        /// Acts only when a local player exists; an instance that is a Component under another
        /// Player is ignored, while non-Component instances or ones without a Player are credited
        /// to the local player. Hits closer than 0.22 s apart are dropped, and damage falls back to
        /// 25.
        /// </summary>
        private static void PunchPostfix(object __instance, object[] __args)
        {
            Player player = Player.LocalPlayer;
            if (player == null) return;
            // Ignore attacks owned by another player.
            var source = __instance as Component;
            if (source != null)
            {
                Player owner = source.GetComponentInParent<Player>();
                if (owner != null && owner != player) return;
            }
            if (Time.unscaledTime - _lastPunchAt < 0.22f) return;
            _lastPunchAt = Time.unscaledTime;
            float damage = ResolveMeleeDamage(__instance, __args, 25f);
            BoatDamageRouting.ApplyMeleeDamageFromPlayer(player, damage);
        }

        private static void MeleePostfix(object __instance, object[] __args)
        {
            Player player = Player.LocalPlayer;
            if (player == null) return;
            // Ignore attacks owned by another player.
            var source = __instance as Component;
            if (source != null)
            {
                Player owner = source.GetComponentInParent<Player>();
                if (owner != null && owner != player) return;
            }
            if (Time.unscaledTime - _lastMeleeAt < 0.22f) return;
            _lastMeleeAt = Time.unscaledTime;
            // Same flow as PunchPostfix with its own timestamp and a fallback of 50.
            float damage = ResolveMeleeDamage(__instance, __args, 50f);
            BoatDamageRouting.ApplyMeleeDamageFromPlayer(player, damage);
        }

        /// <summary>
        /// Takes the first argument that is an int in (0, 5000) or a float in (0, 7500), by
        /// position and whatever its meaning; for example args (true, 40f) skip the bool and return
        /// 40. Otherwise the first instance field whose name contains "damage" with a positive int
        /// or float, with no upper bound; otherwise the fallback.
        /// </summary>
        private static float ResolveMeleeDamage(object source, object[] args, float fallback)
        {
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] is int integer && integer > 0 && integer < 5000) return integer;
                    if (args[i] is float floating && floating > 0f && floating < 7500f) return floating;
                }
            }
            if (source != null)
            {
                Type type = source.GetType();
                FieldInfo[] fields;
                try { fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
                catch { fields = null; }
                if (fields != null)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        var field = fields[i];
                        if (field == null || !field.Name.ToLowerInvariant().Contains("damage")) continue;
                        try
                        {
                            object value = field.GetValue(source);
                            if (value is int integer && integer > 0) return integer;
                            if (value is float floating && floating > 0f) return floating;
                        }
                        catch { }
                    }
                }
            }
            return fallback;
        }
    }
}
