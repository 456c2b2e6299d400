/*
 * Builds the lists of diplomatic items a proposer can offer or demand in a negotiation, and sets
 * which of them can be picked right now. GetOfferableableItems checks the relations between
 * proposer and listener through the CanOffer predicates, adds offer items in a fixed order, and
 * then passes the list to EnableDisableItems. EnableDisableItems sets each item's Enabled flag
 * from that item's own ShouldBeEnabled rules. GetDemandableItems builds the demand side with fewer
 * relation checks and leaves Enabled untouched. OfferListHasEnabledType then searches such a list
 * for an enabled item of one exact type.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    using Irrelevant.Assets.Scripts.CoreGame.Players;
    using Irrelevant.Assets.Scripts.CoreGame.Rules;
    using Irrelevant.Assets.Scripts.CoreGame.Settlements;
    using System;
    using System.Collections.Generic;

    internal static class OfferHelper
    {
        public static bool OfferListHasEnabledType(List<OfferItemBase> items, Type type)
        {
            // The match is on the exact runtime type, so an instance of a subclass of the given
            // type does not count. An empty list, or a list where every matching item is disabled,
            // gives false.
            OfferItemBase item = items.Find(x => (x.GetType() == type) && x.Enabled);
            return (item != null);
        }

        public static void EnableDisableItems(List<OfferItemBase> items, Negotiation neg, bool isDemand)
        {
            foreach (OfferItemBase offer in items)
            {
                // Enabled is recomputed from the negotiation's current state, so calling this
                // again after items are added or removed refreshes every flag in the list.
                offer.Enabled = offer.ShouldBeEnabled(neg, isDemand);
            }
        }

        /// <summary>
        /// Every item is built as an offer (isDemand false), so the proposer is its giver. When
        /// fullList is false, peace, war, non-aggression, alliance and vassal items are left out,
        /// and only payments, emperor recognition and capital reveal can appear.
        /// </summary>
        internal static List<OfferItemBase> GetOfferableableItems(Negotiation neg, bool fullList)
        {
            Player proposer = neg.Proposer;
            Player listener = neg.Listener;
            List<OfferItemBase> returnValue = new List<OfferItemBase>();

            // Offer.

            if (CanOfferSinglePayment(proposer, listener))
            {
                returnValue.Add(new OfferSinglePayment(neg, false));
            }
            if (CanOfferRegularPayment(proposer, listener))
            {
                // There are three payment durations: 10 turns, 25 turns, and int.MaxValue, which
                // OfferRegularPayment shows with its ongoing-payment text.
                returnValue.Add(new OfferRegularPayment(neg, false, 10));
                returnValue.Add(new OfferRegularPayment(neg, false, 25));
                returnValue.Add(new OfferRegularPayment(neg, false, int.MaxValue));
            }
            // At war, only peace can be added, in a short and a long term. At peace, the war and
            // treaty items are considered instead.
            if (proposer.Relations.AtWar(listener))
            {
                if (fullList && CanOfferPeace(neg))
                {
                    returnValue.Add(new OfferPeace(neg, false, GeneralRules.ShortAgreementTerm));
                    returnValue.Add(new OfferPeace(neg, false, GeneralRules.LongAgreementTerm));
                }
            }
            else if (fullList)
            {
                // War cannot be offered against a listener the proposer is an overlord of,
                // directly or indirectly, or when VassalPreventedFromAttacking holds for the
                // listener.
                if (!proposer.Relations.IsDirectOrIndirectOverlordOf(listener) && !proposer.Relations.VassalPreventedFromAttacking(listener))
                {
                    returnValue.Add(new OfferDeclareWar(neg, false));
                }
                if (CanOfferNonAggression(proposer, listener))
                {
                    returnValue.Add(new OfferNonAggression(neg, false, GeneralRules.LongAgreementTerm));
                }
                if (CanOfferDefensiveAlliance(proposer, listener))
                {
                    returnValue.Add(new OfferDefensiveAlliance(neg, false, GeneralRules.LongAgreementTerm));
                }
            }
            if (fullList && CanOfferToBecomeVassal(proposer, listener))
            {
                returnValue.Add(new OfferBecomeVassal(neg, false));
            }
            if (CanOfferToRecognizeEmperor(proposer, listener))
            {
                returnValue.Add(new OfferRecognizeEmperor(neg, false));
            }
            if (CanOfferCapitalLocation(proposer, listener))
            {
                returnValue.Add(new OfferRevealCapital(neg, false));
            }
            // This passes false to match how the items were built, so each ShouldBeEnabled runs
            // its offer-side duplicate checks.
            EnableDisableItems(returnValue, neg, false);
            return returnValue;
        }

        public static bool CanOfferCapitalLocation(Player giver, Player receiver)
        {
            Settlement set = giver.Capital;
            // A player without a capital has nothing to reveal.
            if (set == null)
                return false;
            // If the receiver has already explored the capital's square, revealing it adds
            // nothing, so the offer is dropped.
            if (receiver.Knowledge.Explored(set.Square))
                return false;
            return true;
        }

        public static bool CanOfferToRecognizeEmperor(Player giver, Player receiver)
        {
            // Neither side may be a vassal. Then the offer is blocked when the giver already
            // recognizes the receiver, or the receiver already recognizes the giver. It is also
            // blocked when the receiver's RecognizedEmperorIndex holds anything other than -1.
            if (receiver.Relations.IsVassal || giver.Relations.IsVassal)
                return false;
            if (giver.Relations.RecognizedEmperorIndex == receiver.Index)
                return false;
            if (receiver.Relations.RecognizedEmperorIndex == giver.Index)
                return false;
            if (receiver.Relations.RecognizedEmperorIndex != -1)
                return false;
            return true;
        }

        public static bool CanOfferToBecomeVassal(Player giver, Player receiver)
        {
            if (giver.Relations.IsDirectOrIndirectOverlordOf(receiver))
                return false;
            if (receiver.Relations.IsDirectOrIndirectOverlordOf(giver))
                return false;
            // A vassal can offer to become a vassal only to a player it is at war with.
            if (giver.Relations.IsVassal && !giver.Relations.AtWar(receiver))
                return false;
            return true;
        }

        public static bool CanOfferDefensiveAlliance(Player giver, Player receiver)
        {
            if (giver.Relations.IsDirectOrIndirectOverlordOf(receiver))
                return false;
            if (receiver.Relations.IsDirectOrIndirectOverlordOf(giver))
                return false;
            if (receiver.Relations.IsVassal || giver.Relations.IsVassal)
                return false;
            if (giver.Relations.IsAlliedDefensively(receiver))
                return false;
            return true;
        }

        public static bool CanOfferNonAggression(Player giver, Player receiver)
        {
            if (giver.Relations.IsDirectOrIndirectOverlordOf(receiver))
                return false;
            if (receiver.Relations.IsDirectOrIndirectOverlordOf(giver))
                return false;
            // An existing pact blocks a new offer only while more than 2 turns of peace remain.
            // For example, a pact with 2 turns left can be offered again.
            if (giver.Relations.HasNonAggressionPact(receiver) && giver.Relations.TurnsToKeepPeace(receiver) > 2)
                return false;
            if (giver.Relations.VassalPreventedFromAttacking(receiver))
                return false;
            if (receiver.Relations.VassalPreventedFromAttacking(giver))
                return false;
            return true;
        }

        public static bool CanOfferSinglePayment(Player giver, Player receiver)
        {
            // Only the giver's money is checked; the receiver is not used. The regular-payment
            // check below applies the same test.
            return giver.Money > 0;
        }

        public static bool CanOfferSinglePayment(Negotiation neg)
        {
            return CanOfferSinglePayment(neg.Proposer, neg.Listener);
        }

        public static bool CanOfferRegularPayment(Player giver, Player receiver)
        {
            return giver.Money > 0;
        }

        public static bool CanOfferRegularPayment(Negotiation neg)
        {
            return CanOfferRegularPayment(neg.Proposer, neg.Listener);
        }

        public static bool CanOfferPeace(Negotiation neg)
        {
            return CanOfferPeace(neg.Proposer, neg.Listener);
        }

        internal static bool CanOfferPeace(Player giver, Player receiver)
        {
            // Peace needs an ongoing war. Bandits never make peace. Peasant rebels make peace only
            // with other peasant rebels. A noble rebel cannot make peace with the faction it
            // rebels against, checked from both sides.
            if (!DipHelper.AtWar(giver, receiver))
            {
                return false;
            }
            if (giver.Faction.IsBandit || receiver.Faction.IsBandit)
            {
                return false;
            }
            if (giver.Faction.IsPeasantRebel != receiver.Faction.IsPeasantRebel)
            {
                return false;
            }
            if (giver.Faction.IsNobleRebel && (giver.Faction.RebellionAgainst == receiver.Faction))
            {
                return false;
            }
            if (receiver.Faction.IsNobleRebel && (receiver.Faction.RebellionAgainst == giver.Faction))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Payments and vassalage are always added, without relation checks. Items are built as
        /// demands, so the listener is the giver. Enabled is not set here.
        /// </summary>
        internal static List<OfferItemBase> GetDemandableItems(Negotiation neg)
        {
            Player proposer = neg.Proposer;
            Player listener = neg.Listener;

            List<OfferItemBase> returnValue = new List<OfferItemBase>();
            returnValue.Add(new OfferSinglePayment(neg, true));
            returnValue.Add(new OfferRegularPayment(neg, true, 10));
            returnValue.Add(new OfferRegularPayment(neg, true, 25));
            returnValue.Add(new OfferRegularPayment(neg, true, int.MaxValue));
            returnValue.Add(new OfferBecomeVassal(neg, true));
            if (!listener.Relations.IsVassal)
            {
                returnValue.Add(new OfferRecognizeEmperor(neg, true));
            }

            // Reveal capital?
            Settlement set = listener.Capital;
            // This checks the listener's capital against the proposer's knowledge, because for a
            // demand it is the listener who reveals.
            if (set != null && !proposer.Knowledge.Explored(set.Square))
            {
                returnValue.Add(new OfferRevealCapital(neg, true));
            }

            return returnValue;
        }
    }
}
