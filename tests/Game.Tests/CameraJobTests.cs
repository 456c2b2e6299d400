using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>J34: the camera keys and the camera bookmarks, in the started game.</summary>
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
			Input.mousePosition = new Vector3(60f, Screen.height - 340f, 0f);
			Event.current = new Event { type = EventType.MouseUp, mousePosition = new Vector2(60f, 340f) };
			UnityHost.RunFrame();
			Event.current = new Event();

			Assert.Equal(bookmarks.bookmark1Position, Camera.main.transform.position);
			Assert.Equal(Quaternion.Euler(bookmarks.bookmark1Rotation), Camera.main.transform.rotation);
		});
	}
}
