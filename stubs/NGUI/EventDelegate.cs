// Stand-in for NGUI's EventDelegate: a callback, or a method of a MonoBehaviour named by string, kept in the
// List<EventDelegate> of a widget and run when the widget's event happens.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public partial class EventDelegate
{
	public delegate void Callback();

	/// <summary>A one-shot delegate is removed from its list when it runs.</summary>
	public bool oneShot;

	Callback mCall;
	[SerializeField] MonoBehaviour mTarget;
	[SerializeField] string mMethodName;

	/// <summary>A delegate whose target and method are set afterwards, as a prefab's inspector sets them.</summary>
	public EventDelegate() { }

	public EventDelegate(Callback call) { mCall = call; }

	public MonoBehaviour target { get { return mTarget; } set { mTarget = value; } }
	public string methodName { get { return mMethodName; } set { mMethodName = value; } }

	/// <summary>The method is found by name on the target, whatever its access, and called without arguments.</summary>
	public EventDelegate(MonoBehaviour target, string methodName)
	{
		mTarget = target;
		mMethodName = methodName;
	}

	public void Execute()
	{
		if (mCall != null) mCall();
		else if ((object)mTarget != null) NGUITools.Call(mTarget, mMethodName, null);
	}

	/// <summary>Runs every delegate of the list; delegates added while it runs wait for the next time.</summary>
	public static void Execute(List<EventDelegate> list)
	{
		if (list == null) return;
		foreach (EventDelegate d in list.ToArray())
		{
			if (d == null) continue;
			if (d.oneShot) list.Remove(d);
			d.Execute();
		}
	}

	/// <summary>Two delegates are equal when they call the same method of the same object.</summary>
	public override bool Equals(object obj)
	{
		EventDelegate d = obj as EventDelegate;
		if (d == null) return false;
		if (mCall != null) return mCall.Equals(d.mCall);
		return d.mCall == null && (object)mTarget == d.mTarget && mMethodName == d.mMethodName;
	}

	public override int GetHashCode() { return mCall != null ? mCall.GetHashCode() : (mMethodName ?? "").GetHashCode(); }
}
