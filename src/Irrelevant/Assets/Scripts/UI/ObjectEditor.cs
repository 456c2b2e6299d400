/*
 * Runs an in-game scenario editor on Unity's immediate-mode GUI. Every OnGUI pass draws a file
 * menu, a mode selector, a scrolling palette and a settings panel, and a tap on the map places the
 * selected settlement, unit, resource or scene object at the hit point. Each placement first
 * creates the live game object, then records it in the static scenario that EnsureScenario
 * supplies and that Save, Load and Clear read or reset. Open must run before input arrives,
 * because Init builds the palette, lays out and registers the four UI rectangles in the order the
 * draw methods index them, and registers for taps; Close undoes those registrations.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

#endregion

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// One instance lives as a component on the shared editor object; the static members let
    /// scenario loading place saved extras even when the editor is not open.
    /// </summary>
    internal class ObjectEditor : EditorBase, InputManager.ITapEventConsumer
    {
        /// <summary>
        /// Gates OnGUI and Update; Open sets it and Close clears it.
        /// </summary>
        public static bool Active = false;
        /// <summary>
        /// Scene objects tagged "ObjectEditor" that can be copied onto the map; it is static so
        /// CreateScenarioObjects can match saved extras by name without an instance.
        /// </summary>
        private static GameObject[] pickList;
        /// <summary>
        /// Scroll offset of the palette, fed back into GUI.BeginScrollView each pass so the scroll
        /// position persists between frames.
        /// </summary>
        private Vector2 paletteViewVector = new Vector2(0, 0);
        private GameObject currentObject;
        /// <summary>
        /// The three index fields are positions in itemNames for their mode, not keys, so they mean
        /// something only while itemNames holds that mode's list.
        /// </summary>
        private int currentUnitIndex;
        private int currentSettlementIndex;
        private int currentResourceIndex;
        private Player currentPlayer;
        /// <summary>
        /// Row labels for the current mode; each row's position is also the index that the Place
        /// methods use to find the selected entry.
        /// </summary>
        private List<string> itemNames = new List<string>();
        /// <summary>
        /// Starts as Mode.None, so the palette stays empty until a type button is pressed and taps
        /// place nothing.
        /// </summary>
        private Mode currentMode;
        /// <summary>
        /// Settlement options passed to Settlement.PlaceTestSettlement; the three levels are edited
        /// through one-character text fields, so they stay within 0 to 9.
        /// </summary>
        private int WallLevel = 2;
        private bool TiledRoof;
        private bool UseMoat;
        private int WallTechLevel;
        private int TowerUpgradeLevel;
        /// <summary>
        /// All filters start on, so the unit list first shows every unit type.
        /// </summary>
        private bool testUnitsFilter = true;
        private bool SMUnitsFilter = true;
        private bool gameUnitsFilter = true;
        private bool cavalryUnitsFilter = true;
        private bool infantryUnitsFilter = true;
        private bool miscUnitsFilter = true;
        private string unitSearchFilter = string.Empty;


        /// <summary>
        /// Static so SetScenario and CreateScenarioObjects work without an instance, and so the
        /// loaded scenario survives Close and Open.
        /// </summary>
        private static Scenario scenario;
        /// <summary>
        /// Last file loaded or saved; its directory becomes the starting folder of the file
        /// browser.
        /// </summary>
        private static string scenarioPath;
        private static string defaultObjectFolder;

        private static ObjectEditor instance;

        #region InputManager Members

        /// <summary>
        /// Returning false leaves the tap to other consumers: multi-finger taps, buttons other than
        /// 0 or -1, and taps while a dialog is open. Every other tap is consumed, even when nothing
        /// gets placed.
        /// </summary>
        bool InputManager.ITapEventConsumer.OnTap(int numDown, int button, Vector2 fingerPos)
        {
            if (numDown != 1) return false;
            if (button != 0 && button != -1) return false;
            if (dialogOpen) return false;

            // Swallows exactly one tap after a file dialog closes, so the click that dismissed the
            // browser is not taken as a placement.
            if (skipNextInput)
            {
                skipNextInput = false;
                return true;
            }

            var ray = Camera.main.ScreenPointToRay(fingerPos);
            // The ray's hit on the map gives both a world point for free objects and the map
            // square for units, settlements and resources.
            Vector3 intersectionPoint = SMap.Current.GetRayIntersection(ray);
            Vector3 rayPos = intersectionPoint;
            SPos square = SMap.WorldToSquare(rayPos.x, rayPos.z);

            switch (currentMode)
            {
                case Mode.Objects:
                    // Snaps the point onto the terrain. The scenario stores only x and z, and
                    // CreateScenarioObjects recomputes the height the same way when it loads.
                    rayPos.y = HeightMapManager.GetHeightAtPoint(rayPos.x, rayPos.z);
                    if (currentObject != null)
                    {
                        PlaceObject(currentObject, rayPos);

                        // Placement happens before the scenario is ensured, so the live object
                        // exists even if recording it fails. Each case records only when its Place
                        // method returned a result.
                        EnsureScenario();
                        scenario.AddExtra(currentObject.name, rayPos.x, rayPos.z);
                    }
                    break;

                case Mode.Units:
                    GameUnit unit = PlaceUnit(square);
                    if (unit != null)
                    {
                        EnsureScenario();
                        scenario.AddUnit(unit.CreatingPlayer, square, unit);
                    }
                    break;
                case Mode.Settlements:
                    Settlement settlement = PlaceSettlement(square);
                    if (settlement != null)
                    {
                        EnsureScenario();
                        scenario.AddSettlement(settlement.Owner, square, settlement);
                    }
                    break;
                case Mode.Resources:
                    MapResourceInstance resInstance = PlaceResource(square);
                    if (resInstance != null)
                    {
                        EnsureScenario();
                        scenario.AddMapResource(resInstance.Resource, resInstance.Hex);
                    }
                    break;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// The component is created once, on the first call; every later call reuses it but runs
        /// Init again, which rebuilds the palette and re-registers areas and taps.
        /// </summary>
        public static void Open()
        {
            if (instance == null)
            {
                defaultObjectFolder = PathConfigManager.DefaultScenarioFolder;
                GameObject go = GetEditorObject();
                instance = go.AddComponent<ObjectEditor>();
            }
            instance.Init();
            Active = true;
            EnterEditor();
        }

        /// <summary>
        /// Releases the GUI areas and tap registration that Init made, so taps no longer reach this
        /// editor while it is closed.
        /// </summary>
        public static void Close()
        {
            Active = false;
            InputManager.ReleaseAllUnityGUIAreas(instance);
            InputManager.UnregisterAll(instance);
            ExitEditor();
        }

        /// <summary>
        /// Reset runs first, and InitUIAreas then adds four rectangles in a fixed order: file menu,
        /// type menu, palette, settings. DoFileMenu, DoObjectTypeMenu, DoObjectMenu and the
        /// settings panels read uiAreas[0] to [3] by that order.
        /// </summary>
        private void Init()
        {
            Reset();
            paletteViewVector = new Vector2(0, 0);
            InitPickList();
            InitUIAreas();
            // Defaults the owner of new stacks and settlements to the first player, if any players
            // exist.
            if (Player.Players != null && Player.Players.Count > 0) currentPlayer = Player.Players[0];
            InputManager.RegisterForTapEvents(this, 30);
            // Takes the current scenario but keeps scenarioPath, so a path given through
            // SetScenario is still the browser's starting folder.
            scenario = Scenario.Current;
        }

        private void OnGUI()
        {
            // While a file browser is open nothing is drawn, so its window is not covered or
            // competed with.
            if (dialogOpen) return;
            if (!Active) return;

            // The draw order matches the uiAreas order used for layout.
            SetGuiStyles();

            DoFileMenu();
            DoObjectTypeMenu();
            DoObjectMenu();
            DoSettings();
        }

        private void Update()
        {
            if (!Active) return;
        }

        /// <summary>
        /// Recreates saved free objects by matching each extra's name against the tagged scene
        /// objects; an extra with no match is skipped silently.
        /// </summary>
        public static void CreateScenarioObjects(Scenario scenario)
        {
            // Builds the pick list on demand so loading works even if the editor was never opened.
            if (pickList == null) CreatePickList();

            foreach (Scenario.Extra extra in scenario.Extras)
            {
                Scenario.Extra ex = extra;
                GameObject go = Array.Find(pickList, x => x.name == ex.Name);
                if (go != null)
                {
                    // Saved positions are two-dimensional, holding x and z; the height comes from
                    // the terrain at load time.
                    Vector3 position = new Vector3(ex.Pos.x, 0f, ex.Pos.y);
                    position.y = HeightMapManager.GetHeightAtPoint(position.x, position.z);
                    PlaceObject(go, position);
                }
            }
        }

        public static void SetScenario(Scenario sc, string path)
        {
            scenario = sc;
            scenarioPath = path;
        }

        /// <summary>
        /// Calls Update once, with the same argument 100000f, on each of the settlement's five
        /// queues: internal build, farm, clearance, road, then external build.
        /// </summary>
        public static void FinishSettlementEdit(Settlement st)
        {
            st.InternalBuildQueue.Update(100000f);
            st.FarmImprovementQueue.Update(100000f);
            st.ClearanceImprovementQueue.Update(100000f);
            st.RoadImprovementQueue.Update(100000f);
            st.ExternalBuildQueue.Update(100000f);
        }

        private void InitUIAreas()
        {
            // File Operations
            int startX = 10;
            int startY = 10;
            int gapY = 20;
            int buttonWidth = 130;
            int buttons = 4;
            // Box height is a 32-pixel title plus 25-pixel buttons with 5-pixel gaps. For 4
            // buttons that is 32 + 100 + 15 = 147.
            int boxHeight = 32 + 25 * buttons + 5 * (buttons - 1);
            Rect r = new Rect(startX, startY, buttonWidth, boxHeight);
            uiAreas.Add(r);

            // Object type selection
            buttons = 5;
            // The type box sits 20 pixels right of the file box. With 5 buttons it is 32 + 125 +
            // 20 = 177 high.
            int startX2 = startX + buttonWidth + 20;
            int boxHeight2 = 32 + 25 * buttons + 5 * (buttons - 1);
            Rect r2 = new Rect(startX2, startY, buttonWidth, boxHeight2);
            uiAreas.Add(r2);

            // Object selection
            startY += Mathf.Max(boxHeight, boxHeight2) + gapY;
            int factionPanelHeight = 120;
            // The palette takes whatever height remains above the faction panel and two gaps. On a
            // 1080-pixel screen: 1080 − 207 − 120 − 40 = 713.
            int height = Screen.height - startY - factionPanelHeight - gapY * 2;
            int palettePanelWidth = 250;
            Rect r3 = new Rect(startX, startY, palettePanelWidth, height);
            uiAreas.Add(r3);

            // Faction display
            startY += height + gapY;
            // The bottom panel starts one gap below the palette. With the numbers above: 207 + 713
            // + 20 = 940, ending at 1060.
            Rect r4 = new Rect(startX, startY, palettePanelWidth, factionPanelHeight);
            uiAreas.Add(r4);

            // Register areas
            foreach (Rect box in uiAreas)
                InputManager.RegisterUnityGUIArea(this, box);
        }

        private void DoObjectMenu()
        {
            // The palette rectangle is the third one that InitUIAreas adds.
            Rect r = uiAreas[2];
            float itemWidth = r.width - 10;
            GUI.Box(r, string.Empty);
            int items = itemNames.Count;
            // The highlighted row for the current mode. It stays −1 in Mode.None, or when there
            // are no players, so no row is highlighted.
            int currentItem = -1;

            switch (currentMode)
            {
                case Mode.Objects:
                    // In object mode the selection is held as a GameObject, so its row is found by
                    // searching the pick list.
                    currentItem = Array.IndexOf(pickList, currentObject);
                    break;
                case Mode.Settlements:
                    currentItem = currentSettlementIndex;
                    break;
                case Mode.Units:
                    currentItem = currentUnitIndex;
                    break;
                case Mode.Resources:
                    currentItem = currentResourceIndex;
                    break;
                case Mode.Players:
                    if (Player.Players != null) currentItem = Player.Players.IndexOf(currentPlayer);
                    break;
            }
            int itemHeight = 40;
            int listMargin = 1;

            // Total scroll content height. For 3 items: 3 × 40 + 2 × 1 = 122, with rows at y = 0,
            // 41 and 82.
            int listHeight = items * itemHeight + (items - 1) * listMargin;
            Rect itemRect1 = new Rect(r.x + 5, r.y + 2, r.width - 10, r.height - 4);
            Rect itemRect2 = new Rect(0, 0, itemWidth, listHeight);
            paletteViewVector = GUI.BeginScrollView(itemRect1, paletteViewVector, itemRect2);

            int curr = 0;
            for (int i = 0; i < items; i++)
            {
                Rect buttonRect = new Rect(0, curr, itemWidth, itemHeight);

                GUIStyle style = i == currentItem ? selectedButtonStyle : normalButtonStyle;

                // A click stores the row index, or in object and player mode the matching element.
                // This relies on itemNames having been built in the same order as pickList and
                // Player.Players.
                if (GUI.Button(buttonRect, itemNames[i], style))
                {
                    switch (currentMode)
                    {
                        case Mode.Objects:
                            currentObject = pickList[i];
                            break;
                        case Mode.Players:
                            currentPlayer = Player.Players[i];
                            break;
                        case Mode.Settlements:
                            currentSettlementIndex = i;
                            break;
                        case Mode.Units:
                            currentUnitIndex = i;
                            break;
                        case Mode.Resources:
                            currentResourceIndex = i;
                            break;
                    }
                }
                curr += itemHeight + listMargin;
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Selects the first tagged object by default, or nothing when the scene has none.
        /// </summary>
        private void InitPickList()
        {
            // Gets tagged "ObjectEditor" scene objects
            CreatePickList();
            if (pickList.Length > 0)
                currentObject = pickList[0];
            else
                currentObject = null;
        }

        /// <summary>
        /// Placed copies keep the tag, because Unity's Instantiate copies it. A later rebuild
        /// therefore also lists them, under names ending in "(Clone)".
        /// </summary>
        private static void CreatePickList()
        {
            // Gets tagged "ObjectEditor" objects from scene
            pickList = GameObject.FindGameObjectsWithTag("ObjectEditor");
        }

        private void DoFileMenu()
        {
            Rect r = uiAreas[0];
            GUI.Box(r, TextManager.Translate("File Actions"));
            GUI.BeginGroup(r);
            Rect buttonRect = new Rect(5, 30, 120, 25);
            // Each button sits 30 pixels below the previous one, within the 147-pixel box laid out
            // by InitUIAreas.
            if (GUI.Button(buttonRect, TextManager.Translate("Clear Objects"))) ClearObjects();

            buttonRect.y += 30f;
            if (GUI.Button(buttonRect, TextManager.Translate("Save Objects"))) SaveObjects();

            buttonRect.y += 30f;
            if (GUI.Button(buttonRect, TextManager.Translate("Load Objects"))) LoadObjects();

            buttonRect.y += 30f;
            if (GUI.Button(buttonRect, TextManager.Translate("Exit Editor"))) Close();
            GUI.EndGroup();
        }

        private void DoObjectTypeMenu()
        {
            Rect r = uiAreas[1];
            GUI.Box(r, TextManager.Translate("Object Types"));
            GUI.BeginGroup(r);
            Rect buttonRect = new Rect(5, 30, 120, 25);
            // The button order in this menu does not follow the Mode enum order. Each button maps
            // to its mode by name only.
            if (GUI.Button(buttonRect, TextManager.Translate("Settlements"))) SetMode(Mode.Settlements);
            buttonRect.y += 30f;
            if (GUI.Button(buttonRect, TextManager.Translate("Units"))) SetMode(Mode.Units);
            buttonRect.y += 30f;
            if (GUI.Button(buttonRect, TextManager.Translate("Players"))) SetMode(Mode.Players);
            buttonRect.y += 30f;
            if (GUI.Button(buttonRect, TextManager.Translate("Resources"))) SetMode(Mode.Resources);
            buttonRect.y += 30f;
            if (GUI.Button(buttonRect, TextManager.Translate("Misc Objects"))) SetMode(Mode.Objects);
            buttonRect.y += 30f;
            GUI.EndGroup();
        }

        /// <summary>
        /// The settings panel is drawn only for settlements and units; in other modes uiAreas[3]
        /// stays registered but empty.
        /// </summary>
        private void DoSettings()
        {
            switch (currentMode)
            {
                case Mode.Settlements:
                    DoSettlementSettings();
                    break;
                case Mode.Units:
                    DoUnitSettings();
                    break;
            }
        }

        private void DoSettlementSettings()
        {
            Rect r = uiAreas[3];
            GUI.Box(r, TextManager.Translate("Settings"));
            GUI.BeginGroup(r);

            float panelWidth = r.width - 10;
            float h = 25;
            // Two columns with a 5-pixel gap. For the 250-pixel panel: (240 − 5) / 2 = 117.5 each.
            float w = (panelWidth - 5) / 2;
            float gapX = 5;
            float x = 5;
            float y = 30;

            Rect toggleRect = new Rect(x, y, w, h);
            UseMoat = GUI.Toggle(toggleRect, UseMoat, TextManager.Translate("Moat"));
            x += w + 5;

            toggleRect = new Rect(x, y, w, h);
            TiledRoof = GUI.Toggle(toggleRect, TiledRoof, TextManager.Translate("Tiled Roof"));

            x = 5;
            y += h + 1;

            Rect textRect = new Rect(x, y, 15, h);
            // The one-character limit keeps the level to a single digit. If the field is emptied
            // or holds a non-digit, TryParse fails and sets the level to 0.
            string wallLevelString = GUI.TextField(textRect, WallLevel.ToString(), 1);
            int.TryParse(wallLevelString, out WallLevel);
            textRect.x += textRect.width + 3;
            textRect.width = w - 15 - 3;
            GUI.Label(textRect, TextManager.Translate("Wall Level"));

            x += gapX + w;

            textRect = new Rect(x, y, 15, h);
            string wallTechLevelString = GUI.TextField(textRect, WallTechLevel.ToString(), 1);
            int.TryParse(wallTechLevelString, out WallTechLevel);
            textRect.x += textRect.width + 3;
            textRect.width = w - 15 - 3;
            GUI.Label(textRect, TextManager.Translate("Wall Tech"));

            x = 5;
            y += h + 1;

            textRect = new Rect(x, y, 15, h);
            string towerTechLevelString = GUI.TextField(textRect, TowerUpgradeLevel.ToString(), 1);
            int.TryParse(towerTechLevelString, out TowerUpgradeLevel);
            textRect.x += textRect.width + 3;
            textRect.width = w - 15 - 3;
            GUI.Label(textRect, TextManager.Translate("Tower Level"));

            GUI.EndGroup();
        }

        private void DoUnitSettings()
        {
            Rect r = uiAreas[3];
            GUI.Box(r, TextManager.Translate("Settings"));
            GUI.BeginGroup(r);

            float panelWidth = r.width - 10;
            float h = 20;
            float w = (panelWidth - 5) / 2;
            // Three columns for the element-type toggles. For the 250-pixel panel: (240 − 15) / 3
            // = 75 each.
            float w13 = (panelWidth - 15) / 3;
            float x = 5;
            float y = 28;

            Rect toggleRect = new Rect(x, y, w, h);
            bool test = GUI.Toggle(toggleRect, testUnitsFilter, "Test Units");
            // Each filter change rebuilds the list at once. currentUnitIndex is not reset, so the
            // highlight stays on the same row number, which may now hold a different unit or lie
            // past the end. PlaceUnit checks the upper bound.
            if (test != testUnitsFilter)
            {
                testUnitsFilter = test;
                InitItemList();
            }
            x += w + 5;

            toggleRect = new Rect(x, y, w, h);
            bool game = GUI.Toggle(toggleRect, gameUnitsFilter, "Game Units");
            if (game != gameUnitsFilter)
            {
                gameUnitsFilter = game;
                InitItemList();
            }
            y += h + 1;
            x = 5;

            toggleRect = new Rect(x, y, w, h);
            bool sm = GUI.Toggle(toggleRect, SMUnitsFilter, "Soldier Models");
            if (sm != SMUnitsFilter)
            {
                SMUnitsFilter = sm;
                InitItemList();
            }
            y += h + 1;
            x = 5;

            toggleRect = new Rect(x, y, w13, h);
            bool infantry = GUI.Toggle(toggleRect, infantryUnitsFilter, "Infantry");
            if (infantry != infantryUnitsFilter)
            {
                infantryUnitsFilter = infantry;
                InitItemList();
            }
            x += w13 + 5;

            toggleRect = new Rect(x, y, w13, h);
            bool cavalry = GUI.Toggle(toggleRect, cavalryUnitsFilter, "Cavalry");
            if (cavalry != cavalryUnitsFilter)
            {
                cavalryUnitsFilter = cavalry;
                InitItemList();
            }
            x += w13;

            toggleRect = new Rect(x, y, w13, h);
            bool misc = GUI.Toggle(toggleRect, miscUnitsFilter, "Other");
            if (misc != miscUnitsFilter)
            {
                miscUnitsFilter = misc;
                InitItemList();
            }
            y += h + 1;

            x = 5;

            toggleRect = new Rect(x, y, w13, h);
            GUI.Label(toggleRect, "Search");
            x += w13 + 5;

            toggleRect = new Rect(x, y, w13, h);
            string search = GUI.TextField(toggleRect, unitSearchFilter);
            // The search text is compared on every pass; only an actual edit triggers a rebuild.
            if (search != unitSearchFilter)
            {
                unitSearchFilter = search;
                InitItemList();
            }
            

            GUI.EndGroup();
        }

        private void SetMode(Mode newMode)
        {
            // Pressing the active mode's button again keeps the list and the selection as they
            // are.
            if (newMode == currentMode) return;

            currentMode = newMode;

            InitItemList();
        }

        private void InitItemList()
        {
            // Rebuilds the row labels for the current mode, in the order that DoObjectMenu and the
            // Place methods expect.
            itemNames.Clear();
            switch (currentMode)
            {
                case Mode.Objects:
                    // Object mode re-reads the tagged scene objects each time and resets the
                    // selection to the first of them.
                    InitPickList();
                    foreach (GameObject obj in pickList)
                        itemNames.Add(obj.name);
                    break;
                case Mode.Players:
                    if (Player.Players != null)
                    {
                        foreach (Player p in Player.Players)
                            itemNames.Add(p.Faction.FullName);
                    }
                    break;
                case Mode.Settlements:
                    // Settlement rows follow the dictionary's enumeration order, which
                    // PlaceSettlement walks again to turn an index back into a key.
                    foreach (string key in SettlementDescription.Models.Keys)
                        itemNames.Add(key);
                    break;
                case Mode.Resources:
                    foreach (MapResource resource in MapResource.Resources)
                        itemNames.Add(resource.ID);
                    break;
                case Mode.Units:
                    SetUnitList();
                    break;
            }
        }

        private void SetUnitList()
        {
            // The search is a case-insensitive substring match on the unit ID, while the row shows
            // the dictionary key. For example, "arch" matches an ID containing "Arch".
            string search = unitSearchFilter.ToLower();

            foreach (string name in UnitType.Types.Keys)
            {
                UnitType t = UnitType.Types[name];
                // A unit passes only if its group is enabled. Test units need the test toggle, and
                // all others need the game toggle.
                if (t.Test && !testUnitsFilter) continue;
                if (!t.Test && !gameUnitsFilter) continue;
                // IDs with the "SM:" prefix are hidden when that toggle is off.
                if (!SMUnitsFilter && t.ID.StartsWith("SM:")) continue;
                // The first element's type decides the category. Infantry and cavalry have their
                // own toggles, and every other type falls under "Other".
                if (t.Elements[0].Type == UnitType.ElementType.Infantry && !infantryUnitsFilter) continue;
                if (t.Elements[0].Type == UnitType.ElementType.Cavalry && !cavalryUnitsFilter) continue;
                if (t.Elements[0].Type != UnitType.ElementType.Infantry &&
                    t.Elements[0].Type != UnitType.ElementType.Cavalry && !miscUnitsFilter) continue;
                if (!string.IsNullOrEmpty(unitSearchFilter) && !t.ID.ToLower().Contains(search)) continue;


                // The key is stored, not the ID, because PlaceUnit looks the type up in
                // UnitType.Types by this name.
                itemNames.Add(name);
            }
        }

        private static void PlaceObject(GameObject obj, Vector3 placementPos)
        {
            if (obj != null)
            {
                // The copy inherits the original's tag and name with "(Clone)" appended, which is
                // how ClearObjects later tells copies from originals.
                GameObject placedObject = (GameObject) Instantiate(obj, placementPos, Quaternion.identity);
                CameraFacingBillboard bb = placedObject.GetComponent<CameraFacingBillboard>();
                if (bb != null)
                    bb.m_Camera = Camera.main;
            }
        }


        private GameUnit PlaceUnit(SPos square)
        {
            // Get the unit type
            if (currentUnitIndex == -1 || currentUnitIndex >= itemNames.Count)
                return null;

            if (!SMap.Current.OnMap(square))
                return null;

            string itemName = itemNames[currentUnitIndex];
            UnitType t = UnitType.Types[itemName];

            bool newStack = false;
            UnitStack stack = UnitStack.GetStackAt(square);
            // Joins an existing stack on the square if there is one, and that stack's player then
            // owns the unit instead of currentPlayer. A new stack needs a current player.
            if (stack == null)
            {
                // No stack here so make one
                if (currentPlayer == null)
                    return null;

                stack = new UnitStack(currentPlayer, square, null, t.IsNaval);
                float rotation = Camera.main.transform.eulerAngles.y;

                // Snaps the camera's yaw to one of six 60° directions centred on 30°. For example,
                // yaw 100 gives (100 − 30) / 60 = 1.17, floored to 1, so 1 × 60 + 30 = 90. Yaw 10
                // gives −0.33, floored to −1, so −30.
                float r = (rotation - 30f)%360.0f/60.0f;
                r = Mathf.Floor(r)*60.0f + 30.0f;

                stack.Facing = r;

                newStack = true;
            }

            // A full or incompatible stack rejects the unit. A stack created just above is then
            // left without it, and no avatar is made.
            if (!stack.CanAddUnit(t))
                return null;

            // Build the unit itself
            GameUnit unit = new GameUnit(stack.Player, t, square, -1);

            // The unit is arranged in the stack before the avatar is built or refreshed, so the
            // avatar sees the final layout.
            stack.AddUnit(unit);
            stack.ArrangeUnits();

            if (newStack)
            {
                stack.CreateAvatar();
                // Only a new stack reveals its surroundings, using its vision radius around its
                // position.
                stack.Player.Knowledge.SetExploredRegion(stack.LastMapPos, stack.GetVisionRadius());
            }
            else
            {
                stack.Avatar.OnStackChanged();
            }

            return unit;
        }

        private Settlement PlaceSettlement(SPos square)
        {
            if (currentSettlementIndex == -1)
                return null;

            if (!SMap.Current.OnMap(square))
                return null;


            // Get the settlement type
            string settlementType = null;
            int i = 0;
            // Turns the palette index back into a key by walking the keys in the same order that
            // InitItemList listed them.
            foreach (string key in SettlementDescription.Models.Keys)
            {
                if (i == currentSettlementIndex)
                {
                    settlementType = key;
                    break;
                }
                i++;
            }

            Settlement settlement = Settlement.PlaceTestSettlement(
                settlementType, currentPlayer, square, TiledRoof, WallLevel, WallTechLevel, TowerUpgradeLevel, UseMoat);

            if (settlement == null)
                return null;

            // Starting population is chosen by name. "Large" is tested first, so a type containing
            // both "Large" and "City" gets 100, not 50. Anything else gets 20.
            if (settlementType.Contains("Large"))
                settlement.PopManager.AddPopulation(100);
            else if (settlementType.Contains("City"))
                settlement.PopManager.AddPopulation(50);
            else
                settlement.PopManager.AddPopulation(20);

            // Pastoral owners get flocks sized from the population just added.
            if (settlement.Owner.Capabilities.Has(CapabilityType.Pastoralism))
            {
                int flocks = SettlementHelper.FlocksPerSettlerPop(settlement.Owner,
                                                                  settlement.PopManager.TotalPopulation);
                settlement.PopManager.AddFlocks(flocks);
            }

            // Set a name
            string sName = NameSet.GetName(currentPlayer.Faction.NameSetName);
            if (sName != null)
                settlement.Name = sName;

            settlement.Unrest.UpdateAfterFounding();
            SettlementHelper.CreateAvatarIfVisible(settlement);

            return settlement;
        }

        private MapResourceInstance PlaceResource(SPos square)
        {
            if (currentResourceIndex == -1)
                return null;

            // The index is taken straight from MapResource.Resources, the same list InitItemList
            // used for the row labels.
            MapResourceInstance instance = MapResourceInstance.Add(square,
                                                                   MapResource.Resources[currentResourceIndex]);
            // Refreshes the resource sprite markers so the new resource shows at once.
            UIHelper.ShowSpriteMarkersForResources();
            return instance;
        }


        private void LoadObjects()
        {
            FileBrowser fileBrowser = FindObjectOfType(typeof (FileBrowser)) as FileBrowser;
            if (fileBrowser == null)
                Debug.Log("Cannot find file browser");

            if (fileBrowser != null)
            {
                // Set before the browser opens, so OnGUI and OnTap stay idle until the callback
                // clears it.
                dialogOpen = true;
                string dir;
                // Starts in the last scenario's folder, or in the default folder if no file has
                // been used yet.
                if (scenarioPath == null) dir = defaultObjectFolder;
                else dir = Path.GetDirectoryName(scenarioPath);

                fileBrowser.SetPath(dir);
                fileBrowser.OpenFileWindow(LoadObjectsCallback, ".xml");
            }
        }

        private void LoadObjectsCallback(string action, string filepath)
        {
            // "OpenFolder" is navigation inside the browser, so the dialog stays open and its
            // flags stay set. Any other action closes it.
            if (action == "OpenFolder") return;

            dialogOpen = false;
            skipNextInput = true;

            if (action != "OpenFile") return;


            // The field is assigned before the check, so after a failed read it is null until
            // EnsureScenario next re-points it at Scenario.Current.
            scenario = Scenario.ReadDataFromFile(filepath);
            if (scenario == null)
            {
                MyDebug.Error("Scenario", "Failed Loading Objects " + filepath);
                return;
            }

            Scenario.Current = scenario;
            scenarioPath = filepath;
            MyDebug.Info("Scenario", "Loaded Objects " + filepath);

            // Now recreate the scenario objects based on the new data load
            CreateScenarioObjects(scenario);
            scenario.CreateResources();
            UIHelper.ShowSpriteMarkersForResources();
            Scenario.CreateAllFactions(scenario, false);
        }

        private void SaveObjects()
        {
            EnsureScenario();

            // Copies live stack and settlement state into the matching scenario records before the
            // save dialog opens, so the saved file reflects edits made since placement.
            UpdateScenario();
            FileBrowser fileBrowser = FindObjectOfType(typeof (FileBrowser)) as FileBrowser;
            if (fileBrowser == null)
                Debug.Log("Cannot find file browser");
            if (fileBrowser != null)
            {
                dialogOpen = true;

                string dir;
                if (scenarioPath == null) dir = defaultObjectFolder;
                else dir = Path.GetDirectoryName(scenarioPath);

                fileBrowser.SetPath(dir);
                // Suggests the last file's name as the default.
                fileBrowser.SaveFileWindow(SaveObjectsCallback, Path.GetFileName(scenarioPath), ".xml");
            }
        }

        private void SaveObjectsCallback(string action, string filepath)
        {
            if (action == "OpenFolder")
                return;
            dialogOpen = false;
            skipNextInput = true;

            // Only a confirmed save with a non-empty path writes. The path is then remembered as
            // the folder and name for the next dialog.
            if (action == "SaveFile" && !string.IsNullOrEmpty(filepath))
            {
                scenario.Save(filepath);
                scenarioPath = filepath;
            }
        }

        private void UpdateScenario()
        {
            // Records are matched by faction ID and then by hex. Stacks and settlements with no
            // record on that hex are skipped rather than added.
            foreach (UnitStack st in UnitStack.Stacks)
            {
                Faction faction = scenario.Factions.Find(x => x.ID == st.Player.Faction.ID);
                if (faction == null)
                    continue;
                Faction.Force force = faction.Forces.Find(x => x.Hex == st.LastMapPos);
                if (force != null)
                    force.UpdateFromGame(st);
            }

            foreach (Settlement set in Settlement.Settlements)
            {
                // Settlements are matched through their founder's faction. OnTap recorded them
                // under the owner.
                Faction faction = scenario.Factions.Find(x => x.ID == set.Founder.Faction.ID);
                if (faction == null)
                    continue;
                Faction.FacSettlement fset = faction.Settlements.Find(x => x.Hex == set.Square);
                if (fset != null)
                    fset.UpdateFromGame(set);
            }
        }

        private void ClearObjects()
        {
            // Iterates over a copy, so the loop is unaffected if destroying a settlement changes
            // Settlement.Settlements.
            foreach (Settlement set in new List<Settlement>(Settlement.Settlements))
                SettlementHelper.DestroySettlement(set);
            UnitStack.ClearForNewGame();
            MapResourceInstance.ClearForNewMap();
            UIHelper.ShowSpriteMarkersForResources();
            // The misc objects placed here and at Load are the tagged copies of the scene's originals.
            foreach (GameObject go in GameObject.FindGameObjectsWithTag("ObjectEditor"))
                if (go.name.EndsWith("(Clone)")) Destroy(go);

            // After clearing the live objects, the scenario's lists are emptied too, so a later
            // save writes no placements. Faction entries themselves are kept.
            EnsureScenario();
            scenario.Extras.Clear();
            scenario.PresetResources.Clear();
            foreach (Faction faction in scenario.Factions)
            {
                faction.Forces.Clear();
                faction.Settlements.Clear();
            }
        }

        private void EnsureScenario()
        {
            // Creates a fresh scenario, with a default file path, only when neither the field nor
            // Scenario.Current exists. Otherwise the field is re-pointed at Scenario.Current.
            if (scenario == null && Scenario.Current == null)
            {
                scenario = new Scenario("Objects");
                Scenario.Current = scenario;
                scenarioPath = Path.Combine(PathConfigManager.DefaultScenarioFolder, "DefaultObjects.xml");
            }
            else
                scenario = Scenario.Current;
        }

        /// <summary>
        /// None is the default value, so it is the mode before any type button is pressed. Objects
        /// is the "Misc Objects" mode.
        /// </summary>
        private enum Mode
        {
            None,
            Settlements,
            Units,
            Players,
            Resources,
            Objects,
        }
    }
}
