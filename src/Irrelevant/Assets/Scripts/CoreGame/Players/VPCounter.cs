/*
 * Computes each player's victory points and victory percentages once per call to Update, then
 * ranks all players in five orderings that the win checks and culture targets read back. Update
 * first tallies population per player index, lets each VPCounter refresh its own numbers from that
 * tally, and only then sorts, so ranks always reflect the fresh values. CheckAnyPlayerHasWon and
 * GetCulturePointsToWin read the ranks and values stored on every player's VPCounter, so they give
 * current answers only after Update has run for the turn.
 */
using System;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.Players {
    /// <summary>
    /// This class counts victory points for each player at the end of each turn
    /// </summary>
    public class VPCounter {
        /// <summary>
        /// Values from the latest Update; bandit, peasant rebel and noble rebel players are skipped
        /// there and keep whatever these held before.
        /// </summary>
        public int GloryVPs;
        public int CultureVPS;
        public int ConquestVictoryPercent;
        public int SOHVictoryPercent;

        /// <summary>
        /// Ranks are 1-based positions from the matching sort in Update, with 1 the leader.
        /// </summary>
        public int AIRank;
        public int ConquestRank;
        public int SOHRank;
        public int GloryRank;
        public int CultureRank;

        public enum VictoryType {
            Conquest,
            SonOfHeaven,
            Culture,
            Points
        }

        public VPCounter() { }

        public static void Update() {
            int[] pop_count = CountPopulation();
            
            foreach (var p in Player.Players) {
                p.VPCounter.UpdateVPs(p, pop_count);
            }

            // Sorting a copy leaves the order of Player.Players, which other code indexes by
            // player index, untouched.
            var p_list = new List<Player>(Player.Players);
            //rank for AI decisions
            p_list.Sort(delegate(Player x, Player y) {
                // pop_count is indexed by Player.Index, so the comparer looks up each player's own
                // population. AIRankingFunction orders exactly as ConquestRankingFunction does.
                return AIRankingFunction(x.VPCounter, y.VPCounter, pop_count[x.Index], pop_count[y.Index]);
            });
            // List.Sort is not stable, so players that compare as 0 (same score, culture and
            // population) can get either of their ranks.
            for (int i = 0; i < p_list.Count; i++) {
                p_list[i].VPCounter.AIRank = i + 1;
            }
            //rank for conquest victory
            p_list.Sort(delegate(Player x, Player y) {
                return ConquestRankingFunction(x.VPCounter, y.VPCounter, pop_count[x.Index], pop_count[y.Index]);
            });
            for (int i = 0; i < p_list.Count; i++) {
                p_list[i].VPCounter.ConquestRank = i + 1;
            }
            //rank for SOH victory
            p_list.Sort(delegate(Player x, Player y) {
                return SOHRankingFunction(x.VPCounter, y.VPCounter, pop_count[x.Index], pop_count[y.Index]);
            });
            for (int i = 0; i < p_list.Count; i++) {
                p_list[i].VPCounter.SOHRank = i + 1;
            }
            //rank for culture victory
            p_list.Sort(delegate(Player x, Player y) {
                return CultureRankingFunction(x.VPCounter, y.VPCounter, pop_count[x.Index], pop_count[y.Index]);
            });
            for (int i = 0; i < p_list.Count; i++) {
                p_list[i].VPCounter.CultureRank = i + 1;
            }
            //rank for glory victory
            p_list.Sort(delegate(Player x, Player y) {
                return GloryRankingFunction(x.VPCounter, y.VPCounter, pop_count[x.Index], pop_count[y.Index]);
            });
            for (int i = 0; i < p_list.Count; i++) {
                p_list[i].VPCounter.GloryRank = i + 1;
            }

        }

        /// <summary>
        /// how many culture VPs does this player need to get a culture Victory?
        /// </summary>
        public static int GetCulturePointsToWin(Player p) {
            Player p2;
            // The leader is measured against the runner-up, and everyone else against the leader.
            if (p.VPCounter.CultureRank == 1) {
                p2 = Player.Players.Find(x => x.VPCounter.CultureRank == 2);
            } else {
                p2 = Player.Players.Find(x => x.VPCounter.CultureRank == 1);
            }
            // Example: rival has 200 culture VPs and the margin is 1.5, giving 300, which is
            // returned unless the fixed minimum is higher.
            int vps_mult = (int)(p2.VPCounter.CultureVPS * GeneralRules.CultureVictoryMargin);
            return Math.Max(vps_mult, GeneralRules.CultureVPSRequired);
        }

        /// <summary>
        /// Checks if anyone has gone above the victory levels; if so, returns true and
        /// returns the type of victory
        /// </summary>
        public static bool CheckAnyPlayerHasWon(out Player winner, out VictoryType vicType) {
            // Victory types are checked in a fixed order (conquest, then Son of Heaven, then
            // culture), and the first one that qualifies is reported even if another also would.
            Player p = Player.Players.Find(x => x.VPCounter.ConquestRank == 1);
            if (p != null && AllowedToWin(p) && p.VPCounter.ConquestVictoryPercent >= GeneralRules.ConquestVictoryPercentRequired) {
                winner = p;
                vicType = VictoryType.Conquest;
                return true;
            }
            p = Player.Players.Find(x => x.VPCounter.SOHRank == 1);
            if (p != null && AllowedToWin(p) && p.VPCounter.SOHVictoryPercent >= GeneralRules.SOHVictoryPercentRequired) {
                winner = p;
                vicType = VictoryType.SonOfHeaven;
                return true;
            }

            p = Player.Players.Find(x => x.VPCounter.CultureRank == 1);
            Player p2 = Player.Players.Find(x => x.VPCounter.CultureRank == 2);
            // A culture win needs the absolute minimum and a lead over the second-placed player of
            // at least the margin ratio. With no second player, or one with 0 culture VPs, the
            // ratio test is skipped so division by zero cannot occur.
            if (p != null && AllowedToWin(p) && p.VPCounter.CultureVPS >= GeneralRules.CultureVPSRequired) {
                bool winner_found = true;
                if (p2 != null && p2.VPCounter.CultureVPS != 0) {
                    float proportion = (float)p.VPCounter.CultureVPS / (float)p2.VPCounter.CultureVPS;
                    if (proportion < GeneralRules.CultureVictoryMargin) {
                        winner_found = false;
                    }
                }
                if (winner_found) {
                    winner = p;
                    vicType = VictoryType.Culture;
                    return true;
                }
            }
            // With no winner, vicType is still assigned because it is an out parameter, and Points
            // is the value left there.
            winner = null;
            vicType = VictoryType.Points;
            return false;
        }

        internal static bool AllowedToWin(Player p) {
            // Noble rebels are not excluded here, but UpdateVPs never updates their values.
            if (p.Faction.IsBandit || p.Faction.IsPeasantRebel) {
                return false;
            }
            return true;
        }

        private void UpdateVPs(Player p, int[] popCount) {
            if (p.Faction.IsBandit || p.Faction.IsPeasantRebel || p.Faction.IsNobleRebel) {
                return;
            }

            CultureVPS = GetCultureVPS(p);
            GloryVPs = GetGloryVPS(p, popCount);
            // pop counts own plus vassal population for conquest, while xpop also adds players
            // that recognize this player as emperor without being vassals. Example: own 300,
            // vassal 100, recognizer 200, world 1000 gives conquest 40 and Son of Heaven 60.
            int pop = popCount[p.Index];
            int xpop = popCount[p.Index];
            int total = 0;
            for (int i = 0; i < Player.Players.Count; i++) {
                var otherP = Player.Players[i];
                if (otherP.Relations.IsDirectOrIndirectVassalOf(p)) {
                    pop += popCount[i];
                    xpop += popCount[i];
                } else if (otherP.Relations.RecognizedEmperorIndex == p.Index) {
                    xpop += popCount[i];
                }
                total += popCount[i];
            }
            // A world with zero population would otherwise divide by zero.
            if (total == 0) {
                ConquestVictoryPercent = 0;
                SOHVictoryPercent = 0;
            } else {
                // Integer division truncates, so the percentages are whole numbers rounded down.
                ConquestVictoryPercent = pop * 100 / total;
                SOHVictoryPercent = xpop * 100 / total;
            }
        }

        private int GetGloryVPS(Player p, int[] population) {
            // Glory VPs include all culture VPs, so glory can never fall below culture unless
            // authority is negative.
            int tot = GetCultureVPS(p);

            //authority
            tot += p.GetAuthority();

            //Your population changes your glory
            int pop = population[p.Index];
            List<Player> vassals = p.Relations.GetDirectAndIndirectVassalList();
            foreach (var v in vassals) {
                pop += population[v.Index];
            }
            List<Player> recognizers = p.Relations.GetNonVassalRecognizers();
            foreach (var r in recognizers) {
                // Non-vassal recognizers add half their population, truncated per recognizer
                // before summing. Example: own 1000, vassal 500, recognizer 301 gives 1000 + 500 +
                // 150 = 1650, worth 33 points at one per 50.
                pop += population[r.Index] / 2;
            }
            tot += pop / 50;

            //1 point for each dev level
            foreach (var s in Settlement.OfPlayer(p)) {
                foreach (var f in s.Facilities) {
                    var d = f.Type;
                    // City-level pseudo-buildings and buildings that already grant culture VPs are
                    // left out, so those buildings are not counted a second time through the
                    // culture VPs added above. A level-0 building is worth 1 point.
                    if (d.VirtualBuilding != BuildingType.VirtualBuildingType.CityLevel && !d.Has(CapabilityType.CultureVP)) {
                        tot += d.BuildingLevel + 1;
                    }
                }
            }

            return tot;
        }

        private int GetCultureVPS(Player p) {
            // Sums the player's culture, the player-wide CultureVP capability level and the
            // CultureVP level of each settlement the player owns.
            int tot = p.GetCulture();
            tot += p.Capabilities.Level(CapabilityType.CultureVP);
            foreach (var s in Settlement.OfPlayer(p)) {
                tot += s.Capabilities.Level(CapabilityType.CultureVP);
            }
            return tot;
        }

        /// <summary>
        /// returns an array indexed by player index of how many people each player has
        /// </summary>
        private static int[] CountPopulation() {
            int[] population = new int[Player.Players.Count];
            foreach (Settlement c in Settlement.Settlements) {
                // Each settlement adds to its owner's slot, so every owner's Index must be below
                // the current player count.
                population[c.Owner.Index] += c.PopManager.TotalPopulation;
            }
            return population;
        }

        private static int AIRankingFunction(VPCounter x, VPCounter y, int xPop, int yPop) {
            if (x.ConquestVictoryPercent > y.ConquestVictoryPercent) {
                return -1;
            } else if (y.ConquestVictoryPercent > x.ConquestVictoryPercent) {
                return 1;
            }
            return CultureRankingFunction(x,y,xPop,yPop);
        }

        private static int GloryRankingFunction(VPCounter x, VPCounter y, int xPop, int yPop) {
            if (x.GloryVPs > y.GloryVPs) {
                return -1;
            } else if (y.GloryVPs > x.GloryVPs) {
                return 1;
            }
            return CultureRankingFunction(x, y, xPop, yPop);
        }

        private static int ConquestRankingFunction(VPCounter x, VPCounter y, int xPop, int yPop) {
            if (x.ConquestVictoryPercent > y.ConquestVictoryPercent) {
                return -1;
            } else if (y.ConquestVictoryPercent > x.ConquestVictoryPercent) {
                return 1;
            }
            return CultureRankingFunction(x, y, xPop, yPop);
        }

        private static int SOHRankingFunction(VPCounter x, VPCounter y, int xPop, int yPop) {
            if (x.SOHVictoryPercent > y.SOHVictoryPercent) {
                return -1;
            } else if (y.SOHVictoryPercent > x.SOHVictoryPercent) {
                return 1;
            }
            return CultureRankingFunction(x, y, xPop, yPop);
        }

        /// <summary>
        /// Higher culture VPs rank first. On a tie, the smaller population ranks first, since xPop
        /// &gt; yPop returns 1 and puts x after y. Example: two players with 50 culture and
        /// populations 800 and 600 are ranked 600 first.
        /// </summary>
        private static int CultureRankingFunction(VPCounter x, VPCounter y, int xPop, int yPop) {
            if (x.CultureVPS > y.CultureVPS) {
                return -1;
            } else if (y.CultureVPS > x.CultureVPS) {
                return 1;
            } else if (xPop > yPop) {
                return 1;
            } else if (yPop > xPop) {
                return -1;
            }
            return 0;
        }
    }
}
