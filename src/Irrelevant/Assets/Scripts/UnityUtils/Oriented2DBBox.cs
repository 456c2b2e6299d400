/*
 * A rectangle in 2D that can be rotated, stored as one corner plus two edge vectors, with an
 * overlap test against an axis-aligned Rect. Intersects first rejects using the Rect's own x and y
 * axes. It then projects the Rect's corners onto the box's Right and Up axes, measured from
 * BottomLeft and from the opposite corner. It returns true only when none of these axes separates
 * the two shapes.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    // Oriented Bounding Box for 2D collision checking/culling
    class Oriented2DBBox
    {
        /// <summary>
        /// Right and Up are full edge vectors, not unit directions, so the corners are BottomLeft,
        /// +Right, +Right+Up and +Up; the dot tests treat them as edge normals, which holds only
        /// when they are perpendicular.
        /// </summary>
        public Vector2 BottomLeft, Right, Up;

        public Oriented2DBBox(Vector2 bottomLeft, Vector2 right, Vector2 up)
        {
            BottomLeft = bottomLeft; Right = right; Up = up;
        }

        public bool Intersects(Rect r)
        {
            Vector2 corner = new Vector2(r.xMin, r.yMin);


            // first do quick cull tests 

            Vector2 bl = (BottomLeft                 - corner);
            Vector2 br = (BottomLeft + Right         - corner);
            Vector2 tr = (BottomLeft + Right + Up    - corner);
            Vector2 tl = (BottomLeft + Up            - corner);

            // all of 4 outside to x (left)
            if (bl.x < 0 && br.x < 0 && tr.x < 0 && tl.x < 0) return false;
            // .. or y (bottom)
            if (bl.y < 0 && br.y < 0 && tr.y < 0 && tl.y < 0) return false;
            // all outside to x (right)
            if (bl.x > r.width && br.x > r.width && tr.x > r.width && tl.x > r.width) return false;
            // .. or y (top)
            if (bl.y > r.height && br.y > r.height && tr.y > r.height && tl.y > r.height) return false;

            // next do SAT, the separating axis test.

            Vector2 topLeftCoord = corner - BottomLeft;

            // Together with topLeftCoord, which holds (xMin,yMin), these are the Rect's other
            // corners relative to BottomLeft: (xMax,yMin), (xMax,yMax) and (xMin,yMax).
            Vector2 tlCoord = topLeftCoord + new Vector2(r.width, 0f);
            Vector2 brCoord = topLeftCoord + new Vector2(r.width, r.height);
            Vector2 bottomLeftCoord = topLeftCoord + new Vector2(0f, r.height);

            // project onto the two viable axes.
            if (Right.x * topLeftCoord.x + Right.y * topLeftCoord.y < 0f &&
                Right.x * tlCoord.x + Right.y * tlCoord.y < 0f &&
                Right.x * brCoord.x + Right.y * brCoord.y < 0f &&
                Right.x * bottomLeftCoord.x + Right.y * bottomLeftCoord.y < 0f)
                return false;

            // A negative dot with Up puts every Rect corner beyond the edge that runs along Right.
            // Example: with BottomLeft (0,0), Right (1,1) and Up (-1,1), a Rect at (0.8,0) of size
            // 1 by 0.3 passes the quick culls and the Right test, but its corner dots with Up are
            // -0.8, -1.8, -1.5 and -0.5, so the method returns false.
            if (Up.x * topLeftCoord.x + Up.y * topLeftCoord.y < 0f &&
                Up.x * tlCoord.x + Up.y * tlCoord.y < 0f &&
                Up.x * brCoord.x + Up.y * brCoord.y < 0f &&
                Up.x * bottomLeftCoord.x + Up.y * bottomLeftCoord.y < 0f)
                return false;

            Vector2 topRightCoord = Up + Right;

            // project onto same axes with relation to topRight, for other edges.
            Vector2 trTopLeftCoord = topLeftCoord - topRightCoord;
            Vector2 trTlCoord = tlCoord - topRightCoord;
            Vector2 trBrCoord = brCoord - topRightCoord;
            Vector2 trBottomLeftCoord = bottomLeftCoord - topRightCoord;

            // Once the corners are shifted by Right+Up, a positive dot puts every one of them
            // beyond the box's far edge.
            if (Right.x * trTopLeftCoord.x + Right.y * trTopLeftCoord.y > 0f && 
                Right.x * trTlCoord.x + Right.y * trTlCoord.y > 0f &&
                Right.x * trBrCoord.x + Right.y * trBrCoord.y > 0f &&
                Right.x * trBottomLeftCoord.x + Right.y * trBottomLeftCoord.y > 0f)
                return false;

            if (Up.x * trTopLeftCoord.x + Up.y * trTopLeftCoord.y > 0f &&
                Up.x * trTlCoord.x + Up.y * trTlCoord.y > 0f &&
                Up.x * trBrCoord.x + Up.y * trBrCoord.y > 0f &&
                Up.x * trBottomLeftCoord.x + Up.y * trBottomLeftCoord.y > 0f)
                return false;

            // All comparisons are strict, so shapes that only touch along an edge or at a corner
            // count as intersecting.
            return true;
        }
    }
}
