using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	[Collection("Game")]
	public class CityJobTests
	{
		/// <summary>
		/// The start gives the players stacks but no settlements: the human's next stack that may
		/// found a settlement founds one, as the stack panel's settlement button does.
		/// </summary>
		static Settlement Found()
		{
			Player human = GameController.CurrentPlayer;
			UnitStack stack = UnitStack.Stacks.First(s => s.Player == human && !s.InGarrison && SettlementHelper.CanFoundSettlement(human, s.LastMapPos));
			Settlement settlement = SettlementHelper.FoundSettlement(stack, -1);
			ListDisplay.UpdateSettlements();
			ListDisplay.UpdateStacks();
			UnityHost.RunFrame();
			return settlement;
		}

		/// <summary>The row of the settlement in the HUD's list of settlements (its cities tab).</summary>
		static GameObject ListRow(Settlement settlement)
		{
			UICamera.Notify(GameObject.Find("Tab_Cities"), "OnClick", null);
			UILabel name = Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().Single(l => l.name == "Label (Settlement Name)" && l.text == settlement.Name);
			return name.transform.parent.gameObject.GetChildByName("ButtonBG");
		}

		static void Frames(int n)
		{
			for (int i = 0; i < n; i++)
				UnityHost.RunFrame();
		}

		static void Click(string name)
		{
			UICamera.Notify(GameObject.Find(name), "OnClick", null);
			UnityHost.RunFrame();
		}

		/// <summary>Double-clicks the settlement's row in the HUD's list, as the player opens it, and waits for the screen.</summary>
		static void Open(Settlement settlement)
		{
			UICamera.Notify(ListRow(settlement), "OnDoubleClick", null);
			Frames(60);
		}

		static string Text(string label)
		{
			return GameObject.Find(label).GetComponent<UILabel>().text;
		}

		[Fact]
		public void ASettlementOpenedFromTheListIsSteppedToRenamedAutomanagedAndDetailed()
		{
			new StartedGame().Run(ManageASettlement);
		}

		static void ManageASettlement()
		{
			Settlement capital = Found();
			Settlement town = Found();

			Open(capital);
			Assert.Equal(UIManager.Screen.Settlement, UIManager.CurrentScreen);
			Assert.Equal(capital.Name, Text("Label SettlementName"));

			Click("Image Button SettlementRight");
			Frames(60);
			Assert.Same(town, CityCommon.CurrentSettlement);
			Assert.Equal(town.Name, Text("Label SettlementName"));

			GameObject.Find("Label SettlementName").GetComponent<UIInput>().value = "Riverside";
			Assert.Equal("Riverside", town.Name);
			Assert.NotNull(ListRow(town));

			AutoManageSetting before = town.AutoManagement;
			Click("Image Button ManageRight");
			Assert.Equal(before + 1, town.AutoManagement);

			Click("Button Money");
			Assert.Equal(CityCommon.Mode.Details, CityCommon.CurrentMode);

			Click("Image Button Tick");
			Frames(60);
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
		}

		/// <summary>The growth button in the settlement's stats opens the details on the population page, where growth is.</summary>
		[Fact]
		public void TheGrowthButtonOpensTheGrowthDetails()
		{
			new StartedGame().Run(GrowthDetails);
		}

		static void GrowthDetails()
		{
			Open(Found());
			Click("Button Growth");
			Assert.Equal(CityCommon.Mode.Details, CityCommon.CurrentMode);
			Assert.Equal(DetailsPanel.DetailSet.Population, DetailsPanel.CurrentDetailSet());
		}

		/// <summary>A click on the town's name tab on the map opens it; F1 there opens the settlement's help page.</summary>
		[Fact]
		public void AClickOnATownsTabOnTheMapOpensItAndF1ItsHelpPage()
		{
			new StartedGame().Run(OpenFromTheTab);
		}

		static void OpenFromTheTab()
		{
			Settlement town = Found();
			CameraController.Instance.LookAt(town.WorldPos, Vector3.zero, 1500f, true);
			Frames(2);
			Input.mousePosition = Camera.main.WorldToScreenPoint(GameObject.Find("OE_UI_SettlementTab(Clone)").transform.position);
			Frames(1);
			Input.SetMouseButton(0, true);
			Frames(1);
			Input.SetMouseButton(0, false);
			Frames(60);
			Assert.Equal(UIManager.Screen.Settlement, UIManager.CurrentScreen);
			Assert.Same(town, CityCommon.CurrentSettlement);

			Hud.Key(KeyCode.F1);
			Assert.Contains("HPTitle Terrain Improvement", Hud.Label("Panel_HelpScreen(Clone)", "Label Title"));   // the screen opens on the land around the town
		}

		[Fact]
		public void ATownButNotTheCapitalIsDisbandedIntoSettlersOnItsHex()
		{
			new StartedGame().Run(DisbandATown);
		}

		static void DisbandATown()
		{
			Settlement capital = Found();
			Settlement town = Found();

			// The capital may not be disbanded: its button asks nothing.
			Open(capital);
			Click("Image Button Relocate");
			Assert.Null(GameObject.Find("Panel_ConfirmationOptionLrg(Clone)"));

			Click("Image Button SettlementRight");
			Frames(60);
			Click("Image Button Relocate");
			Click("Panel_ConfirmationOptionLrg(Clone)/Image Button PaperTick");
			Frames(60);

			Assert.DoesNotContain(town, Settlement.Settlements);
			UnitStack settlers = Assert.Single(UnitStack.Stacks, s => s.LastMapPos == town.Square);
			Assert.Same(capital.Owner, settlers.Player);
			Assert.Contains(settlers.Units, u => u.UnitType.Has(CapabilityType.FoundSettlement));
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
		}

		[Fact]
		public void ADisbandedTownsGatesAreNoLongerMarkedOnTheMap()
		{
			new StartedGame().Run(DisbandATownWithGates);
		}

		/// <summary>The hexes outside a settlement's gates, where roads meet its walls, are marked while it stands.</summary>
		static void DisbandATownWithGates()
		{
			Found();
			Settlement town = Found();
			List<SPos> gates = town.SettlementDescription.Gates.Select(g => g.GetOutsidePosition(town.Square)).ToList();
			Assert.NotEmpty(gates);
			Assert.All(gates, g => Assert.True(Settlement.OuterGates[g]));

			Open(town);
			Click("Image Button Relocate");
			Click("Panel_ConfirmationOptionLrg(Clone)/Image Button PaperTick");
			Frames(60);

			Assert.DoesNotContain(town, Settlement.Settlements);
			Assert.All(gates, g => Assert.False(Settlement.OuterGates[g]));
		}

		/// <summary>
		/// A settlement in turmoil says so in an OK box when opened. Once that box is closed with its
		/// button, Escape on a later question (disbanding a town) leaves the question on screen.
		/// </summary>
		[Fact]
		public void AfterTheTurmoilNoticeIsClosedEscapeLeavesTheNextQuestionOpen()
		{
			new StartedGame().Run(TurmoilNoticeThenQuestion);
		}

		static void TurmoilNoticeThenQuestion()
		{
			Settlement capital = Found();
			Settlement town = Found();
			capital.TurmoilTurnsLeft = 2;
			Open(capital);
			Click("Panel_ConfirmationOK(Clone)/Image Button PaperTick");
			Assert.Null(GameObject.Find("Panel_ConfirmationOK(Clone)"));

			Click("Image Button SettlementRight");
			Frames(60);
			Click("Image Button Relocate");
			Hud.Key(KeyCode.Escape);
			Assert.NotNull(GameObject.Find("Panel_ConfirmationOptionLrg(Clone)"));
			Click("Panel_ConfirmationOptionLrg(Clone)/Image Button PaperTick");
			Frames(60);
			Assert.DoesNotContain(town, Settlement.Settlements);
		}

		/// <summary>The building's card in the construction panel's groups (not in its queue).</summary>
		static BuildingCard Card(string buildingID)
		{
			return Object.FindObjectsOfType(typeof(BuildingCard)).Cast<BuildingCard>().Single(c => c.QueueItem == null && c.Building != null && c.Building.ID == buildingID);
		}

		[Fact]
		public void ABuildingIsQueuedFromTheConstructionPanelCancelledFromTheQueueAndOnceBuiltDemolished()
		{
			new StartedGame().Run(ConstructAndCancel);
		}

		static void ConstructAndCancel()
		{
			Settlement capital = Found();
			Player human = capital.Owner;
			int money = human.Money;
			Open(capital);
			Click("Button Construction");

			UICamera.Notify(Card("Barracks").gameObject, "OnClick", null);
			Frames(30);
			Click("Image Button BuildBuilding");
			BuildingQueue.QueueItem item = Assert.Single(capital.InternalBuildQueue.Items);
			Assert.Equal("Barracks", item.Building.ID);
			Assert.Equal(money - item.Building.ConstructionCost, human.Money);

			BuildingCard queued = Object.FindObjectsOfType(typeof(BuildingCard)).Cast<BuildingCard>().Single(c => c.QueueItem == item);
			UICamera.currentTouchID = -2;   // the right button
			UICamera.Notify(queued.gameObject, "OnClick", null);
			UICamera.currentTouchID = -1;
			Assert.Empty(capital.InternalBuildQueue.Items);
			Assert.Equal(money, human.Money);

			// Built over the turns: the settlements' part of each turn builds (a whole End Turn also
			// runs the AI players' turns and battles, minutes of frames here).
			Click("Image Button BuildBuilding");
			for (int turn = 0; turn < 10 && capital.InternalBuildQueue.Items.Count > 0; turn++)
				Settlement.StartTurnUpdateForAll();
			Facility barracks = Assert.Single(capital.Facilities, f => f.Type.ID == "Barracks");
			Click("Constructed Tab");
			UICamera.Notify(Card("Barracks").gameObject, "OnClick", null);
			Frames(30);
			Click("Image Button BuildBuilding");
			Click("Panel_ConfirmationOption(Clone)/Image Button PaperTick");
			Assert.DoesNotContain(barracks, capital.Facilities);
			Assert.DoesNotContain(barracks, capital.SlotUsage);
		}

		/// <summary>A settlement in turmoil (as after a capture) may not demolish a building: the delete button asks nothing.</summary>
		[Fact]
		public void NoBuildingIsDemolishedWhileTheSettlementIsInTurmoil()
		{
			new StartedGame().Run(DemolishInTurmoil);
		}

		static void DemolishInTurmoil()
		{
			Settlement capital = Found();
			Open(capital);
			Click("Button Construction");
			UICamera.Notify(Card("Barracks").gameObject, "OnClick", null);
			Frames(30);
			Click("Image Button BuildBuilding");
			for (int turn = 0; turn < 10 && capital.InternalBuildQueue.Items.Count > 0; turn++)
				Settlement.StartTurnUpdateForAll();
			Facility barracks = Assert.Single(capital.Facilities, f => f.Type.ID == "Barracks");

			capital.TurmoilTurnsLeft = 2;
			Click("Constructed Tab");
			UICamera.Notify(Card("Barracks").gameObject, "OnClick", null);
			Frames(30);
			Click("Image Button BuildBuilding");
			Assert.Null(GameObject.Find("Panel_ConfirmationOption(Clone)"));
			Assert.Contains(barracks, capital.Facilities);
		}

		static List<ImprovementCard> ImprovementCards()
		{
			return Object.FindObjectsOfType(typeof(ImprovementCard)).Cast<ImprovementCard>().ToList();
		}

		static SPos Hex(ImprovementCard card)
		{
			return SMap.WorldToSquare(card.WorldPos.x, card.WorldPos.z);
		}

		[Fact]
		public void AFarmAndAnExternalBuildingAreQueuedOnTheMapAroundTheSettlementCancelledAndBuilt()
		{
			new StartedGame().Run(ImproveTheLand);
		}

		static void ImproveTheLand()
		{
			Settlement capital = Found();
			Open(capital);

			// The screen opens on the farms: a card on each hex that may be farmed (one clear of the
			// other players' stacks, which stop the work).
			ImprovementCard farm = ImprovementCards().First(c => UnitStack.GetStackAt(Hex(c)) == null);
			SPos farmHex = Hex(farm);
			UICamera.Notify(farm.gameObject, "OnClick", null);
			BuildingQueue.QueueItem queued = Assert.Single(capital.FarmImprovementQueue.Items);
			Assert.Equal(farmHex, queued.Pos);
			Assert.Equal(TerrainImprovement.Type.Farm, queued.Improvement.ImprovementType);
			farm = ImprovementCards().Single(c => Hex(c) == farmHex);
			Assert.Equal(ImprovementCard.Status.Queued, farm.CurrentStatus);
			UICamera.Notify(farm.gameObject, "OnClick", null);
			Assert.Empty(capital.FarmImprovementQueue.Items);

			// Queued again and worked over the settlements' turns (see the construction test), the
			// hex becomes farmland.
			UICamera.Notify(ImprovementCards().Single(c => Hex(c) == farmHex).gameObject, "OnClick", null);
			TerrainType farmland = queued.Improvement.GetNewType(SMap.Current.GetTerrain(farmHex));
			for (int turn = 0; turn < 10 && capital.FarmImprovementQueue.Items.Count > 0; turn++)
				Settlement.StartTurnUpdateForAll();
			Assert.Contains(farmHex, capital.FarmImprovements);
			Assert.Same(farmland, SMap.Current.GetTerrain(farmHex));
			Assert.Equal("Farmland", farmland.ID);

			Click("Image Button Buildings");
			ImprovementCard site = ImprovementCards().First(c => c.Building != null && UnitStack.GetStackAt(Hex(c)) == null);
			SPos siteHex = Hex(site);
			UICamera.Notify(site.gameObject, "OnClick", null);
			Click("Image Button BuildBuilding");
			queued = Assert.Single(capital.ExternalBuildQueue.Items);
			Assert.Equal(siteHex, queued.Pos);
			Assert.Equal("Watchtower", queued.Building.ID);
			UICamera.Notify(ImprovementCards().Single(c => Hex(c) == siteHex && c.CurrentStatus == ImprovementCard.Status.Queued).gameObject, "OnClick", null);
			Click("Image Button Destroy");
			Assert.Empty(capital.ExternalBuildQueue.Items);

			UICamera.Notify(ImprovementCards().Single(c => Hex(c) == siteHex).gameObject, "OnClick", null);
			Click("Image Button BuildBuilding");
			for (int turn = 0; turn < 10 && capital.ExternalBuildQueue.Items.Count > 0; turn++)
				Settlement.StartTurnUpdateForAll();
			Facility watchtower = Assert.Single(capital.Facilities, f => f.Type.ID == "Watchtower");
			Assert.Equal(siteHex, watchtower.ExtBuilding.Square);
		}

		[Fact]
		public void TheTechScreenSetsTheChosenTechnologyResearching()
		{
			new StartedGame().Run(ResearchATechnology);
		}

		static void ResearchATechnology()
		{
			Click("Image Button Tech");
			Frames(60);
			Assert.Equal(UIManager.Screen.Tech, UIManager.CurrentScreen);

			Technology agriculture = Technology.Items.Find(t => t.ID == "Agriculture");
			// The Power tab shows Agriculture only as another branch's card: its Select button is disabled and takes no click.
			ClickCard(agriculture);
			Assert.Null(GameController.CurrentPlayer.TechManager.GetCurrentItem(agriculture.TechBranch));

			Click("Tab Craft");
			ClickCard(agriculture);

			Assert.Same(agriculture, GameController.CurrentPlayer.TechManager.GetCurrentItem(agriculture.TechBranch));
			Assert.Empty(StartedGame.Errors);
		}

		/// <summary>The technology's card on the tech screen clicked, then its Select button.</summary>
		static void ClickCard(Technology tech)
		{
			UISprite icon = Object.FindObjectsOfType(typeof(UISprite)).Cast<UISprite>().Single(s => s.name == "Sprite (TechIcon)" && s.spriteName == tech.IconName);
			UICamera.Notify(icon.transform.parent.gameObject.GetChildByName("Sprite (TechCardBG)"), "OnClick", null);
			Click("Image Button Select tech");
		}

		/// <summary>The edict screen's row of the edict, in its list of available or issued edicts.</summary>
		static GameObject EdictRow(Edict edict)
		{
			UILabel name = Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().Single(l => l.name == "Label (Edict)" && l.text == edict.ScreenName);
			return name.transform.parent.gameObject.GetChildByName("ButtonBG");
		}

		[Fact]
		public void AnEdictIsIssuedAndCancelledFromTheEdictScreen()
		{
			new StartedGame().Run(IssueAndCancelAnEdict);
		}

		static void IssueAndCancelAnEdict()
		{
			Player human = GameController.CurrentPlayer;
			Click("Image Button Edicts");
			Frames(60);
			Assert.Equal(UIManager.Screen.Edicts, UIManager.CurrentScreen);

			Edict festival = Edict.GetFromID("Festival");
			UICamera.Notify(EdictRow(festival), "OnClick", null);
			Click("Image Button IssueEdict");
			Assert.Contains(festival, human.Edicts.IssuedEdicts);

			UICamera.Notify(EdictRow(festival), "OnClick", null);
			Click("Image Button CancelEdict");
			Assert.DoesNotContain(festival, human.Edicts.IssuedEdicts);
			Assert.Empty(StartedGame.Errors);
		}


		static UnitCard UnitCard(System.Func<UnitCard, bool> which)
		{
			return Object.FindObjectsOfType(typeof(UnitCard)).Cast<UnitCard>().Single(which);
		}

		[Fact]
		public void AUnitRecruitedInASettlementJoinsItsGarrisonAndIsCancelledFromItsCard()
		{
			new StartedGame().Run(RecruitAndCancel);
		}

		static void RecruitAndCancel()
		{
			Settlement capital = Found();
			Player human = capital.Owner;
			int money = human.Money, population = capital.PopManager.TotalPopulation, units = capital.GarrisonStack.NumUnits;
			Open(capital);
			Click("Button Recruitment");

			UICamera.Notify(UnitCard(c => c.name == "Recruitable Type Card 0").gameObject, "OnClick", null);
			Frames(30);
			Click("Image Button BuildUnit");
			GameUnit recruit = capital.GarrisonStack.Units.Last();
			Assert.Equal(units + 1, capital.GarrisonStack.NumUnits);
			Assert.Equal(GameController.CurrentTurn, recruit.TurnRecruited);
			Assert.True(human.Money < money);
			Assert.Equal(population - recruit.UnitType.PopulationCost, capital.PopManager.TotalPopulation);

			UICamera.currentTouchID = -2;   // the right button
			UICamera.Notify(UnitCard(c => c.Unit == recruit).gameObject, "OnClick", null);
			UICamera.currentTouchID = -1;
			Assert.Equal(units, capital.GarrisonStack.NumUnits);
			Assert.Equal(money, human.Money);
			Assert.Equal(population, capital.PopManager.TotalPopulation);
		}

		[Fact]
		public void SwordsmenAreRecruitedAfterTheBarracksWithTheLeadersBodyguardInTownAndTheGateIsNamed()
		{
			new StartedGame().Run(RecruitSwordsmen);
		}

		static void RecruitSwordsmen()
		{
			Settlement capital = Found();
			// The new faction leader's bodyguard joins the capital's garrison, as at the start of turn 2.
			GameHelper.AddNewRandomLeaderAt(capital.Owner, true, false, Leader.NewLeaderAbilities.FullRangeRandom, capital.Square);
			Open(capital);
			Click("Button Construction");
			UICamera.Notify(Card("Barracks").gameObject, "OnClick", null);
			Frames(30);
			Click("Image Button BuildBuilding");
			for (int turn = 0; turn < 10 && capital.InternalBuildQueue.Items.Count > 0; turn++)
				Settlement.StartTurnUpdateForAll();

			// The garrison is full (the starting stack and the bodyguard): the Swordsmen are recruited at the gate.
			Click("Button Recruitment");
			Click("Image Button CycleRecruitmentRight");
			Assert.Contains(" : ### Missing Translations East Gate", Text("Label RecruitmentLocation"));
			UICamera.Notify(UnitCard(c => c.name.StartsWith("Recruitable") && c.gameObject.GetComponentInChild<UISprite>("Type", false).spriteName == "Card_Swordsmen").gameObject, "OnClick", null);
			Frames(30);
			// The Spearmen's models are made at the start; the Swordsman variant still needs the Spearman prefab they share.
			Assert.Contains("Soldiers/Prefabs/Spearman", (Dictionary<string, GameObject>)typeof(SoldierModel).GetField("prefabResources", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
			Click("Image Button BuildUnit");
			SPos gate = capital.SettlementDescription.Gates[0].GetOutsidePosition(capital.Square);
			Assert.Equal("Swordsmen", Assert.Single(UnitStack.GetStackAt(gate).Units).UnitType.ID);
			Assert.DoesNotContain(MyDebug.m_WarnList.SelectMany(l => l), d => d.m_msg == "Negative number of prefab requirements");
		}

		[Fact]
		public void TheMarketsCardSelectedOpensItsHint()
		{
			new StartedGame().Run(SelectTheMarket);
		}

		static void SelectTheMarket()
		{
			Settlement capital = Found();
			capital.Owner.TechManager.AddTechnology(Technology.Items.Find(t => t.ID == "Agriculture"), TechManager.InventionRecord.InventionMethod.Invented);
			Open(capital);
			Click("Button Construction");
			UICamera.Notify(Card("Market").gameObject, "OnClick", null);
			Frames(30);
			Assert.Equal("A market adds to the settlement's trade income.", Text("Panel_CenterNotificationHint(Clone)/Label Notification"));
			Assert.IsType<HintMessage>(capital.Owner.Messages.Last());
		}
	}
}
