/*
 * Patches game methods through Harmony for play on boats. LocalHit prefixes send hits on boat
 * proxy creatures to boat damage. For other creatures hit while the local player is on or near a
 * boat, they mark the creature so that kill score is tripled and a sold fish pays an extra twice
 * its worth. Other patches clear the driven boat's driver while held-item pose methods run and
 * turn the skin RPC byte into a reset, motor or skin change. Another patch keeps BoatManager from
 * switching away from the locally driven boat unless a short explicit window is open.
 */
using System;
using BepInEx;
using FishNet.Serializing;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatHuntingBonusRouting
    {
        /// <summary>
        /// Set in a LocalHit prefix and cleared in its postfix; the score patch applies its bonus
        /// only while it is set.
        /// </summary>
        internal static Creature ActiveCreature;

        /// <summary>
        /// Counts the player as on a boat when driving one locally, or when
        /// BoatClosestPhysicsRouting finds a context boat within 2.5 of them.
        /// </summary>
        internal static bool IsOnBoat()
        {
            if (Plugin.GetLocallyDrivenBoat() != null)
            {
                return true;
            }

            Player player = Player.LocalPlayer;
            return player != null && BoatClosestPhysicsRouting.GetContextBoatNearPlayer(player, 2.5f) != null;
        }

        internal static bool IsBonusCreature(Creature creature)
        {
            // Every non-null creature qualifies.
            return creature != null;
        }
    }

    /// <summary>
    /// Empty marker; its presence on a fish is what the sell patch checks for the money bonus.
    /// </summary>
    internal sealed class BoatFishValueBonus : MonoBehaviour
    {
    }

    [HarmonyPatch(typeof(Creature), "LocalHit")]
    internal static class BoatCreatureProxyLocalHitPatch
    {
        /// <summary>
        /// If the creature maps to a boat, the hit goes to BoatDamageRouting, and returning false
        /// skips the game's own LocalHit.
        /// </summary>
        private static bool Prefix(Creature __instance, object[] __args, System.Reflection.MethodBase __originalMethod)
        {
            Boat boat;
            if (!BoatCreatureProxyRouting.TryGetBoat(__instance, out boat))
            {
                return true;
            }

            BoatDamageRouting.HandleCreatureProxyHit(boat, __instance, __args, __originalMethod);
            return false;
        }
    }

    [HarmonyPatch(typeof(Creature), "LocalHit")]
    internal static class BoatNativeCreatureHitProbePatch
    {
        /// <summary>
        /// Only observes the hit; the native LocalHit still runs.
        /// </summary>
        private static void Prefix(Creature __instance, object[] __args, System.Reflection.MethodBase __originalMethod)
        {
            BoatDamageRouting.ObserveNativeCreatureHit(__instance, __args, __originalMethod);
        }
    }

    [HarmonyPatch(typeof(Creature), "LocalHit")]
    internal static class BoatHuntingCatchContextPatch
    {
        private static void Prefix(Creature __instance)
        {
            // Proxy hits never earn the bonus.
            if (BoatCreatureProxyRouting.IsProxy(__instance))
            {
                BoatHuntingBonusRouting.ActiveCreature = null;
                return;
            }

            BoatHuntingBonusRouting.ActiveCreature = BoatHuntingBonusRouting.IsOnBoat() && BoatHuntingBonusRouting.IsBonusCreature(__instance)
                ? __instance
                : null;
        }

        private static void Postfix()
        {
            BoatHuntingBonusRouting.ActiveCreature = null;
        }
    }

    [HarmonyPatch(typeof(PlayerKillScore), "AddKillScore")]
    internal static class BoatHuntingScoreBonusPatch
    {
        /// <summary>
        /// __1 is the method's second argument, taken by ref; with a bonus creature active, a score
        /// of 10 becomes 30.
        /// </summary>
        private static void Prefix(ref int __1)
        {
            if (BoatHuntingBonusRouting.ActiveCreature == null)
            {
                return;
            }

            __1 *= 3;
            // The marker is added only once, so a fish hit twice still carries a single component.
            if (BoatHuntingBonusRouting.ActiveCreature is Fish fish && fish.GetComponent<BoatFishValueBonus>() == null)
            {
                fish.gameObject.AddComponent<BoatFishValueBonus>();
            }
        }
    }

    [HarmonyPatch(typeof(MoneyManager), "SellItem")]
    internal static class BoatFishMoneyBonusPatch
    {
        /// <summary>
        /// __state carries the bonus from prefix to postfix. It is computed before the sale runs,
        /// as twice the fish's TotalWorth, so a fish worth 40 adds 80 more after SellItem.
        /// </summary>
        private static void Prefix(Item __0, out int __state)
        {
            __state = __0 is Fish && __0.GetComponent<BoatFishValueBonus>() != null
                ? __0.TotalWorth * 2
                : 0;
        }

        private static void Postfix(int __state)
        {
            if (__state > 0)
            {
                MoneyManager.AddMoney(__state, null);
            }
        }
    }

    /// <summary>
    /// Temporarily nulls the _driver field of the boat the local player drives and restores it
    /// afterward, so the held-item pose methods patched below run as if the player were not
    /// driving. _depth lets nested calls share one hide, with the restore happening only at the
    /// outermost Exit.
    /// </summary>
    internal static class BoatHeldItemDriverDisguise
    {
        private static readonly System.Reflection.FieldInfo BoatDriverField = HarmonyLib.AccessTools.Field(typeof(Boat), "_driver");
        private static readonly System.Reflection.FieldInfo PlayerField = HarmonyLib.AccessTools.Field(typeof(PlayerHolding), "_player");

        private static int _depth;
        private static Boat _hiddenBoat;
        /// <summary>
        /// Kept as object so the exact value read by reflection is written back.
        /// </summary>
        private static object _realDriver;

        internal static bool Enter(PlayerHolding holding)
        {
            if (holding == null || BoatDriverField == null)
            {
                return false;
            }

            // If the driver is already hidden, a nested call only counts itself and reports
            // success, so its own Exit stays paired.
            if (_depth > 0)
            {
                _depth++;
                return true;
            }

            // Only the local player's holding is affected.
            Player player = PlayerField?.GetValue(holding) as Player;
            if (player == null || player != Player.LocalPlayer)
            {
                return false;
            }

            // Scans all loaded boats and reads each driver by reflection; a failed read leaves the
            // driver null, so that boat is skipped.
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            Boat ownedBoat = null;
            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                if (boat == null)
                {
                    continue;
                }

                object driver = null;
                try { driver = BoatDriverField.GetValue(boat); }
                catch { }

                if (driver == player)
                {
                    ownedBoat = boat;
                    break;
                }
            }

            if (ownedBoat == null)
            {
                return false;
            }

            // If reading or clearing the field throws, the state is reset and false is returned,
            // so Exit will not try to restore.
            try
            {
                _hiddenBoat = ownedBoat;
                _realDriver = BoatDriverField.GetValue(ownedBoat);
                BoatDriverField.SetValue(ownedBoat, null);
                _depth = 1;
                return true;
            }
            catch
            {
                _hiddenBoat = null;
                _realDriver = null;
                _depth = 0;
                return false;
            }
        }

        internal static void Exit(bool entered)
        {
            // Callers pass what Enter returned, so a call that did not enter never unwinds another
            // call's hide.
            if (!entered || _depth <= 0)
            {
                return;
            }

            _depth--;
            if (_depth > 0)
            {
                return;
            }

            // State is cleared before the write-back, so a failing SetValue still leaves the guard
            // reset.
            Boat boat = _hiddenBoat;
            object driver = _realDriver;
            _hiddenBoat = null;
            _realDriver = null;
            _depth = 0;
            if (boat == null || BoatDriverField == null)
            {
                return;
            }

            try
            {
                BoatDriverField.SetValue(boat, driver);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(PlayerHolding), "MoveItemToHoldPosRot")]
    internal static class BoatHeldItemMoveDriverDisguisePatch
    {
        /// <summary>
        /// Enter's result reaches the finalizer through __state.
        /// </summary>
        private static void Prefix(PlayerHolding __instance, out bool __state)
        {
            __state = BoatHeldItemDriverDisguise.Enter(__instance);
        }

        /// <summary>
        /// A finalizer runs even when the original throws, so the driver is restored in that case
        /// too; returning __exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            BoatHeldItemDriverDisguise.Exit(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerHolding), "CalculateHoldTargetPos")]
    internal static class BoatHeldItemTargetPosDriverDisguisePatch
    {
        private static void Prefix(PlayerHolding __instance, out bool __state)
        {
            __state = BoatHeldItemDriverDisguise.Enter(__instance);
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            BoatHeldItemDriverDisguise.Exit(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerHolding), "CalculateHoldTargetRot")]
    internal static class BoatHeldItemTargetRotDriverDisguisePatch
    {
        private static void Prefix(PlayerHolding __instance, out bool __state)
        {
            __state = BoatHeldItemDriverDisguise.Enter(__instance);
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            BoatHeldItemDriverDisguise.Exit(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerHolding), "ChangeSkinInput")]
    internal static class BoatOnlySkinInputPatch
    {
        private static readonly System.Reflection.FieldInfo PlayerField = HarmonyLib.AccessTools.Field(typeof(PlayerHolding), "_player");

        /// <summary>
        /// The skin-change input is skipped while this player drives any boat; otherwise the game
        /// handles it.
        /// </summary>
        private static bool Prefix(PlayerHolding __instance)
        {
            Player player = __instance == null ? null : PlayerField?.GetValue(__instance) as Player;
            if (player == null)
            {
                return true;
            }

            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            for (int i = 0; i < boats.Length; i++)
            {
                if (boats[i] != null && boats[i].Driver == player)
                {
                    return false;
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Server), "RpcLogic___SetBoatSkin___1246646286")]
    internal static class BoatSkinLogicRoutingPatch
    {
        /// <summary>
        /// With a locally driven boat, the byte argument is read as a command: first the reset
        /// signal, then a motor request, and anything else as a skin. The game's handler is then
        /// skipped; without a driven boat it runs normally.
        /// </summary>
        private static bool Prefix(byte __0)
        {
            Boat boat = Plugin.GetLocallyDrivenBoat();
            if (boat == null)
            {
                return true;
            }

            if (__0 == BoatCommandRouting.ResetSignal)
            {
                BoatCommandRouting.ResetToDefaultSpawn(boat);
                return false;
            }

            if (MotorRouting.IsMotorRequest(__0))
            {
                MotorRouting.ApplyMotor(boat, MotorRouting.DecodeMotorRequest(__0));
                return false;
            }

            BoatSkinRouting.ApplySkin(boat, __0);
            return false;
        }
    }

    [HarmonyPatch(typeof(Server), "RpcReader___SetBoatSkin___1246646286")]
    internal static class BoatSkinReaderRoutingPatch
    {
        /// <summary>
        /// Reads the one byte itself and returns false, so the game's reader never runs, even when
        /// no boat matches. The target is the first boat whose driver's owner equals the sending
        /// connection __2, or, with no connection, the boat the local player drives.
        /// </summary>
        private static bool Prefix(PooledReader __0, FishNet.Connection.NetworkConnection __2)
        {
            if (__0 == null)
            {
                return false;
            }

            byte encodedSkin = __0.ReadUInt8Unpacked();
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                Player driver = boat == null ? null : boat.Driver;
                bool ownedByReceiver = __2 != null
                    ? driver != null && object.Equals(driver.Owner, __2)
                    : driver != null && driver == Player.LocalPlayer;
                if (!ownedByReceiver)
                {
                    continue;
                }

                if (encodedSkin == BoatCommandRouting.ResetSignal)
                {
                    BoatCommandRouting.ResetToDefaultSpawn(boat);
                }
                else if (MotorRouting.IsMotorRequest(encodedSkin))
                {
                    MotorRouting.ApplyMotor(boat, MotorRouting.DecodeMotorRequest(encodedSkin));
                }
                else
                {
                    BoatSkinRouting.ApplySkin(boat, encodedSkin);
                }
                break;
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Boat), "OnSkinChange")]
    internal static class BoatSkinColliderRefreshPatch
    {
        /// <summary>
        /// After a skin change on the locally driven boat, its current collider set is registered
        /// again with BoatManager; the SetBoat guard lets this through because it is the same boat.
        /// </summary>
        private static void Postfix(Boat __instance)
        {
            if (__instance == null || __instance.Driver != Player.LocalPlayer)
            {
                return;
            }

            BoatManager.SetBoat(BoatInteractionRouting.GetManagerColliders(__instance), __instance);
        }
    }

    [HarmonyPatch(typeof(PlayerHands), "CurrentHandTransforms")]
    internal static class BoatHeldItemHandsPatch
    {
        private static readonly System.Reflection.PropertyInfo DrivenBoatProperty = HarmonyLib.AccessTools.Property(typeof(PlayerHands), "_drivenBoat");
        private static readonly System.Reflection.PropertyInfo HeldItemProperty = HarmonyLib.AccessTools.Property(typeof(PlayerHands), "_heldItem");

        /// <summary>
        /// While the hands belong to someone driving a boat and holding an item, the item's own
        /// hand transforms are returned instead of the game's result: right when __0 is true, left
        /// otherwise.
        /// </summary>
        private static bool Prefix(PlayerHands __instance, bool __0, ref HandTransforms __result)
        {
            if (__instance == null)
            {
                return true;
            }

            Boat drivenBoat = DrivenBoatProperty?.GetValue(__instance, null) as Boat;
            Item heldItem = HeldItemProperty?.GetValue(__instance, null) as Item;
            if (drivenBoat == null || heldItem == null)
            {
                return true;
            }

            __result = __0 ? heldItem.HandTransformsRight : heldItem.HandTransformsLeft;
            return false;
        }
    }

    /// <summary>
    /// Holds one boat that BoatManager may switch to for 30 frames after AllowExplicitSwitch; a
    /// later call replaces the earlier target.
    /// </summary>
    internal static class BoatManagerContactGuard
    {
        private static Boat _explicitTarget;
        private static int _explicitUntilFrame;

        internal static void AllowExplicitSwitch(Boat boat)
        {
            _explicitTarget = boat;
            _explicitUntilFrame = UnityEngine.Time.frameCount + 30;
        }

        internal static bool IsExplicitSwitchAllowed(Boat boat)
        {
            // Example: allowed at frame 100, the switch passes through frame 130; at frame 131 it
            // returns false and also drops the expired target.
            if (boat == null || _explicitTarget == null || UnityEngine.Time.frameCount > _explicitUntilFrame)
            {
                if (UnityEngine.Time.frameCount > _explicitUntilFrame)
                {
                    _explicitTarget = null;
                }
                return false;
            }

            return boat == _explicitTarget;
        }

        internal static void ClearAllExplicitSwitches()
        {
            _explicitTarget = null;
            _explicitUntilFrame = 0;
        }

        internal static void ClearExplicitSwitch(Boat boat)
        {
            if (_explicitTarget == boat)
            {
                _explicitTarget = null;
                _explicitUntilFrame = 0;
            }
        }
    }

    [HarmonyPatch(typeof(BoatManager), "SetBoat")]
    internal static class BoatManagerSetBoatContactGuardPatch
    {
        /// <summary>
        /// __1 is SetBoat's second argument. While the local player drives a boat, switching the
        /// manager to any other boat is blocked unless that boat has an open explicit window. With
        /// no local player or no driven boat, nothing is blocked.
        /// </summary>
        private static bool Prefix(Boat __1)
        {
            if (__1 == null)
            {
                return true;
            }

            Player localPlayer = Player.LocalPlayer;
            if (localPlayer == null)
            {
                return true;
            }

            Boat localBoat = Plugin.GetLocallyDrivenBoat();
            if (localBoat == null)
            {
                return true;
            }

            if (__1 == localBoat)
            {
                return true;
            }

            return BoatManagerContactGuard.IsExplicitSwitchAllowed(__1);
        }
    }
}
