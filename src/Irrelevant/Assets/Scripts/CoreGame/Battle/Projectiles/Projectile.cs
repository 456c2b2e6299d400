using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment.Effects;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles {
/// <summary>
/// Projectiles fired by popping catapults or trebuchets.
/// </summary>
public class Projectile {
    /// <summary>
    /// Half of g in y = y0 + vy*t + HalfGravity*t*t; g = 10 matches the constant in
    /// GetFiringAngleRadians. At t = 2 s the arc has dropped 20 units below the straight line.
    /// </summary>
    public const float HalfGravity = -5;

    public delegate void PositionAvatar(ProjectileAvatar pa);
    
    /// <summary>
    /// LogicalTime and GraphicalTime advance on their own, so rendering and hit testing can run at
    /// different rates.
    /// </summary>
    public float LogicalTime;  // seconds since firing
    public float GraphicalTime;  // seconds since firing
    
    public Vector3 StartPos;
    public Vector3 InitialVelocity;
    
    public ProjectileAvatar Avatar;
    public ProjectileType Ammo;
    public SoldierGridManager SoldierGrid;
    public ElementController FiringElement;
    public CollidableItem ItemToIgnore;
    
    /// <summary>If set, all other data is ignored and avatar is placed using this callback.</summary>
    private PositionAvatar PositionCallback;
    
    /// <summary>Attempt to update projectile flight time a given amount, and return true
    /// if the projectile hits before or at that time, and false if it does not.</summary>
    public bool LogicalUpdate(float time) {
        // A true result means the projectile should be freed. Callback projectiles never report a
        // hit here, so they must be freed elsewhere.
        if (PositionCallback != null)  // Only used for ballistae projectiles, logical placement is irrelevant
            return false;
            
        // The swept segment from the old to the new position is tested, so fast shots cannot skip
        // over thin targets between ticks.
        Vector3 oldPos = CalculatePosition(LogicalTime);
        LogicalTime += time;
        Vector3 newPos = CalculatePosition(LogicalTime);
        bool hit = TestCollision(oldPos, newPos);
        if (hit)
            return true;

        return false;
    }

    public void GraphicalUpdate(float time) {
        if (Avatar == null)
            return;

        if (PositionCallback != null) {
            // Used for ballistae projectiles, physics are all wrong.
            PositionCallback(Avatar);
            return;
        }

        float oldTime = GraphicalTime;
        GraphicalTime += time;
        if (Avatar != null) {
            Vector3 newPos = CalculatePosition(GraphicalTime);
            Avatar.SetPosition(newPos);
            // Dunno how to solve for derivative, so instead we just compute two positions which
            // are close together in time and use those to extract one point on the tangent to
            // the current point
            Vector3 tangentPoint = CalculatePosition(GraphicalTime - 0.1f);
            Vector3 delta2 = newPos - tangentPoint;
            delta2.Normalize();
            // The angle is measured from vertical, because the model points along +Y when not
            // rotated: 90° minus the pitch. A level flight gives 90°.
            float elevationAngle = 90.0f * Mathf.Deg2Rad - Mathf.Asin(delta2.y);
            elevationAngle *= Mathf.Rad2Deg;
            Vector3 oldVelocityFlatWorld = new Vector3(delta2.x, 0, delta2.z);
            oldVelocityFlatWorld.Normalize();
            // The horizontal axis is perpendicular to the flight direction. Tilting about it by
            // the elevation angle leans the model along the arc. A purely vertical flight has no
            // flat component, which gives a zero axis.
            Vector3 axis = Vector3.Cross(Vector3.up, oldVelocityFlatWorld);
            Quaternion rot = Quaternion.AngleAxis(elevationAngle, axis);
            Avatar.SetRotation(rot);
            // The trail is switched on once, on the frame that crosses 0.5 s, so it does not
            // streak from the launcher.
            if (GraphicalTime > 0.5f && oldTime <= 0.5f) {
                Avatar.EnableTrailRenderer();
            }
        }
    }
    
    /// <summary>Initialize projectile preparatory to launch. Called by projectile manager</summary>
    internal void Initialize(PositionAvatar callback, ProjectileType pt, SoldierGridManager grid, ElementController firingElement) {
        this.PositionCallback = callback;
        this.Ammo = pt;
        // Pooled objects are reused, so ItemToIgnore from a previous shot must be cleared here.
        this.ItemToIgnore = null;
        this.SoldierGrid = grid;
        this.FiringElement = firingElement;
    }

    /// <summary>Launch projectile starting from a known position at time zero</summary>
    internal void Launch(Vector3 firingPoint, Vector3 launchVelocity) {
        LogicalTime = GraphicalTime = 0;
        this.StartPos = firingPoint;
        this.InitialVelocity = launchVelocity;
        // Launching clears any placement callback, so ballistic motion takes over from that point
        // on.
        this.PositionCallback = null;
        if (Avatar != null) {
            Avatar.SetActive(true);
            Avatar.EnableEffects(true);
        }
    }

    /// <summary>Creates an avatar for this missile</summary>
    public void CreateAvatar() {
        Avatar = ProjectileAvatar.Allocate(Ammo);
        // Effects start off until Launch, so an allocated but not yet fired projectile shows
        // nothing.
        Avatar.EnableEffects(false);
        GraphicalUpdate(0);
    }

    /// <summary>Enable special effects</summary>
    public void EnableEffectsExceptTrail() {
        if (Avatar != null)
            Avatar.EnableEffectsExceptTrail();
    }

    /// <summary>Returns MaxValue if we can't get to that target node with that velocity</summary>
    internal static float GetFiringAngleRadians(Vector3 firingPoint, Vector3 targetPoint, ProjectileType projType, float velocityModifier) {
        return GetFiringAngleRadians(firingPoint, targetPoint, projType.MinLaunchAngle, projType.MaxLaunchAngle, projType.LaunchVelocity * velocityModifier);
    }

    /// <summary>Returns MaxValue if we can't get to that target node with that velocity. Derived from
    /// http://en.wikipedia.org/wiki/Trajectory_of_a_projectile</summary>
    internal static float GetFiringAngleRadians(Vector3 firingPoint, Vector3 targetPoint, float minLaunchAngle, float maxLaunchAngle, float launchVelocity) {
        // To start, we work in a 2D world, where the target is at (h,d) relativer to the launch point,
        // ignoring the horizontal angle. First work out h and d, and the minimum and maximum height we can launch
        Vector3 delta = targetPoint - firingPoint;
        float h = delta.y;
        // The Vector2 is widened back to a Vector3 with z = 0; its magnitude is the horizontal
        // distance d.
        Vector3 deltaFlat = new Vector2(delta.x, delta.z);
        float d = deltaFlat.magnitude;
        // Oh wow, this gets messy!
        // Use g * h - v * v = - g * g * d * d / (2 * v * v) to get v * v * v * v + v * v * 2 * gh - g * g * d * d = 0
        const float g = 10;
        float v2 = launchVelocity * launchVelocity;
        // The discriminant of tanθ = (v² ± √(v⁴ − g(gd² + 2hv²))) / (gd). When it is negative,
        // Sqrt gives NaN, no angle passes the range checks, and MaxValue is returned. For example
        // v = 20, d = 40, h = 0 gives disc = 0 and θ = 45°.
        float disc2 = v2 * v2 - g * (g * d * d + 2 * h * v2);
        disc2 = Mathf.Sqrt(disc2);
        // Go back and code using 3D world (x,z)
        float divisor = g * d;
        float result1 = (v2 + disc2) / divisor;
        float result2 = (v2 - disc2) / divisor;
        float angle1 = Mathf.Atan(result1);
        float angle2 = Mathf.Atan(result2);
        float minAngle, maxAngle;
        if (angle1 < angle2) {
            minAngle = angle1;
            maxAngle = angle2;
        } else {
            minAngle = angle2;
            maxAngle = angle1;
        }
        // The flatter solution is preferred whenever it lies within the allowed launch range.
        if (minAngle >= minLaunchAngle * Mathf.Deg2Rad && minAngle <= maxLaunchAngle * Mathf.Deg2Rad)
            return minAngle;
        if (maxAngle >= minLaunchAngle * Mathf.Deg2Rad && maxAngle <= maxLaunchAngle * Mathf.Deg2Rad)
            return maxAngle;
        return float.MaxValue;
    }

    /// <summary>Calculate position at any time</summary>
    private Vector3 CalculatePosition(float time) {
        Vector3 pos = StartPos + InitialVelocity * time;
        // The x and z components grow linearly; only y is overwritten to add the gravity term.
        pos.y = StartPos.y + InitialVelocity.y * time + HalfGravity * time * time;
        return pos;
    }
    
    private bool TestCollision(Vector3 oldPos, Vector3 newPos) {
        GameUnit unit = (FiringElement != null) ? FiringElement.Unit : null;
        // See if we hit any soldiers first
        CollidableItem hit = SoldierGrid.GetFirstIntersectionOnLine(oldPos, newPos, unit);
        // Lets wall shots pass through the wall piece they were fired from.
        if (hit == ItemToIgnore)
            hit = null;

        if (hit != null) {
            if (Ammo.SoldierPiercing) {
                // Special case: this ammo carries through soldiers (up to their MaxKilledPerMissile)
                return TestCollisionPiercingAmmo(oldPos, newPos);
            } else {
                HitElement(hit, oldPos, newPos);
            }
        } 
        if (hit == null) {
            // Look if we hit the terrain - no limit check
            float terrainHeightAtPoint = HeightMapManager.GetLimitedHeightAtPoint(newPos.x, newPos.z);
            // No terrain hit is checked once a soldier is struck; the hit alone ends the shot.
            if (terrainHeightAtPoint >= newPos.y) {
                if (Ammo.ExplosionRadius > 0) {
                    ExplodeOnGround(newPos);
                }
                return true;
            }
        } else {
            // Hit an element at some point, and not a piercing ammo type, we're done
            return true;
        }

        return false;
    }

    private bool TestCollisionPiercingAmmo(Vector3 oldPos, Vector3 newPos) {
        bool hitSomethingSolid = false;
        GameUnit unit = (FiringElement != null) ? FiringElement.Unit : null;
        List<CollidableItem> all = SoldierGrid.GetAllIntersectedByLine(oldPos, newPos, unit);
        // A null result is logged and the shot continues, rather than ending the projectile.
        if (all == null) {
            MyDebug.Error("Projectiles", "No intersections found in GetAllIntersectedByLine " + oldPos + " to " + newPos);
            return false;
        }
        
        foreach (CollidableItem item in all) {
            bool hit = item.HitByMissile(FiringElement, Ammo, oldPos);
            if (!item.IsElement) {
                Vector3 wp = newPos;
                if (Avatar != null) {
                    if (!string.IsNullOrEmpty(Ammo.HitBuildingEffectPrefabName))
                        OneShotEffectManager.PlayEffect(Ammo.HitBuildingEffectPrefabName, wp, Quaternion.identity);
                    if (!string.IsNullOrEmpty(Ammo.HitBuildingSound))
                        SoundSet.Play(Ammo.HitBuildingSound, wp);
                }
                // Terminate the missile because we hit a building
            }
            // A soldier hit that returns true lets the shot keep flying. A building, or a soldier
            // that was not hit, stops it.
            if (hit && item.IsElement) {
                // This soldier should continue to be intersected by the ray
                // Ignore this one and continue the foreach loop
            } else {
                // Any other outcome, we stop here
                hitSomethingSolid = true;
                break;
            }
        }
        return hitSomethingSolid;
    }

    /// <summary>Hit a live element</summary>
    private void HitElement(CollidableItem hitElement, Vector3 oldPos, Vector3 newPos) {
        hitElement.HitByMissile(FiringElement, Ammo, oldPos);
        if (hitElement.IsElement) {
            if (Ammo.ExplosionRadius > 0) {
                // Explosions centre on the soldier who was struck, not on the point where the
                // missile met the line.
                ExplodeOnGround(hitElement.Pos3);
            }
        } else {
            // Hit a building
            if (Avatar != null) {
                // Look where the missile should end on the ground
                Vector3 wp = newPos;
                if (!string.IsNullOrEmpty(Ammo.HitBuildingEffectPrefabName))
                    OneShotEffectManager.PlayEffect(Ammo.HitBuildingEffectPrefabName, wp, Quaternion.identity);
                if (!string.IsNullOrEmpty(Ammo.HitBuildingSound))
                    SoundSet.Play(Ammo.HitBuildingSound, wp);
            }
        }
    }
    
    /// <summary>Explode the missile on the ground - possibly hitting someone!</summary>
    private void ExplodeOnGround(Vector3 exPos) {
        List<CollidableItem> all = SoldierGrid.GetAllInRadius(new Vector2(exPos.x, exPos.z), Ammo.ExplosionRadius);
        foreach (CollidableItem item in all) {
            item.HitByExplosion(FiringElement, Ammo, exPos);
        }
        
        if (Avatar != null) {
            if (!string.IsNullOrEmpty(Ammo.ExplosionPrefabName)) {
                OneShotEffectManager.PlayEffect(Ammo.ExplosionPrefabName, exPos, Quaternion.identity);
            }
            if (!string.IsNullOrEmpty(Ammo.ExplosionSound)) {
                SoundSet.Play(Ammo.ExplosionSound, exPos);
            }
        }
    }

}  // end class Projectile
}  // end namespace
