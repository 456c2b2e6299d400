/*
 * Provides developer console commands that inspect and change one settlement, picked by
 * GetSelectedSettlement. That choice is the open settlement screen first, then the selected unit
 * stack's settlement, then the last settlement in the global list. Each handler parses its
 * argument, resolves the settlement and validates the request. It then changes settlement state
 * through its managers or helper classes and refreshes unrest and UI so the displays match.
 * Failures return false with a reason, and success returns true with a confirmation.
 * RegisterCommands must run before any of these names can be typed.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Settlements {

  using Irrelevant.Assets.Scripts.CoreGame.Players;
  using Irrelevant.Assets.Scripts.CoreTypes;
  using Irrelevant.Assets.Scripts.Debugging;
  using Irrelevant.Assets.Scripts.UI.City;
  using Irrelevant.Assets.Scripts.UI.HUD;
  using Irrelevant.Assets.Scripts.UI;

  public static class SettlementTestCommands {

    /// <summary>
    /// Binds each command name to its help text and handler. Every handler takes the raw argument
    /// string and returns success, with a message in the out parameter.
    /// </summary>
    public static void RegisterCommands() {
      CommandManager.AddCommand("AddBuilding",               "Add a building to the selected settlement\nUsage AddBuilding BuildingType",  CmdAddBuilding);
      CommandManager.AddCommand("DestroyBuilding",           "Destroy a building in the selected settlement\nUsage DestroyBuilding BuildingType", CmdDestroyBuilding);
      CommandManager.AddCommand("UpgradeBuilding",           "Upgrade a building in the selected settlement\nUsage UpgradeBuilding BuildingType", CmdUpgradeBuilding);
      CommandManager.AddCommand("SetPopulation",             "Set the population of selected settlement\nUsageSetPopulation value", CmdSetPopulation);
      CommandManager.AddCommand("SetNobleLocalUnrest",       "Set noble local unrest in the selected settlement\nUsage SetNobleLocalUnrest value", CmdSetNobleLocalUnrest);
      CommandManager.AddCommand("SetPeasantLocalUnrest",     "Set peasant local unrest in the selected settlement\nUsage SetPeasantLocalUnrest value", CmdSetPeasantLocalUnrest);
      CommandManager.AddCommand("ForceNobleRebellion",       "Force nobles in selected settlement to rebel\nUsage ForceNobleRebellion",         CmdForceNobleRebellion);
      CommandManager.AddCommand("ForcePeasantRebellion",     "Force peasants in selected settlement to rebel\nUsage ForcePeasantRebellion",       CmdForcePeasantRebellion);
      CommandManager.AddCommand("CreateBandits",             "Create a new stack of bandits near the selected settlement\nUsage CreateBandits",   CmdCreateBandits);
      CommandManager.AddCommand("DestroySettlement",         "Destroy the selected settlement\nUsage DestroySettlement",                          CmdDestroySettlement);
      CommandManager.AddCommand("AddPop",                    "Add population to the selected settlement\nUsage AddPop NumberToAdd",              CmdAddPopulation);
      CommandManager.AddCommand("RepairSettlement",          "Repairs the walls and buildings in a selected settlement\nUsage Repair",            CmdRepair);
    }

    /// <summary>
    /// The argument is a building type ID. The type is resolved before the settlement, so an
    /// unknown ID is reported even when nothing is selected.
    /// </summary>
    static bool CmdAddBuilding(string args, out string msg) {
      BuildingType type = BuildingType.IDToType(args);
      if(type == null) {
        msg = "Unknown building type";
        return false;
      }
      Settlement settlement = GetSelectedSettlement();
      if(settlement == null) {
        msg = "Need to select a settlement";
        return false;
      }
      // A settlement with no fitting free slot rejects the command before any state changes.
      if(!settlement.HasSpaceForBuilding(type, false)) {
        msg = "No suitable slot free";
        return false;
      }
      settlement.AddBuilding(type);
      // Unrest is recomputed after the building changes so building-driven unrest matches the new
      // set. The details panel is refreshed only while the settlement screen is showing.
      settlement.Unrest.UpdateBuildingEffects();
      if(UIManager.CurrentScreen == UIManager.Screen.Settlement)
        CityCommon.UpdateDetails();
      ListDisplay.UpdateMessagesIfPlayerTurn();
      msg = type.ID + " Added";
      return true;
    }

    static bool CmdDestroyBuilding(string args, out string msg) {
      BuildingType type = BuildingType.IDToType(args);
      if(type == null) {
        msg = "Unknown building type";
        return false;
      }
      Settlement settlement = GetSelectedSettlement();
      if(settlement == null) {
        msg = "Need to select a settlement";
        return false;
      }
      // Only the first facility of that type is destroyed, so a settlement holding duplicates
      // loses one per call.
      Facility facility = settlement.Facilities.Find(x => x.Type == type);
      if(facility == null) {
        msg = "Settlement has no such building";
        return false;
      }
      settlement.DestroyBuilding(facility);
      settlement.Unrest.UpdateBuildingEffects();
      if(UIManager.CurrentScreen == UIManager.Screen.Settlement)
        CityCommon.UpdateDetails();
      ListDisplay.UpdateMessagesIfPlayerTurn();
      msg = type.ID + " destroyed";
      return true;
    }

    static bool CmdUpgradeBuilding(string args, out string msg) {
      BuildingType newBuilding = BuildingType.IDToType(args);
      if(newBuilding == null) {
        msg = "Unknown building type";
        return false;
      }
      Settlement settlement = GetSelectedSettlement();
      if(settlement == null) {
        msg = "Need to select a settlement";
        return false;
      }
      // Per its failure message, this check needs an existing building to upgrade and a slot large
      // enough for the new type.
      if(!settlement.CanPlaceUpgrade(newBuilding)) {
        msg = "Nothing suitable to upgrade or slot too small";
        return false;
      }
      settlement.UpgradeBuilding(newBuilding);
      settlement.Unrest.UpdateBuildingEffects();
      if(UIManager.CurrentScreen == UIManager.Screen.Settlement)
        CityCommon.UpdateDetails();
      ListDisplay.UpdateMessagesIfPlayerTurn();
      msg = newBuilding.ID + " Added as upgrade";
      return true;
    }

    /// <summary>
    /// Sets an absolute population by adding the difference from the current total.
    /// </summary>
    static bool CmdSetPopulation(string args, out string msg) {
      int num;
      if(!CommandManager.TryReadInt(ref args, out num)) {
        msg = "Invalid population number";
        return false;
      }
      Settlement cur = GetSelectedSettlement();
      if(cur == null) {
        msg = "Need to select a settlement";
        return false;
      }

      PopulationManager pm = cur.PopManager;
      // Only the upper bound is clamped here. For example, with a maximum of 1000 and a total of
      // 400, an argument of 1500 becomes 1000 and adds 600. An argument of 100 adds -300.
      if(num > pm.MaxPopulation)
        num = pm.MaxPopulation;
      int popChange = num - pm.TotalPopulation;
      pm.AddPopulation(popChange);
      // Population and food unrest both depend on the new total, so they are refreshed after the
      // change.
      cur.Unrest.UpdateForPopulation();
      cur.Unrest.UpdateForFood();

      if(UIManager.CurrentScreen == UIManager.Screen.Settlement)
        CityCommon.UpdateDetails();
      ListDisplay.UpdateSettlement(cur);
      // The message reads the total back rather than echoing num, so it shows what AddPopulation
      // actually applied.
      msg = "Population set to " + cur.PopManager.TotalPopulation;
      return true;
    }

    static bool CmdSetNobleLocalUnrest(string args, out string msg) {
      int num;
      if(!CommandManager.TryReadInt(ref args, out num)) {
        msg = "Invalid untest number";
        return false;
      }
      Settlement settlement = GetSelectedSettlement();
      if(settlement == null) {
        msg = "Need to select a settlement";
        return false;
      }
      UnrestManager um = settlement.Unrest;
      // The value is passed straight to the unrest manager. The reply echoes the requested number,
      // not a value read back.
      um.SetNobleLocalUnrest(num);

      if(UIManager.CurrentScreen == UIManager.Screen.Settlement)
        CityCommon.UpdateDetails();
      ListDisplay.UpdateSettlement(settlement);
      msg = "Noble unrest set to " + num;
      return true;
    }

    static bool CmdSetPeasantLocalUnrest(string args, out string msg) {
      int num;
      if(!CommandManager.TryReadInt(ref args, out num)) {
        msg = "Invalid untest number";
        return false;
      }
      Settlement settlement = GetSelectedSettlement();
      if(settlement == null) {
        msg = "Need to select a settlement";
        return false;
      }
      UnrestManager um = settlement.Unrest;
      // Unlike the noble version, this handler does not refresh the settlement entry in
      // ListDisplay.
      um.SetPeasantLocalUnrest(num);

      if(UIManager.CurrentScreen == UIManager.Screen.Settlement)
        CityCommon.UpdateDetails();
      msg = "Peasant unrest set to " + num;
      return true;
    }

    static bool CmdForceNobleRebellion(string args, out string msg) {
      Settlement settlement = GetSelectedSettlement();
      if(settlement == null) {
        msg = "Need to select a settlement";
        return false;
      }
      // The command is refused if the rebellion helper rules the settlement out, or if its owner's
      // faction is already a noble rebel or bandit faction.
      if(!RebellionHelper.SettlementCanRebel(settlement) || settlement.Owner.Faction.IsNobleRebel || settlement.Owner.Faction.IsBandit) {
        msg = "Settlement cannot rebel";
        return false;
      }
      
      RebellionHelper.StartNewNobleRebellion(settlement);
      ListDisplay.UpdateMessagesIfPlayerTurn();
      msg = "Noble Rebellion Begun";
      return true;
    }

    static bool CmdForcePeasantRebellion(string args, out string msg) {
      Settlement settlement = GetSelectedSettlement();
      if(settlement == null) {
        msg = "Need to select a settlement";
        return false;
      }
      if(!RebellionHelper.SettlementCanRebel(settlement) || settlement.Owner.Faction.IsPeasantRebel || settlement.Owner.Faction.IsBandit) {
        msg = "Settlement cannot rebel";
        return false;
      }
      RebellionHelper.StartNewPeasantRebellion(settlement);
      ListDisplay.UpdateMessagesIfPlayerTurn();
      msg = "Peasant Rebellion Begun";
      return true;
    }

    static bool CmdCreateBandits(string args, out string msg) {
      Settlement settlement = GetSelectedSettlement();
      if(settlement == null) {
        msg = "Need to select a settlement";
        return false;
      }
      // Apart from needing a selected settlement, no check is made before bandits are spawned.
      RebellionHelper.CreateBandits(settlement);
      ListDisplay.UpdateMessagesIfPlayerTurn();
      msg = "Bandits Created";
      return true;
    }

    static bool CmdDestroySettlement(string args, out string msg) {
      Settlement toRemove = GetSelectedSettlement();
      if(toRemove == null) {
        msg = "Need to select a settlement";
        return false;
      }
      // After removal the whole settlement list is redrawn. The name for the message is read from
      // the removed object afterwards.
      SettlementHelper.DestroySettlement(toRemove);
      ListDisplay.UpdateSettlements();
      msg = toRemove.Name + " Destroyed";
      return true;
    }

    /// <summary>
    /// Adds a relative amount, which may be negative since any parsed int is accepted.
    /// </summary>
    static bool CmdAddPopulation(string args, out string msg) {
      int num;
      if(!CommandManager.TryReadInt(ref args, out num)) {
        msg = "Invalid population number";
        return false;
      }
      Settlement selected = GetSelectedSettlement();
      if(selected == null) {
        msg = "Need to select a settlement";
        return false;
      }
      int pop = selected.PopManager.TotalPopulation;
      selected.PopManager.AddPopulation(num);
      // Food production hexes are reassigned for the new population before food unrest is
      // recomputed, so unrest sees the updated food supply.
      selected.PopManager.UpdateFoodProductionHexes();
      selected.Unrest.UpdateForPopulation();
      selected.Unrest.UpdateForFood();
      if(UIManager.CurrentScreen == UIManager.Screen.Settlement)
        CityCommon.UpdateDetails();
      ListDisplay.UpdateMessagesIfPlayerTurn();
      // The reported change is the difference of totals before and after. For example, 500 rising
      // to 700 reports "200 population added", whatever the argument was.
      int popChange = selected.PopManager.TotalPopulation - pop;
      msg = popChange.ToString() + " population added";
      return true;
    }

    static bool CmdRepair(string args, out string msg) {
      Settlement settlement = GetSelectedSettlement();
      if(settlement == null) {
        msg = "Need to select a settlement";
        return false;
      }
      // No UI refresh follows the repair, unlike the building commands.
      settlement.RepairAll();
      msg = "Settlement Repaired";
      return true;
    }

    /// <summary>
    /// The lookup order is the settlement screen, then the selected stack, then a fallback. For
    /// example, on the map with no stack selected and three settlements, the one at index 2 is
    /// returned. Null comes back when the list is empty, or when the selected stack's Settlement is
    /// null.
    /// </summary>
    static Settlement GetSelectedSettlement() {
      if(UIManager.CurrentScreen == UIManager.Screen.Settlement)
        return CityCommon.CurrentSettlement;
      UnitStack selectedStack = StackUIManager.SelectedStack;
      if(selectedStack != null)
        return selectedStack.Settlement;
      if(Settlement.Settlements.Count == 0)
        return null;
      return Settlement.Settlements[Settlement.Settlements.Count-1];
    }
  }

}
