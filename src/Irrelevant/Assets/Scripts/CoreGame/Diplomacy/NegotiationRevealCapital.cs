/*
 * Reveals the giver's capital to the receiver. The area around it becomes explored for the
 * receiver, and when the receiver is the current player, the terrain and the avatars of the
 * capital and its garrison are refreshed.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	internal class NegotiationRevealCapital : NegotiationItem
	{
		#region Constructor
		protected NegotiationRevealCapital()
		{
		}

		public NegotiationRevealCapital(Player giver, Player receiver)
			: base(giver, receiver)
		{
		}
		#endregion

		#region Public Properties
		public override string Text
		{
			get {return TextManager.Translate("NEG Reveal Capital");}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Does nothing when the giver has no capital.
		/// </summary>
		public override void Execute(Negotiation neg)
		{
			Settlement s = Giver.Capital;
			if(s != null)
			{
				Receiver.Knowledge.SetExploredRegion(s.Square, 8);
				// Only the current player's view is redrawn; for any other receiver, updating
				// their knowledge is all that happens.
				if(Receiver == GameController.CurrentPlayer)
				{
					GameWorldController.TerrainChanged(s.Square, 8);
					SettlementHelper.CreateAvatarIfVisible(s);
					StackHelper.CreateAvatarIfVisible(s.GarrisonStack);
				}
			}
		}

		public override string GetToolTipText()
		{
			return TextManager.Translate("NEG TT Reveal Capital");
		}

		/// <summary>
		/// Equal only to another item of exactly this type.
		/// </summary>
		public override Comparison Compare(NegotiationItem other)
		{
			if(other.GetType() != GetType())
			{
				return Comparison.NEquiv;
			}

			return Comparison.Equal;
		}
		#endregion
	}
}
