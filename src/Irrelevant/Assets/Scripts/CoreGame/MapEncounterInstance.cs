/*
 * Tracks the encounters placed on map hexes and carries out what happens when a leader takes one
 * up. Each instance rolls concrete cost and effect amounts from its type's min–max ranges when it
 * is made. Every live instance sits both in the static Encounters list and in the hex-keyed Map,
 * and Add, RemoveAt, ClearForNewMap and LoadGame keep the two in step. GenerateRandom seeds
 * encounters by chance, terrain and climate. Update looks for a leader's stack on each encounter
 * hex: local humans get a message, while AI players decide through their AI. Accepting pays the
 * costs, applies each effect that EffectIsAllowed passes, then removes the encounter and its
 * marker.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;

using Neutronium;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.CoreGame
{
  public class MapEncounterInstance
  {
    /// <summary>
    /// Leaves every field at its default, with no values rolled; only the public constructor fills
    /// the value arrays.
    /// </summary>
    MapEncounterInstance() {}

    // Called midturn so can't use encounter values that might change during the turn
    public MapEncounterInstance(MapEncounter type, SPos pos, System.Random rand)
    {
      // Fixes all amounts once, so text shown to the player, the allowed checks and the applied
      // effects all work from the same numbers.
      EncounterType = type;
      Hex = pos;
      TurnFirstVisited = -1;
      // CostItemValues and EffectItemValues are parallel to the type's CostItems and EffectItems,
      // so index i in one means item i in the other.
      CostItemValues = new float[type.CostItems.Count];
      EffectItemValues = new float[type.EffectItems.Count];

      // Roll the dice to decide what the various costs and effects will be
      for (int i = 0; i < type.CostItems.Count; i++)
      {
        float range = type.CostItems[i].max - type.CostItems[i].min;
        // A fixed amount takes min directly and draws no number, so rand only advances for items
        // with a real range, and that shifts the rolls of later items.
        if (0.0f == range)
        {
          CostItemValues[i] = type.CostItems[i].min;
        }
        else
        {
          double val = rand.NextDouble();
          // NextDouble is in [0,1), so the value lands in [min, max); for min 10, max 20 and a
          // draw of 0.25 this gives 0.25*10+10 = 12.5.
          CostItemValues[i] = (float)(val * range + type.CostItems[i].min);
        }

      }

      // Effects are rolled with the same rand after all costs, in the same way.
      for (int i = 0; i < type.EffectItems.Count; i++)
      {
        float range = type.EffectItems[i].max - type.EffectItems[i].min;
        if (0.0f == range)
        {
          EffectItemValues[i] = type.EffectItems[i].min;
        }
        else
        {
          double val = rand.NextDouble();
          EffectItemValues[i] = (float)(val * range + type.EffectItems[i].min);
        }
      }
    }


    public MapEncounter EncounterType;

    public SPos Hex;
    /// <summary>
    /// -1 means no leader has stood on the hex yet; Update sets it to the current turn on the first
    /// visit and later uses it to expire the encounter.
    /// </summary>
    public int TurnFirstVisited;

    public float[] CostItemValues;
    public float[] EffectItemValues;



    /// <summary>
    /// Encounters and Map hold the same instances; anything added to or removed from one must be
    /// added to or removed from the other.
    /// </summary>
    public static List<MapEncounterInstance> Encounters = new List<MapEncounterInstance>();
    public static SingleOccupationMap<MapEncounterInstance> Map = new SingleOccupationMap<MapEncounterInstance>();

    public static MapEncounterInstance Add(SPos pos, MapEncounter enc, System.Random rand)
    {
      // Only asserts; in builds where the assert does not stop execution, a second encounter would
      // still be added for the same hex.
      MyDebug.Assert(!Encounters.Exists(x => x.Hex == pos), "Terrain", "Adding map encounter in hex that already has one");
      MapEncounterInstance eci = new MapEncounterInstance(enc, pos, rand);
      Encounters.Add(eci);
      Map.AddItem(eci, pos);
      return eci;
    }

    public static void RemoveAt(SPos pos)
    {
      // Looks the instance up through Map, so an entry that is only in Encounters cannot be
      // removed here.
      MapEncounterInstance eci = Map.Get(pos);
      if (eci == null)
      {
        MyDebug.Warning("Terrain", "Attempting to remove enouncter from a hex where none exists " + pos);
        return;
      }
      
      Map.RemoveItem(eci, pos);
      Encounters.Remove(eci);
    }

    public static void ClearForNewMap()
    {
      // Resets both stores together so no stale instance from the previous map survives in either.
      Encounters.Clear();
      Map.InitForNewMap();
    }

    public static void RegisterCommands()
    {
      // The command text is matched against encounter IDs by CmdAddEncounter.
      CommandManager.AddCommand("AddEncounter", "Add an encounter in the selected hex\nUsage AddEncounter EncounterName",
        CmdAddEncounter);
    }

    // This assumes that the hex contains the leader because you need one to accept the offer
    // Apply and spend the encounter effects.
    // Destroys the encounter (both in the game logic and in the game view)
    public void AcceptOffer(Leader ldr)
    {
      // Costs are paid before effects and are not re-checked here, so callers should confirm
      // CanMeetCosts first; effects that fail EffectIsAllowed are skipped inside ImplementEffects.
      PayCosts(ldr);
      ImplementEffects(ldr);
      // Hex is still readable after RemoveAt, because removal only drops this instance from the
      // static stores.
      MapEncounterInstance.RemoveAt(Hex);
      UIHelper.RemoveEncounterMarker(Hex);

      // If local for remove message that was created for decision
      if (ldr.Player.IsLocalHuman)
      {
        // Finds the message created for this encounter by matching its position with this hex.
        foreach (var msg in ldr.Player.Messages)
        {
          if (msg is EncounterMessage)
          {
            EncounterMessage em = msg as EncounterMessage;
            if (em.Position == Hex)
            {
              ldr.Player.RemoveMessage(msg);
              ListDisplay.UpdateMessages();
              // The break ends the loop right after RemoveMessage changes the collection being
              // enumerated, and only the first matching message is removed.
              break;
            }
          }
        }
      }
    }


    // ********************** COSTS **********************
    public string GetCostItemText(int costItemIndex)
    {
      // Amounts are rounded up to whole numbers: 2.3 + 0.9999 floors to 3, while an exact 2.0
      // floors to 2.
      float val = CostItemValues[costItemIndex];
      int valAsInt = Mathf.FloorToInt(val + 0.9999f);
      MapEncounter.CostType type = EncounterType.CostItems[costItemIndex].type;

      // Only Money has its own text; every other cost type falls through to the unknown text.
      switch (type)
      {
        case MapEncounter.CostType.Money:
          return TextManager.TranslateFormatted("ENC Cost Money", valAsInt);
      }

      return TextManager.Translate("ENC Cost Unknown");
    }

    public bool CanMeetCosts(Leader ldr)
    {
      // Only Money costs are checked; any other cost type never blocks acceptance.
      for (int i = 0; i < EncounterType.CostItems.Count; i++)
      {
        float val = CostItemValues[i];
        // Uses the same rounding as the text and the payment, so the amount checked is the amount
        // shown and charged.
        int valAsInt = Mathf.FloorToInt(val + 0.9999f);
        MapEncounter.CostType type = EncounterType.CostItems[i].type;

        switch (type)
        {
          case MapEncounter.CostType.Money:
            if (ldr.Player.Money < valAsInt)
              return false;
            break;
        }
      }

      return true;
    }
    
    public void PayCosts(Leader ldr)
    {
      for (int i = 0; i < EncounterType.CostItems.Count; i++)
      {
        float val = CostItemValues[i];
        int valAsInt = Mathf.FloorToInt(val + 0.9999f);
        MapEncounter.CostType type = EncounterType.CostItems[i].type;

        switch (type)
        {
          case MapEncounter.CostType.Money:
            // Charged under the Unknown expense category, and the HUD money display is refreshed
            // straight after.
            ldr.Player.SpendMoney(ExpenseSummary.Category.Unknown, valAsInt);
            CreateHUD.UpdateMoneyDisplay(ldr.Player);
            break;

          default:
            MyDebug.Warning("Misc", "Unhandled encounter cost " + EncounterType.CostItems[i].type);
            break;
        }
      }
    }


    // ********************** REWARDS **********************
    // You only get to see the chance to obtain a reward if you know it is possible
    // E.g. if can't advance a tech branch or already at edict limit for authority
    //
    public string GetEffectText(int effectIndex, Leader ldr)
    {
      // Fractional amounts round up, the same way costs do.
      float val = EffectItemValues[effectIndex];
      int valAsInt = Mathf.FloorToInt(val + 0.9999f);

      switch (EncounterType.EffectItems[effectIndex].type)
      {
        case MapEncounter.RewardType.ImproveCraftResearch:
          return TextManager.TranslateFormatted("ENC Effect Improve Craft", valAsInt);

        case MapEncounter.RewardType.ImproveKnowledgeResearch:
          return TextManager.TranslateFormatted("ENC Effect Improve Knowledge", valAsInt);

        case MapEncounter.RewardType.ImprovePowerResearch:
          return TextManager.TranslateFormatted("ENC Effect Improve Power", valAsInt);

        case MapEncounter.RewardType.ImproveThoughtResearch:
          return TextManager.TranslateFormatted("ENC Effect Improve Thought", valAsInt);

        case MapEncounter.RewardType.RandomCraftTech:
          // GetRandomTech returns null when the branch has nothing left to research, so this case
          // depends on EffectIsAllowed having passed first.
          return TextManager.TranslateFormatted("ENC Give Tech",
            GetRandomTech(Technology.Branch.Craft, val, ldr.Player).ScreenName);

        case MapEncounter.RewardType.RandomKnowledgeTech:
          return TextManager.TranslateFormatted("ENC Give Tech",
            GetRandomTech(Technology.Branch.Knowledge, val, ldr.Player).ScreenName);

        case MapEncounter.RewardType.RandomPowerTech:
          return TextManager.TranslateFormatted("ENC Give Tech",
            GetRandomTech(Technology.Branch.Power, val, ldr.Player).ScreenName);

        case MapEncounter.RewardType.RandomThoughtTech:
          // Uses Branch.First, which is the same branch BoostTech, AddRandomTech and
          // EffectIsAllowed use for the thought items.
          return TextManager.TranslateFormatted("ENC Give Tech",
            GetRandomTech(Technology.Branch.First, val, ldr.Player).ScreenName);

        case MapEncounter.RewardType.IncreaseAuthority:
          return TextManager.TranslateFormatted("ENC Increase Authority", valAsInt);

        case MapEncounter.RewardType.ImproveQi:
          return TextManager.TranslateFormatted("ENC Increase Qi", valAsInt);

        case MapEncounter.RewardType.ImproveRen:
          return TextManager.TranslateFormatted("ENC Increase Ren", valAsInt);

        case MapEncounter.RewardType.Money:
          return TextManager.TranslateFormatted("ENC Offer Gold", valAsInt);

        case MapEncounter.RewardType.DecreaeQi:
          return TextManager.TranslateFormatted("ENC Decrease Qi", valAsInt);

        case MapEncounter.RewardType.DecreaseRen:
          return TextManager.TranslateFormatted("ENC Decrease Ren", valAsInt);

        case MapEncounter.RewardType.DecreaseAuthority:
          return TextManager.TranslateFormatted("ENC Decrease Authority", valAsInt);

        case MapEncounter.RewardType.RevealMap:
          return TextManager.Translate("ENC Reveal Map");

        case MapEncounter.RewardType.RevealCities:
          return TextManager.Translate("ENC Reveal Cities");

        case MapEncounter.RewardType.RevealCapital:
          return TextManager.Translate("ENC Reveal Capital");

        case MapEncounter.RewardType.RevealWater:
          return TextManager.Translate("ENC Reveal Water");

        case MapEncounter.RewardType.RevealResource:
          // The item's tag holds the resource ID.
          MapResource res = MapResource.GetFromID(EncounterType.EffectItems[effectIndex].tag);
          return TextManager.TranslateFormatted("ENC Reveal Resource", res.ScreenName);

        case MapEncounter.RewardType.JoinAsMilitaryLeader:
          return TextManager.Translate("ENC Military Leader");

        case MapEncounter.RewardType.JoinAsCivilLeader:
          return TextManager.Translate("ENC Administrative Leader");

        case MapEncounter.RewardType.UnitsJoinArmy:
          // GetUnitType can return null when no suitable unit fits near the hex, so this text also
          // relies on EffectIsAllowed having passed.
          UnitType ut = GetUnitType(ldr.Player, EncounterType.EffectItems[effectIndex].tag, Hex);
          return TextManager.TranslateFormatted("ENC Add Units", ut.ScreenName, valAsInt);

        case MapEncounter.RewardType.CultureVPs:
          return TextManager.TranslateFormatted("ENC Add CultureVPs", valAsInt);

        case MapEncounter.RewardType.Never:
          return "This should never be seen";

        case MapEncounter.RewardType.Always:
          // For Always, the item's tag itself is the text key that gets translated.
          return TextManager.Translate(EncounterType.EffectItems[effectIndex].tag);

        default:
          return TextManager.Translate("ENC Effect Unknown");
      }

    }

    public Technology GetRandomTech(Technology.Branch branch, float value, Player p)
    {
      // Returns null when nothing in the branch can be researched, and the only tech when there is
      // just one.
      List<Technology> allInBranch = p.TechManager.GetTechsThatCanBeResearched(branch);
      // Common enough to have only 1
      if (allInBranch.Count == 0)
        return null;
      if (allInBranch.Count == 1)
        return allInBranch[0];

      // The rolled value picks the tech and stays the same for the instance: for value 7.6 and
      // three techs, 7 % 3 = 1 picks the second. The pick only changes if the list of researchable
      // techs changes.
      int index = Mathf.FloorToInt(value) % allInBranch.Count;
      return allInBranch[index];

    }

    public bool EffectIsAllowed(int effectIndex, Leader ldr)
    {
      // Each check reads the same rolled value the effect will use, so a tech, unit or reveal
      // judged possible here is the one ImplementEffects applies.
      float val = EffectItemValues[effectIndex];
      int valAsInt = Mathf.FloorToInt(val + 0.9999f);

      switch (EncounterType.EffectItems[effectIndex].type)
      {
        case MapEncounter.RewardType.ImprovePowerResearch:
        case MapEncounter.RewardType.ImproveCraftResearch:
        case MapEncounter.RewardType.ImproveThoughtResearch:
        case MapEncounter.RewardType.ImproveKnowledgeResearch:
          return true;

        case MapEncounter.RewardType.RandomCraftTech:
          {
            Technology newTech = GetRandomTech(Technology.Branch.Craft, val, ldr.Player);
            return newTech != null;
          }

        case MapEncounter.RewardType.RandomKnowledgeTech:
          {
            Technology newTech = GetRandomTech(Technology.Branch.Knowledge, val, ldr.Player);
            return newTech != null;
          }

        case MapEncounter.RewardType.RandomPowerTech:
          {
            Technology newTech = GetRandomTech(Technology.Branch.Power, val, ldr.Player);
            return newTech != null;
          }

        case MapEncounter.RewardType.RandomThoughtTech:
          {
            Technology newTech = GetRandomTech(Technology.Branch.First, val, ldr.Player);
            return newTech != null;
          }

        // Authority effects apply only to a faction leader or heir.
        case MapEncounter.RewardType.IncreaseAuthority:
        case MapEncounter.RewardType.DecreaseAuthority:
          return (ldr.IsFactionHeir || ldr.IsFactionLeader);

        case MapEncounter.RewardType.ImproveQi:
          // The stat must stay under 5 after the gain: Energy 3 plus 2 gives 5, so the effect is
          // refused. ImplementEffects also caps the stat at 5.
          return ldr.Energy + valAsInt < 5;

        case MapEncounter.RewardType.ImproveRen:
          return ldr.Virtue + valAsInt < 5;

        case MapEncounter.RewardType.Money:
        case MapEncounter.RewardType.DecreaeQi:
        case MapEncounter.RewardType.DecreaseRen:
        case MapEncounter.RewardType.RevealMap:
        case MapEncounter.RewardType.RevealWater:
        case MapEncounter.RewardType.CultureVPs:
        case MapEncounter.RewardType.Always:
          return true;

        case MapEncounter.RewardType.Never:
          return false;

        case MapEncounter.RewardType.RevealCities:
          {
            // Allowed only if at least one unexplored settlement lies within the rolled range.
            List<SPos> unknownCities = GetCityHexesToReveal(Hex, ldr.Player, valAsInt);
            return (unknownCities.Count > 0);
          }

        case MapEncounter.RewardType.RevealCapital:
          {
            Settlement capital = GetClosestCapitalToReveal(ldr.Player, Hex);
            return (null != capital);
          }

        case MapEncounter.RewardType.RevealResource:
          string resourceName = EncounterType.EffectItems[effectIndex].tag;
          SPos nearestUnknown = GetNearestUnknownResource(resourceName, Hex, valAsInt, ldr.Player);
          // X of -1 is the sentinel GetNearestUnknownResource returns when no matching unexplored
          // resource is in range.
          return (nearestUnknown.X != -1);

        case MapEncounter.RewardType.JoinAsMilitaryLeader:
        case MapEncounter.RewardType.JoinAsCivilLeader:
          {
            // A new leader needs a bodyguard unit type and a hex where one such unit can be
            // placed.
            UnitType ut = GameHelper.GetBodyGuardUnitType(ldr.Player);
            if (null == ut)
              return false;
            SPos addHex = GetHexWhereUnitsCanBeAdded(ldr.Player, Hex, ut, 1);
            return (addHex.X != -1);
          }

        case MapEncounter.RewardType.UnitsJoinArmy:
          {
            UnitType ut = GetUnitType(ldr.Player, EncounterType.EffectItems[effectIndex].tag, Hex);
            return (null != ut);
          }
      }

      // Types not named in the switch are allowed.
      return true;
    }

    public bool AnyEffectsAllowed(Leader ldr)
    {
      // True as soon as one effect is allowed, and false for a type with no effects.
      for (int i = 0; i < EncounterType.EffectItems.Count; i++)
      {
        if (EffectIsAllowed(i, ldr))
          return true;
      }

      return false;
    }

    public void ImplementEffects(Leader ldr)
    {
      for (int i = 0; i < EncounterType.EffectItems.Count; i++)
      {
        // Each effect is checked again at the moment it is applied, so effects that have become
        // impossible are skipped while the rest still apply.
        if (!EffectIsAllowed(i, ldr))
          continue;

        float val = EffectItemValues[i];
        int valAsInt = Mathf.FloorToInt(val + 0.9999f);

        switch (EncounterType.EffectItems[i].type)
        {
          case MapEncounter.RewardType.ImproveCraftResearch:
            BoostTech(ldr.Player, Technology.Branch.Craft, valAsInt);
            break;
          case MapEncounter.RewardType.ImproveKnowledgeResearch:
            BoostTech(ldr.Player, Technology.Branch.Knowledge, valAsInt);
            break;
          case MapEncounter.RewardType.ImprovePowerResearch:
            BoostTech(ldr.Player, Technology.Branch.Power, valAsInt);
            break;
          case MapEncounter.RewardType.ImproveThoughtResearch:
            BoostTech(ldr.Player, Technology.Branch.First, valAsInt);
            break;

          case MapEncounter.RewardType.RandomCraftTech:
            AddRandomTech(ldr.Player, Technology.Branch.Craft, val);
            break;
          case MapEncounter.RewardType.RandomKnowledgeTech:
            AddRandomTech(ldr.Player, Technology.Branch.Knowledge, val);
            break;
          case MapEncounter.RewardType.RandomPowerTech:
            AddRandomTech(ldr.Player, Technology.Branch.Power, val);
            break;
          case MapEncounter.RewardType.RandomThoughtTech:
            AddRandomTech(ldr.Player, Technology.Branch.First, val);
            break;

          case MapEncounter.RewardType.IncreaseAuthority:
            ldr.Authority += valAsInt;
            // Authority changes are followed by an unrest refresh for edicts and a settlement list
            // redraw.
            UnrestManager.UpdateForEdicts(ldr.Player);
            ListDisplay.UpdateSettlements();
            break;

          case MapEncounter.RewardType.ImproveQi:
            ldr.Energy += valAsInt;
            // Caps the stat at 5; the decrease cases below floor it at 0.
            if (ldr.Energy > 5)
              ldr.Energy = 5;
            LeaderDisplay.UpdateLeaderDisplay();
            ldr.UpdateStackAvatar();
            break;

          case MapEncounter.RewardType.ImproveRen:
            ldr.Virtue += valAsInt;
            if (ldr.Virtue > 5)
              ldr.Virtue = 5;
            LeaderDisplay.UpdateLeaderDisplay();
            ldr.UpdateStackAvatar();
            break;

          case MapEncounter.RewardType.Money:
            ldr.Player.AddMoney(IncomeSummary.Source.Unknown, valAsInt);
            CreateHUD.UpdateMoneyDisplay(ldr.Player);
            break;

          case MapEncounter.RewardType.DecreaeQi:
            ldr.Energy -= valAsInt;
            if (ldr.Energy < 0)
              ldr.Energy = 0;
            LeaderDisplay.UpdateLeaderDisplay();
            ldr.UpdateStackAvatar();
            break;

          case MapEncounter.RewardType.DecreaseRen:
            ldr.Virtue -= valAsInt;
            if (ldr.Virtue < 0)
              ldr.Virtue = 0;
            LeaderDisplay.UpdateLeaderDisplay();
            ldr.UpdateStackAvatar();
            break;

          case MapEncounter.RewardType.DecreaseAuthority:
            // Authority has no floor here, unlike Energy and Virtue.
            ldr.Authority -= valAsInt;
            UnrestManager.UpdateForEdicts(ldr.Player);
            ListDisplay.UpdateSettlements();
            break;

          case MapEncounter.RewardType.RevealMap:
            // Explores a radius of the rolled amount around the encounter; the display and markers
            // are refreshed only when the receiving player is the current player.
            ldr.Player.Knowledge.SetExploredRegion(Hex, valAsInt);
            if (ldr.Player == GameController.CurrentPlayer)
            {
              UpdateMapDisplay(Hex, valAsInt);
              UpdateMarkerDisplay();
            }
            break;

          case MapEncounter.RewardType.RevealCities:
            {
              List<SPos> unknownCities = GetCityHexesToReveal(Hex, ldr.Player, valAsInt);
              foreach (var city in unknownCities)
              {
                // Each city is revealed with radius 6, while the display refresh uses the
                // encounter hex and the rolled range.
                ldr.Player.Knowledge.SetExploredRegion(city, 6);
                if (ldr.Player == GameController.CurrentPlayer)
                {
                  UpdateMapDisplay(Hex, valAsInt);
                }
              }
              if (ldr.Player == GameController.CurrentPlayer)
              {
                UpdateMarkerDisplay();
              }
            }
            break;
          case MapEncounter.RewardType.RevealCapital:
            {
              Settlement capitalToReveal = GetClosestCapitalToReveal(ldr.Player, Hex);
              if (capitalToReveal != null)
              {
                // Reveals radius 8 around the capital and, for the current player, points the
                // camera at it.
                ldr.Player.Knowledge.SetExploredRegion(capitalToReveal.Square, 8);
                if (ldr.Player == GameController.CurrentPlayer)
                {
                  UpdateMapDisplay(capitalToReveal.Square, 8);
                  UpdateMarkerDisplay();
                  CameraController.Instance.LookAt(SMap.SquareCenterToWorld(capitalToReveal.Square),
                      Vector3.forward, 300f, false);
                }
              }
              break;
            }

          case MapEncounter.RewardType.RevealWater:
            {
              // Collects water hexes within range, adds their neighbours, and marks each with
              // radius 0. The display then refreshes one circle that covers them all, with centre
              // and radius worked out from the list.
              List<SPos> revealedWater = GetWaterHexesWithinRange(Hex, valAsInt);
              List<SPos> surroundingHexes = SPos.GetAdjacentHexes(revealedWater, SMap.CurWidth, SMap.CurHeight);
              revealedWater.AddRange(surroundingHexes);
              foreach (var hex in revealedWater)
              {
                ldr.Player.Knowledge.SetExploredRegion(hex, 0);
              }
              if (ldr.Player == GameController.CurrentPlayer)
              {
                int radius;
                SPos centre = SPos.GetCenterAndRadiusOfHexes(revealedWater, out radius);
                UpdateMapDisplay(centre, radius);
                UpdateMarkerDisplay();
              }
              break;
            }

          case MapEncounter.RewardType.RevealResource:
            RevealResource(EncounterType.EffectItems[i].tag, Hex, valAsInt, ldr);
            break;

          case MapEncounter.RewardType.Never:
          case MapEncounter.RewardType.Always:
            // No need to do anything - these should never be the target of an item
            break;

          case MapEncounter.RewardType.JoinAsMilitaryLeader:
            AddLeader(ldr.Player, Hex, Leader.NewLeaderAbilities.General);
            break;

          case MapEncounter.RewardType.JoinAsCivilLeader:
            AddLeader(ldr.Player, Hex, Leader.NewLeaderAbilities.Administrator);
            break;

          case MapEncounter.RewardType.UnitsJoinArmy:
            {
              UnitType ut = GetUnitType(ldr.Player, EncounterType.EffectItems[i].tag, Hex);
              if (null != ut)
              {
                AddUnits(ldr.Player, ut, Hex, valAsInt);
              }
            }
            break;
          case MapEncounter.RewardType.CultureVPs:
            // Culture points are granted as a player capability carrying the rolled amount.
            Capability addCulturePoints = new Capability(CapabilityType.CultureVP, valAsInt);
            ldr.Player.Capabilities.Add(addCulturePoints);
            break;

          default:
            MyDebug.Warning("Misc", "Unhandled encounter effect " + EncounterType.EffectItems[i].type);
            break;
        }
      }
    }

    public static AmbientSet GetAmbientSetForHex(SPos hex)
    {
      // Always returns null, whatever the hex.
      return null;
    }

    public static MapEncounterInstance GetEncounterInHex(SPos hex)
    {
      // This doesn't use the overload that puts null checks in because the game logic might want the distinction should it breach the rule of no nulls
      return Map.Get(hex);
    }

    // Called with the GC
    public static void Update()
    {
      // Removals are gathered first and done after the loop, because RemoveAt changes Encounters
      // and that list is being enumerated.
      List<MapEncounterInstance> toBeRemoved = new List<MapEncounterInstance>();
      foreach (var eci in Encounters)
      {
        bool remove = false;

        // An encounter is only looked at while a stack stands on its hex and that stack has a
        // leader.
        if (UnitStack.Map[eci.Hex])
        {
          UnitStack stack = UnitStack.GetStackAt(eci.Hex);
          Leader ldr = Leader.StackLeader(stack);
          if (ldr != null)
          {
            // While a leader stands on the hex, remove stays true, which also stops the expiry
            // check below for that pass. Human encounters are left to AcceptOffer to remove.
            remove = true;
            if (eci.TurnFirstVisited == -1)
              eci.TurnFirstVisited = GameController.CurrentTurn;

            if (ldr.Player.IsHuman)
            {
              if (ldr.Player.IsLocal)
              {
                // Only local humans get a message; a human player who is not local gets nothing
                // here.
                EncounterMessage em = new EncounterMessage(eci);
                ldr.Player.AddMessage(em);
              }
            }
            else if (eci.AnyEffectsAllowed(ldr))
            {
              // The AI is asked only when at least one effect would apply. Declining leaves the
              // encounter in place.
              bool acceptOffer = ldr.Player.AIPlayer.WillAcceptEncounter(eci, ldr);
              if (acceptOffer)
              {
                eci.ImplementEffects(ldr);
                toBeRemoved.Add(eci);
              }
            }
          }
        }

        if (!remove && eci.TurnFirstVisited != -1)
        {
          // Expiry counts from the first visit: visited on turn 10 with 3 turns to persist, the
          // encounter is removed on turn 13 or later, once no leader stands on it.
          if (GameController.CurrentTurn >= eci.TurnFirstVisited + eci.EncounterType.TurnsToPersistAfterVisit)
            toBeRemoved.Add(eci);
        }
      }

      foreach (var eci in toBeRemoved)
      {
        RemoveAt(eci.Hex);
        UIHelper.RemoveEncounterMarker(eci.Hex);
      }
    }

    public static void RemoveEncountersNearNewCity(SPos hex)
    {
      // Takes every encounter within 2 hexes of the new settlement and removes each one along with
      // its marker.
      List<MapEncounterInstance> toRemove = Map.GetAllInRange(hex, 2);
      
      foreach (var eci in toRemove)
      {
        RemoveAt(eci.Hex);
        UIHelper.RemoveEncounterMarker(eci.Hex);
      }
    }

    public static void GenerateRandom()
    {
      // Replaces the list with a new one; the hex map is not reset here.
      Encounters = new List<MapEncounterInstance>();

      // The same unseeded rand decides placement and, through Add, each new instance's rolled
      // amounts.
      System.Random rand = new System.Random();

      // Let the big lists that determine whether encounters occur be big, for
      // flexibility with minimal performance hit
      SMap m = SMap.Current;
      for (int x = 0; x < m.Width; x++)
      {
        for (int y = 0; y < m.Height; y++)
        {
          SPos pos = new SPos(x, y);
          // Every encounter type rolls once for every hex. Once one is placed, later types on that
          // hex are stopped by PlacementPositionBlocked.
          for (int i = 0; i < MapEncounter.Encounters.Count; i++)
          {
            MapEncounter tbp = MapEncounter.Encounters[i];

            double val = rand.NextDouble();
            // A cheap first test against the highest chance this type has anywhere skips the
            // terrain and climate lookups for most rolls.
            if (val >= tbp.GreatestChanceToOccur)
              continue;

            TerrainType tt = m.GetBaseTerrain(pos);
            ClimateType ct = m.GetClimate(pos);
            // The same draw is compared with the chance for this terrain and climate. With a
            // highest chance of 0.05, a local chance of 0.02 and a draw of 0.03, the first test
            // passes and this one fails.
            if (val < tbp.ChanceToOccur(tt, ct))
            {
              if (PlacementPositionBlocked(pos))
                continue;

              Add(pos, tbp, rand);
            }
          }
        }
      }
    }

    // ************* Save / Load ************
    internal static void SaveGame(SavedGame sg)
    {
      // Hands over the live list itself, so the saved game and this class share one list object.
      sg.MapEncounters = Encounters;
    }

    internal static bool LoadGame(SavedGame sg)
    {
      // A missing list becomes an empty one, and the map is rebuilt from the loaded instances,
      // since only the list is stored.
      Encounters = sg.MapEncounters;
      if (null == Encounters)
        Encounters = new List<MapEncounterInstance>();

      Map.InitForNewMap();
      for (int i = 0; i < Encounters.Count; i++)
      {
        Map.AddItem(Encounters[i], Encounters[i].Hex);
      }

      // Always reports success.
      return true;
    }

    static bool PlacementPositionBlocked(SPos pos)
    {
      // A hex is blocked if it or any hex within 2 already has an encounter, a stack is within 1,
      // a resource sits on the hex, or a settlement is within 5.
      if (Map[pos])
        return true;

      if (Map.InRange(pos, 2))
        return true;
      if (UnitStack.Map.InRange(pos, 1))
        return true;
      if (MapResourceInstance.Map[pos])
        return true;
      if (Settlement.Map.InRange(pos, 5))
        return true;

      return false;
    }

    static bool CmdAddEncounter(string args, out string msg)
    {
      // Picks the longest ID that is a prefix of the argument text and ends at a space or at the
      // end of the text. With IDs "Bandit" and "BanditCamp", the input "BanditCamp 3" rejects
      // "Bandit", because 'C' follows it, and takes "BanditCamp".
      args = args.Trim();

      MapEncounter eType = null;
      foreach (var enc in MapEncounter.Encounters)
      {
        if (args.StartsWith(enc.ID))
        {
          // Handle common starting IDs where the longer is preferred
          if (args.Length > enc.ID.Length)
          {
            if (!char.IsWhiteSpace(args[enc.ID.Length]))
              continue;
          }
          if (eType != null)
          {
            if (eType.ID.Length >= enc.ID.Length)
              continue;
          }
          eType = enc;
        }
      }

      if (eType == null)
      {
        msg = "Unknown encounter";
        return false;
      }

      // The encounter goes on the selected stack's last map position, and markers are redrawn so
      // it shows at once.
      UnitStack s = StackUIManager.SelectedStack;
      if (null == s)
      {
        msg = "No location selected. Select a stack or settlement to set location for the encounter";
        return false;
      }

      MapEncounterInstance.Add(s.LastMapPos, eType, new System.Random());
      UIHelper.ShowSpriteMarkersForEncounters();
      msg = eType.ID + " Added. Will be triggered next turn";
      return true;
    }

    void AddUnits(Player player, UnitType ut, SPos encounterPos, int numUnits)
    {
      //  Try and pick a spot as close to the encounter as possible
      //  Units can be added to a stack on a friendly settlement
      SPos pos = new SPos(-1, -1);
      // Asks for a hex for the current count and lowers the count after each failure; if no hex is
      // found for any count down to 1, nothing is created.
      for ( ; numUnits > 0; numUnits--)
      {
        pos = GetHexWhereUnitsCanBeAdded(player, encounterPos, ut, numUnits);
        if (pos.X != -1)
          break;
      }

      if (pos.X == -1)
      {
        return;
      }

      // Creates all the units of the final count at the one chosen hex.
      StackHelper.CreateUnit(player, pos, ut, 0, numUnits);
    }

    static UnitType GetUnitType(Player p, string tag, SPos hex)
    {
      // Keeps only unit types with the tag that can be placed near the hex, and returns null if
      // none remain.
      List<UnitType> suitable = GameHelper.GetSuitableUnitTypesWithTag(p, tag);
      if (suitable.Count == 0)
        return null;

      suitable.RemoveAll(x => GetHexWhereUnitsCanBeAdded(p, hex, x, 1).X == -1);

      if (suitable.Count == 0)
        return null;
      if (suitable.Count == 1)
        return suitable[0];

      // Somewhat random
      int index = (hex.X + hex.Y) % suitable.Count;
      return suitable[index];
    }

    void AddLeader(Player p, SPos hex, Leader.NewLeaderAbilities newLeaderAbilities)
    {
      // Without a bodyguard unit type, or without a hex to put it on, no leader is added.
      UnitType ut = GameHelper.GetBodyGuardUnitType(p);
      if (ut == null)
        return;

      Leader newLeader = null;
      SPos addHex = GetHexWhereUnitsCanBeAdded(p, hex, ut, 1);
      if (addHex.X != -1)
      {
        Leader.NewLeaderAbilities nla = newLeaderAbilities;
        // The new leader is placed at the found hex, and the stack display refreshes only if it is
        // showing the new leader's stack.
        newLeader = GameHelper.AddNewRandomLeaderAt(p, false, false, nla, addHex);

        //	If that stack is viewable, show the change
        if (newLeader.BodyguardUnit.Stack == StackDisplay.CurrentStack)
        {
          StackDisplay.Update();
        }
      }
    }

    // Check can add leader at a hex where the player owns the settlement.
    static SPos GetHexWhereUnitsCanBeAdded(Player p, SPos hex, UnitType unitType, int numUnits)
    {
      // If theres a settlement there, add units there. Otherwise adjacent
      HexMoveCaps hmc = new HexMoveCaps(unitType.MoveClass, p.Capabilities);
      // The encounter hex is used first if the unit can end its move there and the hex has no
      // stack, or has this player's stack that can take the unit.
      if (hmc.CanEndIn(hex))
      {
        UnitStack existingStack = UnitStack.GetStackAt(hex);
        if (existingStack == null)
          return hex;
        else if (existingStack.Player == p && existingStack.CanAddUnit(unitType))
          return hex;
      }

      // Otherwise the first neighbour that passes the same checks is used, skipping neighbours
      // that hold a settlement. If none does, (-1,-1) is returned.
      List<SPos> surr = hex.GetNeighbourList(SMap.CurWidth, SMap.CurHeight);
      foreach (var surrHex in surr)
      {
        if (!hmc.CanEndIn(surrHex))
          continue;
        UnitStack existingStack = UnitStack.GetStackAt(surrHex);

        if (existingStack != null)
        {
          if (existingStack.Player != p || !existingStack.CanAddUnit(unitType))
            continue;
        }
        if (Settlement.Map[surrHex])
          continue;

        return surrHex;
      }

      return new SPos(-1, -1);
    }

    // Reveal the nearest resource of type resourceName
    void RevealResource(string resourceName, SPos searchStart, int range, Leader ldr)
    {
      // Reveals radius 3 around the nearest unexplored match; for the current player it also
      // refreshes the display and centres the camera on it.
      SPos nearestUnknown = GetNearestUnknownResource(resourceName, searchStart, range, ldr.Player);
      if (nearestUnknown.X != -1)
      {
        ldr.Player.Knowledge.SetExploredRegion(nearestUnknown, 3);
        if (ldr.Player == GameController.CurrentPlayer)
        {
          UpdateMapDisplay(nearestUnknown, 3);
          UpdateMarkerDisplay();
          CameraController.Instance.LookAt(SMap.SquareCenterToWorld(nearestUnknown), Vector3.forward, 300f, false);
        }
      }
    }

    // Returns -1,-1 if none
    SPos GetNearestUnknownResource(string resourceName, SPos searchStart, int range, Player player)
    {
      // An unknown resource ID gives the (-1,-1) sentinel.
      MapResource resourceType = MapResource.GetFromID(resourceName);
      if (resourceType == null)
        return new SPos(-1, -1);

      List<MapResourceInstance> nearby = MapResourceInstance.Map.GetAllInRange(searchStart, range);
      // Throw away the ones of the wrong type and the ones you know
      nearby.RemoveAll(x => x.Resource != resourceType);
      nearby.RemoveAll(x => player.Knowledge.Explored(x.Hex));
      if (nearby.Count == 0)
        return new SPos(-1, -1);

      // Among the remaining candidates, the one at the smallest hex distance from the search start
      // wins.
      MapResourceInstance closest = nearby.FindBestMin(x => searchStart.Distance(x.Hex));
      return closest.Hex;
    }

    static List<SPos> GetWaterHexesWithinRange(SPos Hex, int range)
    {
      List<SPos> ret = Hex.GetHexesWithin(range, SMap.CurWidth, SMap.CurHeight);
      // Drops every hex whose terrain is not water.
      ret.RemoveAll(x => !SMap.Current.GetTerrain(x).IsWater);
      return ret;
    }

    // Get the closest capital that the player doesn't already know about 
    static Settlement GetClosestCapitalToReveal(Player player, SPos encounterHex)
    {
      Settlement closest = null;
      int closestDist = int.MaxValue;
      // Skips the player's own capital, players with no capital and capitals already explored.
      foreach (var p in Player.Players)
      {
        if (player == p)
          continue;
        if (p.Capital == null)
          continue;
        // Ignore bandits and rebels, which don't have a unique capital
        if (p.Faction.IsBandit || p.Faction.IsPeasantRebel || p.Faction.IsNobleRebel)
          continue;
        if (player.Knowledge.Explored(p.Capital.Square))
          continue;

        int dist = encounterHex.Distance(p.Capital.Square);
        // Strict comparison keeps the first capital found at a tied distance, in Player.Players
        // order.
        if (dist < closestDist)
        {
          closestDist = dist;
          closest = p.Capital;
        }
      }

      return closest;
    }

    static List<SPos> GetCityHexesToReveal(SPos EncounterHex, Player player, int range)
    {
      List<SPos> ret = new List<SPos>();
      // Returns the squares of settlements in range that the player has not explored, in the order
      // the map yields them.
      List<Settlement> setts = Settlement.Map.GetAllInRange(EncounterHex, range);
      foreach (var sett in setts)
      {
        if (!player.Knowledge.Explored(sett.Square))
          ret.Add(sett.Square);
      }
      return ret;
    }

    static void UpdateMapDisplay(SPos hex, int range)
    {
      // Refreshes the terrain in range, then creates settlement and garrison avatars that have
      // become visible.
      GameWorldController.TerrainChanged(hex, range);
      List<Settlement> settsInRange = Settlement.Map.GetAllInRange(hex, range);
      foreach (var newSett in settsInRange)
      {
        SettlementHelper.CreateAvatarIfVisible(newSett);
        StackHelper.CreateAvatarIfVisible(newSett.GarrisonStack);
      }
    }

    void UpdateMarkerDisplay()
    {
      // Redraws both resource and encounter markers after knowledge changes.
      UIHelper.ShowSpriteMarkersForResources();
      UIHelper.ShowSpriteMarkersForEncounters();
    }
    
    void AddRandomTech(Player player, Technology.Branch branch, float value)
    {
      // The tech is recorded as gained by trade; nothing happens if the branch has nothing left to
      // research.
      Technology toAdd = GetRandomTech(branch, value, player);
      if (toAdd != null)
        player.TechManager.AddTechnology(toAdd, TechManager.InventionRecord.InventionMethod.Traded);
    }

    void BoostTech(Player player, Technology.Branch branch, int percent)
    {
      // The boost is added as a player capability for the branch, carrying the rolled amount.
      CapabilityType ct = Technology.GetCapabilityToBoostBranch(branch);
      Capability addResearch = new Capability(ct, percent);
      player.Capabilities.Add(addResearch);
    }



  }
}
