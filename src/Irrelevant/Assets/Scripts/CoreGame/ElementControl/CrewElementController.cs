/*
 * Controls a crew element that rides on a parent element. SetParent samples, from each model's
 * idle pose, the parent bone where the crew sits and the crew's own hips offset. Each logic update
 * places the crew on that bone, rotated by the parent's facing. Each graphics update moves the
 * avatar to the parent avatar's live bone position. While facingDefinedByParent is set the crew
 * copies the parent's facing. Entering Firing or Reloading clears the flag, and BeginIdle turns
 * back before restoring it. The collision and knockback overrides do nothing.
 */
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using static Irrelevant.Assets.Scripts.CoreTypes.UnitType;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl {
	internal class CrewElementController : SoldierController {
		private ElementController parentElement;
		private Vector3 attachmentOffset, logicalOffsetOnParent;
		private float facingOffsetFromParent;
		private int targetBoneIndex;
		/// <summary>
		/// True while facing is copied from the parent; false while the crew turns on its own.
		/// </summary>
		private bool facingDefinedByParent = true;

		public CrewElementController(GameUnit gu, Element et, int index) : base(gu, et, index) { }

		/// <summary>
		/// Must run before updates can place the element; until it does, parentElement is null and
		/// positioning is skipped. Both offsets are sampled from frame 0 of the idle pose. Only the
		/// hips offset is multiplied by the crew model's scale.
		/// </summary>
		public void SetParent(ElementController parent, string targetBoneName) {
			this.parentElement = parent;
			var model = parent.Element.Soldier.Model;
			var idleAnim = model.DefaultAnimSet.IdlePose;
			this.targetBoneIndex = model.Skeleton.GetBoneIndex(targetBoneName);
			this.logicalOffsetOnParent = SoldierModel.GetBonePositionFromAnim(model, idleAnim, this.targetBoneIndex, 0);
			var hips = "bone_hips";
			var m = Element.Soldier.Model;
			var idleA = m.DefaultAnimSet.IdlePose;
			var bone = m.Skeleton.GetBoneIndex(hips);
			attachmentOffset = SoldierModel.GetBonePositionFromAnim(m, idleA, bone, 0);
			attachmentOffset *= m.Scale;
			var r = SoldierModel.GetBoneRotationFromAnim(m, idleA, bone, 0);
			this.facingOffsetFromParent = r.eulerAngles.y;
        }

		public override bool LogicUpdate(float deltaTime, SoldierGridManager soldierGrid) {
			switch (this.Action) {
				case ElementAction.Idle:
					this.UpdateIdle();
					break;
				case ElementAction.Dying:
					this.UpdateDying();
					break;
				case ElementAction.Dead:
					break;
				case ElementAction.Firing:
					this.UpdateFiring(soldierGrid);
					break;
				case ElementAction.Reloading:
					this.UpdateReloading(soldierGrid);
					break;
				case ElementAction.Moving:
                    this.UpdateMoving();
					break;
				case ElementAction.Wait:
					break;
			}
			// The position controller advances after the action handlers, which may have just
			// started a turn. Its facing is applied only when the parent isn't setting it, and
			// SetPosition then re-anchors the crew to the parent.
			this.posController.UpdateLogical(deltaTime);
			var nextFacing = this.posController.LogicalFacing;
			if (!this.facingDefinedByParent) {
				this.Facing = nextFacing;
			}
			if (this.parentElement != null) {
				SetPosition();
            }

			return this.StillMovingLogically;
        }

		public override bool GraphicsUpdate(float deltaTime) {
			// While the parent's avatar isn't a SoldierAvatar, the avatar is left where it is but
			// the element still reports moving.
			if (this.parentElement != null && Avatar != null) {
				var ref_avatar = this.parentElement.Avatar as SoldierAvatar;
				if (ref_avatar == null) {
					this.StillMovingGraphically = true;
					return true;
                }
				// A 3D parent lets the crew follow the animated bone each frame, shifted so the
				// crew's hips sit on it; a sprite parent has no bones, so the crew takes the
				// parent's position.
				if (!ref_avatar.IsSprite) {
					var bone = ref_avatar.GetBonePosition(this.targetBoneIndex);
					bone -= this.attachmentOffset; //offset to be on hips
					Avatar.SetPosition(bone);
				} else {
					var p = ref_avatar.Pos;
					Avatar.SetPosition(p);
				}
				var facing = this.Facing;
				Avatar.SetFacing(facing);
			}
			this.StillMovingGraphically = true;
			return true;
		}

		/// <summary>
		/// Rotates the bone offset about the vertical axis by the parent's facing and subtracts the
		/// hips offset. x and z give the ground offset, y the height above the parent's ground. For
		/// example, facing 0, bone (0, 1.2, 0.3) and hips (0, 0.9, 0) put the crew 0.3 along z and
		/// 0.3 up.
		/// </summary>
		public void SetPosition () {
			var rotation = Quaternion.AngleAxis(parentElement.Facing, Vector3.up);
			var offset = rotation * this.logicalOffsetOnParent;
			//compensate for crew attach point on hips
			offset -= this.attachmentOffset;
			this.Position = new Vector2(offset.x, offset.z) + this.parentElement.Position;
			this.GroundHeight = this.parentElement.GroundHeight;
			this.heightOffset = offset.y;
			if (this.facingDefinedByParent) {
				this.Facing = GetFacingFromParent();
			}
        }

		internal override void CreateCollisionProxy(SoldierGridManager soldierGrid) {
			//Do nothing since this element is invisible
		}

		internal override void RemoveCollisionProxy(SoldierGridManager soldierGrid) {
			//Do nothing since this element is invisible
		}

		internal override void UpdateCollisionProxy(SoldierGridManager soldierGrid, bool newBlocking) {
			//Do nothing since this element is invisible
		}

		internal override bool IsPositionClear(SoldierGridManager soldierGrid, Vector2 testPos, float testFacing) {
			return true;
		}

		internal override void UpdateSoldierGrid(SoldierGridManager soldierGrid, Vector2 oldPos) {
			//Do nothing since this element is invisible
		}

		protected override bool KnockBackAllowed() {
			return false;
		}

		protected override bool StepBackAllowed() {
			return false;
        }

		protected override void ReactToNonFatalAttack(ElementController striker, bool highAttack, DirBits direction, CoreAnimation hitAnim) {
		}

        protected override bool HitEnemyWhileMoving(ElementController hitElement) {
			//Since this element is invisible, assume it cannot actually collide with anything
			return true;
        }

        protected override CollidableItem GetFirstItemAheadOfMove(SoldierGridManager soldierGrid, Vector2 pos2, float nf) {
			//Since this element is invisible, assume it will never be collided with anything
			return null;
        }

        /// <summary>
        /// Only for a SoldierAvatar and a scale other than 1, the projectile's offset from the
        /// avatar is multiplied by the first actor's model scale. With scale 2, a projectile 0.5
        /// from the avatar ends up 1.0 away.
        /// </summary>
        public override void PositionProjectile(ProjectileAvatar pa) {
			//Since this element is part of a bigger object which will usually be changed in scale for visibility,
			//the projectile needs to displaced (and resized) around the carrier avatar with the same scale factor
			base.PositionProjectile(pa);
			if (Avatar != null) {
				var scale = this.Element.Actors[0].Model.Scale;
				if (scale != 1) {
					if (Avatar is SoldierAvatar sa) {
						var pos = pa.Position;
						pos -= sa.Pos;
						pos *= scale;
						pos += sa.Pos;
						pa.SetPosition(pos);
					}
				}
			}
		}

        #region Faces parent object
        /// <summary>
        /// When facing was freed for shooting, going idle first turns back to the parent's facing.
        /// Within 5 degrees control simply returns to the parent. Otherwise a Moving turn starts
        /// and the method returns without going idle.
        /// </summary>
        internal override void BeginIdle() {
			if (!this.facingDefinedByParent) {
				var newFace = GetFacingFromParent();
				var fdelta = Mathf.Abs(Mathf.DeltaAngle(this.Facing, newFace));
				if (fdelta < 5) {
					this.facingDefinedByParent = true;
                } else {
					SetActionAndConfig(ElementAction.Moving);
					TurnToTargetFacing(newFace);
					return;
                }
            }
			base.BeginIdle();
        }

        protected override void SetActionAndConfig(ElementAction newAc) {
			//Changing the action to Firing or Reloading draws the crew the element belongs
			//to and this element is invisible, thus the facing won't be used
			if (newAc == ElementAction.Reloading || newAc == ElementAction.Firing) {
				this.facingDefinedByParent = false;
            }
			base.SetActionAndConfig(newAc);
        }

		/// <summary>
		/// When the turn is done, the parent's facing is checked again, since it may have changed
		/// during the turn.
		/// </summary>
		private void UpdateMoving() {
			this.StillMovingLogically = !this.posController.DoneLogical;
			if (!this.StillMovingLogically) {
				TurnToFaceOrIdle();
			}
		}
		private void TurnToFaceOrIdle() {
			var newFace = GetFacingFromParent();
			var currentFace = this.posController.LogicalFacing;
			// The 1 degree tolerance is tighter than the 5 in BeginIdle, so the BeginIdle reached
			// from here always hands facing back to the parent.
			if (!newFace.ApproxDegrees(currentFace, 1f)) {
				SetActionAndConfig(ElementAction.Moving);
				TurnToTargetFacing(newFace);
			} else {
				BeginIdle();
			}
		}

		private float GetFacingFromParent() {
			return this.parentElement.Facing;
		}

		#endregion
	}
}
