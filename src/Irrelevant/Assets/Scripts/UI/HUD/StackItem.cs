/*
 * Builds and refreshes the rows of an NGUI list that shows the current player's unit stacks. Init
 * loads the row template, measures the spacing between its first two card slots and loads a small
 * unit-card template. CreateList skips empty stacks, takes each row from a static pool of released
 * rows or clones a new one, fills it through Update and sorts the rows with CompareStackMessages.
 * Update derives the row's category, colours, location, status and leader icons from the stack,
 * and lays out one mini card per unit. Release hides a row and returns it to the pool.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using static Irrelevant.Assets.Scripts.CoreTypes.UnitType;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    internal class StackItem : ListItem
    {
        private StackItem(GameObject parent)
        {
            GameObject buttonGO = NGUITools.AddChild(parent, template);
            NGUITools.SetActive(buttonGO, true);
            gameObject = buttonGO;

            background = buttonGO.GetComponentInChild<UISprite>("ButtonBG");
            selectedSprite = buttonGO.GetComponentInChild<UISprite>("ButtonSelected");
            icon = buttonGO.GetComponentInChild<UISprite>("Sprite (UnitType)");
            statusIcon = buttonGO.GetComponentInChild<UISprite>("Sprite (Icon Status)");
            statusBGIcon = buttonGO.GetComponentInChild<UISprite>("Sprite (Icon StatusBG)");
            categorySprite = buttonGO.GetComponentInChild<UISprite>("Sprite (Category Gradient)");
            statusGradient = buttonGO.GetComponentInChild<UISprite>("Sprite (Status Gradient)");
            factionleaderSprite = buttonGO.GetComponentInChild<UISprite>("Sprite (Icon Leader)");
            factionHeirSprite = buttonGO.GetComponentInChild<UISprite>("Sprite (Icon Heir)");
            generalLeaderSprite = buttonGO.GetComponentInChild<UISprite>("Sprite (Icon General)");
            // These GameObjects are switched on once here; Update later shows or hides them only
            // through each sprite's enabled flag.
            factionleaderSprite.gameObject.SetActive(true);
            factionHeirSprite.gameObject.SetActive(true);
            generalLeaderSprite.gameObject.SetActive(true);
            statusGradient.gameObject.SetActive(true);
            compositionLabel = buttonGO.GetComponentInChild<UILabel>("Label (Stack Type)");
            locationLabel = buttonGO.GetComponentInChild<UILabel>("Label (Location)");
            numberLabel = buttonGO.GetComponentInChild<UILabel>("Label (Unit Number)");

            // Handlers are attached only for new rows; pooled rows keep theirs.
            EventListenerEx.Get(background.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(background.gameObject).onDoubleClick += DoubleClickHandler;
        }

        public UnitStack Stack;

        private UISprite statusIcon;
        private UISprite statusBGIcon;
        private UISprite categorySprite;
        private UISprite statusGradient;
        private UISprite factionleaderSprite;
        private UISprite factionHeirSprite;
        private UISprite generalLeaderSprite;
        private UILabel compositionLabel;
        private UILabel locationLabel;
        private UILabel numberLabel;

        private static GameObject template;
        private static GameObject miniCardTemplate;
        /// <summary>
        /// Each row keeps its own cards between uses, so AddMiniCards creates cards only when a
        /// stack has more units than the row already has cards.
        /// </summary>
        private List<GameObject> miniCards = new List<GameObject>();
        private static Vector3 firstCardPos;
        private static Vector3 cardOffset;

        private static List<StackItem> freeList = new List<StackItem>();

        public static void Init()
        {
            GameObject holder = CreateHUD.LoadTemplatePanel("UI/Panels/UI_ListPanelTemplate/Panel_ListViewTemplateUnits");
            template = holder.GetChildByName("Dummy_ListViewTemplateUnits");
            firstCardPos = template.GetComponentInChild<UISprite>("Sprite (Card01)").transform.localPosition;
            Vector3 secondCardPos = template.GetComponentInChild<UISprite>("Sprite (Card02)").transform.localPosition;
            // Card i is placed at firstCardPos + i * cardOffset. Example: cards at x 10 and x 30
            // give an offset of 20, so the fourth card (i = 3) sits at x 70.
            cardOffset = secondCardPos - firstCardPos;

            string cardFileName = "UI/Panels/UI_UnitStack/Panel_UnitCardTemplateSmall";
            GameObject cardHolder = CreateHUD.LoadTemplatePanel(cardFileName);
            miniCardTemplate = cardHolder.GetChildByName("Dummy_UnitCardTemplateSmall");
        }

        public static List<ListItem> CreateList(GameObject container)
        {
            List<ListItem> ret = new List<ListItem>();
            foreach (UnitStack st in UnitStack.OfPlayer(GameController.CurrentPlayer))
            {
                // Skipping empty stacks also keeps Update's GetUnit(0) call on an existing unit.
                if (st.NumUnits == 0)
                {
                    continue;
                }
                StackItem item = null;
                if (freeList.Count > 0)
                {
                    int index = freeList.Count - 1;
                    item = freeList[index];
                    freeList.RemoveAt(index);
                    // A pooled row may come from another container, so it is reparented and
                    // reactivated.
                    item.gameObject.transform.parent = container.transform;
                    NGUITools.SetActive(item.gameObject, true);
                }
                else
                {
                    item = new StackItem(container);
                }
                // Clears any selection left from the row's previous use before Update reads
                // Selected.
                item.Select(false);
                item.Update(st);

                ret.Add(item);
            }

            SortList(ret);
            return ret;
        }

        public static void SortList(List<ListItem> items)
        {
            // List.Sort is not stable, so equal rows may change order between sorts.
            items.Sort(delegate(ListItem x, ListItem y)
                       {
                           return CompareStackMessages(x, y);
                       });
        }

        public void Update(UnitStack st)
        {
            Stack = st;

            // Get stack composition
            UnitCategory cat = st.GetUnit(0).UnitType.Category;
            // Category is the first unit's category if every unit shares it, else
            // UnitCategory.Num. Example: land, land, naval gives Num, which is not Naval, so such
            // a mixed stack gets the land colour and army icon below.
            for (int i = 1; i < st.NumUnits; ++i)
            {
                if (st.GetUnit(i).UnitType.Category != cat)
                {
                    // Mixed composition
                    cat = UnitCategory.Num;
                    break;
                }
            }
            compositionLabel.text = GameTextHelper.GetUnitCategoryText(cat, st.NumUnits);
            compositionLabel.text = string.Empty;

            // Composition colors
            if (st.InGarrison)
            {
                // The garrison colour overrides the category colour.
                categorySprite.color = UISettings.Instance.ListStackGarrison;
            }
            else
            {
                if (cat == UnitCategory.Naval)
                {
                    categorySprite.color = UISettings.Instance.ListStackNaval;
                }
                else
                {
                    categorySprite.color = UISettings.Instance.ListStackLand;
                }
            }

            // Number
            numberLabel.text = string.Empty;

            // Location
            if (st.InGarrison)
            {
                locationLabel.text = st.Settlement.Name;
            }
            else
            {
                // In the field, the location is the settlement whose ID ControlMap gives for the
                // stack's last map position; -1 means none, which leaves the label empty.
                int terrID = CoreGame.Players.ControlMap.SettlementID(st.LastMapPos);
                if (terrID != -1)
                {
                    locationLabel.text = CoreGame.Settlements.Settlement.FindFromID(terrID, false).Name;
                }
                else
                {
                    locationLabel.text = string.Empty;
                }
            }

            // Status colors
            bool active = st.HexPath != null || st.Splits.Count > 0;

            // Status Icon
            if (active == true)
            {
                // Stack is moving

                // Set icon
                string iconSprite2;
                // A stack counts as active when it has a hex path or any splits. Among active
                // stacks, attacking takes precedence over auto-explore, which takes precedence
                // over a plain move. Attacking is true if the stack or any split has a target
                // stack.
                if (st.TargetStack != null || st.Splits.Exists(x => x.TargetStack != null))
                {
                    // Stack is attacking
                    iconSprite2 = "G_Icon_List_UnitAttack_01";
                }
                else if (st.AutoExplore == true)
                {
                    // Stack is exploring
                    iconSprite2 = "G_Icon_List_UnitAutomate_01";
                }
                else
                {
                    // Regular move
                    iconSprite2 = "G_Icon_List_UnitMove_01";
                }
                statusIcon.enabled = true;
                statusIcon.SetSpritePerfectly(iconSprite2);
                statusBGIcon.enabled = true;
            }
            else if (st.Sleep == true)
            {
                // Stack is sleeping
                string iconSprite = "G_Icon_List_UnitSleep_01";
                // Sleep shows only when the stack is not active.
                statusIcon.enabled = true;
                statusIcon.SetSpritePerfectly(iconSprite);
                statusBGIcon.enabled = true;

            }
            else
            {
                statusIcon.enabled = false;
                statusBGIcon.enabled = false;
            }

            // Type Icon
            string iconSprite3;
            if (st.InGarrison)
            {
                // Type icon: garrison first, then fleet for an all-naval stack, and army
                // otherwise, mixed stacks included.
                iconSprite3 = "G_Icon_List_Garrison_01";
            }
            else if (cat == UnitCategory.Naval)
            {
                iconSprite3 = "G_Icon_List_Fleet_01";
            }
            else
            {
                iconSprite3 = "G_Icon_List_Army_01";
            }
            icon.SetSpritePerfectly(iconSprite3);

            // Get leader status
            Leader leader = Leader.StackLeader(st);
            if (leader == null)
            {
                // With no leader, all three pips are hidden. Otherwise the leader and heir pips
                // follow their flags, and the general pip shows only when the leader is neither.
                generalLeaderSprite.enabled = factionHeirSprite.enabled = factionleaderSprite.enabled = false;
            }
            else
            {
                factionleaderSprite.enabled = leader.IsFactionLeader;
                factionHeirSprite.enabled = leader.IsFactionHeir;
                generalLeaderSprite.enabled = !leader.IsFactionLeader && !leader.IsFactionHeir;
            }
            AddMiniCards();

            // The gradient shows only for stacks in the field that are neither sleeping nor
            // active.
            statusGradient.enabled = !st.InGarrison && !st.Sleep && !active;

            selectedSprite.enabled = Selected;
        }

        public override void Release()
        {
            NGUITools.SetActive(gameObject, false);
            freeList.Add(this);
        }

        /// <summary>
        /// Orders idle before active, field before garrison, awake before sleeping, then by unit
        /// count with larger stacks first. Example: two idle, awake field stacks of 5 and 3 units
        /// give -1, so the 5-unit stack comes first; an active 8-unit stack still goes after both,
        /// because the activity test decides first. Every item must be a StackItem, since the cast
        /// results are dereferenced directly.
        /// </summary>
        private static int CompareStackMessages(ListItem x, ListItem y)
        {
            StackItem sx = x as StackItem;
            StackItem sy = y as StackItem;
            bool activex = sx.Stack.HexPath != null || sx.Stack.Splits.Count > 0;
            bool activey = sy.Stack.HexPath != null || sy.Stack.Splits.Count > 0;
            if (activex != activey)
            {
                return activex ? 1 : -1;
            }
            if (sx.Stack.InGarrison != sy.Stack.InGarrison)
            {
                return sx.Stack.InGarrison ? 1 : -1;
            }
            if (sx.Stack.Sleep != sy.Stack.Sleep)
            {
                return sx.Stack.Sleep ? 1 : -1;
            }
            return sx.Stack.NumUnits > sy.Stack.NumUnits ? -1 : (sx.Stack.NumUnits == sy.Stack.NumUnits ? 0 : 1);
        }

        /// <summary>
        /// Reuses this row's cards in order and creates new ones only past the end of miniCards. A
        /// card's position is set once when it is created, since its index never changes. Each
        /// shown card is refreshed from Stack.Units[i]. Example: a row that last showed 5 units and
        /// now shows 3 refreshes cards 0 to 2 and hides cards 3 and 4.
        /// </summary>
        private void AddMiniCards()
        {
            // add or fix positions and sizes first,
            for (int i = 0; i < Stack.NumUnits; ++i)
            {
                GameObject miniCard;
                if (i < miniCards.Count)
                {
                    miniCard = miniCards[i];
                }
                else
                {
                    miniCard = NGUITools.AddChild(gameObject, miniCardTemplate);
                    miniCard.transform.localPosition = firstCardPos + ((float)i * cardOffset);
                    NGUITools.MakePixelPerfect(miniCard.transform);
                    miniCards.Add(miniCard);
                }
                UnitCardHelper.CustomizeMircoCard(miniCard, Stack.Units[i]);
                NGUITools.SetActive(miniCard, true);
            }
            // then hide the not needed cards
            for (int i = Stack.NumUnits; i < miniCards.Count; ++i)
            {
                NGUITools.SetActive(miniCards[i], false);
            }
        }

        private void ClickHandler(GameObject go)
        {
            // Clicks only act on the Game screen; elsewhere they are ignored.
            if (UIManager.CurrentScreen == UIManager.Screen.Game)
            {
                // The stack is selected both in the list display and in StackUIManager.
                ListDisplay.SelectStack(Stack);
                Sound2D.PlayUI("DefaultButton");

                // The camera is pointed at the stack's world position while keeping its current
                // rotation.
                Vector3 LookDir = CameraController.Instance.gameObject.transform.eulerAngles;
                CameraController.Instance.LookAt(Stack.WorldPos, LookDir, 200f, false);

                StackUIManager.SelectStack(Stack);
            }
        }

        private void DoubleClickHandler(GameObject go)
        {
        }
    }
}
