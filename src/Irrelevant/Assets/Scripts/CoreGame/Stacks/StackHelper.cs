/*
 * Static helpers that read and change unit stacks on the hex map. They total unit fill ratios and
 * efficiency, test who occupies a hex, create stacks and units, swap unit types around movement,
 * and run per-turn passes over every stack. Those passes merge and dissolve weak units, turn
 * splits into stacks, pillage enemy countryside and recover men on home land. They walk
 * UnitStack.Stacks and use ControlMap and Settlement.Map to find who controls a hex. Methods that
 * change units then call ArrangeUnits and UpdateAvatar, so the stack's layout and map avatar match
 * its new contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Markers;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Stacks
{
	internal static class StackHelper
	{
		/// <summary>
		/// Adds each unit's live-to-full ratio without dividing by the unit count, so the result
		/// grows with stack size: units at 10/20 and 20/20 give 0.5 + 1.0 = 1.5. An empty stack
		/// gives 0.
		/// </summary>
		public static float GetProportionFull(UnitStack st)
		{
			float sum = 0f;
			foreach (GameUnit gameUnit in st.Units)
			{
				float fillRatio = (float)gameUnit.NumLiveElements / (float)gameUnit.NumElementsFullStrength;
				sum += fillRatio;
			}
			return sum;
		}

		/// <summary>
		/// Mean of the same per-unit fill ratios; the empty check avoids dividing by zero. Units at
		/// 10/20 and 20/20 give 1.5 / 2 = 0.75.
		/// </summary>
		public static float GetAverageUnitStrength(UnitStack st)
		{
			if (st.NumUnits == 0)
			{
				return 0f;
			}
			float sum = 0f;
			foreach (GameUnit gameUnit in st.Units)
			{
				float fillRatio = (float)gameUnit.NumLiveElements / (float)gameUnit.NumElementsFullStrength;
				sum += fillRatio;
			}
			return sum / (float)st.NumUnits;
		}

		public static float GetBattleStrength(GameUnit gu)
		{
			float battleStrength = (float)gu.NumLiveElements / (float)gu.NumElementsFullStrength;
			return battleStrength;
		}

		/// <summary>
		/// Delegates to the AI's combat valuation, so this figure matches how the AI scores stacks.
		/// </summary>
		public static int GetMilitaryStrength(UnitStack st)
		{
			return AIValuer.GetCombatValue(st);
		}

		/// <summary>
		/// Average CurrentEfficiency over the units. An empty stack counts as fully ready (1),
		/// unlike the strength averages above, which return 0.
		/// </summary>
		public static float GetReadiness(UnitStack st)
		{
			if (st.NumUnits == 0)
			{
				return 1f;
			}
			float efficiencySum = 0f;
			foreach (GameUnit gameUnit in st.Units)
			{
				efficiencySum += gameUnit.CurrentEfficiency;
			}
			return efficiencySum / (float)st.NumUnits;
		}

		/// <summary>
		/// Only the first stack on the hex is checked, and no diplomatic state is consulted: any
		/// player other than p counts. A hex with no stack returns false.
		/// </summary>
		public static bool ContainsNonAlliedArmy(SPos hex, Player p)
		{
			if (!UnitStack.Map[hex])
			{
				return false;
			}
			UnitStack first = UnitStack.Map.GetFirst(hex);
			return first.Player != p;
		}

		/// <summary>
		/// Same test as the non-allied check: any other player counts, whatever the diplomatic
		/// relation.
		/// </summary>
		public static bool ContainsEnemyArmy(SPos hex, Player p)
		{
			if (!UnitStack.Map[hex])
			{
				return false;
			}
			UnitStack first = UnitStack.Map.GetFirst(hex);
			return first.Player != p;
		}

		/// <summary>
		/// True only when the first stack on the hex belongs to p; a hex with no stack returns
		/// false.
		/// </summary>
		public static bool ContainsOwnArmy(SPos hex, Player p)
		{
			if (!UnitStack.Map[hex])
			{
				return false;
			}
			UnitStack first = UnitStack.Map.GetFirst(hex);
			return first.Player == p;
		}

		/// <summary>
		/// Units are copied to a separate list because removing them from st.Units while
		/// enumerating it would break the enumeration. The old stack is destroyed before the new
		/// one is built at the same hex and settlement. Both owning and controlling player switch
		/// to newPlayer. RebellionHelper then receives the old player, the new player and the hex.
		/// Finally the new owner gains exploration around the stack out to its vision radius.
		/// </summary>
		internal static UnitStack MakeStackChangeSides(UnitStack st, Player newPlayer)
		{
			List<GameUnit> units = new List<GameUnit>(st.Units);
			foreach (GameUnit gameUnit in units)
			{
				st.RemoveUnit(gameUnit, false, false);
			}
			st.Destroy();
			foreach (GameUnit unit in units)
			{
				unit.ControllingPlayer = (unit.OwningPlayer = newPlayer);
			}
			UnitStack result = StackHelper.CreateStack(units, newPlayer, st.LastMapPos, st.Settlement);
			RebellionHelper.MakeLeadersRebel(st.Player, newPlayer, st.LastMapPos);
			newPlayer.Knowledge.SetExploredRegion(result.LastMapPos, result.GetVisionRadius());
			return result;
		}

		/// <summary>
		/// Builds an avatar only on hexes the current player has explored, and only when the stack
		/// has none. With no current player, nothing happens.
		/// </summary>
		public static void CreateAvatarIfVisible(UnitStack st)
		{
			if (GameController.CurrentPlayer == null)
			{
				return;
			}
			if (GameController.CurrentPlayer.Knowledge.Explored(st.LastMapPos) && st.Avatar == null)
			{
				st.CreateAvatar();
			}
		}

		/// <summary>
		/// Adds up to numUnits new units of type ut to the stack already at pos, or to a fresh
		/// stack owned by p. The stack's naval flag comes from ut only when the stack is new. Units
		/// that CanAddUnit rejects are skipped, so fewer than numUnits may be added. The method
		/// returns pos unchanged.
		/// </summary>
		public static SPos CreateUnit(Player p, SPos pos, UnitType ut, int settlementID, int numUnits = 1)
		{
			bool isNewStack = false;
			UnitStack unitStack = UnitStack.GetStackAt(pos);
			if (unitStack == null)
			{
				unitStack = new UnitStack(p, pos, null, ut.IsNaval);
				isNewStack = true;
			}
			for (int i = 0; i < numUnits; i++)
			{
				if (unitStack.CanAddUnit(ut))
				{
					GameUnit unit = new GameUnit(p, ut, pos, settlementID);
					unitStack.AddUnit(unit);
				}
			}
			// Arranged once after all additions rather than after each unit.
			unitStack.ArrangeUnits();
			if (isNewStack)
			{
				StackHelper.CreateAvatarIfVisible(unitStack);
				// CreateAvatarIfVisible may not make an avatar. If the hex is unexplored for
				// the current player, Avatar stays null here.
				if (UIManager.CurrentScreen == UIManager.Screen.Settlement && unitStack.Avatar != null)
				{
					unitStack.Avatar.Show(false);
				}
			}
			// The stack panel is refreshed only when it is showing this stack.
			if (StackDisplay.CurrentStack == unitStack)
			{
				StackDisplay.Update();
			}
			return pos;
		}

		/// <summary>
		/// Swaps unit types just before a stack carries out its orders. Units dismount when the
		/// destination is a settlement within 2 hexes whose owner the stack's player can fight, or
		/// when the stack stays put in a garrison. In that case every unit that has a dismounted
		/// type takes it. Otherwise a moving stack switches units to their movement type. For
		/// example, a mounted unit ordered onto an enemy settlement 2 hexes away dismounts and does
		/// not take its movement type.
		/// </summary>
		public static void SubstituteUnitsBeforeUnitExecution(UnitStack st)
		{
			bool typeChanged = false;
			bool dismounting = false;
			if (st.DestinationSquare != st.LastMapPos)
			{
				if (st.DestinationSquare.Distance(st.LastMapPos) <= 2 && Settlement.Map[st.DestinationSquare])
				{
					Settlement settlement = Settlement.Map.Get(st.DestinationSquare);
					if (DipHelper.CanFight(st.Player, settlement.Owner))
					{
						dismounting = true;
					}
				}
			}
			else if (st.InGarrison)
			{
				dismounting = true;
			}
			if (dismounting)
			{
				foreach (GameUnit gameUnit in st.Units)
				{
					if (gameUnit.UnitType.DismountedUnitType != null)
					{
						gameUnit.ChangeUnitType(gameUnit.UnitType.DismountedUnitType);
						typeChanged = true;
					}
				}
			}
			// The !dismounting guard keeps a movement type from overriding a dismount chosen above
			// for the same move.
			if (st.DestinationSquare != st.LastMapPos)
			{
				foreach (GameUnit unit in st.Units)
				{
					if (unit.UnitType.MovementUnitType != null)
					{
						if (!dismounting)
						{
							unit.ChangeUnitType(unit.UnitType.MovementUnitType);
							typeChanged = true;
						}
					}
				}
			}
			// The stack is re-arranged and its avatar refreshed only when some unit actually
			// changed type.
			if (typeChanged)
			{
				st.ArrangeUnits();
				st.UpdateAvatar();
			}
		}

		/// <summary>
		/// Restores every unit whose type differs from OriginalUnitType, undoing the dismounted or
		/// movement types set before execution. Once any unit has changed, the stack is re-arranged
		/// and its avatar refreshed.
		/// </summary>
		public static void RevertToOriginalUnitTypes(UnitStack st)
		{
			bool typeChanged = false;
			foreach (GameUnit gameUnit in st.Units)
			{
				if (gameUnit.UnitType != gameUnit.OriginalUnitType)
				{
					gameUnit.ChangeUnitType(gameUnit.OriginalUnitType);
					typeChanged = true;
				}
				if (typeChanged)
				{
					st.ArrangeUnits();
					st.UpdateAvatar();
				}
			}
		}

		/// <summary>
		/// The current hex comes first, then one entry per hex moved this turn in path order. With
		/// n moves the list holds n + 1 entries; 3 moves give the start hex plus GetHexThisTurn(0),
		/// (1) and (2).
		/// </summary>
		internal static List<SPos> GetHexesStackWillOccupyThisTurn(UnitStack st)
		{
			List<SPos> hexes = new List<SPos>();
			hexes.Add(st.LastMapPos);
			int hexesToMove = st.NumHexesToMoveThisTurn();
			if (hexesToMove != 0)
			{
				for (int i = 1; i <= hexesToMove; i++)
				{
					hexes.Add(st.GetHexThisTurn(i - 1));
				}
			}
			return hexes;
		}

		/// <summary>
		/// Splits keep their own movement caps, so each split is reset along with its parent stack.
		/// </summary>
		internal static void ResetAllMovementCaps(Player player)
		{
			foreach (UnitStack unitStack in UnitStack.OfPlayer(player))
			{
				unitStack.ResetMoveCaps();
				foreach (StackSplit stackSplit in unitStack.Splits)
				{
					stackSplit.ResetMoveCaps();
				}
			}
		}

		/// <summary>
		/// Each stack is merged before it is dissolved, so a weak unit that can be absorbed is
		/// merged and not dissolved. Empty stacks are collected and destroyed after the loop, so
		/// UnitStack.Stacks does not change while it is enumerated. Garrison stacks are kept even
		/// when empty. Human owners get a message for each stack that dissolves.
		/// </summary>
		public static void UpdateMergeAndDisbandUnitsForAll()
		{
			List<UnitStack> emptyStacks = new List<UnitStack>();
			foreach (UnitStack unitStack in UnitStack.Stacks)
			{
				bool changed = false;
				changed |= StackHelper.AttemptToMergeUnits(unitStack);
				changed |= StackHelper.CheckForDisolvingUnits(unitStack);
				if (!unitStack.InGarrison && unitStack.NumUnits == 0)
				{
					emptyStacks.Add(unitStack);
				}
				// Stacks left empty are not arranged, since they are destroyed below.
				if (changed && unitStack.NumUnits > 0)
				{
					unitStack.ArrangeUnits();
					unitStack.UpdateAvatar();
				}
			}
			foreach (UnitStack emptyStack in emptyStacks)
			{
				if (emptyStack.Player.IsHuman)
				{
					StackMessage message = new StackMessage(emptyStack, "EV Stack Disolves", "EV Stack Disolves Desc");
					emptyStack.Player.AddMessage(message);
				}
				MyDebug.Info("Units", "Stack disolves " + emptyStack.ToString() + " at " + emptyStack.LastMapPos.ToString());
				emptyStack.Destroy();
			}
		}

		/// <summary>
		/// A leaderless unit dissolves when fewer than half its elements are alive and
		/// CurrentEfficiency times live elements is under 10% of full strength. For 20 elements
		/// with 6 alive at efficiency 0.3: 6 &lt; 10 and 1.8 &lt; 2.0, so it dissolves. Removal
		/// waits until after the loop because st.Units is being enumerated.
		/// </summary>
		private static bool CheckForDisolvingUnits(UnitStack st)
		{
			bool anyDissolving = false;
			List<GameUnit> dissolving = null;
			foreach (GameUnit gameUnit in st.Units)
			{
				if (!gameUnit.HasLeader)
				{
					// Integer division: with 21 full-strength elements the threshold is 10.
					if (gameUnit.NumLiveElements < gameUnit.NumElementsFullStrength / 2)
					{
						int numDissolving = (dissolving == null) ? 0 : dissolving.Count;
						// When every other unit is already marked, this one is the last. It is
						// spared if the stack stands on a settlement owned by another player, so
						// the stack is not emptied there.
						if (numDissolving == st.NumUnits - 1)
						{
							Settlement settlement = Settlement.Map.Get(st.LastMapPos);
							if (settlement != null && settlement.Owner != st.Player)
							{
								continue;
							}
						}
						float effectiveStrength = gameUnit.CurrentEfficiency * (float)gameUnit.NumLiveElements;
						if (effectiveStrength < (float)gameUnit.NumElementsFullStrength * 0.1f)
						{
							if (dissolving == null)
							{
								dissolving = new List<GameUnit>();
							}
							dissolving.Add(gameUnit);
							anyDissolving = true;
						}
					}
				}
			}
			if (dissolving != null)
			{
				foreach (GameUnit dissolvingUnit in dissolving)
				{
					MyDebug.Info("Units", "Unit disolves " + dissolvingUnit.ToString() + " at " + st.LastMapPos.ToString());
					st.RemoveUnit(dissolvingUnit, false, false);
				}
			}
			return anyDissolving;
		}

		/// <summary>
		/// Only leaderless units below half strength are absorbed, weakest first. Each goes into
		/// the first unit, in stack order, that has at least as many live elements and that
		/// CanMerge accepts. With A at 4/20 and B at 6/20 of the same type, A is tried first and
		/// merges into B if every element's combined count fits the type's maximum.
		/// </summary>
		private static bool AttemptToMergeUnits(UnitStack st)
		{
			// Returns early when no unit is below half strength; doubling the live count avoids
			// integer halving.
			if (!st.Exists((GameUnit x) => x.NumLiveElements * 2 < x.NumElementsFullStrength))
			{
				return false;
			}
			List<GameUnit> weakestFirst = new List<GameUnit>(st.Units);
			// Ascending by NumLiveElements; equal counts compare as equal.
			weakestFirst.Sort((GameUnit x, GameUnit y) => (x.NumLiveElements >= y.NumLiveElements) ? ((x.NumLiveElements != y.NumLiveElements) ? 1 : 0) : -1);
			// Absorbed units leave it so they cannot take
			// in others later.
			List<GameUnit> mergeTargets = new List<GameUnit>(st.Units);
			bool merged = false;
			foreach (GameUnit gameUnit in weakestFirst)
			{
				if (gameUnit.NumLiveElements * 2 < gameUnit.NumElementsFullStrength)
				{
					if (!gameUnit.HasLeader)
					{
						GameUnit target = null;
						foreach (GameUnit candidate in mergeTargets)
						{
							if (candidate != gameUnit)
							{
								// A target must have at least as many live elements as the unit it
								// absorbs.
								if (candidate.NumLiveElements < gameUnit.NumLiveElements)
								{
									continue;
								}
								if (!StackHelper.CanMerge(gameUnit, candidate))
								{
									continue;
								}
								target = candidate;
								break;
							}
						}
						if (target != null)
						{
							MyDebug.Info("Units", string.Concat(new object[]
							{
								"Unit merges ",
								gameUnit.ToString(),
								" into ",
								target.ToString(),
								" at ",
								st.LastMapPos
							}));
							target.Merge(gameUnit);
							mergeTargets.Remove(gameUnit);
							// This removes gameUnit from st.Units only. The loop walks the
							// weakestFirst copy, so its enumeration is undisturbed.
							st.RemoveUnit(gameUnit, false, false);
							merged = true;
						}
					}
				}
			}
			return merged;
		}

		/// <summary>
		/// Only units of the same type merge, and only if each element's summed live count stays
		/// within the type's maximum. 3 + 5 against a maximum of 8 fits; 3 + 6 does not.
		/// </summary>
		private static bool CanMerge(GameUnit gu, GameUnit mc)
		{
			if (gu.UnitType != mc.UnitType)
			{
				return false;
			}
			UnitType unitType = gu.UnitType;
			for (int i = 0; i < unitType.Elements.Count; i++)
			{
				if (gu.LiveElementCounts[i] + mc.LiveElementCounts[i] > unitType.Elements[i].Number)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// With benefits, a unit whose type can found settlements, standing on land controlled by
		/// its owner, adds its PopulationCost to the controlling settlement. If that settlement's
		/// owner has Pastoralism, it also gains flocks. Any other unit may instead return its
		/// recruitment pool point to its home settlement. Without benefits the unit is simply
		/// removed.
		/// </summary>
		public static void DisbandUnit(GameUnit gu, bool withBenefits)
		{
			if (withBenefits)
			{
				SPos lastMapPos = gu.Stack.LastMapPos;
				if (StackHelper.DisbandedUnitCanAddPopulation(gu))
				{
					int populationCost = gu.UnitType.PopulationCost;
					Settlement settlement = ControlMap.ControllingSettlement(lastMapPos);
					settlement.PopManager.AddPopulation(populationCost);
					if (settlement.Owner.Capabilities.Has(CapabilityType.Pastoralism))
					{
						// Population cost divided by labour per grazed hex, rounded down: 10
						// population at 4 labour gives 2 flocks.
						int flocks = Mathf.FloorToInt((float)populationCost / SettlementRules.LaborNeededPerGrazedHex);
						settlement.PopManager.AddFlocks(flocks);
					}
					// Food and population unrest are recalculated because the population just
					// grew.
					settlement.Unrest.UpdateForFood();
					settlement.Unrest.UpdateForPopulation();
				}
				else
				{
					int turnUntilMayBeRecruitedAgain = StackHelper.GetTurnUntilMayBeRecruitedAgain(gu);
					if (turnUntilMayBeRecruitedAgain != -1)
					{
						Settlement settlement2 = Settlement.FindFromID(gu.HomeSettlementID, false);
						if (settlement2 != null && settlement2.Owner == gu.OwningPlayer)
						{
							// A delay of 0 means the unit was recruited this turn, so its
							// recruitment is cancelled outright rather than scheduling a returning
							// point.
							if (turnUntilMayBeRecruitedAgain == 0)
							{
								SettlementHelper.CancelRecruitment(settlement2, gu.UnitType);
							}
							else
							{
								settlement2.PopManager.ReturnDisbandedPoolPoint(gu.UnitType.RecruitmentPool.Index, gu.TurnRecruited, turnUntilMayBeRecruitedAgain);
							}
						}
					}
				}
			}
			// Removal comes last because the code above reads gu.Stack's position.
			gu.Stack.RemoveUnit(gu, false, false);
		}

		/// <summary>
		/// Empty splits are cancelled first. i steps back after each CancelSplit so the split that
		/// shifts into slot i is not skipped. An emptied stack has its move cancelled; unless it is
		/// a garrison it is deselected and destroyed, and the method returns true. If only split
		/// units remain, both path markers are cleared and the first split becomes the main stack.
		/// </summary>
		public static bool AdjustStackAfterUnitsRemoved(UnitStack st)
		{
			for (int i = 0; i < st.Splits.Count; i++)
			{
				if (st.Splits[i].Units.Count == 0)
				{
					MarkerManager.ClearPath(st.Splits[i].UniqueID);
					st.CancelSplit(i);
					i--;
				}
			}
			if (st.NumUnits == 0)
			{
				st.CancelMove();
				if (!st.InGarrison)
				{
					StackUIManager.StackWillBeRemoved(st);
					StackUIManager.DeselectStack();
					st.Destroy();
					return true;
				}
			}
			else if (st.NonSplittingUnits.Count == 0)
			{
				MarkerManager.ClearPath(st.UniqueID);
				MarkerManager.ClearPath(st.Splits[0].UniqueID);
				st.MakeFirstSplitMainStack();
			}
			return false;
		}

		/// <summary>
		/// Returns 0 for a unit recruited this turn and -1 when its pool point cannot return;
		/// otherwise, the turns the point needs to travel home. A point returns only if the pool
		/// allows it and the unit stands on land controlled by its owner or an ally. Its home
		/// settlement must still belong to the owner and must have a pool point recorded for the
		/// recruitment turn.
		/// </summary>
		public static int GetTurnUntilMayBeRecruitedAgain(GameUnit gu)
		{
			if (gu.TurnRecruited == GameController.CurrentTurn)
			{
				return 0;
			}
			SettlementRules.RecruitmentPool recruitmentPool = gu.UnitType.RecruitmentPool;
			if (!recruitmentPool.DisbandedUnitsReturn)
			{
				return -1;
			}
			int ownerIndex = ControlMap.OwnerIndex(gu.Stack.LastMapPos);
			if (ownerIndex == -1)
			{
				return -1;
			}
			if (ownerIndex != gu.OwningPlayer.Index)
			{
				Player player = Player.Players[ownerIndex];
				if (!DipHelper.IsAlly(gu.OwningPlayer, player))
				{
					return -1;
				}
			}
			Settlement settlement = Settlement.FindFromID(gu.HomeSettlementID, false);
			if (settlement == null || settlement.Owner != gu.OwningPlayer)
			{
				return -1;
			}
			if (!settlement.PopManager.HasPoolPointRecruitedInTurn(recruitmentPool.Index, gu.TurnRecruited))
			{
				return -1;
			}
			// Distance divided by the per-turn return distance, rounded up, with a floor of 2 for
			// nearby units. At 3 hexes per turn, 5 hexes gives 2 and 10 hexes gives 4.
			int distance = gu.Stack.LastMapPos.Distance(settlement.Square);
			if (distance < 2 * MovementRules.DisbandedUnitsReturnDistPerTurn)
			{
				return 2;
			}
			return Utils.DivideRoundingUp(distance, MovementRules.DisbandedUnitsReturnDistPerTurn);
		}

		/// <summary>
		/// True only for a unit whose type can found settlements, recruited before this turn, on
		/// land controlled by a settlement its owner holds.
		/// </summary>
		public static bool DisbandedUnitCanAddPopulation(GameUnit gu)
		{
			if (!gu.UnitType.Has(CapabilityType.FoundSettlement))
			{
				return false;
			}
			if (gu.TurnRecruited == GameController.CurrentTurn)
			{
				return false;
			}
			SPos lastMapPos = gu.Stack.LastMapPos;
			Settlement settlement = ControlMap.ControllingSettlement(lastMapPos);
			return settlement != null && settlement.Owner == gu.OwningPlayer;
		}

		/// <summary>
		/// Stacks with splits or leaving a garrison are collected first and handled in a second
		/// pass, outside the enumeration of UnitStack.Stacks.
		/// </summary>
		internal static void CreateStacksFromSplits()
		{
			List<UnitStack> leavingStacks = new List<UnitStack>();
			foreach (UnitStack unitStack in UnitStack.Stacks)
			{
				if (unitStack.Splits.Count > 0 || unitStack.IsLeavingGarrison())
				{
					leavingStacks.Add(unitStack);
				}
			}
			foreach (UnitStack leavingStack in leavingStacks)
			{
				if (leavingStack.Splits.Count > 0)
				{
					leavingStack.MakeStacksFromSplits();
				}
				if (leavingStack.IsLeavingGarrison())
				{
					leavingStack.MakeStackToLeaveGarrison();
				}
			}
			// Once the new stacks exist, each stack that has a path and stands on a settlement hex
			// tries to advance out of it.
			foreach (UnitStack stack in UnitStack.Stacks)
			{
				if (stack.HexPath != null)
				{
					if (Settlement.Map[stack.LastMapPos])
					{
						stack.AttemptToAdvanceStackLeavingSettlement();
					}
				}
			}
		}

		/// <summary>
		/// Clears last turn's looting flags on every settlement. Then each non-garrison stack with
		/// a combat unit pillages when it stands on land controlled by another player whose
		/// countryside it may loot. Loot is tallied for the looting player and looted hexes for the
		/// victim settlement's owner. Each local human player then gets at most one message for
		/// hexes lost and one for loot gained.
		/// </summary>
		public static void DoAllPillaging()
		{
			foreach (Settlement settlement in Settlement.Settlements)
			{
				settlement.HadFarmsLootedLastTurn = false;
			}
			// Both tallies are sized by player count and indexed by Player.Index.
			int[] lootGained = new int[Player.Players.Count];
			int[] hexesLooted = new int[Player.Players.Count];
			foreach (UnitStack unitStack in UnitStack.Stacks)
			{
				if (!unitStack.InGarrison)
				{
					if (unitStack.Units.Exists((GameUnit x) => !x.UnitType.NonCombat))
					{
						int ownerIndex = ControlMap.OwnerIndex(unitStack.LastMapPos);
						if (ownerIndex != -1)
						{
							if (ownerIndex != unitStack.Player.Index)
							{
								if (DipHelper.CanLootCountryside(unitStack.Player, Player.Players[ownerIndex]))
								{
									StackHelper.DoPillaging(unitStack, lootGained, hexesLooted);
								}
							}
						}
					}
				}
			}
			foreach (Player player in Player.Players)
			{
				if (player.IsLocalHuman)
				{
					if (hexesLooted[player.Index] > 0)
					{
						string desc = TextManager.TranslateFormatted("EV Hexes Pillaged Msg", hexesLooted[player.Index]);
						string title = TextManager.Translate("EV Hexes Pillaged Title");
						PlayerEventMessage message = new PlayerEventMessage(title, title, desc, "OE_Event_PillagedFarm_01", false);
						player.AddMessage(message);
					}
					if (lootGained[player.Index] > 0)
					{
						string lootDesc = TextManager.TranslateFormatted("EV Loot Gained Msg", lootGained[player.Index]);
						string lootTitle = TextManager.Translate("EV Loot Gained Title");
						PlayerEventMessage message = new PlayerEventMessage(lootTitle, lootTitle, lootDesc, "OE_Event_PillagedFarm_01", true);
						player.AddMessage(message);
					}
				}
			}
		}

		/// <summary>
		/// Cavalry scores 2 pillage points; other combat units score 1, except naval and artillery,
		/// which score none. Every 2 points allow one hex. A single point still allows one hex, but
		/// only the stack's own; a stack with a path also keeps to its own hex. One cavalry and
		/// three infantry give 5 points, so 2 hexes, taken from the stack's hex and then its
		/// neighbours.
		/// </summary>
		private static void DoPillaging(UnitStack st, int[] lootGained, int[] hexesLooted)
		{
			bool ownHexOnly = st.HexPath != null;
			int pillagePoints = 0;
			foreach (GameUnit gameUnit in st.Units)
			{
				if (!gameUnit.UnitType.NonCombat)
				{
					if (gameUnit.UnitType.Category == UnitType.UnitCategory.Cavalry)
					{
						pillagePoints += 2;
					}
					else if (gameUnit.UnitType.Category != UnitType.UnitCategory.Naval && gameUnit.UnitType.Category != UnitType.UnitCategory.Artillery)
					{
						pillagePoints++;
					}
				}
			}
			int hexesAllowed = pillagePoints / 2;
			if (hexesAllowed == 0 && pillagePoints > 0)
			{
				hexesAllowed = 1;
				ownHexOnly = true;
			}
			if (hexesAllowed == 0)
			{
				return;
			}
			List<SPos> hexes = new List<SPos>();
			hexes.Add(st.LastMapPos);
			if (!ownHexOnly)
			{
				hexes.AddRange(st.LastMapPos.GetNeighbourList(SMap.CurWidth, SMap.CurHeight));
			}
			foreach (SPos spos in hexes)
			{
				// Skips hexes where another stack is listed first, settlement hexes, and terrain
				// with no pillaged form.
				if (!(UnitStack.Map[spos] && UnitStack.Map.GetFirst(spos) != st))
				{
					if (!(Settlement.Map[spos]))
					{
						TerrainType terrain = SMap.Current.GetTerrain(spos);
						if (!string.IsNullOrEmpty(terrain.PillagedTypeName))
						{
							Settlement settlement = ControlMap.ControllingSettlement(spos);
							// Each hex is checked against its own controlling settlement, which
							// may differ from the one controlling the stack's hex.
							if (settlement != null && DipHelper.CanLootCountryside(st.Player, settlement.Owner))
							{
								StackHelper.PillageHex(spos);
								st.Player.AddMoney(IncomeSummary.Source.Loot, SettlementRules.PillageFarmLootAmount);
								lootGained[st.Player.Index] += SettlementRules.PillageFarmLootAmount;
								settlement.HadFarmsLootedLastTurn = true;
								settlement.HasHadFarmsLooted = true;
								hexesLooted[settlement.Owner.Index]++;
								hexesAllowed--;
								if (hexesAllowed == 0)
								{
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Replaces the hex's terrain with its pillaged variant for the same climate until three
		/// turns from now. It then drops the hex's farm improvement and any queued farm build
		/// there, and recomputes food hexes. The caller has already found a controlling settlement.
		/// </summary>
		private static void PillageHex(SPos pillagedHex)
		{
			TerrainType terrain = SMap.Current.GetTerrain(pillagedHex);
			ClimateType climate = SMap.Current.GetClimate(pillagedHex);
			TerrainType terrainTypeFromID = TerrainType.GetTerrainTypeFromID(terrain.PillagedTypeName, climate.ID);
			GameWorldController.MakeTemporaryTerrainChange(pillagedHex, terrainTypeFromID, GameController.CurrentTurn + 3, true);
			Settlement settlement = ControlMap.ControllingSettlement(pillagedHex);
			settlement.FarmImprovements.Remove(pillagedHex);
			settlement.FarmImprovementQueue.Items.RemoveAll((BuildingQueue.QueueItem x) => x.Pos == pillagedHex);
			settlement.PopManager.UpdateFoodProductionHexes();
		}

		/// <summary>
		/// Counts individual men: an element with crew adds its crew size for each live element;
		/// otherwise each live element is one man. 4 live elements with a crew of 3, plus 10
		/// uncrewed ones, give 4 * 3 + 10 = 22.
		/// </summary>
		public static int GetTotalMen(UnitStack st)
		{
			int totalMen = 0;
			foreach (GameUnit gameUnit in st.Units)
			{
				UnitType unitType = gameUnit.UnitType;
				for (int i = 0; i < unitType.Elements.Count; i++)
				{
					UnitType.Element element = unitType.Elements[i];
					if (element.AllCrew.Length > 0)
					{
						totalMen += element.AllCrew.Length * gameUnit.LiveElementCounts[i];
					}
					else
					{
						totalMen += gameUnit.LiveElementCounts[i];
					}
				}
			}
			return totalMen;
		}

		/// <summary>
		/// The stack is naval if any unit type is naval. units is enumerated twice, so it must
		/// yield the same items each time.
		/// </summary>
		public static UnitStack CreateStack(IEnumerable<GameUnit> units, Player p, SPos pos, Settlement set = null)
		{
			bool isNaval = false;
			foreach (GameUnit gameUnit in units)
			{
				if (gameUnit.UnitType.IsNaval)
				{
					isNaval = true;
					break;
				}
			}
			UnitStack unitStack = new UnitStack(p, pos, set, isNaval);
			foreach (GameUnit unit in units)
			{
				unitStack.AddUnit(unit);
			}
			unitStack.ArrangeUnits();
			StackHelper.CreateAvatarIfVisible(unitStack);
			return unitStack;
		}

		public static UnitStack CreateStack(GameUnit unit, Player p, SPos pos, Settlement set = null)
		{
			UnitStack unitStack = new UnitStack(p, pos, set, unit.UnitType.IsNaval);
			unitStack.AddUnit(unit);
			unitStack.ArrangeUnits();
			StackHelper.CreateAvatarIfVisible(unitStack);
			return unitStack;
		}

		/// <summary>
		/// Damaged units regain elements when their stack stands on its own player's land and the
		/// controlling settlement is not in turmoil. A leaderless unit whose pool cannot replenish
		/// anywhere needs a free point in that settlement's pool. Noble, peasant and tribal pools
		/// also need unrest low enough to recruit that class. Units with a leader, or from a
		/// ReplenishAnywhere pool, skip these checks.
		/// </summary>
		public static void RecoverMenAllStacks()
		{
			foreach (UnitStack unitStack in UnitStack.Stacks)
			{
				if (unitStack.NumUnits != 0)
				{
					if (ControlMap.OwnerIndex(unitStack.LastMapPos) == unitStack.Player.Index)
					{
						int settlementID = ControlMap.SettlementID(unitStack.LastMapPos);
						Settlement settlement = Settlement.FindFromID(settlementID, false);
						if (settlement.TurmoilTurnsLeft <= 0)
						{
							if (unitStack.Units.Exists((GameUnit x) => x.NumLiveElements != x.NumElementsFullStrength))
							{
								int[] availableInRecruitmentPools = settlement.PopManager.GetAvailableInRecruitmentPools();
								bool recovered = false;
								foreach (GameUnit gameUnit in unitStack.Units)
								{
									if (gameUnit.NumLiveElements != gameUnit.NumElementsFullStrength)
									{
										SettlementRules.RecruitmentPool recruitmentPool = gameUnit.UnitType.RecruitmentPool;
										if (!gameUnit.HasLeader && !recruitmentPool.ReplenishAnywhere)
										{
											if (availableInRecruitmentPools[recruitmentPool.Index] == 0)
											{
												continue;
											}
											if (recruitmentPool.IsNoble && !settlement.Unrest.CanRecruitNobles())
											{
												continue;
											}
											if ((recruitmentPool.IsPeasant || recruitmentPool.IsTribal) && !settlement.Unrest.CanRecruitPeasants())
											{
												continue;
											}
										}
										float unitReplenishmentRate = GeneralRules.UnitReplenishmentRate;
										bool unitRecovered = StackHelper.RecoverElementsForUnit(gameUnit, unitReplenishmentRate);
										if (unitRecovered)
										{
											recovered = true;
										}
									}
								}
								if (recovered)
								{
									unitStack.ArrangeUnits();
									unitStack.UpdateAvatar();
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Each element type that is short gains recoveryChance times its full number, capped at
		/// what is missing. The whole part is added, and the fraction gives a random chance of one
		/// more. With 10 full, 6 alive and a chance of 0.25, 2.5 gives 2, plus 1 more half the
		/// time. A chance of 0 or less adds nothing, and the return value says whether anything was
		/// added.
		/// </summary>
		public static bool RecoverElementsForUnit(GameUnit gu, float recoveryChance)
		{
			int[] addedElements = null;
			if (recoveryChance > 0f)
			{
				for (int i = 0; i < gu.LiveElementCounts.Length; i++)
				{
					int number = gu.UnitType.Elements[i].Number;
					int missing = number - gu.LiveElementCounts[i];
					if (missing > 0)
					{
						float expectedGain = (float)number * recoveryChance;
						if (expectedGain > (float)missing)
						{
							expectedGain = (float)missing;
						}
						int gain = Mathf.FloorToInt(expectedGain);
						float fraction = expectedGain - (float)gain;
						if (GameController.GameRandom.NextFloat() < fraction)
						{
							gain++;
						}
						if (gain > 0)
						{
							if (addedElements == null)
							{
								addedElements = new int[gu.LiveElementCounts.Length];
							}
							addedElements[i] = gain;
						}
					}
				}
			}
			if (addedElements != null)
			{
				gu.AddElements(addedElements);
			}
			return addedElements != null;
		}

		/// <summary>
		/// Searches p's non-empty stacks for a unit with this ID. When considerEmbarked is set, it
		/// also searches units carried by ships in naval stacks. Returns the first match, or null.
		/// </summary>
		public static GameUnit FindUnitByID(Player p, int ID, bool considerEmbarked)
		{
			foreach (UnitStack unitStack in UnitStack.OfPlayer(p))
			{
				if (unitStack.NumUnits != 0)
				{
					GameUnit gameUnit = unitStack.Units.Find((GameUnit x) => x.UniqueID == ID);
					if (gameUnit != null)
					{
						return gameUnit;
					}
					if (considerEmbarked && unitStack.IsNaval)
					{
						foreach (GameUnit ship in unitStack.Units)
						{
							if (ship.NumEmbarkedUnits != 0)
							{
								GameUnit embarkedUnit = ship.EmbarkedUnits.Find((GameUnit x) => x.UniqueID == ID);
								if (embarkedUnit != null)
								{
									return embarkedUnit;
								}
							}
						}
					}
				}
			}
			return null;
		}
	}
}
