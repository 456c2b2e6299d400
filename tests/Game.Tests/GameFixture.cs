using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The game is full of statics: its tests run one at a time.</summary>
	[CollectionDefinition("Game")]
	public class GameCollection
	{
	}

	/// <summary>
	/// The example's scene with its scripts started, but not TerrainTest, which would start the whole
	/// game; then the data and the map loaded as AppController.Init loads them, and the height map that
	/// stacks stand on, as GameWorldController sets it.
	/// </summary>
	public sealed class GameDataFixture
	{
		public GameDataFixture()
		{
			UnityHost.Reset();
			Example.Scene.Load(new Dictionary<string, string>());
			GameObject.Find("TerrainTest").SetActive(false);
			UnityHost.RunFrame();

			QualityManager.InitGame();
			ResourceManager.Init(new List<string>());
			DataHelper.LoadDataPreGameStart();
			SMap.SetCurrent(new SMap("Maps/China"));
			TerrainGlobalSettings tgs = TerrainGlobalSettings.Instance;
			HeightMapManager.Init(tgs.HeightMapScale, tgs.WaterLevel, tgs.DefaultLandHeight);
			HeightMapManager.SetMap(SMap.Current);
		}
	}
}
