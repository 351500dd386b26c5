// Stand-in for the Unity engine (not Unity itself): game objects, components, transforms and the
// MonoBehaviour lifecycle (Awake, OnEnable, Start, Update, OnDisable, OnDestroy) with coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;
        /// <summary>A prefab asset: its behaviours never run; Instantiate makes live copies.</summary>
        internal bool isAsset;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            All.Add(this);
            var t = new Transform();
            if (componentTypes.Contains(typeof(RectTransform))) t = new RectTransform();
            Attach(t);
            foreach (Type type in componentTypes)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        /// <summary>Makes a prefab asset (for the start program's registrations).</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name) { isAsset = true };
            return go;
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool IsAsset => isAsset || (transform.parent != null && transform.parent.gameObject.IsAsset);

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform rt0) return rt0;
                var rt = new RectTransform();
                rt.TakeOver(transform);
                rt.gameObject = this;
                components[0] = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.OnAdded();
            if (c is MonoBehaviour mb && !IsAsset && activeInHierarchy)
                mb.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.FindAllInChildren<T>(includeInactive);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive && !IsAsset) PropagateActivation(isActive);
        }

        internal void PropagateActivation(bool active)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    if (active) mb.Activate(); else mb.Deactivate();
                }
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelfValue) child.gameObject.PropagateActivation(active);
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.Kill();
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.Kill();
                c.destroyed = true;
            }
            transform.SetParent(null);
            destroyed = true;
        }

        internal static readonly List<GameObject> All = new List<GameObject>();

        /// <summary>The first active scene object of that name.</summary>
        public static GameObject Find(string name)
        {
            All.RemoveAll(g => g.destroyed);
            // Only an exact name matches here. Unity's GameObject.Find also accepts a path with
            // '/' separators (such as "Parent/Child") and walks the hierarchy.
            return All.FirstOrDefault(g => g.name == name && g.activeInHierarchy && !g.IsAsset);
        }

        /// <summary>Deep copy of this object and its children under <paramref name="parent"/>, as Instantiate makes it.</summary>
        internal GameObject CloneInto(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(map);
            foreach (var pair in map)
                if (pair.Value is Component comp) comp.RemapReferences(map);
            copy.name = name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) copy.PropagateActivation(true);
            return copy;
        }

        GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { activeSelfValue = activeSelfValue };
            copy.components.Clear();
            map[this] = copy;
            foreach (Component c in components)
            {
                Component cc = c.CloneComponent();
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        /// <summary>
        /// Each component keeps its own tag field in this stub. In Unity, Component.tag reads and
        /// writes the tag of its game object, so every component on one object shares it.
        /// </summary>
        public string tag = "Untagged";

        internal virtual void OnAdded() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>A copy of the component as Instantiate makes it: a fresh instance with the serialised fields.</summary>
        internal virtual Component CloneComponent()
        {
            var copy = (Component)Activator.CreateInstance(GetType(), true);
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name.Contains("k__BackingField") || f.IsInitOnly) continue;
                    bool serialised = f.IsPublic || f.GetCustomAttribute<SerializeField>() != null || t.Namespace == "UnityEngine" || t.Namespace?.StartsWith("UnityEngine.") == true || t.Namespace == "TMPro";
                    Type ft = f.FieldType;
                    // Only value types, strings and engine object references are copied, so list,
                    // array and serialisable-class fields keep the fresh instance's defaults.
                    // Unity's Instantiate copies those serialised fields as well.
                    bool copyable = ft.IsValueType || ft == typeof(string) || typeof(Object).IsAssignableFrom(ft);
                    if (serialised && copyable) f.SetValue(copy, f.GetValue(this));
                }
            return copy;
        }

        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object o && map.TryGetValue(o, out Object mapped))
                        f.SetValue(this, mapped);
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy && !gameObject.IsAsset)
                {
                    if (value) mb.Activate(); else mb.Deactivate();
                }
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        internal void TakeOver(Transform old)
        {
            parentTransform = old.parentTransform;
            children.AddRange(old.children);
            foreach (Transform c in children) c.parentTransform = this;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            localPosition = old.localPosition;
            localScale = old.localScale;
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        /// <summary>
        /// The stub has no rotation, so points are only scaled and offset. Unity's TransformPoint
        /// also applies the rotations of the transform and its parents.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, d = p - position;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only the world position is kept when the parent changes; localScale stays as it was.
            // Unity with worldPositionStays also adjusts local rotation and scale to keep the
            // world pose.
            if (worldPositionStays) position = world;
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive && !gameObject.IsAsset) gameObject.PropagateActivation(isActive);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal T FindInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            T own = gameObject.GetComponent<T>();
            if (own != null) return own;
            foreach (Transform c in children)
            {
                T found = c.FindInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        internal T[] FindAllInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            list.AddRange(gameObject.components.OfType<T>());
            foreach (Transform c in children) c.Collect(list, includeInactive);
        }

        internal override Component CloneComponent()
        {
            var copy = (Transform)Activator.CreateInstance(GetType(), true);
            copy.localPosition = localPosition;
            copy.localScale = localScale;
            if (this is RectTransform rt) ((RectTransform)copy).CopyRect(rt);
            return copy;
        }
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
        internal object waitingFor;
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledCalled, killed;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void Activate()
        {
            if (killed) return;
            if (!awoken)
            {
                awoken = true;
                Engine.Register(this);
                Engine.Call(this, "Awake");
            }
            if (enabled && !enabledCalled && gameObject.activeInHierarchy)
            {
                enabledCalled = true;
                Engine.Call(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!enabledCalled) return;
            enabledCalled = false;
            // Coroutines stop on any deactivation here, including enabled = false on the behaviour
            // alone. In Unity, disabling a behaviour leaves its coroutines running; only
            // deactivating the game object or destroying the behaviour stops them.
            StopAllCoroutines();
            Engine.Call(this, "OnDisable");
        }

        internal void Kill()
        {
            if (killed) return;
            Deactivate();
            if (awoken) Engine.Call(this, "OnDestroy");
            killed = true;
            StopAllCoroutines();
            Engine.Unregister(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even when the object is inactive or the behaviour was destroyed.
            // Unity refuses to start a coroutine on an inactive game object and logs an error
            // instead.
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            coroutines.Add(co);
            Engine.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            coroutines.Remove(co);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray()) StopCoroutine(co);
        }
    }

    /// <summary>The stand-in's player loop: runs Start, Update, LateUpdate and coroutines frame by frame.</summary>
    public static class Engine
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        public static int FrameCount { get; private set; }

        internal static void Register(MonoBehaviour mb) => behaviours.Add(mb);
        internal static void Unregister(MonoBehaviour mb) => behaviours.Remove(mb);

        /// <summary>Forgets every object (a fresh scene, for the next launch or test).</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.transform.parent == null) go.DestroyNow();
            GameObject.All.Clear();
            behaviours.Clear();
            FrameCount = 0;
            Time.Reset();
        }

        internal static object Call(MonoBehaviour mb, string name)
        {
            Type type = mb.GetType();
            if (!methods.TryGetValue((type, name), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            if (m == null) return null;
            object result = m.Invoke(mb, null);
            if (result is IEnumerator routine) mb.StartCoroutine(routine);
            return result;
        }

        /// <summary>Real milliseconds a frame lasts at least (0: frames run as fast as they can).</summary>
        public static int FrameDelayMs;
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static long lastFrameMs;

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            long wait = lastFrameMs + FrameDelayMs - clock.ElapsedMilliseconds;
            if (wait > 0) System.Threading.Thread.Sleep((int)wait);
            lastFrameMs = clock.ElapsedMilliseconds;
            Time.Advance();
            FrameCount++;
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.killed && !mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
            foreach (string phase in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour mb in behaviours.ToArray())
                    if (!mb.killed && mb.started && mb.isActiveAndEnabled) Call(mb, phase);
            // Here coroutines resume after both Update and LateUpdate. Unity resumes a coroutine
            // that yielded null after Update but before LateUpdate.
            foreach (MonoBehaviour mb in behaviours.ToArray())
                foreach (Coroutine co in mb.coroutines.ToArray())
                    if (!co.done && Ready(co)) Step(co);
            Input.EndFrame();
        }

        static bool Ready(Coroutine co)
        {
            switch (co.waitingFor)
            {
                case float until: return Time.time >= until;
                case Coroutine inner: return inner.done;
                default: return true;
            }
        }

        internal static void Step(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                if (!top.MoveNext())
                {
                    co.stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                // Both waits count on Time.time, which moves 1/30 s per frame: WaitForSeconds(0.5)
                // yielded at time 1.0 resumes once time reaches 1.5, 15 frames later. Unity's
                // WaitForSecondsRealtime counts unscaled real time instead.
                co.waitingFor = y is WaitForSeconds w ? Time.time + w.seconds
                    : y is WaitForSecondsRealtime wr ? Time.time + wr.seconds
                    : y;
                return;
            }
            co.done = true;
            co.owner.coroutines.Remove(co);
        }
    }

    public static class Time
    {
        /// <summary>Seconds a frame takes on the stand-in clock.</summary>
        public const float FrameSeconds = 1f / 30f;
        public static float time { get; private set; }
        public static int frameCount => Engine.FrameCount;
        /// <summary>
        /// The frame time is always fixed at 1/30 s, even when FrameDelayMs or slow frames make
        /// real frames longer. Unity measures deltaTime from the real duration of each frame.
        /// </summary>
        public static float deltaTime => FrameSeconds;
        internal static void Advance() => time += FrameSeconds;
        internal static void Reset() => time = 0;
    }
}
