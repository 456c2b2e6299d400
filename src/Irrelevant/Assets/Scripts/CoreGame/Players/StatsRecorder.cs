using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Players {
    /// <summary>
    /// Keeps track of game stats for each player over time
    /// </summary>
    public class StatsRecorder {
        /// <summary>
        /// The player that these stats are for
        /// </summary>
        private int playerIndex;

        /// <summary>
        /// The recorded statistics over time.
        /// Each list index corresponds to a turn, holding the value of each stat for that turn.
        /// </summary>
        private readonly System.Collections.Generic.List<int[]> stats = new System.Collections.Generic.List<int[]>();

        private StatsRecorder() {}

        public StatsRecorder(Player p) {
            playerIndex = p.Index;
        }

        /// <summary>
        /// Constructor with a number of blank records to pre-create.
        /// This would be used, for example, in a PBEM if it is believed that blank turns
        /// may be played. It allows stats to be recorded into future turns directly, before
        /// the player issues the end turn and the per-turn stats instance is created.
        /// </summary>
        public StatsRecorder(Player p, int numBlankRecords) {
            playerIndex = p.Index;
            for (int i = 0; i < numBlankRecords; i++) {
                stats.Add(new int[(int)Stat.Num]);
            }
        }

        /// <summary>
        /// Returns the value of the specified statistic at the specified turn
        /// </summary>
        public int GetValue(Stat stat, int turn) {
            //only up to the most recent turn
            if (turn-1 >= stats.Count) {
                return 0;
            }

            // Turns are 1-based here, so turn 1 reads stats[0]. A turn of 0 or less gives a
            // negative index and throws rather than returning 0.
            var stat_ary = stats[turn-1];
            // Records loaded from older data can be shorter than Stat.Num, so stats past the end
            // of such an array read as 0 instead of throwing.
            if ((int)stat >= stat_ary.Length) {
                return 0;
            }
            return stat_ary[(int)stat];
        }

        /// <summary>
        /// Returns the most recent value of the specified statistic
        /// </summary>
        public int GetValue(Stat stat) {
            if (stats.Count == 0) {
                return 0;
            }

            // Reads the newest record, which is the one created at the start of the current turn,
            // not a live value.
            var stat_ary = stats[stats.Count-1];
            if ((int)stat >= stat_ary.Length) {
                return 0;
            }
            return stat_ary[(int)stat];
        }

        /// <summary>
        /// Returns the latest value of a stat, which may not have been recorded in the permanent
        /// records yet (because this is for the current turn) so we need to calculate it live
        /// </summary>
        public int GetLatestValue(Stat stat) {
            int tot = 0;
            // Stats that can be computed from the current game state are worked out live, so they
            // reflect changes made during this turn.
            switch (stat) {
                case Stat.VictoryPoints:
                    return Player.VPCounter.GloryVPs;
                case Stat.CultureVictoryPoints:
                    return Player.VPCounter.CultureVPS;
                case Stat.ConquestVictoryPercent:
                    return Player.VPCounter.ConquestVictoryPercent;
                case Stat.SOHVictoryPercent:
                    return Player.VPCounter.SOHVictoryPercent;
                case Stat.Treasuary:
                    return Player.Money;
                case Stat.Income:
                    return Player.ExpectedIncome();
                case Stat.Settlements: {
                    foreach (var settlement in Settlements.Settlement.OfPlayer(Player)) {
                        tot++;
                    }
                    return tot;
                }
                case Stat.OwnPopulation: {
                    foreach (var settlement in Settlements.Settlement.OfPlayer(Player)) {
                        tot += settlement.PopManager.TotalPopulation;
                    }
                    return tot;
                }
                case Stat.OwnPlusVassalsPopulation: {
                    foreach (var settlement in Settlements.Settlement.Settlements) {
                        // All settlements are checked so that both this player's own settlements
                        // and those of direct or indirect vassals are counted live.
                        if (settlement.Owner == Player || Player.Relations.IsDirectOrIndirectOverlordOf(settlement.Owner)) {
                            tot += settlement.PopManager.TotalPopulation;
                        }
                    }
                    return tot;
                }
                case Stat.MilitaryStrength: {
                    foreach (var stack in UnitStack.OfPlayer(Player)) {
                        tot += StackHelper.GetMilitaryStrength(stack);
                    }
                    return tot;
                }
                case Stat.NumberOfUnits: {
                    foreach (var stack in UnitStack.OfPlayer(Player)) {
                        tot += stack.NumUnits;
                    }
                    return tot;
                }
                case Stat.NumSoldiers: {
                    foreach (var stack in UnitStack.OfPlayer(Player)) {
                        tot += StackHelper.GetTotalMen(stack);
                    }
                    return tot;
                }
                case Stat.NavalStrength: {
                    //we don't support naval units
                    return 0;
                }
                case Stat.NumberOfNavalUnits: {
                    //we don't support naval units
                    return 0;
                }
                case Stat.NumberOfBuildings: {
                    foreach (var settlement in Settlements.Settlement.OfPlayer(Player)) {
                        tot += settlement.Facilities.Count;
                    }
                    return tot;
                }
                case Stat.NumberOfExternalBuildings: {
                    foreach (var settlement in Settlements.Settlement.OfPlayer(Player)) {
                        foreach (var facility in settlement.Facilities) {
                            if (facility.ExtBuilding != null)
                                tot++;
                        }
                    }
                    return tot;
                }
            }

            // Event-counted stats such as battles come from the newest record. This throws if no
            // record exists yet.
            var stat_ary = stats[stats.Count - 1];
            if ((int)stat >= stat_ary.Length) {
                return 0;
            }
            return stat_ary[(int)stat];
        }

        /// <summary>
        /// Adds a value to the latest recorded value for the specified stat
        /// </summary>
        public void AddToValue(Stat stat, int value) {
            // Increments always go into the newest record, which therefore has to exist. With zero
            // records this throws.
            var stat_ary = stats[stats.Count - 1];
            if ((int)stat >= stat_ary.Length) {
                return;
            }
            stat_ary[(int)stat] += value;
        }

        /// <summary>
        /// called before the start of a player's turn to collect and store stats
        /// for each player
        /// </summary>
        public static void StoreStartOfTurn() {
            //do stats for current state
            foreach (Player p in Player.Players) {
                // Each player gets exactly one new record per call, so calling this twice in one
                // turn shifts every turn index by one.
                p.Stats.StoreForStartOfTurn();
            }
        }

        /// <summary>
        /// The player that these stats are for
        /// </summary>
        private Player Player {
            get {
                return Player.Players[playerIndex];
            }
        }

        /// <summary>
        /// Values are array indices into each record, so new stats belong just before Num.
        /// Inserting one elsewhere shifts every stored index.
        /// </summary>
        public enum Stat {
            VictoryPoints = 0,
            CultureVictoryPoints,
            ConquestVictoryPercent,
            SOHVictoryPercent,
            Settlements,
            OwnPopulation,
            OwnPlusVassalsPopulation,
            MilitaryStrength,
            NumberOfUnits,
            NumSoldiers,
            NavalStrength,
            NumberOfNavalUnits,
            NumberOfBuildings,
            NumberOfExternalBuildings,
            ConstructionDevelopment,
            BattlesFought,
            BattlesWon,
            BattlesLost,
            EnemySoldiersKilled,
            OwnSoldiersKilled,
            EnemyCiviliansKilled,
            Income,
            Treasuary,
            SettlementsFounded,
            Num
        }

        /// <summary>
        /// Collects the statistics at the start of the turn and stores them in the
        /// appropriate lists
        /// </summary>
        private void StoreForStartOfTurn() {
            // A fresh zeroed record is added first, so the counters below start from 0 each turn.
            var stat_ary = new int[(int)Stat.Num];
            stats.Add(stat_ary);

            //city stats
            foreach (var settlement in Settlements.Settlement.Settlements) {
                if (settlement.Owner == Player) {
                    stat_ary[(int)Stat.Settlements]++;
                    stat_ary[(int)Stat.OwnPopulation] += settlement.PopManager.TotalPopulation;
                    stat_ary[(int)Stat.OwnPlusVassalsPopulation] += settlement.PopManager.TotalPopulation;
                    stat_ary[(int)Stat.NumberOfBuildings] += settlement.Facilities.Count;
                    foreach (var facility in settlement.Facilities) {
                        if (facility.ExtBuilding != null) {
                            stat_ary[(int)Stat.NumberOfExternalBuildings]++;
                        }
                        // City-level virtual buildings are left out. Every other building adds its
                        // level plus one, so a level 2 building adds 3.
                        if (facility.Type.VirtualBuilding != BuildingType.VirtualBuildingType.CityLevel) {
                            stat_ary[(int)Stat.ConstructionDevelopment] += facility.Type.BuildingLevel + 1;
                        }
                    }
                } else if (Player.Relations.IsDirectOrIndirectOverlordOf(settlement.Owner)) {
                    // Vassal settlements add to OwnPlusVassalsPopulation here; the player's own
                    // population is added in the branch above.
                    stat_ary[(int)Stat.OwnPlusVassalsPopulation] += settlement.PopManager.TotalPopulation;
                }
            }

            //military stats
            foreach (var stack in UnitStack.OfPlayer(Player)) {
                stat_ary[(int)Stat.NumberOfUnits] += stack.NumUnits;
                stat_ary[(int)Stat.MilitaryStrength] += StackHelper.GetMilitaryStrength(stack);
                stat_ary[(int)Stat.NumSoldiers] += StackHelper.GetTotalMen(stack);
            }

            //victory points
            stat_ary[(int)Stat.VictoryPoints] = Player.VPCounter.GloryVPs;
            stat_ary[(int)Stat.CultureVictoryPoints] = Player.VPCounter.CultureVPS;
            stat_ary[(int)Stat.ConquestVictoryPercent] = Player.VPCounter.ConquestVictoryPercent;
            stat_ary[(int)Stat.SOHVictoryPercent] = Player.VPCounter.SOHVictoryPercent;

            //treasuary
            stat_ary[(int)Stat.Treasuary] = Player.Money;
            stat_ary[(int)Stat.Income] = Player.ExpectedIncome();

            //copy over per-turn stats from last turn, if any; these would be the stats where
            //each time an action happens it just logs an increment (such as battles fought),
            //unlike the above stats which are recorded once each new turn
            if (stats.Count > 1) {
                var last_ary = stats[stats.Count - 2];
                stat_ary[(int)Stat.BattlesFought] = last_ary[(int)Stat.BattlesFought];
                stat_ary[(int)Stat.BattlesLost] = last_ary[(int)Stat.BattlesLost];
                stat_ary[(int)Stat.BattlesWon] = last_ary[(int)Stat.BattlesWon];
                stat_ary[(int)Stat.EnemyCiviliansKilled] = last_ary[(int)Stat.EnemyCiviliansKilled];
                stat_ary[(int)Stat.EnemySoldiersKilled] = last_ary[(int)Stat.EnemySoldiersKilled];
                stat_ary[(int)Stat.OwnSoldiersKilled] = last_ary[(int)Stat.OwnSoldiersKilled];
                // The previous record may come from older data that ends before
                // SettlementsFounded, so the field is only copied when it exists.
                if (last_ary.Length > (int)Stat.SettlementsFounded) {
                    stat_ary[(int)Stat.SettlementsFounded] = last_ary[(int)Stat.SettlementsFounded];
                }
            }
        }
    }
}
