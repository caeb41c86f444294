// Stand-in for Unity's player loop, Time, Input and coroutines. EngineLoop.Frame is host-only (not
// Unity's): the host calls it to run one frame. Input.Press/Hold are host-only too: they set which
// keys Input reports down.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame: advances Time, calls Start (once) then Update, FixedUpdate and
        /// LateUpdate on every live enabled behaviour active in hierarchy, steps coroutines, applies
        /// pending Destroys and clears the keys pressed for this frame.</summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.s_time += deltaTime;
            Time.deltaTime = Time.fixedDeltaTime = deltaTime;
            Time.frameCount++;
            Input.BeginFrame();
            s_behaviours.RemoveAll(b => b.m_destroyed);
            MonoBehaviour[] all = s_behaviours.ToArray();
            foreach (MonoBehaviour b in all) if (Live(b) && !b.m_started) { b.m_started = true; Send(b, "Start"); }
            // FixedUpdate runs exactly once per frame here, after every Update and with
            // fixedDeltaTime equal to deltaTime. Unity runs it zero or more times per frame on its
            // own fixed step, before Update.
            foreach (string msg in new[] { "Update", "FixedUpdate", "LateUpdate" })
                foreach (MonoBehaviour b in all) if (Live(b) && b.m_started) Send(b, msg);
            // Coroutines resume after LateUpdate here, whereas Unity resumes code after yield null
            // and WaitForSeconds once Update has run and before LateUpdate.
            StepCoroutines();
            Object.ApplyPendingDestroys();
            Input.EndFrame();
        }

        private static bool Live(MonoBehaviour b) => !b.m_destroyed && b.m_awoken && b.m_enabled && b.m_gameObject.activeInHierarchy;

        /// <summary>Calls a Unity message (private or public, no parameters) if the type has one;
        /// an exception is logged and swallowed, as Unity does. An IEnumerator result runs as a
        /// coroutine.</summary>
        internal static void Send(object target, string msg)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, msg), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, msg)] = m;
            }
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Log(ex.InnerException); }
        }

        private static void Log(Exception ex) => Console.Error.WriteLine(ex);

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.m_gameObject.activeInHierarchy)
            {
                Console.Error.WriteLine($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { m_owner = owner, m_routine = routine };
            s_coroutines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            object y;
            try
            {
                if (!c.m_routine.MoveNext()) { c.m_done = true; return; }
                y = c.m_routine.Current;
            }
            catch (Exception ex) { Log(ex); c.m_done = true; return; }
            c.m_frame = Time.frameCount;
            c.m_wait = null;
            c.m_resumeAt = y is WaitForSeconds w ? Time.s_time + w.m_seconds : 0;
            if (y is IEnumerator e) c.m_wait = StartRoutine(c.m_owner, e);
            else if (y is Coroutine k) c.m_wait = k;
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_done) continue;
                if (!Object.Alive(c.m_owner) || !c.m_owner.m_gameObject.activeInHierarchy) { c.m_done = true; continue; }
                if (c.m_frame >= Time.frameCount || (c.m_wait != null && !c.m_wait.m_done) || Time.s_time + 1e-5 < c.m_resumeAt) continue;
                Step(c);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal Coroutine m_wait;
        internal double m_resumeAt;
        internal int m_frame;
        internal bool m_done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public static class Time
    {
        internal static double s_time;
        public static float time => (float)s_time;
        /// <summary>
        /// Both setters are internal and Frame sets the two to the same value, while Unity lets any
        /// code set Time.fixedDeltaTime.
        /// </summary>
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_next = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>Host-only: the keys go down (GetKeyDown and GetKey) during the next Frame only.</summary>
        public static void Press(params KeyCode[] keys) => s_next.UnionWith(keys);

        /// <summary>Host-only: GetKey reports the key until it is released.</summary>
        public static void Hold(KeyCode key, bool down) { if (down) s_held.Add(key); else s_held.Remove(key); }

        internal static void BeginFrame() { s_down.UnionWith(s_next); s_next.Clear(); }
        internal static void EndFrame() => s_down.Clear();
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }
}
