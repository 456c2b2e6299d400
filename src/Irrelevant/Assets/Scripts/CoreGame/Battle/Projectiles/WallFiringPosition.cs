using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles {

/// <summary>One of these objects is kept for each position on a wall the defenders can fire a projectile from.
/// Should be very light because there can be quite a few on earlier maps.</summary>
public class WallFiringPosition {

    /// <summary>
    /// Each position gets its own seed in creation order, so the same build order gives the same
    /// shots every run.
    /// </summary>
    private static uint nextSeed = 9999;

    public BuildingCollisionObject WallPiece;
    public bool ReadyToFire {
        get {
            return secondsToNextShot <= 0.0f;
        }
    }
    public float MaxRange;
    public ProjectileType Ammo;

    private Vector3 position;
    private Vector3 firingDirection;
    private float firingArc;
    private float secondsToNextShot;
    private float cosFiringAngle;
    private uint randomSeed;

    public WallFiringPosition(BuildingCollisionObject bco, GameObject proxyObject, Vector3 pos, Quaternion rot) {
        WallPiece = bco;
        position = pos;
        // The firing direction is the wall's rotation applied to local -Z.
        Vector3 v = Vector3.back;
        v = rot * v;
        firingDirection = v;
        firingArc = 30.0f;
        // The cosine is cached so FindTarget can test the cone with a dot product instead of an
        // angle.
        cosFiringAngle = Mathf.Cos(firingArc * Mathf.Deg2Rad);
        MaxRange = 40.0f;
        randomSeed = nextSeed++;
    }

    public void Update(float deltaTime) {
        secondsToNextShot -= deltaTime;
    }

    public void AttemptToShoot(List<GameUnit> potentialTargetUnits, BattleInstance bi, float reloadTime) {
        ElementController target = FindTarget(potentialTargetUnits, Ammo);
        if (target != null) {
            // Did any element in this unit give us a point to aim at?
            // See if we can shoot in that direction with our arc of fire
            float firingAngleRadians = Projectile.GetFiringAngleRadians(position, target.Pos3, -firingArc, firingArc, Ammo.LaunchVelocity);
            if (firingAngleRadians != float.MaxValue) {
                bool createAvatar = bi.Settlement.Avatar != null;
                // With no firer, the unit exclusion in the collision test is null.
                Projectile proj = ProjectileManager.Allocate(PositionCallback, Ammo, bi.SoldierGrid, null, createAvatar);
                proj.ItemToIgnore = WallPiece;
                proj.EnableEffectsExceptTrail();
                // Adjust projectile angle by accuracy percentage range, including the hypothetical upward
                // motion away from the flat landing distance. This is probably bad math...
                float accuracy = Ammo.AccuracyRange * Mathf.PI / 2 * 0.01f;
                float randRadius = (Neutronium.FastRandom.NextFloat(ref randomSeed) * 2 - 1) * accuracy;
                firingAngleRadians = GameUtils.AdjustAngleRadians(firingAngleRadians, randRadius);
                // Tell where to fire
                Vector2 horz2 = target.Position - GameUtils.ToPos2(position);
                horz2.Normalize();
                // Scaling the unit horizontal vector by cos(angle) and using sin(angle) for the
                // vertical part gives a pitch of exactly θ.
                float cosFiring = Mathf.Cos(firingAngleRadians);
                Vector3 launchVec = new Vector3(horz2.x * cosFiring, Mathf.Sin(firingAngleRadians), horz2.y * cosFiring);
                launchVec.Normalize();
                launchVec *= Ammo.LaunchVelocity;
                proj.Launch(position, launchVec);
                // Reset reload time
                secondsToNextShot = reloadTime;  // don't use the unit's tick here, these are "walls"
            }
        }
    }

    private ElementController FindTarget(List<GameUnit> targetUnits, ProjectileType pt) {
        float maxRangeSquared = MaxRange * MaxRange;
        foreach (GameUnit gu in targetUnits) {
            // Only horizontal distance and direction count; height differences are ignored.
            Vector3 v3 = (gu.WorldPos - position);
            v3.y = 0;
            if (v3.sqrMagnitude > maxRangeSquared)
                continue;
            float cosAngle = Vector3.Dot(v3, firingDirection);
            // When a unit stands exactly at the position, the magnitude is 0 and the result is
            // NaN. NaN is never less than the cosine, so that unit is not skipped.
            cosAngle /= v3.magnitude;
            if (cosAngle < cosFiringAngle)
                continue;
            // This unit is in range and in the angle of fire - do we have a working element that could shoot and kill it?
            ElementController w = PickTargetFromUnit(gu);
            if (w != null)
                return w;
        }
        return null;
    }

    private ElementController PickTargetFromUnit(GameUnit gu) {
        //Get every live element you can find, pick the first one you can find and return it (this is bad)
        foreach (ElementController ec in gu.LiveElements()) {
            // Returns the first live element listed, or null when the unit has none.
            return ec;
        }
        return null;
    }

    /// <summary>
    /// Keeps the shot fixed at the wall position until Launch clears the callback.
    /// </summary>
    private void PositionCallback(ProjectileAvatar pa) {
        pa.SetPosition(position);
        pa.SetRotation(Quaternion.identity);
    }

}  // end class WallFiringPosition
}  // end namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles
