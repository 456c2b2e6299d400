// Stands in for Unity's UnityEngine.Coroutine: a routine started by MonoBehaviour.StartCoroutine. It
// waits one frame on null (and on anything it does not know), game seconds on WaitForSeconds, the end
// of the frame on WaitForEndOfFrame, another coroutine until that one ends, and runs a yielded
// IEnumerator as a nested routine. It stops when its script's object is destroyed or deactivated.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Coroutine : YieldInstruction
	{
		internal MonoBehaviour m_owner;
		internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
		internal bool m_done, m_endOfFrame;
		internal int m_frame;
		internal float m_time;
		internal Coroutine m_waitFor;

		internal bool Ready(bool endOfFrame)
		{
			return !m_done && m_endOfFrame == endOfFrame
				&& (endOfFrame || Time.frameCount >= m_frame && Time.time >= m_time && (m_waitFor == null || m_waitFor.m_done));
		}

		internal void Step()
		{
			while (m_stack.Count > 0)
			{
				IEnumerator top = m_stack.Peek();
				bool more;
				try { more = top.MoveNext(); }
				catch (Exception e) { Debug.Write(LogType.Exception, e); break; }
				if (!more) { m_stack.Pop(); continue; }
				object y = top.Current;
				if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
				m_frame = Time.frameCount + 1;
				m_time = y is WaitForSeconds w ? Time.time + w.m_seconds : 0f;
				m_endOfFrame = y is WaitForEndOfFrame;
				m_waitFor = y as Coroutine;
				return;
			}
			m_done = true;
		}
	}
}
