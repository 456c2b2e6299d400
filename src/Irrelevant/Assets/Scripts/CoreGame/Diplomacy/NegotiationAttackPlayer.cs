/*
 * Represents a negotiated promise by the giver to attack a third player within a number of turns.
 * Executing it turns the item into an ObligationAttack held by the giver. The target is saved as a
 * player index and resolved back to a Player on demand.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	internal class NegotiationAttackPlayer : NegotiationItem
	{
		#region Constructor
		public NegotiationAttackPlayer(Player target, int turns, Player giver, Player receiver)
			: base(giver, receiver)
		{
			Target = target;
			Turns = turns;
		}

		protected NegotiationAttackPlayer()
		{
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Resolved lazily from _targetIndex because _target is not serialized, so after a save is
		/// loaded the first read looks the player up in Player.Players. The setter keeps the index
		/// in step.
		/// </summary>
		public Player Target
		{
			get
			{
				if (_target == null)
				{
					_target = Player.Players[_targetIndex];
				}
				return _target;
			}
			set
			{
				_target = value;
				_targetIndex = _target.Index;
			}
		}
		#endregion

		#region Private Properties
		public override string Text
		{
			get {return string.Format(TextManager.Translate("NEG Attack Player"), Target.Faction.ShortName, Turns);}
		}
		#endregion

		#region Private Methods
		public override void Execute(Negotiation neg)
		{
			// The deadline is absolute: on turn 12 with Turns 5 the obligation gets BeforeTurn 17.
			ObligationAttack oblAttack = new ObligationAttack(Giver, Receiver, Target, GameController.CurrentTurn + Turns, neg);
			Giver.Relations.AddObligation(oblAttack);
		}

		public override string GetToolTipText()
		{
			return string.Format(TextManager.Translate("NEG TT Attack Player"), Target.Faction.ShortName, Turns);
		}

		public override bool AllowedInOffer(Negotiation neg, bool isDemand)
		{
			return base.AllowedInOffer(neg, isDemand);
		}

		/// <summary>
		/// Equal only for the same concrete type with the same target and the same number of turns;
		/// anything else is NEquiv.
		/// </summary>
		public override Comparison Compare(NegotiationItem other)
		{
			if(other.GetType() != GetType())
			{
				return Comparison.NEquiv;
			}

			if((other as NegotiationAttackPlayer).Target != Target)
			{
				return Comparison.NEquiv;
			}
			
			if((other as NegotiationAttackPlayer).Turns != Turns)
			{
				return Comparison.NEquiv;
			}
			
			return Comparison.Equal;
		}
		#endregion

		#region Private Variables
		[NonSerialized]
		private Player _target;

		private int _targetIndex;

		public int Turns;
		#endregion
	}
}
