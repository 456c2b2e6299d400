/*
 * Stores a long press's finger index and position, then raises OnLongPress and sends its message.
 */
using UnityEngine;
using System;

[AddComponentMenu("FingerGestures/Toolbox/LongPress")]
public class TBLongPress : TBComponent
{
	public TBComponent.Message message = new TBComponent.Message("OnLongPress");

	public event EventHandler<TBLongPress> OnLongPress;

	/// <summary>
	/// Always returns true.
	/// </summary>
	public bool RaiseLongPress(int fingerIndex, Vector2 fingerPos)
	{
		FingerIndex = fingerIndex;
		FingerPos = fingerPos;

		if(OnLongPress != null)
			OnLongPress(this);

		Send(message);

		return true;
	}
}
