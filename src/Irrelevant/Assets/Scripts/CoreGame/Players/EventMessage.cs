/*
 * Defines the event-list message types: each message carries a name, icon, colour, priority and
 * location name, and clicking it in the list selects it and reacts. The base class plays a button
 * sound and calls Display, which subclasses override to open a detail panel. LocationMessage
 * instead moves the camera to its hex, SettlementMessage switches the city view when that screen
 * is open, and ConstructionCompleteMessage opens the building panel.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	public class EventMessage
	{
		public string Name;
		public string IconName;
		public Color CategoryColor;
		public string LocationName = string.Empty;

		public int Priority;

		/// <summary>
		/// A missing icon name falls back to the default event icon; priority starts at 30 and
		/// colour at the default list colour.
		/// </summary>
		protected EventMessage(string name, string iconName)
		{
			Name = name;
			if (string.IsNullOrEmpty(iconName)) {
				IconName = "G_Icon_List_EventDefault_01";
			} else {
				IconName = iconName;
			}

			CategoryColor = UISettings.Instance.ListMessageDefault;
			Priority = 30;
		}

		/// <summary>
		/// Leaves every field at its type default, skipping the icon fallback and priority set
		/// above.
		/// </summary>
		protected EventMessage()
		{
		}

		public virtual bool Urgent
		{
			get
			{
				return false;
			}
		}

		public virtual void OnClick()
		{
			ListDisplay.SelectMessage(this);
			Sound2D.PlayUI("DefaultButton");
			Display();
		}

		public virtual void OnDoubleClick()
		{
		}

		public virtual void Display()
		{
		}
	}

	class LocationMessage : EventMessage
	{
		public SPos Position;

		/// <summary>
		/// The location name comes from whichever settlement controls the hex when the message is
		/// made; later ownership changes do not update it.
		/// </summary>
		protected LocationMessage(string name, string iconName, SPos pos): base(name, iconName)
		{
			Position = pos;
			Settlement st = ControlMap.ControllingSettlement(pos);
			if (st != null) {
				LocationName = st.Name;
			} else {
				LocationName = string.Empty;
			}
		}

		protected LocationMessage()
		{
		}


		/// <summary>
		/// Does not call Display. Only on the game screen, and for a hex inside the map, does it
		/// move the camera, keeping the current rotation and using the terrain height at the hex
		/// centre.
		/// </summary>
		public override void OnClick()
		{
			ListDisplay.SelectMessage(this);
			Sound2D.PlayUI("DefaultButton");
			if (UIManager.CurrentScreen == UIManager.Screen.Game) {
				if (SMap.Current.OnMap(Position)) {
					Vector3 worldSq = SMap.SquareCenterToWorld(Position);
					worldSq.y = HeightMapManager.GetHeightAtPoint(worldSq.x, worldSq.z);
					Vector3 rot = CameraController.Instance.gameObject.transform.eulerAngles;
					CameraController.Instance.LookAt(worldSq, rot, 200f, false);
				}
			}
		}
	}


	class SettlementMessage : LocationMessage
	{
		/// <summary>
		/// Uses the settlement's square as Position and replaces the name with the settlement's
		/// own, whatever ControlMap held for that hex.
		/// </summary>
		public SettlementMessage(string name, string iconName, Settlement  st) : base(name, iconName, st.Square)
		{
			LocationName = st.Name;
		}

		protected SettlementMessage()
		{
		}

		public override void OnClick()
		{
			// On the settlement screen the click reopens the city view for the settlement at
			// Position, without selecting the message or playing the sound.
			if (UIManager.CurrentScreen == UIManager.Screen.Settlement) {
				Settlement st = Settlement.GetSettlementAt(Position);
				if (st != null) {
					CityCommon.OpenForSettlement(st);
				}
			} else {
				base.OnClick();
			}
		}
	}

	class ConstructionCompleteMessage : SettlementMessage
	{
		BuildingType building;

		public ConstructionCompleteMessage(Settlement st, BuildingType bt) : base(bt.ScreenName, "G_Icon_List_EventBuilding_01", st)
		{
			building = bt;
			CategoryColor = UISettings.Instance.ListMessageConstruction;
			Priority = 30;
		}

		protected ConstructionCompleteMessage()
		{
		}

		public override void Display()
		{
			EventMessagePanel.Open("OE_Event_BuildingDefault", building.ScreenName, building.Description, LocationName, Position);
			// TriggerHelper is notified after the panel opens.
			TriggerHelper.MessageOpened(this);
		}
	}
}
