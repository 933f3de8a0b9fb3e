// Stand-in for the Unity engine (rendering): Shader, Material, renderers, Mesh, Camera, AssetBundle, Resources,
// UnityEngine.Rendering.ShaderPropertyType and URP camera data. Nothing renders; only the members the scripts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
    }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    // A shader reports the properties set on any material using it (no shader source is read).
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, object> s_globals = new Dictionary<string, object>();
        readonly List<(string name, ShaderPropertyType type, object def)> m_props = new List<(string, ShaderPropertyType, object)>();

        /// <summary>
        /// Any name, whether unknown, empty or null, yields a shader here: it is created on first
        /// request and reused after that. Unity returns null when no shader by that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (s_shaders)
            {
                name ??= "";
                if (!s_shaders.TryGetValue(name, out var s) || !s) s_shaders[name] = s = new Shader { name = name };
                return s;
            }
        }

        internal void Declare(string prop, ShaderPropertyType type, object value)
        {
            lock (m_props) if (!m_props.Any(p => p.name == prop)) m_props.Add((prop, type, value));
        }
        internal bool TryDefault(string prop, out object value)
        {
            lock (m_props) { int i = m_props.FindIndex(p => p.name == prop); value = i >= 0 ? m_props[i].def : null; return i >= 0; }
        }
        (string name, ShaderPropertyType type, object def) P(int index) { lock (m_props) return m_props[index]; }
        public int GetPropertyCount() { lock (m_props) return m_props.Count; }
        public string GetPropertyName(int index) => P(index).name;
        /// <summary>
        /// Returns the property name, whereas Unity returns the display description written in the
        /// shader source.
        /// </summary>
        public string GetPropertyDescription(int index) => P(index).name;
        public ShaderPropertyType GetPropertyType(int index) => P(index).type;

        static void SetGlobal(string n, object v) { lock (s_globals) s_globals[n] = v; }
        static T GetGlobal<T>(string n) { lock (s_globals) return s_globals.TryGetValue(n, out var v) && v is T t ? t : default; }
        public static void SetGlobalFloat(string name, float value) => SetGlobal(name, value);
        public static void SetGlobalColor(string name, Color value) => SetGlobal(name, (Vector4)value);
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobal(name, value);
        public static void SetGlobalTexture(string name, Texture value) => SetGlobal(name, value);
        public static float GetGlobalFloat(string name) => GetGlobal<float>(name);
        public static Color GetGlobalColor(string name) => GetGlobal<Vector4>(name);
        public static Vector4 GetGlobalVector(string name) => GetGlobal<Vector4>(name);
        public static Texture GetGlobalTexture(string name) => GetGlobal<Texture>(name);
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        int m_queue = -1;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; m_queue = source.m_queue;
            foreach (var kv in source.m_floats) m_floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_vectors) m_vectors[kv.Key] = kv.Value;
            foreach (var kv in source.m_textures) m_textures[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        // -1 (the default) reads as the shader's queue, 2000.
        public int renderQueue { get => m_queue >= 0 ? m_queue : 2000; set => m_queue = value; }

        T Def<T>(string n) => shader != null && shader.TryDefault(n, out var v) && v is T t ? t : default;
        public void SetFloat(string name, float value) { m_floats[name] = value; shader?.Declare(name, ShaderPropertyType.Float, value); }
        public float GetFloat(string name) => m_floats.TryGetValue(name, out var v) ? v : Def<float>(name);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) { m_vectors[name] = value; shader?.Declare(name, ShaderPropertyType.Color, (Vector4)value); }
        public Color GetColor(string name) => GetVector(name);
        public void SetVector(string name, Vector4 value) { m_vectors[name] = value; shader?.Declare(name, ShaderPropertyType.Vector, value); }
        public Vector4 GetVector(string name) => m_vectors.TryGetValue(name, out var v) ? v : Def<Vector4>(name);
        public void SetTexture(string name, Texture value) { m_textures[name] = value; shader?.Declare(name, ShaderPropertyType.Texture, null); }
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var t) ? t : null;
        public bool HasProperty(string name) => m_floats.ContainsKey(name) || m_vectors.ContainsKey(name) || m_textures.ContainsKey(name) || (shader != null && shader.TryDefault(name, out _));
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public void Clear() => m_values.Clear();
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public Texture GetTexture(string name) => m_values.TryGetValue(name, out var v) ? v as Texture : null;
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var kv in m_block.m_values) dest.m_values[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block.Clear();
            if (properties != null) foreach (var kv in properties.m_values) m_block.m_values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        public Vector3[] vertices => (Vector3[])m_vertices.Clone();
        public Vector3[] normals => (Vector3[])m_normals.Clone();
        /// <summary>
        /// The getters for uv and triangles return the stored array itself, so writing into it
        /// changes the mesh; Unity returns a fresh copy on each read.
        /// </summary>
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public int[] triangles { get; private set; } = new int[0];

        public void SetVertices(IList<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        /// <summary>
        /// UV channels other than 0 are dropped here; Unity keeps them as the mesh's further UV
        /// sets.
        /// </summary>
        public void SetUVs(int channel, IList<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored and the list replaces all triangles; Unity writes the
        /// list into that submesh only.
        /// </summary>
        public void SetTriangles(IList<int> tris, int submesh) => triangles = tris.ToArray();
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            m_normals = n.Select(v => v.normalized).ToArray();
        }
    }

    public class Camera : Behaviour
    {
        float m_aspect = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowMSAA { get; set; } = true;
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect { get => m_aspect > 0 ? m_aspect : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; set => m_aspect = value; }

        // Draws nothing: a target texture keeps what was last written into it.
        public void Render() { }

        // The enabled camera on an active object tagged "MainCamera", else one named "Main Camera".
        public static Camera main
        {
            get
            {
                // Unity looks only at the MainCamera tag and returns null when no such camera
                // exists; the fallback to a camera named Main Camera exists in this stub alone.
                Camera named = null;
                foreach (var go in EngineLoop.Snap(EngineLoop.s_gameObjects))
                {
                    if (!go || !go.activeInHierarchy) continue;
                    var cam = go.GetComponent<Camera>();
                    if (cam == null || !cam.enabled) continue;
                    if (go.tag == "MainCamera") return cam;
                    if (named == null && go.name == "Main Camera") named = cam;
                }
                return named;
            }
        }
    }

    public class AssetBundle : Object
    {
        Object[] m_assets = new Object[0];

        // An existing file gives a bundle whose one asset is a Material named after the file (its shader too).
        public static AssetBundle LoadFromFile(string path)
        {
            // The file's bytes are never read; Unity parses the file as a bundle, yields its real
            // assets and returns null for a file that is not one.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            string n = Path.GetFileNameWithoutExtension(path);
            return new AssetBundle { name = Path.GetFileName(path), m_assets = new Object[] { new Material(Shader.Find(n)) { name = n } } };
        }
        public Object[] LoadAllAssets() => m_assets.Where(a => a).ToArray();
        public T[] LoadAllAssets<T>() where T : Object => m_assets.OfType<T>().Where(a => a).ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in m_assets) DestroyImmediate(a);
            m_destroyed = true;
        }
    }

    // Textures from Assets/Resources/<path>.png|.jpg and clips from a video file there (working directory); null otherwise.
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_cache = new Dictionary<(string, Type), Object>();

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrWhiteSpace(path) || type == null) return null;
            lock (s_cache)
            {
                if (s_cache.TryGetValue((path, type), out var cached) && cached) return cached;
                var o = LoadUncached(path, type);
                if (o != null) s_cache[(path, type)] = o;
                return o;
            }
        }

        static Object LoadUncached(string path, Type type)
        {
            string basePath = Path.Combine(Directory.GetCurrentDirectory(), "Assets", "Resources", path);
            if (type.IsAssignableFrom(typeof(Texture2D)))
                foreach (var ext in new[] { ".png", ".jpg", ".jpeg" })
                {
                    if (!File.Exists(basePath + ext)) continue;
                    var tex = new Texture2D(2, 2) { name = Path.GetFileName(path) };
                    try { if (tex.LoadImage(File.ReadAllBytes(basePath + ext))) return tex; } catch (IOException) { }
                }
            if (type.IsAssignableFrom(typeof(Video.VideoClip)))
                foreach (var ext in new[] { ".mp4", ".webm", ".mov", ".m4v" })
                    if (File.Exists(basePath + ext)) return new Video.VideoClip(basePath + ext);
            // A TMP_FontAsset is found only when the path's file name matches the default font
            // asset's name; Unity would load any font asset stored under Resources at that path.
            if (type == typeof(TMPro.TMP_FontAsset) && string.Equals(Path.GetFileName(path), TMPro.TMP_Settings.defaultFontAsset.name, StringComparison.OrdinalIgnoreCase))
                return TMPro.TMP_Settings.defaultFontAsset;
            return null;
        }
    }
}
