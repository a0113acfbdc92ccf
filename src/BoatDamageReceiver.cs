/*
 * Turns physics hits on the boat's object into calls to BoatDamageRouting.TryApplyImpactDamage.
 * Solid collisions pass the relative speed and the first contact point, while trigger entries pass
 * the other body's speed and no point.
 */
using System;
using UnityEngine;

namespace Syrolor.Boats
{
    internal sealed class BoatDamageReceiver : MonoBehaviour
    {
        /// <summary>
        /// Nothing happens until this is assigned.
        /// </summary>
        internal Boat Boat;

        private void OnCollisionEnter(Collision collision)
        {
            if (Boat == null || collision == null)
            {
                return;
            }

            Collider collider = collision.collider;
            // Fallback point, used when there are no contacts or reading the first one throws.
            Vector3 impactPoint = collider.bounds.center;
            try
            {
                if (collision.contactCount > 0)
                {
                    impactPoint = collision.GetContact(0).point;
                }
            }
            catch (Exception)
            {
            }

            BoatDamageRouting.TryApplyImpactDamage(Boat, collider, collision.relativeVelocity.magnitude, impactPoint);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (Boat == null || other == null)
            {
                return;
            }

            float impactSpeed = 0f;
            Rigidbody body = other.attachedRigidbody;
            if (body != null)
            {
                // Triggers carry no relative velocity, so a collider without a rigidbody counts as
                // speed 0.
                impactSpeed = body.linearVelocity.magnitude;
            }

            BoatDamageRouting.TryApplyImpactDamage(Boat, other, impactSpeed, null);
        }
    }
}
