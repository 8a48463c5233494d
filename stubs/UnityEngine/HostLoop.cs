// Stand-in for the Unity engine's player loop, Time, Input and Debug. HostLoop is the driver API
// beyond Unity's (stepping the loop, pressing keys): the example and the tests use it, the add-on never does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class HostLoop
    {
        private class PendingInvoke { public MonoBehaviour Target; public string Method; public float Due; public float Repeat; }

        private static readonly List<PendingInvoke> s_invokes = new List<PendingInvoke>();
        private static readonly List<(Object obj, float due)> s_destroy = new List<(Object, float)>();
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pressedThisStep = new HashSet<KeyCode>();

        /// <summary>Work queued from other threads or libraries, run after the invokes of each step.</summary>
        internal static event Action AfterInvokes;

        /// <summary>Runs one frame: FixedUpdate (fixedSteps times, as a frame may run no physics step or several), Update and LateUpdate on every enabled behaviour, then due invokes and queued calls; time advances by dt.</summary>
        public static void Step(float dt = 0.02f, int fixedSteps = 1)
        {
            Time.deltaTime = dt;
            // Every step sets fixedDeltaTime to the frame's dt, while in Unity it keeps the value
            // it was set to.
            Time.fixedDeltaTime = dt;
            s_down.Clear(); s_down.UnionWith(s_pressedThisStep); s_pressedThisStep.Clear();

            for (int i = 0; i < fixedSteps; i++)
            {
                RunMessage("FixedUpdate");
                Physics.Simulate(dt);
                Time.fixedTime += dt;
            }
            // Start comes after this step's FixedUpdate calls, so a new behaviour gets its first
            // FixedUpdate one step later; Unity calls Start before a behaviour's first
            // FixedUpdate.
            foreach (Behaviour b in ActiveBehaviours())
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; b.CallMessage("Start"); }
            RunMessage("Update");
            RunMessage("LateUpdate");
            // Time moves only after Update and LateUpdate, so they read the previous frame's time,
            // and timeScale is never applied; Unity advances time before the frame's updates and
            // scales it by timeScale.
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            RunInvokes();
            AfterInvokes?.Invoke();
            RunDestroys();
        }

        public static void Steps(int count, float dt = 0.02f)
        {
            for (int i = 0; i < count; i++) Step(dt);
        }

        public static void Press(KeyCode key) { if (s_held.Add(key)) s_pressedThisStep.Add(key); }
        public static void Release(KeyCode key) => s_held.Remove(key);
        public static void ReleaseAll() { foreach (KeyCode k in s_held.ToArray()) Release(k); }

        /// <summary>Turns a scene object into an asset (a prefab): it leaves the scene and runs no messages.</summary>
        public static GameObject MakePrefab(GameObject go)
        {
            foreach (GameObject child in Transform.Walk(go, true))
            {
                child.m_isAsset = true;
                GameObject.s_scene.Remove(child);
            }
            return go;
        }

        /// <summary>Sets the graphics device the machine reports (Null for a headless server).</summary>
        public static void SetGraphicsDevice(Rendering.GraphicsDeviceType device) => SystemInfo.s_graphicsDeviceType = device;

        /// <summary>Sets whether the mesh's data can be read on the CPU (as its import settings would).</summary>
        public static void SetMeshReadable(Mesh mesh, bool readable) => mesh.m_isReadable = readable;

        internal static bool IsHeld(KeyCode key) => s_held.Contains(key);
        internal static bool WentDown(KeyCode key) => s_down.Contains(key);

        private static List<Behaviour> ActiveBehaviours()
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (GameObject go in GameObject.s_scene.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.m_components.ToArray())
                        if (c is Behaviour b && b.isActiveAndEnabled) list.Add(b);
            return list.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToList();
        }

        private static void RunMessage(string message)
        {
            foreach (Behaviour b in ActiveBehaviours())
                if (b.isActiveAndEnabled && b.m_started) b.CallMessage(message);
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
            => s_invokes.Add(new PendingInvoke { Target = target, Method = method, Due = Time.time + delay, Repeat = repeat });

        internal static void CancelInvokes(MonoBehaviour target, string method)
            => s_invokes.RemoveAll(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));

        internal static bool HasInvoke(MonoBehaviour target, string method)
            => s_invokes.Any(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));

        private static void RunInvokes()
        {
            foreach (PendingInvoke invoke in s_invokes.ToArray())
            {
                if (!s_invokes.Contains(invoke)) continue;
                if (!Object.IsAlive(invoke.Target)) { s_invokes.Remove(invoke); continue; }
                // A disabled behaviour's invokes still run; an inactive object's wait.
                if (invoke.Due > Time.time + 1e-5f || !invoke.Target.gameObject.activeInHierarchy) continue;
                if (invoke.Repeat > 0f) invoke.Due += invoke.Repeat; else s_invokes.Remove(invoke);
                invoke.Target.CallMessage(invoke.Method);
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay) => s_destroy.Add((obj, Time.time + delay));

        private static void RunDestroys()
        {
            foreach ((Object obj, float due) entry in s_destroy.ToArray())
            {
                if (entry.due > Time.time + 1e-5f) continue;
                s_destroy.Remove(entry);
                if (Object.IsAlive(entry.obj)) entry.obj.DestroyNow();
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        private static readonly DateTime s_processStart = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();
        /// <summary>Real time since the process started, as the engine's; it moves within a step.</summary>
        public static float realtimeSinceStartup => (float)(DateTime.UtcNow - s_processStart).TotalSeconds;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => HostLoop.IsHeld(key);
        public static bool GetKeyDown(KeyCode key) => HostLoop.WentDown(key);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static event Action<string, LogType> Logged;

        private static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine($"[{type}: Unity] {text}");
            Logged?.Invoke(text, type);
        }

        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogException(Exception ex) => Write(ex, LogType.Exception);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}
