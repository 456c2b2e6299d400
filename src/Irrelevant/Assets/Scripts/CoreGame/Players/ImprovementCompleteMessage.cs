/*
 * Announces a finished terrain improvement for a settlement. The constructor starts with an empty
 * name and the building icon, then a switch on the improvement type sets the translated name and,
 * for farms, clearings and roads, a matching icon. Display repeats the type check to choose the
 * panel picture. It then opens the event panel at the improved hex, with the name as title and no
 * body text.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	[Serializable]
	internal class ImprovementCompleteMessage : SettlementMessage
	{
		Terrain.TerrainImprovement.Type improvement;

		public ImprovementCompleteMessage(Settlements.Settlement st, Terrain.TerrainImprovement.Type imp, SPos improvedHex)
			: base(string.Empty, "G_Icon_List_EventBuilding_01", st)
		{
			improvement = imp;
			CategoryColor = UISettings.Instance.ListMessageConstruction;
			Priority = 40;

			// For example, Road gives the TI Road translation and the road icon. Building keeps
			// the default building icon, and a type not listed gets a placeholder name.
			switch (imp)
			{
				case Terrain.TerrainImprovement.Type.Farm:
					Name = Data_Management.TextManager.Translate("TI Farm");
					IconName = "G_Icon_List_EventFarmComplete_01";
					break;
				case Terrain.TerrainImprovement.Type.Clearing:
					Name = Data_Management.TextManager.Translate("TI Clearing");
					IconName = "G_Icon_List_EventForestCleared_01";
					break;
				case Terrain.TerrainImprovement.Type.Road:
					Name = Data_Management.TextManager.Translate("TI Road");
					IconName = "G_Icon_List_EventRoadComplete_01";
					break;
				case Terrain.TerrainImprovement.Type.Building:
					Name = Data_Management.TextManager.Translate("TI Building");
					break;
				default:
					Name = "### Unknown improvement ###";
					break;
			}
			// Set after the base constructor has run, so the message points at the improved hex.
			Position = improvedHex;
		}

		//for serialization
		protected ImprovementCompleteMessage()
		{ }

		public override void Display()
		{
			// Types without their own picture, Building among them, fall back to this default.
			string spriteName = "OE_Event_BuildingDefault";

			if (improvement == Terrain.TerrainImprovement.Type.Farm)
				spriteName = "OE_Event_FarmComplete_01";
			else if (improvement == Terrain.TerrainImprovement.Type.Clearing)
				spriteName = "OE_Event_ForestCleared_01";
			else if (improvement == Terrain.TerrainImprovement.Type.Road)
				spriteName = "OE_Event_RoadComplete_01";

			UI.HUD.EventMessagePanel.Open(spriteName, Name, string.Empty, LocationName, Position);

			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}
	}
}
