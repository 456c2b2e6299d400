/*
 * Reports a noble rebellion in a settlement. The constructor records whether the settlement
 * started a new rebellion or joined one already running. Display uses that flag to choose between
 * the two description texts and opens the noble rebellion event panel at the settlement's
 * location. Double-clicking shows it only on the game or settlement screen.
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
	internal class SettlementNobleRebellionMessage : SettlementMessage
	{
		bool newRebellion;

		public SettlementNobleRebellionMessage(Settlements.Settlement st, bool newRebellion)
			: base(TextManager.Translate("RB Noble Rebellion"), "G_Icon_List_EventRebellion_01", st)
		{
			CategoryColor = UISettings.Instance.ListMessageBadNews;
			Priority = 15;
			this.newRebellion = newRebellion;
		}

		//for serialization
		protected SettlementNobleRebellionMessage()
		{ }


		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display()
		{
			string title = TextManager.Translate("RB Noble Rebellion");
			// true gives the new-rebellion description; false gives the text for a city joining an
			// existing rebellion.
			string msg = this.newRebellion ? TextManager.Translate("RB New Noble Rebellion Desc")
			: TextManager.Translate("RB City Joins Noble Rebellion Desc");


			UI.HUD.EventMessagePanel.Open("OE_Event_RebellionNobles_01", title, msg, LocationName, Position);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}
	}
}
