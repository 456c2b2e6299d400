/*
 * Static helpers for the settlement life cycle on the hex map: whether a spot may be founded on,
 * placing and naming a new settlement, capture, peaceful handover, sacking, destruction and
 * disbanding, plus recruitment and building queries. Founding runs FoundSettlement, which calls
 * PlaceSettlementAt, which calls SetInitialTerritory and then ClearLandAroundSettlement, because
 * clearing only touches hexes the control map already gives to the new settlement.
 * CheckCityCaptures sorts the stacks standing on settlements and sends each one to capture,
 * garrison or eviction. Most methods read and change shared global state: SMap.Current,
 * ControlMap, UnitStack.Map, Settlement.Settlements and the owning Player. Sack and destroy
 * results come from seeded FastRandom draws and from sums over the non-virtual buildings inside
 * the walls.
 */
using Neutronium;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;

using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Models;

using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;

using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.Data_Management;

using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    /// <summary>
    /// Has no state of its own; every method works on the settlement, stack and player passed in
    /// and on the game's global maps and lists.
    /// </summary>
    internal static class SettlementHelper
    {
        /// <summary>
        /// Runs a chain of checks and returns false at the first one that fails, so a true result
        /// means every rule passed. The cheap map-edge and terrain tests run before the scans over
        /// neighbouring stacks, control-map ownership and all existing settlements.
        /// </summary>
        public static bool CanFoundSettlement(Player player, SPos pos)
        {
            // SMap.Current supplies both the terrain lookups and the width and height used to keep
            // neighbour lists inside the map.
            SMap sm = SMap.Current;
            
            // Do not allow founding within 2 hexes of edge of map
            if (!SettlementPositionClearsMapEdge(pos, sm))
            {
                return false;
            }
            
            // Can the terrain type hold a settlement?
            TerrainType tt = sm.GetTerrain(pos);
            if (!tt.AllowSettlement)
            {
                return false;
            }

            // Do any neighbouring terrains stop us from founding a settlement?
            foreach (SPos nSquare in pos.Neighbours(sm.Width, sm.Height))
            {
                TerrainType neighbT = sm.GetTerrain(nSquare);
                if (!neighbT.AllowAdjacentSettlement)
                {
                    return false;
                }
            }

            // Can't found a settlement on enemy-occupied squares
            UnitStack enemyStack = UnitStack.GetStackAt(pos);
            // A stack of the founding player on the hex itself is allowed, since the founder
            // normally stands there; only a stack of another player blocks founding.
            if (enemyStack != null && enemyStack.Player != player)
            {
                return false;
            }

            // Can't found a settlement *adjacent* to enemy-occupied squares
            foreach (var nSquare in pos.Neighbours(sm.Width, sm.Height))
            {
                UnitStack nAdjStack = UnitStack.GetStackAt(nSquare);
                if (nAdjStack != null && nAdjStack.Player != player)
                {
                    return false;
                }
            }

            // Can't found a settlement on an existing settlement
            if (Settlement.GetSettlementAt(pos) != null)
            {
                return false;
            }

            // Can't found a settlement on top of an existing settlement's land
            if (ControlMap.SettlementID(pos) != -1)
            {
                return false;
            }

            // Can't found a settlement adjacent to an existing settlement's land
            foreach (SPos nSquare in pos.Neighbours(sm.Width, sm.Height))
            {
                if (ControlMap.SettlementID(nSquare) != -1)
                {
                    return false;
                }
            }

            // Can't found a settlement too close to an existing settlement
            foreach (var existingSettlement in Settlement.Settlements)
            {
                // Checks the distance to every existing settlement's centre square, not only to
                // its nearby hexes, so a faraway settlement with little territory still enforces
                // the minimum separation.
                if (pos.Distance(existingSettlement.Square) < SettlementRules.MinSettlementSeparation)
                {
                    return false;
                }
            }

            return true;
        }

		/// <summary>
		/// Keeps a two-hex margin on every side. For a map 20 wide, X must be 2 to 17, because 17
		/// &gt; 20 - 3 is false and 18 is rejected. This leaves room for the initial territory of
		/// radius 2 that SetInitialTerritory gives a level-0 settlement.
		/// </summary>
		public static bool SettlementPositionClearsMapEdge(SPos pos, SMap sm)
		{
			if (pos.X < 2 || pos.Y < 2 || pos.X > sm.Width - 3 || pos.Y > sm.Height - 3)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Consumes the best settler unit in the stack, or in the split given by split (-1 means
		/// the whole stack), to found a level-0 settlement at the stack's position. Returns null
		/// and logs an error if no unit can found. Any other units in the stack go into the new
		/// garrison.
		/// </summary>
		public static Settlement FoundSettlement(UnitStack st, int split)
        {
            GameUnit unitFoundingSettlement = GetBestUnitToFoundSettlement(st, split);
            if (unitFoundingSettlement == null)
            {
                MyDebug.Error("Settlements", "Attempting to found a settlement without a settler " + st + " at " + st.LastMapPos);
                return null;
            }

            // Find Settlement Descriptor
            SettlementDescription sd = null;
            // Takes the first description with Level 0 that the Models dictionary yields. If none
            // exists, the assert fires and sd stays null.
            foreach (SettlementDescription model in SettlementDescription.Models.Values)
            {
                if (model.Level == 0)
                {
                    sd = model;
                    break;
                }
            }
            MyDebug.Assert(sd != null, "Settlements", "No settlement description found for culture");

            // Make settlement
            Settlement newSettlement = PlaceSettlementAt(sd, st.LastMapPos, st.Player);

            // Give it a name if possible
            string name = NameSet.GetName(st.Player.Faction.NameSetName);
            // When the faction's name set returns null, the fallback name uses the number of
            // settlements the player has founded, counted after the new settlement has been
            // placed.
            if (name == null)
            {
                int numOfPlayerSets = Neutronium.Utils.Count<Settlement>(Settlement.Settlements, x => x.Founder == st.Player);
                name = "New Town " + numOfPlayerSets;
            }
            newSettlement.Name = name;

            // Execute Settlement
            int popAdded = unitFoundingSettlement.NumLiveElements >= unitFoundingSettlement.NumElementsFullStrength / 2 ? 2 : 1;
            newSettlement.PopManager.AddPopulation(popAdded);
            if (st.Player.Capabilities.Has(CapabilityType.Pastoralism))
            {
                // The flock count comes from the same population that was just added, so the
                // flocks match the settlers.
                int numFlocks = SettlementHelper.FlocksPerSettlerPop(st.Player, popAdded);
                newSettlement.PopManager.AddFlocks(numFlocks);
            }
            // The settler's elements are released and the unit is removed before the rest of the
            // stack is put into the garrison, so the settler itself never joins the garrison.
            unitFoundingSettlement.ReleaseElements();
            st.RemoveUnit(unitFoundingSettlement, false, false);
            st.PutIntoGarrison(newSettlement.GarrisonStack);
            SettlementHelper.CreateAvatarIfVisible(newSettlement);

            // Set capital on new settlement
            if (st.Player.Capital == null)
            {
                st.Player.ChangeCapital(newSettlement);
            }

            // After Facilities are setup, recalc the unrest
            newSettlement.Unrest.UpdateAfterFounding();

            if (newSettlement.Owner.IsHuman && newSettlement.Owner.Automation.AutomanageNewSettlements)
            {
                newSettlement.AutoManagement = AutoManageSetting.Growth;
            }
            MapEncounterInstance.RemoveEncountersNearNewCity(newSettlement.Square);

            return newSettlement;
        }

        /// <summary>
        /// Picks the founding-capable unit with the most live elements. Because num starts at 0, a
        /// unit with no live elements is never chosen. On a tie the earlier unit is kept. Returns
        /// null when no unit qualifies. For split -1 it looks at the whole stack; any other value
        /// indexes st.Splits.
        /// </summary>
        public static GameUnit GetBestUnitToFoundSettlement(UnitStack st, int split)
        {
            GameUnit unitFoundingSettlement = null;
            int num = 0;
            IEnumerable<GameUnit> units;
            if (split == -1)
            {
                units = st.Units;
            }
            else
            {
                units = st.Splits[split].Units;
            }
            foreach (GameUnit unit in units)
            {
                if (!unit.UnitType.Has(CapabilityType.FoundSettlement))
                {
                    continue;
                }
                
                int numLiveEles = unit.NumLiveElements;
                if (numLiveEles > num)
                {
                    num = numLiveEles;
                    unitFoundingSettlement = unit;
                }
            }
            return unitFoundingSettlement;
        }

        /// <summary>
        /// Creates the settlement and sets up its shared-world effects in a set order. The level
        /// building comes first, then territory, then clearing of the claimed land, then the food
        /// hexes, which depend on that land, and then trade registration and the founding unrest
        /// bonus.
        /// </summary>
        public static Settlement PlaceSettlementAt(SettlementDescription sd, SPos pos, Player owner)
        {
            Settlement newSettlement = new Settlement(sd, pos, owner);

            // Roof tiles are recorded only as a visual capability at level 1; the player's own
            // capability level is not passed on here.
            if (owner.Capabilities.Has(CapabilityType.RoofTiles))
            {
                newSettlement.VisualCapabilities.Add(new Capability(CapabilityType.RoofTiles, 1));
            }
                
            // The level is stored as a virtual building that matches the description's level. The
            // sack and destroy code skips virtual buildings when it counts and damages facilities.
            BuildingType bt = BuildingType.GetVirtualType(BuildingType.VirtualBuildingType.CityLevel, sd.Level);
            newSettlement.AddBuilding(bt);

            SetInitialTerritory(newSettlement);
            ClearLandAroundSettlement(newSettlement);

            newSettlement.PopManager.UpdateFoodProductionHexes();

            TradeManager.OnSettlementAdded(newSettlement);
            newSettlement.Unrest.SetNewHomeBonus(SettlementRules.UnrestFoundationBonus);
            
            return newSettlement;
        }

        /// <summary>
        /// Claims the centre square unconditionally, then every hex within radius that no
        /// settlement controls yet: radius 2 for level 0 and 3 for any higher level. Hexes already
        /// held by another settlement keep their owner, so territories never overlap here.
        /// </summary>
        public static void SetInitialTerritory(Settlement set)
        {
            int radius = set.SettlementDescription.Level == 0 ? 2 : 3;

            set.Territory.Add(set.Square);            
            foreach (SPos pos in set.Square.GetHexesWithin(radius, SMap.Current.Width, SMap.Current.Height))
            {
                if (ControlMap.SettlementID(pos) == -1)
                {
                    set.Territory.Add(pos);
                }
            }
            
        }

        /// <summary>
        /// Adds a Clearing improvement on each hex that borders the settlement's covered hexes,
        /// when the control map gives that hex to this settlement and its terrain allows clearing.
        /// Hexes held by other settlements are left alone, which is why this must run after
        /// SetInitialTerritory.
        /// </summary>
        public static void ClearLandAroundSettlement(Settlement set)
        {
            List<SPos> coveredHexes = set.GetCoveredHexes();
            List<SPos> adjToCovered = SPos.GetAdjacentHexes(coveredHexes, SMap.CurWidth, SMap.CurHeight);
            foreach (SPos square in adjToCovered)
            {
                if (ControlMap.SettlementID(square) == set.UniqueID)
                {
                    TerrainType tt = SMap.Current.GetTerrain(square);
                    TerrainType.ImprovementPotential imp = tt.AllowedImprovements.Find(x => x.ImprovementType == TerrainImprovement.Type.Clearing);
                    if (imp != null)
                    {
                        set.AddExternalImprovement(square, imp);
                        GameWorldController.MarkHexUnderImprovement(square, false);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves settlement ownership after stacks have moved. It collects the stacks first and
        /// acts on them later, so the iteration over UnitStack.Stacks does not overlap the
        /// garrisoning and teleporting done below. Enemy stacks on a centre square capture the
        /// settlement. Enemy stacks on its other hexes are pushed off. Own stacks either garrison
        /// or are moved off.
        /// </summary>
        public static void CheckCityCaptures()
        {
            // First step is to test all the settlements without an owner because nobody wants them
            foreach (Settlement set in Settlement.Settlements)
            {
                set.CheckCaptured();
            }

            // Get a list of all stacks that intrude on territory, as well as those who just occupy a square
            List<UnitStack> landOnCitySquareStacks = new List<UnitStack>();
            List<UnitStack> intrudeOnCityTerritoryStacks = new List<UnitStack>();
            foreach (UnitStack stack in UnitStack.Stacks)
            {
                if (stack.InGarrison)
                {
                    continue;
                }

                // Garrisoned stacks are skipped above, so only stacks standing out on the map can
                // capture or be pushed.
                Settlement setLandedOn = Settlement.GetSettlementAt(stack.LastMapPos);
                if (setLandedOn != null)
                {
                    if (setLandedOn.Owner != stack.Player)
                    {
                        // A settlement can cover several hexes. Only reaching the centre square
                        // counts as landing on it; standing on any other covered hex counts as
                        // intrusion.
                        if (stack.LastMapPos == setLandedOn.Square)
                        {
                            landOnCitySquareStacks.Add(stack);
                        }
                        else
                        {
                            intrudeOnCityTerritoryStacks.Add(stack);
                        }
                    }
                    else
                    {
                        // It's on a settlement that it owns - get back into garrison or move
                        intrudeOnCityTerritoryStacks.Add(stack);
                    }
                }
            }

            // Second, we handle those land-on-city-square stacks

            foreach (UnitStack stack in landOnCitySquareStacks)
            {
                Settlement setLandedOn = Settlement.GetSettlementAt(stack.LastMapPos);

                // The owner is read again because a capture earlier in this loop can already have
                // handed the settlement to this stack's player.
                if (setLandedOn.Owner != stack.Player)
                {
                    CaptureSettlement(setLandedOn, stack);
                }
                else
                {
                    AddToGarrisonOrMove(stack);
                }
            }

            // Third, we handle the territory-intrusion ones
            foreach (UnitStack stack in intrudeOnCityTerritoryStacks)
            {
                // A settlement taken in the step above can now belong to this stack's player, so
                // such a stack garrisons or moves off instead of being evicted.
                Settlement setLandedOn = Settlement.GetSettlementAt(stack.LastMapPos);

                if (setLandedOn.Owner != stack.Player)
                {
                    MoveStackOffOfSettlement(stack);
                }
                else
                {
                    AddToGarrisonOrMove(stack);
                }
            }
        }

        /// <summary>
        /// Called after a settlement grows, because its new covered hexes may hold stacks that are
        /// not garrisoned. Every such stack on a covered hex is pushed off, whichever player owns
        /// it.
        /// </summary>
        public static void AdjustStacksAfterSettlementExpansion(Settlement set)
        {
            // First figure out all the city squares on the expanded territory
            List<SPos> cityHexes = set.GetCoveredHexes();

            // Now take each city square and adjust any units nearby
            foreach (SPos hex in cityHexes)
            {
                // UnitStack.Map[hex] is used as an occupancy test, so empty hexes skip the GetAll
                // lookup.
                if (!UnitStack.Map[hex])
                {
                    continue;
                }

                IEnumerable<UnitStack> allStacks = UnitStack.Map.GetAll(hex);
                foreach (UnitStack stack in allStacks)
                {
                    if (stack.InGarrison)
                    {
                        // Do nothing, it's still fine
                    }
                    else
                    {
                        // It's in enemy territory - is it still ok?
                        MoveStackOffOfSettlement(stack);
                    }
                }
            }
        }

        /// <summary>
        /// Garrisons a stack of the settlement's owner only when the stack was meant to stop here:
        /// its destination is its current hex or the centre square, or its path starts at the
        /// centre square. The garrison must also have room for all its units. Otherwise the stack
        /// is moved off.
        /// </summary>
        private static void AddToGarrisonOrMove(UnitStack st)
        {
            // Is it moving to the city? If so add it to garrison
            Settlement setLandedOn = Settlement.GetSettlementAt(st.LastMapPos);
            if (st.DestinationSquare == st.LastMapPos || st.DestinationSquare == setLandedOn.Square || st.HexPath.Start == setLandedOn.Square)
            {
                if (setLandedOn.GarrisonStack != null && setLandedOn.GarrisonStack.CanAddUnits(st.Units))
                {
                    st.PutIntoGarrison(setLandedOn.GarrisonStack);
                    return;
                }
            }

            // Else move it off
            MoveStackOffOfSettlement(st);
        }

        /// <summary>
        /// Searches outward from the stack in rings of adjacent hexes, for at most 10 rounds. It
        /// takes the first hex that has no settlement, no other stack, and where the stack's
        /// movement capabilities let it end a move. If none is found in time, the stack stays where
        /// it is.
        /// </summary>
        private static void MoveStackOffOfSettlement(UnitStack st)
        {
            SPos moveTargetOffSet = new SPos(-1, -1);
            int wasteDoublingsSafely = 0;
            List<SPos> lastChecked = new List<SPos>();
            lastChecked.Add(st.LastMapPos);
            bool foundMoveTarget = false;
            while (wasteDoublingsSafely < 10 && !foundMoveTarget)
            {
                // Each round builds the next ring from the hexes checked in the previous round, so
                // the search spreads one hex per round, and a round that yields no hexes ends it
                // early.
                List<SPos> nextToChecked = SPos.GetAdjacentHexes(lastChecked, SMap.CurWidth, SMap.CurHeight);         // Checking adjacent to centre of city is faster, and in cases where no land unit can go there, this is more natural anyway
                if (nextToChecked.Count == 0)
                {
                    break;
                }
                foreach (SPos nHex in nextToChecked)
                {
                    if (Settlement.Map[nHex])
                    {
                        continue;
                    }
                    if (UnitStack.Map[nHex])
                    {
                        continue;
                    }

                    if (st.MoveCaps.CanEndIn(nHex))
                    {
                        moveTargetOffSet = nHex;
                        foundMoveTarget = true;
                        break;
                    }
                }
                wasteDoublingsSafely++;
                lastChecked = nextToChecked;
            }

            // No free hex nearby: leave the stack where it is
            if (!foundMoveTarget)
            {
                return;
            }

            // Teleport it to that location
            st.TeleportStack(moveTargetOffSet);
            foreach (GameUnit u in st.Units)
            {
                // Units that were hidden, for example inside a settlement, become visible once
                // they are put back on the open map, and the avatar is told about each one.
                if (u.Hidden)
                {
                    u.Hidden = false;
                    if (st.Avatar != null) st.Avatar.UnitVisibilityChanged(u);
                }
            }
            st.ArrangeUnits();

            // Adjust if it has a move order (eg if unit was boarding) - grumpy because it got thrown off city, it should cancel move if it was on board or arriving anyway
            // Just recalculate path for the units now that they're out of town
            if (st.HexPath != null)
            {
                // After the teleport the stack may already stand on its destination, and then the
                // order is cancelled. Otherwise a new path is computed from the new hex with no
                // movement restriction and no cost limit. If no path exists, the move is
                // cancelled.
                if (st.DestinationSquare == st.LastMapPos)
                {
                    st.CancelMove();
                }
                else
                {
                    HexMovePath.MovementRestriction mr = HexMovePath.MovementRestriction.None;
                    HexMovePath hexPath = HexMovePath.GetPath(st.LastMapPos, st.DestinationSquare, st.Player, st.MoveCaps, mr, int.MaxValue);
                    if (hexPath != null)
                    {
                        st.OrderMove(hexPath, hexPath.FinalStepFacing());
                    }
                    else
                    {
                        st.CancelMove();
                    }

                }
            }
        }

        /// <summary>
        /// Hands the settlement to the capturing stack's player and moves the stack into the
        /// garrison. The settlement then enters turmoil with its capture choice still Undecided.
        /// After that the old owner's capital and activity status and both players' war records are
        /// updated, and one player gets a message.
        /// </summary>
        public static void CaptureSettlement(Settlement set, UnitStack st)
        {
            Player p = set.Owner;
            // Checked before ChangeOwner, while the old owner's capital can still be compared
            // against this settlement.
            bool isCapital = p.Capital == set;

            // Move settlement to new owner
            set.ChangeOwner(st.Player);

            // Add self and all other stacks on the square into garrison (they will be left to fend for themselves)
            st.PutIntoGarrison(set.GarrisonStack);

            // Set everything to be rebelling, unhappy and hostile
            set.Unrest.SetRecentlyCapturedBonus(SettlementRules.UnrestCaptureBonus);
            set.CaptureAction = SettlementCaptureAction.Undecided;
            // The very large turmoil value keeps the settlement in turmoil until a capture choice
            // sets a real count. Sacking, destruction and occupation each set their own rules
            // value.
            set.TurmoilTurnsLeft = 9999;

            // If it was the capital of old owner, find a new one
            if (isCapital)
            {
                p.FindNewCapital();
            }

            // Check if the old owner is still alive
            p.CheckStillActive();

            // Update War record
            Player previousOwner = Player.Players[set.PreviousOwnerIndex];
            // Both war records are optional; each side is updated only if it holds a war record
            // against the other.
            WarRecord myWarRecord = set.Owner.Relations.GetWarRecord(previousOwner);
            if (myWarRecord != null)
            {
                myWarRecord.ColoniesTakenIDs.Add(set.UniqueID);
            }
            WarRecord theirWarRecord = previousOwner.Relations.GetWarRecord(set.Owner);
            if (theirWarRecord != null)
            {
                theirWarRecord.OwnColoniesTakenIDs.Add(set.UniqueID);
            }

            // Send messages
            if (previousOwner.IsLocalHuman)
            {
                string name = TextManager.Translate("EV City Lost Msg Name");
                string title = TextManager.Translate("EV City Lost Title");
                string msg = TextManager.Translate("EV City Lost Msg");
                DisaasterMessageBase am = new DisaasterMessageBase(name, set.Square, title, msg, "OE_Event_CityLost_01");
                previousOwner.AddMessage(am);
            }
            else if (st.Player.IsLocalHuman)
            {
                CityCapturedEventMessage am = new CityCapturedEventMessage(set.Square);
                st.Player.AddMessage(am);
            }

        }

        /// <summary>
        /// Removes the settlement and its garrison stack from the game. The garrison units are
        /// freed first and come back as an ordinary, visible stack on the same square, owned by the
        /// garrison's player.
        /// </summary>
        public static void DestroySettlement(Settlement set)
        {
            // Decouple all references from the settlement
            Player tempOwner = set.Owner;
            // The units are copied into a new list because RemoveUnit changes the garrison's own
            // collection while the loop runs.
            List<GameUnit> units = new List<GameUnit>(set.GarrisonStack.Units);
            Player originalOwner = set.GarrisonStack.Player;
            foreach (GameUnit unit in units)
            {
                set.GarrisonStack.RemoveUnit(unit, false, false);
                unit.Hidden = false;
            }

            // Destroy the settlement and garrison stack
            set.GarrisonStack.Destroy();
            set.Destroy();

            if (units.Count > 0)
            {
                // The new stack is created only after the settlement is destroyed, so it does not
                // end up on a live settlement square.
                StackHelper.CreateStack(units, originalOwner, set.Square, null);
            }

            // Find a new capital if necessary
            if (tempOwner.Capital == set)
            {
                tempOwner.FindNewCapital();
            }

            if (tempOwner == GameController.CurrentPlayer && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn)
            {
                ListDisplay.UpdateSettlements();
            }
        }

        /// <summary>
        /// Turns a settlement back into settler units of its owner's current settler type.
        /// Everything that reads the settlement (settler count, square, ID) is gathered before
        /// DestroySettlement, which also releases the garrison onto the square. If the player has
        /// no usable settler type, the settlement is still destroyed but no settlers appear.
        /// </summary>
        public static void DisbandSettlement(Settlement set)
        {
            Player tempOwner = set.Owner;
            // Work out settler type
            UnitType settlerType = FindSettlerTypeForPlayer(tempOwner);

            // How many settlers result?
            int numForSettlers = NumSettlersFromDisbandingSettlement(set);

            SPos squareForSettlers = set.Square;

            int disbandedSettlementID = set.UniqueID;

            // Destroy the settlement
            DestroySettlement(set);

            // Add settlers
            if (settlerType != null)
            {
                // The settlers join the stack already on the square, for example the units just
                // released from the garrison, and a new stack is made only if none is there.
                UnitStack stack = UnitStack.GetStackAt(squareForSettlers);
                if (stack == null)
                {
                    stack = new UnitStack(tempOwner, squareForSettlers, null, false);
                }
                for (int i = 0; i < numForSettlers; i++)
                {
                    GameUnit gu = new GameUnit(tempOwner, settlerType, squareForSettlers, disbandedSettlementID);
                    stack.AddUnit(gu);
                }
                stack.ArrangeUnits();
                // An avatar is created only if the hex is at least partly visible and the stack
                // does not already have one.
                if (stack.Avatar == null && VisibilityHelper.GetVisibilityForHex(squareForSettlers) >= VisibilityHelper.VisibilityLevel.PartlyVisible)
                {
                    stack.CreateAvatar();
                }
            }

        }

        /// <summary>
        /// Divides total population by the per-settler figure, raises a result of 0 to 1 and caps
        /// it at the rules maximum. It then trims the result so the garrison plus the settlers fit
        /// within the garrison's unit limit. With a per-settler figure of 3 and a population of 7,
        /// for example, 7 / 3 gives 2 settlers before the caps apply.
        /// </summary>
        public static int NumSettlersFromDisbandingSettlement(Settlement set)
        {
            // How many people?
            int popPerSettler = SettlementRules.DefaultPopPerSettlerWhenDisbanding;
            int maxSettlers = SettlementRules.DefaultNumSettlersFromDisbanding;
            int numForSettlers = set.PopManager.TotalPopulation / popPerSettler;
            if (numForSettlers == 0)
            {
                numForSettlers = 1;
            }
            if (numForSettlers > maxSettlers)
            {
                numForSettlers = maxSettlers;
            }
            if (set.GarrisonStack.NumUnits + numForSettlers > set.GarrisonStack.GetMaxUnitsAllowed())
            {
                numForSettlers = set.GarrisonStack.GetMaxUnitsAllowed() - set.GarrisonStack.NumUnits;
            }
            return numForSettlers;
        }

        /// <summary>
        /// Used for a handover without a fight. The garrison is emptied onto nearby land and
        /// destroyed before the owner changes, so no units of the old owner stay inside. Unlike
        /// CaptureSettlement, the settlement starts with its capture choice Resolved and no
        /// turmoil, and the new owner learns the area within the settlement's vision radius.
        /// </summary>
        internal static void ChangeControlPeacefully(Settlement set, Player newOwner)
        {
            // Check for units in garrison, and move them directly outside
            if (set.GarrisonStack.NumUnits != 0)
            {
                MoveUnitsInStackToNearestLocationOutside(set.GarrisonStack);
            }

            // Destroy garrison stack
            set.GarrisonStack.Destroy();

            // Change owner
            set.ChangeOwner(newOwner);

            set.Unrest.SetRecentlyCapturedBonus(SettlementRules.UnrestCaptureBonus);
            set.CaptureAction = SettlementCaptureAction.Resolved;
            set.TurmoilTurnsLeft = 0;

            // Expose new area
            newOwner.Knowledge.SetExploredRegion(set.Square, SettlementRules.SettlementVisionRadius);
            // The terrain view is refreshed only when the new owner is the player currently being
            // shown.
            if (newOwner == GameController.CurrentPlayer)
            {
                GameWorldController.TerrainChanged(set.Square, SettlementRules.SettlementVisionRadius);
            }
        }

        /// <summary>
        /// Empties the garrison and puts its units back as a single stack on the nearest free hex
        /// where they can end a move. A hex counts as free when it has no settlement and no other
        /// stack. Rings are searched by range up to width plus height. If nothing is found, the
        /// units are placed on the garrison's own square.
        /// </summary>
        static void MoveUnitsInStackToNearestLocationOutside(UnitStack garrisonStack)
        {
            // First move the units out of the garrison
            List<GameUnit> units = new List<GameUnit>(garrisonStack.Units);
            foreach (GameUnit u in units)
            {
                garrisonStack.RemoveUnit(u, false, false);
            }

            // Now find new a square for them
            HexMoveCaps caps = new HexMoveCaps(units);
            SPos moveTarget = new SPos(-1, -1);
            
            bool foundMoveTarget = false;
            int range = 1;
            while (!foundMoveTarget && range <= SMap.CurWidth + SMap.CurHeight)
            {
                List<SPos> hexesWithinRangeN = garrisonStack.LastMapPos.GetHexesAtRange(range, SMap.CurWidth, SMap.CurHeight);
                foreach (SPos nHex in hexesWithinRangeN)
                {
                    if (Settlement.Map[nHex])
                    {
                        continue;
                    }

                    if (UnitStack.Map[nHex])
                    {
                        continue;
                    }

                    if (caps.CanEndIn(nHex))
                    {
                        moveTarget = nHex;
                        foundMoveTarget = true;
                        break;
                    }
                }
                range++;
            }

            // No free hex anywhere on the map: leave them on the garrison's square
            if (!foundMoveTarget)
            {
                moveTarget = garrisonStack.LastMapPos;
            }

            // Move them there
            StackHelper.CreateStack(units, garrisonStack.Player, moveTarget, null);
        }

        /// <summary>
        /// Returns the settlement's existing farm hexes that can produce this turn, best first by
        /// FoodSupplyHex.RankForFarming. A farm is left out when a stack that can loot this owner's
        /// countryside stands on or next to it, or when its terrain is temporarily changed. Without
        /// Agriculture the list is empty.
        /// </summary>
        public static List<FoodSupplyHex> GetRankedFarmableHexes(Settlement set)
        {
            List<FoodSupplyHex> raw = new List<FoodSupplyHex>();

            // If the player doesn't have agriculture, they can't farm
            if (!set.Owner.Capabilities.Has(CapabilityType.Agriculture))
            {
                return raw;
            }

            // Day 1 optimisation: hope that there are not many farms:
            foreach (SPos pos in set.FarmImprovements)
            {
                // Is any unit within range on country side
                if (UnitStack.Map.ExistsInRange(pos, 1, x => x.Player != set.Owner && DipHelper.CanLootCountryside(set.Owner, x.Player)))
                {
                    continue;
                }

                // Is the terrain changing
                if (GameWorldController.TerrainIsTemporarilyChanged(pos))
                {
                    continue;
                }

                raw.Add(new FoodSupplyHex(pos));
            }

            // Sort farms first
            raw.Sort((x, y) => FoodSupplyHex.RankForFarming(x, y)); ;

            return raw;
        }

        /// <summary>
        /// Returns territory hexes with any grazing value, best first by
        /// FoodSupplyHex.RankForGrazing. A hex is left out when a stack that can loot this owner's
        /// countryside stands on or next to it, and also when it is a farm while the owner has
        /// Agriculture, so no hex both farms and grazes. Without Pastoralism the list is empty.
        /// </summary>
        internal static List<FoodSupplyHex> GetRankedGrazableHexes(Settlement set)
        {
            List<FoodSupplyHex> raw = new List<FoodSupplyHex>();

            // If the player doesn't have pastoralism, they can't graze
            if (!set.Owner.Capabilities.Has(CapabilityType.Pastoralism))
            {
                return raw;
            }

            bool farmingEnabled = set.Owner.Capabilities.Has(CapabilityType.Agriculture);

            // Go through the territory, and count up the food for each hex
            foreach (SPos pos in set.Territory.hexes)
            {
                TerrainType terrain = SMap.Current.GetTerrain(pos);

                // If it's not grazable, ignore it
                if (terrain.Grazing == 0)
                {
                    continue;
                }

                // Is a raider there?
                if (UnitStack.Map.ExistsInRange(pos, 1, x => x.Player != set.Owner && DipHelper.CanLootCountryside(set.Owner, x.Player)))
                {
                    continue;
                }

                // If we're farming here, don't graze
                if (farmingEnabled && set.FarmImprovements.Contains(pos))
                {
                    continue;
                }

                raw.Add(new FoodSupplyHex(pos));
            }

            raw.Sort((x, y) => FoodSupplyHex.RankForGrazing(x, y));

            return raw;
        }

        /// <summary>
        /// Counts existing farms plus each queued farm item at a hex that is not yet a farm, so a
        /// queued item for an existing farm is not counted twice.
        /// </summary>
        internal static int CountFarmHexesExistingOrUnderConstruction(Settlement set)
        {
            int num = set.FarmImprovements.Count;
            foreach (BuildingQueue.QueueItem item in set.FarmImprovementQueue.Items)
            {
                if (set.FarmImprovements.Contains(item.Pos))
                {
                    continue;
                }
                num++;
            }
            return num;
        }

        /// <summary>
        /// Uses the settlement's current recruitment pool counts; the overload below takes explicit
        /// counts instead.
        /// </summary>
        public static List<UnitType> GetUnitTypesAvailable(Settlement set)
        {
            int[] poolNumbers = set.PopManager.GetUnitsInRecruitmentPools();

            return GetUnitTypesAvailable(set, poolNumbers);
        }

        /// <summary>
        /// Lists unit types this settlement can recruit now. A type needs a recruitment pool, a
        /// nonzero count in that pool, a suitable era and unit set, and must meet both its static
        /// and its location requirements. Passing null for poolNumbers skips the pool count test.
        /// </summary>
        public static List<UnitType> GetUnitTypesAvailable(Settlement set, int[] poolNumbers)
        {
            List<SettlementRules.RecruitmentPool> pools = SettlementRules.RecruitmentPools;

            List<UnitType> acceptable = new List<UnitType>();
            foreach (UnitType ut in UnitType.Types.Values)
            {
                if (ut.RecruitmentPool == null)
                {
                    continue;
                }

                // The index into poolNumbers is the pool's position in
                // SettlementRules.RecruitmentPools, found by reference lookup.
                int poolIndex = pools.IndexOf(ut.RecruitmentPool);

                // Are they eligible?
                if (poolNumbers != null && poolNumbers[poolIndex] == 0)
                {
                    continue;
                }

                if (!GameHelper.EraAndUnitSetSuitable(ut, set.Owner))
                {
                    continue;
                }

                if (!ut.StaticRequirements.Met(set.Owner))
                {
                    continue;
                }

                if (!ut.Requirements.Met(set.Square, set.Owner))
                {
                    continue;
                }

                acceptable.Add(ut);
            }
            return acceptable;
        }

        /// <summary>
        /// Lists unit types that are not recruitable now but would become so once building bt is
        /// added. With includeContributing false, a type must have pool capacity or get it from bt,
        /// and it qualifies only if a building requirement matched by bt is its one unmet
        /// requirement. With includeContributing true, a type also qualifies when all its unmet
        /// requirements are building requirements and at least one of them matches bt.
        /// </summary>
        public static List<UnitType> GetUnitTypesIfBuildingAdded(Settlement set, BuildingType bt, bool includeContributing)
        {

            int[] poolNumbers = set.PopManager.GetUnitsInRecruitmentPools();

            List<UnitType> acceptable = new List<UnitType>();
            foreach (UnitType ut in UnitType.Types.Values)
            {
                string id = ut.ID;

                if (ut.RecruitmentPool == null)
                {
                    continue;
                }

                if (!GameHelper.EraAndUnitSetSuitable(ut, set.Owner))
                {
                    continue;
                }

                if (!ut.StaticRequirements.Met(set.Owner))
                {
                    continue;
                }

                // A tribal pool with no capacity can still count through the pool marked
                // SplitWithTribal, if that pool has capacity or bt grants its capability. When no
                // such pool exists, the type is skipped.
                if (!includeContributing && poolNumbers[ut.RecruitmentPool.Index] == 0 && !bt.Capabilities.Exists(x => x.Ability == ut.RecruitmentPool.Capability))
                {
                    if (ut.RecruitmentPool.IsTribal)
                    {
                        SettlementRules.RecruitmentPool splitPool = SettlementRules.RecruitmentPools.Find(x => x.SplitWithTribal);
                        if (splitPool == null)
                        {
                            continue;
                        }
                        else if (poolNumbers[splitPool.Index] == 0 && !bt.Capabilities.Exists(x => x.Ability == splitPool.Capability))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

                // Types whose requirements are already met are skipped, because they are
                // recruitable without the new building.
                if (ut.Requirements.Met(set.Square, set.Owner))
                {
                    continue;
                }

                List<Requirement> unmetRequirements = ut.Requirements.FailedRequirements(set.Square, set.Owner, set);
                if (unmetRequirements.Count == 1)
                {
                    Requirement req = unmetRequirements[0];
                    RequireBuilding reqBuilding = req as RequireBuilding;
                    if (reqBuilding != null)
                    {
                        if (reqBuilding.RequireTrue && reqBuilding.WouldMatch(bt))
                        {
                            acceptable.Add(ut);
                        }
                    }
                }
                else if (includeContributing)
                {
                    bool rest = true;
                    bool works = false;
                    foreach (Requirement req2 in unmetRequirements)
                    {
                        RequireBuilding reqBuilding = req2 as RequireBuilding;
                        if (reqBuilding != null)
                        {
                            if (reqBuilding.RequireTrue && reqBuilding.WouldMatch(bt))
                            {
                                works = true;
                            }
                        }
                        else
                        {
                            rest = false;
                        }
                    }
                    if (works && rest)
                    {
                        acceptable.Add(ut);
                    }
                }
            }
            return acceptable;
        }

        /// <summary>
        /// Returns the first unit type, in the order UnitType.Types yields them, that the player
        /// could use to found settlements, or null if there is none.
        /// </summary>
        public static UnitType FindSettlerTypeForPlayer(Player player)
        {
            foreach (UnitType ut in UnitType.Types.Values)
            {
                // Must have a recruitment pool (otherwise vehicles show up as settlers!)
                if (ut.RecruitmentPool == null)
                {
                    continue;
                }

                if (!GameHelper.EraAndUnitSetSuitable(ut, player))
                {
                    continue;
                }

                if (!ut.Has(CapabilityType.FoundSettlement))
                {
                    continue;
                }

                if (!ut.StaticRequirements.Met(player))
                {
                    continue;
                }

                if (!ut.Requirements.Met(player))
                {
                    continue;
                }

                // We found one!
                return ut;
            }
            return null;
        }

        /// <summary>
        /// Lists building types that are not buildable now and whose one unmet requirement is a
        /// building requirement that addedType would satisfy. A type missing two or more things is
        /// never listed.
        /// </summary>
        public static List<BuildingType> GetBuildingTypesIfBuildingAdded(Settlement set, BuildingType addedType)
        {
            List<BuildingType> acceptable = new List<BuildingType>();
            foreach (BuildingType bt in BuildingType.Types.Values)
            {
                if (!bt.StaticRequirements.Met(set.Owner))
                {
                    continue;
                }

                if (bt.Requirements.Met(set.Square, set.Owner))
                {
                    continue;
                }

                List<Requirement> unmetRequirements = bt.Requirements.FailedRequirements(set.Square, set.Owner, set);
                if (unmetRequirements.Count == 1)
                {
                    Requirement req = unmetRequirements[0];
                    RequireBuilding reqBuilding = req as RequireBuilding;
                    if (reqBuilding != null)
                    {
                        if (reqBuilding.WouldMatch(addedType))
                        {
                            acceptable.Add(bt);
                        }
                    }
                }
            }
            return acceptable;
        }

        /// <summary>
        /// Creates the unit at pos and then charges its costs: money under the naval or land
        /// production category, population and matching flocks if it has a population cost, a point
        /// from the given recruitment pool, and the unrest for recruiting from that pool.
        /// </summary>
        public static void RecruitUnit(Settlement set, Player p, SPos pos, UnitType ut, int recPoolIndex)
        {
            StackHelper.CreateUnit(p, pos, ut, set.UniqueID, 1);

            // Take the money
            if (ut.IsNaval)
            {
                p.SpendMoney(ExpenseSummary.Category.NavalProduction, ut.RecruitmentCost);
            }
            else
            {
                p.SpendMoney(ExpenseSummary.Category.LandUnitProduction, ut.RecruitmentCost);
            }
            // Take the pop
            if (ut.PopulationCost > 0)
            {
                set.PopManager.RemovePopulationForUnit(ut.PopulationCost);
                set.PopManager.RemoveFlocks(SettlementHelper.FlocksPerSettlerPop(p, ut.PopulationCost));
            }

            // Take the pool
            set.PopManager.UsePoolPoint(recPoolIndex);

            // Record it in unrest
            set.Unrest.UnitRecruited(recPoolIndex);
        }

        /// <summary>
        /// Reverses RecruitUnit's charges. It refunds money by spending the negative cost, returns
        /// population and flocks, updates unrest for food and population, and returns the pool
        /// point. The pool index comes from the unit type here, not from a passed index as in
        /// RecruitUnit.
        /// </summary>
        public static void CancelRecruitment(Settlement set, UnitType ut)
        {
            // Taake the money
            if (ut.IsNaval)
            {
                set.Owner.SpendMoney(ExpenseSummary.Category.NavalProduction, -ut.RecruitmentCost);
            }
            else
            {
                set.Owner.SpendMoney(ExpenseSummary.Category.LandUnitProduction, -ut.RecruitmentCost);
            }

            // Give back the pop
            if (ut.PopulationCost > 0)
            {
                set.PopManager.UndoRecruitment(ut.PopulationCost);
                set.PopManager.AddFlocks(SettlementHelper.FlocksPerSettlerPop(set.Owner, ut.PopulationCost));
                set.Unrest.UpdateForFood();
                set.Unrest.UpdateForPopulation();
            }

            // Give back the pool
            set.PopManager.CancelPoolPoint(ut.RecruitmentPool.Index);

            // Restore the unrest consumed by recruitment of this unit
            set.Unrest.CancelUnitRecruited(ut.RecruitmentPool.Index);
        }

        /// <summary>
        /// Returns the outside position of the gate closest to hex, with ties going to the earlier
        /// gate. A settlement description with no gates yields (-1, -1).
        /// </summary>
        public static SPos FindNearestOutsideGatePos(Settlement set, SPos hex)
        {
            SPos ret = new SPos(-1, -1);
            int bestDistance = int.MaxValue;
            foreach (SettlementDescription.Gate gate in set.SettlementDescription.Gates)
            {
                SPos posOut = set.Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
                int dist = posOut.Distance(hex);
                if (dist < bestDistance)
                {
                    bestDistance = dist;
                    ret = posOut;
                }
            }
            return ret;
        }

        /// <summary>
        /// Scales the full loot by the share of needed men the stack has, capped at all of it. For
        /// example, 300 loot, 50 men needed and 20 available gives 300 * 20 / 50 = 120. A stack
        /// with no men gets 0. GetMenNeededToSack never returns less than 1, so the division is
        /// safe.
        /// </summary>
        public static int GetPotentialLootFromSacking(Settlement set, UnitStack st)
        {
            int totalLoot = GetPotentialLootFromSacking(set);

            int menNeeded = GetMenNeededToSack(set);
            int menAvailable = StackHelper.GetTotalMen(st);
            if (menAvailable == 0)
            {
                return 0;
            }

            if (menAvailable > menNeeded)
            {
                menAvailable = menNeeded;
            }

            int lootAvailable = (totalLoot * menAvailable) / menNeeded;

            return lootAvailable;
        }

        /// <summary>
        /// Runs the sack damage roll without applying it. It uses the same seed as SackSettlement's
        /// roll.
        /// </summary>
        public static int GetBuildingsDamagedFromSacking(Settlement set, UnitStack st)
        {
            return DamageBuildingsInSack(set, st, false);
        }

        /// <summary>
        /// Kills a fixed number per soldier, capped at a rules share of the population, and then
        /// truncates. With 100 men, 0.1 per soldier and a cap of 0.25 of 20 people, for example, 10
        /// is capped to 5.
        /// </summary>
        public static int GetPopulationKilledFromSacking(Settlement set, UnitStack st)
        {
            int totalMen = StackHelper.GetTotalMen(st);
            float planNumKilled = totalMen * SettlementRules.PopKilledPerSoldierSacking;
            float absMaxKilled = set.PopManager.TotalPopulation * SettlementRules.MaxProportionKilledInSack;
            if (planNumKilled > absMaxKilled)
            {
                planNumKilled = absMaxKilled;
            }
            return (int)planNumKilled;
        }

        public static int GetTurnsToDestroy(Settlement set, UnitStack st)
        {
            int menNeeded = GetMenNeededToDestroy(set);
            int menAvailable = StackHelper.GetTotalMen(st);
            if (menAvailable == 0)
            {
                return 999999;
            }
            if (menAvailable >= menNeeded)
            {
                return 1;
            }
            return Neutronium.Utils.DivideRoundingUp(menNeeded, menAvailable);
        }

        /// <summary>
        /// Applies a sack in an order that matters. Loot is computed before buildings are damaged,
        /// since the loot total counts only undamaged buildings. Deaths come next, then the
        /// building damage, and then the unrest updates that depend on both.
        /// </summary>
        public static void SackSettlement(Settlement set, UnitStack st)
        {
            // Treasure
            int totalLoot = GetPotentialLootFromSacking(set, st);
            st.Player.AddMoney(IncomeSummary.Source.Loot, totalLoot);

            // People killed
            int numKilled = GetPopulationKilledFromSacking(set, st);
            set.PopManager.RemovePopulation(numKilled);
            // Flocks are reduced by the same number as the people killed.
            set.PopManager.RemoveFlocks(numKilled);
            UpdateWarRecordsForPopulationKilled(set, numKilled);

            st.Player.Stats.AddToValue(StatsRecorder.Stat.EnemyCiviliansKilled, numKilled);

            // Buildings broken
            DamageBuildingsInSack(set, st, true);
            set.CaptureAction = SettlementCaptureAction.Resolved;
            set.TurmoilTurnsLeft = SettlementRules.TurnsTurmoilFromSacking;

            set.Unrest.UpdateForPopulation();
            set.Unrest.UpdateBuildingEffects();
        }

        /// <summary>
        /// Returns true only when the stack has enough men to destroy the settlement in one turn,
        /// and then the settlement is removed outright. Otherwise it kills part of the population,
        /// may destroy buildings, marks the capture choice Destroy with turmoil, and returns false
        /// so the attempt can continue on later turns.
        /// </summary>
        public static bool AttemptDestroySettlement(Settlement set, UnitStack st)
        {
            int days = GetTurnsToDestroy(set, st);
            if (days == 1)
            {
                int orgPop = set.PopManager.TotalPopulation;
                DestroySettlement(set);
                // This war record update runs after DestroySettlement and still reads the
                // settlement's owner and previous owner index.
                UpdateWarRecordsForPopulationKilled(set, orgPop);
                st.Player.Stats.AddToValue(StatsRecorder.Stat.EnemyCiviliansKilled, orgPop);
                return true;
            }

            int menAvailable = StackHelper.GetTotalMen(st);

            // People killed
            float fNumKilled = menAvailable / SettlementRules.MenNeededToDestroyPerPopulation;
            // At least one person dies, but never the whole population: the count is capped at
            // population minus 1, so a settlement of 1 loses nobody this turn.
            int numKilled = (int)fNumKilled;
            if (numKilled < 1)
            {
                numKilled = 1;
            }
            if (numKilled >= set.PopManager.TotalPopulation)
            {
                numKilled = set.PopManager.TotalPopulation - 1;
            }
            set.PopManager.RemovePopulation(numKilled);
            set.PopManager.RemoveFlocks(numKilled);
            UpdateWarRecordsForPopulationKilled(set, numKilled);
            st.Player.Stats.AddToValue(StatsRecorder.Stat.EnemyCiviliansKilled, numKilled);

            // Buildings broken
            int numBuildingsInSettlement = 0; ;
            // A snapshot of the facilities is taken because DestroyBuilding changes set.Facilities
            // during the second loop.
            List<Facility> capsInSettlement = new List<Facility>(set.Facilities);
            foreach (Facility fac in capsInSettlement)
            {
                if (fac.ExtBuilding != null)
                {
                    continue;
                }
                if (fac.Type.IsVirtualBuilding)
                {
                    continue;
                }

                numBuildingsInSettlement++;
            }
            if (numBuildingsInSettlement > 0)
            {
                FastRandom random = new FastRandom(st.UniqueID);
                // The stack's destructive power is spread across the buildings. With 60 men, 30
                // men per building and 4 eligible buildings, each has a 2 / 4 = 0.5 chance. The
                // roll is seeded from the stack's ID.
                float chanceDes = (float)menAvailable / SettlementRules.MenNeededToDestroyBuilding;
                chanceDes /= numBuildingsInSettlement;
                foreach (Facility fac in capsInSettlement)
                {
                    if (fac.ExtBuilding != null)
                    {
                        continue;
                    }

                    if (fac.Type.IsVirtualBuilding)
                    {
                        continue;
                    }

                    if (random.NextFloat() < chanceDes)
                    {
                        set.DestroyBuilding(fac);
                    }
                }
            }

            set.Unrest.UpdateForPopulation();
            set.Unrest.UpdateBuildingEffects();
            set.CaptureAction = SettlementCaptureAction.Destroy;

            set.TurmoilTurnsLeft = SettlementRules.TurnsTurmoilFromDestruction;

            return false;
        }

        /// <summary>
        /// Choosing to occupy only resolves the capture choice and sets the occupation turmoil
        /// length; population and buildings are untouched.
        /// </summary>
        public static void OccupySettlementCaptureChoice(Settlement set)
        {
            set.CaptureAction = SettlementCaptureAction.Resolved;
            set.TurmoilTurnsLeft = SettlementRules.TurnsTurmoilFromOccupation;
        }

        /// <summary>
        /// Rolls once for each undamaged, non-virtual building inside the walls. The chance is the
        /// men ratio capped at 1, times the rules chance for valuable buildings (SackValue above 0)
        /// or for worthless ones. Returns how many rolls hit and damages those buildings only when
        /// applyDamage is true. Seeding from the settlement's ID makes the preview and the real
        /// sack draw the same sequence.
        /// </summary>
        static int DamageBuildingsInSack(Settlement set, UnitStack st, bool applyDamage)
        {
            FastRandom random = new FastRandom(set.UniqueID);
            int buildingsDamaged = 0;
            int menNeeded = GetMenNeededToSack(set);
            int menAvailable = StackHelper.GetTotalMen(st);
            float percAvail = (float)menAvailable / (float)menNeeded;
            if (percAvail > 1)
            {
                percAvail = 1.0f;
            }
            foreach (Facility fac in set.Facilities)
            {
                if (fac.Type.IsVirtualBuilding)
                {
                    continue;
                }
                if (fac.IsDamaged)
                {
                    continue;
                }

                // Don't burn buildings outside a city in a sack
                if (fac.ExtBuilding != null)
                {
                    continue;
                }

                // Determine chance damaged
                float chanceDamaged = percAvail;
                if (fac.Type.SackValue > 0)
                {
                    chanceDamaged *= SettlementRules.ValuableBuildingSackDamageChance;
                }
                else
                {
                    chanceDamaged *= SettlementRules.WorthlessBuildingSackDamageChance;
                }
                if (random.NextFloat() < chanceDamaged)
                {
                    buildingsDamaged++;
                    if (applyDamage)
                    {
                        set.DamageBuilding(fac);
                    }
                }
            }
            return buildingsDamaged;
        }

        /// <summary>
        /// Picks the undamaged facilities that get damaged with the given chance, and applies the damage if requested.
        /// </summary>
        public static List<Facility> FaciltiesDamagedWithDamageChance(Settlement set, float damageChance, bool includeExternal, bool applyDamage)
        {
            FastRandom random = new FastRandom(set.UniqueID + GameController.CurrentTurn);
            List<Facility> damaged = new List<Facility>();
            foreach (Facility fac in set.Facilities)
            {
                if (fac.Type.IsVirtualBuilding)
                {
                    continue;
                }
                if (fac.IsDamaged)
                {
                    continue;
                }

                if (!includeExternal && fac.ExtBuilding != null)
                {
                    continue;
                }
                
                if (random.NextFloat() < damageChance)
                {
                    damaged.Add(fac);
                    if (applyDamage)
                    {
                        set.DamageBuilding(fac);
                    }
                }
            }
            return damaged;
        }


        /// <summary>
        /// Sums the rules cost per non-virtual building inside the walls and per head of
        /// population, then truncates. The result is raised to at least 1 because callers divide by
        /// it.
        /// </summary>
        static int GetMenNeededToSack(Settlement set)
        {
            // People needed - half for buildings
            int numBuildings = 0;
            foreach (Facility fac in set.Facilities)
            {
                if (fac.Type.IsVirtualBuilding)
                {
                    continue;
                }

                // External buildings are always fortified
                if (fac.ExtBuilding != null)
                {
                    continue;
                }

                numBuildings++;
            }
            float fPopNeeded = numBuildings * SettlementRules.MenNeededToSackBuilding;
            fPopNeeded += set.PopManager.TotalPopulation * SettlementRules.MenNeededToSackPerPopulation;
            int popNeeded = (int)fPopNeeded;

            if (popNeeded < 1)
            {
                popNeeded = 1;
            }
            return popNeeded;
        }



        /// <summary>
        /// Loot is the SackValue of each undamaged, non-virtual building inside the walls, plus a
        /// fixed amount per head of population. It ignores the attacking stack; the overload above
        /// scales it by the stack's men.
        /// </summary>
        static int GetPotentialLootFromSacking(Settlement set)
        {
            // Treasure
            int facilityValue = 0;
            foreach (Facility fac in set.Facilities)
            {
                if (fac.Type.IsVirtualBuilding)
                {
                    continue;
                }

                // You can't sack a building outside a city
                if (fac.ExtBuilding != null)
                {
                    continue;
                }

                if (fac.IsDamaged)
                {
                    continue;
                }
                facilityValue += fac.Type.SackValue;
            }
            int planLootFromBuildings = facilityValue;
            int planLootFromPop = set.PopManager.TotalPopulation * SettlementRules.SackLootPerPopulation;
            int totalLoot = planLootFromPop + planLootFromBuildings;

            return totalLoot;
        }

        /// <summary>
        /// Like the sack cost, but it uses the destroy rates and is then capped at the population.
        /// With a population of 0 the cap makes the result 0, so any stack with men finishes in one
        /// turn.
        /// </summary>
        static int GetMenNeededToDestroy(Settlement set)
        {
            int numBuildings = 0;
            foreach (Facility fac in set.Facilities)
            {
                if (fac.Type.IsVirtualBuilding)
                {
                    continue;
                }

                if (fac.ExtBuilding != null)
                {
                    continue;
                }

                numBuildings++;
            }

            int intMenNeeded = (int)(numBuildings * SettlementRules.MenNeededToDestroyBuilding + set.PopManager.TotalPopulation * SettlementRules.MenNeededToDestroyPerPopulation);
            if (intMenNeeded < 1)
            {
                intMenNeeded = 1;
            }

            // This makes sure there are enough people so you can kill population if taking years to siege
            if (intMenNeeded > set.PopManager.TotalPopulation)
            {
                intMenNeeded = set.PopManager.TotalPopulation;
            }

            return intMenNeeded;
        }

        /// <summary>
        /// Adds the deaths to both sides' war records between the current owner and the previous
        /// owner, where such records exist.
        /// </summary>
        static void UpdateWarRecordsForPopulationKilled(Settlement set, int killed)
        {
            Player previousOwner = Player.Players[set.PreviousOwnerIndex];
            WarRecord myWarRecord = set.Owner.Relations.GetWarRecord(previousOwner);
            if (myWarRecord != null)
            {
                myWarRecord.EnemyPopulationDestroyed += killed;
            }
            WarRecord theirWarRecord = previousOwner.Relations.GetWarRecord(set.Owner);
            if (theirWarRecord != null)
            {
                theirWarRecord.OwnPopulationDestroyed += killed;
            }
        }

        internal static void ConvertAllToRoofTiles(Player player, int level)
        {
            foreach (Settlement set in Settlement.OfPlayer(player))
            {
                set.SetRoofTiles(level);
            }
        }

        internal static void ConvertAllToWallTechLevel(Player player, int level)
        {
            foreach (Settlement set in Settlement.OfPlayer(player))
            {
                set.SetWallTechLevel(level);
            }
        }

        public static void CreateAvatarIfVisible(Settlement set)
        {
            if (GameController.CurrentPlayer == null)
            {
                return;
            }

            if (GameController.CurrentPlayer.Knowledge.Explored(set.Square) || !PlayerSettings.FogOfWar)
            {
                set.CreateAvatar();
            }
        }

        public static void CreateAvatarIfVisible(ExternalBuilding eb)
        {
            if (GameController.CurrentPlayer == null)
            {
                return;
            }

            if (GameController.CurrentPlayer.Knowledge.Explored(eb.Square) || !PlayerSettings.FogOfWar)
            {
                eb.CreateAvatar();
            }
        }

        /// <summary>
        /// Returns hexes outside the settlement's covered hexes that lie within range of any
        /// covered hex. The candidates come from range + 1 around the centre square, which covers
        /// every such hex when the covered hexes lie at most one hex from the centre.
        /// </summary>
        internal static List<SPos> GetHexesWithin(Settlement set, int range)
        {
            List<SPos> ownHexes = set.GetCoveredHexes();
            List<SPos> ret = new List<SPos>();
            foreach (SPos hex in set.Square.GetHexesWithin(1 + range, SMap.CurWidth, SMap.CurHeight))
            {
                if (ownHexes.Contains(hex)) continue;

                SPos refH = hex;
                if (ownHexes.Exists(x => x.Distance(refH) <= range))
                {
                    ret.Add(hex);
                }
            }
            return ret;
        }

        // Distance to the square that is closest to the position
        internal static int DistanceToSettlement(Settlement set, SPos pos)
        {
            int bestDist = int.MaxValue;
            List<SPos> covHexes = set.GetCoveredHexes();
            for (int i = 0; i < covHexes.Count; i++)
            {
                if (pos.Distance(covHexes[i]) < bestDist)
                {
                    bestDist = pos.Distance(covHexes[i]);
                }
            }
            return bestDist;
        }

        /// <summary>
        /// Returns 0 for players without Pastoralism. Otherwise it divides the settler population
        /// by SettlementRules.FoodPerFlock and floors the result, so a remainder gives no extra
        /// flock.
        /// </summary>
        internal static int FlocksPerSettlerPop(Player p, int settlerPop)
        {
            if (!p.Capabilities.Has(CapabilityType.Pastoralism))
            {
                return 0;
            }

            int numFlocks = Mathf.FloorToInt(settlerPop / SettlementRules.FoodPerFlock);
            return numFlocks;
        }

        internal static int GetTotalPopulation(Player p)
        {
            int pop = 0;
            foreach (Settlement set in Settlement.OfPlayer(p))
            {
                pop += set.PopManager.TotalPopulation;
            }
            return pop;
        }

        /// <summary>
        /// A stack may attack when there are no walls, when any wall section is already damaged, or
        /// when at least one of its units can breach the walls. Burning the gate counts as a breach
        /// here.
        /// </summary>
        internal static bool CanAttackSettlement(Settlement set, UnitStack st)
        {
            if (set.WallLevel == 0)
            {
                return true;
            }
            if (set.DamagedWallSections.Count > 0)
            {
                return true;
            }
            foreach (GameUnit gu in st.Units)
            {
                if (CanBreachWalls(set, gu.UnitType, gu.ControllingPlayer, true))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool CanBreachWalls(Settlement set, GameUnit gu, bool includeBurningGate)
        {
            return CanBreachWalls(set, gu.UnitType, gu.ControllingPlayer, includeBurningGate);
        }

        /// <summary>
        /// A unit type with missiles can breach if any of its projectiles has an ammo choice the
        /// attacker has the technology for and that ammo can do the job. Fire counts when
        /// includeBurningGate is set or the wall level is 1. Building damage counts when its damage
        /// cap reaches the wall's hit points.
        /// </summary>
        internal static bool CanBreachWalls(Settlement set, UnitType ut, Player attacker, bool includeBurningGate)
        {
            if (set.WallLevel == 0)
            {
                return true;
            }
            if (!ut.HasMissiles)
            {
                return false;
            }
            // Iterate through units and attacks
            foreach (UnitType.Element ele in ut.Elements)
            {
                var wt = ele.Projectile;
                if (wt == null)
                {
                    continue;
                }
                foreach (ProjectileType pt in wt.AmmoChoices)
                {
                    // Technology check
                    if (!string.IsNullOrEmpty(pt.RequiredTechName) && !attacker.TechManager.HasTechnology(Technology.GetItem(pt.RequiredTechName)))
                    {
                        continue;
                    }

                    // Try fire first
                    if (pt.FireDamage > 0 && includeBurningGate)
                    {
                        return true;
                    }
                    if (pt.FireDamage > 0 && set.WallLevel == 1)
                    {
                        return true;
                    }
                    if (pt.BuildingDamage > 0 && pt.MaxHPCanDamage >= set.WallHitPoints)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for a stack within the settlement's CityMaxRange capability level that stands on a
        /// hex this settlement controls and belongs to another player. That player must be neither
        /// an ally nor still bound to peace for some turns. A stack within range but on another
        /// settlement's land is ignored.
        /// </summary>
        public static bool TestEnemyInTerritory(Settlement set)
        {
            int range = set.Capabilities.Level(CapabilityType.CityMaxRange);

            List<UnitStack> stsAtLeastInRange = UnitStack.Map.GetAllInRange(set.Square, range);
            foreach (UnitStack st in stsAtLeastInRange)
            {
                if (st.Player == set.Owner)
                {
                    continue;
                }
                if (ControlMap.ControllingSettlement(st.LastMapPos) != set)
                {
                    continue;
                }

                // Not an enemy
                if (DipHelper.IsAlly(st.Player, set.Owner))
                {
                    continue;
                }
                if (st.Player.Relations.TurnsToKeepPeace(set.Owner) != 0)
                {
                    continue;
                }

                return true;
            }

            return false;
        }
    }
}
