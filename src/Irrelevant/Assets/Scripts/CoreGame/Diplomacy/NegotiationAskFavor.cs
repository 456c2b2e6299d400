using Irrelevant.Assets.Scripts.CoreGame.Players;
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
