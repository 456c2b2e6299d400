/*
 * Keeps a fixed pool of 3000 mesh GameObjects and lends its slots to environment item placements
 * grouped by owner ID. CreateItems takes slots from a ring buffer of free indices, the item's
 * InitializeObjects picks the starting LOD, and a per-slot LodDetail records that LOD's
 * squared-distance band. Update visits 150 slots per call and moves a slot one LOD up or down when
 * the camera leaves its band. OwnerDestroyed returns an owner's slots and retries placements
 * queued for lack of slots. Init must run first; SetSeason changes the season used by later LOD
 * queries.
 */
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UnityUtils;
using Neutronium;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    public static class EnvironmentManager
    {
        /// <summary>
        /// A placeable item whose look depends on LOD level and season; each level may use a
        /// different number of sub-objects, each taking one pool slot. MaxDistance values are
        /// compared with squared camera distances.
        /// </summary>
        public interface IItem
        {
            string ID { get; }
            bool UsePoolObjects { get; }
            bool Initialized { get; }
            int MaxSubObjects { get; }
            bool ReceiveShadows { get; }
            bool CastShadows { get; }
            EnvironmentItemType.ItemType Type { get; }
            void InitializeSubObjects();
            int InitializeObjects(GameObject[] targets, float distanceSquared, SeasonType season);
            void InitializeObjectToLOD(GameObject go, int subObject, int currentLOD, SeasonType season);
            int NumLODLevels(SeasonType season);
            int NumSubObjects(int level, SeasonType season);
            float MaxDistance(int level, SeasonType season);
            float MaxDistance(SeasonType season);
            void Release();
        }
        /// <summary>
        /// State for one pool slot, indexed like objectList: the item and position it shows, its
        /// current LOD and the band of squared distances in which that LOD stays valid.
        /// </summary>
        private class LodDetail
        {
            public Vector3 pos;
            public IItem item;
            public float minDist;
            public float maxDist;
            public byte currentLOD;
            public byte subObject;
            public bool alive;
            public LodDetail() { }
            /// <summary>
            /// The lower edge is the previous level's MaxDistance, or 0 at level 0. The upper edge
            /// is this level's MaxDistance, or Single.MaxValue when lod is past the last level, so
            /// the slot never steps further out. Example: MaxDistance 100 and 400 for levels 0 and
            /// 1 gives level 1 the band 100 to 400. LOD and sub-object are stored as bytes and must
            /// be below 256.
            /// </summary>
            internal void InitForObject(IItem it, Vector3 p,int lod, int so)
            {
                item = it;
                pos = p;
                currentLOD = (byte)lod;
                alive = true;
                subObject = (byte)so;

                if (currentLOD == 0)
                    minDist = 0;
                else
                    minDist = item.MaxDistance(currentLOD - 1, season);
                
                if (currentLOD < item.NumLODLevels(season))
                    maxDist = (item.MaxDistance(currentLOD, season));
                else
                    maxDist = Single.MaxValue;
            }
        }
            /// <summary>
            /// Slot indices are stored as ushort, and this value doubles as the no-free-slot
            /// marker, so it must stay below 65535.
            /// </summary>
            const int objectPoolSize = 3000;
        private static Camera camera = null;
        private static SeasonType season;
        /// <summary>
        /// Owner ID to the slot indices it holds; new owners go in with Dictionary.Add, so an owner
        /// already present must be destroyed before CreateItems runs for it again.
        /// </summary>
        private static Dictionary<int, List<ushort>> ownerObjectList;
        public static int numEnvironmentItems;
        public static int numFreeObjects;
        public static int[] numberPerItemClass;
        private static GameObject[] objectList;
        /// <summary>
        /// Ring of free slot indices, one longer than the pool so that read == write always means
        /// empty: with every slot free, read is 0 and write is 3000.
        /// </summary>
        private static ushort[] freeObjects;
        private static int freeObjectRead;
        private static int freeObjectWrite;
        private static LodDetail[] lodDetails;
        private static int nextLodToTest;
        /// <summary>
        /// Placements that found too few free slots, kept with their owner ID until
        /// ProcessPendingList can place them.
        /// </summary>
        private static List<Pair<int, EnvironmentSet.ItemPlacement>> pendingList;
        private static int nextOwnerID = 0;
        /// <summary>
        /// Creates every pool object inactive with a MeshFilter and MeshRenderer, then lets
        /// ClearAll fill the free ring and reset the counters.
        /// </summary>
        public static void Init(Camera c)
        {
            camera = c;
            ownerObjectList = new Dictionary<int, List<UInt16>>();
            pendingList = new List<Pair<int, EnvironmentSet.ItemPlacement>>();
            
            numberPerItemClass = new int[7];
            
            objectList = new GameObject[objectPoolSize];
            freeObjects = new UInt16[objectPoolSize + 1];
            lodDetails = new LodDetail[objectPoolSize];
            

            for (int i = 0; i < objectPoolSize; i++)
            {
                var go = new GameObject("Env Pool");
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
                ObjectHelper.Deactivate(go);
                objectList[i] = go;
                lodDetails[i] = new LodDetail();
            }
            ClearAll();
        }
        public static void SetSeason(SeasonType newSeason)
        {
            season = newSeason;
        }
        /// <summary>
        /// Clips the batch at the pool's end, so the cursor reaches exactly 3000 and wraps to 0; a
        /// full sweep takes 20 calls. Each visit moves a slot by at most one LOD, so a big camera
        /// jump is settled over several sweeps. Dead slots are skipped but still count toward the
        /// batch.
        /// </summary>
        public static void Update()
        {
            int numToUpdate = 150;
            if (numToUpdate + nextLodToTest >= objectPoolSize)
                numToUpdate = objectPoolSize - nextLodToTest;
            var viewPos = camera.transform.position;
            for (int i = 0; i < numToUpdate; i++)
            {
                var lodDetail = lodDetails[nextLodToTest];
                if (lodDetail.alive)
                {
                    var distance = (viewPos - lodDetail.pos).sqrMagnitude;
                    // Closer than the band: step to a finer LOD. At level 0 minDist is 0 and a
                    // squared distance can't be below it, so the byte LOD never drops under 0.
                    if (distance < lodDetail.minDist)
                    {
                        var item = lodDetail.item;
                        var go = objectList[nextLodToTest];
                        lodDetail.currentLOD--;
                        int lod = lodDetail.currentLOD;
                        // The finer level may use fewer sub-objects; a slot beyond that count is
                        // hidden but keeps its place.
                        if (lodDetail.subObject < item.NumSubObjects(lod, season))
                        {
                            item.InitializeObjectToLOD(go, lodDetail.subObject, lod, season);
                            ObjectHelper.Activate(go);
                        }
                        else
                        {
                            ObjectHelper.Deactivate(go);
                        }
                        lodDetail.maxDist = item.MaxDistance(lod, season);
                        var nextLevel = lodDetail.currentLOD - 1;
                        if (nextLevel < 0)
                            lodDetail.minDist = 0;
                        else
                            lodDetail.minDist = item.MaxDistance(nextLevel, season);
                    }
                    else if (distance > lodDetail.maxDist)
                    {
                        var item = lodDetail.item;
                        var go = objectList[nextLodToTest];
                        // Farther than the band: step to a coarser LOD. Past the last level the
                        // slot is hidden and maxDist becomes Single.MaxValue.
                        lodDetail.currentLOD++;
                        int lod = lodDetail.currentLOD;
                        if (lod < item.NumLODLevels(season) && lodDetail.subObject < item.NumSubObjects(lod,season))
                        {
                            item.InitializeObjectToLOD(go, lodDetail.subObject, lod, season);
                            ObjectHelper.Activate(go);
                        }
                        else
                        {
                            ObjectHelper.Deactivate(go);
                        }
                        if(lod < item.NumLODLevels(season))
                            lodDetail.maxDist = item.MaxDistance(lod, season);
                        else
                            lodDetail.maxDist = Single.MaxValue;

                        var nextLevel = lodDetail.currentLOD - 1;
                        lodDetail.minDist = item.MaxDistance(nextLevel, season);
                    }
                }
                nextLodToTest++;
            }
            if (nextLodToTest == objectPoolSize)
                nextLodToTest = 0;
        }
        /// <summary>
        /// Only placements with UsePoolObjects are handled. Each one either gets all its slots or
        /// is queued whole under this owner.
        /// </summary>
        public static void CreateItems(List<EnvironmentSet.ItemPlacement> items, int ownerID)
        {
            var usedObjects = new List<UInt16>();
            foreach(var placement in items)
            {
                if (placement.Item.UsePoolObjects)
                {
                    var desiredObjects = CreateItem(placement);
                    if (desiredObjects != null)
                        usedObjects.AddRange(desiredObjects);
                    else
                    {
                        var p = new Pair<int, EnvironmentSet.ItemPlacement>(ownerID, placement);
                        pendingList.Add(p);
                    }
                }
            }
            ownerObjectList.Add(ownerID, usedObjects);
        }
        /// <summary>
        /// Each slot goes back to the free ring, is marked dead and has its item released, once per
        /// slot. This owner's queued placements are released and dropped. The freed slots are then
        /// offered to other owners' queued placements. An unknown ID only logs a warning.
        /// </summary>
        internal static void OwnerDestroyed(int ownerID)
        {
            List<UInt16> usedObjects;
            if(!ownerObjectList.TryGetValue(ownerID,out usedObjects))
            {
                MyDebug.Warning("Terrain", "Environment manager: Can't desttoy items due to unknown owner ID");
                return;
            }
            foreach(var objectIndex in usedObjects)
            {
                var go = objectList[objectIndex];
                ObjectHelper.Deactivate(go);
                freeObjects[freeObjectWrite++] = objectIndex;
                if (freeObjectWrite == freeObjects.Length)
                    freeObjectWrite = 0;
                lodDetails[objectIndex].alive = false;
                numberPerItemClass[(int)lodDetails[objectIndex].item.Type]--;
                lodDetails[objectIndex].item.Release();
            }
            ownerObjectList.Remove(ownerID);
            numEnvironmentItems -= usedObjects.Count;
            numFreeObjects += usedObjects.Count;
            foreach(var pitem in pendingList)
            {
                if (pitem.first == ownerID)
                    pitem.second.Item.Release();
            }
            pendingList.RemoveAll(x => x.first == ownerID);
            ProcessPendingList();
        }
        /// <summary>
        /// Keeps only placements whose last LOD's MaxDistance reaches minViewDist2, a squared
        /// distance. Returns false when none qualify, and the owner then has no entry.
        /// </summary>
        internal static bool ResetItemsForMinViewDistance(int ownerID,List<EnvironmentSet.ItemPlacement> items, float minViewDist2)
        {
            if (ownerObjectList.ContainsKey(ownerID))
                OwnerDestroyed(ownerID);

            var useableItems = new List<EnvironmentSet.ItemPlacement>(items.Count);
            foreach(var placement in items)
            {
                var item = placement.Item;
                int maxLOD = item.NumLODLevels(season) - 1;
                float furthestVisible = item.MaxDistance(maxLOD, season);
                if (furthestVisible >= minViewDist2)
                    useableItems.Add(placement);
            }
            if (useableItems.Count > 0)
                CreateItems(useableItems, ownerID);
            return useableItems.Count > 0;
        }
        /// <summary>
        /// Back to the state right after Init: queued items released, owners forgotten, every index
        /// in the free ring and every slot hidden; GetNextID keeps counting.
        /// </summary>
        public static void ClearAll()
        {
            foreach(var pitem in pendingList)
                pitem.second.Item.Release();
            pendingList.Clear();

            ownerObjectList.Clear();
            freeObjectRead = 0;
            freeObjectWrite = (ushort)freeObjects.Length - 1;
            numEnvironmentItems = 0;
            for (int i = 0; i < 7; i++)
                numberPerItemClass[i] = 0;
            numFreeObjects = objectPoolSize;
            for(int i = 0; i < objectPoolSize;i++)
            {
                ObjectHelper.Deactivate(objectList[i]);
                freeObjects[i] = (ushort)i;
                // Only a live slot still holds an unreleased item; dead slots had theirs released
                // by OwnerDestroyed or an earlier ClearAll, and their stale reference is dropped.
                if (lodDetails[i].alive && lodDetails[i].item != null)
                    lodDetails[i].item.Release();
                lodDetails[i].item = null;
                lodDetails[i].alive = false;
                
            }
            nextLodToTest = 0;
        }
        public static int GetNextID()
        {
            return nextOwnerID++;
        }
        /// <summary>
        /// Takes the oldest free index; when read meets write the ring is empty, and objectPoolSize
        /// is logged and returned instead.
        /// </summary>
        static UInt16 GetNextFreeObject()
        {
            UInt16 target = (UInt16)objectPoolSize;
            if (freeObjectRead != freeObjectWrite)
            {
                target = freeObjects[freeObjectRead++];
                numFreeObjects--;
                if (freeObjectRead == freeObjects.Length)
                    freeObjectRead = 0;
            }
            else
            {
                UnityEngine.Debug.Log("No Free Object: R " + freeObjectRead + " W " + freeObjectWrite);
            }
            return target;
        }
        /// <summary>
        /// The free count is checked before any slot is taken, so a placement never holds part of
        /// what it needs; null tells the caller to queue it. All MaxSubObjects slots are reserved
        /// even if the starting LOD uses fewer, so Update can show them later.
        /// </summary>
        static UInt16[] CreateItem(EnvironmentSet.ItemPlacement ip)
        {
            if (!ip.Item.Initialized)
                ip.Item.InitializeSubObjects();
            int numSubObjects = ip.Item.MaxSubObjects;
            if (numFreeObjects < numSubObjects)
                return null;
           
            var gos = new GameObject[numSubObjects];
            var desiredObjects = new UInt16[numSubObjects];
            for (int i = 0; i < numSubObjects; i++)
            {
                var next = GetNextFreeObject();
                if (next == objectPoolSize)
                {
                    MyDebug.Error("Unable to get free object despite enough claimed to be free");
                    MyDebug.Error("Resources", "Unable to get free object despite enough claimed to be free");
                }
                var go = objectList[next];
                gos[i] = go;
                desiredObjects[i] = next;
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                mr.receiveShadows = ip.Item.ReceiveShadows;
                mr.castShadows = ip.Item.CastShadows;
                go.transform.position = ip.Pos;
                go.transform.rotation = ip.Rot;
            }
            float distSqrd = (camera.transform.position - ip.Pos).sqrMagnitude;
            // The item sets up the slots and returns the starting LOD for the camera's squared
            // distance.
            int lod = ip.Item.InitializeObjects(gos,distSqrd,season);
            for(int i = 0; i < numSubObjects;i++)
            {
                GameObject go = gos[i];
                // A slot is shown only if the LOD is a real level and its index is within that
                // level's sub-object count.
                bool activate = lod < ip.Item.NumLODLevels(season) && i < ip.Item.NumSubObjects(lod,season);
                ObjectHelper.Activate(go,activate);
                var targetObject = desiredObjects[i];
                lodDetails[targetObject].InitForObject(ip.Item,ip.Pos,lod,i);
                // Counted per slot, so numEnvironmentItems counts pool objects, not placements.
                numberPerItemClass[(int)ip.Item.Type]++;
                numEnvironmentItems++;
                
            }
            return desiredObjects;
        }
        /// <summary>
        /// Walks the queue in order and stops once no slot is free; a placement too big for what is
        /// left stays queued, while later, smaller ones may still fit.
        /// </summary>
        static void ProcessPendingList()
        {
            foreach(var ip in pendingList)
            {
                if (numFreeObjects == 0)
                    break;
                var ownerID = ip.first;
                var placement = ip.second;
                var desiredObjects = CreateItem(placement);
                if (desiredObjects != null)
                {
                    // Served entries are marked -1 rather than removed, because the list can't
                    // change while foreach walks it; RemoveAll drops them afterwards. An owner
                    // without a slot list gets a new one.
                    ip.first = -1;
                    List<UInt16> usedObjects;
                    if (!ownerObjectList.TryGetValue(ownerID, out usedObjects))
                    {
                        usedObjects = new List<ushort>();
                        ownerObjectList.Add(ownerID,usedObjects);
                        
                    }
                    usedObjects.AddRange(desiredObjects);
                    
                }
            }
            pendingList.RemoveAll(x => x.first == -1);
        }
    }
}
