using System.Linq;
using System.Threading;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>Diplomacy and negotiation with a computer faction, from the HUD of the started game.</summary>
	[Collection("Game")]
	public class DiplomacyJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public DiplomacyJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void AGiftOfferedToAFactionChosenOnTheDiplomacyScreenIsAcceptedAndPaid() => game.Run(() =>
		{
			Player human = GameController.CurrentPlayer;
			Hud.Click("Image Button Diplomacy");
			Assert.Equal(UIManager.Screen.Diplomacy, UIManager.CurrentScreen);
			Hud.Click(GameObject.Find("Dummy_DiplomacyFactionButtonTemplate(Clone)").GetChildByName("ButtonBG", true));
			Player other = Player.Players.Single(p => p.Faction.FullName == Hud.Label("Panel_CenterDiplomacyBG(Clone)", "Label (Faction Name)"));
			Hud.Click("Image Button IssueEdict");
			Assert.Equal(UIManager.Screen.Negotiation, UIManager.CurrentScreen);

			int money = human.Money, theirMoney = other.Money;
			Component payment = GameObject.Find("Trade Scroll SidePanel Left").GetComponentsInChildren<Component>(true)
				.First(c => c.GetType().Name == "PotentialOfferItem" && c.GetType().GetField("OfferItem").GetValue(c) is OfferSinglePayment);
			Hud.Click(payment.gameObject.GetChildByName("SlicedSprite (G_SlicedScrollPosition)"));
			Hud.Click("Image Button Propose");

			int paid = money - human.Money;
			Assert.True(paid > 0);
			Assert.Equal(theirMoney + paid, other.Money);
			Assert.Equal(human.Money.ToString(), GameObject.Find("Label Money").GetComponent<UILabel>().text);
			Assert.NotNull(GameObject.Find("Image Button NewOffer"));

			Hud.Click("Image Button Tick");
			Assert.Equal(UIManager.Screen.Diplomacy, UIManager.CurrentScreen);
			Hud.Click("Image Button Tick");
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
		});

		/// <summary>
		/// The computer's offer as OfferInitiator.SendOffer makes it on the AI thread (which only
		/// offers from turn 2 on): it waits for the map screen, has the screen opened on the main
		/// thread, waits for the answer and for the map again, then reads the answer into answer[0].
		/// Frames run until the screen shows the offer.
		/// </summary>
		static Thread SendFromTheAiThread(Negotiation neg, Response[] answer)
		{
			var aiThread = new Thread(() =>
			{
				while (UIManager.CurrentScreen != UIManager.Screen.Game) Thread.Sleep(10);
				NegotiationScreen.OpenForThreadedAIOfferToPlayer(neg);
				while (!NegotiationScreen.AIOfferResolved) Thread.Sleep(10);
				while (UIManager.CurrentScreen != UIManager.Screen.Game) Thread.Sleep(10);
				answer[0] = NegotiationScreen.LastResponse;
			});
			aiThread.Start();
			for (int i = 0; i < 500 && UIManager.CurrentScreen != UIManager.Screen.Negotiation; i++)
			{
				UnityHost.RunFrame();
				Thread.Sleep(1);
			}
			Hud.Frames(30);
			return aiThread;
		}

		[Fact]
		public void AComputerOfferFromTheAiThreadIsShownAndTheAnswerReachesThatThread() => game.Run(() =>
		{
			Player human = GameController.CurrentPlayer;
			Player ai = Player.Players.First(p => p.IsAI && human.Relations.Known(p));
			var neg = new Negotiation(ai, human);
			neg.AddOfferItem(new NegotiationSinglePayment(250, ai, human));
			neg.Message = "A gift";
			var answer = new Response[1];
			int money = human.Money;

			Thread aiThread = SendFromTheAiThread(neg, answer);
			Assert.Equal("A gift", GameObject.Find("Panel_TradeSpeechBox(Clone)").GetComponentInChildren<UILabel>().text);
			Hud.Click("Image Button Accept");
			Assert.Equal(money + 250, human.Money);
			Hud.Click("Image Button Tick");

			Assert.True(aiThread.Join(5000));
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
			Assert.Equal(Response.ResponseType.Accept, answer[0].Answer);
		});

		/// <summary>The player counters the computer's offer and proposes the counter: unchanged, the computer accepts it.</summary>
		[Fact]
		public void AComputerOfferIsCounteredAndTheComputerAnswersTheCounter() => game.Run(() =>
		{
			Player human = GameController.CurrentPlayer;
			Player ai = Player.Players.First(p => p.IsAI && human.Relations.Known(p));
			var neg = new Negotiation(ai, human);
			neg.AddOfferItem(new NegotiationSinglePayment(100, ai, human));
			var answer = new Response[1];
			int money = human.Money;

			Thread aiThread = SendFromTheAiThread(neg, answer);
			Hud.Click("Image Button Counter");
			Hud.Click("Image Button Propose");
			Assert.Equal(money + 100, human.Money);
			Assert.NotNull(GameObject.Find("Image Button NewOffer"));
			Hud.Click("Image Button Tick");

			Assert.True(aiThread.Join(5000));
			Assert.Equal(Response.ResponseType.Counter, answer[0].Answer);
			Assert.Same(human, answer[0].CounterOffer.Proposer);
			Assert.Same(neg, answer[0].CounterOffer.Previous);
		});

		/// <summary>
		/// The computer offers a defensive alliance and the player counters it unchanged: the
		/// alliance, now given by the counter's listener, binds each side to the other.
		/// </summary>
		[Fact]
		public void ADefensiveAllianceCounteredUnchangedAlliesBothSides() => game.Run(() =>
		{
			Player human = GameController.CurrentPlayer;
			Player ai = Player.Players.First(p => p.IsAI && human.Relations.Known(p) && !human.Relations.AtWar(p));
			var neg = new Negotiation(ai, human);
			neg.AddOfferItem(new NegotiationDefensiveAlliance(ai, human, neg, GeneralRules.LongAgreementTerm));
			var answer = new Response[1];

			Thread aiThread = SendFromTheAiThread(neg, answer);
			Hud.Click("Image Button Counter");
			Hud.Click("Image Button Propose");
			Hud.Click("Image Button Tick");

			Assert.True(aiThread.Join(5000));
			Assert.True(human.Relations.IsAlliedDefensively(ai));
			Assert.True(ai.Relations.IsAlliedDefensively(human));
		});
	}
}
