namespace BepInEx.Logging
{
    public class ManualLogSource {}
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }
}
