// Stand-in for Unity's coroutines and yield instructions (not the engine). A coroutine runs to
// its first yield inside StartCoroutine; afterwards the player loop resumes it after Update
// (null or WaitForSeconds). A yielded IEnumerator runs as a nested routine. Coroutines stop
// when their object is deactivated or destroyed.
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
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_YieldFrame;
        internal double m_ResumeAt;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal void Stop() => m_Done = true;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Active = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            s_Active.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Active)
                if ((object)c.m_Owner == owner) c.m_Done = true;
        }

        // Runs the coroutine until its next yield (or its end).
        static void Advance(Coroutine c)
        {
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    c.m_Done = true;
                    return;
                }
                if (c.m_Done) return;
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) c.m_Done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    c.m_Stack.Push(nested);
                    continue;
                }
                c.m_Wait = y;
                c.m_YieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) c.m_ResumeAt = Time.s_Time + w.m_Seconds;
                return;
            }
        }

        static bool Ready(Coroutine c)
        {
            if (Time.frameCount <= c.m_YieldFrame) return false;
            if (c.m_Wait is WaitForSeconds) return Time.s_Time >= c.m_ResumeAt - 1e-5;
            // Any yield other than WaitForSeconds, including a yielded Coroutine, resumes on the
            // next frame; in Unity a coroutine that yields another Coroutine waits until that one
            // has finished.
            return true;
        }

        // After Update: resumes every coroutine whose wait is over.
        internal static void Run()
        {
            if (s_Active.Count == 0) return;
            foreach (Coroutine c in s_Active.ToArray())
            {
                if (c.m_Done) continue;
                if (c.m_Owner.m_Destroyed)
                {
                    c.m_Done = true;
                    continue;
                }
                if (Ready(c)) Advance(c);
            }
            s_Active.RemoveAll(c => c.m_Done);
        }

        internal static void ResetAll()
        {
            foreach (Coroutine c in s_Active) c.m_Done = true;
            s_Active.Clear();
        }
    }
}
