// Stand-in for the engine: what a coroutine can yield, and the handles of coroutines and async operations.
using System;
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal System.Collections.Generic.Stack<IEnumerator> m_Stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal IEnumerator m_Routine;
        internal object m_Waiting;
        internal float m_ResumeAt;
        internal int m_YieldFrame;
        internal long m_YieldStamp;
        internal bool m_Done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    // A scene load or unload; done on a later frame.
    public class AsyncOperation : YieldInstruction
    {
        internal bool m_Done;

        public bool isDone => m_Done;
        /// <summary>
        /// Progress jumps straight from 0 to 1 in this stub; Unity reports values in between while
        /// a load runs.
        /// </summary>
        public float progress => m_Done ? 1f : 0f;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_Done) value(this);
                else m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        Action<AsyncOperation> m_Completed;

        internal void Complete()
        {
            m_Done = true;
            Action<AsyncOperation> handler = m_Completed;
            m_Completed = null;
            if (handler == null) return;
            try { handler(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
