/*
 * Builds advice-trigger conditions from XML nodes and gives each one a way to read a live game
 * value when it is tested. Read takes the Property, Condition, Value and Parameter attributes,
 * turns the comparison text into a TestCondition, and picks a concrete condition by the node's
 * value: float, bool, string, or two floats. Three factory methods turn a property name into a
 * delegate that reads a TriggerEnvironment when it is called. Many properties are offered only
 * when TriggerHelper reports that the trigger kind supplies a stack, settlement, square, target,
 * building type or event message. An unknown property or an unsupported pairing falls back to a
 * constant 0, false or empty-string delegate.
 */
#region

using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using static Irrelevant.Assets.Scripts.CoreGame.Rules.CombatRules;
using static Irrelevant.Assets.Scripts.CoreGame.Rules.MovementRules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Neutronium;

#endregion

namespace Irrelevant.Assets.Scripts.HelpAndAdvice {
    /// <summary>
    /// Base for one test of game state. It keeps the comparison kind, and each subclass compares
    /// its delegate's value against that kind in Evaluate.
    /// </summary>
    internal abstract class Condition {
        #region TestCondition enum

        /// <summary>
        /// Comparison kinds that StringToTest maps from operator text. False is also what
        /// StringToTest returns for operator text it does not know.
        /// </summary>
        public enum TestCondition {
            Eq,
            NotEq,
            Lt,
            LtEq,
            Gt,
            GtEq,
            False,
            True,
        }

        #endregion

        /// <summary>
        /// Set only by the constructor and read by subclasses when they evaluate.
        /// </summary>
        protected TestCondition test;

        public Condition(TestCondition t) {
            this.test = t;
        }

        /// <summary>
        /// Returns a new condition, or null after reporting a data error when the node value names
        /// no known kind, so callers must handle null. All four attributes are read before the kind
        /// is known, and each kind uses only the ones it needs. Delegates are chosen here once,
        /// using the trigger, so later evaluations do no name lookups.
        /// </summary>
        internal static Condition Read(IXMLNode xr, Triggers trigger) {
            string property = XmlHelper.GetAttributeValue(xr, "Property");
            string condition = XmlHelper.GetAttributeValue(xr, "Condition");
            string argument = XmlHelper.GetAttributeValue(xr, "Value");
            string parameter = XmlHelper.GetAttributeValue(xr, "Parameter");
            // The operator is parsed for every kind. Missing or unknown text is reported and
            // becomes TestCondition.False instead of stopping the read.
            TestCondition test = StringToTest(condition);

            // The node's value, not its attributes, picks the subclass and so the type of value
            // being compared.
            switch (xr.value) {
                case "ConditionF": {
                    float value = XmlHelper.ParseFloat(argument);
                    FloatParamaterDelegate getPara = StringToFloatParamDelegate(property, parameter, trigger);
                    return new ConditionSingleFloatParam(getPara, test, value);
                }

                case "ConditionB": {
                    // bool.Parse accepts only "true" or "false", ignoring case and surrounding
                    // whitespace, and throws on any other text or on null. No default is applied.
                    bool value = bool.Parse(argument);
                    BoolParamaterDelegate getPara = StringToBoolParamDelegate(property, parameter, trigger);
                    return new ConditionSingleBoolParam(getPara, test, value);
                }

                case "ConditionS": {
                    string value = argument;
                    StringParamaterDelegate getPara = StringToStringParamDelegate(property, parameter, trigger);
                    return new ConditionSingleStringParam(getPara, test, value);
                }

                // Compares two live values instead of a fixed one. Value is ignored, and the
                // second delegate comes from Property2 with an empty parameter.
                case "ConditionF2": {
                    FloatParamaterDelegate param1 = StringToFloatParamDelegate(property, parameter, trigger);
                    FloatParamaterDelegate param2 =
                        StringToFloatParamDelegate(XmlHelper.GetAttributeValue(xr, "Property2"), string.Empty, trigger);
                    return new ConditionDoubleFloatParam(param1, test, param2);
                }

                default: {
                    XmlErrorHelper.DataError(xr, "Unknown Trigger Condition");
                    return null;
                }
            }
        }

        /// <summary>
        /// Maps a property name to a numeric reader. The HasStack, HasSettlement and HasSquare
        /// guards run here at parse time, so the returned delegates use x.Stack, x.Settlement or
        /// x.Pos.Value without null checks. They rely on the trigger kind filling in the matching
        /// environment fields. A guard that fails breaks out of the switch to the warning and zero
        /// fallback at the end.
        /// </summary>
        private static FloatParamaterDelegate StringToFloatParamDelegate(
            string property, string parameter, Triggers trigger) {
            switch (property) {
                case "UnitsInStack": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Stack.NumUnits; };
                    }

                    break;
                }

                case "FormationLines": {
                    if (TriggerHelper.HasStack(trigger)) {
                        // A stack with no formation counts as a single line, so it reads 1 and not
                        // 0.
                        return delegate(TriggerEnvironment x) { return x.Stack.Formation != null ? x.Stack.Formation.NumRows : 1; };
                    }

                    break;
                }

                case "Turn": {
                    // Reads the turn when the condition is evaluated, not when it is parsed. The
                    // same holds for every GameController lookup below.
                    return delegate(TriggerEnvironment x) { return GameController.CurrentTurn; };
                }

                case "NumSettlements": {
                    return delegate(TriggerEnvironment x) { return Settlement.NumSettlements(GameController.CurrentPlayer); };
                }

                case "FoodProduction": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Settlement.PopManager.GetProjectedFoodProduction(); };
                    }

                    break;
                }

                case "Population": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Settlement.PopManager.TotalPopulation; };
                    }

                    break;
                }

                case "PeasantUnrest": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Settlement.Unrest.PeasantUnrest; };
                    }

                    break;
                }

                case "NobleUnrest": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Settlement.Unrest.NobleUnrest; };
                    }

                    break;
                }

                case "OvercrowdingUnrest": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        // PeasantFactors is indexed by the enum cast to int, so the value is that
                        // single factor's part of peasant unrest, not the total.
                        return delegate(TriggerEnvironment x) { return x.Settlement.Unrest.PeasantFactors[(int) UnrestManager.PeasantUnrestFactors.Population]; };
                    }

                    break;
                }

                case "WorkUnrest": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Settlement.Unrest.PeasantFactors[(int) UnrestManager.PeasantUnrestFactors.LaborService]; };
                    }

                    break;
                }

                case "FoodShortageUnrest": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Settlement.Unrest.PeasantFactors[(int) UnrestManager.PeasantUnrestFactors.FoodSupply]; };
                    }

                    break;
                }

                case "LackOfAuthorityUnrest": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Settlement.Unrest.NobleFactors[(int) UnrestManager.NobleUnrestFactors.Authority]; };
                    }

                    break;
                }

                // Highest Virtue among leaders in the stack. With leaders of 3 and 5 the result is
                // 5.
                case "CharacterRen": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return delegate(TriggerEnvironment x) {
                            // Stays -1 when no unit has a leader or GetLeader returns null, so a
                            // test such as ">= 0" can tell whether the stack has a character.
                            int result = -1;
                            foreach (GameUnit u in x.Stack.Units) {
                                if (u.HasLeader) {
                                    Leader lead = Leader.GetLeader(u);
                                    if (lead != null && lead.Virtue > result) {
                                        result = lead.Virtue;
                                    }
                                }
                            }

                            return result;
                        };
                    }

                    break;
                }

                // Same scan as CharacterRen, but over Energy, with -1 when the stack has no
                // leader.
                case "CharacterQi": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return delegate(TriggerEnvironment x) {
                            int result = -1;
                            foreach (GameUnit u in x.Stack.Units) {
                                if (u.HasLeader) {
                                    Leader lead = Leader.GetLeader(u);
                                    if (lead != null && lead.Energy > result) {
                                        result = lead.Energy;
                                    }
                                }
                            }

                            return result;
                        };
                    }

                    break;
                }

                case "MaxPlayerPeasantUnrest": {
                    // Largest peasant unrest over all settlements of the current player. It is not
                    // limited to the trigger's settlement, so no settlement guard is needed.
                    return delegate(TriggerEnvironment x) {
                        IEnumerable<Settlement> list = Settlement.OfPlayer(GameController.CurrentPlayer);
                        return AIUtils.FindMaximum(list, y => y.Unrest.PeasantUnrest);
                    };
                }

                // Counts facilities whose IsDamaged is true. An undamaged settlement gives 0.
                case "NumDamagedBuildings": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) {
                            return
                                Utils.Count(
                                    x.Settlement.Facilities,
                                    y => y.IsDamaged);
                        };
                    }

                    break;
                }

                case "DistanceToNearestFriendlySettlement": {
                    if (TriggerHelper.HasSquare(trigger)) {
                        return delegate(TriggerEnvironment x) {
                            // The list is a copy, so removing an entry here leaves the player's
                            // settlement list unchanged.
                            List<Settlement> set = new List<Settlement>(Settlement.OfPlayer(GameController.CurrentPlayer));
                            Settlement s = Settlement.GetSettlementAt(x.Pos.Value);
                            // A settlement on the square itself is dropped, so a square that holds
                            // a friendly settlement does not read as distance 0.
                            if (s != null) {
                                set.Remove(s);
                            }

                            // 9999 stands for no other friendly settlement. For example, a player
                            // whose only settlement sits on this square gets 9999, which fails any
                            // small "<" threshold.
                            if (set.Count == 0) {
                                return 9999;
                            }

                            return AIUtils.FindMinimum(
                                set,
                                y => x.Pos.Value.Distance(y.Square));
                        };
                    }

                    break;
                }

                case "ExpectedCaravansaryIncome": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Settlement.TradeManager.ExpectedValueOfAddingOnwardTrade(); };
                    }

                    break;
                }

                case "NumLandExportRoutes": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Settlement.TradeManager.OutgoingRoutes.Count; };
                    }

                    break;
                }

                case "StackEfficiency": {
                    if (TriggerHelper.HasStack(trigger)) {
                        // Readiness is multiplied by 100, so a readiness of 0.75 is compared as
                        // 75.
                        return delegate(TriggerEnvironment x) { return StackHelper.GetReadiness(x.Stack) * 100f; };
                    }

                    break;
                }

                case "StackStrength": {
                    if (TriggerHelper.HasStack(trigger)) {
                        // Average unit strength is scaled by 100 in the same way as
                        // StackEfficiency.
                        return delegate(TriggerEnvironment x) { return StackHelper.GetAverageUnitStrength(x.Stack) * 100f; };
                    }

                    break;
                }

                case "NumEdictsIssued": {
                    return delegate(TriggerEnvironment x) { return GameController.CurrentPlayer.Edicts.IssuedEdicts.Count; };
                }

                case "Treasury": {
                    return delegate(TriggerEnvironment x) { return GameController.CurrentPlayer.Money; };
                }

                case "ProjectedIncome": {
                    return delegate(TriggerEnvironment x) { return GameController.CurrentPlayer.ExpectedProfitPerTurn(); };
                }

                // Facility upkeep last turn as a whole-number percentage of last turn's income.
                case "BuildingUpkeepProportion": {
                    return delegate(TriggerEnvironment x) {
                        int total = GameController.CurrentPlayer.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.FacilitiesUpkeep);
                        int income = GameController.CurrentPlayer.IncomeLastTurn.Total;
                        // Zero or negative income gives 0 and avoids dividing by zero.
                        if (income <= 0) {
                            return 0;
                        }

                        // Integer division truncates. Upkeep 150 against income 400 gives 15000 /
                        // 400 = 37, not 37.5.
                        return (total * 100) / income;
                    };
                }

                // Same calculation as BuildingUpkeepProportion, using the army upkeep category.
                case "UnitUpkeepProportion": {
                    return delegate(TriggerEnvironment x) {
                        int total = GameController.CurrentPlayer.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.ArmyUpkeep);
                        int income = GameController.CurrentPlayer.IncomeLastTurn.Total;
                        if (income <= 0) {
                            return 0;
                        }

                        return (total * 100) / income;
                    };
                }

                case "WallLevel": {
                    if (TriggerHelper.HasSquare(trigger)) {
                        return delegate(TriggerEnvironment x) {
                            // Looks up the settlement on the trigger's square, not the trigger's
                            // settlement. -1 marks a square with no settlement, so it differs from
                            // a settlement with wall level 0.
                            Settlement s = Settlement.GetSettlementAt(x.Pos.Value);
                            if (s == null) {
                                return -1;
                            }

                            return s.WallLevel;
                        };
                    }

                    break;
                }

                case "NumWallsGatesTowersDamaged": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return delegate(TriggerEnvironment x) { return x.Settlement.DamagedWallSections.Count; };
                    }

                    break;
                }
            }

            // Reached for unknown names and for known names whose guard failed. The condition
            // still loads, but always reads 0.
            MyDebug.Warning("Advice", string.Format("Paramter {0} not supported by trigger {1}", property, trigger));
            return delegate(TriggerEnvironment x) { return 0; };
        }

        /// <summary>
        /// Maps a property name to a yes/no reader, with the same parse-time guards as the float
        /// version. Only Shown, HasBaseBuilding and CanConstructBuilding use parameter, which the
        /// lambdas capture.
        /// </summary>
        private static BoolParamaterDelegate StringToBoolParamDelegate(
            string property, string parameter, Triggers trigger) {
            switch (property) {
                case "Touchscreen": {
                    // Needs nothing from the environment, so it is offered for every trigger kind.
                    return x => InputManager.IsTouchControlled;
                }

                case "IsGarrison": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => x.Stack.InGarrison;
                    }

                    break;
                }

                case "StackOrders": {
                    if (TriggerHelper.HasStack(trigger)) {
                        // The stack counts as having orders whenever a path is set.
                        return x => x.Stack.HexPath != null;
                    }

                    break;
                }

                // The advice item is looked up by parameter on each evaluation, not at parse time.
                // An item that is defined later still resolves, and a missing ID warns again on
                // every evaluation.
                case "Shown": {
                    return x => {
                        AdviceItem adv;
                        if (Advisor.AdviceItems.TryGetValue(parameter, out adv)) {
                            // True once the item has been shown at least once, by its stored
                            // record.
                            return adv.Record.TimesShown > 0;
                        }

                        MyDebug.Warning("Advice", "Item not found in Shown Condition " + parameter);
                        return false;
                    };
                }

                case "NavalStack": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => x.Stack.IsNaval;
                    }

                    break;
                }

                case "AdjacentToDest": {
                    // Both guards are needed because the delegate uses the stack's last position
                    // and x.Target.Value.
                    if (TriggerHelper.HasStack(trigger) && TriggerHelper.HasSource(trigger)) {
                        return x => x.Stack.LastMapPos.IsAdjacent(x.Target.Value);
                    }

                    break;
                }

                case "NavalTransportsAtDest": {
                    if (TriggerHelper.HasStack(trigger) && TriggerHelper.HasSource(trigger)) {
                        // True only for a naval stack of the same player at the target that holds
                        // at least one unit type able to carry embarked units.
                        return x => {
                            UnitStack stack = UnitStack.GetStackAt(x.Target.Value);
                            if (stack == null || !stack.IsNaval) {
                                return false;
                            }

                            if (stack.Player != x.Stack.Player) {
                                return false;
                            }

                            return stack.Units.Exists(y => y.UnitType.MaxEmbarkedUnits > 0);
                        };
                    }

                    break;
                }

                case "DestStackHasCarryCapacity": {
                    if (TriggerHelper.HasStack(trigger) && TriggerHelper.HasSource(trigger)) {
                        return x => {
                            UnitStack stack = UnitStack.GetStackAt(x.Target.Value);
                            if (stack == null || !stack.IsNaval) {
                                return false;
                            }

                            if (stack.Player != x.Stack.Player) {
                                return false;
                            }

                            // The units counted come from the current UI selection, a split or the
                            // whole stack, not from x.Stack. With 3 selected and spare capacity 2
                            // the result is false.
                            List<GameUnit> units = StackDisplay.GetSelectedSplitOrStackUnits();
                            return NavalHelper.SpareCarryingCapacity(stack) >= units.Count;
                        };
                    }

                    break;
                }

                case "DestStackCanCarry": {
                    if (TriggerHelper.HasStack(trigger) && TriggerHelper.HasSource(trigger)) {
                        return x => {
                            UnitStack stack = UnitStack.GetStackAt(x.Target.Value);
                            if (stack == null || !stack.IsNaval) {
                                return false;
                            }

                            if (stack.Player != x.Stack.Player) {
                                return false;
                            }

                            List<GameUnit> units = StackDisplay.GetSelectedSplitOrStackUnits();
                            // Same target checks as above, then embarking is decided from the
                            // moving stack, the UI selection and the target stack together.
                            return NavalHelper.CanEmbark(x.Stack, units, stack);
                        };
                    }

                    break;
                }

                case "HasEmbarkedUnits": {
                    if (TriggerHelper.HasStack(trigger)) {
                        // True if any unit in the stack is carrying embarked units.
                        return x => x.Stack.Exists(y => y.NumEmbarkedUnits > 0);
                    }

                    break;
                }

                case "DestHexIsLand": {
                    if (TriggerHelper.HasSource(trigger)) {
                        // Judges only the target square's terrain. Units on it do not matter.
                        return x => !SMap.Current.GetTerrain(x.Target.Value).IsWater;
                    }

                    break;
                }

                case "HasHadFarmsLooted": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return x => x.Settlement.HasHadFarmsLooted;
                    }

                    break;
                }

                case "SettlementHasMine": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return x => ConstructionHelper.SettlementHasMine(x.Settlement);
                    }

                    break;
                }

                case "SettlementCanBuildMine": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return x => ConstructionHelper.SettlementCanBuildMine(x.Settlement);
                    }

                    break;
                }

                case "PlayerHasBanditsMessage": {
                    // Checks whether the player holds a message of this exact type. The other
                    // ...Msg properties below work the same way with their own types.
                    return x => GameHelper.CheckPlayerHasMessage(typeof(NewBanditsnMessage));
                }

                case "StackHasCharacter": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => x.Stack.Units.Exists(u => u.HasLeader && Leader.GetLeader(u) != null);
                    }

                    break;
                }

                case "SuccesionCrisis": {
                    // True when the player's SuccessionCrisis value is below zero.
                    return x => GameController.CurrentPlayer.SuccessionCrisis < 0;
                }

                case "StackHasSettler": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => x.Stack.Units.Exists(y => y.UnitType.Has(CapabilityType.FoundSettlement));
                    }

                    break;
                }

                case "CanFoundSettlement": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => SettlementHelper.CanFoundSettlement(x.Stack.Player, x.Stack.LastMapPos);
                    }

                    break;
                }

                case "HasBaseBuilding": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        // Matches the base type's ID, not the exact building type, against
                        // parameter. A building built on that base type counts.
                        return x => x.Settlement.Facilities.Exists(y => y.Type.BaseType.ID == parameter);
                    }

                    break;
                }

                case "CanConstructBuilding": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        return x => {
                            // Looks up the type on each evaluation. An ID that does not resolve
                            // gives false instead of an error.
                            BuildingType type = BuildingType.IDToType(parameter);
                            if (type == null) {
                                return false;
                            }

                            return ConstructionHelper.CanBeConstructed(type, x.Settlement, true);
                        };
                    }

                    break;
                }

                case "HasBlockTradeRoute": {
                    if (TriggerHelper.HasSettlement(trigger)) {
                        // True if any outgoing trade route is not open.
                        return x => x.Settlement.TradeManager.OutgoingRoutes.Exists(y => !y.IsOpen);
                    }

                    break;
                }

                case "StackCanJoinPeasantRebels": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => {
                            // && short-circuits, so the joining chance is worked out only for
                            // stacks that can rebel at all.
                            return RebellionHelper.StackCanRebel(x.Stack) &&
                                   RebellionHelper.ChanceOfJoiningPeasantRebels(x.Stack) > 0f;
                        };
                    }

                    break;
                }

                case "StackCloseToPeasantRebels": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => {
                            // Scans every stack within JoinRebelRange of the stack's last map
                            // position and stops at the first peasant rebel.
                            foreach (UnitStack stack in UnitStack.Map.EnumerateAllInRange(
                                    x.Stack.LastMapPos, SettlementRules.JoinRebelRange)) {
                                if (stack.Player.Faction.IsPeasantRebel) {
                                    return true;
                                }
                            }

                            return false;
                        };
                    }

                    break;
                }

                case "PlayerHasArmyJoinedPeasantsMsg": {
                    return
                        x =>
                            GameHelper.CheckPlayerHasMessage(typeof(ArmyPeasantRebellionMessage));
                }

                case "StackCanJoinNobleRebels": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => {
                            return RebellionHelper.StackCanRebel(x.Stack) &&
                                   RebellionHelper.ChanceOfJoiningNobleRebels(x.Stack) > 0f;
                        };
                    }

                    break;
                }

                case "StackCloseToNobleRebels": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => {
                            foreach (UnitStack s in UnitStack.Map.EnumerateAllInRange(
                                    x.Stack.LastMapPos, SettlementRules.JoinRebelRange)) {
                                // Noble rebels count only when their rebellion is against this
                                // stack's own faction. Peasant rebels in the next case count
                                // whatever they rebel against.
                                if (s.Player.Faction.IsNobleRebel &&
                                    s.Player.Faction.RebellionAgainst == x.Stack.Player.Faction) {
                                    return true;
                                }
                            }

                            return false;
                        };
                    }

                    break;
                }

                case "PlayerHasArmyJoinedNoblessMsg": {
                    return x => GameHelper.CheckPlayerHasMessage(typeof(ArmyNobleRebellionMessage));
                }

                case "HasLeaderOrHeir": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => {
                            Leader leader = Leader.StackLeader(x.Stack);
                            if (leader == null) {
                                return false;
                            }

                            return leader.IsFactionHeir || leader.IsFactionLeader;
                        };
                    }

                    break;
                }

                // Joins the two checks above: a noble rebel against this faction or any peasant
                // rebel in range makes it true.
                case "StackCloseToRebels": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => {
                            foreach (UnitStack s in UnitStack.Map.EnumerateAllInRange(
                                    x.Stack.LastMapPos, SettlementRules.JoinRebelRange)) {
                                if (s.Player.Faction.IsNobleRebel &&
                                    s.Player.Faction.RebellionAgainst == x.Stack.Player.Faction) {
                                    return true;
                                }

                                if (s.Player.Faction.IsPeasantRebel) {
                                    return true;
                                }
                            }

                            return false;
                        };
                    }

                    break;
                }

                case "ClimateCausesAttrition": {
                    if (TriggerHelper.HasSquare(trigger)) {
                        // OnMap is tested first, and && skips GetClimate for positions off the
                        // map. The terrain check below is guarded the same way.
                        return x => SMap.Current.OnMap(x.Pos.Value) && SMap.Current.GetClimate(x.Pos.Value).CausesWinterAttrition;
                    }

                    break;
                }

                case "TerrainCausesAttrition": {
                    if (TriggerHelper.HasSquare(trigger)) {
                        return x => SMap.Current.OnMap(x.Pos.Value) && SMap.Current.GetTerrain(x.Pos.Value).CausesAttrition;
                    }

                    break;
                }

                case "IsDisasterMessage": {
                    if (TriggerHelper.HasEventMessage(trigger)) {
                        // A type test, so any subclass of DisaasterMessageBase also matches.
                        return x => x.EventMessage is DisaasterMessageBase;
                    }

                    break;
                }

                case "PlayerHasBattleReportMsg": {
                    return x => GameHelper.CheckPlayerHasMessage(typeof(BattleReportMessage));
                }

                case "HasChariotsOrCavalry": {
                    if (TriggerHelper.HasStack(trigger)) {
                        // Only the Cavalry and Chariot categories count. Other mounted-looking
                        // types with a different category do not.
                        return x => x.Stack.Units.Exists(y => y.UnitType.Category == UnitType.UnitCategory.Cavalry
                                                    || y.UnitType.Category == UnitType.UnitCategory.Chariot);
                    }

                    break;
                }

                case "HasLowTrajectoryMissiles": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => {
                            foreach (GameUnit u in x.Stack.Units) {
                                if (u.UnitType.HasMissiles) {
                                    foreach (UnitType.Element e in u.UnitType.Elements) {
                                        if (e.Projectile != null) {
                                            // Only the first ammo choice of each projectile
                                            // element is checked, by case-sensitive substring
                                            // match on its ID. A unit type that lists such ammo
                                            // second does not count.
                                            string ammo = e.Projectile.AmmoChoices[0].ID;
                                            if (ammo.Contains("Crossbow") || ammo.Contains("Gun")
                                                || ammo.Contains("Rocket")) {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }

                            return false;
                        };
                    }

                    break;
                }

                case "HerderFaction": {
                    // Tests only for the tag key. The tag's value is not read.
                    return x => GameController.CurrentPlayer.Faction.Tags.ContainsKey("Herders");
                }

                case "CustomGame": {
                    // Exact, case-sensitive match on the scenario name.
                    return x => GameData.Current.ScenarioName == "Custom";
                }

                case "HasLongWeapons": {
                    if (TriggerHelper.HasStack(trigger)) {
                        return x => x.Stack.Units.Exists(y => y.UnitType.HasLongOrVeryLongWeapons);
                    }

                    break;
                }

                // Judges the terrain at the square, not the stack's units. It is true when the
                // VeryLongWeapons or the LongWeapons effect has an attack modifier below 1 for
                // this terrain's movement class.
                case "LWCombatPenaltyInTerrain": {
                    if (TriggerHelper.HasSquare(trigger)) {
                        return x => {
                            TerrainType terrain = SMap.Current.GetTerrain(x.Pos.Value);
                            TerrainMovementClass moveClass = terrain.MoveClass;
                            TerrainCombatEffectsClass effect = TerrainCombatEffects.Find(
                                y => y.ID == "VeryLongWeapons");
                            // A missing effect entry counts as no penalty, and the LongWeapons
                            // check still runs.
                            if (effect != null && effect.AttackModifers[moveClass.Index] < 1f) {
                                return true;
                            }

                            effect = TerrainCombatEffects.Find(y => y.ID == "LongWeapons");
                            // The same test for LongWeapons, so either effect alone is enough for
                            // true.
                            return effect != null && effect.AttackModifers[moveClass.Index] < 1f;
                        };
                    }

                    break;
                }

                case "CavCombatPenaltyInTerrain": {
                    if (TriggerHelper.HasSquare(trigger)) {
                        return x => {
                            TerrainType terrain = SMap.Current.GetTerrain(x.Pos.Value);
                            TerrainMovementClass moveClass = terrain.MoveClass;
                            TerrainCombatEffectsClass effect =
                                TerrainCombatEffects.Find(y => y.ID == "Cavalry");
                            // Cavalry version of the check above. A modifier of exactly 1 or more
                            // means no penalty.
                            return effect != null && effect.AttackModifers[moveClass.Index] < 1f;
                        };
                    }

                    break;
                }
            }

            MyDebug.Warning("Advice", string.Format("Paramter {0} not supported by trigger {1}", property, trigger));
            // Unknown names and failed guards end here and always read false, after a warning at
            // load time.
            return x => false;
        }

        /// <summary>
        /// Maps a property name to a text reader. Unlike the float and bool versions, it logs
        /// nothing for unknown names and simply reads an empty string.
        /// </summary>
        private static StringParamaterDelegate StringToStringParamDelegate(
            string property, string parameter, Triggers trigger) {
            switch (property) {
                case "Screen": {
                    // Enum values are compared by their ToString names, so the XML must spell the
                    // enum member exactly.
                    return x => UIManager.CurrentScreen.ToString();
                }

                case "Scenario": {
                    return x => GameData.Current.ScenarioName;
                }

                case "Faction": {
                    return x => GameController.CurrentPlayer.Faction.ID;
                }

                case "BuildingName": {
                    if (TriggerHelper.HasBuildingType(trigger)) {
                        // Offered only for triggers that carry a building type, and compares that
                        // type's ID.
                        return x => x.BuildingType.ID;
                    }

                    break;
                }

                case "Season": {
                    // Season is also compared by its enum member name.
                    return x => GameWorldController.CurrentSeason.ToString();
                }
            }

            // Also reached when BuildingName is used on a trigger without a building type.
            return x => string.Empty;
        }

        /// <summary>
        /// Exact, case-sensitive match, so "True" or "==" are unknown. Both "!=" and "&lt;&gt;"
        /// mean NotEq. Unknown text is reported and falls back to False, so loading goes on.
        /// </summary>
        private static TestCondition StringToTest(string testName) {
            switch (testName) {
                case "=": {
                    return TestCondition.Eq;
                }

                case "<": {
                    return TestCondition.Lt;
                }

                case "<=": {
                    return TestCondition.LtEq;
                }

                case ">": {
                    return TestCondition.Gt;
                }

                case ">=": {
                    return TestCondition.GtEq;
                }

                case "!=": {
                    return TestCondition.NotEq;
                }

                case "<>": {
                    return TestCondition.NotEq;
                }

                case "false": {
                    return TestCondition.False;
                }

                case "true": {
                    return TestCondition.True;
                }

                default: {
                    XmlErrorHelper.UnknownReference(testName, "Condition Test", "Condition");
                    return TestCondition.False;
                }
            }
        }

        /// <summary>
        /// Called with the environment the trigger builds. Each subclass reads its delegate or
        /// delegates here and applies test.
        /// </summary>
        public abstract bool Evaluate(TriggerEnvironment env);
    }
}
