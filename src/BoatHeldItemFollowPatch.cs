/*
 * Harmony prefix on PlayerHolding.MoveItemToHoldPosRot that takes over when the holding player
 * drives a boat. It places the held item's rigidbody directly at the hold target and gives it the
 * boat's velocity, then skips the original method. In every other case it returns true and the
 * original logic runs unchanged.
 */
using System;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace Syrolor.Boats;

[HarmonyPatch(typeof(PlayerHolding), nameof(PlayerHolding.MoveItemToHoldPosRot))]
internal static class BoatHeldItemFollowPatch
{
    /// <summary>
    /// If this lookup fails, player stays null.
    /// </summary>
    private static readonly FieldInfo? PlayerField =
        AccessTools.Field(typeof(PlayerHolding), "_player");

    /// <summary>
    /// Open-instance delegates over the private target calculators, bound once, so each call avoids
    /// reflection overhead.
    /// </summary>
    private static readonly Func<PlayerHolding, Vector3> TargetPosition =
        (Func<PlayerHolding, Vector3>)Delegate.CreateDelegate(
            typeof(Func<PlayerHolding, Vector3>),
            AccessTools.Method(typeof(PlayerHolding), "CalculateHoldTargetPos")!);

    private static readonly Func<PlayerHolding, Quaternion> TargetRotation =
        (Func<PlayerHolding, Quaternion>)Delegate.CreateDelegate(
            typeof(Func<PlayerHolding, Quaternion>),
            AccessTools.Method(typeof(PlayerHolding), "CalculateHoldTargetRot")!);

    private static bool Prefix(PlayerHolding __instance)
    {
        if (__instance == null || __instance.HeldItem == null)
            return true;

        var player = PlayerField?.GetValue(__instance) as Player;
        Boat? boat = null;

        // Scans every Boat on each call and keeps the first whose Driver is this player.
        var boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
        for (var i = 0; i < boats.Length; i++)
        {
            if (boats[i] != null && boats[i].Driver == player)
            {
                boat = boats[i];
                break;
            }
        }

        if (boat == null)
            return true;

        var rigid = __instance.HeldItem.Rig;
        if (rigid == null)
            return true;

        var targetPos = TargetPosition(__instance);
        var targetRot = TargetRotation(__instance);

        rigid.position = targetPos;
        rigid.rotation = targetRot;
        // Matching the boat's velocity keeps the item moving with the boat between physics steps
        // instead of lagging behind.
        rigid.linearVelocity = boat.Velocity;
        rigid.angularVelocity = Vector3.zero;
        // False tells Harmony to skip the original method.
        return false;
    }
}
