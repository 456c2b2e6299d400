/*
 * Hands a settlement to the receiver. The item stores only the settlement's UniqueID and looks the
 * settlement up again whenever it needs the text or is executed.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	internal class NegotiationGiveSettlement : NegotiationItem
	{
		#region Constructor
		/// <summary>
		/// set must be non-null, since its UniqueID is read at once.
		/// </summary>
		public NegotiationGiveSettlement(Player giver, Player receiver, bool isDemand, Settlement set) : base(giver, receiver)
		{
			this.isDemand = isDemand;
			SettlementID = set.UniqueID;
		}

		protected NegotiationGiveSettlement()
		{
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// All give-settlement items compare Equal, even when they name different settlements.
		/// </summary>
		public override Comparison Compare(NegotiationItem other)
		{
			if(other is NegotiationGiveSettlement)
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
				// If the ID no longer finds a settlement, the text is empty.
				var s = Settlement.FindFromID(SettlementID, true);
				if(s != null)
				{
					return TextManager.TranslateFormatted("NEG Offer Settlement", s.Name);
				}
				return string.Empty;
			}
		}

		public override string GetToolTipText()
		{
			return isDemand ? TextManager.Translate("Receive control of this settlement.") : TextManager.Translate("NEG TT Offer Settlement");
		}

		public override void Execute(Negotiation neg)
		{
			// A settlement that can no longer be found is skipped; otherwise control passes to the
			// receiver through the peaceful route.
			Settlement set = Settlement.FindFromID(SettlementID, true);
			if(set != null)
			{
				SettlementHelper.ChangeControlPeacefully(set, Receiver);
			}
		}
		#endregion

		#region Private Variables
		private bool isDemand;
		private int SettlementID;
		#endregion
	}
}
