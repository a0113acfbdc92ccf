// Stand-in of Unity's Physics (raycasts, ignore pairs and layers, gravity), RaycastHit, Collision,
// ContactPoint, ForceMode and QueryTriggerInteraction for running the plug-in here: raycasts are real
// ray-versus-box tests against the live colliders' boxes; the engine's step calls Physics.Simulate to move
// the rigidbodies; there is no collision detection, the host reports a collision with
// Physics.ReportCollision and the OnCollisionEnter/OnTriggerEnter messages go out as Unity sends them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool queriesHitTriggers { get; set; } = true;

        // Ignored collider pairs, stored both ways round.
        private static readonly HashSet<(Collider, Collider)> IgnoredPairs = new HashSet<(Collider, Collider)>();

        // Bit j of IgnoredLayers[i] set: layers i and j do not collide (kept symmetric).
        private static readonly int[] IgnoredLayers = new int[32];

        /// <summary>
        /// Not Unity's: one fixed step of the simulation, called by Engine.Step after FixedUpdate. Moves
        /// every live, non-kinematic, awake Rigidbody on an active GameObject by its forces and velocities.
        /// </summary>
        internal static void Simulate(float dt)
        {
            List<Rigidbody> bodies = Rigidbody.All;
            bodies.RemoveAll(body => body == null);
            Rigidbody[] snapshot = bodies.ToArray();
            for (int i = 0; i < snapshot.Length; i++)
            {
                Rigidbody body = snapshot[i];
                if (body == null)
                {
                    continue;
                }

                GameObject go = body.gameObject;
                if (go == null || !go.activeInHierarchy)
                {
                    continue;
                }

                body.Integrate(dt);
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            if (hits.Length == 0)
            {
                return false;
            }

            hitInfo = hits[0];
            for (int i = 1; i < hits.Length; i++)
            {
                if (hits[i].distance < hitInfo.distance)
                {
                    hitInfo = hits[i];
                }
            }

            return true;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>
        /// Every enabled collider on an active GameObject whose layer is in layerMask (triggers as
        /// queryTriggerInteraction says) that the ray enters within maxDistance. In no set order, as in
        /// Unity; a collider the ray starts inside is not hit.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (!(length > 0f) || float.IsInfinity(length) || maxDistance < 0f)
            {
                return hits.ToArray();
            }

            Vector3 unit = direction / length;
            bool hitTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            List<Collider> colliders = Collider.All;
            colliders.RemoveAll(collider => collider == null);
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider collider = colliders[i];
                if (!collider.IsLive() || (collider.isTrigger && !hitTriggers))
                {
                    continue;
                }

                if ((layermask & (1 << (collider.gameObject.layer & 31))) == 0)
                {
                    continue;
                }

                if (collider.IntersectRay(origin, unit, maxDistance, out float distance, out Vector3 normal))
                {
                    hits.Add(new RaycastHit(collider, origin + unit * distance, normal, distance));
                }
            }

            return hits.ToArray();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                throw new NullReferenceException("IgnoreCollision needs two colliders.");
            }

            if (ignore)
            {
                IgnoredPairs.Add((collider1, collider2));
                IgnoredPairs.Add((collider2, collider1));
            }
            else
            {
                IgnoredPairs.Remove((collider1, collider2));
                IgnoredPairs.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return IgnoredPairs.Contains((collider1, collider2));
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            CheckLayer(layer1);
            CheckLayer(layer2);
            if (ignore)
            {
                IgnoredLayers[layer1] |= 1 << layer2;
                IgnoredLayers[layer2] |= 1 << layer1;
            }
            else
            {
                IgnoredLayers[layer1] &= ~(1 << layer2);
                IgnoredLayers[layer2] &= ~(1 << layer1);
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            CheckLayer(layer1);
            CheckLayer(layer2);
            return (IgnoredLayers[layer1] & (1 << layer2)) != 0;
        }

        /// <summary>
        /// Not Unity's: the host says colliders a and b have just touched at contactPoint, a moving at
        /// relativeVelocity relative to b. Nothing happens (false) when either collider is gone, disabled
        /// or inactive, the pair or their layers are ignored, both belong to one Rigidbody, a Rigidbody of
        /// theirs has detectCollisions off, or Unity would send no message (a collision needs a
        /// non-kinematic Rigidbody on one side, a trigger contact any Rigidbody). Otherwise each side gets
        /// its own view: OnCollisionEnter(Collision) (collider = the other, relativeVelocity = the other's
        /// velocity relative to this one, one contact at contactPoint whose normal is the other box's face
        /// normal there), or OnTriggerEnter(Collider other) when either collider is a trigger. A message goes
        /// to the GameObject of the collider's attachedRigidbody, else the collider's own, including disabled
        /// behaviours, as in Unity.
        /// </summary>
        public static bool ReportCollision(Collider a, Collider b, Vector3 relativeVelocity, Vector3 contactPoint)
        {
            if (a == null || b == null || a == b || !a.IsLive() || !b.IsLive())
            {
                return false;
            }

            if (GetIgnoreCollision(a, b)
                || GetIgnoreLayerCollision(a.gameObject.layer & 31, b.gameObject.layer & 31))
            {
                return false;
            }

            Rigidbody bodyA = a.attachedRigidbody;
            Rigidbody bodyB = b.attachedRigidbody;
            if (bodyA != null && bodyA == bodyB)
            {
                return false;
            }

            if ((bodyA != null && !bodyA.detectCollisions) || (bodyB != null && !bodyB.detectCollisions))
            {
                return false;
            }

            GameObject targetA = bodyA != null ? bodyA.gameObject : a.gameObject;
            GameObject targetB = bodyB != null ? bodyB.gameObject : b.gameObject;
            if (a.isTrigger || b.isTrigger)
            {
                if (bodyA == null && bodyB == null)
                {
                    return false;
                }

                targetA.SendMessage("OnTriggerEnter", b, SendMessageOptions.DontRequireReceiver);
                if (b.IsLive())
                {
                    targetB.SendMessage("OnTriggerEnter", a, SendMessageOptions.DontRequireReceiver);
                }

                return true;
            }

            bool dynamicA = bodyA != null && !bodyA.isKinematic;
            bool dynamicB = bodyB != null && !bodyB.isKinematic;
            if (!dynamicA && !dynamicB)
            {
                return false;
            }

            Vector3 normalA = b.SurfaceNormal(contactPoint);
            if (normalA.sqrMagnitude == 0f)
            {
                normalA = (a.bounds.center - b.bounds.center).normalized;
            }

            Vector3 normalB = a.SurfaceNormal(contactPoint);
            if (normalB.sqrMagnitude == 0f)
            {
                normalB = -normalA;
            }

            Collision forA = new Collision(b, -relativeVelocity, new ContactPoint(contactPoint, normalA, a, b));
            Collision forB = new Collision(a, relativeVelocity, new ContactPoint(contactPoint, normalB, b, a));
            targetA.SendMessage("OnCollisionEnter", forA, SendMessageOptions.DontRequireReceiver);
            if (b.IsLive() && targetB != null)
            {
                targetB.SendMessage("OnCollisionEnter", forB, SendMessageOptions.DontRequireReceiver);
            }

            return true;
        }

        private static void CheckLayer(int layer)
        {
            if (layer < 0 || layer > 31)
            {
                throw new ArgumentException("Layer numbers must be between 0 and 31.");
            }
        }
    }

    public struct RaycastHit
    {
        private Collider _collider;
        private Vector3 _point;
        private Vector3 _normal;
        private float _distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            _collider = collider;
            _point = point;
            _normal = normal;
            _distance = distance;
        }

        public Collider collider
        {
            get { return _collider; }
        }

        public Vector3 point
        {
            get { return _point; }
            set { _point = value; }
        }

        public Vector3 normal
        {
            get { return _normal; }
            set { _normal = value; }
        }

        public float distance
        {
            get { return _distance; }
            set { _distance = value; }
        }

        /// <summary>The attached Rigidbody's Transform when there is one, else the collider's (as in Unity).</summary>
        public Transform transform
        {
            get
            {
                if (_collider == null)
                {
                    return null;
                }

                Rigidbody body = _collider.attachedRigidbody;
                return body != null ? body.transform : _collider.transform;
            }
        }

        public Rigidbody rigidbody
        {
            get { return _collider != null ? _collider.attachedRigidbody : null; }
        }
    }

    public struct ContactPoint
    {
        private Vector3 _point;
        private Vector3 _normal;
        private Collider _thisCollider;
        private Collider _otherCollider;

        internal ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider)
        {
            _point = point;
            _normal = normal;
            _thisCollider = thisCollider;
            _otherCollider = otherCollider;
        }

        public Vector3 point
        {
            get { return _point; }
        }

        public Vector3 normal
        {
            get { return _normal; }
        }

        public Collider thisCollider
        {
            get { return _thisCollider; }
        }

        public Collider otherCollider
        {
            get { return _otherCollider; }
        }

        /// <summary>Distance between the shapes at the contact; reported contacts touch, so 0.</summary>
        public float separation
        {
            get { return 0f; }
        }
    }

    /// <summary>One side's view of a reported collision: everything is about the other collider.</summary>
    public class Collision
    {
        private readonly Collider _collider;
        private readonly Vector3 _relativeVelocity;
        private readonly ContactPoint[] _contacts;

        internal Collision(Collider other, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            _collider = other;
            _relativeVelocity = relativeVelocity;
            _contacts = contacts ?? new ContactPoint[0];
        }

        public Collider collider
        {
            get { return _collider; }
        }

        public Rigidbody rigidbody
        {
            get { return _collider != null ? _collider.attachedRigidbody : null; }
        }

        /// <summary>The other Rigidbody's Transform when there is one, else the other collider's.</summary>
        public Transform transform
        {
            get
            {
                if (_collider == null)
                {
                    return null;
                }

                Rigidbody body = _collider.attachedRigidbody;
                return body != null ? body.transform : _collider.transform;
            }
        }

        public GameObject gameObject
        {
            get { return _collider != null ? _collider.gameObject : null; }
        }

        public Vector3 relativeVelocity
        {
            get { return _relativeVelocity; }
        }

        public int contactCount
        {
            get { return _contacts.Length; }
        }

        public ContactPoint[] contacts
        {
            get { return (ContactPoint[])_contacts.Clone(); }
        }

        public ContactPoint GetContact(int index)
        {
            if (index < 0 || index >= _contacts.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index was out of range.");
            }

            return _contacts[index];
        }
    }
}
