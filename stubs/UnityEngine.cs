// Stand-in for the Unity engine (UnityEngine), not the engine itself: only the members that the
// plug-in, the host example and the tests call. It keeps a hierarchy of GameObjects and components,
// copies prefabs with Instantiate, wakes what becomes active, does the transform arithmetic, and runs
// coroutines, FixedUpdate and Update on game time through EngineLoop. No physics, rendering or input
// devices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Each Object gets its identity from a static counter, and every GameObject built is kept in a
    /// static live list until it is destroyed; FindObjectsOfType and EngineLoop scan that list on
    /// each step. Instantiate first rebuilds the hierarchy through CopyTree, which records each
    /// original and its copy in a map, and only then has CopyFields point references at the copies
    /// through that map. Awake is sent through WakeIfActive whenever an object is created,
    /// re-parented, given a component or switched active.
    /// </summary>
    public class Object
    {
        private static int s_nextInstanceId;
        private readonly int m_instanceId = ++s_nextInstanceId;
        private string m_name = string.Empty;
        /// <summary>
        /// Unlike the engine, which throws MissingReferenceException when a destroyed object's
        /// members are used, this flag only changes the result of ==; the fields and methods of a
        /// destroyed object keep working.
        /// </summary>
        internal bool m_destroyed;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        /// <summary>
        /// Copies the whole hierarchy: every component with its fields, references into the copied
        /// hierarchy pointed at the copies, [Serializable] data and lists copied rather than shared.
        /// The copy keeps its local transform under the new parent and wakes if it is active there.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, copies);
            foreach (KeyValuePair<Object, Object> pair in copies)
            {
                Component source = pair.Key as Component;
                if (source != null && !(source is Transform))
                {
                    CopyFields(source, pair.Value, source.GetType(), copies);
                }
            }

            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            copy.WakeIfActive();
            return copy;
        }

        /// <summary>
        /// Unlike the engine, this sends no OnDisable or OnDestroy message to the behaviours it
        /// destroys.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            Component component = obj as Component;
            if (gameObject != null)
            {
                gameObject.transform.Detach();
                gameObject.DestroyTree();
            }
            else if (component != null && !(component is Transform))
            {
                component.gameObject.m_components.Remove(component);
                component.m_destroyed = true;
            }
            else if (obj != null)
            {
                obj.m_destroyed = true;
            }
        }

        /// <summary>Live components only: those on GameObjects active in the hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.s_live)
            {
                if (gameObject.activeInHierarchy)
                {
                    found.AddRange(gameObject.GetComponents<T>());
                }
            }

            return found.ToArray();
        }

        /// <summary>Keeps the root of this object when EngineLoop loads a new scene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject;
            if (gameObject == null)
            {
                gameObject = ((Component)target).gameObject;
            }

            GameObject.s_kept.Add(gameObject);
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(source.name);
            copy.m_activeSelf = source.activeSelf;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            foreach (Component component in source.m_components)
            {
                if (!(component is Transform))
                {
                    copies[component] = copy.Attach(component.GetType());
                }
            }

            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = CopyTree(child.gameObject, copies);
                childCopy.transform.Attach(copy.transform);
            }

            return copy;
        }

        // Fields of the engine's own base types are left out: the copy has its own identity.
        private static void CopyFields(object source, object copy, Type type, Dictionary<Object, Object> copies)
        {
            for (; type != null && type != typeof(MonoBehaviour) && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field is copied, including private fields that are not
                    // serialized, and a Dictionary or an instance of a class that is not
                    // [Serializable] is shared. The engine's Instantiate copies only serialized
                    // fields and leaves the rest at their defaults.
                    field.SetValue(copy, CopyValue(field.GetValue(source), copies));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> copies)
        {
            if (value == null)
            {
                return null;
            }

            Object unityObject = value as Object;
            if ((object)unityObject != null)
            {
                Object mapped;
                return copies.TryGetValue(unityObject, out mapped) ? mapped : unityObject;
            }

            Type type = value.GetType();
            Array array = value as Array;
            IList list = value as IList;
            if (array != null)
            {
                Array arrayCopy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    arrayCopy.SetValue(CopyValue(array.GetValue(i), copies), i);
                }

                return arrayCopy;
            }

            if (list != null && type.IsGenericType)
            {
                IList listCopy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    listCopy.Add(CopyValue(item, copies));
                }

                return listCopy;
            }

            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false) || type.Assembly == typeof(object).Assembly)
            {
                return value;
            }

            object dataCopy = Activator.CreateInstance(type, true);
            CopyFields(value, dataCopy, type, copies);
            return dataCopy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal static readonly HashSet<GameObject> s_kept = new HashSet<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        private readonly Transform m_transform;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = (Transform)Attach(typeof(Transform));
            s_live.Add(this);
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only Awake is ever sent. Unlike the engine, there is no OnEnable or OnDisable when an
        /// object is switched on or off, and no Start before its first Update.
        /// </summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
            WakeIfActive();
        }

        public T AddComponent<T>() where T : Component
        {
            Component component = Attach(typeof(T));
            WakeIfActive();
            return (T)component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T)
                {
                    return (T)(object)component;
                }
            }

            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_components)
            {
                if (type.IsInstanceOfType(component))
                {
                    return component;
                }
            }

            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in m_components)
            {
                if (component is T)
                {
                    found.Add((T)(object)component);
                }
            }

            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        internal Component Attach(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            return component;
        }

        // Awake runs once for each MonoBehaviour, when its GameObject is first active in the hierarchy.
        internal void WakeIfActive()
        {
            if (!activeInHierarchy)
            {
                return;
            }

            foreach (Component component in m_components.ToArray())
            {
                MonoBehaviour behaviour = component as MonoBehaviour;
                if (behaviour != null && !behaviour.m_awoken && !behaviour.m_destroyed)
                {
                    behaviour.m_awoken = true;
                    EngineLoop.Send(behaviour, "Awake");
                }
            }

            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.gameObject.WakeIfActive();
            }
        }

        internal void DestroyTree()
        {
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.gameObject.DestroyTree();
            }

            foreach (Component component in m_components)
            {
                component.m_destroyed = true;
            }

            m_destroyed = true;
            s_live.Remove(this);
            s_kept.Remove(this);
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            found.AddRange(GetComponents<T>());
            foreach (Transform child in m_transform.m_children)
            {
                child.gameObject.CollectInChildren(found, includeInactive);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return m_gameObject.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return m_gameObject.GetComponents<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        /// <summary>
        /// This also walks inactive parents, whereas the engine's overload without includeInactive
        /// skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.m_parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default(T);
        }
    }

    /// <summary>Local position, rotation and scale under the parent; world values follow the chain.</summary>
    public sealed class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        private Transform()
        {
            localRotation = Quaternion.identity;
            localScale = Vector3.one;
        }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; }

        public Vector3 localScale { get; set; }

        public Transform parent
        {
            get { return m_parent; }
        }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + (m_parent.rotation * Multiply(m_parent.lossyScale, localPosition)); }
            set { localPosition = m_parent == null ? value : Divide(Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position), m_parent.lossyScale); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return m_parent == null ? localScale : Multiply(m_parent.lossyScale, localScale); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        /// <summary>
        /// Only direct children are matched, by exact name; the engine's Find also accepts a
        /// slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (Transform child in m_children)
            {
                if (child.name == childName)
                {
                    return child;
                }
            }

            return null;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            Detach();
            Attach(newParent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = newParent == null ? worldScale : Divide(worldScale, newParent.lossyScale);
            }

            gameObject.WakeIfActive();
        }

        internal void Attach(Transform newParent)
        {
            m_parent = newParent;
            if (newParent != null)
            {
                newParent.m_children.Add(this);
            }
        }

        internal void Detach()
        {
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
                m_parent = null;
            }
        }

        private static Vector3 Multiply(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool m_awoken;
        private readonly List<Routine> m_routines = new List<Routine>();

        /// <summary>Runs to the first yield now; a WaitForSeconds resumes it after that much game time.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Routine started = new Routine();
            started.m_steps = routine;
            m_routines.Add(started);
            Advance(started);
        }

        internal void RunDueCoroutines()
        {
            // EngineLoop calls this only for behaviours on active GameObjects, so deactivating an
            // object pauses its coroutines until it is active again; the engine stops them
            // instead.
            foreach (Routine routine in m_routines.ToArray())
            {
                if (Time.time >= routine.m_resumeAt)
                {
                    Advance(routine);
                }
            }
        }

        private void Advance(Routine routine)
        {
            if (!routine.m_steps.MoveNext())
            {
                m_routines.Remove(routine);
                return;
            }

            WaitForSeconds wait = routine.m_steps.Current as WaitForSeconds;
            routine.m_resumeAt = Time.time + (wait != null ? wait.m_seconds : 0f);
        }

        private sealed class Routine
        {
            public IEnumerator m_steps;
            public float m_resumeAt;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Unlike the engine, no Awake or OnEnable is sent to the new instance.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    /// <summary>A blank placeholder: there is no art and nothing is drawn.</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Bounds bounds
        {
            // This is always a zero-size box at the transform's position; the engine's bounds
            // enclose the drawn mesh.
            get { return new Bounds(transform.position, Vector3.zero); }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Keeps the velocity it is given; no physics moves it.</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        public bool isKinematic { get; set; }

        public RigidbodyConstraints constraints { get; set; }
    }

    public enum RigidbodyConstraints
    {
        None = 0
    }

    public enum KeyCode
    {
        None = 0,
        RightAlt = 307,
        LeftAlt = 308
    }

    public static class Time
    {
        /// <summary>Game time in seconds; EngineLoop advances it, and a host or test may set it.</summary>
        public static float time { get; set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_heldKeys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key)
        {
            return s_heldKeys.Contains(key);
        }

        /// <summary>Stands in for the keyboard: the host example or a test holds or releases a key.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
            {
                s_heldKeys.Add(key);
            }
            else
            {
                s_heldKeys.Remove(key);
            }
        }
    }

    /// <summary>
    /// The stand-in's own loop driver: each step of 0.02 s of game time runs FixedUpdate and Update
    /// of the live MonoBehaviours, then their due coroutines, as the engine's frame does.
    /// </summary>
    public static class EngineLoop
    {
        public const float StepSeconds = 0.02f;
        private static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();

        public static void Run(float seconds)
        {
            int steps = Math.Max(1, (int)Math.Round(seconds / StepSeconds));
            for (int i = 0; i < steps; i++)
            {
                Time.time += StepSeconds;
                MonoBehaviour[] behaviours = Object.FindObjectsOfType<MonoBehaviour>();
                SendToLive(behaviours, "FixedUpdate");
                SendToLive(behaviours, "Update");
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (behaviour != null)
                    {
                        behaviour.RunDueCoroutines();
                    }
                }
            }
        }

        /// <summary>Loads a new, empty scene: every root object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadEmptyScene()
        {
            foreach (GameObject gameObject in GameObject.s_live.ToArray())
            {
                if (!gameObject.m_destroyed && gameObject.transform.parent == null && !GameObject.s_kept.Contains(gameObject))
                {
                    Object.DestroyImmediate(gameObject);
                }
            }
        }

        // Calls a message method (Awake, FixedUpdate, Update) declared anywhere in the behaviour's
        // type chain, whatever its visibility, as the engine does.
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            string key = behaviour.GetType().FullName + "." + message;
            MethodInfo method;
            if (!s_messages.TryGetValue(key, out method))
            {
                for (Type type = behaviour.GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                s_messages[key] = method;
            }

            if (method != null)
            {
                method.Invoke(behaviour, null);
            }
        }

        private static void SendToLive(MonoBehaviour[] behaviours, string message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour != null && behaviour.gameObject.activeInHierarchy)
                {
                    Send(behaviour, message);
                }
            }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 one
        {
            get { return new Vector3(1f, 1f, 1f); }
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public static Vector3 forward
        {
            get { return new Vector3(0f, 0f, 1f); }
        }

        public static Vector3 right
        {
            get { return new Vector3(1f, 0f, 0f); }
        }

        public float sqrMagnitude
        {
            get { return (x * x) + (y * y) + (z * z); }
        }

        public float magnitude
        {
            get { return (float)Math.Sqrt(sqrMagnitude); }
        }

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1E-05f ? this / length : zero;
            }
        }

        public void Normalize()
        {
            this = normalized;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static Vector3 operator *(float d, Vector3 a)
        {
            return a * d;
        }

        public static Vector3 operator /(Vector3 a, float d)
        {
            return new Vector3(a.x / d, a.y / d, a.z / d);
        }

        public override string ToString()
        {
            return ToString("F2");
        }

        public string ToString(string format)
        {
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(0f, 0f, 0f, 1f); }
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 unit = axis.normalized;
            double half = angle * Math.PI / 360.0;
            float sin = (float)Math.Sin(half);
            return new Quaternion(unit.x * sin, unit.y * sin, unit.z * sin, (float)Math.Cos(half));
        }

        /// <summary>Degrees about z, then x, then y, as the engine turns them.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                (a.w * b.x) + (a.x * b.w) + (a.y * b.z) - (a.z * b.y),
                (a.w * b.y) - (a.x * b.z) + (a.y * b.w) + (a.z * b.x),
                (a.w * b.z) + (a.x * b.y) - (a.y * b.x) + (a.z * b.w),
                (a.w * b.w) - (a.x * b.x) - (a.y * b.y) - (a.z * b.z));
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion rotated = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(rotated.x, rotated.y, rotated.z);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public void Encapsulate(Bounds other)
        {
            Vector3 min = new Vector3(
                Math.Min(center.x - (size.x / 2f), other.center.x - (other.size.x / 2f)),
                Math.Min(center.y - (size.y / 2f), other.center.y - (other.size.y / 2f)),
                Math.Min(center.z - (size.z / 2f), other.center.z - (other.size.z / 2f)));
            Vector3 max = new Vector3(
                Math.Max(center.x + (size.x / 2f), other.center.x + (other.size.x / 2f)),
                Math.Max(center.y + (size.y / 2f), other.center.y + (other.size.y / 2f)),
                Math.Max(center.z + (size.z / 2f), other.center.z + (other.size.z / 2f)));
            center = (min + max) / 2f;
            size = max - min;
        }
    }

    public static class Mathf
    {
        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static float Clamp(float value, float min, float max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        public static float Sign(float f)
        {
            return f >= 0f ? 1f : -1f;
        }
    }
}
