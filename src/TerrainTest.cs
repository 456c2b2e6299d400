/*
 * Startup component that copies its season, map name and front-end settings into AppController,
 * then hands this game object to AppController.TestAndCreate.
 */
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

[System.Serializable]
class TerrainTest : MonoBehaviour
{
	public SeasonType StartSeason;
	public string MapName = "China";

	public bool SkipFrontEnd = true;
	public bool UseDemoFrontEnd = true;

	public void Start()
	{
		AppController.StartSeason = StartSeason;
		AppController.MapName = MapName;
		AppController.SkipFrontEnd = SkipFrontEnd;
		AppController.UseDemoFrontEnd = UseDemoFrontEnd;
		AppController.TestAndCreate(this.gameObject);
	}
}
