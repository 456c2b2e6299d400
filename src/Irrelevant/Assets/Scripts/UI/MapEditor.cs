/*
 * Runs an in-game map editor that paints terrain or climate onto the current map, either as one
 * square or as a square brush around it, and offers file actions for saving, loading, clearing,
 * generating and image import and export. Open attaches the component once and Init rebinds it to
 * the current map each time it is opened, while Close tears down its input registrations. Taps
 * from InputManager become edits through EditorTools, and the returned UndoAction objects feed the
 * undo and redo stacks. Update moves the brush preview under the mouse, and OnGUI draws the bottom
 * toolbar, file box and random-map dialog. The dialogOpen and skipNextInput flags stop map edits
 * while a file dialog is up and on the click that closes it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using System.Linq;
using System.IO;

namespace Irrelevant.Assets.Scripts.UI {
    class MapEditor : EditorBase, InputManager.ITapEventConsumer {
        /// <summary>
        /// Largest brush radius; it sizes the preview pool in CreateBrush to (2*5+1)^2 = 121
        /// cylinders.
        /// </summary>
        const int maxBrushSize = 5;

        /// <summary>
        /// Read by OnGUI and Update so the component draws nothing and hides no brush while the
        /// editor is closed.
        /// </summary>
        public static bool Active = false;

        /// <summary>
        /// Created by the first Open and reused by later calls, so brush objects and undo history
        /// outlive a Close.
        /// </summary>
        static MapEditor instance;

        /// <summary>
        /// Pool of preview cylinders; PositionBrush activates the first N for the squares under the
        /// brush and deactivates the rest.
        /// </summary>
        GameObject[] brushObjects;
        /// <summary>
        /// Kept between 1 and 5 by the slider; a radius r covers a (2r-1) square, so 1 is one
        /// square and 3 is 5x5.
        /// </summary>
        int brushRadius = 1;
        bool colorMode = false;

        bool climateMode = false;
        SeasonType currentSeason;

        Vector2 paletteViewVector = new Vector2(0, 0);

        EditorTools editTools;
        TerrainType currentTerrainType;
        ClimateType currentClimateType;
        float paletteX, paletteWidth;

        /// <summary>
        /// Each edit pushes its UndoAction here; undoing one pushes the inverse action it returns
        /// onto redoStack, and redo does the reverse.
        /// </summary>
        Stack<EditorTools.UndoAction> undoStack = new Stack<EditorTools.UndoAction>();
        Stack<EditorTools.UndoAction> redoStack = new Stack<EditorTools.UndoAction>();

        SMap CurrentMap = null;

        bool randomMapMenuOpen = false;
        Rect randomMapMenuArea;
        int randomMapTypeIndex = 0;
        int randomMapGeographyIndex = 0;
        int randomMapWidth = 100;
        int randomMapHeight = 100;

        #region InputManager.ITapEventConsumer Members

        /// <summary>
        /// Returns false to let other consumers handle multi-touch, non-primary buttons, or taps
        /// while a file dialog is open; otherwise it always consumes the tap, even off the map.
        /// </summary>
        bool InputManager.ITapEventConsumer.OnTap(int numDown, int button, Vector2 fingerPos) {
            if (numDown != 1) {
                return false;
            }

            if (button != 0 && button != -1) {
                return false;
            }

            if (dialogOpen) {
                return false;
            }

            // The first tap after a file dialog closes is swallowed so the click that dismissed
            // the dialog does not paint the map.
            if (skipNextInput) {
                skipNextInput = false;
                return true;
            }

            Ray ray = Camera.main.ScreenPointToRay(fingerPos);
            Vector3 pos = CurrentMap.GetRayIntersection(ray);
            SPos target = SMap.WorldToSquare(pos.x, pos.z);

            if (CurrentMap.OnMap(target)) {
                // Holding Alt turns the tap into an eyedropper instead of an edit.
                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) {
                    Pick(target);
                }
                else if (climateMode) {
                    EditorTools.UndoAction action = editTools.SetClimate(currentClimateType, target, brushRadius);
                    // Edits that changed nothing return an empty action and are not pushed, so
                    // Undo never pops a no-op.
                    if (action.Count > 0) {
                        undoStack.Push(action);
                    }
                }
                else {
                    EditorTools.UndoAction action = editTools.SetTerrain(currentTerrainType, target, brushRadius, true);
                    if (action.Count > 0) {
                        undoStack.Push(action);
                    }
                }
            }

            return true;
        }

        #endregion

        /// <summary>
        /// The first call adds the component to the shared editor object, binds it to SMap.Current
        /// and builds the brush pool; every call then runs Init to refresh state and input
        /// registration.
        /// </summary>
        public static void Open() {
            if (instance == null) {
                GameObject obj = EditorBase.GetEditorObject();
                instance = obj.AddComponent<MapEditor>();
                instance.CurrentMap = SMap.Current;
                instance.CreateBrush();
            }

            instance.Init();
            Active = true;
            EnterEditor();
        }

        /// <summary>
        /// Closes the random-map dialog, restores the normal display mode and hides the brush, then
        /// drops every GUI area and input registration held by this instance.
        /// </summary>
        public static void Close() {
            instance.OpenRandomMapMen(false);
            Active = false;
            GameWorldController.SetMapDisplayMode(MapDisplayMode.Normal);
            instance.DisableBrush();
            InputManager.ReleaseAllUnityGUIAreas(instance);
            InputManager.UnregisterAll(instance);
            ExitEditor();
        }

        void Init() {
            Reset();
            
            // Undo history survives reopening only when the map is unchanged, because the stored
            // actions refer to the old map's squares.
            if (CurrentMap != SMap.Current) {
                CurrentMap = SMap.Current;
                undoStack.Clear();
                redoStack.Clear();
            }

            colorMode = false;
            climateMode = false;
            // Index 1 assumes at least two default terrain types; the palette starts on that
            // terrain and the first climate.
            currentTerrainType = TerrainType.DefaultTypes[1];
            currentClimateType = ClimateType.Types[0];
            currentSeason = GameWorldController.CurrentSeason;

            InitUIAreas();
            // A new EditorTools is made on every Init, and again whenever CurrentMap is replaced,
            // since it is built for one map.
            editTools = new EditorTools(CurrentMap);
            // Must follow InitUIAreas so the toolbar rectangles are known to InputManager before
            // taps arrive.
            InputManager.RegisterForTapEvents(this, 30);
        }

        /// <summary>
        /// Order matters only for overlap: the random-map dialog is drawn last so it appears above
        /// the toolbar and palette.
        /// </summary>
        private void OnGUI() {
            if (dialogOpen || !Active) {
                return;
            }
            SetGuiStyles();

            GUI.Box(uiAreas[0], string.Empty);
            DoGUIButtons();
            DoGuiBrush();
            DoSeasons();
            DoFileMenu();
            DoGUIPalette();
            DoRandomMapMenu();
        }

        private void Update() {
            if (!Active) {
                return;
            }
            Camera camera = Camera.main;
            Vector3 mousePos = Input.mousePosition;
            Vector3 screenPos = mousePos;
            // Input.mousePosition counts y from the bottom while GUI rects count from the top, so
            // y is flipped before testing uiAreas.
            screenPos.y = Screen.height - screenPos.y;

            SPos targetSq = new SPos(-1, -1);
            bool onMap = true;
            foreach (var rect in uiAreas) {
                if (rect.Contains(screenPos)) {
                    onMap = false;
                    break;
                }
            }

            if (dialogOpen) {
                onMap = false;
            }

            // skipNextInput stays set until the mouse button is released, so no brush shows while
            // the dismissing click is still held.
            if (skipNextInput) {
                onMap = false;
                if (!Input.GetMouseButton(0)) {
                    skipNextInput = false;
                }
            }

            if (onMap) {
                Ray ray = camera.ScreenPointToRay(mousePos);
                targetSq = CurrentMap.GetRayIntersectionSquare(ray);
                PositionBrush(targetSq);
            }
            else {
                DisableBrush();
            }
        }

        /// <summary>
        /// In climate mode it copies the square's climate; otherwise it copies its terrain, mapped
        /// back to the base type so the selection is always one of the palette's default types.
        /// </summary>
        void Pick(SPos targetSq) {
            if (climateMode) {
                currentClimateType = CurrentMap.GetClimate(targetSq);
            }
            else {
                TerrainType terrain = CurrentMap.GetTerrain(targetSq);
                if (terrain.BaseType != null) {
                    terrain = terrain.BaseType;
                }
                currentTerrainType = terrain;   // Ignore non-default terrain types.
            }
        }

        /// <summary>
        /// The bottom bar spans the screen, 100 px high, and the file box sits at the top left. On
        /// a 1280 px wide screen the palette gets 1280 - 264 - 264 = 752 px, leaving the right side
        /// for the Undo/Redo and season columns.
        /// </summary>
        private void InitUIAreas() {
            Rect r1 = new Rect(0, Screen.height - 100, Screen.width, 100);
            uiAreas.Add(r1);
            Rect r2 = new Rect(10, 10, 130, 207);
            uiAreas.Add(r2);

            paletteX = 264;
            paletteWidth = Screen.width - paletteX - 240 - 14 - 10;

            foreach (var rect in uiAreas) {
                InputManager.RegisterUnityGUIArea(this, rect);
            }
        }

        private void DoGUIButtons() {
            Rect r = uiAreas[0];
            // Toggle buttons.
            float x = 10;
            // (100 - 85) / 2 centres three 25 px rows spaced 30 px apart in the 100 px bar, so the
            // first row starts 7.5 px down.
            float y1 = r.yMin + (r.height - 75 - 10) / 2;
            string text = TextManager.Translate("Terrain");
            if (SelectableButton(new Rect(x, y1, 120, 25), text, !climateMode)) {
                climateMode = false;
                // The Terrain and Climate buttons only swap between the two colour views; if the
                // map is in normal display they leave it there.
                if (GameWorldController.CurrentMapDisplayMode == MapDisplayMode.ClimateType) {
                    GameWorldController.SetMapDisplayMode(MapDisplayMode.TerrainType);
                }
            }
            text = TextManager.Translate("Climate");
            y1 += 30;
            if (SelectableButton(new Rect(x, y1, 120, 25), text, climateMode)) {
                climateMode = true;
                if (GameWorldController.CurrentMapDisplayMode == MapDisplayMode.TerrainType) {
                    GameWorldController.SetMapDisplayMode(MapDisplayMode.ClimateType);
                }
            }

            y1 += 30;
            // Toggling Color Mode switches from normal display to the colour view for the active
            // mode, and from any colour view back to normal.
            bool newColorMode = GUI.Toggle(new Rect(x, y1, 120, 25), colorMode, TextManager.Translate("Color Mode"));
            if (newColorMode != colorMode) {
                colorMode = newColorMode;
                if (GameWorldController.CurrentMapDisplayMode == MapDisplayMode.Normal) {
                    if (climateMode) {
                        GameWorldController.SetMapDisplayMode(MapDisplayMode.ClimateType);
                    }
                    else {
                        GameWorldController.SetMapDisplayMode(MapDisplayMode.TerrainType);
                    }
                }
                else {
                    GameWorldController.SetMapDisplayMode(MapDisplayMode.Normal);
                }
            }

            // Undo/Redo.
            x = paletteX + paletteWidth + 7;
            y1 = r.yMin + (r.height - 75 - 10) / 2;
            text = TextManager.Translate("Undo");
            if (GUI.Button(new Rect(x, y1, 120, 25), text)) {
                if (undoStack.Count > 0) {
                    EditorTools.UndoAction action = undoStack.Pop();
                    // Undo applies the stored action through editTools and returns the action that
                    // reverses it, which becomes the redo entry.
                    EditorTools.UndoAction undo = action.Undo(editTools);
                    redoStack.Push(undo);
                }
            }

            text = TextManager.Translate("Redo");
            y1 += 30;
            if (GUI.Button(new Rect(x, y1, 120, 25), text)) {
                if (redoStack.Count > 0) {
                    EditorTools.UndoAction action = redoStack.Pop();
                    EditorTools.UndoAction undo = action.Undo(editTools);
                    undoStack.Push(undo);
                }
            }
        }

        private void DoGuiBrush() {
            Rect r = uiAreas[0];
            // The label's right edge is 7 px left of the palette; with paletteX 264 it starts at x
            // 137, and the slider sits 34 px further right.
            float x = paletteX - 7 - 120;
            float y = r.yMax - 2 - 25;
            GUI.Label(new Rect(x, y, 120, 25), TextManager.Translate("Brush Size"));

            x += 54;
            x -= 20;

            // The slider runs from 5 px below the bar top to 10 px above the label, which is 100 -
            // 27 - 10 = 63 px in the 100 px bar.
            float height = y - r.yMin - 10;
            Rect r2 = new Rect(x, r.yMin + 5, 12, height);
            // Top value 5 and bottom value 1 put the largest brush at the top; the float result is
            // truncated to a whole radius.
            brushRadius = (int)GUI.VerticalSlider(r2, brushRadius, 5, 1);
        }

        private void DoGUIPalette() {
            Rect r = uiAreas[0];

            float bHeight = 90;
            GUI.Box(new Rect(paletteX, r.yMin + (r.height - bHeight) / 2, paletteWidth, bHeight), string.Empty);

            int count = climateMode ? ClimateType.Types.Count : TerrainType.DefaultTypes.Count;
            // Matches the 121 px step below: 120 px buttons with 1 px gaps, so 8 types need 967 px
            // and scroll whenever that exceeds the visible width.
            int viewWidth = count * 120 + (count - 1) * 1;
            Rect r2 = new Rect(paletteX + 5, r.yMin + (r.height - 80) / 2, paletteWidth - 10, 80);
            Rect viewRect = new Rect(0, 0, viewWidth, 35);
            paletteViewVector = GUI.BeginScrollView(r2, paletteViewVector, viewRect);
            int x = 0;
            if (climateMode) {
                foreach (var type in ClimateType.Types) {
                    Rect r3 = new Rect(x, 0, 120, 35);
                    GUIStyle style = currentClimateType == type ? selectedButtonStyle : normalButtonStyle;
                    if (GUI.Button(r3, type.ScreenName, style)) {
                        currentClimateType = type;
                    }
                    x += 121;
                }
            }
            else {
                foreach (var type in TerrainType.DefaultTypes) {
                    Rect r3 = new Rect(x, 0, 120, 35);
                    GUIStyle style = currentTerrainType == type ? selectedButtonStyle : normalButtonStyle;
                    if (GUI.Button(r3, type.ScreenName, style)) {
                        currentTerrainType = type;
                    }
                    x += 121;
                }
            }
            GUI.EndScrollView();
        }

        private void DoSeasons() {
            Rect r = uiAreas[0];
            // The season column starts after the 120 px Undo/Redo column plus 14 px of margins.
            float x = paletteX + paletteWidth + 120 + 14;
            Rect area = new Rect(x, r.yMin + 2, 100, r.height - 4);
            GUILayout.BeginArea(area);
            if (SelectableButton(TextManager.Translate("Winter"), currentSeason == SeasonType.Winter)) {
                SetSeason(SeasonType.Winter);
            }
            if (SelectableButton(TextManager.Translate("Spring"), currentSeason == SeasonType.Spring)) {
                SetSeason(SeasonType.Spring);
            }
            if (SelectableButton(TextManager.Translate("Summer"), currentSeason == SeasonType.Summer)) {
                SetSeason(SeasonType.Summer);
            }
            if (SelectableButton(TextManager.Translate("Autumn"), currentSeason == SeasonType.Autumn)) {
                SetSeason(SeasonType.Autumn);
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Updates both the editor's highlight and the world's season, so the map shows the chosen
        /// season while editing.
        /// </summary>
        void SetSeason(SeasonType newSeason) {
            currentSeason = newSeason;
            GameWorldController.ChangeSeason(newSeason);
        }

        bool SelectableButton(Rect r, string text, bool selected) {
            GUIStyle style = selected ? selectedButtonStyle : normalButtonStyle;
            return GUI.Button(r, text, style);
        }

        bool SelectableButton(string text, bool selected) {
            GUIStyle style = selected ? selectedButtonStyle : normalButtonStyle;
            return GUILayout.Button(text, style);
        }

        void DoFileMenu() {
            Rect r = uiAreas[1];
            GUI.Box(r, TextManager.Translate("File Actions"));
            // Inside the group, button rectangles are relative to the file box, starting 30 px
            // down below its title and stepping 30 px.
            GUI.BeginGroup(r);
            Rect r2 = new Rect(5, 30, 120, 25);
            if (GUI.Button(r2, TextManager.Translate("Clear Map"))) {
                ClearMap();
            }
            r2.y += 30;
            if (GUI.Button(r2, "Random Map")) {
                OpenRandomMapMen(true);
            }

            r2.y += 30;
            if (GUI.Button(r2, TextManager.Translate("Save Map"))) {
                SaveMap();
            }
            r2.y += 30;
            if (GUI.Button(r2, TextManager.Translate("Load Map"))) {
                LoadMap();
            }

            r2.y += 30;
            if (GUI.Button(r2, TextManager.Translate("Import from Image"))) {
                ImportMap();
            }
            r2.y += 30;
            if (GUI.Button(r2, TextManager.Translate("Export to Image"))) {
                ExportMap();
            }

            r2.y += 30;
            if (GUI.Button(r2, TextManager.Translate("Exit Editor"))) {
                Close();
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Showing or hiding twice in a row does nothing, so the dialog's rectangle is registered
        /// and released with InputManager at most once per opening.
        /// </summary>
        void OpenRandomMapMen(bool show) {
            if (show && !randomMapMenuOpen) {
                randomMapMenuArea = new Rect((Screen.width - 300) / 2, (Screen.height - 350) / 2, 300, 350);
                InputManager.RegisterUnityGUIArea(this, randomMapMenuArea);
                randomMapMenuOpen = true;
            }
            else if (randomMapMenuOpen && !show) {
                randomMapMenuOpen = false;
                InputManager.ReleaseUnityGUIArea(this, randomMapMenuArea);
            }
        }

        void DoRandomMapMenu() {
            if (!randomMapMenuOpen) {
                return;
            }

            Rect screen = randomMapMenuArea;
            GUI.Box(screen, "Random Map Generator");
            GUI.BeginGroup(screen);

            int height = 22;
            int y = 30;
            int row = height + 2;
            int width = 130;
            int startX = 5;

            Rect r1 = new Rect(startX, y, 50, height);
            GUI.Label(r1, "Width");
            r1.x += 80;
            // The field accepts at most three characters, so sizes are capped at 999; int.TryParse
            // writes 0 when the text is empty or not a number.
            string widthText = GUI.TextField(r1, randomMapWidth.ToString(), 3);
            int.TryParse(widthText, out randomMapWidth);

            // Height fields and the climate-set column start at the dialog's horizontal midpoint,
            // with map types in the left column.
            startX = (int)screen.width / 2;
            Rect r2 = new Rect(startX, y, 50, height);
            GUI.Label(r2, "Height");
            r2.x += 80;
            string heightText = GUI.TextField(r2, randomMapHeight.ToString(), 3);
            int.TryParse(heightText, out randomMapHeight);

            startX = 5;
            y += row;
            int maptypeY = y;

            for (int i = 0; i < MapGenerationData.MapTypes.Count; i++) {
                Rect r = new Rect(5, y, width, 25);
                GUIStyle style = (i == randomMapTypeIndex) ? selectedButtonStyle : normalButtonStyle;
                if (GUI.Button(r, MapGenerationData.MapTypes[i].ID, style)) {
                    randomMapTypeIndex = i;
                }
                y += row;
            }

            startX = (int)screen.width / 2;
            // Both lists start at the same row, so they stand side by side; the highlighted entry
            // in each is the one CreateRandomMap uses.
            y = maptypeY;
            for (int i = 0; i < MapGenerationData.ClimateSets.Count; i++) {
                Rect r = new Rect(startX, y, width, 25);
                GUIStyle style = (i == randomMapGeographyIndex) ? selectedButtonStyle : normalButtonStyle;
                if (GUI.Button(r, MapGenerationData.ClimateSets[i].ID, style)) {
                    randomMapGeographyIndex = i;
                }
                y += row;
            }

            y += row;
            Rect r3 = new Rect((screen.width - width) / 2, screen.height - 25 - 2, width, 25);
            if (GUI.Button(r3, "Create Map")) {
                // The dialog is closed before generation so its input area is released even though
                // the map is then replaced.
                OpenRandomMapMen(false);
                CreateRandomMap();
            }

            GUI.EndGroup();
        }

        void ExportMap() {
            // One pixel per map square. MapColor is read as 0xRRGGBB, so a value of 0x336699 gives
            // red 0x33/255 = 0.2, green 0.4 and blue 0.6.
            Texture2D texture = new Texture2D(SMap.CurWidth, SMap.CurHeight, TextureFormat.RGB24, false);       // 24 bit RGB
            for (int y = 0; y < SMap.CurHeight; ++y) {
                for (int x = 0; x < SMap.CurWidth; ++x) {
                    TerrainType terrain = SMap.Current.GetTerrain(x, y);
                    int colorInt = terrain.MapColor;
                    float red = (colorInt >> 16) / 255.0f;
                    float green = (colorInt >> 8 & 0xFF) / 255.0f;
                    float blue = (colorInt & 0xFF) / 255.0f;
                    Color pixel = new Color(red, green, blue);
                    texture.SetPixel(x, y, pixel);
                }
            }
            // The map name loses its extension and takes .png, so a map named plains.bytes is
            // written as plains.png in the saved games folder, replacing any existing file of that
            // name.
            string select = System.IO.Path.GetFileNameWithoutExtension(SMap.Current.Name);
            select = System.IO.Path.ChangeExtension(select, ".png");
            string path = System.IO.Path.Combine(PathConfigManager.SaveGameFolder, select);
            byte[] bytes = texture.EncodeToPNG();
            using (FileStream stream = new FileStream(path, FileMode.Create)) {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        void ImportMap() {
            FileBrowser fileBrowser = FindObjectOfType(typeof(FileBrowser)) as FileBrowser;
            if (fileBrowser != null) {
                // dialogOpen blocks OnGUI and taps until the callback clears it.
                dialogOpen = true;
                // Export to Image writes to the saved games folder.
                fileBrowser.SetPath(PathConfigManager.SaveGameFolder);
                fileBrowser.OpenFileWindow(new FileBrowser.FileNameSelected(ImportMapCallback), ".png");
            }
        }

        /// <summary>
        /// Reads back a PNG in the colours that ExportMap writes: each pixel whose colour is a
        /// terrain type's MapColor sets that terrain, in the square's climate.
        /// </summary>
        void ImportMapCallback(string action, string filepath) {
            if (!string.IsNullOrEmpty(filepath)) {
                // LoadImage replaces the placeholder 2x2 size with the image's own dimensions.
                Texture2D texture = new Texture2D(2, 2);
                texture.LoadImage(File.ReadAllBytes(filepath));
                // The loops follow the current map's size, not the image's, so each map square
                // reads the pixel at its own coordinates.
                for (int y = 0; y < SMap.CurHeight; ++y) {
                    for (int x = 0; x < SMap.CurWidth; ++x) {
                        Color32 pixel = texture.GetPixel(x, y);
                        // Rebuilds the 0xRRGGBB value that ExportMap split apart; only an exact
                        // match with a default type's MapColor changes the square.
                        int colorInt = pixel.r << 16 | pixel.g << 8 | pixel.b;
                        TerrainType terrain = TerrainType.DefaultTypes.Find(t => t.MapColor == colorInt);
                        if (terrain != null) {
                            editTools.SetTerrain(terrain, new SPos(x, y), 1, true);
                        }
                    }
                }
                // The returned undo actions are discarded, so both stacks are cleared rather than
                // left pointing at the pre-import state.
                undoStack.Clear();
                redoStack.Clear();
            }

            dialogOpen = false;
            skipNextInput = true;
        }

        void LoadMap() {
            FileBrowser fileBrowser = FindObjectOfType(typeof(FileBrowser)) as FileBrowser;
            if (fileBrowser == null) {
                Debug.Log("Cannot find file browser");
            }

            if (fileBrowser != null) {
                dialogOpen = true;
                fileBrowser.OpenFileWindow(new FileBrowser.FileNameSelected(LoadMapCallback), ".bytes");
            }
        }

        void SaveMap() {
            FileBrowser fileBrowser = FindObjectOfType(typeof(FileBrowser)) as FileBrowser;
            if (fileBrowser == null) {
                Debug.Log("Cannot find file browser");
            }

            if (fileBrowser != null) {
                dialogOpen = true;
                fileBrowser.SaveFileWindow(new FileBrowser.FileNameSelected(SaveMapCallback), CurrentMap.Name, ".bytes");
            }
        }

        void SaveMapCallback(string action, string filepath) {
            if (!string.IsNullOrEmpty(filepath)) {
                CurrentMap.SaveMap(filepath);
                // The stored name keeps the extension; ExportMap strips it again when naming the
                // image.
                CurrentMap.Name = Path.GetFileName(filepath);
            }

            dialogOpen = false;
            skipNextInput = true;
        }

        void LoadMapCallback(string action, string filepath) {
            if (!string.IsNullOrEmpty(filepath)) {
                SMap oldMap = CurrentMap;
                try {
                    // The old map is disposed only once the new one is read and set up. If that
                    // throws, the error is logged and the old map is made current again.
                    CurrentMap = new SMap(filepath);
                    SMap.SetCurrent(CurrentMap);
                    GameWorldController.InitForNewMap(GameWorldController.CurrentSeason);
                    MapViewer viewer = MapViewer.current;
                    viewer.SMap = CurrentMap;
                    undoStack.Clear();
                    redoStack.Clear();
                    // The old history and EditorTools referred to the replaced map, so both are
                    // reset before the old map is disposed.
                    editTools = new EditorTools(CurrentMap);
                    oldMap.Dispose();
                }
                catch (System.Exception e) {
                    Debug.LogError("Error loading map " + filepath + " " + e);
                    CurrentMap = oldMap;
                    SMap.SetCurrent(CurrentMap);
                    GameWorldController.InitForNewMap(GameWorldController.CurrentSeason);
                }
            }

            dialogOpen = false;
            skipNextInput = true;
        }

        IEnumerator PauseBeforeEnableUI() {
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            
            dialogOpen = false;
        }

        void ClearMap() {
            // The whole map takes the selected terrain and climate; the height cache and every map
            // patch are invalidated so the display is rebuilt from the new data.
            CurrentMap.Fill(currentTerrainType, currentClimateType);
            HeightMapManager.InvalidateCache();
            MapPatch.InvalidateAll();
            // The fill is not recorded as an undo action, so the earlier history is dropped.
            undoStack.Clear();
            redoStack.Clear();
        }

        void CreateRandomMap() {
            MapGenerationData.ClimateSet climateSet = MapGenerationData.ClimateSets[randomMapGeographyIndex];
            MapGenerationData.MapType landForm = MapGenerationData.MapTypes[randomMapTypeIndex];

            int seed = 0;
            // The map is generated before the old one is disposed, using the width, height and
            // selections from the random-map dialog.
            MapGenerator.GeneratedMapData genData = MapGenerator.GenerateMap(randomMapWidth, randomMapHeight, climateSet, landForm, seed, true);
            
            // Follows the same steps as a successful load: dispose the old map, make the new one
            // current for the world and the viewer, then reset history and editTools.
            CurrentMap.Dispose();
            CurrentMap = genData.Map;
            SMap.SetCurrent(CurrentMap);
            GameWorldController.InitForNewMap(GameWorldController.CurrentSeason);
            MapViewer viewer = MapViewer.current;
            viewer.SMap = CurrentMap;
            undoStack.Clear();
            redoStack.Clear();
            editTools = new EditorTools(CurrentMap);
        }

        void CreateBrush() {
            int radius = maxBrushSize;
            // Allocates enough cylinders for the largest brush so PositionBrush never needs to
            // create objects while the mouse moves.
            int size = (2 * radius + 1) * (2 * radius + 1);
            brushObjects = new GameObject[size];
            for (int i=0; i<size; ++i) {
                GameObject brushObj = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                brushObj.transform.localScale = new Vector3(1, 20, 1);
                brushObjects[i] = brushObj;
            }
            PositionBrush(new SPos(5, 5));
        }

        void DisableBrush() {
            foreach (var brushObj in brushObjects) {
                brushObj.Deactivate();
            }
        }

        void PositionBrush(SPos center) {
            // A radius r covers squares from center - (r-1) to center + (r-1), so radius 3 covers
            // 5x5 = 25 squares.
            int brushsize = brushRadius - 1;
            
            int i = 0;
            for (int yi = center.Y - brushsize; yi <= center.Y + brushsize; ++yi) {
                for (int xi = center.X - brushsize; xi <= center.X + brushsize; ++xi) {
                    SPos targetSq = new SPos(xi, yi);
                    // Off-map squares consume no cylinder, so i counts only visible squares; at
                    // corner (0,0) a radius 3 brush uses 9 cylinders.
                    if (!CurrentMap.OnMap(targetSq)) {
                        continue;
                    }
                    Vector3 pos = SMap.SquareToWorld(targetSq);
                    // Each cylinder is raised to the terrain height at the square's world position
                    // and then shifted by a fixed offset in x and z.
                    pos.y = HeightMapManager.GetHeightAtPoint(pos.x, pos.z);
                    pos.x += 32f;
                    pos.z += 27.712812f;
                    brushObjects[i].transform.position = pos;
                    brushObjects[i].Activate();
                    i++;
                }
            }
            // Cylinders left over from a larger brush or from the previous position are hidden.
            for (; i < brushObjects.Length; ++i) {
                brushObjects[i].Deactivate();
            }
        }
    }
}
