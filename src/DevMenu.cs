/*
 * Shows a small menu for opening the map editor, the object editor or the drill tester, or for
 * quitting. It returns the game to play when the opened tool closes. In Normal mode OnGUI draws
 * the buttons and keeps their screen area registered with the InputManager. In the other modes it
 * only polls that tool's Active flag. EnterEditor and ExitEditor switch the GameController state
 * and signal a fog-of-war change. A nested hot-key handler flips devMenuHidden.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI;
using static Irrelevant.Assets.Scripts.UI.HotKey;
using UnityEngine;

/// <summary>
/// Dev-only GUI element for selecting tools and adding objects
/// </summary>
internal class DevMenu: MonoBehaviour
{
    /// <summary>
    /// Flag for app shutdown
    /// </summary>
    [NonSerialized] private bool quitFlag;

    private enum RunMode
    {
        Normal,
        MapEditor,
        ObjectEditor,
        ActionTest,
        Num
    }

    /// <summary>
    /// Defaults to Normal, so the menu is drawn on the first OnGUI pass.
    /// </summary>
    private RunMode currentMode;
    private bool uiBlockerRegistered = false;
    private Rect uiBox = new Rect(300, 10, 120, 159);
    private bool devMenuHidden = false;

    public void Start()
    {
        // The handler's constructor registers it for hot-key events, so constructing it is enough;
        // no field keeps it.
        new HKHandler(this);
    }

    public void Update()
    {
        if (quitFlag)
            Application.Quit();
    }

    private void OnGUI()
    {
        // While a tool is open the menu is not drawn; once the tool reports inactive, the mode
        // returns to Normal and the buttons are drawn again on the next pass.
        if (currentMode == RunMode.MapEditor)
        {
            if (!Irrelevant.Assets.Scripts.UI.MapEditor.Active)
            {
                currentMode = RunMode.Normal;
                ExitEditor();
            }
        }
        else if (currentMode == RunMode.ObjectEditor)
        {
            if (!Irrelevant.Assets.Scripts.UI.ObjectEditor.Active)
            {
                currentMode = RunMode.Normal;
                ExitEditor();
            }
        }
        else if (currentMode == RunMode.ActionTest)
        {
            if (!Irrelevant.Assets.Scripts.UI.TestHelpers.DrillTester.Active)
            {
                currentMode = RunMode.Normal;
                ExitEditor();
            }
        }
        else
        {
            if (UIManager.UIHidden || devMenuHidden)
            {
                if (uiBlockerRegistered)
                {
                    InputManager.ReleaseUnityGUIArea(this, uiBox);
                    uiBlockerRegistered = false;
                }
                return;
            }

            // Registration is redone here after EnterEditor released it, so the area comes back
            // once a tool closes.
            if (!uiBlockerRegistered)
            {
                InputManager.EnsureInstanceExists();
                InputManager.RegisterUnityGUIArea(this, uiBox);
                uiBlockerRegistered = true;
            }

            float y = uiBox.y;
            float x = uiBox.x + 10;

            GUI.Box(uiBox, TextManager.Translate("Menu"));
            // The else-if chain means at most one button action runs per OnGUI call.
            if (GUI.Button(new Rect(x, y + 30, 100, 20), TextManager.Translate("Map Editor")))
            {
                currentMode = RunMode.MapEditor;
                Irrelevant.Assets.Scripts.UI.MapEditor.Open();
                EnterEditor();
            }
            else if (GUI.Button(new Rect(x, y + 52, 100, 20), TextManager.Translate("Object Editor")))
            {
                currentMode = RunMode.ObjectEditor;
                Irrelevant.Assets.Scripts.UI.ObjectEditor.Open();
                EnterEditor();
            }
            else if (GUI.Button(new Rect(x, y + 74, 100, 20), "Action Test"))
            {
                currentMode = RunMode.ActionTest;
                Irrelevant.Assets.Scripts.UI.TestHelpers.DrillTester.Open();
                EnterEditor();
            }
            else if (GUI.Button(new Rect(x, y + 124, 100, 20), TextManager.Translate("Quit Game")))
            {
                // The quit is only flagged here; Update calls Application.Quit on its next run.
                quitFlag = true;
            }
        }
    }

    private void ExitEditor()
    {
        GameController.SetInGame();
        GameWorldController.FogOfWarChanged();
    }

    private void EnterEditor()
    {
        // The area is released because OnGUI stops drawing the menu while a tool is open;
        // resetting the flag lets the Normal branch register it again later.
        InputManager.ReleaseUnityGUIArea(this, uiBox);
        uiBlockerRegistered = false;
        GameController.SetInEditor();
        GameWorldController.FogOfWarChanged();
    }

    #region Event Handler

    private class HKHandler: InputManager.IHotKeyConsumer
    {
        private DevMenu parentMenu;

        public HKHandler(DevMenu dv)
        {
            parentMenu = dv;
            InputManager.EnsureInstanceExists();
            InputManager.RegisterForHotKeyEvents(this, 50);
        }

        #region IHotKeyConsumer Members

        /// <summary>
        /// Returns true only for ToggleDevMenu, which flips the hidden flag on each call with that
        /// command, whether down is true or false; any other command returns false.
        /// </summary>
        public bool OnKey(HotKeyCommand command, bool down)
        {
            if (command == HotKeyCommand.ToggleDevMenu)
            {
                parentMenu.devMenuHidden = !parentMenu.devMenuHidden;
                return true;
            }
            return false;
        }

        #endregion
    }

    #endregion
}
