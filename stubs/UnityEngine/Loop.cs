// Stand-in for the Unity engine (player loop, Time, coroutines, Debug, Application): plain working replacement, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    // Stand-in only: drives frames the way Unity's player loop would. Time is simulated, never the wall clock.
    public static class StandInLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        // One frame: Time advances by dt, then pending Starts, Updates, coroutines, LateUpdates, end-of-frame coroutines.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb._destroyed || !mb._onEnabled || mb._started) continue;
                mb._started = true;
                // Start may itself be a coroutine.
                if (Send(mb, "Start") is IEnumerator routine && mb._onEnabled) mb.StartCoroutine(routine);
            }
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (Running(mb)) Send(mb, "Update");
            }
            Resume(false);
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (Running(mb)) Send(mb, "LateUpdate");
            }
            Resume(true);
        }

        // Frames of dt until that many (unscaled) seconds have passed.
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            double end = Time.s_unscaled + seconds;
            while (Time.s_unscaled < end - 1e-6) Frame(dt);
        }

        // A new scene: every root object not kept by DontDestroyOnLoad is destroyed; time and kept objects go on.
        public static void LoadScene()
        {
            foreach (GameObject go in GameObject.s_live.ToArray())
            {
                if (go.transform._parent is null && !go._keepOnLoad) Object.DestroyImmediate(go);
            }
            Physics.ResetIgnored();
        }

        private static bool Running(MonoBehaviour mb) => !mb._destroyed && mb._onEnabled && mb._started;

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.s_live)
            {
                foreach (Component c in go._components)
                {
                    if (c is MonoBehaviour mb) list.Add(mb);
                }
            }
            return list;
        }

        // Invokes a message method (found by name, no parameters, on the type or its bases) through reflection.
        // An exception is logged and swallowed, as Unity does.
        internal static object Send(Object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // Our own base classes declare no messages, so the search stops at this assembly.
            for (Type t = type; t != null && t.Assembly != typeof(StandInLoop).Assembly; t = t.BaseType)
            {
                found = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_messages[(type, message)] = found;
            return found;
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            s_coroutines.Add(c);
            c.Step();
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_coroutines)
            {
                if (ReferenceEquals(c._owner, owner)) c.Stop();
            }
        }

        private static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.Ready(endOfFrame)) c.Step();
            }
            s_coroutines.RemoveAll(c => c._finished);
        }
    }

    public static class Time
    {
        internal static double s_time;
        // Unscaled and "real" time are the same simulated clock here.
        internal static double s_unscaled;

        public static float time => (float)s_time;

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float smoothDeltaTime { get; private set; }

        public static float realtimeSinceStartup => (float)s_unscaled;

        public static int frameCount { get; private set; }

        /// <summary>
        /// Any value is kept here, including a negative one, which would make time run backwards.
        /// Unity rejects a negative timeScale with an error.
        /// </summary>
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            // No cap is applied. Whatever dt is passed to Frame becomes deltaTime in full, while
            // Unity limits deltaTime to Time.maximumDeltaTime.
            deltaTime = dt * timeScale;
            s_unscaled += dt;
            s_time += deltaTime;
            // A running average that settles on a steady frame time.
            smoothDeltaTime = frameCount == 1 ? deltaTime : smoothDeltaTime + (deltaTime - smoothDeltaTime) * 0.2f;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // Scaled time, measured from each yield (one instance may be cached and yielded again and again).
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    // Unscaled time, measured from each yield.
    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float seconds)
        {
            waitTime = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private enum Wait { NextFrame, Seconds, Realtime, EndOfFrame }

        internal readonly MonoBehaviour _owner;
        internal readonly IEnumerator _routine;
        internal bool _finished;
        private Wait _wait;
        private double _until;
        private int _yieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal void Stop()
        {
            _finished = true;
        }

        internal bool Ready(bool endOfFrame)
        {
            if (_finished) return false;
            if (endOfFrame) return _wait == Wait.EndOfFrame;
            switch (_wait)
            {
                case Wait.NextFrame: return Time.frameCount > _yieldFrame;
                case Wait.Seconds: return Time.frameCount > _yieldFrame && Time.s_time + 1e-5 >= _until;
                case Wait.Realtime: return Time.frameCount > _yieldFrame && Time.s_unscaled + 1e-5 >= _until;
                default: return false;
            }
        }

        // Runs the routine to its next yield and notes what it waits for.
        internal void Step()
        {
            bool more;
            try
            {
                more = _routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more || _finished)
            {
                _finished = true;
                return;
            }
            object current = _routine.Current;
            _yieldFrame = Time.frameCount;
            switch (current)
            {
                case WaitForSeconds w:
                    _wait = Wait.Seconds;
                    _until = Time.s_time + w.m_Seconds;
                    break;
                case WaitForSecondsRealtime r:
                    _wait = Wait.Realtime;
                    _until = Time.s_unscaled + r.waitTime;
                    break;
                case WaitForEndOfFrame _:
                    _wait = Wait.EndOfFrame;
                    break;
                // Anything else waits exactly one frame here, including null, another Coroutine or
                // a nested IEnumerator. In Unity, yielding a Coroutine waits until it finishes,
                // and yielding an IEnumerator runs it as a nested routine.
                default:
                    _wait = Wait.NextFrame;
                    break;
            }
        }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    // Each overload is its own method (Harmony patches single overloads). Lines print as the BepInEx console shows Unity's log.
    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);

        public static void Log(object message, Object context) => Write(LogType.Log, message);

        public static void LogWarning(object message) => Write(LogType.Warning, message);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);

        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogError(object message, Object context) => Write(LogType.Error, message);

        public static void LogException(Exception exception) => WriteException(exception);

        public static void LogException(Exception exception, Object context) => WriteException(exception);

        private static void Write(LogType type, object message)
        {
            string text = message == null ? "Null"
                : message is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
                : message.ToString();
            Emit(type, text, new System.Diagnostics.StackTrace(2, false).ToString());
        }

        private static void WriteException(Exception exception)
        {
            if (exception == null) return;
            Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        }

        private static void Emit(LogType type, string condition, string stackTrace)
        {
            string level = type == LogType.Log ? "Info" : type == LogType.Warning ? "Warning" : "Error";
            string line = $"[{level,-7}:{"Unity Log",10}] {condition}";
            if (type == LogType.Exception && stackTrace.Length > 0) line += Environment.NewLine + "Stack trace:" + Environment.NewLine + stackTrace;
            Console.Out.WriteLine(line);
            Application.RaiseLog(condition, stackTrace, type);
        }
    }
}
