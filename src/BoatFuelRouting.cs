/*
 * Keeps a per-boat fuel tank, created full the first time a boat is queried or recorded. Callers
 * report throttle through RecordThrottle; each Update burns fuel in proportion to throttle, the
 * motor's use multiplier, a boost multiplier and unscaled frame time. If no throttle has been
 * recorded for 0.35 s, the throttle is treated as zero. Destroyed boats are pruned, and
 * ClearForBoat also drops the boat's damage smoke.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Syrolor.Boats
{
    /// <summary>
    /// Adds a small fuel cost to boat propulsion without changing the handling. Recorded throttle lets each boat burn
    /// fuel until the tank is empty.
    /// </summary>
    internal static class BoatFuelRouting
    {
        internal const float MaximumFuel = 5f;
        /// <summary>
        /// This is about 1/75 litre per second. A full 5 L tank at full throttle, with both
        /// multipliers at 1, lasts 5 × 75 = 375 s.
        /// </summary>
        private const float LitersPerSecondAtFullThrottle = 0.013333334f;
        /// <summary>
        /// Fuel at or below this amount counts as empty and is snapped to exactly 0.
        /// </summary>
        private const float EmptyTolerance = 0.0001f;

        private static readonly Dictionary<Boat, FuelState> States = new Dictionary<Boat, FuelState>();

        private sealed class FuelState
        {
            internal float Throttle;
            internal float Fuel = BoatFuelRouting.MaximumFuel;
            internal float BoostFuelMultiplier = 1f;
            /// <summary>
            /// Starting far in the past makes a new state count as idle until RecordThrottle is
            /// first called.
            /// </summary>
            internal float LastInputTime = -10f;
        }

        internal static float GetFuel(Boat boat)
        {
            if (boat == null) return 0f;
            // GetState creates a full tank if none exists, so even a read registers the boat.
            return GetState(boat).Fuel;
        }

        internal static bool HasFuel(Boat boat)
        {
            return GetFuel(boat) > EmptyTolerance;
        }

        internal static void SetFuel(Boat boat, float fuel)
        {
            if (boat == null) return;

            FuelState state = GetState(boat);
            // Values above 5 are clamped. Setting an empty tank also clears the throttle and
            // boost, so no stale input carries over.
            state.Fuel = Mathf.Clamp(fuel, 0f, MaximumFuel);
            if (state.Fuel <= EmptyTolerance)
            {
                state.Fuel = 0f;
                state.Throttle = 0f;
                state.BoostFuelMultiplier = 1f;
            }
        }

        internal static void RecordThrottle(Boat boat, float throttle)
        {
            RecordThrottle(boat, throttle, 1f);
        }

        internal static void RecordThrottle(Boat boat, float throttle, float boostFuelMultiplier)
        {
            if (boat == null) return;
            FuelState state = GetState(boat);
            // Reverse throttle burns fuel like forward throttle; for example, -0.5 is recorded as
            // 0.5.
            state.Throttle = Mathf.Max(0f, Mathf.Abs(throttle));
            // The boost multiplier is held between 1 and 5, so it can only increase the burn.
            state.BoostFuelMultiplier = Mathf.Clamp(boostFuelMultiplier, 1f, 5f);
            state.LastInputTime = Time.unscaledTime;
        }

        internal static void Update()
        {
            if (States.Count == 0) return;

            List<Boat> stale = null;
            // Unscaled time keeps the burn independent of Time.timeScale.
            float deltaTime = Mathf.Max(0f, Time.unscaledDeltaTime);

            foreach (KeyValuePair<Boat, FuelState> kvp in States)
            {
                Boat boat = kvp.Key;
                FuelState state = kvp.Value;

                // Destroyed boats are collected and removed after the loop, because the dictionary
                // cannot change during enumeration.
                if (boat == null || boat.gameObject == null)
                {
                    if (stale == null) stale = new List<Boat>();
                    stale.Add(boat);
                    continue;
                }

                if (state == null || state.Fuel <= 0f)
                {
                    continue;
                }

                // No recent throttle input means the boat has stopped pushing throttle.
                if (Time.unscaledTime - state.LastInputTime > 0.35f)
                {
                    // Resetting here means a later recording is needed before any burn resumes.
                    state.Throttle = 0f;
                    state.BoostFuelMultiplier = 1f;
                    continue;
                }

                if (state.Throttle <= 0.001f || MotorRouting.HasNoMotor(boat))
                {
                    continue;
                }

                float motorUse = MotorRouting.GetFuelUseMultiplier(boat);
                if (motorUse <= 0f)
                {
                    continue;
                }

                // For example, throttle 0.5, motor use 1, boost 2 and a frame time of 0.02 s burn
                // 0.013333 × 0.5 × 1 × 2 × 0.02 ≈ 0.000267 L.
                float burn = LitersPerSecondAtFullThrottle * state.Throttle * motorUse * state.BoostFuelMultiplier * deltaTime;
                state.Fuel = Mathf.Max(0f, state.Fuel - burn);
                if (state.Fuel <= EmptyTolerance)
                {
                    state.Fuel = 0f;
                    state.Throttle = 0f;
                }
            }

            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    States.Remove(stale[i]);
                }
            }
        }

        internal static void ClearForBoat(Boat boat)
        {
            if (boat == null) return;
            BoatDamageVisualRouting.ClearForBoat(boat);
            States.Remove(boat);
        }

        private static FuelState GetState(Boat boat)
        {
            FuelState state;
            if (!States.TryGetValue(boat, out state) || state == null)
            {
                state = new FuelState();
                States[boat] = state;
            }

            return state;
        }
    }
}
