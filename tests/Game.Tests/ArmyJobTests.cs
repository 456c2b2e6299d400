using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The armies on the map, played from the start as the player does.</summary>
	[Collection("Game")]
	public class ArmyJobTests
	{
		/// <summary>The game as the start makes it: turn 1, the human's test stacks from ScenarioTest.</summary>
		static Player StartGame()
		{
			Hud.StartGame();
			// The player closes the advisor's welcome, which has a tick button as the confirmations do.
			GameObject advice = GameObject.Find("Image Button PaperTick");
			if (advice != null)
				UICamera.Notify(advice, "OnClick", null);
			UnityHost.RunFrame();
			return Player.Players.Single(p => p.IsHuman);
		}

		/// <summary>The player brings the view over a point, from high above.</summary>
		static void LookAt(Vector3 world)
		{
			CameraController.Instance.LookAt(world, Vector3.zero, 1500f, true);
			UnityHost.RunFrame();
		}

		/// <summary>A mouse click (button 0 left, 1 right) on the screen point over a world point.</summary>
		static void Click(Vector3 world, int button)
		{
			Input.mousePosition = Camera.main.WorldToScreenPoint(world);
			UnityHost.RunFrame();
			Input.SetMouseButton(button, true);
			UnityHost.RunFrame();
			Input.SetMouseButton(button, false);
			UnityHost.RunFrame();
		}

		static Vector3 Ground(SPos square)
		{
			Vector3 w = SMap.SquareCenterToWorld(square);
			w.y = HeightMapManager.GetHeightAtPoint(w.x, w.z);
			return w;
		}

		/// <summary>End Turn, yes to each warning, then frames until the player's next turn.</summary>
		static void EndTurn()
		{
			int turn = GameController.CurrentTurn;
			UICamera.Notify(GameObject.Find("Image Button EndTurn"), "OnClick", null);
			for (GameObject yes; (yes = GameObject.Find("Image Button PaperTick")) != null; )
				UICamera.Notify(yes, "OnClick", null);
			PlayToTurnAfter(turn);
		}

		/// <summary>Frames until the player's turn after the given one.</summary>
		static void PlayToTurnAfter(int turn)
		{
			for (int i = 0; i < 5000 && !(GameController.CurrentTurn > turn && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn); i++)
			{
				UnityHost.RunFrame();
				// An AI's offer (peace after a war declaration) waits for the player's answer and for
				// the screen, once open, to close.
				GameObject decline = GameObject.Find("Image Button Decline");
				if (decline != null && UIManager.CurrentScreen == UIManager.NextScreen)
				{
					UICamera.Notify(decline, "OnClick", null);
					UICamera.Notify(GameObject.Find("Image Button Tick"), "OnClick", null);
				}
			}
		}

		[Fact]
		public void AStackTappedAndRightClickedToAHexMovesThereWhenTheTurnEnds()
		{
			FreshProgram.Run(typeof(ArmyJobTests), nameof(MoveAStack));
		}

		static void MoveAStack()
		{
			Player human = StartGame();
			UnitStack stack = UnitStack.OfPlayer(human).First(s => s.LastMapPos == new SPos(80, 100));
			LookAt(stack.WorldPos);

			Click(stack.Avatar.GetBannerWorldPos(), 0);
			Assert.Same(stack, StackUIManager.SelectedStack);
			var target = new SPos(83, 100);
			Click(Ground(target), 1);
			Assert.Equal(target, stack.DestinationSquare);

			EndTurn();
			Assert.Equal(2, GameController.CurrentTurn);
			Assert.Equal(target, stack.LastMapPos);
		}
			/// <summary>A button of the stack display (the menus' choices are hidden until their button opens them).</summary>
		static void Press(string name)
		{
			UICamera.Notify(GameObject.Find(name), "OnClick", null);
			UnityHost.RunFrame();
		}

		[Fact]
		public void TheArmyPanelCancelsTheMoveSetsTheBattlePlanAndPutsTheStackToSleep()
		{
			FreshProgram.Run(typeof(ArmyJobTests), nameof(UseTheArmyPanel));
		}

		static void UseTheArmyPanel()
		{
			Player human = StartGame();
			UnitStack stack = UnitStack.OfPlayer(human).First(s => s.LastMapPos == new SPos(80, 100));
			LookAt(stack.WorldPos);
			Click(stack.Avatar.GetBannerWorldPos(), 0);
			Click(Ground(new SPos(83, 100)), 1);
			Assert.NotNull(stack.HexPath);

			Press("Image Button Cancel");
			Assert.Null(stack.HexPath);

			Press("Image Button Battle Plan");
			Press("Defend Button");
			Assert.All(stack.Units, u => Assert.Equal(UnitBattlePlan.Defend, u.BattlePlan));

			Press("Image Button Command");
			Press("Sleep");
			Assert.True(stack.Sleep);
		}

		[Fact]
		public void TheArmyPanelsSettlementButtonFoundsASettlementWhereTheSpearmenStand()
		{
			FreshProgram.Run(typeof(ArmyJobTests), nameof(FoundASettlement));
		}

		static void FoundASettlement()
		{
			Player human = StartGame();
			UnitStack stack = UnitStack.OfPlayer(human).First(s => s.LastMapPos == new SPos(80, 100));
			LookAt(stack.WorldPos);
			Click(stack.Avatar.GetBannerWorldPos(), 0);

			Press("Image Button Settlement");
			Settlement settlement = Settlement.Map.Get(new SPos(80, 100));
			Assert.NotNull(settlement);
			Assert.Same(human, settlement.Owner);
			Assert.Same(settlement.GarrisonStack, StackUIManager.SelectedStack);
		}

		[Fact]
		public void AnUndefendedTownTakenByAnArmyIsSackedFromTheCapturePanel()
		{
			FreshProgram.Run(typeof(ArmyJobTests), nameof(CaptureATown));
		}

		static void CaptureATown()
		{
			Player human = StartGame();
			UnitStack stack = UnitStack.OfPlayer(human).First(s => s.LastMapPos == new SPos(80, 100));
			// Yan's stack beside it founds the town its orders for the turn aim at, and disbands the
			// garrison, as its owner's commands would.
			Settlement town = SettlementHelper.FoundSettlement(UnitStack.Map.GetFirst(new SPos(81, 99)), -1);
			foreach (GameUnit gu in town.GarrisonStack.Units.ToList())
				StackHelper.DisbandUnit(gu, false);
			// War is declared as the diplomacy screen declares it (its screen is another job's).
			human.Relations.DeclareWar(town.Owner, town.Square, WarRecord.Reason.Attack);
			LookAt(stack.WorldPos);
			Click(stack.Avatar.GetBannerWorldPos(), 0);
			Click(Ground(town.Square), 1);
			Assert.Equal(town.Square, stack.DestinationSquare);

			EndTurn();
			Assert.Equal(2, GameController.CurrentTurn);
			Assert.Same(human, town.Owner);
			Assert.Equal(SettlementCaptureAction.Undecided, town.CaptureAction);

			// Holding the world's one settlement wins the game on this small data: the player plays on.
			for (int i = 0; i < 120 && UIManager.CurrentScreen != UIManager.Screen.VictoryDefeat; i++)
				UnityHost.RunFrame();
			UICamera.Notify(GameObject.Find("Image Button Carry on Playing"), "OnClick", null);
			for (int i = 0; i < 60; i++)
				UnityHost.RunFrame();
			// The town opened from the HUD's list of settlements (a double click on its row) shows the
			// capture choice.
			UICamera.Notify(GameObject.Find("Tab_Cities"), "OnClick", null);
			UILabel row = Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().Single(l => l.name == "Label (Settlement Name)" && l.text == town.Name);
			UICamera.Notify(row.transform.parent.gameObject.GetChildByName("ButtonBG"), "OnDoubleClick", null);
			for (int i = 0; i < 60; i++)
				UnityHost.RunFrame();
			// The capture panel's tick (the city screen has others).
			int money = human.Money;
			GameObject sack = GameObject.Find("Checkbox_Sack");
			Transform panel = sack.transform;
			while (panel.gameObject.GetChildByName("Image Button PaperTick") == null)
				panel = panel.parent;
			UICamera.Notify(sack, "OnClick", null);
			UICamera.Notify(panel.gameObject.GetChildByName("Image Button PaperTick"), "OnClick", null);
			Assert.Equal(SettlementCaptureAction.Resolved, town.CaptureAction);
			Assert.True(human.Money > money);
		}

		[Fact]
		public void AnArmysBannerSeenCloseUpThenReusedForAGarrisonSeenFromAfarShowsItsFarLook()
		{
			FreshProgram.Run(typeof(ArmyJobTests), nameof(FoundASettlementFromAfar));
		}

		/// <summary>
		/// The army seen close up for two seconds, its banner faded to the near look; then, from high
		/// above, the army founds a settlement: its banner goes back to the pool and the new garrison
		/// takes it up, far from the view, where the banner's panel shows the far texture whole.
		/// </summary>
		static void FoundASettlementFromAfar()
		{
			Player human = StartGame();
			UnitStack stack = UnitStack.OfPlayer(human).First(s => s.LastMapPos == new SPos(80, 100));
			CameraController.Instance.LookAt(stack.WorldPos, Vector3.zero, 100f, true);
			for (int i = 0; i < 60; i++)
				UnityHost.RunFrame();
			Click(stack.Avatar.GetBannerWorldPos(), 0);
			LookAt(stack.WorldPos);
			Press("Image Button Settlement");
			for (int i = 0; i < 60; i++)
				UnityHost.RunFrame();

			Vector3 at = Settlement.Map.Get(new SPos(80, 100)).GarrisonStack.Avatar.GetBannerWorldPos();
			MeshRenderer banner = Object.FindObjectsOfType(typeof(MeshRenderer)).Cast<MeshRenderer>()
				.Single(r => r.name.StartsWith("Stack Banner") && r.gameObject.activeInHierarchy && r.transform.position == at);
			Assert.Equal(1f, banner.sharedMaterials[1].GetFloat("_FarTextureAmount"));
		}

		static int Soldiers(UnitStack st) { return st.Units.Sum(u => u.NumLiveElements); }

		[Fact]
		public void AnAttackOrderStartsARealTimeBattleThatPausesAndPlaysOnFromTheBattleHud()
		{
			FreshProgram.Run(typeof(ArmyJobTests), nameof(AttackAndWatchTheBattle));
		}

		static void AttackAndWatchTheBattle()
		{
			Player human = StartGame();
			UnitStack stack = UnitStack.OfPlayer(human).First(s => s.LastMapPos == new SPos(80, 100));
			UnitStack enemy = UnitStack.Map.GetFirst(new SPos(79, 98));
			LookAt(stack.WorldPos);
			Click(stack.Avatar.GetBannerWorldPos(), 0);
			Click(Ground(enemy.LastMapPos), 1);
			// Attacking a faction at peace asks to declare war.
			UICamera.Notify(GameObject.Find("Image Button PaperTick"), "OnClick", null);
			Assert.True(human.Relations.AtWar(enemy.Player));
			Assert.Equal(enemy.LastMapPos, stack.DestinationSquare);

			UICamera.Notify(GameObject.Find("Image Button EndTurn"), "OnClick", null);
			for (GameObject yes; (yes = GameObject.Find("Image Button PaperTick")) != null; )
				UICamera.Notify(yes, "OnClick", null);
			for (int i = 0; i < 600 && BattleManager.CurrentBattles.Count == 0; i++)
				UnityHost.RunFrame();
			BattleInstance battle = Assert.Single(BattleManager.CurrentBattles);
			Assert.False(battle.IsQuickBattle);
			Assert.Equal("BattleTension", SoundManager.CurrentMusicSet.Name);
			int ours = Soldiers(stack), theirs = Soldiers(enemy);

			UICamera.Notify(GameObject.Find("Image Button BattlePauseButton"), "OnClick", null);
			for (int i = 0; i < 60; i++)
				UnityHost.RunFrame();
			Assert.True(GameController.IsPaused);
			Assert.Equal(ours, Soldiers(stack));
			Assert.Equal(theirs, Soldiers(enemy));

			// The player jumps to the battle from its icon and watches it to its end close up, its
			// soldiers shown as models; then the view goes back up while the turn plays out to the next.
			var errors = new List<string>();
			UnityHost.Logged += (text, type) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(text); };
			UICamera.Notify(battle.Indicator.InstanceObject, "OnClick", null);
			UICamera.Notify(GameObject.Find("Image Button BattlePlayButton"), "OnClick", null);
			// The developer sends the stack off through the Dev menu's Action Test: its soldiers run to
			// the retreat point, the flight lasting until the last rank has gone.
			Gui.Click(360f, 94f);    // Action Test
			Dev.Tap(Camera.main.WorldToScreenPoint(Ground(stack.LastMapPos)));
			Gui.Click(100f, 475f);   // Flee
			GameUnit unit = stack.Units[0];
			for (int i = 0; i < 300 && unit.Elements.Count(el => el.Action == ElementAction.Flee) < unit.NumLiveElements; i++)
				UnityHost.RunFrame();
			Assert.Equal(UnitAction.Flee, unit.CurrentAction);
			Assert.Equal(unit.NumLiveElements, unit.Elements.Count(el => el.Action == ElementAction.Flee));
			Assert.True(stack.GetRetreatHex(out SPos retreat));
			Gui.Click(75f, 182f);    // Exit Editor
			// With the stack gone from the field the battle ends, well before its time limit, and
			// the stack stands on its retreat square.
			int models = 0;
			for (int i = 0; i < 600 && BattleManager.CurrentBattles.Count > 0; i++)
			{
				UnityHost.RunFrame();
				models = System.Math.Max(models, SoldierModelManager.ModelLevelCounts.Skip(1).Sum());
			}
			Assert.Empty(BattleManager.CurrentBattles);
			Assert.Equal(retreat, stack.LastMapPos);
			Assert.True((Camera.main.transform.position - Ground(battle.SeedPoint)).magnitude < 100f);
			Assert.True(models > 0);
			Assert.True(errors.Count == 0, string.Join("\n", errors.Distinct()));
			Assert.DoesNotContain(MyDebug.m_WarnList.SelectMany(l => l), d => d.m_msg.StartsWith("Attempting to get trigger"));
			// The player gets the battle's report, and the turn comes round to the player again.
			Assert.NotEmpty(human.Messages.OfType<BattleReportMessage>());
			LookAt(stack.WorldPos);
			PlayToTurnAfter(1);
			Assert.Equal(2, GameController.CurrentTurn);
			Assert.Equal(GameController.GamePhase.PlayerTurn, GameController.CurrentPhase);
			Assert.False(GameController.IsPaused);
		}

		[Fact]
		public void AnEncountersPanelShowsItsDemandAndRewardAndAcceptPaysTheReward()
		{
			FreshProgram.Run(typeof(ArmyJobTests), nameof(AcceptAnEncounter));
		}

		/// <summary>
		/// An abandoned camp lies on the faction leader's hex, as a scenario's start places them. The
		/// leader and the offer come with the turn's start; the calls are those of the turn's start
		/// (GameController.StartNewTurn, UpdateDisplayForPlayer), since what an ended turn brings
		/// (AI offers, battles) varies from run to run.
		/// </summary>
		static void AcceptAnEncounter()
		{
			Player human = StartGame();
			GameHelper.CheckAndAddNewLeaders();
			Leader leader = Leader.GetFactionLeader(human);
			MapEncounterInstance camp = MapEncounterInstance.Add(leader.Square, Irrelevant.Assets.Scripts.CoreTypes.MapEncounter.Encounters[0], new System.Random(1));
			MapEncounterInstance.Update();
			ListDisplay.UpdateMessages();

			Hud.Click("Tab_Events");
			EventMessage message = human.Messages.OfType<EncounterMessage>().Single();
			Hud.OpenMessage(message);
			const string panel = "Panel_CenterNotificationEncounter(Clone)";
			Assert.Equal(Irrelevant.Assets.Scripts.Data_Management.TextManager.Translate("ENC Demands Heading"), Hud.Label(panel, "Label (DemandsTitle)"));
			Assert.Equal(camp.GetEffectText(0, leader), Hud.Label(panel, "Label (MoneyReward)"));

			int money = human.Money;
			Hud.Click(panel, "Image Button PaperTick");
			Assert.InRange(human.Money - money, 50, 150);
			Assert.Null(MapEncounterInstance.GetEncounterInHex(camp.Hex));
		}
	}
}
