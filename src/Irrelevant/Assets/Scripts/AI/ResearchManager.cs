using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// Picks one research per technology branch for an AI player whenever that branch has nothing
	/// queued.
	/// </summary>
	public class ResearchManager
	{
		private AIPlayer aiPlayer;

		public ResearchManager(AIPlayer ap)
		{
			aiPlayer = ap;
		}

		public void DoTurn()
		{
			Player player = aiPlayer.Player;
			// start new research if needed
			for (Technology.Branch area = Technology.Branch.First; (int)area < 4; area++)
			{
				// Only an empty queue triggers a pick, so a branch that is already researching is
				// never replaced.
				if (player.TechManager.Research[(int)area].Count == 0)
				{
					StartNewResearchForArea(area);
				}
			}
		}

		public void SetResearchForPlayerEndTurn()
		{
			Player player = aiPlayer.Player;
			// start new research if needed
			for (Technology.Branch area = Technology.Branch.First; (int)area < 4; area++)
			{
				if (player.TechManager.Research[(int)area].Count == 0)
				{
					StartNewResearchForArea(area);
				}
			}
		}

		/// <summary>
		/// Reattaches the owning AI player after loading, because the reference is not restored by
		/// deserialization.
		/// </summary>
		internal void OnDeserialized(AIPlayer ap)
		{
			aiPlayer = ap;
		}

		private void StartNewResearchForArea(Technology.Branch branch)
		{
			Player player = aiPlayer.Player;
			// Building modifiers are fetched once and reused for every candidate's turn estimate.
			float[] buildingRates = TechHelper.GetTotalRateModifiersFromBuildings(player);
			List<Technology> techs = player.TechManager.GetTechsThatCanBeResearched(branch);
			// An empty list means nothing is open in this branch, and it stays idle until a later
			// call finds an option.
			if (techs.Count == 0)
			{
				return;
			}
			List<Technology> attractiveTechs = aiPlayer.GlobalDirector.Strategy.TargetTechs;
			Technology bestTech = null;
			float bestValue = float.MinValue;
			foreach (Technology at in techs)
			{
				// calculate number of turns needed to research, factoring in buildings
				int turnsNeeded = player.TechManager.GetBaseTurnsNeeded(at, buildingRates);
				// Clamped to at least one turn so the value-per-turn division never divides by
				// zero and never inflates instantly finished techs.
				if (turnsNeeded < 1)
				{
					turnsNeeded = 1;
				}
				// calculate the "value" of the tech
				float techValue = ValueTech(at);
				// value per turn
				float valuePerTurn = techValue / turnsNeeded;
				// add (or remove) bonuses
				if (attractiveTechs.Contains(at))
				{
					// A strategy target gets 4x, and a direct prerequisite of one gets 3x, so
					// targets still win at equal speed.
					valuePerTurn *= 4;
				}
				else if (attractiveTechs.Exists(delegate(Technology x) { return x.PrerequisiteTech.Contains(at); }))
				{
					valuePerTurn *= 3;
				}
				// check if best so far
				if (valuePerTurn > bestValue)
				{
					bestValue = valuePerTurn;
					bestTech = at;
				}
			}
			if (bestTech != null)
			{
				Orders.BeginTechResearch(player, bestTech);
				MyDebug.Info("AI", player.Faction.FullName + " begins research " + bestTech.ScreenName);
			}
		}

		/// <summary>
		/// Calculates the strategic value of doing a tech (caring nothing for how long it will take)
		/// </summary>
		/// <param name="at"></param>
		private float ValueTech(Technology at)
		{
			// Every tech currently scores the same, so choices depend only on research time and
			// the strategy bonuses.
			return 1;
		}
	}
}
