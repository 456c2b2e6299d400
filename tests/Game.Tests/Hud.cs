using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Game.Tests
{
	/// <summary>The player's hand on the game's screens: NGUI clicks, keys, frames.</summary>
	static class Hud
	{
		public static void Frames(int n)
		{
			for (int i = 0; i < n; i++)
				UnityHost.RunFrame();
		}

		/// <summary>
		/// The game started as the example starts it: the scene, two seconds of game time at a fixed
		/// frame rate (however fast the frames run here), then frames until the player's turn has come.
		/// </summary>
		public static void StartGame()
		{
			Example.Scene.Load(new Dictionary<string, string>());
			Time.captureFramerate = 30;
			Frames(60);
			UntilPlayerTurn();
		}

		/// <summary>
		/// Frames until the player's turn has come on the map screen. The round's AI turns run on a
		/// thread of their own (AIManager), which a busy machine may hold back for many frames.
		/// </summary>
		public static void UntilPlayerTurn()
		{
			for (int i = 0; i < 600 && !(GameController.CurrentPhase == GameController.GamePhase.PlayerTurn && UIManager.CurrentScreen == UIManager.Screen.Game); i++)
				UnityHost.RunFrame();
		}

		/// <summary>A click on the object, then a second of frames for the screen change it may start.</summary>
		public static void Click(GameObject go)
		{
			UICamera.Notify(go, "OnClick", null);
			Frames(30);
		}

		public static void Click(string name)
		{
			Click(GameObject.Find(name));
		}

		/// <summary>A click on the named child of a panel found by name.</summary>
		public static void Click(string panel, string child)
		{
			Click(GameObject.Find(panel).GetChildByName(child, true));
		}

		/// <summary>The message's row in the HUD's Events list double-clicked, then frames for its panel to open.</summary>
		public static void OpenMessage(EventMessage message)
		{
			GameObject row = GameObject.Find("Panel_LeftList(Clone)").GetComponentsInChildren<UILabel>()
				.Single(l => l.name == "Label (Event Type)" && l.text == message.Name).transform.parent.gameObject;
			UICamera.Notify(row.GetChildByName("ButtonBG"), "OnDoubleClick", null);
			Frames(5);
		}

		public static string Label(string panel, string child)
		{
			return GameObject.Find(panel).GetComponentInChild<UILabel>(child, true).text;
		}

		/// <summary>A key pressed and released, with a modifier key held around it if one is given.</summary>
		public static void Key(KeyCode key, KeyCode modifier = KeyCode.None)
		{
			if (modifier != KeyCode.None)
			{
				Input.SetKey(modifier, true);
				UnityHost.RunFrame();
			}
			Input.SetKey(key, true);
			UnityHost.RunFrame();
			Input.SetKey(key, false);
			UnityHost.RunFrame();
			if (modifier != KeyCode.None)
			{
				Input.SetKey(modifier, false);
				UnityHost.RunFrame();
			}
		}
	}
}
