using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl {
    /// <summary>
    /// Drives the firing ActionPath for one actor, one segment at a time, and launches projectiles.
    /// </summary>
    public static class FiringHelper {
        // returns the segment to resume from
        public static byte ProcessFiringSequence(ActionPath ap, byte currentSegment,
            SoldierGridManager grid, IActorController actor) {
            bool stopHere = false;
            // This is false only for the segment resumed at the start of the
            // call. It becomes true after any advance, so a wait segment reached freshly starts
            // its timer, while a resumed one checks progress.
            bool freshSegment = false;

            float waitTime = 0;

            //track the location of actions, so we can tell where the projectile should be lanched from
            Vector3 targetPoint = new Vector3();

            do {
                // go through the different segments
                ActionPath.Segment seg = ap.GetSegment( currentSegment );

                switch (seg.Type)
                {
                    // Truncates Param1 to a byte index, so steps above 255 wrap.
                    case ActionPath.SegmentType.FS_GotoStep:
                        // set the current segment ID to the step given which will loop us around to the right segment
                        currentSegment = (byte) Mathf.FloorToInt(seg.Param1);
                        //the next segment just starts this one from the beginning
                        //so subtract one here
                        currentSegment--;
                        break;

                    case ActionPath.SegmentType.FS_StartFireAction:
                        // create a firing action to fire at the current target
                        targetPoint = (actor.Projectile == null)
                            ? actor.GetShootingTargetPoint(null)
                            : actor.GetShootingTargetPoint(actor.Projectile.Ammo);

                        actor.BeginFiringAnimation(targetPoint, AnimMode.Once);
                        // The default State is MoveMode.Normal, which assumes moving; but we want the
                        // firing animation to actually progress and complete regardless of whether the actor is moving
                        actor.SetMovingLogically(true);
                        break;

                    case ActionPath.SegmentType.FS_FireActionFirstFrame:
                        // create a firing action to fire at the current target
                        actor.BeginFiringAnimation(targetPoint, AnimMode.FirstFrame);
                        break;

                    case ActionPath.SegmentType.FS_StartReloadAction:
                        targetPoint = actor.GetShootingTargetPoint(null);
                        actor.BeginReloadAnimation(targetPoint, AnimMode.Once);
                        // The default State is MoveMode.Normal, which assumes moving; but we want the
                        // firing animation to actually progress and complete regardless of whether the actor is moving
                        actor.SetMovingLogically(true);
                        break;

                    case ActionPath.SegmentType.FS_StartReloadLoopAction:
                        targetPoint = actor.GetShootingTargetPoint(null);
                        actor.BeginLoopedReloadAnimation(targetPoint, AnimMode.Once, false);
                        // The default State is MoveMode.Normal, which assumes moving; but we want the
                        // firing animation to actually progress and complete regardless of whether the actor is moving
                        actor.SetMovingLogically(true);
                        break;

                    case ActionPath.SegmentType.FS_StartReloadEndAction:
                        targetPoint = actor.GetShootingTargetPoint(null);
                        actor.BeginLoopedReloadAnimation(targetPoint, AnimMode.Once, true);
                        actor.SetMovingLogically(true);
                        break;

                    case ActionPath.SegmentType.FS_CreateProjectile:
                        // get the projectile if we don't already have one with a target etc.
                        if (actor.Projectile == null) {
                            ProjectileType at = actor.SelectAmmo();
                            actor.Projectile = ProjectileManager.Allocate(new Projectile.PositionAvatar(actor.PositionProjectile), at, grid, actor.ElController);
                        }
                        break;

                    case ActionPath.SegmentType.FS_FireProjectile:
                        FireProjectile(actor);
                        break;

                    case ActionPath.SegmentType.FS_WaitUntilTime:
                        float desiredProgress = seg.Param1;

                        // LogicalMoveProgress is compared against a 0..1 animation fraction; the
                        // step blocks until it is reached.
                        if (actor.LogicalMoveProgress < desiredProgress) {
                            stopHere = true;
                        }
                        else {
                            actor.SetMovingLogically(true);
                        }
                        break;

                    case ActionPath.SegmentType.FS_WaitRandom:
                        actor.SetMovingLogically(true);

                        // On fresh entry a wait of Param1 is started and the step blocks; on
                        // resume the random threshold is checked.
                        if (freshSegment) {
                            actor.BeginWait(seg.Param1);
                            stopHere = true;
                        }
                        else {
                            ElementController el = actor.ElController;
                            // The seed is built from formation column and row so each soldier gets
                            // a stable but different offset. Example: column 2, row 3 gives seed
                            // 2003.
                            uint seed = (uint)((el.FormationColumn * 1000) + el.FormationRow);
                            waitTime = FastRandom.NextFloat(ref seed);
                            // The random value is divided by Param1. With Param1 = 1 the threshold
                            // is just the random 0..1 value.
                            waitTime /= seg.Param1;

                            if (actor.LogicalMoveProgress < waitTime) {
                                stopHere = true;
                            }
                            else {
                                actor.ClearProgressTimer();
                            }
                        }

                        break;

                    case ActionPath.SegmentType.FS_Wait:

                        // A zero delay passes straight through without touching the timer.
                        if (seg.Param1 != 0) {
                            actor.SetMovingLogically(true);

                            if (freshSegment) {
                                // The timer is started at double the delay and released at
                                // progress 0.5, which takes the full delay. Example: FireDelay 2
                                // gives a 4s timer released at 2s.
                                actor.BeginWait(seg.Param1*2f);
                                stopHere = true;
                            }
                            else {
                                if (actor.LogicalMoveProgress < 0.5f) {
                                    stopHere = true;
                                }
                                else {
                                    actor.ClearProgressTimer();
                                }
                            }
                        }

                        break;

                    case ActionPath.SegmentType.FS_WaitForUnit:

                        if (!actor.IsUnitReadyToFire()) {
                            stopHere = true;
                        }
                        break;

                    case ActionPath.SegmentType.FS_FaceTarget:
                        // Stays on this step while TurnToFaceProjectileTarget returns true.
                        stopHere = actor.TurnToFaceProjectileTarget();
                        break;

                    case ActionPath.SegmentType.FS_EnableProjectileEffects:
                        if (actor.Projectile != null) {
                            actor.Projectile.EnableEffectsExceptTrail();
                        }
                        break;

                    default:
                        // Unknown segments log and are skipped, not blocked.
                        MyDebug.Error("Soldiers", "Unhandled segement type in firing sequence " + seg.Type);
                        break;
                }

                // Only a completed segment advances the index, so a blocked one is retried on the
                // next call.
                if (!stopHere) {
                    currentSegment++;
                    freshSegment = true;
                }

            } while (!stopHere);

            return currentSegment;
        }

        /// <summary>
        /// Aims and launches the actor's held projectile with random yaw and pitch error, then
        /// releases ownership of it. A missing projectile is ignored.
        /// </summary>
        private static void FireProjectile(IActorController actor) {
            if (actor.Projectile == null) {
                // we should alawys have a projectile at this point!
                return;
            }

            // firing point has been updated by the animations that play
            ProjectileType at = actor.Projectile.Ammo;

            // The firing point is local to the actor. It is rotated by facing and offset by actor
            // position to get a world position, with height taken as is.
            Vector3 tempFiringPoint = actor.FiringPoint;

            // the firing point here is calculated when the animations play - It takes the rotation of the soldier
            // into account, so we should use it directly to get us the projectile's position.

            //the firing point expects to rotate about the origin, which will be at the center of the soldier
            Vector2 weaponPoint = GameUtils.RotateAboutOrigin2DDegrees(GameUtils.ToPos2(tempFiringPoint), -actor.ActorFacing);
            Vector3 ProjectilePos = new Vector3(weaponPoint.x, tempFiringPoint.y, weaponPoint.y);
            ProjectilePos += actor.ActorPos3;

            // get a target point which we can fire at, even though the target can move around.
            Vector3 targetPoint = actor.GetShootingTargetPoint(at);

            // ok, we have our position and the continually updating target position... Do the math now
            Vector2 fireDirection = GameUtils.ToPos2(targetPoint) - actor.ActorPos2;
            float ProjectileFlatFacing = GameUtils.Vec2ToFacing(fireDirection);
            // Yaw error is uniform in ±AccuracyAngle degrees, since GetRandomFloat*2-1 spans
            // -1..1.
            float angleError = (actor.GetRandomFloat()*2f - 1)*at.AccuracyAngle;
            ProjectileFlatFacing = GameUtils.AdjustFacing(ProjectileFlatFacing, angleError);

            float firingAngleReductionFactor = 1f;

            float newAngle = 0f;
            bool validLauchAngle = false;

            // see if this is the specific case where the unit moves after firing, and we fire while
            // they're moving, so there's not enough time for the projectile to reach the target by the time it gets there
            while (!validLauchAngle && firingAngleReductionFactor >= 0.2f) {
                newAngle = Projectile.GetFiringAngleRadians(ProjectilePos, targetPoint, at, firingAngleReductionFactor);
                // GetFiringAngleRadians returns float.MaxValue when no launch angle reaches the
                // target at that factor.
                validLauchAngle = newAngle != float.MaxValue;

                if ( validLauchAngle ) {
                    break;
                }

                firingAngleReductionFactor -= 0.25f;
            }

            if ( validLauchAngle ) {
                // Choose an angle at random for this bit
                float angleAcuracyPercent = at.AccuracyRange*Mathf.PI*0.5f*0.01f;
                float additionalAngleError = (actor.GetRandomFloat()*2f - 1)*angleAcuracyPercent;

                newAngle = GameUtils.AdjustAngleRadians(newAngle, additionalAngleError);

                // Calculate the angular velocity & its vector representation
                Vector2 v2 = GameUtils.FacingToVec2(ProjectileFlatFacing);
                // Horizontal and vertical parts are combined then normalised, so speed is
                // LaunchVelocity times the factor, independent of pitch.
                Vector3 launchVelocity = new Vector3(v2.x*Mathf.Cos(newAngle), Mathf.Sin(newAngle), v2.y*Mathf.Cos(newAngle));
                launchVelocity.Normalize();
                launchVelocity *= at.LaunchVelocity*firingAngleReductionFactor;

                actor.Projectile.Launch(ProjectilePos, launchVelocity);

                // Ownership passes to the projectile system, and clearing it makes the next
                // FS_CreateProjectile allocate a new one.
                actor.Projectile = null;

                if (actor.ElController.Avatar != null && !string.IsNullOrEmpty(at.FiringSound)) {
                    SoundSet.Play(at.FiringSound, ProjectilePos);
                }
            }
            else {
                // recyle the projectile since it can never be fired.
                ProjectileManager.Free(actor.Projectile);
                actor.Projectile = null;
            }
        }
    }
}
