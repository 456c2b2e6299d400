/*
 * Recognizes a two-finger rotation with a stricter start test. It begins only when at least one
 * finger has moved more than 5 units in a way FGUtils accepts against the line joining the two
 * start points, and the pair has turned by at least MinRotation. Once active, it reports each
 * frame's angle change and a running total until the finger count changes.
 */
using Irrelevant.Assets.Scripts.UI.FG;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FG
{
	internal class RotateGestureRecognizerEx : RotationGestureRecognizer
	{
		protected override bool CanBegin(FingerGestures.IFingerList touches)
		{
			if (touches.Count != 2)
			{
				return false;
			}
			FingerGestures.Finger finger = touches[0];
			FingerGestures.Finger finger2 = touches[1];
			if (FGUtils.AnyFingerMoving(finger, finger2) == false)
			{
				return false;
			}
			bool flag = false;
			Vector2 v = finger.StartPosition - finger2.StartPosition;
			// Finger 1 sets the flag directly, while finger 2 can only set it to true, so either
			// finger passing is enough. A finger that has moved 5 units or less is not tested at
			// all.
			if (finger.DistanceFromStart > 5f)
			{
				flag = FGUtils.FingerMovingAcrossAxis(finger, v, MaxDot);
			}
			if (finger2.DistanceFromStart > 5f && FGUtils.FingerMovingAcrossAxis(finger2, v, MaxDot))
			{
				flag = true;
			}
			if (flag == false)
			{
				return false;
			}
			// Measured from the start positions, so the threshold applies to the total turn since
			// touch-down.
			float num = RotationGestureRecognizer.SignedAngularGap(finger, finger2, finger.StartPosition, finger2.StartPosition);
			return Mathf.Abs(num) >= MinRotation;
		}

		protected override GestureRecognizer.GestureState OnActive(FingerGestures.IFingerList touches)
		{
			if (touches.Count != RequiredFingerCount)
			{
				// Extra fingers fail the gesture. Fewer fingers end it normally, raising the end
				// event and reporting the gesture as recognized.
				if (touches.Count >= RequiredFingerCount)
				{
					return GestureRecognizer.GestureState.Failed;
				}
				RaiseRotationEnd();
				return GestureRecognizer.GestureState.Recognized;
			}
			else
			{
				FingerGestures.Finger finger = touches[0];
				FingerGestures.Finger finger2 = touches[1];
				base.Position[0] = finger.Position;
				base.Position[1] = finger2.Position;
				if (FGUtils.AnyFingerMoving(finger, finger2) == false)
				{
					return GestureRecognizer.GestureState.InProgress;
				}
				// Measured against the previous positions, so rotationDelta holds only this
				// frame's turn and totalRotation sums these turns.
				rotationDelta = RotationGestureRecognizer.SignedAngularGap(finger, finger2, finger.PreviousPosition, finger2.PreviousPosition);
				totalRotation += rotationDelta;
				RaiseRotationMove();
				return GestureRecognizer.GestureState.InProgress;
			}
		}

		/// <summary>
		/// Passed to FGUtils.FingerMovingAcrossAxis as its threshold against the start-to-start
		/// axis.
		/// </summary>
		public float MaxDot = 0.3f;
	}
}
