/*
 * Turns settlements and army stacks over to rebel players, spawns bandit stacks, and works out the
 * chance that a stack defects. StartNewNobleRebellion and StartNewPeasantRebellion pick a rebel
 * player and then run the same steps in order: MakeSettlementRebelToPlayer, then
 * MakeArmiesNearSettlementJoinRebellion, then AddRebelUnitsToGarrison, then a war declaration. The
 * per-turn entry points are CheckDefectionsToRebels and AddEarlyTurnBandits. They read and change
 * shared global state: Player.Players, Leader.Leaders, UnitStack.Map, Settlement.Map and
 * ControlMap. Random outcomes come from the settlement owner's or stack owner's PlayerRandom, or
 * from GameController.GameRandom.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    using System;
    using System.Collections.Generic;

    using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
    using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
    using Irrelevant.Assets.Scripts.CoreGame.Settlements;
    using Irrelevant.Assets.Scripts.CoreGame.Stacks;
    using Irrelevant.Assets.Scripts.CoreTypes;

    using Irrelevant.Assets.Scripts.CoreGame.Rules;
    using Irrelevant.Assets.Scripts.Debugging;
    using Irrelevant.Assets.Scripts.Terrain;
    
    static class RebellionHelper
    {
        /// <summary>
        /// Defects a settlement to the noble rebel player that opposes its owner's faction, and
        /// creates that player if none exists yet. The settlement must still belong to its original
        /// owner when this is called, because the original player is read from rebelSet.Owner.
        /// </summary>
        public static void StartNewNobleRebellion(Settlement rebelSet)
        {
            bool isNewRebellion = false;
            
            Player originalPlayer = rebelSet.Owner;
            Player rebelPlayer = null;

            // An existing noble rebellion is found by matching its faction's RebellionAgainst to
            // the original faction. Repeated revolts against the same faction therefore join one
            // rebel player instead of creating new ones.
            rebelPlayer = Player.Players.Find ( x => x.Faction.RebellionAgainst == originalPlayer.Faction );

            if (rebelPlayer == null)
            {
                isNewRebellion = true;
                rebelPlayer = Player.MakeNobleRebelPlayer(originalPlayer);
                // Only a newly made rebel player gets this settlement as its capital; an existing
                // rebel player keeps its own capital.
                rebelPlayer.ChangeCapital(rebelSet);
            }

            // Ownership must change first, because AddRebelUnitsToGarrison reads set.Owner to
            // decide whether the noble or the peasant recruitment pools join.
            MakeSettlementRebelToPlayer(rebelSet, rebelPlayer);
            MakeArmiesNearSettlementJoinRebellion(rebelPlayer, rebelSet, originalPlayer);
            AddRebelUnitsToGarrison(rebelSet);

            // The war is declared only when the two players are not already at war, so a rebellion
            // that spreads does not declare war again.
            if (!originalPlayer.Relations.AtWar(rebelPlayer))
            {
                rebelPlayer.Relations.DeclareWar ( originalPlayer, rebelSet.Square, WarRecord.Reason.NobleRebellion );
            }

            MyDebug.Info("Events", "Settlement " + rebelSet.Name + " defects from " + originalPlayer.Faction.FullName+" to "+ rebelPlayer.Faction.FullName);

            // The message is only queued when the losing player is the one whose turn is running.
            if (originalPlayer == GameController.CurrentPlayer)
            {
                SettlementNobleRebellionMessage msg = new SettlementNobleRebellionMessage(rebelSet, isNewRebellion);
                originalPlayer.AddMessage(msg);
            }
        }


        /// <summary>
        /// Defects a settlement to a peasant rebel player. It prefers the existing peasant rebel
        /// player that has a stack closest to the settlement, and otherwise takes a peasant rebel
        /// player that is not yet active.
        /// </summary>
        public static void StartNewPeasantRebellion(Settlement rebelSet)
        {
            bool isNewRebellion = false;

            Player originalPlayer = rebelSet.Owner;
            Player rebelPlayer = null;

            //One of the existing peasant rebel players
            int closestArmyDist = int.MaxValue;
            foreach (Player p in Player.Players)
            {
                if (!p.Faction.IsPeasantRebel)
                    continue;

                // A peasant rebel player with no stacks gets int.MaxValue here, which is never
                // less than the starting value, so that player is never chosen as closest.
                int dist = GetClosestArmyDistance(p, rebelSet.Square);
                if (dist < closestArmyDist)
                {
                    closestArmyDist = dist;
                    rebelPlayer = p;
                }
            }

            // If no peasant rebel player has a stack within distance 50, an inactive peasant rebel
            // player is used instead. If there is no inactive one, the nearest player found above
            // is kept, even when it is far away.
            if (rebelPlayer==null || closestArmyDist > 50)
            {
                //Need a new inactive player
                foreach (Player p in Player.Players)
                {
                    if (p.Faction.IsPeasantRebel && !p.Active)
                    {
                        rebelPlayer = p;
                        break;
                    }
                }
            }


            Player newRebelOwner = rebelPlayer;
                       

            // A zero chance means that too few garrison units, by proportion, come from pools that
            // join peasants. In that case only the units that would not join are removed. The
            // remaining units are then handed over with the settlement.
            if (ChanceOfJoiningPeasantRebels(rebelSet.GarrisonStack) == 0)
            {
                //Nothing in the garrison can rebel, just remove the ones that will not rebel
                List<GameUnit> unitsInGarrison = new List<GameUnit>(rebelSet.GarrisonStack.Units);
                foreach (GameUnit gu in unitsInGarrison)
                {
                    if (!gu.UnitType.RecruitmentPool.WillJoingPeasentRebels)
                    {
                        rebelSet.GarrisonStack.RemoveUnit(gu, false, false);
                    }
                }
            }


            MakeSettlementRebelToPlayer(rebelSet, newRebelOwner);
            MakeArmiesNearSettlementJoinRebellion(newRebelOwner, rebelSet, originalPlayer);
            AddRebelUnitsToGarrison(rebelSet);

            if (!originalPlayer.Relations.AtWar(newRebelOwner))
            {
                // Unlike the noble path, this declaration gives Attack as the war reason.
                newRebelOwner.Relations.DeclareWar(originalPlayer, rebelSet.Square, WarRecord.Reason.Attack);
            }


            MyDebug.Info("Events", "Settlement " + rebelSet.Name + " defects from " + originalPlayer.Faction.FullName + " to " + newRebelOwner.Faction.FullName);

            if (originalPlayer == GameController.CurrentPlayer)
            {
                SettlementPeasantRebellionMessage msg = new SettlementPeasantRebellionMessage(rebelSet, isNewRebellion);
                originalPlayer.AddMessage(msg);
            }
        }

        /// <summary>
        /// Handles AI and Human-Player changes
        /// </summary>
        public static void MakeSettlementRebelToPlayer(Settlement rebelSet, Player rebelPlayer)
        {
            // The owner is read before ChangeOwner so that leaders, the capital check and the
            // activity check below still refer to the player who lost the settlement.
            Player originalOwner = rebelSet.Owner;

            //Remove garrison units
            List<GameUnit> garrisonUnits = new List<GameUnit>(rebelSet.GarrisonStack.Units);
            foreach (GameUnit gu in garrisonUnits)
            {
                rebelSet.GarrisonStack.RemoveUnit(gu, false, false);
            }

            rebelSet.ChangeOwner(rebelPlayer);
            rebelSet.Unrest.SetRecentlyCapturedBonus(SettlementRules.UnrestCaptureBonus);

            foreach (GameUnit gu in garrisonUnits)
            {
                gu.ControllingPlayer = gu.OwningPlayer = rebelPlayer;
                rebelSet.GarrisonStack.AddUnit(gu);
            }
            // Units are re-arranged after all of them have been added back, rather than once per
            // unit.
            rebelSet.GarrisonStack.ArrangeUnits();
            //Move leaders who want to rebel
            MakeLeadersRebel(originalOwner, rebelPlayer, rebelSet.Square);
            
            // If the lost settlement was the original owner's capital, a new capital is chosen.
            // This happens after ChangeOwner, so the lost settlement no longer belongs to that
            // player when the new capital is picked.
            if ( originalOwner.Capital == rebelSet )
            {
                originalOwner.FindNewCapital();
            }
            rebelSet.Unrest.RebelledToNobles();

            // Every hex of the settlement's territory and every hex bordering it is marked as
            // explored for the rebel player, so the new owner can see the area it has just gained.
            foreach ( SPos h in rebelSet.Territory.hexes )
            {
                rebelPlayer.Knowledge.SetExploredRegion(h, 0);
            }

            foreach (SPos h in rebelSet.Territory.adjacentHexes)
            {
                rebelPlayer.Knowledge.SetExploredRegion(h, 0);
            }

            // The original owner's activity is checked after losing the settlement. The rebel
            // player is then marked active, which matters for a rebel player that has just been
            // created or had been inactive.
            originalOwner.CheckStillActive();
            rebelPlayer.SetActive();
        }


        /// <summary>
        /// The only check made is the one on the garrison stack, so a settlement can rebel exactly
        /// when its garrison can.
        /// </summary>
        public static bool SettlementCanRebel ( Settlement set )
        {
            if (!StackCanRebel(set.GarrisonStack))
                return false;

            return true;
        }

        /// <summary>
        /// Returns false if any leader on the stack's hex is a faction leader or heir, whichever
        /// player that leader belongs to. A stack with no leader on its hex can always rebel.
        /// </summary>
        public static bool StackCanRebel(UnitStack st)
        {
            foreach (Leader leader in Leader.Leaders)
            {
                if ( leader.Square == st.LastMapPos )
                {
                    if (leader.IsFactionHeir || leader.IsFactionLeader)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Faction leaders and heirs are still moved to the new player, but each such move is
        /// logged as an error first. StackCanRebel is the guard that keeps callers away from this
        /// case.
        /// </summary>
        public static void MakeLeadersRebel(Player originalPlayer, Player newPlayer, SPos hex)
        {
            foreach (Leader leader in Leader.Leaders)
            {
                if (leader.Square == hex && leader.Player==originalPlayer)
                {
                    if (leader.IsFactionHeir || leader.IsFactionLeader)
                    {
                        MyDebug.Error("Units", "Faction leader or heir changing sides "+leader);
                    }

                    leader.ChangePlayer(newPlayer);
                    MyDebug.Info("Events ", leader.Name + " defects from " + originalPlayer.Faction.FullName + " to " + newPlayer.Faction.FullName);
                }
            }
        }

        /// <summary>
        /// Spawns one bandit stack on a free hex next to the settlement's territory. It returns
        /// early without spawning anything when there is no bandit player, no allowed unit type, no
        /// suitable hex, or another stack too close.
        /// </summary>
        public static void CreateBandits(Settlement set)
        {
            Player banditPlayer = Player.Players.Find(x => x.Faction.IsBandit);
            if (banditPlayer == null) return;

            List<UnitType> allowedUnitTypes = GetPossibleBanditUnitTypes(set);
            if (allowedUnitTypes.Count == 0) return;
            // Movement capabilities of all allowed types are used as a first filter on candidate
            // hexes. The types actually picked are checked again later.
            HexMoveCaps allowedCaps = new HexMoveCaps(allowedUnitTypes, banditPlayer.Capabilities);

            List<SPos> bpos = new List<SPos>();
            foreach (SPos adj in set.Territory.adjacentHexes)
            {
                // A candidate hex must be one the bandits can end a move in, with no stack and no
                // settlement on it.
                if (allowedCaps.CanEndIn(adj) && !UnitStack.Map[adj] && !Settlement.Map[adj])
                    bpos.Add(adj);
            }

            if (bpos.Count == 0)
                return;

            int posToUse = set.Owner.PlayerRandom.Next(bpos.Count);
            SPos npos = bpos[posToUse];

            //Don't let them drop in too much
            if (UnitStack.Map.ExistsInRange(npos, 6, x => x.Player == banditPlayer))
                return;

            //Don't let them drop too close to siblings
            if (UnitStack.Map.ExistsInRange(npos, 2, x => x.Player != banditPlayer))
                return;

            //Pick units and make stack
            int numUnits = set.Owner.PlayerRandom.Next(1, SettlementRules.MaxBanditUnitsToGenerate+1);
            List<UnitType> typesToUse = PickBanditTypes ( allowedUnitTypes, set.Owner.PlayerRandom, numUnits );
            HexMoveCaps stackCaps = new HexMoveCaps(typesToUse, banditPlayer.Capabilities);
            // The picked types can have narrower movement than the full allowed set, so the chosen
            // hex is checked again against the capabilities of the real stack.
            if (!stackCaps.CanEndIn(npos))
                return;
            List<GameUnit> newUnits = new List<GameUnit>();
            foreach (UnitType ut in typesToUse)
            {
                // A home settlement ID of -1 is passed, which differs from the garrison units made
                // in AddRebelUnitsToGarrison that get the settlement's UniqueID.
                GameUnit gu = new GameUnit(banditPlayer, ut, npos, -1);
                newUnits.Add(gu);
            }
            UnitStack newStack = StackHelper.CreateStack(newUnits, banditPlayer, npos, null);
            banditPlayer.SetActive();

            MyDebug.Info("Events", "New bandits " + newStack.NumUnits + " units at " + npos + " near " + set.Name);
            if (set.Owner == GameController.CurrentPlayer)
            {
                NewBanditsnMessage bm = new NewBanditsnMessage(set, npos);
                set.Owner.AddMessage(bm);
            }
        }


        /// <summary>
        /// Picks types uniformly with replacement, so one type can appear several times. For
        /// example, numUnits 3 over the types A and B can give A, A, B. The list must not be empty,
        /// and both callers return early when it is.
        /// </summary>
        private static List<UnitType> PickBanditTypes ( List<UnitType> unitTypes, System.Random random, int numUnits )
        {
            List<UnitType> createdUnits = new List<UnitType>();

            for (int i = 0; i < numUnits; i++)
            {
                UnitType u = unitTypes[random.Next(unitTypes.Count)];                
                createdUnits.Add(u);
            }            
            return createdUnits;
        }        

        /// <summary>
        /// Builds an array of per-pool counts: 1 for every recruitment pool whose units join
        /// peasant rebels and 0 for the others. SettlementHelper uses these counts to list the unit
        /// types the settlement can provide.
        /// </summary>
        public static List<UnitType> GetPossibleBanditUnitTypes ( Settlement set )
        {
            int[] numUnits = new int[SettlementRules.RecruitmentPools.Count];
            for (int i = 0; i < numUnits.Length; i++)
            {
                numUnits[i] = ( SettlementRules.RecruitmentPools[i].WillJoingPeasentRebels ) ? 1 : 0;
            }

            List<UnitType> allowedUnitTypes = SettlementHelper.GetUnitTypesAvailable(set, numUnits);            
            return allowedUnitTypes;
        }

        /// <summary>
        /// Makes army stacks near the settlement join the rebellion if they pass the tests
        /// </summary>
        public static void MakeArmiesNearSettlementJoinRebellion(Player rebelPlayer, Settlement rebelSet, Player originalOwner)
        {
            // Matching stacks are first collected into a list and only change sides after the
            // enumeration of the original owner's stacks has finished.
            List<UnitStack> canRebel = new List<UnitStack>();

            //Pick armies that may rebel
            foreach (UnitStack st in UnitStack.OfPlayer(originalOwner))
            {
                // Garrison stacks are skipped; a garrison only changes sides together with its
                // settlement.
                if (st.InGarrison) continue;
                if (st.LastMapPos.Distance(rebelSet.Square) <= SettlementRules.JoinRebelRange &&
                    StackCanRebel(st))
                {
                    // For a peasant rebellion, a stack with too few peasant-joining units stays
                    // loyal. Noble rebellions apply no proportion test here.
                    if (rebelPlayer.Faction.IsPeasantRebel && ChanceOfJoiningPeasantRebels(st) == 0)
                         continue;

                    // A stack only joins if its hex is controlled by no settlement or by the
                    // rebelling settlement itself. A stack on ground held by another settlement
                    // stays loyal.
                    Settlement cont = ControlMap.ControllingSettlement(st.LastMapPos);
                    if (cont == null || cont == rebelSet)
                        canRebel.Add(st);
                }
            }

            foreach (UnitStack st in canRebel)
                StackHelper.MakeStackChangeSides(st, rebelPlayer);

            //Peasant rebellions spawn in bandits
            if (rebelPlayer.Faction.IsPeasantRebel && !originalOwner.Faction.IsBandit)
            {
                Player banditPlayer = Player.Players.Find ( x => x.Faction.IsBandit );
                if ( banditPlayer != null )
                {
                    MakeArmiesNearSettlementJoinRebellion(rebelPlayer, rebelSet, banditPlayer);
                }
            }
        }

        /// <summary>
        /// Returns the smallest map distance from any of the player's stacks to the given position,
        /// or int.MaxValue when the player has no stacks.
        /// </summary>
        private static int GetClosestArmyDistance(Player p, SPos pos)
        {
            int closest = int.MaxValue;
            foreach (UnitStack st in UnitStack.OfPlayer(p))
            {
                int dist = pos.Distance(st.LastMapPos);
                if (dist < closest)
                {
                    closest = dist;
                }
            }
            return closest;
        }
        private static void AddRebelUnitsToGarrison(Settlement set)
        {
            // Fills the rebel garrison with new units drawn from the pools that side with the
            // settlement's new owner.
            if (set.GarrisonStack.IsFull)
                return;
            
            int unitsToCreate = 0;
            // Noble or peasant is decided from the current owner, so this must run after the
            // settlement has changed hands.
            bool weAreNobles = set.Owner.Faction.IsNobleRebel;

            int[] numUnits = set.PopManager.GetUnitsInRecruitmentPools();

            //Supporters of the original owner
            for (int i = 0; i < SettlementRules.RecruitmentPools.Count; i++)
            {
                bool willJoinUs = false;
                if ( SettlementRules.RecruitmentPools[i].WillJoingNobleRebels && weAreNobles)
                    willJoinUs = true;
                if (SettlementRules.RecruitmentPools[i].WillJoingPeasentRebels && !weAreNobles)
                    willJoinUs = true;

                if (willJoinUs)
                {
                    // A willing pool that currently has no units still adds one unit, and an
                    // unwilling pool is set to 0. For example, counts of 0, 2 and 5 where only the
                    // first two pools join become 1, 2 and 0, giving 3 units to create.
                    if (numUnits[i] == 0)
                        numUnits[i] = 1;

                    unitsToCreate += numUnits[i];
                }
                else
                {
                    numUnits[i] = 0;
                }
            }

            List<UnitType> allowedUnitTypes = SettlementHelper.GetUnitTypesAvailable(set, numUnits);
            if (allowedUnitTypes.Count == 0) return;

            // The count is capped to the free space in the garrison. Continuing the example, a
            // garrison with 8 of a maximum of 10 units gets 2 of the 3 units.
            if (set.GarrisonStack.NumUnits + unitsToCreate > set.GarrisonStack.GetMaxUnitsAllowed())
            {
                unitsToCreate = set.GarrisonStack.GetMaxUnitsAllowed() - set.GarrisonStack.NumUnits;
            }

            for (int i = 0; i < unitsToCreate; i++)
            {
                // Each new unit's type is drawn uniformly from the allowed types, not in
                // proportion to the pool counts. The counts only decide which types are available
                // and how many units are made.
                UnitType u = allowedUnitTypes[set.Owner.PlayerRandom.Next(allowedUnitTypes.Count)];
                GameUnit gu = new GameUnit(set.Owner, u, set.Square, set.UniqueID);
                set.GarrisonStack.AddUnit(gu);
            }

            set.GarrisonStack.ArrangeUnits();
        }

        /// <summary>
        /// Runs the defection check once for each active rebel player, choosing the peasant check
        /// or the noble check by faction. Players of any other faction are skipped.
        /// </summary>
        public static void CheckDefectionsToRebels()
        {
            foreach (Player rebelPlayer in Player.Players)
            {
                if (rebelPlayer.Active)
                {
                    if (rebelPlayer.Faction.IsPeasantRebel)
                    {
                        CheckForDefectionsToPeasantRebels(rebelPlayer);
                    }
                    else if (rebelPlayer.Faction.IsNobleRebel)
                    {
                        CheckForDefectionsToNobleRebels(rebelPlayer);
                    }
                }
            }
        }

        public static void AddEarlyTurnBandits()
        {
            // Random bandits only appear up to the turn limit set in the game data.
            if (GameController.CurrentTurn > GameData.Current.MaxTurnForRandomBandits)
                return;

            float randomBasChance = Difficulty.RandomBanditChance[(int)GameData.Current.DifficultyLevel];

            foreach (Player player in Player.Players)
            {
                // Only human players can get early bandits, and each gets at most one stack per
                // call.
                if(!player.IsHuman) continue;

                if (GameController.GameRandom.NextFloat() < randomBasChance)
                    AddEarlyBanditsForPlayer(player, 1);
            }
        }
        
        private static void AddEarlyBanditsForPlayer(Player p, int numToAdd)
        {
            // Early bandits are only placed when fog of war is on.
            if (!PlayerSettings.FogOfWar) return;

            //Must have a capital
            if (p.Capital == null) return;
            
            Player banditPlayer = Player.Players.Find( x => x.Faction.IsBandit );
            if (banditPlayer == null) return;

            List<UnitType> allowedUnitTypes = GetPossibleBanditUnitTypes(p.Capital);
            if (allowedUnitTypes.Count == 0) return;


            // Candidate hexes come from the player's knowledge of the region around the capital.
            List<SPos> bpos = p.Knowledge.GetInnerBorderRegion(p.Capital.Square);

            if (bpos.Count == 0)
                return;

            //Regenerate from same list if needed
            for (int i = 0; i < numToAdd; i++)
            {
                SPos pos = new SPos(-1, -1);

                // Each stack gets up to five random positions. When all five are rejected, that
                // stack is skipped and the loop goes on to the next one.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    int posToUse = GameController.GameRandom.Range(bpos.Count - 1);
                    pos = bpos[posToUse];
                    if (!SMap.Current.OnMap(pos))
                    {
                        MyDebug.Error("Events", "Trying to place early turn bandits off map");
                        continue;
                    }

                    //Don't let them drop in too much
                    if (UnitStack.Map.ExistsInRange(pos, 6, x => x.Player == banditPlayer))
                        continue;

                    //Don't let them drop too close to siblings
                    if (UnitStack.Map.ExistsInRange(pos, 2, x => x.Player != banditPlayer))
                        continue;

                    // A hex that any settlement controls is rejected, so bandits only appear on
                    // ground that no settlement controls.
                    if (ControlMap.OwnerIndex(pos) != -1) continue;

                    //Don't let them drop too close to non-player settlements
                    if (Settlement.Map.InRange(pos, 8))
                    {
                        List<Settlement> setsInRange = Settlement.Map.GetAllInRange(pos, 8);
                        if (setsInRange.Exists(x => !x.Owner.IsHuman)) continue;
                    }

                    //Pick units and make stack
                    int numUnits = p.PlayerRandom.Next(1, Difficulty.RandomBanditNumbers[(int)GameData.Current.DifficultyLevel] + 1);
                    List<UnitType> typesToUse = PickBanditTypes (allowedUnitTypes, p.PlayerRandom, numUnits);
                    HexMoveCaps stackCaps = new HexMoveCaps(typesToUse, banditPlayer.Capabilities);
                    if (!stackCaps.CanEndIn(pos))
                        continue;

                    List<GameUnit> newUnits = new List<GameUnit>();
                    foreach (UnitType ut in typesToUse)
                    {
                        GameUnit gu = new GameUnit(banditPlayer, ut, pos, -1);
                        newUnits.Add(gu);
                    }
                    UnitStack newStack = StackHelper.CreateStack(newUnits, banditPlayer, pos, null);
                    banditPlayer.SetActive();
                    MyDebug.Info("Events", "New random bandits " + newStack.NumUnits + " units at " + pos);

                    // The used hex is removed from the list so that a later stack in the same call
                    // cannot reuse it. The outer loop stops once the list is empty.
                    bpos.Remove(pos);
                    break;
                }

                if (bpos.Count == 0)
                    break;
            }
        }

        /// <summary>
        /// Checks each stack of the faction that the noble rebels oppose, when that stack is within
        /// JoinRebelRange of any rebel stack, and lets it defect at random.
        /// </summary>
        private static void CheckForDefectionsToNobleRebels(Player rebelPlayer)
        {
            Faction rebelledFaction = rebelPlayer.Faction.RebellionAgainst;

            List<UnitStack> stacksToCheck = new List<UnitStack>();
            foreach (UnitStack stack in UnitStack.OfPlayer(rebelPlayer))
            {
                List<UnitStack> stacksInRange = UnitStack.Map.GetAllInRange(stack.LastMapPos, SettlementRules.JoinRebelRange);
                foreach (UnitStack instack in stacksInRange)
                {
                    if (instack.Player.Faction != rebelledFaction)
                        continue;

                    // A stack near several rebel stacks is only added once, so it gets one roll
                    // per call.
                    if (!stacksToCheck.Contains(instack))
                        stacksToCheck.Add(instack);
                }
            }

            foreach (UnitStack st in stacksToCheck)
            {
                Settlement set = ControlMap.ControllingSettlement(st.LastMapPos);

                //If no unrest in controlling settlement, no defection
                if (set != null && set.Owner == st.Player && set.Unrest.NobleUnrest < SettlementRules.MinNobleUnrestToJoinRevolt)
                    continue;

                if (!StackCanRebel(st))
                    continue;

                float chance = ChanceOfJoiningNobleRebels(st);
                if (chance == 0) continue;
                // A defecting garrison takes its whole settlement with it through
                // MakeSettlementRebelToPlayer. A field stack changes sides on its own.
                if (st.Player.PlayerRandom.NextDouble() < chance)
                {
                    Player originalPlayer = st.Player;
                    if (st.InGarrison)
                    {
                        //Take over settlement
                        MakeSettlementRebelToPlayer(st.Settlement, rebelPlayer);
                        MyDebug.Info("Events", "Settlement " + st.Settlement.Name + " defects from " + originalPlayer.Faction.FullName + " to " + rebelPlayer.Faction.FullName);
                        if (originalPlayer == GameController.CurrentPlayer)
                        {
                            SettlementNobleRebellionMessage msg = new SettlementNobleRebellionMessage(st.Settlement, false);
                            originalPlayer.AddMessage(msg);
                        }
                    }
                    else
                    {
                        StackHelper.MakeStackChangeSides(st, rebelPlayer);
                        MyDebug.Info("Events", "Stack "+st.NumUnits+" Units at "+st.LastMapPos+" defects from " + originalPlayer.Faction.FullName + " to " + rebelPlayer.Faction.FullName);
                        if (originalPlayer == GameController.CurrentPlayer)
                        {
                            ArmyNobleRebellionMessage msg = new ArmyNobleRebellionMessage(st);
                            originalPlayer.AddMessage(msg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like the noble version, except that any stack not owned by peasant rebels or
        /// bandits is a candidate, and the check uses peasant unrest and peasant pools.
        /// </summary>
        private static void CheckForDefectionsToPeasantRebels (Player rebelPlayer)
        {
            List<UnitStack> stacksToCheck = new List<UnitStack>();
            foreach (UnitStack stack in UnitStack.OfPlayer(rebelPlayer))
            {
                List<UnitStack> stacksInRange = UnitStack.Map.GetAllInRange(stack.LastMapPos, SettlementRules.JoinRebelRange);
                foreach (UnitStack instack in stacksInRange)
                {
                    if (instack.Player.Faction.IsPeasantRebel || instack.Player.Faction.IsBandit)
                        continue;

                    if (!stacksToCheck.Contains(instack))
                        stacksToCheck.Add(instack);
                }
            }

            foreach (UnitStack st in stacksToCheck)
            {
                Settlement set = ControlMap.ControllingSettlement(st.LastMapPos);

                //If no unrest in controlling settlement, no defection
                if (set != null && set.Owner == st.Player && set.Unrest.PeasantUnrest < SettlementRules.MinPeasantUnrestToJoinRevolt)
                    continue;

                if (!StackCanRebel(st))
                    continue;

                float chance = ChanceOfJoiningPeasantRebels(st);
                if (chance == 0) continue;

                if (st.Player.PlayerRandom.NextDouble() < chance)
                {
                    Player originalPlayer = st.Player;
                    if (st.InGarrison)
                    {
                        //Take over settlement
                        MakeSettlementRebelToPlayer(st.Settlement, rebelPlayer);
                        MyDebug.Info("Events", "Settlement " + st.Settlement.Name + " defects from " + originalPlayer.Faction.FullName + " to " + rebelPlayer.Faction.FullName);
                        if (originalPlayer == GameController.CurrentPlayer)
                        {
                            SettlementPeasantRebellionMessage msg = new SettlementPeasantRebellionMessage(st.Settlement, false);
                            originalPlayer.AddMessage(msg);
                        }
                    }
                    else
                    {
                        StackHelper.MakeStackChangeSides(st, rebelPlayer);
                        MyDebug.Info("Events", "Stack " + st.NumUnits + " Units at " + st.LastMapPos + " defects from " + originalPlayer.Faction.FullName + " to " + rebelPlayer.Faction.FullName);
                        if (originalPlayer == GameController.CurrentPlayer)
                        {
                            ArmyPeasantRebellionMessage msg = new ArmyPeasantRebellionMessage(st);
                            originalPlayer.AddMessage(msg);
                        }
                    }
                }
            }
        }

        internal static float ChanceOfJoiningPeasantRebels(UnitStack st)
        {
            int numRebelUnits = 0;
            foreach (GameUnit gu in st.Units)
            {
                if (gu.UnitType.RecruitmentPool.WillJoingPeasentRebels)
                    numRebelUnits++;
            }

            // The chance grows with the share of units from pools that join peasant rebels and is
            // zero below the minimum share. For example, 3 of 4 units gives 0.75; with a base
            // chance of 0.2 the result is 0.15 before the difficulty modifier.
            float percRebel = (float)numRebelUnits / (float)st.NumUnits;
            if (percRebel < SettlementRules.MinPeasantProportionToRebel)
                return 0;

            float chance = SettlementRules.JoinPeasantRebellionChance * percRebel;
            chance *= Difficulty.GetRebellionChanceModifier(st.Player.IsHuman);
            
            return chance;
        }

        internal static float ChanceOfJoiningNobleRebels(UnitStack st)
        {
            int numRebelUnits = 0;
            foreach (GameUnit gu in st.Units)
            {
                if (gu.UnitType.RecruitmentPool.WillJoingNobleRebels)
                    numRebelUnits++;
            }

            // Same calculation as the peasant chance, using the noble-joining pools and the noble
            // minimum and base chance. The difficulty modifier depends on whether the stack's
            // owner is human.
            float percRebel = (float)numRebelUnits / (float)st.NumUnits;

            if (percRebel < SettlementRules.MinNobleProportionToRebel)
                return 0;

            float chance = SettlementRules.JoinNobleRebellionChance * percRebel;
            chance *= Difficulty.GetRebellionChanceModifier(st.Player.IsHuman);

            return chance;
        }

        
    }
}
