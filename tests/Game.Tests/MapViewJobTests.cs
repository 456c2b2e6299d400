/*
 * Checks the map view's hotkeys, the minimap checkbox and an army's tooltip in a game shared
 * across the class through IClassFixture. Most toggles are flipped twice, so the shared game is
 * left as it was found.
 */
using System.Linq;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The map view's toggles and tooltips, in the started game.</summary>
	[Collection("Game")]
	public class MapViewJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public MapViewJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void TheViewHotkeysAndTheMinimapCheckboxToggleWhatTheyName() => game.Run(() =>
		{
			// The grid is compared with its value before the key, since an earlier test in the
			// shared game may have changed it.
			bool grid = MapPatch.GridEnabled;
			Hud.Key(KeyCode.G, KeyCode.LeftAlt);
			Assert.Equal(!grid, MapPatch.GridEnabled);

			Hud.Key(KeyCode.B, KeyCode.LeftAlt);
			Assert.True(UIManager.BannersHidden);
			Hud.Key(KeyCode.B, KeyCode.LeftAlt);
			Assert.False(UIManager.BannersHidden);

			// Alt+U hides the HUD, so its End Turn button is no longer found.
			Hud.Key(KeyCode.U, KeyCode.LeftAlt);
			Assert.Null(GameObject.Find("Image Button EndTurn"));
			Hud.Key(KeyCode.U, KeyCode.LeftAlt);
			Assert.NotNull(GameObject.Find("Image Button EndTurn"));

			Hud.Key(KeyCode.F11);
			Assert.True(SoundManager.Muted);
			Assert.Equal(0f, AudioListener.volume);
			Hud.Key(KeyCode.F11);
			Assert.False(SoundManager.Muted);

			Hud.Click("Panel_HudRightCorner(Clone)", "Checkbox Button Map");
			Assert.Null(GameObject.Find("Panel_HudCompass(Clone)"));
			Hud.Click("Panel_HudRightCorner(Clone)", "Checkbox Button Map");
			Assert.NotNull(GameObject.Find("Panel_HudCompass(Clone)"));
		});

		[Fact]
		public void TheOpenMinimapKeepsTheCompassHiddenAndTheScreenButtonsShownBackOnTheMapScreen() => game.Run(() =>
		{
			// The minimap is opened, then the Tech screen is opened and left with Esc. The compass
			// and the Tech button are read before the minimap closes, to check the state the
			// return to the map left.
			Hud.Click("Panel_HudRightCorner(Clone)", "Checkbox Button Map");
			Hud.Click("Image Button Tech");
			Hud.Key(KeyCode.Escape);
			Hud.Frames(30);
			GameObject compass = GameObject.Find("Panel_HudCompass(Clone)");
			GameObject techButton = GameObject.Find("Image Button Tech");
			Hud.Click("Panel_HudRightCorner(Clone)", "Checkbox Button Map");

			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
			Assert.Null(compass);
			Assert.NotNull(techButton);
			Assert.NotNull(GameObject.Find("Panel_HudCompass(Clone)"));
		});

		[Fact]
		public void AMouseRestingOnAnArmyShowsItsTooltipAndMovingOffHidesIt() => game.Run(() =>
		{
			UnitStack stack = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
			// The camera looks at the army so that its banner is on screen.
			CameraController.Instance.LookAt(stack.WorldPos, Vector3.zero, 1500f, true);
			Hud.Frames(1);
			Input.mousePosition = Camera.main.WorldToScreenPoint(stack.Avatar.GetBannerWorldPos());
			// Forty frames with the mouse at rest give the tooltip time to appear.
			Hud.Frames(40);
			Assert.True(OETooltip.isVisible);
			Assert.Contains("TT Your Army", Hud.Label("Panel_ToolTipDefault(Clone)", "Header"));

			// Three hundred pixels to the right is off the banner, so a single frame must hide the
			// tooltip.
			Input.mousePosition += new Vector3(300f, 0f, 0f);
			Hud.Frames(1);
			Assert.False(OETooltip.isVisible);
		});
	}
}
