namespace UnityEngine
{
    public static class Input {}
    public enum KeyCode { None }
    public static class Cursor {}
    public enum CursorLockMode { None, Locked, Confined }
    public static class Screen {}
}
