using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    [Serializable]
	public class Response
	{
		/// <summary>
		/// Counter is the only answer that carries a counter-offer.
		/// </summary>
		public enum ResponseType
		{
			Accept,
			Decline,
			Counter,
			Opinion,
			End
		}

		public Response(ResponseType answer, string s)
		{
			this.Answer = answer;
			this.Message = s;
		}

		/// <summary>
		/// A counter-offer always sets the answer to Counter, so callers need not pass it.
		/// </summary>
		public Response(Negotiation neg, string s)
		{
			this.Answer = ResponseType.Counter;
			this.Message = s;
			this.CounterOffer = neg;
		}

		/// <summary>
		/// The main message
		/// </summary>
		public string Message { get; private set; }

		/// <summary>
		/// Accept or decline offer
		/// </summary>
		public ResponseType Answer { get; private set; }
		
		/// <summary>
		/// If Answer is Counter, this is the counter offer
		/// </summary>
		public Negotiation CounterOffer { get; private set; }
	}
}
