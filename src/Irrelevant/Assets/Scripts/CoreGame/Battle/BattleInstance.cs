using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    public class BattleInstance
    {
        // Variables
        public string Name = "xxx";
        public Terrain.SPos SeedPoint;
        public int Top, Left, Bottom, Right;
        public List<Terrain.SPos> Hexes = new List<Terrain.SPos>();
        public List<UnitStack> Stacks = new List<UnitStack>();
        public List<Player> Players = new List<Player>(); 
        public SoldierGridManager SoldierGrid;
        public bool PredictOnly;
        public Side Attackers { get; private set; }
        public Side Defenders { get; private set; }
        public bool Over = false;
        public bool InMoppingUpPhase = false;
        public bool Finalized = false;
        public bool AttackerWon = false;
        public bool DefenderWon = false;
        public bool ResultInconclusive = false;
        public int OverFrame = 0;
        public int MoppingUpFramesLeft = 0;
        public float ProportionOver = 0;
        public bool SettlementFell = false;
        public bool ForcedEnd { get { return !AttackerWon && !DefenderWon; } }
        public BattleIndicator Indicator;
        public BattleReportData BattleReport;
        public Settlement Settlement;
        public bool AttackerOwnsSettlement;
        public SettlementDefences Defences;
        public bool IsAttackOnSettlement;
        public QuickBattle QuickBattle;
        public bool IsQuickBattle { get { return QuickBattle != null; } }

        // Privates
        private Terrain.SMap map;
        private bool stackAdded = false; // Set to true when stack added to battle
        private bool mustTestOver = false;
        private int lastKillTime = 0;
        private int lastJoinerTime = 0;
        private int startTime;

        // Construction
        public BattleInstance(Terrain.SPos p, bool predict, bool quickBattle)
        {
            PredictOnly = predict;
            SeedPoint = p;
            map = Terrain.SMap.Current;
            if (!PredictOnly)
            {
                // Set up battle arrangement for specific hex
                if (quickBattle) QuickBattle = new QuickBattle(this);
                else SoldierGrid = new SoldierGridManager();
            }

            // Determine terrain bounds
            Top = Bottom = p.Y;
            Left = Right = p.X;

            Hexes.Add(p);
            if (!PredictOnly)
            {
                // The seed hex is marked as a battle hex but, unlike IncludeHex, it is not marked
                // occupied.
                HexAccessManager.MarkBattleHex(p);
                if (!IsQuickBattle) SoldierGrid.AddHex(p);
                startTime = GameController.PhaseLogicFrame;
            }
        }

        // Inclusion methods
        public bool Includes(Terrain.SPos p)
        {
            // The bounding box test rejects most hexes cheaply before the linear search through
            // Hexes.
            if (p.Y < Top || p.Y > Bottom) return false;
            if (p.X < Left || p.X > Right) return false;
            return Hexes.Exists(x => x == p);
        }

        public bool IsAdjacent(Terrain.SPos p)
        {
            // The bounds are widened by one hex because an adjacent hex can lie just outside the
            // box.
            if (p.X < Left - 1) return false;
            if (p.X > Right + 1) return false;
            if (p.Y < Top - 1) return false;
            if (p.Y > Bottom + 1) return false;

            foreach (Terrain.SPos h in Hexes)
                if (p.IsAdjacent(h)) return true;

            return false;
        }

        public void IncludeHex(Terrain.SPos p)
        {
            // A hex added twice is warned about and ignored, so Hexes never holds duplicates.
            if (Includes(p)) { MyDebug.Warning("Battle", "Attempting to include hex in battle twice"); return; }
            if (p.X < Left) Left = p.X; if (p.X > Right) Right = p.X;
            if (p.Y < Top) Top = p.Y; if (p.Y > Bottom) Bottom = p.Y;
            Hexes.Add(p);
            if (!PredictOnly)
            {
                HexAccessManager.MarkBattleHex(p);
                if (SoldierGrid != null)
                    SoldierGrid.AddHex(p); // SM can be null if quick battle
                GameWorldController.MarkHexOccupied(p);
            }
        }

        // Add a stack to the battle
        public void AddStackToPredictedBattle(UnitStack st)
        {
            if (!PredictOnly)
                MyDebug.Error("Battle", "Adding stack for prediction to non predicted battle");

            AddStack(st);
        }

        public void AddStack(UnitStack st)
        {
            if (!PredictOnly)
            {
                // One of the stack hexes must be included in battle
                if (!Hexes.Contains(st.LastMapPos) && !Hexes.Contains(st.NextMapPos))
                    MyDebug.Error("Battle", "Adding stack but hex not included");

                // These checks only log errors and let the add go ahead; only the stack without
                // elements case returns early.
                if (st.UnderBattleController) { MyDebug.Error("Battle", "Adding stack to battle when already in battle " + st + " " + st.LastMapPos); Debug.LogError("Adding stack to battle when already in battle " + st + " " + st.LastMapPos); }
                if (Over) { MyDebug.Error("Battle", "Adding stack to battle that is over"); Debug.LogError("Adding stack to battle that is over " + st + " " + st.LastMapPos); }
                if (InMoppingUpPhase) { MyDebug.Error("Battle", "Adding stack to battle that is mopping up"); Debug.LogError("Adding stack to battle that is mopping up " + st + " " + st.LastMapPos); }
                if (HexAccessManager.HexOverstacked(st.LastMapPos)) { MyDebug.Error("Battle", "Overstacked stack included in battle " + st.ToString() + ToString()); Debug.LogError("Overstacked stack included in battle " + st.ToString() + ToString()); }
                if (!IsQuickBattle && !st.ForceUseElements) { MyDebug.Error("Battle", "Stack without elements included in non quick battle " + st.ToString() + ToString()); Debug.LogError("Stack without elements included in non quick battle " + st.ToString() + ToString()); return; }
            }

            // Identify whether adding stack as attacker or defender
            bool attackerSide = GetOrAssignSideForPlayer(st.Player);
            
            // NOTE: compares player rather than unit in case of units of same player of different status in battle
            // Should be okay in predict only battles, as battle must be in battle already to join, and 
            // therefore will already have player identified.
            // Could be allies initiating battle, but non combatants irrelevant

            Stacks.Add(st);
            stackAdded = true;

            if (!PredictOnly)
            {
                st.JoinedBattle(this);

                Side ourSide, theirSide;
                if (!attackerSide)
                { ourSide = Defenders; theirSide = Attackers; }
                else
                { ourSide = Attackers; theirSide = Defenders; }

                ourSide.AddStack(st);

                List<Control.BattleUnit> bggList = new List<Control.BattleUnit>();
                foreach (GameUnit gu in st.Units)
                {
                    gu.JoinedBattle(this);
                   
                    // Create battle unit that scores if in battle
                    Control.BattleUnit bgg = new Control.BattleUnit(gu, st, ourSide.Controller, attackerSide);
                    bggList.Add(bgg);

                    ourSide.Controller.AddOwnUnit(bgg);
                    // theirSide is null while only defenders exist; those units are added as
                    // enemies later, when the attacker side is created.
                    if (theirSide != null) theirSide.Controller.AddEnemyUnit(bgg);
                }

                if (bggList.Count > 0)
                {
                    Control.BattleGroup gr = new Control.BattleGroup(bggList);
                    ourSide.Battlegroups.Add(gr);
                    Control.BattleGroup.UpdateGroups(ourSide.Battlegroups);
                }
                
                if (BattleReport != null) BattleReport.AddStack(st, ourSide == Attackers);
                
                if (Indicator != null) Indicator.StrengthChanged();
                ExecutionPhaseHUD.NotifyBattleStrengthChanged(this);

                lastJoinerTime = GameController.PhaseLogicFrame;

                // The settlement assault flag is only ever raised here, never cleared, and only by
                // attackers who do not own the settlement.
                if (Settlement != null && !AttackerOwnsSettlement && !IsAttackOnSettlement && ourSide == Attackers)
                    IsAttackOnSettlement = IsAttackingSettlement(st);
            }
        }

        // Determines whether this battle includes the given stack
        public bool IncludesStack(UnitStack st)
        {
            return Stacks.Contains(st);
        }

        /// <summary>
        /// This just returns if the player is involved in the battle (either as attacker or defender)
        /// </summary>
        public bool CanJoinBattle(UnitStack st)
        {
            // Test if stack has compatible path to get here
            if (!PredictOnly)
            {
                if (!st.ForceUseElements && !IsQuickBattle)
                {
                    MyDebug.Warning("Battle", "Stack without elements adjacent to battle " + st + " " + ToString());
                    return false;
                }

                // Human players may not join a quick battle.
                if (IsQuickBattle && st.Player.IsHuman) return false;
                if (Over || InMoppingUpPhase) return false;
            }
            if (st.UnderBattleController || !st.CanBeAttacked()) return false;

            return CanJoinBattle(st.Player);
        }

        public bool CanJoinBattle(Player joiningPlayer)
        {
            // Can always join if already included
            if (Stacks.Exists(x => x.Player == joiningPlayer)) return true;
            
            // Until both sides exist, any player is allowed in; GetOrAssignSideForPlayer then
            // picks the side.
            if (Attackers == null || Defenders == null) return true;

            // If is there as non combat, then still says can join because will never fight
            // Otherwise, check whether any enemies fight.
            bool attackersNotFight = true, attackersNotFightTogether = true;
            bool defendersNotFight = true, defendersNotFightTogether = true;

            if (Attackers != null)
            {
                foreach (Player ap in Attackers.Players)
                {
                    if (!DipHelper.CanFightTogether(joiningPlayer, ap)) attackersNotFightTogether = false;
                    if (!DipHelper.CanFight(joiningPlayer, ap)) attackersNotFight = false;
                }
            }

            if (Defenders != null)
            {
                foreach (Player dp in Defenders.Players)
                {
                    if (!DipHelper.CanFightTogether(joiningPlayer, dp)) defendersNotFightTogether = false;
                    if (!DipHelper.CanFight(joiningPlayer, dp)) defendersNotFight = false;
                }
            }

            // Can join if you are an ally of the defenders, or you are an ally of the attackers
            bool canFightAsAttackers = attackersNotFight && defendersNotFightTogether;
            bool canFightAsDefenders = defendersNotFight && attackersNotFightTogether;

            // Onlookers can't fight in a battle
            if (attackersNotFight && defendersNotFight) return false;

            if (canFightAsAttackers || canFightAsDefenders)
                return true;

            return false;
        }
        
        public void CheckAndIncludeSettlement()
        {
            if (Settlement != null) return;

            Settlement newSettlement = null;

            foreach(SPos p in Hexes)
                if (Settlement.Map[p])
                {
                    Settlement set = Settlement.GetSettlementAt(p);
                    if (!CanJoinBattle(set.Owner)) continue;
                    newSettlement = set;
                    break;
                }
            if (newSettlement != null) // If there is a settlement here that we can fight, add it
                AddSettlement(newSettlement);
        }
        
        // Looks after firing and hit testing
        public void Update(float time)
        {
            int frame = GameController.PhaseLogicFrame;
            // ProportionOver is elapsed logic frames over the frame limit; BattleMaxTime is
            // converted from seconds to frames by dividing by 1/15 s, so 60 s gives 900 frames and
            // 450 frames elapsed gives 0.5.
            ProportionOver = (frame - startTime) / (CombatRules.BattleMaxTime / GameController.LogicalStepTime);

            if (InMoppingUpPhase)
            {
                // Mopping up runs a fixed frame count set in TestOver, 150 frames, about ten
                // seconds at 15 frames per second, before Over is set; units keep being updated
                // during that time.
                MoppingUpFramesLeft--;
                if (MoppingUpFramesLeft <= 0)
                { Over = true; OverFrame = GameController.PhaseLogicFrame; }
            }
            else  // Only test if not in mopping up
            {
                // A pending TestOver replaces the settlement and timeout checks for that frame;
                // they run again on the next frame.
                if (mustTestOver) { TestOver(); mustTestOver = false; }
                else
                {
                    // Offsetting by 10 spreads the settlement check to frames 10, 30, 50 and so
                    // on, every 20 frames, rather than running it every frame.
                    if ((GameController.PhaseLogicFrame + 10) % 20 == 0) TestOverAsSettlementFallen();
                    if (!Over && !InMoppingUpPhase) TestTimedOut();
                }
            }
            
            if (!Over) // No updates if over (but still allow battle mopping up control)
            {
                if (IsQuickBattle)
                {
                    // Quick battles advance once every 15 logic frames, about once a second,
                    // rather than every frame.
                    if (frame % 15 == 0) QuickBattle.Update();
                }
                else
                {
                    if (Players.Count > 0) // Units die in different frames, so this needs to be updated regardless
                        UpdateForPlayer(0); // Assignment of tasks to units

                    if (Defences != null) Defences.Update(time); // Defence in depth
                }

                // stackAdded is cleared only after the update has seen it, so every
                // controller gets one forced RareUpdate in the frame after a stack joins.
                stackAdded = false;
            }
        }

        // Called right at the end once everything is determined
        public void PostBattle()
        {
            MyDebug.Info("Battle","Battle at " + SeedPoint + " over at " + GameController.PhaseLogicFrame);

            // Hide indicator after battle
            if (Indicator != null) ExecutionPhaseHUD.BattleOver(Indicator);
            Indicator = null;

            if (!IsQuickBattle)
            {
                // Make sure all remaining projectiles are freed
                ProjectileManager.FreeAllInBattle(SoldierGrid);
            }

            OnEndBattleForAllStacks();

            if (SoldierGrid != null) SoldierGrid.FreeAll();

            if (BattleReport != null)
            {
                BattleReport.AttackerWon = AttackerWon;
                BattleReport.DefenderWon = DefenderWon;

                // Each primary records the result against the other; a missing war record, for
                // example between players not at war, is skipped.
                WarRecord wrAtt = Attackers.Primary.Relations.GetWarRecord(Defenders.Primary);
                if (wrAtt != null) wrAtt.RecordBattleResults(BattleReport, true);

                WarRecord wrDef = Defenders.Primary.Relations.GetWarRecord(Attackers.Primary);
                if (wrDef != null) wrDef.RecordBattleResults(BattleReport, false);
            }

            // Record passive stats
            Attackers.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesFought, 1);
            Defenders.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesFought, 1);

            if(AttackerWon)
            {
                Attackers.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesWon, 1);
                Defenders.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesLost, 1);
            }
            else if(DefenderWon)
            {
                Attackers.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesLost, 1);
                Defenders.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesWon, 1);
            }

            // Record kills and losses for the attacking players
            if(BattleReport != null)
            foreach(BattleReportData.StackData sd in BattleReport.AttackerStacks)
            {
                StatsRecorder s = Player.Players[sd.PlayerID].Stats;
                foreach (BattleReportData.UnitData u in sd.Units)
                {
                    s.AddToValue(StatsRecorder.Stat.EnemySoldiersKilled, u.Kills);
                    s.AddToValue(StatsRecorder.Stat.OwnSoldiersKilled, u.Losses);
                }
            }

            // Record achievements if the battle involved the HP
            if (Players.Contains(GameController.CurrentPlayer))
                Achievement.OnBattleOver(this);

            Finalized = true;
        }

        // Return an id representing who is opposing the player
        internal int GetAllianceID(Player player)
        {
            // Alliance 0 is defenders and 1 is attackers; a player found on neither side is
            // reported as an attacker.
            if (Defenders.Players.Contains(player)) return 0;
            return 1; // Attacker
        }

        public void CreateBattleReport()
        {
            BattleReportData brd = new BattleReportData(Name, SeedPoint);
            brd.PrimaryAttackerIndex = Attackers.Primary.Index;
            brd.PrimaryDefenderIndex = Defenders.Primary.Index;
            foreach (UnitStack u in Attackers.Stacks) brd.AddStack(u, true);
            foreach (UnitStack u in Defenders.Stacks) brd.AddStack(u, false);
            BattleReport = brd;
        }

        public bool IsNavalBattle()
        {
            if (IsAttackOnSettlement) return false;
            // This checks the attackers' naval count but the defenders' total unit count; a naval
            // battle needs more than half the units on each side to be naval.
            if (Attackers.TotalStartingNavalUnits == 0 || Defenders.TotalStartingUnits == 0) return false;

            if (Attackers.TotalStartingNavalUnits > Attackers.TotalStartingUnits - Attackers.TotalStartingNavalUnits &&
                Defenders.TotalStartingNavalUnits > Defenders.TotalStartingUnits - Defenders.TotalStartingNavalUnits)
                return true;
            return false;
        }


        // Called when a unit has lost everyone in battle - just updates local stuff
        public void NotifyUnitRoutedOrDestroyed(GameUnit gu)
        {
            Defenders.Controller.NotifyUnitRoutedOrDestroyed(gu);
            Attackers.Controller.NotifyUnitRoutedOrDestroyed(gu);

            mustTestOver = true;

            // BattleAlliance 0 means the unit was a defender, so only that side's strength is
            // recounted.
            if (gu.BattleAlliance == 0)
                Defenders.UpdateStrength(this);
            else
                Attackers.UpdateStrength(this);

            if (Indicator != null) Indicator.StrengthChanged();
            ExecutionPhaseHUD.NotifyBattleStrengthChanged(this);
        }

        public void NotifyCassualty(GameUnit gu)
        {
            // Casualties that arrive after PostBattle are dropped so the report and the strength
            // totals stay fixed.
            if (Finalized) { MyDebug.Error("Battle","Hit made after battle finished"); return; }

            if (gu.BattleAlliance == 0)
                Defenders.UpdateStrength(this);
            else
                Attackers.UpdateStrength(this);

            if (Indicator != null) Indicator.Hit(gu.BattleAlliance);
            ExecutionPhaseHUD.NotifyBattleStrengthChanged(this);

            lastKillTime = GameController.PhaseLogicFrame;
        }
        
        public void BuildingOrWallDestroyed(BuildingCollisionObject bco)
        {
            if (Defences != null)
                Defences.BuildingOrWallDestroyed(bco);
        }

        // Analytics
        public IEnumerable<GameUnit> EnemyUnits(Player p) 
        {
            Side s = (Attackers.Players.Contains(p) ?  Attackers : Defenders);
            var l = s.Controller.EnemyUnits;
            for (int i = 0; i < l.Count; i++) yield return l[i].Unit;
        }
        public IEnumerable<GameUnit> OwnUnits(Player p)
        {
            Side s = (Attackers.Players.Contains(p) ? Attackers : Defenders);
            var l = s.Controller.OwnUnits;
            for (int i = 0; i < l.Count; i++) if (l[i].Unit.ControllingPlayer == p) yield return l[i].Unit;
        }
        public IEnumerable<GameUnit> AlliedUnits(Player p)
        {
            Side s = (Attackers.Players.Contains(p) ? Attackers : Defenders);
            var l = s.Controller.OwnUnits; 
            for (int i = 0; i < l.Count; i++) yield return l[i].Unit;
        }
        public IEnumerable<BattleUnit> OwnBattleUnits(Player p)
        {
            Side s = (Attackers.Players.Contains(p) ? Attackers : Defenders);
            var l = s.Controller.OwnUnits;
            for (int i = 0; i < l.Count; i++) if (l[i].Unit.ControllingPlayer == p) yield return l[i];
        }
        public override string ToString()
        {
            return "Battle at " + SeedPoint + " Players " + Players.Count + " Stacks " + Stacks.Count;
        }


        // -- private -------------
        // Keep track of players and stacks involved
        // Return side for player
        private bool GetOrAssignSideForPlayer(Player p)
        {
            if (!Players.Contains(p)) Players.Add(p);

            Side ourSide, theirSide;
            // The first player to arrive always becomes a defender; anyone who can fight alongside
            // the primary defender also joins the defenders, and every other player becomes an
            // attacker.
            if (Defenders == null || 
                DipHelper.CanFightTogether(p, Defenders.Primary)) // If undecided on side, will be defenders
            {
                if (Defenders == null)
                {
                    Control.BattlePlayerController bp = new Control.BattlePlayerController(this);
                    bp.IsAttacker = false;
                    Defenders = new Side(p, bp, this);
                }
                else
                    Defenders.AddPlayer(p);

                ourSide = Defenders; theirSide = Attackers;
            }
            else
            {
                if (Attackers == null)
                {
                    Control.BattlePlayerController bp = new Control.BattlePlayerController(this);
                    bp.IsAttacker = true;
                    Attackers = new Side(p, bp, this);

                    ourSide = Attackers; theirSide = Defenders;

                    // Add in all the defenders relative to attackers who are already involved
                    foreach (BattleUnit bu in theirSide.Controller.OwnUnits)
                        bp.AddEnemyUnit(bu);
                }
                else     // Add to attackers
                {
                    if (!DipHelper.CanFightTogether(p, Attackers.Primary))
                        MyDebug.Error("Battle","Player wrongly entering battle as attacker ally " + p + " at " + ToString());

                    ourSide = Attackers; theirSide = Defenders;
                    ourSide.AddPlayer(p);
                }
            }

            // True means the player is on the attacking side; the caller uses this to choose
            // ourSide and theirSide.
            return ourSide == Attackers;
        }

        private void UpdateForPlayer(int p)
        {
            // One rare feed per second
            bool rareUpdate = (p + GameController.PhaseLogicFrame) % 40 == 0;

            // Attackers and Defenders sides will never overlap
            // Side can have 0 allies, just no enemies
            if (rareUpdate || stackAdded)
            {
                Defenders.Controller.RareUpdate();
                Attackers.Controller.RareUpdate();
            }

            // Frequent updates always needed
            Defenders.Controller.FrequentUpdate();
            Attackers.Controller.FrequentUpdate();
        }

        private void TestOver()
        {
            // Attackers always count the hidden garrison, while defenders count it only in a
            // settlement assault.
            bool att = Attackers.HasUnitsLeft(true);
            bool def = Defenders.HasUnitsLeft(IsAttackOnSettlement);
            
            // The second operand uses Defenders.HasUnitsLeft rather than a combat check, so a
            // defending garrison that only hides still counts as combat left.
            bool combat = Attackers.HasCombatUnitsLeft(true) || Defenders.HasUnitsLeft(IsAttackOnSettlement);  // Could be garrison that just hides
            // In a walled settlement assault where the owner is defending, the defenders are never
            // judged beaten here; the fight can only end by the settlement falling or by timeout.
            if (Settlement != null && Settlement.WallLevel > 0 && IsAttackOnSettlement) // If there are walls, and thea attackers haven't set up siege, then can pantomime a siege battle
                if (Defenders.Players.Contains(Settlement.Owner)) def = true; // Its a battle in the city, means that settlement isn't over

            if ((!att || !def || !combat))
            {
                InMoppingUpPhase = true;
                MoppingUpFramesLeft = 150;

                // If there are neither enemy combat nor enemy combat units left, its not conclusive
                if (combat)
                {
                    // The battle is over, the attackers won
                    if (att)
                        AttackerWon = true;
                    else
                        DefenderWon = true;
                }
            }

            if (InMoppingUpPhase) ResultInconclusive = false; // If mopping up already assume one won, so not inconclusive
        }

        private void TestOverAsSettlementFallen()
        {
            if (Settlement == null) return;
            if (TestSettlementFallen())
            {
                // The fall ends the battle at once with no mopping up, and the attackers win.
                Over = true;
                OverFrame = GameController.PhaseLogicFrame;
                ResultInconclusive = false;
                AttackerWon = true;
                SettlementFell = true;
            }
        }

        /// <summary>
        /// Settlement falls if:
        /// - We are a settlement battle
        /// - All defenders are routed, and one attacker has approached with melee
        /// - There is at least one breach, and the breaching units in question are the only ones left 
        ///   capable of fighting, indicated by the existence of governing PlayOptionAttackBreach with
        ///   no equivalent PlayOptionDefendBreach
        /// </summary>
        private bool TestSettlementFallen()
        {
            if (Settlement == null) return false;
            if (IsQuickBattle) return QuickBattle.SettlementHasFallen;

            // In a non-quick battle without any breach, the settlement can never fall, even with
            // every defender routed; Defences is assumed non-null here.
            if (Defences.breaches.Count == 0) return false;

            if (!Defenders.HasUnitsLeft(true))
            {
                bool attackerOk = false;
                foreach (BattleUnit bu in Attackers.BattleUnits())
                {
                    UnitType ut = bu.Unit.UnitType;
                    // Only a mobile combat attacker can take the settlement; non-combat and static
                    // units do not count.
                    if (!ut.NonCombat && !ut.IsStaticInBattle) attackerOk = true;
                }
                if (attackerOk) return true;
                
            }
            

            // If attackers are the only ones left that can fight, and there are no defenders who options in their breach, then the attackers win
            foreach (BattleUnit bu in Attackers.BattleUnits())
            {
                if (bu.AssignedTo != null && bu.AssignedTo is Control.PlayOptions.PlayOptionAttackBreach)
                {
                    Control.PlayOptions.PlayOptionAttackBreach po = bu.AssignedTo as Control.PlayOptions.PlayOptionAttackBreach;
                    // The breach counts only once an attacker assigned to it has actually entered
                    // it and no defender is assigned to that same breach.
                    if (Defences.UnitHasEnteredBreach(bu.Unit, po.Breach))
                    {
                        bool defendersExist = false;
                        foreach (BattleUnit du in Defenders.BattleUnits())
                        {
                            if (du.AssignedTo != null && du.AssignedTo is Control.PlayOptions.PlayOptionDefendBreach)
                            {
                                Control.PlayOptions.PlayOptionDefendBreach dpo = du.AssignedTo as Control.PlayOptions.PlayOptionDefendBreach;
                                if (dpo.Breach == po.Breach) { defendersExist = true; break; }
                            }
                        }

                        // If there are no defenders present under that breach, then the settlement has fallen
                        if (!defendersExist) return true;
                    }
                }
            }
            return false;
        }

        // Battles are always ongoing if both sides are equivalent - predatory battles
        // can only be ended by the timeout, and only if attackers havent killed anyone
        private void TestTimedOut()
        {
            int frame = GameController.PhaseLogicFrame;

            // killsStopped is true only when at least one kill has happened and none
            // for longer than BattleNoKillTimeout frames; a battle with no kills at all never ends
            // through this path, only through BattleMaxTime.
            bool killsStopped = lastKillTime != 0 && (frame - lastKillTime) > CombatRules.BattleNoKillTimeout / GameController.LogicalStepTime;
            bool lostTime = (frame - startTime) > CombatRules.BattleMaxTime / GameController.LogicalStepTime;
            
             // If time since start is exceeded or no kills are being made time, and there were recent joiners, end the battle. Otherwise wait and time out later.
            if (lostTime || killsStopped)
                if (frame - lastJoinerTime >= CombatRules.BattleMinTimeAfterJoiner / GameController.LogicalStepTime)
                {
                    Over = true;
                    // A timeout never has a winner, so ForcedEnd reads true and PostBattle skips
                    // the won and lost statistics.
                    AttackerWon = DefenderWon = false;
                    ResultInconclusive = true;
                    OverFrame = GameController.PhaseLogicFrame;
                }
        }

        // Called when the battle is over to update everything
        private void OnEndBattleForAllStacks()
        {
            // Leaders are processed before any stack's PostBattle; on a draw, both won and lost
            // are false for each side.
            Attackers.PostBattleForLeaders(AttackerWon, DefenderWon);
            Defenders.PostBattleForLeaders(DefenderWon, AttackerWon);
            
            if (ResultInconclusive)
            {
                // All units come out of battle, but no winners or losers
                foreach (UnitStack u in Defenders.Stacks) u.PostBattle(false, false);
                foreach (UnitStack u in Attackers.Stacks) u.PostBattle(false, false);
            }
            else
            {
                // This branch also covers a mopping up end with no winner, where neither flag is
                // set, so the defenders are treated as winners.
                Side winner = (AttackerWon ? Attackers : Defenders);
                Side loser = (AttackerWon ? Defenders : Attackers);

                // Set losers first because their wounding level affects whether winners can absorb losses
                foreach (UnitStack u in loser.Stacks)
                    u.PostBattle(false, true);

                foreach (UnitStack u in winner.Stacks)
                    u.PostBattle(true, false);
            }
        }

        private void AddSettlement(Settlement set)
        {
            Settlement = set;
            // AddSettlement assumes an Attackers side already exists; it is only reached from
            // CheckAndIncludeSettlement after stacks have joined.
            AttackerOwnsSettlement = Attackers.Players.Contains(set.Owner);

            List<SPos> addedHexes = new List<SPos>();

            // Add settlement hexes
            List<SPos> secHexes = set.GetCoveredHexes();
            foreach (SPos h in secHexes) 
            {
                if (!Hexes.Contains(h)) { IncludeHex(h); addedHexes.Add(h); }
            }

            // Include hexes around the settlement in this battle, so stacks coming from the sides will be included
            List<SPos> closeHexes = SettlementHelper.GetHexesWithin(set, 2); 
            foreach (SPos h in closeHexes)
            {
                if (!Hexes.Contains(h))
                {
                    // A neighbouring hex that already belongs to another battle is left out, so no
                    // hex is shared between two real battles; predicted battles ignore this.
                    if (PredictOnly || !HexAccessManager.IsBattleHex(h))
                    {
                        IncludeHex(h);
                        addedHexes.Add(h);
                    }
                }
            }

            // For all added hexes, check for a stack and join it to battle
            foreach (SPos h in addedHexes)
            {
                List<UnitStack> stackList = null;

                if (PredictOnly)
                    stackList = new List<UnitStack>(HexAccessManager.GetAllMovingThrough(h));
                else
                {
                    List<UnitStack> s = HexAccessManager.StacksInHex(h);
                    // A copy of the hex's stack list is taken because AddStack changes the hex
                    // assignments while we iterate.
                    if (s != null) stackList = new List<UnitStack>(s); // Battles modify stack assignments, causes queue error without copies
                    else continue; // If it is null, then skip straight to next hex
                }

                foreach (UnitStack st in stackList)
                {
                    if (Stacks.Contains(st)) continue;

                    if (!CanJoinBattle(st)) continue;
                    if (!PredictOnly && HexAccessManager.HexOverstacked(st.LastMapPos)) continue;

                    // If the stack is near being in the settlement, it will be peeled of so it won't be counted as part of the settlement
                    if (st.IsMovingAwayFrom(Settlement.Square))
                    {
                        // Use current or next hex, depending on whether just left someplace or already heading out
                        SPos target = (st.NextMapPos != st.LastMapPos ? st.NextMapPos : st.NextHexInTurnPath());
                        if (SettlementHelper.DistanceToSettlement(Settlement, target) > 2) continue;
                    }

                    AddStack(st);
                }
            }

            if (!PredictOnly)
            {
                Defences = new SettlementDefences(this, set);

                // Determine if any stacks are to besiege the settlement
                foreach (UnitStack st in Stacks)
                    if (Attackers.Players.Contains(st.Player))
                        if (IsAttackingSettlement(st)) IsAttackOnSettlement = true;
            }
        }

        // Returns true if the stacks turn path gets it into the settlement
        private bool IsAttackingSettlement(UnitStack st)
        {
            if (st.TurnPath == null) return false;
            foreach (SPos p in st.TurnPath)
                if (Settlement.Map[p] && Settlement.Map.Get(p) == Settlement) return true;
            return false;
        }

        public class Side
        {
            public List<Player> Players = new List<Player>();
            public List<UnitStack> Stacks = new List<UnitStack>();
            public List<BattleGroup> Battlegroups = new List<BattleGroup>(); // An equivalent structure to play options, where groups of units can be tied to one idea

            public Player Primary;
            public BattlePlayerController Controller;

            public float InitialStrength = 0;
            public float CurrentStrength = 0;
            public int TotalNumber = 0;
            public int TotalStartingUnits = 0;
            public int TotalStartingNavalUnits = 0;

            private BattleInstance battle;

            public Side(Player p, BattlePlayerController bp, BattleInstance bi)
            {
                battle = bi;
                Primary = p;
                Players.Add(p);
                Controller = bp;
                bp.OwnSide = this;

                // This test is always false while the constructor runs, because Attackers is
                // assigned only after Side returns; the caller sets IsAttacker beforehand.
                if (this == bi.Attackers) bp.IsAttacker = true;
            }

            public void AddStack(UnitStack st)
            {
                Stacks.Add(st);
                foreach (GameUnit gu in st.Units)
                {
                    float str = StackHelper.GetBattleStrength(gu);
                    InitialStrength += str;
                    CurrentStrength += str;

                    TotalNumber += gu.NumLiveElements;
                }

                TotalStartingUnits += st.NumUnits;
                if (st.IsNaval)
                    TotalStartingNavalUnits += st.NumUnits;
            }

            public void UpdateStrength(BattleInstance bi)
            {
                // Alliance is attacker is 1, defender 0
                float str = 0;
                int num = 0;
                foreach (BattleUnit bu in Controller.OwnUnits)
                {
                    str += StackHelper.GetBattleStrength(bu.Unit);
                    num += bu.Unit.NumLiveElements;
                }

                // Strength and live count are rebuilt from the controller's remaining units;
                // InitialStrength and the starting unit counts stay as they were when the battle
                // started.
                CurrentStrength = str;
                TotalNumber = num;
            }

            public IEnumerable<BattleUnit> BattleUnits() 
            {
                return Controller.OwnUnits; 
            }

            public bool HasUnitsLeft(bool includeHiddenGarrison) { return Controller.HasAnyUnitsLeft(includeHiddenGarrison); }
            public bool HasCombatUnitsLeft(bool includeHiddenGarrison) { return Controller.HasCombatUnitsLeft(includeHiddenGarrison); }

            internal void AddPlayer(Player p)
            {
                Players.Add(p);
            }

            // The battle report shouldn't indicate the leader for a stack that is not present in the battle, but still gets kills
            // so don't get confused by this. Losing the leader doesn't cause a leader to move. 
            // Killing the leader causes the stack to be slightly routed and still to fight, its just a debuff
            internal void PostBattleForLeaders(bool won, bool lost)
            {
                foreach (UnitStack st in Stacks)
                {
                    foreach (GameUnit gu in st.Units)
                    {
                        // A unit flagged with a leader but without one found is logged and
                        // skipped; the other leaders are still processed.
                        if (gu.HasLeader)
                        {
                            Leader l = Leader.GetLeader(gu);
                            if (l != null)
                                l.PostBattle(battle, won, lost);
                            else
                                MyDebug.Error("Units", "Leader not found for unit " + gu.ToString());
                        }
                    }
                }
            }
        }
    }
}
