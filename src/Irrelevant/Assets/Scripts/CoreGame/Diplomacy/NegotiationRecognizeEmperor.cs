/*
 * Offer or demand that the giver recognise the receiver as emperor. Executing it applies the
 * recognition at once and records a hidden ObligationRecognizeEmperor, while isDemand only selects
 * the strings shown.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	internal class NegotiationRecognizeEmperor : NegotiationItem
	{
		#region Constructor
		public NegotiationRecognizeEmperor(Player giver, Player receiver, bool isDemand)
			: base(giver, receiver)
		{
			this.isDemand = isDemand;
		}

		protected NegotiationRecognizeEmperor()
		{
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// All emperor-recognition items compare Equal regardless of players or demand flag.
		/// </summary>
		public override Comparison Compare(NegotiationItem other)
		{
			if(other is NegotiationRecognizeEmperor)
			{
				return Comparison.Equal;
			}
			return Comparison.NEquiv;
		}
		#endregion

		#region Public Properties
		public override string Text
		{
			get
			{
				return isDemand ? TextManager.Translate("NEG Demand Recognize Emperor") : TextManager.Translate("NEG Offer Recognize Emperor");
			}
		}

		public override string GetToolTipText()
		{
			return isDemand ? TextManager.Translate("NEG TT Demand Recognize Emperor") : TextManager.Translate("NEG TT Offer Recognize Emperor");
		}

		public override void Execute(Negotiation neg)
		{
			// The recognition is applied first, then recorded as a hidden obligation held by the
			// giver.
			Giver.Relations.RecognizeNewEmperor(Receiver, true);
			Giver.Relations.AddObligation(new ObligationRecognizeEmperor(Giver, Receiver, neg));
		}
		#endregion

		#region Private Variables
		private bool isDemand;
		#endregion
	}
}
