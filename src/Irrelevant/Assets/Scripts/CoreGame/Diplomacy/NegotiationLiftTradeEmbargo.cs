using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;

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

		public override string Text
		{
			get {return TextManager.TranslateFormatted("NEG Lift Trade Embargo", Turns);}
		}

		/// <summary>
		/// Nothing else in the game keeps track of this item, so carrying it out changes nothing.
		/// </summary>
		public override void Execute(Negotiation neg)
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
