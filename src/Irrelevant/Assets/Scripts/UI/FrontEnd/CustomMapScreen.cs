/*
 * Static controller for the custom map setup screen, where the player picks map style, climate,
 * size and random seed before moving on to faction selection. Open builds the screen once: it
 * loads three panels through CreateHUD, binds named child widgets, translates labels, subscribes
 * click handlers and fills the dropdowns, then asks UIManager to switch screens. Showing and
 * hiding are driven by UIManager.ScreenOpening, and the open flag keeps repeated notifications
 * from toggling the panels twice. The selection getters map the current widgets back to
 * MapGenerationData entries by list position, so Init must have run first.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
	internal class CustomMapScreen
	{
		public static void Open()
		{
			// Init runs once; after that, Open only requests the screen change, and the resulting
			// event shows the panels.
			if (initialized == false)
			{
				Init();
			}
			if (open == false)
			{
				UIManager.ChangeScreen(UIManager.Screen.FE_CustomMapSetup);
			}
		}

		public static MapGenerationData.MapSize GetSelectedMapSize()
		{
			// Turns the displayed text back into an index. This relies on FillDropdowns having
			// added one item per StandardMapSizes entry in the same order, and the value must be
			// one of the items, since IndexOf returns -1 otherwise.
			string value = mapSizeDropDown.value;
			int index = mapSizeDropDown.items.IndexOf(value);
			return MapGenerationData.StandardMapSizes[index];
		}

		public static MapGenerationData.ClimateSet GetSelectedClimateSet()
		{
			// Uses the same position mapping as GetSelectedMapSize, against ClimateSets.
			string value = climateDropDown.value;
			int index = climateDropDown.items.IndexOf(value);
			return MapGenerationData.ClimateSets[index];
		}

		public static MapGenerationData.MapType GetSelectedMapStyle()
		{
			return MapGenerationData.MapTypes[selectedMapStyleIndex];
		}

		public static int GetRandomSeedValue()
		{
			int result = 0;
			// TryParse sets result to 0 on failure, so empty or non-numeric text such as "abc"
			// gives seed 0.
			int.TryParse(randomSeedLabel.text, out result);
			return result;
		}

		/// <summary>
		/// Order matters: the panels must exist before their children are looked up, and the
		/// dropdown fields must be bound before FillDropdowns uses them. initialized is set last.
		/// </summary>
		public static void Init()
		{
			LoadPrefabs();
			InitComponents();
			LinkToEvents();
			FillDropdowns();
			initialized = true;
		}

		private static void LinkToEvents()
		{
			// Subscribed once, because Open calls Init only while initialized is false.
			UIManager.ScreenOpening += UIManager_ScreenOpening;
		}

		private static void LoadPrefabs()
		{
			string panelName = "UI/Panels/UI_FrontEndFactionSelect/Panel_CenterMapSelect";
			mapSetupPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_CC);
			string panelName2 = "UI/Panels/UI_FrontEndFactionSelect/Panel_BottomButtons";
			bottomButtonPanel = CreateHUD.LoadAndAttachPanel(panelName2, CreateHUD.anchor_BR);
			string panelName3 = "UI/Panels/UI_FrontEndFactionSelect/Panel_TopFactionSelectTitle";
			topPanel = CreateHUD.LoadAndAttachPanel(panelName3, CreateHUD.anchor_TC);
		}

		private static void InitComponents()
		{
			// Widgets are looked up by object name, so renaming one in the prefab leaves its field
			// unbound here.
			playButton = bottomButtonPanel.GetComponentInChild<UIButton>("Image Button PlayGame", true);
			backButton = bottomButtonPanel.GetComponentInChild<UIButton>("Image Button Back", true);
			loadMapButton = mapSetupPanel.GetComponentInChild<UIButton>("Image Button LoadMap", true);
			mapLeftButton = mapSetupPanel.GetComponentInChild<UIButton>("Image Button MapLeft", true);
			mapRightButton = mapSetupPanel.GetComponentInChild<UIButton>("Image Button MapRight", true);
			increaseSeedButton = mapSetupPanel.GetChildByName("Sprite (Increase)", true);
			decreaseSeedButton = mapSetupPanel.GetChildByName("Sprite (Decrease)", true);
			mapStyleImage = mapSetupPanel.GetComponentInChild<UISprite>("Sprite_MapPosition", true);
			climateDropDown = mapSetupPanel.GetComponentInChild<UIPopupList>("Drop Down Climate", true);
			mapSizeDropDown = mapSetupPanel.GetComponentInChild<UIPopupList>("Drop Down MapSize", true);
			randomSeedLabel = mapSetupPanel.GetComponentInChild<UILabel>("NumberField_Misc", true);
			// Gives the seed label a listener holding its UIInput; when OnInputChanged is called,
			// the listener asks that input to refresh the label.
			ValueChangeListener valueChangeListener = randomSeedLabel.gameObject.AddComponent<ValueChangeListener>();
			valueChangeListener.input = randomSeedLabel.gameObject.GetComponent<UIInput>();
			mapStyleName = mapSetupPanel.GetComponentInChild<UILabel>("Label (Style)", true);
			// This is the same label as mapStyleName, so the heading written here is replaced by
			// the style name whenever the screen opens.
			UILabel componentInChild = mapSetupPanel.GetComponentInChild<UILabel>("Label (Style)", true);
			componentInChild.text = TextManager.Translate("FE Map Style");
			UILabel componentInChild2 = mapSetupPanel.GetComponentInChild<UILabel>("Label (Map Size)", true);
			componentInChild2.text = TextManager.Translate("FE Map Size Label");
			UILabel componentInChild3 = mapSetupPanel.GetComponentInChild<UILabel>("Label (RandomSeed)", true);
			componentInChild3.text = TextManager.Translate("FE Random Seed Label");
			UILabel componentInChild4 = mapSetupPanel.GetComponentInChild<UILabel>("Label (Load Map)", true);
			componentInChild4.text = TextManager.Translate("FE Load Map");
			UILabel componentInChild5 = mapSetupPanel.GetComponentInChild<UILabel>("Label (Climate)", true);
			componentInChild5.text = TextManager.Translate("FE Climate Label");
			// Each button caption is the first UILabel under that button, found without a name.
			UILabel componentInChild6 = playButton.gameObject.GetComponentInChild<UILabel>(false);
			componentInChild6.text = TextManager.Translate("FE Next Button");
			UILabel componentInChild7 = backButton.gameObject.GetComponentInChild<UILabel>(false);
			componentInChild7.text = TextManager.Translate("FE Back");
			UILabel componentInChild8 = topPanel.GetComponentInChild<UILabel>("Label (SelectedFactionName)", true);
			componentInChild8.text = TextManager.Translate("FE Customize Map");
			EventListenerEx.Get(playButton.gameObject).onClick += PlayButtonHandler;
			EventListenerEx.Get(backButton.gameObject).onClick += BackButtonHandler;
			EventListenerEx.Get(mapLeftButton.gameObject).onClick += MapLeftButtonHandler;
			EventListenerEx.Get(mapRightButton.gameObject).onClick += MapRightButtonHandler;
			EventListenerEx.Get(increaseSeedButton.gameObject).onClick += IncreaseSeedButtonHandler;
			EventListenerEx.Get(decreaseSeedButton.gameObject).onClick += DecreaseSeedButtonHandler;
		}

		private static void FillDropdowns()
		{
			climateDropDown.items.Clear();
			foreach (MapGenerationData.ClimateSet climateSet in MapGenerationData.ClimateSets)
			{
				// Adds one entry per climate set in ClimateSets order, which GetSelectedClimateSet
				// depends on.
				climateDropDown.items.Add(TextManager.Translate("FE Map Climate " + climateSet.ID));
			}
			mapSizeDropDown.items.Clear();
			foreach (MapGenerationData.MapSize mapSize in MapGenerationData.StandardMapSizes)
			{
				// Each size caption is formatted with that size's width and height.
				mapSizeDropDown.items.Add(TextManager.TranslateFormatted("FE Map Size " + mapSize.ID, mapSize.Width, mapSize.Height));
			}
			climateDropDown.value = climateDropDown.items[0];
			// Selects the fourth size entry by default, so StandardMapSizes needs at least four
			// items.
			int index = 3;
			mapSizeDropDown.value = mapSizeDropDown.items[index];
		}

		private static void UIManager_ScreenOpening(UIManager.Screen next)
		{
			// Opening this screen shows the panels once, turns off the map display, and refreshes
			// the style caption and picture for the current index.
			if (next == UIManager.Screen.FE_CustomMapSetup)
			{
				if (open == false)
				{
					EnablePanels(true);
					UIManager.MapDisplayEnabled = false;
					SetSelectedMapStyleName();
					open = true;
				}
			}
			else if (open)
			{
				// Any other screen hides these panels, but only if they were showing.
				EnablePanels(false);
				open = false;
			}
		}

		private static void PlayButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			// Turns fog of war on before handing over to faction selection for a custom game.
			PlayerSettings.Instance.fogOfWar = true;
			FactionSelectScreen.OpenForCustom();
		}

		private static void BackButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("Cancel");
			UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
		}

		private static void MapLeftButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			// Wraps around: with three map types, left from 0 goes to 2, and right from 2 goes
			// back to 0.
			if (selectedMapStyleIndex == 0)
			{
				selectedMapStyleIndex = MapGenerationData.MapTypes.Count - 1;
			}
			else
			{
				selectedMapStyleIndex--;
			}
			SetSelectedMapStyleName();
		}

		private static void MapRightButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			selectedMapStyleIndex++;
			if (selectedMapStyleIndex >= MapGenerationData.MapTypes.Count)
			{
				selectedMapStyleIndex = 0;
			}
			SetSelectedMapStyleName();
		}

		private static void IncreaseSeedButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			int num = 0;
			int.TryParse(randomSeedLabel.text, out num);
			// Capped at 999999999, so at the cap the value stays the same. Unparsable text is
			// treated as 0 and becomes 1.
			if (num < 999999999)
			{
				num++;
			}
			UIInput component = randomSeedLabel.GetComponent<UIInput>();
			// Written through the UIInput rather than directly to the label text.
			component.value = num.ToString();
		}

		private static void DecreaseSeedButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			int num = 0;
			int.TryParse(randomSeedLabel.text, out num);
			// Floors at 0; a negative parsed value such as -5 is left unchanged.
			if (num > 0)
			{
				num--;
			}
			UIInput component = randomSeedLabel.GetComponent<UIInput>();
			component.value = num.ToString();
		}

		private static void EnablePanels(bool toggle)
		{
			if (toggle)
			{
				// The shared front-end panels are only switched on here; hiding this screen leaves
				// them as they are.
				FECommon.EnablePanels(toggle);
			}
			NGUITools.SetActive(bottomButtonPanel, toggle);
			NGUITools.SetActive(topPanel, toggle);
			NGUITools.SetActive(mapSetupPanel, toggle);
		}

		private static void SetSelectedMapStyleName()
		{
			// Indexes MapTypes with selectedMapStyleIndex, which starts at 0 and is kept in range
			// by the arrow handlers.
			MapGenerationData.MapType mapType = MapGenerationData.MapTypes[selectedMapStyleIndex];
			mapStyleName.text = TextManager.Translate("FE Map Style " + mapType.ID);
			mapStyleImage.spriteName = mapType.PictureName;
		}

		private static bool open;

		private static GameObject bottomButtonPanel;

		private static GameObject mapSetupPanel;

		private static GameObject topPanel;

		private static UIButton playButton;

		private static UIButton backButton;

		private static UIButton loadMapButton;

		private static UIButton mapLeftButton;

		private static UIButton mapRightButton;

		private static GameObject increaseSeedButton;

		private static GameObject decreaseSeedButton;

		private static UIPopupList climateDropDown;

		private static UIPopupList mapSizeDropDown;

		private static UILabel randomSeedLabel;

		private static UILabel mapStyleName;

		private static UISprite mapStyleImage;

		/// <summary>
		/// Persists between visits, so the screen reopens on the last chosen style.
		/// </summary>
		private static int selectedMapStyleIndex;

		private static bool initialized = false;

		private class ValueChangeListener : MonoBehaviour
		{
			public void OnInputChanged()
			{
				input.UpdateLabel();
			}

			[SerializeField]
			public UIInput input;
		}
	}
}
