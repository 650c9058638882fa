// Stand-in for the Unity engine's rendering, physics and asset types: values are stored, not drawn; camera and raycast are plain math.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        internal string[] properties = new string[0];
        private static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_EmissionColor" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Sprites/Default", new[] { "_Color" } },
            { "Particles/Standard Unlit", new[] { "_TintColor" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
        };
        private static readonly Dictionary<string, Shader> cache = new Dictionary<string, Shader>();

        /// <summary>
        /// Only the five names in the table are found, so any other name gives null in this stub,
        /// while Unity finds any shader that is included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (cache.TryGetValue(name, out s) && !s.destroyed) return s;
            string[] props;
            if (!known.TryGetValue(name, out props)) return null;
            s = new Shader { properties = props };
            s.name = name;
            cache[name] = s;
            return s;
        }
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : "Material"; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, Color> pair in source.colors) colors[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }
        protected override Object CloneObject() { return new Material(this); }

        public bool HasProperty(string property) { return shader != null && Array.IndexOf(shader.properties, property) >= 0; }
        public Color GetColor(string property) { Color c; return colors.TryGetValue(property, out c) ? c : (property == "_EmissionColor" ? Color.black : Color.white); }
        public void SetColor(string property, Color value) { if (HasProperty(property)) colors[property] = value; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// A new Mesh here starts with a unit box as bounds, eight vertices and one submesh, while
        /// a new Unity Mesh starts empty, with zero vertices.
        /// </summary>
        public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
        public int vertexCount = 8;
        public int subMeshCount = 1;
        public Mesh() { name = "Mesh"; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = new Material[0];
        [NonSerialized] private bool ownsInstances;
        [SerializeField] private bool m_Enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; ownsInstances = false; } }
        public Material sharedMaterial { get { return m_Materials.Length > 0 ? m_Materials[0] : null; } set { sharedMaterials = new[] { value }; } }

        /// <summary>Per-renderer copies, made on first use, so tinting them never touches the shared asset.</summary>
        public Material[] materials
        {
            get
            {
                if (!ownsInstances)
                {
                    for (int i = 0; i < m_Materials.Length; i++)
                        if (m_Materials[i] != null) { Material copy = new Material(m_Materials[i]); copy.name = m_Materials[i].name + " (Instance)"; m_Materials[i] = copy; }
                    ownsInstances = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; ownsInstances = true; }
        }
        public Material material { get { Material[] m = materials; return m.Length > 0 ? m[0] : null; } set { materials = new[] { value }; } }

        protected virtual Mesh BoundsMesh { get { MeshFilter f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }

        /// <summary>The mesh bounds carried into world space.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        protected override Mesh BoundsMesh { get { return sharedMesh; } }
        /// <summary>
        /// Only the bounds and the counts are copied, not skinned vertex positions as Unity bakes
        /// them.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null) throw new InvalidOperationException("No mesh to bake.");
            mesh.bounds = sharedMesh.bounds;
            mesh.vertexCount = sharedMesh.vertexCount;
            mesh.subMeshCount = sharedMesh.subMeshCount;
        }
    }

    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { public bool emitting = true; }
    public class LineRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// Does nothing in this stub, while Unity starts the system emitting.
        /// </summary>
        public void Play(bool withChildren) { }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys = new Keyframe[0];
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public int length { get { return keys.Length; } }
        /// <summary>
        /// Values are blended linearly between neighbouring keys, while Unity uses each key's
        /// tangents to shape the curve between them.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public enum TextureFormat { RGBA32, ARGB32, RGB24 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void SetPixels32(Color32[] colors) { pixels = new Color[colors.Length]; for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i]; }
        /// <summary>
        /// Empty in this stub, while Unity uploads the set pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// A new texture counts as created in this stub, while Unity's IsCreated stays false until
        /// the texture is created or first used.
        /// </summary>
        private bool created = true;
        public int depth;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public bool IsCreated() { return created; }
        public void Release() { created = false; }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector4 border;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        { return new Sprite { texture = texture, rect = rect, border = border }; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, new Vector4(0, 0, 0, 0)); }
    }

    public class Font : Object { }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }

    /// <summary>Draws nothing; its projection is plain perspective math from its transform, fieldOfView and aspect.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = Color.black;
        public RenderTexture targetTexture;

        public float aspect { get { return targetTexture != null && targetTexture.height > 0 ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height; } }
        private float TanHalf { get { return Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); } }

        /// <summary>
        /// The ray starts at the camera position, while Unity starts it on the near clip plane.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 viewport)
        {
            Vector3 local = new Vector3((viewport.x * 2f - 1f) * TanHalf * aspect, (viewport.y * 2f - 1f) * TanHalf, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }

        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3((local.x / (z * TanHalf * aspect) + 1f) * 0.5f, (local.y / (z * TanHalf) + 1f) * 0.5f, local.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public int cullingMask = -1;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool isTrigger;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        /// <summary>
        /// Every collider is hit-tested as the axis-aligned world box around its shape, so capsules
        /// and rotated boxes take more space than in Unity, which tests the real shape.
        /// </summary>
        internal virtual bool Hit(Ray ray, out float distance)
        {
            Bounds b = WorldBounds();
            return b.IntersectRay(ray, out distance);
        }
        internal virtual Bounds WorldBounds() { return BoxToWorld(Vector3.zero, Vector3.one); }

        /// <summary>The world bounds of a local box, its corners carried through the transform.</summary>
        protected Bounds BoxToWorld(Vector3 center, Vector3 size)
        {
            Bounds world = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return world;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        internal override Bounds WorldBounds() { return BoxToWorld(center, size); }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        internal override Bounds WorldBounds() { return BoxToWorld(Vector3.zero, new Vector3(radius * 2f, height, radius * 2f)); }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        internal override bool Hit(Ray ray, out float distance)
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            Vector3 oc = ray.origin - transform.TransformPoint(center);
            float b = Vector3.Dot(oc, ray.direction), c = Vector3.Dot(oc, oc) - r * r, disc = b * b - c;
            distance = 0f;
            if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f) t = -b + Mathf.Sqrt(disc);
            if (t < 0f) return false;
            distance = t;
            return true;
        }
    }

    public static class Physics
    {
        public static void SyncTransforms() { }

        /// <summary>The nearest enabled collider on an active object whose layer is in the mask.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hitInfo = new RaycastHit();
            float best = float.PositiveInfinity;
            foreach (Collider c in Resources.FindObjectsOfTypeAll<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                float d;
                if (c.Hit(ray, out d) && d <= maxDistance && d < best) { best = d; hitInfo = new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) }; }
            }
            return hitInfo.collider != null;
        }
    }
}
