// Stands in for FingerGestures' RotationGestureRecognizer (the gesture library can't be had here):
// it raises FingerGestures' rotation events; subclasses tell when a turn begins and how it goes on.
using UnityEngine;

public abstract partial class RotationGestureRecognizer : MultiFingerGestureRecognizer
{
	public float MinRotation = 1f;

	/// <summary>This frame's turn, which RaiseRotationMove reports.</summary>
	protected float rotationDelta;
	/// <summary>The turn since the gesture began, which RaiseRotationEnd reports.</summary>
	protected float totalRotation;

	/// <summary>
	/// Degrees from the line refPos1 to refPos0 to the line between the fingers' positions,
	/// counter-clockwise positive.
	/// </summary>
	public static float SignedAngularGap(FingerGestures.Finger finger0, FingerGestures.Finger finger1, Vector2 refPos0, Vector2 refPos1)
	{
		Vector2 from = refPos0 - refPos1;
		Vector2 to = finger0.Position - finger1.Position;
		return Mathf.Atan2(from.x * to.y - from.y * to.x, Vector2.Dot(from, to)) * Mathf.Rad2Deg;
	}

	protected override void OnBegin(FingerGestures.IFingerList touches)
	{
		base.OnBegin(touches);
		totalRotation = 0;
		FingerGestures.RaiseRotationBegin(Position[0], Position[1]);
	}

	public void RaiseRotationMove()
	{
		FingerGestures.RaiseRotationMove(Position[0], Position[1], rotationDelta);
	}

	public void RaiseRotationEnd()
	{
		FingerGestures.RaiseRotationEnd(Position[0], Position[1], totalRotation);
	}
}
