// Stand-in of Unity's Rigidbody, Collider and BoxCollider for running the plug-in here: a Rigidbody
// integrates the forces and velocities it is given into its Transform once per fixed step
// (Physics.Simulate); a Collider is a box in its Transform's space (BoxCollider's center and size) whose
// world bounds, closest point and ray hits Physics uses. There is no contact solver: collisions are
// reported by the host (Physics.ReportCollision).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        // Every Rigidbody ever made; destroyed ones (== null) are dropped by Physics.Simulate.
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();

        // Unity's defaults: maximum angular speed (rad/s), linear and angular damping (per second);
        // src never changes them, so they are fixed here.
        private const float MaxAngularSpeed = 7f;
        private const float LinearDamping = 0f;
        private const float AngularDamping = 0.05f;

        // Steps a body must stay below sleepThreshold, with nothing pushing it, before it falls asleep
        // (about PhysX's 0.4 s wake counter at the 0.02 s fixed step).
        private const int StepsBeforeSleep = 20;

        private float _mass = 1f;
        private Vector3 _linearVelocity;
        private Vector3 _angularVelocity;
        private bool _isKinematic;
        private bool _sleeping;
        private int _stillSteps;

        // Accumulated since the last step, one pair per ForceMode kind: per-second (Force, Acceleration)
        // and instantaneous (Impulse, VelocityChange).
        private Vector3 _force;
        private Vector3 _acceleration;
        private Vector3 _impulse;
        private Vector3 _velocityChange;
        private Vector3 _torque;
        private Vector3 _angularAcceleration;
        private Vector3 _angularImpulse;
        private Vector3 _angularVelocityChange;

        public Rigidbody()
        {
            All.Add(this);
        }

        public float mass
        {
            get { return _mass; }
            set { _mass = Math.Max(value, 1e-7f); }
        }

        public Vector3 linearVelocity
        {
            get { return _linearVelocity; }
            set
            {
                _linearVelocity = value;
                WakeUp();
            }
        }

        public Vector3 angularVelocity
        {
            get { return _angularVelocity; }
            set
            {
                _angularVelocity = value;
                WakeUp();
            }
        }

        public bool useGravity { get; set; } = true;

        public bool isKinematic
        {
            get { return _isKinematic; }
            set
            {
                _isKinematic = value;
                if (!value)
                {
                    WakeUp();
                }
            }
        }

        public bool detectCollisions { get; set; } = true;

        public float sleepThreshold { get; set; } = 0.005f;

        /// <summary>Local centre of mass (the Transform's origin unless set).</summary>
        public Vector3 centerOfMass { get; set; }

        public Vector3 worldCenterOfMass
        {
            get { return transform.TransformPoint(centerOfMass); }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    _force += force;
                    break;
                case ForceMode.Acceleration:
                    _acceleration += force;
                    break;
                case ForceMode.Impulse:
                    _impulse += force;
                    break;
                default:
                    _velocityChange += force;
                    break;
            }

            if (force.sqrMagnitude > 0f)
            {
                WakeUp();
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    _torque += torque;
                    break;
                case ForceMode.Acceleration:
                    _angularAcceleration += torque;
                    break;
                case ForceMode.Impulse:
                    _angularImpulse += torque;
                    break;
                default:
                    _angularVelocityChange += torque;
                    break;
            }

            if (torque.sqrMagnitude > 0f)
            {
                WakeUp();
            }
        }

        /// <summary>Puts the body to sleep: it stops (velocities zero) until something wakes it.</summary>
        public void Sleep()
        {
            _sleeping = true;
            _linearVelocity = Vector3.zero;
            _angularVelocity = Vector3.zero;
        }

        public void WakeUp()
        {
            _sleeping = false;
            _stillSteps = 0;
        }

        /// <summary>
        /// One fixed step: velocities take the accumulated forces (angular inertia is taken as mass x 1),
        /// then damping; the pose moves by the velocities; the accumulators are cleared.
        /// </summary>
        internal void Integrate(float dt)
        {
            bool pushed = _force.sqrMagnitude > 0f || _acceleration.sqrMagnitude > 0f
                || _impulse.sqrMagnitude > 0f || _velocityChange.sqrMagnitude > 0f
                || _torque.sqrMagnitude > 0f || _angularAcceleration.sqrMagnitude > 0f
                || _angularImpulse.sqrMagnitude > 0f || _angularVelocityChange.sqrMagnitude > 0f;

            if (_isKinematic || (_sleeping && !pushed))
            {
                ClearForces();
                return;
            }

            float inverseMass = 1f / _mass;
            Vector3 acceleration = _force * inverseMass + _acceleration;
            if (useGravity)
            {
                acceleration += Physics.gravity;
            }

            _linearVelocity += acceleration * dt + _impulse * inverseMass + _velocityChange;
            _angularVelocity += (_torque * inverseMass + _angularAcceleration) * dt
                + _angularImpulse * inverseMass + _angularVelocityChange;
            ClearForces();

            _linearVelocity *= Math.Max(0f, 1f - LinearDamping * dt);
            _angularVelocity *= Math.Max(0f, 1f - AngularDamping * dt);
            float angularSpeed = _angularVelocity.magnitude;
            if (angularSpeed > MaxAngularSpeed)
            {
                _angularVelocity *= MaxAngularSpeed / angularSpeed;
                angularSpeed = MaxAngularSpeed;
            }

            Transform t = transform;
            if (_linearVelocity.sqrMagnitude > 0f)
            {
                t.position += _linearVelocity * dt;
            }

            if (angularSpeed > 0f)
            {
                float degrees = angularSpeed * dt * (180f / (float)Math.PI);
                t.rotation = Quaternion.AngleAxis(degrees, _angularVelocity / angularSpeed) * t.rotation;
            }

            float energy = 0.5f * (_linearVelocity.sqrMagnitude + _angularVelocity.sqrMagnitude);
            if (!pushed && energy < sleepThreshold)
            {
                _stillSteps++;
                if (_stillSteps >= StepsBeforeSleep)
                {
                    Sleep();
                }
            }
            else
            {
                _stillSteps = 0;
            }
        }

        private void ClearForces()
        {
            _force = Vector3.zero;
            _acceleration = Vector3.zero;
            _impulse = Vector3.zero;
            _velocityChange = Vector3.zero;
            _torque = Vector3.zero;
            _angularAcceleration = Vector3.zero;
            _angularImpulse = Vector3.zero;
            _angularVelocityChange = Vector3.zero;
        }
    }

    public class Collider : Component
    {
        // Every Collider ever made; destroyed ones (== null) are dropped by the queries in Physics.
        internal static readonly List<Collider> All = new List<Collider>();

        public Collider()
        {
            All.Add(this);
        }

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this GameObject or the nearest parent with one (active or not).</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                Transform current = transform;
                while (current != null)
                {
                    Rigidbody body = current.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        return body;
                    }

                    current = current.parent;
                }

                return null;
            }
        }

        /// <summary>World axis-aligned box around the collider; empty when it is disabled or inactive.</summary>
        public Bounds bounds
        {
            get
            {
                if (!IsLive())
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }

                Vector3 center = LocalCenter;
                Vector3 half = LocalSize * 0.5f;
                Transform t = transform;
                Bounds result = new Bounds(t.TransformPoint(center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = new Vector3(
                        center.x + ((corner & 1) == 0 ? -half.x : half.x),
                        center.y + ((corner & 2) == 0 ? -half.y : half.y),
                        center.z + ((corner & 4) == 0 ? -half.z : half.z));
                    result.Encapsulate(t.TransformPoint(local));
                }

                return result;
            }
        }

        /// <summary>
        /// The point of the collider's box nearest to position; position itself when it is inside or
        /// when the collider is disabled or inactive.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!IsLive())
            {
                return position;
            }

            Transform t = transform;
            Vector3 local = t.InverseTransformPoint(position);
            if (!IsFinite(local))
            {
                return bounds.ClosestPoint(position);
            }

            Vector3 min = LocalCenter - LocalSize * 0.5f;
            Vector3 max = LocalCenter + LocalSize * 0.5f;
            Vector3 clamped = new Vector3(
                Math.Min(Math.Max(local.x, min.x), max.x),
                Math.Min(Math.Max(local.y, min.y), max.y),
                Math.Min(Math.Max(local.z, min.z), max.z));
            if (clamped.x == local.x && clamped.y == local.y && clamped.z == local.z)
            {
                return position;
            }

            return t.TransformPoint(clamped);
        }

        /// <summary>Box centre in the Transform's space; a plain Collider is a point at the origin.</summary>
        internal virtual Vector3 LocalCenter
        {
            get { return Vector3.zero; }
        }

        /// <summary>Box size in the Transform's space.</summary>
        internal virtual Vector3 LocalSize
        {
            get { return Vector3.zero; }
        }

        internal bool IsLive()
        {
            if (this == null || !enabled)
            {
                return false;
            }

            GameObject go = gameObject;
            return go != null && go.activeInHierarchy;
        }

        /// <summary>
        /// Ray (world origin, unit direction) against the collider's oriented box by the slab method in
        /// the Transform's space. As in Unity, a ray that starts inside the box does not hit it.
        /// </summary>
        internal bool IntersectRay(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Transform t = transform;
            Vector3 localOrigin = t.InverseTransformPoint(origin);
            // The local image of a unit world step, so the ray parameter stays a world distance.
            Vector3 localDirection = t.InverseTransformPoint(origin + direction) - localOrigin;
            if (!IsFinite(localOrigin) || !IsFinite(localDirection))
            {
                return false;
            }

            Vector3 min = LocalCenter - LocalSize * 0.5f;
            Vector3 max = LocalCenter + LocalSize * 0.5f;
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Axis(localOrigin, axis);
                float d = Axis(localDirection, axis);
                float lo = Axis(min, axis);
                float hi = Axis(max, axis);
                if (Math.Abs(d) < 1e-12f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (lo - o) / d;
                float t2 = (hi - o) / d;
                float near = Math.Min(t1, t2);
                float far = Math.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    enterAxis = axis;
                    enterSign = t1 < t2 ? -1f : 1f;
                }

                exit = Math.Min(exit, far);
                if (enter > exit)
                {
                    return false;
                }
            }

            if (enterAxis < 0 || enter < 0f || enter > maxDistance)
            {
                return false;
            }

            Vector3 localNormal = AxisVector(enterAxis, enterSign * (Axis(t.lossyScale, enterAxis) < 0f ? -1f : 1f));
            distance = enter;
            normal = (t.rotation * localNormal).normalized;
            return true;
        }

        /// <summary>Outward normal of the box face nearest to a world point (the box's centre axis when degenerate).</summary>
        internal Vector3 SurfaceNormal(Vector3 worldPoint)
        {
            Transform t = transform;
            Vector3 local = t.InverseTransformPoint(worldPoint) - LocalCenter;
            Vector3 half = LocalSize * 0.5f;
            if (!IsFinite(local))
            {
                return Vector3.zero;
            }

            int bestAxis = -1;
            float best = float.NegativeInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                // How far out the point is along this axis, as a share of the half size.
                float share = Axis(half, axis) > 1e-6f ? Math.Abs(Axis(local, axis)) / Axis(half, axis) : Math.Abs(Axis(local, axis)) * 1e6f;
                if (share > best && Math.Abs(Axis(local, axis)) > 0f)
                {
                    best = share;
                    bestAxis = axis;
                }
            }

            if (bestAxis < 0)
            {
                return Vector3.zero;
            }

            float sign = (Axis(local, bestAxis) < 0f ? -1f : 1f) * (Axis(t.lossyScale, bestAxis) < 0f ? -1f : 1f);
            Vector3 localNormal = AxisVector(bestAxis, sign);
            return (t.rotation * localNormal).normalized;
        }

        private static float Axis(Vector3 v, int axis)
        {
            return axis == 0 ? v.x : (axis == 1 ? v.y : v.z);
        }

        private static Vector3 AxisVector(int axis, float value)
        {
            return new Vector3(axis == 0 ? value : 0f, axis == 1 ? value : 0f, axis == 2 ? value : 0f);
        }

        private static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override Vector3 LocalCenter
        {
            get { return center; }
        }

        internal override Vector3 LocalSize
        {
            get { return size; }
        }
    }
}
