using Irrelevant.Assets.Scripts.CoreGame.Players;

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
