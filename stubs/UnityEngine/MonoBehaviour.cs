// Stands in for Unity's UnityEngine.MonoBehaviour: the base of scripts. Its messages (Awake, OnEnable,
// Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit, OnApplicationFocus) are
// found by name and called by UnityHost; coroutines run there too.
using System;

namespace UnityEngine
{
	public partial class MonoBehaviour : Behaviour
	{
		[NonSerialized] internal bool m_awoken, m_started;

		public static void print(object message) { Debug.Log(message); }

		/// <summary>Runs the routine to its first yield now; the rest runs frame by frame.</summary>
		public UnityEngine.Coroutine StartCoroutine(System.Collections.IEnumerator routine)
		{
			Coroutine c = new Coroutine { m_owner = this };
			c.m_stack.Push(routine);
			UnityHost.Coroutines.Add(c);
			c.Step();
			return c;
		}

		internal void StopCoroutines()
		{
			foreach (Coroutine c in UnityHost.Coroutines)
				if (ReferenceEquals(c.m_owner, this)) c.m_done = true;
		}
	}
}
