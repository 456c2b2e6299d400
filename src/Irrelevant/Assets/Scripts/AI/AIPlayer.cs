using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using static Irrelevant.Assets.Scripts.CoreTypes.MapEncounter;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Neutronium;

namespace Irrelevant.Assets.Scripts.AI
{
	public class AIPlayer
	{
		public readonly Player		Player;
		public Neutronium.FastRandom Random;
		public RelationshipManager	AIRelations;
		public IntellManager		IntellManager;
		public GlobalDirector		GlobalDirector;
		public ResearchManager		ResearchManager;
		public EdictManager			EdictManager;
		public FinanceManager		FinanceManager;
		public UnrestSuppressionPlanner	UnrestSuppressionPlanner;
		public ColonizationPlanner	ColonizationPlanner;
		public DefensePlanner		DefensePlanner;
		public AttackPlanner		AttackPlanner;
		public GatherUnusedUnitsPlanner GatherUnusedUnitsPlanner;
		public ExplorationPlanner	ExplorationPlanner;
		public SettlementPlanner	SettlementPlanner;

		/// <summary>
		/// Not saved, so OnDeserialized recreates it.
		/// </summary>
		[NonSerialized]
		List<ProductionRequest> productionRequests = new List<ProductionRequest>();
		/// <summary>
		/// Not saved; CreatePlannerLists rebuilds it from the planner fields.
		/// </summary>
		[NonSerialized]
		private List<StackPlannerBase> stackPlanners;

		public AIPlayer(Player p)
		{
			// this class is likely to contain objects implementing ISerializable and we're saving/loading via BinaryFormatter
			// - any such object that is not also a Unity Object will NOT have its ctor called during deserialization
			// thus all data members need to initialized at declaration
			// or in ctor, followed by setting fields of created objects to "this" in AIPlayer::OnDeserialized()
			Player = p;
			// Seeded from the game random so each AI player gets its own generator.
			Random = new FastRandom((int)GameController.GameRandom.Next());
			AIRelations = new RelationshipManager(this);
			IntellManager = new IntellManager(this);
			GlobalDirector = new GlobalDirector(this);
			ResearchManager = new ResearchManager(this);
			EdictManager = new EdictManager(this);
			FinanceManager = new FinanceManager(this);
			UnrestSuppressionPlanner = new UnrestSuppressionPlanner(this);
			ColonizationPlanner = new ColonizationPlanner(this);
			DefensePlanner = new DefensePlanner(this);
			AttackPlanner = new AttackPlanner(this);
			GatherUnusedUnitsPlanner = new GatherUnusedUnitsPlanner(this);
			ExplorationPlanner = new ExplorationPlanner(this);
			// Built before SettlementPlanner is created; the planner list holds only the six stack
			// planners.
			CreatePlannerLists();
			SettlementPlanner = new SettlementPlanner(this);
		}

		/// <summary>
		/// Used by protobuf-net; fields are then restored by OnDeserialized.
		/// </summary>
		private AIPlayer()
		{
			// protobuf-net
		}

		/// <summary>
		/// Every turn, this is run once for each AI player before any movement actually happens. It does all the key strategic thinking, allocating
		/// units to various planners, generating a list of desired city developments (where to build what) and allocating our economic (cash and
		/// production) resources to those different requests.  When this function is done we are merely waiting for turn execution to let us
		/// actually enact all our plans.
		/// </summary>
		public void DoTurn()
		{
			// Cleared first so requests left over from an interrupted earlier pass are not
			// approved this turn.
			productionRequests.Clear();
			// Turn planning uses temporary copy orders, while automanage below uses immediate
			// orders.
			Orders.SetTempCopyOrderMode();
			IntellManager.StartTurn();
			GlobalDirector.DoTurn();
			ResearchManager.DoTurn();
			AIRelations.DoTurn();
			AllocateStacksToPlanners();
			// Budgets depend on which stacks the planners claimed, so this must follow
			// AllocateStacksToPlanners.
			FinanceManager.SetBudgets();	// must be called after the AttackPlanner and DefencePlanner have been able allocate the units
			int constructionBudget = FinanceManager.ConsturctionBudget;
			int totalUpkeepBudget = FinanceManager.UpkeepIncreaseBudget;
			// Edicts spend from the same budgets by ref, so settlements and recruitment below see
			// only what remains.
			EdictManager.DoTurn(ref constructionBudget, ref totalUpkeepBudget);
			SettlementPlanner.DoTurn();
			// Settlements and recruitment only add requests; ApproveProduction below is where the
			// budgets are actually spent, in one pass over all requests.
			AISettlementManager.DoAllSettlements(this, constructionBudget, totalUpkeepBudget);
			MakeRecruitmentRequests(constructionBudget, totalUpkeepBudget);
			ProductionManager.ApproveProduction(this, productionRequests, ref constructionBudget, ref totalUpkeepBudget);
			// Emptied after approval so requests are not approved again.
			productionRequests.Clear();
			OrderStacks();
		}

		public void OnPlayerAdded()
		{
			// Keeps the relations data sized to the current number of players.
			AIRelations.OnNumPlayersChanged();		// needed so we don't try to examine relations with players that don't exist
		}

		/// <summary>
		/// Some war declarations are handled within the AI logic.  The declarations
		/// handled here are mostly for reactionary declarations to previous attacks committed by other empires.
		/// </summary>
		internal void MakeWarDeclarations()
		{
			// Nothing is declared if no player is marked for attack this turn.
			var enemies = AIRelations.AttackThisTurn;
			if (enemies.Count == 0)
				return;

			foreach (UnitStack unitStack in UnitStack.Stacks)
			{
				// Stacks not moving this turn cannot reach anyone, so their path is ignored.
				if (unitStack.NumHexesToMoveThisTurn() == 0)
					continue;

				foreach (SPos sp in unitStack.TurnPath)
				{
					// A hex holding a unit stack is checked for that stack's owner; only when it
					// holds none is a settlement owner considered.
					if (UnitStack.Map[sp])
					{
						var pl = UnitStack.Map.GetFirst(sp).Player;
						// War is declared only on players listed as targets this turn and not
						// already at war.
						if (!enemies.Contains(pl) || Player.Relations.AtWar(pl))
							continue;
						
						Player.Relations.DeclareWar(pl, null, WarRecord.Reason.Attack);
					}
					else if (Settlement.Map[sp])
					{
						var pl = Settlement.Map.Get(sp).Owner;
						if (enemies.Contains(pl) && !Player.Relations.AtWar(pl))
							Player.Relations.DeclareWar(pl, sp, WarRecord.Reason.Attack);
					}
				}
			}
		}

		public void AddProductionRequest(ProductionRequest pr)
		{
			productionRequests.Add(pr);
		}

		public bool OrderOnThisMachine()
		{
			// Outside LAN games everything is ordered here; in LAN a human player is ordered only
			// on the machine where it is local.
			if (GameController.MultiplayerType != GameController.GameType.LAN)
				return true;
			if (Player.IsHuman)
				return Player.IsLocal;
			return true;
		}

		// all auto-management for a settlement is in the city managers
		public void DoSettlementAutoManagement()
		{
			productionRequests.Clear();
			Orders.SetImmediateOrderMode();
			IntellManager.StartTurn();
			GlobalDirector.DoTurn();
			FinanceManager.SetBudgetsForAutomanage();
			int constructionBudget = FinanceManager.ConsturctionBudget;
			int totalUpkeepBudget = FinanceManager.UpkeepIncreaseBudget;
			SettlementPlanner.DoTurn();
			foreach (Settlement ths in Settlement.OfPlayer(Player))
			{
				// Settlements in turmoil get no farms or construction.
				if (ths.TurmoilTurnsLeft > 0)
					continue;
				if (Player.Automation.ManageFarming)
					AISettlementManager.BuildFarms(this, ths);
				// Construction runs only for settlements with a focus set; farming follows the
				// player's automation flag alone.
				if (ths.AutoManagement != AutoManageSetting.None)
					AISettlementManager.DoConstruction(this, ths, constructionBudget, totalUpkeepBudget);
			}
			ProductionManager.ApproveProduction(this, productionRequests, ref constructionBudget, ref totalUpkeepBudget);
			productionRequests.Clear();
		}

		internal bool WillAcceptEncounter(MapEncounterInstance enc, Leader ldr)
		{
			// On this difficulty the AI never accepts encounters.
			if (GameData.Current.DifficultyLevel == CoreGame.Rules.DifficultyLevel.Easy)
				return false;
			// Only encounters that add units to the army are gated by turn, strategy and upkeep
			// budget; all others are accepted.
			if (enc.EncounterType.EffectItems.Exists(x => x.type == RewardType.UnitsJoinArmy))
			{
				// Before turn 30 such encounters are always declined.
				if (GameController.CurrentTurn < 30)
					return false;	// too dangerous, always pass for now

				if (GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.Survival)
					return false;	// too weak
				
				// An upkeep budget below 50 means the new units could not be paid for.
				if (FinanceManager.UpkeepIncreaseBudget < 50)
					return false;	// can't afford units
			}

			MyDebug.Info("AI", Player.Faction.ShortName + " accepted encounter " + enc.EncounterType.ID + " at " + enc.Hex);
			return true;
		}

		//------------------------------------------------------------------
		// this is needed whenever you have a library object that implements ISerializable but is not also a Unity Object
		// when a library object does not have a constructor called during deserialization
		// that means no constructor gets called to add it's data members if they are initialized at declaration
		// and no constructor gets run if the library object is constructed
		// particularlly troublesome are References to member variable of a library object made in other library objects
		// we could invoke OnDeserialized logic via a [OnDeserialized] attribute (whereever the logic is implemented), but that doesn't work for older savegames
		// so instead we goto the top level object of a given object tree and set the object array or list to a brand new empty container
		// then InitializeForUse (or ctor) anything that needs it, and explicitly call OnDeserialized for every other library object in that structure

		public void OnDeserialized()
		{
			// The list is marked NonSerialized, so it is null after loading and must be recreated
			// before DoTurn or AddProductionRequest uses it.
			productionRequests = new List<ProductionRequest>();
			if (AIRelations == null)
				AIRelations = new RelationshipManager(this);
			else
				AIRelations.OnDeserialized(this);

			if (IntellManager == null)
				IntellManager = new IntellManager(this);
			else
				IntellManager.OnDeserialized(this);

			if (GlobalDirector == null)
				GlobalDirector = new GlobalDirector(this);
			else
				GlobalDirector.OnDeserialized(this);

			if (ResearchManager == null)
				ResearchManager = new ResearchManager(this);
			else
				ResearchManager.OnDeserialized(this);

			if (EdictManager == null)
				EdictManager = new EdictManager(this);
			else
				EdictManager.OnDeserialized(this);

			if (FinanceManager == null)
				FinanceManager = new FinanceManager(this);
			else
				FinanceManager.OnDeserialized(this);

			// The first call rebuilds the list so OnDeserialized reaches planners that were
			// loaded; any still null are skipped here and created below.
			CreatePlannerLists();	// needed here because of some deserialization bug when we don't save the lists and this method is needed to recreate the list to call OnDeserialized on them
			foreach (StackPlannerBase spb in stackPlanners)
			{
				if (spb != null)
					spb.OnDeserialized(this);
			}

			if (UnrestSuppressionPlanner == null)
				UnrestSuppressionPlanner = new UnrestSuppressionPlanner(this);
			if (ColonizationPlanner == null)
				ColonizationPlanner = new ColonizationPlanner(this);
			if (DefensePlanner == null)
				DefensePlanner = new DefensePlanner(this);
			if (AttackPlanner == null)
				AttackPlanner = new AttackPlanner(this);
			if (GatherUnusedUnitsPlanner == null)
				GatherUnusedUnitsPlanner = new GatherUnusedUnitsPlanner(this);
			if (ExplorationPlanner == null)
				ExplorationPlanner = new ExplorationPlanner(this);
			// Rebuilt again so the list holds the newly created planners instead of the nulls
			// captured by the first call; without it such planners would never be allocated units
			// or ordered.
			CreatePlannerLists();

			if (SettlementPlanner == null)
				SettlementPlanner = new SettlementPlanner(this);
			else
				SettlementPlanner.OnDeserialized(this);
		}


		//------------------------------------------------------------------
		// private methods
		//------------------------------------------------------------------

		void MakeRecruitmentRequests(int budget, int upkeepBudgetIncrease)
		{
			bool dontIncreaseUpkeep = false;
			int upkeep, numStacks;
			int armyUpkeep = Player.GetArmyUpkeep(out upkeep, out numStacks);
			int income = Player.ExpectedIncome();
			// Guards the division below against zero income; no recruitment is requested at all in
			// that case.
			if (income == 0)
				return;		// just in case
			// Example: army upkeep 30 against income 120 gives 25 percent; at or above
			// MaxArmyUpkeepProportion the attack planner gets no recruitment.
			int upkeepPercent = (armyUpkeep * 100) / income;
			if (upkeepPercent >= GlobalDirector.MaxArmyUpkeepProportion)
				dontIncreaseUpkeep = true;
			
			// Higher values raise recruitment urgency: 50 in peace, 100 preparing, 200 all-out
			// war, 300 survival.
			float badness = 50;
			var mode = GlobalDirector.StrategicMode;
			if (mode == GlobalDirector.StrategyMode.Survival)
				badness = 300;
			else if (mode == GlobalDirector.StrategyMode.AllOutWar)
				badness = 200;
			else if (mode == GlobalDirector.StrategyMode.PreparingForWar)
				badness = 100;

			RecruitmentSource.InitForPlayerTurn(this);
			DefensePlanner.RequestRecruitment(badness);
			ColonizationPlanner.RequestRecruitment();
			UnrestSuppressionPlanner.RequestRecruitment();
			// Defense, colonization and unrest suppression always recruit; attack recruitment is
			// skipped in survival mode or when upkeep is already too high.
			if (!dontIncreaseUpkeep && mode != GlobalDirector.StrategyMode.Survival)
				AttackPlanner.RequestRecruitment(badness);
		}

		private void CreatePlannerLists()
		{
			// Order matters: allocation and OrderUnits visit planners in this sequence, with
			// attack first and gathering of unused units last.
			stackPlanners = new List<StackPlannerBase>();
			stackPlanners.Add(AttackPlanner);
			stackPlanners.Add(DefensePlanner);
			stackPlanners.Add(ExplorationPlanner);
			stackPlanners.Add(UnrestSuppressionPlanner);
			stackPlanners.Add(ColonizationPlanner);
			stackPlanners.Add(GatherUnusedUnitsPlanner);
		}

		void AllocateStacksToPlanners()
		{
			// Each planner is reset before the shared allocation distributes existing units among
			// them in list order.
			foreach (StackPlannerBase spb in stackPlanners)
				spb.PrepareForResourceAllocation();
			StackPlannerBase.AllocateExistingUnitsToPlanners(this, stackPlanners);
		}

		void OrderStacks()
		{
			foreach (StackPlannerBase spb in stackPlanners)
				spb.OrderUnits();
		}
	}
}
