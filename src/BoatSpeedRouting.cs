/*
 * Reports a boat's rigidbody speed, multiplying units per second by 3.6 (so 10 gives "36.0 km/h").
 * A missing boat or rigidbody reads 0.
 */
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatSpeedRouting
    {
        internal static float GetSpeedKmh(Boat boat)
        {
            if (boat == null) return 0f;

            Rigidbody rb = boat.HiddenPhysicsRig;
            if (rb == null) rb = boat.GetComponentInChildren<Rigidbody>();
            if (rb == null) return 0f;

            return rb.linearVelocity.magnitude * 3.6f;
        }

        internal static string GetSpeedText(Boat boat)
        {
            return string.Format("{0:0.0} km/h", GetSpeedKmh(boat));
        }
    }
}
