namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {}
    public sealed class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) {} }
    public static class Paths {}
}
