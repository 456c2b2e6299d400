/*
 * Hidden record that the giver recognised the receiver as emperor: never displayed, shows a fixed
 * placeholder text, and has no round update, so it never expires by itself.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	internal class ObligationRecognizeEmperor : ObligationBase
	{
		public ObligationRecognizeEmperor(Player giver, Player receiver, Negotiation neg)
			: base(giver, receiver, neg)
		{
		}

		private ObligationRecognizeEmperor()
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
