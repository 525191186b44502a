// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => EngineHost.QueueDestroy(obj);
        public static void DestroyImmediate(Object obj) => EngineHost.DestroyNow(obj);
        /// <summary>
        /// An empty body in this stub, unlike Unity, which keeps the object alive when a new scene
        /// is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineHost.GameObjects.SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineHost.objects.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy)
                b.Wake();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            var all = Behaviours().ToList();
            var before = all.Select(b => b.isActiveAndEnabled).ToList();
            active = value;
            for (int i = 0; i < all.Count; i++)
            {
                if (!value)
                    EngineHost.StopCoroutines(all[i]);
                if (before[i] != all[i].isActiveAndEnabled)
                {
                    if (value)
                        all[i].Wake();
                    else
                        all[i].Message("OnDisable");
                }
            }
        }

        // Behaviours of this object and its children, depth first.
        internal IEnumerable<Behaviour> Behaviours() =>
            components.OfType<Behaviour>().Concat(transform.children.ToList().SelectMany(t => t.gameObject.Behaviours()));

        /// <summary>
        /// Matches the whole name only, unlike Unity, which also accepts a slash-separated path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            EngineHost.GameObjects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, started;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                bool before = isActiveAndEnabled;
                isEnabled = value;
                if (before && !isActiveAndEnabled)
                    Message("OnDisable");
                else if (!before && isActiveAndEnabled)
                    Wake();
            }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;

        // Awake on first activation, then OnEnable when enabled.
        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Message("Awake");
            }
            if (isActiveAndEnabled)
                Message("OnEnable");
        }
        internal void Message(string method, params object[] args) => EngineHost.SendMessage(this, method, args);
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
        public void StopAllCoroutines() => EngineHost.StopCoroutines(this);
        /// <summary>
        /// An empty body here, as the stub has no Invoke to cancel; in Unity it cancels pending
        /// Invoke calls on this behaviour.
        /// </summary>
        public void CancelInvoke() { }
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        /// <summary>
        /// Only the parent changes while localPosition, localRotation and localScale are kept, so
        /// the world position moves, unlike Unity's SetParent, which by default keeps the world
        /// position and adjusts the local values.
        /// </summary>
        public void SetParent(Transform p)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null)
                    localPosition = value;
                else
                {
                    var s = parent.lossyScale;
                    var p = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                    localPosition = new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
                }
            }
        }
    }

    public class YieldInstruction { }

    // A running coroutine: a stack of enumerators (nested IEnumerators run on top) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitFor;
        bool waiting;
        internal int frame;
        public bool isDone { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
        internal void Stop() => isDone = true;

        static bool Ready(object w) => w switch
        {
            AsyncOperation op => op.isDone,
            WWW www => www.isDone,
            Coroutine c => c.isDone,
            _ => true,
        };

        // Runs until the next yield that must wait (an exception ends it, logged as in the engine).
        internal void Step()
        {
            frame = EngineHost.inFrame ? Time.frameCount : -1;
            if (isDone || waiting && !Ready(waitFor))
                return;
            waiting = false;
            try
            {
                while (stack.Count > 0 && !isDone)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext())
                        stack.Pop();
                    else if (top.Current is IEnumerator nested)
                        stack.Push(nested);
                    else
                    {
                        waitFor = top.Current;
                        waiting = true;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            isDone = true;
        }
    }
}
