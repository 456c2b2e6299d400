/*
 * Tracks a promise by the giver to go to war with a target player before a given turn, checked
 * once per round. Keeping the promise raises the receiver's trust in the giver. Missing the
 * deadline lowers the receiver's trust and liking and the giver's global trust, and sends the
 * giver a diplomatic message. The last turns before the deadline send reminders.
 */
using Irrelevant.Assets.Scripts.AI;
using static Irrelevant.Assets.Scripts.AI.RelationshipManager;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	public class ObligationAttack : ObligationBase
	{
		/// <summary>
		/// byTurn is an absolute turn number; the target is stored only as its index.
		/// </summary>
		public ObligationAttack(Player p1, Player p2, Player target, int byTurn, 
			Negotiation neg) : base(p1, p2, neg)
		{
			TargetIndex = target.Index;
			BeforeTurn = byTurn;
		}

		private ObligationAttack()
		{
		}

		public int TargetIndex
		{
			get;
			private set;
		}

		public int BeforeTurn
		{
			get;
			private set;
		}

		public override string Text
		{
			get
			{
				Player target = Player.Players[TargetIndex];
				return string.Format(TextManager.Translate("OB Attack Player"), target.Faction.ShortName, BeforeTurn);
			}
		}

		/// <summary>
		/// Cannot be cancelled; it ends only through EndOfRoundUpdate setting Expired.
		/// </summary>
		public override bool CanCancel()
		{
			return false;
		}

		public override void EndOfRoundUpdate()
		{
			base.EndOfRoundUpdate();

			// War between giver and receiver ends the promise at once, without reward or penalty.
			if(Giver.Relations.AtWar(Receiver))
			{
				//you attacked him first!
				Expired = true;
				return;
			}

			Player targetPlayer = Player.Players[TargetIndex];
			if (Giver.Relations.AtWar(targetPlayer))
			{
				bool attacked = false;
				// A human giver only counts as having attacked once the war record against the
				// target shows at least one battle; for a computer player, being at war is enough.
				if (Giver.IsHuman)
				{
					WarRecord record = Giver.Relations.GetWarRecord(targetPlayer);
					if (record !=null && record.NumBattles > 0)
					{
						attacked = true;
					}
				}
				else
				{
					attacked = true;
				}
				if (attacked)
				{
					Expired = true;
					Receiver.AIPlayer.AIRelations.IncreaseTrust(Giver, Feeling.Small);
					return;
				}
			}
			
			// With BeforeTurn 20, rounds ending on turns 17, 18 and 19 send a reminder and turn 20
			// applies the penalty, provided no attack has counted by then.
			if(GameController.CurrentTurn == BeforeTurn)
			{
				Expired = true;
				

				Receiver.AIPlayer.AIRelations.ReduceTrust(Giver, Feeling.Medium);
				Receiver.AIPlayer.AIRelations.ReduceLiking(Giver, Feeling.Small);

				GlobalReputation.ReduceGlobalTrust(Giver, Feeling.Small);
				string title = TextManager.Translate("DIP Failed To Attack Title");
				string text = TextManager.Translate("DIP Failed To Attack Text");
				string speech = TextManager.Translate("DIP Failed To Attack Speech");
				var msg = new DiplomaticMessage(Receiver, title, text, speech, targetPlayer);
				Giver.AddMessage(msg);
			}
			else if(BeforeTurn - GameController.CurrentTurn <= 3)
			{
				string title = TextManager.Translate("DIP Reminder");
				string text = string.Format(TextManager.Translate("DIP Attack Reminder")
					, targetPlayer.Faction.ShortName, BeforeTurn);
				Giver.AddMessage(new ReminderMessage(title, text));
			}
		}
	}
}
