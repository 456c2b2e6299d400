/*
 * Stores a finger-down's index and position, then notifies event subscribers and sends its
 * configurable message, named OnFingerDown by default.
 */
using UnityEngine;
using System;

[AddComponentMenu("FingerGestures/Toolbox/FingerDown")]
public class TBFingerDown : TBComponent
{
	public TBComponent.Message message = new TBComponent.Message("OnFingerDown");

	public event EventHandler<TBFingerDown> OnFingerDown;

	/// <summary>
	/// Always returns true.
	/// </summary>
	public bool RaiseFingerDown(int fingerIndex, Vector2 fingerPos)
	{
		FingerIndex = fingerIndex;
		FingerPos = fingerPos;

		if(OnFingerDown != null)
			OnFingerDown(this);

		Send(message);

		return true;
	}
}
