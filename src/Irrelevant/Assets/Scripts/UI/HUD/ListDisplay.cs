/*
 * Drives the left HUD list, whose three tabs (settlements, unit stacks, messages) share one scroll
 * panel. Each tab's items are built on demand by the item type's CreateList and cached until an
 * Update* call releases them and nulls the list. A tab switch clears the scroll panel, re-parents
 * the cached items and lays them out at fixed vertical steps from the first marker box. The
 * per-item Update* and Select* calls patch the cached lists in place, and the message list also
 * drives the unread glow and the wrap-around next/previous navigation that LeaderMessagePanel
 * uses.
 */
using System;
using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    static class ListDisplay
    {
        static GameObject listPanel, scrollPanel;
        static GameObject messageGlowSprite;
        static TweenPosition panelAnimator;
        /// <summary>
        /// Flipped on each slider click and set false when ShowMessagesIfAny slides the panel in.
        /// </summary>
        static bool hiddenByUser = true;

        static TabSet tabs;
        /// <summary>
        /// Mirrors tabs.ActiveTab, updated in tabs_ActiveChanged; null until the first tab change.
        /// </summary>
        static UITabBase activeTab = null;

        static UITabBase settlementTab, stackTab, messageTab;

        /// <summary>
        /// Null means not built; the matching Refresh* builds it. Each item's gameObject is
        /// parented to scrollPanel only while its tab is showing.
        /// </summary>
        static List<ListItem> settlementList = null;
        static List<ListItem> stackList = null;
        static List<ListItem> messageList = null;
        /// <summary>
        /// Layout read from two marker sprites: item i sits at firstBoxPos with i * boxYOffset
        /// added to y.
        /// </summary>
        static Vector3 firstBoxPos;
        static float boxYOffset;

        public static void Start()
        {
            Init();
        }

        /// <summary>
        /// The game screen shows the list on whatever tab was active, the settlement screen forces
        /// the settlements tab, and every other screen hides the list.
        /// </summary>
        public static void EnableForScreen(UIManager.Screen sc)
        {
            if (sc == UIManager.Screen.Game)
            {
                SetActive(true);
            }
            else if (sc == UIManager.Screen.Settlement)
            {
                if (activeTab != settlementTab)
                {
                    tabs.SetActiveTab(settlementTab);
                }
                SetActive(true);
            }
            else
            {
                SetActive(false);
            }
        }

        public static void SetActive(bool state)
        {
            NGUITools.SetActive(listPanel, state);

            if (state)
            {
                // The first time the list is shown with no tab chosen, the settlements tab is
                // selected.
                if (activeTab == null)
                {
                    tabs.SetActiveTab(settlementTab);
                }
                // hack fix
                tabs.SetActiveTab(activeTab);
            }
        }
        
        /// <summary>
        /// Releases every cached settlement item and nulls the list so the next refresh rebuilds
        /// it; the rebuild happens now only if the settlements tab is showing.
        /// </summary>
        public static void UpdateSettlements()
        {
            if (settlementList != null)
            {
                foreach (ListItem r in settlementList)
                {
                    r.Release();
                }
                settlementList = null;
            }
            if (activeTab == settlementTab)
            {
                RefreshSettlements();
            }
        }

        /// <summary>
        /// Patches items whose Settlement is st, re-sorts the cached list in place, and re-lays it
        /// out only if visible. Each entry is cast to SettlementItem, so the list must hold only
        /// those. Does nothing before the list is built.
        /// </summary>
        public static void UpdateSettlement(Settlement st)
        {
            if (settlementList != null)
            {
                foreach (ListItem r in settlementList)
                {
                    SettlementItem settle = r as SettlementItem;
                    if (settle.Settlement == st)
                    {
                        settle.Update(st);
                    }
                }
                SettlementItem.SortList(settlementList);
                if (activeTab == settlementTab)
                {
                    PositionItems(settlementList);
                }
            }
        }

		/// <summary>
		/// Selection is exclusive: the matching item is selected and any other selected item is
		/// cleared; an st that matches nothing clears every selection.
		/// </summary>
		public static void SelectSettlement(Settlement st)
		{
			if (settlementList != null)
			{
				foreach (ListItem i in settlementList)
				{
					SettlementItem settleItem = i as SettlementItem;
					if (settleItem.Settlement == st)
					{
						settleItem.Select(true);
					}
					else if (settleItem.Selected)
					{
						settleItem.Select(false);
					}
				}

				if (activeTab == settlementTab)
				{
				}
			}
		}
		
		/// <summary>
		/// Same release-and-rebuild pattern as UpdateSettlements, for unit stacks.
		/// </summary>
		public static void UpdateStacks()
        {            
            if (stackList != null)
            {
               	foreach (ListItem r in stackList)
                {
                    r.Release();
                }
            	stackList = null;
            }
            if (activeTab == stackTab)
            {
                RefreshStacks();
            }
        }

		/// <summary>
		/// Unlike UpdateSettlement, no re-sort or re-layout follows the patch.
		/// </summary>
		public static void UpdateStack(UnitStack st)
		{
			if (stackList != null)
			{
				foreach (ListItem r in stackList)
				{
					StackItem stackItem = r as StackItem;
					if (stackItem.Stack == st)
					{
						stackItem.Update(st);
					}
				}
			}
		}

		public static void SelectStack(UnitStack st)
		{
			if (stackList != null)
			{
				foreach (ListItem r in stackList)
				{
					StackItem stackItem = r as StackItem;
					if (stackItem.Stack == st)
					{
						stackItem.Select(true);
					}
					else if (stackItem.Selected)
					{
						stackItem.Select(false);
					}
				}

				if (activeTab == stackTab)
				{
				}
			}
		}

        /// <summary>
        /// When the messages tab isn't showing, the list stays null and the tab is enabled only if
        /// the current player has messages; the glow is then recomputed, which turns it off while
        /// the list is null.
        /// </summary>
        public static void UpdateMessages()
        {
            if (messageList != null)
            {
                foreach (ListItem r in messageList)
                {
                    r.Release();
                }
                messageList = null;
            }
            if (activeTab == messageTab)
            {
                RefreshMessages();
            }
            else
            {
                messageTab.isEnabled = GameController.CurrentPlayer.HasMessages;
            }
            SetMessageGlow();
        }

        /// <summary>
        /// Message refreshes triggered outside the player's turn are ignored.
        /// </summary>
        public static void UpdateMessagesIfPlayerTurn()
        {
            if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn)
            {
                UpdateMessages();
            }
        }

		public static void UpdateMessage(EventMessage ev)
		{
			if (messageList != null)
			{
				foreach (ListItem r in messageList)
				{
					MessageItem mesgItem = r as MessageItem;
					if (mesgItem.Message == ev)
					{
						mesgItem.Update(ev);
					}
				}
				SetMessageGlow();
			}
		}

		/// <summary>
		/// Same exclusive selection as SelectSettlement, followed by a glow update.
		/// </summary>
		public static void SelectMessage(EventMessage ev)
		{
			if (messageList != null)
			{
				foreach (ListItem r in messageList)
				{
					MessageItem mesgItem = r as MessageItem;
					if (mesgItem.Message == ev)
					{
						mesgItem.Select(true);
					}
					else if (mesgItem.Selected)
					{
						mesgItem.Select(false);
					}
				}
				if (activeTab == messageTab)
				{
                }
                SetMessageGlow();
			}
		}

        /// <summary>
        /// With messages the tab is enabled and made active; without them it is only disabled.
        /// </summary>
        public static void ShowMessagesIfAny()
        {
            if (GameController.CurrentPlayer.HasMessages)
            {
                messageTab.isEnabled = true;
                if (activeTab != messageTab)
                {
                    tabs.SetActiveTab(messageTab);
                }
                TweenPosition tween = listPanel.GetComponentInChildren<TweenPosition>();
                // The tween is played forward only when it exists and its current value isn't
                // Vector3.zero, which also marks the panel as not hidden by the user.
                if (tween != null && tween.value != Vector3.zero)
                {
                    tween.PlayForward();
                    hiddenByUser = false;
                }                
            }
            else
            {
                messageTab.isEnabled = false;
            }
        }

        public static void ShowNextMessage()
        {
            ShowNextMessage(false);
        }
        public static void ShowPreviousMessage()
        {
            ShowNextMessage(true);
        }
        /// <summary>
        /// Both checks need at least two messages and don't wrap. With none selected the index is
        /// -1, so Previous is false and Next is true; at the last item Next is false even though
        /// ShowNextMessage would wrap.
        /// </summary>
        public static bool IsPreviousMessageAvailable()
        {
            if(messageList == null || messageList.Count < 2)
            {
                return false;
            }
            int selectedMessageIndex = GetSelectedMessageIndex();
            return (selectedMessageIndex > 0);
        }
        public static bool IsNextMessageAvailable()
        {
            if (messageList == null || messageList.Count < 2)
            {
                return false;
            }
            int selectedMessageIndex = GetSelectedMessageIndex();
            return (selectedMessageIndex < messageList.Count -1);
        }

        /// <summary>
        /// Unlike UpdateMessages, this leaves the tab's enabled state alone and clears the panel
        /// without rebuilding it.
        /// </summary>
        public static void ClearMessages()
        {
            if (messageList != null)
            {
                foreach (ListItem r in messageList)
                {
                    r.Release();
                }
                messageList = null;
            }
            if (activeTab == messageTab)
            {
                ClearScrollPanel(false);
            }
            SetMessageGlow();
        }

        #region Handlers
        /// <summary>
        /// Item types are initialised before any list can be built. The final clear destroys
        /// whatever children the loaded prefab already had in the scroll panel; later clears only
        /// detach and deactivate.
        /// </summary>
        static void Init()
        {
            string panelResourcePath = "UI/Panels/UI_GameHud/Panel_LeftList";
            listPanel = CreateHUD.LoadAndAttachPanel(panelResourcePath, CreateHUD.anchor_ML);

            SettlementItem.Init();
            StackItem.Init();
            MessageItem.Init();

			panelAnimator = listPanel.GetComponentInChild<TweenPosition>("Panel Slider");
			GameObject firstBox = listPanel.GetChildByName("Sprite Box Position01");
			GameObject secondBox = listPanel.GetChildByName("Sprite Box Position02");
			firstBoxPos = firstBox.transform.localPosition;
			// Signed distance between the markers, so the list grows in whichever direction the
			// second marker lies.
			boxYOffset = secondBox.transform.localPosition.y - firstBoxPos.y;
			scrollPanel = listPanel.GetChildByName("Scroll Panel"); 
            messageGlowSprite = listPanel.GetChildByName("Sprite_MessageGlow");

            CommonHandlers.AddClickHandler(listPanel, "Image Button Tab Right", listPanelSliderHandler);
            listPanel.AddTooltipHandler("Image Button Tab Right", CommonHandlers.PanelSliderTTHandler);            

            CreateTabSet();
            ClearScrollPanel(true);
        }

        #region Tabs

        static void CreateTabSet()
        {
            tabs = new TabSet();
            tabs.ActiveChanged += tabs_ActiveChanged;
            activeTab = null;

            settlementTab = listPanel.GetComponentInChild<UIColorTab>("Tab_Cities");
            stackTab = listPanel.GetComponentInChild<UIColorTab>("Tab_Units");
            messageTab = listPanel.GetComponentInChild<UIColorTab>("Tab_Events");

            tabs.AddTab(settlementTab);
            tabs.AddTab(stackTab);
            tabs.AddTab(messageTab);

            settlementTab.gameObject.AddHeaderToolTipToObject("TT Settlements");
            stackTab.gameObject.AddHeaderToolTipToObject("TT Unit Stacks");
            messageTab.gameObject.AddHeaderToolTipToObject("TT Messages");

            // Double-click re-sorts the cached list in place and redraws it; nothing happens if
            // the list hasn't been built. The settlements tab has no double-click sort.
            EventListenerEx.Get(stackTab.gameObject).onDoubleClick += stackTab_onDoubleClick;
            EventListenerEx.Get(messageTab.gameObject).onDoubleClick += messageTab_onDoubleClick;
        }
        #endregion

        static void listPanelSliderHandler(GameObject go)
        {
            hiddenByUser = !hiddenByUser;
			CommonHandlers.PanelSliderClicked(go);
        }
        #endregion

        /// <summary>
        /// activeTab is updated before the refresh so the Refresh* and Update* checks see the new
        /// tab; the scroll view is reset both before and after the rebuild.
        /// </summary>
        static void tabs_ActiveChanged()
        {
            ResetScrollPosition();
            activeTab = tabs.ActiveTab;
            if (activeTab == settlementTab)
            {
                RefreshSettlements();
            }
            else if (activeTab == stackTab)
            {
                RefreshStacks();
            }
            else if (activeTab == messageTab)
            {
                RefreshMessages();
            }
            ResetScrollPosition();
        }

        static void stackTab_onDoubleClick(GameObject go)
        {            
            if (stackList != null)
            {
				Sound2D.PlayUI("DefaultButton");
                StackItem.SortList(stackList);
                RefreshStacks();
            }
        }
        static void messageTab_onDoubleClick(GameObject go)
        {            
            if (messageList != null)
            {
				Sound2D.PlayUI("DefaultButton");
                MessageItem.SortList(messageList);
                RefreshMessages();
            }
        }

        /// <summary>
        /// Children are collected first because unparenting while iterating scrollPanel.transform
        /// would change the collection being enumerated. Cleared objects are deactivated and
        /// unparented, then destroyed when destroyClearedItems is true, or else left inactive so a
        /// cached list can reattach them.
        /// </summary>
        static void ClearScrollPanel(bool destroyClearedItems)
        {
            List<GameObject> childObjects = new List<GameObject>();
            foreach (Transform t in scrollPanel.transform)
            {
                childObjects.Add(t.gameObject);
            }
            foreach (GameObject g in childObjects)
            {
                g.SetActive(false);
                g.transform.parent = null;
                if (destroyClearedItems)
                {
                    UnityEngine.Object.Destroy(g);
                }
                else NGUITools.SetActive(g, false);
            }
        }

        /// <summary>
        /// Example: firstBoxPos.y 0 and boxYOffset -60 place three items at y 0, -60 and -120. The
        /// scroll position is reset before and after the items move.
        /// </summary>
        static void PositionItems(List<ListItem> items)
        {
            scrollPanel.GetComponent<UIScrollView>().ResetPosition();
            Vector3 vec = firstBoxPos ;
            for (int i = 0; i < items.Count; i++)
            {
                GameObject box = items[i].gameObject;
                box.transform.localPosition = vec;
                vec.y += boxYOffset;
            }
            scrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        /// <summary>
        /// Cached items were detached by ClearScrollPanel, so they are re-parented and activated
        /// before layout.
        /// </summary>
        static void AddItemsToScrollPanel(List<ListItem> items)
        {
            scrollPanel.GetComponent<UIScrollView>().ResetPosition();
            foreach (ListItem go in items)
            {
                go.gameObject.transform.parent = scrollPanel.transform;
                NGUITools.SetActive(go.gameObject, true);
            }
            PositionItems(items);
        }

        /// <summary>
        /// A freshly created list is built under scrollPanel and only needs positioning; a cached
        /// one must be reattached first.
        /// </summary>
        static void RefreshSettlements()
        {
            ClearScrollPanel(false);
            if (settlementList == null)
            {
                settlementList = SettlementItem.CreateList(scrollPanel);
                PositionItems(settlementList);
            }
            else
            {
                AddItemsToScrollPanel(settlementList);
            }
        }

        static void RefreshStacks()
        {
            ClearScrollPanel(false);
            if (stackList == null)
            {
                stackList = StackItem.CreateList(scrollPanel);
                PositionItems(stackList);
            }
            else
            {
                AddItemsToScrollPanel(stackList);
            }                        
        }

        static void RefreshMessages()
        {
            ClearScrollPanel(false);
            if (messageList == null)
            {
                messageList = MessageItem.CreateList(scrollPanel);
                PositionItems(messageList);
            }
            else
            {
                AddItemsToScrollPanel(messageList);
            }
            SetMessageGlow();
        }

        static void ResetScrollPosition()
        {
            UIScrollView scrollView = scrollPanel.GetComponent<UIScrollView>();
            scrollView.ResetPosition();
        }

        /// <summary>
        /// The glow is on while any cached message is unread and off when there is no cached list.
        /// </summary>
        static void SetMessageGlow()
        {
            bool notRead = false;
            if (messageList != null)
            {
                foreach (ListItem item in messageList)
                {
                    MessageItem mitem = item as MessageItem;
                    if (!mitem.Read)
                    {
                        notRead = true;
                    }
                }
            }
            NGUITools.SetActive(messageGlowSprite, notRead);
        }

        /// <summary>
        /// Wraps both ways: with three messages and index 2 selected, next goes to 0; with index 0
        /// selected, previous goes to 2. With none selected (-1), next picks 0 and previous
        /// computes -2, which wraps to the last item.
        /// </summary>
        static void ShowNextMessage(bool previous)
        {
            if (messageList == null || messageList.Count == 0) return;

            int selectedMessageIndex = GetSelectedMessageIndex();

            int nextMessageIndex;
            if (!previous)
            {
                nextMessageIndex = selectedMessageIndex + 1;
                if (nextMessageIndex >= messageList.Count)
                {
                    nextMessageIndex = 0;
                }
            }
            else
            {
                nextMessageIndex = selectedMessageIndex - 1;
                if (nextMessageIndex < 0)
                {
                    nextMessageIndex = messageList.Count - 1;
                }
            }

            if (selectedMessageIndex != -1)
            {
                messageList[selectedMessageIndex].Select(false);
            }
            messageList[nextMessageIndex].Select(true);
            MessageItem nm = messageList[nextMessageIndex] as MessageItem;
            // Marked read before SetMessageGlow so the glow reflects this message; Display runs
            // last, after the list has been redrawn.
            nm.Read = true;
            RefreshMessages();
            SetMessageGlow();
            nm.Message.Display();
        }

        /// <summary>
        /// Returns -1 when there is no list, an empty list, or no selected item.
        /// </summary>
        static int GetSelectedMessageIndex()
        {
            if (messageList == null || messageList.Count == 0) return -1;
            return messageList.FindIndex(x => x.Selected);
        }
    }
}
