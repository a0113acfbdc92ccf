/*
 * Before vanilla BoatInteractable.Interact runs, marks the parent boat as allowed for an explicit
 * switch and registers it with BoatManager using its manager colliders.
 */
using HarmonyLib;

namespace Syrolor.Boats
{
    [HarmonyPatch(typeof(BoatInteractable), nameof(BoatInteractable.Interact))]
    internal static class BoatInteractablePatch
    {
        private static void Prefix(BoatInteractable __instance)
        {
            if (__instance == null) return;
            Boat boat = __instance.GetComponentInParent<Boat>();
            if (boat != null)
            {
                // The allowance is set before SetBoat, and the TrySetDriver postfix clears it
                // after a set call for the local player.
                BoatManagerContactGuard.AllowExplicitSwitch(boat);
                BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(boat), boat);
            }
        }
    }
}
