/*
 * Keeps one AI player's view of every other player and updates it each turn: a liking and a trust
 * value in [-1, 1] and a diplomatic stance, all held in arrays indexed by Player.Index. DoTurn
 * runs a fixed sequence. It takes a WarStrength snapshot of the coalitions and picks a grand
 * strategy from it, then finds who is expected to attack and who to attack or prepare against,
 * then sets a stance toward each player, and finally lets the offer initiator make offers. Other
 * code reads the results through ShouldAttack, WantsPeace, GetStance, HonorDefensiveAlliance and
 * RealAndPotentialEnemies. Liking and trust are moved by the negotiation and alliance callbacks.
 * OnNumPlayersChanged must grow the arrays when players are added, and OnDeserialized must restore
 * the non-serialized references before the next turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame;
using Neutronium;
using System.Collections;

namespace Irrelevant.Assets.Scripts.AI
{
    /// <summary>
    /// Fields marked NonSerialized are not saved; OnDeserialized rebuilds them from playerIndex.
    /// </summary>
    [Serializable]
    public class RelationshipManager
    {
        /// <summary>
        /// Snapshot of one player's military and economic strength, the strength of its coalition
        /// of helpers, and the strength of the opposing coalition. Players are stored by index
        /// rather than by reference.
        /// </summary>
        [Serializable]
        public class WarStrength
        {
            public int ourStrengthEc = 0;
            public int ourStrengthMil = 0;
            public int allianceTotalEc = 0;
            public int allianceTotalMil = 0;
            public int enemyTotalEc = 0;
            public int enemyTotalMil = 0;
            /// <summary>
            /// These two totals count only enemies that are at war with Player and for which
            /// Player's IntellManager.NumSettlementsPlayerCanAttack(enemy) is nonzero. Each such
            /// enemy adds only its strength divided by its number of enemies.
            /// </summary>
            public int enemyTotalAgainstUsEc = 0;
            public int enemyTotalAgainstUsMil = 0;
            /// <summary>
            /// Filled from GetEnemyAndAllyList, so it holds the whole transitive enemy coalition,
            /// not only the direct enemies.
            /// </summary>
            public List<int> enemyIndexList;
            public List<int> helperIndexList;

            /// <summary>
            /// All totals are computed here, so the object reflects relations and strengths at the
            /// moment of construction and never updates afterwards.
            /// </summary>
            public WarStrength(Player p) {
                Player = p;
                List<Player> enemyList;
                List<Player> helperList;
                GetEnemyAndAllyList(p, out enemyList, out helperList);
                enemyIndexList = new List<int>(enemyList.Count);
                foreach (Player ep in enemyList) {
                    enemyIndexList.Add(ep.Index);
                }
                helperIndexList = new List<int>(helperList.Count);
                foreach (Player hp in helperList) {
                    helperIndexList.Add(hp.Index);
                }
                SumAllianceTotals();
            }

            /// <summary>
            /// Does no setup: both index lists stay null and Player stays unset.
            /// </summary>
            private WarStrength() {

            }

            public Player Player { get; private set; }

            /// <summary>
            /// The alliance totals start from Player's own strength and add each helper's. The
            /// enemy totals are reset to zero first so that every sum starts fresh.
            /// </summary>
            private void SumAllianceTotals() {

                ourStrengthMil = IntellManager.GetMilitaryStrength(Player);
                ourStrengthEc = IntellManager.GetEconomicStrength(Player);
                allianceTotalEc = ourStrengthEc;
                allianceTotalMil = ourStrengthMil;
                foreach (int helperIndex in helperIndexList) {
                    Player helper = Player.Players[helperIndex];
                    allianceTotalMil += IntellManager.GetMilitaryStrength(helper);
                    allianceTotalEc += IntellManager.GetEconomicStrength(helper);
                }

                enemyTotalEc = 0;
                enemyTotalMil = 0;
                enemyTotalAgainstUsEc = 0;
                enemyTotalAgainstUsMil = 0;

                foreach (int enemyIndex in enemyIndexList) {
                    Player ep = Player.Players[enemyIndex];
                    enemyTotalEc += IntellManager.GetEconomicStrength(ep);
                    enemyTotalMil += IntellManager.GetMilitaryStrength(ep);
                    // Integer division: an enemy with military 300 and three enemies adds 100 to
                    // enemyTotalAgainstUsMil. The assertion guards the divisor, since an enemy at
                    // war with Player should have at least one enemy.
                    if (ep.Relations.AtWar(Player) && Player.AIPlayer.IntellManager.NumSettlementsPlayerCanAttack(ep) != 0) {
                        MyDebug.Assert(ep.Relations.NumEnemies() != 0, "AI", "Enemy has no enemies");
                        enemyTotalAgainstUsMil += IntellManager.GetMilitaryStrength(ep) / ep.Relations.NumEnemies();
                        enemyTotalAgainstUsEc += IntellManager.GetEconomicStrength(ep) / ep.Relations.NumEnemies();
                    }
                }
            }
        }

        [NonSerialized]
        private AIPlayer aiPlayer;
        /// <summary>
        /// Serialized so that OnDeserialized can look the owning player up again in Player.Players.
        /// </summary>
        private int playerIndex = 0;
        [NonSerialized]
        private Player player;
        [NonSerialized]
        private PlayerRelations playerRelations;
        /// <summary>
        /// Both are created once in the constructor, and the offer initiator holds the negotiator,
        /// so after loading OnDeserialized passes the negotiator back into it.
        /// </summary>
        private Negotiator negotiator;
        private OfferInitiator oi;
        /// <summary>
        /// Latest snapshot of our own war situation, replaced at the start of each DoTurn. It stays
        /// null until the first turn unless CareAboutWar creates it.
        /// </summary>
        private WarStrength ws;
        private GrandDiplomaticStrategy grandDiplomaticStrategy;

        /// <summary>
        /// Indexed by Player.Index, kept within [-1, 1] by every setter below, and starting at 0
        /// for every player.
        /// </summary>
        private float[] trust;
        private float[] liking;
        /// <summary>
        /// One stance per player index. It starts Neutral and is rewritten for every known player
        /// by DecidePolicyToEachPlayer.
        /// </summary>
        private DiplomaticStance[] dipStance;


        /// <summary>
        /// The negotiator must exist before the OfferInitiator because the initiator takes it. The
        /// arrays are sized to the player count at construction time.
        /// </summary>
        public RelationshipManager(AIPlayer owner) {
            aiPlayer = owner;
            player = aiPlayer.Player;
            playerIndex = player.Index;
            playerRelations = player.Relations;
            negotiator = new Negotiator(aiPlayer, this);
            oi = new OfferInitiator(aiPlayer, this, negotiator);
            AttackThisTurn = new List<Player>();
            PrepareToAttack = new List<Player>();
            ExpectedToAttack = new List<Player>();
            BuildingCheats = new List<Player>();
            trust = new float[Player.Players.Count];
            liking = new float[Player.Players.Count];
            dipStance = new DiplomaticStance[Player.Players.Count];
            InitPerPlayerRelations();

        }

        private RelationshipManager() {
            // for deserialization
        }



        /// <summary>
        /// DecideWhoToAttack assigns a new list here each turn, so a caller that keeps the old list
        /// object sees stale contents.
        /// </summary>
        public List<Player> AttackThisTurn { get; private set; }

        public List<Player> PrepareToAttack { get; private set; }

        /// <summary>
        /// Unlike the two attack lists, this one is cleared and refilled in place each turn.
        /// </summary>
        public List<Player> ExpectedToAttack { get; private set; }

        public List<Player> BuildingCheats { get; private set; }

        /// <summary>
        /// Must run after loading and before DoTurn, because player, playerRelations and aiPlayer
        /// are null after deserialization.
        /// </summary>
        internal void OnDeserialized(AIPlayer ap) {
            aiPlayer = ap;
            player = Player.Players[playerIndex];
            playerRelations = player.Relations;
            oi.OnDeserialized(ap, negotiator);
        }

        private void InitPerPlayerRelations() {
            for (int i = 0; i < Player.Players.Count; ++i) {
                liking[i] = 0;
                trust[i] = 0;
                dipStance[i] = DiplomaticStance.Neutral;
            }
        }

        /// <summary>
        /// The order matters. AssessWarSituation sets ws and grandDiplomaticStrategy, which every
        /// later step reads. DecideWhoToAttack still sees last turn's attack lists and last turn's
        /// stances while scoring, then replaces the lists. DecidePolicyToEachPlayer then turns the
        /// new lists into stances.
        /// </summary>
        internal void DoTurn() {
            AssessWarSituation();
            DecideWhoIsExpectedToAttack();
            DecideWhoToAttack();
            DecidePolicyToEachPlayer();
            oi.MakeOffers();
            OutputDebugInfo();
        }

        public Response RespondToOffer(Negotiation neg) {
            return negotiator.RespondToOffer(neg);
        }

        private void AssessWarSituation() {
            ws = new WarStrength(player);
            DecideGrandDiplomaticStrategy();
        }

        private void OutputDebugInfo() {

        }

        /// <summary>
        /// RemainAtPeace is kept when the enemy coalition is empty. Example: ourMil 100 against 80
        /// and ourEc 50 against 90 makes the first test true but 150 is not above 170, so the
        /// result is OfferTerms.
        /// </summary>
        private void DecideGrandDiplomaticStrategy() {
            grandDiplomaticStrategy = GrandDiplomaticStrategy.RemainAtPeace;
            if (ws.enemyIndexList.Count > 0) {
                if (ws.ourStrengthMil > ws.enemyTotalAgainstUsMil) {
                    // We are stronger than the enemies (including their allies)
                    if (ws.ourStrengthEc + ws.ourStrengthMil > ws.enemyTotalAgainstUsEc + ws.enemyTotalAgainstUsMil) {
                        // And much stronger than them
                        grandDiplomaticStrategy = GrandDiplomaticStrategy.ContinueWar;
                    } else {
                        // But not that much stronger than them
                        grandDiplomaticStrategy = GrandDiplomaticStrategy.OfferTerms;
                    }
                } else if (ws.allianceTotalMil > ws.enemyTotalMil) {// We are weaker than the enemies (including their allies) but our allies are stronger
                    grandDiplomaticStrategy = GrandDiplomaticStrategy.Disengage; // Try to make peace with all of them
                } else if (ws.allianceTotalEc > ws.enemyTotalEc) {
                    // Falls back to comparing economies when our alliance's military does not
                    // exceed the enemy total; a stronger alliance economy still means Disengage.
                    // Any case reaching the branches below becomes SeekTerms.
                    grandDiplomaticStrategy = GrandDiplomaticStrategy.Disengage;
                } else if (ws.ourStrengthMil * 1.2 < ws.enemyTotalAgainstUsMil || (ws.allianceTotalMil + ws.allianceTotalEc) * 1.25 < ws.enemyTotalEc + ws.enemyTotalMil) {
                    // We and our allies are substantially weaker than the enemies (including their allies)
                    grandDiplomaticStrategy = GrandDiplomaticStrategy.SeekTerms;
                } else {
                    grandDiplomaticStrategy = GrandDiplomaticStrategy.SeekTerms;
                }
            }
        }

        /// <summary>
        /// Each player is handled by the first matching rule. Unknown players get Neutral, players
        /// we are at war with get a war stance, current targets get Attack, prepared targets get
        /// PrepareToAttack, and everyone else gets a peacetime stance. Our own entry is never set
        /// here.
        /// </summary>
        private void DecidePolicyToEachPlayer() {
            PlayerRelations relations = player.Relations;
            foreach (Player p in Player.Players) {
                if (p == player) {
                    continue;
                }
                if (!relations.Known(p)) {
                    dipStance[p.Index] = DiplomaticStance.Neutral;
                    continue;
                }
                if (relations.AtWar(p)) {
                    DecideStrategyVsEnemy(p);
                    continue;
                }
                if (AttackThisTurn.Contains(p)) {
                    dipStance[p.Index] = DiplomaticStance.Attack;
                    SetTradePolicies(p);
                    continue;
                }
                if (PrepareToAttack.Contains(p)) {
                    dipStance[p.Index] = DiplomaticStance.PrepareToAttack;
                    SetTradePolicies(p);
                    continue;
                }
                // Neutral towards this player
                SetStrategyAgainstNeutral(p);
                SetTradePolicies(p);
            }
        }

        private void SetTradePolicies(Player p) {
        }

        /// <summary>
        /// Sets the stance toward a player we are already at war with, from the grand strategy and
        /// the war record.
        /// </summary>
        private void DecideStrategyVsEnemy(Player p) {
            WarRecord wr = player.Relations.GetWarRecord(p);
            // A stalled war ends in a peace offer whatever the strategy. Example: turn 100, last
            // battle on turn 70, war started on turn 60: both gaps exceed 25, so the stance is
            // OfferEqualPeace.
            if (wr != null && GameController.CurrentTurn - wr.LastBattleTurn > 25 && GameController.CurrentTurn - wr.StartTurn > 25) {
                dipStance[p.Index] = DiplomaticStance.OfferEqualPeace;
                return;
            }
            if (grandDiplomaticStrategy == GrandDiplomaticStrategy.ContinueWar) {
                // Once set under ContinueWar, Crush is kept rather than re-evaluated.
                if (dipStance[p.Index] == DiplomaticStance.Crush) {
                    return;
                }
                bool crushPossible = false;
                // Crush needs all three conditions: liking below -0.5, alliance military above 1.5
                // times what the enemies commit against us, and our own military above 1.5 times
                // p's.
                if (crushPossible || (liking[p.Index] < -0.5f && ws.allianceTotalMil > 1.5f * ws.enemyTotalAgainstUsMil && IntellManager.GetMilitaryStrength(player) > 1.5f * IntellManager.GetMilitaryStrength(p))) {
                    dipStance[p.Index] = DiplomaticStance.Crush;
                    return;
                }
                dipStance[p.Index] = DiplomaticStance.ContinueWar;
            } else {
                bool cause = true;
                // cause is false when our IntellManager reports no settlements for
                // NumSettlementsPlayerCanAttack(p).
                if (aiPlayer.IntellManager.NumSettlementsPlayerCanAttack(p) == 0) {
                    cause = false;
                }
                // Under SeekTerms with no cause, we keep fighting only when the global director
                // wants raids, and otherwise offer equal peace.
                if (grandDiplomaticStrategy == GrandDiplomaticStrategy.SeekTerms) {
                    if (!cause) {
                        if (aiPlayer.GlobalDirector.ShouldRaid()) {
                            dipStance[p.Index] = DiplomaticStance.ContinueWar;
                        } else {
                            dipStance[p.Index] = DiplomaticStance.OfferEqualPeace;
                        }
                    } else {
                        dipStance[p.Index] = DiplomaticStance.SeekTerms; 
                    }
                } else if (grandDiplomaticStrategy == GrandDiplomaticStrategy.Disengage) {
                    dipStance[p.Index] = DiplomaticStance.OfferEqualPeace;
                } else if (grandDiplomaticStrategy == GrandDiplomaticStrategy.OfferTerms) {
                    dipStance[p.Index] = DiplomaticStance.OfferTerms;
                } else {
                    // Any other strategy value, including RemainAtPeace, leaves the stance at
                    // ContinueWar.
                    dipStance[p.Index] = DiplomaticStance.ContinueWar;
                }
            }
        }

        /// <summary>
        /// Picks a peacetime stance toward p by returning at the first match, in this order:
        /// Support, ImproveRelations, Weaken, ImproveRelations, Neutral.
        /// </summary>
        private void SetStrategyAgainstNeutral(Player p) {
            bool enemyEnemy = false;
            List<Player> enemyOfP = p.Relations.GetEnemyList();
            // enemyEnemy becomes true when any enemy of p is someone we are at war with or are
            // targeting this turn.
            foreach (Player q in enemyOfP) {
                if (player.Relations.AtWar(q) || AttackThisTurn.Contains(q) || PrepareToAttack.Contains(q)) {
                    enemyEnemy = true;
                    break;
                }
            }
            // We support p only if it shares an enemy with us, our economy exceeds what our
            // enemies commit against us, and p is losing. Losing means its opponents commit more
            // than 1.2 times its military and more than 1.3 times its economy against it.
            if (enemyEnemy && ws.enemyTotalAgainstUsEc < ws.ourStrengthEc) {
                WarStrength ps = new WarStrength(p);
                if (ps.enemyTotalAgainstUsMil > 1.2 * ps.ourStrengthMil && ps.enemyTotalAgainstUsEc > 1.3 * ps.ourStrengthEc) {
                    dipStance[p.Index] = DiplomaticStance.Support;
                    return;
                }
            }
            // p may like us or thinks enemy may attack
            if (p.AIPlayer.AIRelations.GetLiking(player) < 0.1 && enemyEnemy) {
                // p likes us less than 0.1 and shares an enemy with us, so we try to win it over.
                dipStance[p.Index] = DiplomaticStance.ImproveRelations;
                return;
            }

            // The margin becomes a strength multiplier after the increment below. For AI players
            // it is always 1.3. Example for a human on Hard with liking 0.3: 0.2 times 1.5 gives
            // 0.3, so the multiplier is 1.3.
            float improveCostMargin = 0.3f;
            if (p.IsHuman) {
                switch (GameData.Current.DifficultyLevel) {
                    case DifficultyLevel.Easy:
                        improveCostMargin = 0.8f;
                        break;
                    case DifficultyLevel.Hard:
                    case DifficultyLevel.VeryHard:
                        improveCostMargin = 0.2f;
                        break;
                    case DifficultyLevel.Normal:
                        break;
                    default:
                        MyDebug.Assert(false, "AI", "Unknown game difficulty");
                        break;
                }
                // Only the first matching branch applies. For example, liking 0.6 on Normal
                // doubles 0.3 to 0.6.
                if (GetLiking(p) > 0.5f && GameData.Current.DifficultyLevel != DifficultyLevel.VeryHard) {
                    improveCostMargin *= 2;
                } else if (GetLiking(p) > 0.2f) {
                    improveCostMargin *= 1.5f;
                } else if (GetTrust(p) < -0.5f || GetLiking(p) < 0.5f) {
                    improveCostMargin /= 2;
                }

            }
            improveCostMargin++;

            // Weaken applies only when p exceeds the multiplier times our strength in both economy
            // and military. Example: with 1.3, p needs economy above 130 against our 100.
            if (IntellManager.GetEconomicStrength(p) > improveCostMargin * IntellManager.GetEconomicStrength(player) &&
                IntellManager.GetMilitaryStrength(p) > improveCostMargin * IntellManager.GetMilitaryStrength(player)) {
                dipStance[p.Index] = DiplomaticStance.Weaken;
                return;
            }

            // Check for enemy of p who is expected to attack us
            if (p.AIPlayer.AIRelations.GetLiking(player) < 0.1f) {
                bool impRelations = false;
                foreach (Player enemy in RealAndPotentialEnemies()) {
                        int numSharedBorders;
                        int threat = p.AIPlayer.IntellManager.OurThreatTo(enemy, out numSharedBorders);
                        if (threat >= 2) {
                            if (numSharedBorders > 0.2f * SettlementHelper.GetTotalPopulation(enemy) || numSharedBorders > 100) {
                                impRelations = true;
                                break;
                            }
                        }
                    }
                if (impRelations) {
                    dipStance[p.Index] = DiplomaticStance.ImproveRelations;
                    return;
                }
            }
            dipStance[p.Index] = DiplomaticStance.Neutral;
        }
        /// <summary>
        /// Fixed-point expansion starting from p's direct enemies. Each pass adds every enemy of an
        /// enemy as a helper and every enemy of a helper as an enemy, always skipping p. Example: p
        /// fights A, A fights B, B fights C, so B becomes a helper and C an enemy. The lists only
        /// grow and are bounded by the player count, so the loop ends.
        /// </summary>
        private static void GetEnemyAndAllyList(Player p, out List<Player> enemyList, out List<Player> helperList) {
            enemyList = new List<Player>();
            enemyList.AddRange(p.Relations.GetEnemyList());
            // Find ALL our enemies and their allies
            helperList = new List<Player>();
            bool listChanged;
            do {
                listChanged = false;
                // Each inner loop adds only to the list it is not enumerating, so no list is
                // modified while it is being iterated.
                foreach (Player ep in enemyList) {
                    List<Player> ee = ep.Relations.GetEnemyList();
                    foreach (Player u in ee) {
                        if (u == p || helperList.Contains(u)) {
                            continue;
                        }
                        helperList.Add(u);
                        listChanged = true;
                    }
                }
                foreach (Player helper in helperList) {
                    List<Player> ee = helper.Relations.GetEnemyList();
                    foreach (Player u in ee) {
                        if (u == p || enemyList.Contains(u)) {
                            continue;
                        }
                        enemyList.Add(u);
                        listChanged = true;
                    }
                }
            } while (listChanged);
        }

        /// <summary>
        /// Rebuilt each turn in two passes. The first adds AI players, other than our overlords,
        /// whose own stance toward us is Attack or PrepareToAttack; human players cannot be read
        /// this way. The second adds allies of our enemies that are not yet at war with us, have no
        /// peace turns left with us, and have settlements we can attack.
        /// </summary>
        private void DecideWhoIsExpectedToAttack() {
            // Get list of AI Players who are expected to attack us.
            ExpectedToAttack.Clear();
            foreach (Player p in Player.Players) {
                if (p == player) {
                    continue;
                }
                if (p.Relations.IsDirectOrIndirectOverlordOf(player)) {
                    continue;
                }
                if (p.IsAI) {
                    DiplomaticStance ds = p.AIPlayer.AIRelations.GetStance(player);
                    if (ds == DiplomaticStance.Attack || ds == DiplomaticStance.PrepareToAttack) {
                        ExpectedToAttack.Add(p);
                    }
                }
            }

            // Get list of those who are likely to help against us
            foreach (Player enemy in player.Relations.GetEnemyList()) {
                foreach (Player helperToEnemy in enemy.Relations.GetAllyList()) {
                    if (player.Relations.AtWar(helperToEnemy)) {
                        continue;
                    }
                    if (ExpectedToAttack.Contains(helperToEnemy)) {
                        continue;
                    }
                    if (helperToEnemy.Relations.TurnsToKeepPeace(player) > 0) {
                        continue;
                    }
                    if (aiPlayer.IntellManager.NumSettlementsPlayerCanAttack(helperToEnemy) > 0) {
                        ExpectedToAttack.Add(helperToEnemy);
                    }
                }
            }
        }

        /// <summary>
        /// Make decision about should we attack another player.
        /// </summary>
        private void DecideWhoToAttack() {
            // Scores every eligible player, sorts the candidates by priority, then spends our
            // spare strength on them. Candidates that fit the military budget become
            // AttackThisTurn and those that fit only the economic budget become PrepareToAttack.
            PlayerRelations relations = player.Relations;
            int myRank = player.VPCounter.AIRank;
            // When true, only targets we are obligated to attack are considered this turn. Under
            // ContinueWar, existing wars do not block new targets.
            bool atWar = relations.AtWarWithAny() && grandDiplomaticStrategy != GrandDiplomaticStrategy.ContinueWar;

            // A player can be attacked if threshold is exceeded
            double aggressionThreshold = 1.0;

            List<PotentialTarget> canAttack = new List<PotentialTarget>();

            foreach (Player p in Player.Players) {
                if (p == player) {
                    continue;
                }
                if (!relations.Known(p)) {
                    continue;
                }
                if (player.Relations.AtWar(p)) {
                    continue;
                }
                    
                // Check for peace turns
                int turnsToWait = relations.TurnsToKeepPeace(p);
                // A peace that still has up to 10 turns left does not exclude p here. Such a
                // target normally reaches only PrepareToAttack later, unless it is obligated,
                // raiding applies, or the human-target rule holds.
                if (turnsToWait > 10) {
                    continue;
                }

                // Lets not fight our overlord
                if (p.Relations.IsDirectOrIndirectOverlordOf(player)) {
                    continue;
                }

                // Lets not fight our vassals
                if (relations.OverlordIndex != p.Index && relations.VassalPreventedFromAttacking(p)) {
                    continue;
                }

                // An obligated target gets float.MaxValue so it sorts first, and it skips every
                // strength test below.
                bool isObligated = relations.GetObligationToAttack(p) != null;
                if (isObligated) {
                    WarStrength vsStr = new WarStrength(p);
                    canAttack.Add(new PotentialTarget(p, float.MaxValue, vsStr));
                    continue;
                } else {
                    if (atWar) {
                        continue;
                    }

                    WarStrength vsStr = new WarStrength(p);
                    // Our side counts our military plus what p's enemies commit against p. p's
                    // side counts its military plus what our enemies commit against us. The 0.1
                    // keeps the divisors above zero. Example: 100 + 50 against 120 + 30 + 0.1
                    // gives a ratio just under 1.
                    float usMilStr = ws.ourStrengthMil + vsStr.enemyTotalAgainstUsMil;
                    float vsMilStr = vsStr.ourStrengthMil + ws.enemyTotalAgainstUsMil + 0.1f;
                    float usEcStr = ws.ourStrengthEc + vsStr.enemyTotalAgainstUsEc;
                    float vsEcStr = vsStr.ourStrengthEc + ws.enemyTotalAgainstUsEc + 0.1f;

                    // Consider those whom the target is expected to attack
                    foreach (Player otherEnemy in p.AIPlayer.AIRelations.ExpectedToAttack) {
                        if (otherEnemy == player) {
                            continue;
                        }
                        usMilStr += IntellManager.GetMilitaryStrength(otherEnemy);
                        usEcStr += IntellManager.GetEconomicStrength(otherEnemy);
                    }

                    float milStrRatio = usMilStr / vsMilStr;
                    float ecStrRatio = usEcStr / vsEcStr;
                    bool raidingOK = false;
                    // Raiding allows a weaker attack, but only against a target with at most two
                    // settlements counted by NumSettlementsPlayerCanAttack(p).
                    if (aiPlayer.GlobalDirector.ShouldRaid()) {
                        int raids = aiPlayer.IntellManager.NumSettlementsPlayerCanAttack(p);
                        if (raids <= 2) {
                            raidingOK = true;
                        }
                    }
                    if (!raidingOK && milStrRatio < 1 && ecStrRatio < 1) {
                        continue;
                    }
                    if (aiPlayer.IntellManager.NumSettlementsOfPlayerWeCanAttack(p) == 0) {
                        continue;
                    }

                    // The base priority is 1, or 10 when raiding. Ratios above 1 multiply it, and
                    // when raiding a military ratio below 1 multiplies it too. Example: raiding
                    // with ratios 0.5 and 2 gives 10 × 0.5 × 2 = 10.
                    float priority = 1.0f;
                    if (raidingOK) {
                        priority = 10;
                    }
                    if (milStrRatio > 1) {
                        priority *= milStrRatio;
                    } else if (raidingOK) {
                        priority *= milStrRatio;
                    }
                    if (ecStrRatio > 1) {
                        priority *= ecStrRatio;
                    }

                    // Now check that no one is equal threat to us -- i.e. that they can defeat us
                    List<Player> enemiesToEnemy = p.Relations.GetActiveEnemyList();
                    bool tooStrong = false;
                    foreach (Player enemy in enemiesToEnemy) {
                        bool considerEnemyThreat = relations.AtWar(enemy);
                        if (dipStance[enemy.Index] == DiplomaticStance.Weaken) {
                            considerEnemyThreat = true;
                        }
                        // The integer cast relies on the declaration order of DifficultyLevel, so
                        // Hard and every level after it pass.
                        if (enemy.IsHuman && !p.IsHuman && (int)GameData.Current.DifficultyLevel >= (int)DifficultyLevel.Hard) {
                            considerEnemyThreat = true;
                        }
                        if (considerEnemyThreat) {
                            bool tooStrongHere = false;
                            WarStrength otherWs = new WarStrength(enemy);
                            if (vsStr.ourStrengthMil > otherWs.ourStrengthMil / 2 || vsStr.ourStrengthEc > otherWs.ourStrengthEc / 2) {
                                tooStrongHere = true;
                            }
                            if (tooStrongHere) {
                                WarRecord wr = p.Relations.GetWarRecord(enemy);
                                if (wr != null && GameController.CurrentTurn - wr.LastBattleTurn > 20 && GameController.CurrentTurn - wr.StartTurn > 5) {
                                    tooStrongHere = false;
                                }
                            }
                            if (tooStrongHere) {
                                // Lets be defeated by them before attacking someone else.
                                tooStrong = true;
                                break;
                            }
                        }
                    }
                    if (tooStrong) {
                        continue;
                    }

                    // An AI gets more eager against humans on harder levels: ×1.5 on Hard and ×2
                    // on VeryHard. Another ×2 applies, except on Easy, when the human ranks first,
                    // or ranks in the top three and above us (a lower rank number).
                    if (p.IsHuman && !player.IsHuman) {
                        // AIs will start looking for a fight with humans
                        if (GameData.Current.DifficultyLevel == DifficultyLevel.Hard) {
                            priority *= 1.5f;
                        } else if (GameData.Current.DifficultyLevel == DifficultyLevel.VeryHard) {
                            priority *= 2;
                        }
                        if (GameData.Current.DifficultyLevel != DifficultyLevel.Easy) {
                            int potentialEnemyRank = p.VPCounter.AIRank;
                            if (potentialEnemyRank == 1 || (potentialEnemyRank <= 3 && potentialEnemyRank < myRank)) {
                                priority *= 2;
                            }
                        }
                    }

                    // Now lets consider our sense of loyalty!
                    float liking = this.liking[p.Index];
                    // The local variable shadows the field, hence this.liking. Liking 0.5
                    // multiplies the priority by 1/2.5 = 0.4, while liking -0.5 multiplies it by
                    // 2.5.
                    if (liking > 0) {
                        priority *= 1 / (1 + liking*3);
                    } else {
                        priority *= 1 - liking*3;
                    }

                    // Trust 0.5 multiplies the priority by 1/1.5, while trust -0.5 multiplies it
                    // by 2.
                    float trust = this.trust[p.Index];
                    if (trust > 0) {
                        priority *= 1 / (1 + trust);
                    } else {
                        priority *= 1 - trust * 2;
                    }

                    // The lists still hold last turn's targets at this point, so existing plans
                    // get a 1.2 bonus that keeps targets from flickering between turns.
                    if (AttackThisTurn.Contains(p) || PrepareToAttack.Contains(p)) {
                        priority *= 1.2f;
                    }

                    // Strictly greater, so a priority of exactly 1.0 is not enough.
                    if (priority > aggressionThreshold) {
                        canAttack.Add(new PotentialTarget(p, priority, vsStr));
                    }

                }
            }
            // Sort the list in attack priority order
            canAttack.Sort((x, y) => x.attPri > y.attPri ? -1 : x.attPri == y.attPri ? 0 : 1);

            // canAttack is now sorted by descending priority. New list objects replace last turn's
            // lists, which the loop above read.
            AttackThisTurn = new List<Player>();
            PrepareToAttack = new List<Player>();
            // The budget is the strength left after what enemies already commit against us. It may
            // start negative, in which case only dare targets are taken.
            float milLeft = ws.ourStrengthMil - ws.enemyTotalAgainstUsMil;
            float ecLeft = ws.ourStrengthEc - ws.enemyTotalAgainstUsEc;
            foreach (PotentialTarget pt in canAttack) {
                int turnsToWait = relations.TurnsToKeepPeace(pt.player);

                bool dare = false;
                ObligationAttack oa = relations.GetObligationToAttack(pt.player);
                // An attack obligation due within 7 turns forces the attack, with no budget check.
                if (oa != null && oa.BeforeTurn - GameController.CurrentTurn < 7) {
                    // skip other checks to ensure that we really will attack
                    dare = true;
                } else if (aiPlayer.GlobalDirector.ShouldRaid()) {
                    dare = true;
                } else if (pt.milStr < milLeft ) {
                    // With peace turns still running, only an AI facing a human on Hard or above
                    // may dare. The human must not be allied with us, no earlier war may have
                    // ended within the last 8 turns, and our trust in the human must be below
                    // -0.2.
                    if (turnsToWait == 0) {
                        dare = true;
                    } else if (player.IsAI && pt.player.IsHuman) {
                        bool likelyToDefendAgainstUs = relations.IsAlliedDefensively(pt.player) || relations.IsAlliedOffensively(pt.player);
                        if (GameData.Current.DifficultyLevel >= DifficultyLevel.Hard && !likelyToDefendAgainstUs) {
                            // After a war there will be a cooldown, when AIs will not recruit other AIs against a Human
                            WarRecord wrd = relations.GetWarRecord(pt.player);
                            if (wrd == null || GameController.CurrentTurn - wrd.TurnFinished >= 8) {
                                double minTrust = -0.2;
                                if (GetTrust(pt.player) < minTrust) {
                                    dare = true;
                                }
                            }
                        }
                    }
                }

                // A dared target uses up both budgets, while a prepared one uses up only the
                // economic budget. The first target that fits neither stops the loop, so
                // lower-priority targets are not considered.
                if (dare) {
                    AttackThisTurn.Add(pt.player);
                    milLeft -= pt.milStr;
                    ecLeft -= pt.ecStr;
                } else if (pt.ecStr < ecLeft) {
                    PrepareToAttack.Add(pt.player);
                    ecLeft -= pt.ecStr;
                } else {
                    break;
                }
            }
        }

        private static void Monitor(string folder, string text) {
        }


        /// <summary>
        /// Candidate target with its priority and an estimated cost to fight it. The cost is the
        /// target's own strength s reduced by what others already commit against it: s²/(s+e).
        /// Example: military 100 with 100 committed against it costs 50, and with nothing committed
        /// it costs 100.
        /// </summary>
        class PotentialTarget {
            public Player player;
            public float attPri;
            public float milStr;
            public float ecStr;

            public PotentialTarget(Player p, float pri, WarStrength ws) {
                player = p;
                attPri = pri;
                milStr = ws.ourStrengthMil / (ws.ourStrengthMil + (float) ws.enemyTotalAgainstUsMil);
                milStr *= ws.ourStrengthMil;
                ecStr = ws.ourStrengthEc / (ws.ourStrengthEc + (float) ws.enemyTotalAgainstUsEc);
                ecStr *= ws.ourStrengthEc;
            }
        }

        /// <summary>
        /// p's strength is split among its active enemies plus one. Example: military 240 and one
        /// active enemy gives 120. Adding 20 committed against us gives 140, which exceeds 1.2 ×
        /// 100 = 120, so an immediate check returns true. ws is created here if no turn has run
        /// yet.
        /// </summary>
        public bool CareAboutWar(Player p, bool immediate) {
            int stre = IntellManager.GetMilitaryStrength(p);
            int stru = IntellManager.GetEconomicStrength(p);
            stre /= p.Relations.GetNumberOfActiveEnemies() + 1;
            stru /= p.Relations.GetNumberOfActiveEnemies() + 1;
            if (ws == null) {
                ws = new WarStrength(player);
            }
            if (immediate && stre + ws.enemyTotalAgainstUsMil > 1.2 * ws.ourStrengthMil) {
                // Much stronger than us militarily, could cause trouble soon
                return true;
            }
            if (stre + stru + ws.enemyTotalAgainstUsMil + ws.enemyTotalAgainstUsEc > 1.2 * (ws.ourStrengthMil + ws.ourStrengthEc) ) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Would we intervene if a friendlyish player got attacked by an enemy?
        /// </summary>
        /// <param name="attacker"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool HonorDefensiveAlliance(Player attacker, Player target) {
            // While peace turns with the attacker remain, we help only if we like the target at
            // least as much as the attacker, or if we are already hostile to the attacker (Attack,
            // PrepareToAttack or Weaken). Otherwise we always help.
            bool doIt = false;
            if (player.Relations.TurnsToKeepPeace(attacker) > 0) {
                if (GetLiking(target) >= GetLiking(attacker)) {
                    doIt = true;
                }
                DiplomaticStance ds = dipStance[attacker.Index];
                if (ds == DiplomaticStance.Attack || ds == DiplomaticStance.PrepareToAttack || ds == DiplomaticStance.Weaken) {
                    doIt = true;
                }
            } else {
                doIt = true; // Not at peace with attacker
            }
            return doIt;
        }

        /// <summary>
        /// Does our strategy want to attack this target?
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool ShouldAttack(Player p) {
            // OfferTerms counts as attacking because that stance is chosen while we are militarily
            // ahead in a war.
            DiplomaticStance ds = dipStance[p.Index];
            if (ds == DiplomaticStance.Attack) {
                return true;
            }
            if (ds == DiplomaticStance.ContinueWar || ds == DiplomaticStance.Crush || ds == DiplomaticStance.OfferTerms) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks run in order. The other player's combined strength must be at least 1.6 times
        /// ours. Then the threatened count from ThreatFromPlayer is compared with our population:
        /// 70% or more accepts and under 20% refuses; with a population of 1000 these limits are
        /// 700 and 200. Between them, we refuse if we stand above 60% of the conquest or SOH
        /// leader's percentage. Otherwise we accept when the players the other could help against
        /// are stronger than 1.5 times us.
        /// </summary>
        public bool WillingToBecomeVassal(Player other) {
            int meco = IntellManager.GetEconomicStrength(player);
            int mmil = IntellManager.GetMilitaryStrength(player);
            int strMe = meco + mmil;
            int oeco = IntellManager.GetEconomicStrength(other);
            int omil = IntellManager.GetMilitaryStrength(other);
            int strOther = oeco + omil;
            if (strOther < 1.6f * strMe) {
                return false;
            }
            int pop = player.Stats.GetValue(StatsRecorder.Stat.OwnPopulation);
            int numInQuestion;
            aiPlayer.IntellManager.ThreatFromPlayer(other, out numInQuestion);
            if (numInQuestion >= 0.7f * pop) {
                return true;
            }
            if (numInQuestion < 0.2f * pop) {
                return false;
            }

            Player vpr = Player.Players.Find(x => x.VPCounter.ConquestRank == 1);
            if (vpr != null) {
                int cp = vpr.VPCounter.ConquestVictoryPercent;
                // If we are the leader ourselves with a positive percentage, this test refuses as
                // well.
                if (player.VPCounter.ConquestVictoryPercent > 0.6f * cp) {
                    return false;
                }
            }

            Player sohr = Player.Players.Find(x => x.VPCounter.SOHRank == 1);
            if (sohr != null) {
                int ohr = sohr.VPCounter.SOHVictoryPercent;
                if (player.VPCounter.SOHVictoryPercent > 0.6f * ohr) {
                    return false;
                }
            }

            List<Player> willHelp = GetPlayersOtherCanHelpAgainst(other);
            int helpStr = 0;
            foreach (Player p in willHelp) {
                helpStr += IntellManager.GetMilitaryStrength(p);
                helpStr += IntellManager.GetEconomicStrength(p);
            }
            if (helpStr > strMe * 1.5f) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the real and potential enemies that the other player is free to fight and not
        /// defensively allied with, and whose IntellManager reports at least one settlement near
        /// the other player.
        /// </summary>
        public List<Player> GetPlayersOtherCanHelpAgainst(Player other) {
            List<Player> retVal = new List<Player>();
            foreach (Player ex in RealAndPotentialEnemies()) {
                if (ex == other) {
                    continue;
                }
                if (other.Relations.ShouldKeepPeaceWith(ex)) {
                    continue;
                }
                if (other.Relations.IsAlliedDefensively(ex)) {
                    continue;
                }
                int bord;
                if (ex.AIPlayer.IntellManager.SettlementsOtherIsNear(other, out bord) == 0) {
                    continue;
                }
                retVal.Add(ex);
            }
            return retVal;
        }

        public bool ShouldStopAttackingVassal(Player vassal, Player overlord) {
            // We never stop while we are targeting the overlord. Otherwise we stop only when our
            // stance toward the vassal seeks peace.
            if (AttackThisTurn.Contains(overlord) || PrepareToAttack.Contains(overlord)) {
                return false;
            }
            DiplomaticStance ds = GetStance(vassal);
            if (ds == DiplomaticStance.OfferEqualPeace ||
                ds == DiplomaticStance.OfferTerms ||
                ds == DiplomaticStance.SeekTerms) {
                    return true;
            }
            if (aiPlayer.IntellManager.NumSettlementsPlayerCanAttack(overlord) == 0) {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Acceptance is handed to the negotiator, and a decline costs liking. The Medium loss
        /// applies when the offer was a threat and we were the listener, or when the previous style
        /// was a threat and we were the proposer; &amp;&amp; binds before ||. Any other answer
        /// changes nothing.
        /// </summary>
        public void NegotiationConcluded(Negotiation neg, Response.ResponseType answer) {
            Player otherP = neg.Proposer == player ? neg.Listener : neg.Proposer;
            bool us = neg.Proposer == player;
            bool them = neg.Listener == player;
            if (answer == Response.ResponseType.Accept) {
                negotiator.AdjustAttitudeForAcceptance(neg);
            } else if (answer == Response.ResponseType.Decline) {
                if (neg.OfferStyle == Negotiation.OfferStyleType.Threat && them || neg.PreviousStyle == Negotiation.OfferStyleType.Threat && us) {
                        ReduceLiking(otherP, Feeling.Medium);
                } else {
                        ReduceLiking(otherP, Feeling.VSmall);
                }
            }
        }

        public void DefensiveAllianceNotHonoured(Player ally, Player attacker) {
            ReduceLiking(ally, Feeling.Large);
            ReduceTrust(ally, Feeling.Large);
        }

        public void DefensiveAllianceHonoured(Player ally, Player attacker) {
            IncreaseLiking(ally, Feeling.Small);
            IncreaseTrust(ally, Feeling.Medium);
        }

        public float GetTrust(Player p) {
            return trust[p.Index];
        }

        public float GetLiking(Player p) {
            return liking[p.Index];
        }

        /// <summary>
        /// The value is clamped to [-1, 1] regardless of the assertion, so the stored value stays
        /// in range even when the check fails.
        /// </summary>
        public void SetTrust(Player p, float val) {
            MyDebug.Assert(val >= -1 && val <= 1, "AI", "Trust value out of range " + val);
            trust[p.Index] = Utils.Clamp(val, -1f, 1f);
        }

        public void SetLiking(Player p, float val) {
            MyDebug.Assert(val >= -1 && val <= 1, "AI", "Liking value out of range " + val);
            liking[p.Index] = Utils.Clamp(val, -1f, 1f);
        }

        /// <summary>
        /// Example: liking 0.1 reduced by Large (0.35) becomes -0.25, while -0.8 reduced by Large
        /// is clamped to -1.
        /// </summary>
        public void ReduceLiking(Player p, Feeling amount) {
            float newLiking = liking[p.Index] - LikesToValue(amount);
            liking[p.Index] = Utils.Clamp(newLiking, -1f, 1f);
        }

        public void ReduceLiking(Player p, float amount) {
            float newLiking = liking[p.Index] - amount;
            liking[p.Index] = Utils.Clamp(newLiking, -1f, 1f);
        }

        public void IncreaseLiking(Player p, Feeling amount) {
            float newLiking = liking[p.Index] + LikesToValue(amount);
            liking[p.Index] = Utils.Clamp(newLiking, -1f, 1f);
        }

        public void IncreaseLiking(Player p, float amount) {
            float newLiking = liking[p.Index] + amount;
            liking[p.Index] = Utils.Clamp(newLiking, -1f, 1f);
        }

        public void ReduceTrust(Player p, Feeling amount) {
            float newTrust = trust[p.Index] - LikesToValue(amount);
            trust[p.Index] = Utils.Clamp(newTrust, -1f, 1f);
        }

        public void ReduceTrust(Player p, float amount) {
            float newTrust = trust[p.Index] - amount;
            trust[p.Index] = Utils.Clamp(newTrust, -1f, 1f);
        }

        public void IncreaseTrust(Player p, Feeling amount) {
            float newTrust = trust[p.Index] + LikesToValue(amount);
            trust[p.Index] = Utils.Clamp(newTrust, -1f, 1f);
        }

        public void IncreaseTrust(Player p, float amount) {
            float newTrust = trust[p.Index] + amount;
            trust[p.Index] = Utils.Clamp(newTrust, -1f, 1f);
        }

        public DiplomaticStance GetStance(Player p) {
            return dipStance[p.Index];
        }

        /// <summary>
        /// Do we want to make peace with this player?
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool WantsPeace(Player p) {
            DiplomaticStance ds = dipStance[p.Index];
            return ds == DiplomaticStance.OfferEqualPeace || ds == DiplomaticStance.OfferTerms || ds == DiplomaticStance.SeekTerms; 
        }

        /// <summary>
        /// Coarse step sizes for liking and trust changes, turned into numbers by LikesToValue.
        /// </summary>
        public enum Feeling {
            VSmall, Small, Medium, Large, Huge
        }

        /// <summary>
        /// An unknown value returns 0, so the caller's liking or trust is left unchanged.
        /// </summary>
        public static float LikesToValue(Feeling amount) {
            switch (amount) {
                case Feeling.VSmall:
                    return 0.05f;
                case Feeling.Small:
                    return 0.1f;
                case Feeling.Medium:
                    return 0.2f;
                case Feeling.Large:
                    return 0.35f;
                case Feeling.Huge:
                    return 0.6f;
                default:
                    MyDebug.Assert(false, "AI", "Unknown Feeling amount " + amount);
                    return 0;
            }
        }

        /// <summary>
        /// These three delegate to the evaluators with our player, so costs and values are measured
        /// from this player's point of view.
        /// </summary>
        public float GetItemCost(NegotiationItem ni, bool useRelationship) {
            return OfferEvaluator.CostToGiveItem(ni, player, useRelationship);
        }

        public float GetItemValue(NegotiationItem ni, bool useRelationship) {
            return OfferEvaluator.ValueOfReceivedItem(ni, player, useRelationship);
        }

        public float ValueOfItemSet(IEnumerable<NegotiationItem> items, bool giving, bool useRelationship) {
            return Negotiator.ValueOfItemSet(items, player, giving, useRelationship);
        }

        /// <summary>
        /// Array.Resize keeps existing entries, and new indices start at 0 liking, 0 trust and
        /// Neutral. Example: growing from 4 to 6 players initialises indices 4 and 5. When
        /// shrinking, the loop does not run and the trailing entries are dropped.
        /// </summary>
        public void OnNumPlayersChanged() {
            int oldPc = trust.Length;
            int pc = Player.Players.Count;
            Array.Resize(ref trust, pc);
            Array.Resize(ref liking, pc);
            Array.Resize(ref dipStance, pc);
            for (int i = oldPc; i < pc; ++i) {
                trust[i] = 0;
                liking[i] = 0;
                dipStance[i] = DiplomaticStance.Neutral;
            }
        }

        /// <summary>
        /// A lazy sequence: the coalition enemies from the latest snapshot (none before the first
        /// turn), then attack targets, then prepared targets, then expected attackers not already
        /// listed as targets. It reads the lists at enumeration time, so the result depends on when
        /// it is iterated within a turn.
        /// </summary>
        public IEnumerable<Player> RealAndPotentialEnemies() {
            if (ws != null) {
                foreach (int pi in ws.enemyIndexList) {
                    yield return Player.Players[pi];
                }
            }
            foreach (Player p in AttackThisTurn) {
                yield return p;
            }
            foreach (Player p in PrepareToAttack) {
                yield return p;
            }
            foreach (Player p in ExpectedToAttack) {
                if (AttackThisTurn.Contains(p) || PrepareToAttack.Contains(p)) {
                    continue;
                }
                yield return p;
            }
        }

    }
}
