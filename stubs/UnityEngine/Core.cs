// Stand-in for UnityEngine's Time (the clock that PlayerLoop.RunFrame advances), Debug, Random,
// attributes, ScriptableObject, Resources, coroutines and their yield instructions,
// UnityEngine.Events and UnityEngine.SceneManagement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float timeSinceLevelLoad => time - levelLoadTime;
        internal static float levelLoadTime;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Widened from the float time, so it carries no more precision than time does; the engine
        /// keeps this clock in double precision.
        /// </summary>
        public static double timeAsDouble => time;
        public static double unscaledTimeAsDouble => unscaledTime;
        /// <summary>
        /// Just deltaTime here; the engine smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static bool inFixedTimeStep { get; internal set; }
        /// <summary>When above zero, the fixed step a frame capture advances by; 0 when not capturing.</summary>
        public static float captureDeltaTime { get; set; }
    }
}

namespace UnityEngine
{
    /// <summary>The engine's log, written to the console.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine($"[Info   :     Unity] {message}");
        public static void LogWarning(object message) => Console.WriteLine($"[Warning:     Unity] {message}");
        public static void LogError(object message) => Console.WriteLine($"[Error  :     Unity] {message}");
        public static void LogException(Exception exception) => LogError(exception);
    }

    /// <summary>The engine's random numbers: a seeded System.Random.</summary>
    public static class Random
    {
        /// <summary>
        /// Seeded with 0 at start, so each run draws the same sequence until InitState is called;
        /// the engine seeds from an arbitrary value at startup.
        /// </summary>
        static System.Random rng = new System.Random(0);

        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        /// <summary>
        /// value comes from NextDouble, below 1 before the float cast, so max is reached only
        /// through rounding; the engine's float Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get { float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
    }

    public static class Application
    {
        /// <summary>
        /// Fixed at true; in the engine it is false in the Editor outside Play Mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        /// <summary>
        /// Settable here and Gamma by default; the engine's property is read-only and follows the
        /// project's color space setting.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>AddComponent adds the named component types first when the object lacks them.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// Only the one- and two-type constructors exist, so m_Type2 stays null; the engine also
        /// has a three-type constructor.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, assets and inactive objects included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.registry.OfType<T>().Where(o => o).ToArray();
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        /// <summary>
        /// Measured against Time.unscaledTime, which moves only as frames are run, rather than
        /// against the real-time clock the engine uses.
        /// </summary>
        public WaitForSecondsRealtime(float time) { until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>
    /// A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested). Step runs
    /// it to its next yield; the frame loop steps it again once what it waits for is over.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        float waitUntil;
        int frame;
        internal bool done;
        internal string invoke;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }

        internal bool Ready() => Time.frameCount > frame && waiting switch
        {
            WaitForSeconds _ => Time.time >= waitUntil,
            Coroutine c => c.done,
            IEnumerator e => !e.MoveNext(),
            _ => true,
        };

        internal void Step()
        {
            waiting = null;
            frame = Time.frameCount;
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError($"{owner.GetType().Name} coroutine: {e}"); Finish(); return; }
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested && y is not CustomYieldInstruction) { stack.Push(nested); continue; }
                if (y is WaitForSeconds w) waitUntil = Time.time + w.seconds;
                if (y is CustomYieldInstruction custom && !custom.keepWaiting) continue;
                waiting = y;
                return;
            }
            Finish();
        }

        void Finish()
        {
            done = true;
            owner.routines.Remove(this);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        public void RemoveAllListeners() => Clear();
        protected abstract void Clear();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
        protected override void Clear() => calls.Clear();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
        protected override void Clear() => calls.Clear();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal sealed class Data { public string name; public int handle; public bool loaded = true; public readonly List<GameObject> roots = new List<GameObject>(); }

        internal Data data;
        static readonly List<GameObject> none = new List<GameObject>();

        internal List<GameObject> roots => data?.roots ?? none;
        public string name => data?.name;
        public int handle => data?.handle ?? 0;
        public bool isLoaded => data != null && data.loaded;
        public int rootCount => roots.Count(g => g);
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects() => roots.Where(g => g).ToArray();

        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }

    /// <summary>
    /// Scenes held in memory. LoadScene makes the named scene at once (the host builds its
    /// objects after); a single load destroys the objects of the scenes it replaces, except those
    /// kept by DontDestroyOnLoad, and raises sceneUnloaded, activeSceneChanged and sceneLoaded.
    /// </summary>
    public static class SceneManager
    {
        static int handles;
        static readonly List<Scene> loaded = new List<Scene>();
        static Scene active;
        internal static readonly Scene persistent = Make("DontDestroyOnLoad");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static Scene Make(string name) => new Scene { data = new Scene.Data { name = name, handle = ++handles } };

        public static int sceneCount => loaded.Count;
        public static Scene GetSceneAt(int index) => loaded[index];
        public static Scene GetSceneByName(string name) => loaded.FirstOrDefault(s => s.name == name);

        public static Scene GetActiveScene()
        {
            if (!active.IsValid()) { active = Make("Untitled"); loaded.Add(active); }
            return active;
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = active;
            active = scene;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Any name makes a new empty scene, so a misspelt name raises no error; the engine
            // logs an error for a scene it cannot find in the build.
            var scene = Make(sceneName);
            if (mode == LoadSceneMode.Single)
                foreach (var old in loaded.ToArray()) Unload(old);
            loaded.Add(scene);
            if (mode == LoadSceneMode.Single || !active.IsValid()) SetActiveScene(scene);
            Time.levelLoadTime = Time.time;
            sceneLoaded?.Invoke(scene, mode);
        }

        /// <summary>
        /// Nothing keeps the last loaded scene from being unloaded, and the active scene stays set
        /// to the unloaded one; the engine refuses to unload the last scene and makes another
        /// loaded scene active.
        /// </summary>
        public static void UnloadScene(Scene scene) => Unload(scene);

        static void Unload(Scene scene)
        {
            foreach (var go in scene.GetRootGameObjects()) Object.Destroy(go);
            scene.data.loaded = false;
            loaded.Remove(scene);
            sceneUnloaded?.Invoke(scene);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            Move(go, scene);
        }

        internal static void Move(GameObject go, Scene scene)
        {
            go.scene_.roots.Remove(go);
            go.scene_ = scene;
            if (go.transform.parent == null && !scene.roots.Contains(go)) scene.roots.Add(go);
        }

        internal static IEnumerable<GameObject> AllRoots() => loaded.Append(persistent).SelectMany(s => s.GetRootGameObjects());
    }
}
