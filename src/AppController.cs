/*
 * Boots the game and drives its per-frame loop as a single Unity component. Init runs once from
 * Start, for the one allowed instance. It sets frame rate and quality, registers the mod folder,
 * loads data and starts Steam and music. Then, depending on the static start flags, it either
 * builds a map and starts play or opens a front-end menu. Each Update works out a frame delta,
 * ticks the game and world only while the map is shown, ticks Steam, and then runs callbacks that
 * other threads queued with InvokeOnMainThread.
 */
using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Effects;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Steamwork.NET;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FrontEnd;

using Neutronium;

using UnityEngine;

using Debug = UnityEngine.Debug;
using Pair = Neutronium.Pair<AppController.Invocation, object>;

public class AppController : MonoBehaviour
{
	/// <summary>
	/// Set either by TestAndCreate or by the first instance to reach Start; any later instance
	/// removes itself.
	/// </summary>
	public static AppController Instance;

	/// <summary>
	/// These start flags are read only by Init, so they must be set before this component's Start
	/// runs.
	/// </summary>
	public static SeasonType StartSeason = SeasonType.Spring;
	public static string MapName = "China";
	public static bool SkipFrontEnd = true;
	public static bool UseDemoFrontEnd = true;

	/// <summary>
	/// Holds queued callbacks with their arguments; writers and the drain in Update share it under
	/// its own lock.
	/// </summary>
	private static readonly List<Pair> pendingInvocations = new List<Pair>();

	private float lastCallTime;

	/// <summary>
	/// Setting Instance here means the new component's Start finds itself already registered and
	/// goes straight on to Init.
	/// </summary>
	public static void TestAndCreate(GameObject parent)
	{
		if (Instance == null)
			Instance = parent.AddComponent<AppController>();
	}

	public delegate void Invocation(object obj);
	/// <summary>
	/// Can be called from any thread; the action runs later inside Update, in the order it was
	/// queued.
	/// </summary>
	public static void InvokeOnMainThread(Invocation action, object param)
	{
		lock (pendingInvocations)
			pendingInvocations.Add(new Pair(action, param));
	}

	private void Start()
	{
		if (Instance == null)
		{
			Instance = this;
		}
		else if (Instance != this)
		{
			Debug.LogError("More than one AppController, deleting second instance");
			Destroy(this);
			return;
		}

		this.Init();
	}

	private void Update()
	{
		float deltaTime = 0f;

		// Uses real time, so the delta ignores Time.timeScale; on the first frame lastCallTime is
		// still 0, so the delta stays 0.
		float timeNow = Time.realtimeSinceStartup;
		if (this.lastCallTime != 0f)
			deltaTime = timeNow - this.lastCallTime;
		this.lastCallTime = timeNow;

		// A capture frame rate replaces real time with a fixed step; for example, 30 gives 1/30 ≈
		// 0.033 s per frame.
		if (Time.captureFramerate != 0)
			deltaTime = 1f / Time.captureFramerate;

		if (UIManager.MapDisplayEnabled)
		{
			GameController.Update();
			GameWorldController.Update(deltaTime);
			FadeManager.instance.Update();
		}
		SteamHelper.Update();

		// Process pending invocations
		lock (pendingInvocations)
		{
			while (pendingInvocations.Count > 0)
			{
				Pair pending = pendingInvocations[0];
				pendingInvocations.RemoveAt(0);
				pending.first(pending.second);
			}
		}
	}

	public void LateUpdate()
	{
		// As in Update: the map's view is only worked out while the map is displayed (the front
		// end has no map).
		if (UIManager.MapDisplayEnabled)
			GameWorldController.LateUpdate();
	}

	private void OnApplicationQuit()
	{
		Advisor.SaveAdviceHistory();
		PlayerPrefs.Save();

		MyDebug.SetPlaying(false);

		Debug.Log("Application quit or stopped playing");
		MyDebug.OnQuit();
	}

	private void OnApplicationFocus(bool gained)
	{
		if (gained)
			SoldierSpriteManager.OnTexturesPossiblyLost();
	}

	private void Init()
	{
		Profiler.enabled = true;

		MyDebug.SetPlaying(true);

		Application.targetFrameRate = 60;
		QualityManager.InitGame();

		InitModPaths();
		DataHelper.LoadDataPreGameStart();
		GameWorldController.Init();
		CreateHUD.Init();
		
		SteamHelper.Initialize();

		if (SkipFrontEnd)
		{
			SoundManager.StartMusicSet("Ambient", true, false);
		}
		else
		{
			SoundManager.StartMusicSet("OpenningMenu", true, false);
		}

		bool testItemsInBuild = PlayerSettings.Instance.TestItemsInBuild;
		if (testItemsInBuild)
		{
			this.CreateSMTestUnits();
		}

		string mapPath = "Maps/China";
		if (MapName != null)
			mapPath = "Maps/" + MapName;

		ScenarioTest scenarioTest = FindObjectOfType(typeof(ScenarioTest)) as ScenarioTest;

		if (SkipFrontEnd)
		{
		    // The scenario only takes over map loading when loading is switched on and a scenario
		    // name is set. Otherwise a fresh map is built for StartSeason, with an enabled
		    // scenario's Setup run before the new-game state is created.
		    if (scenarioTest != null && scenarioTest.LoadScenario && !string.IsNullOrEmpty(scenarioTest.scenario))
		    {
		        scenarioTest.LoadFromScenario(mapPath, StartSeason);
		    }
		    else
		    {
		        SMap map = new SMap(mapPath);
		        SMap.SetCurrent(map);
		        GameWorldController.InitForNewMap(StartSeason);
		        if (scenarioTest != null && scenarioTest.enabled)
                    scenarioTest.Setup();
                GameWorldController.ClearForNewGame();
                GameWorldController.InitForNewGame();
		    }
		    // Play begins only if setup produced at least one player; the game screen is shown
		    // either way.
		    if (Player.Players != null && Player.Players.Count != 0)
                GameController.BeginGame();
            UIManager.ChangeScreen(UIManager.Screen.Game);
		}
		else
		{
			UIManager.MapDisplayEnabled = false;
            if (UseDemoFrontEnd)
                DemoMenu.Open(scenarioTest, mapPath, StartSeason);
			else
				MainMenu.Open();
		}
	}

	private void InitModPaths()
	{
		string dataPath = Application.dataPath;
		string enclosingDir = Path.GetDirectoryName(dataPath);
		string modPath1 = Path.Combine(enclosingDir, "DaveysMod");

		var modPaths = new List<string> { modPath1 };

		ResourceManager.Init(modPaths);
	}

	private void CreateSMTestUnits()
	{
		// Makes one test unit for each soldier model that names a test unit template.
		foreach (SoldierModel testSM in SoldierModel.Models.Values)
		{
			if (!string.IsNullOrEmpty(testSM.TestUnitTemplateName))
			{
				UnitType.CreateTestUnit(testSM);
			}
		}
	}
}
