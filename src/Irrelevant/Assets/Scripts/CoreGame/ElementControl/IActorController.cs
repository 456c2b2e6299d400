/*
 * Contract for driving one battle actor. It sets the actor's sim action and logical movement, aims
 * and fires projectiles, and plays firing and reload animations in a chosen mode. It also reads
 * the actor's player, element data, position, facing and move progress, and starts or clears its
 * waits. Implementations hold their own state, and the interface itself fixes no call order.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;


using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;


using CT = Irrelevant.Assets.Scripts.CoreTypes;
using Battle=Irrelevant.Assets.Scripts.CoreGame.Battle;
using Avatars = Irrelevant.Assets.Scripts.Avatars;
using Projectiles = Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
    public interface IActorController
    {
        // Model - sim level
        void SetActionAndConfig( ElementAction action );
        void SetMovingLogically(bool value );

        // Model - Projectiles and Damage
        void PositionProjectile( Avatars.ProjectileAvatar pa );
		/// <summary>
		/// proj defaults to null, so a caller can ask for a target point without naming a
		/// projectile type.
		/// </summary>
		Vector3 GetShootingTargetPoint( CT.ProjectileType proj=null );
        bool TurnToFaceProjectileTarget();
        bool IsUnitReadyToFire();
        void BeginFiringAnimation( Vector3 targetPos, Animation.Skeleton.AnimMode playMode );
		void BeginReloadAnimation( Vector3 targetPos, Animation.Skeleton.AnimMode playMode );
		void BeginLoopedReloadAnimation( Vector3 targetPos, Animation.Skeleton.AnimMode playMode, bool playEndAnim );
        

        float GetRandomFloat();

        Player Player{ get; }            
        CT.UnitType.Element ActorElement { get; }
        /// <summary>
        /// This is the only settable member, so callers outside the actor can assign or replace its
        /// current projectile.
        /// </summary>
        Projectiles.Projectile Projectile { get; set; }
        Vector3 FiringPoint { get; }
        CT.ProjectileType SelectAmmo();

        ElementController ElController { get; }

        float ActorFacing { get; }
        Vector3 ActorPos3 { get; }
        Vector2 ActorPos2 { get; }

        float LogicalMoveProgress { get; }

        void BeginWait( float time );
        void ClearProgressTimer();
    }
}
