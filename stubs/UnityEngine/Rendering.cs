// Stand-in for UnityEngine rendering, physics and particles (Unity engine): meshes, materials, shaders,
// textures, sprites, renderers, colliders, rigidbodies, particle systems. They keep the values they are
// given; nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        // The built-in shaders this stand-in knows by name.
        static readonly string[] builtIn = { "Sprites/Default", "Hidden/Internal-Colored", "Standard", "UI/Default", "Unlit/Color", "Unlit/Texture" };
        static readonly Dictionary<string, Shader> loaded = new();
        Shader() { }
        /// <summary>
        /// Only the six names above are found; every other name gives null. Unity also finds
        /// shaders that are in the project and included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!builtIn.Contains(name)) return null;
            if (!loaded.TryGetValue(name, out var shader) || shader == null) loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        /// <summary>
        /// The queue is fixed at 2000 whatever the shader. Unity reports the shader's own queue
        /// until a value is set.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        T Get<T>(string key) => properties.TryGetValue(key, out var v) && v is T t ? t : default;
        public void SetInt(string key, int value) => properties[key] = value;
        public void SetColor(string key, Color value) => properties[key] = value;
        public void SetTexture(string key, Texture value) => properties[key] = value;
        public Texture GetTexture(string key) => Get<Texture>(key);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => white != null ? white : white = new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size) };
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>();
        int[] triangleArray = Array.Empty<int>();
        public Mesh() { }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])triangleArray.Clone(); set => triangleArray = (int[])value.Clone(); }
        public Color[] colors { get; set; } = Array.Empty<Color>();
        /// <summary>
        /// The vertex count is never checked against indexFormat. Unity refuses more than 65535
        /// vertices while the format is UInt16.
        /// </summary>
        public void SetVertices(List<Vector3> inVertices) => vertexArray = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        /// <summary>
        /// The submesh argument is ignored, and indices are not checked against the vertex array.
        /// Unity fills that submesh, recalculates bounds by default, and rejects indices past the
        /// last vertex.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangleArray = inTriangles.ToArray();
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (var v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Renderer : Component
    {
        Material[] materials = Array.Empty<Material>();
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = value == null ? Array.Empty<Material>() : new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    }
    public class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        // World bounds of the shape.
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        protected Bounds Box(Vector3 center, Vector3 size)
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
        protected float Scale { get { var s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
    }
    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * (2f * radius * Scale));
    }
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public Vector3 center { get; set; }
        public override Bounds bounds
        {
            get
            {
                var size = Vector3.one * (2f * radius);
                size[direction] = Mathf.Max(height, 2f * radius);
                return Box(center, size);
            }
        }
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh == null ? base.bounds : Box(sharedMesh.bounds.center, sharedMesh.bounds.size);
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        // The first enabled camera tagged "MainCamera".
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        // A plain perspective projection onto the screen; z is the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = Screen.height, w = Screen.width, f = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * (p.z == 0f ? 1e-6f : p.z);
            return new Vector3(w * 0.5f + p.x / (f * w / h) * w * 0.5f, h * 0.5f + p.y / f * h * 0.5f, p.z);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
    }

    public enum ForceMode { Force, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        /// <summary>
        /// The change reaches velocity at once, even on a kinematic body. Unity gathers forces for
        /// the next physics step and ignores them on kinematic bodies.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += mode switch
        {
            ForceMode.VelocityChange => force,
            ForceMode.Impulse => force / mass,
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            _ => force * (Time.fixedDeltaTime / mass),
        };
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new(Color.white, 0f), new(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new(1f, 0f), new(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Module state lives here; the module structs write through to it.
        internal bool playOnAwake = true, loop = true, startSize3D, emissionOn = true, shapeOn = true, colorOn, rotationOn;
        internal float duration = 5f, startSizeX = 1f, startSizeY = 1f;
        internal int maxParticles = 1000;
        internal MinMaxCurve startLifetime = 5f, gravityModifier = 0f, rotationZ = 0f;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal MinMaxGradient colorGradient = Color.white;
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        public RotationOverLifetimeModule rotationOverLifetime => new(this);

        public void Play() => Play(true);
        /// <summary>
        /// This only raises the flag. Nothing is emitted over time, so particleCount grows only
        /// through Emit, while Unity keeps emitting as the system plays.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => isPlaying || particleCount > 0;
        public void Emit(int count) => particleCount = Math.Min(maxParticles, particleCount + Math.Max(0, count));
        /// <summary>
        /// The emit parameters are dropped and only the count is used. Unity applies them to the
        /// new particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);

        public struct EmitParams
        {
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            /// <summary>
            /// Only the curve's constant is kept, so a min/max range comes back as a single value.
            /// Unity keeps the whole curve.
            /// </summary>
            public MinMaxCurve startSizeX { get => s.startSizeX; set => s.startSizeX = value.constant; }
            public MinMaxCurve startSizeY { get => s.startSizeY; set => s.startSizeY = value.constant; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeOn; set => s.shapeOn = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorOn; set => s.colorOn = value; }
            public MinMaxGradient color { get => s.colorGradient; set => s.colorGradient = value; }
        }
        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.rotationOn; set => s.rotationOn = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }
        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
}
