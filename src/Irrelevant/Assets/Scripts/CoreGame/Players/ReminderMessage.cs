using System;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	//messages that pop up when the player otherwise has nothing to do, to remider him of other things to do
	[Serializable]
	internal class ReminderMessage : EventMessage
	{
		string message = null;

		public ReminderMessage(String t, string mes)
			: base(t, "G_Icon_List_EventMessage_01")
		{
			message = mes;

			CategoryColor = UISettings.Instance.ListMessageDiplomacy;
			Priority = 16;
		}

		ReminderMessage()
		{ }

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display()
		{
			// The message text is shown as given, without translation.
			ConfirmationBox.OpenOk(Name, message, null);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}
	}
}
