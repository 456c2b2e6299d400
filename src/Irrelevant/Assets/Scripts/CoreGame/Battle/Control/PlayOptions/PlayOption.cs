/*
 * Abstract base for a battle play that units are assigned to. Subclasses decide eligibility, value
 * and orders for assigned units, while the base holds the play type, the assigned list, a
 * cancelled flag and shared helpers.
 */
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
	public abstract class PlayOption
	{
		public enum PlayType
		{
			AttackUnit = 0,
			Shoot,
			ShootStructure,
			AttackBreach,
			DefendBreach,
			SallyOut,
			Outflank,
			FormUp,
			Evade,
			Num
		}
		public PlayType Type;
		public List<BattleUnit> AssignedUnits = new List<BattleUnit>();

		public bool Cancelled = false;
		public PlayOption(PlayType type)
		{
			Type = type;
		}

		internal abstract void OrderUnits();
		internal abstract void AssignUnit(BattleUnit bu);
		internal abstract bool CanAssignUnit(BattleUnit bu);
		internal abstract float GetValueToAssign(BattleUnit u);
		internal abstract bool MayProceed();
		internal abstract float FailAmount();

		internal virtual void Cancel()
		{
			Cancelled = true;
			AssignedUnits.Clear();
		}

		/// <summary>
		/// Worked example: priority 100, proportion 0.5, minDist 20 and distance 40 give
		/// 100*(0.5+0.5*20/40)=75; distances below minDist are clamped, so priority is never
		/// raised.
		/// </summary>
		protected static float ModifyPriorityForDistance(float priority, float distance, float distanceProportion, float minDist)
		{
			if( distance < minDist )
				distance = minDist;
			priority *= (1.0f - distanceProportion + distanceProportion * minDist / distance);
			return priority;
		}

		/// <summary>
		/// Rejects positions off the map, on a settlement square or on water.
		/// </summary>
		public static bool PositionValid(Vector2 pos)
		{

			SPos spos = SMap.WorldToSquare(pos.x, pos.y);
			if( ! SMap.Current.OnMap(spos))
				return false;
			if( Settlement.Map[spos])
				return false;
			TerrainType ter = SMap.Current.GetTerrain(spos);
			if( ter.IsWater)
				return false;
			return true;
		}

	}
}
