// Stand-in for UnityEngine's player loop and Time: EngineLoop is the stand-in's own driver (not a Unity type) that the host calls once per frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's frame driver, called by the host. Each frame: time advances 1/60 s, then Update,
    /// LateUpdate and OnGUI go to live, enabled behaviours active in the hierarchy (creation order;
    /// behaviours added during a frame start next frame), then deferred destroys run and input edges clear.
    /// A message that throws is logged like Unity's player log and the loop goes on.
    /// </summary>
    public static class EngineLoop
    {
        private const int Awake_ = 0, Start_ = 1, Update_ = 2, LateUpdate_ = 3, OnGUI_ = 4, OnDestroy_ = 5;
        private static readonly string[] s_messageNames = { "Awake", "Start", "Update", "LateUpdate", "OnGUI", "OnDestroy" };
        private static readonly Dictionary<Type, MethodInfo[]> s_messages = new Dictionary<Type, MethodInfo[]>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        /// <summary>Runs one frame of the engine.</summary>
        public static void RunFrame()
        {
            Time.s_frameCount++;
            Input.BeginFrame();
            s_behaviours.RemoveAll(b => b._destroyed);
            MonoBehaviour[] snapshot = s_behaviours.ToArray();
            foreach (MonoBehaviour b in snapshot)
            {
                if (Runs(b) && !b._started)
                {
                    b._started = true;
                    Send(b, Start_);
                }
                if (Runs(b))
                {
                    Send(b, Update_);
                }
            }
            Pass(snapshot, LateUpdate_);
            GUI.BeginPass();
            Pass(snapshot, OnGUI_);
            GUI.EndPass();
            FlushDestroys();
            Input.EndFrame();
        }

        /// <summary>Forgets every object (they turn fake-null, without messages) and resets time, input and GUI.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_gameObjects)
            {
                go._destroyed = true;
                foreach (Component c in go._components)
                {
                    c._destroyed = true;
                }
            }
            s_gameObjects.Clear();
            s_behaviours.Clear();
            s_pendingDestroy.Clear();
            Time.s_frameCount = 0;
            Input.Clear();
            GUI.Clear();
        }

        private static bool Runs(MonoBehaviour b) => !b._destroyed && b._awoken && b.enabled && b._gameObject.activeInHierarchy;

        private static void Pass(MonoBehaviour[] snapshot, int message)
        {
            foreach (MonoBehaviour b in snapshot)
            {
                if (Runs(b))
                {
                    Send(b, message);
                }
            }
        }

        internal static void Awake(MonoBehaviour b)
        {
            if (!b._awoken && !b._destroyed)
            {
                b._awoken = true;
                Send(b, Awake_);
            }
        }

        /// <summary>Wakes every not-yet-awoken behaviour in the active part of the tree.</summary>
        internal static void AwakeTree(GameObject root)
        {
            var pending = new List<MonoBehaviour>();
            CollectAwake(root, pending);
            foreach (MonoBehaviour b in pending)
            {
                if (b._gameObject.activeInHierarchy)
                {
                    Awake(b);
                }
            }
        }

        private static void CollectAwake(GameObject go, List<MonoBehaviour> pending)
        {
            if (!go._activeSelf || go._destroyed)
            {
                return;
            }
            foreach (Component c in go._components)
            {
                if (c is MonoBehaviour mb && !mb._awoken)
                {
                    pending.Add(mb);
                }
            }
            foreach (Transform child in go.transform._children)
            {
                CollectAwake(child._gameObject, pending);
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (Object.IsAlive(obj) && !s_pendingDestroy.Exists(o => ReferenceEquals(o, obj)))
            {
                s_pendingDestroy.Add(obj);
            }
        }

        private static void FlushDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
            s_gameObjects.RemoveAll(go => go._destroyed);
        }

        /// <summary>
        /// A GameObject goes with all its children (OnDestroy on behaviours that woke) and leaves its
        /// parent; a component leaves its GameObject; a Transform cannot be destroyed on its own.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj) || obj is Transform)
            {
                return;
            }
            if (obj is GameObject root)
            {
                var tree = new List<GameObject>();
                CollectTree(root, tree);
                foreach (GameObject go in tree)
                {
                    foreach (Component c in go._components.ToArray())
                    {
                        if (c is MonoBehaviour mb && mb._awoken && !mb._destroyed)
                        {
                            Send(mb, OnDestroy_);
                        }
                    }
                }
                foreach (GameObject go in tree)
                {
                    go._destroyed = true;
                    foreach (Component c in go._components)
                    {
                        c._destroyed = true;
                    }
                }
                root.transform.Attach(null);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour mb && mb._awoken)
                {
                    Send(mb, OnDestroy_);
                }
                component._destroyed = true;
                component._gameObject?._components.Remove(component);
            }
            else
            {
                obj._destroyed = true;
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform._children)
            {
                CollectTree(child._gameObject, tree);
            }
        }

        private static void Send(MonoBehaviour b, int message)
        {
            MethodInfo method = MessagesOf(b.GetType())[message];
            if (method is null)
            {
                return;
            }
            try
            {
                method.Invoke(b, null);
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException t && t.InnerException is not null ? t.InnerException : e;
                Console.Out.WriteLine("[Error  : Unity Log] " + inner);
            }
        }

        /// <summary>Parameterless message methods of any visibility, the most derived first, cached per type.</summary>
        private static MethodInfo[] MessagesOf(Type type)
        {
            if (!s_messages.TryGetValue(type, out MethodInfo[] methods))
            {
                methods = new MethodInfo[s_messageNames.Length];
                for (int i = 0; i < methods.Length; i++)
                {
                    for (Type t = type; methods[i] is null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                    {
                        methods[i] = t.GetMethod(s_messageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                }
                s_messages[type] = methods;
            }
            return methods;
        }
    }

    /// <summary>Frame time: a fixed 1/60 s step per frame so that runs repeat exactly.</summary>
    public static class Time
    {
        private const float Step = 1f / 60f;
        internal static int s_frameCount;

        public static int frameCount => s_frameCount;
        public static float unscaledTime => (float)(s_frameCount / 60.0);
        public static float deltaTime => Step;
        public static float unscaledDeltaTime => Step;
    }
}
