/*
 * A peace promise that cannot be cancelled and counts down once per round unless it was made
 * unlimited. When it expires, it raises the receiver's trust in the giver, by more if it lasted at
 * least 19 turns.
 */
using System;
using static Irrelevant.Assets.Scripts.AI.RelationshipManager;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	/// <summary>
	/// Not going to attack one another for a certain number of turns
	/// </summary>
	[Serializable]
	internal class ObligationKeepPeace : ObligationBase
	{
		public ObligationKeepPeace(Player p1, Player p2, int numTurns, Negotiation neg)
			: base(p1, p2, neg)
		{
			NumTurns = numTurns;
			TurnsLeft = NumTurns;
		}

		protected ObligationKeepPeace()
		{
		}

		public int NumTurns
		{
			get {return _numTurns;}
			private set {_numTurns = value;}
		}

		public int TurnsLeft
		{
			get { return _turnsLeft; }
			private set { _turnsLeft = value; }
		}

		public override string Text
		{
			get
			{
				// Unlimited is detected from TurnsLeft, which keeps int.MaxValue because the round
				// update never decrements it.
				if(TurnsLeft == int.MaxValue)
				{
					return TextManager.Translate("OB Keep Peace");
				}
				else
				{
					return string.Format(TextManager.Translate("OB Keep Peace Limited"), TurnsLeft);
				}
			}
		}

		public override bool CanCancel()
		{
			return false;
		}

		public override void EndOfRoundUpdate()
		{
			if(TurnsLeft != int.MaxValue)
			{
				TurnsLeft--;
				if(TurnsLeft <= 0)
				{
					Expired = true;
				}
			}

			if(Expired)
			{
				// Peace begun on turn 10 and expiring on turn 30 spans 20 turns, giving Small
				// trust; ending on turn 25 gives only VSmall.
				if(GameController.CurrentTurn - StartTurn >= 19)
				{
					Receiver.AIPlayer.AIRelations.IncreaseTrust(Giver, Feeling.Small);
				}
				else
				{
					Receiver.AIPlayer.AIRelations.IncreaseTrust(Giver, Feeling.VSmall);
				}
			}
			base.EndOfRoundUpdate();
		}

		protected int _numTurns;
		protected int _turnsLeft;
	}
}
