// Stand-in for the Unity engine's rendering side. Rendering is state, not pixels: renderers,
// materials, keywords, property blocks, shaders with the keywords each declares, LOD groups, and
// cameras whose picture is one flat colour that image effects blit through materials.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Geometry = 2000, AlphaTest = 2450, Transparent = 3000 }

    public struct LocalKeyword
    {
        public bool isValid { get; internal set; }
    }

    public struct LocalKeywordSpace
    {
        internal Shader Shader;
        public LocalKeyword FindKeyword(string name) => new LocalKeyword { isValid = Shader.Keywords.Contains(name) };
    }
}

namespace UnityEngine
{
    /// <summary>Values of shader properties by id: floats, colours and vectors.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        public bool isEmpty => Values.Count == 0;
        public bool HasProperty(int id) => Values.ContainsKey(id);
        public void SetVector(int id, Vector4 value) => Values[id] = value;
        public Vector4 GetVector(int id) => Values.TryGetValue(id, out object v) ? (Vector4)v : default;
        public void SetColor(int id, Color value) => Values[id] = value;
        public Color GetColor(int id) => Values.TryGetValue(id, out object v) ? (Color)v : default;

        internal void CopyFrom(Dictionary<int, object> values)
        {
            Values.Clear();
            if (values != null) foreach (KeyValuePair<int, object> pair in values) Values[pair.Key] = pair.Value;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Table = new Dictionary<string, Shader>();
        internal readonly HashSet<string> Keywords;

        static Shader()
        {
            Register("Standard", "_ALPHABLEND_ON", "_ALPHATEST_ON", "_ALPHAPREMULTIPLY_ON", "_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A");
            Register("UI/Default");
        }

        private Shader(string name, string[] keywords)
        {
            this.name = name;
            Keywords = new HashSet<string>(keywords);
        }

        /// <summary>Stand-in only: adds a shader that declares these keywords to the table.</summary>
        public static Shader Register(string name, params string[] keywords)
        {
            Shader shader = new Shader(name, keywords);
            Table[name] = shader;
            return shader;
        }

        public static Shader Find(string name) => Table.TryGetValue(name, out Shader shader) ? shader : null;
        /// <summary>
        /// Always true in this stub, unlike Unity, which reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace { Shader = this };

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public sealed class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
            foreach (KeyValuePair<string, string> tag in source._tags) _tags[tag.Key] = tag.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = (int)RenderQueue.Geometry;
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }

        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (KeyValuePair<int, object> pair in source._values) _values[pair.Key] = pair.Value;
            _keywords.Clear();
            _keywords.UnionWith(source._keywords);
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        /// <summary>
        /// In this stub it is true only for ids set on this material, unlike Unity, where it tells
        /// whether the material's shader declares the property.
        /// </summary>
        public bool HasProperty(int id) => _values.ContainsKey(id);
        public void SetFloat(string property, float value) => SetFloat(Shader.PropertyToID(property), value);
        public void SetFloat(int id, float value) => _values[id] = value;
        public float GetFloat(string property) => GetFloat(Shader.PropertyToID(property));
        public float GetFloat(int id) => _values.TryGetValue(id, out object v) ? (float)v : 0f;
        public void SetColor(int id, Color value) => _values[id] = value;
        public Color GetColor(int id) => _values.TryGetValue(id, out object v) ? (Color)v : default;
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
    }

    public sealed class Mesh : Object
    {
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int blendShapeCount { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private readonly Dictionary<int, object> _block = new Dictionary<int, object>();
        private readonly Dictionary<int, Dictionary<int, object>> _indexBlocks = new Dictionary<int, Dictionary<int, object>>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        /// <summary>
        /// In this stub the local box is moved and scaled but never rotated, unlike Unity, whose
        /// world bounds enclose the rotated box.
        /// </summary>
        public Bounds bounds => new Bounds(transform.TransformPoint(localBounds.center), Vector3.Scale(transform.lossyScale, localBounds.size));

        /// <summary>Hands out a copy of the array, as the engine does.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public Material sharedMaterial => _materials.Length > 0 ? _materials[0] : null;

        public void GetPropertyBlock(MaterialPropertyBlock block) => block.CopyFrom(_block);

        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            block.CopyFrom(_indexBlocks.TryGetValue(materialIndex, out Dictionary<int, object> values) ? values : null);

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            _block.Clear();
            if (block != null) foreach (KeyValuePair<int, object> pair in block.Values) _block[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            if (block == null)
            {
                _indexBlocks.Remove(materialIndex);
                return;
            }
            _indexBlocks[materialIndex] = new Dictionary<int, object>(block.Values);
        }

        public bool HasPropertyBlock() => _block.Count > 0 || _indexBlocks.Count > 0;
    }

    public sealed class MeshRenderer : Renderer { }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _weights = new Dictionary<int, float>();
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool forceMatrixRecalculationPerRender { get; set; }
        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out float weight) ? weight : 0f;
        public void SetBlendShapeWeight(int index, float weight) => _weights[index] = weight;
    }

    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }

    public enum TextureFormat { RGBA32, ARGB32, RGB24 }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    /// <summary>A texture's picture is one colour.</summary>
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        /// <summary>Stand-in only: the colour the whole texture shows.</summary>
        public Color color { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        /// <summary>
        /// format and mipChain are ignored in this stub, unlike Unity, which uses them to allocate
        /// the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>The texture shows the mean of its pixels.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            Color sum = default;
            foreach (Color pixel in _pixels) sum = new Color(sum.r + pixel.r, sum.g + pixel.g, sum.b + pixel.b, sum.a + pixel.a);
            float n = Math.Max(1, _pixels.Length);
            color = new Color(sum.r / n, sum.g / n, sum.b / n, sum.a / n);
        }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// In this stub depth is ignored and no surface is allocated; only size, format and the one
        /// colour are kept.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public RenderTextureFormat format { get; }
        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary destroys it. Unity instead keeps a
        /// pool and may hand back a released texture of the same description.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public static class Graphics
    {
        /// <summary>
        /// In this stub only the one colour is copied, with no shader or pixels involved.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => dest.color = source.color;

        /// <summary>Blends the source, tinted by the material's colour, over the destination by its alpha.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material material)
        {
            // The material's shader plays no part in this stub, unlike Unity, which draws through
            // it. Example: with tint alpha 0.25, destination red 0.5 and source red 0.5 under a
            // tint red of 0.2, over.r is 0.1 and the result is 0.5 + (0.1 − 0.5) × 0.25 = 0.4.
            Color tint = material.color;
            Color over = source.color * new Color(tint.r, tint.g, tint.b, 1f);
            over.a = dest.color.a;
            dest.color = Color.Lerp(dest.color, over, tint.a);
        }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        internal static readonly List<Camera> All = new List<Camera>();

        public Camera() => All.Add(this);

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, so aspect is always 16:9, unlike Unity, which
        /// reports the size of the camera's target.
        /// </summary>
        public int pixelWidth => 1920;
        public int pixelHeight => 1080;
        public float aspect => pixelWidth / (float)pixelHeight;
        /// <summary>Stand-in only: the colour of the scene this camera sees.</summary>
        public Color backgroundColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        /// <summary>Stand-in only: what reached the screen in the last render, after image effects.</summary>
        public Color screenColor { get; private set; }

        private float TanHalf => Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 d = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3(d.x / (d.z * TanHalf * aspect) * 0.5f + 0.5f, d.y / (d.z * TanHalf) * 0.5f + 0.5f, d.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 viewport)
        {
            float z = viewport.z;
            Vector3 local = new Vector3((viewport.x * 2f - 1f) * z * TanHalf * aspect, (viewport.y * 2f - 1f) * z * TanHalf, z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, viewport.z);
        }

        /// <summary>Pre-cull, the picture through each enabled OnRenderImage on this object, post-render.</summary>
        internal void Render()
        {
            onPreCull?.Invoke(this);
            Texture source = new RenderTexture(pixelWidth, pixelHeight, 24) { color = backgroundColor };
            foreach (Component component in gameObject.Components.ToArray())
            {
                if (!(component is MonoBehaviour effect) || !effect.enabled || MonoBehaviour.Message(effect.GetType(), "OnRenderImage") == null) continue;
                RenderTexture destination = new RenderTexture(pixelWidth, pixelHeight, 24);
                effect.Send("OnRenderImage", source, destination);
                source = destination;
            }
            screenColor = source.color;
            onPostRender?.Invoke(this);
        }

        private protected override void OnDestroyed()
        {
            base.OnDestroyed();
            All.Remove(this);
        }
    }
}
