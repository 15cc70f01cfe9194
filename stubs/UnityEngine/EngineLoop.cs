/*
 * Stand-in for the Unity engine's player loop, Time, Input, Debug and coroutines. EngineLoop is not
 * part of Unity's API: it is the one class through which a host presses keys and runs frames. A
 * frame advances the clocks by a fixed step, sends Update, advances video players and coroutines,
 * sends LateUpdate, then carries out the destroys that are due. Written for this project's
 * plug-in; it is not Unity's code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>
        /// Fifty frames a second of game time.
        /// </summary>
        public const float FrameSeconds = 0.02f;

        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> PendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// GetKeyDown answers true for this key during the next frame only.
        /// </summary>
        public static void PressKey(KeyCode key)
        {
            Input.Press(key);
        }

        public static void RunSeconds(float seconds)
        {
            for (int frame = 0; frame < Math.Max(1, (int)Math.Round(seconds / FrameSeconds)); frame++)
            {
                RunFrame();
            }
        }

        public static void RunFrame()
        {
            Time.Advance(FrameSeconds);
            List<Component> components = GameObject.Live().Where(gameObject => gameObject.activeInHierarchy).SelectMany(gameObject => gameObject.ComponentList()).ToList();
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>())
            {
                if (IsRunning(behaviour))
                {
                    SendMessage(behaviour, "Update");
                }
            }
            foreach (Video.VideoPlayer player in components.OfType<Video.VideoPlayer>())
            {
                if (!player.destroyed && player.enabled)
                {
                    Guard(player.Advance);
                }
            }
            foreach (Coroutine coroutine in Coroutines.ToList())
            {
                if (coroutine.Owner == null || coroutine.Finished)
                {
                    Coroutines.Remove(coroutine);
                }
                else if (coroutine.Owner.gameObject.activeInHierarchy && Time.time >= coroutine.ResumeAt)
                {
                    Guard(coroutine.Step);
                }
            }
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>())
            {
                if (IsRunning(behaviour))
                {
                    SendMessage(behaviour, "LateUpdate");
                }
            }
            foreach (KeyValuePair<Object, float> pending in PendingDestroys.ToList())
            {
                if (Time.time >= pending.Value)
                {
                    PendingDestroys.Remove(pending);
                    pending.Key.DestroyNow();
                }
            }
            Input.EndFrame();
        }

        internal static void ScheduleDestroy(Object target, float dueTime)
        {
            PendingDestroys.Add(new KeyValuePair<Object, float>(target, dueTime));
        }

        internal static void StartCoroutine(Coroutine coroutine)
        {
            Coroutines.Add(coroutine);
            Guard(coroutine.Step);
        }

        /// <summary>
        /// Calls the parameterless method of that name, declared on the behaviour's type or a base,
        /// at any visibility; an exception is logged and the frame goes on, as in Unity.
        /// </summary>
        internal static void SendMessage(MonoBehaviour behaviour, string message)
        {
            MethodInfo method;
            string key = behaviour.GetType().AssemblyQualifiedName + ":" + message;
            lock (Messages)
            {
                if (!Messages.TryGetValue(key, out method))
                {
                    for (Type type = behaviour.GetType(); type != null && method == null; type = type.BaseType)
                    {
                        method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    Messages[key] = method;
                }
            }
            if (method != null)
            {
                Guard(() => method.Invoke(behaviour, null));
            }
        }

        private static bool IsRunning(MonoBehaviour behaviour)
        {
            return !behaviour.destroyed && behaviour.awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception);
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; } = EngineLoop.FrameSeconds;

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
        }
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return Down.Contains(key);
        }

        internal static void Press(KeyCode key)
        {
            Down.Add(key);
        }

        internal static void EndFrame()
        {
            Down.Clear();
        }
    }

    /// <summary>
    /// Prints as the loader's console shows the engine's log.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Write("Info", message);
        }

        public static void LogError(object message)
        {
            Write("Error", message);
        }

        public static void LogException(Exception exception)
        {
            Write("Error", exception);
        }

        private static void Write(string level, object message)
        {
            Console.Out.WriteLine(string.Format("[{0,-7}:{1,10}] {2}", level, "Unity Log", message));
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    /// <summary>
    /// Runs to its first yield when started; a WaitForSeconds resumes it once game time has passed
    /// the delay, anything else on the next frame.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            this.routine = routine;
        }

        internal MonoBehaviour Owner { get; }
        internal float ResumeAt { get; private set; }
        internal bool Finished { get; private set; }

        internal void Step()
        {
            Finished = true;
            if (!routine.MoveNext())
            {
                return;
            }
            Finished = false;
            WaitForSeconds wait = routine.Current as WaitForSeconds;
            ResumeAt = wait == null ? Time.time + EngineLoop.FrameSeconds : Time.time + wait.Seconds;
        }
    }
}
