/*
 * Tightens the FingerGestures pinch so it begins and reports movement only when both fingers
 * travel roughly along the line joining their start positions. CanBegin compares the gap with
 * where the fingers started, while OnActive compares it with the previous update. Off-axis
 * movement is ignored rather than ending the gesture.
 */
using UnityEngine;

// This file contains extensions for Pinch gesture of FingerGestures
// Note: most changes compared to regular Pinch is to make sure user is trying to Pinch 

namespace Irrelevant.Assets.Scripts.UI.FG {
    class PinchGestureRecognizerEx : PinchGestureRecognizer
    {
        /// <summary>
        /// Cosine threshold for the along-axis test; 0.9 allows about 25 degrees of deviation.
        /// </summary>
        public float MinDot = 0.9f;
        
        // Requires 2 moving fingers going in opposite directions,
        // and each finger must move along the line between the fingers
        protected override bool CanBegin( FingerGestures.IFingerList touches )
        {
            if( touches.Count != 2 )
            {
                return false;
            }

            FingerGestures.Finger f0 = touches[0], f1 = touches[1];
            if( !FingerGestures.AllFingersMoving( f0, f1 ) )
            {
                return false;
            }

            if( !FingerGestures.FingersMovedInOppositeDirections( f0, f1, MinDOT ) )
            {
                return false;
            }

            // new filtering
            Vector2 gapDir = f0.StartPosition - f1.StartPosition;
            // Fingers that have moved one unit or less from their start are not direction-checked.
            if (f0.DistanceFromStart > 1 && !FGUtils.FingerMovingAlongAxis (f0, gapDir, MinDot)) {
                return false;
            }
            if (f1.DistanceFromStart > 1 && !FGUtils.FingerMovingAlongAxis (f1, gapDir, MinDot)) {
                return false;
            }

            
            // Gap change since the touch started must reach MinDistance, in either sign, before
            // the pinch begins.
            float deltaGap = ComputeGapDelta( f0, f1, f0.StartPosition, f1.StartPosition );
            if( Mathf.Abs( deltaGap ) < MinDistance )
            {
                return false;
            }

            return true;
        }

        protected override GestureState OnActive( FingerGestures.IFingerList touches )
        {
            if( touches.Count != RequiredFingerCount )
            {
                // Losing a finger ends the pinch normally and raises the end event.
                if( touches.Count < RequiredFingerCount )
                {
                    RaiseOnPinchEnd();

                    return GestureState.Ended;
                }
                else
                {
                    // more fingers were added, the gesture fails
                    return GestureState.Failed;
                }
            }

            FingerGestures.Finger f0 = touches[0], f1 = touches[1];
            Position[0] = f0.Position;
            Position[1] = f1.Position;

            // Without movement this update, the gesture stays active without a move event.
            if( !FGUtils.AnyFingerMoving( f0, f1 ) )
            {
                return GestureState.InProgress;
            }
            
    
            float deltaGap = ComputeGapDelta( f0, f1, f0.PreviousPosition, f1.PreviousPosition );
            // Small gap changes are ignored so near-zero deltas do not raise move events.
            if( Mathf.Abs( deltaGap ) > 0.001f )
            {
                Vector2 gapDir = f0.StartPosition - f1.StartPosition;
                // Off-axis movement skips this update's move event but keeps the gesture alive.
                if (f0.DistanceFromStart > 1 && !FGUtils.FingerMovingAlongAxis (f0, gapDir, MinDot)) {
                    return GestureState.InProgress;
                }
                if (f1.DistanceFromStart > 1 && !FGUtils.FingerMovingAlongAxis (f1, gapDir, MinDot)) {
                    return GestureState.InProgress;
                }
                
                // delta is the scaled per-update gap change; positive means the fingers spread
                // apart.
                delta = DeltaScale * deltaGap;
                RaiseOnPinchMove();
            }

            return GestureState.InProgress;
        }
        
        /// <summary>
        /// Current gap length minus reference gap length; e.g. fingers at (0,0) and (100,0) with
        /// references (0,0) and (80,0) give 100 - 80 = 20.
        /// </summary>
        float ComputeGapDelta(FingerGestures.Finger finger0, FingerGestures.Finger finger1, Vector2 refPos1, Vector2 refPos2)
        {
            Vector2 gap = (finger0.Position - finger1.Position);
            Vector2 prevGap = (refPos1 - refPos2);
            return gap.magnitude - prevGap.magnitude;
        }        
    }
        
}
