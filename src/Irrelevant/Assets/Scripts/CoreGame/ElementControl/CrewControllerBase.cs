/*
 * Drives the shooting behaviour of a crew actor belonging to an element. It keeps a rider action
 * separate from the element's own action and decides whether a new action may replace it. It also
 * steps a firing sequence along an action path. BeginShooting stores the path and sets the segment
 * to 0. While Firing or Reloading, each Update refreshes the spine-rotation animator, advances the
 * position animator by the fixed logical step, and hands the segment index to
 * FiringHelper.ProcessFiringSequence. Subclasses supply the animations, the procedural-animator
 * hookup and the action setter.
 */
using Irrelevant.Assets.Scripts.Animation;
using static Irrelevant.Assets.Scripts.Animation.AnimSet;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using static Irrelevant.Assets.Scripts.CoreTypes.UnitType;
using System;
using UnityEngine;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
    internal abstract class CrewControllerBase : IActorController {

        /// <summary>
        /// Action the crew performs on its own, apart from the element's action; Idle means there
        /// is none, and CancelIndependentAction puts it back to Idle.
        /// </summary>
        public ElementAction riderAction;
        protected ElementController elController;
        /// <summary>
        /// Index into the element's Actors array that picks the actor whose release point, skeleton
        /// and projectile placement this controller uses.
        /// </summary>
        protected int actorIndex;

        /// <summary>
        /// Created lazily by TurnToFaceProjectileTarget when an avatar exists; null means no spine
        /// rotation is active, and OnNewActionOrConfig drops it once shooting ends.
        /// </summary>
        protected RotateSpineToFaceTarget FaceTargetAnimator;

        /// <summary>
        /// Last point returned by GetShootingTargetPoint; the spine animator aims at its
        /// ground-plane projection on every Update.
        /// </summary>
        protected UnityEngine.Vector3 targetPoint;
        protected AnimSet.AnimAction animAction;


        public abstract void SetActionAndConfig(ElementAction newAc);

        public abstract bool SetRiderActionAndConfig(ElementAction newAc);

        public abstract float GetRandomFloat();

        protected PositionAnimator crewAnimationController = new PositionAnimator();

        public CrewControllerBase(ElementController ct)
        {
            elController = ct;
        }

        /// <summary>
        /// The chosen actor reports where its projectile leaves, given the element it belongs to.
        /// </summary>
        UnityEngine.Vector3 IActorController.FiringPoint
        {
            get
            {
                return ActorElement.Actors[actorIndex].GetProjectileReleasePosition(ActorElement);
            }
        }

        #region RIDER ACTION

        /// <summary>
        /// Validates wether the current rider action allows the unit to be set to a given soldier action.
        /// </summary>
        /// <param name="newAc">the new soldier Action plan to be set.</param>
        /// <returns>Returns true if the new action overrides the current rider action, false otherwise.</returns>
        public bool NewActionOverridesCurrent (ElementAction newAc) {
            // The order of checks matters. An Idle rider action yields to anything, even an equal
            // action. Otherwise repeating the current action never overrides, and Fight,
            // FallingBack, Dead and Dying always do. Firing or Reloading holds only while Shoot is
            // the unit's current or secondary action. Example: rider Reloading, new Moving, unit
            // current action Shoot gives false.
            if (this.riderAction == ElementAction.Idle) {
                return true;
            }
            if (newAc == this.riderAction) {
                return false;
            }
            if (newAc == ElementAction.Fight || newAc == ElementAction.FallingBack || newAc == ElementAction.Dead || newAc == ElementAction.Dying) {
                return true;
            }
            if (this.riderAction == ElementAction.Reloading || this.riderAction == ElementAction.Firing) {
                if (this.elController.Unit.CurrentAction != UnitAction.Shoot && this.elController.Unit.SecondaryAction != UnitAction.Shoot) {
                    return true;
                }
                return false;
            }
            return true;
        }

        #endregion

        public void SetMovingLogically(bool value) {
            // Marks whether the controller is still moving logically.
            elController.StillMovingLogically = value;
        }

		/// <summary>
		/// With an avatar the projectile goes to the actor's own point; without one it is placed at
		/// the element's absolute position.
		/// </summary>
		public void PositionProjectile(ProjectileAvatar pa) {
			if (elController.Avatar != null)
            {
				elController.Avatar.PositionProjectile(pa, actorIndex);
			} else {
				UnityEngine.Vector3 actorPos = elController.Pos3;
				//No need to translate, leave the render to be absolute.
				pa.SetPosition(elController.Pos3);
			}
        }

		public UnityEngine.Vector3 GetShootingTargetPoint(ProjectileType proj = null) {
			// A null projectile type passes a launch velocity of 0 to the unit's target
			// calculation.
			float launchVel = proj == null ? 0 : proj.LaunchVelocity;
			targetPoint = elController.Unit.GetShootingTargetPoint(elController, launchVel);
			return targetPoint;
		}

		/// <summary>
		/// Builds the spine animator on the first call from the current target point; later calls
		/// only retarget it. Without an avatar nothing happens, and the result is false in every
		/// case.
		/// </summary>
		public bool TurnToFaceProjectileTarget() {
			if (elController.Avatar != null)
            {
				if (FaceTargetAnimator == null)
                {
                    var pos = GameUtils.ToPos2(targetPoint);
                    FaceTargetAnimator = new RotateSpineToFaceTarget(elController.Element.Actors[actorIndex].Model.Skeleton, pos, elController.Position, elController.Facing);
                    SetProceduralAnimControllerOnAvatar(FaceTargetAnimator);
					UpdateProcAnimConstraints();
                } else {
					FaceTargetAnimator.Target = GameUtils.ToPos2(targetPoint);
				}
            }
			return false;
		}

		/// <summary>
		/// Only a unit whose current action is Shoot waits for all its members to be ready; in any
		/// other case firing is not held back.
		/// </summary>
		public bool IsUnitReadyToFire() {
			if (elController.Unit.CurrentAction == UnitAction.Shoot) {
				return elController.Unit.AllReadyToFire;
            } 
			return true;
		}

		protected abstract void UpdateProcAnimConstraints();


        /// <summary>
        /// The action is set first, then the animation chosen for the target is kept in animAction
        /// and played, then the procedural constraints are refreshed to match it.
        /// </summary>
        public void BeginFiringAnimation(UnityEngine.Vector3 targetPos, AnimMode playMode) {
			SetActionAndConfig(ElementAction.Firing);
			animAction = GetFiringAnim(targetPos);
			SetCrewAnim(animAction, playMode);
			UpdateProcAnimConstraints();
        }

		public void BeginReloadAnimation(UnityEngine.Vector3 targetPos, AnimMode playMode) {
			SetActionAndConfig(ElementAction.Reloading);
			animAction = GetReloadAnim(targetPos);
			SetCrewAnim(animAction, playMode);
			UpdateProcAnimConstraints();
		}

		/// <summary>
		/// Unlike BeginReloadAnimation, this leaves animAction unchanged and doesn't refresh
		/// constraints; playEndAnim picks ReloadEnd over ReloadLoop.
		/// </summary>
		public void BeginLoopedReloadAnimation(UnityEngine.Vector3 targetPos, AnimMode playMode, bool playEndAnim) {
			SetActionAndConfig(ElementAction.Reloading);
			if (playEndAnim) {
				SetCrewAnim(AnimAction.ReloadEnd, playMode);
			} else {
				SetCrewAnim(AnimAction.ReloadLoop, playMode);
			}
        }

		protected abstract void SetCrewAnim(AnimSet.AnimAction action, AnimMode mode);

		protected abstract void SetProceduralAnimControllerOnAvatar(ProceduralAnimationControllerBase animator);

        protected abstract AnimAction GetFiringAnim(UnityEngine.Vector3 targetPos);
		protected abstract AnimAction GetReloadAnim(UnityEngine.Vector3 targetPos);

        public Player Player => elController.Unit.CreatingPlayer;
        public Element ActorElement => elController.Element;
			/// <summary>
			/// Falls back to the unit's secondary target when it has no main target; the result can
			/// still be null.
			/// </summary>
			public GameUnit TargetUnit {
				get {
					GameUnit gu = elController.Unit.TargetUnit;
					if (gu == null) {
						gu = elController.Unit.SecondaryTarget;
					}
					return gu;
				}
			}
			public ElementController ElController => elController;
			public float ActorFacing => elController.Facing;
			public UnityEngine.Vector3 ActorPos3 => elController.Pos3;
			public UnityEngine.Vector2 ActorPos2 => elController.Position;
			public float LogicalMoveProgress => crewAnimationController.LogicalMoveProgress;

        public void BeginWait(float time) {
			crewAnimationController.BeginWait(time, elController.Position, elController.Facing);
        }

        public void ClearProgressTimer() {
			crewAnimationController.Clear();
        }


        /// <summary>
        /// Does nothing unless the rider action is Firing or Reloading. The position animator
        /// advances by GameController.LogicalStepTime, not deltaTime. ProcessFiringSequence returns
        /// the next segment index, which is stored for the next call.
        /// </summary>
        public void Update(float deltaTime, SoldierGridManager grid) {
			if (this.riderAction == ElementAction.Firing || this.riderAction == ElementAction.Reloading) {
				if (FaceTargetAnimator != null) {
					FaceTargetAnimator.Position = elController.Position;
					FaceTargetAnimator.ModelFacing = elController.Facing;
					var target = GameUtils.ToPos2(targetPoint);
					FaceTargetAnimator.Target = target;
				}
				crewAnimationController.UpdateLogical(GameController.LogicalStepTime);

				pathSegment = FiringHelper.ProcessFiringSequence(actionPath, pathSegment, grid, this);
			}
		}
		private ActionPath actionPath;
		/// <summary>
		/// 255 marks that no firing sequence is running; BeginShooting sets 0 and
		/// CancelIndependentAction restores 255.
		/// </summary>
		private byte pathSegment = 255;
		/// <summary>
		/// A sequence starts in the Reloading state at segment 0 of the given path.
		/// </summary>
		public void BeginShooting(ActionPath ap) {
			actionPath = ap;
			pathSegment = 0;
			SetActionAndConfig(ElementAction.Reloading);
		}
	/// <summary>
	/// Does nothing without a spine animator. Leaving Firing or Reloading detaches it from the
	/// avatar and discards it; staying in either re-attaches the existing one.
	/// </summary>
	internal void OnNewActionOrConfig(ElementAction Action) {
			if (FaceTargetAnimator != null) {
				if (Action != ElementAction.Firing && Action != ElementAction.Reloading) {
					if (elController.Avatar != null) {
						this.SetProceduralAnimControllerOnAvatar(null);
					} else {
						MyDebug.Warning("Battle", "Avatar is null but procedural anim controller isn't");
					}
					FaceTargetAnimator = null;
				} else {
					if (elController.Avatar != null) {
						SetProceduralAnimControllerOnAvatar(FaceTargetAnimator);
					}
				}
			}
        }

	/// <summary>
	/// Resets the rider action, path and segment together so a later Update won't resume the old
	/// sequence. Passing Idle also releases the spine animator.
	/// </summary>
	public void CancelIndependentAction() {
			this.riderAction = ElementAction.Idle;
			this.OnNewActionOrConfig(ElementAction.Idle);
			this.actionPath = null;
			this.pathSegment = 255;
		}

		public ProjectileType SelectAmmo() => elController.Unit.SelectAmmo(elController);
		
		public abstract Projectile Projectile { get; set; }

		/// <summary>
		/// Takes the signed angle from the element's facing to the target direction on the ground
		/// plane. Mathf.DeltaAngle gives -180 to 180, and zero or less selects the left-hand
		/// animations. For example, facing 90 with target facing 60 gives -30, so true.
		/// </summary>
		protected bool UseShootToLeftAnims(UnityEngine.Vector3 targetPos) {
			var dir = GameUtils.ToPos2(targetPos) - elController.Position;
			var targetFacing = GameUtils.Vec2ToFacing(dir);
			var boardingFacing = Mathf.DeltaAngle(elController.Facing, targetFacing);
			return boardingFacing <= 0;
        }
    }
}
