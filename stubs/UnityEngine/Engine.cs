// Stand-in for the Unity engine's player loop, coroutines, time, input, scenes, Resources and JsonUtility; Engine is the host's handle on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The host's side of the engine stand-in: frames, assets and reset.</summary>
    public static class Engine
    {
        public const float FrameSeconds = 0.05f;
        internal static int nextId = 1;
        internal static int assetMode;
        internal static List<Object> objects = new List<Object>();
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static List<Object> pendingDestroy = new List<Object>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, FieldInfo[]> serializedFields = new Dictionary<Type, FieldInfo[]>();

        internal static void Register(Object o)
        {
            o.instanceId = nextId++;
            o.destroyed = false;
            objects.Add(o);
            if (o is MonoBehaviour) behaviours.Add((MonoBehaviour)o);
        }

        /// <summary>While the returned scope is open, new GameObjects are assets: in no scene, never active in the hierarchy.</summary>
        public static IDisposable AssetScope() { assetMode++; return new Scope(); }
        private sealed class Scope : IDisposable { public void Dispose() { assetMode--; } }

        /// <summary>Destroys every object and starts the engine afresh.</summary>
        public static void Reset()
        {
            foreach (Object o in objects) o.destroyed = true;
            objects.Clear(); behaviours.Clear(); pendingDestroy.Clear(); coroutines.Clear();
            assetMode = 0;
            Time.time = 0f; Time.realtimeSinceStartup = 0f; Time.frameCount = 0;
            Input.Reset();
            SceneManager.ResetScenes();
        }

        /// <summary>Quits the application: OnApplicationQuit on every behaviour, then every object is destroyed (OnDestroy) and the engine reset.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in behaviours.ToArray()) if (!b.destroyed && b.awoken) Send(b, "OnApplicationQuit");
            foreach (Object o in objects.ToArray()) if (o is GameObject && !o.destroyed && ((GameObject)o).transform.parentT == null) DestroyNow(o);
            Reset();
        }

        /// <summary>One frame: Start and Update on live behaviours, coroutines, then the frame's destroys.</summary>
        public static void Frame()
        {
            // Each frame advances game time and real time by exactly 0.05 seconds, unlike Unity,
            // where deltaTime and realtimeSinceStartup follow the measured clock.
            Time.deltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            Time.realtimeSinceStartup += FrameSeconds;
            Time.frameCount++;
            Input.BeginFrame();
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.destroyed || !b.enabled || !b.owner.activeInHierarchy) continue;
                if (!b.awoken) AwakeOne(b);
                if (!b.started) { b.started = true; Send(b, "Start"); }
                if (!b.destroyed && b.enabled && b.owner.activeInHierarchy) Send(b, "Update");
            }
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.owner.activeInHierarchy) { c.done = true; continue; }
                if (c.waitFor != null) { if (!c.waitFor.done) continue; c.waitFor = null; }
                if (c.resumeAt > (c.realtime ? Time.realtimeSinceStartup : Time.time) + 1e-4f) continue;
                c.Step();
            }
            coroutines.RemoveAll(c => c.done);
            FlushDestroy();
            Input.EndFrame();
        }

        internal static void FlushDestroy()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) if (!o.destroyed) DestroyNow(o);
            }
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(o => o.destroyed);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            GameObject go = o as GameObject;
            if (go != null)
            {
                Transform t = go.transform;
                foreach (Transform child in t.children.ToArray()) DestroyNow(child.owner);
                for (int i = go.components.Count - 1; i >= 1; i--) DestroyComponent(go.components[i]);
                if (t.parentT != null) t.parentT.children.Remove(t);
                t.parentT = null;
                t.destroyed = true;
                go.destroyed = true;
                return;
            }
            Component c = o as Component;
            // Destroying a Transform here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform and logs an error instead.
            if (c is Transform) { DestroyNow(c.owner); return; }
            if (c != null) { DestroyComponent(c); c.owner.components.Remove(c); return; }
            o.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            MonoBehaviour b = c as MonoBehaviour;
            // Only OnDestroy is sent, while Unity first sends OnDisable to an enabled behaviour
            // that is being destroyed.
            if (b != null && b.awoken) Send(b, "OnDestroy");
            c.destroyed = true;
            foreach (Coroutine r in coroutines) if (ReferenceEquals(r.owner, c)) r.done = true;
        }

        internal static void AwakeOne(MonoBehaviour b)
        {
            if (b.awoken || b.destroyed) return;
            b.awoken = true;
            // Only Awake is sent. OnEnable, which Unity calls right after Awake and on every later
            // enable, is never sent by this stub.
            Send(b, "Awake");
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(false)) AwakeOne(b);
        }

        /// <summary>Calls a message method (Awake, Start, Update, OnDestroy, ...) if the behaviour's type declares one; an exception is logged and the frame goes on.</summary>
        public static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            MethodInfo m;
            if (!messages.TryGetValue((type, message), out m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                object result = m.Invoke(b, null);
                if (result is IEnumerator) b.StartCoroutine((IEnumerator)result);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine");
            Coroutine c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            c.Step();
            if (!c.done) coroutines.Add(c);
            return c;
        }

        internal static T[] Collect<T>(GameObject go, Type type, bool recursive, bool includeInactive, bool all)
        {
            var list = new List<T>();
            Walk(go, type, recursive, includeInactive, all, list);
            return list.ToArray();
        }

        private static bool Walk<T>(GameObject go, Type type, bool recursive, bool includeInactive, bool all, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (Component c in go.components)
                if (!c.destroyed && type.IsInstanceOfType(c)) { list.Add((T)(object)c); if (!all) return true; }
            if (!recursive) return false;
            foreach (Transform child in go.transform.children)
                if (Walk(child.owner, type, true, includeInactive, all, list) && !all) return true;
            return false;
        }

        // ---------- Instantiate: copies fields as the engine serialises them ----------

        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldPositionStays, Dictionary<Object, Object> map)
        {
            GameObject copy = CreateShell(source, map);
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                Component from = pair.Key as Component;
                if (from != null) CopyFields(from, (Component)pair.Value, map);
            }
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform;
            t.localPos = source.transform.localPos; t.localRot = source.transform.localRot; t.localScl = source.transform.localScl;
            if (worldPositionStays && parent != null) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
            if (parent != null) t.SetParent(parent, worldPositionStays);
            if (copy.activeInHierarchy) AwakeTree(copy);
            return copy;
        }

        private static GameObject CreateShell(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name, false);
            if (assetMode == 0) copy.sceneHandle = SceneManager.activeHandle;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.activeFlag = source.activeFlag;
            map[source] = copy;
            foreach (Component c in source.components)
            {
                if (c.destroyed) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CreateShell(child.owner, map);
                childCopy.transform.parentT = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static FieldInfo[] SerializedFields(Type type)
        {
            FieldInfo[] fields;
            if (serializedFields.TryGetValue(type, out fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))) list.Add(f);
            fields = list.ToArray();
            serializedFields[type] = fields;
            return fields;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType())) f.SetValue(to, CloneValue(f.GetValue(from), map));
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            Object unityObject = value as Object;
            if (!ReferenceEquals(unityObject, null)) { Object mapped; return map.TryGetValue(unityObject, out mapped) ? mapped : value; }
            Type type = value.GetType();
            if (type.IsValueType || value is string || value is Type) return value;
            if (value is Delegate) return null;
            Array array = value as Array;
            if (array != null)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(CloneValue(item, map));
                return list;
            }
            // A UnityEvent field gets a fresh, empty event, so persistent listeners on the source
            // are not carried over, unlike Unity's Instantiate, which copies them.
            if (value is Events.UnityEventBase) return Activator.CreateInstance(type);
            if (type.IsSerializable && !(value is IDictionary))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, map);
                return copy;
            }
            // Dictionaries and objects of non-serializable classes are passed on by reference, so
            // the clone and the source share them. Unity does not copy such fields, and there the
            // clone keeps what its own field initializers set.
            return value;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal float resumeAt = float.NegativeInfinity;
        internal bool realtime;
        internal Coroutine waitFor;

        internal void Step()
        {
            resumeAt = float.NegativeInfinity;
            while (!done)
            {
                if (stack.Count == 0) { done = true; return; }
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); done = true; return; }
                if (done) return;
                if (!moved) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds) { resumeAt = Time.time + ((WaitForSeconds)y).seconds; realtime = false; return; }
                if (y is WaitForSecondsRealtime) { resumeAt = Time.realtimeSinceStartup + ((WaitForSecondsRealtime)y).seconds; realtime = true; return; }
                if (y is Coroutine) { if (((Coroutine)y).done) continue; waitFor = (Coroutine)y; return; }
                if (y is IEnumerator) { stack.Push((IEnumerator)y); continue; }
                // Any other yielded object resumes the coroutine on the next frame, as null does
                // in Unity. Unity gives its other yield instructions their own timing.
                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 and can be assigned, unlike Unity, where Screen.width
        /// and Screen.height are read-only and report the real window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum KeyCode
    {
        /// <summary>
        /// Members are numbered 0, 1, 2 and so on in declaration order, unlike Unity's KeyCode,
        /// where for example A is 97, so casts between KeyCode and int differ from Unity's.
        /// </summary>
        None, Backspace, Tab, Return, Escape, Space, Delete, UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift, RightShift, LeftControl, RightControl, Mouse0, Mouse1
    }

    /// <summary>Input as the host sets it for each frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        private static readonly bool[] held = new bool[3], wasHeld = new bool[3], frameHeld = new bool[3];
        public static Vector3 mousePosition;

        /// <summary>The key is down for the next frame.</summary>
        public static void PressKey(KeyCode key) { pressed.Add(key); }
        /// <summary>Holds or releases a mouse button from the next frame on.</summary>
        public static void SetMouseButton(int button, bool isHeld) { held[button] = isHeld; }

        internal static void BeginFrame() { down.Clear(); down.UnionWith(pressed); pressed.Clear(); Array.Copy(held, frameHeld, 3); }
        internal static void EndFrame() { down.Clear(); Array.Copy(frameHeld, wasHeld, 3); }
        internal static void Reset() { pressed.Clear(); down.Clear(); Array.Clear(held, 0, 3); Array.Clear(wasHeld, 0, 3); Array.Clear(frameHeld, 0, 3); mousePosition = Vector3.zero; }

        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetMouseButton(int button) { return frameHeld[button]; }
        public static bool GetMouseButtonDown(int button) { return frameHeld[button] && !wasHeld[button]; }
        public static bool GetMouseButtonUp(int button) { return !frameHeld[button] && wasHeld[button]; }
    }

    public static class Debug
    {
        public static Action<string> sink = Console.WriteLine;
        /// <summary>
        /// Messages go to sink, which is the console by default, with a bracketed prefix, rather
        /// than to Unity's console and log.
        /// </summary>
        public static void Log(object message) { sink("[Unity] " + message); }
        public static void LogWarning(object message) { sink("[Unity warning] " + message); }
        public static void LogError(object message) { sink("[Unity error] " + message); }
        public static void LogException(Exception ex) { sink("[Unity exception] " + ex); }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Engine.objects) if (!o.destroyed && o is T) list.Add((T)o);
            return list.ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            Object o;
            // Any path yields an object: a new empty T named after the path, cached until it is
            // destroyed. Unity returns only its own built-in resources.
            if (!builtin.TryGetValue(path, out o) || o.destroyed) { o = new T(); o.name = path; builtin[path] = o; }
            return (T)o;
        }
    }

    /// <summary>Public fields only, as the engine serialises them, done by System.Text.Json.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { PublicFieldsOnly } }
        };

        /// <summary>
        /// Only public fields are kept, unlike Unity's JsonUtility, which also serialises private
        /// fields marked SerializeField. Dictionaries are handled here by System.Text.Json, whereas
        /// Unity leaves them out.
        /// </summary>
        private static void PublicFieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                FieldInfo field = info.Properties[i].AttributeProvider as FieldInfo;
                if (field == null || field.IsNotSerialized) info.Properties.RemoveAt(i);
            }
        }

        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            return JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions(options) { WriteIndented = prettyPrint });
        }
        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            return JsonSerializer.Deserialize(json, type, options);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        internal string sceneName;
        public string name { get { return sceneName; } }
        public bool IsValid() { return handle > 0; }
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.transform.parentT == null && go.sceneHandle == handle) roots.Add(go);
            return roots.ToArray();
        }
    }

    public static class SceneManager
    {
        internal const int AssetHandle = -1;
        internal const int DontDestroyHandle = int.MaxValue;
        internal static int activeHandle = 1;
        private static string activeName = string.Empty;
        private static int lastHandle = 1;

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>The host's hook that builds a scene's objects by name.</summary>
        public static Action<string> sceneBuilder;

        internal static void ResetScenes() { sceneLoaded = null; activeHandle = lastHandle = 1; activeName = string.Empty; }

        internal static Scene SceneFor(int handle)
        {
            if (handle == DontDestroyHandle) return new Scene { handle = handle, sceneName = "DontDestroyOnLoad" };
            if (handle == activeHandle) return new Scene { handle = handle, sceneName = activeName };
            return new Scene { handle = handle < 0 ? 0 : handle, sceneName = string.Empty };
        }

        public static Scene GetActiveScene() { return SceneFor(activeHandle); }

        public static void LoadScene(string sceneName)
        {
            // The old scene's roots are destroyed and the new scene is built before this call
            // returns, whereas Unity's LoadScene completes the load on the next frame. Any scene
            // name is accepted and handed to sceneBuilder.
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.sceneHandle == activeHandle && go.transform.parentT == null) Engine.DestroyNow(go);
            Engine.FlushDestroy();
            activeHandle = ++lastHandle;
            activeName = sceneName;
            if (sceneBuilder != null) sceneBuilder(sceneName);
            var handler = sceneLoaded;
            if (handler != null) handler(GetActiveScene(), LoadSceneMode.Single);
        }
    }
}
