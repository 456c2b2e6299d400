/*
 * Inspector monitor that copies, every frame, the environment item counts per item class and the
 * allocated counts of the large, medium and small patch buffer pools into public fields. Each free
 * count is the pool's total minus its allocated count: 64 total with 40 allocated shows 24 free.
 */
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
		// numberPerItemClass is indexed by the ItemType value, so it needs an entry for each class
		// read here.
		int[] perClass = EnvironmentManager.numberPerItemClass;
		NumTreeClusters = perClass[(int)EnvironmentItemType.ItemType.TreeCluster];
		NumTrees = perClass[(int)EnvironmentItemType.ItemType.Tree];
		NumRocks = perClass[(int)EnvironmentItemType.ItemType.Rock];
		NumBushes = perClass[(int)EnvironmentItemType.ItemType.Bush];
		NumGrass = perClass[(int)EnvironmentItemType.ItemType.Grass];
		NumBuilding = perClass[(int)EnvironmentItemType.ItemType.Building];
		largePatchBuffersAllocated = PatchBufferManager.largePatchBuffersAllocated;
		largePatchBuffersFree = PatchBufferManager.numLargePatchBuffers - largePatchBuffersAllocated;
		mediumPatchBuffersAllocated = PatchBufferManager.mediumPatchBuffersAllocated;
		mediumPatchBuffersFree = PatchBufferManager.numMediumPatchBuffers - mediumPatchBuffersAllocated;
		smallPatchBuffersAllocated = PatchBufferManager.smallPatchBuffersAllocated;
		smallPatchBuffersFree = PatchBufferManager.numSmallPatchBuffers - smallPatchBuffersAllocated;
	}
}
