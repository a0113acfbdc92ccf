/*
 * Hooks the game's native firing method with Harmony so boat damage code can react to native
 * attacks, and finds the game's own damage-number method to show floating damage text. Install
 * scans the Creature assembly for methods named FireBullet and patches each one once. The prefix
 * skips the original call while the boat color editor is open, and the postfix passes the call on
 * to BoatDamageRouting. One static set of patched methods stops any method from being patched
 * twice, both here and in a caller-graph hook that walks IL back from Creature.LocalHit. The
 * damage-text method is looked up once, invoked with arguments built from each parameter's type,
 * and dropped for the rest of the session after the first failed call.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Syrolor.Boats
{
    internal static class BoatNativeAttackBridge
    {
        /// <summary>
        /// Stored by Install so later lookups, such as the damage-text search, can log; while it is
        /// null those messages are skipped.
        /// </summary>
        private static BepInEx.Logging.ManualLogSource _logger;
        /// <summary>
        /// Damage-text method found by a search. It is set back to null when an invoke throws,
        /// which turns off native damage text for the rest of the session.
        /// </summary>
        private static MethodInfo _nativeDamageTextMethod;
        /// <summary>
        /// Scene object the cached method is invoked on; it stays null when that method is static.
        /// </summary>
        private static object _nativeDamageTextInstance;
        /// <summary>
        /// Set before the fast search scans anything, so that search runs at most once even when it
        /// finds nothing.
        /// </summary>
        private static bool _nativePopupSearched;
        /// <summary>
        /// Debounce state for NativeAttackPostfix: the unscaled time of the last reported attack
        /// and the instance that reported it.
        /// </summary>
        private static float _lastAttackTime;
        private static object _lastAttackSource;

        internal static void Install(HarmonyLib.Harmony harmony, BepInEx.Logging.ManualLogSource logger)
        {
            // A null harmony installs nothing and leaves the logger unset.
            if (harmony == null) return;
            _logger = logger;
            // Keep patching to the exact native entry point.
            MethodInfo prefix = HarmonyLib.AccessTools.Method(typeof(BoatNativeAttackBridge), nameof(ExactNativeAttackPrefix));
            MethodInfo postfix = HarmonyLib.AccessTools.Method(typeof(BoatNativeAttackBridge), nameof(ExactNativeAttackPostfix));
            if (prefix == null || postfix == null) return;
            // Only methods with this exact, case-sensitive name are patched.
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal) { "FireBullet" };
            System.Reflection.Assembly sourceAssembly = typeof(Creature).Assembly;
            Type[] types;
            // When some types fail to load, the partial array from the exception is used instead;
            // its failed entries are null, and the loop skips them.
            try { types = sourceAssembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            catch { types = null; }
            int patched = 0;
            if (types != null) foreach (Type type in types)
            {
                if (type == null) continue;
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch { continue; }
                if (methods == null) continue;
                foreach (MethodInfo method in methods)
                {
                    // Abstract and open generic methods are skipped, as is anything already in
                    // PatchedMethods, so a second Install call adds no duplicate patches.
                    if (method == null || method.IsAbstract || method.IsGenericMethodDefinition || !names.Contains(method.Name) || PatchedMethods.Contains(method)) continue;
                    // A method that fails to patch is skipped silently, so the logged count
                    // includes only successful patches.
                    try { harmony.Patch(method, new HarmonyLib.HarmonyMethod(prefix), new HarmonyLib.HarmonyMethod(postfix)); PatchedMethods.Add(method); patched++; logger?.LogInfo("Boat damage hooked native attack: " + type.Name + "." + method.Name); }
                    catch { }
                }
            }
            // Running the one-time search here moves the assembly scan out of the first
            // damage-popup call.
            FindNativeDamagePopupFast();
            logger?.LogInfo(string.Format("Boat damage exact native bridge hooked {0} attack method(s).", patched));
        }

        /// <summary>
        /// Returning false makes Harmony skip the original call. Harmony still runs the postfix, so
        /// attacks made while the editor is open still reach the routing code.
        /// </summary>
        private static bool ExactNativeAttackPrefix()
        {
            // While the color editor is open, suppress the entire original method.
            return !Plugin.IsBoatColorEditorOpen();
        }

        private static void ExactNativeAttackPostfix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            if (__originalMethod == null) return;
            string methodName = __originalMethod.Name ?? string.Empty;
            // Case-insensitive substring test; for example, a method named "DoPunch" counts as
            // melee.
            bool melee = methodName.IndexOf("Punch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         methodName.IndexOf("Fist", StringComparison.OrdinalIgnoreCase) >= 0;
            BoatDamageRouting.HandleExactNativeAttack(__instance, __args, __originalMethod, melee);
        }


        /// <summary>
        /// Patches every method that reaches Creature.LocalHit through at most four levels of
        /// direct calls and returns how many were newly patched. It returns 0 when harmony, the
        /// postfix, any LocalHit or all candidate methods are missing.
        /// </summary>
        private static int InstallCreatureDamagePathHooks(HarmonyLib.Harmony harmony)
        {
            if (harmony == null) return 0;
            MethodInfo postfix = HarmonyLib.AccessTools.Method(typeof(BoatNativeAttackBridge), nameof(CreatureDamagePathPostfix));
            if (postfix == null) return 0;

            MethodInfo[] creatureMethods;
            // Without DeclaredOnly, inherited instance methods are listed too, and every LocalHit
            // overload seeds the first frontier.
            try { creatureMethods = typeof(Creature).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); }
            catch { return 0; }

            HashSet<MethodBase> frontier = new HashSet<MethodBase>();
            for (int i = 0; i < creatureMethods.Length; i++)
            {
                MethodInfo method = creatureMethods[i];
                if (method != null && string.Equals(method.Name, "LocalHit", StringComparison.Ordinal))
                {
                    frontier.Add(method);
                }
            }
            if (frontier.Count == 0) return 0;

            Assembly sourceAssembly = typeof(Creature).Assembly;
            MethodBase[] candidates = GetPatchableGameMethods(sourceAssembly);
            if (candidates == null || candidates.Length == 0)
            {
                return 0;
            }

            HashSet<MethodBase> selected = new HashSet<MethodBase>();
            // Up to four inverse-call passes collect the callers of LocalHit.
            for (int pass = 0; pass < 4 && frontier.Count > 0; pass++)
            {
                HashSet<MethodBase> next = new HashSet<MethodBase>();
                for (int i = 0; i < candidates.Length; i++)
                {
                    MethodBase candidate = candidates[i];
                    // Methods already selected or in the current frontier are skipped, so each
                    // method is selected once and call cycles stop growing the set.
                    if (candidate == null || selected.Contains(candidate) || frontier.Contains(candidate)) continue;
                    if (!MethodCallsAny(candidate, frontier)) continue;
                    selected.Add(candidate);
                    next.Add(candidate);
                }
                // Only methods found in this pass are searched for in the next pass.
                frontier = next;
            }

            int patched = 0;
            foreach (MethodBase method in selected)
            {
                if (method == null || PatchedMethods.Contains(method)) continue;
                try
                {
                    // Patched with a postfix only, so the original always runs.
                    harmony.Patch(method, postfix: new HarmonyLib.HarmonyMethod(postfix));
                    PatchedMethods.Add(method);
                    patched++;
                }
                catch { }
            }
            return patched;
        }

        /// <summary>
        /// Collects every method declared in the assembly that is not abstract, not an open generic
        /// and has an IL body; it returns an empty array when types can't be read.
        /// </summary>
        private static MethodBase[] GetPatchableGameMethods(Assembly assembly)
        {
            if (assembly == null) return Array.Empty<MethodBase>();
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            catch { return Array.Empty<MethodBase>(); }
            if (types == null) return Array.Empty<MethodBase>();

            List<MethodBase> methods = new List<MethodBase>();
            for (int typeIndex = 0; typeIndex < types.Length; typeIndex++)
            {
                Type type = types[typeIndex];
                if (type == null) continue;
                MethodInfo[] declared;
                try { declared = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
                catch { continue; }
                if (declared == null) continue;
                for (int methodIndex = 0; methodIndex < declared.Length; methodIndex++)
                {
                    MethodInfo method = declared[methodIndex];
                    // GetMethodBody returns null for methods without IL, such as extern ones, and
                    // those can't be scanned.
                    if (method == null || method.IsAbstract || method.IsGenericMethodDefinition || method.GetMethodBody() == null) continue;
                    methods.Add(method);
                }
            }
            return methods.ToArray();
        }

        private static bool MethodCallsAny(MethodBase method, HashSet<MethodBase> targets)
        {
            if (method == null || targets == null || targets.Count == 0) return false;
            MethodBody body;
            try { body = method.GetMethodBody(); }
            catch { return false; }
            if (body == null) return false;

            byte[] il;
            try { il = body.GetILAsByteArray(); }
            catch { return false; }
            // A body shorter than five bytes can't hold a one-byte opcode plus a four-byte token.
            if (il == null || il.Length < 5) return false;

            Module module = method.Module;
            // Every byte offset is tried instead of decoding one instruction after another; an
            // offset whose token can't be resolved is skipped.
            for (int offset = 0; offset <= il.Length - 5; offset++)
            {
                byte opCode = il[offset];
                // Each of these three byte values is read as an opcode followed by a four-byte
                // token.
                if (opCode != 0x28 && opCode != 0x6F && opCode != 0x73) continue;
                // Little-endian assembly: the bytes 01 00 00 0A after the opcode give the token
                // 0x0A000001.
                int token = il[offset + 1]
                          | (il[offset + 2] << 8)
                          | (il[offset + 3] << 16)
                          | (il[offset + 4] << 24);
                MethodBase called;
                // Tokens are resolved in the scanned method's own module; a token that isn't a
                // method makes ResolveMethod throw, and that offset is skipped.
                try { called = module.ResolveMethod(token); }
                catch { continue; }
                if (called == null) continue;
                foreach (MethodBase target in targets)
                {
                    if (target == null) continue;
                    if (called == target) return true;
                    // A resolved MethodBase can be a different object from the target for the same
                    // method, so an equal token in the same module also counts as a match.
                    if (called.MetadataToken == target.MetadataToken && called.Module == target.Module) return true;
                }
            }
            return false;
        }

        private static void CreatureDamagePathPostfix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            BoatDamageRouting.HandleCreatureDamagePathAttack(__instance, __args, __originalMethod);
        }

        /// <summary>
        /// Example: if the same instance reports twice 0.01 seconds apart in unscaled time, the
        /// second call is dropped because it falls within 0.025 seconds.
        /// </summary>
        private static void NativeAttackPostfix(object __instance, MethodBase __originalMethod)
        {
            if (__originalMethod == null) return;
            // Collapse repeated calls from the same source into one attack event.
            if (ReferenceEquals(_lastAttackSource, __instance) && Time.unscaledTime - _lastAttackTime < 0.025f) return;
            _lastAttackSource = __instance;
            _lastAttackTime = Time.unscaledTime;

            // Melee is judged from the declaring type's name and the method's name.
            bool melee = LooksLikeMelee(__originalMethod.DeclaringType, __originalMethod.Name);
            BoatDamageRouting.HandleNativeAttack(__instance, melee);
        }

        /// <summary>
        /// True only for a concrete, non-generic MonoBehaviour whose lower-cased name contains one
        /// of the listed words; for example, "PlayerRifle" matches on "rifle".
        /// </summary>
        private static bool LooksLikeAttackType(Type type)
        {
            if (type == null || type.IsAbstract || type.IsGenericTypeDefinition) return false;
            if (!typeof(MonoBehaviour).IsAssignableFrom(type)) return false;
            string name = type.Name.ToLowerInvariant();
            return name.Contains("gun") || name.Contains("weapon") || name.Contains("firearm") || name.Contains("rifle") ||
                   name.Contains("pistol") || name.Contains("shotgun") || name.Contains("revolver") || name.Contains("bow") ||
                   name.Contains("crossbow") || name.Contains("harpoon") || name.Contains("melee") || name.Contains("fist") ||
                   name.Contains("punch") || name.Contains("hands");
        }

        private static bool LooksLikeAttackMethod(MethodInfo method)
        {
            if (method == null || method.IsAbstract || method.IsGenericMethodDefinition || method.IsSpecialName) return false;
            // Coroutine methods are rejected before any name check.
            if (method.ReturnType == typeof(IEnumerator)) return false;
            string name = method.Name.ToLowerInvariant();
            // Exclusions are checked first, so "GetFireRate" is rejected for "get" even though it
            // contains "fire", while "FireWeapon" passes.
            if (name.Contains("can") || name.Contains("get") || name.Contains("set") || name.Contains("update") ||
                name.Contains("reload") || name.Contains("equip") || name.Contains("unequip") || name.Contains("animation"))
                return false;
            return name == "shoot" || name == "fire" || name == "attack" || name == "punch" || name == "hit" || name == "use" ||
                   name.Contains("shoot") || name.Contains("fire") || name.Contains("primaryattack") || name.Contains("primaryuse") ||
                   name.Contains("doattack") || name.Contains("performattack");
        }

        /// <summary>
        /// True if the type name contains melee, fist, punch or hands, or the method name contains
        /// punch or melee; for example, a type named "FistWeapon" matches.
        /// </summary>
        private static bool LooksLikeMelee(Type type, string methodName)
        {
            string typeName = type == null ? string.Empty : type.Name.ToLowerInvariant();
            string method = string.IsNullOrEmpty(methodName) ? string.Empty : methodName.ToLowerInvariant();
            return typeName.Contains("melee") || typeName.Contains("fist") || typeName.Contains("punch") ||
                   typeName.Contains("hands") || method.Contains("punch") || method.Contains("melee");
        }




        /// <summary>
        /// Shortcut overload that reports a non-lethal hit.
        /// </summary>
        internal static bool TryShowNativeDamageText(Vector3 worldPosition, float damage)
        {
            return TryShowNativeDamageText(worldPosition, damage, false);
        }

        /// <summary>
        /// Returns true only when the cached method was invoked without throwing; it returns false
        /// when no method was found or after one has failed.
        /// </summary>
        internal static bool TryShowNativeDamageText(Vector3 worldPosition, float damage, bool lethalHit)
        {
            // Starts the one-time search if Install has not already run it.
            if (!_nativePopupSearched)
            {
                FindNativeDamagePopupFast();
            }
            if (_nativeDamageTextMethod == null) return false;
            try
            {
                ParameterInfo[] parameters = _nativeDamageTextMethod.GetParameters();
                object[] args = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type type = parameters[i].ParameterType;
                    // Parameters are filled by type. With a damage of 12.6, a float gets 12.6, a
                    // double gets 12.6, an int gets 13 and a string gets "13" in invariant
                    // culture.
                    if (type == typeof(Vector3)) args[i] = worldPosition;
                    else if (type == typeof(float)) args[i] = damage;
                    else if (type == typeof(double)) args[i] = (double)damage;
                    else if (type == typeof(int)) args[i] = Mathf.RoundToInt(damage);
                    else if (type == typeof(string)) args[i] = Mathf.RoundToInt(damage).ToString(CultureInfo.InvariantCulture);
                    else if (type == typeof(Color)) args[i] = new Color(1f, 0.25f, 0.15f, 1f);
                    else if (type == typeof(bool))
                    {
                        string name = parameters[i].Name ?? string.Empty;
                        string loweredName = name.ToLowerInvariant();
                        // A bool whose name contains a kill-like word receives lethalHit.
                        bool killParameter = loweredName.Contains("kill") || loweredName.Contains("dead") ||
                                              loweredName.Contains("death") || loweredName.Contains("lethal") ||
                                              loweredName.Contains("overkill");
                        if (killParameter)
                        {
                            args[i] = lethalHit;
                        }
                        else
                        {
                            int boolCount = 0;
                            for (int boolIndex = 0; boolIndex < parameters.Length; boolIndex++)
                            {
                                if (parameters[boolIndex].ParameterType == typeof(bool)) boolCount++;
                            }
                            // A single unnamed flag receives lethality; several flags stay false.
                            args[i] = boolCount == 1 ? lethalHit : false;
                        }
                    }
                    else if (parameters[i].HasDefaultValue) args[i] = parameters[i].DefaultValue;
                    else if (type.IsValueType) args[i] = Activator.CreateInstance(type);
                    else args[i] = null;
                }
                // A static method is invoked with a null target; an instance method is invoked on
                // the cached scene object.
                _nativeDamageTextMethod.Invoke(_nativeDamageTextMethod.IsStatic ? null : _nativeDamageTextInstance, args);
                return true;
            }
            catch
            {
                // Do not retry a mismatched native method every hit.
                _nativeDamageTextMethod = null;
                _nativeDamageTextInstance = null;
                return false;
            }
        }

        /// <summary>
        /// Takes the first method named exactly AddDamageNumber in type order. An instance method
        /// is accepted only if a live object of its declaring type exists now; otherwise the search
        /// moves on to later methods and types.
        /// </summary>
        private static void FindNativeDamagePopupFast()
        {
            if (_nativePopupSearched) return;
            _nativePopupSearched = true;
            Assembly gameAssembly = typeof(Creature).Assembly;
            Type[] types;
            try { types = gameAssembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            catch { types = null; }
            if (types == null) return;
            // Look up the known native method name in the game assembly only.
            for (int i = 0; i < types.Length; i++)
            {
                Type type = types[i];
                if (type == null) continue;
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch { continue; }
                if (methods == null) continue;
                for (int j = 0; j < methods.Length; j++)
                {
                    MethodInfo method = methods[j];
                    if (method == null || method.Name != "AddDamageNumber" || method.IsGenericMethodDefinition) continue;
                    object instance = null;
                    if (!method.IsStatic)
                    {
                        instance = FindRuntimeInstance(type);
                        if (instance == null) continue;
                    }
                    _nativeDamageTextMethod = method;
                    _nativeDamageTextInstance = instance;
                    _logger?.LogInfo("Using native damage text: " + type.Name + "." + method.Name);
                    return;
                }
            }
        }

        /// <summary>
        /// Scoring search over all loaded assemblies except this plugin's own; it keeps the
        /// highest-scoring method that has a usable instance. It does not set _nativePopupSearched.
        /// </summary>
        private static void FindNativeDamagePopup()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            int bestScore = 0;
            for (int a = 0; a < assemblies.Length; a++)
            {
                Assembly assembly = assemblies[a];
                if (assembly == null || assembly == typeof(Plugin).Assembly) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                catch { continue; }
                if (types == null) continue;
                for (int t = 0; t < types.Length; t++)
                {
                    Type type = types[t];
                    if (type == null) continue;
                    MethodInfo[] methods;
                    try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static); }
                    catch { continue; }
                    for (int m = 0; m < methods.Length; m++)
                    {
                        MethodInfo method = methods[m];
                        int score = ScoreDamagePopupMethod(type, method);
                        // A score must strictly beat the best so far, so zero-score methods never
                        // win and ties go to the first one found.
                        if (score <= bestScore) continue;
                        object instance = null;
                        if (!method.IsStatic)
                        {
                            instance = FindRuntimeInstance(type);
                            if (instance == null) continue;
                        }
                        bestScore = score;
                        _nativeDamageTextMethod = method;
                        _nativeDamageTextInstance = instance;
                    }
                }
            }
            if (_nativeDamageTextMethod != null)
            {
                _logger?.LogInfo("Using native damage text: " + _nativeDamageTextMethod.DeclaringType?.Name + "." + _nativeDamageTextMethod.Name);
            }
        }

        /// <summary>
        /// Example: "ShowDamageText(Vector3, float)" on a type named "DamagePopup" passes both name
        /// gates and both parameter gates, scoring 20 + 20 + 20 + 10 = 70.
        /// </summary>
        private static int ScoreDamagePopupMethod(Type type, MethodInfo method)
        {
            if (type == null || method == null || method.IsGenericMethodDefinition) return 0;
            string typeName = type.Name.ToLowerInvariant();
            string methodName = method.Name.ToLowerInvariant();
            bool mentionsDamage = methodName.Contains("damage") || methodName.Contains("hit");
            bool mentionsPopup = methodName.Contains("text") || methodName.Contains("popup") || methodName.Contains("number") ||
                                  methodName.Contains("indicator") || methodName.Contains("feedback") ||
                                  typeName.Contains("damage") || typeName.Contains("popup") || typeName.Contains("floating");
            // Both a damage word in the method name and a popup word in the method or type name
            // are required.
            if (!mentionsDamage || !mentionsPopup) return 0;
            ParameterInfo[] parameters = method.GetParameters();
            bool hasPosition = false;
            bool hasAmount = false;
            for (int i = 0; i < parameters.Length; i++)
            {
                Type parameterType = parameters[i].ParameterType;
                if (parameterType == typeof(Vector3)) hasPosition = true;
                if (parameterType == typeof(float) || parameterType == typeof(double) || parameterType == typeof(int) || parameterType == typeof(string)) hasAmount = true;
            }
            // Needs a Vector3 position and at least one numeric or string amount; otherwise the
            // score is 0.
            if (!hasPosition || !hasAmount) return 0;
            int score = 20;
            if (methodName.Contains("damage")) score += 20;
            if (methodName.Contains("popup") || methodName.Contains("text") || methodName.Contains("number")) score += 20;
            if (typeName.Contains("damage") || typeName.Contains("popup")) score += 10;
            return score;
        }

        /// <summary>
        /// Returns null for types that aren't UnityEngine.Object, since only those can be found in
        /// the scene.
        /// </summary>
        private static object FindRuntimeInstance(Type type)
        {
            if (type == null || !typeof(Object).IsAssignableFrom(type)) return null;
            try
            {
                // Inactive objects are included in the search.
                return Object.FindFirstObjectByType(type, FindObjectsInactive.Include);
            }
            catch
            {
                try
                {
                    // Fallback used only when the first lookup throws; it also lists loaded
                    // objects outside scenes and takes the first entry.
                    Object[] all = Resources.FindObjectsOfTypeAll(type);
                    if (all != null && all.Length > 0) return all[0];
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Shared by both hook installers so no method is patched twice through them.
        /// </summary>
        private static readonly HashSet<MethodBase> PatchedMethods = new HashSet<MethodBase>();
    }

    /// <summary>
    /// Plain data component pairing a Boat with a Creature; it has no behavior of its own.
    /// </summary>
    internal sealed class BoatCreatureProxyMarker : MonoBehaviour
    {
        internal Boat Boat;
        internal Creature ProxyCreature;
    }
}
