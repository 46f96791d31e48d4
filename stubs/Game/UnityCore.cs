// Stand-in for the UnityEngine object model (Object, GameObject, components, Transform, Time) and
// a frame runner. Unity itself cannot be had here; this keeps only what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                // Destruction happens at once here, while Unity defers it to the end of the
                // current frame; a Transform is removed like any other component, where Unity
                // refuses to destroy one.
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow() => destroyed = true;

        // Clones the component's GameObject under parent and returns the matching component.
        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            // Copies are shallow and get no Awake or OnEnable, fields that point into the original
            // hierarchy still point there, and every cloned child also gets "(Clone)", whereas
            // Unity remaps such references, wakes active clones and renames only the root.
            GameObject copy = original.gameObject.Clone(parent);
            return (T)copy.components[original.gameObject.components.IndexOf(original)];
        }

        /// <summary>Driving only: the components of that type on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.all.Where(o => o.activeInHierarchy).SelectMany(o => o.GetComponents<T>()).ToArray();

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !IsNull(obj);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        internal virtual Component Copy() => (Component)MemberwiseClone();

        internal override void DestroyNow()
        {
            Dispose();
            gameObject.components.Remove(this);
        }

        internal virtual void Dispose() => destroyed = true;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        private List<IEnumerator> coroutines = new List<IEnumerator>();

        // Runs to the first yield at once, then one step a frame after Update.
        public void StartCoroutine(IEnumerator routine)
        {
            // Whatever the routine yields is ignored, so a WaitForSeconds or any other value waits
            // exactly one frame, unlike Unity.
            if (routine.MoveNext())
            {
                coroutines.Add(routine);
            }
        }

        internal void StepCoroutines()
        {
            foreach (IEnumerator routine in coroutines.ToList())
            {
                if (!destroyed && !routine.MoveNext())
                {
                    coroutines.Remove(routine);
                }
            }
        }

        // Unity calls its messages (Awake, Start, Update, ...) by name, whatever their access.
        internal void Send(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }

        internal override Component Copy()
        {
            MonoBehaviour copy = (MonoBehaviour)base.Copy();
            copy.coroutines = new List<IEnumerator>();
            copy.started = false;
            return copy;
        }

        internal override void Dispose()
        {
            // No OnDisable is sent before OnDestroy, as Unity would send for an enabled behaviour
            // on an active object.
            Send("OnDestroy");
            base.Dispose();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private string objectName;

        public GameObject(string name) : this(name, false)
        {
        }

        /// <summary>Driving only: rect gives the object a RectTransform, as UI objects have.</summary>
        public GameObject(string name, bool rect)
        {
            objectName = name;
            Attach(rect ? new RectTransform() : new Transform());
            all.Add(this);
        }

        public override string name { get => objectName; set => objectName = value; }
        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent and coroutines resume after
        /// reactivation, whereas Unity sends them and stops the object's coroutines on
        /// deactivation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            if (component is MonoBehaviour behaviour)
            {
                // Awake is sent even when the object is inactive, whereas Unity holds it back
                // until the object becomes active.
                behaviour.Send("Awake");
                if (activeInHierarchy)
                {
                    behaviour.Send("OnEnable");
                }
            }

            return component;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        // Components of this object and its active children, as Unity's default leaves out inactive ones.
        public T[] GetComponentsInChildren<T>()
        {
            if (!activeInHierarchy)
            {
                return new T[0];
            }

            return components.Where(c => !c.destroyed).OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>()))
                .ToArray();
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new GameObject(name + "(Clone)") { layer = layer, hideFlags = hideFlags };
            copy.components.Clear();
            foreach (Component component in components)
            {
                copy.Attach(component.Copy());
            }

            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.Clone(copy.transform);
            }

            copy.transform.SetParent(parent, false);
            return copy;
        }

        // Children first, then this object's components, last added first.
        internal override void DestroyNow()
        {
            if (!all.Remove(this))
            {
                return;
            }

            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.DestroyNow();
            }

            foreach (Component component in Enumerable.Reverse(components.ToList()))
            {
                component.Dispose();
            }

            transform.parent?.children.Remove(transform);
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix =>
            (parentTransform == null ? Matrix4x4.identity : parentTransform.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position, Vector3.up);

        internal override Component Copy()
        {
            Transform copy = (Transform)base.Copy();
            copy.parentTransform = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Rect rect { get; set; }
    }

    public static class Time
    {
        /// <summary>Driving: the stand-in runs at a fixed 50 frames a second.</summary>
        public const float FrameSeconds = 0.02f;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime => FrameSeconds;
        public static int frameCount { get; private set; }

        /// <summary>
        /// Driving only: one frame. Start before the first Update, then Update on the enabled
        /// behaviours of active objects, then coroutines.
        /// </summary>
        public static void Step()
        {
            frameCount++;
            time += FrameSeconds;
            unscaledTime += FrameSeconds;
            // FixedUpdate and LateUpdate are never called, and coroutines of a disabled behaviour
            // are not stepped, while Unity keeps running them.
            List<MonoBehaviour> behaviours = GameObject.all.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started && !b.destroyed))
            {
                behaviour.started = true;
                behaviour.Send("Start");
            }

            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.destroyed))
            {
                behaviour.Send("Update");
            }

            foreach (MonoBehaviour behaviour in behaviours)
            {
                behaviour.StepCoroutines();
            }
        }

        /// <summary>Driving only: frames covering the given seconds, at least one.</summary>
        public static void Run(float seconds)
        {
            do
            {
                Step();
                seconds -= FrameSeconds;
            }
            while (seconds > 0.0001f);
        }
    }
}
