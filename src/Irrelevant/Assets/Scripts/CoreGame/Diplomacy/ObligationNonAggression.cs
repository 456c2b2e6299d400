/*
 * A non-aggression pact that reuses ObligationKeepPeace's countdown, expiry and trust reward, and
 * differs only in the text shown.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	/// <summary>
	/// certain number of turns before declaring war
	/// </summary>
	[Serializable]
	internal class ObligationNonAggression : ObligationKeepPeace
	{
		public ObligationNonAggression(Player p1, Player p2, int numTurns, Negotiation neg)
			: base(p1, p2, numTurns, neg)
		{
		}

		private ObligationNonAggression()
		{
		}

		public override string Text
		{
			get
			{
				if(TurnsLeft == int.MaxValue)
				{
					return TextManager.Translate("OB Non Aggression");
				}
				else
				{
					return string.Format(TextManager.Translate("OB Non Aggression Limited"), TurnsLeft);
					
				}
			}
		}

		/// <summary>
		/// Repeats the base rule that the pact cannot be cancelled.
		/// </summary>
		public override bool CanCancel()
		{
			return false;
		}
	}
}
