/*
 * Test component that builds a game without the front end. It can make a custom game with every
 * base faction as a player, or load a named scenario. Setup resets world and controller state and
 * can create players, making the first one human. It can also drop infantry test stacks at fixed
 * map squares, all before the world's new-game initialisation. LoadFromScenario instead loads the
 * scenario and its map, passes the chosen faction's ID to the world controller, and can top up
 * every player's money.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

internal class ScenarioTest : MonoBehaviour
{
	public string scenario;
	public bool LoadScenario = true;
	public int PlayerFaction;

	public bool CreatePlayers = true;
	public bool CreateTestStacks = true;
	public int ExtraMoney = 89000;

	public void Setup()
	{
		// The resets run before any player is made, and InitForNewGame at the end runs only after
		// all players and stacks exist.
		GameWorldController.InitForNewMap(SeasonType.Spring);
		GameData.CreateForCustom();
		GameWorldController.ClearForNewGame();
		GameController.ResetForNewGame();
		if (CreatePlayers)
		{
			for (var i = 0; i < Faction.BaseFactions.Count; i++)
			{
				var seed = GameController.GameRandom.Next();
				var player = new Player(Faction.BaseFactions[i], (int)seed);
				player.SetActive();
				player.AddMoney(IncomeSummary.Source.Starting, ExtraMoney);
			}
			// The extra factions are ensured after the base factions exist, and the per-player
			// init loop then covers every player, including those factions.
			Scenario.EnsurePeasantRebelAndBanditFactions();
			foreach (var p in Player.Players)
			{
				p.InitAferAllPlayersCreated();
			}

			if (!PlayerSettings.Instance.fogOfWar)
			{
				foreach (var p in Player.Players)
				{
					p.Relations.MakeAllPlayersKnown();
				}
			}
			Player.Players[0].IsHuman = true;

			// Players 0 to 3 are indexed directly, so at least four players must exist. numPerTest
			// is 8 or the number of unit types, whichever is smaller: with 5 types, each full
			// stack gets 5 units.
			if (CreateTestStacks)
			{
				var p0 = Player.Players[0];
				var p1 = Player.Players[1];
				var p2 = Player.Players[2];
				var p3 = Player.Players[3];

				var numPerTest = Math.Min(UnitType.Types.Count, 8);
				CreateTestStack(p0, numPerTest, new SPos(80, 100));
				CreateTestStack(p1, numPerTest, new SPos(79, 98));
				CreateTestStack(p2, numPerTest, new SPos(78, 98));
				CreateTestStack(p3, 1, new SPos(81, 99));

				CreateTestStack(p0, 2, new SPos(50, 109));
				CreateTestStack(p1, numPerTest, new SPos(85, 132));
				CreateTestStack(p2, 6, new SPos(100, 113));
				CreateTestStack(p3, numPerTest, new SPos(68, 73));

				CreateTestStack(p0, 4, new SPos(70, 134));
				CreateTestStack(p1, numPerTest, new SPos(90, 132));
				CreateTestStack(p2, numPerTest, new SPos(84, 131));
				CreateTestStack(p3, numPerTest, new SPos(95, 133));
			}
		}
		GameWorldController.InitForNewGame();
	}

	// Returns true if successful.
	public bool LoadFromScenario(string defaultMapName, SeasonType defaultSeason)
	{
		// Returns false when the simple name resolves to no scenario. PlayerFaction indexes
		// scen.Factions to choose the faction ID passed on.
		var scen = Scenario.LoadFromSimpleName(scenario);
		if (scen == null)
			return false;
		SMap.LoadOrCreateForScenario(scen, defaultMapName);
		// We're not actually going to the next turn, but prepare everything for the "current" next turn.
		GameWorldController.InitOnScenarioAndMapLoaded(defaultSeason, scen.Factions[PlayerFaction].ID, DifficultyLevel.Normal);
		// With ExtraMoney at 0, players keep only the money the scenario gives them.
		if (ExtraMoney != 0)
		{
			foreach (var p in Player.Players)
			{
				p.AddMoney(IncomeSummary.Source.Starting, ExtraMoney);
			}
		}
		return true;
	}

	/// <summary>
	/// Registers an embedded mesh built from the first flat base of the named settlement
	/// description, and does nothing if no description has that ID.
	/// </summary>
	private void SetupTestSettlements()
	{
		var settlementDesc = SettlementDescription.FindFromID("Chinese City");
		if (settlementDesc == null)
			return;
		var totalFrameBounds = new Vector2(700, 9550.28f);
		var mesh = new EmbeddedMesh(settlementDesc.GetFlatBase(0), totalFrameBounds);
		EmbeddedMesh.AddEmbeddedMesh(mesh);
	}

	/// <summary>
	/// Builds a stack of clones of the first non-test infantry type at pos, arranges it and creates
	/// its avatar if visible. It then marks the area within the stack's vision radius as explored
	/// for its owner. An off-map pos creates nothing.
	/// </summary>
	void CreateTestStack(Player player, int numUnits, SPos pos)
	{
		if (!SMap.Current.OnMap(pos))
			return;
		var stack = new UnitStack(player, pos, null, false);
		// Find an infantry unit type to clone.

		UnitType utype = null;

		// The first match in UnitType.Types enumeration order wins, so that order decides which
		// infantry type is cloned.
		foreach (var ut in UnitType.Types.Values)
		{
			if (ut.Test)
				continue;
			if (ut.MoveClass.Name == "Infantry")
			{
				utype = ut;
				break;
			}
		}
		// Adds up to numUnits units, stopping early if the stack refuses more; if no non-test
		// infantry type exists, utype stays null here.
		for (var n = 0; n < numUnits && stack.CanAddUnit(utype); n++)
		{
			var newUnit = new GameUnit(player, utype, pos, -1);
			stack.AddUnit(newUnit);
		}
		stack.ArrangeUnits();
		StackHelper.CreateAvatarIfVisible(stack);
		stack.Player.Knowledge.SetExploredRegion(stack.LastMapPos, stack.GetVisionRadius());
	}

	void Start()
	{
	}
}
