/*
 * Checks that NGUI click notifications reach a listener's handler, that colour markup is built
 * from a Color, and that the camera's settlement view lands at the configured distance and returns
 * to the earlier pose.
 */
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	[Collection("Game")]
	public class UiTests
	{
		[Fact]
		public void ClickReachesTheEventListenerHandler()
		{
			var button = new GameObject("Button");
			GameObject clicked = null;
			button.Get().onClick += go => clicked = go;

			UICamera.Notify(button, "OnClick", null);

			Assert.Same(button, clicked);
		}

		[Fact]
		public void TextWrappedInAColourCarriesNguiColourMarkup()
		{
			// Each channel is scaled to 0–255 and written as two hex digits: blue 0.2 gives 51,
			// which is 33.
			Assert.Equal("[FF0033]Spear[-]", "Spear".WrapTextInColor(new Color(1f, 0f, 0.2f)));
		}
	}

	[Collection("Game")]
	public class CameraTests : IClassFixture<GameWorldFixture>
	{
		[Fact]
		public void TheCameraLooksAtASettlementAndGoesBackToWhereItWas()
		{
			GameWorldFixture.NewGame();
			CameraController camera = CameraController.Instance;
			Transform t = camera.transform;
			// Sets a known starting pose, so the return to normal mode can be compared with it.
			camera.MoveInstant(new Vector3(300f, 200f, 100f), new Vector3(45f, 30f, 0f));
			Vector3 startPos = t.position;
			Quaternion startRot = t.rotation;

			var square = new SPos(10, 10);
			camera.SetSettlementMode(square, true, false);
			for (int i = 0; i < 300; i++)
				UnityHost.RunFrame();
			Assert.Equal(CameraController.Mode.Settlement, camera.CurrentMode);
			Vector3 settlement = SMap.SquareCenterToWorld(square);
			// The expected target is the square's centre lifted to the terrain height there.
			settlement.y = HeightMapManager.GetLimitedHeightAtPoint(settlement.x, settlement.z);
			Assert.Equal(camera.settlementDistance, (t.position - settlement).magnitude, 1);

			camera.SetNormalMode();
			for (int i = 0; i < 300; i++)
				UnityHost.RunFrame();
			Assert.Equal(CameraController.Mode.Normal, camera.CurrentMode);
			Assert.True((startPos - t.position).magnitude < 0.01f);
			// Compares forward directions within a tolerance instead of comparing the two
			// quaternions exactly.
			Assert.True((startRot * Vector3.forward - t.rotation * Vector3.forward).magnitude < 0.001f);
		}
	}
}
