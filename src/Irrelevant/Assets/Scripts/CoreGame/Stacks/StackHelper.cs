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
	/// <summary>
	/// Stateless helpers over stacks and units; the per-turn passes walk UnitStack.Stacks and must
	/// not add or destroy stacks while iterating it.
	/// </summary>
	internal static class StackHelper
	{
		/// <summary>
		/// Sums per-unit fill ratios without averaging, so three units at half strength give 1.5;
		/// compare with GetAverageUnitStrength.
		/// </summary>
		public static float GetProportionFull(UnitStack st)
		{
			float num = 0f;
			foreach (GameUnit gameUnit in st.Units)
			{
				float num2 = (float)gameUnit.NumLiveElements / (float)gameUnit.NumElementsFullStrength;
				num += num2;
			}
			return num;
		}

		public static float GetAverageUnitStrength(UnitStack st)
		{
			// Zero units returns 0 here, which also guards the division below.
			if (st.NumUnits == 0)
			{
				return 0f;
			}
			float num = 0f;
			foreach (GameUnit gameUnit in st.Units)
			{
				// A unit's ratio, e.g. 30 live of 60 full gives 0.5.
				float num2 = (float)gameUnit.NumLiveElements / (float)gameUnit.NumElementsFullStrength;
				num += num2;
			}
			return num / (float)st.NumUnits;
		}

		public static float GetBattleStrength(GameUnit gu)
		{
			float num = (float)gu.NumLiveElements / (float)gu.NumElementsFullStrength;
			return num;
		}

		public static int GetMilitaryStrength(UnitStack st)
		{
			return AIValuer.GetCombatValue(st);
		}

		public static float GetReadiness(UnitStack st)
		{
			// An empty stack counts as fully ready (1.0), unlike average strength, which gives 0.
			if (st.NumUnits == 0)
			{
				return 1f;
			}
			float num = 0f;
			foreach (GameUnit gameUnit in st.Units)
			{
				num += gameUnit.CurrentEfficiency;
			}
			return num / (float)st.NumUnits;
		}

		/// <summary>
		/// Only the first stack on the hex is checked, so this holds only if stacks sharing a hex
		/// belong to one player. As shown it tests the same thing as ContainsEnemyArmy.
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

		public static bool ContainsEnemyArmy(SPos hex, Player p)
		{
			if (!UnitStack.Map[hex])
			{
				return false;
			}
			UnitStack first = UnitStack.Map.GetFirst(hex);
			return first.Player != p;
		}

		public static bool ContainsOwnArmy(SPos hex, Player p)
		{
			if (!UnitStack.Map[hex])
			{
				return false;
			}
			UnitStack first = UnitStack.Map.GetFirst(hex);
			return first.Player == p;
		}

		internal static UnitStack MakeStackChangeSides(UnitStack st, Player newPlayer)
		{
			// Copies the units first, because removing them while enumerating st.Units would
			// change the collection being walked.
			List<GameUnit> list = new List<GameUnit>(st.Units);
			foreach (GameUnit gameUnit in list)
			{
				st.RemoveUnit(gameUnit, false, false);
			}
			// The old stack is destroyed before the new one is made, but its LastMapPos,
			// Settlement and Player are still read below.
			st.Destroy();
			foreach (GameUnit gameUnit2 in list)
			{
				gameUnit2.ControllingPlayer = (gameUnit2.OwningPlayer = newPlayer);
			}
			UnitStack result = StackHelper.CreateStack(list, newPlayer, st.LastMapPos, st.Settlement);
			// st.Player still names the old owner here, so the leaders are moved from the previous
			// side to newPlayer.
			RebellionHelper.MakeLeadersRebel(st.Player, newPlayer, st.LastMapPos);
			newPlayer.Knowledge.SetExploredRegion(result.LastMapPos, result.GetVisionRadius());
			return result;
		}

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

		public static SPos CreateUnit(Player p, SPos pos, UnitType ut, int settlementID, int numUnits = 1)
		{
			bool flag = false;
			UnitStack unitStack = UnitStack.GetStackAt(pos);
			if (unitStack == null)
			{
				unitStack = new UnitStack(p, pos, null, ut.IsNaval);
				flag = true;
			}
			// Units that CanAddUnit rejects are silently skipped, so fewer than numUnits may be
			// created. The returned position does not say how many were added.
			for (int i = 0; i < numUnits; i++)
			{
				if (unitStack.CanAddUnit(ut))
				{
					GameUnit unit = new GameUnit(p, ut, pos, settlementID);
					unitStack.AddUnit(unit);
				}
			}
			unitStack.ArrangeUnits();
			if (flag)
			{
				StackHelper.CreateAvatarIfVisible(unitStack);
				// CreateAvatarIfVisible may not make an avatar. If the hex is unexplored for
				// the current player, Avatar stays null here.
				if (UIManager.CurrentScreen == UIManager.Screen.Settlement && unitStack.Avatar != null)
				{
					unitStack.Avatar.Show(false);
				}
			}
			if (StackDisplay.CurrentStack == unitStack)
			{
				StackDisplay.Update();
			}
			return pos;
		}

		public static void SubstituteUnitsBeforeUnitExecution(UnitStack st)
		{
			bool flag = false;
			bool flag2 = false;
			// Dismounting applies when the destination is a fightable settlement at most two hexes
			// away, or when a stationary stack sits in a garrison.
			if (st.DestinationSquare != st.LastMapPos)
			{
				if (st.DestinationSquare.Distance(st.LastMapPos) <= 2 && Settlement.Map[st.DestinationSquare])
				{
					Settlement settlement = Settlement.Map.Get(st.DestinationSquare);
					if (DipHelper.CanFight(st.Player, settlement.Owner))
					{
						flag2 = true;
					}
				}
			}
			else if (st.InGarrison)
			{
				flag2 = true;
			}
			if (flag2)
			{
				foreach (GameUnit gameUnit in st.Units)
				{
					if (gameUnit.UnitType.DismountedUnitType != null)
					{
						gameUnit.ChangeUnitType(gameUnit.UnitType.DismountedUnitType);
						flag = true;
					}
				}
			}
			// Movement types are applied only to stacks that are moving and not dismounting, so
			// dismounting takes priority.
			if (st.DestinationSquare != st.LastMapPos)
			{
				foreach (GameUnit gameUnit2 in st.Units)
				{
					if (gameUnit2.UnitType.MovementUnitType != null)
					{
						if (!flag2)
						{
							gameUnit2.ChangeUnitType(gameUnit2.UnitType.MovementUnitType);
							flag = true;
						}
					}
				}
			}
			// Layout and avatar are refreshed only when some unit's type really changed.
			if (flag)
			{
				st.ArrangeUnits();
				st.UpdateAvatar();
			}
		}

		public static void RevertToOriginalUnitTypes(UnitStack st)
		{
			bool flag = false;
			foreach (GameUnit gameUnit in st.Units)
			{
				if (gameUnit.UnitType != gameUnit.OriginalUnitType)
				{
					gameUnit.ChangeUnitType(gameUnit.OriginalUnitType);
					flag = true;
				}
				// This check sits inside the loop, so once one unit reverts, every later iteration
				// arranges the stack again.
				if (flag)
				{
					st.ArrangeUnits();
					st.UpdateAvatar();
				}
			}
		}

		internal static List<SPos> GetHexesStackWillOccupyThisTurn(UnitStack st)
		{
			// Index 0 is the current hex, and the path hexes for this turn follow it, so the count
			// is the number of moves plus 1.
			List<SPos> list = new List<SPos>();
			list.Add(st.LastMapPos);
			int num = st.NumHexesToMoveThisTurn();
			if (num != 0)
			{
				for (int i = 1; i <= num; i++)
				{
					list.Add(st.GetHexThisTurn(i - 1));
				}
			}
			return list;
		}

		internal static void ResetAllMovementCaps(Player player)
		{
			foreach (UnitStack unitStack in UnitStack.OfPlayer(player))
			{
				unitStack.ResetMoveCaps();
				// Pending splits keep their own movement caps and are reset along with their
				// parent stack.
				foreach (StackSplit stackSplit in unitStack.Splits)
				{
					stackSplit.ResetMoveCaps();
				}
			}
		}

		public static void UpdateMergeAndDisbandUnitsForAll()
		{
			// Empty stacks are collected and destroyed after the loop, because Destroy would
			// change UnitStack.Stacks during enumeration.
			List<UnitStack> list = new List<UnitStack>();
			foreach (UnitStack unitStack in UnitStack.Stacks)
			{
				bool flag = false;
				flag |= StackHelper.AttemptToMergeUnits(unitStack);
				flag |= StackHelper.CheckForDisolvingUnits(unitStack);
				// Empty garrison stacks are kept, since a settlement's garrison stack is not
				// removed when it has no units.
				if (!unitStack.InGarrison && unitStack.NumUnits == 0)
				{
					list.Add(unitStack);
				}
				if (flag && unitStack.NumUnits > 0)
				{
					unitStack.ArrangeUnits();
					unitStack.UpdateAvatar();
				}
			}
			foreach (UnitStack unitStack2 in list)
			{
				if (unitStack2.Player.IsHuman)
				{
					StackMessage message = new StackMessage(unitStack2, "EV Stack Disolves", "EV Stack Disolves Desc");
					unitStack2.Player.AddMessage(message);
				}
				MyDebug.Info("Units", "Stack disolves " + unitStack2.ToString() + " at " + unitStack2.LastMapPos.ToString());
				unitStack2.Destroy();
			}
		}

		private static bool CheckForDisolvingUnits(UnitStack st)
		{
			bool flag = false;
			List<GameUnit> list = null;
			// Candidates must be below half strength, have no leader, and have effective strength
			// (efficiency times live men) under 10% of full. For example, with 100 full, 40 live
			// and efficiency 0.2, the effective strength is 8 and the unit dissolves.
			foreach (GameUnit gameUnit in st.Units)
			{
				if (!gameUnit.HasLeader)
				{
					if (gameUnit.NumLiveElements < gameUnit.NumElementsFullStrength / 2)
					{
						int num = (list == null) ? 0 : list.Count;
						// When this is the last remaining unit standing on a settlement the stack
						// does not own, it is kept rather than dissolved.
						if (num == st.NumUnits - 1)
						{
							Settlement settlement = Settlement.Map.Get(st.LastMapPos);
							if (settlement != null && settlement.Owner != st.Player)
							{
								continue;
							}
						}
						float num2 = gameUnit.CurrentEfficiency * (float)gameUnit.NumLiveElements;
						if (num2 < (float)gameUnit.NumElementsFullStrength * 0.1f)
						{
							if (list == null)
							{
								list = new List<GameUnit>();
							}
							list.Add(gameUnit);
							flag = true;
						}
					}
				}
			}
			// Units are removed after the scan so st.Units is not changed while it is being
			// enumerated.
			if (list != null)
			{
				foreach (GameUnit gameUnit2 in list)
				{
					MyDebug.Info("Units", "Unit disolves " + gameUnit2.ToString() + " at " + st.LastMapPos.ToString());
					st.RemoveUnit(gameUnit2, false, false);
				}
			}
			return flag;
		}

		private static bool AttemptToMergeUnits(UnitStack st)
		{
			// This returns early unless at least one unit is below half strength.
			if (!st.Exists((GameUnit x) => x.NumLiveElements * 2 < x.NumElementsFullStrength))
			{
				return false;
			}
			List<GameUnit> list = new List<GameUnit>(st.Units);
			// Weakest first, ordered by live elements, so small remnants are folded into stronger
			// units.
			list.Sort((GameUnit x, GameUnit y) => (x.NumLiveElements >= y.NumLiveElements) ? ((x.NumLiveElements != y.NumLiveElements) ? 1 : 0) : -1);
			// list2 holds the possible merge targets. Absorbed units leave it so they cannot take
			// in others later.
			List<GameUnit> list2 = new List<GameUnit>(st.Units);
			bool flag = false;
			foreach (GameUnit gameUnit in list)
			{
				if (gameUnit.NumLiveElements * 2 < gameUnit.NumElementsFullStrength)
				{
					if (!gameUnit.HasLeader)
					{
						GameUnit gameUnit2 = null;
						foreach (GameUnit gameUnit3 in list2)
						{
							if (gameUnit3 != gameUnit)
							{
								// A target must have at least as many live elements as the unit
								// being absorbed.
								if (gameUnit3.NumLiveElements < gameUnit.NumLiveElements)
								{
									continue;
								}
								if (!StackHelper.CanMerge(gameUnit, gameUnit3))
								{
									continue;
								}
								gameUnit2 = gameUnit3;
								break;
							}
						}
						if (gameUnit2 != null)
						{
							MyDebug.Info("Units", string.Concat(new object[]
							{
								"Unit merges ",
								gameUnit.ToString(),
								" into ",
								gameUnit2.ToString(),
								" at ",
								st.LastMapPos
							}));
							gameUnit2.Merge(gameUnit);
							list2.Remove(gameUnit);
							st.RemoveUnit(gameUnit, false, false);
							flag = true;
						}
					}
				}
			}
			return flag;
		}

		private static bool CanMerge(GameUnit gu, GameUnit mc)
		{
			// Only identical unit types merge, and each element's combined live count must not
			// exceed its full number.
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

		public static void DisbandUnit(GameUnit gu, bool withBenefits)
		{
			if (withBenefits)
			{
				SPos lastMapPos = gu.Stack.LastMapPos;
				// Settlers disband into population in an owned controlled settlement. Other units
				// may give back their recruitment pool point instead.
				if (StackHelper.DisbandedUnitCanAddPopulation(gu))
				{
					int populationCost = gu.UnitType.PopulationCost;
					Settlement settlement = ControlMap.ControllingSettlement(lastMapPos);
					settlement.PopManager.AddPopulation(populationCost);
					if (settlement.Owner.Capabilities.Has(CapabilityType.Pastoralism))
					{
						// Pastoralists also gain flocks, e.g. 100 population at 40 labour per
						// grazed hex gives floor(2.5), which is 2.
						int num = Mathf.FloorToInt((float)populationCost / SettlementRules.LaborNeededPerGrazedHex);
						settlement.PopManager.AddFlocks(num);
					}
					settlement.Unrest.UpdateForFood();
					settlement.Unrest.UpdateForPopulation();
				}
				else
				{
					// -1 means nothing is returned. 0 means the unit was recruited this turn, so
					// the recruitment is cancelled outright.
					int turnUntilMayBeRecruitedAgain = StackHelper.GetTurnUntilMayBeRecruitedAgain(gu);
					if (turnUntilMayBeRecruitedAgain != -1)
					{
						Settlement settlement2 = Settlement.FindFromID(gu.HomeSettlementID, false);
						if (settlement2 != null && settlement2.Owner == gu.OwningPlayer)
						{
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
			gu.Stack.RemoveUnit(gu, false, false);
		}

		public static bool AdjustStackAfterUnitsRemoved(UnitStack st)
		{
			// Empty splits are cancelled; i-- compensates for the removal shifting later splits
			// down.
			for (int i = 0; i < st.Splits.Count; i++)
			{
				if (st.Splits[i].Units.Count == 0)
				{
					MarkerManager.ClearPath(st.Splits[i].UniqueID);
					st.CancelSplit(i);
					i--;
				}
			}
			// An empty stack cancels its move. A field stack is destroyed and true is returned,
			// while a garrison stack remains.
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
			int num = ControlMap.OwnerIndex(gu.Stack.LastMapPos);
			if (num == -1)
			{
				return -1;
			}
			if (num != gu.OwningPlayer.Index)
			{
				Player player = Player.Players[num];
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
			// The return delay is at least 2 turns. Otherwise it is distance over speed, rounded
			// up, e.g. 7 hexes at 3 per turn gives 3.
			int num2 = gu.Stack.LastMapPos.Distance(settlement.Square);
			if (num2 < 2 * MovementRules.DisbandedUnitsReturnDistPerTurn)
			{
				return 2;
			}
			return Utils.DivideRoundingUp(num2, MovementRules.DisbandedUnitsReturnDistPerTurn);
		}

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

		internal static void CreateStacksFromSplits()
		{
			List<UnitStack> list = new List<UnitStack>();
			foreach (UnitStack unitStack in UnitStack.Stacks)
			{
				// Stacks are gathered first, since making stacks from splits adds to
				// UnitStack.Stacks.
				if (unitStack.Splits.Count > 0 || unitStack.IsLeavingGarrison())
				{
					list.Add(unitStack);
				}
			}
			foreach (UnitStack unitStack2 in list)
			{
				if (unitStack2.Splits.Count > 0)
				{
					unitStack2.MakeStacksFromSplits();
				}
				if (unitStack2.IsLeavingGarrison())
				{
					unitStack2.MakeStackToLeaveGarrison();
				}
			}
			foreach (UnitStack unitStack3 in UnitStack.Stacks)
			{
				if (unitStack3.HexPath != null)
				{
					if (Settlement.Map[unitStack3.LastMapPos])
					{
						unitStack3.AttemptToAdvanceStackLeavingSettlement();
					}
				}
			}
		}

		public static void DoAllPillaging()
		{
			foreach (Settlement settlement in Settlement.Settlements)
			{
				settlement.HadFarmsLootedLastTurn = false;
			}
			// Both arrays are indexed by player. Loot is credited to the pillager, and hexes
			// looted to the victim settlement's owner.
			int[] array = new int[Player.Players.Count];
			int[] array2 = new int[Player.Players.Count];
			foreach (UnitStack unitStack in UnitStack.Stacks)
			{
				if (!unitStack.InGarrison)
				{
					if (unitStack.Units.Exists((GameUnit x) => !x.UnitType.NonCombat))
					{
						int num = ControlMap.OwnerIndex(unitStack.LastMapPos);
						if (num != -1)
						{
							if (num != unitStack.Player.Index)
							{
								if (DipHelper.CanLootCountryside(unitStack.Player, Player.Players[num]))
								{
									StackHelper.DoPillaging(unitStack, array, array2);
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
					if (array2[player.Index] > 0)
					{
						string desc = TextManager.TranslateFormatted("EV Hexes Pillaged Msg", array2[player.Index]);
						string title = TextManager.Translate("EV Hexes Pillaged Title");
						PlayerEventMessage message = new PlayerEventMessage(title, title, desc, "OE_Event_PillagedFarm_01", false);
						player.AddMessage(message);
					}
					if (array[player.Index] > 0)
					{
						string desc2 = TextManager.TranslateFormatted("EV Loot Gained Msg", array[player.Index]);
						string title2 = TextManager.Translate("EV Loot Gained Title");
						PlayerEventMessage message = new PlayerEventMessage(title2, title2, desc2, "OE_Event_PillagedFarm_01", true);
						player.AddMessage(message);
					}
				}
			}
		}

		private static void DoPillaging(UnitStack st, int[] lootGained, int[] hexesLooted)
		{
			// A moving stack pillages only its own hex. A stationary one also reaches its
			// neighbours.
			bool flag = st.HexPath != null;
			int num = 0;
			foreach (GameUnit gameUnit in st.Units)
			{
				if (!gameUnit.UnitType.NonCombat)
				{
					// Cavalry counts 2 and other land combat units count 1; naval and artillery
					// count nothing. Hexes allowed = points/2, e.g. 2 cavalry plus 1 infantry
					// gives 5, so 2 hexes.
					if (gameUnit.UnitType.Category == UnitType.UnitCategory.Cavalry)
					{
						num += 2;
					}
					else if (gameUnit.UnitType.Category != UnitType.UnitCategory.Naval && gameUnit.UnitType.Category != UnitType.UnitCategory.Artillery)
					{
						num++;
					}
				}
			}
			int num2 = num / 2;
			// A single point still pillages one hex, but only the current one.
			if (num2 == 0 && num > 0)
			{
				num2 = 1;
				flag = true;
			}
			if (num2 == 0)
			{
				return;
			}
			List<SPos> list = new List<SPos>();
			list.Add(st.LastMapPos);
			if (!flag)
			{
				list.AddRange(st.LastMapPos.GetNeighbourList(SMap.CurWidth, SMap.CurHeight));
			}
			foreach (SPos spos in list)
			{
				// Hexes held by another stack, and settlement hexes, are never pillaged.
				if (!(UnitStack.Map[spos] && UnitStack.Map.GetFirst(spos) != st))
				{
					if (!(Settlement.Map[spos]))
					{
						TerrainType terrain = SMap.Current.GetTerrain(spos);
						if (!string.IsNullOrEmpty(terrain.PillagedTypeName))
						{
							Settlement settlement = ControlMap.ControllingSettlement(spos);
							if (settlement != null && DipHelper.CanLootCountryside(st.Player, settlement.Owner))
							{
								StackHelper.PillageHex(spos);
								st.Player.AddMoney(IncomeSummary.Source.Loot, SettlementRules.PillageFarmLootAmount);
								lootGained[st.Player.Index] += SettlementRules.PillageFarmLootAmount;
								settlement.HadFarmsLootedLastTurn = true;
								settlement.HasHadFarmsLooted = true;
								hexesLooted[settlement.Owner.Index]++;
								num2--;
								if (num2 == 0)
								{
									break;
								}
							}
						}
					}
				}
			}
		}

		private static void PillageHex(SPos pillagedHex)
		{
			TerrainType terrain = SMap.Current.GetTerrain(pillagedHex);
			ClimateType climate = SMap.Current.GetClimate(pillagedHex);
			TerrainType terrainTypeFromID = TerrainType.GetTerrainTypeFromID(terrain.PillagedTypeName, climate.ID);
			// The pillaged terrain lasts three turns before it reverts.
			GameWorldController.MakeTemporaryTerrainChange(pillagedHex, terrainTypeFromID, GameController.CurrentTurn + 3, true);
			Settlement settlement = ControlMap.ControllingSettlement(pillagedHex);
			// The caller has already checked that a controlling settlement exists; the farm and
			// any queued farm work on the hex are dropped.
			settlement.FarmImprovements.Remove(pillagedHex);
			settlement.FarmImprovementQueue.Items.RemoveAll((BuildingQueue.QueueItem x) => x.Pos == pillagedHex);
			settlement.PopManager.UpdateFoodProductionHexes();
		}

		public static int GetTotalMen(UnitStack st)
		{
			int num = 0;
			foreach (GameUnit gameUnit in st.Units)
			{
				UnitType unitType = gameUnit.UnitType;
				for (int i = 0; i < unitType.Elements.Count; i++)
				{
					UnitType.Element element = unitType.Elements[i];
					if (element.AllCrew.Length > 0)
					{
						// Crewed elements count every crew member, e.g. 4 chariots with 2 crew
						// each give 8 men.
						num += element.AllCrew.Length * gameUnit.LiveElementCounts[i];
					}
					else
					{
						num += gameUnit.LiveElementCounts[i];
					}
				}
			}
			return num;
		}

		public static UnitStack CreateStack(IEnumerable<GameUnit> units, Player p, SPos pos, Settlement set = null)
		{
			// A single naval unit makes the whole stack naval.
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

		public static void RecoverMenAllStacks()
		{
			foreach (UnitStack unitStack in UnitStack.Stacks)
			{
				if (unitStack.NumUnits != 0)
				{
					// Only stacks in their own territory, whose settlement is not in turmoil,
					// replenish. Leaders and units whose pools replenish anywhere bypass the pool
					// and unrest checks.
					if (ControlMap.OwnerIndex(unitStack.LastMapPos) == unitStack.Player.Index)
					{
						int num = ControlMap.SettlementID(unitStack.LastMapPos);
						Settlement settlement = Settlement.FindFromID(num, false);
						if (settlement.TurmoilTurnsLeft <= 0)
						{
							if (unitStack.Units.Exists((GameUnit x) => x.NumLiveElements != x.NumElementsFullStrength))
							{
								int[] availableInRecruitmentPools = settlement.PopManager.GetAvailableInRecruitmentPools();
								bool flag = false;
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
										bool flag2 = StackHelper.RecoverElementsForUnit(gameUnit, unitReplenishmentRate);
										if (flag2)
										{
											flag = true;
										}
									}
								}
								if (flag)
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

		public static bool RecoverElementsForUnit(GameUnit gu, float recoveryChance)
		{
			int[] array = null;
			if (recoveryChance > 0f)
			{
				for (int i = 0; i < gu.LiveElementCounts.Length; i++)
				{
					int number = gu.UnitType.Elements[i].Number;
					int num = number - gu.LiveElementCounts[i];
					if (num > 0)
					{
						// The expected gain is number times chance, capped at the number missing,
						// and the fractional part is rolled. For example, 10 at 0.25 gives 2.5, so
						// 2 plus a 50% chance of 3.
						float num2 = (float)number * recoveryChance;
						if (num2 > (float)num)
						{
							num2 = (float)num;
						}
						int num3 = Mathf.FloorToInt(num2);
						float num4 = num2 - (float)num3;
						if (GameController.GameRandom.NextFloat() < num4)
						{
							num3++;
						}
						if (num3 > 0)
						{
							if (array == null)
							{
								array = new int[gu.LiveElementCounts.Length];
							}
							array[i] = num3;
						}
					}
				}
			}
			if (array != null)
			{
				gu.AddElements(array);
			}
			return array != null;
		}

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
						foreach (GameUnit gameUnit2 in unitStack.Units)
						{
							if (gameUnit2.NumEmbarkedUnits != 0)
							{
								GameUnit gameUnit3 = gameUnit2.EmbarkedUnits.Find((GameUnit x) => x.UniqueID == ID);
								if (gameUnit3 != null)
								{
									return gameUnit3;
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
