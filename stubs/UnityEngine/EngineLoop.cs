// Stand-in for Unity's player loop (EngineLoop is not a Unity type), Time, Debug and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// Steps the stand-in engine. One FixedStep is one frame of Time.fixedDeltaTime: Start for behaviours not started
    /// yet, FixedUpdate, Time advances, Update, coroutines, LateUpdate, then pending Destroy calls take effect.
    public static class EngineLoop
    {
        internal static bool inFrame;
        static int frame;
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double due)> doomed = new List<(Object, double)>();

        public static void FixedStep()
        {
            inFrame = true;
            frame++;
            try
            {
                behaviours.RemoveAll(b => b.wasDestroyed);
                foreach (MonoBehaviour b in behaviours.ToArray()) Begin(b);
                Phase(Msg.FixedUpdate);
                Time.Advance();
                Phase(Msg.Update);
                StepCoroutines();
                Phase(Msg.LateUpdate);
                for (int i = 0; i < doomed.Count; i++)
                    if (doomed[i].due <= Time.now + Time.slack)
                    {
                        Object o = doomed[i].obj;
                        doomed.RemoveAt(i--);
                        Object.DestroyImmediate(o);
                    }
            }
            finally { inFrame = false; }
        }

        /// Destroys every object (OnDisable/OnDestroy run) and puts the clock back to zero.
        public static void Reset()
        {
            inFrame = false;
            foreach (Object o in Object.live.ToArray())
                if (o is GameObject g && g.transform.parentT is null) Object.DestroyImmediate(g);
            foreach (Object o in Object.live.ToArray()) Object.DestroyImmediate(o);
            behaviours.Clear();
            coroutines.Clear();
            doomed.Clear();
            frame = 0;
            Time.Reset();
        }

        internal static void Add(MonoBehaviour m)
        {
            m.execOrder = m.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].execOrder > m.execOrder) i--;
            behaviours.Insert(i, m);
        }

        internal static void ScheduleDestroy(Object obj, double due) => doomed.Add((obj, due));

        /// Live (active and enabled) behaviours get Start once, before their first update.
        static bool Begin(MonoBehaviour b)
        {
            if (!b.isLive || b.wasDestroyed) return false;
            if (!b.startDone)
            {
                b.startDone = true;
                b.Send(Msg.Start);
            }
            return b.isLive && !b.wasDestroyed;
        }

        static void Phase(Msg message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (Begin(b)) b.Send(message);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            c.stack.Push(routine);
            Advance(c);
            if (!c.done) coroutines.Add(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in coroutines)
                if (ReferenceEquals(c.owner, owner) && (routine is null || c.routine == routine)) c.done = true;
        }

        /// Runs the coroutine to its next yield: a yielded IEnumerator runs nested at once, and when it ends its parent goes on.
        static void Advance(Coroutine c)
        {
            c.frame = frame;
            while (true)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = top.Current;
                if (c.wait is WaitForSeconds w) c.resumeAt = Time.now + w.seconds;
                return;
            }
        }

        /// A coroutine waiting on this one goes on in the same frame, as in Unity.
        static void Finish(Coroutine c)
        {
            c.done = true;
            foreach (Coroutine k in coroutines.ToArray())
                if (k.wait == c && !k.done) Advance(k);
        }

        /// A yield resumes in a later frame: null (or anything else) the next one, WaitForSeconds once Time.time reaches
        /// it, a Coroutine once that one is done. Coroutines stop with their behaviour or when its object goes inactive.
        static void StepCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (c.frame == frame || c.wait is WaitForSeconds && Time.now + Time.slack < c.resumeAt || c.wait is Coroutine k && !k.done) continue;
                Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }
    }

    public static class Time
    {
        static double clock, fixedClock, unscaledClock;

        internal static double now => clock;
        /// Float steps never sum exactly: timers due within this much count as reached.
        internal const double slack = 1e-5;
        public static float time => (float)clock;
        public static float fixedTime => (float)fixedClock;
        public static float unscaledTime => (float)unscaledClock;
        public static float deltaTime { get; private set; } = 0.02f;
        public static float unscaledDeltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance()
        {
            clock += fixedDeltaTime;
            fixedClock += fixedDeltaTime;
            unscaledClock += fixedDeltaTime;
            deltaTime = unscaledDeltaTime = fixedDeltaTime;
        }

        internal static void Reset()
        {
            clock = fixedClock = unscaledClock = 0;
            deltaTime = unscaledDeltaTime = fixedDeltaTime = 0.02f;
        }
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        /// Every message logged so far, in order; a host reads (and may clear) it. Each is also written to stderr.
        public static readonly List<(LogType type, string message)> messages = new List<(LogType, string)>();

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            messages.Add((type, text));
            Console.Error.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");
        }
    }

    public static class Application
    {
        /// Settable in the stand-in: the host says whether this run is headless (default: a normal game run).
        public static bool isBatchMode { get; set; }
    }
}
