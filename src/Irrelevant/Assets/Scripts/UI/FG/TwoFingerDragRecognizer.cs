using Irrelevant.Assets.Scripts.UI.FG;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FG
{
	/// <summary>
	/// Two-finger drag that starts only when both fingers travel a similar distance in roughly the
	/// same direction.
	/// </summary>
	public class TwoFingerDragRecognizer : DragGestureRecognizer
	{
		protected override bool CanBegin(FingerGestures.IFingerList touches)
		{
			return touches.Count == 2 && touches.GetAverageDistanceFromStart() >= MoveTolerance && CheckTouchDirections(touches);
		}

		private bool CheckTouchDirections(FingerGestures.IFingerList touches)
		{
			float distanceFromStart = touches[0].DistanceFromStart;
			float distanceFromStart2 = touches[1].DistanceFromStart;
			float num = MoveDistanceRatio;
			// Each finger must have moved at least 0.8 times the other's distance; for example 10
			// and 7 fails, 10 and 8 passes.
			if (distanceFromStart < distanceFromStart2 * num)
			{
				return false;
			}
			if (distanceFromStart2 < distanceFromStart * num)
			{
				return false;
			}
			Vector2 a = touches[0].StartPosition - touches[0].Position;
			Vector2 a2 = touches[1].StartPosition - touches[1].Position;
			float magnitude = a.magnitude;
			float magnitude2 = a2.magnitude;
			// A finger back at its start has no direction, so the check fails rather than dividing
			// by zero.
			if (magnitude <= 0f || magnitude2 <= 0f)
			{
				return false;
			}
			float num2 = Vector2.Dot(a, a2);
			// Normalized dot product, the cosine of the angle between the two motions; 0.8 allows
			// about 37 degrees of spread.
			num2 /= magnitude * magnitude2;
			return num2 >= MaxDirDotDelta;
		}

		private float MoveDistanceRatio = 0.8f;

		private float MaxDirDotDelta = 0.8f;
	}
}
