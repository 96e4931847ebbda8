// Stand-in for the engine: the coroutine scheduler and delayed calls (Invoke), run by the frame loop.
// A routine runs at once up to its first yield; then `null`, WaitForSeconds, a Coroutine or an
// AsyncOperation resume it after Update on a later frame, WaitForEndOfFrame at the end of the frame; a
// yielded enumerator (WaitUntil, WaitWhile, nested routines) runs inside it until done.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Coroutines
    {
        sealed class Delayed
        {
            public MonoBehaviour owner;
            public string method;
            public float due;
            public float repeat;
            public int frame;
            public bool cancelled;
        }

        static readonly List<Coroutine> s_Running = new List<Coroutine>();
        static readonly List<Delayed> s_Delayed = new List<Delayed>();
        static long s_Stamp;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { m_Owner = owner, m_Routine = routine };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_Done = true;
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) co.m_Done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                if (y is Coroutine other && other.m_Done) continue;
                co.m_Waiting = y;
                co.m_YieldFrame = Time.frameCount;
                co.m_YieldStamp = s_Stamp;
                if (y is WaitForSeconds w) co.m_ResumeAt = Time.time + w.m_Seconds;
                return;
            }
        }

        internal static void Stop(Coroutine co) { co.m_Done = true; }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_Running)
                if (co.m_Owner == owner && co.m_Routine == routine) co.m_Done = true;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Running)
                if (ReferenceEquals(co.m_Owner, owner)) co.m_Done = true;
        }

        // After Update: delayed calls, then routines waiting for a frame, time or another operation.
        internal static void RunUpdate()
        {
            RunDelayed();
            Run(co =>
            {
                object w = co.m_Waiting;
                if (w is WaitForEndOfFrame) return false;
                if (w is Coroutine c) return c.m_Done;
                if (co.m_YieldFrame >= Time.frameCount) return false;
                if (w is WaitForSeconds) return Time.time >= co.m_ResumeAt;
                if (w is AsyncOperation op) return op.isDone;
                return true;
            });
        }

        internal static void RunEndOfFrame() => Run(co => co.m_Waiting is WaitForEndOfFrame);

        static void Run(Func<Coroutine, bool> ready)
        {
            long stamp = ++s_Stamp;
            foreach (Coroutine co in s_Running.ToArray())
            {
                if (co.m_Done || co.m_YieldStamp >= stamp) continue;
                MonoBehaviour owner = co.m_Owner;
                if (owner.m_Destroyed || !owner.gameObject.activeInHierarchy)
                {
                    co.m_Done = true;
                    continue;
                }
                if (ready(co)) Step(co);
            }
            s_Running.RemoveAll(co => co.m_Done);
        }

        // ---- Invoke ----

        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            s_Delayed.Add(new Delayed { owner = owner, method = method, due = Time.time + time, repeat = repeat, frame = Time.frameCount });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            foreach (Delayed d in s_Delayed)
                if (ReferenceEquals(d.owner, owner) && (method == null || d.method == method)) d.cancelled = true;
        }

        static void RunDelayed()
        {
            foreach (Delayed d in s_Delayed.ToArray())
            {
                if (d.cancelled) continue;
                if (d.owner.m_Destroyed) { d.cancelled = true; continue; }
                if (d.frame >= Time.frameCount || Time.time < d.due) continue;
                if (d.repeat > 0f) d.due += d.repeat;
                else d.cancelled = true;
                MethodInfo m = Messages.Find(d.owner.GetType(), d.method);
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + d.owner.GetType().Name + "." + d.method + " couldn't be called.");
                    d.cancelled = true;
                    continue;
                }
                Messages.Invoke(m, d.owner, null);
            }
            s_Delayed.RemoveAll(d => d.cancelled);
        }

        internal static void Clear()
        {
            s_Running.Clear();
            s_Delayed.Clear();
        }
    }
}
