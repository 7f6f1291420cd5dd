// The host's side of the engine stand-in: what the Unity player does around the game's scripts.
// play/ and tests/ use it; the game never sees it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static class Host
    {
        static readonly List<string> log = new List<string>();

        public static IReadOnlyList<string> Log => log;
        public static bool Echo { get; set; }
        public static string PlayerPrefsPath { get; set; } = "PlayerPrefs.json";
        public static float FrameTime { get; set; } = 1f / 60f;
        public static bool QuitRequested { get; internal set; }

        internal static void Write(object message)
        {
            string line = message?.ToString() ?? "Null";
            log.Add(line);
            if (Echo)
                Console.WriteLine(line.Replace("\n", "\\n"));
        }

        // A sound as play/'s `show` and the log name it: "sound <parent>/<object><separator><clip>".
        public static string Sound(AudioSource source, string separator, AudioClip clip)
        {
            Transform parent = source.transform.parent;
            return $"sound {(parent != null ? parent.name + "/" : "")}{source.name}{separator}{(clip != null ? clip.name : "<none>")}";
        }

        public static void RegisterScene(string name, Action build) => Engine.sceneBuilders[name] = build;

        // Runs the game's [RuntimeInitializeOnLoadMethod] methods, then loads the first scene.
        public static void Start(Assembly game, string firstScene)
        {
            MethodInfo[] initializers = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null).ToArray();
            // Only these two stages run, in this order, so a method marked for any other load type
            // is never invoked here, including AfterSceneLoad, the default of Unity's attribute;
            // Unity runs every stage, the later ones after the first scene loads.
            foreach (RuntimeInitializeLoadType stage in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.BeforeSceneLoad })
                foreach (MethodInfo m in initializers.Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType == stage))
                    m.Invoke(null, null);
            Engine.LoadSceneNow(firstScene);
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames && !QuitRequested; i++)
                Engine.Frame(FrameTime);
        }

        public static void Run(float seconds) => Step(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)));

        public static void Hold(KeyCode key) => Input.Set(key, true);
        public static void Release(KeyCode key) => Input.Set(key, false);

        // Everything back to a fresh player: no objects, no scenes, default settings, empty log.
        public static void Reset()
        {
            foreach (GameObject go in Engine.objects)
            {
                go.destroyed = true;
                foreach (Component c in go.components)
                    c.destroyed = true;
            }
            Engine.Reset();
            Time.Reset();
            Input.Reset();
            QualitySettings.Reset();
            Screen.Reset();
            PlayerPrefs.Reset();
            SceneManager.Reset();
            Physics.Reset();
            GraphicsSettings.defaultRenderPipeline = null;
            RenderPipelineManager.currentPipeline = null;
            ScalableBufferManager.ResizeBuffers(1f, 1f);
            SystemInfo.supportsDynamicResolution = true;
            UnityEngine.Random.InitState(0);
            log.Clear();
            QuitRequested = false;
            FrameTime = 1f / 60f;
        }
    }
}
