using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	/// <summary>
	/// Two lift-embargo items count as equal whatever their Turns value.
	/// </summary>
	internal class NegotiationLiftTradeEmbargo : NegotiationItem
	{
		public NegotiationLiftTradeEmbargo(Player giver, Player receiver, int turns)
			: base(giver, receiver)
		{
			Turns = turns;
		}

		protected NegotiationLiftTradeEmbargo()
		{
		}

		public override Comparison Compare(NegotiationItem other)
		{
			if(other is NegotiationLiftTradeEmbargo)
			{
				return Comparison.Equal;
			}

			return Comparison.NEquiv;
		}

		private int Turns;
	}
}
