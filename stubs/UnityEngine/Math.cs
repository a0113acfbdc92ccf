namespace UnityEngine
{
    public struct Vector2 {}
    public struct Vector3 {}
    public struct Vector4 {}
    public struct Quaternion {}
    public struct Color {}
    public struct Color32 {}
    public struct Rect {}
    public struct Bounds {}
    public struct Matrix4x4 {}
    public struct Ray {}
    public struct LayerMask {}
    public static class Mathf {}
    public static class Random {}
}
