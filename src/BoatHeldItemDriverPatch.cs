/*
 * Harmony prefix and postfix around Boat.TrySetDriver, the call that sets or clears a boat's
 * driver. The prefix can block a clear, and the postfix invalidates the driven-boat cache. After a
 * clear that took effect, the postfix keeps cruise running or stops the boat. After a set for the
 * local player, it registers the boat with BoatManager and ends the explicit-switch allowance that
 * BoatInteractablePatch grants.
 */
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    [HarmonyPatch(typeof(Boat), nameof(Boat.TrySetDriver))]
    internal static class BoatHeldItemDriverPatch
    {
        /// <summary>
        /// Returning false skips vanilla TrySetDriver. All of these must hold: a null target (a
        /// clear), the local player as the current driver, and Q held down.
        /// </summary>
        private static bool Prefix(Boat __instance, Player __0)
        {
            if (__instance != null && __0 == null && Player.LocalPlayer != null &&
                __instance.Driver == Player.LocalPlayer && Input.GetKey(KeyCode.Q))
            {
                return false; // stay aboard while using held-item hotkeys
            }
            return true;
        }

        private static void Postfix(Boat __instance, Player __0)
        {
            // Harmony runs postfixes even when the prefix skipped the original, so the cache is
            // dropped after every call, blocked or not.
            Plugin.InvalidateDrivenBoatCache();
            if (__instance == null) return;

            if (__0 == null)
            {
                // A cancelled clear leaves the driver aboard and driving.
                if (__instance.Driver != null) return;
                if (BoatCruiseRouting.EnabledFor(__instance))
                {
                    // Keep cruise alive without the player.
                    BoatCruiseRouting.UpdatePersistentCruise();
                }
                else
                {
                    Plugin.StopBoatInputAndMotion(__instance, false);
                }
                return;
            }

            // Only the local player's own boarding needs manager registration here.
            if (__0 != Player.LocalPlayer) return;
            // Checking Driver confirms the set actually took effect before the boat is registered.
            if (__instance.Driver == __0 && BoatManager.Instance != null)
            {
                BoatManager.SetBoat(
                    BoatInteractionRouting.GetManagerColliders(__instance),
                    __instance);
            }

            BoatManagerContactGuard.ClearExplicitSwitch(__instance);
        }
    }
}
