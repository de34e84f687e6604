// Stand-in for Unity's coroutines and yield instructions: nested IEnumerators and Coroutines,
// null (next frame), WaitForSeconds (on the engine clock), WaitForEndOfFrame, WaitForFixedUpdate,
// async operations and custom yield instructions, resumed by the engine loop as Unity does.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Coroutine keeps a stack of running enumerators, so a yielded IEnumerator runs inside its
    /// caller, and records what it yielded and in which frame; the engine loop asks Ready twice a
    /// frame, after Update and at the end of the frame, to decide when Run goes on.
    /// </summary>
    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool done;
        public bool isDone { get { return Done(); } }
        internal virtual bool Done() { return done; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitingOn;
        int yieldFrame;
        bool yieldedBeforeEndOfFrame;
        float resumeTime;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }

        internal void Stop() { finished = true; }

        /// <summary>Whether the coroutine may go on in this phase of the frame.</summary>
        internal bool Ready(bool endOfFrame)
        {
            if (finished) return false;
            object w = waitingOn;
            if (w is WaitForEndOfFrame)
            {
                return endOfFrame && (EngineHost.frame > yieldFrame || yieldedBeforeEndOfFrame);
            }
            if (endOfFrame) return false;
            switch (w)
            {
                case null: return EngineHost.frame > yieldFrame;
                case WaitForSeconds _: return EngineHost.frame > yieldFrame && Time.time >= resumeTime;
                case Coroutine c: return c.finished;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                // WaitForFixedUpdate lands here and waits one frame like null, as the loop has no
                // fixed step; Unity resumes it after FixedUpdate.
                default: return EngineHost.frame > yieldFrame;
            }
        }

        /// <summary>Runs the coroutine up to its next yield.</summary>
        internal void Run()
        {
            while (!finished)
            {
                if (owner.destroyed || owner.go == null || !owner.go.activeInHierarchy)
                {
                    finished = true;
                    break;
                }
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                    finished = true;
                    break;
                }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) finished = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    stack.Push(nested);
                    continue;
                }
                waitingOn = y;
                yieldFrame = EngineHost.frame;
                yieldedBeforeEndOfFrame = EngineHost.phase != EngineHost.Phase.EndOfFrame && EngineHost.phase != EngineHost.Phase.Idle;
                if (y is WaitForSeconds ws) resumeTime = Time.time + ws.seconds;
                break;
            }
        }
    }
}
