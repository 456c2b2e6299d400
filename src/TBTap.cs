/*
 * Stores a tap's finger index and position, then raises OnTap and sends its message. It also holds
 * a TapMode setting, SingleTap by default.
 */
using UnityEngine;
using System;

[AddComponentMenu("FingerGestures/Toolbox/Tap")]
public class TBTap : TBComponent
{
	public TapMode tapMode = TapMode.SingleTap;

	public TBComponent.Message message = new TBComponent.Message("OnTap");

	public event EventHandler<TBTap> OnTap;

	/// <summary>
	/// Always returns true.
	/// </summary>
	public bool RaiseTap(int fingerIndex, Vector2 fingerPos)
	{
		FingerIndex = fingerIndex;
		FingerPos = fingerPos;

		if(OnTap != null)
			OnTap(this);

		Send(message);

		return true;
	}

	public enum TapMode
	{
		SingleTap,
		DoubleTap,
	}
}
