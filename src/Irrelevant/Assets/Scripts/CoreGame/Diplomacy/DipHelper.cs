/*
 * Answers yes/no diplomacy questions between two players from their Relations objects, and applies
 * a few updates that affect both sides. The three CanFight overloads share an opening order: the
 * same player is refused, war permits fighting, and a defensive alliance then blocks it. After
 * that they differ in how hex ownership, non-aggression pacts and a moving stack's target decide
 * the case. UpdateAllKnownPlayers drives first contact: for each pair not yet known it looks for a
 * stack of one player within sight of the other, marks both as known and may start an automatic
 * war. SendFactionNews builds one translated message and hands it to each human bystander who
 * knows the parties.
 */
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using System;


namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy {
    public static class DipHelper {
        /// <summary>
        /// Without a hex, anything short of war or a defensive alliance returns true, so a
        /// non-aggression pact does not prevent fighting here.
        /// </summary>
        public static bool CanFight(Player p1, Player p2) {
            if (p1 == p2)
                return false;

            if (p1.Relations.AtWar(p2))
                return true;

            if (p1.Relations.IsAlliedDefensively(p2))
                return false;

            return true;
        }

        /// <summary>
        /// With a hex, peace stops fighting except on a hex that ControlMap gives to p1; on any
        /// other hex only war allows it.
        /// </summary>
        public static bool CanFight(Player p1, Player p2, SPos hex) {
            if (p1 == p2)
                return false;

            if (p1.Relations.AtWar(p2))
                return true;

            if (p1.Relations.IsAlliedDefensively(p2))
                return false;

            // Occupation can break our rules.
            // (As we are about to occupy a hex belonging to them, but we are completely on peacefull terms until after we are done occupying.)
            //
            if (ControlMap.OwnerIndex(hex) == p1.Index)
                return true;

            if (p1.Relations.HasNonAggressionPact(p2))
                return false;

            return false;
        }

        /// <summary>
        /// Stricter than the hex overload: a non-aggression pact blocks even on p1's own hex.
        /// Example: at peace with no pact, aimed at a stack of p2, on a hex p1 controls gives true;
        /// the same move aimed at a third player's stack gives false.
        /// </summary>
        public static bool CanFight(UnitStack movingStack, Player p2, SPos hex) {
            Player p1 = movingStack.Player;
            if (p1 == p2)
                return false;

            if (p1.Relations.AtWar(p2))
                return true;

            if (p1.Relations.IsAlliedDefensively(p2))
                return false;

            if (p1.Relations.HasNonAggressionPact(p2))
                return false;

            // Without war, the mover must be targeting a stack that belongs to p2 itself.
            if (movingStack.TargetStack == null || movingStack.TargetStack.Player != p2)
                return false;

            if (ControlMap.OwnerIndex(hex) == p1.Index)
                return true;

            return false;
        }

        /// <summary>
        /// True for the same player, for an overlord or vassal at any depth in either direction,
        /// and for defensive allies; war and pacts play no part.
        /// </summary>
        internal static bool CanFightTogether(Player p1, Player p2) {
            if (p1 == p2)
                return true;

            if (p1.Relations.IsDirectOrIndirectOverlordOf(p2))
                return true;

            if (p1.Relations.IsDirectOrIndirectVassalOf(p2))
                return true;

            if (p1.Relations.IsAlliedDefensively(p2))
                return true;

            return false;
        }

        /// <summary>
        /// Only the first player's Relations is asked, so the answer follows which side is passed
        /// first.
        /// </summary>
        internal static bool IsAlly(Player player, Player testIsAlly) {
            if (player.Relations.IsAlliedDefensively(testIsAlly))
                return true;

            return false;
        }

        /// <summary>
        /// Not allowed to loot land belonging to allies.
        /// </summary>
        internal static bool CanLootCountryside(Player owner, Player looter) {
            if (owner == looter)
                return false;

            if (IsAlly(owner, looter))
                return false;

            if (looter.Relations.ShouldKeepPeaceWith(owner))
                return false;

            return true;
        }

        /// <summary>
        /// Not allowed to blockade allies..
        /// </summary>
        internal static bool CanBlockTrade(Player blocker, Player owner) {
            if (owner == blocker)
                return false;

            if (IsAlly(owner, blocker))
                return false;

            if (blocker.Relations.ShouldKeepPeaceWith(owner))
                return false;

            return true;
        }

        internal static bool AtWar(Player p1, Player p2) {
            return p1.Relations.AtWar(p2);
        }

        internal static void SetToPeace(Player player1, Player player2) {
            // Peace is set on player1's Relations only, and then TradeManager is told that trade
            // between the pair resumes.
            player1.Relations.SetAtPeace(player2, true);

            TradeManager.OnTradeResumed(player1, player2);
        }

        /// <summary>
        /// Only war blocks trade; pacts, alliances and contact are not checked.
        /// </summary>
        internal static bool CanTrade(Player p1, Player p2) {
            if (p1.Relations.AtWar(p2))
                return false;

            return true;
        }

        /// <summary>
        /// Contact is recorded on both Relations so each side remembers the other.
        /// </summary>
        public static void ShowContacted(Player p1, Player p2) {
            p1.Relations.RememberWeHaveContacted(p2);
            p2.Relations.RememberWeHaveContacted(p1);
        }

        /// <summary>
        /// Titles are translated once before the loop. Recipients exclude the two parties, AI
        /// players, players who don't know p1 and, when p2 is given, players who don't know p2.
        /// </summary>
        public static void SendFactionNews(string untranslatedTitle, string untranslatedText, Player p1, Player p2, string picName = null) {
            string title = TextManager.Translate(untranslatedTitle);
            string text = TextManager.Translate(untranslatedText);

            FactionNewsMessage message = null;
            foreach (Player p3 in Player.Players) {
                if (p3 == p1 || p3 == p2)
                    continue;

                if (!p3.IsHuman)
                    continue;

                if (!p3.Relations.Known(p1))
                    continue;

                if (p2 != null && !p3.Relations.Known(p2))
                    continue;

                // The message is built on the first qualifying recipient, with one of four
                // constructors picked by whether p2 and picName are null; that same instance is
                // then added to every later recipient, and if nobody qualifies no message is
                // created.
                if (message == null) {
                    if (p2 == null) {
                        if (picName == null) {
                            message = new FactionNewsMessage(title, text, p1);
                        }
                        else {
                            message = new FactionNewsMessage(title, text, p1, picName);
                        }
                    }
                    else {
                        if (picName == null) {
                            message = new FactionNewsMessage(title, text, p1, p2);
                        }
                        else {
                            message = new FactionNewsMessage(title, text, p1, p2, picName);
                        }
                    }
                }

                p3.AddMessage(message);
            }
        }

        /// <summary>
        /// Three gates: p1 must know p2, at war OfferHelper.CanOfferPeace must allow peace talks,
        /// and IsPeasantRebel must match, so two rebel factions can talk but a rebel and a
        /// non-rebel cannot.
        /// </summary>
        public static bool CanTalkTo(Player p1, Player p2) {
            if (!p1.Relations.Known(p2))
                return false;

            if (p1.Relations.AtWar(p2) && !OfferHelper.CanOfferPeace(p1, p2))
                return false;

            if (p1.Faction.IsPeasantRebel != p2.Faction.IsPeasantRebel)
                return false;

            return true;
        }

        /// <summary>
        /// Visits every ordered pair not yet known; because a successful check marks both sides,
        /// the reverse pair is normally skipped by the Known test later in the same pass.
        /// </summary>
        public static void UpdateAllKnownPlayers() {
            foreach (Player p1 in Player.Players) {
                foreach (Player p2 in Player.Players) {
                    if (p1 == p2)
                        continue;

                    if (p1.Relations.Known(p2))
                        continue;

                    CheckIfPlayerBecomesKnown(p1, p2);
                }
            }
        }

        /// <summary>
        /// Considers only p2's stacks whose last position p1 has explored, and succeeds when any p1
        /// stack lies within DefaultStackVisionRadius of that position; the first success ends the
        /// search.
        /// </summary>
        private static void CheckIfPlayerBecomesKnown(Player p1, Player p2) {
            foreach (UnitStack stack in UnitStack.OfPlayer(p2)) {
                if (!p1.Knowledge.Explored(stack.LastMapPos))
                    continue;

                if (UnitStack.Map.ExistsInRange(
                    stack.LastMapPos, MovementRules.DefaultStackVisionRadius, x=>x.Player == p1
                )) {
                    p1.Relations.SetKnown(p2);
                    p2.Relations.SetKnown(p1);

                    bool setAutoWar = false;

                    // Auto war follows when exactly one of the two flags is set. A bandit meeting
                    // an ordinary faction, or two bandits, gives war; a peasant rebel meeting an
                    // ordinary faction gives war; a bandit meeting a peasant rebel sets both flags
                    // and gives none.
                    bool bandit = p1.Faction.IsBandit || p2.Faction.IsBandit;
                    bool rebel = p1.Faction.IsPeasantRebel || p2.Faction.IsPeasantRebel;

                    if (bandit && !rebel) {
                        setAutoWar = true;
                    }
                    else if (rebel && !bandit) {
                        setAutoWar = true;
                    }

                    if (setAutoWar) {
                        // SetAutoWar is called on p1's Relations only.
                        p1.Relations.SetAutoWar(p2);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Hides a settlement from p when its owner is a noble rebel faction rebelling against p's
        /// faction, or a bandit or peasant rebel faction that took it from p (PreviousOwnerIndex
        /// equals p.Index); every other settlement may be disclosed.
        /// </summary>
        public static bool WillingToDiscloseLocation(Player p, Settlement set) {
            Faction f = set.Owner.Faction;

            if (f.IsNobleRebel && f.RebellionAgainst == p.Faction) {
                return false;
            }

            if (f.IsBandit || f.IsPeasantRebel) {
                if (set.PreviousOwnerIndex == p.Index) {
                    return false;
                }
            }

            return true;
        }
    }
}
