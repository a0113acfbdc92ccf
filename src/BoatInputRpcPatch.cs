/*
 * Server-side replacement for the reader of the SendBoatInput RPC. It reads two half values, move
 * then turn, and splits any boost multiplier off the move value. It then finds the boat whose
 * driver sent the packet and zeroes or scales turn by motor and fuel state. It records throttle
 * for fuel, applies the input and stabilises boosted boats. Every path returns false, so the
 * vanilla reader never runs.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;

namespace Syrolor.Boats
{
    // Decodes the boost request from the move value and applies motor and fuel rules
    // to input sent by the boat's driver.
    [HarmonyPatch(typeof(Server), nameof(Server.RpcReader___SendBoatInput___1949707525))]
    internal static class BoatInputRpcPatch
    {
        private static bool Prefix(PooledReader __0, NetworkConnection __2)
        {
            // With no reader the packet is dropped, and vanilla is still skipped.
            if (__0 == null) return false;
            half moveRaw = default;
            // Raw bits go straight into half.value in the order move then turn, the same order the
            // writer sends them.
            moveRaw.value = __0.ReadUInt16();
            half turnRaw = default;
            turnRaw.value = __0.ReadUInt16();

            float moveEncoded = (float)moveRaw;
            // A decoded move value at or above PacketStep is taken as carrying an added boost.
            bool engineBoostEncoded = moveEncoded >= BoatBoostRouting.PacketStep;
            float engineBoostMultiplier = 1f;
            if (engineBoostEncoded)
            {
                // Quarter steps, clamped between 1.25 and 5.
                engineBoostMultiplier = Mathf.Clamp(
                    Mathf.Round(moveEncoded / BoatBoostRouting.PacketStep * 4f) * 0.25f, 1.25f, 5f);
                // Subtracting the multiplier times PacketStep recovers the move part. For example,
                // an encoded value of 2.3·PacketStep gives round(9.2) = 9 quarters, so the
                // multiplier is 2.25 and 0.05·PacketStep is left as move.
                moveRaw = (half)(moveEncoded - engineBoostMultiplier * BoatBoostRouting.PacketStep);
                if (!Mathf.Approximately((float)turnRaw, 0f))
                {
                    // Turn is scaled by the boost only when it is nonzero.
                    turnRaw = (half)((float)turnRaw * engineBoostMultiplier);
                }
            }

            // The sender's boat is found by scanning every Boat in the scene.
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            for (int i = 0; i < boats.Length; i++)
            {
                Boat boat = boats[i];
                Player boatDriver = boat == null ? null : boat.Driver;
                // With a connection, the driver must be owned by that connection. Without one, the
                // driver must be the local player.
                bool fromAuthenticatedDriver = __2 != null
                    ? boatDriver != null && Equals(boatDriver.Owner, __2)
                    : boatDriver != null && boatDriver == Player.LocalPlayer;

                if (!fromAuthenticatedDriver) continue;
                // The checks run in this order, so a boat with no motor or no fuel always gets
                // zero turn, and the super big motor's 1.5× is tested before the dual 2×.
                if (MotorRouting.HasNoMotor(boat) || !BoatFuelRouting.HasFuel(boat))
                {
                    turnRaw = (half)0f;
                }
                else if (MotorRouting.HasSuperBigMotor(boat))
                {
                    turnRaw = (half)((float)turnRaw * 1.5f);
                }
                else if (MotorRouting.HasDualSuperBigMotors(boat))
                {
                    turnRaw = (half)((float)turnRaw * 2f);
                }

                // The throttle recorded for fuel divides the boost back out. For example, turn 0.8
                // with a 2× boost becomes 1.6 and is recorded as 0.8 with multiplier 2.
                float finalThrottle = Mathf.Abs((float)turnRaw);
                if (engineBoostEncoded && engineBoostMultiplier > 0f)
                {
                    finalThrottle /= engineBoostMultiplier;
                }

                BoatFuelRouting.RecordThrottle(
                    boat,
                    finalThrottle,
                    engineBoostEncoded ? engineBoostMultiplier : 1f);
                boat.ServerSetInput(moveRaw, turnRaw);
                if (engineBoostEncoded && !Mathf.Approximately((float)turnRaw, 0f))
                {
                    BoatBoostRouting.Stabilize(boat, engineBoostMultiplier);
                }
                // Only the first matching boat receives the input.
                break;
            }
            return false;
        }
    }
}
