using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    partial class ArtilleryActionController
    {
        private partial class Engine
        {
            /// <summary>
            /// Where the held projectile leaves the engine, and its launch velocity toward the
            /// target. False when the target is out of the engine's arc, or out of reach at the
            /// ammo's launch speed and angles.
            /// </summary>
            private bool CalculateFiringData(out Vector3 launchPos, out Vector3 dir)
            {
                IActorController actor = EngineElement;
                // The release point is local to the engine, so it turns with the engine's facing,
                // as in FiringHelper.
                Vector3 releasePoint = actor.FiringPoint;
                Vector2 offset = GameUtils.RotateAboutOrigin2DDegrees(GameUtils.ToPos2(releasePoint), -EngineElement.Facing);
                launchPos = EngineElement.Pos3 + new Vector3(offset.x, releasePoint.y, offset.y);
                dir = Vector3.zero;
                if (!InArcAndRange(GameUtils.ToPos2(launchPos)))
                    return false;

                Vector3 targetPos = GetTargetPos();
                float pitch = Projectile.GetFiringAngleRadians(launchPos, targetPos, projectileData, 1f);
                if (pitch == float.MaxValue)
                    return false;

                // Yaw and pitch errors as for other missiles, drawn from the engine element's seed
                // so that every player gets the same shot.
                float yaw = GameUtils.Vec2ToFacing(GameUtils.ToPos2(targetPos - launchPos));
                yaw = GameUtils.AdjustFacing(yaw, (actor.GetRandomFloat() * 2f - 1) * projectileData.AccuracyAngle);
                pitch = GameUtils.AdjustAngleRadians(pitch, (actor.GetRandomFloat() * 2f - 1) * projectileData.AccuracyRange * Mathf.PI * 0.5f * 0.01f);
                Vector2 flat = GameUtils.FacingToVec2(yaw) * Mathf.Cos(pitch);
                dir = new Vector3(flat.x, Mathf.Sin(pitch), flat.y) * projectileData.LaunchVelocity;
                return true;
            }
        }
    }
}
