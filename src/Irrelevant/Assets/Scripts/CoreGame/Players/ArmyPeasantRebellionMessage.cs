/*
 * Builds the list entry shown when an army joins the peasant rebels, placed at the stack's last
 * map position with bad-news colouring. Double-clicking shows it only on the game or settlement
 * screen. Display translates the title and description at show time, opens the peasant rebellion
 * event panel at the stored location, then tells the help trigger the message was opened.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	[Serializable]
	internal class ArmyPeasantRebellionMessage : LocationMessage
	{
		/// <summary>
		/// Only the stack's last map position is kept; the stack itself is not stored.
		/// </summary>
		public ArmyPeasantRebellionMessage(UnitStack st)
			: base(TextManager.Translate("RB Army Joins Peasants"), "G_Icon_List_EventRebellion_01", st.LastMapPos)
		{
			CategoryColor = UISettings.Instance.ListMessageBadNews;
			Priority = 15;
		}

		//for serialization
		protected ArmyPeasantRebellionMessage()
		{ }


		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display()
		{
			string title = TextManager.Translate("RB Army Joins Peasants");
			string msg = TextManager.Translate("RB Army Joins Peasants Desc");

			UI.HUD.EventMessagePanel.Open("OE_Event_RebellionPeasant_01", title, msg, LocationName, Position);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}
	}
}
