/*
 * Switches between a group of tabs, keeping one active tab that may be none; each tab is paired
 * with an optional panel that is shown while that tab is active and hidden otherwise. Registered
 * tabs report clicks to TabPressedHandler, which plays a sound and calls SetActiveTab;
 * ActiveChanged fires after each switch.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI {
	class TabSet {

		/// <summary>
		/// Parallel lists: the panel for tabs[i] is tabPanels[i], and it may be null.
		/// </summary>
		List<UITabBase> tabs = new List<UITabBase>();
		List<GameObject> tabPanels = new List<GameObject>();

		public UITabBase ActiveTab { get; private set; }

		public void AddTab(UITabBase tabController, GameObject panel = null) {
			tabs.Add(tabController);
			tabPanels.Add(panel);

			EventListenerEx.Get(tabController.gameObject).onClick += TabPressedHandler;
		}

		public event Action ActiveChanged;

		public void SetActiveTab(UITabBase newTab) {
			if (newTab == ActiveTab) {
				return;
			}

			int newIndex = tabs.IndexOf(newTab);
			// A null newTab is accepted and only deactivates the current tab.
			if (newIndex == -1 && newTab != null) {
				MyDebug.Error("UI", "Attempt to activate tab that isn't in panel");
				return;
			}

			if (ActiveTab != null) {
				int i = tabs.IndexOf(ActiveTab);
				if (tabPanels[i] != null) {
					NGUITools.SetActive(tabPanels[i], false);
				}
				ActiveTab.Active = false;
			}

			if (newTab != null) {
				if (tabPanels[newIndex] != null) {
					NGUITools.SetActive(tabPanels[newIndex], true);
				}
				newTab.Active = true;
			}

			ActiveTab = newTab;
			if (ActiveChanged != null) {
				ActiveChanged();
			}
		}

		public void TabPressedHandler(GameObject go) {
			var tab = go.GetComponent<UITabBase>();
			if (tab == null) {
				tab = go.GetComponent<UIColorTab>();
			}

			if (tab == ActiveTab) {
				return;
			}

			if (!tab.isEnabled) {
				return;
			}

			Sound2D.PlayUI("DefaultTab");
			SetActiveTab(tab);
		}
	} // TabSet

}
