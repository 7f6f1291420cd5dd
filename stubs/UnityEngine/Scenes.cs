// Stand-in for the Unity engine (not Unity's code): scenes. One scene is loaded at a time; objects
// kept with DontDestroyOnLoad live in a scene of their own.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Keeps the list of loaded scenes, the active one and a separate scene for objects kept across
    /// loads. Scene values compare by the record they wrap. Only loading by name is offered, and
    /// sceneLoaded always reports Single, where Unity can also load additively or by build index.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneRecord
    {
        static int nextHandle;
        internal static readonly List<SceneRecord> loadedScenes = new List<SceneRecord>();
        internal static SceneRecord Active;
        internal static SceneRecord DontDestroyOnLoad = new SceneRecord("DontDestroyOnLoad") { loaded = true };
        internal readonly string name;
        internal readonly int handle = ++nextHandle;
        internal bool loaded;

        SceneRecord(string name) { this.name = name; }

        internal static SceneRecord Load(string name)
        {
            Active = new SceneRecord(name) { loaded = true };
            loadedScenes.Add(Active);
            return Active;
        }

        internal static void Unload(SceneRecord scene)
        {
            scene.loaded = false;
            loadedScenes.Remove(scene);
        }

        internal static void Reset()
        {
            loadedScenes.Clear();
            Active = null;
            DontDestroyOnLoad = new SceneRecord("DontDestroyOnLoad") { loaded = true };
        }
    }

    public struct Scene
    {
        readonly SceneRecord record;
        internal Scene(SceneRecord record) { this.record = record; }

        public string name => record?.name;
        public bool isLoaded => record != null && record.loaded;
        public bool IsValid() => record != null;

        public GameObject[] GetRootGameObjects()
        {
            SceneRecord scene = record;
            return Engine.objects.Where(g => g.transform.parent == null && g.sceneRecord == scene).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.record == b.record;
        public static bool operator !=(Scene a, Scene b) => a.record != b.record;
        public override bool Equals(object obj) => obj is Scene s && s.record == record;
        public override int GetHashCode() => record?.handle ?? 0;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => SceneRecord.loadedScenes.Count;
        public static Scene GetSceneAt(int index) => new Scene(SceneRecord.loadedScenes[index]);
        public static Scene GetActiveScene() => new Scene(SceneRecord.Active);

        // Takes effect at the end of the current frame, as in the player.
        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;

        internal static void RaiseSceneLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        internal static void Reset() => sceneLoaded = null;
    }
}
