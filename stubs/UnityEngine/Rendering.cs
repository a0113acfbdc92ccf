namespace UnityEngine
{
    public class Shader : Object {}
    public class Material : Object {}
    public class Texture : Object {}
    public class Texture2D : Texture {}
    public class RenderTexture : Texture {}
    public static class Graphics {}
    public class Renderer : Component {}
    public class MeshRenderer : Renderer {}
    public class SkinnedMeshRenderer : Renderer {}
    public sealed class MaterialPropertyBlock {}
    public class Camera : Behaviour {}
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
