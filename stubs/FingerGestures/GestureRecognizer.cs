// Stands in for FingerGestures' GestureRecognizer (the gesture library can't be had here): each
// Update offers FingerGestures.Touches to CanBegin once enough fingers are down, then to OnActive
// until that stops returning InProgress; after that the fingers must all lift before it begins again.
using UnityEngine;

public abstract partial class GestureRecognizer : MonoBehaviour
{
	public enum GestureState { InProgress, Failed, Ended, Recognized }

	public int RequiredFingerCount { get; set; } = 1;

	bool active, armed = true;

	protected virtual void Update()
	{
		FingerGestures.IFingerList touches = FingerGestures.Touches;
		if (active)
			active = OnActive(touches) == GestureState.InProgress;
		else if (touches.Count == 0)
			armed = true;
		else if (armed && touches.Count >= RequiredFingerCount && CanBegin(touches))
		{
			active = true;
			armed = false;
			OnBegin(touches);
		}
	}

	protected virtual bool CanBegin(FingerGestures.IFingerList touches)
	{
		return true;
	}

	/// <summary>Raises the gesture's begin event.</summary>
	protected virtual void OnBegin(FingerGestures.IFingerList touches) { }

	protected abstract GestureState OnActive(FingerGestures.IFingerList touches);
}
