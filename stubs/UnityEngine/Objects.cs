// Stand-in for the Unity engine (not Unity's code): the object model. Objects, GameObjects and their
// components, with Unity's null semantics for destroyed objects and its lifecycle messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

#pragma warning disable CS0660, CS0661
    public class Object
    {
        static int nextId;
        internal readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        /// <summary>
        /// ToString here gives only the name, unlike Unity, which appends the object's type in
        /// parentheses after the name.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
                Engine.pendingDestroy.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                go.transform.root.gameObject.sceneRecord = SceneRecord.DontDestroyOnLoad;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Engine.CloneTree(source, map);
            copy.transform.SetParent(parent, worldPositionStays);
            foreach (Object o in map.Values)
                if (o is Component c)
                    Engine.RemapReferences(c, map);
            if (copy.activeInHierarchy)
                Engine.Activate(copy);
            return (T)map[original];
        }

        public static T FindAnyObjectByType<T>() where T : Object => Engine.Find<T>(false).FirstOrDefault();
        /// <summary>
        /// The sortMode argument is ignored here, so InstanceID gives the same order as None,
        /// unlike Unity, which sorts the results by instance ID when InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object =>
            Engine.Find<T>(inactive == FindObjectsInactive.Include).ToArray();
        /// <summary>
        /// The sortMode argument is ignored here as well, unlike Unity, where InstanceID orders the
        /// results by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            Engine.Find<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find<T>(includeInactive).ToArray();
    }
#pragma warning restore CS0660, CS0661

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only builds the instance through its constructor, including a non-public one,
        /// and sends it no lifecycle messages, unlike Unity, which calls Awake and OnEnable on a
        /// newly created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneRecord sceneRecord;
        bool active = true;

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneRecord = SceneRecord.Active;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Engine.NewComponent(this, transformType);
            Engine.objects.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t))
                    AddComponent(t);
        }

        // A bare object for Instantiate, which copies the components itself.
        internal GameObject(GameObject source)
        {
            name = source.name;
            active = source.active;
            layer = source.layer;
            tag = source.tag;
            sceneRecord = SceneRecord.Active;
            Engine.objects.Add(this);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneRecord);

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy)
            {
                if (value)
                    Engine.Activate(this);
                else
                    Engine.Deactivate(this);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(require.m_Type) == null)
                    AddComponent(require.m_Type);
            Component c = Engine.NewComponent(this, type);
            if (activeInHierarchy && !Engine.building)
                Engine.Awaken(c);
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => !((Component)(object)c).destroyed);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            Engine.Tree(this, includeInactive).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Engine.Tree(this, includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null && t.gameObject.activeInHierarchy)
                    return c;
            }
            return default;
        }

        public static GameObject Find(string name) =>
            Engine.objects.FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                if (awoken && gameObject.activeInHierarchy)
                {
                    if (value)
                        Engine.Enable(this);
                    else
                        Engine.Disable(this);
                }
            }
        }

        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;

        // Engine-side reactions of built-in components to being enabled and disabled.
        internal virtual void OnEngineEnable() { }
        internal virtual void OnEngineDisable() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Engine.coroutines)
                if (c.owner == this)
                    c.done = true;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal bool done;
        internal int steppedFrame;
        internal object waitingFor;
        internal Coroutine parent;
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float seconds;
        float waitUntil = -1f;
        public WaitForSecondsRealtime(float time) { seconds = time; }

        // Arms itself on first use and disarms when done, so one instance can be yielded again.
        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f)
                    waitUntil = Time.realtimeSinceStartup + seconds;
                bool wait = Time.realtimeSinceStartup < waitUntil;
                if (!wait)
                    waitUntil = -1f;
                return wait;
            }
        }
    }
}
