/*
 * Turns an agreed defensive alliance into two linked ObligationDefensiveAlliance objects, one held
 * by each side of the negotiation, both running for NumTurns.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	internal class NegotiationDefensiveAlliance : NegotiationItem
	{
		#region Constructor
		public NegotiationDefensiveAlliance(Player giver, Player receiver, 
			Negotiation neg, int numTurns) : base(giver, receiver)
		{
			negotiation = neg;
			NumTurns = numTurns;
		}

		protected NegotiationDefensiveAlliance()
		{
		}
		#endregion

		#region Public Properties
		public override string Text
		{
			get {return TextManager.Translate("NEG Defensive Alliance");}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Uses the negotiation's Proposer and Listener rather than Giver and Receiver, so the
		/// result is the same whichever side the item was placed on. Each obligation names the
		/// other as its RecipricalObligation before both are added, so either side can reach its
		/// counterpart.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
			int num = NumTurns;
			ObligationDefensiveAlliance oblG = new ObligationDefensiveAlliance(neg.Proposer, neg.Listener, num, neg);
			ObligationDefensiveAlliance oblL = new ObligationDefensiveAlliance(neg.Listener, neg.Proposer, num, neg);

			oblG.RecipricalObligation = oblL;
			oblL.RecipricalObligation = oblG;

			neg.Proposer.Relations.AddObligation(oblG);
			neg.Listener.Relations.AddObligation(oblL);
		}

		/// <summary>
		/// True because executing this item binds both parties, not just the giver.
		/// </summary>
		public override bool MutualObligation
		{
			get {return true;}
		}

		public override bool AllowedInOffer(Negotiation neg, bool isDemand)
		{
			return base.AllowedInOffer(neg, isDemand);
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Passed unchanged to both obligations, where int.MaxValue means the alliance never runs
		/// out.
		/// </summary>
		public int NumTurns
		{
			get; private set;
		}
		#endregion

		#region Private Methods
		public override Comparison Compare(NegotiationItem other)
		{
			if(other.GetType() != GetType())
			{
				return Comparison.NEquiv;
			}

			return Comparison.Equal;
		}

		public override string GetToolTipText()
		{
			return TextManager.Translate("NEG TT Defensive Alliance");
		}
		#endregion

		#region Private Variables
		private Negotiation negotiation;
		#endregion
	}
}
