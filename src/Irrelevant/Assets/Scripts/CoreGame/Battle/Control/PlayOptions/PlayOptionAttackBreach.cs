using UnityEngine;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
	public class PlayOptionAttackBreach : PlayOption
	{
		public BuildingCollisionObject Breach;

		public PlayOptionAttackBreach(BuildingCollisionObject bco) : base(PlayType.AttackBreach)
		{
			Breach = bco;
		}

		internal override void OrderUnits()
		{
			foreach ( BattleUnit bu in AssignedUnits )
			{
				bu.AttackBreach(Breach);
			}
		}
		
		internal override void AssignUnit(BattleUnit bu)
		{
			AssignedUnits.Add(bu);
			bu.AssignedTo = this;
		}
		internal override bool CanAssignUnit(BattleUnit bu)
		{
			if( Cancelled )
				return false;
			// Any unit can attack, static units can't
			UnitType type = bu.Unit.UnitType;
			if( type.IsStaticInBattle || type.NonCombat || type.IsNaval)
				return false;
			if( bu.Unit.InsideSettlement)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Only the first unit gets a nonzero value, so each breach option takes a single unit.
		/// </summary>
		internal override float GetValueToAssign(BattleUnit u)
		{
			// Don't assign more than one unit
			if( AssignedUnits.Count > 0)
				return 0.0f;

			// Split units between attacking breaches
			// But give higher priority to more lightly attacked gates,or a gate they already getting into
			float priority = Breach.IsGate ? 60 : 100;
			const float NearDist = 20.0f;
			const float NearModifier = 0.5f;

			float dist = (u.Unit.WorldPos - Breach.Pos3).magnitude;
			priority = ModifyPriorityForDistance(priority, dist, NearModifier, NearDist);
			// Don't send too few to any alternate breaches
			priority *= ( u.Unit.NumLiveElements / 50.0f);

			// Rough estimate for now - cavalry as approz two soldiers to go in a breach, missile as 3
			if( u.Unit.UnitType.Category != UnitType.UnitCategory.Infantry)
				priority *= 0.5f;
			if( u.Unit.HasLeader)
				priority *= 0.5f;

			if( u.Unit.UnitType.HasMissiles)
				priority *= 0.5f;

			// Split between breaches initially, but commit rest on second wave
			if( ! u.Controller.AnyAssaultingBreach)
			{
				// Before anyone is assaulting, the option is boosted fivefold when there are
				// several breaches or ProportionOver is above 0.5.
				if( u.Controller.Battle.Defences.breaches.Count > 1 || u.Controller.Battle.ProportionOver > 0.5f)
				{
					// Big priority to be here  instead of options that route too few through this
					priority *= 5.0f;
				}
			}

			switch(u.Unit.BattlePlan)
			{
			case UnitBattlePlan.Charge:
				priority *= 2.0f;
				break;
			case UnitBattlePlan.Attack:
				priority *= 1.3f;
				break;
			case UnitBattlePlan.Withdraw:
				// Withdrawing units are never sent, because zero overrides all the earlier
				// multipliers.
				priority = 0.0f;
				break;
			case UnitBattlePlan.Defend:
				priority *= 0.5f;
				break;
			default:
				break;
			}
			
			return priority;
		}

		internal override bool MayProceed()
		{
			return AssignedUnits.Count > 0;
		}

		internal override float FailAmount()
		{
			// Need one to breach must attack again
			return 1;
		}
	}
}
