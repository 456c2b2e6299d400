using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	/// <summary>
	/// Negotiation item that carries only its type. Any two embargo items count as equal.
	/// </summary>
	internal class NegotiationTradeEmbargo : NegotiationItem
	{
		public NegotiationTradeEmbargo(Player giver, Player receiver)
			: base(giver, receiver)
		{
		}

		protected NegotiationTradeEmbargo()
		{
		}

		public override string Text
		{
			get {return TextManager.Translate("NEG Trade Embargo");}
		}

		/// <summary>
		/// Nothing else in the game keeps track of this item, so carrying it out changes nothing.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
		}

		public override Comparison Compare(NegotiationItem other)
		{
			if(other is NegotiationTradeEmbargo)
			{
				return Comparison.Equal;
			}

			return Comparison.NEquiv;
		}
	}
}
