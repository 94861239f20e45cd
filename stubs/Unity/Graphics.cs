// Stand-in for the Unity engine's rendering types (renderers, meshes, materials, shaders, textures,
// cameras, lights, projectors, particle systems, animators). Nothing is drawn: each keeps the state
// it was given so the host can show it; a mesh computes its real bounds and Texture2D decodes images.
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Shader : Object
    {
        /// <summary>
        /// Only these two shaders and these property names are known, so HasProperty gives false
        /// for names that Unity's Standard shader does have, such as _Glossiness or _BumpMap.
        /// </summary>
        static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
        };
        internal string[] properties = new string[0];

        /// <summary>The built-in pipeline's shaders; others are not in the build (null).</summary>
        public static Shader Find(string name) =>
            Known.TryGetValue(name, out var props) ? new Shader { name = name, properties = props } : null;
    }

    public class Material : Object
    {
        public Shader shader;
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string property) => shader != null && System.Array.IndexOf(shader.properties, property) >= 0;
        public void SetColor(string property, Color c) => values[property] = c;
        /// <summary>
        /// A property that was never set gives all-zero (transparent black) here, while Unity gives
        /// the shader's default value, which for the Standard shader's _Color is white.
        /// </summary>
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : default;
        public void SetTexture(string property, Texture t) => values[property] = t;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var v) ? v as Texture : null; set => values["_MainTex"] = value; }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Texture
    {
        internal Color[] pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored here: every texture keeps one Color per
        /// pixel, and all of them stay zero until set.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Apply does nothing here because SetPixel has already changed the stored pixels, while
        /// Unity needs Apply to upload them to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Decodes a PNG or JPG and takes its size and pixels.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            width = img.Width;
            height = img.Height;
            pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                var d = img.Data;
                // Unity's rows run bottom-up, image files top-down.
                int row = height - 1 - i / width, col = i % width, k = (row * width + col) * 4;
                pixels[i] = new Color(d[k] / 255f, d[k + 1] / 255f, d[k + 2] / 255f, d[k + 3] / 255f);
            }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public bool created;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Create and Release only set the flag, and the constructor ignores the depth argument,
        /// while Unity allocates and frees the texture on the GPU.
        /// </summary>
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public class Mesh : Object
    {
        internal readonly List<Vector3> verts = new List<Vector3>();
        internal readonly List<Vector3> normals = new List<Vector3>();
        internal readonly List<Vector2> uvs = new List<Vector2>();
        internal List<int>[] submeshes = { new List<int>() };
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        public Vector3[] vertices => verts.ToArray();
        public void SetVertices(List<Vector3> v) { verts.Clear(); verts.AddRange(v); RecalculateBounds(); }
        public void SetNormals(List<Vector3> n) { normals.Clear(); normals.AddRange(n); }
        /// <summary>
        /// The channel is ignored here, so every channel writes to the one UV list, while Unity
        /// keeps a separate list for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uv) { uvs.Clear(); uvs.AddRange(uv); }

        public int subMeshCount
        {
            get => submeshes.Length;
            set { var s = new List<int>[value]; for (int i = 0; i < value; i++) s[i] = i < submeshes.Length ? submeshes[i] : new List<int>(); submeshes = s; }
        }

        /// <summary>
        /// No index is checked against the vertex count and the bounds stay as they were, while
        /// Unity's SetTriangles checks the indices and by default recalculates the bounds.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => submeshes[submesh] = new List<int>(triangles);

        public void RecalculateBounds()
        {
            if (verts.Count == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Each vertex takes the normalised sum of the face normals around it.</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Count];
            foreach (var tris in submeshes)
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    Vector3 n = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                    sum[tris[i]] += n; sum[tris[i + 1]] += n; sum[tris[i + 2]] += n;
                }
            normals.Clear();
            foreach (var n in sum) normals.Add(n.normalized);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        Material[] _materials = new Material[0];
        bool _instanced;

        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }

        /// <summary>The first use makes this renderer's own copies of its materials.</summary>
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _instanced = true;
                    for (int i = 0; i < _materials.Length; i++) if (_materials[i] != null) _materials[i] = new Material(_materials[i]);
                }
                return (Material[])_materials.Clone();
            }
        }

        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set { _materials = new[] { value }; _instanced = true; }
        }

        internal override void OnCloned() => _instanced = false;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
    }

    public class ParticleSystemRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera tagged MainCamera in the scene.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>()) if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows = LightShadows.None;
    }

    public class Projector : Behaviour { }

    public enum HumanBodyBones { Hips, Spine, Chest, Neck, Head }

    public class Animator : Behaviour
    {
        /// <summary>Only a humanoid rig maps its bones; the stand-in's avatars have none.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }

    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient { color = c };
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        internal MinMaxGradient startColor;
        internal MinMaxCurve startSize, startSpeed, startLifetime, gravityModifier, rateOverTime;
        internal bool loop = true, playOnAwake = true;
        internal Burst[] bursts = new Burst[0];
        internal ParticleSystemShapeType shapeType;
        internal float radius = 1f;
        public bool isPlaying { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        /// <summary>
        /// Play only sets the flag here and no particle is emitted or simulated, unlike Unity.
        /// </summary>
        public void Play() => isPlaying = true;

        internal override void OnAdded() => gameObject.AddComponent<ParticleSystemRenderer>();

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => ps.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.radius; set => ps.radius = value; }
        }
    }
}
