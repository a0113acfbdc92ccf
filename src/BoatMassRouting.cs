/*
 * Every quarter second of unscaled time, finds every Boat in the scene and sets its rigidbody mass
 * to a fixed hull mass plus a motor mass. The motor mass is read from MotorRouting's motor checks
 * and the boat's MotorIndex.
 */
using UnityEngine;

namespace Syrolor.Boats;

internal static class BoatMassRouting
{
    internal const float HullMass = 100f;
    private static float _nextRefresh;

    internal static void Update()
    {
        // Unscaled time keeps the refresh going while the game's time scale is slowed or paused.
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + 0.25f;
        var boats = Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
        for (var i = 0; i < boats.Length; i++)
        {
            ApplyMass(boats[i]);
        }
    }

    /// <summary>
    /// Checks run in priority order, so dual super big motors (90) win over a single one (45).
    /// Otherwise MotorIndex 0, 1 and 2 give 15, 30 and 60, and any other index gives 0.
    /// </summary>
    internal static float GetMotorMass(Boat boat)
    {
        if (boat == null || MotorRouting.HasNoMotor(boat)) return 0f;
        if (MotorRouting.HasDualSuperBigMotors(boat)) return 90f;
        if (MotorRouting.HasSuperBigMotor(boat)) return 45f;
        switch (boat.MotorIndex)
        {
            case 0: return 15f;
            case 1: return 30f;
            case 2: return 60f;
            default: return 0f;
        }
    }

    internal static float GetTotalMass(Boat boat)
    {
        // For example, MotorIndex 1 gives 100 + 30 = 130.
        return HullMass + GetMotorMass(boat);
    }

    internal static void ApplyMass(Boat boat)
    {
        if (boat == null) return;
        var body = boat.HiddenPhysicsRig;
        // Falls back to the first Rigidbody found under the boat when HiddenPhysicsRig is null.
        if (body == null) body = boat.GetComponentInChildren<Rigidbody>();
        if (body == null) return;
        var want = GetTotalMass(boat);
        // Writes only on a real difference, so unchanged bodies are not touched every pass.
        if (!Mathf.Approximately(body.mass, want)) body.mass = want;
    }
}
