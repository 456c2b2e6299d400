// Stands in for FingerGestures' DragGestureRecognizer (the gesture library can't be had here): once
// the fingers have moved MoveTolerance on average it raises FingerGestures' drag events, the
// two-finger ones when two fingers began it, at the first finger's position; a finger more or
// fewer ends it.
using UnityEngine;

public partial class DragGestureRecognizer : GestureRecognizer
{
	public float MoveTolerance = 5f;

	int fingerCount;
	Vector2 lastPos;

	protected override bool CanBegin(FingerGestures.IFingerList touches)
	{
		return touches.GetAverageDistanceFromStart() >= MoveTolerance;
	}

	protected override void OnBegin(FingerGestures.IFingerList touches)
	{
		fingerCount = touches.Count;
		lastPos = touches[0].Position;
		FingerGestures.RaiseDragBegin(fingerCount, lastPos, touches[0].StartPosition);
	}

	protected override GestureState OnActive(FingerGestures.IFingerList touches)
	{
		if (touches.Count != fingerCount)
		{
			FingerGestures.RaiseDragEnd(fingerCount, lastPos);
			return touches.Count < fingerCount ? GestureState.Ended : GestureState.Failed;
		}
		lastPos = touches[0].Position;
		if (touches[0].DeltaPosition != Vector2.zero)
			FingerGestures.RaiseDragMove(fingerCount, lastPos, touches[0].DeltaPosition);
		return GestureState.InProgress;
	}
}
