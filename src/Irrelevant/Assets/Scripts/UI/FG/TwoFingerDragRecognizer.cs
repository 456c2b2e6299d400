/*
 * Lets a drag begin only when exactly two fingers have moved at least MoveTolerance on average, by
 * similar distances and in nearly the same direction.
 */
using Irrelevant.Assets.Scripts.UI.FG;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FG
{
	public class TwoFingerDragRecognizer : DragGestureRecognizer
	{
		protected override bool CanBegin(FingerGestures.IFingerList touches)
		{
			return touches.Count == 2 && touches.GetAverageDistanceFromStart() >= MoveTolerance && CheckTouchDirections(touches);
		}

		private bool CheckTouchDirections(FingerGestures.IFingerList touches)
		{
			float firstDistance = touches[0].DistanceFromStart;
			float secondDistance = touches[1].DistanceFromStart;
			float distanceRatio = MoveDistanceRatio;
			// Each distance must be at least 80% of the other. With distances 10 and 7, 7 is below
			// 8, so the check fails.
			if (firstDistance < secondDistance * distanceRatio)
			{
				return false;
			}
			if (secondDistance < firstDistance * distanceRatio)
			{
				return false;
			}
			// Both vectors point from the current position back to the start; reversing both
			// leaves their dot product unchanged.
			Vector2 firstMove = touches[0].StartPosition - touches[0].Position;
			Vector2 secondMove = touches[1].StartPosition - touches[1].Position;
			float firstLength = firstMove.magnitude;
			float secondLength = secondMove.magnitude;
			// Guards the division below against a zero length.
			if (firstLength <= 0f || secondLength <= 0f)
			{
				return false;
			}
			float dot = Vector2.Dot(firstMove, secondMove);
			// After dividing by both lengths, the value is the cosine of the angle between the two
			// moves, so 0.8 accepts angles up to roughly 37 degrees.
			dot /= firstLength * secondLength;
			return dot >= MaxDirDotDelta;
		}

		private float MoveDistanceRatio = 0.8f;

		private float MaxDirDotDelta = 0.8f;
	}
}
