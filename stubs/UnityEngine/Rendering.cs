// Stand-in of Unity's rendering types (Shader, Material, Texture, Texture2D, RenderTexture, Graphics,
// Renderer and its kinds, MaterialPropertyBlock, Camera, ColorUtility, Sprite, ImageConversion) for
// running the plug-in here: shaders list their properties, materials keep their shader's properties,
// keywords, tags and textures, textures keep their pixels (Get/SetPixels, Apply, Graphics.Blit and
// ReadPixels copy them, EncodeToPNG writes a real PNG). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A shader: a name, a list of properties (name, type, description, default) and tags. Shader.Find
    /// answers the built-in shaders the game ships with and any shader the game stand-in registered
    /// with Shader.Create.
    /// </summary>
    public sealed class Shader : Object
    {
        internal sealed class Property
        {
            public string Name;
            public ShaderPropertyType Type;
            public string Description;
            public Vector4 Default;
        }

        private static readonly Dictionary<string, Shader> Registry = new Dictionary<string, Shader>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> NameToId = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> IdToNameList = new List<string>();
        private static bool _builtinsRegistered;

        internal readonly List<Property> Properties = new List<Property>();
        internal readonly Dictionary<string, string> Tags = new Dictionary<string, string>(StringComparer.Ordinal);
        private int _renderQueue = 2000;

        private Shader(string name)
        {
            this.name = name;
        }

        public bool isSupported
        {
            // Always true here. Unity answers false when the shader cannot run on the current
            // hardware or graphics API.
            get { return true; }
        }

        public int renderQueue
        {
            // This stays at 2000 for every shader, built-in or created, because nothing sets it.
            // Unity reads the queue from each shader's Queue tag, so transparent shaders, for
            // example, report a higher queue.
            get { return _renderQueue; }
        }

        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }

            EnsureBuiltins();
            Shader shader;
            if (Registry.TryGetValue(name, out shader) && shader != null)
            {
                return shader;
            }

            return null;
        }

        /// <summary>
        /// Not part of Unity: registers a shader under the given name with the given properties, in
        /// order, so that Shader.Find, Material.HasProperty and the property queries answer for it.
        /// The game stand-in uses it for its own boat shader. Colours default to white, other
        /// properties to zero. A shader registered under an existing name replaces it for Find.
        /// </summary>
        public static Shader Create(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            EnsureBuiltins();
            Shader shader = new Shader(name);
            if (properties != null)
            {
                for (int i = 0; i < properties.Length; i++)
                {
                    Vector4 defaultValue = properties[i].type == ShaderPropertyType.Color
                        ? new Vector4(1f, 1f, 1f, 1f)
                        : new Vector4(0f, 0f, 0f, 0f);
                    shader.Add(properties[i].name, properties[i].type, DescriptionOf(properties[i].name), defaultValue);
                }
            }

            shader.Tags["RenderType"] = "Opaque";
            Registry[name ?? string.Empty] = shader;
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (name == null)
            {
                name = string.Empty;
            }

            int id;
            if (!NameToId.TryGetValue(name, out id))
            {
                id = IdToNameList.Count;
                IdToNameList.Add(name);
                NameToId.Add(name, id);
            }

            return id;
        }

        internal static string IdToName(int id)
        {
            if (id < 0 || id >= IdToNameList.Count)
            {
                return null;
            }

            return IdToNameList[id];
        }

        public int GetPropertyCount()
        {
            return Properties.Count;
        }

        public string GetPropertyName(int propertyIndex)
        {
            return GetProperty(propertyIndex).Name;
        }

        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            return GetProperty(propertyIndex).Type;
        }

        public string GetPropertyDescription(int propertyIndex)
        {
            return GetProperty(propertyIndex).Description;
        }

        public int FindPropertyIndex(string propertyName)
        {
            for (int i = 0; i < Properties.Count; i++)
            {
                if (string.Equals(Properties[i].Name, propertyName, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        internal Property FindProperty(string propertyName)
        {
            int index = FindPropertyIndex(propertyName);
            return index < 0 ? null : Properties[index];
        }

        private Property GetProperty(int propertyIndex)
        {
            if (propertyIndex < 0 || propertyIndex >= Properties.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(propertyIndex),
                    "Property index is out of bounds (" + propertyIndex + " of " + Properties.Count + ").");
            }

            return Properties[propertyIndex];
        }

        private void Add(string propertyName, ShaderPropertyType type, string description, Vector4 defaultValue)
        {
            Properties.Add(new Property { Name = propertyName, Type = type, Description = description, Default = defaultValue });
        }

        private void Add(string propertyName, ShaderPropertyType type, string description, float x)
        {
            Add(propertyName, type, description, new Vector4(x, x, x, x));
        }

        private void AddColor(string propertyName, string description, float r, float g, float b, float a)
        {
            Add(propertyName, ShaderPropertyType.Color, description, new Vector4(r, g, b, a));
        }

        private void AddTexture(string propertyName, string description)
        {
            Add(propertyName, ShaderPropertyType.Texture, description, new Vector4(0f, 0f, 0f, 0f));
        }

        private static string DescriptionOf(string propertyName)
        {
            return string.IsNullOrEmpty(propertyName) ? string.Empty : propertyName.TrimStart('_');
        }

        private static Shader Builtin(string name, string renderType)
        {
            Shader shader = new Shader(name);
            shader.Tags["RenderType"] = renderType;
            Registry[name] = shader;
            return shader;
        }

        /// <summary>
        /// The shaders a URP game build carries: URP Lit and Unlit, the built-in Standard shaders and
        /// the legacy Unlit ones. HDRP shaders are not in such a build, so Find answers null for them.
        /// </summary>
        private static void EnsureBuiltins()
        {
            if (_builtinsRegistered)
            {
                return;
            }

            _builtinsRegistered = true;

            Shader lit = Builtin("Universal Render Pipeline/Lit", "Opaque");
            lit.Tags["RenderPipeline"] = "UniversalPipeline";
            lit.Add("_WorkflowMode", ShaderPropertyType.Float, "WorkflowMode", 1f);
            lit.AddTexture("_BaseMap", "Albedo");
            lit.AddColor("_BaseColor", "Color", 1f, 1f, 1f, 1f);
            lit.Add("_Cutoff", ShaderPropertyType.Range, "Alpha Cutoff", 0.5f);
            lit.Add("_Smoothness", ShaderPropertyType.Range, "Smoothness", 0.5f);
            lit.Add("_SmoothnessTextureChannel", ShaderPropertyType.Float, "Smoothness texture channel", 0f);
            lit.Add("_Metallic", ShaderPropertyType.Range, "Metallic", 0f);
            lit.AddTexture("_MetallicGlossMap", "Metallic");
            lit.AddColor("_SpecColor", "Specular", 0.2f, 0.2f, 0.2f, 1f);
            lit.AddTexture("_SpecGlossMap", "Specular");
            lit.Add("_SpecularHighlights", ShaderPropertyType.Float, "Specular Highlights", 1f);
            lit.Add("_EnvironmentReflections", ShaderPropertyType.Float, "Environment Reflections", 1f);
            lit.Add("_BumpScale", ShaderPropertyType.Float, "Scale", 1f);
            lit.AddTexture("_BumpMap", "Normal Map");
            lit.Add("_Parallax", ShaderPropertyType.Range, "Scale", 0.005f);
            lit.AddTexture("_ParallaxMap", "Height Map");
            lit.Add("_OcclusionStrength", ShaderPropertyType.Range, "Strength", 1f);
            lit.AddTexture("_OcclusionMap", "Occlusion");
            lit.AddColor("_EmissionColor", "Color", 0f, 0f, 0f, 1f);
            lit.AddTexture("_EmissionMap", "Emission");
            lit.AddTexture("_DetailMask", "Detail Mask");
            lit.Add("_DetailAlbedoMapScale", ShaderPropertyType.Range, "Scale", 1f);
            lit.AddTexture("_DetailAlbedoMap", "Detail Albedo x2");
            lit.Add("_DetailNormalMapScale", ShaderPropertyType.Range, "Scale", 1f);
            lit.AddTexture("_DetailNormalMap", "Normal Map");
            lit.Add("_ClearCoatMask", ShaderPropertyType.Float, "_ClearCoatMask", 0f);
            lit.Add("_ClearCoatSmoothness", ShaderPropertyType.Float, "_ClearCoatSmoothness", 0f);
            lit.Add("_Surface", ShaderPropertyType.Float, "__surface", 0f);
            lit.Add("_Blend", ShaderPropertyType.Float, "__blend", 0f);
            lit.Add("_Cull", ShaderPropertyType.Float, "__cull", 2f);
            lit.Add("_AlphaClip", ShaderPropertyType.Float, "__clip", 0f);
            lit.Add("_SrcBlend", ShaderPropertyType.Float, "__src", 1f);
            lit.Add("_DstBlend", ShaderPropertyType.Float, "__dst", 0f);
            lit.Add("_SrcBlendAlpha", ShaderPropertyType.Float, "__srcA", 1f);
            lit.Add("_DstBlendAlpha", ShaderPropertyType.Float, "__dstA", 0f);
            lit.Add("_ZWrite", ShaderPropertyType.Float, "__zw", 1f);
            lit.Add("_BlendModePreserveSpecular", ShaderPropertyType.Float, "_BlendModePreserveSpecular", 1f);
            lit.Add("_AlphaToMask", ShaderPropertyType.Float, "__alphaToMask", 0f);
            lit.Add("_ReceiveShadows", ShaderPropertyType.Float, "Receive Shadows", 1f);
            lit.Add("_QueueOffset", ShaderPropertyType.Float, "Queue offset", 0f);
            lit.AddTexture("_MainTex", "BaseMap");
            lit.AddColor("_Color", "Base Color", 1f, 1f, 1f, 1f);
            lit.Add("_GlossMapScale", ShaderPropertyType.Float, "Smoothness", 0f);
            lit.Add("_Glossiness", ShaderPropertyType.Float, "Smoothness", 0f);
            lit.Add("_GlossyReflections", ShaderPropertyType.Float, "EnvironmentReflections", 0f);

            Shader unlit = Builtin("Universal Render Pipeline/Unlit", "Opaque");
            unlit.Tags["RenderPipeline"] = "UniversalPipeline";
            unlit.AddTexture("_BaseMap", "Texture");
            unlit.AddColor("_BaseColor", "Color", 1f, 1f, 1f, 1f);
            unlit.Add("_Cutoff", ShaderPropertyType.Range, "AlphaClipThreshold", 0.5f);
            unlit.Add("_Surface", ShaderPropertyType.Float, "__surface", 0f);
            unlit.Add("_Blend", ShaderPropertyType.Float, "__blend", 0f);
            unlit.Add("_AlphaClip", ShaderPropertyType.Float, "__clip", 0f);
            unlit.Add("_SrcBlend", ShaderPropertyType.Float, "Src", 1f);
            unlit.Add("_DstBlend", ShaderPropertyType.Float, "Dst", 0f);
            unlit.Add("_SrcBlendAlpha", ShaderPropertyType.Float, "__srcA", 1f);
            unlit.Add("_DstBlendAlpha", ShaderPropertyType.Float, "__dstA", 0f);
            unlit.Add("_ZWrite", ShaderPropertyType.Float, "ZWrite", 1f);
            unlit.Add("_Cull", ShaderPropertyType.Float, "__cull", 2f);
            unlit.Add("_AlphaToMask", ShaderPropertyType.Float, "__alphaToMask", 0f);
            unlit.Add("_QueueOffset", ShaderPropertyType.Float, "Queue offset", 0f);
            unlit.AddTexture("_MainTex", "BaseMap");
            unlit.AddColor("_Color", "Base Color", 0.5f, 0.5f, 0.5f, 1f);
            unlit.Add("_SampleGI", ShaderPropertyType.Float, "SampleGI", 0f);

            AddStandard(Builtin("Standard", "Opaque"), false);
            AddStandard(Builtin("Standard (Specular setup)", "Opaque"), true);

            Shader unlitColor = Builtin("Unlit/Color", "Opaque");
            unlitColor.AddColor("_Color", "Main Color", 1f, 1f, 1f, 1f);

            Shader unlitTexture = Builtin("Unlit/Texture", "Opaque");
            unlitTexture.AddTexture("_MainTex", "Base (RGB)");
        }

        private static void AddStandard(Shader shader, bool specularSetup)
        {
            shader.AddColor("_Color", "Color", 1f, 1f, 1f, 1f);
            shader.AddTexture("_MainTex", "Albedo");
            shader.Add("_Cutoff", ShaderPropertyType.Range, "Alpha Cutoff", 0.5f);
            shader.Add("_Glossiness", ShaderPropertyType.Range, "Smoothness", 0.5f);
            shader.Add("_GlossMapScale", ShaderPropertyType.Range, "Smoothness Scale", 1f);
            shader.Add("_SmoothnessTextureChannel", ShaderPropertyType.Float, "Smoothness texture channel", 0f);
            if (specularSetup)
            {
                shader.AddColor("_SpecColor", "Specular", 0.2f, 0.2f, 0.2f, 1f);
                shader.AddTexture("_SpecGlossMap", "Specular");
            }
            else
            {
                shader.Add("_Metallic", ShaderPropertyType.Range, "Metallic", 0f);
                shader.AddTexture("_MetallicGlossMap", "Metallic");
            }

            shader.Add("_SpecularHighlights", ShaderPropertyType.Float, "Specular Highlights", 1f);
            shader.Add("_GlossyReflections", ShaderPropertyType.Float, "Glossy Reflections", 1f);
            shader.Add("_BumpScale", ShaderPropertyType.Float, "Scale", 1f);
            shader.AddTexture("_BumpMap", "Normal Map");
            shader.Add("_Parallax", ShaderPropertyType.Range, "Height Scale", 0.02f);
            shader.AddTexture("_ParallaxMap", "Height Map");
            shader.Add("_OcclusionStrength", ShaderPropertyType.Range, "Strength", 1f);
            shader.AddTexture("_OcclusionMap", "Occlusion");
            shader.AddColor("_EmissionColor", "Color", 0f, 0f, 0f, 1f);
            shader.AddTexture("_EmissionMap", "Emission");
            shader.AddTexture("_DetailMask", "Detail Mask");
            shader.AddTexture("_DetailAlbedoMap", "Detail Albedo x2");
            shader.Add("_DetailNormalMapScale", ShaderPropertyType.Float, "Scale", 1f);
            shader.AddTexture("_DetailNormalMap", "Normal Map");
            shader.Add("_UVSec", ShaderPropertyType.Float, "UV Set for secondary textures", 0f);
            shader.Add("_Mode", ShaderPropertyType.Float, "__mode", 0f);
            shader.Add("_SrcBlend", ShaderPropertyType.Float, "__src", 1f);
            shader.Add("_DstBlend", ShaderPropertyType.Float, "__dst", 0f);
            shader.Add("_ZWrite", ShaderPropertyType.Float, "__zw", 1f);
        }
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        AnyEmissive = 3,
        EmissiveIsBlack = 4
    }

    /// <summary>
    /// A material: its shader and the values set on it. Colours and vectors share one store, as do
    /// floats and ints, as in Unity. A value never set reads as the shader's default.
    /// </summary>
    public class Material : Object
    {
        private Shader _shader;
        private Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>(StringComparer.Ordinal);
        private Dictionary<string, float> _floats = new Dictionary<string, float>(StringComparer.Ordinal);
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>(StringComparer.Ordinal);
        private Dictionary<string, Vector2> _textureScales = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        private Dictionary<string, Vector2> _textureOffsets = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        private List<string> _keywords = new List<string>();
        private Dictionary<string, string> _overrideTags = new Dictionary<string, string>(StringComparer.Ordinal);
        private int _renderQueue = -1;

        /// <summary>The renderer whose .materials made this copy, if any (Unity's per-renderer instance).</summary>
        internal Renderer InstanceOwner;

        public Material(Shader shader)
        {
            _shader = shader;
            name = string.Empty;
            globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        }

        public Material(Material source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            _shader = source._shader;
            name = source.name;
            _vectors = new Dictionary<string, Vector4>(source._vectors, StringComparer.Ordinal);
            _floats = new Dictionary<string, float>(source._floats, StringComparer.Ordinal);
            _textures = new Dictionary<string, Texture>(source._textures, StringComparer.Ordinal);
            _textureScales = new Dictionary<string, Vector2>(source._textureScales, StringComparer.Ordinal);
            _textureOffsets = new Dictionary<string, Vector2>(source._textureOffsets, StringComparer.Ordinal);
            _keywords = new List<string>(source._keywords);
            _overrideTags = new Dictionary<string, string>(source._overrideTags, StringComparer.Ordinal);
            _renderQueue = source._renderQueue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader
        {
            get { return _shader; }
            set { _shader = value; }
        }

        public int renderQueue
        {
            get
            {
                if (_renderQueue >= 0)
                {
                    return _renderQueue;
                }

                return _shader != null ? _shader.renderQueue : 2000;
            }
            set { _renderQueue = value; }
        }

        public bool enableInstancing { get; set; }

        public bool doubleSidedGI { get; set; }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public string[] shaderKeywords
        {
            get { return _keywords.ToArray(); }
            set
            {
                List<string> keywords = new List<string>();
                if (value != null)
                {
                    for (int i = 0; i < value.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(value[i]) && !keywords.Contains(value[i]))
                        {
                            keywords.Add(value[i]);
                        }
                    }
                }

                _keywords = keywords;
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !_keywords.Contains(keyword))
            {
                _keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword)
        {
            _keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return _keywords.Contains(keyword);
        }

        /// <summary>
        /// Sets a shader's local keyword on or off. As in Unity, a keyword made for another shader
        /// than this material's is refused with an error.
        /// </summary>
        public void SetKeyword(in LocalKeyword keyword, bool value)
        {
            if (keyword.Shader != _shader)
            {
                Debug.LogError("Local keyword " + keyword.name + " comes from a different shader.");
                return;
            }

            if (value)
            {
                EnableKeyword(keyword.name);
            }
            else
            {
                DisableKeyword(keyword.name);
            }
        }

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(tag))
            {
                return;
            }

            if (string.IsNullOrEmpty(val))
            {
                _overrideTags.Remove(tag);
            }
            else
            {
                _overrideTags[tag] = val;
            }
        }

        public string GetTag(string tag, bool searchFallbacks)
        {
            return GetTag(tag, searchFallbacks, string.Empty);
        }

        /// <summary>
        /// The searchFallbacks argument is not used. These shaders have no fallback shaders to
        /// search, whereas Unity looks through the shader's fallback chain when it is true.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            string value;
            if (tag != null && _overrideTags.TryGetValue(tag, out value))
            {
                return value;
            }

            if (tag != null && _shader != null && _shader.Tags.TryGetValue(tag, out value))
            {
                return value;
            }

            return defaultValue;
        }

        public bool HasProperty(string name)
        {
            if (name == null)
            {
                return false;
            }

            if (_shader != null && _shader.FindPropertyIndex(name) >= 0)
            {
                return true;
            }

            // Unity's HasProperty asks only the material's shader. Here, a name that was only set
            // on the material through SetColor, SetVector, SetFloat or SetTexture also counts as a
            // property.
            return _vectors.ContainsKey(name) || _floats.ContainsKey(name) || _textures.ContainsKey(name);
        }

        public bool HasProperty(int nameID)
        {
            return HasProperty(Shader.IdToName(nameID));
        }

        // Colours and vectors.

        public void SetColor(string name, Color value)
        {
            if (name != null)
            {
                _vectors[name] = new Vector4(value.r, value.g, value.b, value.a);
            }
        }

        public void SetColor(int nameID, Color value)
        {
            SetColor(Shader.IdToName(nameID), value);
        }

        public Color GetColor(string name)
        {
            Vector4 v = GetVector(name);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public Color GetColor(int nameID)
        {
            return GetColor(Shader.IdToName(nameID));
        }

        public void SetVector(string name, Vector4 value)
        {
            if (name != null)
            {
                _vectors[name] = value;
            }
        }

        public void SetVector(int nameID, Vector4 value)
        {
            SetVector(Shader.IdToName(nameID), value);
        }

        public Vector4 GetVector(string name)
        {
            Vector4 value;
            if (name != null && _vectors.TryGetValue(name, out value))
            {
                return value;
            }

            Shader.Property property = _shader != null && name != null ? _shader.FindProperty(name) : null;
            if (property != null && (property.Type == ShaderPropertyType.Color || property.Type == ShaderPropertyType.Vector))
            {
                return property.Default;
            }

            return new Vector4(0f, 0f, 0f, 0f);
        }

        public Vector4 GetVector(int nameID)
        {
            return GetVector(Shader.IdToName(nameID));
        }

        // Floats and ints.

        public void SetFloat(string name, float value)
        {
            if (name != null)
            {
                _floats[name] = value;
            }
        }

        public void SetFloat(int nameID, float value)
        {
            SetFloat(Shader.IdToName(nameID), value);
        }

        public float GetFloat(string name)
        {
            float value;
            if (name != null && _floats.TryGetValue(name, out value))
            {
                return value;
            }

            Shader.Property property = _shader != null && name != null ? _shader.FindProperty(name) : null;
            if (property != null && (property.Type == ShaderPropertyType.Float || property.Type == ShaderPropertyType.Range || property.Type == ShaderPropertyType.Int))
            {
                return property.Default.x;
            }

            return 0f;
        }

        public float GetFloat(int nameID)
        {
            return GetFloat(Shader.IdToName(nameID));
        }

        // Textures.

        public void SetTexture(string name, Texture value)
        {
            if (name != null)
            {
                _textures[name] = value;
            }
        }

        public void SetTexture(int nameID, Texture value)
        {
            SetTexture(Shader.IdToName(nameID), value);
        }

        public Texture GetTexture(string name)
        {
            Texture value;
            if (name != null && _textures.TryGetValue(name, out value))
            {
                return value;
            }

            return null;
        }

        public Texture GetTexture(int nameID)
        {
            return GetTexture(Shader.IdToName(nameID));
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            if (name != null)
            {
                _textureScales[name] = value;
            }
        }

        public void SetTextureScale(int nameID, Vector2 value)
        {
            SetTextureScale(Shader.IdToName(nameID), value);
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector2 value;
            if (name != null && _textureScales.TryGetValue(name, out value))
            {
                return value;
            }

            return new Vector2(1f, 1f);
        }

        public Vector2 GetTextureScale(int nameID)
        {
            return GetTextureScale(Shader.IdToName(nameID));
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            if (name != null)
            {
                _textureOffsets[name] = value;
            }
        }

        public void SetTextureOffset(int nameID, Vector2 value)
        {
            SetTextureOffset(Shader.IdToName(nameID), value);
        }

        public Vector2 GetTextureOffset(string name)
        {
            Vector2 value;
            if (name != null && _textureOffsets.TryGetValue(name, out value))
            {
                return value;
            }

            return new Vector2(0f, 0f);
        }

        public Vector2 GetTextureOffset(int nameID)
        {
            return GetTextureOffset(Shader.IdToName(nameID));
        }

        /// <summary>The shader's texture properties in order, then any other texture set on the material.</summary>
        public string[] GetTexturePropertyNames()
        {
            List<string> names = new List<string>();
            if (_shader != null)
            {
                for (int i = 0; i < _shader.Properties.Count; i++)
                {
                    if (_shader.Properties[i].Type == ShaderPropertyType.Texture)
                    {
                        names.Add(_shader.Properties[i].Name);
                    }
                }
            }

            foreach (string key in _textures.Keys)
            {
                if (!names.Contains(key))
                {
                    names.Add(key);
                }
            }

            return names.ToArray();
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        R8 = 63
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        RGB565 = 4,
        ARGB4444 = 5,
        Default = 7,
        DefaultHDR = 9,
        ARGBFloat = 11,
        RFloat = 14,
        R8 = 16
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    /// <summary>
    /// Base of textures: size, sampling state and the pixels the "GPU" holds (what Graphics.Blit
    /// reads), stored bottom row first as Unity does.
    /// </summary>
    public class Texture : Object
    {
        internal int PixelWidth;
        internal int PixelHeight;
        internal Color[] GpuPixels = new Color[0];
        /// <summary>True when stored values are rounded to 8 bits a channel.</summary>
        internal bool EightBit = true;

        public virtual int width
        {
            get { return PixelWidth; }
        }

        public virtual int height
        {
            get { return PixelHeight; }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public int anisoLevel { get; set; } = 1;

        internal static int Wrap(int coordinate, int size, TextureWrapMode mode)
        {
            if (size <= 0)
            {
                return 0;
            }

            switch (mode)
            {
                case TextureWrapMode.Repeat:
                    coordinate %= size;
                    return coordinate < 0 ? coordinate + size : coordinate;
                case TextureWrapMode.Mirror:
                    {
                        int period = size * 2;
                        int c = coordinate % period;
                        if (c < 0)
                        {
                            c += period;
                        }

                        return c < size ? c : period - 1 - c;
                    }
                case TextureWrapMode.MirrorOnce:
                    {
                        int c = coordinate < 0 ? -coordinate - 1 : coordinate;
                        return c >= size ? size - 1 : c;
                    }
                default:
                    return coordinate < 0 ? 0 : (coordinate >= size ? size - 1 : coordinate);
            }
        }

        internal static Color Store(Color c, bool eightBit)
        {
            if (!eightBit)
            {
                return c;
            }

            return new Color(Quantise(c.r), Quantise(c.g), Quantise(c.b), Quantise(c.a));
        }

        internal static byte ToByte(float v)
        {
            if (float.IsNaN(v) || v <= 0f)
            {
                return 0;
            }

            if (v >= 1f)
            {
                return 255;
            }

            return (byte)Math.Round(v * 255f, MidpointRounding.AwayFromZero);
        }

        private static float Quantise(float v)
        {
            return ToByte(v) / 255f;
        }

        /// <summary>Samples the GPU pixels at texture coordinates (u, v) with the texture's filter and wrap modes.</summary>
        internal Color SampleGpu(float u, float v)
        {
            if (PixelWidth <= 0 || PixelHeight <= 0 || GpuPixels.Length == 0)
            {
                return new Color(0f, 0f, 0f, 0f);
            }

            float x = u * PixelWidth - 0.5f;
            float y = v * PixelHeight - 0.5f;
            if (filterMode == FilterMode.Point)
            {
                int px = Wrap((int)Math.Floor(x + 0.5f), PixelWidth, wrapMode);
                int py = Wrap((int)Math.Floor(y + 0.5f), PixelHeight, wrapMode);
                return GpuPixels[py * PixelWidth + px];
            }

            // Trilinear filtering reaches this path too and is sampled as plain bilinear. This
            // stub keeps no mip levels, whereas Unity blends between two mip levels for Trilinear.
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            float fx = x - x0;
            float fy = y - y0;
            Color c00 = GpuPixels[Wrap(y0, PixelHeight, wrapMode) * PixelWidth + Wrap(x0, PixelWidth, wrapMode)];
            Color c10 = GpuPixels[Wrap(y0, PixelHeight, wrapMode) * PixelWidth + Wrap(x0 + 1, PixelWidth, wrapMode)];
            Color c01 = GpuPixels[Wrap(y0 + 1, PixelHeight, wrapMode) * PixelWidth + Wrap(x0, PixelWidth, wrapMode)];
            Color c11 = GpuPixels[Wrap(y0 + 1, PixelHeight, wrapMode) * PixelWidth + Wrap(x0 + 1, PixelWidth, wrapMode)];
            return Mix(Mix(c00, c10, fx), Mix(c01, c11, fx), fy);
        }

        private static Color Mix(Color a, Color b, float t)
        {
            return new Color(
                a.r + (b.r - a.r) * t,
                a.g + (b.g - a.g) * t,
                a.b + (b.b - a.b) * t,
                a.a + (b.a - a.a) * t);
        }
    }

    /// <summary>
    /// A 2D texture. It keeps a CPU copy of its pixels (Get/SetPixel(s), ReadPixels) and a GPU copy
    /// (what Blit reads) that Apply updates from the CPU copy, as in Unity.
    /// </summary>
    public class Texture2D : Texture
    {
        private Color[] _cpuPixels;
        private readonly TextureFormat _format;
        private bool _readable = true;
        private static Texture2D _white;
        private static Texture2D _black;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// The mipChain and linear arguments are ignored: the texture holds a single level and no
        /// colour-space flag. In Unity, mipChain true gives the texture a full chain of mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("Texture2D dimensions must be positive (" + width + "x" + height + ").");
            }

            PixelWidth = width;
            PixelHeight = height;
            _format = textureFormat;
            EightBit = IsEightBit(textureFormat);
            _cpuPixels = new Color[width * height];
            GpuPixels = new Color[width * height];
            name = string.Empty;
        }

        public TextureFormat format
        {
            get { return _format; }
        }

        public bool isReadable
        {
            get { return _readable; }
        }

        /// <summary>A 4x4 white texture, shared.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = Filled("UnityWhite", new Color(1f, 1f, 1f, 1f));
                }

                return _white;
            }
        }

        /// <summary>A 4x4 black texture, shared.</summary>
        public static Texture2D blackTexture
        {
            get
            {
                if (_black == null)
                {
                    _black = Filled("UnityBlack", new Color(0f, 0f, 0f, 1f));
                }

                return _black;
            }
        }

        private static Texture2D Filled(string textureName, Color color)
        {
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            texture.name = textureName;
            for (int i = 0; i < texture._cpuPixels.Length; i++)
            {
                texture._cpuPixels[i] = color;
            }

            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Every format not listed here keeps 8 bits in each of all four channels. So RGB565 and
        /// ARGB4444 keep more precision than Unity stores for them, and Alpha8 and R8 keep colour
        /// channels that Unity's single-channel formats drop.
        /// </summary>
        private static bool IsEightBit(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.RHalf:
                case TextureFormat.RGHalf:
                case TextureFormat.RGBAHalf:
                case TextureFormat.RFloat:
                case TextureFormat.RGFloat:
                case TextureFormat.RGBAFloat:
                case TextureFormat.R16:
                    return false;
                default:
                    return true;
            }
        }

        private Color StoreForFormat(Color c)
        {
            Color stored = Store(c, EightBit);
            if (_format == TextureFormat.RGB24 || _format == TextureFormat.RGB565)
            {
                stored.a = 1f;
            }

            return stored;
        }

        private void EnsureReadable()
        {
            if (!_readable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        public Color[] GetPixels()
        {
            EnsureReadable();
            return (Color[])_cpuPixels.Clone();
        }

        public Color32[] GetPixels32()
        {
            EnsureReadable();
            Color32[] result = new Color32[_cpuPixels.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Color c = _cpuPixels[i];
                result[i] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
            }

            return result;
        }

        public void SetPixel(int x, int y, Color color)
        {
            EnsureReadable();
            if (x < 0 || y < 0 || x >= PixelWidth || y >= PixelHeight)
            {
                return;
            }

            _cpuPixels[y * PixelWidth + x] = StoreForFormat(color);
        }

        public void SetPixels(Color[] colors)
        {
            EnsureReadable();
            if (colors == null)
            {
                throw new ArgumentNullException(nameof(colors));
            }

            if (colors.Length < _cpuPixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height (" + _cpuPixels.Length + ").");
            }

            for (int i = 0; i < _cpuPixels.Length; i++)
            {
                _cpuPixels[i] = StoreForFormat(colors[i]);
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            EnsureReadable();
            if (colors == null)
            {
                throw new ArgumentNullException(nameof(colors));
            }

            if (colors.Length < _cpuPixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height (" + _cpuPixels.Length + ").");
            }

            for (int i = 0; i < _cpuPixels.Length; i++)
            {
                Color32 c = colors[i];
                _cpuPixels[i] = StoreForFormat(new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
            }
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        /// <summary>Copies the CPU pixels to the GPU copy; makeNoLongerReadable drops the CPU copy.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            EnsureReadable();
            GpuPixels = (Color[])_cpuPixels.Clone();
            if (makeNoLongerReadable)
            {
                _readable = false;
                _cpuPixels = new Color[0];
            }
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, true);
        }

        /// <summary>
        /// Copies a rectangle of RenderTexture.active (bottom-left origin) into the CPU pixels at
        /// (destX, destY). With no active render texture there is no screen to read here, so nothing
        /// is copied.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            EnsureReadable();
            RenderTexture active = RenderTexture.active;
            if (active == null)
            {
                return;
            }

            int sx = (int)Math.Round(source.x);
            int sy = (int)Math.Round(source.y);
            int sw = (int)Math.Round(source.width);
            int sh = (int)Math.Round(source.height);
            // Source or destination pixels that fall outside either texture are skipped silently.
            // Unity logs an error when the rectangle reaches past the active render target. The
            // recalculateMipMaps argument is likewise ignored here.
            for (int y = 0; y < sh; y++)
            {
                int srcY = sy + y;
                int dstY = destY + y;
                if (srcY < 0 || srcY >= active.PixelHeight || dstY < 0 || dstY >= PixelHeight)
                {
                    continue;
                }

                for (int x = 0; x < sw; x++)
                {
                    int srcX = sx + x;
                    int dstX = destX + x;
                    if (srcX < 0 || srcX >= active.PixelWidth || dstX < 0 || dstX >= PixelWidth)
                    {
                        continue;
                    }

                    _cpuPixels[dstY * PixelWidth + dstX] = StoreForFormat(active.GpuPixels[srcY * active.PixelWidth + srcX]);
                }
            }
        }

        internal Color[] CpuPixelsForEncoding()
        {
            EnsureReadable();
            return _cpuPixels;
        }
    }

    /// <summary>A render target: a GPU-only pixel buffer that Blit writes and ReadPixels reads.</summary>
    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> TemporaryPool = new List<RenderTexture>();
        private bool _isTemporaryInUse;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("RenderTexture dimensions must be positive (" + width + "x" + height + ").");
            }

            PixelWidth = width;
            PixelHeight = height;
            this.depth = depth;
            this.format = format;
            sRGB = readWrite != RenderTextureReadWrite.Linear;
            EightBit = format == RenderTextureFormat.ARGB32 || format == RenderTextureFormat.Default
                || format == RenderTextureFormat.R8 || format == RenderTextureFormat.RGB565 || format == RenderTextureFormat.ARGB4444;
            GpuPixels = new Color[width * height];
            name = string.Empty;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        public bool sRGB { get; private set; }

        public static RenderTexture GetTemporary(int width, int height)
        {
            return GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        }

        /// <summary>Reuses a released temporary of the same size and format, or makes a new one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            for (int i = 0; i < TemporaryPool.Count; i++)
            {
                RenderTexture pooled = TemporaryPool[i];
                if (pooled != null && !pooled._isTemporaryInUse && pooled.PixelWidth == width && pooled.PixelHeight == height
                    && pooled.depth == depthBuffer && pooled.format == format && pooled.sRGB == (readWrite != RenderTextureReadWrite.Linear))
                {
                    pooled._isTemporaryInUse = true;
                    return pooled;
                }
            }

            RenderTexture texture = new RenderTexture(width, height, depthBuffer, format, readWrite);
            texture.name = "TempBuffer " + TemporaryPool.Count + " " + width + "x" + height;
            texture._isTemporaryInUse = true;
            // Pooled render textures stay in the list for the whole run, and a released one is
            // only reused for an identical request. Unity destroys released temporaries that stay
            // unused for a few frames.
            TemporaryPool.Add(texture);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                temp._isTemporaryInUse = false;
            }
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies source's GPU pixels into dest, resampled with the source's filter and wrap modes
        /// when the sizes differ. A null dest is the screen, which is not kept here.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null || source == null)
            {
                return;
            }

            int w = dest.PixelWidth;
            int h = dest.PixelHeight;
            Color[] result = new Color[w * h];
            bool sameSize = source.PixelWidth == w && source.PixelHeight == h && source.GpuPixels.Length == w * h;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c = sameSize
                        ? source.GpuPixels[y * w + x]
                        : source.SampleGpu((x + 0.5f) / w, (y + 0.5f) / h);
                    result[y * w + x] = Texture.Store(c, dest.EightBit);
                }
            }

            // RenderTexture.active is left as it was. In Unity, Blit leaves dest as the active
            // render target afterwards, so a following ReadPixels reads dest there but not here.
            dest.GpuPixels = result;
        }
    }

    /// <summary>Unity's ImageConversion extension methods; EncodeToPNG writes an 8-bit RGBA PNG.</summary>
    public static class ImageConversion
    {
        private static uint[] _crcTable;

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null)
            {
                throw new ArgumentNullException(nameof(tex));
            }

            Color[] pixels = tex.CpuPixelsForEncoding();
            int width = tex.width;
            int height = tex.height;

            // Raw scanlines, top row first (Unity's rows start at the bottom), filter type 0.
            byte[] raw = new byte[height * (width * 4 + 1)];
            int offset = 0;
            for (int row = height - 1; row >= 0; row--)
            {
                raw[offset++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[row * width + x];
                    raw[offset++] = Texture.ToByte(c.r);
                    raw[offset++] = Texture.ToByte(c.g);
                    raw[offset++] = Texture.ToByte(c.b);
                    raw[offset++] = Texture.ToByte(c.a);
                }
            }

            using (MemoryStream png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);

                byte[] header = new byte[13];
                WriteBigEndian(header, 0, (uint)width);
                WriteBigEndian(header, 4, (uint)height);
                header[8] = 8;   // bit depth
                header[9] = 6;   // colour type: RGBA
                header[10] = 0;  // compression
                header[11] = 0;  // filter
                header[12] = 0;  // interlace
                WriteChunk(png, "IHDR", header);
                WriteChunk(png, "IDAT", ZlibCompress(raw));
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static byte[] ZlibCompress(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                output.WriteByte(0x78);
                output.WriteByte(0x9C);
                using (DeflateStream deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    deflate.Write(data, 0, data.Length);
                }

                uint a = 1;
                uint b = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    a = (a + data[i]) % 65521;
                    b = (b + a) % 65521;
                }

                byte[] adler = new byte[4];
                WriteBigEndian(adler, 0, (b << 16) | a);
                output.Write(adler, 0, 4);
                return output.ToArray();
            }
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            byte[] length = new byte[4];
            WriteBigEndian(length, 0, (uint)data.Length);
            stream.Write(length, 0, 4);
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            stream.Write(typeBytes, 0, 4);
            stream.Write(data, 0, data.Length);
            uint crc = Crc(typeBytes, 0xFFFFFFFFu);
            crc = Crc(data, crc) ^ 0xFFFFFFFFu;
            byte[] crcBytes = new byte[4];
            WriteBigEndian(crcBytes, 0, crc);
            stream.Write(crcBytes, 0, 4);
        }

        private static uint Crc(byte[] data, uint crc)
        {
            if (_crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }

                    table[n] = c;
                }

                _crcTable = table;
            }

            for (int i = 0; i < data.Length; i++)
            {
                crc = _crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }

            return crc;
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }

    /// <summary>A sprite asset, the type of UI Image.sprite.</summary>
    public sealed class Sprite : Object
    {
        /// <summary>
        /// No sprite can be made in this stub: the constructor is private and there is no
        /// Sprite.Create, which Unity offers.
        /// </summary>
        private Sprite()
        {
        }

    }

    /// <summary>
    /// Per-renderer overrides of material values, keyed by property id.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public bool isEmpty
        {
            get { return _values.Count == 0; }
        }

        public void Clear()
        {
            _values.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _values.Clear();
            if (other == null)
            {
                return;
            }

            foreach (KeyValuePair<int, object> pair in other._values)
            {
                _values[pair.Key] = pair.Value;
            }
        }

        public bool HasProperty(string name)
        {
            return _values.ContainsKey(Shader.PropertyToID(name));
        }

        public bool HasProperty(int nameID)
        {
            return _values.ContainsKey(nameID);
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public void SetColor(int nameID, Color value)
        {
            _values[nameID] = new Vector4(value.r, value.g, value.b, value.a);
        }

        public Color GetColor(string name)
        {
            return GetColor(Shader.PropertyToID(name));
        }

        public Color GetColor(int nameID)
        {
            Vector4 v = GetVector(nameID);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public void SetVector(string name, Vector4 value)
        {
            SetVector(Shader.PropertyToID(name), value);
        }

        public void SetVector(int nameID, Vector4 value)
        {
            _values[nameID] = value;
        }

        public Vector4 GetVector(string name)
        {
            return GetVector(Shader.PropertyToID(name));
        }

        public Vector4 GetVector(int nameID)
        {
            object value;
            if (_values.TryGetValue(nameID, out value) && value is Vector4)
            {
                return (Vector4)value;
            }

            return new Vector4(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(Shader.PropertyToID(name), value);
        }

        public void SetFloat(int nameID, float value)
        {
            _values[nameID] = value;
        }

        public float GetFloat(string name)
        {
            return GetFloat(Shader.PropertyToID(name));
        }

        public float GetFloat(int nameID)
        {
            object value;
            if (_values.TryGetValue(nameID, out value) && value is float)
            {
                return (float)value;
            }

            return 0f;
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public void SetTexture(int nameID, Texture value)
        {
            _values[nameID] = value;
        }

        public Texture GetTexture(string name)
        {
            return GetTexture(Shader.PropertyToID(name));
        }

        public Texture GetTexture(int nameID)
        {
            object value;
            _values.TryGetValue(nameID, out value);
            return value as Texture;
        }
    }

    /// <summary>
    /// Base of renderers: materials (shared, or per-renderer copies made on first access of
    /// .materials / .material), property blocks, shadow and sorting state and world bounds.
    /// Collections are replaced, never changed in place, so a copied renderer shares nothing it
    /// could change.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;
        private Dictionary<int, MaterialPropertyBlock> _slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        private Bounds _localBounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(1f, 1f, 1f));

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set
            {
                Material[] next = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                next[0] = value;
                _materials = next;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        /// <summary>
        /// Unity's instanced materials: every slot whose material is not yet this renderer's own copy
        /// is replaced by a copy named "NAME (Instance)"; the copies are returned.
        /// </summary>
        public Material[] materials
        {
            get
            {
                Material[] next = (Material[])_materials.Clone();
                for (int i = 0; i < next.Length; i++)
                {
                    next[i] = Instanced(next[i]);
                }

                _materials = next;
                return (Material[])next.Clone();
            }
            set { sharedMaterials = value; }
        }

        public Material material
        {
            get
            {
                if (_materials.Length == 0)
                {
                    return null;
                }

                Material instance = Instanced(_materials[0]);
                if (!ReferenceEquals(instance, _materials[0]))
                {
                    Material[] next = (Material[])_materials.Clone();
                    next[0] = instance;
                    _materials = next;
                }

                return instance;
            }
            set { sharedMaterial = value; }
        }

        private Material Instanced(Material source)
        {
            if (source == null || ReferenceEquals(source.InstanceOwner, this))
            {
                return source;
            }

            Material copy = new Material(source);
            copy.name = source.name + " (Instance)";
            copy.InstanceOwner = this;
            return copy;
        }

        /// <summary>The box the renderer's mesh fills in its own space (a unit box unless set).</summary>
        public Bounds localBounds
        {
            get { return _localBounds; }
            set { _localBounds = value; }
        }

        /// <summary>The world-space box around localBounds moved by the renderer's transform.</summary>
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                Vector3 c = _localBounds.center;
                Vector3 e = _localBounds.extents;
                if (t == null)
                {
                    return _localBounds;
                }

                float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
                float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        c.x + ((i & 1) != 0 ? e.x : -e.x),
                        c.y + ((i & 2) != 0 ? e.y : -e.y),
                        c.z + ((i & 4) != 0 ? e.z : -e.z));
                    Vector3 w = t.TransformPoint(corner);
                    minX = Math.Min(minX, w.x);
                    minY = Math.Min(minY, w.y);
                    minZ = Math.Min(minZ, w.z);
                    maxX = Math.Max(maxX, w.x);
                    maxY = Math.Max(maxY, w.y);
                    maxZ = Math.Max(maxZ, w.z);
                }

                return new Bounds(
                    new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f),
                    new Vector3(maxX - minX, maxY - minY, maxZ - minZ));
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException(nameof(properties));
            }

            properties.CopyFrom(_block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                throw new ArgumentNullException(nameof(properties));
            }

            MaterialPropertyBlock block;
            _slotBlocks.TryGetValue(materialIndex, out block);
            properties.CopyFrom(block);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty)
            {
                _block = null;
                return;
            }

            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            _block = copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            Dictionary<int, MaterialPropertyBlock> next = new Dictionary<int, MaterialPropertyBlock>(_slotBlocks);
            if (properties == null || properties.isEmpty)
            {
                next.Remove(materialIndex);
            }
            else
            {
                MaterialPropertyBlock copy = new MaterialPropertyBlock();
                copy.CopyFrom(properties);
                next[materialIndex] = copy;
            }

            _slotBlocks = next;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>
    /// A camera: a perspective projection (fieldOfView degrees, vertical) over the Screen, looking
    /// along its transform's forward.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public int pixelWidth
        {
            // The camera always covers the whole screen here. In Unity, pixelWidth and pixelHeight
            // shrink with the camera's viewport rect, which this stub does not have.
            get { return Math.Max(1, Screen.width); }
        }

        public int pixelHeight
        {
            get { return Math.Max(1, Screen.height); }
        }

        public float aspect
        {
            get { return (float)pixelWidth / pixelHeight; }
        }

        /// <summary>The first enabled camera, in an active GameObject, tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                Camera[] cameras = FindObjectsByType<Camera>(FindObjectsSortMode.None);
                if (cameras == null)
                {
                    return null;
                }

                for (int i = 0; i < cameras.Length; i++)
                {
                    Camera camera = cameras[i];
                    if (camera != null && camera.enabled && camera.gameObject.activeInHierarchy
                        && camera.gameObject.tag == "MainCamera")
                    {
                        return camera;
                    }
                }

                return null;
            }
        }

        /// <summary>A ray from the near plane through the screen point (pixels, bottom-left origin).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            // Only the perspective case exists here. Unity also handles orthographic cameras,
            // whose rays are parallel and start at the screen point on the near plane.
            double tanHalf = Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
            double ndcX = 2.0 * pos.x / pixelWidth - 1.0;
            double ndcY = 2.0 * pos.y / pixelHeight - 1.0;
            Vector3 local = new Vector3((float)(ndcX * tanHalf * aspect), (float)(ndcY * tanHalf), 1f);
            Transform t = transform;
            Vector3 worldOnPlane = t.TransformDirection(local);
            Vector3 origin = t.position + worldOnPlane * nearClipPlane;
            return new Ray(origin, worldOnPlane.normalized);
        }
    }

    public static class ColorUtility
    {
        /// <summary>"RRGGBB" in upper-case hex, each channel rounded to 8 bits.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            return Texture.ToByte(color.r).ToString("X2") + Texture.ToByte(color.g).ToString("X2") + Texture.ToByte(color.b).ToString("X2");
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A keyword of one shader (Unity's LocalKeyword): its name and the shader it belongs to.</summary>
    public readonly struct LocalKeyword
    {
        public LocalKeyword(Shader shader, string name)
        {
            Shader = shader;
            this.name = name;
        }

        internal Shader Shader { get; }

        public string name { get; }
    }

    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}
