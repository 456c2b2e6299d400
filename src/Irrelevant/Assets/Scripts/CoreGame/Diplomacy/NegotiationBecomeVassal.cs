/*
 * Offer or demand that the giver become the receiver's vassal. isDemand only picks the displayed
 * strings, and executing applies the vassalage at once and records a hidden obligation for it.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	internal class NegotiationBecomeVassal : NegotiationItem
	{
		#region Constructor
		public NegotiationBecomeVassal(Player giver, Player receiver, bool isDemand)
			: base(giver, receiver)
		{
			this.isDemand = isDemand;
		}

		protected NegotiationBecomeVassal()
		{
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Any two vassal items compare Equal, whatever their players or demand flag.
		/// </summary>
		public override Comparison Compare(NegotiationItem other)
		{
			if(other is NegotiationBecomeVassal)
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
				return isDemand ? TextManager.Translate("NEG Demand Become Vassal") : TextManager.Translate("NEG Offer Become Vassal");
			}
		}

		public override string GetToolTipText()
		{
			return isDemand ? TextManager.Translate("NEG TT Demand Become Vassal") : TextManager.Translate("NEG TT Offer Become Vassal");
		}

		/// <summary>
		/// The vassal change happens immediately; the ObligationBecomeVassal added afterwards is
		/// hidden and has no round update of its own.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
			Giver.Relations.BecomeVassal(Receiver);
			Giver.Relations.AddObligation(new ObligationBecomeVassal(Giver, Receiver, neg));
		}
		#endregion

		#region Private Variables
		private bool isDemand;
		#endregion
	}
}
