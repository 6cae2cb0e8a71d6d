// Stand-in for the Unity engine's coroutines: null waits a frame, WaitForSeconds(Realtime) wait on Time,
// a nested IEnumerator or Coroutine runs to its end first. The loop steps them after Update.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public partial class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal float resumeAt;
        internal Coroutine waitingFor;
        internal bool done;

        // Runs the coroutine until its next wait; returns false once it has ended.
        internal bool Step()
        {
            if (done) return false;
            if (waitingFor != null && !waitingFor.done) return true;
            if (Time.time < resumeAt) return true;
            waitingFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (System.Exception e) { Debug.LogException(e); done = true; return false; }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: resumeAt = Time.time + w.seconds; return true;
                    // This stub counts real-time waits on Time.time, like scaled waits, unlike
                    // Unity, which waits on unscaled real time that Time.timeScale does not
                    // affect.
                    case WaitForSecondsRealtime w: resumeAt = Time.time + w.seconds; return true;
                    case Coroutine c: waitingFor = c; return true;
                    case IEnumerator nested: stack.Push(nested); continue;
                    default: resumeAt = Time.time + StandInLoop.Step / 2; return true;
                }
            }
            done = true;
            return false;
        }
    }

    public partial class MonoBehaviour
    {
        [System.NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            coroutines.Add(c);
            if (!c.Step()) coroutines.Remove(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines) c.done = true;
            coroutines.Clear();
        }

        internal void StepCoroutines()
        {
            foreach (var c in coroutines.ToArray())
                if (!c.Step()) coroutines.Remove(c);
        }
    }
}
