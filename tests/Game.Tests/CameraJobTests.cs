/*
 * Drives the started game through simulated input and checks the camera: held keys pan and zoom
 * it, a mouse-up over the first bookmark button moves it to that mark, and an army opened from the
 * Units list, then scrolled in on, shows soldier models and banners. Each test runs inside the
 * shared game's Run. Hold keeps a key down for 30 frames and then up for 30 more, and each check
 * compares the position against one read just before that key.
 */
using System.Linq;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The camera keys and the camera bookmarks, in the started game.</summary>
	[Collection("Game")]
	public class CameraJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public CameraJobTests(StartedGame game)
		{
			this.game = game;
		}

		static void Hold(KeyCode key)
		{
			Input.SetKey(key, true);
			Hud.Frames(30);
			Input.SetKey(key, false);
			Hud.Frames(30);
		}

		[Fact]
		public void HeldCameraKeysPanAndZoomTheView() => game.Run(() =>
		{
			Transform camera = Camera.main.transform;
			Vector3 start = camera.position;
			Hold(KeyCode.RightArrow);
			Assert.True(camera.position.x > start.x + 10f);

			start = camera.position;
			Hold(KeyCode.W);
			Assert.True(camera.position.z > start.z + 10f);

			start = camera.position;
			Hold(KeyCode.PageUp);
			// PageUp must lower the camera and X raise it, each by more than 10 units over the
			// held frames.
			Assert.True(camera.position.y < start.y - 10f);
			start = camera.position;
			Hold(KeyCode.X);
			Assert.True(camera.position.y > start.y + 10f);
		});

		/// <summary>CameraBookmarks is on the main camera, as its own comment says, and its first mark is clicked.</summary>
		[Fact]
		public void ABookmarkButtonPutsTheCameraAtTheMark() => game.Run(() =>
		{
			CameraBookmarks bookmarks = Camera.main.GetComponent<CameraBookmarks>();
			// Input.mousePosition counts y up from the bottom of the screen while
			// Event.mousePosition counts it down from the top, so Screen.height - 340 and 340 are
			// the same screen point.
			Input.mousePosition = new Vector3(60f, Screen.height - 340f, 0f);
			Event.current = new Event { type = EventType.MouseUp, mousePosition = new Vector2(60f, 340f) };
			UnityHost.RunFrame();
			// A fresh Event replaces the mouse-up so later frames do not handle the same click
			// again.
			Event.current = new Event();

			Assert.Equal(bookmarks.bookmark1Position, Camera.main.transform.position);
			Assert.Equal(Quaternion.Euler(bookmarks.bookmark1Rotation), Camera.main.transform.rotation);
		});

		/// <summary>An army found from the Units list, then zoomed in on with the wheel, shows its soldiers as models under their unit banners.</summary>
		[Fact]
		public void AnArmyFoundFromTheUnitsListShowsItsSoldiersAndBannersCloseUp() => game.Run(() =>
		{
			UICamera.Notify(GameObject.Find("Tab_Units"), "OnClick", null);
			UnityHost.RunFrame();
			UILabel row = Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().First(l => l.name == "Label (Stack Type)");
			UICamera.Notify(row.transform.parent.gameObject.GetChildByName("ButtonBG"), "OnClick", null);
			Hud.Frames(60);
			// The wheel axis stays at 1 for 30 frames to zoom in, then goes back to 0 so the zoom
			// stops before the meshes are read.
			Input.SetAxis("Mouse ScrollWheel", 1f);
			Hud.Frames(30);
			Input.SetAxis("Mouse ScrollWheel", 0f);
			Hud.Frames(30);

			MeshFilter[] shown = Object.FindObjectsOfType(typeof(MeshFilter)).Cast<MeshFilter>().Where(m => m.gameObject.activeInHierarchy).ToArray();
			Assert.Contains(shown, m => m.name.StartsWith("Avatar Model") && m.sharedMesh.vertexCount > 0);
			Assert.Contains(shown, m => m.name == "Banners/Prefabs/OE_Banner_Infantry" && m.sharedMesh.subMeshCount == 3);
			Assert.Empty(StartedGame.Errors);
		});
	}
}
