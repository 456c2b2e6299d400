/*
 * Hidden record that the giver became the receiver's vassal: never displayed, shows a fixed
 * placeholder text, and never expires by itself.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	internal class ObligationBecomeVassal : ObligationBase
	{
		public ObligationBecomeVassal(Player giver, Player receiver, Negotiation neg)
			: base(giver, receiver, neg)
		{
		}

		private ObligationBecomeVassal()
		{
		}

		public override bool DoNotDisplay
		{
			get {return true;}
		}

		public override string Text
		{
			get {return "Hidden Obligation";}
		}
	}
}
