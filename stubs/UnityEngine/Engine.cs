// Stand-in of Unity's player loop: object registry, lifecycle messages, frame and fixed steps, destroy and scene loads.
// EngineHost at the bottom holds the few stand-in-only members the host and tests use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, float time)> pendingDestroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> executionOrders = new Dictionary<Type, int>();
        internal static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        internal static string pendingScene;
        internal static bool loadingScene;
        private static float fixedAccumulator;

        internal static void Register(GameObject gameObject) => objects.Add(gameObject);

        internal static IEnumerable<GameObject> AllGameObjects() => objects.Where(o => !o.destroyed).ToList();

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T asT) { yield return asT; continue; }
                foreach (T component in go.GetComponents<T>()) yield return component;
            }
        }

        internal static void ComponentAdded(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                behaviours.Add(behaviour);
                Sync(behaviour);
            }
        }

        internal static void ActiveChanged(GameObject gameObject, bool nowActive)
        {
            foreach (Transform t in gameObject.transform.SelfAndDescendants())
            {
                foreach (MonoBehaviour behaviour in t.gameObject.GetComponents<MonoBehaviour>()) Sync(behaviour);
            }
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (behaviour is MonoBehaviour mono) Sync(mono);
        }

        /// <summary>Brings a script's Awake/OnEnable/OnDisable state in line with its object and enabled flag.</summary>
        private static void Sync(MonoBehaviour behaviour)
        {
            if (loadingScene || behaviour.destroyed || behaviour.gameObject == null) return;
            bool active = behaviour.gameObject.activeInHierarchy;
            if (active && !behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            bool want = behaviour.awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy && !behaviour.destroyed;
            if (want && !behaviour.onEnableSent)
            {
                behaviour.onEnableSent = true;
                Send(behaviour, "OnEnable");
            }
            else if (!want && behaviour.onEnableSent)
            {
                behaviour.onEnableSent = false;
                Send(behaviour, "OnDisable");
            }
            if (!behaviour.gameObject.activeInHierarchy) behaviour.coroutines.Clear();
        }

        internal static void Send(Component target, string message, params object[] args)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                }
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                EngineHost.ErrorCount++;
                Console.Error.WriteLine($"Exception in {type.Name}.{message}: {e.InnerException}");
            }
        }

        internal static void SendToObject(GameObject gameObject, string message, object argument)
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
            {
                if (behaviour.isActiveAndEnabled) Send(behaviour, message, argument);
            }
        }

        private static int Order(MonoBehaviour behaviour)
        {
            Type type = behaviour.GetType();
            if (!executionOrders.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
                executionOrders[type] = order;
            }
            return order;
        }

        private static List<MonoBehaviour> Ordered() =>
            behaviours.Where(b => !b.destroyed).OrderBy(Order).ToList();

        private static void Each(string message)
        {
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled) Send(behaviour, message);
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (!behaviour.started && behaviour.isActiveAndEnabled)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }
        }

        private static void RunCoroutines()
        {
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (!behaviour.gameObject.activeInHierarchy) { behaviour.coroutines.Clear(); continue; }
                foreach (IEnumerator routine in behaviour.coroutines.ToList())
                {
                    if (!behaviour.coroutines.Contains(routine)) continue;
                    bool more;
                    try { more = routine.MoveNext(); }
                    catch (Exception e)
                    {
                        EngineHost.ErrorCount++;
                        Console.Error.WriteLine($"Exception in coroutine of {behaviour.GetType().Name}: {e}");
                        more = false;
                    }
                    if (!more) behaviour.coroutines.Remove(routine);
                }
            }
        }

        internal static void Frame(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.deltaTime = seconds * Time.timeScale;
            Time.time += Time.deltaTime;
            InputState.BeginFrame();

            RunStarts();
            fixedAccumulator += Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime && !EngineHost.QuitRequested)
            {
                float step = Time.fixedDeltaTime;
                fixedAccumulator -= step;
                float frameDelta = Time.deltaTime;
                Time.deltaTime = step;
                Each("FixedUpdate");
                Physics2D.Simulate(step);
                Time.deltaTime = frameDelta;
            }

            RunStarts();
            Each("Update");
            RunCoroutines();
            Each("LateUpdate");
            EndOfFrame();
        }

        internal static void RequestDestroy(Object target, float delay)
        {
            target.destroyRequested = true;
            pendingDestroys.Add((target, Time.time + delay));
        }

        private static void EndOfFrame()
        {
            DestroyDue();
            if (pendingScene != null)
            {
                string scene = pendingScene;
                pendingScene = null;
                LoadScene(scene);
            }
        }

        private static void DestroyDue()
        {
            foreach (var entry in pendingDestroys.ToList())
            {
                if (entry.time > Time.time + 1e-5f) continue;
                pendingDestroys.Remove(entry);
                if (!entry.target.destroyed) DestroyNow(entry.target);
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target is GameObject go)
            {
                List<Transform> subtree = go.transform.SelfAndDescendants().ToList();
                foreach (Transform t in subtree)
                {
                    foreach (MonoBehaviour b in t.gameObject.GetComponents<MonoBehaviour>()) Teardown(b, false);
                }
                foreach (Transform t in subtree)
                {
                    foreach (Component c in t.gameObject.components.ToList()) Teardown(c, true);
                    t.gameObject.OnEngineDestroy();
                    objects.Remove(t.gameObject);
                }
                go.transform.parent?.children.Remove(go.transform);
            }
            else if (target is Transform transform)
            {
                DestroyNow(transform.gameObject);
            }
            else if (target is Component component)
            {
                Teardown(component, false);
                Teardown(component, true);
                component.gameObject.components.Remove(component);
            }
            else
            {
                target.OnEngineDestroy();
            }
        }

        private static void Teardown(Component component, bool final)
        {
            if (component.destroyed) return;
            if (component is MonoBehaviour b)
            {
                if (!final)
                {
                    if (b.onEnableSent) { b.onEnableSent = false; Send(b, "OnDisable"); }
                    return;
                }
                if (b.awoken) Send(b, "OnDestroy");
                b.coroutines.Clear();
                behaviours.Remove(b);
            }
            if (final)
            {
                component.OnEngineDestroy();
            }
        }

        internal static void LoadScene(string sceneName)
        {
            if (!sceneBuilders.TryGetValue(sceneName, out Action builder))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            foreach (GameObject root in AllGameObjects().Where(g => g.transform.parent == null && !g.keptOnLoad).ToList())
            {
                if (!root.destroyed) DestroyNow(root);
            }
            pendingDestroys.RemoveAll(entry => entry.target.destroyed);
            Scene scene = SceneManager.SetActive(sceneName);
            int firstNew = behaviours.Count;
            loadingScene = true;
            try { builder(); }
            finally { loadingScene = false; }
            List<MonoBehaviour> loaded = behaviours.Skip(firstNew).ToList();
            foreach (MonoBehaviour behaviour in loaded.OrderBy(Order)) Sync(behaviour);
            SceneManager.RaiseLoaded(scene);
            // Objects destroyed while the scene loads (a duplicate singleton destroying itself in Awake) are gone
            // before the next frame, so they get no Start or Update.
            DestroyDue();
        }

        internal static void SetFocus(bool focused)
        {
            Application.isFocused = focused;
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (!behaviour.isActiveAndEnabled) continue;
                Send(behaviour, "OnApplicationFocus", focused);
                Send(behaviour, "OnApplicationPause", !focused);
            }
        }

        internal static void Reset()
        {
            foreach (GameObject root in AllGameObjects().Where(g => g.transform.parent == null).ToList())
            {
                if (!root.destroyed) DestroyNow(root);
            }
            objects.Clear();
            behaviours.Clear();
            pendingDestroys.Clear();
            pendingScene = null;
            fixedAccumulator = 0f;
            Time.ResetClock();
            Application.isFocused = true;
            EngineHost.QuitRequested = false;
            EngineHost.ErrorCount = 0;
            InputState.Reset();
            AudioSource.startedClips.Clear();
            Physics2D.ResetWorld();
        }
    }

    /// <summary>Stand-in-only: what the host (example/) and the tests use to drive the engine.</summary>
    public static class EngineHost
    {
        public const float FrameSeconds = 1f / 60f;

        /// <summary>Registers the code that builds a scene as its authored file would load.</summary>
        public static void RegisterScene(string sceneName, Action builder) => Engine.sceneBuilders[sceneName] = builder;

        /// <summary>Loads a scene at once (the host's first scene).</summary>
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);

        /// <summary>Runs one frame of the player loop.</summary>
        public static void Frame(float seconds = FrameSeconds) => Engine.Frame(seconds);

        /// <summary>Runs frames at 60 a second for the given seconds of real time.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameSeconds));
            for (int i = 0; i < frames && !QuitRequested; i++) Engine.Frame(FrameSeconds);
        }

        /// <summary>Gives or takes the application focus, as the window would.</summary>
        public static void SetFocus(bool focused) => Engine.SetFocus(focused);

        /// <summary>Destroys every object and resets the clocks, input and physics world.</summary>
        public static void Reset() => Engine.Reset();

        /// <summary>Holds a key (a, d, left, right, space, r) down or lets it go; false for a key the game doesn't read.</summary>
        public static bool SetKey(string key, bool down) => InputState.SetKey(key, down);

        /// <summary>Holds the left (0) or right (1) mouse button down or lets it go.</summary>
        public static void SetMouseButton(int button, bool down) =>
            (button == 0 ? InputSystem.Mouse.current.leftButton : InputSystem.Mouse.current.rightButton).down = down;

        /// <summary>Moves the pointer, in screen pixels.</summary>
        public static void SetMousePosition(Vector2 position) => InputSystem.Mouse.current.position.value = position;

        /// <summary>The names of the clips that audio sources started since the last call.</summary>
        public static string[] TakeStartedSounds()
        {
            string[] sounds = AudioSource.startedClips.ToArray();
            AudioSource.startedClips.Clear();
            return sounds;
        }

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Exceptions thrown by scripts' messages, which Unity logs and goes on.</summary>
        public static int ErrorCount { get; internal set; }
    }
}
