// Stand-in for the Unity engine's coroutines: yield instructions and the scheduler the frame loop runs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// Unlike Unity's, this class is not an IEnumerator, so it cannot be stepped by hand; the
    /// scheduler only polls keepWaiting.
    /// </summary>
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => predicate();
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    // Base of yieldable operations (the web request's); a coroutine waits until isDone.
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Only isDone exists here; Unity's AsyncOperation also has progress, priority,
        /// allowSceneActivation and a completed event.
        /// </summary>
        public virtual bool isDone { get; protected set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal object wait;
        internal int frame;     // first frame in which the wait may end
        internal double until;  // WaitForSeconds: scaled time to resume at
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public static partial class EngineHost
    {
        static readonly List<Coroutine> routines = new List<Coroutine>();

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner.destroyed || !owner.gameObject.activeInHierarchy)
            {
                Console.WriteLine($"Error: Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            routines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopRoutine(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            routines.Remove(c);
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in routines.ToArray())
                if (c.owner == (object)owner) StopRoutine(c);
        }

        static void Step(Coroutine c)
        {
            object y;
            try
            {
                if (!c.routine.MoveNext()) { Finish(c); return; }
                y = c.routine.Current;
            }
            catch (Exception e)
            {
                Report(e, c.owner);
                Finish(c);
                return;
            }
            if (y is IEnumerator nested) y = StartRoutine(c.owner, nested);
            c.wait = y;
            c.frame = Time.frames + (y is WaitForEndOfFrame && inFrame && !inEndOfFrame ? 0 : 1);
            if (y is WaitForSeconds w) c.until = Time.now + w.seconds;
        }

        // A finished coroutine resumes the ones waiting for it at once.
        static void Finish(Coroutine c)
        {
            StopRoutine(c);
            foreach (Coroutine w in routines.ToArray())
                if (w.wait == c && !w.done) Step(w);
        }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            if (Time.frames < c.frame) return false;
            if (c.wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            switch (c.wait)
            {
                case WaitForSeconds: return Time.now >= c.until - 1e-6;
                case Coroutine w: return w.done;
                case CustomYieldInstruction y: return !y.keepWaiting;
                case AsyncOperation a: return a.isDone;
                default: return true;
            }
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (Coroutine c in routines.ToArray())
            {
                if (c.done) continue;
                bool ready;
                try { ready = Ready(c, endOfFrame); }
                catch (Exception e) { Report(e, c.owner); StopRoutine(c); continue; }
                if (ready) Step(c);
            }
        }
    }
}
