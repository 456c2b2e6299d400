/*
 * Runs battles during turn execution, in two phases that share CurrentBattles. Before orders run,
 * PrepareForOrderExecution predicts the encounters that planned moves could cause, flags which
 * stacks need full elements and avatars, and then throws the predictions away. While orders run,
 * StackEntersBattle joins a moving stack to a battle that covers or borders its target hex, or
 * creates a new battle, and the battle's hexes and stacks then grow outward from nearby stacks.
 * Update advances live battles, cleans up finished ones and picks music by how many logic frames
 * have passed since a battle last ran.
 */
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using Irrelevant.Assets.Scripts.UI;
using Neutronium;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    static class BattleManager
    {
        /// <summary>
        /// Set to true by SetStacksNeedElements when the current player belongs to a predicted
        /// battle. Nothing in this class sets it back to false.
        /// </summary>
        public static bool PlayerBattleExpected = false;

        /// <summary>
        /// Logic frame count from the last Update that still had a live battle.
        /// PrepareForOrderExecution sets it to -1, and while it stays at -1 Update does not change
        /// the music.
        /// </summary>
        public static int LastStepWithBattle;

        /// <summary>
        /// True only while PrepareForOrderExecution is predicting. Here it only picks the wording
        /// of the debug message in AddToBattle.
        /// </summary>
        private static bool predicting = false;

        /// <summary>
        /// Holds predicted battles during PrepareForOrderExecution and real battles during
        /// execution. The two sets never mix because prediction clears the list before and after it
        /// runs.
        /// </summary>
        public static List<BattleInstance> CurrentBattles = new List<BattleInstance>();

        /// <summary>
        /// Clears the list first so the predictions are not merged with leftover battles. Predicted
        /// battles exist only so SetStacksNeedElements can read them, and the list is cleared again
        /// before execution starts.
        /// </summary>
        public static void PrepareForOrderExecution()
        {
            BattleManager.CurrentBattles.Clear();

            predicting = true;

            VisibilityHelper.PrepVisibilityMapForBattlePrediction();

            // The order matters: SetStacksNeedElements works from the battles that
            // PredictBattlesForTurn has just filled in.
            PredictBattlesForTurn();
            SetStacksNeedElements();
            predicting = false;
            // Resetting to -1 stops Update from changing the music until a real battle has run.
            LastStepWithBattle = -1;
            BattleManager.CurrentBattles.Clear();
        }

        /// <summary>
        /// Returns true if the stack joined an existing battle or started a new one, and false if
        /// no battle could be formed. The result depends only on the stack and the hex it is
        /// entering.
        /// </summary>
        public static bool StackEntersBattle(UnitStack stack, SPos from, SPos to)
        {
            return BattleManager.AddStackToBattle(stack, to);
        }

        /// <summary>
        /// A battle that becomes Over during its own Update is cleaned up in that same pass. The
        /// RemoveAll below then drops it, so the hex freeing, PostBattle, marker removal and report
        /// message run once for each battle.
        /// </summary>
        public static void Update(float time)
        {
            foreach(BattleInstance b in CurrentBattles)
            {
                if (!b.Over)
                    b.Update(time);
                if (b.Over)
                {
                    foreach (SPos s in b.Hexes)
                        HexAccessManager.FreeBattleHex(s);
                    b.PostBattle();
                    UIHelper.RemoveBattleInProgressMarker(b.SeedPoint);
                    if (b.BattleReport != null)
                    {
                        // The report goes only to the current player, and only when one of their
                        // stacks took part.
                        if (b.Stacks.Exists(delegate(UnitStack x) { return x.Player == GameController.CurrentPlayer; }))
                        {
                            GameController.CurrentPlayer.AddMessage(new BattleReportMessage(b.BattleReport));
                        }
                    }
                }
            }

            // Finished battles are removed after the foreach, because removing them from the list
            // inside the loop would invalidate its enumerator.
            CurrentBattles.RemoveAll(delegate(BattleInstance x) { return x.Over; });

            if (CurrentBattles.Count == 0)
            {
                if (LastStepWithBattle != -1)
                {
                    // The frame count is an int compared against floats, so 450 frames passes the
                    // first test and 449 does not. For example, 200 frames since the last battle
                    // starts the BattleTension set, 450 frames starts Ambient, and 100 frames
                    // changes nothing.
                    int stepsSinceBattle = GameController.TotalLogicFrameCount - LastStepWithBattle;
                    if (stepsSinceBattle > 449.99997f)
                    {
                        SoundManager.StartSetIfNotPlaying("Ambient", true, false);
                    }
                    else if (stepsSinceBattle > 149.99998f)
                    {
                        SoundManager.StartSetIfNotPlaying("BattleTension", false, true);
                    }
                }
            }
            else
            {
                // Refreshed on every frame that has a live battle, so the countdown only starts
                // once the list is empty.
                LastStepWithBattle = GameController.TotalLogicFrameCount;
            }
        }

        /// <summary>
        /// Returns the first listed battle whose hexes include pos, or null if none does. Because
        /// Update removes finished battles, only battles that were still live at the last Update
        /// can match.
        /// </summary>
        public static BattleInstance GetBattleContainingHex(SPos pos)
        {
            return BattleManager.CurrentBattles.Find(delegate(BattleInstance x) { return x.Includes(pos); });
        }

        #region Initialising battles

        /// <summary>
        /// There are three cases. If a live battle already covers the target hex, the stack joins
        /// it. If a live, joinable battle borders the target hex, the stack joins that one.
        /// Otherwise a new battle is created. A stack that joins enters through its own hex
        /// (initPos): if that hex is not in the battle yet, AddToBattle takes in the hex and its
        /// eligible stacks, and if it is already in the battle the stack is added directly.
        /// </summary>
        private static bool AddStackToBattle(UnitStack st, SPos targetPos)
        {
            SPos initPos = st.LastMapPos;
            bool success = false;
            BattleInstance b = BattleManager.FindBattleIncludingHex(targetPos);
            if (b == null)
            {
                BattleInstance adjBattle = BattleManager.FindAdjacentBattle(st, targetPos);
                if (adjBattle != null)
                {
                    b = adjBattle;
                    if (!b.Includes(initPos))
                    {
                        AddToBattle(b, initPos);
                    }
                    else
                    {
                        b.AddStack(st); // In this case, the other player will be making this battle, don't create it as well.
                    }
                    success = true;
                }
                else
                {
                    // CreateBattle returns null when it finds no enemies, when stacks lack
                    // elements, or when an enemy hex is overstacked. In that case success stays
                    // false.
                    b = CreateBattle(st, targetPos);
                    if (b != null)
                    {
                        if (!b.IsQuickBattle)
                        {
                            // This only changes the music when Ambient is playing, so music that
                            // is already set by battle state is left alone.
                            if (SoundManager.CurrentMusicSet.Name == "Ambient")
                                SoundManager.StartMusicSet("BattleTension", false, true);
                        }
                        success = true;
                    }
                }
            }
            else
            {
                // A stack standing on an overstacked hex cannot join the battle that covers its
                // target.
                if (HexAccessManager.HexOverstacked(st.LastMapPos))
                {
                    return false;
                }
                if (b.CanJoinBattle(st))
                {
                    if (!b.Includes(initPos))
                    {
                        AddToBattle(b, initPos);
                    }
                    else
                    {
                        b.AddStack(st);
                    }
                    success = true;
                }
            }
            return success;
        }

        /// <summary>
        /// Every stack's ForceUseElements flag is cleared first and then rebuilt from the predicted
        /// battles. A flag set by one battle is never cleared by a later one, because the first
        /// loop ORs it in and the second loop skips stacks that are already flagged.
        /// </summary>
        private static void SetStacksNeedElements()
        {
            foreach (UnitStack s in UnitStack.Stacks)
            {
                s.ForceUseElements = false;
            }

            foreach (BattleInstance b in CurrentBattles)
            {
                bool playerInBattle = b.Players.Exists(delegate(Player x) { return x == GameController.CurrentPlayer; });

                if (playerInBattle)
                {
                    PlayerBattleExpected = true;
                }

                // Stacks get elements if the current player fights in the battle, or if a hex near
                // the battle forces a full battle.
                bool needForceElements = playerInBattle;
                if (!needForceElements)
                {
                    needForceElements = BattleHasObservedHexNear(b);
                }
                foreach (UnitStack us in b.Stacks)
                {
                    if (us.Avatar == null)
                    {
                        if (playerInBattle)
                        {
                            // A garrisoned stack gets its settlement's avatar created when the
                            // settlement has none. If the settlement already has one, the stack
                            // gets its own avatar instead.
                            if (us.InGarrison && us.Settlement.Avatar == null)
                            {
                                us.Settlement.CreateAvatar();
                            }
                            else
                            {
                                us.CreateAvatar();
                            }
                        }
                    }
                    us.ForceUseElements = us.ForceUseElements || needForceElements;
                }

                // This scan runs once per predicted battle. It looks at stationary stacks that are
                // not yet flagged: stacks within 3 hexes of the seed count as nearby, and so do
                // stacks within 4 of the battle's settlement. For example, a stack 4 hexes from
                // the seed counts only if it is also no more than 4 from that settlement.
                foreach (UnitStack us in UnitStack.Stacks)
                {
                    if (us.ForceUseElements || us.NumHexesToMoveThisTurn() != 0)
                    {
                        continue;
                    }

                    bool adj = us.LastMapPos.Distance(b.SeedPoint) <= 3;
                    if (!adj && b.Settlement != null)
                    {
                        adj = us.LastMapPos.Distance(b.Settlement.Square) <= 4;
                    }

                    if (adj)
                    {
                        us.ForceUseElements = needForceElements;
                        if (us.Avatar == null)
                        {
                            if (playerInBattle)
                            {
                                if (us.InGarrison && us.Settlement.Avatar == null)
                                {
                                    us.Settlement.CreateAvatar();
                                }
                                else
                                {
                                    us.CreateAvatar();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when any hex returned by SPos.GetAdjacentHexes for the battle's hexes makes
        /// HexAccessManager.HexForcesFullBattle true.
        /// </summary>
        private static bool BattleHasObservedHexNear(BattleInstance b)
        {
            List<SPos> adjHexes = SPos.GetAdjacentHexes(b.Hexes, SMap.CurWidth, SMap.CurHeight);
            foreach (SPos hexPos in adjHexes)
            {
                if (HexAccessManager.HexForcesFullBattle(hexPos))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The turn's move-path map is built first, because the enemy-movement lookups used by the
        /// helpers below read from it.
        /// </summary>
        private static void PredictBattlesForTurn()
        {
            HexAccessManager.CreateMovePathMapForTurn();

            foreach (UnitStack st in UnitStack.Stacks)
            {
                if (st.NumHexesToMoveThisTurn() == 0)
                {
                    if (HexAccessManager.HexMayBeAdjacentToEnemy(st.LastMapPos, st.Player))
                    {
                        SetPossibleBattlesForStaticStack(st);
                    }
                }
                else
                {
                    // Each step of the path is tested with the hex the stack came from. For step 0
                    // that is the stack's current position, and for step i it is step i-1. For
                    // example, a path B, C from A is tested as A→B and then B→C.
                    for (int i = 0; i < st.NumHexesToMoveThisTurn(); i++)
                    {
                        SPos curHex = st.GetHexThisTurn(i);
                        SPos prevHex = i == 0 ? st.LastMapPos : st.GetHexThisTurn(i - 1);
                        if (HexAccessManager.HexMayBeAdjacentToEnemy(curHex, st.Player))
                        {
                            SetPossibleBattlesForAdjacentMove(st, curHex, prevHex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For a stationary stack, each neighbouring hex that an enemy will move through becomes a
        /// possible battle. The seed and target are that neighbour and the "from" hex is the
        /// stack's own position, with one battle per separate enemy side.
        /// </summary>
        private static void SetPossibleBattlesForStaticStack(UnitStack st)
        {
            SPos pos = st.LastMapPos;
            foreach (SPos nb in pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (HexAccessManager.EnemyWillMoveThroughHex(st.Player, nb))
                {
                    List<UnitStack> allEnemyStacksInvolved = new List<UnitStack>(HexAccessManager.GetAllMovingThrough(nb));
                    List<Player> enemies = GetSeparateEnemies(allEnemyStacksInvolved, st.Player);
                    foreach (Player em in enemies)
                    {
                        CreatePossibleBattle(st.Player, em, nb, st.LastMapPos, nb);
                    }
                }
            }
        }

        /// <summary>
        /// The same idea for one step of a moving stack: the seed is the hex it steps into, the
        /// "from" hex is the one it left, and the target is each neighbour with passing enemy
        /// traffic.
        /// </summary>
        private static void SetPossibleBattlesForAdjacentMove(UnitStack st, SPos h, SPos previousHex)
        {
            foreach (SPos nb in h.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (HexAccessManager.EnemyWillMoveThroughHex(st.Player, nb))
                {
                    List<UnitStack> allEnemyStacksInvolved = new List<UnitStack>(HexAccessManager.GetAllMovingThrough(nb));
                    List<Player> enemies = GetSeparateEnemies(allEnemyStacksInvolved, st.Player);
                    foreach (Player em in enemies)
                    {
                        CreatePossibleBattle(st.Player, em, h, previousHex, nb);
                    }
                }
            }
        }

        /// <summary>
        /// Collapses the stacks into one representative player per hostile side. It skips the
        /// caller's own stacks, players it cannot fight, and players that can fight together with
        /// someone already listed. For example, with stacks from allied enemies B and C in that
        /// order, only B is returned.
        /// </summary>
        private static List<Player> GetSeparateEnemies(IEnumerable<UnitStack> stacks, Player player)
        {
            List<Player> enemies = new List<Player>();
            foreach (UnitStack sest in stacks)
            {
                if (sest.Player == player)
                    continue;
                if (!DipHelper.CanFight(player, sest.Player))
                    continue;
                if (enemies.Exists(delegate(Player x) { return DipHelper.CanFightTogether(x, sest.Player); }))
                    continue;
                enemies.Add(sest.Player);
            }
            return enemies;
        }

        /// <summary>
        /// Builds one predicted battle from the from hex, the target hex and the hexes next to
        /// both. The Contains checks stop hexes from being included twice; for a stationary stack,
        /// for example, the seed and the target are the same hex.
        /// </summary>
        private static void CreatePossibleBattle(Player attacker, Player defender, SPos seedHex, SPos fromHex, SPos targetHex)
        {
            BattleInstance bi = new BattleInstance(seedHex, true, false);
            bi.IncludeHex(fromHex);
            if (!bi.Hexes.Contains(targetHex)) bi.IncludeHex(targetHex);
            foreach (SPos s in targetHex.MutualNeighbours(fromHex, SMap.CurWidth, SMap.CurHeight))
            {
                if (!bi.Hexes.Contains(s))
                    bi.IncludeHex(s);
            }

            CurrentBattles.Add(bi);

            // Stacks belonging to the defender that pass through the target hex are added first,
            // and then stacks belonging to the attacker that pass through the from hex.
            List<UnitStack> atks = new List<UnitStack>(HexAccessManager.GetAllMovingThrough(targetHex));
            foreach (UnitStack st in atks)
            {
                if (st.Player == defender)
                {
                    bi.AddStackToPredictedBattle(st);
                }
            }

            List<UnitStack> defs = new List<UnitStack>(HexAccessManager.GetAllMovingThrough(fromHex));
            foreach (UnitStack st in defs)
            {
                if (st.Player == attacker)
                {
                    bi.AddStackToPredictedBattle(st);
                }
            }
            // If either side is still empty, the battle is dropped again. The remaining steps run
            // only when both sides exist.
            if (bi.Attackers == null || bi.Defenders == null)
            {
                MyDebug.Error("Battles", "Predicted battle has only one side at " + attacker + " at " + fromHex + " vs " + defender + " at " + targetHex);
                CurrentBattles.Remove(bi);
                return;
            }

            bi.CheckAndIncludeSettlement();

            AddStaticStacksInOrAdjacent(bi);
            IncludeStacksMovingThroughBattle(bi);
        }

        /// <summary>
        /// Adds stationary stacks that pass through or stand next to the battle's hexes. The
        /// neighbours of each joining stack that border the battle are collected and included only
        /// after the loop, because b.Hexes is being enumerated and a List cannot change inside its
        /// own foreach.
        /// </summary>
        private static void AddStaticStacksInOrAdjacent(BattleInstance b)
        {
            List<SPos> adjHexes = new List<SPos>();
            foreach (SPos s in b.Hexes)
            {
                List<UnitStack> army = new List<UnitStack>(HexAccessManager.GetAllMovingThroughOrAdjacent(s));
                foreach (UnitStack st in army)
                {
                    if (b.IncludesStack(st))
                        continue;
                    if (st.NumHexesToMoveThisTurn() != 0)
                        continue;
                    if (b.CanJoinBattle(st))
                    {
                        b.AddStackToPredictedBattle(st);
                        SPos adjPos = st.LastMapPos;
                        foreach (SPos nb in adjPos.Neighbours(SMap.CurWidth, SMap.CurHeight))
                        {
                            if (!b.Includes(nb) && !adjHexes.Contains(nb) && b.IsAdjacent(nb))
                                adjHexes.Add(nb);
                        }
                    }
                }
            }

            foreach (SPos aHex in adjHexes)
            {
                b.IncludeHex(aHex);
            }

            b.CheckAndIncludeSettlement();
        }

        /// <summary>
        /// Works as a worklist. The first pass scans every battle hex; later passes scan only the
        /// hexes added in the pass before. Only hexes not yet in the battle are queued, and each
        /// queued hex is then included, so no hex is queued twice and the loop ends when a pass
        /// adds nothing.
        /// </summary>
        private static void IncludeStacksMovingThroughBattle(BattleInstance b)
        {
            List<SPos> additionalHexes = new List<SPos>();
            List<SPos> hexesToCheck = new List<SPos>(b.Hexes);
            do
            {
                additionalHexes.Clear();
                foreach (SPos s in hexesToCheck)
                {
                    List<UnitStack> army = new List<UnitStack>(HexAccessManager.GetAllMovingThrough(s));
                    foreach (UnitStack st in army)
                    {
                        if (b.IncludesStack(st))
                            continue;
                        if (b.CanJoinBattle(st))
                        {
                            b.AddStackToPredictedBattle(st);
                            SPos potentialHex = st.LastMapPos;
                            // For a stack that is not yet next to the battle, its anchor hex
                            // becomes the first hex on its path this turn that borders the battle.
                            // If no hex on the path borders it, the anchor stays at the stack's
                            // current position.
                            if (!b.IsAdjacent(st.LastMapPos)) // this stack isn't adjacent, but moves adjacent. Need to find out where
                            {
                                int numHexes = st.NumHexesToMoveThisTurn();
                                if (numHexes == 0)
                                    MyDebug.Error("Battles", "Non adjacent static army tested to join battle");
                                for (int moveInd = 0; moveInd < numHexes; moveInd++)
                                {
                                    SPos nextPos = st.GetHexThisTurn(moveInd);
                                    if (b.IsAdjacent(nextPos))
                                    {
                                        potentialHex = nextPos;
                                        break;
                                    }
                                }
                            }

                            if (!additionalHexes.Contains(potentialHex))
                            {
                                if (!b.Includes(potentialHex))
                                {
                                    additionalHexes.Add(potentialHex);
                                }
                                // Neighbours of the anchor that border the battle are queued as
                                // well, so the battle area widens around each stack that joins.
                                foreach (SPos an in potentialHex.Neighbours(SMap.CurWidth, SMap.CurHeight))
                                {
                                    if (!b.Includes(an) && !additionalHexes.Contains(an) && b.IsAdjacent(an))
                                        additionalHexes.Add(an);
                                }
                            }
                        }
                    }
                }
                foreach (SPos h in additionalHexes)
                {
                    b.IncludeHex(h);
                }
                hexesToCheck.Clear();
                hexesToCheck.AddRange(additionalHexes);
            } while (additionalHexes.Count > 0);
        }

        /// <summary>
        /// Returns the first battle that is not Over and covers the hex.
        /// </summary>
        private static BattleInstance FindBattleIncludingHex(SPos battleSite)
        {
            foreach (BattleInstance ib in BattleManager.CurrentBattles)
            {
                if (ib.Over)
                    continue;
                if (ib.Includes(battleSite))
                {
                    return ib;
                }
            }

            return null;
        }

        /// <summary>
        /// Skips battles that are over, mopping up, or that the stack cannot join. It returns the
        /// first remaining battle that borders the hex.
        /// </summary>
        private static BattleInstance FindAdjacentBattle(UnitStack st, SPos site)
        {
            foreach (BattleInstance b in BattleManager.CurrentBattles)
            {
                if (b.Over || b.InMoppingUpPhase)
                    continue;
                if (!b.CanJoinBattle(st))
                    continue;
                if (b.IsAdjacent(site))
                {
                    return b;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a real battle started by a stack entering triggerHex. It picks the lead opposing
        /// player, keeps that player's stacks and their co-fighters, decides between a quick and a
        /// full battle, and then pulls in nearby stationary stacks until the battle stops growing.
        /// It returns null without registering anything when no valid opposition remains.
        /// </summary>
        private static BattleInstance CreateBattle(UnitStack initiator, SPos triggerHex)
        {
            List<UnitStack> primaryEnemies = GetPossibleEnemyStacksForBattle(initiator, triggerHex);

            if (primaryEnemies == null || primaryEnemies.Count == 0)
            {
                MyDebug.Error("Battles", "Attempting to create battle at " + triggerHex + " but no enemies found");
                return null;
            }

            // The lead opposing player is the owner of the initiator's target stack, if that owner
            // is among the enemies. Otherwise it is whichever enemy player has the most units.
            Player attackingPlayer = null;
            if (initiator.TargetStack != null)
            {
                if (primaryEnemies.Exists(delegate(UnitStack x) { return x.Player == initiator.TargetStack.Player; }))
                {
                    attackingPlayer = initiator.TargetStack.Player;
                }
            }
            if (attackingPlayer == null)
            {
                attackingPlayer = GetPlayerWIthMostUnits(primaryEnemies);
            }

            // The lead player's stacks are listed first, followed by stacks of players that can
            // fight together with the lead player. Enemy stacks of any other player are left out
            // of this battle.
            List<UnitStack> applicableStacks = new List<UnitStack>();
            foreach (UnitStack us in primaryEnemies)
            {
                if (us.Player == attackingPlayer)
                {
                    applicableStacks.Add(us);
                }
            }
            foreach (UnitStack us in primaryEnemies)
            {
                if (us.Player != attackingPlayer)
                {
                    if (DipHelper.CanFightTogether(attackingPlayer, us.Player))
                    {
                        applicableStacks.Add(us);
                    }
                }
            }

            List<SPos> battleHexes = GetPrimaryBattleHexes(triggerHex, initiator, applicableStacks);

            // A quick battle requires all four conditions: a non-human initiator, no battle hex
            // that forces a full battle, no human stack among the opponents, and no opponent hex
            // or adjacent hex that forces one. If any of these fails, it becomes a full battle.
            bool isQuickBattle = !initiator.Player.IsHuman;
            if (isQuickBattle)
            {
                if (battleHexes.Exists(delegate(SPos x) { return HexAccessManager.HexForcesFullBattle(x); }))
                {
                    isQuickBattle = false;
                }
            }
            if (isQuickBattle)
            {
                if (applicableStacks.Exists(delegate(UnitStack x) { return x.Player.IsHuman; }))
                {
                    isQuickBattle = false;
                }
            }
            if (isQuickBattle)
            {
                if (applicableStacks.Exists(x => HexAccessManager.HexOrAdjacentForcesFullBattle(x.LastMapPos)))
                    isQuickBattle = false;
            }
            // A full battle needs elements. The initiator must have them or the battle is aborted,
            // and opponents without them are dropped; if all of them are dropped, the battle is
            // aborted too.
            if (!isQuickBattle)
            {
                if (!initiator.ForceUseElements)
                {
                    MyDebug.Error("Battle", "Stack without elements attempting to enter non quick battle " + triggerHex + " " + initiator);
                    return null;
                }
                if (applicableStacks.Exists(delegate(UnitStack x) { return !x.ForceUseElements; }))
                {
                    MyDebug.Error("Battle", "Stack without elements is primary enemy non quick battle " + triggerHex);
                    applicableStacks.RemoveAll(x => !x.ForceUseElements);
                    if (applicableStacks.Count == 0)
                    {
                        MyDebug.Error("Battle", "Battle aborted as primary enemies all lacked elements " + triggerHex);
                        return null;
                    }
                }
            }

            // triggerHex is the seed handed to the constructor, so the loop below includes only
            // the other primary hexes.
            BattleInstance battle = new BattleInstance(triggerHex, false, isQuickBattle);

            foreach (SPos hex in battleHexes)
            {
                if (hex != triggerHex)
                    battle.IncludeHex(hex);
            }

            foreach (UnitStack attacker in applicableStacks)
            {
                battle.AddStack(attacker);
            }

            // The initiator is added after the opponents.
            battle.AddStack(initiator);

            // Check for more stacks to add 


            List<SPos> initHexes = new List<SPos>();
            // Gathers stationary stacks around the initiator, the trigger hex and each opponent. A
            // hex that appears twice is harmless, because stacks already in the battle are
            // skipped.
            initHexes.Add(initiator.LastMapPos);
            initHexes.Add(triggerHex); // Shouldn't be needed
            foreach (UnitStack st in applicableStacks)
            {
                initHexes.Add(st.LastMapPos);
            }
            foreach (SPos h in initHexes)
            {
                if (HexAccessManager.HexOverstacked(h))
                    continue;
                if (isQuickBattle)
                    if (HexAccessManager.HexForcesFullBattle(h))
                        continue;
                // A stack is taken only if it is stationary, not in another battle, has elements
                // when the battle is full, stands on a hex that is not overstacked, and can join.
                // Its own hex is included along with it.
                List<UnitStack> stacksInHex = HexAccessManager.StacksInOrAdjacent(h);
                if (stacksInHex == null)
                    continue;
                foreach (UnitStack st in stacksInHex)
                {
                    if (battle.IncludesStack(st))
                        continue;
                    if (st.NumHexesToMoveThisTurn() != 0)
                        continue;
                    if (st.UnderBattleController)
                        continue;
                    if (!isQuickBattle && !st.ForceUseElements)
                        continue;
                    if (HexAccessManager.HexOverstacked(st.LastMapPos))
                        continue;
                    if (battle.CanJoinBattle(st))
                    {
                        if (!battle.Includes(st.LastMapPos))
                            battle.IncludeHex(st.LastMapPos);
                        battle.AddStack(st);
                    }
                }
            }
            // Chain expansion: any further stacks in or next to the battle's hexes can draw in the
            // hexes beyond them.
            AddStacksInHexesToBattle(battle, battle.Hexes);

            battle.CheckAndIncludeSettlement();

            CurrentBattles.Add(battle);

            bool drawBattle = true;
            if (drawBattle)
            {
                // The name, report, HUD indicator and map marker are set up here. Update removes
                // the marker when the battle ends.
                NameBattle(battle);
                battle.CreateBattleReport();
                battle.Indicator = ExecutionPhaseHUD.AddBattle(battle);
                UIHelper.AddBattleInProgressMarker(battle.SeedPoint);
            }

            return battle;
        }

        /// <summary>
        /// Requires a non-empty list; CreateBattle checks for this before calling. Stacks are
        /// grouped by player and their NumUnits values summed. The strict &gt; means a tie goes to
        /// whichever group Utils.Group lists first, so A with 3+4 units and B with 7 gives A if A's
        /// group comes first.
        /// </summary>
        private static Player GetPlayerWIthMostUnits(List<UnitStack> stacks)
        {
            Player firstStackPlayer = stacks[0].Player;
            if (stacks.Count == 1)
                return firstStackPlayer;
            bool playersDiffer = stacks.Exists(delegate(UnitStack x) { return x.Player != firstStackPlayer; });
            if (!playersDiffer)
                return firstStackPlayer;

            List<List<UnitStack>> playerStacks = Utils.Group<UnitStack>(stacks, delegate(UnitStack x, UnitStack y) { return x.Player == y.Player; });

            int bestUnitCount = -1;
            Player bestPlayer = null;
            foreach (List<UnitStack> stackList in playerStacks)
            {
                int count = 0;
                foreach (UnitStack st in stackList)
                {
                    count += st.NumUnits;
                }
                if (count > bestUnitCount)
                {
                    bestUnitCount = count;
                    bestPlayer = stackList[0].Player;
                }
            }
            return bestPlayer;
        }

        /// <summary>
        /// Finds attackable opponents in or next to the trigger hex. Stacks are skipped if they are
        /// under a battle controller, on retreat positions, not hostile to the initiator at that
        /// hex, or moving away. A single overstacked stack empties the whole result, and
        /// CreateBattle then aborts.
        /// </summary>
        private static List<UnitStack> GetPossibleEnemyStacksForBattle(UnitStack initiator, SPos battleTriggerHex)
        {
            List<UnitStack> stacks = new List<UnitStack>();
            List<UnitStack> stacksInHex = HexAccessManager.StacksInOrAdjacent(battleTriggerHex);
            if (stacksInHex == null)
                return stacks;
            foreach (UnitStack st in stacksInHex)
            {
                if (!st.CanBeAttacked())
                    continue;
                if (st.UnderBattleController)
                    continue;
                if (HexAccessManager.IsRetreatPosition(st.LastMapPos))
                    continue;
                if (HexAccessManager.HexOverstacked(st.LastMapPos))
                {
                    stacks.Clear();
                    return stacks; // No battles on overstacked hexes
                }
                if (!DipHelper.CanFight(initiator, st.Player, battleTriggerHex))
                    continue;
                if (st.IsMovingAwayFrom(battleTriggerHex))
                    continue;
                if (!stacks.Contains(st))
                    stacks.Add(st);
            }
            return stacks;
        }

        /// <summary>
        /// Starts from the given hexes plus their adjacent hexes. Each round decides for every
        /// checked hex whether to take all of its stacks or none of them. Newly joined stack
        /// positions and their adjacent hexes are checked in the next round. Each added stack is in
        /// the battle afterwards and can never be new again, so the loop ends.
        /// </summary>
        private static void AddStacksInHexesToBattle(BattleInstance b, List<SPos> initialHexes)
        {
            List<SPos> check = new List<SPos>(initialHexes);
            List<SPos> adjHexes = SPos.GetAdjacentHexes(check, SMap.CurWidth, SMap.CurHeight);
            check.AddRange(adjHexes);

            List<SPos> newHexes = new List<SPos>();
            do
            {
                newHexes.Clear();
                foreach (SPos hex in check)
                {
                    List<UnitStack> stacksInHex = HexAccessManager.StacksInHex(hex);
                    if (stacksInHex == null)
                        continue;
                    // Works on a copy of the hex's stack list.
                    List<UnitStack> stacks = new List<UnitStack>(stacksInHex);

                    if (HexAccessManager.HexOverstacked(hex))
                        continue; // don't add any more stacks to battles on overstacked hexes
                    if (!b.IsQuickBattle)
                    {
                        if (stacks.Exists(delegate(UnitStack x) { return !x.ForceUseElements; })) // can't join a battle with
                        {
                            continue;
                        }
                    }

                    // Any stack that is controlled by a different battle, cannot join, or stands
                    // on an overstacked hex blocks the whole hex.
                    if (stacks.Exists(delegate(UnitStack x) { return x.UnderBattleController && x.CurrentBattle != b; }))
                        continue;
                    if (stacks.Exists(delegate(UnitStack x) { return !b.CanJoinBattle(x); }))
                        continue;
                    
                    if (stacks.Exists(x => HexAccessManager.HexOverstacked(x.LastMapPos)))
                        continue;
                    // A hex outside the battle is taken if one of its stacks is already in the
                    // battle, or if one of its stacks is not moving away from the seed point.
                    bool ok = false;
                    if (b.Includes(hex)) ok = true;
                    else
                    {
                        foreach (UnitStack st in stacks)
                        {
                            if (b.IncludesStack(st))
                                ok = true;
                            else if (!st.IsMovingAwayFrom(b.SeedPoint))
                                ok = true;
                        }
                    }
                    if (ok)
                    {
                        if (!b.Includes(hex))
                            b.IncludeHex(hex);
                        foreach (UnitStack s in stacks)
                        {
                            if (b.IncludesStack(s))
                            {
                                continue;
                            }
                            if (!b.Includes(s.LastMapPos))
                                b.IncludeHex(s.LastMapPos);
                            if (!newHexes.Contains(s.LastMapPos))
                                newHexes.Add(s.LastMapPos);
                            b.AddStack(s);
                        }
                    }
                }
                check.Clear();
                check.AddRange(newHexes);
                adjHexes = SPos.GetAdjacentHexes(check, SMap.CurWidth, SMap.CurHeight);
                check.AddRange(adjHexes);
            } while (newHexes.Count > 0);
        }

        /// <summary>
        /// Returns the trigger hex, the initiator's hex, and each opponent's current and next hex.
        /// It then adds the initiator's neighbours that are no farther from some opponent than the
        /// initiator is, and each opponent's neighbours that are no farther from the initiator than
        /// that opponent is. Retreat positions are skipped in both cases.
        /// </summary>
        private static List<SPos> GetPrimaryBattleHexes(SPos triggerHex, UnitStack initiator, List<UnitStack> primaryEnemies)
        {
            List<SPos> hexes = new List<SPos>();
            hexes.Add(triggerHex);
            hexes.Add(initiator.LastMapPos);
            foreach (UnitStack st in primaryEnemies)
            {
                if (!hexes.Contains(st.LastMapPos))
                {
                    hexes.Add(st.LastMapPos);
                }
                if (!hexes.Contains(st.NextMapPos))
                {
                    hexes.Add(st.NextMapPos);
                }
            }
            SPos initi = initiator.LastMapPos;
            foreach (SPos nb in initi.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (hexes.Contains(nb))
                    continue;
                if (HexAccessManager.IsRetreatPosition(nb))
                    continue;
                foreach (UnitStack st in primaryEnemies)
                {
                    // For example, with the initiator 2 hexes from an opponent, a neighbour 1 or 2
                    // away from that opponent is added and one 3 away is not.
                    if (nb.Distance(st.LastMapPos) <= initi.Distance(st.LastMapPos))
                    {
                        hexes.Add(nb);
                        break;
                    }
                }
            }
            foreach (UnitStack st in primaryEnemies)
            {
                SPos pos = st.LastMapPos;
                foreach (SPos nb in pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
                {
                    if (HexAccessManager.IsRetreatPosition(nb))
                        continue;
                    if (hexes.Contains(nb))
                        continue;
                    if (nb.Distance(initi) <= pos.Distance(initi))
                    {
                        hexes.Add(nb);
                    }
                }
            }
            return hexes;
        }

        /// <summary>
        /// Names a battle after the nearest settlement that the current player has explored,
        /// counting only settlements fewer than 7 hexes away. A distance of 6 qualifies and 7 does
        /// not. When no settlement qualifies, the name comes from the direction relative to the
        /// capital, and with no capital the LOC[16] default is used. If there is no current player,
        /// the battle is left unnamed.
        /// </summary>
        private static void NameBattle(BattleInstance b)
        {
            Player p = GameController.CurrentPlayer;
            if (p == null)
                return;
            int closestDist = 7;
            Settlement closest = null;
            foreach (Settlement s in Settlement.Settlements)
            {
                if (!p.Knowledge.Explored(s.Square))
                    continue;
                int distS = b.SeedPoint.Distance(s.Square);
                if (distS < closestDist)
                {
                    closestDist = distS;
                    closest = s;
                }
            }

            string prefix = StringDB.LOC[16];
            if (closest != null)
            {
                // A battle seeded right on the settlement's square gets LOC[15]; any other
                // distance within range gets LOC[14].
                if (b.SeedPoint == closest.Square)
                {
                    prefix = string.Format(StringDB.LOC[15], closest.Name);
                }
                else
                {
                    prefix = string.Format(StringDB.LOC[14], closest.Name);
                }
            }
            else if (p.Capital != null)
            {
                SPos square = p.Capital.Square;
                int dx = b.SeedPoint.X - square.X;
                int dy = b.SeedPoint.Y - square.Y;
                // The larger axis picks the string, and a tie goes to the y branch. For example,
                // dx = -5 and dy = 2 gives LOC[18], and dx = 3 and dy = 3 gives LOC[16] because dy
                // is not negative.
                if (Mathf.Abs(dx) > Mathf.Abs(dy))
                {
                    if (dx < 0)
                    {                        
                        prefix = StringDB.LOC[18];
                    }
                    else
                    {
                        prefix = StringDB.LOC[19];
                    }
                }
                else
                {
                    if (dy < 0)
                    {
                        prefix = StringDB.LOC[17];
                    }
                    else
                    {
                        prefix = StringDB.LOC[16];
                    }
                }
            }

            // Makes a single pass over CurrentBattles in list order, and the candidate changes
            // each time a battle carries it. For example, with battles named P and then P 2, the
            // result is P 3.
            int n = 1;
            string name = prefix;
            foreach (BattleInstance ib in CurrentBattles)
            {
                if (ib.Name == name)
                {
                    n++;
                    name = prefix + " " + n;
                }
            }
            b.Name = name;
        }

        /// <summary>
        /// Adds one hex and its eligible stacks to an existing battle. Then each neighbour that
        /// bordered the battle beforehand is also included, but only if every stack on it may
        /// enter.
        /// </summary>
        private static void AddToBattle(BattleInstance b, SPos newPos)
        {
            if (b.Includes(newPos))
                return;

            List<SPos> tempHexes = new List<SPos>(6); // Keep track of previously adjacent hexes in case we just included one with enemies on it
            foreach (SPos n in newPos.Neighbours(SMap.Current.Width, SMap.Current.Height))
            {
                if (!b.Includes(n) && b.IsAdjacent(n) && !HexAccessManager.IsRetreatPosition(n))
                {
                    tempHexes.Add(n);
                }
            }

            b.IncludeHex(newPos);
            IncludeStacksInHex(b, newPos);

            if (predicting)
            {
                // Hexes[1] and Hexes[0] are read only for the log text, and they need the battle
                // to have at least two hexes.
                MyDebug.Info("Battle", "Hex  " + newPos + " added to predicted battle " + b.Hexes[1] + " vs " + b.Hexes[0]);
            }
            else
            {
                MyDebug.Info("Battle", "Hex  " + newPos + " added to battle " + b.Hexes[1] + " vs " + b.Hexes[0]);
            }

            foreach (SPos n in tempHexes)
            {
                // An empty or missing stack list counts as passing, so empty bordering hexes are
                // also taken into the battle.
                if (AllStacksInHexCanEnterBattle(b, n))
                {
                    b.IncludeHex(n);
                    IncludeStacksInHex(b, n);
                }
            }

            b.CheckAndIncludeSettlement();
        }

        /// <summary>
        /// Returns false if a single stack on the hex is under a battle controller, lacks elements
        /// in a full battle, cannot be attacked, or cannot join. A hex with no stacks returns true.
        /// </summary>
        private static bool AllStacksInHexCanEnterBattle(BattleInstance b, SPos pos)
        {
            List<UnitStack> stacks = HexAccessManager.StacksInHex(pos);
            if (stacks != null)
            {
                foreach (UnitStack st in stacks)
                {
                    if (st.UnderBattleController)
                        return false;
                    if (!b.IsQuickBattle && !st.ForceUseElements)
                        return false;
                    if (!st.CanBeAttacked())
                        return false;
                    if (!b.CanJoinBattle(st))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike AllStacksInHexCanEnterBattle, this checks each stack on its own. Stacks that fail
        /// are skipped and the rest are still added, working from a copy of the hex's stack list.
        /// </summary>
        private static void IncludeStacksInHex(BattleInstance b, SPos pos)
        {
            List<UnitStack> stacksInHex = HexAccessManager.StacksInHex(pos);
            if (stacksInHex != null)
            {
                List<UnitStack> stacks = new List<UnitStack>(stacksInHex);
                foreach (UnitStack st in stacks)
                {
                    if (st.UnderBattleController)
                        continue;
                    if (!b.IsQuickBattle && !st.ForceUseElements)
                        continue;
                    if (HexAccessManager.HexOverstacked(st.LastMapPos))
                        continue;
                    if (!b.IncludesStack(st))
                    {
                        b.AddStack(st);
                    }
                }
            }
        }
        #endregion
    }
}
