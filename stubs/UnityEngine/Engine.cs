// Stand-in for the engine's player loop: frames, time, coroutines, resources, logging and scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The loop the host drives: one call a frame, and the scene loads.</summary>
    public static class Engine
    {
        public const float Step = 1f / 30f;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<float, Action>> Timers = new List<KeyValuePair<float, Action>>();
        private static readonly List<Action> FrameEnd = new List<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Raised after the behaviours' Update, before LateUpdate: the game's own per-frame work.</summary>
        public static event Action BeforeLateUpdate;
        /// <summary>Raised at the end of each frame, after rendering (Camera.onPreCull is raised before).</summary>
        public static event Action Rendering;

        internal static void Later(float seconds, Action action) => Timers.Add(new KeyValuePair<float, Action>(Time.time + seconds, action));
        internal static void EndOfFrame(Action action) => FrameEnd.Add(action);

        internal static MethodInfo Method(Type type, string name)
        {
            if (!Methods.TryGetValue((type, name), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, name)] = m;
            }
            return m;
        }

        internal static bool InScene(Object o, bool activeOnly)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return !activeOnly;
            if (activeOnly && !go.activeInHierarchy) return false;
            if (activeOnly && o is Behaviour b && !b.enabled) return false;
            return go.scene.isLoaded;
        }

        internal static IEnumerable<GameObject> Roots() => Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.scene.isLoaded).ToList();

        /// <summary>Runs one frame: time moves on, then Start, Update, coroutines, navigation, LateUpdate, rendering and destroys.</summary>
        public static void Frame()
        {
            // Each frame advances real time by the fixed Step of 1/30 second, and game time by
            // Step times timeScale, whatever wall-clock time passes, unlike Unity; FixedUpdate is
            // never called here.
            Time.Advance(Step);
            foreach (MonoBehaviour mb in Behaviours.ToList())
            {
                if (mb == null || !mb.isActiveAndEnabled) continue;
                // Here Start runs right before the same behaviour's Update, interleaved with other
                // behaviours' Updates; in Unity all of a frame's pending Starts run before any
                // Update.
                if (!mb.Started) { mb.Started = true; mb.Call("Start"); }
                mb.Call("Update");
            }
            foreach (KeyValuePair<float, Action> t in Timers.Where(t => t.Key <= Time.time).ToList()) { Timers.Remove(t); t.Value(); }
            foreach (MonoBehaviour mb in Behaviours.ToList())
                foreach (Coroutine c in mb.Routines.ToList())
                {
                    if (mb == null) break;
                    // A coroutine whose object is inactive is skipped here and resumes when the
                    // object is active again; Unity stops such coroutines for good when the object
                    // is deactivated.
                    if (c.Done || !mb.gameObject.activeInHierarchy) continue;
                    c.Step();
                }
            AI.NavMeshAgent.Walk();
            BeforeLateUpdate?.Invoke();
            foreach (MonoBehaviour mb in Behaviours.ToList())
                if (mb != null && mb.isActiveAndEnabled) mb.Call("LateUpdate");
            Camera.Render();
            Rendering?.Invoke();
            foreach (Action a in FrameEnd.ToList()) { FrameEnd.Remove(a); a(); }
            Time.frameCount++;
        }

        /// <summary>Unloads the loaded scene's objects and makes the named scene active; the caller builds its content.</summary>
        public static Scene BeginScene(string name)
        {
            Scene old = SceneManager.GetActiveScene();
            foreach (GameObject root in Roots().Where(g => g.scene.handle == old.handle)) Object.DestroyImmediate(root);
            return SceneManager.Begin(name);
        }

        /// <summary>Raises sceneLoaded and activeSceneChanged for a scene whose content is built.</summary>
        public static void EndScene(Scene old, Scene scene) => SceneManager.Raise(old, scene);

    }

    public class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal readonly IEnumerator Root;
        private Func<bool> _wait;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; Root = routine; _stack.Push(routine); }

        internal void Step()
        {
            if (_wait != null) { if (_wait()) return; _wait = null; }
            while (!Done && _stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: return;
                    case WaitForSeconds w: { float until = Time.time + w.Seconds; _wait = () => Time.time < until; return; }
                    case WaitForSecondsRealtime w: { float until = Time.realtimeSinceStartup + w.Seconds; _wait = () => Time.realtimeSinceStartup < until; return; }
                    case Coroutine c: _wait = () => !c.Done; return;
                    case CustomYieldInstruction c: _wait = () => c.keepWaiting; return;
                    case IEnumerator e: _stack.Push(e); continue;
                    // WaitForEndOfFrame, WaitForFixedUpdate and any other value resume at the next
                    // frame's coroutine step here; in Unity WaitForEndOfFrame resumes after
                    // rendering in the same frame.
                    default: return;
                }
            }
            if (_stack.Count == 0) Finish();
        }

        private void Finish() { Done = true; _owner.Routines.Remove(this); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal readonly float Seconds;
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { Seconds = time; _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        internal static void Advance(float step) { deltaTime = step * timeScale; time += deltaTime; realtimeSinceStartup += step; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>The game's registration of an asset under a resources path.</summary>
        public static void Register(string path, Object asset) => Assets[path] = asset;
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object o) ? o as T : null;
        public static Object Load(string path) => Assets.TryGetValue(path, out Object o) ? o : null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Where the engine's log lines go; the host prints them.</summary>
        public static Action<LogType, string> Sink = (t, s) => Console.WriteLine(s);
        public static void Log(object message) => Sink(LogType.Log, message?.ToString());
        public static void LogWarning(object message) => Sink(LogType.Warning, message?.ToString());
        public static void LogError(object message) => Sink(LogType.Error, message?.ToString());
        public static void LogException(Exception e) => Sink(LogType.Exception, e?.ToString());
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        private static int _handles;
        internal static readonly Scene DontDestroy = new Scene("DontDestroyOnLoad", -1);
        private readonly string _name;
        private readonly int _handle;
        internal Scene(string name, int handle) { _name = name; _handle = handle; }
        internal static Scene Make(string name) => new Scene(name, ++_handles);

        public string name => _name ?? "";
        public int handle => _handle;
        /// <summary>
        /// Unity gives the scene asset's path here; this stub returns the bare name.
        /// </summary>
        public string path => name;
        /// <summary>
        /// Only the active scene and the DontDestroyOnLoad scene count as loaded, since this stub
        /// keeps one scene at a time, where Unity can load others additively.
        /// </summary>
        public bool isLoaded => _handle != 0 && (_handle == -1 || _handle == SceneManager.GetActiveScene()._handle);
        public bool IsValid() => _handle != 0;
        public GameObject[] GetRootGameObjects() { Scene me = this; return Engine.Roots().Where(g => g.scene.handle == me._handle).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object o) => o is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        private static Scene _active;
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => _active;
        public static Scene GetSceneByName(string name) => _active.name == name ? _active : default;
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go.transform.parent == null) go.OwnScene = scene; }

        internal static Scene Begin(string name)
        {
            Scene old = _active;
            _active = Scene.Make(name);
            if (old.IsValid()) sceneUnloaded?.Invoke(old);
            return old;
        }

        internal static void Raise(Scene old, Scene scene)
        {
            // The mode is always Single, as this stub has no additive loading.
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(old, scene);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void Invoke() { foreach (UnityAction a in _calls.ToList()) a(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void Invoke(T0 a) { foreach (UnityAction<T0> c in _calls.ToList()) c(a); }
    }
}
