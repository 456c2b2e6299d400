/*
 * Shares the giver's knowledge of enemy settlements. Executing it reveals to the receiver each
 * settlement that the giver has explored, whose owner is at war with the receiver, and that
 * DipHelper lets the giver disclose.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	internal class NegotiationEnemyLocations : NegotiationItem
	{
		#region Constructor
		public NegotiationEnemyLocations(Player giver, Player receiver, bool isDemand)
			: base(giver, receiver)
		{
			this.isDemand = isDemand;
		}

		protected NegotiationEnemyLocations()
		{
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Every enemy-location item compares Equal to every other.
		/// </summary>
		public override Comparison Compare(NegotiationItem other)
		{
			if(other is NegotiationEnemyLocations)
			{
				return Comparison.Equal;
			}
			return Comparison.NEquiv;
		}
		#endregion

		#region Public Properties
		public override string Text
		{
			get
			{
				return TextManager.Translate("NEG Information About Enemies");
			}
		}

		public override string GetToolTipText()
		{
			return isDemand ? TextManager.Translate("NEG TT Demand Info About Enemies") : TextManager.Translate("NEG TT Offer Info About Enemies");
		}

		public override void Execute(Negotiation neg)
		{
			// Settlements the giver has not explored are skipped, so the receiver never learns
			// more than the giver knows.
			foreach(Settlement s in Settlement.Settlements)
			{
				if(!Giver.Knowledge.Explored(s.Square))
				{
					continue;
				}

				if(Receiver.Relations.AtWar(s.Owner))
				{
					if(DipHelper.WillingToDiscloseLocation(Giver, s))
					{
						Receiver.Knowledge.SetExploredRegion(s.Square, 8);
						// The terrain and avatars are refreshed only when the receiver is the
						// player whose turn it is, so the newly revealed area shows up on screen.
						if(Receiver == GameController.CurrentPlayer)
						{
							GameWorldController.TerrainChanged(s.Square, 8);
							SettlementHelper.CreateAvatarIfVisible(s);
							StackHelper.CreateAvatarIfVisible(s.GarrisonStack);
						}
					}
				}
			}
		}
		#endregion

		#region Private Variables
		private bool isDemand;
		#endregion
	}
}
