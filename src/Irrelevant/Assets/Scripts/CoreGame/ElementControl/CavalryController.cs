/*
 * Drives one mounted element, keeping separate rider and mount animations and configs, a
 * three-circle collision footprint, and an optional nested rider controller for mounted archers.
 * The base element controller calls the overrides here to pick animations, move proxies in the
 * soldier grid and resolve charges. Each animation change stores both current anims, plays them on
 * the CavalryAvatar when one exists, and locks the position controller for the longer of the two
 * durations. When the element has a projectile, RiderController shares the parent's random seed,
 * projectile and rider config. It runs each logic tick after the base update, so the rider can
 * shoot or reload while the mount moves or idles.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Animation;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	/// <summary>
	/// A controller for a cavalry unit - mounted archers fire through the nested RiderController.
	/// </summary>
	internal class CavalryController : ElementController
	{
		/// <summary>
		/// Distance along the facing from the middle collision circle to the front and rear
		/// circles. With Radius 0.6 the three circles overlap and together span about 3.2 units
		/// nose to tail.
		/// </summary>
		private const float proxySeparation = 1;

		/// <summary>
		/// Rider and mount configs change on their own: SetActionAndConfig may change only the
		/// mount's, and RiderController only the rider's. Both are passed to the avatar together
		/// whenever either changes.
		/// </summary>
		private SoldierModel.Configuration riderConfig;
		private SoldierModel.Configuration mountConfig;

		/// <summary>
		/// So that balance isn't all on the front animations, we track which animation the rider is doing
		/// independently of the mount. Usually it won't matter - e.g. an attack wil do the same for both.
		/// But it allows us to do things like have the rider kneeling, while the horse is still standing.
		/// </summary>
		private CoreAnimation currentRiderAnim;

		/// <summary>
		/// The mount's current animation. It is the base actor anim reported to the base class and
		/// is replayed in a loop when the avatar is recreated.
		/// </summary>
		private CoreAnimation currentMountAnim;

		/// <summary>
		/// Three proxies stand in for the long body in the soldier grid: middle at Position, front
		/// and rear one proxySeparation ahead of and behind it. All are created in
		/// CreateCollisionProxy and must be moved together.
		/// </summary>
		private ElementCollisionProxy frontProxy;
		private ElementCollisionProxy middleProxy;
		private ElementCollisionProxy rearProxy;

		/// <summary>
		/// Blocking units are not other friendly units' enemies.  Blockers are automatically blocking, others block when fixed and at a stop.
		/// </summary>
		protected bool blocking;
		/// <summary>
		/// Packed grid info shared by all three proxies. It is rebuilt only when the blocking state
		/// changes.
		/// </summary>
		protected uint proxyInfo;

		/// <summary>
		/// Only created when the element has a projectile. Every rider-specific path checks it for
		/// null and otherwise falls back to base behaviour or does nothing.
		/// </summary>
		private RiderController riderController;

		public CavalryController(GameUnit gu, UnitType.Element et, int index) : base(gu, et, index)
		{
			// Each part starts in its own model's default config. These values are used before any
			// action sets a special config.
			riderConfig = et.Soldier.Model.DefaultConfig;
			mountConfig = et.Mount.Model.DefaultConfig;

			Radius = 0.6f; // slightly bigger than foot elements
			// Tells the base class this element is not a single circle. The three-proxy overrides
			// below handle collision instead.
			circularProxy = false;

			if (Element.Projectile != null)
				riderController = new RiderController(this);
		}

		internal override void CreateAvatar(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex)
		{
			// Sprite pages are keyed on unit type, element index and the controlling player's
			// colour set. ReleaseAvatar and PromptRerequestSpritePage build the same key.
			var controllingColoSet = Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
			var pageID = SoldierSpriteManager.RequestSpritePage(Unit.UnitType, Element.Index, controllingColoSet);

			Avatar = CavalryAvatar.Allocate(ssh, spriteIndex, pageID, Element, Index);
			Avatar.SetPosition(Pos3);
			Avatar.SetFacing(Facing);
			Avatar.SetSpriteAnimation(currentSpriteAnim);
			((CavalryAvatar) Avatar).SetConfig(mountConfig, riderConfig);
			posController.SetGraphicalPosFromLogical();

			// Null when no animation has been chosen yet, for example right after construction.
			// Otherwise the stored pair is restarted as a loop, since the previous playback
			// position is not kept.
			if (currentMountAnim != null)
				((CavalryAvatar) Avatar).PlayAnimation(currentMountAnim, currentRiderAnim, AnimMode.Loop);

			// If we were in the process of dying (or falling back) when the LOD dropped, then begin the anim again.
			BeginDustIfActionRequiresIt();
		}

		internal override void ReleaseAvatar()
		{
			var controllingColoSet = Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
			// The avatar is released to the pool under the same page key it was allocated with,
			// before the base class clears its own state.
			CavalryAvatar.Release(Avatar, Unit.UnitType, Element.Index, controllingColoSet);
			base.ReleaseAvatar();
		}

		internal override void PromptRerequestSpritePage(SoldierSpriteManager.FrameContents req)
		{
			var controllingColoSet = Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
			// If we're waiting for a new page for our unit type, find it and apply it.
			if (req.Matches(Unit.UnitType, Element.Index, controllingColoSet))
			{
				// A page ID of 0 is treated as not allocated, and the avatar keeps its current
				// page.
				var pageID = SoldierSpriteManager.RequestSpritePage(req.unitType, req.elementIndex, req.symbolIndex);
				if (pageID == 0)
				{
					MyDebug.Error("Page prompted for, but not allocated " + req);
					MyDebug.Error("Units", "Page prompted for, but not allocated " + req);
				}
				else
				{
					Avatar.ChangeSpritePage(pageID);
				}
			}
		}

		/// <summary>
		/// The mount is the base actor; the rider's anim is layered on it through actor index 1.
		/// </summary>
		public override CoreAnimation GetBaseActorAnimation()
		{
			return currentMountAnim;
		}

		/// <summary>
		/// Only the rider's independent shooting is cancelled; the mount's action is left alone.
		/// </summary>
		public override void SetCrewToIdle()
		{
			if (riderController != null)
				riderController.CancelIndependentAction();
		}

		public override void UpdateSecondaryAction(SoldierGridManager soldierGrid)
		{
			// Not used in this game - firing is coded directly
		}

		public override void CancelSecondaryAction()
		{
			if (riderController == null)
				return;

			riderController.CancelIndependentAction();
		}

		/// <summary>
		/// Shooting only starts when the unit's secondary action is Shoot and the rider is not
		/// already firing or reloading. Repeated calls during a volley therefore don't restart the
		/// sequence.
		/// </summary>
		public override void StartSecondaryAction(SoldierGridManager soldierGrid)
		{
			if (riderController == null)
				return; // crew don't do anything if there are no projectiles to fire

			if (Unit.SecondaryAction == UnitAction.Shoot && riderController.riderAction != ElementAction.Firing && riderController.riderAction != ElementAction.Reloading)
			{
				// Ammo is chosen per shot for the creating player and target, and the firing
				// sequence depends on that ammo type.
				var ptForShot = ProjectileManager.ChooseAmmo(Unit.CreatingPlayer, Element.Projectile, Unit.SecondaryTarget);
				var path = ElementHelper.GetFiringSequenceForElement(Element, ptForShot);
				riderController.BeginShooting(path);
			}
		}

		internal override void CreateCollisionProxy(SoldierGridManager soldierGrid)
		{
			// New proxies always start non-blocking; UpdateCollisionProxy switches them later.
			blocking = false;
			proxyInfo = ProxyHolder.CreateConstantElementProxyInfo(Unit.BattleAlliance, blocking, Radius);

			middleProxy = new ElementCollisionProxy(this);
			middleProxy.proxyPosition = Position;
			soldierGrid.AddProxy(middleProxy, middleProxy.proxyPosition, Radius, proxyInfo);

			frontProxy = new ElementCollisionProxy(this);
			// Example: if FacingToVec2 gives (0,1) and Position is (5,5), the front proxy sits at
			// (5,6) and the rear at (5,4).
			frontProxy.proxyPosition = Position + GameUtils.FacingToVec2(Facing) * proxySeparation;
			soldierGrid.AddProxy(frontProxy, frontProxy.proxyPosition, Radius, proxyInfo);

			rearProxy = new ElementCollisionProxy(this);
			rearProxy.proxyPosition = Position - GameUtils.FacingToVec2(Facing) * proxySeparation;
			soldierGrid.AddProxy(rearProxy, rearProxy.proxyPosition, Radius, proxyInfo);
		}

		internal override void RemoveCollisionProxy(SoldierGridManager soldierGrid)
		{
			// All three proxies are created together, so a null middle proxy means none were added
			// and there is nothing to remove.
			if (middleProxy == null)
				return;

			soldierGrid.RemoveProxy(middleProxy, middleProxy.proxyPosition, Radius);
			soldierGrid.RemoveProxy(frontProxy, frontProxy.proxyPosition, Radius);
			soldierGrid.RemoveProxy(rearProxy, rearProxy.proxyPosition, Radius);
		}

		/// <summary>
		/// Positions are passed as both old and new, so only the blocking flag in proxyInfo
		/// changes, not the grid cells.
		/// </summary>
		internal override void UpdateCollisionProxy(SoldierGridManager soldierGrid, bool newBlocking)
		{
			// Only update collision proxies if we actually change state
			if (blocking != newBlocking)
			{
				blocking = newBlocking;
				proxyInfo = ProxyHolder.CreateConstantElementProxyInfo(Unit.BattleAlliance, blocking, Radius);
				soldierGrid.UpdateProxy(middleProxy, middleProxy.proxyPosition, middleProxy.proxyPosition, Radius, proxyInfo);
				soldierGrid.UpdateProxy(frontProxy, frontProxy.proxyPosition, frontProxy.proxyPosition, Radius, proxyInfo);
				soldierGrid.UpdateProxy(rearProxy, rearProxy.proxyPosition, rearProxy.proxyPosition, Radius, proxyInfo);
			}
		}

		/// <summary>
		/// Tests the same three circles the proxies occupy, at the candidate position and facing
		/// rather than the current ones. The first hit on an enemy or blocker rejects the spot.
		/// </summary>
		internal override bool IsPositionClear(SoldierGridManager soldierGrid, Vector2 testPos, float testFacing)
		{
			// Three circles are part of our proxy
			var collidee = soldierGrid.GetCollidingEnemyOrBlocker(this, testPos, Radius);
			if (collidee != null)
				return false;

			Vector2 testPosAfter = testPos + GameUtils.FacingToVec2(testFacing) * proxySeparation;
			collidee = soldierGrid.GetCollidingEnemyOrBlocker(this, testPosAfter, Radius);
			if (collidee != null)
				return false;

			Vector2 testPosBefore = testPos - GameUtils.FacingToVec2(testFacing) * proxySeparation;
			collidee = soldierGrid.GetCollidingEnemyOrBlocker(this, testPosBefore, Radius);
			return collidee == null;
		}

		/// <summary>
		/// Each proxy's stored position is read before it is overwritten, so the grid can move the
		/// proxy out of its old cell. The front and rear offsets follow the current Facing, so
		/// turning in place also moves them.
		/// </summary>
		internal override void UpdateSoldierGrid(SoldierGridManager soldierGrid, Vector2 oldPos)
		{
			var oldPosProxy = middleProxy.proxyPosition;
			middleProxy.proxyPosition = Position;
			soldierGrid.UpdateProxy(middleProxy, oldPosProxy, middleProxy.proxyPosition, Radius, proxyInfo);

			var oldPosFront = frontProxy.proxyPosition;
			frontProxy.proxyPosition = Position + GameUtils.FacingToVec2(Facing) * proxySeparation;
			soldierGrid.UpdateProxy(frontProxy, oldPosFront, frontProxy.proxyPosition, Radius, proxyInfo);

			var oldPosRear = rearProxy.proxyPosition;
			rearProxy.proxyPosition = Position - GameUtils.FacingToVec2(Facing) * proxySeparation;
			soldierGrid.UpdateProxy(rearProxy, oldPosRear, rearProxy.proxyPosition, Radius, proxyInfo);
		}

		/// <summary>
		/// Has two paths. The long path plays the model's idle pose for 1 to 8 repeats. The short
		/// path plays one random Idle action once. Either way the element is held still until the
		/// animation has finished.
		/// </summary>
		protected override void SetIdleAnimation(bool startingIdle)
		{
			// The two idle poses are looked up even if the Avatar is null, because the logic still
			// needs their durations.
			var mountRandomAnim = Element.Mount.GetAnimSet(mountConfig).IdlePose;
			var riderRandomAnim = Element.Soldier.GetAnimSet(riderConfig).IdlePose;

			if (Avatar != null)
			{
				var ca = (CavalryAvatar) Avatar;
				SetSpriteAnimation(AnimSet.SpriteAnim.AtEase);
			}

			// Continue using the existing idle anim if we're in one (80% chance to continue a continuing idle if we're in one),
			// otherwise choose a new one.
			float newNoneChance = FastRandom.NextFloat(ref randomSeed);
			// The long idle starts when an idle is just beginning, or with an 80% chance when the
			// rider is not already in its idle pose. Otherwise the short path runs, so a rider
			// already posing always switches to a random idle next.
			if (startingIdle || (newNoneChance < 0.8f && currentRiderAnim != riderRandomAnim))
			{
				// Choose a random idle pose - this should block the element for enough time for the animation to conclude
				currentMountAnim = mountRandomAnim;
				currentRiderAnim = riderRandomAnim;

				// Example: numPlays of 3, a rider pose of 2s and a mount pose of 2.5s give a wait
				// of 7.5s.
				var numPlays = 1 + FastRandom.Next(ref randomSeed) % 8;
				var riderAnimLength = numPlays * riderRandomAnim.Duration;
				var mountAnimLength = numPlays * mountRandomAnim.Duration;
				var animLength = Mathf.Max(riderAnimLength, mountAnimLength); // which ever takes longest

				posController.BeginWait(animLength, Position, Facing);

				// Don't actually set the animation if we're not in view because this causes lots of rebuilding
				if (Avatar != null)
				{
					var difVec = CameraController.CameraTransform.position - Pos3;
					var camDist = difVec.sqrMagnitude;
					// Squared distance above 10, meaning more than about 3.16 units from the
					// camera, plays the pose once instead of looping.
					var loopVsOnce = camDist > 10f ? AnimMode.Once : AnimMode.Loop;
					var ca = (CavalryAvatar) Avatar;
					SetSpriteAnimation(AnimSet.SpriteAnim.AtEase);
					ca.PlayAnimation(currentMountAnim, currentRiderAnim, loopVsOnce);
				}
			}
			else
			{
				// Set the current anim to ready so we don't pick it again.
				currentRiderAnim = ChooseRandomAnim(Element.Soldier, AnimSet.AnimAction.Idle, riderConfig);
				currentMountAnim = ChooseRandomAnim(Element.Mount, AnimSet.AnimAction.Idle, mountConfig);
				if (Avatar != null)
				{
					var ca = (CavalryAvatar) Avatar;

					SetSpriteAnimation(AnimSet.SpriteAnim.AtEase);

					// No need to preserve the animation state since it doesn't change - it's a one-time anim to take us to a ready pose
					ca.PlayAnimation(currentMountAnim, currentRiderAnim, AnimMode.Once);
					ElementHelper.PlaySoundForAnim(Avatar, currentMountAnim);
					ElementHelper.PlaySoundForAnim(Avatar, currentRiderAnim);
				}

				// We're going to lock ourselves for the entire length of the anim - because we want the idle movement to look calm and not jerky.
				float chosenAnimDur = Mathf.Max(currentMountAnim.Duration, currentRiderAnim.Duration);
				posController.BeginWait(chosenAnimDur, Position, Facing);
			}
		}

		internal override void BeginLocomotion(AnimSet.AnimAction speed)
		{
			// The base class runs first; then both parts pick the movement anim for the requested
			// speed, looped while moving.
			base.BeginLocomotion(speed);

			// Keep the same anim if the anim is compatible with our element state
			currentMountAnim = GetBestMovementAnim(Element.Mount, speed, mountConfig);
			currentRiderAnim = GetBestMovementAnim(Element.Soldier, speed, riderConfig);

			if (Avatar != null)
			{
				var ca = (CavalryAvatar) Avatar;
				ca.PlayAnimation(currentMountAnim, currentRiderAnim, AnimMode.Loop);
			}
		}

		protected override void SetAnimation(AnimSet.AnimAction action, AnimMode mode)
		{
			// The rider seed is drawn before the mount seed. Changing this order changes which
			// variations a given random seed produces.
			var riderSeed = FastRandom.Next(ref randomSeed);
			var mountSeed = FastRandom.Next(ref randomSeed);

			currentMountAnim = GetActionAnimOrIdle(Element.Mount, action, mountSeed, mountConfig);
			currentRiderAnim = GetActionAnimOrIdle(Element.Soldier, action, riderSeed, riderConfig);

			SetSpriteAnimation(action);

			if (Avatar != null)
			{
				var ca = (CavalryAvatar) Avatar;
				ca.PlayAnimation(currentMountAnim, currentRiderAnim, mode);
			}

			// Whichever anim is longer drives the position controller. On equal durations the
			// rider's anim is used.
			var dur = currentMountAnim.Duration > currentRiderAnim.Duration ? currentMountAnim : currentRiderAnim;
			posController.BeginAnimation(dur, Position, Facing);
		}

		/// <summary>
		/// Collects every rider attack the anim set allows in the directions the target covers,
		/// picks one at random, and sets a matching mount anim. Returns the rider anim, because the
		/// rider deals the damage. Returns null when no attack fits.
		/// </summary>
		protected override CoreAnimation SetAttackAnimation(ElementController target, out bool highAttack)
		{
			highAttack = false;

			// Set the facing according to which attack anim they are doing
			bool isMelee = target is SoldierController;

			var attackableDirs = GetAllowedCavalryAttackDirs(target, Position, Facing);
			var riderAnimSet = Element.Soldier.GetAnimSet(riderConfig);
			var mountAnimSet = Element.Mount.GetAnimSet(mountConfig);

			var possibleRiderAnims = new List<AnimSet.AnimAction>();

			// Set when the mount's own AttackCenter is added as an option. Choosing that index
			// swaps the roles: the mount attacks and the rider plays AttackDownRight.
			int attackOnlyCentreIndex = -1; // when charging mounted units only, we might want to allow centre attacks
			if ((attackableDirs & AttackDirs.Center) != 0)
			{
				if (riderAnimSet.CanDo(AnimSet.AnimAction.AttackCenter))
					possibleRiderAnims.Add(AnimSet.AnimAction.AttackCenter);

				if (riderAnimSet.CanDo(AnimSet.AnimAction.ChopCenter))
					possibleRiderAnims.Add(AnimSet.AnimAction.ChopCenter);

				// Side attacks are only offered for a centred target when the rider has no centre
				// attack, so a frontal target can still be struck from the flank.
				if (possibleRiderAnims.Count == 0) // if we have no centre attacks available
				{
					// check for left attacks - but only if we have no centre attacks
					if (isMelee && riderAnimSet.CanDo(AnimSet.AnimAction.AttackDownLeft))
						possibleRiderAnims.Add(AnimSet.AnimAction.AttackDownLeft);
					else
					{
						if (riderAnimSet.CanDo(AnimSet.AnimAction.AttackLeft))
							possibleRiderAnims.Add(AnimSet.AnimAction.AttackLeft);

						if (riderAnimSet.CanDo(AnimSet.AnimAction.ChopLeft))
							possibleRiderAnims.Add(AnimSet.AnimAction.ChopLeft);
					}

					// check for right attacks - but only if we have no centre attacks
					if (isMelee && riderAnimSet.CanDo(AnimSet.AnimAction.AttackDownRight))
						possibleRiderAnims.Add(AnimSet.AnimAction.AttackDownRight);
					else
					{
						if (riderAnimSet.CanDo(AnimSet.AnimAction.AttackRight))
							possibleRiderAnims.Add(AnimSet.AnimAction.AttackRight);

						if (riderAnimSet.CanDo(AnimSet.AnimAction.ChopRight))
							possibleRiderAnims.Add(AnimSet.AnimAction.ChopRight);
					}
				}

				// Added last in the centre block, so its index equals the list count at this
				// point. Example: with AttackCenter and ChopCenter already listed, the index is 2.
				if (isMelee && mountAnimSet.CanDo(AnimSet.AnimAction.AttackCenter))
				{
					attackOnlyCentreIndex = possibleRiderAnims.Count; // remember index of the only-centre attack option
					possibleRiderAnims.Add(AnimSet.AnimAction.AttackCenter);
				}
			}

			if ((attackableDirs & AttackDirs.Left) != 0)
			{
				if (isMelee && riderAnimSet.CanDo(AnimSet.AnimAction.AttackDownLeft))
					possibleRiderAnims.Add(AnimSet.AnimAction.AttackDownLeft);
				else
				{
					if (riderAnimSet.CanDo(AnimSet.AnimAction.AttackLeft))
						possibleRiderAnims.Add(AnimSet.AnimAction.AttackLeft);

					if (riderAnimSet.CanDo(AnimSet.AnimAction.ChopLeft))
						possibleRiderAnims.Add(AnimSet.AnimAction.ChopLeft);
				}
			}

			if ((attackableDirs & AttackDirs.Right) != 0)
			{
				if (isMelee && riderAnimSet.CanDo(AnimSet.AnimAction.AttackDownRight))
					possibleRiderAnims.Add(AnimSet.AnimAction.AttackDownRight);
				else
				{
					if (riderAnimSet.CanDo(AnimSet.AnimAction.AttackRight))
						possibleRiderAnims.Add(AnimSet.AnimAction.AttackRight);

					if (riderAnimSet.CanDo(AnimSet.AnimAction.ChopRight))
						possibleRiderAnims.Add(AnimSet.AnimAction.ChopRight);
				}
			}

			if (possibleRiderAnims.Count == 0)
				return null;

			// Uniform pick over all listed options. Example: three options give each about a
			// one-third chance, including the mount-centre one when present.
			var chosenFacing = FastRandom.Range(possibleRiderAnims.Count, ref randomSeed);
			var riderAnimAction = possibleRiderAnims[chosenFacing];

			// Separate seeds for rider and mount - random, but with predictable values.
			uint riderVariationSeed = FastRandom.Next(ref randomSeed);
			uint mountVariationSeed = FastRandom.Next(ref randomSeed);

			// Unless the mount-centre option was chosen, the mount plays Idle (or its fallback)
			// while the rider attacks.
			var mountAnimAction = AnimSet.AnimAction.Idle;

			if (chosenFacing == attackOnlyCentreIndex)
			{
				mountAnimAction = riderAnimAction;
				riderAnimAction = AnimSet.AnimAction.AttackDownRight;
			}

			currentMountAnim = GetActionAnimOrIdle(Element.Mount, mountAnimAction, mountVariationSeed, mountConfig);
			currentRiderAnim = GetActionAnimOrIdle(Element.Soldier, riderAnimAction, riderVariationSeed, riderConfig);

			SetSpriteAnimation(riderAnimAction);

			if (Avatar != null)
			{
				var ca = (CavalryAvatar) Avatar;
				ca.PlayAnimation(currentMountAnim, currentRiderAnim, AnimMode.Once);
			}

			var d = currentMountAnim.Duration > currentRiderAnim.Duration ? currentMountAnim : currentRiderAnim;
			posController.BeginAnimation(d, Position, Facing);

			// Against soldier targets every attack counts as high. Otherwise only the chop swings
			// count.
			if (target is SoldierController)
				highAttack = true;
			else
			{
				highAttack = riderAnimAction == AnimSet.AnimAction.ChopRight ||
				             riderAnimAction == AnimSet.AnimAction.ChopLeft;
			}

			// Return the rider action, where we deal damage
			return currentRiderAnim;
		}

		public override CoreAnimation GetBlockAnim(AnimSet.AnimAction ac)
		{
			// Blocks always resolve in the Melee config, whatever the rider's current config.
			return GetActionAnimOrIdle(Element.Soldier, ac, SoldierModel.Configuration.Melee);
		}

		protected override void SetDieAnimation(Vector2 killedFrom)
		{
			// The killer's offset is rotated into the element's own frame by its facing, so the
			// die direction is relative to the body.
			var kf = killedFrom - Position;
			kf = GameUtils.RotateAboutPoint2DDegrees(kf, Vector2.zero, Facing);
			AnimSet.AnimAction riderChosen = AnimSet.AnimAction.DieBack;
			AnimSet.AnimAction mountChosen = AnimSet.AnimAction.DieBack;

			// The larger axis decides. Example: an offset of (0.3, -2) picks DieForward. If the
			// mount lacks that anim, x > 0 gives it DieLeft instead while the rider still dies
			// forward.
			if (Mathf.Abs(kf.y) > Mathf.Abs(kf.x))
			{
				riderChosen = kf.y > 0 ? AnimSet.AnimAction.DieBack : AnimSet.AnimAction.DieForward;
				mountChosen = riderChosen;

				AnimSet mAs = Element.Mount.GetAnimSet(mountConfig);

				if (!mAs.CanDo(mountChosen))
					mountChosen = kf.x > 0 ? AnimSet.AnimAction.DieLeft : AnimSet.AnimAction.DieRight;
			}
			else
			{
				riderChosen = kf.x > 0 ? AnimSet.AnimAction.DieLeft : AnimSet.AnimAction.DieRight;
				mountChosen = riderChosen;
			}

			// Anims are indexed directly by action, without the idle fallback used elsewhere. The
			// asserts below report a missing entry.
			currentRiderAnim = Element.Soldier.GetAnimSet(riderConfig).Animations[(int) riderChosen];
			currentMountAnim = Element.Mount.GetAnimSet(mountConfig).Animations[(int) mountChosen];

			// The sprite anim follows the mount's choice, which can differ from the rider's after
			// the fallback above.
			SetSpriteAnimation(mountChosen);

			MyDebug.Assert(currentRiderAnim != null,
				"Attempting to set null anim for rider die action. Model " + Element.Soldier.Model.ID + " " + riderChosen);
			MyDebug.Assert(currentMountAnim != null,
				"Attempting to set null anim for mount die action. Model " + Element.Mount.Model.ID + " " + mountChosen);

			if (Avatar != null)
			{
				var ca = (CavalryAvatar) Avatar;
				ca.PlayAnimation(currentMountAnim, currentRiderAnim, AnimMode.Once);
				ElementHelper.PlaySoundForAnim(Avatar, currentMountAnim);
			}

			var d = currentMountAnim.Duration > currentRiderAnim.Duration ? currentMountAnim : currentRiderAnim;
			posController.BeginAnimation(d, Position, Facing);
		}

		protected override void SetElementConfig(SoldierModel.Configuration newConfig)
		{
			// Forces both parts to one config; the avatar is updated only if either part actually
			// changed.
			if (riderConfig != newConfig || mountConfig != newConfig)
			{
				riderConfig = newConfig;
				mountConfig = newConfig;
				if (Avatar != null)
				{
					// Send config update to render element
					((CavalryAvatar) Avatar).SetConfig(mountConfig, riderConfig);
				}
			}
		}

		protected override void SetDefaultElementConfig()
		{
			var newRiderConfig = Element.Soldier.Model.DefaultConfig;
			var newMountConfig = Element.Mount.Model.DefaultConfig;
			// Restores each part to its own model default, which can differ between rider and
			// mount.
			if (riderConfig != newRiderConfig || mountConfig != newMountConfig)
			{
				riderConfig = newRiderConfig;
				mountConfig = newMountConfig;
				if (Avatar != null)
				{
					// Send config update to render element
					((CavalryAvatar) Avatar).SetConfig(mountConfig, riderConfig);
				}
			}
		}

		/// <summary>
		/// Without a rider controller, the base handles action and config for the whole element.
		/// With one, this method sets the element action and the mount config. The rider config
		/// changes only when the rider controller accepts the new action.
		/// </summary>
		protected override void SetActionAndConfig(ElementAction newAc)
		{
			if (riderController == null)
			{
				base.SetActionAndConfig(newAc);
				return;
			}

			// Repeating the current action is a no-op, so configs and the rider are not touched.
			if (_action == newAc)
				return;

			_action = newAc;

			bool needSetAvatarConfig = false;

			var newRiderConfig = ElementHelper.SpecialConfigForAction(newAc);
			// Configuration.Num means the action has no special config. Any other value is taken
			// as the mount's config.
			if (newRiderConfig != SoldierModel.Configuration.Num)
			{
				if (mountConfig != newRiderConfig)
				{
					mountConfig = newRiderConfig;
					needSetAvatarConfig = true;
				}
			}
			else if (ElementHelper.UseDefaultActionForConfig(newAc))
			{
				var newMountConfig = Element.Mount.Model.DefaultConfig;
				// Units that guard on idle hold the Melee config instead of the default.
				if (newAc == ElementAction.Idle && Unit.GuardOnIdle())
					newMountConfig = SoldierModel.Configuration.Melee;

				if (mountConfig != newMountConfig)
				{
					mountConfig = newMountConfig;
					needSetAvatarConfig = true;
				}
			}

			// The rider only follows the new element action when its controller says it overrides
			// what the rider is doing, for example an ongoing volley.
			bool nAOverrides = riderController.NewActionOverridesCurrent(newAc);
			if (nAOverrides)
				needSetAvatarConfig |= riderController.SetRiderActionAndConfig(newAc);

			if (Avatar != null && needSetAvatarConfig)
			{
				var ck = (CavalryAvatar) Avatar;
				ck.SetConfig(mountConfig, riderConfig);
			}
		}

		protected override SoldierModel.Configuration GetBaseActorConfig()
		{
			return mountConfig;
		}

		/// <summary>
		/// Looks one unit past the front proxy along the move direction with a 0.5 radius, so only
		/// the nose of the element detects obstacles. If pos2 equals Position, Unity's Normalize
		/// leaves a zero vector and the check sits on the front proxy itself.
		/// </summary>
		protected override CollidableItem GetFirstItemAheadOfMove(SoldierGridManager soldierGrid, Vector2 pos2, float nf)
		{
			var moveDir = pos2 - Position;
			moveDir.Normalize();
			var lookAheadPos = frontProxy.proxyPosition + moveDir;
			var collidee = soldierGrid.GetCollidingEnemyOrBlocker(frontProxy, lookAheadPos, 0.5f);
			
			return collidee;
		}

		/// <summary>
		/// Resolves contact while moving. A running charge into a mobile soldier target on
		/// chargeable terrain may kill it or knock it back, and then the method returns false.
		/// Other outcomes that don't return false adopt the hit element as the attack target and
		/// return true.
		/// </summary>
		protected override bool HitEnemyWhileMoving(ElementController hitElement)
		{
			if (hitElement is SoldierController && !hitElement.Unit.UnitType.IsStaticInBattle)
			{
				// if enemy is already in fallback, don't collide with them
				if (hitElement.Action == ElementAction.FallingBack)
					return false;

				if (hitElement.Unit.UnitType.IsNaval)
					return true;

				// Try hitting the enemy based on whether their terrain is the type of ground we're fighting on.
				var sPos = SMap.WorldToSquare(Position.x, Position.y);
				// Off-map squares never resolve a charge.
				if (!SMap.Current.OnMap(sPos))
					return false;

				var newTType = SMap.Current.GetTerrain(sPos);
				var sTType = Element.WeaponClass.TerrainCombatClass;

				if (!sTType.CanCharge(newTType))
					return false;

				// Impact is only rolled while moving at a run, so walking into an enemy just
				// engages it.
				if (Action == ElementAction.Moving && currentSpriteAnim == AnimSet.SpriteAnim.Run)
				{
					var impactProxyPos = frontProxy.proxyPosition;

					float atkKillChance = CombatRules.CalcBasicKillChance(Element, hitElement.Element);
					atkKillChance *= CombatRules.CavalryChargeImpactModifier;

					var atkDirRelDef = ElementHelper.GetAttackDirectionRelativeToDefender(this, hitElement);
					atkKillChance *= KillChanceSituatuinAdjustments(hitElement, atkDirRelDef);
					atkKillChance *= CombatRules.KillChanceAdjustmentsForUnits(Unit, hitElement.Unit);
					atkKillChance *= CombatRules.KillChanceModifierForElementTypes(Element, Unit.OwningPlayer,
						hitElement.Element, hitElement.Unit.OwningPlayer);
					// The kill chance ends up as a percentage so it can be compared with a roll
					// drawn over 100.
					atkKillChance *= 100; // as a percentage

					// Knockback scales with the final kill chance and is then capped.
					float knockBackChance = CombatRules.CavalryImpactKnockBackChance * atkKillChance;
					if (knockBackChance > CombatRules.MaxCavalryImpactKnockBackChance)
						knockBackChance = CombatRules.MaxCavalryImpactKnockBackChance;

					int roll = FastRandom.Range(100, ref randomSeed);

					// Example: a kill chance of 15 and a knockback chance of 10 mean rolls below
					// 15 kill, rolls from 15 to below 25 knock back, and higher rolls fall through
					// to a normal engagement.
					if (roll < atkKillChance) // kill roll
					{
						hitElement.BeginDyingImmediately(impactProxyPos, true);
						Unit.NotifyMadeKill(hitElement, true);

						ElementHelper.PlayDeathSound(hitElement, 0.2f); // make sure lots of sounds don't play at same time
						return false;
					}

					if (roll < atkKillChance + knockBackChance) // knockback roll
					{
						// Only the most powerful impacts knock back the enemy
						hitElement.BeginFallBack(true);
						return false;
					}
				}
			}

			// If we're attacking and hit them, remember them as an attack target
			if (attackTarget != hitElement)
				SetNewAttackTarget(hitElement, true);

			return true;
		}

		/// <summary>
		/// This element is never knocked back by others, but it may step back.
		/// </summary>
		protected override bool KnockBackAllowed()
		{
			return false;
		}

		protected override bool StepBackAllowed()
		{
			return true;
		}

		/// <summary>
		/// Front and left hits start a delayed block timed to the attacker's anim. Other directions
		/// only play a hit sound and make the striker the attack target if none is set.
		/// </summary>
		protected override void ReactToNonFatalAttack(ElementController striker, bool highAttack, DirBits direction, CoreAnimation hitAnim)
		{
			// Strikers with no element type produce no reaction at all.
			if (striker.Element.Type == UnitType.ElementType.None)
				return;

			// Kill damage has already been done outside (so we see the reaction as soon as the attack hits us).
			var isFrontal = direction == DirBits.Front || direction == DirBits.Left;
			if (isFrontal)
			{
				float hitTime = StartDelayedBlock(highAttack, hitAnim);
				PlayHitSound(striker, true, hitTime);
			}
			else
			{
				// Trigger 2 of the attacker's anim times the hit sound. Values of 0 or below are
				// clamped to 0.001.
				float attackTime = hitAnim.GetTriggerTime(2);
				if (attackTime <= 0)
					attackTime = 0.001f;
				PlayHitSound(striker, false, attackTime);
				if (attackTarget == null)
					SetNewAttackTarget(striker, false);
			}
		}

		/// <summary>
		/// Returns which of centre, left and right the target's angular span covers, as seen from
		/// the attacker's position and facing, with the target's radius widened by 0.1. Example: a
		/// span from -5° to 20° gives Center (since -5 &lt; 10 and 20 &gt; -10) and Right (since 20
		/// &gt; 10), but not Left.
		/// </summary>
		protected static AttackDirs GetAllowedCavalryAttackDirs(ElementController target, Vector2 attackerPos, float attackerFacing)
		{
			// "Effective area" of this element is extended by this much when considering which attack directions
			// the other element can incur damage from
			const float AddToTargetRadius = 0.1f;
			const float CentreAngleMax = 10f;

			float leftmostAngle, rightmostAngle;
			var targRad = target.Radius + AddToTargetRadius;
			BattleUtils.GetTargetAngleCoverage(target.Position, targRad, attackerPos, attackerFacing, out leftmostAngle, out rightmostAngle);

			AttackDirs result = AttackDirs.None;

			if (leftmostAngle < CentreAngleMax && rightmostAngle > -CentreAngleMax)
				result |= AttackDirs.Center;

			if (rightmostAngle > CentreAngleMax)
				result |= AttackDirs.Right;

			if (leftmostAngle < -CentreAngleMax)
				result |= AttackDirs.Left;

			return result;
		}

		/// <summary>
		/// The rider is ticked after the base update and not at all once the element is dead. The
		/// returned value is the base's animation state only.
		/// </summary>
		public override bool LogicUpdate(float deltaTime, SoldierGridManager soldierGrid)
		{
			var stillAnimating = base.LogicUpdate(deltaTime, soldierGrid);

			if (riderController != null && !Dead)
				riderController.Update(deltaTime, soldierGrid);

			return stillAnimating;
		}

		/// <summary>
		/// With a rider, the rider shoots and the element itself goes to Idle, so the mount stays
		/// free to idle under it.
		/// </summary>
		internal override void BeginShooting(ActionPath ap)
		{
			if (riderController == null)
				base.BeginShooting(ap);
			else
			{
				riderController.BeginShooting(ap);
				SetActionAndConfig(ElementAction.Idle);
			}
		}

		/// <summary>
		/// The same variation is used for both parts, and the position controller is locked to the
		/// mount's anim only.
		/// </summary>
		protected override void SetActionTestAnimation(AnimSet.AnimAction ac, uint variation)
		{
			currentMountAnim = GetActionAnimOrIdle(Element.Mount, ac, variation, mountConfig);
			currentRiderAnim = GetActionAnimOrIdle(Element.Soldier, ac, variation, riderConfig);

			if (Avatar != null)
			{
				var ca = (CavalryAvatar) Avatar;
				SetSpriteAnimation(AnimSet.SpriteAnim.Ready);
				ca.PlayAnimation(currentMountAnim, currentRiderAnim, AnimMode.Once);
			}

			posController.BeginAnimation(currentMountAnim, Position, Facing);
		}

		/// <summary>
		/// Drives the rider's shooting as a crew member on top of the mount. It writes straight
		/// into the parent's rider config, rider anim, projectile and random seed, so those values
		/// are shared with the outer controller.
		/// </summary>
		private class RiderController : CrewControllerBase
		{
			private CavalryController cavController;

			public RiderController(CavalryController cv) : base(cv)
			{
				cavController = cv;

				// this means we're referencing the rider's part of the animation data
				actorIndex = 1;
			}

			/// <summary>
			/// Reads and writes the parent's field, so a projectile freed here is also gone for the
			/// cavalry controller.
			/// </summary>
			public override Projectile Projectile
			{
				get { return cavController.projectile; }
				set { cavController.projectile = value; }
			}

			/// <summary>
			/// Uses the parent's seed, so rider and mount draws come from one stream and their
			/// order affects both.
			/// </summary>
			public override float GetRandomFloat()
			{
				return FastRandom.NextFloat(ref cavController.randomSeed);
			}

			/// <summary>
			/// Applies the rider action and pushes both configs to the avatar only when the rider
			/// config changed.
			/// </summary>
			public override void SetActionAndConfig(ElementAction newAc)
			{
				var changedConfig = SetRiderActionAndConfig(newAc);

				if (changedConfig && cavController.Avatar != null)
				{
					if (cavController.Avatar != null)
					{
						if (changedConfig)
						{
							var ck = (CavalryAvatar) cavController.Avatar;
							ck.SetConfig(cavController.mountConfig, cavController.riderConfig);
						}
					}
				}
			}

			/// <summary>
			/// Returns true when the rider config changed, so callers can batch one SetConfig call
			/// on the avatar.
			/// </summary>
			public override bool SetRiderActionAndConfig(ElementAction newAc)
			{
				bool needSetAvatarConfig = false;

				var newRiderConfig = ElementHelper.SpecialConfigForAction(newAc);
				// Any action other than Firing or Reloading frees a held projectile, so an
				// interrupted shot doesn't keep one.
				if (cavController.projectile != null)
				{
					if (newAc != ElementAction.Firing && newAc != ElementAction.Reloading)
					{
						ProjectileManager.Free(cavController.projectile);
						cavController.projectile = null;
					}
				}

				if (newRiderConfig != SoldierModel.Configuration.Num)
				{
					if (cavController.riderConfig != newRiderConfig)
					{
						cavController.riderConfig = newRiderConfig;
						needSetAvatarConfig = true;
					}
				}
				else if (ElementHelper.UseDefaultActionForConfig(newAc))
				{
					// Go back to normal
					SoldierModel.Configuration newConfig;
					// Mirrors the mount rule: guard-on-idle units stay in Melee, others go back to
					// the rider model's default.
					if (newAc == ElementAction.Idle && cavController.Unit.GuardOnIdle())
						newConfig = SoldierModel.Configuration.Melee;
					else
						newConfig = elController.Element.Soldier.Model.DefaultConfig;


					if (cavController.riderConfig != newConfig)
					{
						cavController.riderConfig = newConfig;
						needSetAvatarConfig = true;
					}
				}

				// The rider action is stored before OnNewActionOverridesCurrent-style handling in
				// OnNewActionOrConfig runs, so that call sees the new action.
				riderAction = newAc;
				OnNewActionOrConfig(riderAction);

				return needSetAvatarConfig;
			}

			protected override void SetCrewAnim(AnimSet.AnimAction action, AnimMode mode)
			{
				// Only the rider anim is replaced. The mount slot gets null, and the crew
				// animation controller, not posController, times the rider anim.
				var animSeed = FastRandom.Next(ref cavController.randomSeed);
				cavController.currentRiderAnim =
					ElementController.GetActionAnimOrIdle(cavController.Element.Soldier, action, animSeed,
						cavController.riderConfig);

				if (elController.Avatar != null)
				{
					var ca = (CavalryAvatar) elController.Avatar;
					ca.PlayAnimation(null, cavController.currentRiderAnim, mode);
				}

				crewAnimationController.BeginAnimation(cavController.currentRiderAnim, cavController.Position,
					cavController.Facing);
			}

			protected override void SetProceduralAnimControllerOnAvatar(ProceduralAnimationControllerBase animator)
			{
				var ca = (CavalryAvatar) elController.Avatar;
				ca.SetProceduralAnimController(animator);
			}

			/// <summary>
			/// A shot right after a side reload fires to the same side, so the rider doesn't switch
			/// sides mid-cycle. Otherwise the side follows the target position.
			/// </summary>
			protected override AnimSet.AnimAction GetFiringAnim(Vector3 targetPos)
			{
				if (animAction == AnimSet.AnimAction.ReloadLeft)
					return AnimSet.AnimAction.FireLeft;
				if (animAction == AnimSet.AnimAction.ReloadRight)
					return AnimSet.AnimAction.FireRight;

				bool left = UseShootToLeftAnims(targetPos);

				return left ? AnimSet.AnimAction.FireLeft : AnimSet.AnimAction.FireRight;
			}

			protected override AnimSet.AnimAction GetReloadAnim(Vector3 targetPos)
			{
				bool left = UseShootToLeftAnims(targetPos);

				return left ? AnimSet.AnimAction.ReloadLeft : AnimSet.AnimAction.ReloadRight;
			}

			/// <summary>
			/// Sets the facing limits for the procedural face-target animator by side. Left anims
			/// aim from -45 within -135..95, and right anims aim from 45 within -90..45.
			/// </summary>
			protected override void UpdateProcAnimConstraints()
			{
				if (FaceTargetAnimator == null)
					return;

				if (animAction == AnimSet.AnimAction.ReloadLeft || animAction == AnimSet.AnimAction.FireLeft)
				{
					FaceTargetAnimator.AnimFacing = -45;
					FaceTargetAnimator.MaxFacing = 95;
					FaceTargetAnimator.MinFacing = -135;
				}
				else
				{
					FaceTargetAnimator.AnimFacing = 45;
					FaceTargetAnimator.MaxFacing = 45;
					FaceTargetAnimator.MinFacing = -90;
				}
			}
		} // end of private class
	}
}
