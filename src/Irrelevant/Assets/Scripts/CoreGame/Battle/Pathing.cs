using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Routines to help units get around the battlefield avoiding obstacles.
/// Uses magic numbers that make units work with fortresses, but may fail on different settlement shapes.
/// </summary>
namespace Irrelevant.Assets.Scripts.CoreGame.Battle {
/// <summary>
/// Static helpers only; every routine treats the settlement's outer defences as one axis-aligned
/// rectangle, OuterBoundingArea.
/// </summary>
public class Pathing {
    /// <summary>Produce a set of way points a unit should visit on its way to the target position.
    /// All returned waypoints will be outside of the outer defensive area.
    /// This does NOT mean it tries for the shortest route possible or even a route that makes any sense.
    /// It's just the system behaviour and it mostly works.
    /// Returned way points also include the current facing angle for the unit, which should be matched first before going to the target position.</summary>
    public static List<GameUnit.Position> GetWayPoints(BattleInstance bi, Vector2 start, GameUnit.Position target) {
        List<GameUnit.Position> list = new List<GameUnit.Position>();
        // With no settlement there is nothing to route around, so the target is the only waypoint.
        if (bi.Settlement == null) {
            list.Add(target);
        } else if (LineSegStartsInsideAndEndsOutside(bi, start, target.Pos2)) {
            // Get out first
            Vector2 exitPos = GetExitPoint(bi, start, target.Pos2);
            // GetExitPoint returns the target itself when the target is nearer than the chosen
            // edge, and then no intermediate point is needed.
            if (exitPos == target.Pos2) {
                list.Add(target);
            } else {
                // The recursion ends because the exit point lies 20 units outside the rectangle,
                // so the next call cannot take this inside branch again.
                List<GameUnit.Position> extraPoints = GetWayPoints(bi, exitPos, target);
                Vector2 firstExtraPoint = extraPoints[0].Pos2;
                Vector2 direction = firstExtraPoint - exitPos;
                // Each intermediate waypoint faces the next one, so a unit turns toward its next
                // leg before it moves.
                float angle = GameUtils.Vec2ToFacing(direction);
                GameUnit.Position exitPoint = new GameUnit.Position(exitPos, angle);
                list.Add(exitPoint);
                list.AddRange(extraPoints);
            }
        } else if (LineIntersectsSettlement(bi, start, target.Pos2)) {
            // Go the long way around a corner
            Vector2 corner = GetBestCornerToPass(bi, start, target.Pos2);
            // Corners sit 10 units outside the rectangle, so the next call starts outside; a
            // corner that still sees the settlement adds another corner.
            List<GameUnit.Position> extraPoints = GetWayPoints(bi, corner, target);
            Vector2 firstExtraPoint = extraPoints[0].Pos2;
            Vector2 direction = firstExtraPoint - corner;
            float angle = GameUtils.Vec2ToFacing(direction);
            GameUnit.Position cornerPoint = new GameUnit.Position(corner, angle);
            list.Add(cornerPoint);
            list.AddRange(extraPoints);
        } else {
            // Direct path
            list.Add(target);
        }
        // Never empty; the last entry is always the caller's target, with its own facing.
        return list;
    }
    
    /// <summary>Find the closest exit for a unit that starts inside the outer defensive area.</summary>
    private static Vector2 GetExitPoint(BattleInstance bi, Vector2 start, Vector2 end) {
        // Leaves by the nearest rectangle edge in a straight line along x or y, placed 20 units
        // past that edge so the point is clearly outside.
        Rect outer = bi.Defences.OuterBoundingArea;
        // Default to exit on west end
        Vector2 exit = new Vector2(outer.xMax + 20, start.y);
        // Ties keep the earlier edge, because later edges win only on a strict less-than.
        float smallestDistance = outer.xMax - start.x;
        // Check east end
        float distanceToSmallest = start.x - outer.xMin;
        if (distanceToSmallest < smallestDistance) {
            smallestDistance = distanceToSmallest;
            exit = new Vector2(outer.xMin - 20, start.y);
        }
        // Check south end
        distanceToSmallest = start.y - outer.yMin;
        if (distanceToSmallest < smallestDistance) {
            smallestDistance = distanceToSmallest;
            exit = new Vector2(start.x, outer.yMin - 20);
        }
        // Check north end
        distanceToSmallest = outer.yMax - start.y;
        if (distanceToSmallest < smallestDistance) {
            exit = new Vector2(start.x, outer.yMax + 20);
        }
        // Squared lengths are compared, which avoids square roots. If the target is closer than
        // the edge exit, the unit heads straight for it.
        if ((exit - start).sqrMagnitude > (end - start).sqrMagnitude) {
            exit = end;
        }
        return exit;
    }

    /// <summary>
    /// Rect.Contains counts the min edges as inside and the max edges as outside, so a point on
    /// xMax or yMax is outside.
    /// </summary>
    private static bool LineSegStartsInsideAndEndsOutside(BattleInstance bi, Vector2 start, Vector2 end) {
        Rect outer = bi.Defences.OuterBoundingArea;
        return outer.Contains(start) && !outer.Contains(end);
    }
    
    /// <summary>Called when line to target passes through outer defensive area.
    /// Returns waypoint that's a corner of the settlement square (roughly) for the unit to aim for.
    /// The choice of corner is probably wrong half of the time, if the line goes through
    /// the left or right edge of the settlement the corner chosen should be better, but if
    /// the line goes through either of the top or bottom edges the corner chosen will be wrong,
    /// but I guess it mostly works out in the end.</summary>
    private static Vector2 GetBestCornerToPass(BattleInstance bi, Vector2 start, Vector2 end) {
        // The 10-unit margin keeps corner waypoints off the defences themselves.
        Rect outer = bi.Defences.OuterBoundingArea;
        float oxMin = outer.xMin - 10;
        float oxMax = outer.xMax + 10;
        float oyMin = outer.yMin - 10;
        float oyMax = outer.yMax + 10;
        // Cases are ordered by where the start lies: left column, right column, then directly
        // below or above the rectangle.
        if (start.x < outer.xMin) {
            if (start.y < outer.yMin) {
                if (end.y < outer.yMax) return new Vector2(oxMax, oyMin);
                return new Vector2(oxMin, oyMax);
            }
            if (start.y > outer.yMax) {
                if (end.y > outer.yMin) return new Vector2(oxMax, oyMax);
                return new Vector2(oxMin, oyMin);
            }
            if (end.y < outer.center.y) return new Vector2(oxMin, oyMin);
            return new Vector2(oxMin, oyMax);
        }
        if (start.x > outer.xMax) {
            if (start.y < outer.yMin) {
                if (end.y < outer.yMax) return new Vector2(oxMin, oyMin);
                return new Vector2(oxMax, oyMax);
            }
            if (start.y > outer.yMax) {
                if (end.y > outer.yMin) return new Vector2(oxMin, oyMax);
                return new Vector2(oxMax, oyMin);
            }
            if (end.y < outer.center.y) return new Vector2(oxMax, oyMin);
            return new Vector2(oxMax, oyMax);
        }
        // This point is reached only when start.x is within the x range; since this method is
        // called only for starts outside, start.y must be below or above the rectangle.
        if (start.y < outer.yMin) {
            if (end.x < outer.center.x) return new Vector2(oxMin, oyMin);
            return new Vector2(oxMax, oyMin);
        }
        if (end.x < outer.center.x) return new Vector2(oxMin, oyMax);
        return new Vector2(oxMax, oyMax);
    }
    
    /// <summary>
    /// Cohen-Sutherland style outcodes: bit 1 above, 2 below, 4 right, 8 left. It gives an
    /// approximate crossing test, not an exact one.
    /// </summary>
    private static bool LineIntersectsSettlement(BattleInstance bi, Vector2 start, Vector2 end) {
        Rect outer = bi.Defences.OuterBoundingArea;
        int startBits = 0;
        if (start.y > outer.yMax) startBits |= 1;
        else if (start.y < outer.yMin) startBits |= 2;
        if (start.x > outer.xMax) startBits |= 4;
        else if (start.x < outer.xMin) startBits |= 8;
        int endBits = 0;
        if (end.y > outer.yMax) endBits |= 1;
        else if (end.y < outer.yMin) endBits |= 2;
        if (end.x > outer.xMax) endBits |= 4;
        else if (end.x < outer.xMin) endBits |= 8;
        // Both ends beyond the same edge, for example both above: the segment cannot cross the
        // rectangle.
        if ((startBits & endBits) != 0) return false;
        if (startBits == 0 && endBits == 0) return false;
        // A start inside is handled before this test is reached, and an end inside is never
        // treated as a crossing here. Only segments with both ends outside are ever reported as
        // crossing.
        if (startBits == 0 || endBits == 0) return false;
        return true;
    }
}  // end class Pathing
}  // end namespace
