/*
 * Client-side prefix on the SendBoatInput writer that rewrites move and turn before they are
 * serialised. Cruise routing may adjust both values for the locally driven boat. Holding either
 * Shift then adds SelectedMultiplier times PacketStep to move, which the server reader splits off
 * again as a boost.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;

namespace Syrolor.Boats
{
    [HarmonyPatch(typeof(Server), nameof(Server.RpcWriter___SendBoatInput___1949707525))]
    internal static class BoatInputWriterPatch
    {
        private static void Prefix(ref half __0, ref half __1)
        {
            Boat boat = Plugin.GetLocallyDrivenBoat();
            // Cruise runs first so the boost encoding sits on top of whatever cruise produced.
            BoatCruiseRouting.ProcessOutgoingInput(boat, ref __0, ref __1);

            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                // Encode the boost request in the move value without adding sync vars to
                // vanilla Boat.
                __0 = (half)((float)__0 + BoatBoostRouting.SelectedMultiplier * BoatBoostRouting.PacketStep);
            }
        }
    }
}
