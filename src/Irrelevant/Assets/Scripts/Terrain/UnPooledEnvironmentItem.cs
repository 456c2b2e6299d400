using System;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// An environment item whose objects 
    /// are not instantiated through an object pool.
    /// The main purpose is to provide the same interface
    /// methods and have a fixed item manager
    /// </summary>
    public class UnPooledEnvironmentItem : EnvironmentManager.IItem
    {
        public readonly int Index = -1;
        public readonly EnvironmentItemType.LOD[][] LODs;

        public float[] MaxVisibleDist2;

        private string folder;
        private GameObject[] prefabs;

        public UnPooledEnvironmentItem(string name, int index, EnvironmentItemType.ItemType type,
            EnvironmentItemType.LOD[][] lods, string folder)
        {
            ID = name;
            Index = index;
            LODs = lods;
            this.folder = folder;
            Type = type;
            MaxVisibleDist2 = new float[4];
            // Exactly four entries are read, one per season, so each LODs row must hold at least
            // one level; squared-distance naming is not enforced here.
            for (var s = 0; s < 4; s++)
                MaxVisibleDist2[s] = LODs[s][LODs[s].Length - 1].MaxDistance;
        }

        public string ID { get; private set; }

        public bool UsePoolObjects
        {
            get { return false; }
        }

        public bool Initialized { get; private set; }
        public int MaxSubObjects { get; private set; }

        public bool ReceiveShadows
        {
            get { return false; }
        }

        public bool CastShadows
        {
            get { return false; }
        }

        public EnvironmentItemType.ItemType Type { get; set; }

        public GameObject Instantiate(Vector3 pos, Quaternion rot, SeasonType season)
        {
            // Throws if InitializeSubObjects has not run, and the slot is null for any season
            // after a failed load.
            var prefab = prefabs[(int) season];
            var go = UnityEngine.Object.Instantiate(
                prefab, pos, rot) as GameObject;
            return go;
        }

        public void InitializeSubObjects()
        {
            // One prefab per season, indexed by the SeasonType value.
            prefabs = new GameObject[4];
            for (var i = 0; i < 4; i++)
            {
                var prefabName = LODs[i][0].PrefabName; // all LODs share the same prefab
                var exists = false;
                // Seasons naming the same prefab reuse the earlier load instead of loading it
                // again.
                for (var j = 0; j < i; j++) // check if the LOD is not already loaded
                    if (LODs[j][0].PrefabName == prefabName)
                    {
                        prefabs[i] = prefabs[j];
                        exists = true;
                        break;
                    }
                if (exists)
                    continue;

                var stdItem =
                    Resources.Load(folder + "/" + prefabName, typeof (GameObject))
                    as GameObject;
                if (stdItem == null)
                {
                    XmlErrorHelper.UnknownReference(prefabName, "Prefab", "Environment Item");
                    // Later seasons stay null after this, so Instantiate for them gets no prefab.
                    return; // If one is not found we don't want to keep loading
                }

                prefabs[i] = stdItem; // @link::SeasonType
            }
        }

        // ---------------------------------------------
        // The following methods are the ones 
        // of the item manager that are not supported
        // ---------------------------------------------

        // returns number of used sub objects
        public int InitializeObjects(GameObject[] targets, float distanceSquared, SeasonType season)
        {
            // Sub-objects are not used by this item, so zero are reported.
            return 0;
        }

        public void InitializeObjectToLOD(GameObject go, int subObject, int currentLOD, SeasonType season)
        {
        }

        public int NumLODLevels(SeasonType season)
        {
            // Seasonal LOD ranges are kept, but only one level is reported.
            return 1;
        }

        public int NumSubObjects(int level, SeasonType season)
        {
            return 1;
        }

        public float MaxDistance(int level, SeasonType season)
        {
            // according to seasons
            return LODs[(int) season][level].MaxDistance;
        }

        public float MaxDistance(SeasonType season)
        {
            // Uses the last LOD's MaxDistance for the season, captured in the constructor.
            return MaxVisibleDist2[(int) season];
        }

        public void Release()
        {
        }
    }
}
