using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Neutronium;
using UnityEngine;
using Object = UnityEngine.Object;
using Thread = System.Threading.Thread;

namespace Irrelevant.Assets.Scripts.Terrain
{
    class MapPatch
    {
        public const int WidthInSquares = 4;
        public const int DepthInSquares = 4;
        public const float SquareWidth = 64.0f;
        public const float SquareHeight = 55.425625f;
        public const float SquareDiagonal = 5068.5435f;
        public const float WidthInMeters = SquareWidth * WidthInSquares;
        public const float DepthInMeters = SquareHeight * DepthInSquares;
        public const float DiagonalInMeters = 81096.695f;
        
        public static int patchesWide;
        public static int patchesDeep;
        
        public const int MaxLOD = 6;		//Lowest level of detail supported
        public const int MinFlatLOD = 4;	//Lowest level of detail that can use flat patches

        public readonly SPos Pos;
        public int Generation;							//generation is set to that of map when a map patch is generated
        
        private List<Pair<EnvironmentManager.IItem,GameObject>> patchAmbientObjects = new List<Pair<EnvironmentManager.IItem, GameObject>>();

        private MapPatch next;							//patches are linked in two separate linked lists depending on whether or not they are visible
        private MapPatch previous;						//most patches will spend most time in the invisible list

        private bool visibleThisFrame;					//the patch was visisble during the latest visibility test
        private bool visibleLastFrame;					//the patch was visible in the previous visibility test

        private byte requiredLod;						//The lod level that the patch should have based on visibility - may not be the level used
        private byte activeLod;							//The lod level this patch currently has

        private MapPatchLevel activePatchLevel;			//The current patch level shown or 0 if the patch is not visible
        private MapPatchLevel firstPatchLevel;			//Linked list of patch generated levels. Normally under 10 in a list, so simple list used.
        private byte[] levelGenerationBlockCount = new byte[MaxLOD + 1];
        private byte waterGenerationBlockCount;
        private bool testedAllHidden;					//The patch has been tested to see if it contains an unexplored terrain square
        private bool allHidden;							//All 24 (4*6 in non shrunk terrain) are covered by unexplored squares
        private bool testedCanUseFlat;					//Has the patch been tested for whether flat nonsubdivided patches can be used
        private bool canUseFlat;						//Have all squares around the patch got the same terrain and can use flat patches?
        private bool testedNeedWater;					//Have we tested whether any of the squares the patch covers are water.
        private bool needWater;							//Does this patch need a separate water layer?
        private bool resetForInvalid;					//Have we already reset from an invalid state - only do this once per reset
        private bool invalid;							//The patch has been invalidated and is waiting for a new level to be generated or has new levels waiting to swap in
        private bool mustCheckEdges;					//A neigbouring patch has changed which will fill in a hole or potentially move an edge to detail level

        private bool validWater;						//can the water level be reactivated without recreation
        private bool waterActive;						//is the water level active and visble - Does not change if camera is beyond skirt - we just don't draw it
        private List<PatchBufferManager.PatchBuffer> waterPatchBuffers;

        private GameObject hexGrid;						//The hex grid Unity object for this patch
        private GameObject territoryBorder;				//The territory border Unity object for this patch
        private GameObject roadObject;					//The road Unity Object for this patch
        private GameObject tradeRouteObject;			//The tradeRoute Unity Object for this patch

        private int hexGridLod = -1;						//Ensure that we don't keep recreating the hexgrid if the lod has not changed
        private int territoryBorderLod = -1;				//Ensure that we don't keep recreating the hexgrid if the lod has not changed
        private int roadLod = -1;						//Ensure that we don't keep recreating the road object if the lod has not changed
        private int tradeRouteLod = -1;					//Ensure that we don't keep recreating the tradeRoute if the lod has not changed


        private static object invalidateLock = new object();		//Only accessed when holding the patch lock. Static implies all patches have same lock
        private static List<SPos> squaresToInvalidate = new List<SPos>();	//These squares will be invalidated before visibility is decided next frame

        private GameObject cloudObject;					//The cloud sheet object that hangs over this patch



        //Buffer leak diagnostics
        private static int lastBufferDif = 0;

        //This list stores ambient object updates until they no longer cause a lag spike
        static List<Pair<MapPatch,List<EnvironmentSet.ItemPlacement>>> pendingPatchAmbientObjects =
            new List<Pair<MapPatch, List<EnvironmentSet.ItemPlacement>>>();

        /////////////////////////////////////////////////////////////////////////////////////
        ////////////////////Multithreaded Map Mesh generation
        //Lock should be held on queue before accessing
        private static Queue<WorkRequestResult> workResultQueue = new Queue<WorkRequestResult>();
        private static Queue<WorkRequest>[] workRequestQueue;
        private static int jobsInProgress = 0;						//This can only be modified with the lock held
        private static object jobsInProgressLock = new object();

        enum WorkRequestPriority
        {
            Immediate = 0,		//Urgently required for a screen redraw
            Emergency,			//Required for a screem redraw, but not this frame
            NewLevel,			//Required for the next level of detail
            FixupBoundaries,	//Needed to stop holes in the terrain
            Background,			//Anticipating a change of viewing distance
            Num
        }

        enum WorkRequestType
        {
            NewLevel,
            FixUpBoundaries,
            InvalidateLevel,
            CreateWater,
            ReleaseWater
        }
        class WorkRequest
        {
            public WorkRequestType workType;
            public MapPatch requester;
            public int lodLevel;
            public int generation;		//Used to check if the request is still current after the destroy or invalidate methods are called
            public MapPatchLevel invalidatedLevel;

            public WorkRequest(WorkRequestType wt, MapPatch patch, int lod)
            {
                workType = wt;
                requester = patch;
                lodLevel = lod;
                generation = patch.Generation;
            }

            public WorkRequest(WorkRequestType wt, MapPatch patch, MapPatchLevel level)
            {
                workType = wt;
                requester = patch;
                invalidatedLevel = level;
                generation = patch.Generation;
            }
        }

        class WorkRequestResult
        {
            public WorkRequest request;
            public bool succeeded;
            public MapPatchLevel.PatchLevelCreationData pcd;
            public TerrainError error;

            public WorkRequestResult(WorkRequest req)
            {
                request = req;
                succeeded = true;
                error = TerrainError.None;
            }

            public WorkRequestResult(WorkRequest req, MapPatchLevel.PatchLevelCreationData data, TerrainError err)
            {
                request = req;
                pcd = data;
                succeeded = (data != null);
                error = err;
            }
        }

        static MapPatch()
        {
            //Create queues
            workRequestQueue = new Queue<WorkRequest>[(int)WorkRequestPriority.Num];
            for (int i = 0; i < (int)WorkRequestPriority.Num; i++)
            {
                workRequestQueue[i] = new Queue<WorkRequest>();
            }

            // Seven worker threads are started once for the life of the process. They loop forever
            // in ProcessWorkRequests and are never joined.
            int threadCount = 7;
            for (int i = 1; i <= threadCount; i++)
            {
                Thread thread = new Thread(ProcessWorkRequests);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        //Flags indicating whether or not to show the grids.
        //Not using these as properties as don't often get tested are performance remains largely
        //unaffected. Can be refactored as properties easily should the need ever arise.
        private static bool _gridEnabled;  //Global state of whether to draw grid or not
        public static bool GridEnabled { get { return _gridEnabled; } }
        private static bool _bordersEnabled;  //Global state of whether to draw territory borders or not
        public static bool BordersEnabled { get { return _bordersEnabled; } }
        private static bool _roadsEnabled;  //Global state of whether to draw road network or not
        public static bool RoadsEnabled { get { return _roadsEnabled; } }
        private static bool _tradeRoutesEnabled;  //Global state of whether to draw trade route network or not
        public static bool TradeRoutesEnabled { get { return _tradeRoutesEnabled; } }



        //We keep a doubly linked list of all patches, with all visible ones at the head of the list and with another list for
        //invisible patches

        private static MapPatch visibleListHead;		//Head of list of visible patches
        private static MapPatch invisibleListHead;		//Head of the list of invisible patches

        private static MapPatch[,] patchMap;			//Primary store of patches

        //////////////////////////////////////////
        //Member functions
        public MapPatch(SPos pos)
        {
            Pos = pos;

            //Add to end of linked list
            if (invisibleListHead != null)
                invisibleListHead.previous = this;

            next = invisibleListHead;
            invisibleListHead = this;

            activeLod = requiredLod = 0xff;
        }

        /// <summary>
        /// This is called for each visible patch during the visibility test. Only the first call in
        /// a frame counts; a later call with a different lod is ignored.
        /// </summary>
        public void SetVisibleThisFrame(int visiblelod)
        {
            if (visibleThisFrame)
                return;		//already done

            visibleThisFrame = true;
            requiredLod = (byte)visiblelod;

            // A patch that was hidden last frame is moved from the invisible list to the head of
            // the visible list. Its block counters are reset, so a newly visible patch can request
            // levels at once.
            if (!visibleLastFrame)
            {
                //remove from current list
                MapPatch prev = previous;
                MapPatch nxt = next;

                if (prev != null)
                    prev.next = nxt;
                else
                    invisibleListHead = nxt;

                if (nxt != null)
                    nxt.previous = prev;

                //Add to end of the visible list (beginning for now)
                if (visibleListHead != null)
                    visibleListHead.previous = this;

                next = visibleListHead;
                previous = null;
                visibleListHead = this;
                ResetBlockedCounts();
            }
            else
            {
                // A patch that stays visible only counts down its retry blocks. The 0xff value
                // marks "request outstanding" and is never decremented.
                UpdateBlockedCounts();
            }

            UpdatePatchLevelToUse(visiblelod);

            if (activePatchLevel != null)
                activePatchLevel.MarkUsed();

            // Water buffers are touched every visible frame, so the buffer manager treats them as
            // recently used and does not reclaim them first.
            MarkWaterUsed();
        }

        public void Invalidate()
        {
            invalid = true;			//The next time the camera changes and a new lod is decided the new stuff will get generated. no more, no less
            resetForInvalid = false;
        }

        public string GetName()
        {
            return ("Patch " + Pos);
        }


        //////////////////////////////////////////
        //Static functions

        internal void BufferReused(System.Object ownerData)
        {
            if (ownerData is MapPatchLevel)
            {
                MapPatchLevel mpl = (MapPatchLevel)ownerData;
                // A level already marked to destroy has had its InvalidateLevel result queued.
                // Returning here keeps the level from being queued and destroyed twice.
                if (mpl.markedToDestroy)
                    return;		//This patch level is no longer relevant, as we need the buffers, it was invalidated a while ago

                //Add to queue of jobs that are to be performed (or removed from?) the main thread
                //these are unneeded levels but we still have to remove them from the linked list
                //so they need be added to the queue for the main thread.
                WorkRequest req = new WorkRequest(WorkRequestType.InvalidateLevel, this, mpl);
                WorkRequestResult res = new WorkRequestResult(req);

                lock (workResultQueue)
                {
                    workResultQueue.Enqueue(res);
                }

                //Only mark if we get the chance to carry it out - was a bug that the main thread could have recreated the level
                mpl.markedToDestroy = true;

                //Skip this level because these will be destroyed
                if (firstPatchLevel == mpl)
                    firstPatchLevel = firstPatchLevel.next;
                else
                {
                    for (MapPatchLevel tst = firstPatchLevel; tst != null; tst = tst.next)
                    {
                        if (tst.next == mpl)
                        {
                            tst.next = mpl.next;
                            break;
                        }
                    }
                }
            }
            else
            {
                //Implies that the buffer is the PatchBuffer for the water - we don't queue a work request to realease the water beffer 
                //is better as we are already in the PatchBufferManager that holds the patchBufferSync lock
                if (validWater)
                {
                    WorkRequest req = new WorkRequest(WorkRequestType.ReleaseWater, this, null);
                    WorkRequestResult res = new WorkRequestResult(req);

                    lock (workResultQueue)
                    {
                        workResultQueue.Enqueue(res);
                    }

                    validWater = false;	//don't do this again until the destroy method is called (but check the asserts)

                    MyDebug.Assert(!waterActive, "Terrain", "Water buffer reused when water active");
                    waterActive = false;
                }
            }

            //We don't care about releasing the lod buffers because they are invisibleLastFrame,
            //we have to release the water and ambientMesh buffers as they are visible.
        }

        /// <summary>
        /// Every patch owns buffers, so all of them are destroyed under patchBufferSync before the
        /// array is replaced. A worker must not hand a buffer back to a patch that is being torn
        /// down.
        /// </summary>
        public static void InitForMap(SMap sMap)
        {

            //Remove all buffers owned by patches
            lock (PatchBufferManager.patchBufferSync)
            {
                if (patchMap != null)
                {
                    MapPatch pch;
                    int j;
                    int wide;

                    for (int i = 0, high = patchMap.GetLength(0); i < high; i++)
                    {
                        for (j = 0, wide = patchMap.GetLength(1); j < wide; j++)
                        {
                            pch = patchMap[i, j];
                            pch.Destroy();
                        }
                    }
                }
                invisibleListHead = null;
                visibleListHead = null;

                // The map is cut into 4x4 squares and rounded up. For example, a 30-wide map gives
                // 8 patches across, and the last one extends 2 squares past the edge of the map.
                patchesWide = Utils.DivideRoundingUp(sMap.Width, WidthInSquares);
                patchesDeep = Utils.DivideRoundingUp(sMap.Height, DepthInSquares);
                // The array is indexed [row, column], that is [y/4, x/4]. GetPatch and the
                // neighbour lookups use the same order.
                patchMap = new MapPatch[patchesDeep, patchesWide];

                //Initialise the patch map
                for (int i = 0; i < patchesDeep; i++)
                {
                    for (int j = 0; j < patchesWide; j++)
                    {
                        // Pos is the top-left square of the patch, so the patch at column j and
                        // row i sits at square (4j, 4i).
                        SPos pos = new SPos(j*WidthInSquares, i*DepthInSquares);
                        patchMap[i, j] = new MapPatch(pos);
                    }
                }
            }
            pendingPatchAmbientObjects.Clear();

        }



        //This needs to be called once every frame before any visibility tests are done
        public static void OnPreVisibilityTest()
        {
            for (MapPatch patch = visibleListHead; patch != null; patch = patch.next)
            {
                patch.visibleLastFrame = true;
                patch.visibleThisFrame = false;
            }
        }

        public static void OnPostVisibilityTest()
        {
            // Results are applied before queued invalidates. An invalidate raised now increments
            // Generation on the next level update, and any result still in flight for the old
            // generation is then discarded.
            HandleWorkRequestResults();		//Need to regenerate any levels of detil

            InvalidateQueuedSquares();		//Do any invalidates

            //Check for patches that need to be moved to the invisible list
            MapPatch patch = visibleListHead;
            while (patch != null)
            {
                if (patch.visibleThisFrame)
                    patch = patch.next;

                else
                {
                    //remove from visible list
                    MapPatch prev = patch.previous;
                    MapPatch next = patch.next;
                    if (prev != null)
                        prev.next = next;
                    else
                        visibleListHead = next;

                    if (next != null)
                        next.previous = prev;

                    //Add to invisible list
                    patch.previous = null;
                    if (invisibleListHead != null)
                        invisibleListHead.previous = patch;

                    patch.next = invisibleListHead;
                    invisibleListHead = patch;

                    patch.visibleLastFrame = false;
                    // Deactivation keeps the built levels and water buffers. Only the active state
                    // is dropped, so the patch can reappear without being rebuilt.
                    patch.Deactivate();

                    patch = next;
                }
            }

            CheckBufferLeaks();

        }

        /// <summary>
        /// Invalidate all patches (probably a graphics quality change or different map
        /// </summary>
        public static void InvalidateAll()
        {
            if (patchMap == null)
                return;

            MapPatch patch;
            int j;
            int wide;
            for (int i = 0, high = patchMap.GetLength(0); i < high; i++)
            {
                for (j = 0, wide = patchMap.GetLength(1); j < wide; j++)
                {
                    patch = patchMap[i, j];
                    patch.Invalidate();
                }
            }
        }


        /// <summary>
        /// Function called when a square or squares modifies an existing level. Patches should
        /// be invalidated asap.
        /// </summary>
        /// <param name="hexes"></param>
        public static void Invalidate(List<SPos> hexes)
        {
            foreach (SPos pos in hexes)
            {
                MapPatch patch = GetPatch(pos);
                patch.Invalidate();
            }
        }

        /// <summary>
        /// The square must be on the map. There is no bounds check, so a negative or out-of-range
        /// position throws an exception.
        /// </summary>
        public static MapPatch GetPatch(SPos p)
        {
            int x = p.X / WidthInSquares;
            int y = p.Y / DepthInSquares;

            return (patchMap[y,x]);
        }

        /// <summary>
        /// This rounds down to a multiple of the patch size. For example, (9, 6) becomes (8, 4).
        /// Negative coordinates would not round down this way.
        /// </summary>
        public static SPos SquareToPatchTopLeft(SPos p)
        {
            int x = p.X - p.X % MapPatch.WidthInSquares;
            int y = p.Y - p.Y % MapPatch.DepthInSquares;

            return new SPos(x, y);
        }

        /// <summary>
        /// Finds the patch corresponding to a particular square and get the lod of the level that it has.
        /// Used for debug color
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public static int GetCurrentLODLevel(SPos p)
        {
            int x = p.X / WidthInSquares;
            int y = p.Y / DepthInSquares;

            MapPatch patch = patchMap[y, x];
            return patch.activeLod == 0xff ? -1 : (int)patch.activeLod;
        }

        /// <summary>
        /// Called when invalidating (e.g. when a damage effect has been done and we want to revert back to an ok picture
        /// Possibility of infinite loop if invalidates are too close because mapPatch will only regenerate when it thinks
        /// it is time, but it could be activated many times in one frame.
        /// </summary>
        /// <param name="p"></param>
        public static void InvalidateDelayed(SPos p)
        {
            lock(invalidateLock)
            {
                squaresToInvalidate.Add(p);
            }
        }

        internal static void SetGridEnabled(bool toggle)
        {
            _gridEnabled = toggle;
            InvalidateAll();
            HexGrid.ResetFixedGridFade();
        }
        internal static void SetBordersEnabled(bool toggle)
        {
            _bordersEnabled = toggle;
            InvalidateAll();
        }
        internal static void SetRoadsEnabled(bool toggle)
        {
            _roadsEnabled = toggle;
            InvalidateAll();
        }
        internal static void SetTradeRoutesEnabled(bool toggle)
        {
            _tradeRoutesEnabled = toggle;
            InvalidateAll();
        }


        /// <summary>
        /// The active level and water are deactivated, but their buffers are kept. Water buffers
        /// are only marked unused, so the manager may reclaim them later through BufferReused.
        /// </summary>
        private void Deactivate()
        {
           lock (PatchBufferManager.patchBufferSync)
           {
                ////////////////////////// Lock all buffers
                if (activePatchLevel != null)
                {
                    activePatchLevel.Deactivate();
                    activePatchLevel = null;
                    activeLod = 0xff;
                }

                requiredLod = 0xff;
                if (cloudObject != null)
                    ObjectHelper.Deactivate(cloudObject);

                if (waterActive)
                {
                    foreach (PatchBufferManager.PatchBuffer pb in waterPatchBuffers)
                    {
                        pb.Deactivate();
                        PatchBufferManager.MarkBufferUnused(pb);		//We won't release the water buffer yet, only if we "invalidate" it or run-out
                    }
                }

                // This is cleared even when there was no water, so that CheckWater reactivates the
                // buffers on the next visible frame.
                waterActive = false;			//Need to do this here, so that buffers are not released on the next draw
            }
        }

        //Note - multiple threads changing this MapPatch, all actions dependent on currentLod should lock it
        private void UpdatePatchLevelToUse(int visiblelod)
        {
            lock (PatchBufferManager.patchBufferSync)
            {
                //have water but need it (add and remove constantly otherwise)
                CheckWater();

                //activate/deactivate clouds as well
                CheckCloudLayer();

                //This is not redundant: CheckCloudLayer->CheckAndCreateClouds->TestDrawPatchAsUnexplored() could have
                //changed needWater and then water address would be null
                CheckWater();

                //We reset for invalid inframe so that we don't leave holes in the terrain
                if (invalid && !resetForInvalid)
                    ResetForInvalid();

                if (visiblelod == activeLod && !invalid)
                {
                    if (mustCheckEdges)
                        CheckEdges();

                    return;		//visual detail as ok as can get for the moment
                }

                bool neededExists = false;			//Is there a level that we can use without regenerating?
                MapPatchLevel bestLevel = null;		//Required lod or the nearest
                int bestDif = int.MaxValue;
                MapPatchLevel mpl = firstPatchLevel;

                while (mpl != null )
                {
                    if (mpl.markedToDestroy)
                    {
                        mpl = mpl.next;
                        continue;		//This level is queued for destruction when the patch gets the buffers back
                    }

                    // A level may cover a range of lods. This happens with flat patches, whose
                    // minLod can be lowered to MinFlatLOD.
                    if (mpl.maxLod >= visiblelod && mpl.minLod <= visiblelod)
                    {
                        bestLevel = mpl;
                        neededExists = true;
                        break;
                    }

                    int dif;
                    // A level coarser than needed costs twice the gap plus 1. A finer level costs
                    // twice the gap. So for visible lod 3, a level of 2 (cost 2) beats a level of
                    // 4 (cost 3), and detail is preferred when the distance is the same.
                    if (mpl.maxLod < visiblelod)
                        dif = ((visiblelod - mpl.maxLod) * 2) + 1;
                    else
                        dif = (mpl.minLod - visiblelod) * 2;

                    if (dif < bestDif)
                    {
                        bestDif = dif;
                        bestLevel = mpl;
                    }

                    mpl = mpl.next;
                }

                if (bestLevel != activePatchLevel)
                {
                    ChangeActivePatchLevel(bestLevel);
                    if (neededExists)
                        activeLod = (byte)visiblelod;

                    else if (bestLevel != null)
                        activeLod = bestLevel.minLod;
                }

                if (!neededExists)
                {
                    WorkRequestPriority pr = WorkRequestPriority.NewLevel;

                    //No levels yet for this patch - we need to create the best one asap
                    if (firstPatchLevel == null)
                    {
                        // A first level finer than MinFlatLOD is requested as MinFlatLOD instead.
                        // This gets something on screen fast and avoids keeping a costly fine
                        // level as the only fallback.
                        if (visiblelod < MinFlatLOD)
                            RequestLevelCreation(MinFlatLOD, WorkRequestPriority.Emergency, false);	//So that we don't cache something that would be low resolution if we were at this point
                        else
                            RequestLevelCreation(visiblelod, WorkRequestPriority.Emergency, false);
                    }

                    //No level for the required lod, but our patch is showing something
                    else
                        RequestLevelCreation(visiblelod, pr, false);
                }

                //currently we are showing a mix of differing levels of detail as the camera stops. Could make
                //this a lower priority operation so that it is only processed when nothing else needed
                else if (invalid)
                {
                    // force is used because the block count may still hold 0xff from a request
                    // made before the invalidation. Without force, the new-generation level would
                    // never be asked for.
                    RequestLevelCreation(visiblelod, WorkRequestPriority.NewLevel, true);
                }
            }
        }

        /// <summary>
        /// A block count of 0xff means a request is in flight. A smaller non-zero value is a retry
        /// delay in frames. Either one stops a new request unless force is set.
        /// </summary>
        private void RequestLevelCreation(int requestedLod, WorkRequestPriority pri, bool force)
        {
            if (levelGenerationBlockCount[requestedLod] != 0 && !force)
                return;

            levelGenerationBlockCount[requestedLod] = 0xff;
            QueueWorkRequest(pri, WorkRequestType.NewLevel, this, requestedLod);

        }

        /// <summary>
        /// Changing the level changes this patch's edge resolutions. So this patch and its four
        /// neighbours are flagged to check their seams again.
        /// </summary>
        private void ChangeActivePatchLevel(MapPatchLevel newLevel)
        {
            lock (PatchBufferManager.patchBufferSync)
            {
                if (activePatchLevel != null)
                    activePatchLevel.Deactivate();

                if (newLevel != null)
                    newLevel.Activate();

                activePatchLevel = newLevel;
                mustCheckEdges = true;
                InformNeighboursToCheckEdges();
            }
        }

        private void Destroy()
        {
            lock (PatchBufferManager.patchBufferSync)
            {
                for (MapPatchLevel mpl = firstPatchLevel; mpl != null; mpl = mpl.next)
                {
                    mpl.Destroy();
                }

                firstPatchLevel = null;
                requiredLod = activeLod = 0xff;
                activePatchLevel = null;

                if (waterPatchBuffers != null)
                {
                    foreach (PatchBufferManager.PatchBuffer pb in waterPatchBuffers)
                    {
                        if (waterActive)
                            pb.Deactivate();

                        PatchBufferManager.ReleaseBuffer(pb);
                    }
                }
                waterPatchBuffers = null;
                validWater = false;
                waterActive = false;

                DestroySubObjects();

            }
            // Invalidating here makes sure the next visible frame resets this patch. Generation is
            // incremented now, so results queued before the destroy are then ignored.
            Invalidate();	//Not 100% sure if this helps stop the behaviour, but probably won't hurt
            Generation++;
        }

        //Destroy objects that are self contained - don't have their own meshes etc.
        private void DestroySubObjects()
        {
            if (hexGrid != null)
            {
                MeshFilter mf = hexGrid.GetComponent<MeshFilter>();
                Mesh mesh = mf.sharedMesh;
                // The mesh is detached before the object is destroyed, so the GameObject holds no
                // reference to a mesh that is being destroyed.
                mf.sharedMesh = null;		//Have to do this so that SetActive does not complain that there is still a dynamic reference

                if (mesh != null)
                    Object.Destroy(mesh);

                Object.Destroy(hexGrid);
                hexGrid = null;
                hexGridLod = -1;
            }

            if (territoryBorder != null)
            {
                TerritoryBorderPatch.DestroyGameObject(territoryBorder);
                territoryBorder = null;
                territoryBorderLod = -1;
            }

            if (roadObject != null)
            {
                RoadPatch.DestroyGameObject(roadObject);
                roadObject = null;
                roadLod = -1;
            }

            if (tradeRouteObject != null)
            {
                TradeRoutePatch.DestroyGameObject(tradeRouteObject);
                tradeRouteObject = null;
                tradeRouteLod = -1;
            }

            if (cloudObject != null)
            {
                MeshFilter mf = cloudObject.GetComponent<MeshFilter>();
                Object.Destroy(cloudObject);
                if (mf != null)
                    Object.Destroy(mf.sharedMesh);

                cloudObject = null;
            }

            DestroyPatchAmbientObjects();
        }


        /// <summary>
        /// The cached terrain tests are cleared, so the next build reads the current map. Water is
        /// released because its shape depends on the squares, and clouds are destroyed because
        /// their shape depends on both exploration and water.
        /// </summary>
        private void ResetForInvalid()
        {
            testedAllHidden = false;
            testedCanUseFlat = false;
            testedNeedWater = false;

            //Water buffers are treated slightly differently
            if (waterPatchBuffers != null && validWater)
            {
                lock (PatchBufferManager.patchBufferSync)
                {
                    foreach (PatchBufferManager.PatchBuffer pb in waterPatchBuffers)
                    {
                        if (waterActive)
                            pb.Deactivate();

                        PatchBufferManager.ReleaseBuffer(pb);
                    }
                }
                waterPatchBuffers = null;
            }
            validWater = false;
            waterActive = false;

            //Deal with joint cloud/water problem by destroying clouds if we modify a patch - there is no way to do that now as
            //we have a small chance of a bug here
            if (cloudObject != null)
            {
                Object.Destroy(cloudObject);
                MeshFilter mf = cloudObject.GetComponent<MeshFilter>();
                if (mf != null)
                    Object.Destroy(mf.sharedMesh);

                cloudObject = null;
            }
            // Every request queued before this point carries the old Generation. Its result is
            // then treated as out of date.
            Generation++;
            resetForInvalid = true;
        }

        private static void InvalidateQueuedSquares()
        {
            lock (invalidateLock)
            {
                foreach (SPos pos in squaresToInvalidate)
                {
                    MapPatch patch = GetPatch(pos);
                    if (patch != null)
                        patch.Invalidate();
                }
                squaresToInvalidate.Clear();
            }
        }

        //When a particular details level is generated we need to mark any neigbours that they may need to fixup their edges
        //These only need be edges that are in contact with this patch. Easiest to do all.
        private void InformNeighboursToCheckEdges()
        {
            int x = Pos.X / WidthInSquares;
            int y = Pos.Y / DepthInSquares;

            if (x > 0)
                patchMap[y,x - 1].mustCheckEdges = true;

            if (x < patchesWide - 1)
                patchMap[y,x + 1].mustCheckEdges = true;

            if (y > 0)
                patchMap[y - 1, x].mustCheckEdges = true;

            if (y < patchesDeep - 1)
                patchMap[y + 1,x].mustCheckEdges = true;
        }
        /// <summary>
        /// Seams are only matched once the patch is showing the lod it really wants. A neighbour is
        /// only compared when it is showing a level and has no generation pending or blocked for
        /// its own required lod.
        /// </summary>
        private void CheckEdges()
        {
            if ( requiredLod != activeLod)
                return;		//This active patch is not what we really want so no point trying to match edges

            bool needRedo = false;

            int x = Pos.X / WidthInSquares;
            int y = Pos.Y / DepthInSquares;

            //Check for left hand side neighbour
            if (x > 0)
            {
                MapPatch neighbour = patchMap[y,x-1];
                MapPatchLevel neighbourLevel = neighbour.activePatchLevel;

                if (neighbourLevel != null && neighbour.requiredLod != 0xff && neighbour.levelGenerationBlockCount[neighbour.requiredLod] == 0)
                {
                    byte[] actualEdgeWest = activePatchLevel.ActualEdgeResolutions[MapPatchLevel.WEST_EDGE_INDEX];
                    byte[] potenTialEdgeWest = activePatchLevel.PotentialEdgeResolutions[MapPatchLevel.WEST_EDGE_INDEX];
                    byte[] potEdgeNeighbourEast = neighbourLevel.PotentialEdgeResolutions[MapPatchLevel.EAST_EDGE_INDEX];

                    needRedo = NeedToRegenForEdgeResDifferences(actualEdgeWest, potenTialEdgeWest, potEdgeNeighbourEast);
                }
            }

            //Right hand side neighbour
            if (!needRedo && x < patchesWide - 1)
            {
                MapPatch neighbour = patchMap[y,x + 1];
                MapPatchLevel neighbourLevel = neighbour.activePatchLevel;

                if (neighbourLevel != null && neighbour.requiredLod != 0xff && neighbour.levelGenerationBlockCount[neighbour.requiredLod] == 0)
                {
                    byte[] actualEdgeEast = activePatchLevel.ActualEdgeResolutions[MapPatchLevel.EAST_EDGE_INDEX];
                    byte[] potenTialEdgeEast = activePatchLevel.PotentialEdgeResolutions[MapPatchLevel.EAST_EDGE_INDEX];
                    byte[] potEdgeNeighbourWest = neighbourLevel.PotentialEdgeResolutions[MapPatchLevel.WEST_EDGE_INDEX];

                    needRedo = NeedToRegenForEdgeResDifferences(actualEdgeEast, potenTialEdgeEast, potEdgeNeighbourWest);
                }
            }

            //Neighbour above this one
            if (!needRedo && y > 0)
            {
                MapPatch neighbour = patchMap[y - 1,x];
                MapPatchLevel neighbourLevel = neighbour.activePatchLevel;

                if (neighbourLevel != null && neighbour.requiredLod != 0xff && neighbour.levelGenerationBlockCount[neighbour.requiredLod] == 0)
                {
                    byte[] actualEdgeNorth = activePatchLevel.ActualEdgeResolutions[MapPatchLevel.NORTH_EDGE_INDEX];
                    byte[] potenTialEdgeNorth = activePatchLevel.PotentialEdgeResolutions[MapPatchLevel.NORTH_EDGE_INDEX];
                    byte[] potEdgeNeighbourSouth = neighbourLevel.PotentialEdgeResolutions[MapPatchLevel.SOUTH_EDGE_INDEX];

                    needRedo = NeedToRegenForEdgeResDifferences(actualEdgeNorth, potenTialEdgeNorth, potEdgeNeighbourSouth);
                }
            }

            //Neighbour to the bottom
            if (!needRedo && y < patchesDeep - 1)
            {
                MapPatch neighbour = patchMap[y + 1, x];
                MapPatchLevel neighbourLevel = neighbour.activePatchLevel;

                if (neighbourLevel != null && neighbour.requiredLod != 0xff && neighbour.levelGenerationBlockCount[neighbour.requiredLod] == 0)
                {
                    byte[] actualEdgeSouth = activePatchLevel.ActualEdgeResolutions[MapPatchLevel.SOUTH_EDGE_INDEX];
                    byte[] potenTialEdgeSouth = activePatchLevel.PotentialEdgeResolutions[MapPatchLevel.SOUTH_EDGE_INDEX];
                    byte[] potEdgeNeighbourNorth = neighbourLevel.PotentialEdgeResolutions[MapPatchLevel.NORTH_EDGE_INDEX];

                    needRedo = NeedToRegenForEdgeResDifferences(actualEdgeSouth, potenTialEdgeSouth, potEdgeNeighbourNorth);
                }
            }

            //If anything fails its check then we request - don't ask it to force as if one of the pbs is using the
            //memory at the moment then it would be on its way out and want to wait until that was finished
            if (needRedo)
                RequestLevelCreation(activeLod, WorkRequestPriority.FixupBoundaries, false);

            mustCheckEdges = false;
        }

        /// <summary>
        /// The values are per-segment edge resolutions in squares. If our shown edge is finer than
        /// the neighbour's potential edge, it leaves a crack. If it is coarser than the neighbour
        /// while we could go finer, we can rebuild to match.
        /// </summary>
        private bool NeedToRegenForEdgeResDifferences(byte[] ownActual, byte[] ownPotential, byte[] adjPot)
        {
            //In all cases the adjacent patch is known to be valid with buffers active

            //This checks for adjacent patches being generated at a different resolution and the old one
            //edge being seen leaving a hole in the terrain
            for (int i = 0; i < ownActual.Length; i++)
            {
                // The smaller value is the edge we can actually show. For example, actual 2 and
                // potential 4 gives 2.
                byte ownEdge = Math.Min(ownPotential[i], ownActual[i]);     //Shorter of the two things (both in number of squares) The number of squares in that edge

                if (ownEdge != adjPot[i])
                {
                    //The adjacent edge is working at a lower resolution than we are capable of but we are showing the lower resolution

                    if (ownEdge > adjPot[i])
                        return true;        //We can do better and this is a boundary not possible with the adjacent version

                    //The adjacent is higher resolution - Only do it if we are not aleady doing the best that we can do
                    if (ownActual[i] < ownPotential[i])
                        return true;

                    //Otherwise we don't need to do anything - we may or could be the same resolution. Actual may be lower than potential if our lod is determined by camera separation rather than geometric lod by patch size.
                }
            }
            return false;
        }



        //Sets the resolution that this patch will use at its edges
        static void SetPatchEdgeRes(MapPatch mp, LandPatchHelper lph, MapPatchLevel.PatchLevelCreationData pcd)
        {
            byte[] northEdge = null;
            byte[] southEdge = null;
            byte[] eastEdge = null;
            byte[] westEdge = null;

            int x = mp.Pos.X / WidthInSquares;
            int y = mp.Pos.Y / DepthInSquares;

            if (x > 0)
            {
                MapPatch neighbour = patchMap[y,x - 1];
                MapPatchLevel neighbourLevel = neighbour.activePatchLevel;
                if (neighbourLevel != null)
                    westEdge = neighbourLevel.PotentialEdgeResolutions[MapPatchLevel.EAST_EDGE_INDEX];
            }

            if (x < patchesWide - 1)
            {
                MapPatch neighbour = patchMap[y,x + 1];
                MapPatchLevel neighbourLevel = neighbour.activePatchLevel;
                if (neighbourLevel != null)
                    eastEdge = neighbourLevel.PotentialEdgeResolutions[MapPatchLevel.WEST_EDGE_INDEX];
            }

            if (y > 0)
            {
                MapPatch neighbour = patchMap[y - 1,x];
                MapPatchLevel neighbourLevel = neighbour.activePatchLevel;
                if (neighbourLevel != null)
                    northEdge = neighbourLevel.PotentialEdgeResolutions[MapPatchLevel.SOUTH_EDGE_INDEX];
            }

            if (y < patchesDeep - 1)
            {
                MapPatch neighbour = patchMap[y + 1,x];
                MapPatchLevel neighbourLevel = neighbour.activePatchLevel;
                if (neighbourLevel != null)
                    southEdge = neighbourLevel.PotentialEdgeResolutions[MapPatchLevel.NORTH_EDGE_INDEX];
            }
            lph.SetEdgeResolution(northEdge, eastEdge, southEdge, westEdge);

            pcd.SetEdgeResolution(northEdge, eastEdge, southEdge, westEdge);
        }


        /// <summary>
        /// Water is always built at lod 5 and never subdivided any finer. minLod and maxLod are
        /// both set to 5 to match.
        /// </summary>
        static MapPatchLevel.PatchLevelCreationData GetWaterCreationData(MapPatch mp, out TerrainError error)
        {
            error = TerrainError.None;

            LandPatchHelper lph = new LandPatchHelper(SMap.Current, mp.Pos.X, mp.Pos.Y, 5,
                GameWorldController.CurrentSeason);

            lph.CreateWaterPatch();

            if (!lph.Valid)
            {
                error = lph.Error;
                lph.Release();
                return null;
            }

            LandPatchHelper.MeshCreationData mcd = lph.CreateMeshData();
            lph.Release();

            MapPatchLevel.PatchLevelCreationData pcd = new MapPatchLevel.PatchLevelCreationData();
            pcd.envItems = null;
            pcd.ambientItems = null;
            pcd.meshData = null;
            pcd.meshCreationData = mcd;
            pcd.minLod = 5;
            pcd.maxLod = 5;

            return pcd;
        }

        /// <summary>
        /// This creates the actual patch level. It is run asynchronously so does not have access to any Unity objects
        /// </summary>
        /// <param name="lod"> Level of detail </param>
        /// <returns>A data structure with all the vertex data needed to create the mesh for this level</returns>
        static MapPatchLevel.PatchLevelCreationData GetLevelCreationData(MapPatch mp, int lod, out TerrainError error)
        {
            error = TerrainError.None;

            //LOD may be changed if the patch is all on one terrain type
            int minLod = lod;
            int maxLod = lod;

            MapPatchLevel.MeshData mld = null;

            LandPatchHelper.MeshCreationData mcd = null;

            SMap sMap = SMap.Current;

            List<EnvironmentSet.ItemPlacement> envItems = null;
            List<AmbientManager.AmbientPlacement> ambientItems = null;

            //Position of bottom left hand corner
            float x = mp.Pos.X*SquareWidth;
            float z = mp.Pos.Y*SquareHeight;
            Vector3 pos = new Vector3(x, 0f, z);


            MapPatchLevel.PatchLevelCreationData pcd = new MapPatchLevel.PatchLevelCreationData();

            //Get unexplored and flat tests out of the way before going into the lock in-case one thinks they should be locked
            //and the other doesnt make us handle 6 cases - this won't happen.
            //Believe this is where the array error with dictionaries was coming from; needed locks on all these best way is to minimise them.
            bool all, canUse;
            // The patch is locked because CheckAndCreateClouds on the main thread can run
            // TestDrawPatchAsUnexplored at the same time.
            lock (mp)
            {
                if (!mp.testedAllHidden)
                    mp.TestDrawPatchAsUnexplored();

                if (!mp.allHidden && !mp.testedCanUseFlat)
                    mp.TestCanUseFlat();

                all = mp.allHidden;
                canUse = mp.canUseFlat;
            }


            //If we are in fog of war then the patch may contain unexplored parts
            if (all)
                mld = CreateUexploredPatch(pos);

            //If the section of the patch we are using is all on one terrain type and is of a low lod then create
            //it as a flat patch rather than subdivided
            else if (lod == 6 || (lod >= MinFlatLOD && canUse))
            {
                // A flat lod 6 level can also serve lods 4 and 5, since it looks the same.
                // Widening the range saves building those levels separately.
                if (lod == 6 && canUse)
                    minLod = MinFlatLOD;		//Stops us having to recalc a map 4 tile

                //Find out which terrain type this patch should be
                TerrainType tType;
                int matIndex;
                // The material is taken from the top-left square only. TestCanUseFlat has already
                // checked that all the squares match.
                if (sMap.OnMap(mp.Pos))
                {
                    tType = sMap.GetTerrain(mp.Pos);
                    if (GameWorldController.CurrentMapDisplayMode == MapDisplayMode.Normal)
                        matIndex = tType.MaterialIndices[(int) GameWorldController.CurrentSeason];
                    else
                        matIndex = TMatManager
                            .GetMateiralForSquare(mp.Pos, GameWorldController.CurrentSeason,
                                GameWorldController.CurrentMapDisplayMode, false);
                }
                else
                {
                    //When we have 2 off map terrain types choose correct one
                    tType = TerrainType.OffMapTT;
                    matIndex = tType.MaterialIndices[(int) GameWorldController.CurrentSeason];
                }

                float yPos = tType.IsWater ? 0f : HeightMapManager.DefaultLandLevel;

                mld = CreateOneSquarePatch(TMatManager.Materials[matIndex], yPos, pos, TMatManager.TextureWidths[matIndex]);
            }

            //Otherwise use the creator of choice
            else
            {
                LandPatchHelper lph = new LandPatchHelper(sMap, mp.Pos.X, mp.Pos.Y, lod, GameWorldController.CurrentSeason);
                SetPatchEdgeRes(mp, lph, pcd);
                lph.CreateLandPatch();
                if (!lph.Valid)
                {
                    error = lph.Error;
                    lph.Release();
                    return null;
                }

                mcd = lph.CreateMeshData();

                //Wouldn't need the lod < 4 if we had avoided creating too many things and so were out of memory, but it can happen with very high triangle counlt devices.
                if (GameWorldController.CurrentMapDisplayMode == MapDisplayMode.Normal && lod <= 3)		//lod 4 not licensed to carry random items
                    lph.GetEnvironmentalAndAmbientItems(out envItems, out ambientItems);

                // The edge resolution this level can provide is recorded here. Neighbours read it
                // through PotentialEdgeResolutions to match their seams.
                lph.GetEdgeResolution(pcd.potentialEdgeResolutions);
                lph.Release();
            }

            pcd.envItems = envItems;
            pcd.ambientItems = ambientItems;
            pcd.meshData = mld;
            pcd.meshCreationData = mcd;
            pcd.minLod = (byte)minLod;
            pcd.maxLod = (byte)maxLod;

            return pcd;
        }

        /// <summary>
        /// Check if we can use flat patches for this patch
        /// </summary>
        private void TestCanUseFlat()
        {
            //So the answer is no
            canUseFlat = false;
            testedCanUseFlat = true;

            SMap map = SMap.Current;
            int x = Pos.X;
            int y = Pos.Y;

            //Get terrain type for the patch
            int matIndex;
            if (map.OnMap(x, y))
            {
                TerrainType tType = map.GetTerrain(x, y);

                if (!tType.AllowFlatLod)
                    return;

                matIndex = tType.MaterialIndices[(int)GameWorldController.CurrentSeason];
                //Dont have to check for off map here because if this is not off map and a submit is than its not valid anyway
            }
            else
            {
                matIndex = TerrainType.OffMapTT.MaterialIndices[(int)GameWorldController.CurrentSeason];
            }

            PlayerKnowledge knowledge = null;
            if (PlayerSettings.FogOfWar && GameController.CurrentPlayer != null)
                knowledge = GameController.CurrentPlayer.Knowledge;

            int yHigh = (y + MapPatch.DepthInSquares) + 1;
            for (int yIndex = (y - 1); yIndex < yHigh; yIndex++)			//Includes 1 row of squares outside the patch
            {
                //Calulate the first and length of the x squares in the row
                int xStart = x - 1;
                int squareCount = MapPatch.WidthInSquares + 2;
                // Odd rows of the hex layout are offset, so they start one square further left and
                // cover one extra square. That gives 7 squares instead of 6.
                if ((yIndex & 1) != 0)
                {
                    xStart--;
                    squareCount++;
                }

                int xHigh = xStart + squareCount;
                for (int xIndex = xStart; xIndex < xHigh; xIndex++)
                {
                    int matCheckIndex;

                    //Here we look outside the source map
                    if (map.OnMap(xIndex, yIndex))
                    {
                        TerrainType tType = map.GetTerrain(xIndex, yIndex);
                        matCheckIndex = tType.MaterialIndices[(int)GameWorldController.CurrentSeason];

                        //Can't use this optimisation if outside an explored area
                        if (knowledge != null && !knowledge.Explored(xIndex,yIndex))
                            return;
                    }
                    else
                        continue;   //If not then there is no edge visibility issue because of different terrain types

                    if (matCheckIndex != matIndex)
                        return;		//So can't use it
                }
            }

            canUseFlat = true;
        }

        static MapPatchLevel.MeshData CreateUexploredPatch(Vector3 pos)
        {
            //A white patch
            float yPos = TerrainType.UnexploredTT.HeightmapOffset;
            Vector3[] vertices = {
                new Vector3(0.0f, yPos, 0.0f) + pos,
                new Vector3(WidthInMeters, yPos, 0.0f) + pos,
                new Vector3(WidthInMeters, yPos, DepthInMeters) + pos,
                new Vector3(0.0f, yPos, DepthInMeters) + pos,
            };

            Vector3[] normals = {
                new Vector3(0.0f, 1.0f, 0.0f),
                new Vector3(0.0f, 1.0f, 0.0f),
                new Vector3(0.0f, 1.0f, 0.0f),
                new Vector3(0.0f, 1.0f, 0.0f)
            };

            // Two triangles cover the quad, with indices chosen so the winding faces up in Unity.
            int[] ind = { 0, 2, 1, 0, 3, 2 };

            MapPatchLevel.MeshData mld = new MapPatchLevel.MeshData();
            mld.vertices = vertices;
            mld.normals = normals;

            mld.subMeshCount = 0;
            mld.SetTriangles(ind, 0);
            mld.sharedMaterial = MapBorder.BorderMat;
      
            return mld;
        }

        /// <summary>
        /// Test to see if all the squares that relate to this patch are unexplored
        /// Only done by the main thread so can access PlayerKnowledge, and SMap
        /// </summary>
        private void TestDrawPatchAsUnexplored()
        {
            allHidden = false;
            testedAllHidden = true;

            if (!GameWorldController.ShouldShowFogOfWar())
                return;

            if (GameController.CurrentPlayer == null)
            {
                allHidden = true;
                return;
            }

            SMap sMap = SMap.Current;
            PlayerKnowledge knowledge = GameController.CurrentPlayer.Knowledge;

            if (!knowledge.MapPatchCompletelyUnexplored(Pos.X, Pos.Y))
                return;


            //HexMap.GetNeighbType checks x bounds so we just need to check y bounds
            for (int i = -1; i < WidthInSquares+1; i++)
            {
                SPos pos = new SPos(i+Pos.X, Pos.Y-1);
                if (sMap.OnMap(pos) && knowledge.Explored(pos))
                    return;

                pos.Y = Pos.Y + DepthInSquares;
                if (sMap.OnMap(pos) && knowledge.Explored(pos))
                    return;
            }

            //Need to check X bounds now to avoid counting the 16 corner points twice and sides x 2 while doing it
            for (int i=0; i < DepthInSquares; i++)
            {
                SPos pos = new SPos(Pos.X-1,Pos.Y+i);
                if (sMap.OnMap(pos) && knowledge.Explored(pos))
                    return;

                pos.X = Pos.X + WidthInSquares;
                if (sMap.OnMap(pos) && knowledge.Explored(pos))
                    return;
            }

            allHidden = true;
        }


        static MapPatchLevel.MeshData CreateOneSquarePatch(Material mat, float yPos, Vector3 pos, float texWidth)
        {
            Vector3[] vertices = {
                new Vector3(0.0f, yPos, 0.0f) + pos,
                new Vector3(WidthInMeters, yPos, 0.0f) + pos,
                new Vector3(WidthInMeters, yPos, DepthInMeters) + pos,
                new Vector3(0.0f, yPos, DepthInMeters) + pos,
            };

            Vector2[] texcoords = {
                TMatManager.GetTerrainUVForWorldPos(texWidth, vertices[0].x, vertices[0].z),
                TMatManager.GetTerrainUVForWorldPos(texWidth, vertices[1].x, vertices[1].z),
                TMatManager.GetTerrainUVForWorldPos(texWidth, vertices[2].x, vertices[2].z),
                TMatManager.GetTerrainUVForWorldPos(texWidth, vertices[3].x, vertices[3].z)
            };
         
            Vector3[] normals = {
                new Vector3(0.0f, 1.0f, 0.0f),
                new Vector3(0.0f, 1.0f, 0.0f),
                new Vector3(0.0f, 1.0f, 0.0f),
                new Vector3(0.0f, 1.0f, 0.0f)
            };

            int[] ind = { 0, 2, 1, 0, 3, 2 };
            
            MapPatchLevel.MeshData mld = new MapPatchLevel.MeshData();
            mld.vertices = vertices;
            mld.normals = normals;
            mld.uv = texcoords;

            mld.subMeshCount = 0;
            mld.SetTriangles(ind, 0);
            mld.sharedMaterial = mat;
            
            return mld;
        }



        private void ResetBlockedCounts()
        {
            for (int i = 0; i <= MaxLOD; i++)
                levelGenerationBlockCount[i] = 0;

            waterGenerationBlockCount = 0;
        }


        /// <summary>
        /// This counts down a retry delay once per visible frame. 0xff means an outstanding request
        /// and is left alone, and 0 means a request may be made.
        /// </summary>
        private void UpdateBlockedCounts()
        {
            for (int i = 0; i <= MaxLOD; i++)
            {
                if (levelGenerationBlockCount[i] > 0 && levelGenerationBlockCount[i] != 0xff)
                    levelGenerationBlockCount[i]--;
            }

            if (waterGenerationBlockCount > 0 && waterGenerationBlockCount != 0xff)
                waterGenerationBlockCount--;
        }


        private bool HasLevelForLOD(int lod)
        {
            for (MapPatchLevel mpl = firstPatchLevel; mpl != null; mpl = mpl.next)
            {
                if (mpl.minLod <= lod && mpl.maxLod >= lod)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Destroys out of date levels.
        /// </summary>
        private void PurgeOutOfDateLevels()
        {
            MapPatchLevel prev = null;

            for (MapPatchLevel mpl = firstPatchLevel; mpl != null;)
            {
                if (mpl.generation != Generation)
                {
                    MapPatchLevel obs = mpl;
                    mpl = mpl.next;

                    if (prev != null)
                        prev.next = mpl;
                    else
                        firstPatchLevel = mpl;

                    if (obs == activePatchLevel)
                    {
                        ChangeActivePatchLevel(null);
                        activeLod = 0xff;
                    }

                    obs.Destroy();
                }
                else
                {
                    prev = mpl;
                    mpl = mpl.next;
                }
            }
        }

        /// <summary>
        /// This is compiled in only when INTEGRITY_CHECK is defined. Every patch must appear
        /// exactly once across the two lists, and the links must agree in both directions.
        /// </summary>
        [System.Diagnostics.Conditional("INTEGRITY_CHECK")]
        private static void CheckIntegrity(string caller)
        {
            int count = 0;

            bool[] testArray = new bool[patchesWide * patchesDeep];

            MapPatch patch = visibleListHead;
            for (; patch != null; patch = patch.next)
            {
                int index = (patch.Pos.X / WidthInSquares) + ((patch.Pos.Y / DepthInSquares) * patchesWide);
                if (testArray[index])
                    IntegrityCheckFailed(caller, "visible not unique");
                testArray[index] = true;

                if (patch.next == patch)
                    IntegrityCheckFailed(caller, "visibilteNext is this");

                if (patch.previous == patch)
                    IntegrityCheckFailed(caller, "visible previous is this");

                if (patch.previous != null)
                {
                    if (patch.previous.next != patch)
                        IntegrityCheckFailed(caller, "visible previous is not matching");
                }
                else if (visibleListHead != patch)
                    IntegrityCheckFailed(caller, "visible previous is nul but not head");

                if (patch.next != null && patch.next.previous != patch)
                    IntegrityCheckFailed(caller, "visible next is not matching");

                if (patch.previous == patch.next && patch.previous != null)
                    IntegrityCheckFailed(caller, "visible single entry infinite loop");

                //2 entry loops
                if (patch.previous != null && patch.previous.previous == patch.next && patch.next != null)
                    IntegrityCheckFailed(caller, "visible infinite 2 loop");

                if (patch.next != null && patch.next.next == patch.previous && patch.previous != null)
                    IntegrityCheckFailed(caller, "visible infinite 3 loop");

                count++;
            }


            patch = invisibleListHead;
            testArray = new bool[patchesWide * patchesDeep];

            for (; patch != null; patch = patch.next)
            {
                int index = (patch.Pos.X / WidthInSquares) + ((patch.Pos.Y / DepthInSquares) * patchesWide);
                if (testArray[index])
                    IntegrityCheckFailed(caller, "invisible not unique");
                testArray[index] = true;

                if (patch.next == patch)
                    IntegrityCheckFailed(caller, "invisibleNext is this");

                if (patch.previous == patch)
                    IntegrityCheckFailed(caller, "invisible previous is this");

                if (patch.previous != null)
                {
                    if (patch.previous.next != patch)
                        IntegrityCheckFailed(caller, "invisible previous is not matching");
                }
                else if (invisibleListHead != patch)
                    IntegrityCheckFailed(caller, "invisible previous is nul but not head");

                if (patch.next != null && patch.next.previous != patch)
                    IntegrityCheckFailed(caller, "invisible next is not matching");

                if (patch.previous == patch.next && patch.previous != null)
                    IntegrityCheckFailed(caller, "invisible single entry infinite loop");

                //2 entry loops
                if (patch.previous != null && patch.previous.previous == patch.next && patch.next != null)
                    IntegrityCheckFailed(caller, "invisible infinite 2 loop");

                if (patch.next != null && patch.next.next == patch.previous && patch.previous != null)
                    IntegrityCheckFailed(caller, "invisible infinite 3 loop");

                count++;
            }

            int countExpected = patchesDeep * patchesWide;
            if (count != countExpected)
                IntegrityCheckFailed(caller, "Wrong number of patches visible " + count + " invis + vis " + countExpected);

        }

        [System.Diagnostics.Conditional("INTEGRITY_CHECK")]
        private static void IntegrityCheckFailed(string caller, string mes)
        {
            Debug.LogError("Integrity failed " + caller + " " + mes);
            throw new Exception("Map Patch Integrity check failed");
        }


        /// <summary>
        /// This checks to see if all the buffers are out of action when they should not be
        /// called from CheckMismatch() this does the cleanup for us. Call
        /// DebugLeakInfo() directly to find out what has happened
        /// </summary>
        private static void CheckBufferLeaks()
        {
            //Check the PatchBuffer counts don't count the JobsInProgress
            for (int i = 0; i < workRequestQueue.Length; i++)
            {
                if (workRequestQueue[i].Count > 0)
                    return;		//a job is in tthe queue
            }

            if (jobsInProgress > 0)
                return;			//There is still something going on

            if (workResultQueue.Count > 0)
                return;		//still work to do

            if (jobsInProgress < 0)
            {
                MyDebug.Error("Negative jobs in progress count ");
                return;
            }

            //Cound Buffers in restricted State
            int restricted = 0;

            MapPatch patch;
            for (int i = 0, high = patchMap.GetLength(0); i < high; i++)
            {
                for (int j = 0, wide = patchMap.GetLength(1); j < wide; j++)
                {
                    patch = patchMap[i, j];
                    MapPatchLevel show = null;

                    for (MapPatchLevel mpl = patch.firstPatchLevel; mpl != null; mpl = mpl.next)
                    {
                        if (mpl.Active)
                        {
                            if (mpl.minLod <= patch.activeLod && mpl.maxLod >= patch.activeLod)
                            {
                                if (mpl.Active && show != null)
                                    MyDebug.Error("More then one active level for patch");
                                show = mpl;
                            }
                            else
                                MyDebug.Error("Terrain", "Active level " + mpl.minLod + " but not for shown as active lod = " + patch.activeLod);

                            // Buffers counted as in use are those of active levels plus active
                            // water. Together they should equal the manager's allocated total.
                            restricted += mpl.PatchBufferCount;
                        }
                    }
                    if (show == null && patch.activeLod != 0xff)
                        MyDebug.Error("Terrain", "Can't find active level for patch");

                    else if (patch.waterActive && patch.waterPatchBuffers != null)
                        restricted += patch.waterPatchBuffers.Count;
                }
            }

            int allocated = PatchBufferManager.smallPatchBuffersAllocated + PatchBufferManager.mediumPatchBuffersAllocated +
                PatchBufferManager.largePatchBuffersAllocated;

            if (restricted != allocated)
            {
                int dif = allocated - restricted;
                // A mismatch is reported only when the difference changes, so a steady leak does
                // not log every frame.
                if (dif != lastBufferDif)
                {
                    MyDebug.Error("Terrain", "Buffer count mismatch. In patches " + restricted +
                        " Manager count " + allocated);
                    lastBufferDif = dif;
                    DebugLeakInfo();
                }
            }
        }

        /// <summary>
        /// Finds out detailed information on tracking down buffer leaks
        /// Call this directly if there's a buffer leak and nothing is in process
        /// </summary>
        private static void DebugLeakInfo()
        {
            MapPatch patch;
            for (int i = 0, high = patchMap.GetLength(0); i < high; i++)
            {
                for (int j = 0, wide = patchMap.GetLength(1); j < wide; j++)
                {
                    patch = patchMap[i, j];
                    for (MapPatchLevel mpl = patch.firstPatchLevel; mpl != null; mpl = mpl.next)
                    {
                        if (mpl.PatchBufferCount > 0)
                        {
                            foreach (PatchBufferManager.PatchBuffer pb in mpl.patchBuffers)
                            {
                                if (pb.Active != mpl.Active)
                                {
                                    if (!pb.Active)
                                        MyDebug.Error("Terrain", "Active patch has inactive pb " + patch.Pos + " Lev " + mpl.minLod);
                                    else
                                        MyDebug.Error("Terrain", "Inactive patch has active pb " + patch.Pos + " Lev " + mpl.minLod);
                                }
                            }
                        }
                    }

                    if (patch.waterPatchBuffers != null)
                    {
                        foreach (PatchBufferManager.PatchBuffer pb in patch.waterPatchBuffers)
                        {
                            if (pb.Active != patch.waterActive)
                            {
                                if (!pb.Active)
                                    MyDebug.Error("Terrain", "Active patch has inactive water pb " + patch.Pos);
                                else
                                    MyDebug.Error("Terrain", "Inactive patch has active water pb " + patch.Pos);
                            }
                        }
                    }
                }
            }
        }

        public static void GetDebugColorArray(Color[] colors)
        {
            for (int i = 0; i < patchesDeep; i++)
            {
                for (int j = 0; j < patchesWide; j++)
                {
                    MapPatch patch = patchMap[i, j];
                    Color col;

                    //Debug colours - these should fade into eachother as appropriate
                    switch (patch.activeLod)
                    {
                        case 0:
                            col = Color.white;
                            break;
                        case 1:
                            col = Color.gray;
                            break;
                        case 2:
                            col = Color.yellow;
                            break;
                        case 3:
                            col = Color.green;
                            break;
                        case 4:
                            col = Color.cyan;
                            break;
                        case 5:
                            col = Color.magenta;
                            break;
                        default:
                            col = Color.red;
                            break;
                    }

                    // The array is laid out row by row. It must hold patchesWide × patchesDeep
                    // entries.
                    colors[(i * patchesWide) + j] = col;
                }

            }
        }



        //////////////////////////////////////
        //Water code

        //Called each frame in patch activate once recent buffer used has been resolved
        private void CheckWater()
        {
            if (!testedNeedWater)
                TestNeedsWater();

            if (!needWater)
                return;

            //If we are currently using the house level of detail it means that our camera has
            //gone beyond the view point so we don't use water but don't deallocate it.
            if (!waterActive)
            {
                if (validWater)
                {
                    lock (PatchBufferManager.patchBufferSync)
                    {
                        //Get buffers back for new water level
                        foreach (PatchBufferManager.PatchBuffer pb in waterPatchBuffers)
                        {
                            // Buffers are marked used before activation, so the manager does not
                            // reuse them in the same frame.
                            PatchBufferManager.MarkBufferUsed(pb);	//Delay internal resolution to avoid reusing them twice in the same frame
                            pb.Activate();
                        }
                    }
                    waterActive = true;
                }
                else
                {
                    // Non-null buffers with validWater false means a ReleaseWater result is still
                    // pending. A new water request waits until that result has cleared the list.
                    if (waterPatchBuffers != null)		//Patch buffers will be released and we will set to null when it happens (same thread)
                        return;							//no need to set waterBuffer delayed flag since we do need the buffer

                    CreateWater();
                }
            }
        }

        private void CreateWater()
        {
            // Water requests use the same scheme as levels: 0xff while a request is in flight, and
            // a countdown after a failure.
            if (waterGenerationBlockCount != 0)
                return;

            waterGenerationBlockCount = 0xff;
            QueueWorkRequest(WorkRequestPriority.Emergency, WorkRequestType.CreateWater, this, 5);
        }

        private void MarkWaterUsed()
        {
            if (waterPatchBuffers != null)
            {
                foreach (PatchBufferManager.PatchBuffer pb in waterPatchBuffers)
                {
                    PatchBufferManager.SetUsedRecently(pb);
                }
            }
        }


        private void TestNeedsWater()
        {
            testedNeedWater = true;

            SMap sMap = SMap.Current;
            int x = Pos.X;
            int y = Pos.Y;

            int yHigh = (y + MapPatch.DepthInSquares) + 1;
            for (int yIndex = (y - 1); yIndex < yHigh; yIndex++)			//Includes 1 row of squares outside the patch
            {
                //Calulate the first and length of the x squares in the row
                int xStart = x - 1;
                int squareCount = MapPatch.WidthInSquares + 2;
                if ((yIndex & 1) != 0)
                {
                    xStart--;
                    squareCount++;
                }

                int xHigh = xStart + squareCount;
                for (int xIndex = xStart; xIndex < xHigh; xIndex++)
                {
                    //Here we look outside the source map
                    if (sMap.OnMap(xIndex,yIndex))
                    {
                        TerrainType tType = sMap.GetTerrain(xIndex, yIndex);
                        if (tType.IsWater)
                        {
                            needWater = true;		//No point content to draw all cells anymore
                            return;
                        }
                    }
                }
            }
            needWater = false;
        }

        //The following logic rather assumes that patches will be activated before clouds in the test

        /// <summary>
        /// Called from UpdatePatchLevelToUse (made have lock on this patch, not clear if any of the calling functions
        /// may lock or unlock it. This only ever turns it off pin the frambe it happens, frag that needs fixing.
        /// </summary>
        private void CheckCloudLayer()
        {
            bool shouldBeOn = GameWorldController.ShouldShowClouds();

            if (shouldBeOn)
            {
                //This deals with turning them off immediately if this flag has turned false
                if (cloudObject == null)
                    CheckAndCreateClouds();

                else
                    ObjectHelper.Activate(cloudObject);
            }
            else
            {
                if (cloudObject != null)
                {
                    MeshFilter mf = cloudObject.GetComponent<MeshFilter>();
                    Object.Destroy(cloudObject);
                    if (mf != null)
                        Object.Destroy(mf.sharedMesh);
                    cloudObject = null;
                }
            }
        }

        //Need to add this to the map revealed and squares explored events in SGame and test between wins or could get holes appearing or disappearing
        // Tests revealation state and calls CreateFull or CreatePartial as appropriate. Will call the Unrevealed map construction again but
        //that will only be until the partially covered map is available.
        private void CheckAndCreateClouds()
        {
            lock(this)      //Needed for calls to TestDrawPatchAsUnexplored
            {
                if (!testedAllHidden)
                    TestDrawPatchAsUnexplored();
            }

            if (allHidden)
                cloudObject = CloudLayerHelper.CreateFullPatchObject(this);
            else
                cloudObject = CloudLayerHelper.CreatePartPatch(this);
        }

        /// <summary>
        /// Requests go into one FIFO queue per priority. Workers scan the queues from Immediate
        /// upward, so a lower priority waits until every higher queue is empty. The generation is
        /// captured here, when the request is made, so a result built for a patch that was later
        /// reset is thrown away on return.
        /// </summary>
        private static void QueueWorkRequest(WorkRequestPriority pri, WorkRequestType wType, MapPatch mp, int lod)
        {
            WorkRequest patchWorkRequest = new WorkRequest(wType, mp, lod);
            int index = (int)pri;
            lock (workRequestQueue[index])
            {
                workRequestQueue[index].Enqueue(patchWorkRequest);
            }
        }

        private void WorkRequestCompleted(WorkRequestResult wr)
        {
            if (wr.request.workType == WorkRequestType.NewLevel)
                NewLevelCompleted(wr);
            else if (wr.request.workType == WorkRequestType.CreateWater)
                WaterCompleted(wr);
            else if (wr.request.workType == WorkRequestType.InvalidateLevel)
            {
                MapPatchLevel mpl = wr.request.invalidatedLevel;
                mpl.Destroy();
            }
            else if (wr.request.workType == WorkRequestType.ReleaseWater)
            {
                //We have to clearn up the water stuff in same previous frame by event - or could do it in destroy (but don't want to add ordering now)
                waterPatchBuffers = null;
                waterActive = false;
                validWater = false;		//make sure we recreate it next time
            }
        }

        private void WaterCompleted(WorkRequestResult wr)
        {
            //The creation process will already have printed an error on the console
            MapPatchLevel.PatchLevelCreationData pcd = wr.pcd;
            if (pcd == null)
            {
                // A shortage of update buffers allows a retry on the next frame. Any other failure
                // waits 5 visible frames.
                if (wr.error == TerrainError.NotEnoughUpdateBuffers)
                    waterGenerationBlockCount = 0;
                else
                    waterGenerationBlockCount = 5;	//we will allow it to retry after some number of frames
                return;
            }

            LandPatchHelper.MeshCreationData mcd = wr.pcd.meshCreationData;
            // Water built for an earlier generation is discarded. Its buffers are handed back so
            // the manager does not leak them.
            if (Generation != wr.request.generation)
            {
                if (mcd != null)
                    mcd.ReleaseBuffers();				//Needs the lock which is why layering is an issue
                waterGenerationBlockCount = 0;
                return;
            }

            //These will have been mapped onto their buffers by now, the buffers are safe to activate
            for (int i = 0; i < mcd.meshBuffers.Count; i++)
            {
                PatchBufferManager.PatchBuffer waterBuffer = mcd.meshBuffers[i];

                //Need to do this because the meshdata sets the vertex position in world space which we
                //need to pan the mesh for the terrain object system to work
                waterBuffer.UpdateMesh(mcd.updateBuffers[i]);
                waterBuffer.SetMaterials(mcd.materials);	//we will only have one
                waterBuffer.SetTriangles(mcd.triangles[i]);		//and just one triangle set
                waterBuffer.Activate();
                waterBuffer.SetOwner(this, null);
            }
            waterPatchBuffers = mcd.meshBuffers;
            // The update buffers were only used for staging. They are returned once the meshes
            // hold the data.
            lock (PatchBufferManager.patchBufferSync)
            {
                foreach (PatchBufferManager.UpdateBufferSet ubs in mcd.updateBuffers)
                {
                    PatchBufferManager.ReleaseUpdateBufferSet(ubs);
                }
            }

            validWater = true;
            waterActive = true;
            waterGenerationBlockCount = 0;	// we know that the water buffers and update buffers are intact
        }

        private void NewLevelCompleted(WorkRequestResult wr)
        {
            //The creation process will already have printed an error for out of dist buffers
            MapPatchLevel.PatchLevelCreationData pcd = wr.pcd;
            if (pcd == null)
            {
                // A shortage of update buffers is temporary, so the level may be requested again
                // next frame.
                if (wr.error == TerrainError.NotEnoughUpdateBuffers)
                {
                    levelGenerationBlockCount[wr.request.lodLevel] = 0;
                }
                else
                {
                    //If we failed to create this level then there is probably no point trying again next frame
                    //but we want to try again sometime if the scene doesn't changes do we could wait forever
                    //if things are as busy as they can be so this should be reasonably rare.
                    levelGenerationBlockCount[wr.request.lodLevel] = 4;

                    //Critically, it is possible that we fail to alloc buffers and there may be no levels,
                    //therefore we could never generate another level and everything would be blocked.
                    //So request the next lower level of detail if there is none yet.
                    int lod = wr.request.lodLevel+1;
                    // The next coarser lod is requested as a fallback. This way the patch can
                    // still get some level on screen even if the finer one keeps failing.
                    if (lod <= MaxLOD && !HasLevelForLOD(lod))
                    {
                        RequestLevelCreation(lod, WorkRequestPriority.NewLevel, false);
                    }
                }
                return;
            }

            // Results built for an earlier generation are discarded, and their buffers are
            // returned.
            if (Generation != wr.request.generation)
            {
                //Release buffers we aren't going to use because the level of detail is out of date
                LandPatchHelper.MeshCreationData mcd = wr.pcd.meshCreationData;
                if (mcd != null)
                    mcd.ReleaseBuffers();

                levelGenerationBlockCount[wr.request.lodLevel] = 0;
                return;
            }

            // This is the first result of the new generation. Old levels are purged, the stored
            // lods of the overlays are reset so that they rebuild, and decorations are cleared.
            if (invalid)
            {
                PurgeOutOfDateLevels();
                hexGridLod = -1;
                if (hexGrid != null)
                    hexGrid.SetActive(_gridEnabled);
                territoryBorderLod = -1;
                if (territoryBorder != null)
                    territoryBorder.SetActive(_bordersEnabled);

                roadLod = -1;
                if (roadObject != null)
                    roadObject.SetActive(_roadsEnabled);

                tradeRouteLod = -1;
                if (tradeRouteObject != null)
                    tradeRouteObject.SetActive(_tradeRoutesEnabled);

                DestroyPatchAmbientObjects();

                levelGenerationBlockCount[wr.request.lodLevel] = 0;

                invalid = false;
            }

            MapPatchLevel newLev = new MapPatchLevel(pcd, this);
            newLev.next = firstPatchLevel;
            firstPatchLevel = newLev;
            levelGenerationBlockCount[wr.request.lodLevel] = 0;		//we know explicitly that the buffers are intact, we still need
                                                                    //to count down though if we created a level for a quality that we are are not showing
            if ((newLev.minLod <= requiredLod && newLev.maxLod >= requiredLod) || newLev.next == null)
            {
                ChangeActivePatchLevel(newLev);						//we can't rely on next update because otherwise would not be active yet
                activeLod = newLev.minLod;
                ActivateSubObjects(newLev, pcd);
            }
            else
            {
                // A level built for another lod is kept inactive for later. This happens, for
                // example, with the coarser fallback.
                newLev.Deactivate();
            }
        }

        private void ActivateSubObjects(MapPatchLevel newLev, MapPatchLevel.PatchLevelCreationData plcd)
        {
            ActivateHexGrid(newLev);
            ActivateTerritoryBorder(newLev);
            ActivateRoadObject(newLev);
            ActivateTradeRouteObject(newLev);

            //Because these are are [pooled objects that will still exist after we have gone
            // we have to handle their activation and deactivation separately
            ActivatePatchAmbientObjects(plcd.envItems);
        }

        /// <summary>
        /// Used to control activation of patch objects
        /// Objects are attached to the patch and so do not have to be handled when the batch changes levels
        /// They are destroyed when we are done with the patch or the objects are normal objects.
        /// </summary>
        /// <param name="envItems"></param>
        private void ActivatePatchAmbientObjects(List<EnvironmentSet.ItemPlacement> envItems)
        {
            if (envItems == null)
            {
                DestroyPatchAmbientObjects();
                return;
            }

            // Only unpooled items are handled per patch. Pooled items are activated and
            // deactivated elsewhere.
            List<EnvironmentSet.ItemPlacement> newList = envItems.FindAll(x => !x.Item.UsePoolObjects);

            if (newList.Count == 0)
            {
                DestroyPatchAmbientObjects();
                return;
            }

            //Can also use any undestroyed objects if the new LOD is lower
            //than the old LOD
            if (newList.Count <= patchAmbientObjects.Count)
                AddAndUpdateAmbientPatchObjects(newList);
            else
            {
                Pair<MapPatch, List<EnvironmentSet.ItemPlacement>> update =
                    new Pair<MapPatch, List<EnvironmentSet.ItemPlacement>>(this,newList);
                pendingPatchAmbientObjects.Add(update);
            }
        }

        /// <summary>
        /// This method handles the instantiation and destruction of patch ambient objects
        /// Because it is quite time consuming to add mesh objects to the scene its delayed
        /// until the next frame.
        /// </summary>
        /// <param name="newObjList"></param>
        private void AddAndUpdateAmbientPatchObjects(List<EnvironmentSet.ItemPlacement> newObjList)
        {
            // Both lists are walked in order. Objects that match an item are moved, and the rest
            // are destroyed, until the old list is no longer than the new one.
            if (newObjList.Count < patchAmbientObjects.Count)
            {
                int i = 0;
                int j = 0;
                while (j < patchAmbientObjects.Count)
                {
                    if (i >= newObjList.Count)
                    {
                        //Remove bottom ones
                        Object.Destroy(patchAmbientObjects[j].second);
                        patchAmbientObjects.RemoveAt(j);
                        //j doesn't change
                        continue;
                    }
                    else if (newObjList[i].Item == patchAmbientObjects[j].first)
                    {
                        //Move object - we don't need to worry about rotation as they aren't rotated
                        Transform pTransform = patchAmbientObjects[j].second.transform;
                        pTransform.position = newObjList[i].Pos;
                        i++;
                        j++;
                    }
                    else
                    {
                        //Remove this one and move along j
                        Object.Destroy(patchAmbientObjects[j].second);
                        patchAmbientObjects.RemoveAt(j);
                        continue;
                    }
                }
            }
            else
            {
                int pi = 0;     //index of patchAmbient objects
                int ni = 0;     //index of newObjList
                //Add new objects where required
                while (ni < newObjList.Count)
                {
                    // Past the end of the existing objects, each remaining item gets a new object.
                    if (ni >= patchAmbientObjects.Count)
                    {
                        UnPooledEnvironmentItem envItem = newObjList[ni].Item as UnPooledEnvironmentItem;
                        GameObject newObj = envItem.Instantiate(newObjList[ni].Pos, newObjList[ni].Rot,
                            GameWorldController.CurrentSeason);
                        Pair<EnvironmentManager.IItem, GameObject> insObj =
                            new Pair<EnvironmentManager.IItem, GameObject>(newObjList[ni].Item, newObj);

                        patchAmbientObjects.Add(insObj);
                        ni++;
                    }

                    //te models are the same
                    else if (newObjList[ni].Item == patchAmbientObjects[pi].first)
                    {
                        //Patch stays a child of the patch and inherits transform from this, but we still might need
                        //to set a new position for it, since the bottom corner of the patch will have changed
                        Transform pTransform = patchAmbientObjects[pi].second.transform;
                        pTransform.position = newObjList[ni].Pos;
                        ni++;
                        pi++;
                    }
                    else
                    {
                        //insert the new wantedEnv model before the old one
                        UnPooledEnvironmentItem envItem = newObjList[ni].Item as UnPooledEnvironmentItem;
                        GameObject newObj = envItem.Instantiate(newObjList[ni].Pos, newObjList[ni].Rot,
                            GameWorldController.CurrentSeason);
                        Pair<EnvironmentManager.IItem, GameObject> insObj =
                            new Pair<EnvironmentManager.IItem, GameObject>(newObjList[ni].Item, newObj);

                        patchAmbientObjects.Insert(pi, insObj);
                        ni++;
                        pi++;
                        // lists are aligned again
                    }
                }
            }
        }

        /// <summary>
        /// Destroys all the Non-UpPooled objects (probably decorations legacy code)
        /// </summary>
        private void DestroyPatchAmbientObjects()
        {
            foreach (Pair<EnvironmentManager.IItem, GameObject> obj in patchAmbientObjects)
                Object.Destroy(obj.second);

            patchAmbientObjects.Clear();
        }

        //Control activation of gameObjects atached to the patch and not to individual mesh levels
        //These may be hex grid, territory borders or cloud shadows
        private void ActivateHexGrid(MapPatchLevel newLev)
        {
            if (_gridEnabled)
            {
                if (hexGrid == null)
                {
                    hexGrid = HexGrid.CreateGameObject(Pos);
                }

                //This flag makes the grid be one continuous fixed effect object as we move the camera
                if (!HexGrid.UseFixedGrid)
                {
                    byte hexGridLevelNeeded = newLev.minLod;
                    // Overlays are never coarser than lod 4. Levels 5 and 6 reuse the lod 4
                    // geometry.
                    if (hexGridLevelNeeded > 4)
                        hexGridLevelNeeded = 4;		//Worst level we ever want the hex grid to be at

                    if (hexGridLod != hexGridLevelNeeded)
                    {
                        // The mesh is built at the level's own minLod, but the stored value is the
                        // clamped one. Lods 5 and 6 therefore count as 4 and do not trigger a
                        // rebuild.
                        MapPatchLevel.MeshData mld = HexGrid.CreateMeshForPatch(Pos, newLev.minLod);
                        Mesh mesh = mld.CreateMesh(false);
                        MeshFilter mf = hexGrid.GetComponent<MeshFilter>();
                        Mesh oldMesh = mf.sharedMesh;
                        mf.sharedMesh = mesh;
                        if (oldMesh != null)
                            Object.Destroy(oldMesh);

                        hexGridLod = hexGridLevelNeeded;
                    }
                }
            }
        }
        private void ActivateTerritoryBorder(MapPatchLevel newLev)
        {
            if (_bordersEnabled)
            {
                if (territoryBorder == null)
                {
                    territoryBorder = TerritoryBorderPatch.CreateGameObject(Pos);
                }


                byte territoryBorderLevelNeeded = newLev.minLod;
                if (territoryBorderLevelNeeded > 4)
                    territoryBorderLevelNeeded = 4;		//Worst level we ever want the territory border to be at

                if (territoryBorderLod != territoryBorderLevelNeeded)
                {
                    TerritoryBorderPatch.ChangeLOD(territoryBorder, Pos, territoryBorderLevelNeeded);

                    territoryBorderLod = territoryBorderLevelNeeded;
                }
            }
        }


        private void ActivateRoadObject(MapPatchLevel newLev)
        {
            if (_roadsEnabled)
            {
                if (roadObject == null)
                {
                    roadObject = RoadPatch.CreateGameObject(Pos);
                }

                byte roadsLevelNeeded = newLev.minLod;
                if (roadsLevelNeeded > 4)
                    roadsLevelNeeded = 4;		//Worst level we ever want the roads to be at

                if (roadLod != roadsLevelNeeded)
                {
                    RoadPatch.ChangeLOD(roadObject, Pos, roadsLevelNeeded);

                    roadLod = roadsLevelNeeded;
                }
            }
        }

        private void ActivateTradeRouteObject(MapPatchLevel newLev)
        {
            if (_tradeRoutesEnabled)
            {
                if (tradeRouteObject == null)
                {
                    tradeRouteObject = TradeRoutePatch.CreateGameObject(Pos);
                }

                byte tradeRoutesLevelNeeded = newLev.minLod;
                if (tradeRoutesLevelNeeded > 4)
                    tradeRoutesLevelNeeded = 4;		//Worst level we ever want the trade routes to be at

                if (tradeRouteLod != tradeRoutesLevelNeeded)
                {
                    MapPatchLevel.MeshData mld = TradeRoutePatch.CreateMeshForPatch(Pos, newLev.minLod);
                    // A null mesh means this patch has no trade route. The old mesh is then
                    // removed instead of being kept.
                    if (mld != null)
                    {
                        Mesh mesh = mld.CreateMesh(false);
                        MeshFilter mf = tradeRouteObject.GetComponent<MeshFilter>();
                        Mesh oldMesh = mf.sharedMesh;
                        mf.sharedMesh = mesh;
                        if (oldMesh != null)
                            Object.Destroy(oldMesh);

                        MeshRenderer mr = tradeRouteObject.GetComponent<MeshRenderer>();
                        mr.sharedMaterials = mld.sharedMaterials;
                    }
                    else
                    {
                        MeshFilter mf = tradeRouteObject.GetComponent<MeshFilter>();
                        Mesh oldMesh = mf.sharedMesh;
                        if (oldMesh != null)
                        {
                            Object.Destroy(oldMesh);
                            mf.sharedMesh = null;
                        }
                    }

                    tradeRouteLod = tradeRoutesLevelNeeded;
                }
            }
        }



        /// <summary>
        /// Called from visibility test function to decide whether to construct a particular square and the level of detail. The main thread will
        /// queue a request for the work to be carred out, a background thread will generate the mesh vertex data the main thread will then genenrate
        /// the models.
        /// </summary>
        private static void HandleWorkRequest(WorkRequest wr)
        {
            WorkRequestResult res = null;

            //procedural
            if (wr.workType == WorkRequestType.NewLevel)
            {
                TerrainError error;
                MapPatchLevel.PatchLevelCreationData pcd = GetLevelCreationData(wr.requester, wr.lodLevel, out error);
                res = new WorkRequestResult(wr, pcd,error);
            }

            else if (wr.workType == WorkRequestType.CreateWater)
            {
                TerrainError error;
                MapPatchLevel.PatchLevelCreationData pcd = GetWaterCreationData(wr.requester, out error);
                res = new WorkRequestResult(wr, pcd,error);
            }

            //InvalidateLevel and ReleaseWater requests don't go through this queue process
            //because they lock PatchBufferManager.patchBufferSync which results in deadlocks

            //When the main thread is processing its queue it needs to lock the queue agian before enqueing results

            if (res != null)
            {
                lock (workResultQueue)
                {
                    workResultQueue.Enqueue(res);
                }
            }
        }

        //Inside a tight background loop - locking used when accessing queues but not when running process
        private static void ProcessWorkRequests()
        {
            while (true)
            {
                WorkRequest wr = null;
                //Give priority to higher queues.
                for (int i = 0; i < (int)WorkRequestPriority.Num; i++)
                {
                    // The queue lock and the jobsInProgress increment happen before the dequeue.
                    // Because of this, CheckBufferLeaks never sees every queue empty while a taken
                    // job is still uncounted.
                    lock (workRequestQueue[i])
                    {
                        if (workRequestQueue[i].Count != 0)
                        {
	                        lock (jobsInProgressLock)
	                        {
	                            jobsInProgress++;
	                        }
                            wr = workRequestQueue[i].Dequeue();
                            break;
                        }
                    }
                }

                if (wr != null)
                {
                    try
                    {
                        // This runs on a worker thread, so it must not touch Unity objects. Only
                        // vertex data is built here, and the main thread turns it into meshes in
                        // HandleWorkRequestResults.
                        HandleWorkRequest(wr);
                    }
					catch(Exception ex)
					{
						MyDebug.Error("Terrain", "Exception in async terrain generation " + ex);
					}
					finally
					{
						// The decrement sits in finally so that a generation exception cannot
						// leave jobsInProgress stuck above zero. If it were stuck,
						// CheckBufferLeaks would return early forever.
						lock (jobsInProgressLock)
						{
							jobsInProgress--;
						}
					}
                }
                else
                    Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Called by main thread to fix up patch buffers with results from thread.
        /// Called at the end of an invalidation test so everything has been deactivated or kept active if required.
        /// </summary>
        private static void HandleWorkRequestResults()
        {
            // patchBufferSync is held for the whole drain. Completion handlers activate, release
            // and destroy buffers, and a worker reusing a buffer must not run in between.
            lock (PatchBufferManager.patchBufferSync)
            {
                while (true)
                {
                    WorkRequestResult wr = null;
                    // The result queue is locked only around the dequeue, not around the handler.
                    // BufferReused can enqueue while holding patchBufferSync, and holding both
                    // locks here in a different order could deadlock.
                    lock (workResultQueue)
                    {
                        if (workResultQueue.Count == 0)
                            break;

                        wr = workResultQueue.Dequeue();
                    }

                    wr.request.requester.WorkRequestCompleted(wr);
                }
            }


            //Ambient Objects
            for (int i = 0; i < 2 && pendingPatchAmbientObjects.Count > 0; i++)
            {
                Pair<MapPatch, List<EnvironmentSet.ItemPlacement>> update = pendingPatchAmbientObjects[0];
                pendingPatchAmbientObjects.RemoveAt(0);
                update.first.AddAndUpdateAmbientPatchObjects(update.second);
            }
        }



        #region HELPERS

        private static System.Predicate<EnvironmentSet.ItemPlacement> chs;

        #endregion HELPERS
    }
}
