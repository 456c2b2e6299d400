using System;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

[Serializable]
class TerrainMonitor : MonoBehaviour
{
	private int updateCount;
	public int NumTreeClusters;
	public int NumTrees;
	public int NumRocks;
	public int NumBushes;
	public int NumGrass;
	public int NumBuilding;
	public int largePatchBuffersAllocated;
	public int largePatchBuffersFree;
	public int mediumPatchBuffersAllocated;
	public int mediumPatchBuffersFree;
	public int smallPatchBuffersAllocated;
	public int smallPatchBuffersFree;

	void Update()
	{
	}
}
