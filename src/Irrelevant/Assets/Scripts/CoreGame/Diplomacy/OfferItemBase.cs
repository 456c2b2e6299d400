/*
 * Describes the diplomatic items a player can pick while building a negotiation. Each subclass
 * gives its UI text keys, the NegotiationItem it creates through GetItemInstance, and the
 * InstanceType used to find items of the same kind already in the negotiation. The base
 * constructor sets giver and receiver from the demand flag. ShouldBeEnabled checks a candidate
 * against the negotiation's current offers and demands in a fixed order. Subclasses change the
 * result by overriding the flags it reads (AllowedOnBothSides, AllowMoreThanOne,
 * CanOfferWhileAtWar, IsOpinion, IsDeclaration), or by running extra checks before deferring to
 * the base.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    using Irrelevant.Assets.Scripts.CoreGame.Rules;
    using Irrelevant.Assets.Scripts.CoreGame.Settlements;
    using Irrelevant.Assets.Scripts.Data_Management;
    using Irrelevant.Assets.Scripts.CoreGame.Players;
    using System;

    // Offer or demand in diplomatic negotiation.
    internal abstract class OfferItemBase
    {
        // Components.
        public Negotiation Negotiation { get; private set; }

        /// <summary>
        /// Giver and Receiver are fixed at construction and passed to the NegotiationItem that
        /// GetItemInstance creates.
        /// </summary>
        public Player Giver { get; private set; }

        public Player Receiver { get; private set; }

        public bool IsDemand { get; private set; }

        // Constructor.
        public OfferItemBase(Negotiation neg, bool isDemand)
        {
            this.Negotiation = neg;

            this.IsDemand = isDemand;
            // For a demand the listener gives to the proposer; for an offer the proposer gives to
            // the listener.
            if (isDemand)
            {
                this.Giver = neg.Listener;
                this.Receiver = neg.Proposer;
            }
            else
            {
                this.Giver = neg.Proposer;
                this.Receiver = neg.Listener;
            }
        }

        // Text for UI.
        public abstract string Text { get; }

        // Tooltip for UI.
        public abstract string ToolTipText { get; }

        // Disabled for UI.
        public bool Enabled { get; set; }

        // Get instance.
        public virtual NegotiationItem GetItemInstance()
        {
            // The base returns null. Each subclass here overrides this to build its own
            // NegotiationItem.
            return null;
        }

        // Is opinion?
        public virtual bool IsOpinion()
        {
            return false;
        }

        // Is declaration?
        public virtual bool IsDeclaration()
        {
            return false;
        }

        // Get enabled.
        public virtual bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            // Once any NegotiationDeclareWar is offered, no further item is enabled, including
            // another declaration.
            if (neg.OfferExists(x => x is NegotiationDeclareWar))
            {
                return false;
            }
            // While at war, an item not allowed during war stays disabled unless peace is already
            // on the table. In the base only OfferPeace allows itself at war.
            if (neg.Listener.Relations.AtWar(neg.Proposer))
            {

                if (!CanOfferWhileAtWar(neg))
                {

                    // The peace check uses an exact type match and looks at demands before offers.
                    bool peaceIsOffered = neg.DemandExists((NegotiationItem x) => x.GetType() == typeof(NegotiationMakePeace));
                    if (!peaceIsOffered)
                    {
                        peaceIsOffered = neg.OfferExists((NegotiationItem x) => x.GetType() == typeof(NegotiationMakePeace));
                    }
                    if (!peaceIsOffered)
                    {
                        return false;
                    }
                }
            }

            // Opinions cannot be combined with other items.
            foreach (NegotiationItem item in neg.ItemsDemanded)
            {
                // Any opinion item on either side disables every candidate, since opinions cannot
                // be combined.
                if (item.IsOpinion())
                {
                    return false;
                }
            }
            foreach (NegotiationItem item in neg.ItemsOffered)
            {
                if (item.IsOpinion())
                {
                    return false;
                }
            }
            // Opinion or declaration means no more items allowed on that side.
            if (this.IsOpinion() || this.IsDeclaration())
            {
                // HasItems means anything already on either side, so an opinion or declaration can
                // only start an empty negotiation.
                if (neg.HasItems)
                {
                    return false;
                }
            }
            // Type alread used.
            Predicate<NegotiationItem> Exist = x => x.GetType() == InstanceType;
            // For one-sided types, the same type on the opposite side always blocks, and the same
            // side blocks unless AllowMoreThanOne is true. For example, demanding a single payment
            // while NegotiationSinglePayment is already offered gives false.
            if (!this.AllowedOnBothSides)
            {
                if (asDemand)
                {
                    if (neg.OfferExists(Exist))
                    {
                        return false;
                    }
                    if (!AllowMoreThanOne && neg.DemandExists(Exist))
                    {
                        return false;
                    }
                }
                else
                {
                    if (neg.DemandExists(Exist))
                    {
                        return false;
                    }
                    if (!AllowMoreThanOne && neg.OfferExists(Exist))
                    {
                        return false;
                    }
                }
            }
            else if (!AllowMoreThanOne)
            {
                // Types allowed on both sides are checked only against their own side. That side
                // comes from this.IsDemand, while the branch above uses asDemand.
                if (this.IsDemand)
                {
                    if (neg.DemandExists(Exist))
                    {
                        return false;
                    }
                }
                else
                {
                    if (neg.OfferExists(Exist))
                    {
                        return false;
                    }
                }
            }
            // All checks passed.
            return true;
        }

        // Can be offered on both sides.
        protected virtual bool AllowedOnBothSides
        {
            // The default of false makes every kind one-sided unless overridden.
            get
            {
                return false;
            }
        }

        // Can be offered/demanded twice.
        protected virtual bool AllowMoreThanOne
        {
            // By default a kind may appear once per side.
            get
            {
                return false;
            }
        }

        // Type of instance.
        protected abstract Type InstanceType { get; }

        // Can be offered while at war?
        protected virtual bool CanOfferWhileAtWar(Negotiation neg)
        {
            // The default blocks the item during war unless peace is already offered or demanded.
            // Only OfferPeace overrides this.
            return false;
        }
    }

    // Periodical payment.
    internal class OfferRegularPayment : OfferItemBase
    {
        // Components.
        public int NumTurns;

        // Constructor.
        public OfferRegularPayment(Negotiation neg, bool demand, int numTurns)
            : base(neg, demand)
        {
            // NumTurns may be int.MaxValue, which Text and ToolTipText show as an ongoing payment.
            this.NumTurns = numTurns;
        }

        // Interface.
        public override string Text
        {
            get
            {
                // The int.MaxValue case uses a separate key with no turn count, since formatting
                // the raw number makes no sense.
                if (this.NumTurns == int.MaxValue)
                {
                    return TextManager.Translate("DIP Regular Payment Ongoing");
                }
                return TextManager.TranslateFormatted("DIP Regular Payment", this.NumTurns);
            }
        }

        public override string ToolTipText
        {
            get
            {
                if (this.NumTurns == int.MaxValue)
                {
                    return TextManager.Translate(this.IsDemand ? "TT DI Demand Ongoing Payment" : "TT DI Offer Ongoing Payment");
                }
                return TextManager.TranslateFormatted(this.IsDemand ? "TT DI Demand Limited Payment" : "TT DI Offer Limited Payment", this.NumTurns);
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            // Passes a fixed 100 along with NumTurns. The turn count is passed through, including
            // int.MaxValue.
            return new NegotiationRegularPayment(100, this.NumTurns, this.Giver, this.Receiver);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationRegularPayment);
            }
        }
    }

    // Single payment offer.
    internal class OfferSinglePayment : OfferItemBase
    {
        // Constructor.
        public OfferSinglePayment(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Single Payment");
            }
        }

        // Interface.
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(IsDemand ? "TT DI Demand Single Payment" : "TT DI Offer Single Payment");
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationSinglePayment(100, this.Giver, this.Receiver);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationSinglePayment);
            }
        }
    }

    // Offer peace.
    internal class OfferPeace : OfferItemBase
    {
        // Components.
        public int NumTurns;

        // Constructor.
        public OfferPeace(Negotiation neg, bool demand, int numTurns)
            : base(neg, demand)
        {
            this.NumTurns = numTurns;
        }

        // Interface.
        public override string Text
        {
            get
            {
                // A term no longer than ShortAgreementTerm picks the short label. OfferHelper
                // builds peace items with exactly ShortAgreementTerm or LongAgreementTerm.
                return TextManager.TranslateFormatted(this.NumTurns <= GeneralRules.ShortAgreementTerm ? "DIP Offer Peace Short" : "DIP Offer Peace Long", this.NumTurns);
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.TranslateFormatted("TT DI Offer Peace", this.NumTurns);
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationMakePeace(this.NumTurns, this.Giver, this.Receiver);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationMakePeace);
            }
        }

        // Can be offered while at war?
        protected override bool CanOfferWhileAtWar(Negotiation neg)
        {
            // This exempts peace from the war check in ShouldBeEnabled, so peace stays selectable
            // while fighting.
            return true;
        }
    }

    // Offer war.
    internal class OfferDeclareWar : OfferItemBase
    {
        // Constructor.
        public OfferDeclareWar(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }

        // We are declaring war!
        public override bool IsDeclaration()
        {
            // Being a declaration means ShouldBeEnabled allows this only in an empty negotiation.
            // Once its NegotiationDeclareWar is offered, the base disables all further items.
            return true;
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Declare War");
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate("TT DI Offer Declare War");
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationDeclareWar(this.Giver, this.Receiver);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationDeclareWar);
            }
        }
    }

    // Non-aggression pact.
    internal class OfferNonAggression : OfferItemBase
    {
        // Components.
        public int NumTurns;

        // Constructor.
        public OfferNonAggression(Negotiation neg, bool demand, int numTurns)
            : base(neg, demand)
        {
            this.NumTurns = numTurns;
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.TranslateFormatted("DIP Non Aggression Treaty", this.NumTurns);
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.TranslateFormatted("TT DI Offer Non Aggression", this.NumTurns);
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationNonAggression(this.NumTurns, this.Giver, this.Receiver);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationNonAggression);
            }
        }

        // Include?
        public static bool Include(Negotiation neg)
        {

            // Gives false exactly when proposer and listener are at war, the same condition that
            // keeps OfferHelper from building this item.
            if (neg.Proposer.Relations.AtWar(neg.Listener))
            {
                return false;
            }
            return true;
        }
    }

    // Reveal capital.
    internal class OfferRevealCapital : OfferItemBase
    {
        // Constructor.
        public OfferRevealCapital(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Reveal Capital");
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Reveal Capital" : "TT DI Offer Reveal Capital");
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationRevealCapital(this.Giver, this.Receiver);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationRevealCapital);
            }
        }

        // Allowed on both sides?
        protected override bool AllowedOnBothSides
        {
            get
            {
                // Reveal capital can be offered and demanded in the same negotiation, but it still
                // appears once per side, because AllowMoreThanOne stays false.
                return true;
            }
        }
    }

    // Defensive alliance.
    internal class OfferDefensiveAlliance : OfferItemBase
    {
        // Components.
        public int NumTurns;

        // Constructor.
        public OfferDefensiveAlliance(Negotiation neg, bool demand, int numTurns)
            : base(neg, demand)
        {
            this.NumTurns = numTurns;
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.TranslateFormatted("DIP Defensive Alliance", this.NumTurns);
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.TranslateFormatted("TT DI Offer Defensieve Alliance", this.NumTurns);
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            // Unlike the other items, this also hands over the negotiation itself.
            return new NegotiationDefensiveAlliance(this.Giver, this.Receiver, this.Negotiation, this.NumTurns);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationDefensiveAlliance);
            }
        }
    }

    // Become vassal.
    internal class OfferBecomeVassal : OfferItemBase
    {
        // Constructor.
        public OfferBecomeVassal(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Become Vassal");
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Become Vassal" : "TT DI Offer Become Vassal");
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            // IsDemand is passed on so the created item knows which side becomes the vassal.
            return new NegotiationBecomeVassal(this.Giver, this.Receiver, this.IsDemand);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationBecomeVassal);
            }
        }

        // Test if can be eneabled.
        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            // Vassalage and emperor recognition exclude each other. An existing recognition on
            // either side disables this item before the base checks run. The `is` test also
            // matches subclasses.
            if (neg.OfferExists(x => x is NegotiationRecognizeEmperor))
            {
                return false;
            }
            if (neg.DemandExists(x => x is NegotiationRecognizeEmperor))
            {
                return false;
            }
            return base.ShouldBeEnabled(neg, asDemand);
        }
    }

    // Recognize emperor.
    internal class OfferRecognizeEmperor : OfferItemBase
    {
        // Constructor.
        public OfferRecognizeEmperor(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Recognize Emperor");
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Recognize Emperor" : "TT DI Offer Recognize Emperor");
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationRecognizeEmperor(this.Giver, this.Receiver, this.IsDemand);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationRecognizeEmperor);
            }
        }
        // Test if can be eneabled.
        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            // This mirrors OfferBecomeVassal: any vassalage item on either side blocks
            // recognition.
            if (neg.OfferExists(x => x is NegotiationBecomeVassal))
            {
                return false;
            }
            if (neg.DemandExists(x => x is NegotiationBecomeVassal))
            {
                return false;
            }
            return base.ShouldBeEnabled(neg, asDemand);
        }
    }

    // Suggest a campaign.
    internal class OfferAttackPlayer : OfferItemBase
    {
        // Components.
        private int targetIndex;
        /// <summary>
        /// targetIndex is an index into Player.Players, and Target is looked up from it on every
        /// read.
        /// </summary>
        private int withinTurns;

        // Constructor.
        public OfferAttackPlayer(Negotiation neg, bool demand, int target, int turns)
            : base(neg, demand)
        {
            this.targetIndex = target;
            this.withinTurns = turns;
        }

        // Target.
        public Player Target
        {
            get
            {
                return Player.Players[this.targetIndex];
            }
        }

        // Interface.
        public override string Text
        {
            get
            {
                // The translated text is formatted with the target faction's full name rather than
                // a turn count.
                return string.Format(TextManager.Translate("DIP Attack Player"), this.Target.Faction.FullName);
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.TranslateFormatted(this.IsDemand ? "TT DI Demand Attack Player" : "TT DI Offer Attack Player", this.withinTurns);
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationAttackPlayer(this.Target, this.withinTurns, this.Giver, this.Receiver);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationAttackPlayer);
            }
        }
        // Allowed on both sides?
        protected override bool AllowedOnBothSides
        {
            get
            {
                // Attack requests may appear on both sides, once per side.
                return true;
            }
        }
    }

    // Reveal enemy locations.
    internal class OfferRevealEnemyLocations : OfferItemBase
    {
        // Constructor.
        public OfferRevealEnemyLocations(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Info About Enemies");
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Enemy Information" : "TT DI Offer Enemy Information");
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationEnemyLocations(this.Giver, this.Receiver, this.IsDemand);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationEnemyLocations);
            }
        }

        // Allowed on both sides?
        protected override bool AllowedOnBothSides
        {
            get
            {
                return true;
            }
        }
    }

    // Give settlement.
    internal class GiveSettlement : OfferItemBase
    {
        // Give settlement.
        public Settlement Settlement;

        // Constructor.
        public GiveSettlement(Negotiation neg, bool demand, Settlement set)
            : base(neg, demand)
        {
            // The settlement is stored as given and passed unchanged to NegotiationGiveSettlement.
            this.Settlement = set;
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Offer Settlement");
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "TT DI Demand Settlement" : "TT DI Offer Settlement");
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationGiveSettlement(this.Giver, this.Receiver, this.IsDemand, this.Settlement);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationGiveSettlement);
            }
        }

        // Allowed on both sides?
        protected override bool AllowedOnBothSides
        {
            get
            {
                // Settlements can be offered and demanded in one negotiation, but only one per
                // side, since AllowMoreThanOne stays false.
                return true;
            }
        }
    }

    // Trade embargo.
    internal class DeclareTradeEmbargo : OfferItemBase
    {
        // Constructot.
        public DeclareTradeEmbargo(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }

        // We are declaring an embargo!
        public override bool IsDeclaration()
        {
            // As a declaration, the embargo is enabled only in an empty negotiation. Unlike a war
            // declaration, it does not trigger the base's first check, which disables all further
            // items.
            return true;
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Trade Embargo");
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate("TT DI Offer Trade Embargo");
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationTradeEmbargo(this.Giver, this.Receiver);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationTradeEmbargo);
            }
        }
    }

    // Lift trade embargo.
    internal class LiftTradeEmbargo : OfferItemBase
    {
        // Components.
        public int Turns = 100;

        // Constructor.
        public LiftTradeEmbargo(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate(this.IsDemand ? "DIP Demand Lift Trade Embargo" : "DIP Offer Lift Trade Embargo");
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.TranslateFormatted("TT DI Lift Trade Embargo", Turns);
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            // Turns starts at 100 and is the value both the tooltip and the created item use.
            return new NegotiationLiftTradeEmbargo(this.Giver, this.Receiver, this.Turns);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationLiftTradeEmbargo);
            }
        }
    }

    // Ultimatum
    internal class Ultimatum : OfferItemBase
    {
        // Constructor.
        public Ultimatum(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Ultimatum");
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate("TT DI Ultimatum");
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationUltimatum(this.Giver, this.Receiver);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationUltimatum);
            }
        }

        // Test if can be eneabled.
        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            // An ultimatum needs at least one demand already present before the usual checks
            // apply.
            if (neg.NumItemsDemanded == 0)
            {
                return false;
            }
            return base.ShouldBeEnabled(neg, asDemand);
        }
    }

    // Ask for favor.
    internal class AskFavor : OfferItemBase
    {
        // Constructor.
        public AskFavor(Negotiation neg, bool demand)
            : base(neg, demand)
        {
        }

        // Interface.
        public override string Text
        {
            get
            {
                return TextManager.Translate("DIP Ask Favor");
            }
        }

        // Inform.
        public override string ToolTipText
        {
            get
            {
                return TextManager.Translate("TT DI Ask Favor");
            }
        }

        // Get instance.
        public override NegotiationItem GetItemInstance()
        {
            return new NegotiationAskFavor(this.Giver, this.Receiver);
        }

        // Type of instance.
        protected override Type InstanceType
        {
            get
            {
                return typeof(NegotiationAskFavor);
            }
        }

        // Test if can be eneabled.
        public override bool ShouldBeEnabled(Negotiation neg, bool asDemand)
        {
            // Like Ultimatum, a favor request is enabled only once something has been demanded.
            if (neg.NumItemsDemanded == 0)
            {
                return false;
            }
            return base.ShouldBeEnabled(neg, asDemand);
        }
    }
}
