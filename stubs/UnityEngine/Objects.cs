// Stand-in for UnityEngine's object model: Object (fake-null, instance IDs, Instantiate, Destroy), GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    /// <summary>Base of every engine object: a destroyed one compares equal to null and converts to false, as in Unity.</summary>
    public class Object
    {
        private static int s_nextId;
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal int _instanceId = ++s_nextId;
        internal string _name = "";
        internal bool _destroyed;

        /// <summary>A component's name is its GameObject's name, as in Unity.</summary>
        public string name
        {
            get => this is Component c ? c._gameObject?._name : _name;
            set
            {
                if (this is Component c)
                {
                    if (c._gameObject is not null)
                    {
                        c._gameObject._name = value;
                    }
                }
                else
                {
                    _name = value;
                }
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        internal static bool IsAlive(Object o) => o is not null && !o._destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !IsAlive(x);
            bool yNull = !IsAlive(y);
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !IsAlive(this);

        public override int GetHashCode() => _instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Deferred to the end of the frame; the object stays usable until then.</summary>
        public static void Destroy(Object obj) => EngineLoop.QueueDestroy(obj);

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the target alive when a new scene
        /// is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.s_gameObjects)
            {
                if (!IsAlive(go) || !go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T g)
                {
                    found.Add(g);
                }
                foreach (Component c in go._components)
                {
                    if (c is T t && IsAlive(c))
                    {
                        found.Add(t);
                    }
                }
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found.Sort((a, b) => a._instanceId.CompareTo(b._instanceId));
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = SourceObject(original);
            return source is null ? CloneLoose(original) : Clone(original, source, null, source.transform.position, source.transform.rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = SourceObject(original);
            return source is null ? CloneLoose(original) : Clone(original, source, null, position, rotation);
        }

        /// <summary>With worldPositionStays false the clone keeps the original's local pose under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = SourceObject(original);
            if (source is null)
            {
                return CloneLoose(original);
            }
            if (worldPositionStays || parent is null)
            {
                return Clone(original, source, parent, source.transform.position, source.transform.rotation);
            }
            return Clone(original, source, parent, null, null);
        }

        private static GameObject SourceObject(Object original)
        {
            if (!IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            return original as GameObject ?? (original as Component)?._gameObject;
        }

        /// <summary>Assets (materials, textures...) are copied field by field under a new id.</summary>
        private static T CloneLoose<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy._instanceId = ++s_nextId;
            copy._name = original._name + "(Clone)";
            if (copy is Texture texture)
            {
                texture._pixels = (Color[])texture._pixels.Clone();
            }
            return copy;
        }

        /// <summary>
        /// Clones the whole hierarchy, remaps references into it, places the root, then runs Awake if the
        /// clone is active in the hierarchy (never under an inactive parent, like the game's prefab roots).
        /// </summary>
        private static T Clone<T>(T original, GameObject source, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            root._name = source._name + "(Clone)";
            foreach (Object made in map.Values)
            {
                if (made is Component c && !(c is Transform))
                {
                    RemapFields(c, map);
                }
            }
            Transform t = root.transform;
            if (parent is not null)
            {
                t.Attach(parent);
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            if (root.activeInHierarchy)
            {
                EngineLoop.AwakeTree(root);
            }
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.transform.GetType(), source._name)
            {
                layer = source.layer,
                hideFlags = source.hideFlags,
                _activeSelf = source._activeSelf,
            };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.CopyLocal(source.transform);
            foreach (Component c in source._components)
            {
                if (c is Transform || !IsAlive(c))
                {
                    continue;
                }
                var copy = (Component)c.MemberwiseClone();
                copy._instanceId = ++s_nextId;
                copy._gameObject = go;
                if (copy is MonoBehaviour mb)
                {
                    mb._awoken = false;
                    mb._started = false;
                    EngineLoop.s_behaviours.Add(mb);
                }
                go._components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform._children)
            {
                if (IsAlive(child))
                {
                    CloneTree(child._gameObject, map).transform.Attach(go.transform);
                }
            }
            return go;
        }

        /// <summary>
        /// Points copied references at the clone's own counterparts, gives each clone its own arrays and
        /// lists, and a fresh (empty) UnityEvent, since Unity does not copy runtime listeners.
        /// </summary>
        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(c.GetType()))
            {
                object value = f.GetValue(c);
                Type ft = f.FieldType;
                if (value is null)
                {
                    continue;
                }
                if (value is Object o)
                {
                    if (map.TryGetValue(o, out Object mapped))
                    {
                        f.SetValue(c, mapped);
                    }
                }
                else if (value is UnityEvent)
                {
                    f.SetValue(c, Activator.CreateInstance(value.GetType()));
                }
                else if (value is Array array)
                {
                    var copy = (Array)array.Clone();
                    RemapList(copy, map);
                    f.SetValue(c, copy);
                }
                else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(ft, value);
                    RemapList(copy, map);
                    f.SetValue(c, copy);
                }
            }
        }

        private static void RemapList(IList items, Dictionary<Object, Object> map)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is Object o && map.TryGetValue(o, out Object mapped))
                {
                    items[i] = mapped;
                }
            }
        }

        /// <summary>Instance fields of the component's own types (engine bookkeeping excluded), cached per type.</summary>
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (!s_fields.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != typeof(Component) && t != null; t = t.BaseType)
                {
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                }
                fields = list.ToArray();
                s_fields[type] = fields;
            }
            return fields;
        }
    }

    /// <summary>Assets such as the game's StatusEffect derive from this.</summary>
    public class ScriptableObject : Object
    {
    }

    /// <summary>Holds components; always has a Transform; activity follows the parent chain.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;

        public GameObject(string name)
            : this(typeof(Transform), name)
        {
        }

        /// <summary>A Transform-derived type in the list (RectTransform) becomes the object's transform.</summary>
        public GameObject(string name, params Type[] components)
            : this(Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), name)
        {
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        internal GameObject(Type transformType, string name)
        {
            _name = name;
            transform = (Transform)Activator.CreateInstance(transformType, true);
            transform._gameObject = this;
            _components.Add(transform);
            EngineLoop.s_gameObjects.Add(this);
        }

        public Transform transform { get; }

        /// <summary>
        /// Any int is stored in this stub, unlike Unity, which reports an error for a layer outside
        /// 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t is not null; t = t._parent)
                {
                    if (!t._gameObject._activeSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>Becoming active in the hierarchy runs the pending Awake calls below this object.</summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            // Turning an object off only clears the flag in this stub, unlike Unity, which also
            // sends OnDisable to the enabled behaviours below it.
            _activeSelf = value;
            if (value && activeInHierarchy)
            {
                EngineLoop.AwakeTree(this);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component with its parameterless constructor and runs Awake now if active.</summary>
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.s_behaviours.Add(mb);
                if (activeInHierarchy)
                {
                    EngineLoop.Awake(mb);
                }
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T t && IsAlive(c))
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            Collect(found, false, true);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        /// <summary>Depth first, this object included; inactive objects only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, true, includeInactive || activeInHierarchy, includeInactive);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            results.Clear();
            Collect(results, true, activeInHierarchy, false);
        }

        /// <summary>This object and its ancestors; inactive ones are skipped, as by default in Unity.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t._parent)
            {
                if (t._gameObject.activeInHierarchy)
                {
                    T found = t._gameObject.GetComponent<T>();
                    if (found is not null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        private void Collect<T>(List<T> found, bool children, bool active, bool includeInactive = true)
        {
            if (!active && !includeInactive)
            {
                return;
            }
            foreach (Component c in _components)
            {
                if (c is T t && IsAlive(c))
                {
                    found.Add(t);
                }
            }
            if (children)
            {
                foreach (Transform child in transform._children)
                {
                    child._gameObject.Collect(found, true, active && child._gameObject._activeSelf, includeInactive);
                }
            }
        }
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => _gameObject.GetComponentsInChildren(results);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    /// <summary>A component that can be switched off; disabled behaviours get no Update.</summary>
    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag in this stub, so changing it calls nothing, unlike Unity, which
        /// sends OnEnable or OnDisable when the behaviour sits on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>Script base: the engine loop sends it Awake, Start, Update, LateUpdate, OnGUI and OnDestroy.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;
    }
}
