using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The HUD's message list and the message panels, in the started game.</summary>
	[Collection("Game")]
	public class MessageJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public MessageJobTests(StartedGame game)
		{
			this.game = game;
		}

		/// <summary>On turn 1 the player has met the other factions: one message each.</summary>
		[Fact]
		public void AMessageClickedInTheListOpensItsPanelWhichStepsToTheNextAndClosesOnEsc() => game.Run(() =>
		{
			Player human = GameController.CurrentPlayer;
			Hud.Click("Tab_Events");
			GameObject[] rows = GameObject.Find("Panel_LeftList(Clone)").GetComponentsInChildren<Transform>()
				.Where(t => t.name == "ButtonBG").Select(t => t.gameObject).ToArray();
			Assert.Equal(human.Messages.Count(), rows.Length);
			Assert.True(rows.Length > 1);
			Assert.True(GameObject.Find("Sprite_MessageGlow") != null);

			Hud.Click(rows[0]);
			Assert.True(FactionMessagePanel.IsOpen());
			const string panel = "Panel_CenterNotificationFactionEvent(Clone)";
			Assert.Equal(human.Messages.First().Name, Hud.Label(panel, "Label NotificationHeader"));
			string first = Hud.Label(panel, "Faction Label 1");
			Assert.Contains(Player.Players, p => p.Faction.FullName == first);
			Hud.Click(panel, "Button Message Next");
			Assert.True(FactionMessagePanel.IsOpen());
			Assert.NotEqual(first, Hud.Label(panel, "Faction Label 1"));

			Hud.Key(KeyCode.Escape);
			Assert.False(FactionMessagePanel.IsOpen());
		});

		/// <summary>
		/// A turn with no messages while the messages tab shows disables the tab; the next turn's
		/// messages enable it again. The two calls are the ones the game makes at each turn's start
		/// (GameController.UpdateDisplayForPlayer).
		/// </summary>
		[Fact]
		public void TheMessagesTabIsEnabledAgainWhenMessagesCome() => game.Run(() =>
		{
			Player human = GameController.CurrentPlayer;
			var tab = GameObject.Find("Tab_Events").GetComponent<UIColorTab>();
			Hud.Click(tab.gameObject);
			EventMessage[] messages = human.Messages.ToArray();
			foreach (EventMessage m in messages)
				human.RemoveMessage(m);
			ListDisplay.UpdateMessages();
			ListDisplay.ShowMessagesIfAny();
			Assert.False(tab.isEnabled);

			foreach (EventMessage m in messages)
				human.AddMessage(m);
			ListDisplay.UpdateMessages();
			ListDisplay.ShowMessagesIfAny();
			Assert.True(tab.isEnabled);
		});

		/// <summary>
		/// A random event in a known computer faction's settlement (rolled at each turn's start) is
		/// news for the player: its message opens the faction-news panel. A game of its own, as it
		/// adds a settlement and a message.
		/// </summary>
		[Fact]
		public void AnEventInAnotherFactionsSettlementOpensTheFactionNewsPanel() => new StartedGame().Run(() =>
		{
			Player human = GameController.CurrentPlayer;
			Player ai = Player.Players.First(p => p.IsAI && human.Relations.Known(p));
			UnitStack stack = UnitStack.Stacks.First(s => s.Player == ai && !s.InGarrison && SettlementHelper.CanFoundSettlement(ai, s.LastMapPos));
			RandomEvent.GetFromID("Flood").Happen(SettlementHelper.FoundSettlement(stack, -1));
			ListDisplay.UpdateMessages();
			Hud.Click("Tab_Events");
			EventMessage message = human.Messages.OfType<OtherFactionEventMessage>().Single();
			Hud.OpenMessage(message);
			Assert.Equal(ai.Faction.FullName, Hud.Label("Panel_CenterNotificationEventTP(Clone)", "Faction Label 1"));
		});
	}

	/// <summary>A leader's message (a game of its own: it adds a message the other tests would see first).</summary>
	[Collection("Game")]
	public class LeaderMessageJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public LeaderMessageJobTests(StartedGame game)
		{
			this.game = game;
		}

		/// <summary>
		/// The new faction leader comes with turn 2; the two calls are those of the turn's start
		/// (GameController.StartNewTurn, UpdateDisplayForPlayer), since ending a turn takes some 2000
		/// frames here. A single click on a leader's message only moves the camera to him; a
		/// double-click on the map opens his panel.
		/// </summary>
		[Fact]
		public void ALeadersMessageDoubleClickedOnTheMapOpensHisPanel() => game.Run(() =>
		{
			GameHelper.CheckAndAddNewLeaders();
			ListDisplay.UpdateMessages();
			Leader leader = Leader.GetFactionLeader(GameController.CurrentPlayer);
			Hud.Click("Tab_Events");
			EventMessage message = GameController.CurrentPlayer.Messages.OfType<LeaderMessage>().Single();
			Hud.OpenMessage(message);
			const string panel = "Panel_CenterNotificationLeader(Clone)";
			Assert.NotNull(GameObject.Find(panel));
			Assert.Equal(leader.Name, Hud.Label(panel, "Label NotificationHeader"));
			Hud.Click(panel, "Image Button PaperTick");
			Assert.Null(GameObject.Find(panel));
		});
	}
}
