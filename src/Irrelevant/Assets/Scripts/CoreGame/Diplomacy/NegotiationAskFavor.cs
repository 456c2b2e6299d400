using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	/// <summary>
	/// Negotiation item that carries only its type. Any two favour requests count as equal.
	/// </summary>
	[Serializable]
	internal class NegotiationAskFavor : NegotiationItem
	{
		public NegotiationAskFavor(Player giver, Player receiver)
			: base(giver, receiver)
		{
		}

		protected NegotiationAskFavor()
		{
		}

		public override string Text
		{
			get {return TextManager.Translate("NEG Ask Favor");}
		}

		/// <summary>
		/// Nothing else in the game keeps track of this item, so carrying it out changes nothing.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
		}

		public override Comparison Compare(NegotiationItem other)
		{
			if(other is NegotiationAskFavor)
			{
				return Comparison.Equal;
			}

			return Comparison.NEquiv;
		}
	}
}
