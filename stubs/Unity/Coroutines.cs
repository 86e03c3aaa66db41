// Stand-in for the Unity engine's coroutines and yield instructions (not the real engine): stepped by the frame loop on the simulated clock.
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

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f)
                {
                    _until = Time.realtimeSinceStartup + waitTime;
                }

                if (Time.realtimeSinceStartup < _until)
                {
                    return true;
                }

                _until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => _predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }

        /// <summary>
        /// Only 0 or 1 here; Unity reports values in between while the operation runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }

    public class ResourceRequest : AsyncOperation
    {
        /// <summary>
        /// Finished as soon as it is made, while Unity completes a resource request on a later
        /// frame.
        /// </summary>
        internal ResourceRequest(Object asset)
        {
            this.asset = asset;
            isDone = true;
        }

        public Object asset { get; }
    }

    /// <summary>One running routine; a yielded IEnumerator (or CustomYieldInstruction) runs nested on its stack.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal bool done;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private double _resumeAt;
        private int _frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            _stack.Push(routine);
        }

        internal bool Ready(bool endOfFrame)
        {
            if (done)
            {
                return false;
            }

            if (_wait is WaitForEndOfFrame)
            {
                return endOfFrame;
            }

            if (endOfFrame || _frame == Player.frame)
            {
                return false;
            }

            switch (_wait)
            {
                case WaitForSeconds _:
                    return Time.now + 1e-6 >= _resumeAt;
                case Coroutine c:
                    return c.done;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return true;
            }
        }

        /// <summary>Runs the routine until its next yield.</summary>
        internal void Step()
        {
            _frame = Player.frame;
            while (!done && _stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }

                if (!more)
                {
                    _stack.Pop();
                    continue;
                }

                _wait = top.Current;
                if (_wait is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }

                if (_wait is WaitForSeconds w)
                {
                    _resumeAt = Time.now + w.seconds;
                }

                return;
            }

            done = true;
        }
    }
}
