/*
 * Models one step in a chain of diplomatic offers between two players: the items the proposer
 * gives, the items it asks for, a derived status and an offer style. A counter-offer is built from
 * the previous step with roles and item lists swapped and linked through Previous, so the chain's
 * length and first proposer can be recovered by walking back. Each change to the items calls
 * Update, which recomputes Status and then uses it to adjust Gift and OfferStyle. Conclude reports
 * the outcome to both players' AI relations and, on acceptance, executes each item once.
 */
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;
using static Irrelevant.Assets.Scripts.CoreGame.Diplomacy.Negotiation;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy {
    public class Negotiation {
        public enum OfferStyleType {
            Normal, Threat,
        };

        public enum StatusType {
            Unititialized,
            AskingOpinion,
            Trade,
            Gift,
            Demand,
            Declaration,
            Num,
        }

        /// <summary>
        /// Players are stored as indices into Player.Players; Proposer and Listener resolve them on
        /// every read.
        /// </summary>
        private int _proposerIndex, _listenerIndex;

        /// <summary>
        /// Both item lists start empty, so the Update call leaves Status as Unititialized.
        /// </summary>
        public Negotiation(Player proposer, Player receiver) {
            this.Proposer = proposer;
            this.Listener = receiver;
            itemsOffered = new List<NegotiationItem>();
            itemsDemanded = new List<NegotiationItem>();
            this.KeyItems = new List<NegotiationItem>();

            this.Update();
        }

        /// <summary>
        /// Builds a counter-offer: the old listener becomes proposer, and what the old step
        /// demanded is now offered and the other way round. The lists are new but hold the same
        /// item instances, and the KeyItems list itself is shared, so changes to it show in both
        /// steps.
        /// </summary>
        public Negotiation(Negotiation old) {
            this.Previous = old;

            this.Proposer = old.Listener;
            this.Listener = old.Proposer;

            this.Message = old.Message;
            this.KeyItems = old.KeyItems;

            this.itemsOffered = new List<NegotiationItem>();
            this.itemsDemanded = new List<NegotiationItem>();

            // Swap the items
            foreach (NegotiationItem item in old.itemsDemanded)
                this.itemsOffered.Add(item);
            foreach (NegotiationItem item in old.itemsOffered)
                this.itemsDemanded.Add(item);

            // The style is taken from two steps back, the last offer made by this same proposer.
            // Example: A threatens, B counters, and A's next counter starts as Threat; Update then
            // returns it to Normal unless the status is Demand or Trade.
            OfferStyle = OfferStyleType.Normal;
            if (Previous != null && Previous.Previous != null) {
                OfferStyle = Previous.Previous.OfferStyle;
            }

            this.Update();
        }

        private Negotiation() {
        }

        public Player Proposer {
            get {
                return Player.Players[_proposerIndex];
            }
            set {
                _proposerIndex = value.Index;
            }
        }

        public Player Listener {
            get {
                return Player.Players[_listenerIndex];
            }
            set {
                _listenerIndex = value.Index;
            }
        }

        public Negotiation Previous { get; set; }

        public List<NegotiationItem> KeyItems { get; private set; }

        public bool HasItems => itemsOffered.Count + itemsDemanded.Count > 0;

        public StatusType Status { get; private set; }

        public OfferStyleType OfferStyle { get; set; }

        public OfferStyleType PreviousStyle => Previous == null ? OfferStyleType.Normal : Previous.OfferStyle;

        public bool Gift { get; set; }

        /// <summary>
        /// Walks the Previous links to the first step of the chain and returns its proposer.
        /// </summary>
        public Player OriginalProposer {
            get {
                Player ans = Proposer;

                for (Negotiation step = Previous; step != null; step = step.Previous) {
                    ans = step.Proposer;
                }

                return ans;
            }
        }

        /// <summary>
        /// Relies on two players alternating: if the current proposer opened the talks the listener
        /// is the original listener, otherwise the proposer is.
        /// </summary>
        public Player OriginalListener {
            get {
                return OriginalProposer == Proposer ? Listener : Proposer;
            }
        }

        /// <summary>
        /// Counts predecessors and halves the count with integer division. Example: three
        /// predecessors give 3 / 2 = 1 round; one predecessor gives 0.
        /// </summary>
        public int NumRounds {
            get {
                int steps = 0;
                for (Negotiation step = Previous; step != null; step = step.Previous) {
                    steps++;
                }
                return steps / 2;
            }
        }

        public IEnumerable<NegotiationItem> ItemsOffered => itemsOffered;
        public IEnumerable<NegotiationItem> ItemsDemanded => itemsDemanded;
        public int NumItemsOffered => itemsOffered.Count;
        public int NumItemsDemanded => itemsDemanded.Count;
        public string Message { get; set; }

        private List<NegotiationItem> itemsOffered { get; set; }
        private List<NegotiationItem> itemsDemanded { get; set; }

        /// <summary>
        /// Goes through the public constructor, so the clone gets its own lists holding the same
        /// item instances. Status is copied rather than recomputed, Message is not copied, and
        /// KeyItems starts as a new empty list.
        /// </summary>
        public Negotiation Clone() {
            Negotiation c = new Negotiation(Proposer, Listener);

            c.itemsDemanded.AddRange(itemsDemanded);
            c.itemsOffered.AddRange(itemsOffered);

            c.OfferStyle = OfferStyle;
            c.Status = Status;
            c.Previous = Previous;
            c.Gift = Gift;

            return c;
        }

        /// <summary>
        /// A mutual obligation item goes into both lists as the same instance; Conclude depends on
        /// this to execute it only once.
        /// </summary>
        public void AddOfferItem(NegotiationItem item) {
            itemsOffered.Add(item);

            if (item.MutualObligation) {
                itemsDemanded.Add(item);
            }

            this.Update();
        }

        public void AddDemandItem(NegotiationItem item) {
            itemsDemanded.Add(item);

            if (item.MutualObligation) {
                itemsOffered.Add(item);
            }

            this.Update();
        }

        public bool OfferExists(System.Predicate<NegotiationItem> test) {
            return itemsOffered.Exists(x=>test(x));
        }

        public bool DemandExists(System.Predicate<NegotiationItem> test) {
            return itemsDemanded.Exists(x => test(x));
        }

        public NegotiationItem FindOfferItem(System.Predicate<NegotiationItem> test) {
            return itemsOffered.Find(x => test(x));
        }

        public NegotiationItem FindDemandItem(System.Predicate<NegotiationItem> test) {
            return itemsDemanded.Find(x => test(x));
        }

        public NegotiationItem GetOfferItem(int index) {
            return itemsOffered[index];
        }

        public NegotiationItem GetDemandItem(int index) {
            return itemsDemanded[index];
        }

        /// <summary>
        /// SetStatus must run first because UpdateStyle reads Status.
        /// </summary>
        public void Update() {
            this.SetStatus();
            
            this.UpdateStyle();
        }

        public string GetSendText() {
            return "### TO DO ###";
        }

        /// <summary>
        /// Both AI relations learn the result before any item runs, whether it was accepted or
        /// declined. On acceptance every offered item executes, and demanded items skip the mutual
        /// ones, which are already in the offered list. Example: a mutual peace plus a demanded
        /// payment runs peace once and the payment once.
        /// </summary>
        public void Conclude(bool accepted) {
            Response.ResponseType responseType = accepted ?
                Response.ResponseType.Accept : Response.ResponseType.Decline;

            Listener.AIPlayer.AIRelations.NegotiationConcluded(this, responseType);
            Proposer.AIPlayer.AIRelations.NegotiationConcluded(this, responseType);

            if (accepted) {
                foreach (NegotiationItem item in itemsOffered) {
                    item.Execute(this);
                }

                foreach (NegotiationItem item in itemsDemanded) {
                    if (!item.MutualObligation)
                        item.Execute(this);
                }
            }
        }

        /// <summary>
        /// Remove drops the first occurrence from each list, which clears a mutual item from both.
        /// The remaining items are then re-tested with AllowedInOffer, so deleting a
        /// NegotiationMakePeace during a war also drops every item not allowed at war.
        /// </summary>
        public void DeleteItem(NegotiationItem oi) {
            itemsOffered.Remove(oi);
            itemsDemanded.Remove(oi);

            itemsOffered.RemoveAll(x => !x.AllowedInOffer(this, isDemand: false));
            itemsDemanded.RemoveAll(x => !x.AllowedInOffer(this, isDemand: true));
            this.Update();
        }

        /// <summary>
        /// Replaces the first occurrence in each list, so a mutual item is swapped on both sides;
        /// Update runs whether or not the assert finds the old item.
        /// </summary>
        public void ReplaceItem(NegotiationItem old, NegotiationItem nw) {
            int offerIndex = itemsOffered.IndexOf(old);
            if (offerIndex >= 0) {
                itemsOffered[offerIndex] = nw;
            }

            int demandIndex = itemsDemanded.IndexOf(old);
            if (demandIndex >= 0) {
                itemsDemanded[demandIndex] = nw;
            }

            MyDebug.Assert(
                offerIndex >= 0 || demandIndex >= 0,
                "Diplomacy", "Unable to replace item in negotation"
            );

            this.Update();
        }

        /// <summary>
        /// Checked in this order: no items gives Unititialized; a single demanded opinion and no
        /// offers gives AskingOpinion; offers only gives Declaration when every offer is a
        /// declaration, otherwise Gift; demands only gives Demand; both gives Trade. A lone mutual
        /// item sits in both lists and so reads as Trade.
        /// </summary>
        private void SetStatus() {
            if (itemsOffered.Count == 0 && itemsDemanded.Count == 0) {
                Status = StatusType.Unititialized;
            }
            else if (itemsOffered.Count == 0 && itemsDemanded.Count == 1 && itemsDemanded[0].IsOpinion()) {
                Status = StatusType.AskingOpinion;
            }
            else if (itemsOffered.Count > 0 && itemsDemanded.Count == 0) {
                if (!itemsOffered.Exists(x => !x.IsDeclaration)) {
                    Status = StatusType.Declaration;
                }
                else {
                    Status = StatusType.Gift;
                }
            }
            else if (itemsDemanded.Count > 0 && itemsOffered.Count == 0) {
                Status = StatusType.Demand;
            }
            else {
                Status = StatusType.Trade;
            }
        }

        private void UpdateStyle() {
            // The Gift flag is kept only while the status is Gift or Demand.
            if (Status != StatusType.Gift && Status != StatusType.Demand) {
                Gift = false;
            }

            switch (OfferStyle) {
                // Threat is kept only for Demand or Trade; any other status resets it to Normal.
                case Negotiation.OfferStyleType.Threat: {
                        if (this.Status != StatusType.Demand && this.Status != StatusType.Trade) {
                            OfferStyle = Negotiation.OfferStyleType.Normal;
                        }

                        break;
                    }
                case Negotiation.OfferStyleType.Normal: {
                        // Always fine
                        break;
                    }
                default: {
                        MyDebug.Assert(false, "Diplomacy", "Unknown offer style in negotiation");
                        break;
                    }
            }
        }
    }
}
