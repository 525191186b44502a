// Stand-in for the Unity engine: the stand-in's host entry. The host (example app, tests) drives the player loop here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();

        internal static bool inFrame;

        public static string PersistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "PersistentData");
        public static string StreamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        /// <summary>What the Android activity's getNetworkType answers.</summary>
        public static int NetworkType { get; set; }
        /// <summary>Live GameObjects in creation order.</summary>
        public static IEnumerable<GameObject> GameObjects => objects.ToArray();

        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        /// <summary>One frame: Start, Update, OnGUI, cameras' OnRenderImage, coroutines, Time, deferred Destroy.</summary>
        public static void RunFrame()
        {
            inFrame = true;
            var all = objects.ToArray().SelectMany(g => g.components.OfType<Behaviour>().ToArray()).ToArray();
            foreach (var b in all.Where(b => b.isActiveAndEnabled && !b.started))
            {
                b.started = true;
                b.Message("Start");
            }
            // OnGUI runs once per frame here, after Update; Unity calls OnGUI several times per
            // frame, once per GUI event such as Layout and Repaint, and also sends LateUpdate,
            // which this loop does not.
            foreach (var message in new[] { "Update", "OnGUI" })
                foreach (var b in all.Where(b => b.started))
                    if (b.isActiveAndEnabled)
                        b.Message(message);
            foreach (var g in objects.ToArray())
            {
                if (!g.GetComponents<Camera>().Any(c => c.isActiveAndEnabled))
                    continue;
                RenderTexture src = null, dest = null;
                foreach (var b in g.GetComponents<MonoBehaviour>())
                {
                    if (!b.isActiveAndEnabled || Find(b.GetType(), "OnRenderImage", 2) == null)
                        continue;
                    // Both textures are new and blank, and every effect on the camera gets the
                    // same pair, so no rendered image reaches OnRenderImage and its output is not
                    // shown; in Unity the source holds the camera's image and effects are chained.
                    src ??= new RenderTexture(Screen.width, Screen.height, 24);
                    dest ??= new RenderTexture(Screen.width, Screen.height, 24);
                    b.Message("OnRenderImage", src, dest);
                }
            }
            // Coroutines resume here after Update, OnGUI and image effects, whereas Unity resumes
            // yield-null coroutines after Update and before LateUpdate.
            foreach (var c in coroutines.ToArray())
            {
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy)
                    c.Stop();
                else if (c.frame != Time.frameCount)
                    c.Step();
            }
            coroutines.RemoveAll(c => c.isDone);
            Time.Advance();
            inFrame = false;
            // Destroy takes effect after the whole frame here; Unity destroys after the Update
            // loop and before rendering.
            while (pendingDestroy.Count > 0)
            {
                var o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                DestroyNow(o);
            }
        }

        /// <summary>Runs frames until done() is true or maxFrames ran; returns done().</summary>
        public static bool RunUntil(Func<bool> done, int maxFrames = 5000)
        {
            for (int i = 0; i < maxFrames && !done(); i++)
            {
                RunFrame();
                Thread.Sleep(2);
            }
            return done();
        }

        /// <summary>Destroys every object at once and resets coroutines, PlayerPrefs, Time, screen and the Android device.</summary>
        public static void Reset()
        {
            foreach (var g in objects.ToArray())
                DestroyNow(g);
            coroutines.Clear();
            pendingDestroy.Clear();
            PlayerPrefs.DeleteAll();
            Time.Reset();
            SetScreen(1920, 1080);
            RenderTexture.active = null;
            NetworkType = 0;
            AndroidJavaObject.ResetDevice();
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj)
                pendingDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj)
                return;
            if (obj is GameObject g)
            {
                var behaviours = g.Behaviours().ToList();
                foreach (var b in behaviours.Where(b => b.isActiveAndEnabled).ToList())
                    b.Message("OnDisable");
                foreach (var b in behaviours.Where(b => b.awoken))
                    b.Message("OnDestroy");
                g.transform.SetParent(null);
                Kill(g);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b.isActiveAndEnabled)
                        b.Message("OnDisable");
                    if (b.awoken)
                        b.Message("OnDestroy");
                }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else
                obj.destroyed = true;
        }

        static void Kill(GameObject g)
        {
            foreach (var t in g.transform.children.ToList())
                Kill(t.gameObject);
            g.destroyed = true;
            g.components.ForEach(c => c.destroyed = true);
            objects.Remove(g);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }

        internal static void StopCoroutines(Behaviour owner)
        {
            foreach (var c in coroutines.Where(c => ReferenceEquals(c.owner, owner)))
                c.Stop();
        }

        // Engine messages are methods of any access, found by name (also in base classes), cached per type.
        static MethodInfo Find(Type type, string name, int argCount)
        {
            if (messages.TryGetValue((type, name, argCount), out var m))
                return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argCount);
            return messages[(type, name, argCount)] = m;
        }

        internal static void SendMessage(Behaviour target, string name, object[] args)
        {
            try
            {
                Find(target.GetType(), name, args.Length)?.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }
}
