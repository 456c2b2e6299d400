/*
 * Helpers that classify a finger's movement direction relative to an axis using the dot product of
 * unit vectors. The two axis tests measure total movement from the finger's start, while the
 * moving test looks at movement since the previous update.
 */
using UnityEngine;

// This file contains finger movement helpers used by the FingerGestures extensions

namespace Irrelevant.Assets.Scripts.UI.FG {
    static class FGUtils
    {        
        // is finger moving along axis "axis", more or less?
        public static bool FingerMovingAlongAxis (FingerGestures.Finger f, Vector2 axis, float minDot) 
        {            
            Vector2 fingerMovementDir = f.Position - f.StartPosition;
            // A finger that has not left its start has no direction, so both axis tests return
            // false rather than normalizing a zero vector.
            if (fingerMovementDir.sqrMagnitude == 0)
            {
                return false;
            }
            fingerMovementDir.Normalize();
            Vector2 axisDir = axis;
            axisDir.Normalize ();            
            float dot = Vector2.Dot (fingerMovementDir, axisDir);            
            // Abs lets movement in either direction along the axis count; e.g. movement (3,4)
            // against axis (1,0) gives 0.6, which fails a minDot of 0.9.
            return (Mathf.Abs(dot) > minDot);
        }
        
        
        // Inverse of above
        public static bool FingerMovingAcrossAxis (FingerGestures.Finger f, Vector2 axis, float maxDot) 
        {            
            Vector2 fingerMovementDir = f.Position - f.StartPosition;
            if (fingerMovementDir.sqrMagnitude == 0)
            {
                return false;
            }
            fingerMovementDir.Normalize();
            Vector2 axisDir = axis;
            axisDir.Normalize ();            
            float dot = Vector2.Dot (fingerMovementDir, axisDir);            
            // With that same movement, 0.6 is below a maxDot of 0.7, so it counts as across the
            // axis.
            return (Mathf.Abs(dot) < maxDot);
        }
        
        // Is either of the two fingers moving
        public static bool AnyFingerMoving (FingerGestures.Finger f1, FingerGestures.Finger f2) 
        {
            // DeltaPosition is the change since the previous update, so a finger that moved
            // earlier but is now still does not count.
            if (f1.DeltaPosition.sqrMagnitude !=0 ) 
            {
                return true;
            }
            if (f2.DeltaPosition.sqrMagnitude !=0 ) 
            {
                return true;
            }
            return false;
        }       
    }
}
