// Stand-in for UnityEngine's coroutine types: Coroutine, YieldInstruction, WaitForSeconds, WaitForEndOfFrame.
// The engine stand-in (UnityEngine.Engine) resumes them frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Coroutine keeps a stack of running enumerators and, after each Advance, the kind of wait its
/// last yield asked for. Engine's frame step tests that wait with IsDue before resuming the
/// coroutine. A finished or stopped coroutine is marked done and is never due again.
/// </summary>
public class YieldInstruction
{
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal float m_Seconds;

    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
}

public sealed class WaitForEndOfFrame : YieldInstruction
{
}

public sealed class Coroutine : YieldInstruction
{
    internal enum Wait { Frame, Seconds, EndOfFrame, Routine }

    internal readonly MonoBehaviour m_Owner;
    internal readonly IEnumerator m_Routine;
    internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
    internal bool m_Done;
    internal Wait m_Wait;
    internal int m_ResumeFrame;
    internal double m_ResumeTime;
    internal Coroutine m_WaitFor;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        m_Owner = owner;
        m_Routine = routine;
        m_Stack.Push(routine);
    }

    internal void Stop()
    {
        m_Done = true;
        m_Stack.Clear();
    }

    internal bool IsDue(bool endOfFrame)
    {
        if (m_Done) return false;
        if (endOfFrame) return m_Wait == Wait.EndOfFrame;
        switch (m_Wait)
        {
            case Wait.Frame: return Time.frameCount >= m_ResumeFrame;
            case Wait.Seconds: return Time.frameCount >= m_ResumeFrame && Time.timeAsDouble >= m_ResumeTime;
            case Wait.Routine: return m_WaitFor == null || m_WaitFor.m_Done;
            default: return false;
        }
    }

    // Runs the routine up to its next yield; nested IEnumerators run in place and the outer one
    // goes on when they finish.
    internal void Advance()
    {
        while (true)
        {
            if (m_Stack.Count == 0)
            {
                m_Done = true;
                return;
            }
            IEnumerator top = m_Stack.Peek();
            bool moved;
            try
            {
                moved = top.MoveNext();
            }
            catch (Exception e)
            {
                Engine.ReportException(e);
                Stop();
                return;
            }
            if (!moved)
            {
                m_Stack.Pop();
                continue;
            }
            object yielded = top.Current;
            switch (yielded)
            {
                case null:
                    m_Wait = Wait.Frame;
                    m_ResumeFrame = Time.frameCount + 1;
                    return;
                case WaitForSeconds seconds:
                    m_Wait = Wait.Seconds;
                    m_ResumeFrame = Time.frameCount + 1;
                    m_ResumeTime = Time.timeAsDouble + seconds.m_Seconds - 1e-6;
                    return;
                case WaitForEndOfFrame _:
                    m_Wait = Wait.EndOfFrame;
                    return;
                case Coroutine other:
                    if (other.m_Done) continue;
                    m_Wait = Wait.Routine;
                    m_WaitFor = other;
                    return;
                case IEnumerator nested:
                    m_Stack.Push(nested);
                    continue;
                default:
                    m_Wait = Wait.Frame;
                    m_ResumeFrame = Time.frameCount + 1;
                    return;
            }
        }
    }
}
