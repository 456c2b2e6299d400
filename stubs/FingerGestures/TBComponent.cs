// Stands in for FingerGestures' TBComponent, the base of its toolbox scripts (the gesture library
// can't be had here): it holds the finger of the last gesture and sends a Message to the methods
// of that name on the target object's scripts.
using System;
using System.Reflection;
using UnityEngine;

public abstract partial class TBComponent : MonoBehaviour
{
	public delegate void EventHandler<T>(T sender) where T : TBComponent;

	[Serializable]
	public class Message
	{
		public string methodName;
		public bool enabled = true;
		/// <summary>The object that receives the message; this component's object when null.</summary>
		public GameObject target;

		public Message(string methodName)
		{
			this.methodName = methodName;
		}
	}

	public int FingerIndex { get; protected set; }
	public Vector2 FingerPos { get; protected set; }

	/// <summary>Calls msg.methodName on every script of the target, with this component if it takes one.</summary>
	protected bool Send(Message msg)
	{
		if (!msg.enabled)
			return false;
		GameObject target = msg.target ? msg.target : gameObject;
		foreach (Component c in target.GetComponents(typeof(MonoBehaviour)))
		{
			MethodInfo m = c.GetType().GetMethod(msg.methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (m != null)
				m.Invoke(c, m.GetParameters().Length == 0 ? null : new object[] { this });
		}
		return true;
	}
}
