/*
 * Decides, each rare update, what every unit on one side of a battle should do. It builds a list
 * of candidate plays (breach assaults and defence, wall shooting, sallies, outflanks, evasions,
 * unit attacks and shooting), then assigns free units to them one at a time. Each step gives a
 * unit to the play that would lose the most if it had to settle for its second-best candidate.
 * Plays that cannot go ahead with the units they got are cancelled and their units offered again.
 * Assignments from the previous round are carried across through each unit's LastAssignedTo, and
 * the AnyUnitSallying and AnyAssaultingBreach flags are rebuilt during every pass.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control {
    public class BattlePlayerController {
        public BattleInstance Battle;

        public List<BattleUnit> OwnUnits = new List<BattleUnit>();
        public List<BattleUnit> EnemyUnits = new List<BattleUnit>();
        /// <summary>
        /// Units are added here when they join and removed when they rout or are destroyed, in step
        /// with OwnUnits.
        /// </summary>
        private List<BattleUnit> idleUnits = new List<BattleUnit>();
        /// <summary>
        /// Breaches that an enemy has once come within 20 units of. Entries are never removed, so a
        /// breach keeps its defend play for the rest of the battle.
        /// </summary>
        private List<BuildingCollisionObject> defendedBreaches = new List<BuildingCollisionObject>();

        public BattleInstance.Side OwnSide;
        public BattleInstance.Side EnemySide {
            // Picks whichever side IsAttacker does not pick; OwnSide is set from outside and is
            // not checked against it.
            get { return IsAttacker ? Battle.Defenders : Battle.Attackers; }
        }
        public bool IsAttacker;

        /// <summary>
        /// Both flags are reset at the start of OrderUnits and set again whenever a sally or
        /// breach-assault play receives a unit, including the automatic reassignments.
        /// </summary>
        public bool AnyUnitSallying;
        public bool AnyAssaultingBreach;

        public BattlePlayerController(BattleInstance b) {
            Battle = b;
        }

        public void AddOwnUnit(BattleUnit bu) {
            OwnUnits.Add(bu);
            idleUnits.Add(bu);
        }

        public void AddEnemyUnit(BattleUnit bu) {
            EnemyUnits.Add(bu);
        }

        public void FrequentUpdate() {
        }

        public void RareUpdate() {
            // Groups are refreshed before ordering because CreateOutflankOptions reads
            // OwnSide.Battlegroups and EnemySide.Battlegroups.
            BattleGroup.UpdateGroups(OwnSide.Battlegroups);
            OrderUnits();
        }

        /// <summary>
        /// Own units leave the unit lists on rout or destruction, but leave their battle group only
        /// once no live elements remain. Enemy units are dropped only when destroyed, so routed
        /// enemies stay in EnemyUnits until then.
        /// </summary>
        public void NotifyUnitRoutedOrDestroyed(GameUnit gu) {
            BattleUnit bu = OwnUnits.Find(x => x.Unit == gu);
            if (bu != null) {
                OwnUnits.Remove(bu);
                idleUnits.Remove(bu);

                if (gu.NumLiveElements == 0) {
                    BattleGroup bg = OwnSide.Battlegroups.Find(x => x.Units.Contains(bu));
                    if (bg != null) bg.RemoveUnit(bu);
                }
            }
            else if (gu.NumLiveElements == 0) {
                EnemyUnits.RemoveAll(x => (x.Unit == gu));
            }
        }

        public bool HasAnyUnitsLeft(bool includeHiddenGarrison) {
            if (includeHiddenGarrison) {
                return OwnUnits.Count > 0;
            }
            else {
                // Without the hidden garrison, a unit still counts unless it is both hidden and in
                // a garrisoned stack.
                return OwnUnits.Exists(x => !x.Unit.Hidden || !x.Stack.InGarrison);
            }
        }

        public bool HasCombatUnitsLeft(bool includeHiddenGarrison) {
            if (includeHiddenGarrison) {
                return OwnUnits.Exists(x => !x.Unit.UnitType.NonCombat);
            }
            else {
                return OwnUnits.Exists(x => !x.Unit.UnitType.NonCombat && (!x.Unit.Hidden || !x.Stack.InGarrison));
            }
        }

        /// <summary>
        /// A hex qualifies only if it is unclaimed, not a settlement hex, not a retreat or existing
        /// battle hex, and at most 3 hex steps from the battle's seed point.
        /// </summary>
        public bool CanAddHexToBattle(SPos hex) {
            if (HexMovement.HexAccessManager.IsClaimedByAny(hex)) return false;
            if (Settlement.Map[hex]) return false;
            if (HexMovement.HexAccessManager.IsRetreatPosition(hex)) return false;
            if (HexMovement.HexAccessManager.IsBattleHex(hex)) return false;
            if (hex.Distance(Battle.SeedPoint) > 3) return false;
            return true;
        }

        private void OrderUnits() {
            AnyUnitSallying = false;
            AnyAssaultingBreach = false;

            // Runs before PrepareUnitsForAssignment, so the ReleasedToAttack decisions use each
            // unit's plan from the previous round. CreatePossiblePlays also runs before UpdatePlan
            // and sees those same plans.
            CheckPlansAndBattleProgress();

            // create possible plays
            List<PlayOption> plays = CreatePossiblePlays();

            // determine units that are eligible for each play
            PrepareUnitsForAssignment();
            DoAutoAssignments(plays);

            // get matrix of units that could do each play
            List<BattleUnit>[] possibleAssignees = GetPossibleUnits(plays);

            PriorityPair[] priorityPairs = new PriorityPair[plays.Count];
            for (int i = 0; i < plays.Count; i++) {
                priorityPairs[i] = GetBestPriorities(plays[i], possibleAssignees[i]);
            }

            // Greedy loop by regret: each pass assigns the best unit of the play whose
            // best-minus-second-best value gap is largest. For example, a play valued 5 by unit A
            // and 4.5 by B has a gap of 0.5, while a play only A can do at 3 has a gap of 3. A
            // therefore goes to the second play.
            while (true) {
                // check out max diff
                int index = GetBiggestPairDifference(priorityPairs);
                if (index != -1) {
                    BattleUnit bu = priorityPairs[index].bestUnit;
                    PlayOption play = plays[index];
                    play.AssignUnit(bu);
                    if (play is PlayOptionSallyOut) AnyUnitSallying = true;
                    if (play is PlayOptionAttackBreach) AnyAssaultingBreach = true;

                    // The chosen unit is removed from every candidate list, and only the pairs
                    // that named it as best or second are recomputed. Every other pair's top two
                    // are unchanged.
                    UpdateAssignees(possibleAssignees, bu);
                    for (int i = 0; i < priorityPairs.Length; i++) {
                        PriorityPair p = priorityPairs[i];
                        if (p.bestUnit == bu || p.secondBestUnit == bu) {
                            priorityPairs[i] = GetBestPriorities(plays[i], possibleAssignees[i]);
                        }
                    }
                    continue;
                }

                // enough warriors to cover formers?
                int failIndex = -1;
                float maxFailAmount = Single.MinValue;
                for (int i = 0; i < plays.Count; i++) {
                    PlayOption p = plays[i];
                    if (p.AssignedUnits.Count == 0) continue;
                    if (p.MayProceed()) continue;
                    float failAmount = p.FailAmount();
                    if (failAmount > maxFailAmount) {
                        failIndex = i;
                        maxFailAmount = failAmount;
                    }
                }

                if (failIndex == -1) break;

                // cancel play option and recompute!
                PlayOption cancelledPlay = plays[failIndex];
                // Clearing the pair sets its Difference to 0, so GetBiggestPairDifference never
                // picks the cancelled play again.
                possibleAssignees[failIndex].Clear();
                priorityPairs[failIndex].Clear();

                // The assigned units are copied into a new list before Cancel, so the loop below
                // walks the units the play held even if Cancel changes AssignedUnits.
                List<BattleUnit> freedUnits = new List<BattleUnit>(cancelledPlay.AssignedUnits);
                cancelledPlay.Cancel();
                foreach (BattleUnit fu in freedUnits) {
                    // Freed units go back into the candidate lists and the greedy loop starts
                    // again. The outer loop ends only when no assigned play is failing.
                    AddFreedUnitToPlays(fu, plays, possibleAssignees, priorityPairs);
                }
            }

            foreach (PlayOption play in plays) {
                if (play.AssignedUnits.Count > 0)
                    play.OrderUnits();
            }

            // stop all unassigned units that were doing something
            StopUnassignedUnits();

            UpdateUnits();
            CreateDebugMarkers(plays);
        }

        private void UpdateUnits() {
            foreach (BattleUnit bu in OwnUnits) {
                bu.UpdateMoveAndShoot();
            }
        }

        private void CreateDebugMarkers(List<PlayOption> possiblePlays) {
        }

        private void AddFreedUnitToPlays(BattleUnit fu, List<PlayOption> possiblePlays, List<BattleUnit>[] possibleAssignees, PriorityPair[] priorityPairs) {
            for (int i = 0; i < possiblePlays.Count; i++) {
                PlayOption p = possiblePlays[i];
                // Cancelled plays are skipped so freed units are never offered back to a play that
                // has already been dropped.
                if (p.Cancelled) continue;
                if (p.CanAssignUnit(fu)) {
                    possibleAssignees[i].Add(fu);
                    priorityPairs[i] = GetBestPriorities(p, possibleAssignees[i]);
                }
            }
        }

        private void UpdateAssignees(List<BattleUnit>[] possibleAssignees, BattleUnit bu) {
            foreach (List<BattleUnit> units in possibleAssignees) {
                units.Remove(bu);
            }
        }

        private int GetBiggestPairDifference(PriorityPair[] priorityPairs) {
            int bestIndex = -1;
            float bestDifference = 0;
            for (int i = 0; i < priorityPairs.Length; i++) {
                PriorityPair bp = priorityPairs[i];
                // Strict comparison: ties keep the earliest play, and a pair with Difference 0 (no
                // positive candidate, or cleared) is never chosen. The method returns -1 when
                // every pair is like that.
                if (bp.Difference <= bestDifference) continue;
                bestDifference = bp.Difference;
                bestIndex = i;
            }
            return bestIndex;
        }

        private List<PlayOption> CreatePossiblePlays() {
            List<PlayOption> possiblePlays = new List<PlayOption>();

            // Structure and breach plays come first in the list, so on equal differences they win
            // ties against unit attacks.
            CreateShootAtDefensesOptions(possiblePlays);
            CreateAttackBreachOptions(possiblePlays);
            CreateDefendBreachOptions(possiblePlays);
            CreateSallyOutOptions(possiblePlays);
            CreateOutflankOptions(possiblePlays);
            CreateEvadeOptions(possiblePlays);

            // target valuation
            bool anyOwnSideHasMissiles = OwnUnits.Exists(x => x.Unit.UnitType.HasMissiles);

            foreach (BattleUnit targetCandidate in EnemyUnits) {
                if (targetCandidate.Unit.FledBattle || targetCandidate.Unit.Hidden) continue;

                // Attackable sides for melee are computed against the enemy's own units, and those
                // for shooting against our units. A target with no melee-attackable side gets
                // neither play.
                DirBits availableSides = BattleUtils.FindAttackableSides(targetCandidate, EnemyUnits);
                DirBits availableShootSides = BattleUtils.FindAttackableSides(targetCandidate, OwnUnits);

                if (availableSides == DirBits.None) continue;

                if (!targetCandidate.Unit.InsideSettlement) {
                    PlayOptionAttackUnit paut = new PlayOptionAttackUnit(targetCandidate);
                    paut.SetAvailableSides(availableSides);
                    possiblePlays.Add(paut);
                }

                if (anyOwnSideHasMissiles) {
                    PlayOptionShoot paut = new PlayOptionShoot(targetCandidate);
                    paut.SetAvailableSides(availableShootSides);
                    possiblePlays.Add(paut);
                }
            }

            return possiblePlays;
        }

        private void CreateDefendBreachOptions(List<PlayOption> plays) {

            if (Battle.Defences == null) return;

            // are we the owners of the settlement?
            if (IsAttacker != Battle.AttackerOwnsSettlement) return;

            foreach (BuildingCollisionObject breach in Battle.Defences.breaches) {
                bool alreadyDefended = defendedBreaches.Contains(breach);

                // an enemy came too close
                if (!alreadyDefended) {
                    Vector2 breachPos2 = breach.Pos3.ToPos2();
                    // Nearest enemy by squared distance; the real distance is taken once
                    // afterwards for the 20-unit threshold.
                    BattleUnit bu = AIUtils.FindBestMin(EnemyUnits, delegate(BattleUnit x) { return (x.Unit.WorldPos2 - breachPos2).sqrMagnitude; });
                    float dist = (bu.Unit.WorldPos2 - breachPos2).magnitude;
                    if (dist < 20) {
                        alreadyDefended = true;
                        defendedBreaches.Add(breach);
                    }
                }

                if (alreadyDefended) {
                    plays.Add(new PlayOptionDefendBreach(breach));
                }
            }
        }

        private void CreateAttackBreachOptions(List<PlayOption> plays) {
            if (Battle.Defences == null) return;
            // The opposite of the defend check: breaches are assaulted only by the side that does
            // not own the settlement.
            if (IsAttacker == Battle.AttackerOwnsSettlement) return;

            foreach (BuildingCollisionObject breach in Battle.Defences.breaches) {
                plays.Add(new PlayOptionAttackBreach(breach));
            }
        }

        private void CreateShootAtDefensesOptions(List<PlayOption> plays) {
            if (Battle.Defences == null) return;
            if (IsAttacker == Battle.AttackerOwnsSettlement) return;


            foreach (BuildingCollisionObject ws in Battle.Defences.settlementWalls) {
                if (ws.IsDestroyed) continue;
                // Only standing, destroyable walls become shooting targets.
                if (!ws.IsDestroyable) continue;

                BattleStructureTarget bst = new BattleStructureTarget(ws);
                PlayOptionShootStructure posm = new PlayOptionShootStructure(bst);
                plays.Add(posm);
            }
        }

        private void CreateSallyOutOptions(List<PlayOption> plays) {
            if (Battle.Defences == null) return;
            if (IsAttacker != Battle.AttackerOwnsSettlement) return;

            Player setPlayer = Battle.Settlement.Owner;

            foreach (SettlementDescription.Gate gate in Battle.Settlement.SettlementDescription.Gates) {
                SPos outerPos = gate.GetOutsidePosition(Battle.Settlement.Square);

                // A gate is unusable if its outside hex holds a stack that can fight the
                // settlement owner and is not already part of this battle.
                if (UnitStack.Map[outerPos]) {
                    // blocked
                    List<UnitStack> uss = UnitStack.Map.GetListOfAll(outerPos);
                    if (uss.Exists(x => DipHelper.CanFight(x.Player, setPlayer) && !Battle.IncludesStack(x))) {
                        continue;
                    }
                }

                bool anyNeighboursOccupied = false;
                // The gate is also skipped if any non-settlement neighbour of the outside hex
                // holds such a hostile stack outside the battle.
                foreach (SPos neigh in outerPos.Neighbours(SMap.CurWidth, SMap.CurHeight)) {
                    if (Settlement.Map[neigh]) {
                        continue;
                    }

                    if (!UnitStack.Map[neigh]) continue;
                    
                    List<UnitStack> uss = UnitStack.Map.GetListOfAll(neigh);
                    if (uss.Exists(x => DipHelper.CanFight(x.Player, setPlayer) && !Battle.IncludesStack(x))) {
                        anyNeighboursOccupied = true;
                        break;
                    }
                }

                if (anyNeighboursOccupied) continue;

                PlayOptionSallyOut po = new PlayOptionSallyOut(gate, outerPos, Battle, this);
                plays.Add(po);
            }

        }

        private void CreateEvadeOptions(List<PlayOption> plays) {
            foreach (BattleUnit bu in OwnUnits) {
                // An evade play needs an enemy to evade from and a position to move to; if either
                // lookup returns null the unit gets no evade play.
                if (PlayOptionEvade.CanEvade(bu)) {
                    BattleUnit from = PlayOptionEvade.EnemyToEvadeFrom(bu);
                    if (from == null) continue;

                    GameUnit.Position pos = PlayOptionEvade.GetEvadePosition(bu, from);
                    if (pos == null) continue;

                    plays.Add(new PlayOptionEvade(bu, pos));
                }
            }
        }

        private void CreateOutflankOptions(List<PlayOption> plays) {
            // Outflanking is offered only in field battles, and only while at least one unit holds
            // the Outflank plan.
            if (Battle.Settlement != null) return;
            // is there any unit free to outflank
            if (!OwnUnits.Exists(x => x.CurrentPlan == UnitBattlePlan.Outflank)) return;

            foreach (BattleGroup own in OwnSide.Battlegroups) {
                // outflanking with a lone unit not really viable
                if (own.Units.Count < 2) continue;
                foreach (BattleGroup enemy in EnemySide.Battlegroups) {
                    // Every own group of two or more units is paired with every enemy group; a
                    // null result adds nothing.
                    List<PlayOptionOutflank> opts = PlayOptionOutflank.CreateOutflankOptions(own, enemy);
                    if (opts != null) {
                        foreach (PlayOptionOutflank opt in opts) {
                            plays.Add(opt);
                        }
                    }
                }
            }
        }

        private List<BattleUnit>[] GetPossibleUnits(List<PlayOption> playList) {
            List<BattleUnit>[] possibleAssignees = new List<BattleUnit>[playList.Count];
            for (int i = 0; i < playList.Count; i++) {
                List<BattleUnit> slist = new List<BattleUnit>();
                possibleAssignees[i] = slist;
                foreach (BattleUnit bu in OwnUnits) {
                    // Runs after PrepareUnitsForAssignment cleared AssignedTo, so a non-null value
                    // here can only come from DoAutoAssignments.
                    if (bu.AssignedTo != null) continue;
                    // Broken. this allows us to reset targets of broken units.
                    if (bu.Unit.Morale == MoraleRules.MoraleState.Broken) continue;

                    if (!playList[i].CanAssignUnit(bu)) {
                        continue;
                    }
                    slist.Add(bu);
                }
            }
            return possibleAssignees;
        }

        /// <summary>
        /// Keeps units on the play they held last round when a matching play still exists. Each
        /// unit is checked against at most one rule, in this order: breach defence, breach assault,
        /// sally, evade, then an ongoing charge. Units matching none are left for the greedy
        /// assignment.
        /// </summary>
        private void DoAutoAssignments(List<PlayOption> playList) {
            foreach (BattleUnit bu in OwnUnits) {
                PlayOptionDefendBreach lastBreach = bu.LastAssignedTo as PlayOptionDefendBreach;
                if (lastBreach != null) {
                    foreach (PlayOption p in playList) {
                        PlayOptionDefendBreach opp = p as PlayOptionDefendBreach;
                        if (opp != null && opp.Breach == lastBreach.Breach) {
                            // A defender stays on its breach even if a play with a higher value
                            // exists. If that breach has no defend play this round, the unit is
                            // left unassigned here.
                            opp.AssignUnit(bu);
                            break;
                        }
                    }
                    continue;
                }

                // stick to breaching
                PlayOptionAttackBreach lastAssaulting = bu.LastAssignedTo as PlayOptionAttackBreach;
                if (lastAssaulting != null) {
                    foreach (PlayOption p in playList) {
                        PlayOptionAttackBreach opp = p as PlayOptionAttackBreach;
                        if (opp != null && opp.Breach == lastAssaulting.Breach) {
                            opp.AssignUnit(bu);
                            AnyAssaultingBreach = true;
                            break;
                        }
                    }
                    continue;
                }

                // sally stuff
                PlayOptionSallyOut lastSallyOut = bu.LastAssignedTo as PlayOptionSallyOut;
                if (lastSallyOut != null) {
                    // if fighting -> no auto
                    if (bu.Unit.CurrentAction != UnitAction.Idle && !bu.Unit.AnyInCombat) {
                        foreach (PlayOption p in playList) {
                            PlayOptionSallyOut pso = p as PlayOptionSallyOut;
                            if (pso != null && pso.GateOuterPos == lastSallyOut.GateOuterPos) {
                                pso.AssignUnit(bu);
                                AnyUnitSallying = true;
                                break;
                            }
                        }
                    }
                    else {
                        bu.Unit.InsideSettlement = false;
                    }

                    continue;
                }

                PlayOptionEvade lastEvade = bu.LastAssignedTo as PlayOptionEvade;
                if (lastEvade != null) {
                    if (bu.Unit.CurrentAction != UnitAction.Idle && !bu.Unit.AnyInCombat) {
                        PlayOption po = playList.Find(x => (x is PlayOptionEvade) && ((PlayOptionEvade)x).EvadingUnit == bu);
                        if (po != null) {
                            po.AssignUnit(bu);
                            // Moves on to the next unit once this one is kept on its evade.
                            continue;
                        }
                    }
                    continue;
                }

                // no auto switch during pursuit
                if (bu.Unit.TargetUnit != null && bu.Unit.CurrentAction == UnitAction.Charge) {
                    foreach (PlayOption p in playList) {
                        PlayOptionAttackUnit pauu = p as PlayOptionAttackUnit;
                        if (pauu != null) {
                            GameUnit gu = pauu.TargetUnit.Unit;
                            if (gu.Morale == MoraleRules.MoraleState.Broken) continue;
                            if (gu != bu.Unit.TargetUnit) continue;

                            pauu.AssignUnit(bu);
                            break;
                        }
                    }

                    continue;
                }
            }
        }

        private void PrepareUnitsForAssignment() {
            foreach (BattleUnit bu in OwnUnits) {
                // The plan is refreshed before LastAssignedTo is captured, and pre-allocation data
                // is computed after AssignedTo is cleared.
                bu.UpdatePlan();
                bu.LastAssignedTo = bu.AssignedTo;
                bu.AssignedTo = null;

                bu.ComputePreAllocationData();
            }
        }

        /// <summary>
        /// Only candidates with a positive value count. With none, the pair stays default: null
        /// units and Difference 0.
        /// </summary>
        private PriorityPair GetBestPriorities(PlayOption p, List<BattleUnit> units) {
            PriorityPair bp = new PriorityPair();
            foreach (BattleUnit bu in units) {
                float p1 = p.GetValueToAssign(bu);
                if (p1 > 0) bp.TestAndUpdate(bu, p1);
            }

            return bp;
        }

        private void StopUnassignedUnits() {
            foreach (BattleUnit bu in OwnUnits) {
                if (bu.AssignedTo == null) {
                    // Clears the shooting target of units that have no play.
                    if (bu.Unit.CurrentAction == UnitAction.Shoot)
                        bu.Unit.ShootAt(null);
                    if (bu.Unit.CurrentAction == UnitAction.Advance) {
                        // Advancing units already in melee are left alone; only those still
                        // closing in are stopped and lose their target.
                        if (!bu.Unit.AnyInCombat) {
                            bu.StopMoving();
                            bu.Unit.TargetUnit = null;
                        }
                    }
                }
            }
        }

        private void CheckPlansAndBattleProgress() {
            int numFlankingOrHarassing = Utils.Count(OwnUnits, x => x.CurrentPlan == UnitBattlePlan.Outflank || (x.CurrentPlan == UnitBattlePlan.Harass && !x.Unit.AnyInCombat));
            int numInCombat = Utils.Count(OwnUnits, x => x.Unit.AnyInCombat);
            // For example, 3 outflanking units against 2 in combat makes this true, which holds
            // back field-battle units until ProportionOver exceeds 0.5.
            bool veryManyFlankingHarassing = numFlankingOrHarassing > numInCombat;
            
            foreach (BattleUnit bu in OwnUnits) {
                // ReleasedToAttack is only ever set here, never cleared, so a released unit stays
                // released.
                if (!bu.ReleasedToAttack) {
                    // small battle or smaller settlement
                    if (Battle.Settlement != null) {
                        bu.ReleasedToAttack = true;
                    }
                    // already cares
                    else if (Battle.ProportionOver > .5f) {
                        bu.ReleasedToAttack = true;
                    }
                    // not many flanking or harassing
                    else if (!veryManyFlankingHarassing) {
                        bu.ReleasedToAttack = true;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the two highest positive values offered for one play and the gap between them,
        /// which is the regret GetBiggestPairDifference ranks by.
        /// </summary>
        private struct PriorityPair {
            public BattleUnit bestUnit, secondBestUnit;
            public float BestPriority, SecondPriority;
            public float Difference;

            /// <summary>
            /// A new best pushes the old best down to second. For example, values 4 then 4 give
            /// Best 4 and Second 4, and the gap is floored to 0.001 so the play can still be
            /// chosen. A single candidate at 5 gives a gap of 5, since Second starts at 0.
            /// </summary>
            public void TestAndUpdate(BattleUnit u, float priority) {
                if (priority > BestPriority) {
                    SecondPriority = BestPriority;
                    secondBestUnit = bestUnit;

                    BestPriority = priority;
                    bestUnit = u;
                    Difference = BestPriority - SecondPriority;
                    if (Difference < 0.001f) Difference = 0.001f;
                }
                else if (priority > SecondPriority) {
                    SecondPriority = priority;
                    secondBestUnit = u;
                    Difference = BestPriority - SecondPriority;
                    if (Difference < 0.001f) Difference = 0.001f;
                }
            }

            /// <summary>
            /// Resetting to the default values makes the pair rank below every real candidate.
            /// </summary>
            public void Clear() {
                Difference = 0;
                BestPriority = SecondPriority = 0;
                bestUnit = secondBestUnit = null;
            }
        }
    }
}
