/*
 * Keeps a fixed static registry of Steam achievements and unlocks them from game-event hooks:
 * founding, battles, turn start, construction, recruitment, edicts, encounters and victories. Each
 * hook looks up entries with GetFromID and checks the current player's state or per-game counters.
 * When a condition holds, it calls UnlockAndNotify or a progress-stat update; these set the
 * in-memory fields and forward the change to SteamHelper. Per-game counters live in
 * CurrentGameProgress, so OnNewGameStarted or LoadGame must run before the hooks that use it, and
 * SaveGame writes it back into a saved game. Progress for the faction-wins achievement spans games
 * and is kept in PlayerPrefs instead.
 */
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Steamwork.NET;

namespace Irrelevant.Assets.Scripts.CoreGame
{
	// Steamworks stuff, with assumption that these achievement names are also the statIDs.
	// Overall goal of presenting these stats to the player: To give steam-based challenge for new player, and also serves as a guide to what the player can accomplish.
	public class Achievement
	{
		/// <summary>
		/// Steam achievement name passed to SteamHelper.UnlockAchievement; GetFromID matches it
		/// exactly, case included.
		/// </summary>
		public readonly string ID;
		/// <summary>
		/// Set only in memory by UnlockAndNotify; every hook tests it first, so Steam is asked to
		/// unlock each achievement at most once per run.
		/// </summary>
		public bool Achieved;
		/// <summary>
		/// Stays null for entries built with the one-argument constructor; only entries given a
		/// stat name should reach IncrementProgressStat or SetProgressAndNotify, which hand it to
		/// SteamHelper.UpdateStat.
		/// </summary>
		public string ProgressStatName;
		/// <summary>
		/// Starts at 0 each run and only changes through IncrementProgressStat or
		/// SetProgressAndNotify; the value sent to Steam is this in-memory count.
		/// </summary>
		public int Progress;
		/// <summary>
		/// Filled once by the static constructor and searched linearly by GetFromID.
		/// </summary>
		public static List<Achievement> Achievements;
		/// <summary>
		/// Null until OnNewGameStarted or LoadGame assigns it; OnBattleOver, OnPlayerRecruitsUnit
		/// and OnEncounterOpened dereference it without a check.
		/// </summary>
		public static AchievementGameProgress CurrentGameProgress;

		#region Init
		/// <summary>
		/// The static constructor runs before any static member is first used, so the list is
		/// complete before any hook can look an entry up.
		/// </summary>
		static Achievement()
		{
			Achievements = new List<Achievement>();

			Achievements.Add(new Achievement("ACH_Settler")); // Established a new settlement
			Achievements.Add(new Achievement("ACH_Colonist")); // Established five new settlements
			Achievements.Add(new Achievement("ACH_EmpireBuilder")); // Established twelve new settlements
			Achievements.Add(new Achievement("ACH_Fighter")); // Won a battle
			Achievements.Add(new Achievement("ACH_Warrior")); // Won a battle with 8+ vs 8+ soldiers
			Achievements.Add(new Achievement("ACH_General")); // Won a battle with 16+ vs 16+ soldiers
			Achievements.Add(new Achievement("ACH_GreatGeneral", "BattlesWon")); // Won 10 battles
			Achievements.Add(new Achievement("ACH_Killer")); // Killed 1000 soldiers in a game
			Achievements.Add(new Achievement("ACH_Butcher")); // Killed 3000 soldiers in a game
			Achievements.Add(new Achievement("ACH_Besieger")); // Won a siege against a TG wall
			Achievements.Add(new Achievement("ACH_Trader")); // Opened a trade route
			Achievements.Add(new Achievement("ACH_Merchant")); // Has 100 silver in export trade
			Achievements.Add(new Achievement("ACH_Centurion")); // Lived for over 100 turns
			Achievements.Add(new Achievement("ACH_Miner")); // Constructed a copper/gold/jade mine
			Achievements.Add(new Achievement("ACH_LawGiver")); // Issued an Edict
			Achievements.Add(new Achievement("ACH_Sailor")); // Recruited a ship
			Achievements.Add(new Achievement("ACH_Captain")); // Won a battle against another fleet
			Achievements.Add(new Achievement("ACH_Admiral")); // Won a fleet battle with 4+ naval units on each side
			Achievements.Add(new Achievement("ACH_Farmer")); // Has 100 farms
			Achievements.Add(new Achievement("ACH_Prince")); // Constructed a Palace III
			Achievements.Add(new Achievement("ACH_Peacock")); // Constructed a Pavilion II
			Achievements.Add(new Achievement("ACH_Mandarin")); // Constructed Legalist School III
			Achievements.Add(new Achievement("ACH_Buddhist")); // Constructed Buddhist Temple III
			Achievements.Add(new Achievement("ACH_Priest")); // Constructed a Shrine III
			Achievements.Add(new Achievement("ACH_Builder")); // Constructed a huge city upgrade
			Achievements.Add(new Achievement("ACH_Traveler")); // Opened 30 different types of encounter in a game
			Achievements.Add(new Achievement("ACH_Overlord")); // Had 3 vassals
			Achievements.Add(new Achievement("ACH_Oppressor")); // Destroyed a rebel produced by one of your other settlements
			Achievements.Add(new Achievement("ACH_Hammer")); // Defeated 10 rebels in your territory
			Achievements.Add(new Achievement("ACH_Explorer")); // Played a custom maps game
			Achievements.Add(new Achievement("ACH_Phoenix")); // Won by culture victory
			Achievements.Add(new Achievement("ACH_SonOfHeaven")); // Won by China victory
			Achievements.Add(new Achievement("ACH_Dragon")); // China victory as farmers
			Achievements.Add(new Achievement("ACH_Khan")); // China victory as herders
			Achievements.Add(new Achievement("ACH_Tiger", "GamesWon")); // Won ten games
			Achievements.Add(new Achievement("ACH_HorseLord")); // Recruited 50 cavalries
			// Its Progress is the count of distinct factions won with, set by
			// CheckMasterAchievement rather than incremented.
			Achievements.Add(new Achievement("ACH_Master", "MasterAchievementProgress"));
			Achievements.Add(new Achievement("ACH_Thinker"));
			Achievements.Add(new Achievement("ACH_Competitor"));
		}
		#endregion Init

		Achievement(string id)
		{
			ID = id;
		}

		// create a stat with an associated statID
		Achievement(string id, string progressStat)
		{
			ID = id;
			ProgressStatName = progressStat;
		}

		/// <summary>
		/// Returns the first entry with that ID, or null if none; every caller dereferences the
		/// result, so IDs used in the hooks must match the ones registered above.
		/// </summary>
		public static Achievement GetFromID(string id)
		{
			return Achievements.Find(x => x.ID == id);
		}

		public static void OnNewGameStarted()
		{
			CurrentGameProgress = new AchievementGameProgress(0);
		}

		public static void OnFoundedSettlement()
		{
			Achievement ach_settler = GetFromID("ACH_Settler");
			if (!ach_settler.Achieved)
				ach_settler.UnlockAndNotify();

			// The thresholds are separate ifs, so one call can unlock several; for example,
			// numFounded 12 unlocks both Colonist and EmpireBuilder if neither is achieved yet.
			int numFounded = GameController.CurrentPlayer.Stats.GetLatestValue(StatsRecorder.Stat.SettlementsFounded);
			if (numFounded >= 5)
			{
				Achievement ach_colonist = GetFromID("ACH_Colonist");
				if (!ach_colonist.Achieved)
					ach_colonist.UnlockAndNotify();
			}
			if (numFounded >= 12)
			{
				Achievement ach_empireBuilder = GetFromID("ACH_EmpireBuilder");
				if (!ach_empireBuilder.Achieved)
					ach_empireBuilder.UnlockAndNotify();
			}
		}

		public static void OnBattleOver(BattleInstance b)
		{
			Player currentPlayer = GameController.CurrentPlayer;
			// A battle counts only if the current player was on the winning side; a loss, or a
			// battle without the player, changes nothing.
			bool currentPlayerAttacked = b.AttackerWon && b.Attackers.Players.Contains(currentPlayer);
			bool currentPlayerDefended = b.DefenderWon && b.Defenders.Players.Contains(currentPlayer);

			if (currentPlayerAttacked || currentPlayerDefended)
			{
				// Increment stats
				Achievement ach_GreatGeneral = GetFromID("ACH_GreatGeneral");
				if (!ach_GreatGeneral.Achieved)
					ach_GreatGeneral.IncrementProgressStat();

				// Handle the achievements that are only unlocked once.
				Achievement ach_Fighter = GetFromID("ACH_Fighter");
				if (!ach_Fighter.Achieved)
					ach_Fighter.UnlockAndNotify();
				// Both counts stay 0 when there is no BattleReport, which keeps Warrior and
				// General locked for that battle.
				int numAttackingUnits = 0;
				int numDefendingUnits = 0;
				if (b.BattleReport != null)
				{
					foreach (BattleReportData.StackData stack in b.BattleReport.AttackerStacks)
						numAttackingUnits += stack.Units.Count;
					foreach (BattleReportData.StackData stack in b.BattleReport.DefenderStacks)
						numDefendingUnits += stack.Units.Count;
				}
				// Both sides must reach the size; for example, 10 attackers against 7 defenders
				// fails.
				if (numAttackingUnits >= 8 && numDefendingUnits >= 8)
				{
					Achievement ach_Warrior = GetFromID("ACH_Warrior");
					if (!ach_Warrior.Achieved)
						ach_Warrior.UnlockAndNotify();
				}
				if (numAttackingUnits >= 16 && numDefendingUnits >= 16)
				{
					Achievement ach_General = GetFromID("ACH_General");
					if (!ach_General.Achieved)
						ach_General.UnlockAndNotify();
				}
				// Only an attacking win counts here, against a settlement whose WallLevel is 2 or
				// more.
				if (b.IsAttackOnSettlement && b.Settlement.WallLevel >= 2 && b.Attackers.Players.Contains(currentPlayer))
				{
					Achievement ach_Besieger = GetFromID("ACH_Besieger");
					if (!ach_Besieger.Achieved)
						ach_Besieger.UnlockAndNotify();
				}
				// Naval battle
				if (b.IsNavalBattle())
				{
					Achievement ach_captain = GetFromID("ACH_Captain");
					if (!ach_captain.Achieved)
						ach_captain.UnlockAndNotify();
					Achievement ach_admiral = GetFromID("ACH_Admiral");
					// Uses each side's starting naval unit totals, not the report stack counts
					// above.
					if (!ach_admiral.Achieved && b.Attackers.TotalStartingNavalUnits >= 4 && b.Defenders.TotalStartingNavalUnits >= 4)
						ach_admiral.UnlockAndNotify();
				}

				// Peasant uprising stuff
				if (b.IsAttackOnSettlement && b.Attackers.Players.Contains(currentPlayer))
				{
					// The settlement must have been the current player's before the rebels held
					// it; either rebel kind qualifies.
					if (b.Defenders.Primary.Faction.IsPeasantRebel || b.Defenders.Primary.Faction.IsNobleRebel)
					{
						if (b.Settlement.PreviousOwnerIndex == currentPlayer.Index)
						{
							Achievement ach_oppressor = GetFromID("ACH_Oppressor");
							if (!ach_oppressor.Achieved)
								ach_oppressor.UnlockAndNotify();
						}
					}

					if (b.Defenders.Primary.Faction.IsPeasantRebel)
					{
						// Only peasant rebels count, and the per-game counter keeps rising even
						// after Hammer is unlocked.
						CurrentGameProgress.NumRebelSettlementsTaken++;
						if (CurrentGameProgress.NumRebelSettlementsTaken >= 10)
						{
							Achievement ach_hammer = GetFromID("ACH_Hammer");
							if (!ach_hammer.Achieved)
								ach_hammer.UnlockAndNotify();
						}
					}
				}
			}
		}

		public static void OnStartLocalPlayerTurn()
		{
			StatsRecorder s = GameController.CurrentPlayer.Stats;

			// Custom maps game
			if (GameData.Current.ScenarioName == "Custom")
			{
				Achievement ach_Explorer = GetFromID("ACH_Explorer");
				if (!ach_Explorer.Achieved)
					ach_Explorer.UnlockAndNotify();
			}

			// Strictly greater than; the same kill stat is compared against both thresholds.
			if (s.GetValue(StatsRecorder.Stat.EnemySoldiersKilled) > 1000)
			{
				Achievement ach_Killer = GetFromID("ACH_Killer");
				if (!ach_Killer.Achieved)
					ach_Killer.UnlockAndNotify();
			}
			if (s.GetValue(StatsRecorder.Stat.EnemySoldiersKilled) > 3000)
			{
				Achievement ach_Butcher = GetFromID("ACH_Butcher");
				if (!ach_Butcher.Achieved)
					ach_Butcher.UnlockAndNotify();
			}
			// Compares the global turn counter, not the number of turns this player has been
			// alive.
			if (GameController.CurrentTurn >= 100)
			{
				Achievement ach_Centurion = GetFromID("ACH_Centurion");
				if (!ach_Centurion.Achieved)
					ach_Centurion.UnlockAndNotify();
			}

			// Iterate through settlements
			bool hasDomesticExport = false; // has outgoing, domestic trade route
			int totalExportValue = 0;
			int totalFarms = 0;
			// A single pass over the player's settlements sums farms and export values and looks
			// for a domestic route.
			foreach (Settlement s2 in Settlement.OfPlayer(GameController.CurrentPlayer))
			{
				totalFarms += s2.FarmImprovements.Count;
				totalExportValue += s2.TradeManager.GetTotalExportValue();

				// Once one settlement has a qualifying route, the Exists search is skipped for the
				// rest.
				if (!hasDomesticExport)
					hasDomesticExport = s2.TradeManager.OutgoingRoutes.Exists(x => x.IsDomestic && x.TradeVolume > 0);
			}

			if (hasDomesticExport)
			{
				Achievement ach_Trader = GetFromID("ACH_Trader");
				if (!ach_Trader.Achieved)
					ach_Trader.UnlockAndNotify();
			}
			if (totalExportValue >= 100)
			{
				Achievement ach_Merchant = GetFromID("ACH_Merchant");
				if (!ach_Merchant.Achieved)
					ach_Merchant.UnlockAndNotify();
			}
			if (totalFarms >= 100)
			{
				Achievement ach_Farmer = GetFromID("ACH_Farmer");
				if (!ach_Farmer.Achieved)
					ach_Farmer.UnlockAndNotify();
			}
			// Counts indirect vassals too, so two vassals with one sub-vassal between them reach
			// the threshold of three.
			Achievement ach_Overlord = GetFromID("ACH_Overlord");
			if (!ach_Overlord.Achieved)
			{
				List<Player> vassals = GameController.CurrentPlayer.Relations.GetDirectAndIndirectVassalList();
				if (vassals.Count >= 3)
					ach_Overlord.UnlockAndNotify();
			}

			// Thinker is also checked after every construction, so it can unlock from either hook.
			CheckThinkerAchievement();
		}

		public static void OnPlayerConstructsBuilding(BuildingType bt)
		{
			// Exact ID match; the else-if chain means one building unlocks at most one achievement
			// here.
			if (bt.ID == "Copper Mine" || bt.ID == "Gold Mine" || bt.ID == "Jade Mine")
			{
				Achievement a = GetFromID("ACH_Miner");
				if (!a.Achieved)
					a.UnlockAndNotify();
			}
			else if (bt.ID == "Palace III")
			{
				Achievement a = GetFromID("ACH_Prince");
				if (!a.Achieved)
					a.UnlockAndNotify();
			}
			else if (bt.ID == "Legalist School III")
			{
				Achievement a = GetFromID("ACH_Mandarin");
				if (!a.Achieved)
					a.UnlockAndNotify();
			}
			else if (bt.ID == "Buddhist Temple III")
			{
				Achievement a = GetFromID("ACH_Buddhist");
				if (!a.Achieved)
					a.UnlockAndNotify();
			}
			else if (bt.ID == "Pavilion II")
			{
				Achievement a = GetFromID("ACH_Peacock");
				if (!a.Achieved)
					a.UnlockAndNotify();
			}
			else if (bt.ID == "Shrine III")
			{
				Achievement a = GetFromID("ACH_Priest");
				if (!a.Achieved)
					a.UnlockAndNotify();
			}
			else if (bt.ID == "Huge City Upgrade")
			{
				Achievement a = GetFromID("ACH_Builder");
				if (!a.Achieved)
					a.UnlockAndNotify();
			}
			// Runs for every building, including ones not named above.
			CheckThinkerAchievement();
		}

		public static void OnPlayerRecruitsUnit(UnitType ut)
		{
			// Naval units are tested first, so a naval unit never adds to the cavalry count.
			if (ut.IsNaval)
			{
				Achievement ach_sailor = GetFromID("ACH_Sailor");
				if (!ach_sailor.Achieved)
					ach_sailor.UnlockAndNotify();
			}
			else if (ut.Category == UnitType.UnitCategory.Cavalry)
			{
				// Per-game count; reloading restores it from the saved progress.
				CurrentGameProgress.NumCavalryUnitsRecruited++;
				if (CurrentGameProgress.NumCavalryUnitsRecruited >= 50)
				{
					Achievement ach_horselord = GetFromID("ACH_HorseLord");
					if (!ach_horselord.Achieved)
						ach_horselord.UnlockAndNotify();
				}
			}
		}

		public static void OnPlayerIssuesEdict(Edict ed)
		{
			Achievement ach_LawGiver = GetFromID("ACH_LawGiver");
			if (!ach_LawGiver.Achieved)
				ach_LawGiver.UnlockAndNotify();
		}

		public static void OnEncounterOpened(MapEncounter enc)
		{
			// De-duplicates by encounter ID, so reopening the same type does not add to the count.
			if (!CurrentGameProgress.EncounterTypes.Contains(enc.ID))
				CurrentGameProgress.EncounterTypes.Add(enc.ID);

			// A fixed threshold; it is not derived from the encounters the game actually defines.
			int numEncounterTypesDefined = 30;
			if (CurrentGameProgress.EncounterTypes.Count >= numEncounterTypesDefined)
			{
				Achievement ach_Traveller = GetFromID("ACH_Traveler");
				if (!ach_Traveller.Achieved)
					ach_Traveller.UnlockAndNotify();
			}
		}

		public static void OnGameWon(VPCounter.VictoryType vt)
		{
			Player p = GameController.CurrentPlayer;
			Achievement ach_Tiger = GetFromID("ACH_Tiger");
			// Tiger counts wins in every scenario; the remaining achievements need the Grand
			// Campaign.
			if (!ach_Tiger.Achieved)
				ach_Tiger.IncrementProgressStat();

			if (GameData.Current.ScenarioName == "Grand Campaign")
			{
				// Runs for every victory type, before the type-specific checks.
				CheckMasterAchievement();

				if (vt == VPCounter.VictoryType.Culture)
				{
					Achievement ach_phoenix = GetFromID("ACH_Phoenix");
					if (!ach_phoenix.Achieved)
						ach_phoenix.UnlockAndNotify();
				}
				else if (vt == VPCounter.VictoryType.SonOfHeaven)
				{
					Achievement ach_sonOfHeaven = GetFromID("ACH_SonOfHeaven");
					if (!ach_sonOfHeaven.Achieved)
						ach_sonOfHeaven.UnlockAndNotify();
				}
				else if (vt == VPCounter.VictoryType.Conquest)
				{
					// Farmers is tested first, so a faction tagged with both counts as Dragon
					// only.
					if (p.Faction.Tags.ContainsKey("Farmers"))
					{
						Achievement ach_dragon = GetFromID("ACH_Dragon");
						if (!ach_dragon.Achieved)
							ach_dragon.UnlockAndNotify();
					}
					else if (p.Faction.Tags.ContainsKey("Herders"))
					{
						Achievement ach_khan = GetFromID("ACH_Khan");
						if (!ach_khan.Achieved)
							ach_khan.UnlockAndNotify();
					}

				}
			}
		}

		internal static void SaveGame(SavedGame savedGame)
		{
			savedGame.AchievementProgress = CurrentGameProgress;
		}

		internal static void LoadGame(SavedGame savedGame)
		{
			CurrentGameProgress = savedGame.AchievementProgress;
			// A saved game without progress gets fresh zero counters instead of leaving null for
			// the hooks.
			if (CurrentGameProgress == null) // Just in case is old save file
				CurrentGameProgress = new AchievementGameProgress(0);
		}

		/// <summary>
		/// Achieved is set before the Steam call, so the flag is true even if the Steam side does
		/// nothing.
		/// </summary>
		void UnlockAndNotify()
		{
			Achieved = true;
			SteamHelper.UnlockAchievement(ID);
		}

		void IncrementProgressStat()
		{
			Progress++;
			SteamHelper.UpdateStat(ProgressStatName, Progress);
		}

		private void SetProgressAndNotify(int newVal)
		{
			Progress = newVal;
			SteamHelper.UpdateStat(ProgressStatName, Progress);
		}

		// string is faction IDs split by comma. To avoid collisions because faction name is not necessarily same as faction ID
		const string masterAchievementProgressKey = "MasterAchievementProgress3";

		static void CheckMasterAchievement()
		{
			Achievement ach = GetFromID("ACH_Master");
			if (ach.Achieved)
				return;

			string prevFactionsWon;
			// A missing key is treated as no factions won yet.
			if (PlayerPrefs.HasKey(masterAchievementProgressKey))
				prevFactionsWon = PlayerPrefs.GetString(masterAchievementProgressKey);
			else
				prevFactionsWon = string.Empty;

			Faction f = GameController.CurrentPlayer.Faction;
			// Appending and testing "ID," keeps one entry per faction; the string is saved at once
			// so a later crash does not lose it.
			if (!prevFactionsWon.Contains(f.ID + ","))
			{
				prevFactionsWon += f.ID + ",";
				PlayerPrefs.SetString(masterAchievementProgressKey, prevFactionsWon);
				PlayerPrefs.Save();

				// Every entry ends with a comma, so splitting leaves one empty tail; for example,
				// "A,B," splits into "A", "B", "" and gives 3 - 1 = 2 factions.
				string[] split = prevFactionsWon.Split(new[] { ',' }); // Need to split by empty comma to adjust to numfactions at end
				int numFactionsWon = split.Length - 1;
				// Progress only ever rises here, so a smaller stored count never lowers what Steam
				// was given.
				if (numFactionsWon > ach.Progress)
					ach.SetProgressAndNotify(numFactionsWon);
			}
		}

		/// <summary>
		/// Scans all facilities of all the current player's settlements; all five level-III
		/// buildings must exist at once, not merely have been built at some point.
		/// </summary>
		static void CheckThinkerAchievement()
		{
			Achievement ach = GetFromID("ACH_Thinker");
			if (ach.Achieved)
				return;

			bool buddhist = false, confucian = false, taoist = false, legalist = false, mohist = false;
			Player p = GameController.CurrentPlayer;
			foreach (Settlement s in Settlement.OfPlayer(p))
			{
				foreach (Facility f in s.Facilities)
				{
					string key = f.Type.ID;
					if (key == ("Buddhist Temple III"))
						buddhist = true;
					else if (key == ("Taoist Temple III"))
						taoist = true;
					else if (key == ("Confucian Temple III"))
						confucian = true;
					else if (key == ("Legalist School III"))
						legalist = true;
					else if (key == ("Mohist School III"))
						mohist = true;
				}
			}

			if (mohist && legalist && confucian && taoist && buddhist)
				ach.UnlockAndNotify();
		}

		/// <summary>
		/// Per-game achievement counters, copied into and out of SavedGame by SaveGame and
		/// LoadGame.
		/// </summary>
		public class AchievementGameProgress
		{
			// Cavalry
			public int NumCavalryUnitsRecruited = 0;
			// Peasant Assaulter
			public int NumRebelSettlementsTaken = 0;
			// Traveler: IDs of the encounter types opened so far
			public List<string> EncounterTypes = new List<string>();

			// For deserialization
			AchievementGameProgress() { }

			/// <summary>
			/// The argument is ignored; it only separates this public constructor from the private
			/// one kept for deserialization.
			/// </summary>
			public AchievementGameProgress(int dummy) { }
		}

	}
}
