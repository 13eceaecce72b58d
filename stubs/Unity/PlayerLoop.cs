// Stand-in for the Unity engine's player loop (UnityEngine): frames on real time, Start, Update and coroutines.
// Unity cannot run here; the Player (stubs/Player) calls RunFrame between its keyboard and screen commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        const float FRAME_SECONDS = 1f / 60f;

        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Coroutines run from this one list whatever becomes of the behaviour that started them,
        /// whereas Unity stops a behaviour's coroutines when its object is deactivated.
        /// </summary>
        static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static int frameCount;

        public static bool quitting { get; internal set; }

        /*
            One frame: Start once on each active behaviour not yet started, Update on the active ones,
            then the coroutines whose wait is over.
        */
        public static void RunFrame()
        {
            // Frames are spaced at least 1/60 s apart on the Stopwatch started with this class,
            // whereas Unity's frame rate follows vSync and Application.targetFrameRate.
            float wait = Time.unscaledTime + FRAME_SECONDS - (float)clock.Elapsed.TotalSeconds;
            if (wait > 0f)
            {
                Thread.Sleep(TimeSpan.FromSeconds(wait));
            }

            float now = (float)clock.Elapsed.TotalSeconds;
            Time.deltaTime = now - Time.unscaledTime;
            Time.unscaledTime = now;
            // Time.time is plain elapsed real time here, equal to unscaledTime, whereas in Unity
            // it follows Time.timeScale.
            Time.time = now;
            frameCount++;

            foreach (MonoBehaviour behaviour in ActiveBehaviours())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            }

            foreach (MonoBehaviour behaviour in ActiveBehaviours())
            {
                // There is no enabled flag, so every started behaviour on an active object gets
                // Update, whereas Unity skips disabled behaviours.
                if (behaviour.started && behaviour.gameObject.activeSelf)
                {
                    Call(behaviour, "Update");
                }
            }

            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                coroutine.Step();
            }
            coroutines.RemoveAll(coroutine => coroutine.done);

            Input.Release();
        }

        internal static Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            coroutine.Step(); // runs at once up to its first yield, as in Unity
            if (!coroutine.done)
            {
                coroutines.Add(coroutine);
            }
            return coroutine;
        }

        static List<MonoBehaviour> ActiveBehaviours()
        {
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            foreach (GameObject gameObject in GameObject.all.ToArray())
            {
                if (!gameObject.activeSelf)
                {
                    continue;
                }
                foreach (Component component in gameObject.components)
                {
                    if (component is MonoBehaviour behaviour)
                    {
                        behaviours.Add(behaviour);
                    }
                }
            }
            return behaviours;
        }

        // Start and Update are private in the scripts: found by name, as Unity does
        static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (info == null)
            {
                return;
            }

            try
            {
                if (info.Invoke(behaviour, null) is IEnumerator routine)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();

        internal bool done;

        int waitFrame;
        float waitTime;
        Coroutine waitCoroutine;
        AsyncOperation waitOperation;

        internal Coroutine(IEnumerator routine)
        {
            routines.Push(routine);
        }

        bool Ready()
        {
            return PlayerLoop.frameCount >= waitFrame && Time.time >= waitTime
                && (waitCoroutine == null || waitCoroutine.done)
                && (waitOperation == null || waitOperation.isDone);
        }

        // Runs the routine on to its next wait, once the current wait is over
        internal void Step()
        {
            if (done || !Ready())
            {
                return;
            }

            while (routines.Count > 0)
            {
                IEnumerator routine = routines.Peek();
                bool more;
                try
                {
                    more = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }

                if (!more)
                {
                    routines.Pop(); // a nested routine is over: its caller goes on
                    continue;
                }

                object current = routine.Current;
                if (current is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }

                Wait(current);
                return;
            }
            done = true;
        }

        void Wait(object instruction)
        {
            waitFrame = PlayerLoop.frameCount + 1;
            waitTime = 0f;
            waitCoroutine = instruction as Coroutine;
            waitOperation = instruction as AsyncOperation;

            if (instruction is WaitForSeconds seconds)
            {
                waitTime = Time.time + seconds.seconds;
            }
            else if (instruction is WaitForSecondsRealtime realtime)
            {
                waitTime = Time.unscaledTime + realtime.waitTime;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool finished;

        public bool isDone
        {
            get { return finished; }
            internal set { finished = value; }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        LinuxPlayer,
    }

    public static class Application
    {
        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
            }
        }

        public static void Quit()
        {
            // Only raises the quitting flag; nothing in this class stops the frames, whereas
            // Unity's Quit shuts the player down.
            PlayerLoop.quitting = true;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here, whereas Unity reports the real screen or window size.
        /// </summary>
        public static int width { get; } = 1280;
        public static int height { get; } = 720;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            // Every level goes to standard error with no stack trace, and warnings and errors are
            // marked only by a prefix, whereas Unity's console keeps the level and a stack trace
            // for each entry.
            Console.Error.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            LogError(exception);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            LogWarning(string.Format(format, args));
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Math.Clamp(t, 0f, 1f);
        }

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }
    }

    public enum KeyCode
    {
        None,
        Escape,
        Equals,
        Minus,
        Plus,
        KeypadPlus,
        KeypadMinus,
        F1,
        LeftControl,
        RightControl,
        LeftCommand,
        RightCommand,
        RightAlt,
        AltGr,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetKey(KeyCode key)
        {
            return held.Contains(key);
        }

        // Keys are held for one frame, so each one went down on that frame
        public static bool GetKeyDown(KeyCode key)
        {
            return held.Contains(key);
        }

        // The Player's keyboard and mouse wheel, for the next frame
        public static void Press(IEnumerable<KeyCode> keys, float scrollY = 0f)
        {
            held.UnionWith(keys);
            mouseScrollDelta = new Vector2(0f, scrollY);
        }

        internal static void Release()
        {
            held.Clear();
            mouseScrollDelta = new Vector2(0f, 0f);
        }
    }
}
