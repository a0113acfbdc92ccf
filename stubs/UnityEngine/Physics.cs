namespace UnityEngine
{
    public class Rigidbody : Component {}
    public class Collider : Component {}
    public class BoxCollider : Collider {}
    public static class Physics {}
    public class Collision {}
    public struct ContactPoint {}
    public struct RaycastHit {}
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
