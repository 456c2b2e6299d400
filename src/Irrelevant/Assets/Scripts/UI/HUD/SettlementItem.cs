/*
 * Builds and refreshes one list row per settlement of the current player in the HUD, drawing its
 * state as icons, colors and labels, and answers clicks, double clicks and tooltips on that row.
 * Init must run first: it loads the row template and adds colliders to its child widgets, so every
 * copy made later can take input. CreateList reuses rows that Release put in a shared static free
 * list and makes new ones from the template only when that list is empty, then fills each row
 * through Update. The handlers act on the Settlement stored by the last Update call. Parts of the
 * tooltip text read which indicator sprites that Update enabled.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    class SettlementItem : ListItem
    {
        /// <summary>
        /// Set by Update. All three handlers act on this value, so a row taken from the free list
        /// shows and acts on its new settlement only after Update has run.
        /// </summary>
        public Settlement Settlement;

        UISprite popIcon;
        UISprite popArrowIcon;
        UISprite farmIcon;
        UISprite clearingIcon;
        UISprite roadIcon;
        UISprite buildingIcon;
        UISprite siegeIcon;
        UISprite warningIcon;
        UISprite capitalBorder;
        UISprite categorySprite;
        UISprite statusGradient;

        UILabel nameLabel;
        UILabel populationLabel;

        UISprite settlerAvailable;

        UISprite leftUpdgradeWarning;
        UISprite rightUpgradeWarning;
        UISprite canUpgradeIndicator;

        /// <summary>
        /// Set by Init and copied by the constructor, so Init must run before any row is created.
        /// </summary>
        static GameObject template;
        /// <summary>
        /// Holds rows handed back by Release, hidden but still under their old parent. The list is
        /// shared by every row, and CreateList takes rows from its end.
        /// </summary>
        static List<SettlementItem> freeList = new List<SettlementItem>();

        public static void Init()
        {
            var bgPanel = CreateHUD.LoadTemplatePanel("UI/Panels/UI_ListPanelTemplate/Panel_ListViewTemplateCities");

            // Only the row object inside the panel is kept as the template; the panel itself is
            // not stored.
            template = bgPanel.GetChildByName("Dummy_ListViewTemplateCities");

            // Colliders go on the template itself, so each row copied from it afterwards already
            // has them.
            AddColliders();
        }

        public static List<ListItem> CreateList(GameObject container)
        {
            var newItems = new List<ListItem>();

            // Makes one row per settlement the current player owns. If the player owns none, the
            // result is an empty list.
            foreach (var set in Settlement.OfPlayer(GameController.CurrentPlayer))
            {
                SettlementItem newItem = null;

                if (freeList.Count > 0)
                {
                    // Taking the last element means no other entries shift when it is removed.
                    var idx = freeList.Count - 1;
                    newItem = freeList[idx];
                    freeList.RemoveAt(idx);
                    // A pooled row may still sit under an earlier container, so it is moved under
                    // this one and shown again.
                    newItem.gameObject.transform.parent = container.transform;
                    NGUITools.SetActive(newItem.gameObject, true);
                }
                else
                {
                    newItem = new SettlementItem(container);
                }

                // Selection is cleared before Update, because Update reads Selected when it sets
                // the selected sprite.
                newItem.Select(false);
                newItem.Update(set);

                newItems.Add(newItem);
            }

            // SortList has an empty body, so rows stay in the order that Settlement.OfPlayer
            // yields them.
            SortList(newItems);

            return newItems;
        }

        public static void SortList(List<ListItem> items)
        {
        }

        /// <summary>
        /// Sets every indicator on the row from the settlement's current state. Run it whenever a
        /// row is bound to a settlement, since the handlers and the tooltip use the stored
        /// Settlement and the enabled flags set here.
        /// </summary>
        public void Update(Settlement set)
        {
            Settlement = set;

            nameLabel.text = set.Name;
            selectedSprite.enabled = Selected;

            // Levels 0 and 1 have their own icons. Any other level, including one above 2 or below
            // 0, gets the large-city icon.
            if (set.SettlementDescription.Level == 0)
                NGUIUtils.SetSpritePerfectly(icon, "G_Icon_List_Town_01");
            else if (set.SettlementDescription.Level == 1)
                NGUIUtils.SetSpritePerfectly(icon, "G_Icon_List_City_01");
            else
                NGUIUtils.SetSpritePerfectly(icon, "G_Icon_List_CityLarge_01");

            // The border shows only when the owner's capital is this settlement.
            capitalBorder.enabled = set.Owner.Capital == set;

            populationLabel.text = set.PopManager.TotalPopulation.ToString();

            var projectedPopChange = set.PopManager.GetProjectedGrowthRate();

            // A band of 0.02 either side of zero counts as steady. For example, -0.01 shows steady
            // and -0.03 shows decrease; exactly 0.02 fails the second test and shows increase.
            if (projectedPopChange < -0.02f)
                NGUIUtils.SetSpritePerfectly(popArrowIcon, "G_Icon_List_PopDecrease_01");
            else if (projectedPopChange < 0.02f)
                NGUIUtils.SetSpritePerfectly(popArrowIcon, "G_Icon_List_PopSteady_01");
            else
                NGUIUtils.SetSpritePerfectly(popArrowIcon, "G_Icon_List_PopIncrease_01");

            // One building icon covers both the internal and the external build queue.
            var imprIconEnabled = set.InternalBuildQueue.Items.Count > 0 || set.ExternalBuildQueue.Items.Count > 0;
            buildingIcon.enabled = imprIconEnabled;

            farmIcon.enabled = set.FarmImprovementQueue.Items.Count > 0;
            roadIcon.enabled = set.RoadImprovementQueue.Items.Count > 0;
            clearingIcon.enabled = set.ClearanceImprovementQueue.Items.Count > 0;

            var nobleDanger = set.Unrest.IsNobleRevoltDanger();
            var peasantDanger = set.Unrest.IsPeasantRevoltDanger();

            var warning = nobleDanger || peasantDanger;

            var highNoble = set.Unrest.AnyNobleEffects();
            var highPeasant = set.Unrest.AnyPeasantEffects();

            // High unrest counts as a warning only when that group's revolt danger is not already
            // set. This keeps danger and warning apart for the gradient below.
            var nobleWarn = highNoble && !nobleDanger;
            var peasantWarn = highPeasant && !peasantDanger;

            // Any of the four unrest checks being true lights this icon, because each warn flag
            // only removes cases that the danger flags already cover.
            if (warning || nobleWarn || peasantWarn)
                warningIcon.enabled = true;
            else
                warningIcon.enabled = false;

            siegeIcon.enabled = SettlementHelper.TestEnemyInTerritory(set);

            int lvl = set.SettlementDescription.Level;

            // Level 2 maps to large, 1 to medium and anything else to small. So a level-3
            // settlement gets the large icon above but the small color here.
            var categoryColor = (Color)((lvl == 2) ? UISettings.Instance.ListSettlementLarge :
                                        (lvl == 1) ? UISettings.Instance.ListSettlementMedium :
                                        UISettings.Instance.ListSettlementSmall);

            categorySprite.color = categoryColor;

            bool danger = false, warn = false;

            // These thresholds differ from the arrow's. Growth of -0.25 gives danger, and -0.1
            // gives warning. Growth of -0.01 also gives warning, even though the arrow shows
            // steady.
            if (projectedPopChange < -0.2f)
                danger = true;
            else if (projectedPopChange < 0.0f)
                warn = true;

            if (nobleDanger || peasantDanger)
                danger = true;

            if (nobleWarn || peasantWarn)
                warn = true;

            // Danger wins when both flags hold.
            if (danger)
            {
                statusGradient.color = UISettings.Instance.ListSettlementDanger;
                statusGradient.enabled = true;
            }
            else if (warn)
            {
                statusGradient.color = UISettings.Instance.ListSettlementWarning;
                statusGradient.enabled = true;
            }
            else
            {
                statusGradient.enabled = false;
            }

            settlerAvailable.enabled = set.PopManager.TestCivilianRecPoolNotEmpty();

            var canUp = ConstructionHelper.SettlementCanUpgrade(set);
            var warnOvercrowding = set.PopManager.WarnOfOvercrowding;
            // Zero free slots, counted with argument false, means there is no room to build.
            var noSpace = set.GetNumFreeSlots(false) == 0;

            // When an upgrade is possible, exactly one style shows: the two arrows if space or
            // overcrowding blocks it, otherwise the single indicator. When no upgrade is possible,
            // none shows. The tooltip reads these flags back.
            leftUpdgradeWarning.enabled = canUp && (noSpace || warnOvercrowding);
            rightUpgradeWarning.enabled = canUp && (noSpace || warnOvercrowding);
            canUpgradeIndicator.enabled = canUp && !(noSpace || warnOvercrowding);
        }

        /// <summary>
        /// Hides the row and returns it to the shared pool. The object keeps its event
        /// subscriptions, so CreateList can reuse it without hooking them again.
        /// </summary>
        public override void Release()
        {
            NGUITools.SetActive(gameObject, false);
            freeList.Add(this);
        }

        /// <summary>
        /// Copies the template under parent and caches its named child widgets. The name strings
        /// must match children that exist in the template.
        /// </summary>
        SettlementItem(GameObject parent)
        {
            var newObj = NGUITools.AddChild(parent, template);
            NGUITools.SetActive(newObj, true);

            gameObject = newObj;

            background = newObj.GetComponentInChild<UISprite>("ButtonBG");
            selectedSprite = newObj.GetComponentInChild<UISprite>("ButtonSelected");
            icon = newObj.GetComponentInChild<UISprite>("Sprite (CityType)");
            popIcon = newObj.GetComponentInChild<UISprite>("Sprite (Icon Population)");
            popArrowIcon = newObj.GetComponentInChild<UISprite>("Sprite (Icon PopulationArrow)");
            siegeIcon = newObj.GetComponentInChild<UISprite>("Sprite (Icon StatusSiege)");
            farmIcon = newObj.GetComponentInChild<UISprite>("Sprite (Icon StatusImprovement)");
            buildingIcon = newObj.GetComponentInChild<UISprite>("Sprite (Icon StatusBuilding)");
            warningIcon = newObj.GetComponentInChild<UISprite>("Sprite (Icon StatusWarning)");
            clearingIcon = newObj.GetComponentInChild<UISprite>("Sprite (Icon StatusClearing)");
            roadIcon = newObj.GetComponentInChild<UISprite>("Sprite (Icon StatusRoad)");
            categorySprite = newObj.GetComponentInChild<UISprite>("Sprite (Category Gradient)");
            statusGradient = newObj.GetComponentInChild<UISprite>("Sprite (Status Gradient)");
            capitalBorder = newObj.GetComponentInChild<UISprite>("Sprite (Icon Capital)");
            settlerAvailable = newObj.GetComponentInChild<UISprite>("Sprite (SettlerAvailable)");
            leftUpdgradeWarning = newObj.GetComponentInChild<UISprite>("Sprite (UpgradeArrowLeft)");
            rightUpgradeWarning = newObj.GetComponentInChild<UISprite>("Sprite (UpgradeArrowRight)");
            canUpgradeIndicator = newObj.GetComponentInChild<UISprite>("Sprite (UpgradeArrowSimple)");

            nameLabel = newObj.GetComponentInChild<UILabel>("Label (Settlement Name)");
            populationLabel = newObj.GetComponentInChild<UILabel>("Label (Population)");

            // These five objects are made active here, so Update can control their visibility
            // through the enabled flag alone. The tooltip's isActiveAndEnabled checks also need
            // the object active.
            NGUITools.SetActive(capitalBorder.gameObject, true);
            NGUITools.SetActive(settlerAvailable.gameObject, true);
            NGUITools.SetActive(canUpgradeIndicator.gameObject, true);
            NGUITools.SetActive(leftUpdgradeWarning.gameObject, true);
            NGUITools.SetActive(rightUpgradeWarning.gameObject, true);

            // The background and every child that AddColliders gave a collider get the same three
            // handlers, so the whole row reacts alike. The handlers tell the children apart by the
            // GameObject passed in.
            EventListenerEx.Get(background.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(background.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(background.gameObject).onTooltip += ToolTipHandler;

            EventListenerEx.Get(icon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(popIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(popArrowIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(populationLabel.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(farmIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(buildingIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(warningIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(clearingIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(roadIcon.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(settlerAvailable.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(leftUpdgradeWarning.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(rightUpgradeWarning.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(canUpgradeIndicator.gameObject).onClick += ClickHandler;
            EventListenerEx.Get(siegeIcon.gameObject).onClick += ClickHandler;

            EventListenerEx.Get(icon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(popIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(popArrowIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(populationLabel.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(farmIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(buildingIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(warningIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(clearingIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(roadIcon.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(settlerAvailable.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(leftUpdgradeWarning.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(rightUpgradeWarning.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(canUpgradeIndicator.gameObject).onDoubleClick += DoubleClickHandler;
            EventListenerEx.Get(siegeIcon.gameObject).onDoubleClick += DoubleClickHandler;

            // ToolTipHandler branches on which object raised the event. The background has no
            // branch of its own and falls through to the final summary branch.
            EventListenerEx.Get(icon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(popIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(popArrowIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(populationLabel.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(farmIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(buildingIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(warningIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(clearingIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(roadIcon.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(settlerAvailable.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(leftUpdgradeWarning.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(rightUpgradeWarning.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(canUpgradeIndicator.gameObject).onTooltip += ToolTipHandler;
            EventListenerEx.Get(siegeIcon.gameObject).onTooltip += ToolTipHandler;
        }

        /// <summary>
        /// Lowers the background sprite's depth by one on each call, so the child widgets that get
        /// colliders sit above it.
        /// </summary>
        static void AddColliders()
        {
            var bgSprite = template.GetComponentInChild<UISprite>("ButtonBG");

            bgSprite.depth--;

            // These names match the constructor's lookups. The name label, capital border and both
            // gradients get no collider.
            var cityType = template.GetChildByName("Sprite (CityType)");
            cityType.AddCollider();
            var iconPop = template.GetChildByName("Sprite (Icon Population)");
            iconPop.AddCollider();
            var iconPopArrow = template.GetChildByName("Sprite (Icon PopulationArrow)");
            iconPopArrow.AddCollider();
            var labelPop = template.GetChildByName("Label (Population)");
            labelPop.AddCollider();
            var iconFarm = template.GetChildByName("Sprite (Icon StatusImprovement)");
            iconFarm.AddCollider();
            var iconBuilding = template.GetChildByName("Sprite (Icon StatusBuilding)");
            iconBuilding.AddCollider();
            var iconWarning = template.GetChildByName("Sprite (Icon StatusWarning)");
            iconWarning.AddCollider();
            var iconClearing = template.GetChildByName("Sprite (Icon StatusClearing)");
            iconClearing.AddCollider();
            var iconRoad = template.GetChildByName("Sprite (Icon StatusRoad)");
            iconRoad.AddCollider();
            var iconSiege = template.GetChildByName("Sprite (Icon StatusSiege)");
            iconSiege.AddCollider();
            var settlerAvailable = template.GetChildByName("Sprite (SettlerAvailable)");
            settlerAvailable.AddCollider();

            var leftUpgrade = template.GetChildByName("Sprite (UpgradeArrowLeft)");
            leftUpgrade.AddCollider();

            var rightUpgrade = template.GetChildByName("Sprite (UpgradeArrowRight)");
            rightUpgrade.AddCollider();

            var bottomUpgrade = template.GetChildByName("Sprite (UpgradeArrowSimple)");
            bottomUpgrade.AddCollider();
        }

        /// <summary>
        /// On the game screen, a right-button release opens the settlement. Any other click selects
        /// the settlement in the list, plays a sound and moves the camera to it. On the settlement
        /// screen, a click plays the sound and opens the settlement. On any other screen, nothing
        /// happens.
        /// </summary>
        void ClickHandler(GameObject go)
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game)
            {
                if (Input.GetMouseButtonUp(1))
                {
                    CityCommon.OpenForSettlement(Settlement);
                }
                else
                {
                    ListDisplay.SelectSettlement(Settlement);

                    Sound2D.PlayUI("DefaultButton");

                    // The camera's current rotation is passed along with the settlement's world
                    // position.
                    var eulerAngles = CameraController.Instance.gameObject.transform.eulerAngles;

                    CameraController.Instance.LookAt(Settlement.WorldPos, eulerAngles, 200f, false);
                }
            }
            else if (UIManager.CurrentScreen == UIManager.Screen.Settlement)
            {
                Sound2D.PlayUI("DefaultButton");

                CityCommon.OpenForSettlement(Settlement);
            }
        }

        /// <summary>
        /// Double clicks open the settlement only on the game screen; on any other screen they do
        /// nothing.
        /// </summary>
        void DoubleClickHandler(GameObject go)
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game)
                CityCommon.OpenForSettlement(Settlement);
        }

        /// <summary>
        /// Builds tooltip text for whichever child raised the event, from live settlement data plus
        /// the indicator flags set by Update. When show is false, the tooltip is only hidden.
        /// </summary>
        void ToolTipHandler(GameObject go, bool show)
        {
            // clear
            if (!show)
            {
                Custom.NGUI.OETooltip.Hide();
                return;
            }

            string text;

            // The city-type icon, the siege icon and all three upgrade sprites share one summary
            // tooltip.
            if (go == icon.gameObject || go == siegeIcon.gameObject || go == canUpgradeIndicator.gameObject || go == leftUpdgradeWarning.gameObject || go == rightUpgradeWarning.gameObject)
            {
                // The settlement is expected to hold a facility whose virtual type is CityLevel,
                // and that facility's screen name heads the text.
                var theCot = Settlement.Facilities.Find(x => { return x.Type.VirtualBuilding == BuildingType.VirtualBuildingType.CityLevel; });
                text = theCot.Type.ScreenName + "\n" + TextManager.TranslateFormatted("TT List City Icon", Settlement.NumSlotBuildings, Settlement.SettlementDescription.NumSlotBuildingsAllowed);

                int damagedBuildings = 0;

                // Damaged facilities are counted, skipping those with an external building and any
                // virtual ones. For example, two damaged ordinary buildings plus a damaged virtual
                // one give 2.
                foreach (var item in Settlement.Facilities)
                {
                    if (item.IsDamaged)
                    {
                        if (item.ExtBuilding != null || item.Type.IsVirtualBuilding)
                            continue;

                        damagedBuildings++;
                    }
                }

                if (damagedBuildings > 0)
                    text += "\n" + TextManager.TranslateFormatted("TT List Damaged Buildings", damagedBuildings);

                // Damaged wall pieces and damaged gates are added into one count.
                var damagedWalls = Settlement.GetNumWallsDamaged(WallProxy.WallPieceType.Wall) + Settlement.GetNumWallsDamaged(WallProxy.WallPieceType.Gate);

                if (damagedWalls > 0)
                    text += "\n" + TextManager.TranslateFormatted("TT List Damaged Walls", damagedWalls);

                if (GameController.CurrentPlayer.Capital == Settlement)
                    text += "\n" + TextManager.Translate("TT List Capital");

                // This reads the upgrade sprites' state from the last Update, so the text matches
                // the row. When both blocking reasons hold, overcrowding is named rather than lack
                // of space.
                if (canUpgradeIndicator.isActiveAndEnabled)
                {
                    text += "\n" + TextManager.Translate("TT Settlement May Upgrade");
                }
                else if (leftUpdgradeWarning.isActiveAndEnabled)
                {
                    if (Settlement.PopManager.WarnOfOvercrowding)
                        text += "\n" + TextManager.Translate("TT Settlement Overcrowded");
                    else if (Settlement.GetNumFreeSlots(false) == 0)
                        text += "\n" + TextManager.Translate("TT No Building Space");
                }

                if (siegeIcon.isActiveAndEnabled)
                    text += "\n" + TextManager.Translate("TT Enemy In Territory");
            }
            else if (go == populationLabel.gameObject)
            {
                text = TextManager.TranslateFormatted("TT List Population", Settlement.PopManager.TotalPopulation, Settlement.PopManager.MaxPopulation);
            }
            else if (go == settlerAvailable.gameObject)
            {
                text = TextManager.Translate("TT Settler Available");
            }
            else if (go == popArrowIcon.gameObject || go == popIcon.gameObject)
            {
                text = TextManager.TranslateFormatted("TT List Growth", Settlement.PopManager.GetProjectedGrowthRate());

                if (settlerAvailable.isActiveAndEnabled)
                    text += "\n\n" + TextManager.Translate("TT Settler Available Indicator");
            }
            else if (go == farmIcon.gameObject)
            {
                text = TextManager.TranslateFormatted("TT List Farms", Settlement.FarmImprovementQueue.Items.Count);
            }
            else if (go == buildingIcon.gameObject)
            {
                // The internal queue line comes first. With several items, the first item's name
                // is shown with the count of the rest; three queued items give the first name and
                // 2.
                text = string.Empty;

                if (Settlement.InternalBuildQueue.Items.Count != 0)
                {
                    if (Settlement.InternalBuildQueue.Items.Count == 1)
                    {
                        text = TextManager.TranslateFormatted("TT List Building Internal 1", Settlement.InternalBuildQueue.Items[0].Building.ScreenName);
                    }
                    else
                    {
                        text = TextManager.TranslateFormatted("TT List Building Internal 2", Settlement.InternalBuildQueue.Items[0].Building.ScreenName, Settlement.InternalBuildQueue.Items.Count - 1);
                    }
                }

                if (Settlement.ExternalBuildQueue.Items.Count != 0)
                {
                    // A newline is added only when an internal line already exists.
                    if (text != string.Empty)
                        text += "\n";

                    if (Settlement.ExternalBuildQueue.Items.Count == 1)
                    {
                        text += TextManager.TranslateFormatted("TT List Building External 1", Settlement.ExternalBuildQueue.Items[0].Building.ScreenName);
                    }
                    else
                    {
                        text += TextManager.TranslateFormatted("TT List Building External 2", Settlement.ExternalBuildQueue.Items[0].Building.ScreenName, Settlement.ExternalBuildQueue.Items.Count - 1);
                    }
                }
            }
            else if (go == roadIcon.gameObject)
            {
                text = TextManager.TranslateFormatted("TT List Roads", Settlement.RoadImprovementQueue.Items.Count);
            }
            else if (go == clearingIcon.gameObject)
            {
                text = TextManager.TranslateFormatted("TT List Clearing", Settlement.ClearanceImprovementQueue.Items.Count);
            }
            else if (go == warningIcon.gameObject)
            {
                // For each group, revolt danger is named in place of high unrest, and the noble
                // line comes before the peasant line.
                text = string.Empty;

                if (Settlement.Unrest.IsNobleRevoltDanger())
                {
                    text += TextManager.Translate("TT List Warning Noble Revolt");
                }
                else if (Settlement.Unrest.AnyNobleEffects())
                {
                    text += TextManager.Translate("TT List Warning High Noble Unrest");
                }

                var peasantRevultRisk = Settlement.Unrest.IsPeasantRevoltDanger();
                var highPeasantUnrest = Settlement.Unrest.AnyPeasantEffects();

                if (peasantRevultRisk || highPeasantUnrest)
                {
                    if (text != string.Empty)
                        text += "\n";

                    if (peasantRevultRisk)
                    {
                        text += TextManager.Translate("TT List Warning Peasant Revolt");
                    }
                    else if (highPeasantUnrest)
                    {
                        text += TextManager.Translate("TT List Warning High Peasant Unrest");
                    }
                }
            }
            else
            {
                // Reached from the row background. Population falling below -0.2 reads as danger
                // and below 0 as a warning. The noble and peasant unrest lines follow, each on its
                // own line.
                text = string.Empty;

                var compoundGrowth = Settlement.PopManager.GetProjectedGrowthRate();

                if (compoundGrowth < -0.2f)
                {
                    text = TextManager.Translate("TT Lists Danger Falling Population");
                }
                else if (compoundGrowth < 0.0f)
                {
                    text = TextManager.Translate("TT Lists Warning Falling Population");
                }

                var nobleRevultRisk = Settlement.Unrest.IsNobleRevoltDanger();
                var highNobleUnrest = Settlement.Unrest.AnyNobleEffects();

                if (nobleRevultRisk || highNobleUnrest)
                {
                    if (text != string.Empty)
                        text += "\n";

                    if (nobleRevultRisk)
                    {
                        text += TextManager.Translate("TT List Warning Noble Revolt");
                    }
                    else if (highNobleUnrest)
                    {
                        text += TextManager.Translate("TT List Warning High Noble Unrest");
                    }
                }

                var peasantRevultRisk = Settlement.Unrest.IsPeasantRevoltDanger();
                var highPeasantUnrest = Settlement.Unrest.AnyPeasantEffects();

                if (peasantRevultRisk || highPeasantUnrest)
                {
                    if (text != string.Empty)
                        text += "\n";

                    if (peasantRevultRisk)
                    {
                        text += TextManager.Translate("TT List Warning Peasant Revolt");
                    }
                    else if (highPeasantUnrest)
                    {
                        text += TextManager.Translate("TT List Warning High Peasant Unrest");
                    }
                }

                // If none of the checks above added text, the normal-state message is used.
                if (text == string.Empty)
                    text = TextManager.Translate("TT List Settlement Normal");
            }

            Custom.NGUI.OETooltip.ShowText(text);
        }
    }
}
