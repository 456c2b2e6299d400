/*
 * Defines the terms that can be traded in a negotiation: a serializable abstract item with a
 * giver, a receiver and an optional editable amount, plus concrete items for a one-off payment, a
 * recurring payment, peace, a war declaration and non-aggression. Negotiation reads the virtual
 * flags MutualObligation, IsDeclaration, IsOpinion and AllowedInOffer to place items and derive
 * its status, and calls Execute once the deal is accepted. Execute either acts at once (moving
 * money, declaring war, making peace) or records obligations on the players' Relations. Compare
 * ranks an item against another of the same kind.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy {
    [Serializable]
    public abstract class NegotiationItem {
        /// <summary>
        /// Results describe this item relative to the other one: Greater means this one is larger,
        /// and NEquiv means the two cannot be ranked, such as items of different types.
        /// </summary>
        public enum Comparison {
            NEquiv, Less, Equal, Greater,
        }

        /// <summary>
        /// The cached Player references are NonSerialized and only the indices persist; Giver and
        /// Receiver rebuild the cache from Player.Players whenever it is null, as after
        /// deserialization.
        /// </summary>
        [NonSerialized]
        private Player _giver;
        protected int _giverIndex;

        [NonSerialized]
        private Player _receiver;
        protected int _receiverIndex;

        protected int _editableAmount;

        public NegotiationItem(Player giver, Player receiver) {
            Giver = giver;
            Receiver = receiver;
        }

        protected NegotiationItem() {
        }

        public abstract string Text { get; }
        /// <summary>
        /// The setter reads value.Index, so the assigned player must not be null.
        /// </summary>
        public Player Giver {
            get {
                if (_giver == null) {
                    _giver = Player.Players[_giverIndex];
                }
                return _giver;
            }
            set {
                _giver = value;
                _giverIndex = _giver.Index;
            }
        }

        public Player Receiver {
            get {
                if (_receiver == null) {
                    _receiver = Player.Players[_receiverIndex];
                }
                return _receiver;
            }
            set {
                _receiver = value;
                _receiverIndex = _receiver.Index;
            }
        }

        public abstract void Execute(Negotiation neg);

        /// <summary>
        /// Useful for one way deals. When returns true, the other player must return the same thing.
        /// 
        /// For instance, if proposing ceasefire, then the proposer will set this to true to ensure the listener must keep a ceasefire also.
        /// </summary>
        public virtual bool MutualObligation {
            get {
                return false;
            }
        }

        /// <summary>
        /// When false, the item is refused in a negotiation between warring players unless that
        /// negotiation also offers peace; see AllowedInOffer.
        /// </summary>
        public virtual bool AllowedWhileAtWar {
            get {
                return false;
            }
        }

        public virtual bool IsDeclaration {
            get {
                return false;
            }
        }

        /// <summary>
        /// During a war between proposer and listener, an item not allowed at war passes only if
        /// the offered list holds a NegotiationMakePeace, matched by exact type. Because peace is
        /// mutual it sits in the offered list whether it was added as an offer or a demand.
        /// Negotiation.DeleteItem uses this test to prune items.
        /// </summary>
        public virtual bool AllowedInOffer(Negotiation neg, bool isDemand) {
            if (!AllowedWhileAtWar && DipHelper.AtWar(neg.Proposer, neg.Listener)) {
                bool offerContainsMakePeace = neg.OfferExists(x => x.GetType() == typeof(NegotiationMakePeace));
                if (!offerContainsMakePeace) {
                    return false;
                }
            }
            return true;
        }

        public virtual bool HasEditableAmount {
            get {
                return false;
            }
        }

        public int EditableAmount {
            get {
                return _editableAmount;
            }
            set {
                _editableAmount = value;
            }
        }

        /// <summary>
        /// Negotiation treats a lone demanded item that returns true here, with nothing offered, as
        /// asking for an opinion.
        /// </summary>
        public virtual bool IsOpinion() {
            return false;
        }

        // Use null if no tool tip
        public virtual string GetToolTipText() {
            return null;
        }

        /// <summary>
        /// Any player other than Giver, including one with no part in the item, gets Giver back.
        /// </summary>
        public Player OtherPlayer(Player p) {
            return p == Giver ? Receiver : Giver;
        }

        /// <summary>
        /// Implementations report this item relative to other, with NEquiv for items they cannot
        /// rank.
        /// </summary>
        public abstract Comparison Compare(NegotiationItem other);
    }

    [Serializable]
    internal class NegotiationSinglePayment : NegotiationItem {

        public NegotiationSinglePayment(int amount, Player giver, Player receiver) : base(giver, receiver) {
            this.EditableAmount = amount;
        }

        protected NegotiationSinglePayment() {
        }

        public override string Text => TextManager.Translate("NEG Single Payment");

        /// <summary>
        /// Moves EditableAmount at once: the giver spends it under the Diplomacy expense category
        /// and the receiver gains it as Diplomacy income.
        /// </summary>
        public override void Execute(Negotiation neg) {
            Player.Players[Giver.Index].SpendMoney(ExpenseSummary.Category.Diplomacy, this.EditableAmount);
            Player.Players[Receiver.Index].AddMoney(IncomeSummary.Source.Diplomacy, this.EditableAmount);
        }

        public override bool HasEditableAmount => true;

        /// <summary>
        /// Example: this 100 against another payment of 60 gives Greater, against 100 gives Equal,
        /// and against a non-payment item gives NEquiv.
        /// </summary>
        public override Comparison Compare(NegotiationItem other) {
            if (other.GetType() != this.GetType())
                return Comparison.NEquiv;

            int otherMoney = ((NegotiationSinglePayment)other).EditableAmount;
            if (otherMoney < this.EditableAmount)
                return Comparison.Greater;
            else if (otherMoney == this.EditableAmount)
                return Comparison.Equal;
            else
                return Comparison.Less;
        }

        public override string GetToolTipText() {
            return TextManager.Translate("NEG TT Single Payment");
        }
    }

    [Serializable]
    internal class NegotiationRegularPayment : NegotiationItem {
        public int NumTurns { get; private set; }

        public NegotiationRegularPayment(int amount, int numTurns, Player giver, Player receiver) : base(giver, receiver) {
            this.EditableAmount = amount;
            this.NumTurns = numTurns;

        }

        protected NegotiationRegularPayment() {
        }

        /// <summary>
        /// A NumTurns of int.MaxValue means the payment has no end; any other value is formatted
        /// into the translated limited text.
        /// </summary>
        public override string Text {
            get {
                if (NumTurns == int.MaxValue) {
                    return TextManager.Translate("NEG Regular Payment");
                }
                else {
                    string untranslatedText = TextManager.Translate("NEG Regular Payment Limited");
                    string text = string.Format(untranslatedText, NumTurns);
                    return text;
                }
            }
        }

        /// <summary>
        /// No money moves here; the amount, the turn count and the negotiation are stored as an
        /// ObligationRegularPayment on the giver's Relations.
        /// </summary>
        public override void Execute(Negotiation neg) {
            ObligationRegularPayment o = new ObligationRegularPayment(EditableAmount, NumTurns, Giver, Receiver, neg);
            Giver.Relations.AddObligation(o);
        }

        public override bool HasEditableAmount => true;

        /// <summary>
        /// Ranked only when amount or turns match; with equal amounts more turns ranks Greater,
        /// and differing in both gives NEquiv.
        /// </summary>
        public override Comparison Compare(NegotiationItem other) {
            if (other.GetType() != this.GetType())
                return Comparison.NEquiv;

            int otherMoney = ((NegotiationRegularPayment)other).EditableAmount;
            int otherTurns = ((NegotiationRegularPayment)other).NumTurns;

            // Example: this 50 for 10 turns against 50 for 5 gives Greater, against 30 for 10
            // gives Greater, and against 30 for 5 gives NEquiv.
            if (otherMoney == this.EditableAmount && otherTurns == NumTurns)
                return Comparison.Equal;
            else if (otherMoney == this.EditableAmount) {
                if (NumTurns > otherTurns)
                    return Comparison.Greater;
                else
                    return Comparison.Less;
            }
            else if (otherTurns == NumTurns) {
                if (EditableAmount > otherMoney)
                    return Comparison.Greater;
                else
                    return Comparison.Less;
            }
            else
                return Comparison.NEquiv;
        }

        public override string GetToolTipText() {
            return TextManager.Translate("NEG TT Regular Payment");
        }
    }

    [Serializable]
    internal class NegotiationMakePeace : NegotiationItem {
        public int NumTurns { get; private set; }

        public NegotiationMakePeace(int numTurns, Player giver, Player receiver) : base(giver, receiver) {
            this.NumTurns = numTurns;
        }

        protected NegotiationMakePeace() {
        }

        public override string Text => TextManager.Translate("NEG Make Peace");

        /// <summary>
        /// War is tested between the negotiation's proposer and listener rather than between Giver
        /// and Receiver; if they are not at war nothing happens. Otherwise peace is set first, then
        /// two ObligationKeepPeace entries linked to each other are added, one to each side's
        /// Relations.
        /// </summary>
        public override void Execute(Negotiation neg) {
            if (DipHelper.AtWar(neg.Proposer, neg.Listener)) {
                DipHelper.SetToPeace(Giver, Receiver);

                ObligationKeepPeace o1 = new ObligationKeepPeace(Giver, Receiver, NumTurns, neg);
                ObligationKeepPeace o2 = new ObligationKeepPeace(Receiver, Giver, NumTurns, neg);
                o1.RecipricalObligation = o2;
                o2.RecipricalObligation = o1;

                Giver.Relations.AddObligation(o1);
                Receiver.Relations.AddObligation(o2);
            }
        }

        /// <summary>
        /// Being mutual, peace lands in both item lists and is executed once, from the offered
        /// list.
        /// </summary>
        public override bool MutualObligation {
            get { return true; }
        }

        /// <summary>
        /// Allowed at war, and its presence in the offered list also lets other items into a
        /// wartime negotiation.
        /// </summary>
        public override bool AllowedWhileAtWar {
            get { return true; }
        }

        public override Comparison Compare(NegotiationItem other) {
            if (other.GetType() != this.GetType())
                return Comparison.NEquiv;

            // Example: this 10 turns against another peace of 20 turns gives Less.
            if (((NegotiationMakePeace)other).NumTurns > this.NumTurns)
                return Comparison.Less;
            else if (((NegotiationMakePeace)other).NumTurns < this.NumTurns)
                return Comparison.Greater;
            else
                return Comparison.Equal;
        }

        public override string GetToolTipText() {
            return TextManager.Translate("NEG TT Make Peace");
        }
    }

    [Serializable]
    internal class NegotiationDeclareWar : NegotiationItem {
        public NegotiationDeclareWar(Player giver, Player receiver) : base(giver, receiver) {
        }

        protected NegotiationDeclareWar() {
        }

        /// <summary>
        /// An offer made up only of war declarations, with nothing demanded, gets Declaration
        /// status.
        /// </summary>
        public override bool IsDeclaration => true;

        public override Comparison Compare(NegotiationItem other) {
            // Tested with is, so any two war declarations compare Equal whatever their players.
            if (other is NegotiationDeclareWar)
                return Comparison.Equal;

            return Comparison.NEquiv;
        }

        public override string Text => TextManager.Translate("NEG Declare War");

        public override string GetToolTipText() {
            return TextManager.Translate("NEG TT Declare War");
        }

        /// <summary>
        /// The giver declares war on the receiver with the Attack reason and null for the second
        /// argument.
        /// </summary>
        public override void Execute(Negotiation neg) {
            Giver.Relations.DeclareWar(Receiver, null, WarRecord.Reason.Attack);
        }

        public override bool MutualObligation {
            get {
                return false;
            }
        }
    }

    [Serializable]
    internal class NegotiationNonAggression : NegotiationItem {

        public int NumTurns { get; private set; }

        public NegotiationNonAggression(int numTurns, Player giver, Player receiver) : base(giver, receiver) {
            this.NumTurns = numTurns;
        }

        protected NegotiationNonAggression() {
        }

        public override string Text {
            get {
                return TextManager.Translate("NEG Non Aggression");
            }
        }

        /// <summary>
        /// Unlike peace, it runs without a war check, adding two ObligationNonAggression entries
        /// linked to each other, one to each side's Relations.
        /// </summary>
        public override void Execute(Negotiation neg) {
            ObligationNonAggression o1 = new ObligationNonAggression(Giver, Receiver, NumTurns, neg);
            ObligationNonAggression o2 = new ObligationNonAggression(Receiver, Giver, NumTurns, neg);
            o1.RecipricalObligation = o2;
            o2.RecipricalObligation = o1;

            Giver.Relations.AddObligation(o1);
            Receiver.Relations.AddObligation(o2);
        }

        /// <summary>
        /// Mutual, yet not allowed at war by default, so in a wartime negotiation it needs a
        /// NegotiationMakePeace offered alongside.
        /// </summary>
        public override bool MutualObligation {
            get { return true; }
        }

        /// <summary>
        /// Ranked like peace: more turns gives Greater, fewer gives Less.
        /// </summary>
        public override Comparison Compare(NegotiationItem other) {
            if (other.GetType() != this.GetType())
                return Comparison.NEquiv;

            if (((NegotiationNonAggression)other).NumTurns > this.NumTurns)
                return Comparison.Less;
            else if (((NegotiationNonAggression)other).NumTurns < this.NumTurns)
                return Comparison.Greater;
            else
                return Comparison.Equal;
        }

        public override string GetToolTipText() {
            return TextManager.Translate("NEG TT Non Aggression");
        }
    }
}
