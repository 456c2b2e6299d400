using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The armies on the map (jobs J14 to J19), played from the start as the player does.</summary>
	[Collection("Game")]
	public class ArmyJobTests
	{
		/// <summary>The game as the start makes it: turn 1, the human's test stacks from ScenarioTest.</summary>
		static Player StartGame()
		{
			Player.ClearForNewGame();
			UnityHost.Reset();
			Example.Scene.Load(new Dictionary<string, string>());
			Time.captureFramerate = 30;
			for (int i = 0; i < 60; i++)
				UnityHost.RunFrame();
			return Player.Players.Single(p => p.IsHuman);
		}

		/// <summary>
		/// The player brings the view over a point, high enough that soldiers show as banners (the soldier
		/// models are not among the views).
		/// </summary>
		static void LookAt(Vector3 world)
		{
			CameraController.Instance.LookAt(world, Vector3.zero, 1500f, true);
			UnityHost.RunFrame();
		}

		/// <summary>A mouse click (button 0 left, 1 right) on the screen point over a world point.</summary>
		static void Click(Vector3 world, int button)
		{
			Input.mousePosition = Camera.main.WorldToScreenPoint(world);
			UnityHost.RunFrame();
			Input.SetMouseButton(button, true);
			UnityHost.RunFrame();
			Input.SetMouseButton(button, false);
			UnityHost.RunFrame();
		}

		static Vector3 Ground(SPos square)
		{
			Vector3 w = SMap.SquareCenterToWorld(square);
			w.y = HeightMapManager.GetHeightAtPoint(w.x, w.z);
			return w;
		}

		/// <summary>End Turn, yes to each warning, then frames until the player's next turn.</summary>
		static void EndTurn()
		{
			int turn = GameController.CurrentTurn;
			UICamera.Notify(GameObject.Find("Image Button EndTurn"), "OnClick", null);
			for (GameObject yes; (yes = GameObject.Find("Image Button PaperTick")) != null; )
				UICamera.Notify(yes, "OnClick", null);
			for (int i = 0; i < 5000 && !(GameController.CurrentTurn > turn && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn); i++)
				UnityHost.RunFrame();
		}

		[Fact]
		public void AStackTappedAndRightClickedToAHexMovesThereWhenTheTurnEnds()
		{
			Player human = StartGame();
			UnitStack stack = UnitStack.OfPlayer(human).First(s => s.LastMapPos == new SPos(80, 100));
			LookAt(stack.WorldPos);

			Click(stack.Avatar.GetBannerWorldPos(), 0);
			Assert.Same(stack, StackUIManager.SelectedStack);
			var target = new SPos(83, 100);
			Click(Ground(target), 1);
			Assert.Equal(target, stack.DestinationSquare);

			EndTurn();
			Assert.Equal(2, GameController.CurrentTurn);
			Assert.Equal(target, stack.LastMapPos);
		}
	}
}
