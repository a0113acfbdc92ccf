namespace UnityEngine
{
    public class Object {}
    public sealed class GameObject : Object {}
    public class Component : Object {}
    public class Transform : Component {}
    public class Behaviour : Component {}
    public class MonoBehaviour : Behaviour {}
    public class ScriptableObject : Object {}
    public sealed class Coroutine : YieldInstruction {}
    public class YieldInstruction {}
    public sealed class WaitForSeconds : YieldInstruction {}
    public sealed class WaitForFixedUpdate : YieldInstruction {}
    public static class Time {}
    public static class Resources {}
    public class MissingReferenceException : System.Exception {}
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public static class Application {}
}

namespace UnityEngine
{
    /// <summary>
    /// Not part of Unity: the stand-in's frame loop. The host calls Step once a frame. Contract for the
    /// other stand-in files (filled in by the engine core): Step advances Time, runs Awake/Start, Update,
    /// FixedUpdate (then Physics.Simulate), coroutines, LateUpdate, the IMGUI pass (GUIUtility.RunFrame)
    /// and ends the frame (pending Destroy, Input.EndFrame).
    /// </summary>
    public static partial class Engine
    {
    }
}
