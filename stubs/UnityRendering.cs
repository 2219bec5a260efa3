// Stand-in for Unity's rendering types (no renderer here): renderers, materials, shaders, textures,
// sprites, meshes, lights, cameras and canvases hold what the plug-in sets and reads, and draw nothing.
// Also UnityEngine.Rendering, UnityEngine.Rendering.HighDefinition (HDRP) and UnityEngine.UI.Image.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum ColorSpace { Gamma, Linear }
    public enum LightType { Spot, Directional, Point }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public static class QualitySettings { public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear; }
    public static class Screen { public static int width { get; set; } = 1920; public static int height { get; set; } = 1080; }

    public class Shader : Object
    {
        /// <summary>Every shader name is found: the stand-in has no shader library to miss from.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; _pixels = new Color[width * height];
        }
        public void SetPixels(Color[] colors) { Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length)); }
        /// <summary>
        /// A coordinate outside the texture reads into another row or throws here, unlike Unity,
        /// which clamps or repeats it according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void Apply() { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; color = source.color; mainTexture = source.mainTexture;
            renderQueue = source.renderQueue; foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
        }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = -1;
        /// <summary>
        /// This answers from the floats set here plus two fixed color names, not from the shader's
        /// properties as Unity does.
        /// </summary>
        public bool HasProperty(string name) => _floats.ContainsKey(name) || name == "_Color" || name == "_BaseColor";
        public void SetFloat(string name, float value) { _floats[name] = value; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Bounds bounds { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
            var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
            return new Sprite { texture = texture, rect = rect, bounds = new Bounds(center, size) };
        }
    }

    public class Mesh : Object
    {
        private readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int vertexCount => vertices.Length;
        public bool isReadable => true;
        public Bounds bounds { get; private set; }
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); if (value < _subMeshes.Count) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in _subMeshes) all.AddRange(s); return all.ToArray(); }
            set { _subMeshes.Clear(); _subMeshes.Add(value); }
        }
        public void SetTriangles(int[] triangles, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _subMeshes[submesh] = triangles; }
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index; i++) start += _subMeshes[i].Length;
            return new SubMeshDescriptor { indexStart = start, indexCount = _subMeshes[index].Length };
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Normals are set to zero vectors, unlike Unity, which computes them from the triangles
        /// and vertices.
        /// </summary>
        public void RecalculateNormals() { normals = new Vector3[vertices.Length]; }
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        /// <summary>
        /// The getter returns the shared material itself, unlike Unity, which copies it for this
        /// renderer on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        /// <summary>World bounds: the mesh's (or a unit box) scaled and moved by the transform.</summary>
        public virtual Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                Bounds local = m != null && m.vertexCount > 0 ? m.bounds : new Bounds(Vector3.zero, Vector3.one);
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(transform.lossyScale, local.size));
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float aspect { get; set; } = 16f / 9f;
        public static Camera main { get; set; }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public struct ScriptableRenderContext { }
    public struct SubMeshDescriptor { public int indexStart; public int indexCount; }

    /// <summary>The pipeline's camera callbacks; a host that renders raises them around each camera.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static void RenderCamera(Camera camera)
        {
            beginCameraRendering?.Invoke(default, camera);
            endCameraRendering?.Invoke(default, camera);
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalLightData : Behaviour
    {
        public float lightDimmer { get; set; } = 1f;
        public float volumetricDimmer { get; set; } = 1f;
        public void SetColor(Color color) { Light l = GetComponent<Light>(); if (l != null) l.color = color; }
        /// <summary>
        /// The temperature is ignored in this stub, while HDRP's overload also sets the light's
        /// color temperature.
        /// </summary>
        public void SetColor(Color color, float temperature) { SetColor(color); }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Sprite sprite { get; set; }
    }
}
