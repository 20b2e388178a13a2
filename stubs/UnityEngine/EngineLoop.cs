// Stand-in for the engine (Unity): the frame loop, time, keyboard input, the log and the screen.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Whoever drives the game (the example, a test) calls Frame once per frame. Per frame: Time advances, Start runs
    // once on behaviours that have not started, FixedUpdate as many times as fixed steps fall due, then Update, the
    // due Invokes, LateUpdate; all on live, enabled MonoBehaviours of active game objects.
    public static class EngineLoop
    {
        // Every live game object, in creation order.
        public static readonly List<GameObject> Objects = new List<GameObject>();

        public sealed class PendingInvoke
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Rate;
        }

        public static readonly List<PendingInvoke> Invokes = new List<PendingInvoke>();

        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        // Longest stretch of game time worked off in fixed steps in one frame, as the engine's maximum delta time.
        private const float MostFixedCatchUp = 0.3333333f;

        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.time += dt;
            Time.deltaTime = dt;
            Time.realtimeSinceStartup += dt;
            float frameTime = Time.time;

            foreach (MonoBehaviour b in Live())
            {
                if (b.started || !Runs(b)) continue;
                b.started = true;
                Send(b, "Start");
            }

            float step = Time.fixedDeltaTime;
            if (Time.fixedTime > frameTime) Time.fixedTime = frameTime;
            if (step > 0f)
            {
                int most = Math.Max(1, (int)Math.Ceiling(Math.Min(dt, MostFixedCatchUp) / step - 1e-4));
                for (int i = 0; i < most && Time.fixedTime + step <= frameTime + 1e-5f; i++)
                {
                    Time.fixedTime += step;
                    // Inside FixedUpdate the engine's clock reads the fixed step's time and length.
                    Time.time = Time.fixedTime;
                    Time.deltaTime = step;
                    Each("FixedUpdate");
                }
                if (Time.fixedTime + step <= frameTime) Time.fixedTime = frameTime;
                Time.time = frameTime;
                Time.deltaTime = dt;
            }

            Each("Update");
            RunInvokes();
            Each("LateUpdate");
            Input.EndFrame();
        }

        private static List<MonoBehaviour> Live()
        {
            var live = new List<MonoBehaviour>();
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (c is MonoBehaviour b && b.enabledFlag && !b.destroyed) live.Add(b);
            }
            return live;
        }

        private static bool Runs(MonoBehaviour b) =>
            !b.destroyed && b.awoken && b.enabledFlag && b.gameObjectRef != null && !b.gameObjectRef.destroyed && b.gameObjectRef.activeInHierarchy;

        private static void Each(string message)
        {
            foreach (MonoBehaviour b in Live())
                if (b.started && Runs(b)) Send(b, message);
        }

        // Invokes wait while their object is inactive and are dropped with it when destroyed.
        private static void RunInvokes()
        {
            foreach (PendingInvoke p in Invokes.ToArray())
            {
                MonoBehaviour b = p.Target;
                if (b == null)
                {
                    Invokes.Remove(p);
                    continue;
                }
                if (p.Due > Time.time || !b.gameObjectRef.activeInHierarchy) continue;
                if (p.Rate > 0f) p.Due += p.Rate;
                else Invokes.Remove(p);
                Send(b, p.Method);
            }
        }

        // The parameterless instance method of that name, any visibility, the most derived declaration.
        public static MethodInfo FindMessage(Type type, string message)
        {
            if (s_methods.TryGetValue((type, message), out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_methods[(type, message)] = found;
            return found;
        }

        // Calls the message if the component has it; an exception is logged, as the engine does, and the loop goes on.
        public static void Send(Component c, string message)
        {
            MethodInfo m = FindMessage(c.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Exception inner = e.InnerException ?? e;
                Debug.Report(inner.GetType().Name + ": " + inner.Message, inner.StackTrace ?? "", LogType.Exception);
            }
        }
    }

    // Set by whoever drives the frames; EngineLoop.Frame advances them.
    public static partial class Time
    {
        public static float time;
        public static float deltaTime;
        public static float fixedTime;
        public static float fixedDeltaTime = 0.02f;
        public static int frameCount;
        public static float realtimeSinceStartup;
    }

    // Keys are pressed and let go by the driver (SetKey); GetKeyDown holds until the end of the next frame.
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (s_held.Add(key)) s_pressed.Add(key);
            }
            else s_held.Remove(key);
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_pressed.Contains(key);

        internal static void EndFrame() => s_pressed.Clear();
    }

    // Writes to the console and raises Application.logMessageReceived.
    public static partial class Debug
    {
        public static void Log(object message) => Report(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Log);

        public static void LogWarning(object message) => Report(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Warning);

        public static void LogError(object message) => Report(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);

        internal static void Report(string condition, string stackTrace, LogType type)
        {
            System.Console.WriteLine(type == LogType.Log ? condition : type + ": " + condition);
            Application.Raise(condition, stackTrace, type);
        }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static partial class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }
}
