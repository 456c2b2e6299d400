using System;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	/// <summary>
	/// Making a regular payment of soeme amount to another player. See Negotiation
	/// </summary>
	[Serializable]
	internal class ObligationRegularPayment : ObligationBase
	{
		/// <summary>
		/// A NumTurns of int.MaxValue marks the payment as unlimited.
		/// </summary>
		public ObligationRegularPayment(int amount, int numTurns, 
			Player giver, Player receiver, Negotiation neg
		) : base(giver, receiver, neg)
		{
			Amount = amount;
			NumTurns = numTurns;
		}

		private ObligationRegularPayment()
		{
		}

		/// <summary>
		/// The amount of gold transferred from the giver to the receiver each
		/// turn while this obligation is active
		/// </summary>
		public int Amount { get; private set; }

		/// <summary>
		/// The number of turns to pay; int.MaxValue indicates unlimited
		/// </summary>
		public int NumTurns { get; private set; }

		int turnsPaid;
		
		public override string Text
		{
			get
			{
				if(NumTurns == int.MaxValue)
				{
					return string.Format(TextManager.Translate("OB Regular Payment"), Amount);
				}
				else
				{
					int turnsRemaining = NumTurns - turnsPaid;
					return string.Format(TextManager.Translate("OB Regular Payment Limted"), Amount, turnsRemaining);
				}
			}
		}

		public override void EndOfRoundUpdate()
		{
			// War between the two players ends the payment before any gold moves that round.
			if(DipHelper.AtWar(Giver, Receiver))
			{
				Expired = true;
				return;
			}

			Giver.SpendMoney(ExpenseSummary.Category.Diplomacy, Amount);
			Receiver.AddMoney(IncomeSummary.Source.Diplomacy, Amount);

			turnsPaid++;
			// Trust rises only when a limited payment runs its full length. For example, 10 turns
			// of 30 gold is 300; with an income of 400 that is more than half, so trust rises by
			// VSmall.
			if(NumTurns > 0 && turnsPaid >= NumTurns)
			{
				Expired = true;
				//compare the sum of his gold pmts to total income he is generating
				int beingPayed = this.NumTurns * this.Amount;
				int totalIncome = Giver.ExpectedIncome();
				if(beingPayed > totalIncome)
				{
					Receiver.AIPlayer.AIRelations.IncreaseTrust(Giver, AI.RelationshipManager.Feeling.Small);
				}
				else if(beingPayed > totalIncome / 2)
				{
					Receiver.AIPlayer.AIRelations.IncreaseTrust(Giver, AI.RelationshipManager.Feeling.VSmall);
				}
			}

			base.EndOfRoundUpdate();
		}
	}
}
