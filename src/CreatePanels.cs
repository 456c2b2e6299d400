using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

/// <summary>
/// Builds the front-end anchors and panels under the NGUI root and wires the main menu. Its state
/// is static, so a second instance replaces the panels the first one made.
/// </summary>
internal class CreatePanels : MonoBehaviour
{
	public void Start()
	{
		// The UI root must already exist in the scene when this runs; the assert reports a missing
		// root, but the calls after it still use the value.
		uiRoot = GameObject.Find("UI Root (2D)");
		MyDebug.Assert(uiRoot != null, "UI", "Unable to find UIRoot");
		UICamera componentInChildren = uiRoot.GetComponentInChildren<UICamera>();
		if (componentInChildren != null)
		{
			cameraObject = componentInChildren.gameObject;
		}
		MyDebug.Assert(cameraObject != null, "UI", "Unable to find UICamera");
		// New panels take the root's layer so the UI camera renders them.
		layer2D_UI = uiRoot.layer;
		UIAnchor uianchor = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_BR = uianchor.gameObject;
		anchor_BR.name = "Anchor BR";
		uianchor.side = UIAnchor.Side.BottomRight;
		UIAnchor uianchor2 = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TC = uianchor2.gameObject;
		anchor_TC.name = "Anchor TC";
		uianchor2.side = UIAnchor.Side.Top;
		UIAnchor uianchor3 = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TL = uianchor3.gameObject;
		anchor_TL.name = "Anchor TL";
		uianchor3.side = UIAnchor.Side.TopLeft;
		UIAnchor uianchor4 = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TR = uianchor4.gameObject;
		anchor_TR.name = "Anchor TR";
		uianchor4.side = UIAnchor.Side.TopRight;
		UIAnchor uianchor5 = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_MR = uianchor5.gameObject;
		anchor_MR.name = "Anchor MR";
		uianchor5.side = UIAnchor.Side.Right;
		UIAnchor uianchor6 = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_CC = uianchor6.gameObject;
		anchor_CC.name = "Anchor CC";
		uianchor6.side = UIAnchor.Side.Center;
		// Panels join panelList as they are created, and ConnectStoredLinks needs all of them, so
		// every CreatePanel call must come before it.
		panelList = new List<GameObject>();
		mainMenuPanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndMain", anchor_CC, true);
		newGamePanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndNewGame", anchor_CC, false);
		optionsPanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndGameOptions", anchor_CC, false);
		backgroundPanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndBG", anchor_CC, true);
		// Pushes the background 5 units further along z than the other center panels, keeping them
		// drawn in front of it.
		backgroundPanel.transform.localPosition += new Vector3(0f, 0f, 5f);
		ConnectStoredLinks();
		ConnectMainPanelControls();
	}

	private GameObject CreatePanel(string panelName, GameObject anchor, bool enabled)
	{
		// A prefab missing from Resources gives null; this is logged and asserted but still passed
		// to AddChild.
		GameObject gameObject = (Resources.Load(panelName) as GameObject);
		if (gameObject == null)
		{
			Debug.Log("Unable to load prefab " + panelName);
		}
		MyDebug.Assert(gameObject != null, "UI", "Unable to load " + panelName);
		GameObject gameObject2 = NGUITools.AddChild(anchor, gameObject);
		NGUITools.SetLayer(gameObject2, layer2D_UI);
		// Hidden panels are instantiated now and deactivated, so links can still find them.
		if (!enabled)
		{
			NGUITools.SetActive(gameObject2, false);
		}
		string text = gameObject2.name;
		// Strips Unity's "(Clone)" suffix, 7 characters, so panels keep the prefab's name for
		// lookup by name.
		if (text.EndsWith("(Clone)"))
		{
			text = text.Substring(0, text.Length - 7);
			gameObject2.name = text;
		}
		panelList.Add(gameObject2);
		return gameObject2;
	}

	private static void ConnectStoredLinks()
	{
		using (List<GameObject>.Enumerator enumerator = panelList.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				GameObject gameObject = enumerator.Current;
				// Only panels with a MakePanelPrefab component take part; the others are skipped.
				MakePanelPrefab component = gameObject.GetComponent<MakePanelPrefab>();
				if (!(component == null))
				{
					component.ConnectLinks(panelList);
				}
			}
		}
	}

	private void ConnectMainPanelControls()
	{
		string text = "Image Button NewGame";
		// GameObject.Find only sees active objects, so the button must be on an enabled panel such
		// as the main menu panel.
		GameObject gameObject = GameObject.Find(text);
		if (gameObject != null)
		{
			EventListenerEx.Get(gameObject).onClick += NewGameButtonHandler;
		}
		else
		{
			MyDebug.Error("UI", "Not found " + text);
		}
	}

	private void NewGameButtonHandler(GameObject go)
	{
		Debug.Log("New Game Button Pressed");
	}

	private void DropNewGamePanel(ActiveAnimation caller)
	{
		Debug.Log("DropNewGamePanel Called");
		Animation component = newGamePanel.GetComponent<Animation>();
		ActiveAnimation.Play(component, string.Empty, AnimationOrTween.Direction.Forward, AnimationOrTween.EnableCondition.EnableThenPlay, AnimationOrTween.DisableCondition.DoNotDisable);
	}

	public CreatePanels()
	{
	}

	private static GameObject uiRoot;

	private static GameObject cameraObject;

	private static int layer2D_UI;

	private static GameObject anchor_BR;

	private static GameObject anchor_TC;

	private static GameObject anchor_TL;

	private static GameObject anchor_TR;

	private static GameObject anchor_MR;

	private static GameObject anchor_CC;

	private static List<GameObject> panelList;

	private static GameObject mainMenuPanel;

	private static GameObject newGamePanel;

	private static GameObject optionsPanel;

	private static GameObject backgroundPanel;
}
