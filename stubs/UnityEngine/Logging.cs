namespace UnityEngine
{
    public static class Debug {}
    public interface ILogHandler {}
    public enum LogType { Error, Assert, Warning, Log, Exception }
}
