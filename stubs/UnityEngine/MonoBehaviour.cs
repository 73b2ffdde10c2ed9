// Stand-in for the Unity engine (Behaviour, MonoBehaviour messages, coroutines, Invoke, Time), written from the add-on's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && m_gameObject != null && m_gameObject.activeInHierarchy)
                {
                    if (value) EngineLoop.Activate(mb);
                    else mb.SendDisable();
                }
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    /// <summary>A script: its messages (found by reflection, cached per type) are sent by EngineLoop.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_started, m_enableSent;
        [NonSerialized] internal Messages m_messages;
        [NonSerialized] internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        [NonSerialized] internal readonly List<InvokeEntry> m_invokes = new List<InvokeEntry>();
        [NonSerialized] internal int m_order;

        internal void Send(MethodInfo method)
        {
            if (method == null) return;
            try
            {
                var result = method.Invoke(this, null);
                if (result is IEnumerator routine) StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
        }
        internal void SendDisable()
        {
            if (!m_enableSent) return;
            m_enableSent = false;
            Send(m_messages.OnDisable);
        }
        internal void SendDestroy()
        {
            StopAllCoroutines();
            m_invokes.Clear();
            if (!m_awoken || m_destroyed) return;
            m_awoken = false;
            Send(m_messages.OnDestroy);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            EngineLoop.StartRoutine(c);
            return c;
        }
        /// <summary>
        /// A name that matches no method throws here, because the lookup result is invoked without
        /// a check; Unity instead logs an error and starts nothing.
        /// </summary>
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)GetType().GetMethod(methodName, Messages.Flags)!.Invoke(this, null));
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in m_coroutines.ToArray()) if (c.m_root == routine) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in m_coroutines.ToArray()) c.Stop(); }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            m_invokes.Add(new InvokeEntry { method = GetType().GetMethod(methodName, Messages.Flags), name = methodName, due = Time.time + time, rate = repeatRate });
        public void CancelInvoke() => m_invokes.Clear();
        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.name == methodName);

        public static void print(object message) => Debug.Log(message);

        internal sealed class InvokeEntry
        {
            public MethodInfo method;
            public string name;
            public float due, rate;
        }

        /// <summary>The message methods of one script type, looked up once.</summary>
        internal sealed class Messages
        {
            internal const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy;
            public int Order;

            public static Messages For(Type type)
            {
                if (s_cache.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                    Update = Find(type, "Update"), FixedUpdate = Find(type, "FixedUpdate"), LateUpdate = Find(type, "LateUpdate"),
                    OnGUI = Find(type, "OnGUI"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                    Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                };
                return s_cache[type] = m;
            }
            static MethodInfo Find(Type type, string name)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) return m;
                }
                return null;
            }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    /// <summary>A running coroutine: a stack of enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_resumeAt;
        internal int m_waitFrame;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Push(routine);
        }
        internal void Stop() { m_done = true; m_owner.m_coroutines.Remove(this); }

        /// <summary>Whether the thing the coroutine yielded still holds it back in the given phase.</summary>
        internal bool Waiting(EngineLoop.Phase phase)
        {
            bool nextUpdate = phase != EngineLoop.Phase.Update || Time.frameCount <= m_waitFrame;
            switch (m_wait)
            {
                case WaitForSeconds _: return nextUpdate || Time.time < m_resumeAt;
                case WaitForFixedUpdate _: return phase != EngineLoop.Phase.Fixed;
                case WaitForEndOfFrame _: return phase != EngineLoop.Phase.EndOfFrame;
                case Coroutine other: return phase != EngineLoop.Phase.Update || !other.m_done;
                default: return nextUpdate;
            }
        }

        /// <summary>Runs the coroutine until its next wait; nested enumerators run at once.</summary>
        internal void Advance()
        {
            while (!m_done && m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, m_owner); Stop(); return; }
                if (!more) { m_stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = y;
                m_waitFrame = Time.frameCount;
                if (y is WaitForSeconds w) m_resumeAt = Time.time + w.m_Seconds;
                return;
            }
            if (!m_done) Stop();
        }
    }

    public static class Time
    {
        internal static float s_time, s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_fixedTime;
        internal static bool s_inFixedStep;
        internal static double s_timeAsDouble;
        internal static int s_frameCount;

        public static float time => s_inFixedStep ? s_fixedTime : s_time;
        public static double timeAsDouble => s_timeAsDouble;
        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_frameCount;
        /// <summary>The host's clock: unscaled time since the engine started (advanced by EngineLoop.Step, not the wall clock).</summary>
        public static float realtimeSinceStartup => s_unscaledTime;
    }
}
