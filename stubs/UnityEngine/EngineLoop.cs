// Stand-in for the Unity engine: EngineLoop is the stand-in's own door for the host program (the real engine
// has no such class). The host drives frames with Step, sets keys and the mouse, and reads the IMGUI text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal enum Phase { Fixed, Update, EndOfFrame }

        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_routines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly List<Exception> s_exceptions = new List<Exception>();

        /// <summary>Runs one frame of deltaTime seconds (unscaled).</summary>
        public static void Step(float deltaTime)
        {
            Time.s_frameCount++;
            Input.BeginFrame();
            float scaled = deltaTime * Time.timeScale;
            Time.s_unscaledDeltaTime = deltaTime;
            Time.s_unscaledTime += deltaTime;
            Time.s_deltaTime = scaled;
            Time.s_time += scaled;
            Time.s_timeAsDouble += scaled;
            RunStarts();
            while (Time.fixedDeltaTime > 0f && Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-5f)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixedStep = true;
                try
                {
                    Send(b => b.m_messages.FixedUpdate);
                    if (Physics.autoSimulation) Physics.Simulate(Time.fixedDeltaTime);
                    RunRoutines(Phase.Fixed);
                }
                finally { Time.s_inFixedStep = false; }
            }
            RunStarts();
            Send(b => b.m_messages.Update);
            RunRoutines(Phase.Update);
            RunInvokes();
            Send(b => b.m_messages.LateUpdate);
            GUI.BeginFrame();
            Send(b => b.m_messages.OnGUI);
            GUI.EndFrame();
            RunRoutines(Phase.EndOfFrame);
            RunDestroys();
            s_behaviours.RemoveAll(b => b.m_destroyed);
        }

        /// <summary>Runs frames of step seconds until seconds have passed.</summary>
        public static void Run(float seconds, float step = 1f / 30f)
        {
            for (float t = 0f; t < seconds - 1e-6f; t += step) Step(Mathf.Min(step, seconds - t));
        }

        /// <summary>Holds (down) or releases a key; mouse buttons are KeyCode.Mouse0..Mouse6.</summary>
        public static void SetKey(KeyCode key, bool down) => Input.SetKey(key, down);
        public static Vector3 MousePosition { get => Input.s_mousePosition; set => Input.s_mousePosition = value; }
        public static void SetAxis(string axisName, float value) => Input.s_axes[axisName] = value;
        /// <summary>The strings drawn by IMGUI calls (labels, boxes, buttons) in the last frame's OnGUI.</summary>
        public static IReadOnlyList<string> GuiText => GUI.s_lastFrame;
        /// <summary>Where each of those strings was drawn (GUI coordinates, from the screen's top left), in the same order.</summary>
        public static IReadOnlyList<Rect> GuiRects => GUI.s_lastFrameRects;
        /// <summary>Makes the next frame's GUI.Button with this text report a click.</summary>
        public static void ClickGui(string text) => GUI.s_click = text;
        /// <summary>Exceptions the engine caught from messages and coroutines (it logs them and goes on).</summary>
        public static IReadOnlyList<Exception> Exceptions => s_exceptions;
        /// <summary>The flat ground every physics query sees: a horizontal plane at this height.</summary>
        public static float GroundHeight { get => Physics.s_groundHeight; set => Physics.s_groundHeight = value; }
        /// <summary>The layer of the ground (for layer masks); -1 turns the ground off.</summary>
        public static int GroundLayer { get => Physics.s_groundLayer; set => Physics.s_groundLayer = value; }
        /// <summary>The GameObject standing for the ground (it carries its TerrainCollider).</summary>
        public static GameObject Ground => Physics.GroundObject;

        /// <summary>The folder of Application.persistentDataPath (PlayerPrefs.txt lives there).</summary>
        public static string PersistentDataPath { get => Application.s_persistentDataPath; set { PlayerPrefs.s_values = null; Application.s_persistentDataPath = value; } }

        /// <summary>Destroys every object at once and clears the engine's static state (PlayerPrefs are saved first, as on quit).</summary>
        public static void Reset()
        {
            PlayerPrefs.Save();
            foreach (var go in SceneObjects.s_objects.ToArray())
                if (go.transform.m_parent == null) go.DestroyNow();
            SceneObjects.s_objects.Clear();
            SceneObjects.s_assets.Clear();
            s_behaviours.Clear(); s_pendingStart.Clear(); s_routines.Clear(); s_pendingDestroy.Clear(); s_exceptions.Clear();
            Time.s_time = Time.s_deltaTime = Time.s_unscaledTime = Time.s_unscaledDeltaTime = Time.s_fixedTime = 0f;
            Time.s_timeAsDouble = 0; Time.s_frameCount = 0; Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f;
            Input.Clear();
            GUI.Clear();
            PlayerPrefs.s_values = null;
            Physics.Clear();
            Random.InitState(0);
        }

        internal static void LogException(Exception e) => s_exceptions.Add(e);

        /// <summary>Awake (once) and OnEnable for a behaviour whose GameObject is active in the hierarchy.</summary>
        internal static void Activate(MonoBehaviour mb)
        {
            if (mb.m_destroyed) return;
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                mb.m_messages = MonoBehaviour.Messages.For(mb.GetType());
                int i = s_behaviours.Count, order = mb.m_messages.Order;
                while (i > 0 && s_behaviours[i - 1].m_messages.Order > order) i--;
                s_behaviours.Insert(i, mb);
                mb.Send(mb.m_messages.Awake);
            }
            if (mb.m_destroyed || !mb.enabled || mb.m_enableSent || !mb.gameObject.activeInHierarchy) return;
            mb.m_enableSent = true;
            mb.Send(mb.m_messages.OnEnable);
            if (!mb.m_started) s_pendingStart.Add(mb);
        }

        /// <summary>Sends OnEnable/OnDisable through a subtree whose active-in-hierarchy state changed.</summary>
        internal static void ActiveChanged(GameObject root, bool nowActive)
        {
            void Walk(Transform t, bool isRoot)
            {
                var go = t.m_gameObject;
                if (!isRoot && !go.m_activeSelf) return;
                foreach (var mb in go.m_components.OfType<MonoBehaviour>().ToArray())
                {
                    if (nowActive) Activate(mb);
                    else { mb.SendDisable(); mb.StopAllCoroutines(); }
                }
                foreach (var c in t.m_children.ToArray()) Walk(c, false);
            }
            Walk(root.transform, true);
        }

        internal static void ScheduleDestroy(Object obj, float due) => s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, due));

        internal static void StartRoutine(Coroutine c)
        {
            c.Advance();
            if (!c.m_done) s_routines.Add(c);
        }

        static bool Running(MonoBehaviour b) => !b.m_destroyed && b.m_started && b.enabled && b.gameObject.activeInHierarchy;

        static void Send(Func<MonoBehaviour, System.Reflection.MethodInfo> message)
        {
            foreach (var b in s_behaviours.ToArray())
            {
                var m = b.m_messages != null ? message(b) : null;
                if (m != null && Running(b)) b.Send(m);
            }
        }

        static void RunStarts()
        {
            while (s_pendingStart.Count > 0)
            {
                var batch = s_pendingStart.ToArray();
                s_pendingStart.Clear();
                foreach (var b in batch)
                {
                    if (b.m_started || b.m_destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                    b.m_started = true;
                    b.Send(b.m_messages.Start);
                }
            }
        }

        static void RunRoutines(Phase phase)
        {
            foreach (var c in s_routines.ToArray())
            {
                if (c.m_owner.m_destroyed) c.Stop();
                if (!c.m_done && !c.Waiting(phase)) c.Advance();
            }
            s_routines.RemoveAll(c => c.m_done);
        }

        static void RunInvokes()
        {
            foreach (var b in s_behaviours.ToArray())
            {
                if (b.m_invokes.Count == 0 || b.m_destroyed) continue;
                foreach (var i in b.m_invokes.ToArray())
                {
                    if (i.due > Time.time || !b.m_invokes.Contains(i)) continue;
                    if (i.rate > 0f) i.due += i.rate; else b.m_invokes.Remove(i);
                    b.Send(i.method);
                }
            }
        }

        static void RunDestroys()
        {
            for (int pass = 0; pass < 8 && s_pendingDestroy.Count > 0; pass++)
            {
                var due = s_pendingDestroy.Where(p => p.Value <= Time.time).ToList();
                if (due.Count == 0) return;
                s_pendingDestroy.RemoveAll(p => p.Value <= Time.time);
                foreach (var p in due) Object.DestroyImmediate(p.Key);
            }
        }
    }
}
