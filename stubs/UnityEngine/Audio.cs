namespace UnityEngine
{
    public sealed class AudioClip : Object {}
    public sealed class AudioSource : Behaviour {}
    public sealed class ParticleSystem : Component {}
    public sealed class TextMesh : Component {}
}
