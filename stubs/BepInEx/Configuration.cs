namespace BepInEx.Configuration
{
    public class ConfigFile {}
    public sealed class ConfigEntry<T> {}
    public struct KeyboardShortcut {}
}
