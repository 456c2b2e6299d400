/*
 * Keeps two lists of settlement IDs for the AI player, major and minor recruitment centers, and
 * adjusts them once per turn. DoTurn first drops IDs whose settlement can no longer be found or is
 * no longer owned by the player, then compares each list's size with a target derived from the
 * player's settlement count and adds or removes at most one entry per list. Candidates are scored
 * by population and wall level, with a capital bonus for major centers, and settlements in turmoil
 * or below a population threshold score zero.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.AI
{
	public class SettlementPlanner : PlannerBase
	{
		private List<int> majorRecruitmentCenters = new List<int>();
		private List<int> minorRecruitmentCenters = new List<int>();

		public SettlementPlanner(AIPlayer aiPlayer)
			: base(aiPlayer)
		{

		}

		protected SettlementPlanner()
		{
		}

		internal override void OnDeserialized(AIPlayer ap)
		{
			base.OnDeserialized(ap);
		}

		internal void DoTurn()
		{
			// Pruning comes first so the list counts compared against the targets reflect only
			// settlements the player still holds.
			this.RemoveLostSettlements();
			this.DecideRecruitmentCenters();
		}

		internal bool IsMajorRecruitmentCenter(Settlement set)
		{
			return majorRecruitmentCenters.Contains(set.UniqueID);
		}

		internal bool IsRecruitmentCenter(Settlement set)
		{
			return majorRecruitmentCenters.Contains(set.UniqueID) || minorRecruitmentCenters.Contains(set.UniqueID);
		}

		private void DecideRecruitmentCenters()
		{
			int numCities = Settlement.NumSettlements(this.player);
			if (numCities == 0)
			{
				return;
			}
			// decide how many cities should be major recruit centers, at least 1
			int idealNumMajorCenters = numCities / 5;
			if (idealNumMajorCenters < 1)
			{
				idealNumMajorCenters = 1;
			}
			int idealNumMinorCenters = numCities / 3;
			// Each list changes by at most one entry per turn, so a larger gap closes over several
			// turns.
			if (idealNumMajorCenters > majorRecruitmentCenters.Count)
			{
				this.PickNewMajorRecruitmentCenter();
			}
			else if (idealNumMajorCenters < majorRecruitmentCenters.Count)
			{
				this.RemoveMajorRecruitmentCenter();
			}
			if (idealNumMinorCenters > minorRecruitmentCenters.Count)
			{
				this.PickNewMinorRecruitmentCenter();
			}
			else if (idealNumMinorCenters < minorRecruitmentCenters.Count)
			{
				this.RemoveMinorRecruitmentCenter();
			}
		}

		private void PickNewMajorRecruitmentCenter()
		{
			List<Settlement> allCities = new List<Settlement>(Settlement.OfPlayer(this.player));
			allCities.RemoveAll(delegate(Settlement x) { return majorRecruitmentCenters.Contains(x.UniqueID); });
			Settlement set = Neutronium.AIUtils.FindBestMax<Settlement>(allCities, delegate(Settlement x) { return this.GetValueAsMajorProductionCenter(x); });
			if (set != null)
			{
				this.majorRecruitmentCenters.Add(set.UniqueID);
				// A settlement promoted to major leaves the minor list so it is not held in both.
				this.minorRecruitmentCenters.Remove(set.UniqueID);
			}
		}

		private void RemoveMajorRecruitmentCenter()
		{
			List<Settlement> allCities = new List<Settlement>();
			foreach (int cityID in this.majorRecruitmentCenters)
			{
				allCities.Add(Settlement.FindFromID(cityID, false));
			}
			// The lowest-scoring major center is dropped outright; it is not moved to the minor
			// list.
			Settlement set = Neutronium.AIUtils.FindBestMin<Settlement>(allCities, delegate(Settlement x) { return this.GetValueAsMajorProductionCenter(x); });
			if (set != null)
			{
				this.majorRecruitmentCenters.Remove(set.UniqueID);
			}
		}

		private float GetValueAsMajorProductionCenter(Settlement @set)
		{
			if (set.TurmoilTurnsLeft > 0)
			{
				return 0;	// no
			}
			if (set.PopManager.TotalPopulation < 30)
			{
				return 0;	// no
			}
			// Example: a capital of population 40 with wall level 2 scores (40 + 20) * (1 + 2 *
			// 0.5) = 120.
			float value = set.PopManager.TotalPopulation;
			// capitals are a better choice
			if (this.player.Capital == set)
			{
				value += 20;
			}
			// more valuable with a wall
			if (set.WallLevel > 0)
			{
				value *= (1 + set.WallLevel * 0.5f);
			}
			return value;
		}

		private void PickNewMinorRecruitmentCenter()
		{
			List<Settlement> allCities = new List<Settlement>(Settlement.OfPlayer(this.player));
			allCities.RemoveAll(delegate(Settlement x) { return majorRecruitmentCenters.Contains(x.UniqueID); });
			// Both lists are excluded so a settlement already serving as a center is never added
			// again.
			allCities.RemoveAll(delegate(Settlement x) { return minorRecruitmentCenters.Contains(x.UniqueID); });
			Settlement set = Neutronium.AIUtils.FindBestMax<Settlement>(allCities, delegate(Settlement x) { return this.GetValueAsMinorProductionCenter(x); });
			if (set != null)
			{
				this.minorRecruitmentCenters.Add(set.UniqueID);
			}
		}

		private void RemoveMinorRecruitmentCenter()
		{
			List<Settlement> allCities = new List<Settlement>();
			foreach (int cityID in this.minorRecruitmentCenters)
			{
				allCities.Add(Settlement.FindFromID(cityID, false));
			}
			Settlement set = Neutronium.AIUtils.FindBestMin<Settlement>(allCities, delegate(Settlement x) { return this.GetValueAsMinorProductionCenter(x); });
			if (set != null)
			{
				this.minorRecruitmentCenters.Remove(set.UniqueID);
			}
		}

		/// <summary>
		/// Same scoring as for major centers, but with a threshold of 20 and no capital bonus;
		/// population 25 with wall level 1 scores 25 * 1.5 = 37.5.
		/// </summary>
		private float GetValueAsMinorProductionCenter(Settlement @set)
		{
			if (set.TurmoilTurnsLeft > 0)
			{
				return 0;	// no
			}
			if (set.PopManager.TotalPopulation < 20)
			{
				return 0;	// no
			}
			float value = set.PopManager.TotalPopulation;
			// more valuable with a wall
			if (set.WallLevel > 0)
			{
				value *= (1 + set.WallLevel * 0.5f);
			}
			return value;
		}

		private void RemoveLostSettlements()
		{
			this.RemoveLostSettlements(this.majorRecruitmentCenters);
			this.RemoveLostSettlements(this.minorRecruitmentCenters);
		}

		private void RemoveLostSettlements(List<int> settlements)
		{
			int i = 0;
			// The index advances only when nothing is removed, because RemoveAt shifts the next ID
			// into slot i.
			while (i < settlements.Count)
			{
				Settlement city = Settlement.FindFromID(settlements[i], true);
				if (city == null || city.Owner != this.player)
				{
					settlements.RemoveAt(i);
				}
				else
				{
					i++;
				}
			}
		}
	}
}
