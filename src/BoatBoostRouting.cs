/*
 * Damps a boat's pitch and roll spin and pushes it back toward upright, with a righting torque
 * that grows with the given multiplier.
 */
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatBoostRouting
    {
        internal const float PacketStep = 100f;

        internal static float SelectedMultiplier = 1.25f;

        internal static void Stabilize(Boat boat, float multiplier)
        {
            if (boat == null)
            {
                return;
            }

            Rigidbody rb = boat.HiddenPhysicsRig;
            if (rb == null)
            {
                rb = boat.GetComponentInChildren<Rigidbody>();
            }
            if (rb == null)
            {
                return;
            }

            // Angular velocity is moved into the body's local frame so that only the x and z spin
            // rates are capped at 0.45 rad/s; yaw is left as it is.
            Vector3 localAngular = rb.transform.InverseTransformDirection(rb.angularVelocity);
            localAngular.x = Mathf.Clamp(localAngular.x, -0.45f, 0.45f);
            localAngular.z = Mathf.Clamp(localAngular.z, -0.45f, 0.45f);
            rb.angularVelocity = rb.transform.TransformDirection(localAngular);

            Vector3 uprightAxis = Vector3.Cross(rb.transform.up, Vector3.up);
            // A multiplier of 1.25 gives 6, 5 gives 18 and 3.125 gives 12; Lerp clamps, so values
            // outside that range stay at the ends.
            float uprightStrength = Mathf.Lerp(6f, 18f, (multiplier - 1.25f) / 3.75f);
            rb.AddTorque(uprightAxis * uprightStrength, ForceMode.Acceleration);
        }
    }
}
