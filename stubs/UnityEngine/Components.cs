// Stand-in for the Unity engine (not Unity's code): cameras, lights, renderers, effects, audio and
// assets. Nothing is drawn or heard; these keep the state the game sets and reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using StandIn;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2 }

    public class Camera : Behaviour
    {
        float[] cullDistances = new float[32];

        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderTexture targetTexture { get; set; }
        public bool allowDynamicResolution { get; set; }
        public bool layerCullSpherical { get; set; }

        public float[] layerCullDistances
        {
            get => (float[])cullDistances.Clone();
            set => cullDistances = (float[])value.Clone();
        }

        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)
            .FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
    }

    public class RenderTexture : Object { }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; }
        public float shadowNormalBias { get; set; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { }
        public Material(string name) { this.name = name; }
        /// <summary>
        /// Always false here, and the constructor above drops its shader, whereas Unity's
        /// HasProperty is true when the material's shader declares the property.
        /// </summary>
        public bool HasProperty(int nameID) => false;
        public void EnableKeyword(string keyword) { }
    }

    public class Shader : Object
    {
        public static int PropertyToID(string name) => name.GetHashCode();
        /// <summary>
        /// Always null in this stub, whereas Unity returns the named shader when the project or
        /// build contains it.
        /// </summary>
        public static Shader Find(string name) => null;
    }

    public sealed class MaterialPropertyBlock
    {
        public void SetColor(int nameID, Color value) { }
    }

    public class Renderer : Component
    {
        Bounds ownBounds;

        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        /// <summary>
        /// Both property-block calls do nothing, so colors applied through a block are neither kept
        /// nor read back, unlike Unity, where SetPropertyBlock applies them and GetPropertyBlock
        /// returns them.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }

        // The world box of the mesh on this object, or one the scene sets.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh ?? (this as SkinnedMeshRenderer)?.sharedMesh;
                if (mesh == null)
                    return ownBounds;
                var world = new Bounds(transform.TransformPoint(mesh.bounds.min), Vector3.zero);
                Vector3 min = mesh.bounds.min, max = mesh.bounds.max;
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
                return world;
            }
            // The value set here is kept only for renderers without a mesh; with a MeshFilter or
            // skinned mesh the getter recomputes the box from the eight transformed corners and
            // ignores it, whereas in Unity a set bounds overrides the computed one.
            set => ownBounds = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Copies the shared mesh's rest vertices with no skinning, whereas Unity's BakeMesh writes
        /// the vertices of the current animated pose.
        /// </summary>
        public void BakeMesh(Mesh mesh) => mesh.vertices = sharedMesh.vertices;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] points = Array.Empty<Vector3>();

        public Vector3[] vertices
        {
            get => (Vector3[])points.Clone();
            set => points = (Vector3[])value.Clone();
        }

        public Bounds bounds
        {
            get
            {
                if (points.Length == 0)
                    return default;
                var b = new Bounds(points[0], Vector3.zero);
                foreach (Vector3 p in points)
                    b.Encapsulate(p);
                return b;
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
    }

    public static class DynamicGI
    {
        public static void SetEmissive(Renderer renderer, Color color) { }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemCullingMode { Automatic, Pause }

    public struct MinMaxCurve
    {
        public float constant;
        public static implicit operator MinMaxCurve(float value) => new MinMaxCurve { constant = value };
    }

    public struct MinMaxGradient
    {
        public Color color;
        public static implicit operator MinMaxGradient(Color value) => new MinMaxGradient { color = value };
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        internal bool playOnAwake = true, loop = true, emissionEnabled = true, shapeEnabled = true;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal ParticleSystemCullingMode cullingMode;
        internal MinMaxCurve startLifetime, startSpeed, startSize, gravityModifier;
        internal MinMaxGradient startColor;
        internal int maxParticles = 1000;

        public bool isPlaying { get; private set; }
        public int emittedCount { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        /// <summary>
        /// Starts this system only, whereas Unity's Play() also plays child systems by default.
        /// </summary>
        public void Play() => isPlaying = true;
        /// <summary>
        /// Both arguments are ignored, so children keep playing and nothing is cleared, unlike
        /// Unity.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
        /// <summary>
        /// Only adds to a counter and drops emitParams; no particle exists, and unlike Unity,
        /// maxParticles does not cap the count.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => emittedCount += count;

        // The modules are handles that write through to their system.
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }

    public class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public int resolution { get; set; } = 128;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
    }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component { }

    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    // Playing is a flag that Play and Stop keep; one-shots are counted.
    public class AudioSource : Behaviour
    {
        bool playing;

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public float time { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        /// <summary>
        /// Stays true until Stop or disabling, whatever the clip's length or loop setting, and time
        /// never advances; in Unity a non-looping clip stops playing once it ends.
        /// </summary>
        public bool isPlaying => playing && isActiveAndEnabled;
        public List<AudioClip> oneShots { get; } = new List<AudioClip>();
        float vol = 1f;

        public void Play()
        {
            if (isActiveAndEnabled)
                playing = true;
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// volumeScale is ignored here; the clip is only recorded in oneShots and written to the
        /// host log, whereas Unity plays it scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!isActiveAndEnabled)
                return;
            oneShots.Add(clip);
            Host.Write(Host.Sound(this, " plays ", clip));
        }

        internal override void OnEngineEnable()
        {
            if (playOnAwake && clip != null)
                Play();
        }

        internal override void OnEngineDisable() => playing = false;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color[] pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored; the pixels are always held as Color
        /// values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        internal Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Does nothing in this stub, whereas Unity's Apply uploads the pixels to the GPU and, with
        /// makeNoLongerReadable, frees the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object { }
    public sealed class Font : Object { }

    public static class ImageConversion
    {
        // An 8-bit RGBA PNG; rows go top first, so the texture's bottom-left origin is flipped.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var raw = new MemoryStream();
            for (int y = tex.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.GetPixel(x, y);
                    raw.Write(new[] { c.r, c.g, c.b, c.a });
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new MemoryStream();
            header.Write(BigEndian((uint)tex.width));
            header.Write(BigEndian((uint)tex.height));
            header.Write(new byte[] { 8, 6, 0, 0, 0 });
            Chunk(png, "IHDR", header.ToArray());
            var z = new MemoryStream();
            using (var zlib = new ZLibStream(z, CompressionLevel.Optimal, true))
                zlib.Write(raw.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            png.Write(BigEndian((uint)data.Length));
            png.Write(typeBytes);
            png.Write(data);
            png.Write(BigEndian(Crc(typeBytes.Concat(data))));
        }

        static uint Crc(IEnumerable<byte> bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
