/*
 * Prefix on BoatInteractable.Hover that skips vanilla hover when the interactable or its parent
 * boat is missing or inactive in the hierarchy. Otherwise it calls
 * BoatInteractionRouting.IsLocalClosestInteractBoat for that boat and lets hover run.
 */
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    [HarmonyPatch(typeof(BoatInteractable), nameof(BoatInteractable.Hover))]
    internal static class BoatInteractableHoverPatch
    {
        private static bool Prefix(BoatInteractable __instance)
        {
            if (__instance == null || __instance.gameObject == null || !__instance.gameObject.activeInHierarchy)
            {
                return false;
            }

            Boat boat = __instance.GetComponentInParent<Boat>();
            if (boat == null || boat.gameObject == null || !boat.gameObject.activeInHierarchy)
            {
                return false;
            }

            // The returned value is not used here.
            BoatInteractionRouting.IsLocalClosestInteractBoat(boat);
            return true;
        }
    }
}
