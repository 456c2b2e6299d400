/*
 * Decides which building types a settlement may build, either inside it or on hexes around it, and
 * builds the list of reasons shown when one is refused. The internal and external paths share two
 * private counters. AddingBuildingWillExceedMax compares built and queued buildings of the same
 * type or base type against MaxNumber. AvailableBuildingToUpgrade checks that more source
 * facilities exist than queued upgrades already claim. External placement runs in three steps:
 * choose types, choose free hexes, then pair them per hex, as SettlementCanBuildMine shows. The
 * results depend on global tables such as BuildingType.Types, RoadNetwork.Map,
 * Settlement.ExternalBuildingMap and ControlMap.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Neutronium;
	using Stacks;
	using Terrain;
	using CoreTypes;
	using Data_Management;
	using HexMovement;
	using Players;

    /// <summary>
    ///  Data about settlement construction 
    /// </summary>
    internal static class ConstructionHelper
    {
        /// <summary>
        ///  Gets the buildable types of building in a settlement
        /// </summary>
        public static List<BuildingType> GetTypesBuildable(Settlement st, BuildingQueue q)
        {
            var ret = new List<BuildingType>();
            // Each type must be an in-settlement type and pass its static and ordinary
            // requirements for this square and owner before the new-building or upgrade checks
            // run.
            foreach (BuildingType bt in BuildingType.Types.Values)
            {
                if (!bt.InSettlement) continue;
                if (!bt.StaticRequirements.Met(st.Square, st.Owner)) continue;
                if (!bt.Requirements.Met(st.Square, st.Owner)) continue;
                // A type with no UpgradeTo is a new building, so it needs free space and room
                // under MaxNumber. Otherwise it replaces a facility of type UpgradeTo, so it needs
                // a placeable upgrade and a source facility not already claimed by the queue.
                if (bt.UpgradeTo == null)
                {
                    if (!st.HasSpaceForBuilding(bt, true)) continue;
                    if (AddingBuildingWillExceedMax(bt, st, q)) continue;
                }
                else
                {
                    if (!st.CanPlaceUpgrade(bt)) continue;
                    if (!AvailableBuildingToUpgrade(bt,st,q)) continue;
                }
                ret.Add(bt);
            }
            return ret;
        }
        /// <summary>
        ///  Gets the buildings that should be displayed in the 'can be constructed' panel
        /// </summary>
        public static List<BuildingType> GetTypesToDisplayForConstruction(Settlement set, BuildingQueue constructionQueue)
        {
            // These requirement types are passed to MetExcluding below, so adding a type here
            // stops failures of that kind from hiding a building in the panel.
            var perm = new List<Type>();
            // requirements that are true because they are already done - so should be ignored in the following check
            // so we won't exclude buildings because they haven't been done, knowing that they are on the build queue
            perm.Add(typeof(RequireBuilding));
            perm.Add(typeof(RequirePopulation));
            perm.Add(typeof(RequireOnwardTradePossible));

            var ret = new List<BuildingType>();
            
            foreach (BuildingType bt in BuildingType.Types.Values)
            {
                // exclude buildings that don't exist in settlements
                if (!bt.InSettlement) continue;
                // exclude virtual buildings whose level has already been reached
                if (bt.IsVirtualBuilding)
                {
                    // Virtual buildings stand for levels rather than facilities. City upgrades
                    // compare BuildingLevel with the settlement level, but walls and towers
                    // compare BuildingLevel+1; for example, a wall type with BuildingLevel 1 is
                    // hidden once WallLevel reaches 2.
                    if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade)
                    {
                        // if we're already higher than this or equal - exclude it
                        if (set.SettlementDescription.Level >= bt.BuildingLevel) continue;
                    }
                    else if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall)
                    {
                        if (set.WallLevel >= (bt.BuildingLevel+1)) continue;
                    } else if(bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower) {
						if (set.TowerUpgradeLevel >= (bt.BuildingLevel + 1)) continue;
                    }
                }
                // exclude buildings that don't meet empire requirements
                if (!bt.StaticRequirements.Met(set.Square, set.Owner)) continue;
                // exclude buildings that can't be done because we're waiting for others being done                
                if (!bt.Requirements.MetExcluding(set.Owner, set.Square, perm, true)) continue;
                // Unlike GetTypesBuildable, space is checked here only for palace-slot and
                // temple-slot types, so ordinary buildings are still listed when no slot is free.
                if (bt.UpgradeTo == null)
                {
                    if (AddingBuildingWillExceedMax(bt,set,constructionQueue)) continue;
                    if (bt.PalaceSlot && (!set.HasSpaceForBuilding(bt, true))) continue;
                    if (bt.TempleSlot && (!set.HasSpaceForBuilding(bt, true))) continue;
                }
                else
                {
                    if (!AvailableBuildingToUpgrade(bt, set, constructionQueue)) continue;
                }
                // Only the first CityUpgrade type that passes every check, in the order
                // Types.Values yields them, is listed; later ones are skipped.
                if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade )
                {
                    if (ret.Exists(x => x.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade)) continue;
                }
                ret.Add(bt);
            }
            return ret;
        }
        /// <summary>
        ///  Gets the buildable types of building outside a settlement
        /// </summary>
        public static List<BuildingType> GetExternalTypesBuildable(Settlement st, BuildingQueue q)
        {
            var ret = new List<BuildingType>();
            foreach (BuildingType bt in BuildingType.Types.Values)
            {
                // External types are filtered by owner alone here; hex-dependent requirements are
                // tested per hex later, in GetAllowableExternalBuildings.
                if (bt.InSettlement) continue;
                if (!bt.StaticRequirements.Met(st.Owner)) continue;
                if (bt.UpgradeTo == null)
                {
                    // This is the same count that AddingBuildingWillExceedMax makes. For example,
                    // with MaxNumber 2, one facility sharing the base type plus one queued item
                    // gives a count of 2, so the type is excluded.
                    int count = 0;
                    foreach (Facility f in st.Facilities)
                    {
                        if (f.Type == bt || f.Type.BaseType == bt.BaseType) count++;
                    }
                    foreach (BuildingQueue.QueueItem qi in q.Items)
                    {
                        if (qi.Building == bt || qi.Building.BaseType == bt.BaseType) count++;
                    }
                    if (count >= bt.MaxNumber) continue;
                }
                else
                {
                    // This is the same count that AvailableBuildingToUpgrade makes. With two
                    // source facilities and one queued upgrade from them the count is 1, so the
                    // type is still offered; a second queued upgrade drops it to 0 and hides it.
                    int count = 0;
                    foreach (Facility f in st.Facilities)
                    {
                        if (f.Type == bt.UpgradeTo) count++;
                    }
                    foreach (BuildingQueue.QueueItem qi in q.Items)
                    {
                        if (qi.Building.UpgradeTo == bt.UpgradeTo) count--;
                    }
                    if (count <= 0) continue;
                }
                ret.Add(bt);
            }
            return ret;
        }
        /// <summary>
        ///  Gets a value indicating whether a building can be constructed in a settlement
        /// </summary>
        public static bool CanBeConstructed(BuildingType bt, Settlement set, bool testCostAndQueue)
        {
            // Requirements and placement are always checked. Queue limits and funds are checked
            // only when testCostAndQueue is true, so passing false asks whether the building could
            // fit, ignoring the queue and the treasury.
            if (!bt.Requirements.Met(set.Owner, set)) {
				return false;
			}
            if (bt.UpgradeTo == null)
            {
                if (!set.HasSpaceForBuilding(bt, true)        ) {
					return false;
				}
            }
            else
            {
                if (!set.CanPlaceUpgrade(bt)) {
					return false;
				}
            }
            if (testCostAndQueue) {
                if (bt.UpgradeTo == null)
                {
                    if (AddingBuildingWillExceedMax(bt, set, set.InternalBuildQueue)) {
						return false;
					}
                }
                else
                {
                    if (!AvailableBuildingToUpgrade(bt, set, set.InternalBuildQueue)) {
						return false;
					}
                }

                int cost = bt.ConstructionCost;
                if (!set.Owner.CanAfford(cost)) {
					return false;
				}
            }
            return true;
        }
        /// <summary>
        ///  Gets a value indicating whether a building can be constructed outside a settlement
        /// </summary>
        public static bool CanExternalBeConstructed(BuildingType bt, Settlement set, bool testCostAndQueue)
        {
            // Requirements of type RequirementInSquare are skipped, so conditions on the target
            // hex are not tested here; GetAllowableExternalBuildings tests the full requirements
            // for each hex.
            if (!bt.Requirements.MetExcluding(set.Owner, set.Square, typeof(RequirementInSquare))) {
				return false;
			}
            if (testCostAndQueue)
            {
                if (bt.UpgradeTo == null)
                {
                    if (AddingBuildingWillExceedMax(bt, set, set.ExternalBuildQueue)) {
						return false;
					}
                }
                else
                {
                    if (!AvailableBuildingToUpgrade(bt, set, set.ExternalBuildQueue)) {
						return false;
					}
                }

                int cost = bt.ConstructionCost;
                if (!set.Owner.CanAfford(cost)) {
					return false;
				}
            }
            return true;
        }
        /// <summary>
        ///  Get reasons why a building can't be constructed in a settlement.
        /// </summary>
        public static List<string> GetResaonsBuildingCantBeConstructed(BuildingType bt, Settlement set, bool testCostAndQueue)
        {
            var ret = new List<string>();
            // A queue conflict is checked first, and if found it is returned as the only reason.
            if (testCostAndQueue)
            {
                if (bt.UpgradeTo == null) {
					if (AddingBuildingWillExceedMax(bt, set, set.InternalBuildQueue)) {
						ret.Add(TextManager.Translate("UI CC Already under construction"));
					}
                } else {
					if (!AvailableBuildingToUpgrade(bt, set, set.InternalBuildQueue)) {
						ret.Add(TextManager.Translate("UI CC Already under construction"));
					}
				}
                if (ret.Count != 0) {
					return ret;
				}
            }
            // This else-if chain adds at most one space message: a temple-slot clash first, then
            // no space for a new building, then an upgrade that can't be placed.
            if (bt.TempleSlot && bt.UpgradeTo == null && (!set.HasSpaceForBuilding(bt, true )))
            {
                ret.Add(TextManager.Translate("UI CC Temple Exists"));
            }
            else if (bt.UpgradeTo == null)
            {
                if (!set.HasSpaceForBuilding(bt, true ))
                {
                    // At level 2 the "No Space Upgrade" text is used instead of "No Space Full".
                    if (set.SettlementDescription.Level == 2) {
						ret.Add(TextManager.Translate("UI CC No Space Upgrade"));
					} else {
						ret.Add(TextManager.Translate("UI CC No Space Full"));
					}
                }
            }
            else if (!set.CanPlaceUpgrade(bt))
            {
                ret.Add(TextManager.Translate("UI CC No Space Upgrade"));
            }

            // Only the first population requirement found is reported, and only when the current
            // total population is below its NumRequired.
            var pop = (bt.Requirements.Find(x => x is RequirePopulation) as RequirePopulation);
            if (pop != null && set.PopManager.TotalPopulation < pop.NumRequired) {
				ret.Add(TextManager.TranslateFormatted("UI CC Need Population", pop.NumRequired));
			}

            // Every building requirement that fails adds its own message; RequireTrue selects
            // between a required building and a forbidden one.
            foreach (var req in bt.Requirements) {
                RequireBuilding rb = req as RequireBuilding;
                if (rb != null)
                {
                    if (rb.Evaluate(set) != RequirementError.None)
                    {
                        if (rb.RequireTrue)
                        {
                            ret.Add(TextManager.TranslateFormatted("UI CC Requires Building", rb.FacType.ScreenName));
                        }
                        else
                        {
                            ret.Add(TextManager.TranslateFormatted("UI CC Requires Not Building", rb.FacType.ScreenName));
                        }                       
                    }
                }
            }
            if (testCostAndQueue) {
                int cost = bt.ConstructionCost;
                if (!set.Owner.CanAfford(cost)) {
					ret.Add(TextManager.Translate("UI CC Insufficent funds"));
				}
                if (bt.UpgradeTo == null) {
					if (AddingBuildingWillExceedMax(bt, set, set.InternalBuildQueue)) {
						ret.Add(TextManager.Translate("UI CC Already under construction"));
					}
                } else {
					if (!AvailableBuildingToUpgrade(bt, set, set.InternalBuildQueue)) {
						ret.Add(TextManager.Translate("UI CC Already under construction"));
					}
				}
            }
            // The whole requirement set is evaluated, but only an OnwardTrade result becomes a
            // message here.
            var ce = bt.Requirements.Evaluate(set.Square, set.Owner);
            if (ce == RequirementError.OnwardTrade) {
				ret.Add(TextManager.Translate("UI CC No Onward Trade Possible"));
			}
            
            // A fallback text ensures that callers always receive at least one reason.
            if (ret.Count == 0) {
				ret.Add(TextManager.Translate("UI CC Reasons Unknown"));
			}
            return ret;
        }
        /// <summary>
        ///  Get reasons why a building can't be constructed outside a settlement
        /// </summary>
        public static List<string> GetResaonsExternalBuildingCantBeConstructed(BuildingType bt, Settlement set, bool testCostAndQueue)
        {
            // Follows the same steps as the internal version, but checks against the external
            // queue and has no space or onward-trade checks.
            var ret = new List<string>();
            if (testCostAndQueue)
            {
                if (bt.UpgradeTo == null) {
					if (AddingBuildingWillExceedMax(bt, set, set.ExternalBuildQueue)) {
						ret.Add(TextManager.Translate("UI CC Already under construction"));
					}
                } else {
					if (!AvailableBuildingToUpgrade(bt, set, set.ExternalBuildQueue)) {
						ret.Add(TextManager.Translate("UI CC Already under construction"));
					}
				}
                if (ret.Count != 0) {
					return ret;
				}
            }
            var pop = (bt.Requirements.Find(x => x is RequirePopulation) as RequirePopulation);
            if (pop != null && set.PopManager.TotalPopulation < pop.NumRequired) {
				ret.Add(TextManager.TranslateFormatted("UI CC Need Population", pop.NumRequired));
			}

            foreach (var req in bt.Requirements) {
                RequireBuilding rb = req as RequireBuilding;
                if (rb != null)
                {
                    if (rb.Evaluate(set) != RequirementError.None)
                    {
                        if (rb.RequireTrue)
                        {
                            ret.Add(TextManager.TranslateFormatted("UI CC Requires Building", rb.FacType.ScreenName));
                        }
                        else
                        {
                            ret.Add(TextManager.TranslateFormatted("UI CC Requires Not Building", rb.FacType.ScreenName));
                        }
                    }
                }
            }
            if (testCostAndQueue)
            {
                int cost = bt.ConstructionCost;
                if (!set.Owner.CanAfford(cost)) {
					ret.Add(TextManager.Translate("UI CC Insufficent funds"));
				}
                if (bt.UpgradeTo == null) {
					if (AddingBuildingWillExceedMax(bt, set, set.ExternalBuildQueue)) {
						ret.Add(TextManager.Translate("UI CC Already under construction"));
					}
                } else {
					if (!AvailableBuildingToUpgrade(bt, set, set.ExternalBuildQueue)) {
						ret.Add(TextManager.Translate("UI CC Already under construction"));
					}
				}
            }
            if (ret.Count == 0) {
				ret.Add(TextManager.Translate("UI CC Reasons Unknown"));
			}
            return ret;
        }
        /// <summary>
        ///  Gets the hexes that can be used for external production.
        /// </summary>
        public static List<SPos> GetHexesForPotentialExternalProduction(Settlement set)
        {
            var ret = new List<SPos>();
            // hexes we're allowed to be working in
            var availableHexes = new List<SPos>(set.Territory.hexes);
            availableHexes.AddRange(set.Territory.adjacentHexes);
            availableHexes.AddRange(SPos.GetAdjacentHexes(availableHexes, SMap.CurWidth, SMap.CurHeight));
            availableHexes.AddRange(SPos.GetAdjacentHexes(availableHexes, SMap.CurWidth, SMap.CurHeight));
            // hexes inside territory that we shouldn't use
            int maxRange = 20;
            var nearbySets = Settlement.Map.GetAllInRange(set.Square, maxRange);
            // The settlement removes itself so it is not compared with itself in the distance
            // comparison below.
            nearbySets.Remove(set);
            var permHexes = new List<SPos>();
            // These are the squares of this settlement's existing external buildings, so they
            // can't be offered again as sites for new ones.
            foreach (Facility f in set.Facilities)
            {
                if (f.ExtBuilding != null)
                {
                    permHexes.Add(f.ExtBuilding.Square);
                }
            }
            // Hexes the settlement covers, plus positions already in its external build queue.
            var settlementHexesToExclude = new List<SPos>(set.GetCoveredHexes());
            foreach (var qi in set.ExternalBuildQueue.Items)
            {
                settlementHexesToExclude.Add(qi.Pos);
            }
            var hexesToExclude = new List<SPos>(settlementHexesToExclude);
            hexesToExclude.AddRange(set.FarmImprovements);
            hexesToExclude.AddRange(set.RoadImprovements);
            hexesToExclude.AddRange(permHexes);
            foreach (var qi in set.FarmImprovementQueue.Items)
            {
                hexesToExclude.Add(qi.Pos);
            }
            foreach (var qi in set.RoadImprovementQueue.Items)
            {
                hexesToExclude.Add(qi.Pos);
            }
            // Queued work of nearby settlements with the same owner is excluded too, so two of a
            // player's settlements can't queue work on the same hex.
            foreach (Settlement s in nearbySets) {
                if (s.Owner == set.Owner) {
                    foreach (var qi in s.FarmImprovementQueue.Items) hexesToExclude.Add(qi.Pos);
                    foreach (var qi in s.RoadImprovementQueue.Items) hexesToExclude.Add(qi.Pos);
                    foreach (var qi in s.ExternalBuildQueue.Items) hexesToExclude.Add(qi.Pos);
                }
            }
            foreach (SPos sp in availableHexes)
            {
                // Contains on a List scans linearly, so the cost grows with the number of
                // candidates times the number of exclusions.
                if (hexesToExclude.Contains(sp)) continue;
                // exclude hexes that are owned by someone else
                if (RoadNetwork.Map[sp]) continue;
                if (Settlement.ExternalBuildingMap[sp]) continue;
                // Hexes controlled by this settlement go straight to the army check, hexes
                // controlled by any other settlement are skipped, and uncontrolled hexes (ID -1)
                // get the checks below.
                if (ControlMap.SettlementID(sp) != set.UniqueID)
                {
                    if (ControlMap.SettlementID(sp) != -1) continue;

                    // For uncontrolled hexes next to the territory, Territory.CanUseAdjacentHex
                    // decides.
                    if (set.Territory.adjacentHexes.Contains(sp))
                    {
                        if (!set.Territory.CanUseAdjacentHex(sp)) {
							continue;
						}
                    }
                    else
                    {
                        // Farther uncontrolled hexes are kept only if they are strictly closer to
                        // this settlement than to every nearby settlement of any owner. A tie goes
                        // to the other settlement: a hex 3 from here and 3 from a neighbour is
                        // skipped.
                        bool ok = false;
                        int dist = sp.Distance(set.Square);
                        foreach (Settlement s in nearbySets)
                        {
                            if (sp.Distance(s.Square) <= dist)
                            {
                                ok = true;
                                break;
                            }
                        }
                        if (ok) continue;
                    }
                }
                // As a last check, a hex holding a non-allied army is left out.
                if (StackHelper.ContainsNonAlliedArmy(sp, set.Owner)) continue;
                ret.Add(sp);
            }
            return ret;
        }
        /// <summary>
        ///  Get all allowable external buildings, given the 'availableHexes' 
        /// (hexes that can be used for external production)
        /// </summary>
        public static List<Pair<SPos, BuildingType>> GetAllowableExternalBuildings(
            Settlement set,
            List<BuildingType> externalBuildingTypes, 
            List<SPos> availableHexes)
        {
            var ret = new List<Pair<SPos, BuildingType>>();

            // For each hex, only the first non-upgrade type in list order whose requirements pass
            // there is paired, so each hex gets at most one new-building entry.
            foreach (SPos sp in availableHexes)
            {
                foreach (BuildingType bt in externalBuildingTypes)
                {
                    if (bt.UpgradeTo != null) continue;
                    if (!bt.Requirements.Met(sp, set.Owner, set)) continue;
                    ret.Add(new Pair<SPos, BuildingType>(sp, bt));
                    break;
                }
            }
            // Upgrades are paired at the squares of existing external facilities, using the first
            // type whose UpgradeTo matches the facility's type. Those squares are excluded from
            // the candidate hexes, so they come only from this loop.
            foreach (Facility f in set.Facilities)
            {
                if (f.ExtBuilding != null)
                {
                    var ut = externalBuildingTypes.Find(x => x.UpgradeTo == f.Type);
                    if (ut != null)
                    {
                        if (ut.Requirements.Met(f.ExtBuilding.Square, set.Owner, set))
                        {
                            ret.Add(new Pair<SPos, BuildingType>(f.ExtBuilding.Square, ut));
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        ///  Can the settlement be upgraded to a new size?
        /// </summary>
        public static bool SettlementCanUpgrade(Settlement set)
        {
            // Turmoil blocks any upgrade. Otherwise the method returns true on the first
            // CityUpgrade type above the current level whose requirements are met, which may be
            // any higher level and not only the next one.
            if (set.TurmoilTurnsLeft > 0) return false;
            foreach (var bt in BuildingType.Types.Values)
            {
                if (bt.VirtualBuilding != BuildingType.VirtualBuildingType.CityUpgrade) continue;
                if (bt.BuildingLevel <= set.SettlementDescription.Level) continue;
                if (!bt.StaticRequirements.Met(set.Owner)) continue;
                if (!bt.Requirements.Met(set.Owner, set)) continue;
                return true;
            }
            return false;
        }
        /// <summary>
        ///  Does the specified settlement already have a mine outside it?
        /// </summary>
        public static bool SettlementHasMine(Settlement set)
        {
            // Only external facilities count, and a facility is a mine if its type carries the
            // "Mine" tag.
            foreach (Facility f in set.Facilities)
            {
                if (f.ExtBuilding != null)
                {
                    if (f.Type.Tags.Contains("Mine")) return true;
                }
            }
            return false;
        }
        /// <summary>
        ///  Can the specified settlement  build a mine outside it?
        /// </summary>
        public static bool SettlementCanBuildMine(Settlement set)
        {
            // Runs the external placement steps in order: buildable types, then free hexes, then
            // pairs. The tag test applies to every paired type, upgrades included.
            var buildable = ConstructionHelper.GetExternalTypesBuildable(set, set.ExternalBuildQueue);
            var available = ConstructionHelper.GetHexesForPotentialExternalProduction(set);
            var allowable = ConstructionHelper.GetAllowableExternalBuildings(set, buildable, available);

            return allowable.Exists(x => x.second.Tags.Contains("Mine"));
        }
        // buildings with an upgrade path - we check to see if we have enough of the previous building (iron workshops)
        static bool AvailableBuildingToUpgrade(BuildingType bt, Settlement set, BuildingQueue query)
        {
            // Counts facilities of the upgrade's source type, then subtracts each queued item with
            // the same UpgradeTo, so any queued upgrade from that source, not only bt, uses one
            // up. The result is true while at least one source facility is left unclaimed.
            int count = 0;
            foreach (Facility f in set.Facilities)
            {
                if (f.Type == bt.UpgradeTo) count++;
            }
            foreach (BuildingQueue.QueueItem qi in query.Items)
            {
                if (qi.Building.UpgradeTo == bt.UpgradeTo) count--;
            }
            if (count <= 0) return false;
            return true;
        }
        // normal buildings with specified Maximum number - check we don't exceed it
        static bool AddingBuildingWillExceedMax(BuildingType bt, Settlement set, BuildingQueue query)
        {
            // Facilities and queued items match if they have the same type or the same BaseType,
            // so variants sharing a base type share one MaxNumber limit. For upgrade types the
            // count stays 0, so the result is true only if MaxNumber is 0 or less.
            int count = 0;
            if (bt.UpgradeTo == null)
            {
                foreach (Facility f in set.Facilities)
                {
                    if (f.Type == bt || f.Type.BaseType == bt.BaseType) count++;
                }
                foreach (BuildingQueue.QueueItem qi in query.Items)
                {
                    if (qi.Building == bt || qi.Building.BaseType == bt.BaseType) count++;
                }
            }
            if (count >= bt.MaxNumber)
            {
                return true;
            }
            return false;
        }
    }
}
