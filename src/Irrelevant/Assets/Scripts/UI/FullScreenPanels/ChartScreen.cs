/*
 * Shows a full-screen statistics chart with one recorded stat per player, drawn as a histogram of
 * coloured bars with faction symbols beneath them. Start subscribes to UIManager.ScreenOpening.
 * The first time the Charts screen opens, the prefab panels are loaded, their child widgets are
 * found by name, the text is translated and the click, tooltip and toggle handlers are attached.
 * Each opening, category click or filter change then goes through SetCurrentCategory. That call
 * gathers each player's latest value, sorts the values high to low, picks an axis maximum, and
 * then labels the axis and sizes pooled bar and symbol objects. All state lives in static fields,
 * so there is one shared instance of the screen.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Neutronium;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.CoreGame;
using Custom.NGUI;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// All widget references and chart state are static fields that stay unset until Initialize
    /// runs on the first Charts screen opening.
    /// </summary>
    internal static class ChartScreen
    {
        /// <summary>
        /// Set as the last step of Initialize. It guards the lazy setup in UIManager_ScreenOpening
        /// and holds back the sound and redraw in ShowOnlyKnownChangeHandler while setup is still
        /// running.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// True while the Charts screen is shown. Open uses it to ignore repeat calls, and
        /// UIManager_ScreenOpening uses it to hide the panels only when leaving this screen.
        /// </summary>
        private static bool open = false;
        private static GameObject topPanel;
        private static GameObject centrePanel;

        #region Centre Panel

        private static GameObject histogramPanel;
        private static GameObject lineGraphPanel;
        
        /// <summary>
        /// The handlers compare the sender by reference against these ten fields to pick a stat or
        /// tooltip, so each field must hold the same object whose onClick and onTooltip are
        /// subscribed.
        /// </summary>
        private static GameObject gloryPointsStatsButton;
        private static GameObject cultureVPsStatsButton;
        private static GameObject settlementStatsButton;
        private static GameObject populationStatsButton;
        private static GameObject buildingsConstructed;
        private static GameObject battlesFoughtStatsButton;
        private static GameObject enemySpldiersKilledStatusButton;
        private static GameObject ownSoldiersKilledStatsButton;
        private static GameObject enemyCiviliansKilledStatsButton;
        private static GameObject militaryStrength;

        private static UILabel statCategoryLabel;
        private static UIToggle histogramToggle;
        private static UIToggle lineGraphToggle;
        private static UIToggle showOnlyKnownToggle;

        #endregion

        #region Histogram

        private static GameObject histogramScrollPanel;
        /// <summary>
        /// Eleven axis labels; index i shows i tenths of histogramScaleMax, so index 0 reads zero
        /// and index 10 reads the maximum.
        /// </summary>
        private static UILabel[] histogramScaleLabels = new UILabel[11];
        private static UISprite histogramHorizLine;
        private static UISprite histogramVertLine;
        /// <summary>
        /// Width of the horizontal grid line as authored in the prefab; SetHistogramGrid never
        /// makes the grid narrower than this.
        /// </summary>
        private static int histogramMinGridSize;
        /// <summary>
        /// A pool that only grows. Index n is the bar for the n-th entry of the sorted data, and
        /// entries past data.Count are hidden rather than destroyed.
        /// </summary>
        private static List<GameObject> histogramBarObjects = new List<GameObject>();
        /// <summary>
        /// A second bar per entry in the player's secondary colour, kept at the same index and
        /// height as the matching primary bar.
        /// </summary>
        private static List<GameObject> histogramBarObjects2 = new List<GameObject>();
        private static List<GameObject> histogramFactionSymbols = new List<GameObject>();
        /// <summary>
        /// Detached copies of the prefab's first bars, used as clone sources by NGUITools.AddChild.
        /// </summary>
        private static GameObject barTemplate;
        private static GameObject secondaryBarTemplate;
        /// <summary>
        /// Layout is measured from the prefab placeholders. Bar n sits at firstBarPos.x plus n
        /// times barSpacing, and the same column offset applies to the secondary bars and faction
        /// symbols.
        /// </summary>
        private static Vector3 firstBarPos;
        private static Vector3 firstBar2Pos;
        private static Vector3 firstFactionSymbolPos;
        private static float barSpacing;
        /// <summary>
        /// Sprite height of the prefab's first bar, taken as the height of a bar whose value equals
        /// histogramScaleMax.
        /// </summary>
        private static float fullBarHeight;

        /// <summary>
        /// Top of the axis, set by FindHistogramScale. The scale labels and the bar heights both
        /// read it, so it must be set before either of them runs.
        /// </summary>
        private static float histogramScaleMax;

        #endregion

        /// <summary>
        /// EnablePanels uses this to choose which of the two graph panels is shown; while it is
        /// false only the histogram panel is active.
        /// </summary>
        private static bool lineGraphMode = false;
        /// <summary>
        /// Mirrors showOnlyKnownToggle; when true, GetHistogramData skips players the current
        /// player does not know.
        /// </summary>
        private static bool showOnlyKnownFactions = false;

        /// <summary>
        /// Kept across screen closes, so reopening shows the last chosen category; it is
        /// VictoryPoints until a category button is clicked.
        /// </summary>
        private static StatsRecorder.Stat currentStatCategory = StatsRecorder.Stat.VictoryPoints;


        public static void Start()
        {
            // Only subscribes to the event; building the panels waits for the first Charts screen
            // opening.
            LinkToEvents();
        }

        public static void Open()
        {
            // Repeat calls while the screen is open do nothing. The panels are shown by
            // UIManager_ScreenOpening, not here.
            if (!open)
            {
                UIManager.ChangeScreen(UIManager.Screen.Charts);
                StackDisplay.Close(); // This would look odd from a stacked screen.
                LeaderDisplay.Close();
            }
        }

        public static void LinkToEvents()
        {
            // Each call adds another subscription, and each subscription would rebuild the chart
            // again on every screen change.
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        private static void Initialize()
        {
            // The order matters. The panels must exist before FindComponents searches them, and
            // the widget fields must be filled before TranslateText and AddEventHandlers use them.
            LoadPrefabPanels();
            FindComponents();
            TranslateText();
            AddEventHandlers();
            
            // Hide the buttons for histogram and line graph mode; only histogram mode is available.
            NGUITools.SetActive(histogramToggle.gameObject, false);
            NGUITools.SetActive(lineGraphToggle.gameObject, false);
            // Default to show only known factions. This will usually give the player what they want for their first look,
            // and the player can quickly switch it off for a second look at the charts.
            showOnlyKnownFactions = true;
            // If setting value raises onChange, ShowOnlyKnownChangeHandler runs while initialized
            // is still false, so it only copies the flag without a sound or redraw;
            // UIManager_ScreenOpening draws the chart right after.
            showOnlyKnownToggle.value = true; 

            initialized = true;
        }

        private static void LoadPrefabPanels()
        {
            // All four panels come from the same prefab, picked by child name. The histogram and
            // line graph panels share the centre anchor and are switched by EnablePanels.
            string prefabPath = "UI/Panels/UI_FullScreenStatistics";
            topPanel = CreateHUD.LoadAndAttachPanel(prefabPath, "Panel_TopTitleStatistics", CreateHUD.anchor_TC);
            centrePanel = CreateHUD.LoadAndAttachPanel(prefabPath, "Panel_CenterStatisticsBG", CreateHUD.anchor_CC);
            histogramPanel = CreateHUD.LoadAndAttachPanel(prefabPath, "Panel_CenterStatsHistogram", CreateHUD.anchor_CC);
            lineGraphPanel = CreateHUD.LoadAndAttachPanel(prefabPath, "Panel_CenterStatsLineGraph", CreateHUD.anchor_CC);
        }

        private static void FindComponents()
        {
            GetCenterPanelItems();
            GetHistagramItems();
            GetLineGraphItems();
        }

        private static void GetLineGraphItems()
        {
           
        }

        private static void GetHistagramItems()
        {
            // The prefab's scroll panel holds placeholder bars and faction icons. This method
            // reads layout numbers from them, keeps the first bars as clone templates and destroys
            // the rest.
            histogramScrollPanel = histogramPanel.GetChildByName("Histogram Scroll Panel");

            histogramScaleLabels[0] = histogramPanel.GetComponentInChild<UILabel>("Label (Number00)");
            histogramScaleLabels[1] = histogramPanel.GetComponentInChild<UILabel>("Label (Number01)");
            histogramScaleLabels[2] = histogramPanel.GetComponentInChild<UILabel>("Label (Number02)");
            histogramScaleLabels[3] = histogramPanel.GetComponentInChild<UILabel>("Label (Number03)");
            histogramScaleLabels[4] = histogramPanel.GetComponentInChild<UILabel>("Label (Number04)");
            histogramScaleLabels[5] = histogramPanel.GetComponentInChild<UILabel>("Label (Number05)");
            histogramScaleLabels[6] = histogramPanel.GetComponentInChild<UILabel>("Label (Number06)");
            histogramScaleLabels[7] = histogramPanel.GetComponentInChild<UILabel>("Label (Number07)");
            histogramScaleLabels[8] = histogramPanel.GetComponentInChild<UILabel>("Label (Number08)");
            histogramScaleLabels[9] = histogramPanel.GetComponentInChild<UILabel>("Label (Number09)");
            histogramScaleLabels[10] = histogramPanel.GetComponentInChild<UILabel>("Label (Number10)");

            histogramHorizLine = histogramScrollPanel.GetComponentInChild<UISprite>("SlicedSprite (HorizontalLine)", false);
            histogramVertLine = histogramScrollPanel.GetComponentInChild<UISprite>("SlicedSprite (VerticalLine)", false);
            // This authored width becomes the minimum grid width.
            histogramMinGridSize = histogramHorizLine.width;

            GameObject firstBarObject = histogramScrollPanel.GetChildByName("SlicedSprite (Bar01)");
            GameObject secondBarObject = histogramScrollPanel.GetChildByName("SlicedSprite (Bar02)");            
            GameObject firstFactionSymbol = histogramScrollPanel.GetChildByName("SlicedSprite (FactionIcon01)");
            GameObject secondFactionSymbol = histogramScrollPanel.GetChildByName("SlicedSprite (FactionIcon02)");
            
            firstBarPos = firstBarObject.transform.localPosition;
            // Spacing is the x distance between the two placeholder bars; for example, bars at x
            // 40 and 100 give 60 units per player column.
            barSpacing = secondBarObject.transform.localPosition.x - firstBarPos.x;
            firstFactionSymbolPos = firstFactionSymbol.transform.localPosition;
            UISprite firstBarSprite = firstBarObject.GetComponent<UISprite>();
            fullBarHeight = firstBarSprite.localSize.y;
            
            GameObject firstBar2 = histogramScrollPanel.GetChildByName("SlicedSprite (BarB01)");
            GameObject secondBar2 = histogramScrollPanel.GetChildByName("SlicedSprite (BarB02)");
            firstBar2Pos = firstBar2.transform.localPosition;

            // Detaching keeps the template out of the scroll panel's children, while its clones
            // are parented there later.
            firstBarObject.transform.parent = null;             
            barTemplate = firstBarObject;
            firstBar2.transform.parent = null;  
            secondaryBarTemplate = firstBar2;

            // Only the positions of these placeholders were needed; the live faction symbols are
            // created through FactionSymbolTemplate instead.
            GameObject.Destroy(secondBarObject);
            GameObject.Destroy(secondBar2);
            GameObject.Destroy(firstFactionSymbol);
            GameObject.Destroy(secondFactionSymbol);
            
            NGUITools.SetActive(firstBarObject, false);
        }

        private static void GetCenterPanelItems()
        {
            // All lookups are by child name in the prefab. The stat toggles are named Stat01 to
            // Stat10, but the numbers do not follow the order of the fields.
            statCategoryLabel = centrePanel.GetComponentInChild<UILabel>("Label (Catagory Label)");
            histogramToggle = centrePanel.GetComponentInChild<UIToggle>("Toggle GraphHistogram");
            lineGraphToggle = centrePanel.GetComponentInChild<UIToggle>("Toggle GraphLine");
            showOnlyKnownToggle = centrePanel.GetComponentInChild<UIToggle>("Toggle ShowKnownFactions");
            
            gloryPointsStatsButton = centrePanel.GetChildByName("Toggle Stat01");
            cultureVPsStatsButton = centrePanel.GetChildByName("Toggle Stat02");
            settlementStatsButton = centrePanel.GetChildByName("Toggle Stat03");
            populationStatsButton = centrePanel.GetChildByName("Toggle Stat04");
            battlesFoughtStatsButton = centrePanel.GetChildByName("Toggle Stat06");
            buildingsConstructed = centrePanel.GetChildByName("Toggle Stat10");
            enemyCiviliansKilledStatsButton = centrePanel.GetChildByName("Toggle Stat07");
            enemySpldiersKilledStatusButton = centrePanel.GetChildByName("Toggle Stat08");
            ownSoldiersKilledStatsButton = centrePanel.GetChildByName("Toggle Stat09");
            militaryStrength = centrePanel.GetChildByName("Toggle Stat05");
        }
        
        private static void TranslateText()
        {
            // The first label found under the top panel is taken as the title.
            UILabel topLabel = topPanel.GetComponentInChild<UILabel>();
            topLabel.text = TextManager.Translate("UI Charts Screen Title");

            UILabel onlyKnownLabel = showOnlyKnownToggle.gameObject.GetComponentInChild<UILabel>();
            onlyKnownLabel.text = TextManager.Translate("UI Charts Show Only Known");
        }

        private static void AddEventHandlers()
        {
            // All category buttons share one click handler and one tooltip handler, which tell the
            // buttons apart by comparing the sender with these fields.
            gloryPointsStatsButton.Get().onClick += StatCategoryButtonHandler;
            cultureVPsStatsButton.Get().onClick += StatCategoryButtonHandler;
            settlementStatsButton.Get().onClick += StatCategoryButtonHandler;
            populationStatsButton.Get().onClick += StatCategoryButtonHandler;
            buildingsConstructed.Get().onClick += StatCategoryButtonHandler;
            battlesFoughtStatsButton.Get().onClick += StatCategoryButtonHandler;
            enemySpldiersKilledStatusButton.Get().onClick += StatCategoryButtonHandler;
            ownSoldiersKilledStatsButton.Get().onClick += StatCategoryButtonHandler;
            enemyCiviliansKilledStatsButton.Get().onClick += StatCategoryButtonHandler;
            militaryStrength.Get().onClick += StatCategoryButtonHandler;

            gloryPointsStatsButton.Get().onTooltip += StatCategoryTooltipHandler;
            cultureVPsStatsButton.Get().onTooltip += StatCategoryTooltipHandler;
            settlementStatsButton.Get().onTooltip += StatCategoryTooltipHandler;
            populationStatsButton.Get().onTooltip += StatCategoryTooltipHandler;
            buildingsConstructed.Get().onTooltip += StatCategoryTooltipHandler;
            battlesFoughtStatsButton.Get().onTooltip += StatCategoryTooltipHandler;
            enemySpldiersKilledStatusButton.Get().onTooltip += StatCategoryTooltipHandler;
            ownSoldiersKilledStatsButton.Get().onTooltip += StatCategoryTooltipHandler;
            enemyCiviliansKilledStatsButton.Get().onTooltip += StatCategoryTooltipHandler;
            militaryStrength.Get().onTooltip += StatCategoryTooltipHandler;

            showOnlyKnownToggle.onChange.Add(new EventDelegate(ShowOnlyKnownChangeHandler));
        }

        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            // Every screen change passes through here. Opening Charts builds the UI once and then
            // redraws it; any other screen hides the panels only if Charts was open.
            if (next == UIManager.Screen.Charts)
            {
                if (!initialized)
                {
                    Initialize();
                }
                // The panels are enabled before the redraw. The redraw runs on every opening so
                // that stats recorded since the last visit appear.
                EnablePanels(true);
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Charts_01");
                // Need to run this regardless of whether it was recently checked or simply checked.
                SetCurrentCategory(currentStatCategory);
                open = true;
            }
            else if (open)
            {
                EnablePanels(false);
                open = false;
            }
        }
                
        
        private static void StatCategoryButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            // Num marks "no match". Clicking the category already shown leaves the chart untouched
            // because of the comparison below.
            StatsRecorder.Stat newCategory = StatsRecorder.Stat.Num;

            if (go == gloryPointsStatsButton)
            {
                newCategory = StatsRecorder.Stat.VictoryPoints;
            }
            else if (go == cultureVPsStatsButton)
            {
                newCategory = StatsRecorder.Stat.CultureVictoryPoints;
            }
            else if (go == settlementStatsButton)
            {
                newCategory = StatsRecorder.Stat.Settlements;
            }
            else if (go == populationStatsButton)
            {
                newCategory = StatsRecorder.Stat.OwnPopulation;
            }
            else if (go == buildingsConstructed)
            {
                newCategory = StatsRecorder.Stat.ConstructionDevelopment;
            }
            else if (go == battlesFoughtStatsButton)
            {
                newCategory = StatsRecorder.Stat.BattlesFought;
            }
            else if (go == enemySpldiersKilledStatusButton)
            {
                newCategory = StatsRecorder.Stat.EnemySoldiersKilled;
            }
            else if (go == ownSoldiersKilledStatsButton)
            {
                newCategory = StatsRecorder.Stat.OwnSoldiersKilled;
            }
            else if (go == enemyCiviliansKilledStatsButton)
            {
                newCategory = StatsRecorder.Stat.EnemyCiviliansKilled;
            }
            else if (go == militaryStrength)
            {
                newCategory = StatsRecorder.Stat.MilitaryStrength;
            }

            if (newCategory != currentStatCategory)
            {
                SetCurrentCategory(newCategory);
            }
        }

        private static void StatCategoryTooltipHandler(GameObject go, bool show)
        {
            // When the hover ends, the tooltip is cleared by passing null.
            if (!show)
            {
                OETooltip.ShowText(null);
                return;
            }

            string tooltip = null;            

           if (go == gloryPointsStatsButton)
            {
                tooltip = "TT Glory VP Stats Button";
            }
            else if (go == cultureVPsStatsButton)
            {
                tooltip = "TT Culture VP Stats Button";
            }
            else if (go == settlementStatsButton)
            {
                tooltip = "TT Settlements Stats Button";
            }
            else if (go == populationStatsButton)
            {
                tooltip = "TT Population Stats Button";
            }
            else if (go == buildingsConstructed)
            {
                tooltip = "TT Construction Development Button";
            }
            else if (go == battlesFoughtStatsButton)
            {
                tooltip = "TT Battles Fought Button";
            }
            else if (go == enemySpldiersKilledStatusButton)
            {
                tooltip = "TT Enemy Soldiers Killed Button";
            }
            else if (go == ownSoldiersKilledStatsButton)
            {
                tooltip = "TT Own Soldiers Killed Button";
            }
            else if (go == enemyCiviliansKilledStatsButton)
            {
                tooltip = "TT Enemy Civilians Killed Button";
            }
            else if (go == militaryStrength)
            {
                tooltip = "TT Military Strength Button";
            }

            // The chosen key is passed through TextManager.Translate before it is shown.
            OETooltip.ShowText(TextManager.Translate(tooltip));
        }

        private static void ShowOnlyKnownChangeHandler()
        {
            // The value is copied even before initialization finishes, but the sound and redraw
            // happen only once the screen is fully set up.
            showOnlyKnownFactions = showOnlyKnownToggle.value;
            if (initialized)
            {
                Sound2D.PlayUI("DefaultButton");
                SetCurrentCategory(currentStatCategory);
            }
        }

        /// <summary>
        /// The one redraw path: the category buttons, the filter toggle and each screen opening all
        /// end here.
        /// </summary>
        private static void SetCurrentCategory(StatsRecorder.Stat newCategory)
        {
            currentStatCategory = newCategory;
            SetCategoryLabel();
            SetHistogramData();
        }

        private static void SetHistogramData()
        {
            // ResetPosition runs before the rebuild and again after it, once the bars, symbols and
            // grid have their new sizes.
            UIScrollView scrollView = histogramScrollPanel.GetComponent<UIScrollView>();
            scrollView.ResetPosition();

            // FindHistogramScale must run before the label and bar steps because both read
            // histogramScaleMax.
            List<Pair<Player, float>> data = GetHistogramData(currentStatCategory);
            FindHistogramScale(data);
            SetHistogramScaleLabels();
            SetHistogramBars(data);
            SetHistogramFactionSymbols(data);
            SetHistogramGrid(data);

            scrollView.ResetPosition();
        }

        private static void SetHistogramGrid(List<Pair<Player, float>> data)
        {
            // One column per entry plus one spare column. For example, 5 players with barSpacing
            // 60 give 360, which is raised to histogramMinGridSize if that is wider.
            int newSize = (int)((data.Count + 1) * barSpacing);
            if (newSize < histogramMinGridSize)
            {
                newSize = histogramMinGridSize;
            }

            histogramHorizLine.width = newSize;
            histogramVertLine.width = newSize;

        }

        private static void SetHistogramFactionSymbols(List<Pair<Player, float>> data)
        {
            // The pool only grows. Symbol n is placed n columns right of the prefab icon; for
            // example, the sixth symbol sits at firstFactionSymbolPos.x + 5 × barSpacing.
            if (data.Count > histogramFactionSymbols.Count)
            {
                for (int newItems = data.Count - histogramFactionSymbols.Count, i = 0; i < newItems; i++)
                {
                    Vector3 symbolPos = firstFactionSymbolPos;
                    symbolPos.x += (histogramFactionSymbols.Count) * barSpacing;

                    // Each symbol is created as a child of the scroll panel at the computed
                    // position.
                    GameObject factionSymbol = FactionSymbolTemplate.Create(histogramScrollPanel, symbolPos, true);
                    NGUIUtils.MakeDragPanel(factionSymbol, histogramScrollPanel);
                    histogramFactionSymbols.Add(factionSymbol);               
                }
            }

            // The index carries over from the first loop into the second, which hides symbols left
            // over from a longer earlier list.
            int index = 0;
            for (; index < data.Count; index++)
            {
                NGUITools.SetActive(histogramFactionSymbols[index], true);
                Player player = data[index].first;
                // The last argument is true only for the current player's symbol, so it can be
                // drawn differently from the others.
                FactionSymbolTemplate.CustomizeLarge(histogramFactionSymbols[index], player.SymbolSet, player == GameController.CurrentPlayer);
                FactionSymbolTemplate.EnableRelationshipHighlight(histogramFactionSymbols[index], player, GameController.CurrentPlayer, false);
                FactionSymbolTemplate.SetStandardTooltip(histogramFactionSymbols[index], player);
            }

            for (; index < histogramFactionSymbols.Count; index++)
            {
                NGUITools.SetActive(histogramFactionSymbols[index], false);
            }
        }

        private static void SetHistogramBars(List<Pair<Player, float>> data)
        {
            // The primary and secondary pools grow together, so they keep the same count and index
            // n in both refers to the same entry.
            if (data.Count > histogramBarObjects.Count)
            {
                for (int newItems = data.Count - histogramBarObjects.Count, i = 0; i < newItems; i++)
                {
                    GameObject barObject = NGUITools.AddChild(histogramScrollPanel, barTemplate);
                    Vector3 barPos = firstBarPos;
                    // The position uses the pool count before Add, so the new bar lands in the
                    // next free column.
                    barPos.x += (histogramBarObjects.Count) * barSpacing;
                    barObject.transform.localPosition = barPos;
                    histogramBarObjects.Add(barObject);

                    GameObject barObject2 = NGUITools.AddChild(histogramScrollPanel, secondaryBarTemplate);
                    Vector3 barPos2 = firstBar2Pos;
                    barPos2.x += (histogramBarObjects2.Count) * barSpacing;
                    barObject2.transform.localPosition = barPos2;
                    histogramBarObjects2.Add(barObject2);
                }
            }

            int index = 0;
            for (; index < data.Count; index++)
            {                
                if (data[index].second == 0.0f)
                {
                    // If the stat is exactly zero, don't draw the bar.
                    NGUITools.SetActive(histogramBarObjects[index], false);
                    NGUITools.SetActive(histogramBarObjects2[index], false);
                }
                else
                {
                    NGUITools.SetActive(histogramBarObjects[index], true);
                    UISprite barSprite = histogramBarObjects[index].GetComponent<UISprite>();
                    barSprite.color = data[index].first.SymbolSet.PrimaryColorUI;
                    // Height scales linearly with the axis. A value of 7 with histogramScaleMax 10
                    // and fullBarHeight 200 gives 140, and the cast truncates toward zero.
                    int barHeight = (int)(data[index].second * fullBarHeight / histogramScaleMax);
                    barSprite.height = barHeight;

                    NGUITools.SetActive(histogramBarObjects2[index], true);
                    UISprite barSprite2 = histogramBarObjects2[index].GetComponent<UISprite>();
                    barSprite2.color = data[index].first.SymbolSet.SecondaryColorUI;
                    // The secondary bar reuses the primary height so the two stay the same length.
                    barSprite2.height = barHeight;
                }                
            }

            // Hides pooled bars beyond the current data, for example after the filter is switched
            // on and fewer factions are listed.
            for (; index < histogramBarObjects.Count; index++)
            {
                NGUITools.SetActive(histogramBarObjects[index], false);
                NGUITools.SetActive(histogramBarObjects2[index], false);
            }
        }

        private static void SetHistogramScaleLabels()
        {
            for (int i = 0; i < histogramScaleLabels.Length; i++)
            {
                // Tick i shows i tenths of the maximum; with a maximum of 40 the labels read 0, 4,
                // 8 and so on up to 40.
                float labelFloatValue = i * histogramScaleMax / (histogramScaleLabels.Length - 1);
                // Fractional ticks are blanked when the maximum exceeds 1. With a maximum of 2,
                // only ticks 0, 5 and 10 show, as 0, 1 and 2, and the rest stay empty.
                if (histogramScaleMax > 1.0f && Mathf.Floor(labelFloatValue) != labelFloatValue)
                {
                    histogramScaleLabels[i].text = string.Empty;
                }
                else
                {
                    histogramScaleLabels[i].text = labelFloatValue.ToString();
                }                   
            }
        }

        private static void FindHistogramScale(List<Pair<Player, float>> data)
        {            
            // Starting at zero means empty or all-negative data leaves maxValue at 0, which takes
            // the special case below.
            float maxValue = 0.0f;
            foreach (Pair<Player, float> dataItem in data)
            {
                if (dataItem.second > maxValue)
                {
                    maxValue = dataItem.second;
                }
            }

            // Special case.
            if (maxValue < 1.0f)
            {
                // Any maximum under 1, including an empty list, gives a fixed axis from 0 to 2.
                histogramScaleMax = 2.0f; 
                return;
            }
            
            // Scale the max value to the next round number over its value.
            // Tries 2, 5 and 10 times the previous scale in turn.
            histogramScaleMax = 2.0f;
            // Each round tries 2, 5 and 10 times the previous scale. For maxValue 7: 4 is too
            // small, so 10 is used. For 30: 4 and 10 are too small, 20 carries over, and the next
            // round's 40 fits. A maximum of exactly 2 skips the loop.
            while (histogramScaleMax < maxValue)
            {
                float lastScale = histogramScaleMax;

                histogramScaleMax *= 2.0f;
                if (histogramScaleMax >= maxValue)                    
                {
                    break;
                }

                histogramScaleMax = lastScale * 5.0f;
                if (histogramScaleMax >= maxValue)
                {
                    break;
                }

                histogramScaleMax = lastScale * 10.0f;
            }
        }
        
        /// <summary>
        /// Builds one (player, latest value) pair per listed player. The current player is always
        /// kept; other players are dropped only when the filter is on and the current player does
        /// not know them.
        /// </summary>
        private static List<Pair<Player, float>> GetHistogramData(StatsRecorder.Stat currentStatCategory)
        {
            List<Pair<Player, float>> histogramData = new List<Pair<Player, float>>();
            Player currentPlayer = GameController.CurrentPlayer;

            foreach (Player player in Player.Players)
            {
                if (player != currentPlayer && showOnlyKnownFactions && !currentPlayer.Relations.Known(player))
                {
                    continue; 
                }

                float latestValue = player.Stats.GetLatestValue(currentStatCategory);

                histogramData.Add(new Pair<Player, float>(player, latestValue));
            }

            // Sorts high to low so the leading player is the leftmost bar. List.Sort is not
            // stable, so players with equal values can appear in either order.
            histogramData.Sort((Pair<Player, float> x, Pair<Player, float> y) =>
            {
                if (x.second > y.second)
                {
                    return -1;
                }
                else if (x.second < y.second)
                {
                    return 1;
                }

                return 0;
            });

            return histogramData;
        }

        private static Comparison<Pair<Player, float>> cmm;

        
        private static void SetCategoryLabel()
        {
            string translationXmlTag = null;

            // Maps each category to its translation key; a category without a case leaves the key
            // null.
            switch (currentStatCategory)
            {
                case StatsRecorder.Stat.BattlesFought: translationXmlTag = "UI Stat Category Battles"; break;
                case StatsRecorder.Stat.ConstructionDevelopment: translationXmlTag = "UI Stat Category Construction Development"; break;
                case StatsRecorder.Stat.CultureVictoryPoints: translationXmlTag = "UI Stat Category Culture VP"; break;
                case StatsRecorder.Stat.EnemyCiviliansKilled: translationXmlTag = "UI Stat Category Enemy Civilians Killed"; break;
                case StatsRecorder.Stat.EnemySoldiersKilled: translationXmlTag = "UI Stat Category Enemy Soldiers Killed"; break;
                case StatsRecorder.Stat.MilitaryStrength: translationXmlTag = "UI Stat Category Military"; break;
                case StatsRecorder.Stat.OwnPopulation: translationXmlTag = "UI Stat Category Population"; break;
                case StatsRecorder.Stat.OwnSoldiersKilled: translationXmlTag = "UI Stat Category Own Soldiers Killed"; break;
                case StatsRecorder.Stat.Settlements: translationXmlTag = "UI Stat Category Settlements"; break;
                case StatsRecorder.Stat.VictoryPoints: translationXmlTag = "UI Stat Category Glory VP"; break;
                
            }
            statCategoryLabel.text = TextManager.Translate(translationXmlTag);
        }
        
        private static void EnablePanels(bool toggle)
        {
            // With toggle false all four panels are hidden. With true, only one of the two graph
            // panels is shown, chosen by lineGraphMode.
            NGUITools.SetActive(topPanel, toggle);
            NGUITools.SetActive(centrePanel, toggle);
            NGUITools.SetActive(lineGraphPanel, toggle && lineGraphMode);
            NGUITools.SetActive(histogramPanel, toggle && !lineGraphMode);            
        }

    }
}
