/*
 * Counts down a defensive alliance one round at a time and marks it expired when no turns remain,
 * unless it was made unlimited.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	/// <summary>
	/// A defensive alliance between two players for a number of turns
	/// </summary>
	[Serializable]
	internal class ObligationDefensiveAlliance : ObligationBase
	{
		public ObligationDefensiveAlliance(Player p1, Player p2, int numTurns, Negotiation neg)
			: base(p1, p2, neg)
		{
			NumTurns = numTurns;
			TurnsLeft = NumTurns;
		}

		private ObligationDefensiveAlliance()
		{
		}

		/// <summary>
		/// The number of turns; int.MaxValue indicates unlimited
		/// </summary>
		public int NumTurns
		{
			get;
			private set;
		}

		public int TurnsLeft
		{
			get;
			private set;
		}

		public override string Text
		{
			get {
				if(NumTurns == int.MaxValue)
				{
					return TextManager.Translate("OB Defensive Alliance Unlimited");
				}
				else
				{
					return string.Format(TextManager.Translate("OB Defensive Alliance"), TurnsLeft);
				}
				
			}
		}

		/// <summary>
		/// With NumTurns 3, TurnsLeft goes 2, 1, 0 and the third round sets Expired. Unlimited
		/// alliances skip the countdown entirely, so TurnsLeft stays at int.MaxValue.
		/// </summary>
		public override void EndOfRoundUpdate()
		{
			if(NumTurns != int.MaxValue)
			{
				TurnsLeft--;
				if(TurnsLeft <= 0)
				{
					Expired = true;
				}
				base.EndOfRoundUpdate();
			}
		}

	}
}
