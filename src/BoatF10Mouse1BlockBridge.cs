/*
 * Stops a fixed set of player actions while the boat color editor is open. Install scans Player,
 * PlayerInventory and PlayerPunching for methods whose names match the blocked list. It puts the
 * same Harmony prefix on each match. The prefix is a bool prefix, so returning false makes Harmony
 * skip the original method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace Syrolor.Boats;

internal static class BoatF10Mouse1BlockBridge
{
    /// <summary>
    /// Names are matched exactly with an ordinal, case-sensitive comparison, and every overload
    /// with a matching name on any of the three types gets the prefix.
    /// </summary>
    private static readonly string[] BlockedMethodNames =
    [
        "PunchInput",
        "UpdateFist",
        "FindPunchTarget",
        "Punch",
        "HitTarget",
        "FireBullet",
        "UseItem",
        "UseHeldItem",
        "PrimaryAction",
        "PrimaryUse",
        "Attack",
        "TryAttack"
    ];

    internal static void Install(Harmony harmony, ManualLogSource logger)
    {
        if (harmony == null) return;

        HarmonyMethod prefix = new HarmonyMethod(
            AccessTools.Method(typeof(BoatF10Mouse1BlockBridge), nameof(Prefix)));
        // If Prefix cannot be resolved by reflection, nothing is patched at all.
        if (prefix.method == null) return;

        Type[] types =
        [
            typeof(Player),
            typeof(PlayerInventory),
            typeof(PlayerPunching)
        ];

        // Stops the same method from being patched twice within one Install call; a second call to
        // Install is not guarded by this set.
        HashSet<MethodBase> patched = new HashSet<MethodBase>();
        for (int t = 0; t < types.Length; t++)
        {
            Type type = types[t];
            if (type == null) continue;

            MethodInfo[] methods;
            try
            {
                // The Public flag also returns inherited public methods, so a base-class method
                // with a listed name is patched as well.
                methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch
            {
                // A type whose methods cannot be listed is skipped instead of ending the whole
                // install.
                continue;
            }

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                // Abstract methods and open generic methods have no concrete body for Harmony to
                // patch.
                if (method == null || method.IsAbstract || method.ContainsGenericParameters) continue;

                bool named = false;
                for (int n = 0; n < BlockedMethodNames.Length; n++)
                {
                    if (string.Equals(method.Name, BlockedMethodNames[n], StringComparison.Ordinal))
                    {
                        named = true;
                        break;
                    }
                }

                if (!named || !patched.Add(method)) continue;

                try
                {
                    harmony.Patch(method, prefix: prefix);
                }
                catch (Exception e)
                {
                    // A failed patch is logged at debug level and the loop moves on to the
                    // remaining methods.
                    logger?.LogDebug("F10 Mouse1 blocker skipped " + type.Name + "." + method.Name + ": " + e.Message);
                }
            }
        }
    }

    private static bool Prefix()
    {
        return !Plugin.IsBoatColorEditorOpen();
    }
}
