/*
 * Announces bandits appearing on a hex near a settlement. Only the settlement's name is kept.
 * Display appends it to the translated title, giving the RB Bandits text followed by " : " and the
 * name, and opens the bandit event panel at the hex with no location name. It opens from the game
 * or settlement screen.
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
	internal class NewBanditsnMessage : LocationMessage
	{
		string settlementName;

        public NewBanditsnMessage(Settlements.Settlement set, SPos hex)
			: base(TextManager.Translate("RB Bandits"), "G_Icon_List_EventBandits_01", hex)
		{
			settlementName = set.Name;
			Priority = 27;
		}

		//for serialization
		protected NewBanditsnMessage()
		{ }


		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display()
		{
			string title = TextManager.Translate("RB Bandits") + " : " + settlementName;
			string msg = TextManager.Translate("RB Bandits Desc");

			UI.HUD.EventMessagePanel.Open("OE_Event_RebellionBandits_01", title, msg, null, Position);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}
	}
}
