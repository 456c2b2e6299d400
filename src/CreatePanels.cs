/*
 * Builds a front-end menu UI when the scene starts. It finds the 2D UI root and its camera, adds
 * six named screen-edge anchors under the camera, and instantiates four panel prefabs under the
 * center anchor. Each created panel is renamed, moved to the UI root's layer and recorded in a
 * static list, and the link step hands that list to every panel that carries a MakePanelPrefab
 * component. All state is static, so it is shared by every instance of this component and each
 * Start call replaces it.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

internal class CreatePanels : MonoBehaviour
{
	public void Start()
	{
		// GameObject.Find matches by name and returns only active objects, so the root must exist
		// and be active when Start runs.
		uiRoot = GameObject.Find("UI Root (2D)");
		MyDebug.Assert(uiRoot != null, "UI", "Unable to find UIRoot");
		UICamera uiCamera = uiRoot.GetComponentInChildren<UICamera>();
		// If no UICamera is found, cameraObject keeps whatever value the static field already
		// held.
		if (uiCamera != null)
		{
			cameraObject = uiCamera.gameObject;
		}
		MyDebug.Assert(cameraObject != null, "UI", "Unable to find UICamera");
		// Captured once so that CreatePanel can put every panel on the same layer as the root.
		layer2D_UI = uiRoot.layer;
		UIAnchor bottomRightAnchor = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_BR = bottomRightAnchor.gameObject;
		anchor_BR.name = "Anchor BR";
		bottomRightAnchor.side = UIAnchor.Side.BottomRight;
		UIAnchor topCenterAnchor = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TC = topCenterAnchor.gameObject;
		anchor_TC.name = "Anchor TC";
		topCenterAnchor.side = UIAnchor.Side.Top;
		UIAnchor topLeftAnchor = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TL = topLeftAnchor.gameObject;
		anchor_TL.name = "Anchor TL";
		topLeftAnchor.side = UIAnchor.Side.TopLeft;
		UIAnchor topRightAnchor = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TR = topRightAnchor.gameObject;
		anchor_TR.name = "Anchor TR";
		topRightAnchor.side = UIAnchor.Side.TopRight;
		UIAnchor middleRightAnchor = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_MR = middleRightAnchor.gameObject;
		anchor_MR.name = "Anchor MR";
		middleRightAnchor.side = UIAnchor.Side.Right;
		UIAnchor centerAnchor = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_CC = centerAnchor.gameObject;
		anchor_CC.name = "Anchor CC";
		centerAnchor.side = UIAnchor.Side.Center;
		// A fresh list per Start, so panels from an earlier run are not linked again.
		panelList = new List<GameObject>();
		// Only the main menu and the background start visible; the new-game and options panels are
		// created inactive.
		mainMenuPanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndMain", anchor_CC, true);
		newGamePanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndNewGame", anchor_CC, false);
		optionsPanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndGameOptions", anchor_CC, false);
		backgroundPanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndBG", anchor_CC, true);
		// Offsets the background 5 units along local z from the other panels, which share the
		// center anchor.
		backgroundPanel.transform.localPosition += new Vector3(0f, 0f, 5f);
		// Linking runs only after all four panels are in panelList, so each link maker sees the
		// whole set.
		ConnectStoredLinks();
		// Runs after the panels exist because GameObject.Find can only find the button once it
		// sits in an active hierarchy.
		ConnectMainPanelControls();
	}

	/// <summary>
	/// Instantiates the prefab at Resources path panelName as a child of anchor and returns it. A
	/// failed load is logged and reported through MyDebug.Assert before instantiation.
	/// </summary>
	private GameObject CreatePanel(string panelName, GameObject anchor, bool enabled)
	{
		GameObject prefab = (Resources.Load(panelName) as GameObject);
		if (prefab == null)
		{
			Debug.Log("Unable to load prefab " + panelName);
		}
		MyDebug.Assert(prefab != null, "UI", "Unable to load " + panelName);
		GameObject panel = NGUITools.AddChild(anchor, prefab);
		NGUITools.SetLayer(panel, layer2D_UI);
		if (!enabled)
		{
			NGUITools.SetActive(panel, false);
		}
		string instanceName = panel.name;
		if (instanceName.EndsWith("(Clone)"))
		{
			// Strips the 7-character suffix that instantiation appends. For example, a clone of a
			// prefab named Panel_FrontEndBG is cut from 23 characters to 16, giving
			// "Panel_FrontEndBG".
			instanceName = instanceName.Substring(0, instanceName.Length - 7);
			panel.name = instanceName;
		}
		panelList.Add(panel);
		return panel;
	}

	/// <summary>
	/// Static because it reads only the static panel list. Panels without a MakePanelPrefab are
	/// skipped, and each link maker receives the full list, including its own panel.
	/// </summary>
	private static void ConnectStoredLinks()
	{
		using (List<GameObject>.Enumerator enumerator = panelList.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				GameObject panel = enumerator.Current;
				MakePanelPrefab linkMaker = panel.GetComponent<MakePanelPrefab>();
				if (!(linkMaker == null))
				{
					linkMaker.ConnectLinks(panelList);
				}
			}
		}
	}

	private void ConnectMainPanelControls()
	{
		string buttonName = "Image Button NewGame";
		GameObject newGameButton = GameObject.Find(buttonName);
		if (newGameButton != null)
		{
			// NewGameButtonHandler only logs the press.
			EventListenerEx.Get(newGameButton).onClick += NewGameButtonHandler;
		}
		else
		{
			MyDebug.Error("UI", "Not found " + buttonName);
		}
	}

	private void NewGameButtonHandler(GameObject go)
	{
		Debug.Log("New Game Button Pressed");
	}

	/// <summary>
	/// Plays the new-game panel's Animation forward, activating the panel first and leaving it
	/// active when the clip ends.
	/// </summary>
	private void DropNewGamePanel(ActiveAnimation caller)
	{
		Debug.Log("DropNewGamePanel Called");
		Animation panelAnimation = newGamePanel.GetComponent<Animation>();
		ActiveAnimation.Play(panelAnimation, string.Empty, AnimationOrTween.Direction.Forward, AnimationOrTween.EnableCondition.EnableThenPlay, AnimationOrTween.DisableCondition.DoNotDisable);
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
