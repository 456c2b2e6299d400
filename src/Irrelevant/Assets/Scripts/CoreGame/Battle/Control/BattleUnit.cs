using static Irrelevant.Assets.Scripts.CoreGame.Battle.QuickBattle;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions;
using Irrelevant.Assets.Scripts.Sound;
using System.Collections.Generic;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control
{
	/// <summary>
	/// Wraps one GameUnit for the battle AI, holding its computed strengths, its current unit or
	/// structure target and the play option it is assigned to.
	/// </summary>
	public class BattleUnit
	{
		public GameUnit Unit;
		public BattlePlayerController Controller;
		public UnitStack Stack;
		public BattleUnit TargetUnit;
		public BattleStructureTarget TargetStructure;
		public PlayOption AssignedTo = null, LastAssignedTo = null;
		public float MaxShootingRange;
		public ProjectileType DefaultAmmo;

		public float CombatValue, ShootingValue, CombatDensity;

		public UnitBattlePlan CurrentPlan;
		public bool ReleasedToAttack;

		public QBUnit QBUnit;

		public BattleUnit(GameUnit gu, UnitStack st, BattlePlayerController ctrlr, bool isAttacker)
		{
			Unit = gu;
			Stack = st;
			CurrentPlan = gu.BattlePlan;
			Controller = ctrlr;

			QBUnit = new QBUnit(this, isAttacker);
		}
		/// <summary>
		/// Derives CombatValue, CombatDensity, ShootingValue and MaxShootingRange from the unit
		/// type and live soldier count; call it again after losses so the values track the
		/// surviving strength.
		/// </summary>
		public void ComputePreAllocationData()
		{
			//compute combat value
			UnitType type = Unit.UnitType;
			float unitValue = 0.0f;

			foreach( UnitType.Element element in type.Elements)
			{
				unitValue += element.CombatSkillClass.Attack + element.CombatSkillClass.Defense + 
					element.WeaponClass.Attack +  element.WeaponClass.Defense +
					element.ArmorClass.Defense + element.ArmorClass.HorseDefense / 2 + 
					element.ShieldClass.Defense;
			}
			// This is the mean per-element score, so the unit type is expected to have at least
			// one element.
			unitValue /= type.Elements.Count;
			// For example, 90 live soldiers with a mean element score of 18 give 90 * 18 / 9 =
			// 180.
			CombatValue = Unit.NumLiveElements * unitValue / 9.0f;
			// Modify combat density by square root of count to reflect that the width of a large
			// unit should not grow quite as fast as the count as it is deployed in more ranks.
			CombatDensity = Mathf.Sqrt(Unit.NumLiveElements) * unitValue / 1.2f;

			ShootingValue = 0.0f;
			if( type.HasMissiles)
			{
				//compute shooting value
				MaxShootingRange = 0.0f;

				// Only the first element type that has live soldiers and a projectile counts, so
				// range, ammo and shooting value all come from that one element.
				for( int i = 0; i < Unit.LiveElementCounts.Length; i++ )
				{
					if( Unit.LiveElementCounts[i] > 0 && type.Elements[i].Projectile != null)
					{
						// Choose appropriate projectile type
						ProjectileType ammo = type.Elements[i].Projectile.AmmoChoices[0];
						DefaultAmmo = ammo;
						MaxShootingRange = ammo.MaxRange;
						ShootingValue += Unit.LiveElementCounts[i] * (ammo.HitDamage + type.Elements[i].Projectile.AttackBonus);
						break;
					}
				}
			}
			// The halving runs for non-missile units too, where it leaves zero unchanged.
			ShootingValue /= 2;
		}
		/// <summary>
		/// Reveals the unit if needed before moving, since the movement orders below assume it is
		/// on the soldier grid.
		/// </summary>
		public void SetTargetUnit(BattleUnit b)
		{
			TargetUnit = b;
			CheckOnSoldierGrid();
			MoveToAttackTarget();
		}

		/// <summary>
		/// Repositioning is tried in order: our current spot, our final destination, our current
		/// spot against the target's predicted position, then a move. Any earlier success returns
		/// without ordering anything.
		/// </summary>
		public void ShootAtTarget(BattleUnit b)
		{
			TargetUnit = b;
			TargetStructure = null;
			CheckOnSoldierGrid();

			GameUnit tu = b.Unit;
			// The targets are recorded before this check, so a unit that is mid-reform still
			// remembers what to shoot once it is free.
			if( !OKToChangeOrders() )
				return;

			if( !Unit.UnitType.IsStaticInBattle )
			{
				// If we need to reposition to shoot, do so.
				bool outOfRange, outOfAngle;
				if( !CanShootAtEnemy(Unit.WorldPos2, Unit.Facing, tu.GetTargetPosition(), Unit.UnitType.CanShootBackwards,
					out outOfRange, out outOfAngle) )
				{
					GameUnit.Position destination = Unit.GetFinalDestination();
					if( destination != null && CanShootAtEnemy(
						destination.Pos2, destination.Facing, tu.GetTargetPosition(), Unit.UnitType.CanShootBackwards,
						out outOfRange, out outOfAngle) )
					{
						// Already heading there, no need to do anything
						return;
					}
					else
					{
						// Check whether we could already shoot at the position we expect them to be
						Vector2 futurePosition = GetPredictedEnemyPosition(tu, 10);
						if( CanShootAtEnemy(Unit.WorldPos2, Unit.Facing, futurePosition, Unit.UnitType.CanShootBackwards,
							out outOfRange, out outOfAngle) )
						{
							// Can shoot there, no need to do anything
							return;
						}
						else if( outOfRange || outOfAngle )
						{
							// Can't shoot them, need to move
							if( tu.InsideSettlement )
							{
								// Try to position myself ahead of the target out of their settlement
								GameUnit.Position defendPos = GetBestPositionToShootPointInSettlement(tu.WorldPos2);
								// The tolerances of MaxShootingRange / 10 and 10 degrees stop
								// small target movements from triggering a fresh route every
								// update.
								OrderMoveIfNotCurrentDestination(defendPos.Pos2, defendPos.Facing, MaxShootingRange / 10, 10);
							}
							else
							{
								// Try to move to target
								GameUnit.Position shootPos = GetPositionToShootAt(tu);
								if( shootPos == null )
								{
									if( Unit.UnitType.IsNaval )
									{
										// A ship with no usable firing position drops its shooting
										// order and stops instead of turning in place.
										Unit.ShootAt(null);
										StopMoving();
									}
									else
									{
										// Just reorient towards them
										Vector2 targetDelta = tu.GetTargetPosition() - Unit.WorldPos2;
										float targetFacing = GameUtils.Vec2ToFacing(targetDelta);
										Unit.ReformAt(new GameUnit.Position(Unit.WorldPos2, targetFacing));
									}
								}
								else
								{
									OrderMoveIfNotCurrentDestination(shootPos.Pos2, shootPos.Facing, MaxShootingRange / 10, 10);
								}
							}
							// Every branch that moves the unit returns here, so ShootAt is only
							// ordered once no move is needed.
							return;
						}
					}
				}
			}
			Unit.ShootAt(b.Unit);
		}
		
		/// <summary>
		/// Returns null when the only spot in range is off the battle map, or when a ship cannot be
		/// placed there.
		/// </summary>
		public GameUnit.Position GetPositionToShootAt(GameUnit tu)
		{
			Vector2 combatDelta = tu.GetTargetPosition() - Unit.WorldPos2;
			float targetFacing = GameUtils.Vec2ToFacing(combatDelta);
			Vector2 newPos = Unit.WorldPos2;
			// 0.9 of the range is the in-range test, but the unit moves to 0.75 of it, which
			// leaves some margin before the target drifts out of range again.
			bool outOfRange = combatDelta.magnitude > MaxShootingRange * 0.9f;
			if( outOfRange )
			{
				Vector2 deltaNormal = combatDelta;
				deltaNormal.Normalize();
				newPos = tu.GetTargetPosition() - deltaNormal * MaxShootingRange * 0.75f;
				SPos newSPos = SMap.WorldToSquare(newPos.x, newPos.y);
				if( !Controller.Battle.Includes(newSPos) )
				{
					// That position is off the edge of the battle map. Give up on repositioning to shoot.
					return null;
				}
			}
			if( Unit.UnitType.IsNaval && !NavalHelper.CanPlaceShipAt(Unit, newPos, targetFacing) )
			{
				// Can't stay in the sea.  Give up on repositioning to shoot.
				return null;
			}
			return new GameUnit.Position(newPos, targetFacing);
		}

		// Predict where the enemy will be in some seconds by assuming they will continue straight
		// at their current velocity, unless they are actually stationary.
		private Vector2 GetPredictedEnemyPosition(GameUnit tu,  int secondsAheadToPredict)
		{
			// Only these moving actions are extrapolated; any other action is treated as
			// stationary.
			if( tu.CurrentAction == UnitAction.Advance ||
			    tu.CurrentAction == UnitAction.Charge ||
			    tu.CurrentAction == UnitAction.Flee ||
			    tu.CurrentAction == UnitAction.RunTo )
			{
				// Note: we should compute actual velocity here, but for then moment we will use the
				// assumption that they are quite well formed and all go at the same speed.
				ElementController el = tu.FirstLiveElement();
				// Uses the first live element's velocity as the speed of the whole unit.
				Vector2 velocity = el.Velocity;
				Vector2 predictedEnemyPosition = tu.WorldPos2 + velocity * secondsAheadToPredict;
				// But if they would reach their final destination before then, use that instead.
				GameUnit.Position finalDestination = tu.Destination;
				if( finalDestination != null)
				{
					Vector2 currentPositionDelta = predictedEnemyPosition - tu.WorldPos2;
					Vector2 currentToDestDelta = finalDestination.Pos2 - tu.WorldPos2;
					// If the straight-line guess overshoots the destination, the destination is
					// returned instead, so the target is never predicted past where it stops.
					if( currentPositionDelta.sqrMagnitude > currentToDestDelta.sqrMagnitude )
					{
						predictedEnemyPosition = finalDestination.Pos2;
					}
				}
				return predictedEnemyPosition;
			}

			return tu.WorldPos2;
		}

		/// <summary>
		/// Ships may fire within 150 degrees of their facing, land units only within 15. Both out
		/// flags are set for the caller even when this returns false.
		/// </summary>
		private bool CanShootAtEnemy(Vector2 ourPos, float ourFacing, Vector2 enemyPos, 
		                             bool canShootBackwards,
		                             out bool outOfRange, out bool outOfAngle )
		{
			float allowableRangle = Unit.UnitType.IsNaval ? 150.0f : 15.0f;
			Vector2 combatDelta = enemyPos - ourPos;
			float targetFacing = GameUtils.Vec2ToFacing(combatDelta);
			outOfAngle = Mathf.Abs(Mathf.DeltaAngle(ourFacing, targetFacing )) > allowableRangle;
			outOfRange = combatDelta.magnitude > MaxShootingRange * 0.9f;
			if( !outOfAngle && !outOfRange )
				return true;
			// The reverse-facing check can only clear outOfAngle; it cannot fix being out of
			// range.
			if( canShootBackwards && !outOfRange)
			{
				// Check if shooting backwards would help.  Only bother if we weren't out of range as we can't fix that.
				float additionalFacing = GameUtils.ReverseFacing(ourFacing);
				outOfAngle = Mathf.Abs(Mathf.DeltaAngle(additionalFacing, targetFacing )) > allowableRangle;
				if( !outOfAngle )
					return true;
			}
			return false;
		}

		private GameUnit.Position GetBestPositionToShootPointInSettlement(Vector2 targetPos)
		{
			// Identify a routes out of the settlement
			Rect outerRect = Controller.Battle.Defences.OuterBoundingArea;
			Vector2 outwards = targetPos - outerRect.center;
			outwards.Normalize();
			// This vector is perpendicular to outwards, so adding or subtracting it gives two
			// exits at 45 degrees on either side.
			Vector2 sideways = new Vector2(outwards.y, -outwards.x);

			// Apply enough force that we will find our way out
			Vector2 exitToLeft = (outwards + sideways) * 0.5f;
			Vector2 exitToRight = (outwards - sideways) * 0.5f;

			// But we really just want to shoot them, so we'll start here
			float distWeWantToShootFrom = 40.0f;
			// The 40-unit preferred distance is capped at 0.9 of the range so the chosen spot
			// still counts as in range.
			if( distWeWantToShootFrom > MaxShootingRange * 0.9f )
				distWeWantToShootFrom = MaxShootingRange * 0.9f;

			// See where those get us to
			Vector2 leftPos = targetPos + exitToLeft * distWeWantToShootFrom;
			Vector2 rightPos = targetPos + exitToRight * distWeWantToShootFrom;

			// Push out a bit more if those positions aren't going to work
			while( outerRect.Contains(leftPos) )
				leftPos += exitToLeft * 10;
			while( outerRect.Contains(rightPos) )
				rightPos += exitToRight *10;

			// Pick best
			float leftDist = (leftPos - Unit.WorldPos2).sqrMagnitude;
			float rightDist = (rightPos - Unit.WorldPos2).sqrMagnitude;
			Vector2 bestPos = leftDist < rightDist ? leftPos : rightPos;
			float bestFacing = GameUtils.Vec2ToFacing(targetPos - bestPos);
			return new GameUnit.Position(bestPos, bestFacing);
		}

		/// <summary>
		/// The structure version always uses the 15-degree land arc, whatever the unit type.
		/// </summary>
		public void ShootAtTarget(BattleStructureTarget bst)
		{
			TargetStructure = bst;
			TargetUnit = null;
			CheckOnSoldierGrid();

			// Ignore new instruction if it changes nothing
			if( !OKToChangeOrders() )
				return;

			if( !Unit.UnitType.IsStaticInBattle )
			{
				// If we need to reposition to shoot, do so.
				Vector2 targetPos = GameUtils.ToPos2(bst.WorldPos);
				Vector2 combatDelta = targetPos - Unit.WorldPos2;
				float targetFacing = GameUtils.Vec2ToFacing(combatDelta);
				bool outOfAngle = Mathf.Abs(Mathf.DeltaAngle(Unit.Facing, targetFacing )) > 15.0f;
				bool outOfRange = combatDelta.magnitude > MaxShootingRange * 0.9f;
				if( outOfRange || outOfAngle )
				{
					// Work out position to shoot structure from
					Vector2 shootPos = Unit.WorldPos2;
					float shootFacing = targetFacing;
					if (outOfRange)
					{
						// When out of range, the unit stands in front of the structure along its
						// facing at 0.75 of the range, rather than on the line from our current
						// position.
						Vector2 deltaNormal = GameUtils.FacingToVec2(bst.TargetObject.Facing);
						shootPos = targetPos + deltaNormal * MaxShootingRange * 0.75f;
						Vector2 shootDelta = targetPos - shootPos;
						shootFacing = GameUtils.Vec2ToFacing(shootDelta);
					}
					
					OrderMoveIfNotCurrentDestination(shootPos, shootFacing, MaxShootingRange / 10, 10);
					return;
				}
			}
			Unit.ShootAtBuilding(bst.TargetObject);
		}
		
		public void Evade(GameUnit.Position target)
		{
			// Ignore new instruction if it changes nothing
			if( !OKToChangeOrders() )
				return;
			GameUnit.Position currentDestination = Unit.Destination;
			if( currentDestination != null && currentDestination.Pos2 == target.Pos2)
				return;

			Unit.EvadeTo(target);
		}

		public void AttackBreach(BuildingCollisionObject breach)
		{
			// If we were already attacking this breach and we are doing something, finish.
			if( LastAssignedTo is PlayOptionAttackBreach &&
			   ((PlayOptionAttackBreach)LastAssignedTo).Breach == breach &&
			    (Unit.CurrentAction != UnitAction.Idle || Unit.AnyInCombat) )
			{
				SoundManager.StartSetIfNotPlaying("BattleAction", false, true);
				return;
			}

			CheckOnSoldierGrid();

			Vector2 horizDir = GameUtils.FacingToVec2(breach.Facing);
			Vector2 breachPos = GameUtils.ToPos2(breach.Pos3);
			Vector2 startPos = breachPos + horizDir * 20.0f;
			// The final spot lies 3 units past the far half of the breach width, inside the
			// defences, while the start point is 20 units out along the breach facing.
			Vector2 breachDest = breachPos- horizDir * ( 3  + breach.ItemWidth * 0.5f );

			// Face in the direction of the enemy (rather than out of the breach we arrive through)
			float visibleFacing = GameUtils.ReverseFacing(breach.Facing);

			GameUnit gu = Unit;

			if( gu.GetFinalDestination() != null )
			{
				if( gu.CurrentAction != UnitAction.Idle )
				{
					// If we appear to already be heading to this breach, carry on
					if( gu.GetFinalDestination().Pos2 == breachDest )
						return;
				}
				else
				{
					// If our target unit gets to the breach and is fighting in or just outside it, join them
					Vector2 currentDestPos = gu.Destination.Pos2;
					// Exact position equality works here only because breachDest is rebuilt from
					// the same inputs each time.
					if ( currentDestPos == breachDest && gu.AnyInCombat )
					{
						return;
					}
					else if( LastAssignedTo != null && LastAssignedTo is PlayOptionAttackBreach)
					{
						// Did our previous target get into this breach?  Can we intercept them?
						PlayOptionAttackBreach previousTarget = (PlayOptionAttackBreach)LastAssignedTo;
						if( previousTarget.Breach != null )
						{
							foreach( BattleUnit defender in Controller.Battle.Defenders.BattleUnits() )
							{
								if( defender.AssignedTo != null && defender.AssignedTo is PlayOptionDefendBreach)
								{
									PlayOptionDefendBreach defendReq = (PlayOptionDefendBreach)defender.AssignedTo;
									// Breaches are matched by Index rather than by object
									// reference.
									if( defendReq.Breach.Index == previousTarget.Breach.Index)
									{
										// They were in this breach.  Charge them!
										gu.Charge(defender.Unit);
										return;
									}
								}
							}
						}
					}
						
					// Otherwise, fallback to just checking if they are currently heading to this breach 
					// (Make sure any action we get up to leave us in the breach)
					if ( gu.GetFinalDestination().Pos2 == breachDest )
					{
						// Sets the immediate destination to the final one, so the unit ends up in
						// the breach.
						gu.Destination = gu.GetFinalDestination();
					}
				}
			}

			// Check if we need to form up a little way off to align ourselves with the breach
			Vector2 leaderDelta = gu.WorldPos2 - startPos;
			float visibleFacingDelta =Mathf.Abs(Mathf.DeltaAngle(gu.Facing, visibleFacing));
			// DeltaAngle is signed, so it is passed through Abs before this test.
			if( leaderDelta.magnitude < 3.0f && visibleFacingDelta < 1.0f )
			{
				gu.SetDestination(new GameUnit.Position(breachDest, visibleFacing) );
			}
			else
			{
				GameUnit.Position startPosition = new GameUnit.Position(startPos, visibleFacing );
				// Work out route to them
				List<GameUnit.Position> route = Pathing.GetWayPoints(Unit.Stack.CurrentBattle, Unit.WorldPos2, startPosition);
				Unit.SetDestination( route[0] );
				for( int j=1; j < route.Count; j++)
					Unit.SetNextDestination(route[j]);
				Vector2 formOnPosition = breachPos + horizDir * 4.0f;
				// Gates get a form-up distance of 4, other breaches 8.
				int formDist = breach.IsGate ? 4 : 8;
				Unit.ChangeFormation(new GameUnit.Position(formOnPosition, visibleFacing), formDist);
				// Once formed up, advance to towards them
				Unit.SetNextDestination(new GameUnit.Position(breachDest, visibleFacing) );
			}
		}

		public void DefendBreach(BuildingCollisionObject breach)
		{
			Vector2 breachPos = GameUtils.ToPos2(breach.Pos3);
			Vector2 horizDir = GameUtils.FacingToVec2(breach.Facing);
			// Defenders stand one unit inside the inner half-width, facing outward along the
			// breach facing.
			horizDir *= -(breach.ItemWidth * 0.5f + 1);
			breachPos.x += horizDir.x;
			breachPos.y += horizDir.y;
			
			float visibleFacing = breach.Facing;
			
			// Get the unit here as soon as possible, outside if feasible
			GameUnit gu = Unit;
			// A hidden garrison unit is placed directly in the breach, and the defences are told
			// about it before it joins the grid.
			if( !gu.OnSoldierGrid)
			{
				// Already in battle(should be), but hidden, so reveal in the breach
				gu.SetStandardFormation();
				gu.Hidden = false;
				gu.Stack.UnitBecameVisible(Unit);
				BattleInstance bi = Unit.Stack.CurrentBattle;
				bi.Defences.GarrisonUnitsChanged();
				
				gu.SetPositionImmediate(new GameUnit.Position(breachPos, visibleFacing));
				
				// Put on main grid
				gu.AddElementsToSoldierGrid();
			}
			else if( !InPosition( breachPos, visibleFacing ) && !IsMovingTo( breachPos, visibleFacing ) )
			{
				gu.SetDestination(new GameUnit.Position(breachPos, visibleFacing) );
			}
		}

		public void ExitGate(Vector2 gateWorldPos, float gateFacing, float gateWidth )
		{
			// Identify where to go
			Vector2 horizDir = GameUtils.FacingToVec2(gateFacing);
			// The unit appears 5 units inside the gate, walks to 15 outside, then re-forms at 25.
			Vector2 gatePos = gateWorldPos - horizDir * 5.0f;
			Vector2 outPos = gateWorldPos + horizDir * 15.0f;
			Vector2 formUpPos = gateWorldPos + horizDir * 25.0f;

			// Getized unit out as fast as possible, outside if feasible
			GameUnit gu = Unit;
			if( ! gu.OnSoldierGrid)
			{
				// Already set up in battle(should be), but hidden, so reveal inside the gate
				// Cause gate to open for now
				gu.Stack.CurrentBattle.Defences.OpenGate(gateWorldPos);

				gu.Hidden = false;
				gu.Stack.UnitBecameVisible(Unit);
				BattleInstance bi = Unit.Stack.CurrentBattle;
				bi.Defences.GarrisonUnitsChanged();
				
				// I know it will be going out through a gate, so go through gateway
				gu.SetNextFormation(gateWidth);
				gu.SetPositionImmediate(new GameUnit.Position(gatePos, gateFacing ));
				
				// Put on main grid
				gu.AddElementsToSoldierGrid();

				// Go through the gate
				gu.SetDestination(new GameUnit.Position(outPos, gateFacing));
				// Move back a bit once through
				gu.ChangeFormation(new GameUnit.Position(formUpPos, gateFacing), 0.0f);
			}
		}
		
		/// <summary>
		/// A stationary or shooting unit is compared by where it stands; a moving unit is compared
		/// by its destination.
		/// </summary>
		public void MoveToIfNotThere(Vector2 targetPos, float targetFacing, float deltaPos, float deltaFacing )
		{
			bool isThere = false;
			
			UnitAction action = Unit.CurrentAction;
			if( action == UnitAction.Idle || action == UnitAction.Shoot )
			{
				if( (Unit.WorldPos2 - targetPos).magnitude <= deltaPos && 
				   Mathf.Abs(Mathf.DeltaAngle(Unit.Facing, targetFacing )) <= deltaFacing )
				{
					isThere = true;
				}
			}
			else
			{
				GameUnit.Position destination = Unit.Destination;
				if( destination != null)
				{
					if( (destination.Pos2 - targetPos).magnitude <= deltaPos && 
					   Mathf.Abs(Mathf.DeltaAngle(destination.Facing, targetFacing )) <= deltaFacing )
					{
						isThere = true;
					}
				}
			}
			
			// Be there if not
			if( !isThere )
			{
				GameUnit.Position targetPosition = new GameUnit.Position(targetPos, targetFacing );
				List<GameUnit.Position> route = Pathing.GetWayPoints(Unit.Stack.CurrentBattle, Unit.WorldPos2, targetPosition);
				
				
				Unit.SetDestination( route[0] );
				for( int i=1; i < route.Count; i++)
					Unit.SetNextDestination(route[i]);
			}
		}
		
		
		internal void StopMoving()
		{
			Vector2 facingDir = GameUtils.FacingToVec2(Unit.Facing);
			// Sets a destination half a unit ahead, which halts the unit without turning it.
			Vector2 posIn2Secs = Unit.WorldPos2 + facingDir * 0.5f;
			Unit.SetDestination(new GameUnit.Position(posIn2Secs, Unit.Facing));
		}

		/// <summary>
		/// Outflanking switches to Attack once the unit is fighting, has arrived, its outflank task
		/// has lapsed, or more than 10% of the battle's ProportionOver is reached.
		/// </summary>
		public void UpdatePlan()
		{
			if( CurrentPlan == UnitBattlePlan.Outflank)
			{
				if( Unit.AnyInCombat)
				{
					CurrentPlan = UnitBattlePlan.Attack;
				}
				else if( AssignedTo != null && AssignedTo is PlayOptionOutflank)
				{
					PlayOptionOutflank outflank = (PlayOptionOutflank)AssignedTo;

					if( outflank.HasArrived(this) )
					{
						CurrentPlan = UnitBattlePlan.Attack;
					}
				}
				else if( AssignedTo == null)
				{
					if( LastAssignedTo != null && LastAssignedTo is PlayOptionOutflank )
					{
						CurrentPlan = UnitBattlePlan.Attack;
					}
					else if(Stack.CurrentBattle.ProportionOver > 0.1f)
					{
						CurrentPlan = UnitBattlePlan.Attack;
					}
				}
			}
		}

		/// <summary>
		/// A secondary shot at a target still in range is kept. Otherwise the primary target is
		/// used if in range, else the nearest enemy in range.
		/// </summary>
		public void UpdateMoveAndShoot()
		{
			if( ! (Unit.UnitType.CanMoveAndShoot))
				return;

			if( !Unit.SecondaryActionCurrentlyAllowed() )
				return;

			// If already targeting something, main target overrides it.
			if( Unit.SecondaryTarget != null && Unit.SecondaryAction == UnitAction.Shoot)
			{
				GameUnit secondaryTargetUnit = Unit.SecondaryTarget;
				// Check how far away it is 
				float distToTarget = (secondaryTargetUnit.WorldPos2 - Unit.WorldPos2).magnitude;
				if(distToTarget <=  MaxShootingRange)
					return;
			}

			// See if main target is in range
			GameUnit primaryTarget = (TargetUnit == null ? null : TargetUnit.Unit);
			if(primaryTarget != null)
			{
				float distToTarget = (primaryTarget.WorldPos2 - Unit.WorldPos2).magnitude;
				if( distToTarget > MaxShootingRange)
					primaryTarget = null;
			}

			// If it isn't, assume the closest enemy unit within MaxShootingRange as the target
			if( primaryTarget == null)
			{
				float bestDist = float.MaxValue;
				foreach(BattleUnit bu in Controller.EnemyUnits)
				{
					float dist = (bu.Unit.WorldPos2 - Unit.WorldPos2).magnitude;
					if( dist > MaxShootingRange )
						continue;
					if( dist < bestDist || primaryTarget == null)
					{
						primaryTarget = bu.Unit;
						bestDist = dist;
					}
				}
			}

			if( primaryTarget != null)
			{
				Unit.StartSecondaryAction(UnitAction.Shoot, primaryTarget);
			}
		}

		public override string ToString()
		{
			return Unit.ToString();
		} 

		private void OrderMoveIfNotCurrentDestination(Vector2 targetPos2, float targetFacing, float deltaDistance, int deltaFacing)
		{
			if(Unit.Destination != null )
			{
				GameUnit.Position finalDestination = Unit.GetFinalDestination();
				Vector2 destinationPos = finalDestination.Pos2;
				bool isTargetPosSame = ((destinationPos - targetPos2).sqrMagnitude <= deltaDistance * deltaDistance);
				// The facing is compared against the immediate destination while the position is
				// compared against the final one.
				bool isTargetFacingSame = Mathf.Abs(Mathf.DeltaAngle(Unit.Destination.Facing, targetFacing)) <= deltaFacing;
				if( isTargetPosSame && isTargetFacingSame )
				{
					// That is already the position we are heading towards
					return;
				}
			}
			GameUnit.Position targetPosition = new GameUnit.Position(targetPos2, targetFacing );
			List<GameUnit.Position> route = Pathing.GetWayPoints(Controller.Battle, Unit.WorldPos2, targetPosition);
			Unit.SetDestination( route[0] );
			for( int i=1; i < route.Count; i++)
				Unit.SetNextDestination(route[i]);	
		}


		private void MoveToAttackTarget()
		{
			// Apart from Default and Advance, only a Charge at some other unit, or a Shoot, lets
			// new attack orders through.
			if( Unit.CurrentAction != UnitAction.Idle && Unit.CurrentAction != UnitAction.Advance)
			{
				if( Unit.CurrentAction == UnitAction.Charge)
				{
					if( Unit.TargetUnit == TargetUnit.Unit)
						return;
				}
				else if( Unit.CurrentAction != UnitAction.Shoot)
					return;
			}
			else if (Unit.CurrentAction == UnitAction.Idle && Unit.NeedsToReform())
			{
				return;
			}
		
			
			GameUnit target = (TargetUnit.Unit);
			Vector2 targetPos = target.GetTargetPosition();
			float targetFacing = target.Destination == null ? target.Facing : target.Destination.Facing;
			
			float delta = (targetPos - Unit.WorldPos2).magnitude;
			// Within 25 units the unit charges, or keeps the existing combat going, instead of
			// pathing.
			if( delta < 25  )
			{
				if( Unit.TargetUnit == TargetUnit.Unit)
				{
					// They were the target last update, and we're close, so do another combat tic
					if( !Unit.AnyInCombat)
					{
						// unless I haven't joined the attack yet
						Unit.PokeCombat();	
					}
				}
				else if( Unit.CurrentAction == UnitAction.Idle || Unit.CurrentAction == UnitAction.Advance )
				{
					Unit.Charge(TargetUnit.Unit);
				}
			}
			else
			{
				// If they are stationary facing us, aim to stop a bit in front of them
				bool faceToFace = false;
				Vector2 deltaNormal = targetPos - Unit.WorldPos2;
				Vector2 facingNormal = GameUtils.FacingToVec2(Unit.Facing);
				deltaNormal.Normalize();
				// A dot product above 0.7 means the angle is within about 45 degrees, checked on
				// both sides.
				if( target.IsStationary && Vector2.Dot(deltaNormal, facingNormal) > 0.7f)
				{
					Vector2 oppositeFacingNormal = GameUtils.FacingToVec2(target.Facing);
					if( Vector2.Dot(-deltaNormal, oppositeFacingNormal) > 0.7f)
					{
						faceToFace = true;
					}
				}	

				// Compute approach point
				Vector2 approachPoint;
				float finalFacing;
				if( faceToFace )
				{
					// head straight in the direction they are facing
					Vector2 targetNormal = GameUtils.FacingToVec2(targetFacing);
					approachPoint = targetPos + targetNormal * 20.0f;

					finalFacing =  GameUtils.ReverseFacing(targetFacing);
				}
				else
				{
					// Going to them requiring chasing them, so go towards directly to their current pos, but stop a bit
					// short of it
					approachPoint = targetPos - (deltaNormal * 20);
				
					finalFacing = GameUtils.Vec2ToFacing(deltaNormal);
				}
				
				Vector3 approachPos = new Vector3(approachPoint.x,0 , approachPoint.y );
				// A route is only recomputed when the approach point moves more than 5 units or
				// the facing changes more than 15 degrees, which stops constant re-pathing.
				if( Unit.Destination == null || 
				   Unit.CurrentAction == UnitAction.Idle ||
				   (approachPos - Unit.GetFinalDestination().Pos3).magnitude > 5.0f ||
				   Mathf.Abs(Mathf.DeltaAngle(Unit.Destination.Facing, finalFacing)) > 15.0f
				  )
				{				
					GameUnit.Position targetPosition = new GameUnit.Position(approachPos, finalFacing );
					// Work out route to them
					List<GameUnit.Position> route = Pathing.GetWayPoints(Unit.Stack.CurrentBattle, Unit.WorldPos2, targetPosition);
					Unit.SetDestination( route[0] );
					for( int i=1; i < route.Count; i++)
						Unit.SetNextDestination(route[i]);	
				}
			}
		}
		
		private void CheckOnSoldierGrid()
		{
			if(Unit.OnSoldierGrid)
				return;
			// // Already set up in battle(should be), but hidden, so reveal in best 
			Unit.Hidden = false;
			Unit.AddElementsToSoldierGrid();
		}
		
		private bool OKToChangeOrders()
		{
			// Ships can always take new orders; land units are blocked while reforming, wheeling
			// or turning.
			if( Unit.UnitType.IsNaval)
				return true;
			
			if( Unit.NeedsToReform() )
				return false;
			
			if( Unit.CurrentAction == UnitAction.ChangeFormation ||
			   Unit.CurrentAction == UnitAction.Turn180 ||
			   Unit.CurrentAction == UnitAction.Wheel)
				return false;
			
			return true;
		}
		
		private bool InPosition(Vector2 targetPos, float targetFacing)
		{
			return InPosition( targetPos, targetFacing, 2.0f, 5.0f );
		}
		
		private bool InPosition(Vector2 targetPos, float targetFacing, float distanceDelta, float facingDelta )
		{
			if( (Unit.WorldPos2 - targetPos).sqrMagnitude > 
			   distanceDelta * distanceDelta)
				return false;
			
			if( Mathf.Abs(Mathf.DeltaAngle(Unit.Facing, targetFacing)) > facingDelta)
				return false;
			
			return true;
		}
		private bool IsMovingTo(Vector2 targetPos, float targetFacing)
		{
			return IsMovingTo( targetPos, targetFacing, 2.0f, 5.0f );
		}
		
		private bool IsMovingTo(Vector2 targetPos, float targetFacing, float distanceDelta, float facingDelta )
		{
			GameUnit.Position pos = Unit.GetFinalDestination();
			if( pos == null)
				return false;
			
			if( (pos.Pos2 - targetPos).sqrMagnitude > 
			   distanceDelta * distanceDelta)
				return false;
			
			if( Mathf.Abs(Mathf.DeltaAngle(pos.Facing, targetFacing)) > facingDelta)
				return false;
			
			return true;
		}
	}
}
