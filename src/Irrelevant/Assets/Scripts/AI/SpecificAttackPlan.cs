using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// One attack on a settlement or a hex, or a raid on farmland. It bids for unit stacks and
	/// tracks how much strength and how many wall-attackers it has gathered.
	/// </summary>
	internal class SpecificAttackPlan : StackPlannerBase
	{
		private float targetModifer = 1.0f; // how attractive is the target

		public int TargetPlayerIndex;	// player being attacked

		public SPos TargetPos;			// hex being attacked

		private bool _isRaid;			// is the target specific, or is this a raid to disrupt an area

		private float strengthAllocated;		// combat power allocated

		private float maxUsefulStrengthNeeded;	// power ideal for this attack

		private float minStrengthNeeded;		// minimum for a successful attack

		private int targetSettlementIndex;	// settlement being attacked, or -1 if none

		private int wallBreachingUnitsAllocated; // units designated to attack walls

		private int wallBurningUnitsAllocated; // units designated to burn walls

		private int wallBreachUnitsRequired;	// number of wall breachers required for attack to start

		[NonSerialized]
		private Settlement _targetSettlement;	// may be null if there is no settlement being attacked

		public SpecificAttackPlan(AIPlayer aiPlayer, Settlement target)
			: base(aiPlayer)
		{
			this.TargetSettlement = target;
			this.TargetPlayerIndex = target.Owner.Index;
			this.TargetPos = target.Square;
		}

		public SpecificAttackPlan(AIPlayer aiPlayer, Player targetPlayer, SPos targetPos)
			: base(aiPlayer)
		{
			this.TargetPlayerIndex = targetPlayer.Index;
			this.TargetSettlement = null;
			this.TargetPos = targetPos;
		}

		protected SpecificAttackPlan()
		{
		}

		/// <summary>
		/// If there is a target settlement, what is it
		/// </summary>
		public Settlement TargetSettlement
		{
			get
			{
				// After loading, only the index survives, so the settlement is looked up lazily on
				// first access.
				if (_targetSettlement == null && this.targetSettlementIndex != -1)
				{
					_targetSettlement = Settlement.FindFromID(this.targetSettlementIndex, false);
				}
				return _targetSettlement;
			}
			set 
			{
				this.targetSettlementIndex = value == null ? -1 : value.UniqueID;
				this._targetSettlement = value;
			}
		}

		/// <summary>
		/// Whether attack is a raid on peasants (in which case less strength is needed)
		/// </summary>
		public bool IsRaid
		{
			get { return this._isRaid; }
			set { this._isRaid = value; }
		}


		public int NumBreachersNeeded
		{
			get { return Math.Max(this.wallBreachUnitsRequired - this.wallBreachingUnitsAllocated, 0); }
		}
		/// <summary>
		/// negative if no use to us
		/// </summary>
		/// <param name="unitList"></param>
		public override float CalcDemandForStack(AIUnitList unitList)
		{
			// Once both strength and breachers are satisfied, demand drops to 0 so other plans get
			// the remaining stacks.
			if (this.strengthAllocated >= this.maxUsefulStrengthNeeded && this.wallBreachingUnitsAllocated >= this.wallBreachUnitsRequired)
			{
				// we already have all the power we need, a lower priority is fine
				return 0;
			}
			float power = AIValuer.GetCombatValue(unitList);
			// is this the right target
			power *= this.targetModifer;
			if (this.IsRaid)
			{
				power *= 0.5f;	// raids are not as important, we prefer serving real attacks first
			}
			// is it close
			int dist = this.TargetPos.Distance(unitList.Hex);
			// Distance is floored at 4 so nearby stacks don't get unbounded priority.
			if (dist < 4)
			{
				dist = 4;
			}
			power /= dist;
			// if we have a good share of the necessary units, stacks that are further away are worth less
			if (strengthAllocated > this.minStrengthNeeded && this.wallBreachingUnitsAllocated >= this.wallBreachUnitsRequired)
			{
				// Example: min 1000, max 2000, allocated 1500 gives 0.5, which becomes 0.7. It
				// falls to the 0.2 floor at or past max.
				float metMin = (this.strengthAllocated - this.minStrengthNeeded) / (this.maxUsefulStrengthNeeded - this.minStrengthNeeded);
				metMin = 1.2f - metMin;	// if target at max, 20% of value, at min, 120%
				if (metMin < 0.2f)
				{
					metMin = 0.2f;
				}
				power *= metMin;
			}
			// add bonus for units with the ability to break walls, we ideally want about 1/2 of target's defense in breachers
			if (this.wallBreachingUnitsAllocated < wallBreachUnitsRequired)
			{
				// The false flag counts burners and the true flag counts breachers; burners get
				// the larger bonus.
				int wallBurners = unitList.CountUnitsCanBreachWalls(this.TargetSettlement, this.player, false);
				int wallBreachers = unitList.CountUnitsCanBreachWalls(this.TargetSettlement, this.player, true);
				if (wallBurners > 0)
				{
					power *= 2;
				}
				else if (wallBreachers > 0)
				{
					if (this.wallBreachUnitsRequired == 0)
					{
						power *= 2;
					}
					else if (wallBreachingUnitsAllocated + wallBurningUnitsAllocated < this.wallBreachUnitsRequired)
					{
						power *= 1.5f;
					}
				}
			}
			return power;
		}

		public override void AllocateSet(AIUnitList unitList)
		{
			// Runs for every allocated stack after PrepareForResourceAllocation has zeroed the
			// totals, so they accumulate per allocation round.
			base.AllocateSet(unitList);
			strengthAllocated += AIValuer.GetCombatValue(unitList);
			if (this.TargetSettlement != null)
			{
				int wallBurners = unitList.CountUnitsCanBreachWalls(this.TargetSettlement, this.player, false);
				wallBreachingUnitsAllocated += wallBurners;
				int wallBreachers = unitList.CountUnitsCanBreachWalls(this.TargetSettlement, this.player, true);
				// Breachers that aren't burners are counted separately from the burners counted
				// above.
				wallBreachers -= wallBurners;
				if (wallBreachers > 0)
				{
					this.wallBurningUnitsAllocated += wallBreachers;
				}
			}
		}

		public override bool InterestedInExistingStacks()
		{
			return true;
		}

		/// <summary>
		/// called before resources are allocated
		/// any work we can do beforehand will reduce cpu load
		/// </summary>
		/// <remarks>
		/// Calculating min/max strength allocation (do this here for increased speed)
		/// </remarks>
		public override void PrepareForResourceAllocation()
		{
			base.PrepareForResourceAllocation();
			// Allocation is rebuilt from zero each round, so totals from the previous turn never
			// carry over.
			this.strengthAllocated = 0;
			// calculate min/max
			if (this.TargetSettlement != null)
			{
				// there's a city being attacked
				minStrengthNeeded = 0; // minimum strength before pointing real attack
				AICommonAnalysis.ThreatData threat = AICommonAnalysis.GetThreatToSettlement(this.TargetSettlement);
				if (threat != null)
				{
					foreach (UnitStack stack in threat.CloseSupport)
					{
						this.minStrengthNeeded += AIValuer.GetCombatValue(stack);
					}
					foreach (UnitStack stack in threat.DistantSupport)
					{
						// Distant support counts a third, because it may not arrive in time.
						this.minStrengthNeeded += AIValuer.GetCombatValue(stack) / 3;
					}
				}
				int targetLevel = TargetSettlement.SettlementDescription.Level;
				// Floors of 1000 and 2000 for level-1 and level-2 settlements stop weakly defended
				// targets from drawing too small a force.
				if (targetLevel == 1 && this.minStrengthNeeded < 1000)
				{
					this.minStrengthNeeded = 1000;
				}
				if (targetLevel == 2 && this.minStrengthNeeded < 2000)
				{
					this.minStrengthNeeded = 2000;
				}
				this.maxUsefulStrengthNeeded = this.minStrengthNeeded * 2;
				if (this.TargetSettlement.WallLevel > 0)
				{
					// Example: 7 garrison units and 2 damaged walls give 1+3-1 = 3, clamped to
					// 0..4.
					this.wallBreachUnitsRequired = 1 + this.TargetSettlement.GarrisonStack.NumUnits / 2;
					this.wallBreachUnitsRequired -= this.TargetSettlement.GetNumWallsDamaged() / 2;
					this.wallBreachUnitsRequired = Neutronium.Utils.Clamp(this.wallBreachUnitsRequired, 0, 4);
				}
			}
			else
			{
				// raid
				minStrengthNeeded = 0;
				Player targetPlayer = Player.Players[this.TargetPlayerIndex];
				// Counts enemy and allied-to-enemy stacks within 4 hexes of the target.
				List<UnitStack> enemies = UnitStack.Map.GetAllInRange(this.TargetPos, 4);
				foreach (UnitStack stack in enemies)
				{
					if (stack.Player == targetPlayer || DipHelper.CanFightTogether(targetPlayer, stack.Player))
					{
						minStrengthNeeded += AIValuer.GetCombatValue(stack);
					}
				}
				this.maxUsefulStrengthNeeded = this.minStrengthNeeded * 2;
				if (this.IsRaid)
				{
					// raid with lower stakes
					this.maxUsefulStrengthNeeded = minStrengthNeeded * 1.2f;
					// A raid accepts a force between 0.8x and 1.2x the local enemy strength
					// instead of the usual 1x to 2x.
					minStrengthNeeded *= 0.8f;
				}
				this.wallBreachUnitsRequired = 0;
			}
			this.wallBreachingUnitsAllocated = this.wallBurningUnitsAllocated = 0;
		}

		public override void OrderUnits()
		{
			foreach (AIUnitList set in allocatedUnitSets)
			{
				// move towards target if we are not there
				if (set.Hex != this.TargetPos)
				{
					float time;
					CoreGame.HexMovement.HexMovePath path = set.GetMovementPath(this.player, this.TargetPos, out time);
					if (path != null)
					{
						set.OrderMove(this.player, path, time);
					}
					else
					{
						// A stack with no path is marked unused so it can be released to other
						// plans.
						this.unusedSetIDs.Add(set.StackID);
					}
				}
			}
		}

		/// <summary>
		/// true means we're done getting units
		/// </summary>
		public override bool HasSufficientResources()
		{
			// don't go to war unless we have the ability to break down a target's walls
			if (this.wallBreachUnitsRequired > 0 && this.TargetSettlement.GetNumWallsDamaged() == 0 && 
				wallBreachingUnitsAllocated == 0 && this.wallBurningUnitsAllocated < this.TargetSettlement.GarrisonStack.NumUnits + 1)
			{
				return false;
			}
			return this.strengthAllocated >= this.minStrengthNeeded;
		}

		public override List<GameUnit> WantToSplitSet(AIUnitList set)
		{
			List<GameUnit> chosenUnits = null;
			if (this.TargetSettlement != null)
			{
				// Once three or more walls are damaged, the stack stays together and no units are
				// split off.
				if (this.TargetSettlement.WallLevel > 0 && this.TargetSettlement.GetNumWallsDamaged() < 3)
				{
					// if there's a wall, send wall breakers first
					foreach (GameUnit unit in set.Units)
					{
						if (SettlementHelper.CanBreachWalls(this.TargetSettlement, unit, false))
						{
							if (chosenUnits == null)
							{
								chosenUnits = new List<GameUnit>();
							}
							chosenUnits.Add(unit);
						}
					}
					// Breachers are only considered when the stack has no burners.
					if (chosenUnits == null)
					{
						foreach (GameUnit unit in set.Units)
						{
							if (SettlementHelper.CanBreachWalls(this.TargetSettlement, unit, true))
							{
								if (chosenUnits == null)
								{
									chosenUnits = new List<GameUnit>();
								}
								chosenUnits.Add(unit);
							}
						}
					}
				}
			}
			// hack, if all units in hex are wall breakers, it looks strange in-game
			if (chosenUnits != null && chosenUnits.Count == set.Units.Count)
			{
				return null;
			}
			return chosenUnits;
		}

		/// <summary>
		/// Is the attack target still alive
		/// </summary>
		public bool TargetStillExists()
		{
			if (this.targetSettlementIndex != -1)
			{
				// The true flag here, unlike the lazy getter, is what lets a destroyed settlement
				// come back as null.
				return Settlement.FindFromID(this.targetSettlementIndex, true) != null;
			}
			else
			{
				if (!this.IsRaid)
				{
					UnitStack topStack = UnitStack.Map.GetFirst(this.TargetPos);
					if (topStack == null || topStack.Player.Index != this.TargetPlayerIndex)
					{
						return false;
					}
				}
				else
				{
					// only a raid if there's still peasants
					TerrainType type = SMap.Current.GetTerrain(this.TargetPos);
					// A raid ends once the hex produces no food, meaning there is nothing left to
					// disrupt.
					if (type.FoodProduction1 == 0)
					{
						return false;
					}
				}
			}
			return true;
		}
	}
}
