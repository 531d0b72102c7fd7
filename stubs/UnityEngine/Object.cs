// Stand-in of Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour, attributes):
// only what the game calls, doing the plain real thing; the frame loop that drives it is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        private string objectName = string.Empty;
        internal bool destroyed;
        internal bool destroyRequested;
        internal bool awoken, started, onEnableSent;

        public virtual string name { get => objectName; set => objectName = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Destroyed at the end of the frame (or after t seconds of game time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Engine.RequestDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // This stub only flags the root object and leaves its scene unchanged, unlike Unity,
            // which moves the object into its DontDestroyOnLoad scene.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.keptOnLoad = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// sortMode is ignored, so results come in Engine.FindAll's order even for InstanceID,
        /// which in Unity sorts them by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findInactive, FindObjectsSortMode sortMode) where T : Object =>
            Engine.FindAll<T>(findInactive == FindObjectsInactive.Include).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => Engine.FindAll<T>(false).FirstOrDefault();

        /// <summary>Called when the engine destroys the object; components and game objects do their teardown here.</summary>
        internal virtual void OnEngineDestroy() { destroyed = true; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        private bool activeSelfValue = true;
        private Transform transformValue;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transformValue = new Transform();
            Attach(transformValue);
            Engine.Register(this);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => transformValue;
        /// <summary>
        /// Any int is stored here, unlike Unity, which rejects a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene { get; internal set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transformValue.parent == null || transformValue.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
        }

        public override string name
        {
            get => base.name;
            set { base.name = value; foreach (Component c in components) c.SetNameOnly(value); }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in require.Types)
                {
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
                }
            }

            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transformValue)) return transformValue;
                var replacement = (Transform)Activator.CreateInstance(type);
                replacement.TakeOver(transformValue);
                components[components.IndexOf(transformValue)] = replacement;
                replacement.gameObject = this;
                replacement.name = name;
                transformValue = replacement;
                return replacement;
            }

            if (type.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0)
            {
                Component existing = GetComponent(type);
                if (existing != null) return null;
            }

            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            component.OnAttached();
            Engine.ComponentAdded(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => transformValue.ChildComponent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transformValue.ChildComponents<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transformValue.ParentComponent<T>(includeInactive);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            if (wasActive != activeInHierarchy) Engine.ActiveChanged(this, !wasActive);
        }

        /// <summary>
        /// A tag that is not defined just gives false in this stub, unlike Unity, which reports an
        /// error.
        /// </summary>
        public bool CompareTag(string otherTag) => tag == otherTag;

        /// <summary>
        /// Only a whole name matches. A path such as "Parent/Child", which Unity resolves through
        /// the hierarchy, finds nothing here.
        /// </summary>
        public static GameObject Find(string name) =>
            Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        internal override void OnEngineDestroy()
        {
            base.OnEngineDestroy();
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner?.transform;

        /// <summary>A component's name is its game object's name.</summary>
        public override string name
        {
            get => owner != null ? owner.name : base.name;
            set { if (owner != null) owner.name = value; else base.name = value; }
        }

        internal void SetNameOnly(string value) => base.name = value;

        /// <summary>Runs once the component sits on its object, before Awake.</summary>
        internal virtual void OnAttached() { }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                Engine.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        /// <summary>
        /// The routine starts even on an inactive object or a disabled behaviour, unlike Unity,
        /// which refuses to start a coroutine on an inactive game object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (routine.MoveNext()) coroutines.Add(routine);
            return coroutine;
        }

        public void StopAllCoroutines() => coroutines.Clear();
    }

    public sealed class Coroutine
    {
        internal Coroutine(IEnumerator routine) { Routine = routine; }
        internal IEnumerator Routine { get; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { Types = new[] { type }; }
        public RequireComponent(Type type, Type type2) { Types = new[] { type, type2 }; }
        public RequireComponent(Type type, Type type2, Type type3) { Types = new[] { type, type2, type3 }; }
        internal Type[] Types { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
