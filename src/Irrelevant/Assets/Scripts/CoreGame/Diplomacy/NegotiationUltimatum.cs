using Irrelevant.Assets.Scripts.CoreGame.Players;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	/// <summary>
	/// Negotiation item that carries only its type. Any two ultimatums count as equal.
	/// </summary>
	[Serializable]
	internal class NegotiationUltimatum : NegotiationItem
	{
		public NegotiationUltimatum(Player giver, Player receiver)
			: base(giver, receiver)
		{
		}

		protected NegotiationUltimatum()
		{
		}

		public override Comparison Compare(NegotiationItem other)
		{
			if(other is NegotiationUltimatum)
			{
				return Comparison.Equal;
			}

			return Comparison.NEquiv;
		}
	}
}
