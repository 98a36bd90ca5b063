// Stand-in for Unity's Behaviour and MonoBehaviour: enabled state, engine messages found by name, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool isEnabled = true, isDying;

        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; Refresh(); }
        }

        public bool isActiveAndEnabled => isEnabled && !isDying && gameObject is object && gameObject.activeInHierarchy;

        internal virtual void Refresh() { }

        internal void Shutdown()
        {
            isDying = true;
            Refresh();
            (this as MonoBehaviour)?.SendDestroy();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly string[] names = Enum.GetNames(typeof(Msg));
        static readonly Dictionary<Type, MethodInfo[]> table = new Dictionary<Type, MethodInfo[]>();
        Delegate[] messages;
        internal bool awakeDone, startDone, isLive, destroySent;
        internal int execOrder;

        /// Awake once the object is active in the hierarchy, then OnEnable/OnDisable as it goes live or not.
        internal override void Refresh()
        {
            if (wasDestroyed || gameObject is null) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awakeDone)
            {
                awakeDone = true;
                Send(Msg.Awake);
                active = gameObject.activeInHierarchy;
            }
            bool shouldLive = active && isEnabled && !isDying && !wasDestroyed;
            if (shouldLive && !isLive) { isLive = true; Send(Msg.OnEnable); }
            else if (!shouldLive && isLive) { isLive = false; Send(Msg.OnDisable); }
            if (!active) StopAllCoroutines();
        }

        internal void SendDestroy()
        {
            if (!awakeDone || destroySent) return;
            destroySent = true;
            StopAllCoroutines();
            Send(Msg.OnDestroy);
        }

        /// Runs one engine message; like Unity, an exception is logged and the loop goes on.
        internal void Send(Msg message)
        {
            messages ??= Bind();
            Delegate d = messages[(int)message];
            if (d is null) return;
            try
            {
                if (d is Action a) a();
                else StartCoroutine(((Func<IEnumerator>)d)());
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        Delegate[] Bind()
        {
            if (!table.TryGetValue(GetType(), out MethodInfo[] methods))
                table[GetType()] = methods = Array.ConvertAll(names, n => Message(this, n));
            return Array.ConvertAll(methods, m =>
                m is null ? null :
                m.ReturnType == typeof(void) ? Delegate.CreateDelegate(typeof(Action), this, m) :
                m.ReturnType == typeof(IEnumerator) ? Delegate.CreateDelegate(typeof(Func<IEnumerator>), this, m) : null);
        }

        /// The parameterless instance method of that name, public or private, on the type or a base below MonoBehaviour.
        internal static MethodInfo Message(object target, string name)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this, null);
    }

    /// Engine messages in the order Unity raises them to one behaviour.
    internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// A running coroutine: a stack of iterators (a yielded IEnumerator runs nested) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal double resumeAt;
        internal int frame;
        internal bool done;

        internal Coroutine() { }
    }
}
