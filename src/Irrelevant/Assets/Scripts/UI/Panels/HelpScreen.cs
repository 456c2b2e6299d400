using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.UI.Panels
{
    /// <summary>
    /// UI for the in-game help system.
    /// </summary>
    static class HelpScreen
    {
        // Panel GameObjects
        static GameObject helpPanel;

        /// <summary>
        /// Templates are read once in FindComponents for their layout values, then disabled and
        /// detached; each page item is a copy made with NGUITools.AddChild.
        /// </summary>
        static UILabel title;
        static UILabel headerTemplate;
        static UILabel paragraphTemplate;
        static UILabel linkTemplate;
        static UILabel paragraph2Template;
        static GameObject spacerWidgetObject;      

        // Buttons
        static UIButton exitButton;
        static UIButton backButton;
        static UIButton forwardButton;
        static UIButton contentsButton;

        // GameObject on which we position the various elements based on their size
        static GameObject scrollPanel;

        /// <summary>
        /// Amount of spacing (in pixels) to allow between one section of help text (a paragraph, a header, a list, etc...) and the next.
        /// </summary>
        static float sectionSpacing = 15;
        /// <summary>
        /// Amount of spacing between a header and the section of body text that follow it.
        /// </summary>
        static float headerToBodySpacing = 9;
        /// <summary>
        /// Where the items of a section should be aligned on panel from the left.
        /// </summary>
        static float startXPos;
        /// <summary>
        /// Where the items of a section should be aligned on panel from the top.
        /// </summary>
        static float startYPos;

        /// <summary>
        /// The maximum width (in pixels) an item can be before it considered full width. 
        /// </summary>
        static float panelWidth;

        /// <summary>
        /// Height of top spacer, which is basically the height of the title text plus a small margin.
        /// </summary>
        static float topSpacerHeight;


        /// <summary>
        /// Parallel to linkTargetList: the link object at index i opens the page at index i. Both
        /// are cleared together in ClearCurrentItems.
        /// </summary>
        static List<GameObject> linkList = new List<GameObject>();
        static List<string> linkTargetList = new List<string>();

        /// <summary>
        /// Both lists are used as stacks, with the last element as the top. Following a link or
        /// Contents clears forwardStack, as a browser does.
        /// </summary>
        static List<string> backStack = new List<string>();
        static List<string> forwardStack = new List<string>();
        /// <summary>
        /// Null until the first page is built, so the first Open always builds its page.
        /// </summary>
        static string currentPageID = null;

        /// <summary>
        /// Indicator of whether help screen is visible at the moment
        /// </summary>
        public static bool IsOpen { get { return helpPanel.activeSelf; } }

        /// <summary>
        /// Initializes the help screen.
        /// </summary>
        public static void Start()
        {
            // Order matters: FindComponents searches the loaded panel, and AddEventHandlers uses
            // the buttons it finds.
            LoadPrefabs();
            FindComponents();
            AddEventHandlers();
        }

        /// <summary>
        /// Opens the help screen based on the game state.  
        /// </summary>
        public static void Open()
        {
            // Fallback for any screen not listed below, and for the map with no stack selected.
            String pageID = "MapUI";
            switch (UIManager.CurrentScreen)
            {
                case UIManager.Screen.Game:
                    // A selected stack opens a unit page, naval or land. With no selection the map
                    // page is used.
                    if (StackUIManager.SelectedStack != null)
                        if (StackUIManager.SelectedStack.IsNaval)
                            pageID = "Naval Units";
                        else
                            pageID = "UnitStacks";
                    else
                        pageID = "MapUI";
                    break;
                case UIManager.Screen.Settlement:
                    if (CityCommon.CurrentMode == CityCommon.Mode.Recruitment)
                        pageID = "Recruitment";
                    else if (CityCommon.CurrentMode == CityCommon.Mode.Building)
                        pageID = "Internal Construction";
                    else if (CityCommon.CurrentMode == CityCommon.Mode.MapModification)
                        pageID = "Terrain Improvement";
                    else if (CityCommon.CurrentMode == CityCommon.Mode.Details)
                        if (DetailsPanel.CurrentDetailSet() == DetailsPanel.DetailSet.PeasantUnrest)
                            pageID = "Unrest";
                        else if (DetailsPanel.CurrentDetailSet() == DetailsPanel.DetailSet.NobleUnrest)
                            pageID = "Unrest";
                        else if (DetailsPanel.CurrentDetailSet() == DetailsPanel.DetailSet.Food)
                            pageID = "Food Production";
                        else if (DetailsPanel.CurrentDetailSet() == DetailsPanel.DetailSet.Money)
                            pageID = "Settlement Basics";
                        else if (DetailsPanel.CurrentDetailSet() == DetailsPanel.DetailSet.Population)
                            pageID = "Settlement Basics";
                        else
                            pageID = "Settlement Basics";
                    else
                        pageID = "Settlement Basics";
                    break;
                case UIManager.Screen.OrderExecution:
                    pageID = "Execution Phase";
                    break;
                case UIManager.Screen.Tech:
                    pageID = "Technology";
                    break;
                case UIManager.Screen.Edicts:
                    pageID = "Edicts";
                    break;
                case UIManager.Screen.Diplomacy:
                    pageID = "Diplomacy";
                    break;
                case UIManager.Screen.Negotiation:
                    pageID = "Negotiations";
                    break;
            }
            Open(pageID);
        }

        /// <summary>
        /// This is an override for the other Open() function that allows a specific helpscreen page to be used.
        /// </summary>
        /// <param name="pageID">The ID number of the help screen page to open.</param>
        public static void Open(String pageID)
        {
            // Open acts as a toggle. Calling it while the panel is visible closes the help screen.
            if (!helpPanel.activeSelf)
            {
                Sound2D.PlayUI("DefaultOpenPanel");
                // Reopening the same page keeps the built items and the back/forward history. A
                // different page rebuilds the items and starts a new history.
                if (pageID != currentPageID)
                {
                    CreateScreenForPage(pageID);
                    currentPageID = pageID;
                    backStack.Clear();
                    forwardStack.Clear();
                    SetForwardBackButtons();
                }

                // This has to go last! Otherwise the location of the widgets on the screen will be wrong when you open.
                NGUITools.SetActive(helpPanel, true);

                // close pause menu
                if (PauseMenu.IsOpen)
                    PauseMenu.Close();
            }
            else
                HelpScreen.Close();
        }

        /// <summary>
        /// Changes the displayed page without affecting the back/forward buttons.
        /// </summary>
        /// <param name="pageID">The ID number of the help screen page to open.</param>
        public static void ChangePage(String pageID)
        {
            // Callers handle history themselves. This only rebuilds when the page changes and
            // makes the panel visible.
            Sound2D.PlayUI("DefaultOpenPanel");
            if (pageID != currentPageID)
            {
                CreateScreenForPage(pageID);
                currentPageID = pageID;
            }
            NGUITools.SetActive(helpPanel, true);
        }

        public static void Close()
        {
            NGUITools.SetActive(helpPanel, false);
            // Tells the help-and-advice trigger system about every close, whether from the exit
            // button or from the Open toggle.
            Irrelevant.Assets.Scripts.HelpAndAdvice.TriggerHelper.HelpScreenClosed();
        }

        private static void AddEventHandlers()
        {
            OETooltip.AddSimpleToolTipToObject(exitButton.gameObject, "TT ExitHelpScreen");
            EventListenerEx.Get(exitButton.gameObject).onClick += ExitButtonHandler;

            OETooltip.AddSimpleToolTipToObject(backButton.gameObject, "TT BackButton");
            EventListenerEx.Get(backButton.gameObject).onClick += BackButtonHandler;

            OETooltip.AddSimpleToolTipToObject(forwardButton.gameObject, "TT ForwardButton");
            EventListenerEx.Get(forwardButton.gameObject).onClick += ForwardButtonHandler;

            OETooltip.AddSimpleToolTipToObject(contentsButton.gameObject, "TT ContentsButton");
            EventListenerEx.Get(contentsButton.gameObject).onClick += ContentsButtonHandler;
        }


        #region Set Up Screen Components

        private static void LoadPrefabs()
        {
            string helpPrefab = "UI/Panels/UI_HelpScreen/Panel_HelpScreen";
            // Every other lookup in FindComponents depends on this panel.
            helpPanel = CreateHUD.LoadAndAttachPanel(helpPrefab, CreateHUD.anchor_CC);
        }

        private static void FindComponents()
        {
            // Main Panel
            title = helpPanel.GetComponentInChild<UILabel>("Label Title", true);
            headerTemplate = helpPanel.GetComponentInChild<UILabel>("Label Header Template", true);
            paragraphTemplate = helpPanel.GetComponentInChild<UILabel>("Label Paragraph Template", true);
            linkTemplate = helpPanel.GetComponentInChild<UILabel>("Label Link Template", true);
            paragraph2Template = helpPanel.GetComponentInChild<UILabel>("Label Paragraph 2", true);
            spacerWidgetObject = helpPanel.GetChildByName("SpacerWidget", true);

            exitButton = helpPanel.GetComponentInChild<UIButton>("Button Exit", true);
            backButton = helpPanel.GetComponentInChild<UIButton>("Button Back", true);
            forwardButton = helpPanel.GetComponentInChild<UIButton>("Button Forward", true);
            contentsButton = helpPanel.GetComponentInChild<UIButton>("Button Contents", true);

            scrollPanel = helpPanel.GetChildByName("Scroll View", true);


            // Init screen layout constants
            sectionSpacing = -paragraph2Template.topAnchor.absolute;
            headerToBodySpacing = -paragraphTemplate.topAnchor.absolute;
            startYPos = headerTemplate.transform.localPosition.y;
            startXPos = headerTemplate.transform.localPosition.x;
            panelWidth = headerTemplate.width;
            // The spacer widget's depth field carries the top-spacer height, not a draw order.
            topSpacerHeight = spacerWidgetObject.GetComponent<UIWidget>().depth;

            // Clean out items used as temlates
            RemoveTemplateItems();
       }
        #endregion

        #region Panel Commands

        private static void ExitButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultClosePanel");
            HelpScreen.Close();
        }

        private static void LinkHandler(GameObject go)
        {
             // A click on an object that isn't in linkList does nothing and leaves history
             // unchanged.
             int linkIndex = linkList.IndexOf(go);
             if (linkIndex != -1)
             {
                 // Set up the Forward/Back data
                 backStack.Add(currentPageID);
                 forwardStack.Clear();
                 SetForwardBackButtons();

                 // Go to the next page
                 String nextPage = linkTargetList[linkIndex];
                 ChangePage(nextPage);
             }
        }

        private static void BackButtonHandler(GameObject go)
        {
            if (backStack.Count != 0)
            {
                int backIndex = backStack.Count - 1;
                String page = backStack[backIndex];
                backStack.RemoveAt(backIndex);

                // Moving back pushes the current page onto the forward stack, so Forward can
                // return to it. ForwardButtonHandler mirrors this.
                forwardStack.Add(currentPageID);

                SetForwardBackButtons();

                ChangePage(page);
            }
        }

        private static void ForwardButtonHandler(GameObject go)
        {
            if (forwardStack.Count != 0)
            {
                int index = forwardStack.Count - 1;
                String page = forwardStack[index];
                forwardStack.RemoveAt(index);

                backStack.Add(currentPageID);

                SetForwardBackButtons();

                ChangePage(page);
            }
        }

        private static void ContentsButtonHandler(GameObject go)
        {
            // The current page is pushed even when it is already "Contents", so Back can return to
            // the same page.
            backStack.Add(currentPageID);
            forwardStack.Clear();
            SetForwardBackButtons();
            ChangePage("Contents");
        }
        #endregion

        #region Screen building code
        /// <summary>
        /// Dynamically builds the help page at the current sale
        /// </summary>
        /// <param name="pageID">Page to display.</param>
        private static void CreateScreenForPage(String pageID)
        {
            // Rebuilds the whole page: it destroys the previous items and lays new ones out top to
            // bottom.
            HelpPage hp = HelpPage.GetSystemRelevantPage(pageID);

            // This also clears the link lists, so link indices always refer to the page currently
            // shown.
            ClearCurrentItems(true);

            AddSpacer();

            // Set up page title
            title.text = hp.Title;

            // Add a bit of extra space ot the start
            Rect currentLineRect = new Rect(startXPos, startYPos - topSpacerHeight, 0, 0);

            // When a block of text wraps, we need to go back to the ytop of its line, so we snake this data down the chain here.
            float currentWrapRectTopAlign = currentLineRect.yMin;

            foreach (HelpPage.ItemBase hi in hp.Items)
            {
                // Items meant for another system are skipped and take up no space.
                if (!hi.MatchesSystem())
                    continue;

                SectionSpacing ss = SectionSpacing.Default;

                if (hi is HelpPage.HeaderItem)
                {
                    HelpPage.HeaderItem hhi = hi as HelpPage.HeaderItem;
                    AddTextItem(hhi, headerTemplate.gameObject, ref currentLineRect);
                    ss = SectionSpacing.Header;
                }
                else if (hi is HelpPage.ListItem)
                {
                    HelpPage.TextItem thi = hi as HelpPage.TextItem;
                    AddTextItem(thi, paragraphTemplate.gameObject, ref currentLineRect);
                    ss = SectionSpacing.None;
                }
                else if (hi is HelpPage.TextItem)
                {
                    HelpPage.TextItem thi = hi as HelpPage.TextItem;
                    AddTextItem(thi, paragraphTemplate.gameObject, ref currentLineRect);
                    ss = SectionSpacing.Default;
                }
                else if (hi is HelpPage.LinkItem)
                {
                    HelpPage.LinkItem lhi = hi as HelpPage.LinkItem;
                    GameObject go = AddTextItem(lhi, linkTemplate.gameObject, ref currentLineRect);
                    EventListenerEx.Get(go).onClick += LinkHandler;
                    linkList.Add(go);
                    linkTargetList.Add(lhi.TargetPageID);
                    // A link uses the small header gap below it, not the full section gap.
                    ss = SectionSpacing.Header;
                }
                else if (hi is HelpPage.Graphic)
                {
                    HelpPage.Graphic hg = hi as HelpPage.Graphic;
                    AddGraphicItem(hg, ref currentLineRect, currentWrapRectTopAlign);
                }
                // Items without NewLine stay on the same line, and the next one starts at this
                // line's right edge.
                if (hi.NewLine)
                {
                    currentWrapRectTopAlign = currentLineRect.yMin;
                    MoveToNextLine(ref currentLineRect, ss);
                }
            }
            // Scrolls back to the top after the rebuild, so a new page never opens partly
            // scrolled.
            scrollPanel.GetComponent<UIScrollView>().SetDragAmount(0,0, true);
        }

        private static void AddSpacer()
        {
            // Inserts a copy of the spacer at the top so the scroll view's bounds include the
            // title area.
            GameObject go = NGUITools.AddChild(scrollPanel, spacerWidgetObject);
            go.SetActive(true);
            go.transform.localPosition = new Vector3(0, startYPos, 0);
            go.GetComponent<UIWidget>().enabled = true;
        }

        /// <summary>
        /// Add one or more sprites to the Help screen at the specified part of the current line of text.
        /// They can flow like text or be positioned directly into one part of the line.
        /// </summary>
        /// <param name="hg">The definition of the sprites being added.</param>
        /// <param name="currentLineRect">Reference to the current line. We will update it based on the size of the sprites plus borders.</param>
        /// <param name="prevLineTop">Used by the sprite if it is aligned to the previous text line or the one before that depending on it's height.</param>
        private static void AddGraphicItem(HelpPage.Graphic hg, ref Rect currentLineRect, float prevLineTop)
        {
            int depth = headerTemplate.depth;

            // find the maximum dimensions of the list so we can anchor the itmes correctly.
            Vector2 maxDimensions = Vector2.zero;
            // First pass: finds the largest padded sprite size. Every sprite in the group is then
            // centred in this box, so mixed sizes line up.
            foreach (HelpPage.GraphicElement elem in hg.Items)
            {
                UIAtlas atlas;
                UISpriteData spriteData = elem.Name.GetSprite(out atlas);
                if (spriteData != null)
                {
                    int height = spriteData.height + spriteData.paddingTop + spriteData.paddingBottom;
                    if (height > maxDimensions.y)
                        maxDimensions.y = height;
                    int width = spriteData.width + spriteData.paddingLeft + spriteData.paddingRight;
                    if (width > maxDimensions.x)
                        maxDimensions.x = width;
                }
            }

            float currentLineStart = currentLineRect.xMax + hg.LeftBorder;
            // A non-zero CenterX centres the group on that x, measured from startXPos. For
            // example, CenterX 100 with a 40-px box starts at 80 + startXPos. Zero means use
            // LeftMargin. Both can only push the start right, never left of the line's current
            // end.
            if (hg.CenterX != 0)
            {
                float halfDim = Mathf.Floor(maxDimensions.x / 2.0f);
                if (currentLineStart < (hg.CenterX - halfDim) + startXPos)
                    currentLineStart = (hg.CenterX - halfDim) + startXPos;
            }
            else if( currentLineStart < hg.LeftMargin + startXPos )
                currentLineStart = hg.LeftMargin + startXPos;

            float currentLineTop;
            if( hg.AlignPreviousTop )
                currentLineTop = prevLineTop;
            else
                currentLineTop = currentLineRect.yMin;

            // Sentinels. If no sprite is found they remain, and the line rect is then updated from
            // them.
            float lowestBottom = float.MaxValue;
            float rightMost = float.MinValue;

            foreach(HelpPage.GraphicElement elem in hg.Items)
            {
                UIAtlas atlas;
                UISpriteData spriteData = elem.Name.GetSprite(out atlas);
                if (spriteData != null)
                {

                    UISprite spr = NGUITools.AddChild<UISprite>(scrollPanel);
                    spr.atlas = atlas;
                    spr.spriteName = elem.Name;
                    // Each sprite gets its own increasing depth, starting at the header depth, so
                    // the sprites draw in list order.
                    spr.depth = depth++;

                    // With a top-left pivot, localPosition is the sprite's top-left corner, which
                    // the box maths below relies on.
                    spr.pivot = UIWidget.Pivot.TopLeft;
                    spr.color = elem.Color;
                    spr.SizeFromAtlas();
                    if (elem.Size.x != 0)
                        spr.width = (int)elem.Size.x;
                    if (elem.Size.y != 0)
                        spr.height = (int)elem.Size.y;

                    // Mirror the X axis only if FlipX is set
                    if (elem.FlipX)
                        spr.transform.localScale = new Vector3(-1, 1, 1);

                    // Calculate the position of the top left corner of the sprite, centering it inside the maximum size of the block.
                    float sprX = currentLineStart + Mathf.Floor((maxDimensions.x - spriteData.width) / 2.0f - spriteData.paddingLeft);
                    // Y is subtracted because down is negative. For example, a 40-px box with a
                    // 20-px sprite and no padding places the top 10 px below currentLineTop.
                    float sprY = currentLineTop - Mathf.Floor((maxDimensions.y - spriteData.height) / 2.0f - spriteData.paddingTop);

                    Vector3 position = new Vector3(sprX, sprY, 0) + elem.Offset;

                    spr.gameObject.transform.localPosition = position;

                    // Calculate the lowest and rightmost boundaries of the sprite so we can update the location
                    // of the next line accordingly.
                    if (position.y - spr.height < lowestBottom)
                        lowestBottom = position.y - spr.height;
                    if (position.x + spr.width > rightMost)
                        rightMost = position.x + spr.width;
                }
                else
                {
                    MyDebug.Error("UI", "Help page sprite not found " + elem.Name);
                }
            }
            

            float resultingRight = rightMost + hg.RightBorder;
            // The line's width is set from its left edge to the rightmost sprite plus RightBorder.
            currentLineRect.width = resultingRight - currentLineRect.xMin;

            // The group's height below the line top. The line height only grows, so a taller text
            // item already on the line is kept.
            float height2 = -(lowestBottom - currentLineRect.yMin);
            if(currentLineRect.height < height2)
                currentLineRect.height = height2;
        }

        /// <summary>
        /// Moves to the next available line for help text.
        /// </summary>
        /// <param name="currentLineRect">Current line.  This is updated with next line position.</param>
        /// <param name="spacing">Extra spacing to add below the line. Headers use the header-to-body spacing, default sections the section spacing.</param>
        private static void MoveToNextLine(ref Rect currentLineRect, SectionSpacing spacing)
        {
            // Move forward one line and reset the column
            
            currentLineRect.yMin -= currentLineRect.height;
            // Starts the next line back at the left column. A None spacing adds no gap, only the
            // line height.
            currentLineRect.xMin = startXPos;
            if( spacing == SectionSpacing.Header )
            {
                currentLineRect.yMin -= headerToBodySpacing;
            }
            else if (spacing == SectionSpacing.Default)
            {
                currentLineRect.yMin -= sectionSpacing;
            }
            // Resets width and height so the next line measures only its own items.
            currentLineRect.width = currentLineRect.height = 0;
        }


        /// <summary>
        /// Adds the text item to the help screen.
        /// </summary>
        /// <param name="templateObj">Item to use as the template.</param>
        /// <param name="currentLine">Current position on vertical axis and the data is then used to update the height.</param>
        private static GameObject AddTextItem(HelpPage.TextItemBase hi, GameObject templateObj, ref Rect currentLine)
        {
            // Set up the item. We set the anchors to null to prevent it from placing itself instead of us.
            GameObject newObj = NGUITools.AddChild(scrollPanel, templateObj);
            UILabel label = newObj.GetComponent<UILabel>();
            // With the anchors detached, the copy keeps the position set below and doesn't snap
            // back to the template's anchored spot.
            label.leftAnchor.target = label.rightAnchor.target = label.topAnchor.target = null;
            label.enabled = true;
            NGUITools.SetActive(newObj, true);

            // Apply the item's properties
            label.text = hi.Text;
            // White means no override, so the template's own colour is kept.
            if (hi.Color != Color.white)
                label.color = hi.Color;
        
            // Set the x to either the preset left margin or the last x position or the max if it goes off the screen
            float x = currentLine.xMax;
            if (x < hi.LeftMargin + startXPos)
                x = hi.LeftMargin + startXPos;
            // Width uses half the panel width, which suggests the panel's local origin is its
            // centre. An explicit Width greater than 0 can only narrow the label.
            label.width = (int)(panelWidth / 2.0f - x);
            if( hi.Width > 0 && label.width > hi.Width)
                label.width = hi.Width;

            // We check the size here to make sure it's not too much extra than the label was set up for
            Vector2 size = label.localSize;

            // Set the y to the top of the current line and if the new item is smaller than it will be using AlignBottom with the bottom of the line.
            float y = currentLine.yMin;

            // If we are in an existing line that has an item larger than this item, and we are asking to bottom align it, then lower the item in the line accordingly.
            if (size.y < currentLine.height && hi.AlignBottom)
                y -= currentLine.height - size.y;

            // Finally, position the new item.
            newObj.transform.localPosition = new Vector3(x, y, 0);

            // Resizes the collider to the new text so links respond to clicks over their full
            // area.
            NGUITools.UpdateWidgetCollider(newObj.collider as BoxCollider, true);

            // Update the current line's height to that of it's largest element.
            if (currentLine.height < size.y)
                currentLine.height = size.y;

            // Update the lines width bfore returning so we know which column the next item can start at.
            float resultingRight = x + size.x;
            // Width is measured from the line's left edge, so xMax gives where the next item on
            // the line starts.
            currentLine.width = resultingRight - currentLine.xMin;

            return newObj;
        }

        private static void ClearCurrentItems(bool destroyClearedItems)
        {
            List<GameObject> items = new List<GameObject>();
            // Children are copied into a list first, because detaching them while iterating the
            // transform would change the collection being read.
            foreach (Transform child in scrollPanel.transform)
            {
                items.Add(child.gameObject);
            }

            foreach(GameObject go in items)
            {
                go.SetActive(false);
                // Detaching takes the item out of the scroll view's bounds right away, before
                // Destroy runs at the end of the frame.
                go.transform.parent = null;
                if (destroyClearedItems)
                    UnityEngine.Object.Destroy(go);
            }

            linkList.Clear();
            linkTargetList.Clear();
        }

        /// <summary>
        /// Removes the items used as templates from help screen.
        /// </summary>
        private static void RemoveTemplateItems()
        {
            headerTemplate.enabled = false;
            paragraph2Template.enabled = false;
            paragraphTemplate.enabled = false;
            linkTemplate.enabled = false;

            // Passes false because the templates must survive: later items are copied from them.
            ClearCurrentItems(false);
        }

        private static void SetForwardBackButtons()
        {
            backButton.isEnabled = backStack.Count > 0;
            forwardButton.isEnabled = forwardStack.Count > 0;
        }
        #endregion

        private enum SectionSpacing { Default = 0, Header = 1, None = 2 };

    }
}
