/*
 * Stores a finger-up's index, position and hold time, then raises OnFingerUp and sends its
 * message.
 */
using UnityEngine;
using System;

[AddComponentMenu("FingerGestures/Toolbox/FingerUp")]
public class TBFingerUp : TBComponent
{
	public TBComponent.Message message = new TBComponent.Message("OnFingerUp");

	private float timeHeldDown;

	public float TimeHeldDown
	{
		get { return timeHeldDown; }
		private set { timeHeldDown = value; }
	}

	public event EventHandler<TBFingerUp> OnFingerUp;

	public bool RaiseFingerUp(int fingerIndex, Vector2 fingerPos, float timeHeldDown)
	{
		FingerIndex = fingerIndex;
		FingerPos = fingerPos;
		// Set before the handlers and the message run, so both can read the hold time.
		TimeHeldDown = timeHeldDown;

		if(OnFingerUp != null)
			OnFingerUp(this);

		Send(message);

		return true;
	}
}
