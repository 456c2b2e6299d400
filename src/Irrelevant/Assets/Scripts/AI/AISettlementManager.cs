/*
 * Plans one AI player's settlement building each turn and queues at most one production request
 * per settlement, plus farm and clearing orders. DoAllSettlements first runs
 * DoRecruitmentPoolAnalysis, which refills the static tables (per-pool modifiers, unit types keyed
 * by required building, priority unit types). DoConstruction and ValueBuilding then read those
 * tables to score each candidate building. DoConstruction filters the candidates by budget, upkeep
 * and unrest, and passes the highest scorer to the AIPlayer as a ProductionRequest. The static
 * state is shared by all callers, so the analysis must run before any scoring for the same player.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using Settlement = Irrelevant.Assets.Scripts.CoreGame.Settlements.Settlement;

namespace Irrelevant.Assets.Scripts.AI
{
  /// <summary>
  /// Static-only helper; every member is static and the tables below are rebuilt for whichever AI
  /// player is being processed.
  /// </summary>
  public class AISettlementManager
  {
    /// <summary>
    /// Count of slots in bestTypes and bestTypeValues; the six category constants below index those
    /// arrays.
    /// </summary>
    const int numPriorityCategories = 6;
    const int projectileAtWallCategory = 0;
    const int projectileCombatCategory = 1;
    const int cavalryProjectileCombatCategory = 2;
    const int offensiveCategory = 3;
    const int cavalryOffensiveCategory = 4;
    const int defensiveCategory = 5;

    /// <summary>
    /// Per recruitment pool index: how many unit types this player could recruit from it, counted
    /// in DoRecruitmentPoolAnalysis.
    /// </summary>
    [System.NonSerialized]
    static int[] numUnitsRecruitableInPool;
    /// <summary>
    /// Per pool index: how many of the player's settlements currently have units in that pool.
    /// </summary>
    [System.NonSerialized]
    static int[] LocationsThatCanRecruitInPool;
    /// <summary>
    /// Per pool index: multiplier applied to a recruitment-pool capability's value in
    /// ValueBuilding; 0 means the pool is not worth expanding.
    /// </summary>
    [System.NonSerialized]
    static float[] recruitmentCapabilitiesModifiers;
    /// <summary>
    /// Maps a building type ID to the unit types whose RequireBuilding requirement names it;
    /// ValueUnitsEnabled uses it to reward buildings that unlock units.
    /// </summary>
    static Dictionary<string, List<UnitType>> unitTypesDependentOnBuilding = new Dictionary<string, List<UnitType>>();
    /// <summary>
    /// Distinct best unit types across the priority categories, refilled by SetPriorityTypes on
    /// each analysis.
    /// </summary>
    static List<UnitType> priorityUnitTypes = new List<UnitType>();
    /// <summary>
    /// Best score found so far in each category during the current analysis; reset to 0 by
    /// InitPriorityTypeCheck.
    /// </summary>
    static int[] bestTypeValues = new int[numPriorityCategories];
    static UnitType[] bestTypes = new UnitType[numPriorityCategories];
    /// <summary>
    /// The pool analysis runs once, before the loop, because DoConstruction's scoring reads the
    /// tables it fills. The settlement list is copied first, and settlements still in turmoil get a
    /// pending capture choice resolved but no farming or construction.
    /// </summary>
    public static void DoAllSettlements(AIPlayer aiPlayer, int budget, int upkeepIncrease)
    {
      DoRecruitmentPoolAnalysis(aiPlayer);
      List<Settlement> setList = new List<Settlement>(Settlement.OfPlayer(aiPlayer.Player));
      foreach (Settlement set in setList)
      {
        if (set.CaptureAction != SettlementCaptureAction.Resolved)
          DoSettlementCaptureAction(set);
        if (set.TurmoilTurnsLeft > 0)
          continue;
        BuildFarms(aiPlayer, set);
        DoConstruction(aiPlayer, set, budget, upkeepIncrease);
      }
    }

    /// <summary>
    /// Candidates must cost less than budget times the maximum saving turns and have upkeep no
    /// greater than upkeepBudgetIncrease. For example, with budget 100 and 5 saving turns, a
    /// 500-cost building is excluded and a 499-cost one is kept. A queue is only considered when it
    /// is empty, so a settlement never gets a second internal or second external item stacked here.
    /// </summary>
    public static void DoConstruction(AIPlayer aiPlayer, Settlement set, int budget, int upkeepBudgetIncrease)
    {
      if (!set.CanConstruct(aiPlayer.Player))
        return;
      // Human players' settlements follow their own auto-manage setting; an AI player's
      // settlements always use None, so none of the setting-based multipliers apply.
      AutoManageSetting autoManage = aiPlayer.Player.IsHuman ? set.AutoManagement : AutoManageSetting.None;
      List<BuildingType> buildable = new List<BuildingType>();
      List<Pair<SPos, BuildingType>> allowableExternalBuildings = new List<Pair<SPos, BuildingType>>();
      int turnsToSaveFor = aiPlayer.FinanceManager.MaxTurnsToSaveForItem;
      if (set.InternalBuildQueue.Items.Count == 0)
      {
        List<BuildingType> buildableInternalTypes = ConstructionHelper.GetTypesBuildable(set, set.InternalBuildQueue);
        foreach (BuildingType bt in buildableInternalTypes)
        {
          if (bt.ConstructionCost >= budget * turnsToSaveFor)
            continue;
          if (upkeepBudgetIncrease < bt.Upkeep)
            continue;
          buildable.Add(bt);
        }
      }
      if (set.ExternalBuildQueue.Items.Count == 0)
      {
        List<BuildingType> buildableExternalTypes = ConstructionHelper.GetExternalTypesBuildable(set, set.ExternalBuildQueue);
        List<BuildingType> externalBuildable = new List<BuildingType>();
        foreach (BuildingType bt in buildableExternalTypes)
        {
          if (bt.ConstructionCost >= budget * turnsToSaveFor)
            continue;
          if (upkeepBudgetIncrease < bt.Upkeep)
            continue;
          externalBuildable.Add(bt);
        }
        if (externalBuildable.Count > 0)
        {
          // External types only count as buildable if GetAllowableExternalBuildings pairs them
          // with a hex; the pairs are kept so the chosen type's position can be looked up later.
          var potentialExtProdHexes = ConstructionHelper.GetHexesForPotentialExternalProduction(set);
          allowableExternalBuildings = ConstructionHelper.GetAllowableExternalBuildings(set, externalBuildable, potentialExtProdHexes);

          foreach (Pair<SPos, BuildingType> p in allowableExternalBuildings)
          {
            // A type can be allowed on several hexes, so it is added to the candidates only once.
            if (buildable.Contains(p.second))
              continue;
            buildable.Add(p.second);
          }
        }
      }

      if (buildable.Count == 0)
        return;

      int[] recruitmentPools = set.PopManager.GetAvailableInRecruitmentPools();

      int expensiveCost = aiPlayer.GlobalDirector.Strategy.ExpensiveBuildingCost;

      // The branches are tested in order and the first match sets one flag, so at most one class
      // of unrest is targeted. Nearness to a new revolt wins over the milder thresholds.
      bool reducePeasantUnrest = false;
      bool reduceNobleUnrest = false;
      if (set.Unrest.PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewRevolt - 5)
        reducePeasantUnrest = true;
      else if (set.Unrest.NobleUnrest > SettlementRules.MinNobleUnrestForNewRevolt - 5)
        reduceNobleUnrest = true;
      else if (set.Unrest.PeasantUnrest >= SettlementRules.MinPeasantUnrestWithEffect + 10)
        reducePeasantUnrest = true;
      else if (set.Unrest.NobleUnrest >= SettlementRules.MinNobleUnrestWithEffect + 10)
        reduceNobleUnrest = true;
      else if (set.Unrest.UnsuppressedPeasantUnrest() > SettlementRules.MinPeasantUnrestWithEffect + 5)
        reducePeasantUnrest = true;
      else if (set.Unrest.UnsuppressedNobleUnrest() > SettlementRules.MinNobleUnrestWithEffect + 5)
        reduceNobleUnrest = true;

      BuildingType mostValuableItem = null;
      float mostValuableValue = 0;
      foreach (BuildingType bt in buildable)
      {
        // While a flag is set, only buildings with the matching happiness or suppression effect
        // stay in the running.
        if (reduceNobleUnrest && !WillReduceNobleUnrest(set, bt))
          continue;
        if (reducePeasantUnrest && !WillReducePeasantUnrest(set, bt))
          continue;

        float value = ValueBuilding(aiPlayer, set, recruitmentPools, bt, autoManage);

        // Large spending in an unwalled settlement has its value halved, unless the pass is
        // focused on cutting unrest.
        if (bt.ConstructionCost >= expensiveCost && set.WallLevel == 0
            && !bt.IsVirtualBuilding  // work around for bug where city upgrades say no wall
            && !reduceNobleUnrest && !reducePeasantUnrest)
          value *= 0.5f;

        // Strict comparison keeps the first candidate on ties and rejects anything scoring 0 or
        // less, so a settlement can end up with no request.
        if (value > mostValuableValue)
        {
          mostValuableItem = bt;
          mostValuableValue = value;
        }
      }

      // Peasant factor 3 is the one the file's comments call massacre. When it is present and
      // peasant unrest is within 10 of the effect threshold, a best item that does nothing for
      // peasant unrest is dropped unless it scores at least 1000.
      if (mostValuableItem != null 
        && set.Unrest.PeasantUnrest > SettlementRules.MinPeasantUnrestWithEffect - 10
        && set.Unrest.PeasantFactors[3] > 0
        && !WillReducePeasantUnrest(set, mostValuableItem)
        && mostValuableValue < 1000)
          mostValuableItem = null;

      if (mostValuableItem != null)
      {
        if (mostValuableItem.InSettlement)
        {
          ProductionRequest req = new ProductionRequest(set, mostValuableItem, mostValuableValue, null);
          aiPlayer.AddProductionRequest(req);
        }
        else
        {
          // The position comes from the first stored pair whose type matches the winner, so when a
          // type was allowed on several hexes the earliest one in that list is used.
          Pair<SPos, BuildingType> p = allowableExternalBuildings.Find(delegate(Pair<SPos, BuildingType> x) { return x.second == mostValuableItem; });
          SPos pos = p.first;
          ProductionRequest req = new ProductionRequest(set, mostValuableItem, mostValuableValue, pos, null);
          aiPlayer.AddProductionRequest(req);
        }
      }
    }

    /// <summary>
    /// Farms are wanted when population exceeds built plus queued farms. For example, population 12
    /// with 8 farms and 2 queued gives 12 &gt; 10, but no order is placed because the farm queue
    /// already holds 2.
    /// </summary>
    public static void BuildFarms(AIPlayer aiPlayer, Settlement set)
    {
      Player player = aiPlayer.Player;
      // first check if we need more farms for pop and food production
      bool needMoreFarms = false;
      if (set.PopManager.TotalPopulation > set.FarmImprovements.Count + set.FarmImprovementQueue.Items.Count)
        needMoreFarms = true;
      if (needMoreFarms)
      {
        // When unrest is high or driven by a massacre (factor 3) or a bad city level (factor 11),
        // more farms are skipped if projected food already reaches population minus 2.
        if (set.Unrest.PeasantUnrest > SettlementRules.MinPeasantUnrestWithEffect - 15
          || set.Unrest.UnsuppressedPeasantUnrest() > SettlementRules.MinPeasantUnrestWithEffect
          || set.Unrest.PeasantFactors[3] > 50   // masacre
          || set.Unrest.PeasantFactors[11] > 5)   // bad city level
        {
          if (set.Unrest.PeasantFactors[3] > 0  // massacre
            || set.Unrest.PeasantFactors[11] > 5)   // bad city level
          {
            if (set.PopManager.GetProjectedFoodProduction() >= set.PopManager.TotalPopulation - 2)
              needMoreFarms = false;
          }
        }
      }
      if (needMoreFarms && set.FarmImprovementQueue.Items.Count < 2)
      {
        bool improvementExhausted = false;
        int minRange = set.Capabilities.Level(CapabilityType.CityMinRange);
        // Hexes covered by the settlement are never chosen, and farm hexes already queued are
        // added so the same hex is not ordered twice.
        List<SPos> settlementProtectedHexes = set.GetCoveredHexes();
        List<SPos> excludedHexes = new List<SPos>(settlementProtectedHexes);
        foreach (BuildingQueue.QueueItem qi in set.FarmImprovementQueue.Items)
          excludedHexes.Add(qi.Pos);
        List<Pair<SPos, TerrainType.ImprovementPotential>> possibles = TerrainImprovement.GetImprovableHexes(TerrainImprovement.Type.Farm, player, set, set.Square, minRange, excludedHexes);
        if (possibles.Count > 0)
        {
          int possIdx = 0;
          if (possibles.Count > 0)
            possIdx = aiPlayer.Random.Range(possibles.Count);
          SPos possPos = possibles[possIdx].first;
          Orders.ImproveHex(player, possPos, possibles[possIdx].second, set);
        }
        else
          improvementExhausted = true;
        // When no farm hex is left and no clearing is queued, one clearing order is placed instead
        // so that land can later take farms. Its exclusion list holds only the covered hexes.
        if (improvementExhausted && set.ClearanceImprovementQueue.Items.Count == 0)
        {
          excludedHexes = new List<SPos>(settlementProtectedHexes);
          possibles = TerrainImprovement.GetImprovableHexes(TerrainImprovement.Type.Clearing, player, set, set.Square, minRange, excludedHexes);
          if (possibles.Count > 0)
          {
            int possIdx = 0;
            if (possibles.Count > 0)
              possIdx = aiPlayer.Random.Range(possibles.Count);
            SPos possPos = possibles[possIdx].first;
            Orders.ImproveHex(player, possPos, possibles[possIdx].second, set);
          }
        }
      }
    }

    static void DoSettlementCaptureAction(Settlement set)
    {
      SettlementHelper.OccupySettlementCaptureChoice(set);
    }

    /// <summary>
    /// A building counts as cutting noble unrest if it has either the noble happiness or the noble
    /// suppression capability; the settlement is not consulted.
    /// </summary>
    static bool WillReduceNobleUnrest(Settlement set, BuildingType bt)
    {
      if (bt.Has(CapabilityType.NobleHappiness) || bt.Has(CapabilityType.SuppressNobles))
        return true;
      return false;
    }

    /// <summary>
    /// City upgrades also count as cutting peasant unrest when peasant factor 11, the one the
    /// file's comments call bad city level, is above zero.
    /// </summary>
    static bool WillReducePeasantUnrest(Settlement set, BuildingType bt)
    {
      if (bt.Has(CapabilityType.PeasantHappiness) || bt.Has(CapabilityType.SuppressPeasants))
        return true;
      if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade && set.Unrest.PeasantFactors[11] > 0)
        return true;
      return false;
    }

    /// <summary>
    /// Returns an estimated worth of building bt in set, summed over its capabilities, plus
    /// military and unit-unlock bonuses, minus upkeep over the turns the gains were counted for.
    /// City upgrades, walls and towers are scored by their own helpers and return early. Population
    /// below 15 is treated as 15, so small settlements still give unrest and generic capabilities
    /// some weight.
    /// </summary>
    static float ValueBuilding(AIPlayer aiPlayer, Settlement set, int[] recruitmentPools, BuildingType bt, AutoManageSetting amSetting)
    {
      Player player = set.Owner;
      float val = 0;
      int pop = set.PopManager.TotalPopulation;

      // some minimum on the importance of stuff (used for unrest checks)
      int calcPop = pop;
      if (calcPop < 15)
        calcPop = 15;

      bool recruitmentCenter = aiPlayer.SettlementPlanner.IsRecruitmentCenter(set);
      bool majorRecruitmentCenter = aiPlayer.SettlementPlanner.IsMajorRecruitmentCenter(set);

      // Palace-slot buildings score 0 before turn 30, whatever else they offer. Later, a
      // settlement without one gains 500 as a recruitment center and 500 more above 80 population.
      if (bt.PalaceSlot)
      {
        if (GameController.CurrentTurn < 30)
          return 0;
        bool pal = set.Facilities.Exists(delegate(Facility x){return x.Type.PalaceSlot;});
        if (!pal)
        {
          if (recruitmentCenter)
            val += 500;
          if (calcPop > 80)
            val += 500;
        }
      }

      if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade)
      {
        return ValueSettlementUpgrade(set, amSetting, ref val, calcPop);
      }

      if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall
        || bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower)
      {
        return ValueDefense(set, bt, amSetting, player, ref val, calcPop);
      }

      int lookAhead = aiPlayer.GlobalDirector.Strategy.Lookahead;
      int numUpkeepTurns = 1;
      // numUpkeepTurns rises to the strategy lookahead once any income-style capability is
      // counted, so upkeep is charged over the same span as the income.
      foreach (Capability cap in bt.Capabilities)
      {
        CapabilityType ability = cap.Ability;
        if (ability == CapabilityType.CultureVP)
        {
          val += ValueCulturePoint(aiPlayer, amSetting) * cap.Level;
        }
        else if (ability == CapabilityType.SuppressNobles || ability == CapabilityType.NobleHappiness)
        {
          // Example: calcPop 15 and level 2 give 30. Unrest more than 10 above the effect
          // threshold adds 15*2*2 = 60, for 90 in all, and a recruitment center adds half again,
          // for 135.
          if (set.Unrest.UnsuppressedNobleUnrest() > SettlementRules.MinNobleUnrestWithEffect - 10)
          {
            int h = calcPop * cap.Level;
            if (set.Unrest.UnsuppressedNobleUnrest() > SettlementRules.MinNobleUnrestWithEffect + 10)
              h += calcPop * 2 * cap.Level;
            if (recruitmentCenter)
              h += h / 2;
            val += h;
          }
        }
        else if (ability == CapabilityType.SuppressPeasants || ability == CapabilityType.PeasantHappiness)
        {
          if (set.Unrest.UnsuppressedPeasantUnrest() > SettlementRules.MinPeasantUnrestWithEffect - 10)
          {
            int h = calcPop * cap.Level;
            if (set.Unrest.UnsuppressedPeasantUnrest() > SettlementRules.MinPeasantUnrestWithEffect + 10)
              h += calcPop * 2 * cap.Level;
            // The peasant branch mirrors the noble one, but its half-again bonus needs a major
            // recruitment center, not any recruitment center.
            if (majorRecruitmentCenter)
              h += h / 2;
            val += h;
          }
        }
        else if (ability == CapabilityType.TradeLevel)
        {
          float newVal = EstimateTradeLevelValue(set, cap.Level, lookAhead);
          if (amSetting == AutoManageSetting.Income)
            newVal *= 1.5f;
          val += newVal;
        }
        else if (ability == CapabilityType.IncreaseInternalTrade)
        {
          // The level is read as a percentage of internal trade value per turn. For example, level
          // 20 on internal trade worth 300 gives 60 per turn, times the lookahead.
          float newVal = cap.Level * set.TradeManager.GetInternalTradeValue() / 100f;
          if (numUpkeepTurns < lookAhead)
            numUpkeepTurns = lookAhead;
          newVal *= lookAhead;
          if (amSetting == AutoManageSetting.Income)
            newVal *= 1.5f;
          val += newVal;
        }
        else if (ability == CapabilityType.TradeDistance)
        {
          // Trade distance adds nothing here, and on its own it does not raise numUpkeepTurns.
          continue;
        }
        else if (ability == CapabilityType.OnwardTrade)
        {
          int newVal = set.TradeManager.ExpectedValueOfAddingOnwardTrade();
          // don't need level as it's 0 until you have some
          newVal *= lookAhead;
          if (numUpkeepTurns < lookAhead)
            numUpkeepTurns = lookAhead;
          val += newVal;
        }
        else if (SettlementRules.RecruitmentPools.Exists(delegate(SettlementRules.RecruitmentPool x)
        {
          return x.Capability == ability;
        }))
        {
          SettlementRules.RecruitmentPool rp = SettlementRules.RecruitmentPools.Find(delegate(SettlementRules.RecruitmentPool x)
          {
            return x.Capability == ability;
          });
          // Example: level 1 gives 250, and a pool modifier of 2 makes 500. If the pool already
          // exists and has only 1 available it doubles to 1000, Military raises it to 1500, and a
          // major recruitment center to 2250. Ordinary settlements under 80 population that are
          // not recruitment centers score 0 unless set to Military or Defense.
          float newVal = cap.Level * 250;
          newVal *= recruitmentCapabilitiesModifiers[rp.Index];
          // Availability only adjusts the value when the settlement already has this pool or the
          // pool grows with population. More than 4 available makes it worthless, and 2 to 4
          // halves it.
          if (set.Capabilities.Has(cap.Ability) || rp.AmountPerPop > 0)
          {
            if (recruitmentPools[rp.Index] < 2)
              newVal *= 2;
            else if (recruitmentPools[rp.Index] > 4)
              newVal = 0;
            else
              newVal *= 0.5f;
          }
          if (amSetting == AutoManageSetting.Military)
            newVal *= 1.5f;
          else if (amSetting == AutoManageSetting.Defense)
            newVal *= 1.25f;
          if (majorRecruitmentCenter)
            newVal += newVal / 2;
          else if (!recruitmentCenter && calcPop < 80)
          {
            if (amSetting != AutoManageSetting.Military && amSetting != AutoManageSetting.Defense)
              newVal = 0;
          }
          val += newVal;
        }
        else if (cap.Ability == CapabilityType.MineIncome)
        {
          val += cap.Level * lookAhead;
          if (numUpkeepTurns < lookAhead)
            numUpkeepTurns = lookAhead;
        }
        else if (cap.Ability == CapabilityType.StoreFood)
        {
          // for city growth - don't store infinite food, instead build effects and need more buildings
          bool last = bt.UpgradeTo == null;
          // Food storage is worth nothing under 30 population. From 30 to 99 it is worth 500, but
          // only for the last building in its chain. At 100 or more it is worth 1000 plus 10 per
          // population, so 120 gives 2200.
          float newVal = (float)((calcPop < 30) ? (0) : ((calcPop < 100) ? (last ? (500) :  0) : (1000 + calcPop * 10)));
          if (amSetting == AutoManageSetting.Defense)
            newVal *= 1.5f;
          else if (amSetting == AutoManageSetting.Growth && last)
            newVal *= 1.5f;
          val += newVal;
        }
        else
        {
          TradeItem prodItem = TradeItem.Items.Find(delegate(TradeItem x){return x.ProductionCapability == cap.Ability;});
          if (prodItem != null)
          {
            if (set.TradeManager != null)
            {
              // A production capability is valued only by the levels it adds over what the
              // settlement already has.
              int diff = cap.Level - set.Capabilities.Level(cap.Ability);
              float newVal = (float)set.TradeManager.ValueOfAddingTradeItem(prodItem, diff);
              if (amSetting == AutoManageSetting.Income)
                newVal *= 1.5f;
              newVal *= aiPlayer.GlobalDirector.Strategy.Lookahead;
              if (numUpkeepTurns < lookAhead)
                numUpkeepTurns = lookAhead;
              val += newVal;
            }
          }
          else
          {
            TradeItem valItem = TradeItem.Items.Find(delegate(TradeItem x){return x.ValueBonusCapability == cap.Ability;});
            // A value bonus only counts when the settlement already produces the matching item.
            // Its level is a percentage of that item's trade-in value per turn; any other
            // capability falls back to calcPop times level.
            if (valItem != null && set.Capabilities.Has(valItem.ProductionCapability))
            {
              float tiVal = set.TradeManager.ValueOfTradeInItem(valItem);
              float newVal = tiVal * (float)cap.Level / 100;
              if (numUpkeepTurns < lookAhead)
                numUpkeepTurns = lookAhead;
              newVal *= aiPlayer.GlobalDirector.Strategy.Lookahead;
              if (amSetting == AutoManageSetting.Income)
                newVal *= 1.5f;
              val += newVal;
            }
            else
              val += calcPop * cap.Level;
          }
        }
      }

      if (bt.IsMilitary)
      {
        if (recruitmentCenter || amSetting == AutoManageSetting.Military || amSetting == AutoManageSetting.Defense)
        {
          // Military buildings gain 50 for every recruitment pool point in use across all pools,
          // where the settlement recruits or is set to Military or Defense.
          int total = 0;
          foreach (SettlementRules.RecruitmentPool rp in SettlementRules.RecruitmentPools)
            total += set.PopManager.GetPoolPointsInUse(rp.Index);
          val += total * 50;
        }
      }

      if (recruitmentCenter || amSetting == AutoManageSetting.Military)
      {
        val += ValueUnitsEnabled(set, bt);
      }

      if (numUpkeepTurns > 0)
      {
        int upkeep = bt.Upkeep;
        // bt.UpgradeTo's upkeep is taken off bt's own, so only the difference is charged per
        // counted turn.
        if (bt.UpgradeTo != null)
        {
          int oldUpkeep = bt.UpgradeTo.Upkeep;
          upkeep -= oldUpkeep;
        }
        val -= numUpkeepTurns * upkeep;
      }

      return val;
    }

    /// <summary>
    /// Buildings that are required by at least one unit type score a base of 50. Each such unit
    /// whose requirements are still unmet here adds 50, or 200 if it is a priority type. For
    /// example, two unmet units, one of them a priority, give 300.
    /// </summary>
    static float ValueUnitsEnabled(Settlement set, BuildingType bt)
    {
      if (unitTypesDependentOnBuilding.ContainsKey(bt.ID))
      {
        int count = 50;
        List<UnitType> l = unitTypesDependentOnBuilding[bt.ID];
        foreach (UnitType ut in l)
        {
          if (ut.Requirements.Met(set.Owner, set))
            continue;
          count += 50;
          if (priorityUnitTypes.Contains(ut))
            count += 150;
        }
        return count;
      }

      return 0;
    }

    static float EstimateTradeLevelValue(Settlement set, int newLevel, int lookAheadTurns)
    {
      // Without a trade level yet, the value is estimated from the trade partners within 12 tiles.
      // Otherwise it is the level gain times the last total export value, times the lookahead.
      int oldLevel = set.Capabilities.Level(CapabilityType.TradeLevel);

      if (oldLevel == 0)
      {
        // just guess at how much population will be affected - the lower the level the fewer will be affected
        // asssume lower density and different factions, so start lots lower
        int TradeDistance = 12;
        List<Settlement> setList = Settlement.Map.GetAllInRange(set.Square, TradeDistance);
        int pop = 0;
        foreach (Settlement s in setList)
        {
          if (s == set)
            continue;
          // Partners that already have a trade level, or belong to another owner, count half their
          // population each, or a quarter when both apply; owners that cannot trade with this one
          // are skipped.
          bool sameOwner = (s.Owner == set.Owner);
          if (!sameOwner && !DipHelper.CanTrade(set.Owner, s.Owner))
            continue;
          int spop = s.PopManager.TotalPopulation;
          if (s.Capabilities.Has(CapabilityType.TradeLevel))
            spop /= 2;  // assume it has its own trade
          if (s.Owner != set.Owner)
            spop /= 2;  // it might not even want to trade with us
          pop += spop;
        }
        int tradeItemValue = set.TradeManager.ValueOfItemsProduced();
        if (tradeItemValue == 0)
          tradeItemValue = TradeItem.LocalItems.Value;  // don't go overboard
        tradeItemValue += 100; // consumers are still useful
        // Example: partner population 200 and produced items worth 400 (+100 = 500) give
        // 200*500*0.002 = 200 per turn, or 2000 over 10 lookahead turns.
        return (pop * tradeItemValue * 0.002f) * lookAheadTurns;
      }
      else
      {
        float val = 0;
        val = (newLevel - oldLevel) * set.TradeManager.GetTotalExportValue() * lookAheadTurns;  // only increase that amount (basically exports from last turn)
        return val;
      }
    }

    /// <summary>
    /// The checks run in order: the Culture setting or the need to block another win gives 2000,
    /// human players otherwise 500, and AI players the strategy's value only when culture victory
    /// points are being considered.
    /// </summary>
    static int ValueCulturePoint(AIPlayer aiPlayer, AutoManageSetting amSetting)
    {
      if (amSetting == AutoManageSetting.Culture)
        return 2000;
      if (aiPlayer.GlobalDirector.BuildCultureVPToPreventOtherWin)
        return 2000;
      if (aiPlayer.Player.IsHuman)
        return 500;
      else if (aiPlayer.GlobalDirector.ConsiderCultureVP)
        return aiPlayer.GlobalDirector.Strategy.CultureVPValue;
      return 0;
    }

    /// <summary>
    /// Walls and towers score 0 when no close or distant threat is found and the setting is not
    /// Defense. Close stacks count fully if at war and half otherwise; distant stacks count only if
    /// at war.
    /// </summary>
    static float ValueDefense(Settlement set, BuildingType bt, AutoManageSetting amSetting, Player player, ref float val, int pop)
    {
      AICommonAnalysis.ThreatData data = AICommonAnalysis.GetThreatToSettlement(set);

      float totenemyval = 0;
      foreach (UnitStack us in data.CloseThreats)
      {
        int a = AIValuer.GetCombatValue(us);
        if (player.Relations.AtWar(us.Player))
          totenemyval += a;
        else
          totenemyval += a * 0.5f;
      }

      foreach (UnitStack us in data.DistantThreats)
      {
        int a = AIValuer.GetCombatValue(us);
        if (player.Relations.AtWar(us.Player))
          totenemyval += a;
      }

      // This term starts from the enemy total and subtracts close supporting stacks, so it
      // measures threat left uncovered. It is clamped to 0..1500, as the enemy total is capped at
      // 1500.
      float totalliedval = totenemyval;
      foreach (UnitStack us in data.CloseSupport)
      {
        int a = AIValuer.GetCombatValue(us);
        totalliedval -= a;
      }
      
      if (totenemyval <= 0 && amSetting != AutoManageSetting.Defense)
      {
        // don't bother improving walls where there's no nearby threats and this isn't for defense
        return 0;
      }

      Utils.ClampMax(ref totenemyval, 1500);
      totalliedval = Utils.Clamp(totalliedval, 0, 1500);
      // Example: population 40, enemy value 900 and uncovered value 400 give 40*(30+20)*0.5 =
      // 1000. A wall then adds 20 per population above 20, and the Defense setting adds 20 per
      // population plus 1000.
      val = (pop * (UnityEngine.Mathf.Sqrt(totenemyval) + UnityEngine.Mathf.Sqrt(totalliedval))) * 0.5f;

      if (totenemyval > 0 && set.PopManager.TotalPopulation > 20 && bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall)
        val += 20 * set.PopManager.TotalPopulation;

      if (amSetting == AutoManageSetting.Defense)
        val += 20 * set.PopManager.TotalPopulation + 1000;

      return val;
    }

    static float ValueSettlementUpgrade(Settlement set, AutoManageSetting amSetting, ref float val, int pop)
    {
      // want the important settlements to be improved first
      // so basically calc pop constrained to a min number - we use 15 as people want a government for each
      // 15 pop city, which fiddles about with the functionality a bit
      // plus if the costs are high enough then presumably it has a higher pop already

      float unrestFactors = set.Unrest.PeasantFactors[11];
      if (unrestFactors > 5)
      {
        // VERY BAD.
        if (set.Unrest.PeasantUnrest > SettlementRules.MinPeasantUnrestWithEffect - 10)
          val = 50 * pop;
        if (set.Unrest.PeasantUnrest > SettlementRules.MinPeasantUnrestToBlockRecruitment - 10)
          val += pop * (int)unrestFactors * 3;
      }
      if (set.GetNumFreeSlots(false) == 0)
      {
        // we need the growth
        val += pop * 30;
      }

      // Overcrowding growth factor 0.5 at population 20 adds 0.5*20*50 = 500, and the Growth
      // setting doubles that part.
      float proportion = 1 - SettlementRules.GetOvercrowdingGrowthFactor(pop, set.PopManager.MaxPopulation);
      val += proportion * pop * 50;
      if (amSetting == AutoManageSetting.Growth)
        val += proportion * pop * 50;

      return val;
    }

    /// <summary>
    /// Rebuilds every static table for this player. It must run before ValueBuilding, which indexes
    /// recruitmentCapabilitiesModifiers by pool and reads unitTypesDependentOnBuilding and
    /// priorityUnitTypes.
    /// </summary>
    static void DoRecruitmentPoolAnalysis(AIPlayer aiPlayer)
    {
      Player player = aiPlayer.Player;
      numUnitsRecruitableInPool = new int[SettlementRules.RecruitmentPools.Count];
      LocationsThatCanRecruitInPool = new int[SettlementRules.RecruitmentPools.Count];
      recruitmentCapabilitiesModifiers = new float[SettlementRules.RecruitmentPools.Count];

      bool isNobleTarget = false;
      // A player is a noble target when an active noble-rebel faction rebels against its faction;
      // pools that join noble rebels are then given modifier 0.
      if (!player.Faction.IsNobleRebel)
      {
        isNobleTarget = Player.Players.Exists
            (x => x.Active && x.Faction.IsNobleRebel && x.Faction.RebellionAgainst == player.Faction);
      }
      bool isPeasantTarget = false;
      // A player is a peasant target when its intelligence reports at least one attackable
      // settlement of a peasant-rebel player. Peasant rebels and bandits are never targets.
      if (!player.Faction.IsPeasantRebel && !player.Faction.IsBandit)
      {
        foreach (Player p in Player.Players)
        {
          if (p.Faction.IsPeasantRebel && aiPlayer.IntellManager.NumSettlementsPlayerCanAttack(p) > 0)
          {
            isPeasantTarget = true;
            break;
          }
        }
      }

      unitTypesDependentOnBuilding.Clear();
      InitPriorityTypeCheck();
      foreach (UnitType ut in UnitType.Types.Values)
      {
        if (ut.Test || ut.RecruitmentPool == null || ut.CardArmor > 0)
          continue;
        if (!GameHelper.EraAndUnitSetSuitable(ut, player))
          continue;
        if (!ut.StaticRequirements.Met(player))
          continue;
        // we want to check for the requirements we don't just count
        if (!ut.Requirements.MetExcluding(player, typeof(RequireBuilding)))
          continue;
        bool ignoreIt = false;
        foreach (Requirement r in ut.Requirements)
        {
          if (!r.RequireTrue)
            continue;
          if (r is RequireBuilding)
          {
            RequireBuilding b = r as RequireBuilding;
            // A unit whose required building cannot itself be built yet is left out of every table
            // and count.
            if (!b.FacType.Requirements.Met(aiPlayer.Player))
            {
              // we don't want to count this potential in our calcs as we won't be able to get the building 
              // in time, so skip the inprovement entirely for now (it may be in the future if build a temple as a city upgrade etc)
              ignoreIt = true;
              break;
            }
          }
        }
        if (ignoreIt)
          continue;
        foreach (Requirement r in ut.Requirements)
        {
          if (!r.RequireTrue)
            continue;
          if (r is RequireBuilding)
          {
            RequireBuilding b = r as RequireBuilding;
            List<UnitType> l;
            // A unit needing several buildings is listed under each of them.
            if (!unitTypesDependentOnBuilding.TryGetValue(b.FacType.ID, out l))
            {
              l = new List<UnitType>();
              unitTypesDependentOnBuilding.Add(b.FacType.ID, l);
            }
            l.Add(ut);
          }
        }
        CheckIsPriorityUnit(ut, aiPlayer);
        numUnitsRecruitableInPool[ut.RecruitmentPool.Index]++;
      }

      foreach (Settlement s in Settlement.OfPlayer(player))
      {
        int [] recruitmentPools = s.PopManager.GetUnitsInRecruitmentPools();
        for (int i = 0; i < SettlementRules.RecruitmentPools.Count; i++)
        {
          if (recruitmentPools[i] > 0)
            LocationsThatCanRecruitInPool[i]++;
        }
      }

      // Pools with no recruitable units get 0. Otherwise, with 10 settlements: no recruiting
      // location triples the value, fewer than 2 doubles it, and more than 5 cuts it to a third.
      // The divisions are integer ones, so with under 5 settlements the doubling branch never
      // applies.
      for (int i = 0; i < SettlementRules.RecruitmentPools.Count; i++)
      {
        float prop = 1;
        if (numUnitsRecruitableInPool[i] == 0)
          prop = 0;
        else
        {
          if (LocationsThatCanRecruitInPool[i] == 0)
            prop *= 3;
          // we would like to at least be able to recruit something again every n turns
          else if (LocationsThatCanRecruitInPool[i] < Settlement.NumSettlements(player) / 5)
            prop *= 2;
          // don't go overboard
          else if (LocationsThatCanRecruitInPool[i] > Settlement.NumSettlements(player) / 2)
            prop *= 0.33f;
          
          if (isNobleTarget && SettlementRules.RecruitmentPools[i].WillJoingNobleRebels)
            prop *= 0;
          if (isPeasantTarget && SettlementRules.RecruitmentPools[i].WillJoingPeasentRebels)
            prop *= 0;
        }
        recruitmentCapabilitiesModifiers[i] = prop;
      }

      SetPriorityTypes();
    }

    /// <summary>
    /// Adds the best type from each category, skipping empty slots; a type best in several
    /// categories appears once, so the list holds at most six.
    /// </summary>
    static void SetPriorityTypes()
    {
      foreach (UnitType ut in bestTypes)
      {
        if (ut == null)
          continue;
        if (priorityUnitTypes.Contains(ut))
          continue;
        priorityUnitTypes.Add(ut);
      }
    }


    static void InitPriorityTypeCheck()
    {
      priorityUnitTypes.Clear();
      for (int i = 0; i < numPriorityCategories; i++)
      {
        bestTypeValues[i] = 0;
        bestTypes[i] = null;
      }
    }

    /// <summary>
    /// Strict comparison keeps the first type seen on ties, and a score of 0 never fills a slot.
    /// Cavalry and chariots compete in their own projectile and offensive categories, but all units
    /// share the wall and defensive ones.
    /// </summary>
    static void CheckIsPriorityUnit(UnitType ut, AIPlayer aiPlayer)
    {
      int val = GetValueAttackingWall(ut, aiPlayer);
      if (val > bestTypeValues[projectileAtWallCategory])
      {
        bestTypeValues[projectileAtWallCategory] = val;
        bestTypes[projectileAtWallCategory] = ut;        
      }
      int val2 = AIValuer.GetProjectileCombatValue(ut);
      int cat = projectileCombatCategory;
      if (ut.Category == UnitType.UnitCategory.Cavalry || ut.Category == UnitType.UnitCategory.Chariot)
        cat = cavalryProjectileCombatCategory;
      if (val2 > bestTypeValues[cat])
      {
        bestTypeValues[cat] = val2;
        bestTypes[cat] = ut;
      }
      int val3 = AIValuer.GetOffensiveCombatValue(ut); 
      cat = offensiveCategory;
      if (ut.Category == UnitType.UnitCategory.Cavalry || ut.Category == UnitType.UnitCategory.Chariot)
        cat = cavalryOffensiveCategory;
      if (val3 > bestTypeValues[cat])
      {
        bestTypeValues[cat] = val3;
        bestTypes[cat] = ut;
      }
      int val4 = AIValuer.GetDefensiveCombatValue(ut);
      cat = defensiveCategory;
      if (val4 > bestTypeValues[cat])
      {
        bestTypeValues[cat] = val4;
        bestTypes[cat] = ut;
      }
    }

    /// <summary>
    /// For each missile element it takes the best ammo the player has the technology for, worth
    /// building damage plus a third of fire damage, times the element count. Example: damage 10 and
    /// fire 6 with 3 men give 30 + 6 = 36.
    /// </summary>
    static int GetValueAttackingWall(UnitType ut, AIPlayer aiPlayer)
    {
      if (!ut.HasMissiles)
        return 0;
      int total = 0;
      foreach (UnitType.Element e in ut.Elements)
      {
        if (e.Projectile == null)
          continue;
        int bestVal = 0;
        foreach (ProjectileType pt in e.Projectile.AmmoChoices)
        {
          if (!String.IsNullOrEmpty(pt.RequiredTechName)) 
            if (!aiPlayer.Player.TechManager.HasTechnology(Technology.GetItem(pt.RequiredTechName)))
              continue;
          int val = pt.BuildingDamage * e.Number;
          val += pt.FireDamage * e.Number / 3;
          if (val > bestVal)
            bestVal = val; 
        }
        total += bestVal;
      }
      return total;
    }
  }
}
