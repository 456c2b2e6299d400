/*
 * Decides how an AI player answers diplomatic negotiations and reshapes the ones it proposes.
 * RespondToOffer routes by status: declarations are always accepted, gifts pass two rejection
 * checks, and trades run through ShouldAcceptOffer's ordered filters before a decline text is
 * chosen. Every valuation sums OfferEvaluator results through ValueOfItemSet for one side as giver
 * or receiver, then compares net gains against ratio and split thresholds derived from the AI's
 * liking and stance toward the other player. BalanceOffer and AddValueToOffer edit a negotiation
 * in place by adding cash, a capital reveal or regular payments. Responses and
 * AdjustAttitudeForAcceptance both read and change the shared RelationshipManager.
 */
using System;
using System.Collections.Generic;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.AI {
   public class Negotiator {
      /// <summary>
      /// Fraction of a value treated as negligible. AmountExtraNeeded zeroes shortfalls below it
      /// times dA (dA 500 drops anything under 10), and AdjustAttitudeForAcceptance needs a gain
      /// above it before raising liking.
      /// </summary>
      private const float LossProportionTogIgnore = 0.02f;
      private AIPlayer aiPlayer;
      private Player player;
      private RelationshipManager aiRelations;
      /// <summary>
      /// player is cached from aiPlayer.Player, so it is the party every check compares against; rm
      /// is the AI's own view of other players and is mutated by gift responses and attitude
      /// adjustment.
      /// </summary>
      public Negotiator(AIPlayer aiPlayer, RelationshipManager rm) {
         this.aiPlayer = aiPlayer;
         this.player = aiPlayer.Player;
         this.aiRelations = rm;
      }
      private Negotiator() {

      }
      /// <summary>
      /// The listener must be this AI. Declaration and Gift statuses have their own handlers; every
      /// other status is handled as a trade.
      /// </summary>
      public Response RespondToOffer(Negotiation neg) {
         MyDebug.Assert(neg.Listener == this.player, "AI", "Offer to wrong player");
         if (neg.Status == Negotiation.StatusType.Declaration) {
            return this.RespondToDeclaration(neg);
         } else if (neg.Status == Negotiation.StatusType.Gift) {
            return this.RespondToGift(neg);
         } else {
            return this.RespondToTrade(neg);
         }
      }
      /// <summary>
      /// Two separate refusals. Any unwanted offered item costs VSmall liking and Small trust; the
      /// collected reason text is discarded in favour of the DeclineGift speech. A lone cash gift
      /// counts as an insult only when it is under 10 and also under a twentieth of BaseValue.
      /// </summary>
      private Response RespondToGift(Negotiation neg) {
         //AI will reject gift if offer contains unwanted items
         string str;
         if (this.GetUnwantedOffers(neg, out str).Count > 0) {
            this.aiRelations.ReduceLiking(neg.Proposer, RelationshipManager.Feeling.VSmall);
            this.aiRelations.ReduceTrust(neg.Proposer, RelationshipManager.Feeling.Small);
            return new Response(Response.ResponseType.Decline, DipSpeech.DeclineGift(this.player, neg));
         }

         //Also reject gift if simple cash and gift is a small percentage of empire value and total is less than 10
         if (neg.NumItemsOffered == 1 && neg.GetOfferItem(0) is NegotiationSinglePayment) {
            NegotiationSinglePayment pay = neg.GetOfferItem(0) as NegotiationSinglePayment;
            // Both limits must hold. With BaseValue 100 the second limit is 5: a gift of 4 is
            // declined, while a gift of 7 (under 10 but not under 5) is accepted. Any gift of 10
            // or more passes.
            if (pay.EditableAmount < 10 && pay.EditableAmount < this.BaseValue() / 20) {
               this.aiRelations.ReduceLiking(neg.Proposer, RelationshipManager.Feeling.VSmall);
               return new Response(Response.ResponseType.Decline, DipSpeech.DeclineGiftInsulted(this.player, neg));
            }
         }
         //otherwise accept
         return new Response(Response.ResponseType.Accept, DipSpeech.AcceptGift(this.player));
      }
      /// <summary>
      /// Declarations cannot be refused; only the speech text depends on the negotiation.
      /// </summary>
      private Response RespondToDeclaration(Negotiation neg) {
         string text = DipSpeech.RespondToDeclaration(this.player, neg);
         return new Response(Response.ResponseType.Accept, text);
      }
      /// <summary>
      /// Order matters: a mirrored counter-offer is accepted before any value check, key items from
      /// the previous round are enforced next, and only then is the offer valued. A key-item
      /// failure answers with the previous negotiation itself rather than a plain decline.
      /// </summary>
      private Response RespondToTrade(Negotiation origNeg) {
         //check for sufficient changes
         if (origNeg.Previous != null && this.OffersEqual(origNeg, origNeg.Previous)) {
            return new Response(Response.ResponseType.Accept, DipSpeech.AcceptOffer(this.player, origNeg));
         }
         //AI will reject deal if it requires key items that the AI cnsiders that are missing
         if (origNeg.Previous != null && origNeg.Previous.KeyItems != null && origNeg.Previous.KeyItems.Count > 0){
            if (!this.ContainsKeyItems(origNeg.ItemsOffered, origNeg.Previous.KeyItems)) {
               return new Response(origNeg.Previous, DipSpeech.KeyItemNotIncluded(this.player));
            }
         }
         //Check if offer acceptable
         string reason;
         // On acceptance ShouldAcceptOffer leaves reason null. On refusal its reason is not used;
         // the decline speech is picked below from the threat and value checks instead.
         if (this.ShouldAcceptOffer(origNeg, out reason)) {
            if (reason != null) {
               return new Response(Response.ResponseType.Decline, reason);
            } else {
               return new Response(Response.ResponseType.Accept, DipSpeech.AcceptOffer(this.player, origNeg));
            }
         }

         //AI response if threat deemed not credible
         if (origNeg.OfferStyle == Negotiation.OfferStyleType.Threat) {
            if (!this.ThreateIsCredible(origNeg)) {
               return new Response(Response.ResponseType.Decline, DipSpeech.DeclineThreat(this.player, origNeg));
            }
         } else if (ValueOfItemSet(origNeg.ItemsOffered, this.player, false, true) < 1) {
            return new Response(Response.ResponseType.Decline, DipSpeech.DeclineOfferOfNoValue(this.player, origNeg));
         }
         //Default decline response
         return new Response(Response.ResponseType.Decline, DipSpeech.DeclineOffer(this.player, origNeg));
      }
      /// <summary>
      /// Counts are crossed first: the current demand count must equal the previous offer count and
      /// vice versa. Then every previous demand must appear among the current offers and every
      /// current demand among the previous offers, using Equal comparison. Matching tests existence
      /// only, so with duplicate items the counts and containment alone decide.
      /// </summary>
      private bool OffersEqual(Negotiation offer, Negotiation previous) {
         if (offer.NumItemsDemanded != previous.NumItemsOffered) {
            return false;
         }
         if (offer.NumItemsOffered != previous.NumItemsDemanded) {
            return false;
         }
         foreach (NegotiationItem dem in previous.ItemsDemanded) {
            if (!offer.OfferExists(x => (x.Compare(dem) == NegotiationItem.Comparison.Equal))) {
               return false;
            }
         }
         foreach (NegotiationItem oit in offer.ItemsDemanded) {
            if (!previous.OfferExists(x => (x.Compare(oit) == NegotiationItem.Comparison.Equal))) {
               return false;
            }
         }
         return true;
      }
      /// <summary>
      /// Each key item needs some item whose Compare result is at or above Less in the Comparison
      /// enum order. An empty key list passes.
      /// </summary>
      private bool ContainsKeyItems(IEnumerable<NegotiationItem> items, List<NegotiationItem> keyItems){
         foreach (NegotiationItem keyItem in keyItems) {
            bool found = false;
            foreach (NegotiationItem item in items) {
               if (item.Compare(keyItem) >= NegotiationItem.Comparison.Less) {
                  found = true;
                  break;
               }
            }
            if (!found) {
               return false;
            }
         }
         return true;
      }
      /// <summary>
      /// Filters run in a fixed order and the first failure wins. Impossible demands and a value
      /// shortfall refuse with reason left null; the others may set reason text. Whenever this
      /// returns true, reason is null.
      /// </summary>
      private bool ShouldAcceptOffer(Negotiation neg, out string reason) {
         reason = null;
         bool threat = (neg.OfferStyle == Negotiation.OfferStyleType.Threat);

         if (threat) {
            if (!this.ThreateIsCredible(neg)) {
               reason = DipSpeech.DeclineThreat(this.player, neg);
               return false;
            }
         }

         if (this.GetImpossibleDemands(neg).Count > 0) {
            return false;
         }
         if (this.GetUnreasonableDemands(neg, out reason).Count > 0) {
            return false;
         }
         if (this.GetUnwantedOffers(neg, out reason).Count > 0) {
            return false;
         }

         if (this.LacksPredconditions(neg, out reason)) {
            return false;
         }

         // Valued from the listener's side (proposer false); any positive shortfall refuses.
         float extraNeeded = this.AmountExtraNeeded(neg);
         if (extraNeeded > 0) {
            return false;
         }
         // Only Normal style must offer at least 1 in value; threats are covered instead by the
         // non-aggression precondition.
         if (neg.OfferStyle == Negotiation.OfferStyleType.Normal && ValueOfItemSet(neg.ItemsOffered, this.player, false, true) < 1f) {
            reason = DipSpeech.DeclineOfferOfNoValue(this.player, neg);
            return false;
         }
         return true;
    }
      /// <summary>
      /// Only the first demanded single payment and the first regular payment are checked, matched
      /// by exact type. A single payment is impossible above current money; a regular payment is
      /// impossible above a tenth of money plus expected income, using integer division. Money 250
      /// and income 45 give a limit of 29, so 30 per turn is flagged.
      /// </summary>
      private List<NegotiationItem> GetImpossibleDemands(Negotiation neg) {
         List<NegotiationItem> things = new List<NegotiationItem>();
         NegotiationItem ni = neg.FindDemandItem((x => x.GetType() == typeof(NegotiationSinglePayment)));
         if (ni != null) {
            NegotiationSinglePayment pay = ni as NegotiationSinglePayment;
            if (pay.EditableAmount > this.player.Money) {
               things.Add(ni);
            }
         }
         ni = neg.FindDemandItem((x => x.GetType() == typeof(NegotiationRegularPayment)));
         if (ni != null) {
            NegotiationRegularPayment pay = ni as NegotiationRegularPayment;
            if (pay.EditableAmount > (this.player.Money + this.player.ExpectedIncome()) / 10) {
               things.Add(ni);
            }
         }
         return things;
      }
      /// <summary>
      /// Checks each demanded item in turn. Several items can be rejected, but reason keeps only
      /// the text from the last rejecting check.
      /// </summary>
      private List<NegotiationItem> GetUnreasonableDemands(Negotiation neg, out string reason) {
         List<NegotiationItem> things = new List<NegotiationItem>();
         reason = null;
         foreach (NegotiationItem ni in neg.ItemsDemanded) {
            if (ni.GetType() == typeof(NegotiationNonAggression)) {
               DiplomaticStance st =this.aiRelations.GetStance(neg.Proposer);
               if (st == DiplomaticStance.Attack || st == DiplomaticStance.PrepareToAttack) {
                  things.Add(ni);
                  reason = DipSpeech.DontWantToBeConstrained(this.player, neg);
               }
            } else if (ni.GetType() == typeof(NegotiationDefensiveAlliance)) {
               bool reject = false;

               DiplomaticStance st = this.aiRelations.GetStance(neg.Proposer);
               if (st == DiplomaticStance.Attack || st == DiplomaticStance.PrepareToAttack) {
                  reject = true;
                  reason = DipSpeech.DontWantToBeConstrained(this.player, neg);
               }
               foreach (Player enemy in neg.Proposer.AIPlayer.AIRelations.RealAndPotentialEnemies()) {
                  DiplomaticStance stanceEnemy = neg.Proposer.AIPlayer.AIRelations.GetStance(enemy);
                  if (stanceEnemy == DiplomaticStance.Attack && this.player.Relations.IsAlliedDefensively(enemy)) {
                     reject = true;
                     reason = DipSpeech.ThreatToOterAllies(this.player, neg);
                  }
               }
               if (this.aiRelations.GetLiking(neg.Proposer) < -0.5f) {
                  reject = true;
                  reason = DipSpeech.RejectBecasueDislike(this.player, neg.Proposer);
               }
               if (reject) {
                  things.Add(ni);
               }
            } else if (ni is NegotiationAttackPlayer) {
               NegotiationAttackPlayer na = ni as NegotiationAttackPlayer;
               Player target = na.Target;
               // More than 4 turns of required peace with the target makes the attack impossible
               // now; a target that is the AI's direct or indirect vassal, or one it supports, is
               // also refused.
               if (this.player.Relations.TurnsToKeepPeace(target) > 4) {
                  reason = DipSpeech.CannotAttackAtThisTime(this.player);
                  things.Add(ni);
               } else if (target.Relations.IsDirectOrIndirectVassalOf(this.player)) {
                  reason = DipSpeech.WillNotAttackVassal(this.player);
                  things.Add(ni);
               } else {
                  DiplomaticStance st = this.aiRelations.GetStance(target);
                  if (st == DiplomaticStance.Support) {
                     reason = DipSpeech.CannotAttackAtThisTime(this.player);
                     things.Add(ni);
                  }
               }
            } else if (ni is NegotiationBecomeVassal) {
               if (!this.aiRelations.WillingToBecomeVassal(neg.Proposer)) {
                  reason = DipSpeech.WillNotBecomeVassal();
                  things.Add(ni);
               }
            }
         }
         return things;
      }
      /// <summary>
      /// Attack offers are refused when the target is the AI's vassal, a defensive ally or a
      /// supported player. A vassalage offer is refused if the other party has an enemy (or
      /// overlord) the AI is not already fighting or hostile to. Any other one-sided item worth at
      /// most 0 to the AI is unwanted but sets no reason.
      /// </summary>
      private List<NegotiationItem> GetUnwantedOffers(Negotiation neg, out string reason) {
         reason = null;
         List<NegotiationItem> things = new List<NegotiationItem>();
         foreach (NegotiationItem ni in neg.ItemsOffered) {
            if (ni is NegotiationAttackPlayer) {
               Player target = (ni as NegotiationAttackPlayer).Target;
               // A target that is a vassal sets the reason and adds the item.
               if (target.Relations.IsDirectOrIndirectVassalOf(this.player)) {
                  reason = DipSpeech.OfferToAttackVassal(this.player);
                  things.Add(ni);
               } else if (this.player.Relations.IsAlliedDefensively(target)) {
                  reason = DipSpeech.OfferToAttackAlly(this.player);
                  things.Add(ni);
               } else {
                  DiplomaticStance st = this.aiRelations.GetStance(target);
                  if (st == DiplomaticStance.Support) {
                     reason = DipSpeech.OfferToFriend(this.player);
                     things.Add(ni);
                  }
               }
            } else if (ni is NegotiationBecomeVassal) {
               //if not at war with any of their enemies and at war with their overlord then reject
               Player p = ni.OtherPlayer(this.player);
               // The other party's overlord is appended to its enemy list, so accepting them as a
               // vassal also means facing that overlord.
               List<Player> enemies = p.Relations.GetActiveEnemyList();
               if (p.Relations.IsVassal) {
                  enemies.Add(Player.Players[p.Relations.OverlordIndex]);
               }
               // Enemies the AI already fights, itself, and players it holds Attack,
               // PrepareToAttack or Weaken stance toward are skipped. The first remaining one
               // refuses the item and ends the loop.
               foreach (Player e in enemies) {
                  if (this.player.Relations.AtWar(e)) {
                     continue;
                  }
                  if (e == this.player) {
                     continue;
                  }
                  if (this.aiRelations.GetStance(e) == DiplomaticStance.Attack) {
                     continue;
                  }
                  if (this.aiRelations.GetStance(e) == DiplomaticStance.PrepareToAttack) {
                     continue;
                  }
                  if (aiRelations.GetStance(e) == DiplomaticStance.Weaken) {
                     continue;
                  }
                  reason = DipSpeech.RejectOfferToBecomeOurVassal(this.player);
                  things.Add(ni);
                  break;
               }
            } else if (!ni.MutualObligation) {
               if (OfferEvaluator.ValueOfReceivedItem(ni, this.player, true) <= 0f) {
                  things.Add(ni);
               }
            }
         }
         return things;
      }
      /// <summary>
      /// A threat must include an offered non-aggression pact of at least 10 turns; only the first
      /// such pact found is checked. Other styles always pass.
      /// </summary>
      private bool LacksPredconditions(Negotiation neg, out string reason) {
         reason = null;
         //if threat then they require a NAP to prevent constant war
         if (neg.OfferStyle == Negotiation.OfferStyleType.Threat) {
            NegotiationItem ni = neg.FindOfferItem(x => x.GetType() == typeof(NegotiationNonAggression));
            NegotiationNonAggression nap = ni as NegotiationNonAggression;
            if (nap == null || nap.NumTurns < 10) {
               reason = DipSpeech.RequireNonAggression(this.player);
               return true;
            }
         } 
         return false;
      }
      #region extra needed
      /// <summary>
      /// Adjusts the AI's liking for the other party after a deal is accepted, whichever side
      /// proposed it. A gift proposed by the AI changes nothing.
      /// </summary>
      public void AdjustAttitudeForAcceptance(Negotiation neg) {
         float demandValue;
         float offerValue;
         float demandImbalance;
         float offerImbalance;
         bool forMe = (this.player == neg.Proposer);
         Player otherP;
         if (forMe) {
            otherP = neg.Listener;
         } else {
            otherP = neg.Proposer;
         }
         
         //Ignore if we are offering and gift
         if (forMe && neg.Gift) {
            return;
         }
         // Both branches use the same four quantities from the AI's view: value the AI receives,
         // value the other receives, cost to the AI of giving, and cost to the other of giving.
         if (forMe) {
            demandValue = ValueOfItemSet(neg.ItemsDemanded, this.player, false, true);
            offerValue = ValueOfItemSet(neg.ItemsOffered, neg.Listener, false, true);
            offerImbalance = ValueOfItemSet(neg.ItemsOffered, this.player, true, true);
            demandImbalance = ValueOfItemSet(neg.ItemsDemanded, neg.Listener, true, true);
         } else {
            demandValue = ValueOfItemSet(neg.ItemsOffered, this.player, false, true);
            offerValue = ValueOfItemSet(neg.ItemsDemanded, neg.Proposer, false, true);
            offerImbalance = ValueOfItemSet(neg.ItemsDemanded, this.player, true, true);
            demandImbalance = ValueOfItemSet(neg.ItemsOffered, neg.Proposer, true, true);
         }
         //I want an imbalance in my favour (for me)
         float gain = offerValue - demandImbalance;
         float loss = demandValue - offerImbalance;
         float imbalance = loss - gain;
         float val = this.BaseValue();
         float proportion = imbalance / val;

         // A first-round proposal by the AI that favours the other side causes no liking loss.
         if (proportion < 0 && forMe) {
            if (neg.Previous == null) {
               proportion = 0;
            }
         }

         // Thresholds are checked from the largest down. Proportions from -0.01 up to 0.02 leave
         // liking unchanged; -0.3 gives a Large reduction.
         if (proportion > 0.5f) {
            this.aiRelations.IncreaseLiking(otherP, RelationshipManager.Feeling.Large);
         } else if (proportion > 0.25f) {
            this.aiRelations.IncreaseLiking(otherP, RelationshipManager.Feeling.Medium);
         } else if (proportion > 0.1f) {
            this.aiRelations.IncreaseLiking(otherP, RelationshipManager.Feeling.Small);
         } else if (proportion > LossProportionTogIgnore) {
            this.aiRelations.IncreaseLiking(otherP, RelationshipManager.Feeling.VSmall);
         } else if (proportion < -0.4f) {
            this.aiRelations.ReduceLiking(otherP, RelationshipManager.Feeling.Huge);
         } else if (proportion < -0.25f) {
            this.aiRelations.ReduceLiking(otherP, RelationshipManager.Feeling.Large);
         } else if (proportion < -0.15f) {
            this.aiRelations.ReduceLiking(otherP, RelationshipManager.Feeling.Medium);
         } else if (proportion < -0.05f) {
            this.aiRelations.ReduceLiking(otherP, RelationshipManager.Feeling.Small);
         } else if (proportion < -0.01f) {
            this.aiRelations.ReduceLiking(otherP, RelationshipManager.Feeling.VSmall);
         }

      }
      #region improvement
      /// <summary>
      /// Used on a negotiation the AI proposes. The other side's shortfall is filled first by
      /// adding to the offer; the AI's own shortfall is then computed on the changed negotiation
      /// and handed to AddValueToDemand, which does not modify it. Amounts are truncated to int and
      /// only acted on above 1.
      /// </summary>
      public void BalanceOffer(Negotiation neg){
         float amount = this.ExtraNeededForOther(neg, true);
         if (amount > 1f) {
            this.AddValueToOffer(neg, (int)amount);
         }
         float reduce;
         amount = this.AmountExtraNeeded(neg, true, out reduce);
         if (amount > 1f) {
            this.AddValueToDemand(neg, (int)amount);
         }
      }
      #endregion
      /// <summary>
      /// When giving is true, sums the cost to p of handing over each item; otherwise sums the
      /// value to p of receiving it. An empty set totals 0.
      /// </summary>
      public static float ValueOfItemSet(IEnumerable<NegotiationItem> items, Player p, bool giving, bool useRelationship) {
         float total = 0;
         foreach (NegotiationItem item in items) {
            if (giving) {
               total += OfferEvaluator.CostToGiveItem(item, p, useRelationship);
            } else {
               total += OfferEvaluator.ValueOfReceivedItem(item, p, useRelationship);
            }
         }
         return total;
      }
      private float AmountExtraNeeded(Negotiation neg) {
         float reduceBy;
         return this.AmountExtraNeeded(neg, false, out reduceBy);
      }
      /// <summary>
      /// A is the AI and B the other party. dA and oB are values received, oA and dB are costs
      /// given, so imbalanceA and imbalanceB are the two net gains. Returns the extra value the AI
      /// needs; reduceBy is the equivalent cut to what the AI gives.
      /// </summary>
      private float AmountExtraNeeded(Negotiation neg, bool proposer, out float reduceBy) {
         reduceBy = 0;
         float dA;
         float oB;
         float oA;
         float dB;
         Player otherP;
         if (proposer) {
            otherP = neg.Listener;
         } else {
            otherP = neg.Proposer;
         }
         if (proposer) {
            dA = ValueOfItemSet(neg.ItemsDemanded, this.player, false, true);
            oB = ValueOfItemSet(neg.ItemsOffered, neg.Listener, false, true);
            oA = ValueOfItemSet(neg.ItemsOffered, this.player, true, true);
            dB = ValueOfItemSet(neg.ItemsDemanded, neg.Listener, true, true);
         } else {
            dA = ValueOfItemSet(neg.ItemsOffered, this.player, false, true);
            oB = ValueOfItemSet(neg.ItemsDemanded, neg.Proposer, false, true);
            oA = ValueOfItemSet(neg.ItemsDemanded, this.player, true, true);
            dB = ValueOfItemSet(neg.ItemsOffered, neg.Proposer, true, true);
         }
         float imbalanceA = dA - oA;
         float imbalanceB = oB - dB;
         float minRatio = this.MinProfitRatio(neg);
         float minSplit = this.MinProfitSplit(neg);
         float minValue = 0;
         // && binds tighter than ||: this is true when the AI is listening to a threat, or when
         // the AI proposes in reply to a previous threat.
         if (!proposer && neg.OfferStyle == Negotiation.OfferStyleType.Threat || proposer && neg.Previous != null && neg.Previous.OfferStyle == Negotiation.OfferStyleType.Threat) {
            minValue = OfferEvaluator.ValuePeace(this.player, otherP, 0) / 3f;
         }
         float extra = 0;
         // The AI wants dA/oA at least minRatio. With oA 100, dA 90 and minRatio 1.2, extra is 30
         // and reduceBy is 100 - 75 = 25. When oA is 0 the ratio test never triggers.
         float ratio = (oA > 0) ? (dA / oA) : float.MaxValue;
         if (ratio < minRatio) {
            float want = minRatio;
            extra = want * oA - dA;
            reduceBy = oA - dA / want;
         }

         // The AI's net should be at least minSplit times B's net. Moving e from B to A gives
         // imbalanceA + e = want × (imbalanceB - e). Example: imbalanceA 10, imbalanceB 50, want 1
         // gives e = 20, leaving both at 30.
         if (imbalanceB > 0 && (imbalanceA / imbalanceB) < minSplit) {
            float want = minSplit;
            float e = -((imbalanceA - (want * imbalanceB)) / (1 + want));
            extra = Mathf.Max(extra, e);
            reduceBy = Mathf.Max(reduceBy, e);
         }

         // Under a threat the earlier results are replaced: the AI concedes up to minValue net
         // loss, a third of the peace value. With peace valued at 300, minValue is 100; a net loss
         // of 150 needs 50 extra, a loss of 80 needs none.
         if (minValue > 0) {
            if (oA - dA < minValue) {
               reduceBy = 0;
               extra = 0;
            } else {
               reduceBy = oA - dA - minValue;
               extra = reduceBy;
            }
         }
         // Results under 2% of dA are zeroed; with dA 400 an extra of 7 is ignored because it is
         // below 8.
         if (extra < dA * LossProportionTogIgnore) {
            extra = 0;
         }
         if (reduceBy < dA * LossProportionTogIgnore) {
            reduceBy = 0;
         }
         return extra;
      }
      /// <summary>
      /// Starts at 1.2, falls by 1.1 × liking when liking is positive and rises by 2 × |liking|
      /// otherwise: liking 0.5 gives 0.65, liking -0.25 gives 1.7. Round 0 multiplies by 1.25 and
      /// round 1 by 1.125. SeekTerms and ImproveRelations stances then force 1, overriding the
      /// round factor.
      /// </summary>
      private float MinProfitRatio(Negotiation neg) {
         float ratio = 1.2f;
         Player otherP;
         if (neg.Proposer == this.player) {
            otherP = neg.Listener;
         } else {
            otherP = neg.Proposer;
         }
         float liking = this.aiRelations.GetLiking(otherP);
         if (liking > 0) {
            ratio = 1.2f - liking * 1.1f;
         } else {
            ratio = 1.2f - 2 * liking;
         }
         DiplomaticStance stance = this.aiRelations.GetStance(otherP);
         if (neg.NumRounds == 0) {
            ratio *= 1.25f;
         } else if (neg.NumRounds == 1) {
            ratio *= 1.125f;
         }
         switch (stance) {
            case DiplomaticStance.SeekTerms:
               ratio = 1;
               break;
            case DiplomaticStance.ImproveRelations:
               ratio = 1;
               break;
         }
         return ratio;
      }
      /// <summary>
      /// Starts from liking (1 - 0.95 × liking when positive, 1 - 2 × liking otherwise), then
      /// stance adjusts it and sets totalEnd, the cap used only when the other player is an AI.
      /// Round multipliers apply after stance, so SeekTerms gives 0.0125 in round 0. Neutral with
      /// liking 0 in round 0 gives 1.25, capped to 0.95 against an AI.
      /// </summary>
      private float MinProfitSplit(Negotiation neg) {
         float split = 1f;
         float totalEnd = 0.95f;
         Player otherP;
         if (neg.Proposer == this.player) {
            otherP = neg.Listener;
         } else {
            otherP = neg.Proposer;
         }
         float liking = this.aiRelations.GetLiking(otherP);
         if (liking > 0) {
            split = 1f - liking * 0.95f;
         } else {
            split = 1f - 2 * liking;
         }
         DiplomaticStance stance = this.aiRelations.GetStance(otherP);
         switch (stance) {
            case DiplomaticStance.Attack:
               split *= 1.5f;
               totalEnd = 1.5f;
               break;
            case DiplomaticStance.Weaken:
               split *= 1.5f;
               // Weaken and OfferTerms also pass the value through Utils.ClampMin with 1.5.
               Utils.ClampMin(ref split, 1.5f);
               break;
            case DiplomaticStance.PrepareToAttack:
               split *= 1.5f;
               totalEnd = 1.5f;
               break;
            case DiplomaticStance.SeekTerms:
               split = 0.01f;
               break;
            case DiplomaticStance.Support:
            case DiplomaticStance.ImproveRelations:
               split = 0.01f;
               break;
            case DiplomaticStance.OfferTerms:
               split *= 1.5f;
               Utils.ClampMin(ref split, 1.5f);
               totalEnd = 1.5f;
               break;
            case DiplomaticStance.OfferEqualPeace:
               split = 1f;
               break;
            case DiplomaticStance.ContinueWar:
            case DiplomaticStance.Neutral:
            case DiplomaticStance.Crush:
               break;
            default:
               MyDebug.Assert(false, "AI", "Unknown stance type");
               break;
         }
         if (neg.NumRounds == 0) {
            split *= 1.25f;
         } else if (neg.NumRounds == 1) {
            split *= 1.125f;
         }
         if (otherP.IsAI && split > totalEnd) {
            split = totalEnd;// they would not give us more money if we demanded only 5g
         }
         return split;
      }
      /// <summary>
      /// Mirror of AmountExtraNeeded for the other party, valued without relationship effects. B
      /// must receive at least what it gives (ratio 1), and when the AI gains, B's net must reach
      /// 1/minSplit of it. Example: imbalanceA 60, imbalanceB 0, minSplit 2 inverts to 0.5 and
      /// gives e = 20, leaving 40 against 20.
      /// </summary>
      private float ExtraNeededForOther(Negotiation neg, bool proposer) {
         float dA;
         float oB;
         float oA;
         float dB;
         if (!proposer) {
            //other is the proposer
            dA = ValueOfItemSet(neg.ItemsOffered, this.player, false, false);
            oB = ValueOfItemSet(neg.ItemsDemanded, neg.Proposer, false, false);
            oA = ValueOfItemSet(neg.ItemsDemanded, this.player, true, false);
            dB = ValueOfItemSet(neg.ItemsOffered, neg.Proposer, true, false);
         } else {
            dA = ValueOfItemSet(neg.ItemsDemanded, this.player, false, false);
            oB = ValueOfItemSet(neg.ItemsOffered, neg.Listener, false, false);
            oA = ValueOfItemSet(neg.ItemsOffered, this.player, true, false);
            dB = ValueOfItemSet(neg.ItemsDemanded, neg.Listener, true, false);
         }
         float imbalanceA = dA - oA;
         float imbalanceB = oB - dB;
         float extra = 0;
         float ratio = (dB > 0) ? (oB / dB) : float.MaxValue;
         float minRatio = 1;

         if (ratio < minRatio) {
            extra = minRatio * dB - oB;
         }
         if (imbalanceA > 0) {
            float minSplit = this.MinProfitSplit(neg);
            minSplit = minSplit == 0 ? float.MaxValue : 1f / minSplit;
            if ((imbalanceB / imbalanceA) < minSplit) {
               float e = -((imbalanceB - (minSplit * imbalanceA)) / (1 + minSplit));
               extra = Math.Max(extra, e);
            }
         }
         return extra;
      }
      /// <summary>
      /// Leaves the negotiation unchanged and reports true.
      /// </summary>
      private bool AddValueToDemand(Negotiation neg, int amount) {
         return true;
      }
      /// <summary>
      /// Fills a shortfall for the listener in a fixed order: cash if the shortfall is under a
      /// third of the proposer's money, a capital reveal, a regular payment, then cash with no
      /// one-third limit. Returns true once amount reaches 0 or below; items added before a false
      /// return stay in the negotiation.
      /// </summary>
      private bool AddValueToOffer(Negotiation neg, int amount) {
         List<OfferItemBase> offerableItems = OfferHelper.GetOfferableableItems(neg, false);
         //If there's cash in the offer then increase it to max that can afford or amount needed
         bool hasEnabledCash = OfferHelper.OfferListHasEnabledType(offerableItems, typeof(OfferSinglePayment));
         // Money / 3 uses integer division: with 300 money only shortfalls under 100 take this
         // early cash path.
         if (amount < (neg.Proposer.Money / 3) && hasEnabledCash) {
            amount -= this.AttempToAddCashToOffer(neg, offerableItems, amount);
            if (amount <= 0) {
               return true;
            }
         }
         //if revealcap in offer then add only if just missing few points
         if (OfferHelper.OfferListHasEnabledType(offerableItems, typeof(OfferRevealCapital))) {
            OfferItemBase cap = offerableItems.Find(x => x.GetType() == typeof(OfferRevealCapital));
            //only add this if just missing a few points - 20% out
            float val = OfferEvaluator.ValueOfReceivingCapitalLocation(neg.Listener, neg.Proposer, true);
            // The capital reveal is added only when worth at least 1 and under 120% of the
            // shortfall. With amount 50 the window is 1 to 60: a value of 55 is added and leaves
            // amount -5, so the offer is done.
            if (val >= (1) && val < (amount * 1.2f)) {
               this.AddOffer(neg, cap.GetItemInstance(), offerableItems);
               amount -= (int)val;
               if (amount <= 0) {
                  return true;
               }
            }
         }
         //if there's regular payment in offers then increase number of years, make sure total payment is less than 10% of income
         if (OfferHelper.OfferListHasEnabledType(offerableItems, typeof(OfferRegularPayment))) {
            // An existing regular payment is replaced by one sized for its current value plus the
            // shortfall, and amount is reduced only by the gain over the old item's value. A
            // computed canPay of 0 leaves the old item in place.
            NegotiationItem ni = neg.FindOfferItem(x => x.GetType() == typeof(NegotiationRegularPayment));
            if (ni != null) {
               float have = OfferEvaluator.ValueOfReceivedItem(ni, neg.Listener, false);
               int newAmount = amount + (int)have;
               int canPay;
               int overYears;
               GetRegularPaymentTurns(neg.Proposer, neg.Listener, false, newAmount, out canPay, out overYears);
               if (canPay > 0) {
                  neg.DeleteItem(ni);
                  NegotiationRegularPayment newI = new NegotiationRegularPayment(canPay, overYears, this.player, neg.Listener);
                  this.AddOffer(neg, newI, offerableItems);
                  amount -= (int)(OfferEvaluator.ValueOfReceivedItem(newI, neg.Listener, false) - have);
               }
            } else {
               int canPay;
               int overYears;
               GetRegularPaymentTurns(neg.Proposer, neg.Listener, false, amount, out canPay, out overYears);
               if (canPay > 0) {
                  NegotiationRegularPayment newI = new NegotiationRegularPayment(canPay, overYears, neg.Proposer, neg.Listener);
                  this.AddOffer(neg, newI, offerableItems);
                  amount -= (int)OfferEvaluator.ValueOfReceivedItem(newI, neg.Listener, false);
               }
            }
            if (amount <= 0) {
               return true;
            }
         }
         //if there's payment in offers then increase up to max that can afford or amount needed
         if (OfferHelper.OfferListHasEnabledType(offerableItems, typeof(OfferSinglePayment))) {
            amount -= this.AttempToAddCashToOffer(neg, offerableItems, amount);
            if (amount <= 0) {
               return true;
            }
         }
         //Failed
         return false;
      }
      /// <summary>
      /// Returns the cash added, up to the shortfall and the money the proposer has. An existing
      /// single payment is replaced by a fresh item holding its amount plus the added amount.
      /// </summary>
      private int AttempToAddCashToOffer(Negotiation neg, List<OfferItemBase> offerList, int amount) {
         // Example: amount 80, money 100 and an existing payment of 50 leave headroom 50, so the
         // payment becomes 100 and 50 is returned. The caller subtracts the returned value.
         int max = Math.Min(amount, neg.Proposer.Money);
         if (max > 0) {
            NegotiationItem pay = neg.FindOfferItem(x => x.GetType() == typeof(NegotiationSinglePayment));
            if (pay != null) {
               max = Math.Min(amount, neg.Proposer.Money - ((NegotiationSinglePayment)pay).EditableAmount);
               if (max > 0) {
                  neg.DeleteItem(pay);
                  this.AddOffer(neg, new NegotiationSinglePayment(((NegotiationSinglePayment)pay).EditableAmount + max, neg.Proposer, neg.Listener), offerList);
                  amount -= max;
               } else {
                  max = 0;
               }
            } else {
               this.AddOffer(neg, new NegotiationSinglePayment(max, neg.Proposer, neg.Listener), offerList);
               amount -= max;
            }
         }
         return max;
      }
      /// <summary>
      /// Both helpers pass the offerable list and the changed negotiation to
      /// OfferHelper.EnableDisableItems after every insertion, before AddValueToOffer's next
      /// enabled-type check.
      /// </summary>
      private void AddDemand(Negotiation neg, NegotiationItem oi, List<OfferItemBase> items) {
         neg.AddDemandItem(oi);
         OfferHelper.EnableDisableItems(items, neg, true);
      }
      private void AddOffer(Negotiation neg, NegotiationItem oi, List<OfferItemBase> items) {
         neg.AddOfferItem(oi);
         OfferHelper.EnableDisableItems(items, neg, true);
      }
      #region helper
      /// <summary>
      /// Per-turn payment is capped at a tenth of income plus money. canPay first comes from the
      /// value of paying 1 per turn for 5 turns; if that exceeds the cap, turns grow (first trying
      /// 6, because of the pre-increment) until the value reaches amount or turns hit 15. Example:
      /// 4.5 per unit and amount 90 give 20; a cap of 15 then stretches the turns. An amount below
      /// one unit's value yields canPay 0.
      /// </summary>
      private static void GetRegularPaymentTurns(Player giver, Player receiver, bool useRelationship, int amount, out int canPay, out int turns) {
         int max = (giver.ExpectedIncome() + giver.Money) / 10;
         turns = 5;
         double per = OfferEvaluator.ValueOfReceivingRegularPayment(receiver, giver, 1, turns, useRelationship);
         canPay = (int)(amount / per);
         if (canPay>max) { 
            canPay = max;
            while(OfferEvaluator.ValueOfReceivingRegularPayment(receiver, giver, canPay, ++turns, useRelationship) < amount) {
               if (turns >= 15) {
                  break;
               }
            }
         }
      }
      #endregion
      #region unsused
      /// <summary>
      /// Returns 0 without reading its arguments.
      /// </summary>
      private int ReduceOfferValue(int amount, Negotiation neg) {
         return 0;
      }
      #endregion
      #region stubs
      /// <summary>
      /// Scale used for the gift insult threshold and for the attitude proportion in
      /// AdjustAttitudeForAcceptance.
      /// </summary>
      private float BaseValue() {
         return OfferEvaluator.BaseValue(this.player);
      }
      /// <summary>
      /// Any one check makes the threat hollow: trust below -0.5, the proposer bound to peace for
      /// more than 1 turn, the AI already attacking or preparing to attack them, the AI not caring
      /// about war with them, zero assessed threat or soldiers under 5% of the AI's population
      /// (2000 people need 100), or peace valued at 0.
      /// </summary>
      private bool ThreateIsCredible(Negotiation neg) {
         Player proposer = neg.Proposer;
         if (this.aiRelations.GetTrust(proposer) < -0.5f) {
            return false;
         }
         if (proposer.Relations.TurnsToKeepPeace(this.player) > 1) {
            return false;
         }
         if ((this.aiRelations.AttackThisTurn.Contains(proposer)) || (this.aiRelations.PrepareToAttack.Contains(proposer))) {
            return false;
         }
         if (!this.aiRelations.CareAboutWar(proposer, true)) {
            return false;
         }
         int soldiers;
         int threat = aiPlayer.IntellManager.ThreatFromPlayer(proposer, out soldiers);
         if (threat == 0 || soldiers < SettlementHelper.GetTotalPopulation(this.player) * 0.05f) {
            return false;
         }
         if (OfferEvaluator.ValuePeace(this.player, neg.Proposer, 1) == 0) {
            return false;
         }
         return true;
      }
      #endregion
      /// <summary>
      /// Delegates to OfferEvaluator with this AI as the first player.
      /// </summary>
      private int MaxTurnsToTreaty(Player p) {
         return OfferEvaluator.MaxTurnsToTreaty(this.player, p);
      }
      #endregion
   }
}
