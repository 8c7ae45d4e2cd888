// Stand-in for the Unity engine: camera, renderers, materials, textures, meshes and Resources; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        Rect viewport = new Rect(0, 0, 1, 1);
        // Every camera the game makes is orthographic, so only that projection is modelled.
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get => viewport; set => viewport = value; }
        /// <summary>
        /// Aspect is always derived from the pixel rect here, while Unity's Camera.aspect can also
        /// be set.
        /// </summary>
        public float aspect => pixelRect.height > 0 ? pixelRect.width / pixelRect.height : 1f;
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
                float x0 = Mathf.Clamp01(viewport.xMin) * w, x1 = Mathf.Clamp01(viewport.xMax) * w;
                float y0 = Mathf.Clamp01(viewport.yMin) * h, y1 = Mathf.Clamp01(viewport.yMax) * h;
                return new Rect(x0, y0, x1 - x0, y1 - y0);
            }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float hh = orthographicSize, hw = hh * aspect;
            return new Vector3(local.x / hw * 0.5f + 0.5f, local.y / hh * 0.5f + 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position); Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float hh = orthographicSize, hw = hh * aspect;
            Vector3 local = new Vector3((v.x - 0.5f) * 2f * hw, (v.y - 0.5f) * 2f * hh, v.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 ScreenToViewportPoint(Vector3 s)
        {
            Rect p = pixelRect;
            return new Vector3((s.x - p.x) / p.width, (s.y - p.y) / p.height, s.z);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 v = ScreenToViewportPoint(pos);
            Vector3 near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(near, transform.forward);
        }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        Bounds localBounds => BoundsMesh != null ? BoundsMesh.bounds : new Bounds();
        // World-space box around the mesh bounds under the transform.
        public Bounds bounds
        {
            get
            {
                Bounds l = localBounds; Matrix4x4 m = transform.localToWorldMatrix;
                Bounds w = new Bounds(m.MultiplyPoint3x4(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    w.Encapsulate(m.MultiplyPoint3x4(l.center + Vector3.Scale(l.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return w;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get => (int[])tris.Clone(); set { tris = (int[])value.Clone(); RecalculateBounds(); } }
        public Bounds bounds { get; set; }
        public void Clear() { verts = new Vector3[0]; tris = new int[0]; bounds = new Bounds(); }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader here, cached by name, unlike Unity, whose
            // Shader.Find returns null when no shader of that name exists.
            if (!found.TryGetValue(name, out Shader s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Shader shader { get; set; }
        public void SetColor(string name, Color value) => values[name] = value;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public TextureWrapMode wrapMode { get; set; }
        public virtual bool isReadable => false;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height;
            pixels = Enumerable.Repeat(new Color(1, 1, 1, 1), width * height).ToArray();
        }
        internal Texture2D(string name, int width, int height) { this.name = name; w = width; h = height; }
        public override bool isReadable => pixels != null;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; white.readOnly = true; }
                return white;
            }
        }
        bool readOnly;
        Color[] Readable => pixels ?? throw new UnityException("Texture '" + name + "' is not readable.");
        public void SetPixel(int x, int y, Color color) { if (!readOnly && x >= 0 && y >= 0 && x < w && y < h) Readable[y * w + x] = color; }
        public Color32[] GetPixels32() => Readable.Select(c => (Color32)c).ToArray();
        /// <summary>
        /// Apply does nothing in this stub; in Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { w = width; h = height; }
        /// <summary>
        /// Release does nothing here; in Unity it frees the texture's GPU memory.
        /// </summary>
        public void Release() { }
    }

    // Resources loads no fonts: the GUI sizes text from the style's fontSize.
    public class Font : Object { }

    public class TextAsset : Object
    {
        readonly string content;
        public TextAsset(string text) { content = text; }
        public string text => content;
        public override string ToString() => content;
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    // Resources.Load reads the Resources folder next to the running assembly.
    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>
        /// Only loose files are looked at: .json or .txt become a TextAsset, .prefab gives a new
        /// GameObject named after the file without reading its contents, and .png gives a size-only
        /// texture; Unity instead loads assets built into the player from the project's Resources
        /// folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            Type type = typeof(T);
            if (string.IsNullOrEmpty(path)) return null;
            string key = type.FullName + ":" + path;
            if (loaded.TryGetValue(key, out Object hit) && hit) return (T)hit;
            Object found = null;
            string file = Path.Combine(Root, path);
            if (type.IsAssignableFrom(typeof(TextAsset)))
                foreach (string ext in new[] { ".json", ".txt" })
                    if (found == null && File.Exists(file + ext)) found = new TextAsset(File.ReadAllText(file + ext)) { name = Path.GetFileName(path) };
            if (found == null && type.IsAssignableFrom(typeof(GameObject)) && File.Exists(file + ".prefab"))
                found = new GameObject(Path.GetFileName(path), true);
            if (found == null && type.IsAssignableFrom(typeof(Texture2D)) && File.Exists(file + ".png"))
                found = ReadPng(file + ".png", Path.GetFileName(path));
            if (found != null) loaded[key] = found;
            return found as T;
        }

        // The size comes from the PNG header; pixels are not decoded, so the texture is not readable.
        static Texture2D ReadPng(string file, string name)
        {
            byte[] head = new byte[24];
            using (FileStream s = File.OpenRead(file)) s.ReadExactly(head, 0, Math.Min(24, (int)s.Length));
            int W(int at) => head[at] << 24 | head[at + 1] << 16 | head[at + 2] << 8 | head[at + 3];
            return new Texture2D(name, W(16), W(20));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering.Universal
{
    // Placeholder so `using UnityEngine.Rendering.Universal;` compiles.
    public class UniversalAdditionalCameraData : MonoBehaviour { }
}
