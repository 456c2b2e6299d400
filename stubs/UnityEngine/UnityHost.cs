// Stands in for the engine's player loop (not part of Unity's API): the host (the start program or a
// test) runs the frames. Scripts' messages are found by name at any access level, in the class or its
// bases, and called as Unity does; an exception in one is logged (Debug, LogType.Exception) and the
// frame goes on, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class UnityHost
	{
		internal static readonly List<GameObject> Objects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
		internal static readonly List<Object> PendingDestroy = new List<Object>();
		static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

		/// <summary>Every message logged, for the host (as the editor's console sees them), whatever handler the game registers.</summary>
		public static event Action<string, LogType> Logged;
		internal static void OnLogged(string text, LogType type) { Logged?.Invoke(text, type); }

		/// <summary>Set by Application.Quit: the host should call Quit and stop running frames.</summary>
		public static bool QuitRequested { get; internal set; }

		/// <summary>
		/// One frame: Time advances; Start for scripts that have not started, Update, coroutines,
		/// LateUpdate, OnGUI (once with each key event of the frame, then with Event.current),
		/// coroutines waiting for the end of the frame, then the Destroy calls of the frame take effect.
		/// </summary>
		public static void RunFrame()
		{
			Time.Advance();
			foreach (MonoBehaviour mb in Behaviours.ToArray())
				if (Runs(mb) && !mb.m_started) Start(mb);
			foreach (MonoBehaviour mb in Behaviours.ToArray())
			{
				if (!Runs(mb)) continue;
				if (!mb.m_started) Start(mb);
				Send(mb, "Update");
			}
			ResumeCoroutines(false);
			foreach (MonoBehaviour mb in Behaviours.ToArray())
				if (Runs(mb) && mb.m_started) Send(mb, "LateUpdate");
			foreach (Event key in Input.KeyEvents())
			{
				Event current = Event.current;
				Event.current = key;
				GUI.BeginEvent();
				foreach (MonoBehaviour mb in Behaviours.ToArray())
					if (Runs(mb) && mb.m_started) Send(mb, "OnGUI");
				Event.current = current;
			}
			GUI.BeginEvent();
			foreach (MonoBehaviour mb in Behaviours.ToArray())
				if (Runs(mb) && mb.m_started) Send(mb, "OnGUI");
			ResumeCoroutines(true);
			for (int i = 0; i < PendingDestroy.Count; i++) Object.DestroyNow(PendingDestroy[i]);
			PendingDestroy.Clear();
			Objects.RemoveAll(o => o.m_destroyed);
			Behaviours.RemoveAll(b => b.m_destroyed);
			Coroutines.RemoveAll(c => c.m_done);
			Input.EndFrame();
		}

		/// <summary>OnApplicationQuit on every script of an active object, then PlayerPrefs are saved.</summary>
		public static void Quit()
		{
			foreach (MonoBehaviour mb in Behaviours.ToArray())
				if (!mb.m_destroyed && mb.gameObject.Live) Send(mb, "OnApplicationQuit");
			PlayerPrefs.Save();
		}

		/// <summary>OnApplicationFocus(gained) on every script of an active object.</summary>
		public static void Focus(bool gained)
		{
			foreach (MonoBehaviour mb in Behaviours.ToArray())
				if (!mb.m_destroyed && mb.gameObject.Live) Send(mb, "OnApplicationFocus", gained);
		}

		/// <summary>
		/// A clean start for tests: every object reads as destroyed (no messages are sent), and Time,
		/// Input, the loaded Resources and the PlayerPrefs in memory start over.
		/// </summary>
		public static void Reset()
		{
			foreach (GameObject go in Objects)
			{
				go.m_destroyed = true;
				foreach (Component c in go.m_components) c.m_destroyed = true;
			}
			Objects.Clear();
			Behaviours.Clear();
			Coroutines.Clear();
			PendingDestroy.Clear();
			QuitRequested = false;
			Time.Reset();
			Input.Reset();
			Resources.Reset();
			PlayerPrefs.Reset();
		}

		static bool Runs(MonoBehaviour mb) { return !mb.m_destroyed && mb.m_awoken && mb.enabled && mb.gameObject.Live; }

		static void Start(MonoBehaviour mb)
		{
			mb.m_started = true;
			Send(mb, "Start");
		}

		static void ResumeCoroutines(bool endOfFrame)
		{
			foreach (Coroutine c in Coroutines.ToArray())
			{
				if (c.m_owner.m_destroyed || !c.m_owner.gameObject.Live) c.m_done = true;
				else if (c.Ready(endOfFrame)) c.Step();
			}
		}

		/// <summary>Awake (once) and, when enabled, OnEnable: a script's object has become active in the scene.</summary>
		internal static void Wake(MonoBehaviour mb)
		{
			if (mb == null) return;
			if (!mb.m_awoken)
			{
				mb.m_awoken = true;
				Send(mb, "Awake");
			}
			if (mb.enabled && !mb.m_destroyed && mb.gameObject.Live) Send(mb, "OnEnable");
		}

		/// <summary>The object has become active (or inactive) in the scene, and with it each child whose state follows.</summary>
		internal static void Propagate(GameObject go, bool active)
		{
			foreach (Component c in go.m_components.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb == null || mb.m_destroyed) continue;
				if (active) Wake(mb);
				else
				{
					if (mb.m_awoken && mb.enabled) Send(mb, "OnDisable");
					mb.StopCoroutines();
				}
			}
			foreach (Transform child in go.transform.m_children.ToArray())
				if (child.gameObject.m_activeSelf) Propagate(child.gameObject, active);
		}

		internal static void Send(MonoBehaviour mb, string message, params object[] args)
		{
			Type type = mb.GetType();
			MethodInfo method;
			if (!s_methods.TryGetValue((type, message), out method))
			{
				for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
					method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
				s_methods[(type, message)] = method;
			}
			if (method == null) return;
			try { method.Invoke(mb, args); }
			catch (TargetInvocationException e) { Debug.Write(LogType.Exception, e.InnerException); }
		}
	}
}
