/*
 * Base for disaster entries in the message list. It stores an already translated title and text
 * plus a picture name, and uses the disaster icon with bad-news colouring. On a double-click from
 * the game or settlement screen, it shows them in the event panel at the message's location.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	internal class DisaasterMessageBase : Players.LocationMessage
	{
		protected string msgTitle;
		protected string msgText;
		protected string picName;

		/// <summary>
		/// The title and text are shown exactly as given, so callers must translate them first;
		/// name is only the list label.
		/// </summary>
		public DisaasterMessageBase(string name, SPos pos, string translatedMsgTitle, string translatedMsgText, string picName)
			: base(name, "G_Icon_List_EventDisaster_01", pos)
		{
			CategoryColor = UISettings.Instance.ListMessageBadNews;
			Priority = 25;
			msgText = translatedMsgText;
			msgTitle = translatedMsgTitle;
			this.picName = picName;
		}

		//for serialization
		protected DisaasterMessageBase()
		{ }

		override public void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		override public void Display()
		{
			UI.HUD.EventMessagePanel.Open(picName, msgTitle, msgText, LocationName, Position);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}
	}
}
