/*
 * Maps diplomatic situations to translated speech lines for AI negotiation dialogue. Most methods
 * look up one fixed key with TextManager. GetGreetings and RespondToDeclaration first pick a key
 * from the relations, stance, liking, trust and strength between the two sides, then look it up.
 * Nothing is stored between calls, so each result reflects the game state at the moment of the
 * call.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using System;
namespace Irrelevant.Assets.Scripts.AI {
    public static class DipSpeech {
        public static String AcceptOffer(Player player, Negotiation neg) {
            string id = "DR Accept Offer Neutral01";
            return TextManager.Translate(id);
        }

        public static String DeclineOffer(Player player, Negotiation neg) {
            string id = "DR Decline Offer Neutral01";
            return TextManager.Translate(id);
        }

        public static String KeyItemNotIncluded(Player p) {
            string id = "DR Insist on key items01";
            return TextManager.Translate(id);
        }

        public static String DeclineThreat(Player player, Negotiation origNeg) {
            string id = "DR Reject Threat01";
            return TextManager.Translate(id);
        }

        public static String DeclineOfferOfNoValue(Player player, Negotiation origNeg) {
            string id = "DR Reject Valueless Offer01";
            return TextManager.Translate(id);
        }

        public static String DontWantToBeConstrained(Player player, Negotiation origNeg) {
            string id = "DR No Constraint Neutral01";
            return TextManager.Translate(id);
        }

        public static String RequireNonAggression(Player player) {
            string id = "DR Require Non Aggression01";
            return TextManager.Translate(id);
        }

        /// <summary>
        /// Chooses the greeting key for player receiving visitor; within each branch the checks run
        /// in order and the first match wins, so a vassal or an emperor greeting takes precedence
        /// over any liking or trust test.
        /// </summary>
        public static String GetGreetings(Player player, Player visitor) {
            string id = null;
            // At war, only the AI's stance toward the visitor decides between a neutral and a
            // hostile greeting; liking and trust are not consulted.
            if (player.Relations.AtWar(visitor)) {
                DiplomaticStance s = player.AIPlayer.AIRelations.GetStance(visitor);
                // Any of the three stances that seek an end to the war softens the greeting to
                // neutral despite the war.
                if (s == DiplomaticStance.OfferEqualPeace || s == DiplomaticStance.SeekTerms || s == DiplomaticStance.OfferTerms) {
                    id = "DR Greetings Neutral";
                } else if (IsChinese(player) && !IsChinese(visitor)) {
                    id = "DR Greetings Hostile CB";
                } else {
                    id = "DR Greetings Hostile";
                }
            } else {
                RelationshipManager rm = player.AIPlayer.AIRelations;
                if (player.Relations.IsDirectOrIndirectVassalOf(visitor)) {
                    id = "DR Greetings Vassal";
                } else if (player.Relations.RecognizedEmperorIndex == player.Index) {
                    id = "DR Greetings Emperor";
                } else if (rm.GetLiking(visitor) >= 0.3f) {
                    id = "DR Greetings Friendly";
                } else if (rm.GetLiking(visitor) > -0.3f && rm.GetTrust(visitor) > -0.3f) {
                    id = "DR Greetings Neutral";
                } else if (IsChinese(player) && !IsChinese(visitor)) {
                    id = "DR Greetings Hostile CB";
                } else {
                    id = "DR Greetings Hostile";
                }
            }
            // Every branch assigns id, so it is never null here; the greeting is picked with
            // GetRandomTranslated rather than Translate.
            return TextManager.GetRandomTranslated(id);
        }

        internal static string GetNewOfferText(Player nonPlayerFaction, Player player) {
            return TextManager.Translate("DR Anything Else");
        }

        /// <summary>
        /// Returns the default declaration reply unless the negotiation contains a
        /// NegotiationDeclareWar offer, in which case one of three war replies is chosen.
        /// </summary>
        internal static string RespondToDeclaration(Player player, Negotiation neg) {
            string speech = TextManager.Translate("DR Default Declaration Reply");
            if (neg.OfferExists(x => x is Irrelevant.Assets.Scripts.CoreGame.Diplomacy.NegotiationDeclareWar)) {
                // The powerful reply is used when the listener outweighs the proposer.
                int listenerStrength = IntellManager.GetMilitaryStrength(neg.Listener) + IntellManager.GetEconomicStrength(neg.Listener);
                // Each side's strength is military plus economic strength from IntellManager. The
                // comparison is strict, so equal totals fall through to the betrayed or default
                // reply.
                int proposerStrength = IntellManager.GetMilitaryStrength(neg.Proposer) + IntellManager.GetEconomicStrength(neg.Proposer);
                if (listenerStrength > proposerStrength) {
                    speech = TextManager.GetRandomTranslated("DR Powerful Receive War");
                } else if(neg.Proposer.Relations.TurnsToKeepPeace(neg.Listener)>0) {
                    speech = TextManager.GetRandomTranslated("DR Betrayed Receive War");
                } else {
                    speech = TextManager.GetRandomTranslated("DR Default Receive War");
                }
            }
            return speech;
        }

        internal static string DeclineGift(Player player, Negotiation neg) {
            return TextManager.Translate("DR Decline Gift");
        }

        internal static string DeclineGiftInsulted(Player player, Negotiation neg) {
            return TextManager.Translate("DR Decline Gift Insulted");
        }
        internal static string AcceptGift(Player player) {
            return TextManager.Translate("DR Accept Gift");
        }

        internal static string OfferToAttackAlly(Player player) {
            return TextManager.Translate("DR Decline Offer Attack Ally");
        }
        internal static string OfferToFriend(Player player) {
            return TextManager.Translate("DR Decline Offer Attack Friend");
        }

        internal static string RejectOfferToBecomeOurVassal(Player player) {
            return TextManager.Translate("DR Decline Offer to Become Vassal");
        }

        internal static string OfferToAttackVassal(Player player) {
            return TextManager.Translate("DR Decline Offer Attack Vassal");
        }

        internal static string ThreatToOterAllies(Player player, Negotiation neg) {
            return TextManager.Translate("DR Threat To Other Allies");
        }

        internal static string RejectBecasueDislike(Player player, Player player_2) {
            return TextManager.GetRandomTranslated("DR Reject due to Dislike");
        }

        internal static string CannotAttackAtThisTime(Player player) {
            return TextManager.Translate("DR Cannot Attack Now");
        }

        internal static string WillNotAttackVassal(Player player) {
            return TextManager.Translate("DR Will not attack own vassal");
        }

        internal static String DeclareWarSpeech(Player Player,Player target) {
            string id = "DIP Declare War";
            return TextManager.GetRandomTranslated(id);
        }

        internal static string ResponseToAcceptedOff(Negotiation currentNegotiation) {
            string id = "DO Offer Accepted";
            return TextManager.GetRandomTranslated(id);
        }

        internal static string ResponseToDeclinedOffer(Negotiation currentNegotiation) {
            string id = "DO Offer Rejected";
            return TextManager.GetRandomTranslated(id);
        }

        internal static string WillNotBecomeVassal() {
            return TextManager.Translate("DO Will Not Become Vassal");
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the faction architecture ID string.
        /// </summary>
        static bool IsChinese(Player p) {
            return p.Faction.Architecture.ID == "Chinese";
        }
    }
}
