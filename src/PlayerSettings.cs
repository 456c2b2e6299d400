/*
 * Holds player and game options as public fields on one MonoBehaviour, reached through the static
 * Instance that Start sets. Start then overwrites the inspector defaults with any values found
 * under known PlayerPrefs keys. SaveGame and LoadGame copy only fog of war and the AI flag to and
 * from a SavedGame. RegisterCommands adds console commands, and their handlers update these
 * fields; the toggle commands notify GameWorldController or MapPatch only when the value actually
 * changes. The static members read Instance, so they need Start to have run first.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

[System.Serializable]
internal class PlayerSettings : MonoBehaviour
{
    /// <summary>
    /// Holds the last object whose Start ran, and stays null until then.
    /// </summary>
    public static PlayerSettings Instance;

    public bool useFixedGrid = false;

    // state variables
    public bool fogOfWar = true;
    public bool showCloudLayer = true;
    public bool showHexGrid = true;
    public bool Dust = true;

    // gamesettings
    public bool DisableAI = false;
    public bool AllowMoveAll = true;
    public bool LoadAdviceHistory = true;

    // tweak
    public bool UseAltBannerSymbols = false;
    public bool TestItemsInBuild = false;

    public bool AllFactionsUnlocked = false;

    // sounds
    public float MasterVolume = 1f;
    public float MusicVolume = 0.75f;
    public float SFXVolume = 1f;
    public float UIVolume = 1f;

    // Misc
    public float KeyScrollRate = 0.5f;


    private void Start()
    {
        // Only 1 object can be instantiated, so only 1 PlayerSettings Object will exist
        // And so we store a static instance so we can find it anywhere
        if (Instance != null)
        {
            // A second object logs an error but still replaces Instance.
            MyDebug.Error("Units", "More than one PlayerSettings object. There must only be 1");
        }

        Instance = this;

        // stored in PlayerPrefs ?
        if (PlayerPrefs.HasKey("SoundMasterVolume"))
            Instance.MasterVolume = PlayerPrefs.GetFloat("SoundMasterVolume");
        if (PlayerPrefs.HasKey("SoundMusicVolume"))
            Instance.MusicVolume = PlayerPrefs.GetFloat("SoundMusicVolume");
        if (PlayerPrefs.HasKey("SoundUIVolume"))
            Instance.UIVolume = PlayerPrefs.GetFloat("SoundUIVolume");
        if (PlayerPrefs.HasKey("SoundFXVolume"))
            Instance.SFXVolume = PlayerPrefs.GetFloat("SoundFXVolume");


        // PlayerPrefs stores this bool as an int, and any nonzero value reads as true.
        if (PlayerPrefs.HasKey("DefaultShowGrid"))
            Instance.showHexGrid = PlayerPrefs.GetInt("DefaultShowGrid") != 0;
        if (PlayerPrefs.HasKey("KeyScrollRate"))
            Instance.KeyScrollRate = PlayerPrefs.GetFloat("KeyScrollRate");

        if (PlayerPrefs.HasKey("DefaultUseAltBannerSymbols"))
            Instance.UseAltBannerSymbols = PlayerPrefs.GetInt("DefaultUseAltBannerSymbols") != 0;
    }

    /// <summary>
    /// Only these two settings go into a saved game; the others come from PlayerPrefs or the
    /// inspector.
    /// </summary>
    public static void SaveGame(SavedGame sg)
    {
        sg.FogOfWar = Instance.fogOfWar;
        sg.DisableAI = Instance.DisableAI;
    }

    public static bool LoadGame(SavedGame sg)
    {
        Instance.fogOfWar = sg.FogOfWar;
        Instance.DisableAI = sg.DisableAI;
        // This always reports success.
        return true;
    }

    public static bool FogOfWar
    {
        get { return Instance.fogOfWar; }
    }

    public static bool ShowCloudLayer
    {
        get { return Instance.showCloudLayer; }
    }

    #region Commands
    public static void RegisterCommands()
    {
        CommandManager.AddCommand("ShowClouds", "Show clouds above unexplored area\nUsage ShowClouds On/Off", CmdShowClouds);
        CommandManager.AddCommand("FogOfWar", "Set whether unexplored area is concealed\nUsage FogOfWar On/Off", CmdFogOfWar);
        CommandManager.AddCommand("Grid", "Set whether hex grid is shown\nUsage Grid On/Off", CmdGrid);
        CommandManager.AddCommand("UnlockAllFactions", "Make all factions selectable\nUsage UnlockAllFactions", CmdUnlockAllFactions);
        CommandManager.AddCommand("ClearPlayerPrefs", "Clear all stored data for progress and settings (except advice)\nUsage ClearPlayerPrefs", CmdClearPlayerPrefs);

    }

    private static bool CmdShowClouds(string args, out string msg)
    {
        if (CommandManager.TryReadBool(ref args, out var newState) == false)
        {
            msg = "Unknown argument";
            return false;
        }

        // Skipping the notification when nothing changed avoids redundant work in the world
        // controller.
        if (newState != Instance.showCloudLayer)
        {
            Instance.showCloudLayer = newState;
            GameWorldController.ShowCloudsChanged();
        }

        // Because newState now equals the stored value, the message matches the current state.
        msg = "Clouds " + (newState ? "On" : "Off");
        return true;
    }

    private static bool CmdFogOfWar(string args, out string msg)
    {
        if (CommandManager.TryReadBool(ref args, out var newState) == false)
        {
            msg = "Failed. Parameter must be ON or OFF";
            return false;
        }

        if (newState != Instance.fogOfWar)
        {
            Instance.fogOfWar = newState;
            GameWorldController.FogOfWarChanged();
        }

        msg = "Fog of war " + (Instance.fogOfWar ? "On" : "Off");
        return true;
    }

    private static bool CmdGrid(string args, out string msg)
    {
        if (CommandManager.TryReadBool(ref args, out var newState) == false)
        {
            msg = "Failed. Parameter must be ON or OFF";
            return false;
        }

        if (newState != Instance.showHexGrid)
        {
            Instance.showHexGrid = newState;
            // The grid stays in step with showHexGrid only through this call.
            MapPatch.SetGridEnabled(newState);
        }

        msg = "Hex grid " + (Instance.showHexGrid ? "On" : "Off");
        return true;
    }

    private static bool CmdUnlockAllFactions(string args, out string msg)
    {
        // The flag is set only in memory, because nothing here writes it to PlayerPrefs.
        Instance.AllFactionsUnlocked = true;
        msg = "All factions unlocked. You must exit and return to Faction Selection Screen for this to take effect";
        return true;
    }

    private static bool CmdClearPlayerPrefs(string args, out string msg)
    {
        // The fields keep their current values, so the cleared prefs take effect only when Start
        // next runs.
        PlayerPrefs.DeleteAll();
        msg = "All Player Prefs Cleared";
        return true;
    }

    #endregion
}
