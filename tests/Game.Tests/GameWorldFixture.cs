using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Game.Tests
{
	/// <summary>
	/// The example's scene with its scripts started, but not TerrainTest, which would start the whole
	/// game; the data loaded as AppController.Init loads it, and the height maps as
	/// GameWorldController.Init sets them up.
	/// </summary>
	public sealed class GameWorldFixture
	{
		public GameWorldFixture()
		{
			UnityHost.Reset();
			Example.Scene.Load(new Dictionary<string, string> { { "CreateTestStacks", "false" } });
			GameObject.Find("TerrainTest").SetActive(false);
			UnityHost.RunFrame();
			Time.captureFramerate = 30;   // frames of a fixed length, whatever the machine's speed

			QualityManager.InitGame();
			ResourceManager.Init(new List<string>());
			DataHelper.LoadDataPreGameStart();
			TerrainGlobalSettings tgs = TerrainGlobalSettings.Instance;
			HeightMapManager.Init(tgs.HeightMapScale, tgs.WaterLevel, tgs.DefaultLandHeight);
		}

		/// <summary>
		/// A new game on a small blank map, as ScenarioTest.Setup makes one: one player per base
		/// faction, player 0 human.
		/// </summary>
		public static void NewGame()
		{
			SMap.SetCurrent(new SMap(16, 16));
			Object.FindObjectOfType<ScenarioTest>().Setup();
		}
	}
}
