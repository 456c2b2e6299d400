/*
 * Tracks every living leader in a static registry, each tied to a bodyguard GameUnit and owned by
 * a Player, with a second list for leaders killed since orders were last prepared. Static queries
 * find leaders by ID, unit, stack or player and settle precedence through Outranks, which ranks
 * faction leader first, then heir, then age. StartNewTurn ages all leaders, rolls old-age deaths
 * and then random attribute drift. PostBattle updates battle tallies and authority, and Kill moves
 * a leader to the dead list and can take the bodyguard unit with it. Player and bodyguard links
 * are also kept as an index and a unit ID, so LoadGame can rebuild them after SaveGame.
 */
namespace Irrelevant.Assets.Scripts.CoreGame
{
    using System;
    using System.Collections.Generic;

    using Irrelevant.Assets.Scripts.CoreGame.Battle;
    using Irrelevant.Assets.Scripts.CoreGame.Players;
    using Irrelevant.Assets.Scripts.CoreGame.Rules;
    using Irrelevant.Assets.Scripts.CoreGame.Serialization;
    using Irrelevant.Assets.Scripts.CoreGame.Stacks;
    using Irrelevant.Assets.Scripts.CoreTypes;
    using Irrelevant.Assets.Scripts.Data_Management;
    using Irrelevant.Assets.Scripts.Debugging;
    using Irrelevant.Assets.Scripts.GraphicsHelpers;
    using Irrelevant.Assets.Scripts.Terrain;
    using Irrelevant.Assets.Scripts.UI.HUD;


    using Neutronium;

    using UnityEngine;

    public class Leader
    {
        /// <summary>
        /// Life stage that GetAge derives from AgeInTurns; it decides which random attribute
        /// changes CheckAgingAttributeChanges can apply.
        /// </summary>
        public enum Age
        {
            Young,
            Mid,
            Old
        }

        public enum DeathType
        {
            None,
            Age,
            Battle,
            Disaster,
            Illness,
            Other,

            Num
        }

        public enum NewLeaderAbilities
        {
            General,
            Administrator,
            NewCharacter,
            FullRangeRandom,
            None,
        }

        public const int MAX_VIRTUE = 5;

        public const int MAX_ENERGY = 5;

        /// <summary>
        /// Two turns make one year of leader age, so AgeInTurns / YEARS_TO_TURNS gives years.
        /// </summary>
        public const int YEARS_TO_TURNS = 2;

        /// <summary>
        /// Registry of living leaders; every static lookup scans it in list order, and Kill and
        /// LoadGame remove entries from it.
        /// </summary>
        public static List<Leader> Leaders = new List<Leader>();
        /// <summary>
        /// Leaders killed since the last PrepareForOrderExecution, kept so GetDeadLeaderFromID can
        /// still resolve their IDs.
        /// </summary>
        public static List<Leader> RecentlyDead = new List<Leader>(); 
        public string Name;

        public int UniqueID;

        public string FirstName;
        public string LastName;

        public int PortraitIndex;

        public bool IsFactionLeader;
        public bool IsFactionHeir;

        public bool UseFactionLeaderPortrait { get { return IsFactionHeir || IsFactionLeader; } }

        public int Energy;
        public int Virtue;
        public int AgeInTurns;
        /// <summary>
        /// Derived from AuthorityBoostingWins through GetAuthorityForBattlesWon after each battle
        /// that counts.
        /// </summary>
        public int Authority;

        /// <summary>
        /// Win thresholds for authority: authority equals how many entries are at or below the win
        /// count, so 4 wins give 3, and 233 or more give 12.
        /// </summary>
        private static int[] battlesToAuthLookup = new[] { 1, 2, 3, 5, 8, 13, 21, 34, 55, 89, 144, 233 };

        /// <summary>
        /// Pools that SetAttributes draws one entry from at random; repeated values make those
        /// results more likely. The general pools favour energy and the administrator pools favour
        /// virtue.
        /// </summary>
        private static int[] newLeaderVirtueValues = new[] {0, 1, 1, 2};

        private static int[] newLeaderEnergyValues = new[] {0, 1, 1, 2};

        private static int[] newGeneralVirtueValues = new[] {0, 0, 1, 1, 2};

        private static int[] newGeneralEnergyValues = new[] {1, 1, 2, 2 };

        private static int[] newAdminVirtueValues = new[] {1, 1, 2, 2};

        private static int[] newAdminEnergyValues = new[] {0, 0, 1, 1, 2};

        public int BattlesWon;
        public int BattlesLost;
        public int BattlesFought;
        /// <summary>
        /// Net count of battles that counted for authority. Wins add one and losses take one away,
        /// so it can fall below zero, which GetAuthorityForBattlesWon maps to zero.
        /// </summary>
        public int AuthorityBoostingWins;
        public DeathType CauseOfDeath;

        /// <summary>
        /// For convenience only, for bloody mary's.
        /// </summary>
        public string Title;

        /// <summary>
        /// Not serialized; LoadGame rebuilds it from _playerIndex.
        /// </summary>
        [NonSerialized]
        private Player _Player;

        private int _playerIndex;

        /// <summary>
        /// Not serialized; LoadGame rebuilds it by looking up _bgUnitID.
        /// </summary>
        [NonSerialized]
        private GameUnit _BodyGuardUnit;

        private int _bgUnitID;
        
        /// <summary>
        /// Static, so it counts across the whole session; SaveGame stores it and LoadGame restores
        /// it, so loaded and newly created leaders don't share IDs.
        /// </summary>
        private static int nextID = 1; // 0 is forbidden as a leader id

        private Leader()
        {

        }

        /// <summary>
        /// Assigns the next ID and builds Name with a single space, or from the first name alone
        /// when the last name is null or empty. BodyguardUnit is set before Player because the
        /// owner is read from the unit, so bg must not be null. New leaders start at 32 turns,
        /// which is 16 years, so GetAge reports Young.
        /// </summary>
        private Leader(string fn, string ln, GameUnit bg)
        {
            UniqueID = nextID++;
            FirstName = fn;
            LastName = ln;

            if (string.IsNullOrEmpty(ln))
            {
                Name = fn;
            }
            else
            {
                Name = fn + " " + ln;
            }

            BodyguardUnit = bg;

            Player = bg.OwningPlayer;

            AgeInTurns = Leader.YEARS_TO_TURNS * 16;
        }

        /// <summary>
        /// The checks test this leader first, so if both are faction leaders this one wins. Two
        /// untitled leaders of equal age give false in both directions.
        /// </summary>
        public bool Outranks(Leader other)
        {
            if (IsFactionLeader)
                return true;

            if (other.IsFactionLeader)
                return false;

            if (IsFactionHeir)
                return true;

            if (other.IsFactionHeir)
                return false;

            return AgeInTurns > other.AgeInTurns;
        }

        /// <summary>
        /// Empties both registries; nextID keeps its value.
        /// </summary>
        public static void ClearForNewGame()
        {
            Leaders.Clear();
            RecentlyDead.Clear();
        }

        /// <summary>
        /// Registers the leader before setting its flags and rolling Energy and Virtue; the owner
        /// comes from the bodyguard's player.
        /// </summary>
        public static Leader CreateLeader(GameUnit bodyGuard, string firstName, string lastName, int portraitIndex, bool factionLeader, bool heir, NewLeaderAbilities abilities)
        {
            Leader newLeader = new Leader(firstName, lastName, bodyGuard);
            Leaders.Add(newLeader);

            newLeader.PortraitIndex = portraitIndex;
            newLeader.IsFactionLeader = factionLeader;
            newLeader.IsFactionHeir = heir;

            SetAttributes(newLeader, bodyGuard.OwningPlayer, abilities);
            return newLeader;
        }

        public static Leader GetFromID(int id)
        {
            return Leaders.Find(x => x.UniqueID == id);
        }

        public static Leader GetDeadLeaderFromID(int id)
        {
            return RecentlyDead.Find(x => x.UniqueID == id);
        }

        /// <summary>
        /// The HasLeader flag is checked first, so a unit whose flag was cleared, as Kill does,
        /// returns null without a scan.
        /// </summary>
        public static Leader GetLeader(GameUnit gu)
        {
            if (!gu.HasLeader) return null;
            return Leaders.Find(x => x.BodyguardUnit == gu);
        }

        // Returns the leader that outranks all other leaders in the stack
        // Returns null if the is no leader in the stack
        public static Leader StackLeader(UnitStack st)
        {
            Leader ret = null;
            // Exits early when no unit in the stack carries a leader. Otherwise each registry
            // entry whose bodyguard is in this stack is compared: the first one found is kept and
            // is replaced whenever a later one outranks it. Among leaders that Outranks can't
            // separate, the earliest in Leaders wins.
            if (!st.Exists(x => x.HasLeader)) return ret;

            foreach (Leader ld in Leaders)
            {
                if (ld.BodyguardUnit.Stack == st)
                {
                    if (ret == null)
                    {
                        ret = ld;
                    }
                    else if (ld.Outranks(ret))
                    {
                        ret = ld;
                    }
                }
            }

            return ret;
        }

        //for when we're looking ahead to a future move
        public static Leader StackLeader(UnitStack st, List<GameUnit> units)
        {
            Leader ret = null;
            // Same scan, limited to leaders whose bodyguard is both in the stack and in the given
            // unit list.
            if (!units.Exists(x => x.HasLeader)) return null;

            foreach (Leader ld in Leaders)
            {
                if (ld.BodyguardUnit.Stack == st && units.Contains(ld.BodyguardUnit))
                {
                    if (ret == null)
                    {
                        ret = ld;
                    }
                    else if (ld.Outranks(ret))
                    {
                        ret = ld;
                    }
                }
            }

            return ret;
        }

        // splitIndex is assumed to be valid
        // returns the leader with the highest precediance who is in the specified split ie units that have left this stack
        public static Leader StackLeader(UnitStack st, int splitIndex)
        {
            Leader ret = null;
            // A splitIndex of -1 defers to the one-argument overload for the whole stack.
            if (splitIndex == -1) return StackLeader(st);
            if (!st.Splits[splitIndex].Units.Exists(x => x.HasLeader)) return null;

            foreach (Leader ld in Leaders)
            {
                if (ld.BodyguardUnit.Stack == st)
                {
                    bool isLeaderInSpecifiedSplit;

                    if (splitIndex == -1)
                    {
                        //don't include in the split units returned a leader that gets a new unit  
                        isLeaderInSpecifiedSplit =
                            !st.GetListOfSplittingUnits().Contains(ld.BodyguardUnit); 
                    }
                    else
                    {
                        // Only leaders whose bodyguard is listed in the chosen split take part in
                        // the comparison.
                        isLeaderInSpecifiedSplit = st.Splits[splitIndex].Units.Contains(ld.BodyguardUnit);
                    }

                    if (isLeaderInSpecifiedSplit)
                    {
                        if (ret == null)
                        {
                            ret = ld;
                        }
                        else if (ld.Outranks(ret))
                        {
                            ret = ld;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Scans only the given player's leaders. A null lastName matches any last name; otherwise
        /// both names must match exactly.
        /// </summary>
        internal static bool PlayerHasLeaderWithName(Player player, string firstName, string lastName)
        {
            foreach (Leader ld in Leaders)
            {
                if (ld.Player != player) continue;

                if (ld.FirstName == firstName)
                {
                    if (lastName == null || ld.LastName == lastName)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Counts how many leaders use each portrait and returns the lowest index with the smallest
        /// count. Example: counts {2,1,1} find no index at 0, then index 1 at 1. Each PortraitIndex
        /// must be below PortraitCache.NumPortraits, or the counting throws.
        /// </summary>
        public static int GetNextFreePortraitIndex()
        {
            int[] counts = new int[PortraitCache.NumPortraits];
            foreach (Leader ld in Leaders)
            {
                counts[ld.PortraitIndex]++;
            }

            int findMax = 0;
            while (true)
            {
                for (int i = 0; i < counts.Length; i++)
                {
                    if (counts[i] == findMax)
                        return i;
                }
                findMax++;
            }
        }

        public Age GetAge()
        {
            // Integer division: 99 turns is 49 years and Mid, 100 turns is 50 years and Old, and
            // anything under 48 turns is Young.
            int age = AgeInTurns / Leader.YEARS_TO_TURNS;
            if (age < 24) return Age.Young;
            if (age < 50) return Age.Mid;
            return Age.Old;
        }

        public void ChangePlayer(Player newPlayer)
        {
            Player = newPlayer;
        }

        /// <summary>
        /// Kills the leader with cause Other and removes the bodyguard unit, with no player
        /// message.
        /// </summary>
        public void RemoveFromGame()
        {
            Kill(true, DeathType.Other);
        }

        /// <summary>
        /// Only human players get a message. The bodyguard unit stays in play and only loses its
        /// leader flag.
        /// </summary>
        public void DiesInBattle()
        {
            MyDebug.Info("Progress", "Leader died in battle" + this.Name + " of " + Player.Faction.ShortName);
            if (Player.IsHuman)
            {
                LeaderMessageBadNews mess = new LeaderMessageBadNews(this, "LDR Died In Battle", "LDR Died In Battle Desc");
                Player.AddMessage(mess);
            }
            Kill(false, DeathType.Battle);
        }

        public void DiesOfOldAge()
        {
            // Unlike a battle death, this removes the bodyguard unit along with the leader.
            MyDebug.Info("Progress", "Leader died of old age " + Name + " age " + GetAge() + " of " + Player.Faction.ShortName);
            if (Player.IsHuman)
            {
                LeaderMessageBadNews mess = new LeaderMessageBadNews(this, "LDR Died Old Age", "LDR Died Old Age Desc");
                Player.AddMessage(mess);
            }
            Kill(true, DeathType.Age);
        }

        /// <summary>
        /// Returns false when the first roll is not below LeaderDeadRecoveryChance. On recovery,
        /// further rolls are tried in turn: energy loss, else energy gain, else virtue gain, so at
        /// most one attribute changes. A bound that blocks one change, such as Energy 0, passes
        /// control to the next roll.
        /// </summary>
        public bool CheckRecoversFromWound()
        {
            float rndVal = GameController.GameRandom.NextFloat();
            if (rndVal >= GeneralRules.LeaderDeadRecoveryChance)
            {
                return false;
            }
            rndVal = GameController.GameRandom.NextFloat();
            if (rndVal < GeneralRules.LeaderWoundEnergyLossChance && Energy > 0)
            {
                Energy--;
                // Refreshes the stack display after the change; the same call follows each
                // attribute change below.
                UpdateStackAvatar();
                if (Player.IsHuman)
                {
                    Player.AddMessage(new LeaderMessageBadNews(this, "LDR Qi Decrease", "LDR Wounded Energy Loss"));
                }
            }
            else
            {
                rndVal = GameController.GameRandom.NextFloat();
                if (rndVal < GeneralRules.LeaderWoundEnergyGainChance && Energy < MAX_ENERGY)
                {
                    Energy++;
                    UpdateStackAvatar();
                    if (Player.IsHuman)
                    {
                        Player.AddMessage(new LeaderMessageGoodNews(this, "LDR Qi Increase", "LDR Wounded Energy Gain"));
                    }
                }
                else
                {
                    rndVal = GameController.GameRandom.NextFloat();
                    if (rndVal < GeneralRules.LeaderWoundVirtueGainChance && Virtue < MAX_VIRTUE)
                    {
                        Virtue++;
                        UpdateStackAvatar();
                        if (Player.IsHuman)
                        {
                            Player.AddMessage(new LeaderMessageGoodNews(this, "LDR Ren Increase", "LDR Wounded Virtue Gain"));
                        }
                    }
                }
            }
            return true;
        }

        public void PostBattle(BattleInstance b, bool won, bool lost)
        {
            // Tallies update on every call; a call with neither won nor lost only counts as
            // fought.
            BattlesFought++;
            if (won)
            {
                BattlesWon++;
            }
            if (lost)
            {
                BattlesLost++;
            }
            if (IsSeniorLeaderInBattle(b)) // battle counts for authority
            {
                var battleCounts = BattleCountsForAuthority(b, won, lost);
                if (battleCounts)
                {
                    // BattleCountsForAuthority returns true only for a win or a loss, so the else
                    // branch is always a loss.
                    if(won) AuthorityBoostingWins++;
                    else AuthorityBoostingWins--;

                    // Example: 3 counting wins followed by a counting loss leave 2, which gives
                    // authority 2.
                    int newAuth = GetAuthorityForBattlesWon(AuthorityBoostingWins);
                    if (newAuth != Authority)
                    {
                        Authority = newAuth;
                    }
                }
            }
        }

        private bool BattleCountsForAuthority(BattleInstance b, bool won, bool lost)
        {
            // A battle ending with neither flag set never counts.
            if (!won && !lost) return false; // if battle is over, but not tied

            // Only the primary player of either side qualifies.
            if (Player != b.Attackers.Primary && Player != b.Defenders.Primary) return false;
            bool amAttacker = b.Attackers.Primary == Player;
            // When the attacker took a settlement of Fortress level or above, only the attacker's
            // win counts, and the defender's loss is ignored.
            if (b.IsAttackOnSettlement && b.Settlement.SettlementDescription.Level >= SettlementLevel.Fortress && b.AttackerWon)
            {
                if (amAttacker) return won;
                return false; // I'm defender, don't count defending against an attack on a fortress victory as a battle winner or loser.
            }
            BattleInstance.Side mySide = amAttacker ? b.Attackers : b.Defenders;
            BattleInstance.Side otherSide = amAttacker ? b.Defenders : b.Attackers;
            // we don't use AttackingUnits because ships could count there as units in transit
            int unitCount = 0;
            int otherCount = 0;
            foreach (UnitStack st in mySide.Stacks) unitCount += st.NumUnits;
            foreach(UnitStack st in otherSide.Stacks) otherCount += st.NumUnits;
            if (otherCount == 0) return false; // this could occur in error cases, also don't want to divide by zero
            // Enough units on both sides is sufficient on its own.
            if (unitCount >= GeneralRules.MinUnitsPerSideToCountForAuthority && otherCount >= GeneralRules.MinUnitsPerSideToCountForAuthority) return true;
            // Otherwise each side's units are compared with its primary player's latest recorded
            // unit total. Example: 6 units from a faction of 20 give 0.3. Both sides must reach
            // MinProportionPerSideToCountForAuthority.
            float proportion = unitCount / (float)mySide.Primary.Stats.GetLatestValue(StatsRecorder.Stat.NumberOfUnits);
            float otherProportion = otherCount / (float)otherSide.Primary.Stats.GetLatestValue(StatsRecorder.Stat.NumberOfUnits);
            if (proportion >= GeneralRules.MinProportionPerSideToCountForAuthority && otherProportion >= GeneralRules.MinProportionPerSideToCountForAuthority) 
                return true; // tiny wars between average faction sized factions

            return false; // battle just doesn't count for authority            
        }

        private int GetAuthorityForBattlesWon(int battles)
        {
            // Zero or negative win counts give 0.
            if (battles < 1) return 0;
            if (battles == 1) return 1;
            // Returns the index of the first threshold above the count. Example: 5 wins pass 1, 2,
            // 3 and 5, then stop at 8 with index 4.
            for (int i = 0; i < battlesToAuthLookup.Length; i++)
            {
                if (battles < battlesToAuthLookup[i]) return i;
            }

            // Reached only when the count passes every threshold, which happens from 233 wins up.
            return battlesToAuthLookup.Length;
        }

        // used to determine if battle should count towards leader authority
        // dependent on the actual battle fought, which is not known during PostBattle, thus must be done independently.
        // this is ok so long as the logic for this and the battle itself doesn't deviate!
        private bool IsSeniorLeaderInBattle(BattleInstance b)
        {
            BattleInstance.Side mySide;
            // A leader whose player is not the primary of either side is never senior.
            if (Player == b.Attackers.Primary) mySide = b.Attackers;
            else if (Player == b.Defenders.Primary) mySide = b.Defenders;
            else return false;
            foreach (var st in mySide.Stacks)
            {
                foreach (var u in st.Units)
                {
                    if (u.HasLeader)
                    {
                        Leader ld = Leader.GetLeader(u);
                        // Any other leader in this side's stacks who outranks this one makes the
                        // result false.
                        if (ld != null && ld != this && ld.Outranks(this)) return false;
                    }
                }
            }
            return true;
        }

        public void Kill(bool removeUnit, DeathType cause)
        {
            // The leader moves to RecentlyDead before the unit is touched, so GetFromID stops
            // finding it while GetDeadLeaderFromID finds it until PrepareForOrderExecution.
            Leaders.Remove(this);
            Leader.RecentlyDead.Add(this);
            CauseOfDeath = cause;
            if (BodyguardUnit != null)
            {
                // The flag is cleared before the avatar refresh so the display drops the leader.
                BodyguardUnit.HasLeader = false;
                UpdateStackAvatar();
            }

            if (removeUnit && BodyguardUnit != null)
            {
                UnitStack st = BodyguardUnit.Stack;
                if (st != null)
                {
                    st.RemoveUnit(BodyguardUnit, true, false);
                    // An emptied stack outside a garrison is destroyed, after deselecting it if
                    // the UI has it selected, and the owner is then checked for still being
                    // active; otherwise the remaining units are rearranged.
                    if(st.NumUnits == 0 && !st.InGarrison)
                    {
                        if (StackUIManager.SelectedStack == st)
                        {
                            StackUIManager.DeselectStack();
                        }
                        st.Destroy();
                        Player.CheckStillActive();
                    }
                    else
                        st.ArrangeUnits();
                }
                else // in this case the unit is embarked on a ship
                {
                    // The ship is found among the owner's units by EmbarkedOnUnitID. The bodyguard
                    // is detached from it and marked not embarked with -1 before the ship's stack
                    // avatar is refreshed.
                    int embarkedID = BodyguardUnit.EmbarkedOnUnitID;
                    GameUnit embarkedUnit = StackHelper.FindUnitByID(Player, embarkedID, false);
                    embarkedUnit.EmbarkedUnits.Remove(BodyguardUnit);
                    BodyguardUnit.EmbarkedOnUnitID = -1;
                    embarkedUnit.Stack.UpdateAvatar();
                }
            }
        }

        /// <summary>
        /// Refreshes whichever stack shows this leader: its own stack, or the stack of the ship it
        /// is embarked on. An ID of -1 means not embarked, and a ship that can't be found is
        /// skipped.
        /// </summary>
        public void UpdateStackAvatar()
        {
            if (BodyguardUnit.Stack != null)
            {
                BodyguardUnit.Stack.UpdateAvatar();
            }
            else if(BodyguardUnit.EmbarkedOnUnitID != -1)
            {
                GameUnit ship = StackHelper.FindUnitByID(Player, BodyguardUnit.EmbarkedOnUnitID, false);
                if(ship != null)
                {
                    ship.Stack.UpdateAvatar();
                }
            }
        }

        /// <summary>
        /// Setting also records the player's Index so the link survives saving; the value must not
        /// be null.
        /// </summary>
        public Player Player
        {
            get
            {
                return _Player;
            }
            set
            {
                _Player = value;
                _playerIndex = _Player.Index;
            }
        }

        /// <summary>
        /// Setting also records the unit's UniqueID for LoadGame; the value must not be null.
        /// </summary>
        public GameUnit BodyguardUnit
        {
            get
            {
                return _BodyGuardUnit;
            }
            set
            {
                _BodyGuardUnit = value;
                _bgUnitID = _BodyGuardUnit.UniqueID;
            }
        }

        /// <summary>
        /// Map position of the bodyguard's stack, or of the carrying ship's stack when the unit has
        /// none.
        /// </summary>
        public SPos Square
        {
            get
            {
                if (BodyguardUnit.Stack != null)
                {
                    return BodyguardUnit.Stack.LastMapPos;
                }
                GameUnit ship = StackHelper.FindUnitByID(Player, BodyguardUnit.EmbarkedOnUnitID, false);
                return ship.Stack.LastMapPos;
            }
        }

        public string GetEnergyToolTip()
        {
            // Example: Energy 3 with a modifier of 0.05 gives 15; the cast truncates toward zero.
            int percentageAttackMod = (int)(Energy * CombatRules.LeaderQiAttackModifier * 100f);
            return TextManager.TranslateFormatted("TT Energy", percentageAttackMod);
        }

        public string GetVirtueToolTip()
        {
            int percentagePeasantMod = (int)(Virtue * SettlementRules.PeasantUnrestLeaderFactor);
            // Integer division: Virtue 3 with a factor of 15 gives 45 / 10 = 4.
            int moraleMod = (Virtue * CombatRules.LeaderVirtueMoraleFactor) / 10;
            return TextManager.TranslateFormatted("TT Virtue", percentagePeasantMod, moraleMod);
        }

        public override string ToString()
        {
            return Name + string.Format(" : E{0:D} V{1:D} of {2:S}", Energy, Virtue, Player);
        }

        /// <summary>
        /// Returns the first match in registry order, or null when the player has none.
        /// </summary>
        public static Leader GetFactionLeader(Player p)
        {
            return Leaders.Find(x => x.Player == p && x.IsFactionLeader);
        }

        public static Leader GetFactionHeir(Player p)
        {
            return Leaders.Find(x => x.Player == p && x.IsFactionHeir);
        }

        /// <summary>
        /// Aging runs first, so a leader who reaches LeaderMinAgeToDie this turn can already die.
        /// </summary>
        public static void StartNewTurn()
        {
            foreach (Leader ld in Leaders)
            {
                ld.AgeInTurns ++;
            }

            // Per-mille death chance spread over the turns between the minimum death age and the
            // average. Example: an average of 60 and a minimum of 40 give 40 turns, and 1000 / 40
            // = 25, a 2.5% roll each turn. A zero or negative span gives no chance.
            int maxDeathChance = (GeneralRules.LeaderAvergeDeathAge - GeneralRules.LeaderMinAgeToDie) * YEARS_TO_TURNS;
            int deathChance = maxDeathChance > 0 ? 1000 / maxDeathChance : 0;
            // Deaths are collected first and applied after the loop, because DiesOfOldAge removes
            // the leader from Leaders, which would break the enumeration of that list.
            List<Leader> deadLeaders = new List<Leader>();
            foreach (Leader ld in Leaders)
            {
                if (ld.AgeInTurns / YEARS_TO_TURNS >= GeneralRules.LeaderMinAgeToDie)
                {
                    int rndVal = GameController.GameRandom.Range(1000);
                    if (rndVal < deathChance)
                    {
                        deadLeaders.Add(ld);
                    }
                }
            }

            foreach (Leader ld in deadLeaders)
            {
                ld.DiesOfOldAge();
            }

            // Runs after the deaths, so dead leaders get no attribute rolls.
            CheckAgingAttributeChanges();
        }
        
        /// <summary>
        /// Ends the window in which leaders killed so far can still be found by ID.
        /// </summary>
        public static void PrepareForOrderExecution()
        {
            RecentlyDead.Clear();
        }

        /// <summary>
        /// The player's faction leader is returned at once. Otherwise the Outranks scan keeps the
        /// earliest of tied leaders, and the result is null when the player has none.
        /// </summary>
        public static Leader GetHighestRankedLeader(Player p)
        {
            Leader hlsSoFar = null;
            foreach (Leader ld in Leaders)
            {
                if (ld.Player != p) continue;
                if (ld.IsFactionLeader)
                    return ld;

                if (hlsSoFar == null)
                {
                    hlsSoFar = ld;
                }
                else if (ld.Outranks(hlsSoFar))
                {
                    hlsSoFar = ld;
                }
            }

            return hlsSoFar;
        }

        /// <summary>
        /// Deferred: the registry is read as the caller iterates, so Leaders must not change during
        /// the enumeration.
        /// </summary>
        public static IEnumerable<Leader> OfPlayer(Player p)
        {
            foreach (Leader ld in Leaders)
            {
                if(ld.Player == p) yield return ld;
            }
        }

        /// <summary>
        /// Only logs a leader whose bodyguard unit, or whose stack, belongs to another player;
        /// nothing is changed.
        /// </summary>
        public static void LeaderIntegretyCheck()
        {
            foreach (Leader ld in Leaders)
            {
                Player player = ld.Player;
                if (ld.BodyguardUnit.OwningPlayer != player)
                {
                    MyDebug.Error("Units", "Leader in unit of another player " + ld + " " + ld.BodyguardUnit);
                }
                else if (ld.BodyguardUnit.Stack != null && ld.BodyguardUnit.Stack.Player != player)
                {
                    MyDebug.Error("Units", "Leader in stack of another player " + ld + " " + ld.BodyguardUnit.Stack);
                }
            }
        }

        /// <summary>
        /// Runs the integrity check first, then stores the ID counter and both registries.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            LeaderIntegretyCheck();
            sg.LeadersNextID = nextID;
            sg.Leaders = Leaders;
            sg.DeadLeaders = RecentlyDead;
        }

        public static bool LoadGame(SavedGame sg)
        {
            // nextID is restored so later CreateLeader calls continue after the saved IDs.
            nextID = sg.LeadersNextID;
            Leaders = sg.Leaders;
            RecentlyDead = sg.DeadLeaders;
            foreach (Leader ld in Leaders)
            {
                // The backing field is set directly from the saved index, because the bodyguard
                // lookup needs this player. The BodyguardUnit setter then rewrites the same ID.
                ld._Player = sg.Players[ld._playerIndex];
                GameUnit bodyguard = StackHelper.FindUnitByID(ld.Player, ld._bgUnitID, true);
                if (bodyguard != null)
                {
                    ld.BodyguardUnit = bodyguard;
                }
                else
                {
                    MyDebug.Error("Serialization", "No bodgyguard unit found for " + ld);
                }
            }
            // Leaders whose bodyguard could not be found were logged above and are dropped here,
            // so every remaining leader has a unit.
            Leaders.RemoveAll(x => x.BodyguardUnit == null);

            // A save with no dead-leader list gives an empty one.
            if (sg.DeadLeaders == null) RecentlyDead = new List<Leader>();
            return true;
        }

        private static void CheckAgingAttributeChanges()
        {
            foreach (Leader ld in Leaders)
            {
                Leader.Age actualAge = ld.GetAge();
                // Young leaders can only gain energy. Older ones first roll for a virtue gain;
                // failing that, for a trade of one energy for one virtue; failing that, and only
                // when Old, for an energy loss. At most one change happens per leader per turn.
                if (actualAge == Age.Young)
                {
                    float rndF = GameController.GameRandom.NextFloat();
                    if (rndF < GeneralRules.LeaderYouthfulEnergyChance && ld.Energy < MAX_ENERGY)
                    {
                        ld.Energy++;
                        ld.UpdateStackAvatar();
                        if (ld.Player.IsHuman)
                        {
                            ld.Player.AddMessage(new LeaderMessageGoodNews(ld, "LDR Qi Increase", "LDR Youthful Energy"));
                        }
                    }
                }
                else
                {
                    float rndF = GameController.GameRandom.NextFloat();
                    if (rndF < GeneralRules.LeaderMatureWisdomChance && ld.Virtue < MAX_VIRTUE)
                    {
                        ld.Virtue++;
                        ld.UpdateStackAvatar();
                        if (ld.Player.IsHuman)
                        {
                            ld.Player.AddMessage(new LeaderMessageGoodNews(ld, "LDR Ren Increase", "LDR Mature Wisdom"));
                        }
                    }
                    else
                    {
                        rndF = GameController.GameRandom.NextFloat();
                        if (rndF < GeneralRules.LeaderNoLongerYoungChance && ld.Virtue < MAX_VIRTUE && ld.Energy > 0)
                        {
                            ld.Energy--;
                            ld.Virtue++;
                            ld.UpdateStackAvatar();
                            if (ld.Player.IsHuman)
                            {
                                ld.Player.AddMessage(new LeaderMessageGoodNews(ld, "LDR Attribute Change", "LDR No Longer Young"));
                            }
                        }
                        else if (actualAge == Age.Old)
                        {
                            rndF = GameController.GameRandom.NextFloat();
                            if (rndF < GeneralRules.LeaderOldAgeDeclineChance && ld.Energy > 0)
                            {
                                ld.Energy--;
                                ld.UpdateStackAvatar();
                                if (ld.Player.IsHuman)
                                {
                                    ld.Player.AddMessage(new LeaderMessageBadNews(ld, "LDR Qi Decrease", "LDR Old Age Decline"));
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void SetAttributes(Leader newLeader, Player player, NewLeaderAbilities abilities)
        {
            // None gives zero in both attributes and skips the capability bonuses.
            if (abilities == NewLeaderAbilities.None)
            {
                newLeader.Energy = newLeader.Virtue = 0;
                return;
            }
            int tempEnergy, tempVirtue;
            if (abilities == NewLeaderAbilities.FullRangeRandom)
            {
                // Each attribute is drawn independently by GameRandom.Range(0, 5).
                tempEnergy = GameController.GameRandom.Range(0, 5);
                tempVirtue = GameController.GameRandom.Range(0, 5);
            }
            else
            {
                int[] newLeadersEnergys, newLeadersVirtues;
                if (abilities == NewLeaderAbilities.General)
                {
                    newLeadersEnergys = newGeneralEnergyValues;
                    newLeadersVirtues = newGeneralVirtueValues;
                }
                else if (abilities == NewLeaderAbilities.Administrator)
                {
                    newLeadersEnergys = newAdminEnergyValues;
                    newLeadersVirtues = newAdminVirtueValues;
                }
                else
                {
                    // NewCharacter, and any other value that reaches here, uses the plain
                    // new-leader pools.
                    newLeadersEnergys = newLeaderEnergyValues;
                    newLeadersVirtues = newLeaderVirtueValues;
                }

                tempEnergy = newLeadersEnergys[GameController.GameRandom.Range(0, newLeadersEnergys.Length - 1)];
                tempVirtue = newLeadersVirtues[GameController.GameRandom.Range(0, newLeadersVirtues.Length - 1)];
            }

            // The player's capability levels are added to each roll, and each result is then
            // capped at its maximum. Example: a general rolling energy 2 with NewLeaderEnergy
            // level 4 gets 6, which is clamped to 5.
            tempEnergy += player.Capabilities.Level(CapabilityType.NewLeaderEnergy);
            Neutronium.Utils.ClampMax(ref tempEnergy, MAX_ENERGY);
            tempVirtue += player.Capabilities.Level(CapabilityType.NewLeaderVirtue);
            Neutronium.Utils.ClampMax(ref tempVirtue, MAX_VIRTUE);
            newLeader.Energy = tempEnergy;
            newLeader.Virtue = tempVirtue;
        }

    }
}
