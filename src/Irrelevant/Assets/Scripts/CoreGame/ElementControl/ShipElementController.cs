/*
 * Controls a ship element, overriding soldier behaviour so that a ship glides and turns over times
 * worked out from distance and turn angle, ignores knock-back, step-back, non-fatal reactions and
 * explosions, and loses hit points only to missiles. OnJoinedBattle sets the hit-point pool and
 * clears the damage-marker flags, so it must run before any missile hit, because AddDamageMarkers
 * reads those flags. A fatal missile hit sends the ship and every other live element of its unit
 * into dying. Damage and movement emitters exist only while an avatar exists: CreateAvatar
 * rebuilds them from the stored marker flags, GraphicsUpdate moves them with the avatar, and
 * ReleaseAvatar frees them.
 */
using UnityEngine;
using System;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.Environment.Effects;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreTypes;
using static Irrelevant.Assets.Scripts.CoreTypes.UnitType;
using Irrelevant.Assets.Scripts.Animation;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.CoreGame;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	// ==========================================================================
	// Class ShipElementController
	// ==========================================================================
	
	internal class ShipElementController : SoldierController
	{

		// ------------------------------------------------------------
		// Constructor
		// ------------------------------------------------------------
		
		public ShipElementController(GameUnit gu, Element et, int index)
			: base(gu, et, index)
		{
			// Pass.
		}


		// ------------------------------------------------------------
		// Avatar Management
		// ------------------------------------------------------------
		
		// Create an avatar for this soldier at the specified
		// sprite depth.
		internal override void CreateAvatar(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex)
		{
			// The sprite page is keyed by unit type, element index and the controlling player's
			// colour set.
			int colorIndex = Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
			int spritePageIdx = SoldierSpriteManager.RequestSpritePage(Unit.UnitType, Element.Index, colorIndex, 1);
			
			Avatar = SoldierAvatar.Allocate(ssh, spriteIndex, spritePageIdx, config, Element, Index);
			Avatar.SetPosition(Pos3);
			Avatar.SetFacing(Facing);
			Avatar.SetSpriteAnimation(currentSpriteAnim);
			
			// Snaps the graphical position to the logical one, so a new avatar appears where the
			// simulation already has the ship.
			posController.SetGraphicalPosFromLogical();
			
			// If an animation was running before the avatar was released, it resumes looping on
			// the new avatar.
			if (currentAnim != null)
			{
				SoldierAvatar s = (SoldierAvatar) Avatar;
				s.PlayAnimation(currentAnim, AnimMode.Loop);
			}
			
			// Emitters were freed with the previous avatar, so damage markers and any movement
			// wake are rebuilt here from the current state.
			CreateEffectsIfActionRequiresIt();
		}
		
		// Release avatar of this soldier.
		internal override void ReleaseAvatar()
		{
			// Emitters are freed before the base class drops the avatar, because they are
			// positioned from its bones.
			ReleaseEffects();
			
			base.ReleaseAvatar();
		}

		// Animate unit and update position thus far in the turn.
		// Return true if animation is running.
		public override bool GraphicsUpdate(float deltaTime)
		{
			if (Avatar != null)
			{
				// UpdateGraphical returns true once interpolation has finished, so its result is
				// negated.
				StillMovingGraphically = !posController.UpdateGraphical(deltaTime);
	
				Vector2 newPos = posController.GraphicsPos;
				Vector3 oldPos = Avatar.Pos;
				// The 2D graphics position maps y onto world z, and the avatar is only
				// repositioned when x, z or height actually changed.
				if (newPos.x != oldPos.x || newPos.y != oldPos.z || GroundHeight + heightOffset != oldPos.y)
				{
					float h;
					// Sprite avatars use ground height so they stay visible above lake water,
					// while mesh avatars follow the limited terrain height.
					if (Avatar.IsSprite)
						h = GroundHeight;   // Show units above lake.
					else
						h = HeightMapManager.GetLimitedHeightAtPoint(newPos.x, newPos.y);
	
					Avatar.SetPosition(new Vector3(newPos.x, h + heightOffset, newPos.y));
				}
				
				float newFacing = posController.GraphicalFacing;
				Avatar.SetFacing(newFacing);
				
				// Effects are moved after the avatar's position and facing, so they track the
				// current frame.
				UpdateEffectPositions();
			}
			
			// Reports activity while either the graphical or the logical motion is unfinished.
			return (StillMovingGraphically || StillMovingLogically);
		}

		// Call when the parent unit begins the battle phase.
		public void OnJoinedBattle()
		{
			// Hit points start from armour defence and may be raised by a percentage, truncated by
			// integer division; for example, defence 200 and level 25 gives 200 + 5000/100 = 250.
			HitPoints = Element.ArmorClass.Defense;
			
			if (Unit.CreatingPlayer.Capabilities.Has(CapabilityType.IncreaseShipHP))
			{
				HitPoints += (HitPoints * Unit.CreatingPlayer.Capabilities.Level(CapabilityType.IncreaseShipHP)) / 100;
			}

			// The marker flags are allocated once, one per damage attachment, and cleared on later
			// battles instead of being reallocated.
			if (damageMarkersActive == null)
			{
				damageMarkersActive = new bool[Element.DamageAttachments.Count];
			}
			else
			{
				Array.Clear(damageMarkersActive, 0, damageMarkersActive.Length);
			}

			numDamageMarkersActive = 0;
		}

		// Call when the parent unit finishes the battle phase.
		public void OnFinishedBattle()
		{
			// Frees the damage emitters and resets the marker flags, so the next battle starts
			// with an undamaged ship.
			ClearDamageEffects();
		}
		
		
		// ------------------------------------------------------------
		// Collision Proxy Management
		// ------------------------------------------------------------
		
		// Create and register collision proxy for this soldier.
		internal override void CreateCollisionProxy(SoldierGridManager soldierGrid)
		{
			collisionSet = new MultiProxyCollisionSet(this, 0.9f, 0f);
			collisionSet.CreateCollisionProxy(soldierGrid, true);
		}
		
		// Unregister and remove collision proxy for this soldier.
		internal override void RemoveCollisionProxy(SoldierGridManager soldierGrid)
		{
			collisionSet.RemoveCollisionProxy(soldierGrid);
		}
		
		// Update collision proxy for this soldier.
		internal override void UpdateCollisionProxy(SoldierGridManager soldierGrid, bool newBlocking)
		{
			// The newBlocking argument is not used here; the set is always updated with true.
			collisionSet.UpdateCollisionProxy(soldierGrid, true);
		}
		
		// Update this soldier's location in the soldier grid.
		internal override void UpdateSoldierGrid(SoldierGridManager soldierGrid, Vector2 oldPos)
		{
			collisionSet.UpdateSoldierGrid(soldierGrid, oldPos);
		}
		
		// Return true if specified position is free of obstactes for soldier.
		internal override bool IsPositionClear(SoldierGridManager soldierGrid, Vector2 testPos, float testFacing)
		{
			return collisionSet.IsPositionClear(soldierGrid, testPos, testFacing);
		}
		
		protected override CollidableItem GetFirstItemAheadOfMove(SoldierGridManager soldierGrid,
								Vector2 pos2, float nf)
		{
			return collisionSet.GetFirstItemAheadOfMove(soldierGrid, pos2, nf);
		}

		/// <summary>
		/// Running into an enemy stops the ship in idle, and true tells the caller that the
		/// collision was handled.
		/// </summary>
		protected override bool HitEnemyWhileMoving(ElementController hitElement)
		{
			// Stop.
			BeginIdle();
			
			return true;
		}
		
		
		// ------------------------------------------------------------
		// Move Related
		// ------------------------------------------------------------
		public const float turnRate = 0.016666668f;
		
		
		protected override void SetMoveTo(Vector2 targetPos, float targetFacing, AnimSet.AnimAction action)
		{
			TargetPos = targetPos;
			TargetFacing = targetFacing;
	
			float rx = targetPos.x - Position.x;
			float ry = targetPos.y - Position.y;
	
			// The ship turns toward its direction of travel, not toward TargetFacing, while it
			// moves.
			float targetDirection = GameUtils.Vec2ToFacing(new Vector2(rx, ry));
			
			float dist = new Vector2(rx, ry).magnitude;
			// For example, a distance of 30 at speed 6 gives a move time of 5.
			float moveTime = dist / GetSpeed(action);
			
			float turnAmount = GameUtils.UnsignedTurnAmount(Facing, targetDirection);
			// Turn time grows with the unsigned angle; a 90-degree turn takes 90 × 0.016666668 =
			// 1.5.
			float turnTime = turnAmount * turnRate;
			
			posController.BeginMove(Position, targetPos, moveTime);
			posController.BeginTurn(Facing, targetDirection, turnTime);
			
			StillMovingLogically = true;
			// The graphical flag is only set when an avatar exists, so without one the return
			// value of GraphicsUpdate depends on the logical flag alone.
			if (Avatar != null)
				StillMovingGraphically = true;
			
			BeginLocomotion(action);
			MoveSpeed = action;
			if (Avatar != null)
			{
				EnableMovementEffects(true);
			}
		}
		
		/// <summary>
		/// Ships are never knocked back.
		/// </summary>
		protected override bool KnockBackAllowed()
		{
			return false;
		}
		
		/// <summary>
		/// Ships never step back.
		/// </summary>
		protected override bool StepBackAllowed()
		{
			return false;
		}
		
		// Process non-fatal attack.
		protected override void ReactToNonFatalAttack(ElementController striker, bool highAttack, DirBits direction,
						CoreAnimation hitAnim)
		{
			// Non-fatal attacks trigger no reaction on a ship.
			return;
		}
		
		
		// ------------------------------------------------------------
		// Combat Related
		// ------------------------------------------------------------
		
		// Process a hit by a missile.
		// Return true if hit so soldier.
		internal override bool HitByMissile(ElementController firingElement, ProjectileType ammo, Vector3 hitPosition)
		{
			bool wasHit = false;
			
			// The base hit chance comes from the combat rules and is then scaled by the defending
			// owner's naval faction adjustment.
			float chance = CombatRules.CalcMissileDamageShipChance(firingElement, ammo, Element);
			chance *= CombatRules.GetNavalDefenseAdjustmentForFactionBonus(Unit.OwningPlayer);    // Defender.
			
			// The roll advances this controller's own random seed; the missile lands when the roll
			// is below the chance.
			float roll = Neutronium.FastRandom.NextFloat(ref randomSeed);
			if (roll < chance)
			{
				// Damage is the larger of fire and building damage; for example, fire 5 and
				// building 12 deal 12.
				int dam = ammo.FireDamage;
				if (ammo.BuildingDamage > dam)
				{
					dam = ammo.BuildingDamage;
				}
				
				int oldHitPoints = HitPoints;
				HitPoints -= dam;
				// Hit points are clamped at zero so the marker arithmetic never sees a negative
				// value.
				if (HitPoints < 0)
					HitPoints = 0;
				
				// Markers are added before the death check, so a killing hit also leaves a marker.
				AddDamageMarkers(hitPosition);
				
				// Only a fatal hit makes wasHit true; a hit that merely damages the ship still
				// returns false.
				if (HitPoints <= 0)
				{
					BeginDyingImmediately(hitPosition, false);
					if (firingElement != null)
						firingElement.Unit.NotifyMadeKill(this, false);
					wasHit = true;
					
					// Play fiery hit sound.
					if (Avatar != null)
					{
						SoundSet.Play("SmallFlamingRockHitsWall", Pos3);
					}
					
					// This element dying takes all other
					// elements in unit out with it.
					foreach (ElementController e in Unit.LiveElements())
					{
						if (e != this)
							e.BeginDyingImmediately(hitPosition, false);
					}
				}
			}
			else
			{
				// Missile passed us by.
				PlayRandomHitSound(0f, 0f);
			}
			
			return wasHit;
		}

		/// <summary>
		/// Ships ignore explosion damage.
		/// </summary>
		internal override bool HitByExplosion(ElementController firingElement, ProjectileType ammo, Vector3 missilePos)
		{
			// Immune.
			return false;
		}


		// ------------------------------------------------------------
		// Fire Effects
		// ------------------------------------------------------------
		
		private void CreateEffectsIfActionRequiresIt()
		{
			// Damage emitters are only rebuilt for a ship that is still alive.
			if (Alive)
			{
				if (numDamageMarkersActive > 0)
				{
					for (int idx = 0; idx < damageMarkersActive.Length; idx++)
					{
						if (damageMarkersActive[idx])
						{
							ShowDamageMarker(idx);
						}
					}
				}
			}
			
			ElementAction action = Action;
			// A movement wake is only rebuilt for the actions listed here.
			if (action == ElementAction.Moving ||
				action == ElementAction.Flee ||
				action == ElementAction.ActionPath)
			{
				CreateMovementEffects();
			}
		}
		
		private void ReleaseEffects()
		{
			ReleaseDamageEffects();
			ReleaseMovementEffects();
		}
		
		private void CreateMovementEffects()
		{
			if (movementEffects != null)
			{
				// Already there.
				return;
			}
			
			if (Element.MovementEffectAttachments == null)
			{
				return;
			}
			
			// Each emitter starts at the ship centre; UpdateEffectPositions later moves it to its
			// bone.
			movementEffects = new GameObject[Element.MovementEffectAttachments.Count];
			
			for (int idx = 0; idx < Element.MovementEffectAttachments.Count; idx++)
			{
				EffectAttachment ea = Element.MovementEffectAttachments[idx];
				
				Quaternion q = Quaternion.AngleAxis(Facing, Vector3.up);
				GameObject go = DustAndSprayManager.AllocateEmitter(ea.EffectName, Pos3, q);
				movementEffects[idx] = go;
				
			}
			
			return;
		}
		
		/// <summary>
		/// With no emitters, enabling creates them and disabling does nothing; once they exist,
		/// emission is only toggled and nothing is freed.
		/// </summary>
		protected override void EnableMovementEffects(bool enable)
		{
			if (movementEffects == null)
			{
				if (!enable)
					return;
				
				CreateMovementEffects();
			}
			else
			{
				foreach (GameObject go in movementEffects)
				{
					DustAndSprayManager.SetEmitting(go, enable);
				}
			}
		}
		
		private void ShowDamageMarker(int idx)
		{
			if (damageEffects == null)
			{
				damageEffects = new GameObject[Element.DamageAttachments.Count];
			}
			
			// Showing a marker that is already shown does nothing.
			if (damageEffects[idx] != null)
			{
				return;
			}
			
			EffectAttachment ea = Element.DamageAttachments[idx];
				
			Quaternion q = Quaternion.AngleAxis(Facing, Vector3.up);
			GameObject go = DustAndSprayManager.AllocateEmitter(ea.EffectName, Pos3, q);
			damageEffects[idx] = go;
		}

		private void UpdateEffectPositions()
		{
			// Damage effects (persistent).
			if (damageEffects != null)
			{
				for (int idx = 0; idx < damageEffects.Length; idx++)
				{
					GameObject emitter = damageEffects[idx];
					if (emitter != null)
					{
						EffectAttachment ea = Element.DamageAttachments[idx];
						PositionEffect(emitter, ea.BoneIndex);
						
						// While the ship is dying, each damage emitter that sinks below sea level
						// is freed and its slot cleared.
						if (Action == ElementAction.Dying)
						{
							if (emitter.transform.position.y < HeightMapManager.SeaLevel)
							{
								damageEffects[idx] = null;
								DustAndSprayManager.Free(emitter);
							}
						}
					}
				}
			}
			
			// Movement effects (non-persistent).
			if (movementEffects != null)
			{
				for (int idx = 0; idx < movementEffects.Length; idx++)
				{
					GameObject emitter = movementEffects[idx];
					EffectAttachment ea = Element.MovementEffectAttachments[idx];
					PositionEffect(emitter, ea.BoneIndex);
				}
			}
		}
		
		private void PositionEffect(GameObject ps, int boneIndex)
		{
			// Sprites and missing avatars have no bones, so the emitter sits at the ship centre
			// with the ship's facing.
			if (Avatar == null || Avatar.IsSprite)
			{
				// No attachment point.
				ps.transform.position = Pos3;
				ps.transform.rotation = Quaternion.AngleAxis(Facing, Vector3.up);
			}
			else
			{
				SoldierAvatar a = (SoldierAvatar) Avatar;
				Vector3 pos = a.GetBonePosition(boneIndex);
				ps.transform.position = pos;
				ps.transform.rotation = a.GetBoneRotation(boneIndex);
			}
		}
		
		private void AddDamageMarkers(Vector3 hitFrom)
		{
			int armor = Element.ArmorClass.Defense;
			// Markers appear only once hit points drop below half of defence; if defence is below
			// 2, maxDamage is 0 and the early return avoids dividing by zero.
			int maxDamage = armor / 2;
			
			if (HitPoints >= maxDamage)
			{
				return;
			}

			int damage = maxDamage - HitPoints;

			// For example, with defence 100 (maxDamage 50), 4 attachments and 20 hit points,
			// damage is 30 and markers is 1 + 120/50 = 3; each call adds at most one marker.
			int markers = 1 + ((damage * damageMarkersActive.Length) / maxDamage);

			if (markers > damageMarkersActive.Length)
			{
				markers = damageMarkersActive.Length;
			}

			if (numDamageMarkersActive >= markers)
			{
				return;
			}

			// The hit point is rotated into the ship's local frame so it can be compared with the
			// attachment offsets.
			Vector3 v3 = hitFrom - Pos3;
			Vector2 localPos = GameUtils.ToPos2(v3);
			Vector2 localRotPos = GameUtils.RotateAboutOrigin2DDegrees(localPos, Facing);
			
			// Find the closest unused damage marker.
			int bestMarker = -1;
			float bestDistSqr = Single.MaxValue;
			
			for (int idx = 0; idx < damageMarkersActive.Length; idx++)
			{
				if (damageMarkersActive[idx])
				{
					continue;
				}
				
				EffectAttachment ea = Element.DamageAttachments[idx];
				Vector2 loc = GameUtils.ToPos2(ea.Offset);
				
				float distSqr = (localRotPos - loc).sqrMagnitude;
				if (distSqr < bestDistSqr)
				{
					bestDistSqr = distSqr;
					bestMarker = idx;
				}
			}
			
			// bestMarker stays -1 when every attachment is already in use.
			if (bestMarker != -1)
			{
				damageMarkersActive[bestMarker] = true;
				numDamageMarkersActive++;

				// The flag is set even without an avatar, so CreateAvatar can show the marker
				// later.
				if (Avatar != null)
				{
					ShowDamageMarker(bestMarker);
				}
			}
		}
		
		protected override void ReleaseMovementEffects()
		{
			if (movementEffects != null)
			{
				foreach (GameObject go in movementEffects)
				{
					DustAndSprayManager.Free(go);
				}
				
				// Clearing the array lets CreateMovementEffects build a new set.
				movementEffects = null;
			}
		}
		
		private void ReleaseDamageEffects()
		{
			if (damageEffects != null)
			{
				for (int idx = 0; idx < damageEffects.Length; idx++)
				{
					GameObject emitter = damageEffects[idx];
					if (emitter != null)
					{
						DustAndSprayManager.Free(emitter);
					}
				}
				
				damageEffects = null;
			}
		}
		
		private void ClearDamageEffects()
		{
			ReleaseDamageEffects();
			
			if (damageMarkersActive != null)
			{
				Array.Clear(damageMarkersActive, 0, damageMarkersActive.Length);
			}

			numDamageMarkersActive = 0;
		}
		

		// ------------------------------------------------------------
		// Fields
		// ------------------------------------------------------------

		public int			HitPoints;
		
		/// <summary>
		/// Holds the ship's multi-proxy collision set; CreateCollisionProxy creates it before any
		/// other collision call uses it.
		/// </summary>
		private MultiProxyCollisionSet		collisionSet;
		
		/// <summary>
		/// Holds one emitter slot per damage attachment, null where no emitter is shown; these
		/// exist only while an avatar exists.
		/// </summary>
		private GameObject[]		damageEffects;
		private GameObject[]		movementEffects;
		
		/// <summary>
		/// These logical marker flags outlive avatar release, unlike damageEffects.
		/// </summary>
		private bool[]				damageMarkersActive;
		/// <summary>
		/// Counts the true entries in damageMarkersActive.
		/// </summary>
		private int					numDamageMarkersActive;
	}
}
