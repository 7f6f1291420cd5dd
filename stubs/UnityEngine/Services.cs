// Stand-in for the Unity engine (not Unity's code): time, input, log, preferences, screen and the
// engine settings. Values a real machine would report (screen modes, dynamic resolution support)
// are settable so the host can describe the machine it plays.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Frame and fixed-step clocks, key states, logging, preferences, screen, quality and system
    /// reports, held as static state that Reset puts back. BeginFrame advances the game clock by
    /// the capped, scaled delta. NextFixedStep then admits fixed steps until fixed time catches up:
    /// with 0.05 seconds of game time and a 0.02 step, it allows steps ending at 0.02 and 0.04 and
    /// refuses 0.06.
    /// </summary>
    public static class Time
    {
        static double timeValue, unscaledValue, fixedValue;
        static float deltaValue;
        static bool inFixedStep;

        public static float time => inFixedStep ? (float)fixedValue : (float)timeValue;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : deltaValue;
        public static float unscaledTime => (float)unscaledValue;
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime => (float)fixedValue;
        public static float fixedDeltaTime { get; set; }
        public static float timeScale { get; set; }
        public static float maximumDeltaTime { get; set; }
        public static int frameCount { get; private set; }
        internal static float realtimeSinceStartup => (float)unscaledValue;

        static Time() => Reset();

        internal static void Reset()
        {
            timeValue = unscaledValue = fixedValue = 0d;
            deltaValue = unscaledDeltaTime = 0f;
            inFixedStep = false;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            maximumDeltaTime = 0.3333333f;
            frameCount = 0;
        }

        internal static void BeginFrame(float unscaledDelta)
        {
            frameCount++;
            unscaledDeltaTime = unscaledDelta;
            unscaledValue += unscaledDelta;
            deltaValue = Math.Min(unscaledDelta, maximumDeltaTime) * timeScale;
            timeValue += deltaValue;
        }

        internal static bool NextFixedStep()
        {
            if (fixedValue + fixedDeltaTime > timeValue + 1e-6)
                return false;
            fixedValue += fixedDeltaTime;
            inFixedStep = true;
            return true;
        }

        internal static void EndFixedStep() => inFixedStep = false;
    }

    public enum KeyCode { None = 0, Return = 13, Space = 32, A = 97, C = 99, D = 100, Q = 113, R = 114, S = 115, W = 119, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276 }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static HashSet<KeyCode> nextDown = new HashSet<KeyCode>(), nextUp = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);

        // A change made between frames shows as an edge during the next frame only.
        internal static void Set(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key))
                nextDown.Add(key);
            else if (!pressed && held.Remove(key))
                nextUp.Add(key);
        }

        internal static void BeginFrame()
        {
            down = nextDown;
            up = nextUp;
            nextDown = new HashSet<KeyCode>();
            nextUp = new HashSet<KeyCode>();
        }

        internal static void Reset()
        {
            held.Clear();
            down.Clear();
            up.Clear();
            nextDown.Clear();
            nextUp.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Host.Write(message);
        public static void Log(object message, Object context) => Host.Write(message);
        public static void LogWarning(object message) => Host.Write("WARNING: " + message);
        public static void LogWarning(object message, Object context) => Host.Write("WARNING: " + message);
        public static void LogError(object message) => Host.Write("ERROR: " + message);
        public static void LogError(object message, Object context) => Host.Write("ERROR: " + message);
        public static void LogException(Exception exception) => Host.Write("EXCEPTION: " + exception);
    }

    public enum ThreadPriority { Low, BelowNormal, Normal, High }

    public static class Application
    {
        public static bool isPlaying => true;
        public static string unityVersion => "6000.7.0b2";
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        public static void Quit() => Host.QuitRequested = true;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0d : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, Windowed }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static Resolution currentResolution { get; private set; }
        public static FullScreenMode fullScreenMode { get; private set; }
        public static Resolution[] resolutions { get; set; }

        static Screen() => Reset();

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            // The new size shows at once. In Unity the switch happens only when the current frame
            // ends, so Screen.width still gives the old value until then.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
            currentResolution = new Resolution { width = width, height = height, refreshRateRatio = preferredRefreshRate };
        }

        internal static Resolution Mode(int w, int h, uint hz) =>
            new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = hz, denominator = 1 } };

        internal static void Reset()
        {
            resolutions = new[] { Mode(1280, 720, 60), Mode(1920, 1080, 60), Mode(1920, 1080, 144) };
            Resolution start = resolutions[1];
            SetResolution(start.width, start.height, FullScreenMode.FullScreenWindow, start.refreshRateRatio);
        }
    }

    public enum ShadowQuality { Disable, HardOnly, All }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; }
        public static float lodBias { get; set; }
        public static int maximumLODLevel { get; set; }
        public static int vSyncCount { get; set; }
        public static bool streamingMipmapsActive { get; set; }
        public static float streamingMipmapsMemoryBudget { get; set; }
        public static int streamingMipmapsRenderersPerFrame { get; set; }
        public static int streamingMipmapsMaxLevelReduction { get; set; }
        public static int streamingMipmapsMaxFileIORequests { get; set; }
        public static int particleRaycastBudget { get; set; }
        public static bool realtimeReflectionProbes { get; set; }
        public static bool softParticles { get; set; }
        public static bool softVegetation { get; set; }
        public static bool enableLODCrossFade { get; set; }
        public static float terrainPixelError { get; set; }
        public static float terrainDetailDensityScale { get; set; }
        public static float terrainDetailDistance { get; set; }
        public static float terrainTreeDistance { get; set; }

        static QualitySettings() => Reset();

        internal static void Reset()
        {
            shadows = ShadowQuality.All;
            lodBias = 1f;
            maximumLODLevel = 0;
            vSyncCount = 1;
            streamingMipmapsActive = false;
            streamingMipmapsMemoryBudget = 512f;
            streamingMipmapsRenderersPerFrame = 512;
            streamingMipmapsMaxLevelReduction = 2;
            streamingMipmapsMaxFileIORequests = 1024;
            particleRaycastBudget = 4096;
            realtimeReflectionProbes = true;
            softParticles = true;
            softVegetation = true;
            enableLODCrossFade = true;
            terrainPixelError = 1f;
            terrainDetailDensityScale = 1f;
            terrainDetailDistance = 80f;
            terrainTreeDistance = 5000f;
        }
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
        public static bool supportsDynamicResolution { get; set; } = true;
        /// <summary>
        /// This reports no graphics device, which Unity does only when it runs without graphics.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static int graphicsDeviceVendorID => 0;
    }

    // Kept in memory and written as JSON by Save, to the file the host names.
    public static class PlayerPrefs
    {
        static Dictionary<string, int> ints;

        static Dictionary<string, int> Values
        {
            get
            {
                if (ints == null)
                    ints = File.Exists(Host.PlayerPrefsPath)
                        ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(Host.PlayerPrefsPath))
                        : new Dictionary<string, int>();
                return ints;
            }
        }

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void Save() => File.WriteAllText(Host.PlayerPrefsPath, JsonSerializer.Serialize(Values));
        internal static void Reset() => ints = null;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find<T>(true).ToArray();

        // No project Resources folder ships with the scripts.
        public static T Load<T>(string path) where T : Object => null;

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Each call makes a new, empty object named after the file part of the path. Unity
            // returns its shared built-in asset with its real contents.
            var resource = (T)Activator.CreateInstance(typeof(T), true);
            resource.name = Path.GetFileNameWithoutExtension(path);
            return resource;
        }
    }

    public enum RuntimeInitializeLoadType { BeforeSceneLoad = 1, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type;
        public RequireComponent(Type requiredComponent) { m_Type = requiredComponent; }
    }

    public sealed class DisallowMultipleComponent : Attribute { }
    public sealed class ExecuteAlways : Attribute { }
    public sealed class SerializeField : Attribute { }
    public sealed class HideInInspector : Attribute { }
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : Attribute { public SpaceAttribute(float height) { } }

    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}
