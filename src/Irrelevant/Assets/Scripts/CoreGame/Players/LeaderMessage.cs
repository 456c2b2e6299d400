/*
 * Messages about a particular leader. The base stores the leader's unique ID, a title key and a
 * message key, and the two subclasses differ only in list colour. Display resolves the ID to a
 * living leader, falling back to the dead ones. It then opens the leader panel with the leader's
 * name and the translated message, plays a UI sound and notifies the help trigger. These messages
 * open only from the game screen.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	//messages based on a particular leader
	[Serializable]
	internal class LeaderMessage : LocationMessage
	{
		protected string title;
		protected string message;

    /// <summary>
    /// Only the ID is kept, so Display looks up the leader's current state each time.
    /// </summary>
    protected int leaderID;

		protected LeaderMessage(CoreGame.Leader ldr, string title, string msg, string iconName)
			: base(TextManager.Translate(title), iconName, ldr.Square)
		{
			CategoryColor = UISettings.Instance.ListMessageNews;
			Priority = 25;

      leaderID = ldr.UniqueID;
			message = msg;

			this.title = title;
		}

		//for serialization
		protected LeaderMessage()
		{ }

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game)
				Display();
		}

		public override void Display()
		{
			var ldr = Leader.GetFromID(leaderID);

			if (ldr == null)
				ldr = Leader.GetDeadLeaderFromID(leaderID); //if the leader died, eg in a coup, the living leaders no longer contain him


      string leaderName = ldr.Name;
      // The message key is translated here, at display time, while the title was translated for
      // the list name in the constructor.
      string messageTranslated = TextManager.Translate(message);

      LeaderMessagePanel.Open(ldr, Position, leaderName, messageTranslated);
			
			Sound2D.PlayUI("DefaultOpenPanel");
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}

	}

	[Serializable]
	internal class LeaderMessageGoodNews : LeaderMessage
	{
		public LeaderMessageGoodNews(CoreGame.Leader ldr, string title, string message)
			: base(ldr, title, message, "G_Icon_List_EventLeader_01")
		{
			CategoryColor = UISettings.Instance.ListMessageNews;
		}

		//for serialization
		protected LeaderMessageGoodNews()
		{ }
	}

	[Serializable]
	internal class LeaderMessageBadNews : LeaderMessage
	{
		public LeaderMessageBadNews(CoreGame.Leader ldr, string title, string message)
			: base(ldr, title, message, "G_Icon_List_EventLeader_01")
		{
			CategoryColor = UISettings.Instance.ListMessageBadNews;
		}

		//for serialization
		protected LeaderMessageBadNews()
		{ }

		/// <summary>
		/// Writes an info log line each time one of these messages is about to be serialized.
		/// </summary>
		[System.Runtime.Serialization.OnSerializing]
		internal void OnSerializingMethod(System.Runtime.Serialization.StreamingContext context)
		{
			Debugging.MyDebug.Info("Serialization", "About to serialize LeaderBadNewsMsg");
		}
	}
}
