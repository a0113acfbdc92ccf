namespace UnityEngine
{
    public static class GUI {}
    public static class GUILayout {}
    public class GUIStyle {}
    public class GUIContent {}
    public sealed class GUILayoutOption {}
    public static class GUIUtility {}
    public sealed class Event {}
    public class TextEditor {}
    public sealed class Font : Object {}
}
