/*
 * Builds the building cards shown on the city construction panel, and keeps reusable groups of
 * those cards. BuildingCardHelper first captures template sprites from a card holder. It then
 * copies them onto new card objects and recolours them for a given building type. BuildingGroup
 * copies a background template, puts one clickable card on each slot blank, and keeps static
 * pools: small and large groups, plus a single special group. IdentifyCardTemplateElements must
 * run before BuildingGroup.Init, because building a group creates cards from the helper's
 * templates and sizes. Groups are handed out by CreateOrAllocateGroup or AllocateSpecialGroup,
 * filled by Activate and returned by Release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// Utility class to handle a building card template
    /// </summary>
    static class BuildingCardHelper
    {
        /// <summary>
        /// Copied from the "Icon Building" sprite in IdentifyCardTemplateElements, so they stay
        /// zero until it runs. CreateBuildingCards uses the width and height to size each card's
        /// collider.
        /// </summary>
        public static int CardWidth;
        public static int CardHeight;
        public static Vector3 CardOffset;

        /// <summary>
        /// Filled by IdentifyCardTemplateElements; AddCardSprites copies each of these onto every
        /// new card, so identification has to happen first.
        /// </summary>
        private static UISprite typeTemplate;
        private static UISprite cardBaseTemplate;
        private static UISprite levelTemplate;
        private static UISprite statusTemplate;
        private static UISprite fillTemplete;
        private static UILabel turnsLabelTemplate;

        /// <summary>
        /// Scans every UISprite under the holder, inactive ones included, and assigns it to a
        /// template field by its GameObject name. Unlisted names only produce a warning, and a
        /// repeated name lets the later sprite replace the earlier one. The turns label is simply
        /// the first UILabel found, so the holder must contain at least one label or the [0] index
        /// throws.
        /// </summary>
        public static void IdentifyCardTemplateElements(GameObject cardHolder)
        {
            UISprite[] sprites = cardHolder.GetComponentsInChildren<UISprite>(true);
            foreach (UISprite sprite in sprites)
            {
                string name = sprite.gameObject.name;
                switch (name)
                {
                    case "Sprite (Building Type)":  typeTemplate = sprite; break;
                    case "Sprite (Icon Building)":
                        cardBaseTemplate = sprite;
                        // The card's footprint comes from this base sprite alone, and its local
                        // position becomes the reference offset that AddCardSprites subtracts from
                        // the copied widgets.
                        CardWidth = sprite.width;
                        CardHeight = sprite.height;
                        CardOffset = sprite.transform.localPosition;
                        break;
                    case "Sprite (Building Level)": levelTemplate = sprite; break;
                    case "Sprite (Building Status)": statusTemplate = sprite; break;
                    case "Sprite (BuildingProgressTint)": fillTemplete = sprite; break;
                    default:
                        MyDebug.Warning("UI", "Unknown Building Card Template item " + name);
                        break;
                }
            }

            turnsLabelTemplate = cardHolder.GetComponentsInChildren<UILabel>(true)[0];
        }

        /// <summary>
        /// Depth -1 keeps the template depths unchanged, and no turns label is added.
        /// </summary>
        internal static void AddCardSprites(GameObject dummyObj)
        {
            AddCardSprites(dummyObj, -1, false);
        }

        /// <summary>
        /// Adds children named "Type", "Level", "Status", "Progress", optionally "Turns", and
        /// finally "Base"; CustomizeCard later finds the parts by these names. When depth is not
        /// -1, the overlays get depth+1 and the base gets depth, so the base draws beneath them.
        /// For example, BuildingGroup passes 12, which puts the overlays at 13 and the base at 12.
        /// </summary>
        internal static void AddCardSprites(GameObject dummyObj, int depth, bool needTurnsLabel)
        {
            List<UIWidget> widgets = new List<UIWidget>();

            widgets.Add(NGUIUtils.AddCardItem(dummyObj, typeTemplate, "Type"));
            widgets.Add(NGUIUtils.AddCardItem(dummyObj, levelTemplate, "Level"));
            widgets.Add(NGUIUtils.AddCardItem(dummyObj, statusTemplate, "Status"));
            widgets.Add(NGUIUtils.AddCardItem(dummyObj, fillTemplete, "Progress"));
            if (needTurnsLabel)
            {
                widgets.Add(NGUIUtils.AddCardLabel(dummyObj, turnsLabelTemplate, "Turns"));
            }
            if (depth != -1)
            {
                // Shift all the other parts up the depth stack
                foreach (UIWidget widget in widgets)
                {
                    widget.depth = depth + 1;
                }
            }

            // The base is created after the depth loop but still joins the list, so the offset
            // pass below shifts it by the same CardOffset as the overlays.
            UISprite sprite = NGUIUtils.AddCardItem(dummyObj, cardBaseTemplate, "Base");
            widgets.Add(sprite);

            // Now adjust offsets so this uses the same reference point as other widgets
            NGUIUtils.OffsetWidgetPositions(widgets, CardOffset);

            if (depth != -1)
            {
                sprite.depth = depth;
            }
        }

        /// <summary>
        /// Looks up the parts by child name, so the card must have been built by AddCardSprites.
        /// Type, Level and Status are used directly. The turns label and progress fill are checked
        /// for null, so a card built without a turns label just skips that step.
        /// </summary>
        internal static void CustomizeCard(GameObject card, BuildingType bt, int turns, float progress, bool damaged)
        {
            UISprite typeWidget = card.GetComponentInChild<UISprite>("Type");
            string cardType = bt.CardIconName;
            typeWidget.spriteName = cardType;
            NGUIUtils.SizeFromAtlas(typeWidget);

            UISprite levelWidget = card.GetComponentInChild<UISprite>("Level");
            // The minor icon is optional. An empty or null name hides the level widget, so a
            // reused card does not keep showing an icon from an earlier building type.
            if (!string.IsNullOrEmpty(bt.CardMinorIconName))
            {
                levelWidget.spriteName = bt.CardMinorIconName;
                NGUIUtils.SizeFromAtlas(levelWidget);
                levelWidget.enabled = true;
            }
            else
            {
                levelWidget.enabled = false;
            }

            UISettings settings = UISettings.Instance;
            Color32 background;
            // BuildingLevel is zero-based. 0 and 1 pick the first two colours; 2, or any other
            // value including a negative one, falls to the level 3 colour.
            switch (bt.BuildingLevel)
            {
                case 0: background = settings.colorBCard_Level1; break;
                case 1: background = settings.colorBCard_Level2; break;
                case 2:
                default:
                    background = settings.colorBCard_Level3; break;
            }
            
            // Only the type icon is tinted with the level colour; the base sprite keeps its
            // template colour.
            typeWidget.color = background;

            UISprite statusWidget = card.GetComponentInChild<UISprite>("Status");
            statusWidget.enabled = damaged;

            UILabel turnsLabel = card.GetComponentInChild<UILabel>("Turns");
            if(turnsLabel != null)
            {
                // 0 hides the label, a negative count shows "--", and a positive count shows the
                // number: -1 gives "--" and 3 gives "3". BuildingGroup always passes 0, and its
                // cards have no Turns label anyway.
                if(turns == 0)
                {
                    turnsLabel.enabled = false;
                }
                else 
                {
                    turnsLabel.enabled = true;
                    if (turns < 0)
                    {
                        turnsLabel.text = "--";
                    }
                    else
                    {
                        turnsLabel.text = turns.ToString();
                    }
                }
            }

            UISprite fillWidget = card.GetComponentInChild<UISprite>("Progress");
            if (fillWidget != null)
            {
                // Used directly as the NGUI fill fraction, so it is expected in 0..1. Groups pass
                // 0 for plain types, 1 for intact facilities and 0.5 for damaged ones.
                fillWidget.fillAmount = progress;
                Color32 fill;
                switch (bt.BuildingLevel)
                {
                    case 0: fill = settings.colorBCardFill_Level1; break;
                    case 1: fill = settings.colorBCardFill_Level2; break;
                    case 2:
                    default:
                        fill = settings.colorBCardFill_Level3; break;
                }
                fillWidget.color = fill;
            }

        }
    }

    /// <summary>
    /// Stores one of the 4 building groups that INTERNAL builds on the construction tab.
    /// This class is repurposed because the number of building types you can build is defined
    /// by technology, and NGUI complains about using the same widgets to create a variety of 
    /// numbers of building cards. 
    /// </summary>
    class BuildingGroup
    {
        /// <summary>
        /// Depth layout inside a group: background 10, other copied template sprites including slot
        /// blanks 11, card bases 12, card overlays and the group label 13.
        /// </summary>
        private const int baseDepth = 10;

        public Vector2 Size;
        public GameObject RootObject;

        /// <summary>
        /// Taken from a static counter on each construction, including the special group; released
        /// groups keep their tag.
        /// </summary>
        public readonly int UniqueTag;

        protected GameObject labelObject;

        protected GameObject backgroundObject;
        private UILabel label;

        // Offset from the base coordinate (top left) of the panel to the widget position
        protected Vector3 bgOffset;

        /// <summary>
        /// Dummy parent objects from the loaded prefabs, whose direct children CreateParts copies;
        /// set by Init.
        /// </summary>
        protected static GameObject bgTemplate;
        protected static GameObject bg2Template;
        protected static GameObject bgSpecialTemplate;

        /// <summary>
        /// These lists are parallel by index: slot blank i, card object i and card component i all
        /// sit at the same position.
        /// </summary>
        protected List<GameObject> slotBlankObjects = new List<GameObject>();
        protected List<GameObject> buildingCardObjects = new List<GameObject>();
        protected List<UISprite> slotBlanks = new List<UISprite>();

        protected List<BuildingCard> buildingCards = new List<BuildingCard>();

        /// <summary>
        /// The index into BuildingTypes matches the card index, which SetAvailable and IsAvailable
        /// rely on. Both lists are null while the group is deactivated.
        /// </summary>
        public List<BuildingType> BuildingTypes;
        public List<Facility> Buildings;

        /// <summary>
        /// Count of "Sprite (Icon Building)" children in the template; Release compares it with
        /// smallPoolSize to pick the pool to return to.
        /// </summary>
        public int NumSlots;

        // Storage for the pools of building cards we use to allocate groups
        private static SpecialBuildingGroup specialGroup;
        private static int nextTag = 0;
        /// <summary>
        /// Free groups waiting for reuse; allocation takes from the end. allocatedPools collects
        /// each group handed out by CreateOrAllocateGroup.
        /// </summary>
        private static List<BuildingGroup> smallPools = new List<BuildingGroup>();
        private static List<BuildingGroup> largePools = new List<BuildingGroup>();
        private static List<BuildingGroup> allocatedPools = new List<BuildingGroup>();
        private static int smallPoolSize;
        private static int largePoolSize;
        /// <summary>
        /// Slot count of the large template, set once by InitGroupPools; a request above it still
        /// gets a large group with only this many cards.
        /// </summary>
        public static int MaxPoolSize;

        private static bool specialGroupAllocated = false;

        /// <summary>
        /// Reads the size and offset from the background sprite, creates an empty root under the
        /// parent and copies the template parts into it. bgOffset has to be set before CreateParts,
        /// which subtracts it. The group starts inactive until Activate.
        /// </summary>
        public BuildingGroup(GameObject template, GameObject parent)
        {
            UniqueTag = nextTag++;

            UISprite bgWidget = ObjectHelper.GetComponentInChild<UISprite>(template, "SlicedSprite (G_SlicedScrollPosition)");
            Size = new Vector2(bgWidget.width, bgWidget.height);
            bgOffset = bgWidget.transform.localPosition;

            RootObject = NGUITools.AddChild(parent);
            RootObject.name = "Building Group Root";
            RootObject.SetLocalZ(-2);

            CreateParts(template);

            NGUITools.SetActive(RootObject, false);
        }

        /// <summary>
        /// Fills cards in list order: slot i shows types[i] with no progress and no damage, and
        /// slots past the end of the list show the blank placeholder. For example, 3 types in a
        /// 4-slot group show cards 0 to 2 and a blank at 3. Types beyond NumSlots stay in
        /// BuildingTypes but get no card.
        /// </summary>
        public virtual void Activate(float yPos, string name, List<BuildingType> types)
        {
            BuildingTypes = types;
            Buildings = null;
            for (int i = 0; i < slotBlankObjects.Count; i++)
            {
                if (i < types.Count)
                {
                    EnableCard(i, types[i], 0, 0, false);
                }
                else
                {
                    DisableCard(i);
                }
            }
            ActivateCommon(yPos, name);
        }

        /// <summary>
        /// Same slot filling, but from existing facilities. BuildingTypes is rebuilt from each
        /// facility's Type so that its indices still match Buildings and the cards.
        /// </summary>
        public virtual void Activate(float yPos, string name, List<Facility> buildings)
        {
            Buildings = buildings;
            var builds = new List<BuildingType>(buildings.Count);
            foreach (Facility building in buildings)
            {
                builds.Add(building.Type);
            }
            BuildingTypes = builds;
            for (int i = 0; i < slotBlankObjects.Count; i++)
            {
                if (i < buildings.Count)
                {
                    // A damaged facility shows a half fill plus the status sprite; an intact one
                    // is fully filled.
                    float progress = buildings[i].IsDamaged ? 0.5f : 1;
                    EnableCard(i, buildings[i].Type, 0, progress, buildings[i].IsDamaged);
                }
                else
                {
                    DisableCard(i);
                }
            }
            ActivateCommon(yPos, name);
        }

        /// <summary>
        /// After this, BuildingTypes is null, so SetAvailable and IsAvailable need a fresh Activate
        /// first. Release calls this before pooling.
        /// </summary>
        public void Deactivate()
        {
            Buildings = null;
            BuildingTypes = null;
            NGUITools.SetActive(RootObject, false);
        }

        /// <summary>
        /// index is a card index, the same as an index into BuildingTypes.
        /// </summary>
        public void SetCardSelected(int index, bool toggle)
        {
            buildingCards[index].Select(toggle);
        }

        /// <summary>
        /// Finds the card through BuildingTypes.IndexOf, so a type not shown here is ignored, and a
        /// duplicated type only affects its first card.
        /// </summary>
        public void SetAvailable(BuildingType bt, bool toggle)
        {
            int idx = BuildingTypes.IndexOf(bt);
            if (idx == -1)
            {
                return;
            }
            buildingCards[idx].Greyed = !toggle;
        }

        /// <summary>
        /// Returns false both for a type not in the group and for a greyed card.
        /// </summary>
        public bool IsAvailable(BuildingType bt)
        {
            int idx = BuildingTypes.IndexOf(bt);
            if (idx == -1)
            {
                return false;
            }
            return !buildingCards[idx].Greyed;
        }

        /// <summary>
        /// Loads the three segment prefabs, keeps each one's dummy child as a template, then primes
        /// the pools. Group construction builds cards from BuildingCardHelper's templates, so that
        /// helper must be initialised first.
        /// </summary>
        public static void Init(GameObject poolParent)
        {
            // Load the template from resources
            // The "template" consists of a dummy object plus 2 "actual" children
            // The dummy object's dimensions determine the size of the widget
            string templateName = string.Concat("UI/Panels/UI_Buildings_Template/Panel_TopBuildingSegment");
            GameObject template = CreateHUD.LoadTemplatePanel(templateName);

            // Take the dimensions from the dummy (or invisible) part of the prefab
            bgTemplate = ObjectHelper.GetChildByName(template, "Dummy TopBuildingSegment", false);

            string template2Name = string.Concat("UI/Panels/UI_Buildings_Template/Panel_TopBuildingx2Segment");
            GameObject template2 = CreateHUD.LoadTemplatePanel(template2Name);
            bg2Template = ObjectHelper.GetChildByName(template2, "Dummy TopBuildingx2Segment", false);

            // The final one has a more complex set of backgrounds
            string specialTemplateName = string.Concat("UI/Panels/UI_Buildings_Template/Panel_TopBuildingSegmentSpecial");
            GameObject specialTemplate = CreateHUD.LoadTemplatePanel(specialTemplateName);
            bgSpecialTemplate = ObjectHelper.GetChildByName(specialTemplate, "Dummy TopBuildingSegment", false);

            // Prime the pool
            InitGroupPools(poolParent);
        }

        // Deallocate a group, but don't really destroy our child gameObjects
        // In fact, leave the building group parented where it was (I think it's slightly
        // more convenient this way, althoug we need to re-parent when we reuse a pooled template)
        public static void Release(BuildingGroup bg)
        {
            bg.Deactivate();
            // The special group only frees its allocation flag. A group whose NumSlots equals
            // smallPoolSize goes back to the small pool, and any other group to the large pool.
            if (bg == specialGroup)
            {
                specialGroupAllocated = false;
            }
            else if (bg.NumSlots == smallPoolSize)
            {
                smallPools.Add(bg);
            }
            else
            {
                largePools.Add(bg);
            }
        }

        /// <summary>
        /// Up to smallPoolSize slots gets a small group, and anything more gets a large one. For
        /// example, if the small template had 4 slots, a request for 3 would be small and a request
        /// for 6 large. A pooled group is reused last-in first-out, and a new one is built under
        /// parent only when its pool is empty.
        /// </summary>
        public static BuildingGroup CreateOrAllocateGroup(int numSlots, GameObject parent)
        {
            BuildingGroup bg;
            if (numSlots <= smallPoolSize)
            {
                if (smallPools.Count > 0)
                {
                    bg = smallPools[smallPools.Count - 1];
                    allocatedPools.Add(bg);
                    smallPools.Remove(bg);
                }
                else
                {
                    bg = new BuildingGroup(bgTemplate, parent);
                    allocatedPools.Add(bg);
                }
            }
            else
            {
                if (largePools.Count > 0)
                {
                    bg = largePools[largePools.Count - 1];
                    allocatedPools.Add(bg);
                    largePools.Remove(bg); 
                }
                else
                {
                    bg = new BuildingGroup(bg2Template, parent);
                    allocatedPools.Add(bg);
                }
            }

            // Pooled groups keep the parent they last had, or the pool parent, so they are moved
            // only when it differs.
            if (bg.RootObject.transform.parent != parent.transform)
            {
                bg.RootObject.transform.parent = parent.transform;
            }

            return bg;
        }

        /// <summary>
        /// Only one special group exists, created in InitGroupPools. The assert catches a second
        /// allocation before Release clears the flag, and the same instance is returned every time.
        /// </summary>
        public static SpecialBuildingGroup AllocateSpecialGroup(GameObject parent)
        {
            MyDebug.Assert(!specialGroupAllocated, "UI", "Special group already allocated");
            SpecialBuildingGroup bg = specialGroup;
            specialGroupAllocated = true;
            if (bg.RootObject.transform.parent != parent.transform)
            {
                bg.RootObject.transform.parent = parent.transform;
            }
            return bg;
        }

        /// <summary>
        /// Copies only the template's direct children, keeping their names and scale. Every sprite
        /// starts at depth 11, and the background and label are then overridden. Slot blanks are
        /// collected in child order, which fixes the slot numbering. If both label names are
        /// present, the later child becomes the group label.
        /// </summary>
        private void CreateParts(GameObject template)
        {
            foreach (Transform child in template.transform)
            {
                GameObject go = NGUITools.AddChild(RootObject, child.gameObject);
                go.name = child.name;
                go.transform.localPosition = child.gameObject.transform.localPosition - bgOffset;
                go.transform.localScale = child.gameObject.transform.localScale;
                UISprite sprite = go.GetComponent<UISprite>();
                if (sprite != null)
                {
                    sprite.depth = baseDepth + 1;
                }
                switch (child.name)
                {
                    case "Label BuildingType":
                    case "Label BuildingOn":
                        labelObject = go;
                        label = go.GetComponent<UILabel>();
                        label.depth = baseDepth + 3;
                        break;
                    case "SlicedSprite (G_SlicedScrollPosition)":
                        backgroundObject = go;
                        sprite.depth = baseDepth;
                        break;
                    case "Sprite (Icon Building)":
                        slotBlankObjects.Add(go);
                        slotBlanks.Add(go.GetComponent<UISprite>());
                        break;
                }
            }
            NumSlots = slotBlankObjects.Count;
            CreateBuildingCards();
        }

        /// <summary>
        /// Creates one card per slot blank at the blank's position. Each card gets a collider of
        /// the helper's card size, sprites at depths 12 and 13, no turns label, click handlers and
        /// dragging turned off.
        /// </summary>
        private void CreateBuildingCards()
        {
            buildingCardObjects = new List<GameObject>(NumSlots);
            buildingCards = new List<BuildingCard>(NumSlots);
            for (int i = 0; i < NumSlots; i++)
            {
                GameObject obj = NGUITools.AddChild(RootObject);
                obj.name = "Building Type Card " + i.ToString();
                obj.transform.localPosition = slotBlankObjects[i].transform.localPosition;
                BoxCollider coll = obj.AddComponent<BoxCollider>();
                coll.size = new Vector3(BuildingCardHelper.CardWidth, BuildingCardHelper.CardHeight, 0);
                BuildingCardHelper.AddCardSprites(obj, baseDepth + 2, false);
                BuildingCard bc = obj.AddComponent<BuildingCard>();
                buildingCards.Add(bc);
                bc.Init(true);
                bc.Clicked += bc_Clicked;
                bc.RightClicked += bc_RightClicked;
                bc.CanDrag = false;
                buildingCardObjects.Add(obj);
            }
        }

        /// <summary>
        /// Right clicks on greyed cards are dropped. Left clicks are forwarded whether or not the
        /// card is greyed.
        /// </summary>
        private void bc_RightClicked(BuildingCard bc, bool modifier)
        {
            int index = buildingCards.IndexOf(bc);
            if (this.buildingCards[index].Greyed)
            {
                return;
            }
            
            InternalBuildings.GroupCardRightClicked(this, index);
        }

        private void bc_Clicked(BuildingCard bc, bool modifier)
        {
            int index = buildingCards.IndexOf(bc);
            // Passes the opposite of the card's current selection, so clicking a selected card
            // requests deselection; the card's own state is not changed here.
            InternalBuildings.SelectBuildingType(this, index, !bc.Selected);
        }

        protected void ActivateCommon(float yPos, string name)
        {
            // label stays null when the template has no child named "Label BuildingType" or "Label
            // BuildingOn", as with the special template, so the name is then ignored.
            if (label != null)
            {
                label.text = name;
            }
            RootObject.SetLocalY(yPos);
            NGUITools.SetActive(RootObject, true);
        }

        /// <summary>
        /// Resets selection and greying along with the contents, because pooled groups keep card
        /// state from their previous use. The slot blank underneath is hidden.
        /// </summary>
        protected void EnableCard(int n, BuildingType type, int turns, float progress, bool damaged)
        {
            buildingCardObjects[n].EnableObjectAndSprites(true);
            BuildingCardHelper.CustomizeCard(buildingCardObjects[n], type, turns, progress, damaged);
            buildingCards[n].Building = type;
            buildingCards[n].Select(false);
            buildingCards[n].Greyed = false;
            slotBlanks[n].enabled = false;
        }

        /// <summary>
        /// Hides the card and shows the blank placeholder; the card's Building value is left as it
        /// was.
        /// </summary>
        protected void DisableCard(int n)
        {
            buildingCardObjects[n].EnableObjectAndSprites(false);
            slotBlanks[n].enabled = true;
        }

        /// <summary>
        /// Builds one group of each kind at startup. The pool thresholds come from these first
        /// instances, so they depend on how many slot blanks each prefab holds.
        /// </summary>
        private static void InitGroupPools(GameObject poolParent)
        {
            BuildingGroup bg0 = new BuildingGroup(bgTemplate, poolParent);
            smallPools.Add(bg0);
            smallPoolSize = bg0.NumSlots;
            BuildingGroup bg1 = new BuildingGroup(bg2Template, poolParent);
            largePools.Add(bg1);
            largePoolSize = bg1.NumSlots;
            specialGroup = new SpecialBuildingGroup(bgSpecialTemplate, poolParent);
            MaxPoolSize = largePoolSize;
        }
    }


    /// <summary>
    /// Special group whose cards are placed by building category into fixed slots, not in list
    /// order.
    /// </summary>
    class SpecialBuildingGroup : BuildingGroup
    {
        /// <summary>
        /// Fixed ranges: palace slot 0, defence slots 1 to 3, city slot 4. The special template
        /// therefore needs at least five slot blanks.
        /// </summary>
        private const int firstPalaceSlot = 0;
        private const int numPlaceSlots = 1;
        private const int firstDefenseSlot = 1;
        private const int numDefenseSlots = 3;
        private const int firstCitySlot = 4;
        private const int numCitySlots = 1;

        private int nextPalaceSlot;
        private int nextDefenseSlot;
        private int nextCitySlot;

        public SpecialBuildingGroup(GameObject template, GameObject parent)
            : base(template, parent)
        {
            // Initialize the labels for the special building group
            UILabel[] labels = this.RootObject.GetComponentsInChildren<UILabel>(true);
            foreach (UILabel label in labels)
            {
                switch (label.name)
                {
                    case "Label BuildingTypePalaces":
                        label.text = StringDB.LOC[9]; break;
                    case "Label BuildingTypeDefences":
                        label.text = StringDB.LOC[10]; break;
                    case "Label BuildingTypeUpgrade":
                        label.text = StringDB.LOC[11]; break;
                    default:
                        MyDebug.Warning("UI", "Unexpected label in special building template " + label.name);
                        break;
                }
            }
        }

        /// <summary>
        /// BuildingTypes is pre-filled with nulls so each index matches its slot, and the counters
        /// are reset for this activation. For example, [Wall, Palace, Tower] puts Palace in slot 0,
        /// Wall in 1 and Tower in 2, leaving slots 3 and 4 blank. Types with no category or no free
        /// room are logged and skipped.
        /// </summary>
        public void Activate(float yPos, List<BuildingType> types)
        {
            Buildings = null;
            BuildingTypes = new List<BuildingType>(this.NumSlots);
            for (int i = 0; i < this.NumSlots; i++)
            {
                BuildingTypes.Add(null);
            }
            InitSlotAllocation();

            foreach (BuildingType bt in types)
            {
                int slot = GetSlotForType(bt);
                if (slot != -1)
                {
                    BuildingTypes[slot] = bt;
                }
            }

            for (int i = 0; i < slotBlankObjects.Count; i++)
            {
                if (BuildingTypes[i] != null)
                {
                    EnableCard(i, BuildingTypes[i], 0, 0, false);
                }
                else
                {
                    DisableCard(i);
                }
            }
            ActivateCommon(yPos, string.Empty);
        }

        /// <summary>
        /// Same placement as above, with Buildings kept parallel to BuildingTypes so each filled
        /// slot can read its facility's damage state.
        /// </summary>
        public void Activate(float yPos, List<Facility> buildings)
        {
            Buildings = null;
            BuildingTypes = new List<BuildingType>(this.NumSlots);
            Buildings = new List<Facility>(this.NumSlots);
            for (int i = 0; i < this.NumSlots; i++)
            {
                BuildingTypes.Add(null);
                Buildings.Add(null);
            }
            InitSlotAllocation();

            foreach (Facility building in buildings)
            {
                int slot = GetSlotForType(building.Type);
                if (slot != -1)
                {
                    BuildingTypes[slot] = building.Type;
                    Buildings[slot] = building;
                }
            }

            for (int i = 0; i < slotBlankObjects.Count; i++)
            {
                if (BuildingTypes[i] != null)
                {
                    float progress = Buildings[i].IsDamaged ? 0.5f : 1;
                    EnableCard(i, BuildingTypes[i], 0, progress, Buildings[i].IsDamaged);
                }
                else
                {
                    DisableCard(i);
                }
            }

            ActivateCommon(yPos, string.Empty);
        }

        /// <summary>
        /// Returns the next free slot in the type's range and advances that range's counter, or -1
        /// after logging an error. The palace flag is checked first, so a palace type never takes a
        /// defence or city slot. For example, a fourth wall or tower finds nextDefenseSlot at 4; 4
        /// - 1 = 3 is not below 3, so it gets -1.
        /// </summary>
        private int GetSlotForType(BuildingType bt)
        {
            if (bt.PalaceSlot)
            {
                if (nextPalaceSlot < numPlaceSlots)
                {
                    return nextPalaceSlot++;
                }
                else
                {
                    MyDebug.Error("UI", "Too many palace slots needed in special template");
                }
            }
            else if(bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall ||
                bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower)
            {
                if (nextDefenseSlot - firstDefenseSlot < numDefenseSlots)
                {
                    return nextDefenseSlot++;
                }
                else
                {
                    MyDebug.Error("UI", "Too many defence slots needed in special template");
                }
            }
            else if(bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityLevel ||
                bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade)
            {
                if (nextCitySlot - firstCitySlot < numCitySlots)
                {
                    return nextCitySlot++;
                }
                else
                {
                    MyDebug.Error("UI", "Too many city slots needed in special template");
                }
            }
            else
            {
                MyDebug.Error("UI", "Unsuitable building type in special template " + bt.ID);
            }
            return -1;
        }

        /// <summary>
        /// Has to run at the start of each activation, otherwise the counters would carry over from
        /// the previous fill and slots would be lost.
        /// </summary>
        private void InitSlotAllocation()
        {
            nextPalaceSlot = firstPalaceSlot;
            nextDefenseSlot = firstDefenseSlot;
            nextCitySlot = firstCitySlot;
        }
    }
}
