/*
 * Each call lets an AI-controlled player make at most one diplomatic offer to each other player it
 * knows, where both sides are willing to negotiate. The offers are tried in a fixed order: peace,
 * a first-contact exchange of capital locations, a non-aggression pact, then a support gift. The
 * first one that is made ends the search for that player. Each offer builder assembles a
 * Negotiation and hands it to SendOffer, which either waits for a local human to answer on the
 * negotiation screen or runs counter-offers with the other AI. Blockers give per-player, per-type
 * cooldowns so the same offer is not repeated every turn. Outside LAN games a negotiation is
 * concluded on the main thread while the calling thread sleeps until that is done; in LAN games an
 * order is queued instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;

namespace Irrelevant.Assets.Scripts.AI
    {
    public class OfferInitiator
        {
        /// <summary>
        /// These links to the owning AI and its collaborators are not serialized, so OnDeserialized
        /// must restore them after a load; a new reference field needs the same treatment.
        /// </summary>
        [NonSerialized]
        AIPlayer aiPlayer;
        [NonSerialized]
        Player player;
        [NonSerialized]
        RelationshipManager aiRelations;
        [NonSerialized]
        Negotiator negotiator;
        /// <summary>
        /// SendOffer sets both of these back to null first, so they stay null for any human
        /// listener it does not handle.
        /// </summary>
        [NonSerialized]
        Response lastResponse;
        [NonSerialized]
        Negotiation lastNegotiation;

        /// <summary>
        /// Keys for the cooldowns in blockers; a blocker only suppresses offers of its own type to
        /// its own player.
        /// </summary>
        enum OfferType
            {
            FirstContact,
            Peace,
            NonAggressionOrAlliance,
            Support,
            ImproveRelations,
            }

        /// <summary>
        /// A cooldown entry that UpdateBlockers counts down once per MakeOffers call; Pos of (-1,
        /// -1) means no position, and only the three-argument Blocked overload compares Pos.
        /// </summary>
        [Serializable]
        class OfferBlocker
            {
            public int Turns;
            public int PlayerIndex;
            public OfferType Type;
            public Terrain.SPos Pos;
            public OfferBlocker(Player p, OfferType ot, int numTurns)
                {
                PlayerIndex = p.Index;
                Type = ot;
                Turns = numTurns;
                Pos = new Terrain.SPos(-1, -1);
                }
            public OfferBlocker(Player p, OfferType ot, int numTurns, Terrain.SPos pos)
                : this(p, ot, numTurns)
                {
                Pos = pos;
                }
            private OfferBlocker() { }
            }

        /// <summary>
        /// Unlike the reference fields above, this list is not marked NonSerialized, so live
        /// cooldowns are kept with the saved AI state.
        /// </summary>
        List<OfferBlocker> blockers = new List<OfferBlocker>();

        public OfferInitiator(AIPlayer ap, RelationshipManager rm, Negotiator neg)
            {
            aiPlayer = ap;
            player = ap.Player;
            aiRelations = rm;
            negotiator = neg;
            }

        private OfferInitiator() { }

        public void MakeOffers()
            {
            // Blockers age before the human check, once per call; a blocker added with 8 turns
            // goes 8→7→…→0 and is removed on the eighth later call, so that call may make the
            // offer again.
            UpdateBlockers();

            if (player.IsHuman)
                return;
            foreach (Player other in Player.Players)
                {
                // In LAN games, a machine that does not issue this AI's orders only considers
                // local players, while the machine that does skips remote humans.
                if (GameController.MultiplayerType == GameController.GameType.LAN)
                    {
                    if (!aiPlayer.OrderOnThisMachine())
                        {
                        if (!other.IsLocal)
                            {
                            continue;
                            }
                        }
                    else
                        {
                        if (other.IsHuman && !other.IsLocal)
                            {
                            continue;
                            }
                        }
                    }

                bool madeOffer = false;

                if (other == player || !player.Relations.Known(other))
                    {
                    // Don't make offers to self or unmet Civs
                    continue;
                    }

                // Both directions must agree to negotiate, so a refusal on either side skips the
                // player entirely.
                if (!other.Relations.WillingToNegotiateWith(player))
                    continue;
                if (!player.Relations.WillingToNegotiateWith(other))
                    continue;

                // Peace
                madeOffer = OfferPeace(other);
                // Each continue moves on to the next player, which is what limits a call to one
                // offer per player; the order of these checks sets the priority.
                if (madeOffer)
                    continue;

                // First Contact (gone to peace)
                madeOffer = OfferFirstContact(other);
                if (madeOffer)
                    continue;

                // Defence Pact / NAP
                madeOffer = OfferNonAggressionOrAlliance(other);
                if (madeOffer)
                    continue;

                // Support
                madeOffer = OfferSupport(other);
                if (madeOffer)
                    continue;
                }
            }



        internal void OnDeserialized(AIPlayer ap, Negotiator neg)
            {
            aiPlayer = ap;
            player = ap.Player;
            aiRelations = aiPlayer.AIRelations;
            negotiator = neg;
            }


        bool OfferPeace(Player other)
            {
            // Only the three peace-seeking stances lead anywhere; any other stance returns before
            // the blocker, war record or negotiation are looked at.
            DiplomaticStance stance = aiRelations.GetStance(other);
            if (stance != DiplomaticStance.OfferEqualPeace && stance != DiplomaticStance.OfferTerms && stance != DiplomaticStance.SeekTerms)
                {
                // Only valid to offer peace if willing
                // Or if they're offering terms for us to make peace, and wants to give something to us
                return false;
                }
            if (Blocked(OfferType.Peace, other))
                {
                return false;
                }
            WarRecord warRecord = player.Relations.GetWarRecord(other);
            // Example: against an AI, a war that started on turn 40 gets no offer before turn 45,
            // since on turn 44 the difference is 4.
            if (other.IsAI && warRecord != null && (GameController.CurrentTurn - warRecord.StartTurn) < 5)
                {
                return false; // To stop them from being continually refused
                }
            bool madePeace = false;
            // Between two AIs, a war with no battle for more than 25 turns that is also more than
            // 25 turns old ends without bargaining: started on turn 10, last battle on turn 20,
            // now turn 46 gives 26 and 36, so madePeace is set.
            if (other.IsAI && player.IsAI && warRecord != null && (GameController.CurrentTurn - warRecord.LastBattleTurn) > 25
                            && (GameController.CurrentTurn - warRecord.StartTurn) > 25)
                {
                madePeace = true;
                }

            Negotiation neg = new Negotiation(player, other);
            NegotiationMakePeace np = new NegotiationMakePeace(10, player, other);
            neg.AddOfferItem(np);
            neg.Update();

            string offerMsg = string.Empty, monitorMsg = string.Empty;
            switch (stance)
                {
                case DiplomaticStance.OfferEqualPeace:
                    offerMsg = TextManager.Translate("DO Equal Peace");
                    monitorMsg = "Equal Peace";
                    break;
                case DiplomaticStance.OfferTerms:
                    offerMsg = TextManager.Translate("DO Offer Peace Terms");
                    monitorMsg = "Offer Terms";
                    break;
                case DiplomaticStance.SeekTerms:
                    offerMsg = TextManager.Translate("DO Seek Peace Terms");
                    monitorMsg = "Seek Terms";
                    // When seeking terms, the AI may also offer to become the other's vassal, and
                    // that message replaces the plain seek-terms text.
                    if (OfferHelper.CanOfferToBecomeVassal(player, other) && aiRelations.WillingToBecomeVassal(other))
                        {
                        NegotiationBecomeVassal nb = new NegotiationBecomeVassal(player, other, false);
                        neg.AddOfferItem(nb);
                        offerMsg = TextManager.Translate("DO Seek To Become Vassal");
                        }
                    break;
                default:
                    MyDebug.Error("AI", "Unknown peace offer type");
                    monitorMsg = "Unknown peace offer";
                    break;
                }
            neg.Message = offerMsg;

            neg.KeyItems.Add(np);
            // A forced peace skips balancing and SendOffer: LAN games queue an Accept order, other
            // games conclude it as accepted on the main thread.
            if (madePeace)
                {
                if (GameController.MultiplayerType == GameController.GameType.LAN)
                    {
                    Orders.AddNegotiationOrder(player, neg, Response.ResponseType.Accept);
                    }
                else
                    {
                    ConcludeNegotiationSafely(neg, true);
                    }
                }
            else
                {
                negotiator.BalanceOffer(neg);
                SendOffer(neg);
                }
            // The 8-turn cooldown is added on both the forced and the negotiated path, whatever
            // the reply was.
            blockers.Add(new OfferBlocker(other, OfferType.Peace, 8));

            Monitor(monitorMsg, other);

            return true;
            }


        // Should happen once when the other Civ has made contact, without any mention of war/peace
        bool OfferFirstContact(Player other)
            {
            // A first-contact offer needs all of these: never contacted before, not turn 1, met at
            // least two turns ago, not at war, trust of at least -0.2, a rival that still has a
            // capital, and at least one side that has not yet explored the other's capital.
            if (player.Relations.WeHaveEverContacted(other))
                {
                return false;
                }
            if (GameController.CurrentTurn == 1)
                {
                return false;
                }

            // Example: met on turn 12, so on turn 13 the difference is 1 and the offer waits.
            if (GameController.CurrentTurn - player.Relations.GetTurnMet(other) < 2)
                {
                // Wait until AIs have had a chance to re-evaluate relation status
                // Means that they can offer peace in response to non-violent attitude
                return false;
                }
            if (player.Relations.AtWar(other))
                {
                return false;
                }
            if (aiRelations.GetTrust(other) < -0.2)
                {
                // Don't offer to people who have lied to us
                // This should avoid prematurely revealing capitals etc. to those who will not reciprocate
                return false;
                }
            if (other.Capital == null) // eliminated
                return false;
            bool seeThem = other.Capital == null || player.Knowledge.Explored(other.Capital.Square);
            // A player with no capital counts as already seen, so only the other side's reveal can
            // matter.
            bool seeMe = player.Capital == null || other.Knowledge.Explored(player.Capital.Square);

            // If both capitals are already explored, there is nothing left to exchange.
            if (seeThem && seeMe)
                {
                return false;
                }

            Negotiation neg = new Negotiation(player, other);

            // The demand for the rival's capital is also listed as a key item, using a second
            // instance of the same reveal.
            if (OfferHelper.CanOfferCapitalLocation(other, player))
                {
                neg.AddDemandItem(new NegotiationRevealCapital(other, player));
                neg.KeyItems.Add(new NegotiationRevealCapital(other, player));
                }
            if (OfferHelper.CanOfferCapitalLocation(player, other))
                neg.AddOfferItem(new NegotiationRevealCapital(player, other));

            neg.Update();
            neg.Message = TextManager.Translate("DO First Contact Mutual Reveal");

            // Balancing only happens when one side gives more reveals than the other, for example
            // when only our own capital can be offered.
            if (neg.NumItemsDemanded != neg.NumItemsOffered)
                negotiator.BalanceOffer(neg);

            // No blocker is added here; repeats are held off only by the checks at the top of this
            // method.
            SendOffer(neg);

            Monitor("First Contact Offer", other);

            return true;
            }


        bool OfferSupport(Player other)
            {
            // A gift is only considered for the Support stance, when no cooldown is running, when
            // savings mode is not Deep or Extreme and when money is at least 1000.
            DiplomaticStance stance = aiRelations.GetStance(other);
            if (stance != DiplomaticStance.Support)
                {
                return false;
                }
            if (Blocked(OfferType.Support, other))
                {
                return false;
                }
            FinanceManager.SavingTypes saving = aiPlayer.FinanceManager.SavingsMode;
            if (saving == FinanceManager.SavingTypes.Deep || saving == FinanceManager.SavingTypes.Extreme)
                {
                return false;
                }
            if (player.Money < 1000) // NB doubly sure since finance manager will be stopping us anyway if low
                {
                return false;
                }
            // Example: money 2000 and expected income 1200 give 1000, capped to 300; if the
            // rival's income is 1500, then 300 ≥ 250, so one single payment is tried.
            int giftPay = player.Money / 2;
            Neutronium.Utils.ClampMax(ref giftPay, player.ExpectedIncome() / 4);

            bool giveSinglePayment = giftPay >= other.ExpectedIncome() / 6;

            Negotiation neg = new Negotiation(player, other);
            if (giveSinglePayment && OfferHelper.CanOfferSinglePayment(player, other))
                {
                neg.AddOfferItem(new NegotiationSinglePayment(giftPay, player, other));
                }
            else if (OfferHelper.CanOfferRegularPayment(player, other))
                {
                int regularPay = player.ExpectedIncome() / 10;
                neg.AddOfferItem(new NegotiationRegularPayment(regularPay, 10, player, other));
                }

            // If neither payment is allowed, this returns false without a blocker, so it is tried
            // again on the next call.
            if (neg.NumItemsOffered == 0)
                return false;

            neg.Message = TextManager.Translate("DO Support Gift");
            
            // Unlike the other offers, the gift is sent without BalanceOffer.
            SendOffer(neg);

            Monitor("Support Offer", other);
            blockers.Add(new OfferBlocker(other, OfferType.Support, 10));

            return true;
            }


        bool OfferNonAggressionOrAlliance(Player other)
            {
            // The pact is ruled out when either side is the other's direct or indirect overlord,
            // or when either side's vassal rules already stop it attacking the other.
            if (player.Relations.IsDirectOrIndirectOverlordOf(other))
                return false;
            if (other.Relations.IsDirectOrIndirectOverlordOf(player))
                return false;
            if (player.Relations.VassalPreventedFromAttacking(other))
                return false;
            if (other.Relations.VassalPreventedFromAttacking(player))
                return false;
            DiplomaticStance stance = aiRelations.GetStance(other);
            if (stance != DiplomaticStance.ImproveRelations && stance != DiplomaticStance.Support && stance != DiplomaticStance.Neutral && stance != DiplomaticStance.Weaken)
                {
                return false; // not friendly enough for this, or we're heading towards invasion and they would distrust the pact
                }
            if (Blocked(OfferType.NonAggressionOrAlliance, other))
                {
                return false;
                }
            if (!player.Relations.WeHaveEverContacted(other))
                {
                return false;
                }
            // A peace that must still be kept for more than two turns rules the pact out.
            if (player.Relations.TurnsToKeepPeace(other) > 2)
                {
                return false;
                }
            // With the Weaken stance a pact needs some threat from the rival, and with more than
            // three settlements a threat of at least 2; with any other allowed stance the rival
            // must be near at least one settlement.
            if (stance == DiplomaticStance.Weaken)
                {
                int numNear;
                int threat = aiPlayer.IntellManager.ModerateThreatFromPlayer(other, out numNear);
                if (threat == 0)
                    {
                    // want to maintain threat
                    return false;
                    }
                if (Settlement.NumSettlements(player) > 3 && threat < 2)
                    {
                    return false;
                    }
                }
            else
                {
                int numSettlementsNear;
                if (aiPlayer.IntellManager.SettlementsOtherIsNear(other, out numSettlementsNear) == 0)
                    {
                    return false;
                    }
                }

            // A neutral rival we expect to attack must have trust of at least -0.2 and trust plus
            // liking above zero; for example, trust 0.1 and liking -0.3 sum to -0.2, so no pact is
            // offered.
            if (aiRelations.ExpectedToAttack.Contains(other) && stance == DiplomaticStance.Neutral)
                {
                if (aiRelations.GetTrust(other) < -0.2f)
                    {
                    return false;
                    }
                if (aiRelations.GetTrust(other) + aiRelations.GetLiking(other) <= 0f)
                    {
                    // if they're not at least that trustworthy, probably better off keeping a threat of war
                    return false;
                    }
                }

            Negotiation neg = new Negotiation(player, other);
            string offerString = null;
            // Only a non-aggression item is ever added here; if it cannot be offered, the guard
            // below returns false with no blocker.
            if (OfferHelper.CanOfferNonAggression(player, other))
                {
                NegotiationNonAggression nna = new NegotiationNonAggression(20, player, other);
                neg.AddOfferItem(nna);
                neg.KeyItems.Add(nna);
                offerString = TextManager.Translate("DO Offer NA Pact");
                }

            if (neg.NumItemsOffered == 0)
                return false;

            neg.Message = offerString;
            negotiator.BalanceOffer(neg);

            SendOffer(neg);

            Monitor("Non Aggression Offer", other);
            blockers.Add(new OfferBlocker(other, OfferType.NonAggressionOrAlliance, 10));

            return true;
            }


        /// <summary>
        /// Before sending, both recorded results are cleared. A human listener is only handled when
        /// it is the current player outside LAN: the calling thread polls every 100 ms until the
        /// game screen is shown, opens the offer, waits until it is resolved and the game screen
        /// returns, then copies the screen's response and final negotiation.
        /// </summary>
        void SendOffer(Negotiation neg)
            {
            lastResponse = null;
            lastNegotiation = null;
            if (neg.Listener.IsHuman)
                {
                if (neg.Listener == GameController.CurrentPlayer
                    && GameController.MultiplayerType != GameController.GameType.LAN)
                    {
                    // We're in the AI thread
                    while (UIManager.CurrentScreen != UIManager.Screen.Game)
                        {
                        // Better not to be very low priority, or a multiproc issue can cause the thread to never return
                        System.Threading.Thread.Sleep(100);
                        }

                    NegotiationScreen.OpenForThreadedAIOfferToPlayer(neg); // sets off process to open the negotiation

                    while (!NegotiationScreen.AIOfferResolved) // passive idle wait
                        {
                        System.Threading.Thread.Sleep(100);
                        }

                    while (UIManager.CurrentScreen != UIManager.Screen.Game)
                        {
                        System.Threading.Thread.Sleep(100);
                        }
                    lastResponse = NegotiationScreen.LastResponse;
                    lastNegotiation = NegotiationScreen.LastCompletedNegotiation;
                    }
                }
            else
                {
                // An AI listener is answered at once on this thread through the counter-offer
                // loop.
                NegotiateWithAI(neg);
                }
            }



        /// <summary>
        /// The listener and this AI answer in turns, and each counter replaces neg. NumRounds is
        /// read from the current negotiation, so once it passes 3 a further counter from the
        /// listener becomes a Decline. The final negotiation and answer are recorded, and a Decline
        /// or any non-Accept is concluded as not accepted.
        /// </summary>
        private void NegotiateWithAI(Negotiation neg)
            {
            Response r;
            while (true)
                {
                r = neg.Listener.AIPlayer.AIRelations.RespondToOffer(neg);
                if (r.Answer != Response.ResponseType.Counter)
                    {
                    break;
                    }

                if (neg.NumRounds > 3)
                    {
                    r = new Response(Response.ResponseType.Decline, string.Empty);
                    break; // to stop costly endless counters
                    }
                
                neg = r.CounterOffer;

                r = aiRelations.RespondToOffer(neg);
                if (r.Answer != Response.ResponseType.Counter)
                    {
                    break;
                    }

                neg = r.CounterOffer;
                }

            // In LAN games the answer is queued as an order for this player instead of being
            // concluded here.
            if (GameController.MultiplayerType == GameController.GameType.LAN)
                {
                Orders.AddNegotiationOrder(player, neg, r.Answer);
                }
            // Outside LAN games the negotiation is concluded on the main thread straight away.
            else
                {
                ConcludeNegotiationSafely(neg, r.Answer == Response.ResponseType.Accept);
                }
            lastResponse = r;
            lastNegotiation = neg;
            }



        /// <summary>
        /// Counts every blocker down by one, then removes those at zero or below, so a blocker made
        /// with 1 turn is gone on the next call.
        /// </summary>
        void UpdateBlockers()
            {
            foreach (OfferBlocker b in blockers)
                {
                b.Turns--;
                }
            blockers.RemoveAll(x => x.Turns <= 0);
            }

        /// <summary>
        /// Matches by type and player index only, ignoring Pos.
        /// </summary>
        bool Blocked(OfferType t, Player p)
            {
            return blockers.Exists(x => x.Type == t && x.PlayerIndex == p.Index);
            }
        /// <summary>
        /// Also requires an equal Pos, so a blocker made without a position only matches (-1, -1).
        /// </summary>
        bool Blocked(OfferType t, Player p, Terrain.SPos pos)
            {
            return blockers.Exists(x => x.Type == t && x.PlayerIndex == p.Index && x.Pos == pos);
            }


        /// <summary>
        /// Static, so all instances share one flag; volatile makes the main thread's write visible
        /// to the polling loop.
        /// </summary>
        static volatile bool negotiationConcludedOnMainThread = false;

        void ConcludeNegotiationSafely(Negotiation neg, bool accepted)
            {
            // The flag is cleared before the invoke, so the wait below cannot end on an earlier
            // negotiation's true.
            negotiationConcludedOnMainThread = false;
            Pair<Negotiation, bool> parm = new Pair<Negotiation, bool>(neg, accepted);
            AppController.InvokeOnMainThread(ConcludeNegotiationOnMainThread, parm);
            while (!negotiationConcludedOnMainThread)
                {
                // Passive wait until main thread has concluded so that the AI thread can't clobber the negotiation while concluding
                System.Threading.Thread.Sleep(10);
                }
            }
        /// <summary>
        /// Runs on the main thread through InvokeOnMainThread; it unpacks the negotiation and the
        /// accepted flag, concludes it, then sets the flag that ends the waiting loop.
        /// </summary>
        private void ConcludeNegotiationOnMainThread(object param)
            {
            Pair<Negotiation, bool> p = param as Pair<Negotiation, bool>;
            Negotiation neg = p.first;
            neg.Conclude(p.second);
            negotiationConcludedOnMainThread = true;
            }



        void Monitor(string item, Player target)
            {
            }
        }
    }
