/*
 * Base for lasting agreements that come out of a negotiation. It holds the two players as indexes,
 * the creating negotiation, the start turn, an expiry flag and an optional linked counterpart, and
 * subclasses override the text, round update and cancellation rules.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	/// <summary>
	/// Dependent on a negotiation
	/// </summary>
	[Serializable]
	public abstract class ObligationBase
	{
		protected ObligationBase()
		{
		}

		/// <summary>
		/// Records the current turn as StartTurn, which subclasses use to measure how long the
		/// obligation lasted.
		/// </summary>
		public ObligationBase(Player giver, Player receiver, Negotiation neg)
		{
			_giverIndex = giver.Index;
			_receiverIndex = receiver.Index;
			Negotiation = neg;
			StartTurn = GameController.CurrentTurn;
		}

		public abstract string Text
		{
			get;
		}

		/// <summary>
		/// Resolved lazily because the Player references are not serialized, so after loading, the
		/// first read looks them up by index. Setting a player keeps the index in step.
		/// </summary>
		public Player Giver
		{
			get
			{
				if(_giver == null)
				{
					_giver = Player.Players[_giverIndex];
				}
				return _giver;
			}
			set
			{
				_giverIndex = value.Index;
				_giver = value;
			}
		}

		public Player Receiver
		{
			get
			{
				if(_receiver == null)
				{
					_receiver = Player.Players[_receiverIndex];
				}
				return _receiver;
			}
			set
			{
				_receiverIndex = value.Index;
				_receiver = value;
			}
		}

		public Negotiation Negotiation
		{
			get {return _negotiation;}
			private set {_negotiation = value;}
		}

		/// <summary>
		/// Subclasses set this to end the obligation; nothing here clears it.
		/// </summary>
		public bool Expired
		{
			get {return _expired;}
			set {_expired = value;}
		}

		public int StartTurn
		{
			get {return _startTurn;}
			private set {_startTurn = value;}
		}

		/// <summary>
		/// Links the two halves of a mutual agreement, such as the pair made for a defensive
		/// alliance.
		/// </summary>
		public ObligationBase RecipricalObligation
		{
			get {return _recipricalObligation;}
			set {_recipricalObligation = value;}
		}

		public virtual bool DoNotDisplay
		{
			get {return false;}
		}

		/// <summary>
		/// Empty by default, so subclasses that don't override it never expire on their own.
		/// </summary>
		public virtual void EndOfRoundUpdate()
		{
		}

		/// <summary>
		/// True if this obligation is cancelled when war between the obligors commences
		/// </summary>
		public virtual bool CancelIfAtWar()
		{
			return true;
		}

		public virtual bool CanCancel()
		{
			return true;
		}

		#region Variables
		[NonSerialized]
		private Player _giver;
		protected int _giverIndex;

		[NonSerialized]
		private Player _receiver;
		protected int _receiverIndex;

		protected Negotiation _negotiation;
		protected bool _expired;
		protected int _startTurn;
		protected ObligationBase _recipricalObligation;
		#endregion
	}
}
