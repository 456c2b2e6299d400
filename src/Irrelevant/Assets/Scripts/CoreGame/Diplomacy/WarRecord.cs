/*
 * Keeps one player's running account of a war against one opponent: who fought, why, when it
 * began, and tallies of battles, wins and losses. The constructor stores both player indices and
 * takes the start turn from GameController.CurrentTurn. RecordBattleResults is called once per
 * battle: it bumps the battle counters from the report's outcome, then walks every unit in the
 * report and adds to the own or enemy totals, with values from AIValuer.GetLossValue.
 * SetPrimaryWar ties this record to another record and adds it to that record's AlliedWars.
 */
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using System;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	public class WarRecord
	{
		public enum Reason
		{
			Ultimatum,
			DefensiveAlliance,
			AttackOnIntruder,
			NeutralEncounter,
			Attack,
			VassalRebellion,
			NobleRebellion,
			StartCondition,
			VassalSupportsLord,
			TestAndDebug
		}

		public int PlayerIndex { get; private set; }
		public int OpponentIndex { get; private set; }

		public bool WasAttacker { get; private set; }

		public int StartTurn { get; private set; }
		public int TurnFinished { get; set; }
		public Reason WarReason { get; private set; }

		public int NumBattles { get; private set; }
		public int LastBattleTurn { get; private set; }
		public int EnemyUnitsDestroyed { get; private set; }
		public int EnemyValueDestroyed { get; private set; }
		public int EnemyMenKilled { get; private set; }
		public int EnemyPopulationDestroyed { get; set; }
		public List<int> ColoniesTakenIDs { get; private set; }
		public int NumEnemyColoniesDestroyed { get; private set; }
		public int EnemyValueEngaged { get; private set; }

		public int OwnUnitsDestroyed { get; private set; } 
		public int OwnValueDestroyed { get; private set; }
		public int OwnMenKilled { get; private set; }
		public int OwnPopulationDestroyed { get; set; }
		public List<int> OwnColoniesTakenIDs { get; private set; }
		public int OwnNumColoniesDestroyed { get; private set; }
		public int OwnValueEngaged { get; private set; }

		public int AttacksMade { get; private set; }
		/// <summary>
		/// Any battle not counted as an attack counts as a defense, so 5 battles with 2 attacks
		/// made gives 3 defenses.
		/// </summary>
		public int DefensesMade { get { return NumBattles - AttacksMade; } }
		public int AttacksWon { get; private set; }
		public int AttacksLost { get; private set; }
		public int DefensesWon { get; private set; }
		public int DefensesLost { get; private set; }

		public WarRecord PrimaryWar { get; private set; }
		public List<WarRecord> AlliedWars { get; set; }
		
		public WarRecord(Player p, Player op, bool attacker, Reason cause)
		{
			PlayerIndex = p.Index;
			OpponentIndex = op.Index;
			WasAttacker = attacker;
			WarReason = cause;

			StartTurn = GameController.CurrentTurn;

			ColoniesTakenIDs = new List<int>();
			OwnColoniesTakenIDs = new List<int>();
			AlliedWars = new List<WarRecord>();
		}

		/// <summary>
		/// The lists are not created here, so ColoniesTakenIDs, OwnColoniesTakenIDs and AlliedWars
		/// stay null on a record built this way.
		/// </summary>
		private WarRecord() { }

		/// <summary>
		/// Null clears the link and touches no list. The primary's list is not checked for
		/// duplicates, so calling this twice with the same primary adds this record twice, and
		/// switching primaries leaves it in the old one's list.
		/// </summary>
		public void SetPrimaryWar(WarRecord primary)
		{
			PrimaryWar = primary;
			if (primary != null)
				primary.AlliedWars.Add(this);
		}

		/// <summary>
		/// The wasAttacker argument is this player's role in this one battle and can differ from
		/// the WasAttacker property, which is the role in the war.
		/// </summary>
		public void RecordBattleResults(BattleReportData Results, bool wasAttacker)
		{
			NumBattles++;
			LastBattleTurn = GameController.CurrentTurn;

			if (wasAttacker)
				AttacksMade++;
			
			// A battle where neither side won still counts in NumBattles and AttacksMade but adds
			// to no win or loss counter.
			if (Results.AttackerWon || Results.DefenderWon)
			{
				if (Results.AttackerWon)
				{
					if (wasAttacker)
						AttacksWon++;
					else
						DefensesLost++;
				}
				else
				{
					if (!wasAttacker)
						DefensesWon++;
					else
						AttacksLost++;
				}
			}
			
			// Pass 0 reads the attacker stacks and pass 1 the defender stacks, so both sides are
			// seen whatever role this player had; units whose PlayerID matches neither index, such
			// as allies, are skipped.
			for (int list = 0; list < 2; list++)
			{
				var stacks = list == 0 ? Results.AttackerStacks : Results.DefenderStacks;
				foreach (var stack in stacks)
				{
					foreach (var unit in stack.Units)
					{
						if (stack.PlayerID == PlayerIndex)
						{
							// A unit counts as destroyed only at FinalStrength 0, and its loss
							// value then goes into both destroyed and engaged totals: a wiped-out
							// unit worth 10 adds 10 to OwnValueDestroyed and 10 to
							// OwnValueEngaged.
							if (unit.FinalStrength == 0)
							{
								OwnUnitsDestroyed++;
								OwnValueDestroyed += AIValuer.GetLossValue(unit.UnitType);
							}
							OwnMenKilled += unit.Losses;
							OwnValueEngaged += AIValuer.GetLossValue(unit.UnitType);
						}
						else if (stack.PlayerID == OpponentIndex)
						{
							EnemyValueEngaged += AIValuer.GetLossValue(unit.UnitType);
							
							if (unit.FinalStrength == 0)
							{
								EnemyUnitsDestroyed++;
								EnemyValueDestroyed += AIValuer.GetLossValue(unit.UnitType);
							}
							EnemyMenKilled += unit.Losses;
						}
					}
				}

			}

		}
	}
}
