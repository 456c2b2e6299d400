using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using Random = System.Random;
#pragma warning disable 169

namespace Irrelevant.Assets.Scripts.CoreGame
{
    /// <summary>
    /// Helper methods used in the game.
    /// </summary>
    static class GameHelper
    {
        /// <summary>
        /// Update knowledge of map.
        /// </summary>
        internal static void UpdateMapKnowledge()
        {
            foreach (UnitStack stack in UnitStack.Stacks)
            {
                // A stack with no units is a settlement garrison, and it should not reveal the
                // map.
                if (stack.NumUnits == 0)
                    continue; // don't add knowledge for garrisons

                int radius = stack.GetVisionRadius();
                if (stack.Player.IsAI)
                    radius += GeneralRules.AIScoutingRangeBonus;

                PlayerKnowledge knowledge = stack.Player.Knowledge;
                List<SPos> cellsToExplore = knowledge.GetPatchesWithUnexploredSquares(stack.LastMapPos,
                                                                                     radius);
                // Null means no patch in range still has unexplored squares, so there is nothing
                // to mark or redraw.
                if (cellsToExplore == null)
                    continue;
                
                // The region is marked explored before the terrain refresh, so the redraw already
                // shows the new knowledge.
                knowledge.SetExploredRegion(stack.LastMapPos, radius);
                foreach (SPos pos in cellsToExplore)
                {
                    // Each returned position is the corner of a 4x4 patch, so the whole patch is
                    // redrawn.
                    Rectangle updateRect = new Rectangle(pos.X, pos.Y, 4, 4);
                    GameWorldController.TerrainChanged(updateRect);
                }
            }
        }

        /// <summary>
        /// Called at the start of a turn. If no leader, checks to find an heir, or generates a character or general.
        /// </summary>
        internal static void CheckAndAddNewLeaders()
        {
            foreach (Player p in Player.Players)
            {
                if (p.Faction.IsBandit || p.Faction.IsPeasantRebel || !p.Active) 
                    continue;
                if (p.Eliminated) 
                    continue;

                bool hasLeader;
                bool hasHeir;
                int numGenerals = CheckPlayerLeaders(p, out hasLeader, out hasHeir);
                int maxGenerals = GetNumAllowedGeneralsForPlayer(p);

                // SuccessionCrisis is negative after a succession and climbs by one each turn
                // toward zero while a leader is in place.
                if (hasLeader && p.SuccessionCrisis < 0)
                    ++p.SuccessionCrisis; // ease the crisis penalty while there's a leader

                // Succession order is heir first, then the best general, and only then a newly
                // generated character; each sets its own authority penalty.
                if (!hasLeader)
                {
                    if (hasHeir)
                    {
                        // raise heir to be faction leader
                        Leader newLeader = AppointHeirAsFactionLeader(p);

                        // and reset the succession count down
                        p.SuccessionCrisis = GeneralRules.HeirSuccessionAuthorityPenalty;

                        if (p.IsHuman)
                            p.AddMessage(new LeaderMessageGoodNews(newLeader, "LDR Heir Succeeds",
                                                                   "LDR Heir Succeeds Desc"));
                    }
                    else if (numGenerals > 0)
                    {
                        // raise next general with best score to be faction leader
                        Leader newLeader = AppointGeneralAsFactionLeader(p);

                        // and reset the succession count down
                        p.SuccessionCrisis = GeneralRules.GeneralSuccessionAuthorityPenalty;

                        if (p.IsHuman)
                            p.AddMessage(new LeaderMessageGoodNews(newLeader, "LDR General Succeeds",
                                                                   "LDR General Succeeds Desc"));
                    }
                    else
                    {
                        Leader newLeader = CreateNewLeaderAsFactionLeader(p);
                        p.SuccessionCrisis = GeneralRules.NewCharacterSuccessionAuthorityPenalty;

                        if (p.IsHuman)
                            p.AddMessage(new LeaderMessageGoodNews(newLeader, "LDR New Faction Leader",
                                                                   "LDR New Faction Leader Desc"));
                    }
                }
                else
                {
                    // there's a leader, check if a new heir should be generated
                    if (!hasHeir)
                    {
                        float r = GameController.GameRandom.NextFloat();
                        if (r < GeneralRules.HeirGenerationChance)
                        {
                            Leader newLeader = AddNewRandomLeader(p, false, true, Leader.NewLeaderAbilities.NewCharacter);
                            if (p.IsHuman)
                                p.AddMessage(new LeaderMessageGoodNews(newLeader, "LDR New Heir", "LDR New Heir Desc"));
                        }
                    }
                }

                // This runs every turn, even when a succession happened this turn, so titled
                // leaders granted by edicts get refilled.
                bool addedLeaderFromEdict = EnsureLeadersFromEdicts(p);

                // do we need a general?
                if ((numGenerals < maxGenerals) && !addedLeaderFromEdict)
                {
                    float r = GameController.GameRandom.NextFloat();
                    if (r < GeneralRules.LeaderGenerationChance)
                    {
                        Leader newLeader = AddNewRandomLeader(p, false, false, Leader.NewLeaderAbilities.NewCharacter);
                        // Null means no free location or no bodyguard type was found; the roll is
                        // simply lost for this turn.
                        if (newLeader == null)
                            MyDebug.Warning("Failed to create new general for " + p);
                        if (p.IsHuman && newLeader != null)
                            p.AddMessage(new LeaderMessageGoodNews(newLeader, "LDR New General", "LDR New General Desc"));
                    }
                }
            }
        }

        private static Leader AddNewRandomLeader(Player player, bool asFactionLeader,
                                                 bool asHeir, 
                                                 Leader.NewLeaderAbilities abilities)
        {
            // create the new unit and put him at home square
            SPos leaderPos = GetLocationForNewLeader(player);
            // An X of -1 is the sentinel GetLocationForNewLeader returns when no square was found.
            if (leaderPos.X == -1)
                return null;

            return AddNewRandomLeaderAt(player, asFactionLeader, asHeir, abilities, leaderPos);
        }

        public static Leader AddNewRandomLeaderAt(Player player, bool asFactionLeader, bool asHeir, 
                                                  Leader.NewLeaderAbilities abilities, SPos leaderPos)
        {
            string firstName, lastName;

            GetUnusedRandomName(player, out firstName, out lastName);

            UnitType bodyguardType = GetBodyGuardUnitType(player);
            if (bodyguardType == null)
            {
                MyDebug.Error("Units", "No bodgyguard type found for player " + player);
                return null;
            }

            // The bodyguard is created before the stack lookup because both branches need the unit
            // to place it.
            GameUnit bodyguard = new GameUnit(player, bodyguardType, leaderPos, -1);

            // put them in a stack and update visuals
            UnitStack stack = UnitStack.GetStackAt(leaderPos);
            // The leader joins any existing stack at the square, such as a capital garrison,
            // rather than creating a second stack there.
            if (stack != null)
            {
                stack.AddUnit(bodyguard);
                stack.ArrangeUnits();
            }
            else
                stack = StackHelper.CreateStack(bodyguard, player, leaderPos, null);

            int portraitIndex = Leader.GetNextFreePortraitIndex();

            Leader leader = Leader.CreateLeader(bodyguard, firstName, lastName, portraitIndex, 
                                                asFactionLeader, asHeir, abilities);

            // The flag is set after the leader exists and before the avatar refresh, so the stack
            // shows the leader portrait.
            bodyguard.HasLeader = true;
            stack.UpdateAvatar();

            return leader;
        }

        /// <summary>
        /// Find an unused random name combo.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="firstName"></param>
        /// <param name="lastName"></param>
        public static void GetUnusedRandomName(Player player, out string firstName, out string lastName)
        {
            firstName = lastName = null;

            const int MaxCombiTries = 10;
            int tries = MaxCombiTries;
            // After ten tries the last name pair is kept even if it duplicates an existing leader.
            while (tries-- > 0)
            {
                firstName = PersonalNameSet.GetRandomFamilyName(player.Faction.PersonalNames);
                lastName = PersonalNameSet.GetRandomGivenName(player.Faction.PersonalNames);

                // some personal names don't use the family name
                if (firstName == null)
                {
                    // When there is no family name, the given name moves into firstName and
                    // lastName is left null.
                    firstName = lastName;
                    lastName = null;
                }

                if (!Leader.PlayerHasLeaderWithName(player, firstName, lastName))
                    break;
            }
        }

        /// <summary>
        /// Called when an edict is removed. Also removes any leader.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="ed"></param>
        public static void RemoveLeaderFromEdict(Player player, Edict ed)
        {
            Leader oldLeader = null;
            foreach (Leader leader in Leader.OfPlayer(player))
            {
                // Only the first leader holding the edict's title is killed.
                if (leader.Title == ed.LeaderTitle)
                {
                    oldLeader = leader;
                    break;
                }
            }

            if (oldLeader != null)
                oldLeader.Kill(true, Leader.DeathType.Other);
        }

        /// <summary>
        /// Returns the most advanced bodyguard unit type that the player can build. Returns null
        /// if not found.
        /// </summary>
        /// <param name="player"></param>
        public static UnitType GetBodyGuardUnitType(Player player)
        {
            UnitType maxStrBodyguardType = null;

            foreach (UnitType ut in UnitType.Types.Values)
            {
                if (ut.CardClass != UnitType.UnitCardClass.Leader)
                    continue;

                // check era, tech and other static things
                if (!EraAndUnitSetSuitable(ut, player))
                    continue;
                if (!ut.StaticRequirements.Met(player))
                    continue;

                // if there's a dynamic requirement (and one that is not "never") then 
                // it's not a bodyguard 
                if (!ut.Requirements.MetExcluding(player, typeof(RequirementNever)))
                    continue;

                // This overwrites on every match, so the result is the last qualifying type in the
                // iteration order of UnitType.Types.
                maxStrBodyguardType = ut;
            }

            return maxStrBodyguardType;
        }

        /// <summary>
        /// Find somehwere to put the new leader
        /// </summary>
        /// <param name="player"></param>
        /// <returns></returns>
        static SPos GetLocationForNewLeader(Player player)
        {
            // put general at capital if there's space
            if (player.Capital != null && !player.Capital.GarrisonStack.IsFull)
                return player.Capital.Square;

            // otherwise find a fortress, city, large garrison, ...
            for (int settType = 3; settType >= 0; settType--)
            {
                foreach (Settlement sett in Settlement.OfPlayer(player))
                {
                    if (sett.GarrisonStack.IsFull)
                        continue;
                    if (sett.SettlementDescription.Level != settType)
                        continue;

                    return sett.Square;
                }                
            }

            // no good settlements? put anywhere that there's a big enough stack
            for (int stackSize = 7; stackSize > 0; stackSize--)
            {
                foreach (UnitStack stack in UnitStack.OfPlayer(player))
                {
                    if (stack.IsFull)
                        continue;
                    if (stack.NumUnits != stackSize)
                        continue;

                    return stack.LastMapPos;
                }
            }

            // get center of player's faction
            SPos factionCenter = new SPos(SMap.CurWidth / 2, SMap.CurHeight / 2);
            if (player.Capital != null)
                factionCenter = player.Capital.Square;
            else
            {
                foreach (UnitStack stack in UnitStack.OfPlayer(player))
                {
                    factionCenter = stack.LastMapPos;
                    break;
                }
            }

            // ok just put it somewhere, there should always be a square available, but maybe the 
            // neighbours are occupied
            List<SPos> inRange = factionCenter.GetHexesWithin(20, SMap.CurWidth, SMap.CurHeight);
            foreach (SPos pos in inRange)
            {
                // unit or settlement there already
                if (UnitStack.Map[pos])
                    continue;
                if (Settlement.Map[pos])
                    continue;

                // not in player's territory or no-mans-land
                int ownerIndex = ControlMap.OwnerIndex(pos);
                // An owner index of -1 means nobody controls the square, so unowned land is
                // accepted along with the player's own.
                if (ownerIndex != -1 && ownerIndex != player.Index)
                    continue;

                // land units can't move here
                TerrainType terrType = SMap.Current.GetTerrain(pos);
                MovementRules.MovementClass moveClass = MovementRules.GetMoveClass("Land Trade");
                // The "Land Trade" move class is the yardstick: impassable terrain (cost
                // int.MaxValue) or crossing-only terrain is rejected.
                if (moveClass.TerrainCosts[terrType.MoveClassIndex] == int.MaxValue
                    || moveClass.CrossingOnly[terrType.MoveClassIndex])
                {
                    continue;
                }

                // not adjacent to an enemy player's settlement or stack
                bool ok = false;
                // Any neighbouring stack or settlement belonging to another player, bandits
                // included, sets the flag and rejects this square.
                foreach (SPos neighPos in pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
                {
                    UnitStack stack = UnitStack.GetStackAt(neighPos);
                    if (stack != null && stack.Player != player)
                    {
                        ok = true;
                        break;
                    }

                    Settlement sett = Settlement.GetSettlementAt(neighPos);
                    if (sett != null && sett.Owner != player)
                    {
                        ok = true;
                        break;
                    }
                }
                if (ok)
                    continue;

                return pos;
            }

            // ok there doesn't seem to be anywhere to put him
            return new SPos(-1, -1);
        }

        /// <summary>
        /// Raise new leader for player, usually after a faction death.
        /// </summary>
        /// <param name="player"></param>
        static Leader CreateNewLeaderAsFactionLeader(Player player)
        {
            return AddNewRandomLeader(player, true, false, Leader.NewLeaderAbilities.FullRangeRandom);
        }

        /// <summary>
        /// Turn general into faction leader, usually after a faction death.
        /// </summary>
        /// <param name="player"></param>
        static Leader AppointGeneralAsFactionLeader(Player player)
        {
            Leader chosenOne = null;
            // Starting at zero means a leader whose Energy plus Virtue is zero or less is never
            // chosen.
            int bestScore = 0;
            int nearestDist = 1000000;

            // find the "best" score, where score is just energy+virtue, and nearest to player
            // capital. Energy and virtue should both give better "management".
            foreach (Leader ldr in Leader.Leaders)
            {
                if (ldr.Player != player)
                    continue;

                int ldrScore = ldr.Energy + ldr.Virtue;

                if (player.Capital == null)
                {
                    if (ldrScore > bestScore)
                    {
                        chosenOne = ldr;
                        bestScore = ldrScore;
                    }
                }
                else
                {
                    int dist = player.Capital.Square.Distance(ldr.Square);
                    // Any leader within ten hexes of the nearest one found so far can still win,
                    // so a better score can beat a slightly nearer candidate. For example, with
                    // nearestDist 5, a leader at distance 14 with a higher score is chosen, and
                    // nearestDist becomes 14.
                    if (dist < (nearestDist + 10))  // +10 is a "threshold" so that preference is for leader to get "big promotion"
                    {
                        // Equal scores are broken by distance; a lower score never wins, however
                        // near the leader is.
                        if (ldrScore > bestScore || (ldrScore == bestScore && dist < nearestDist))
                        {
                            nearestDist = dist;
                            bestScore = ldrScore;
                            chosenOne = ldr;
                        }
                    }
                }
            }

            // might not have anyone after all
            if (chosenOne == null)
            {
                MyDebug.Error("Misc", "No leader found to succeed " + player);
            }

            // The caller only reaches here when CheckPlayerLeaders counted at least one general,
            // so a candidate is expected to exist.
            chosenOne.IsFactionHeir = false;
            chosenOne.IsFactionLeader = true;
            chosenOne.UpdateStackAvatar();
            
            return chosenOne;
        }

        /// <summary>
        /// Turn eligible heir into faction leader, usually after a faction death.
        /// </summary>
        /// <param name="player"></param>
        static Leader AppointHeirAsFactionLeader(Player player)
        {
            Leader chosenOne = Leader.Leaders.Find(x => x.Player == player && x.IsFactionHeir);
            if (chosenOne == null)
            {
                MyDebug.Error("Misc", "No heir found to succeed " + player);
            }
            // The caller only reaches here when CheckPlayerLeaders reported an heir for this
            // player.
            chosenOne.IsFactionHeir = false;
            chosenOne.IsFactionLeader = true;
            chosenOne.UpdateStackAvatar();
            return chosenOne;
        }

        /// <summary>
        /// Returns the maximum allowed number of active generals for the given player. This value depends on
        /// the player's edicts.
        /// </summary>
        /// <param name="player"></param>
        static int GetNumAllowedGeneralsForPlayer(Player player)
        {
            return player.Edicts.NumLeaders;
        }

        /// <summary>
        /// Returns number of leaders for player that are neither heir nor faction leader, 
        /// and sets if there's a leader and heir for the player.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="hasLeader"></param>
        /// <param name="hasHeir"></param>
        /// <returns></returns>
        static int CheckPlayerLeaders(Player player, out bool hasLeader, out bool hasHeir)
        {
            int numNonHeirs = 0;

            hasLeader = hasHeir = false;

            foreach (Leader leader in Leader.OfPlayer(player))
            {
                if (leader.IsFactionHeir)
                    hasHeir = true;
                else if (leader.IsFactionLeader)
                    hasLeader = true;
                else
                    ++numNonHeirs;
            }
            return numNonHeirs;
        }

        /// <summary>
        /// Called at the start of player's turn, once per turn. Check if player qualifies for
        /// leaders by edicts, and add them if needed to make full complement.
        /// </summary>
        /// <param name="player"></param>
        static bool EnsureLeadersFromEdicts(Player player)
        {
            List<Edict> edicts = player.Edicts.IssuedEdicts.FindAll(
                x => x.Effects.Exists(y => y.EffectType == EdictEffectType.AddLeader));
            // With no leader-granting edicts this returns early, and the caller may then roll for
            // a random general.
            if (edicts.Count == 0)
                return false;

            // remove edicts where we already have a leader
            foreach (Leader leader in Leader.OfPlayer(player))
            {
                // The lambda below runs inside RemoveAll during this iteration, so it captures
                // this local copy rather than the loop variable.
                Leader ldr = leader; // cant lambda using foreach vars
                if (leader.Title != null)
                    edicts.RemoveAll(x => x.LeaderTitle == ldr.Title);
            }
            if (edicts.Count == 0)
                return false;

            // hey what's this? we're missing some leaders, make new ones...
            bool addedSomething = false;
            foreach (Edict ed in edicts)
            {
                Leader.NewLeaderAbilities abilities = Leader.NewLeaderAbilities.General;

                // The Value of the AddLeader effect selects the ability profile: 1 gives General,
                // 2 gives Administrator, and any other value keeps General.
                Edict.Effect eff = ed.Effects.Find(x => x.EffectType == EdictEffectType.AddLeader);

                // value has some meaning depending on leader type
                if (eff.Value == 1)
                    abilities = Leader.NewLeaderAbilities.General;
                else if (eff.Value == 2)
                    abilities = Leader.NewLeaderAbilities.Administrator;

                Leader newLeader = AddNewRandomLeader(player, false, false, abilities);
                if (newLeader != null)
                {
                    // The title links this leader to its edict; removing the edict later finds and
                    // kills the leader by this title.
                    newLeader.Title = ed.LeaderTitle;
                    addedSomething = true;

                    if (player.IsHuman)
                        player.AddMessage(new LeaderMessageGoodNews(newLeader, "LDR New General",
                                          "LDR New General Desc"));
                }
            }
            return addedSomething;
        }

        public static bool EraAndUnitSetSuitable(UnitType ut, Player player)
        {
            // is this era suitable?
            if (player.CurrentEra > ut.MaxEra || player.CurrentEra < ut.MinEra)
                return false;

            // also check faction's unitset (but allow misc units that aren't specific to unit set)
            if (ut.UnitSetName != null)
            {
                // A null unit set name for the era means the faction has no set then, so any unit
                // set is allowed.
                string unitSetName = player.Faction.GetUnitSetNameForEra(player.CurrentEra);
                if (unitSetName != null && unitSetName != ut.UnitSetName)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// This is the same check as the overload above, but for an explicit era instead of the
        /// player's current one.
        /// </summary>
        public static bool EraAndUnitSetSuitable(UnitType ut, Player player, int era)
        {
            // is this era suitable?
            if (era > ut.MaxEra || era < ut.MinEra)
                return false;

            // also check faction's unitset (but allow misc units that aren't specific to unit set)
            if (ut.UnitSetName != null)
            {
                string unitSetName = player.Faction.GetUnitSetNameForEra(era);
                if (unitSetName != null && unitSetName != ut.UnitSetName)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns list of suitable unit types for player's current era, by static requirements,
        /// with specific tag.
        /// </summary>
        /// <param name="tag"></param>
        public static List<UnitType> GetSuitableUnitTypesWithTag(Player p, string tag)
        {
            List<UnitType> units = new List<UnitType>();
            foreach (UnitType ut in UnitType.Types.Values)
            {
                // Types without a tag list never match.
                if (ut.Tags == null || !ut.Tags.Contains(tag))
                    continue;

                if (!ut.StaticRequirements.Met(p))
                    continue;

                if (!EraAndUnitSetSuitable(ut, p))
                    continue;

                units.Add(ut);
            }

            return units;
        }


        /// <summary>
        /// Look for the statement "player is eliminated", we're interpreting this to mean
        /// the player has no settlements and no units capable of starting a new settlement.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public static bool IsEliminated(Player p)
        {
            // peasant rebels cannot be eliminated
            if (p.Faction.IsPeasantRebel || p.Faction.IsBandit)
                return false;

            // Owning any settlement, including a garrison-only one, keeps the player alive.
            foreach (Settlement sett in Settlement.Settlements)
            {
                if (sett.Owner == p)
                    return false;
            }

            foreach (UnitStack stack in UnitStack.OfPlayer(p))
            {
                if (stack.NumUnits > 0)
                {
                    // A single unit able to found a settlement keeps the faction in the game.
                    if (stack.Units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement)))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Looks for eliminated players and flags them.
        /// </summary>
        public static void TestForEliminatedFactions()
        {
            // find players without settlements
            bool[] playerHasSettlements = new bool[Player.Players.Count];
            foreach (Settlement sett in Settlement.Settlements)
                playerHasSettlements[sett.Owner.Index] = true;

            // also check for units without a home square that can found settlements
            foreach (UnitStack stack in UnitStack.Stacks)
            {
                if (!playerHasSettlements[stack.Player.Index])
                {
                    Faction faction = stack.Player.Faction;
                    // Rebel and bandit factions are treated as having settlements, so they never
                    // lose their stacks through this pass.
                    if (faction.IsNobleRebel || faction.IsPeasantRebel || faction.IsBandit)
                    {
                        playerHasSettlements[stack.Player.Index] = true;
                    }
                    else if (stack.Units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement)))
                    {
                        playerHasSettlements[stack.Player.Index] = true;
                    }
                }
            }

            // go through all players and flag those without any settlements
            for (int playerIndex = 0; playerIndex < Player.Players.Count; playerIndex++)
            {
                if (playerHasSettlements[playerIndex])
                    continue;

                Player player = Player.Players[playerIndex];
                // Human players are never eliminated by this pass, even with no settlements.
                if (player.IsHuman)
                    continue;
                if (player.Faction.IsBandit)
                    continue;
                // Already eliminated players are skipped so EliminateFaction's assertion holds.
                if (player.Eliminated)
                    continue;

                EliminateFaction(player);
            }
        }

        /// <summary>
        /// Eliminate faction p, they have no settlements or home square units.
        /// </summary>
        /// <param name="p"></param>
        private static void EliminateFaction(Player p)
        {
            MyDebug.Assert(!p.Eliminated, "Faction eliminated when already eliminated " + p.Faction.FullName);

            // field units become bandits
            Player bandit = Player.Players.Find(x => x.Faction.IsBandit);

            // note the stack.Destroy() method calls a method that purges the current list of stacks, so make a copy
            List<UnitStack> stackCopy = new List<UnitStack>(UnitStack.OfPlayer(p));

            // relocate stacks to the bandit
            foreach (UnitStack stack in stackCopy)
            {
                // leader units are removed (killed)
                MyDebug.Assert(!stack.InGarrison, "Eliminated garrison stack found for eliminated player " + p.Faction.FullName);
                Leader leader = Leader.StackLeader(stack);
                if (leader != null)
                {
                    leader.RemoveFromGame();
                    // A stack that held only the leader is empty after its removal, so there is
                    // nothing to hand to the bandit player or destroy.
                    if (stack.NumUnits == 0)
                        continue;
                }

                // otherwise transfer or destroy
                if (bandit == null)
                    stack.Destroy();
                else
                {
                    StackHelper.MakeStackChangeSides(stack, bandit);
                    // The bandit player may be inactive, and receiving stacks activates it so they
                    // are handled on later turns.
                    bandit.SetActive();
                }
            }

            // The flag is set only after the stacks are gone, so the player has no units when it
            // is marked eliminated.
            p.SetEliminated();

            // add a news entry in the oracle
            string text = "DIP3P Faction Eliminated Message";
            if (p.Faction.IsPeasantRebel || p.Faction.IsNobleRebel)
                text = "DIP3P Rebels Eliminated Message";

            DipHelper.SendFactionNews("DIP3P Faction Eliminated Title", text, p, null, "OE_Event_PlayerEliminated_01");
        }

        public static bool CheckPlayerHasMessage(Type messageType)
        {
            foreach (EventMessage msg in GameController.CurrentPlayer.Messages)
            {
                // Only an exact type match counts; subclasses of messageType are not matched.
                if (msg.GetType() == messageType)
                    return true;
            }
            return false;
        }
    }
}
