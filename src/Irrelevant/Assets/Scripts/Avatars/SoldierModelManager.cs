using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Settings;

using Neutronium;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.Avatars
{
	/// <summary>
	/// Static pool of reusable model GameObjects. Arrays avatarModels, avatars, currentLODs,
	/// currentLodLimits, keyModelIndices and skeletons are index-parallel: slot i in each describes
	/// the same model.
	/// </summary>
	internal static class SoldierModelManager
	{
        /// <summary>
        /// Count of models per ModelState, indexed by the enum value. Index 0 counts free models,
        /// so the entries always sum to NumModels after InitForGame.
        /// </summary>
        public static  int[] ModelLevelCounts = new int[6];

        /// <summary>
        /// Order matters: higher values are more detailed, and loops step from LOD3 up to LOD0 or
        /// back down by incrementing the enum. Free doubles as the sprite state, and Locked holds
        /// secondary models of multi-model avatars.
        /// </summary>
        private enum ModelState
        {
            Free  = 0,
            LOD3  = 1,
            LOD2  = 2,
            LOD1  = 3,
            LOD0  = 4,
            Locked= 5,
            Num   = 6
        };

        private static List<AvatarBase[]> avatarSets = new List<AvatarBase[]>();

        // Keep track of set ID, for releasing
        private static List<int> setIDs = new List<int>();
        private static int nextTag = 0;

        // Models array of game objects, avatar array and LOD arrays index-parallelled
        private static int NumModels = -1;
        
        /// <summary>
        /// One list per ModelState of avatars wanting a model this frame, filled by
        /// UpdateAvatarSets and emptied by MakeNewModels.
        /// </summary>
        private static List<AvatarBase>[] attemptToMakeModel;
        private static GameObject[] avatarModels;
        private static AvatarBase[] avatars;
        private static ModelState[] currentLODs;
        private static float[,] currentLodLimits;
        /// <summary>
        /// Holds the key model index for a secondary model of a multi-model avatar. Such a model
        /// sits in the Locked bucket with no avatar stored, so CheckLODs and PostAnimationUpdate
        /// skip it.
        /// </summary>
        private static short[] keyModelIndices;  // all -1 if model index is key, for each avatar
        private static Skeleton[] skeletons;	// the current (or last) skeleton used for this model

        /// <summary>
        /// Partitions model indices into one bucket per ModelState. Bucket membership must match
        /// currentLODs except for locked models, whose LOD is tracked but whose bucket is Locked.
        /// </summary>
        private static IndexBucket modelUse;

        private static int nextSetToUpdate = 0;
        /// <summary>
        /// Flipped every frame; selects which half of the non-LOD0 models get bone weights updated.
        /// </summary>
        private static bool oddFrame = false;
               
		public static void InitForGame()
		{
            // Deactivates models from a previous game before the pool is rebuilt.
            ReleaseAllModels();

            NumModels = 500;  // You have to allow a decent level of flexibility

            if (QualityManager.CurrentLevel == QualityManager.QualityLevel.Beautiful)
            {
                NumModels = 600;
            }
            else if (QualityManager.CurrentLevel == QualityManager.QualityLevel.Fantastic)
            {
                NumModels = 800;
            }

            // Arrays are created on the first call, and grown when a later call at a higher quality
            // level needs more models. Existing model objects are carried over to the new array.
            if (avatarModels == null || avatarModels.Length < NumModels)
            {
                GameObject[] oldModels = avatarModels;
                CreateDataArrays();
                if (oldModels != null) Array.Copy(oldModels, avatarModels, oldModels.Length);
            }

            avatarSets.Clear();
            setIDs.Clear();
            nextSetToUpdate = 0;

            InitModelObjects();

            // Assumed to start with every index in the Free bucket, matching the reset below.
            modelUse = new IndexBucket((int) ModelState.Num,(short) NumModels);

            for (short i = 0; i < NumModels; i++)
            {
                avatars[i] = null;
                currentLODs[i] = ModelState.Free;
                skeletons[i] = null;
                keyModelIndices[i] = -1;
            }

            if (attemptToMakeModel == null)
            {
                attemptToMakeModel = new List<AvatarBase>[(int) ModelState.Num];
                for (int i = 0; i < (int)ModelState.Num; i++)
                {
                    attemptToMakeModel[i] = new List<AvatarBase>(50);
                }
            }

            for (int i = 0; i < (int)ModelState.Num; i++)
            {
                ModelLevelCounts[i] = 0;
            }
            // All models start free, so the whole pool counts as free.
            ModelLevelCounts[0] = NumModels;
        }

		public static void Update()
		{
            // Toggled before the animation update so that each non-LOD0 model gets weights every
            // second frame.
            oddFrame = ! oddFrame;
			// Order matters: avatar sets must fill the request lists before UpdateModels consumes
			// them in the same frame.
			UpdateAvatarSets();  // Test avatars against camera position to select ideal model LOD
			UpdateModels();	     // Using LOD levels available and what is currently in use, adjust model set

            // Do not allow file opening here!  The next step waits until all the
            // threaded animaion code is complete, but if a file open is pending (to open
            // a UI atlas sprite for example), this can never happen!!
		}
        
        // Used to signal which avatars should be fed into available models and prevents
        // removal of any avatars not belonging to any of the Avatar Sets.
        public static int AddAvatarSet(AvatarBase[] avatars)
        {
            avatarSets.Add( avatars);
            // Tags only increase, so a removed set's ID is never reused while the process runs.
            int setID = nextTag++;
            setIDs.Add( setID);
            return setID;
        }

        /// <summary>
        /// Removing a set stops new model requests from it. Models already held by its avatars are
        /// freed only when CheckLODs sees them drop to sprite distance or leave the view.
        /// </summary>
        public static void RemoveAvatarSet(int tag)
        {
            int idx = setIDs.IndexOf( tag);
            MyDebug.Assert(idx != -1, "Units", "Attempting to release Avatar set that does not exist");

            if (idx != -1)
            {
                avatarSets.RemoveAt( idx);
                setIDs.RemoveAt( idx);
            }
        }

        public static void AvatarReleaseModel(short idx)
        {
            if (skeletons[idx] != null) AnimationManager.FreeAllocatedSkeleton(skeletons[idx]);
                        
            skeletons[idx] = null;

            // Moves the count from the old level to the free level so ModelLevelCounts stays
            // balanced.
            ModelLevelCounts[(int) currentLODs[idx]]--;
            ModelLevelCounts[0]++;

            currentLODs[idx] = ModelState.Free;
            // Bucket 0 is ModelState.Free.
            modelUse.ChangeBucket(idx, 0);
            avatars[idx] = null;
            keyModelIndices[idx] = -1;            
            // Hidden rather than destroyed, so the GameObject can be reused by the next claim.
            avatarModels[idx].SetActive( false);
        }

        public static void AvatarChangeModelLODLevel(int intLevel, short idx)
        {
            ModelState newState = IntToModelState(intLevel);

            // Only the key model moves between LOD buckets; secondary models stay in Locked, so a
            // multi-model avatar is never split across buckets.
            if (keyModelIndices[idx] == -1)
            {
                modelUse.ChangeBucket(idx, (short)newState);
            }
            else
            {
                MyDebug.Assert(modelUse.bucketPos[idx,0] == (int) ModelState.Locked, "Expected to find model in locked bucket");
            }

            ModelLevelCounts[(int)currentLODs[idx]]--;
            ModelLevelCounts[(int)newState]++;

            currentLODs[idx] = newState;

            // Secondary models have no avatar stored, and SetDistanceLimits needs one.
            if (avatars[idx] != null)
            {
                SetDistanceLimits(idx, newState);
            }
        }

        /// <summary>
        /// Called by the avatar for each model it takes. keyIndex of -1 marks the key model, which
        /// gets the avatar, distance limits and a LOD bucket. Any other value locks the model as a
        /// secondary of that key.
        /// </summary>
        public static void AvatarClaimsModel(AvatarBase av, int intLOD, short modelIndex, short keyIndex)
        {
            ModelState newState = IntToModelState(intLOD);

            keyModelIndices[modelIndex] = keyIndex;

            if (keyIndex == -1)
            {
                avatars[modelIndex] = av;
                SetDistanceLimits(modelIndex, newState);
                modelUse.ChangeBucket(modelIndex, (short)newState);
            }
            else
            {
                avatars[modelIndex] = null;
                modelUse.ChangeBucket(modelIndex, (short)  ModelState.Locked);
            }

            // Recorded even for locked models, so UpdateAnimation throttles them at the same rate
            // as their key model.
            currentLODs[modelIndex] = newState;
            ModelLevelCounts[(int) newState]++;
            ModelLevelCounts[0]--;

            // Set model up
            GameObject obj = avatarModels[modelIndex];
            // The skeleton is read from the component, so SetModelToSoldierModel (which calls
            // sbw.Init) must already have run on this object.
            Skeleton skel = obj.GetComponent<SetBoneWeights>().skeleton;
            skeletons[modelIndex] = skel;
        }

        public static Skeleton SetModelToSoldierModel(GameObject obj, int lod, SoldierModel sModel,
                                           int variation, int colorIndex, SoldierModel.Configuration config)
		{
            GameObject variot = sModel.GetVariation(lod, variation);
			
            // Mesh will be shared
			obj.GetComponent<MeshFilter>().sharedMesh = variot.GetComponent< MeshFilter>().sharedMesh;

            // Textures are shared, but the material is not, because of unique colors.
            // So go straight to assignment of textures
            Material mat = obj.GetComponent<MeshRenderer>().sharedMaterial;
            // A per-model material is created only once and reused afterwards, because each model
            // carries its own team colours.
            if (mat == null)
            {
                mat = new Material(sModel.DefaultMaterial);
                obj.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }

            Color primColor = SymbolSet.GetPrimaryColor(colorIndex);
            Color secondaryColor = SymbolSet.GetSecondaryColor(colorIndex);

			sModel.SetMaterialParameters(mat, primColor, secondaryColor, variation, config);
			
			// The allocated skeleton is returned to AnimationManager in AvatarReleaseModel.
			Skeleton skel = AnimationManager.AllocateManagedSkeleton(sModel.Skeleton);
			
			SetBoneWeights sbw = obj.GetComponent<SetBoneWeights>();
            sbw.Init(skel, mat);
			
			obj.SetActive(true);
			
			return skel;
		}

        public static void UpdateMaterial(GameObject obj, SoldierModel sModel,
                                           int variation, int colorIndex, SoldierModel.Configuration config)
        {
            Material mat = obj.GetComponent<MeshRenderer>().sharedMaterial;
			
			if (mat == null)
			{
				mat = new Material(sModel.DefaultMaterial);
				obj.GetComponent<MeshRenderer>().sharedMaterial = mat;
			}

            Color primColor = SymbolSet.GetPrimaryColor(colorIndex);
            Color secondaryColor = SymbolSet.GetSecondaryColor(colorIndex);

            sModel.SetMaterialParameters(mat, primColor, secondaryColor, variation, config);
        }

        /// <summary>
        /// Swaps only the mesh. Material and skeleton stay as they are, so a LOD change keeps the
        /// colours and the animation.
        /// </summary>
        public static void SetMeshTolLODLevel(short idx, SoldierModel sModel, int intLevel, int variation)
        {
            // Mesh will be shared
            GameObject model = avatarModels[idx];
            GameObject variant = sModel.GetVariation(intLevel, variation);

            model.GetComponent<MeshFilter>().sharedMesh = variant.GetComponent<MeshFilter>().sharedMesh;

        }

        private static void ReleaseAllModels()
        {
            // Get rid of old models objects first
            if (avatarModels != null)
            {
                // Turn them off
                foreach (GameObject obj in avatarModels)
                {
                    if (obj != null) obj.SetActive(false);
                }
            }
        }

        private static void CreateDataArrays()
        {
            avatarModels = new GameObject[NumModels];
            avatars = new AvatarBase[NumModels];
            currentLodLimits = new float[NumModels, 2];
            currentLODs = new ModelState[NumModels];
            keyModelIndices = new short[NumModels];
            skeletons = new Skeleton[NumModels];
        }

        private static void UpdateAvatarSets()
        {
            // Also keeps avatarSets[nextSetToUpdate] below from indexing an empty list.
            if (avatarSets.Count == 0) return;

            Transform camTrans = Camera.main.transform;

            Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(Camera.main);

            foreach (List<AvatarBase> li in attemptToMakeModel)
            {
                li.Clear();
            }

            int numTested = 0;

            // Sets can be removed between frames, which may leave the cursor past the end.
            if (nextSetToUpdate >= avatarSets.Count) nextSetToUpdate = 0;

            int startSet = nextSetToUpdate;  // only cycle once

            // Processes whole sets round-robin until about 600 avatars are tested. A single large
            // set can take this past 600. The rest waits for later frames, and no set is visited
            // twice in one frame.
            while (numTested < 600)
            {
                AvatarBase[] set = avatarSets[nextSetToUpdate];
                UpdateAvatarSet(set, camTrans, frustum);
                numTested += set.Length;
                nextSetToUpdate++;

                if (nextSetToUpdate >= avatarSets.Count) nextSetToUpdate = 0;

                if (nextSetToUpdate == startSet)
                {
                    break;
                }
            }
        }

        private static void UpdateAvatarSet(AvatarBase[] setToUpdate, Transform camTrans, Plane[] frustum)
        {
            foreach (AvatarBase av in setToUpdate)
            {
                
                // Do not create models for unit sprites (those avatars not in animation phases)
                if (!av.IsSprite)
                    continue;

                // Compared as squared distance to avoid a square root; GetLODForDistance squares
                // its limits to match.
                float d2 = (av.Pos - camTrans.position).sqrMagnitude;
                ModelState desiredLOD = GetLODForDistance(av, d2);
                
                // Only bother if it is a close level
                if (desiredLOD != ModelState.Free)
                {
                    // Small amount can test out of frustum
                    Bounds bds = new Bounds(av.Pos, new Vector3(10.0f, 5.0f, 10.0f));
                    if (GeometryUtility.TestPlanesAABB(frustum, bds))
                    {
                        attemptToMakeModel[(int) desiredLOD].Add(av);
                    }
                }
            }
        }

        private static void UpdateModels()
        {
            // Null when no modelled avatar changed level; otherwise a per-ModelState array whose
            // unused entries are null.
            List<short>[] changedLODs = CheckLODs();

            if (changedLODs != null)
            {
                // Check all models sprite changes first in case only need existing models to use
                // to satisfy LOD demand.

                if (changedLODs[(int) ModelState.Free] != null)
                {
                    // Freeing sprites first returns models to the Free bucket before any LOD
                    // changes or new claims need them.
                    ReduceToSprites(changedLODs[(int) ModelState.Free]);
                }

                for (ModelState ms = ModelState.LOD3; ms <= ModelState.LOD0; ms++)
                {
                    if (changedLODs[(int)ms] != null)
                    {
                        ChangeToLODLevel(changedLODs[(int)ms], ms);
                    }
                }
            }

            // Runs after LOD changes so freed and downgraded models are available to the new
            // requests.
            MakeNewModels();

            UpdateAnimation();
        }

        private static void UpdateAnimation()
        {
            // This should have already been completed!  But out of caution...
            AnimationManager.WaitUntilUpdateCompleted();
            
            // Indices are short, so NumModels must stay within short range.
            for (short i = 0; i < NumModels; i++)
            {
                GameObject g = avatarModels[i];
                if (g != null)
                {
                    // Required to keep RenderSkinnedMeshes from blowing :(
                    if (g.activeSelf)
                    {
                        // Only update even/odd when lod is not most detailed (render won't be smooth)
                        if (currentLODs[i] != ModelState.LOD0)
                        {
                            // Example: on an odd frame only odd indices update, on an even frame
                            // only even ones. Each non-LOD0 model therefore updates every second
                            // frame, with about half of them done each frame.
                            if (oddFrame == ((i & 1) == 0)) continue;
                        }
                        SetBoneWeights sbw = g.GetComponent<SetBoneWeights>();
                        sbw.SetWeights();
                    }
                }
            }

            // Send all Avatars a signal to release their data to be re-used later (noninvasive LODS)
            // Can't do it in the loop above, because (for example, x is the avatar):
            // Models AxxA, So first two use the same avatar, LOD updated in third item in outer loop,
            // but then first item in the loop gets the wrong LOD!
            foreach (AvatarBase av in avatars)
            {
                if (av != null)
                {
                    av.PostAnimationUpdate();
                }
            }
        }
		
        /// <summary>
        /// The avatar calls back into AvatarChangeModelLODLevel and SetMeshTolLODLevel to update
        /// the slot.
        /// </summary>
        private static void ChangeToLODLevel(List<short> changedList, ModelState newLevel)
		{
            int newLOD = ModelStateToLOD(newLevel);

            foreach (short i in changedList)
            {
                AvatarBase av = avatars[i];
                av.ChangeModelLOD(newLOD);
            }
        }

        /// <summary>
        /// Reverses the enum order: LOD0 state (4) gives LOD 0 and LOD3 state (1) gives LOD 3.
        /// Free, Locked and Num all fall through to 3.
        /// </summary>
        private static int ModelStateToLOD(ModelState newLevel)
        {
            // LOD 0 most detailed, but we use model states here
            switch (newLevel)
            {
                case ModelState.LOD0:
                    {
                        return 0;
                    }
                case ModelState.LOD1:
                    {
                        return 1;
                    }
                case ModelState.LOD2:
                    {
                        return 2;
                    }
                default:
                    {
                        return 3;
                    }
            }
        }

        /// <summary>
        /// Any value outside 0-3 gives Free.
        /// </summary>
        private static ModelState IntToModelState(int intLevel)
        {
            // LOD 0 most detailed, but we use model states here
            switch (intLevel)
            {
                case 0:
                    {
                        return ModelState.LOD0;
                    }
                case 1:
                    {
                        return ModelState.LOD1;
                    }
                case 2:
                    {
                        return ModelState.LOD2;
                    }
                case 3:
                    {
                        return ModelState.LOD3;
                    }
                default:
                    {
                        return ModelState.Free;
                    }
            }
        }

        private static void ReduceToSprites(List<short> toSprites)
        {
            foreach (short modelIndex in toSprites)
            {
                AvatarBase av = avatars[modelIndex];
                // Expected to call AvatarReleaseModel for each of the avatar's models. The index
                // lists were built before this loop, so it does not change them.
                av.RevertToSprite();
            }
        }

        // Test all avatars with models (excluding locked ones) to see if they are eligible 
        // for adjusted LOD levels (or sprites)
        private static List<short>[] CheckLODs()
        {
            List<short>[] changedList = null;

            Transform camTrans = Camera.main.transform;

            Vector3 pos = camTrans.position;

            Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(Camera.main);

            // Locked and Free buckets are skipped; only key models are checked.
            for (ModelState i = ModelState.LOD3; i <= ModelState.LOD0; i++)
            {
                if (modelUse.NumItemsInBucket( (int)i) == 0)
                    continue;

                int s = modelUse.bucketRanges[ (int) i, 0];
                int e = modelUse.bucketRanges[ (int) i, 1];

                for (int j = s; j <= e; j++)
                {
                    short modelIndex = modelUse.indices[j];
                    AvatarBase av = avatars[modelIndex];
                    if (av == null) continue;

                    Vector3 disp = pos - av.Pos;

                    ModelState modelState = i;
                    //Test if outside current limit..
                    float distSqr = disp.sqrMagnitude;

                    // Full LOD test only when the stored hysteresis band is left. Inside the band
                    // the model keeps its level without walking the distance table.
                    if (distSqr > currentLodLimits[modelIndex, 0] || distSqr < currentLodLimits[modelIndex, 1])
                    {
                        //Find appropriate level
                        modelState = GetLODForDistance(av, distSqr);
                    }
                    
                    if (modelState != ModelState.Free)
                    {
                        // Still possible to be removed due to frustum culling
                        Bounds bds = new Bounds( av.Pos, new Vector3(10.0f, 5.0f, 10.0f));
                        if (! GeometryUtility.TestPlanesAABB(frustum, bds))
                        {
                            modelState = ModelState.Free;
                        }
                    }

                    // Free results end up in changedList[0], which UpdateModels handles as sprite
                    // reversion.
                    if (modelState != i)
                    {
                        if (changedList == null)
                        {
                            changedList = new List<short>[(int) ModelState.Num];;
                        }

                        if (changedList[(int)modelState] == null)
                        {
                            changedList[(int)modelState] = new List<short>(50);
                        }
                        changedList[(int)modelState].Add(modelIndex);  
                    }                    
                }
            }

            return changedList;
        }

        // returns status of the avatar at the distance
        private static ModelState GetLODForDistance(AvatarBase avatar, float d2)
        {
            // The entries are distances in ascending order, nearest level first. Example with
            // {20,40,80}: under 20 gives LOD0, under 40 LOD1, under 80 LOD2, and 80 or more gives
            // Free. A 4-entry table adds LOD3 for the last band.
            float[] lodDists = avatar.Element.LODDistances;
            int numLODs = lodDists.Length;
            // Most are templated elements
            MyDebug.Assert(numLODs > 0 && numLODs <= 4, "Soldiers", "Expected element to have 1-4 lod levels");
          
            // There should be no more than 4 limits here
            float maxLim = lodDists[numLODs - 1]  ;

            // The last entry is the sprite cutoff whatever the table length.
            if (d2 >= maxLim * maxLim)
            {
                return ModelState.Free;  // Show sprite no matter what
            }

            // Now test each limit
            if (numLODs == 1)
            {
                return ModelState.LOD0;
            }

            maxLim = lodDists[0]  ;

            if (d2 < maxLim * maxLim)
            {
                return ModelState.LOD0;
            }

            if (numLODs == 2)
            {
                return ModelState.LOD1;
            }

            maxLim = lodDists[1];

            if (d2 < maxLim * maxLim)
            {
                return ModelState.LOD1;
            }

            if (numLODs == 3)
            {
                return ModelState.LOD2;
            }

            maxLim = lodDists[2]  ;

            if (d2 < maxLim * maxLim)
            {
                return ModelState.LOD2;
            }

            return ModelState.LOD3;
        }
        
        // Using the list of prioritized avatars-to-model gather indices to models to claim,
        // adjusting existing ones when required, using multiple models when necessary
        // Marking old models as available, note new avatar and new LOD level in models
        private static void MakeNewModels()
        {
            // Most detailed requests first, so they can take models from farther avatars before
            // low-detail requests use up the free ones.
            for (ModelState entryLOD = ModelState.LOD0; entryLOD >= ModelState.LOD3; entryLOD--)
            {
                foreach (AvatarBase av in attemptToMakeModel[(int) entryLOD])
                {
                    int numModelsRequired = av.NumModelsRequired();

                    ModelState storeEntryLOD = entryLOD;

                    if (numModelsRequired == 1)
                    {
                        // Single models may be taken from any less detailed bucket, not only the
                        // free one.
                        short modelIndex = 0;

                        modelIndex = GetIndexToMakeModel(storeEntryLOD);
                        
                        // not really supposed to happen
                        if (modelIndex == -1) continue;

                        PrepareModelForAssignment(modelIndex);

                        GameObject modelTaker = avatarModels[modelIndex];
                        av.ConvertToModel(modelTaker, ModelStateToLOD(storeEntryLOD), modelIndex);
                    }
                    else
                    {
                        short[] modelIndices = GetIndicesToMakeModels(numModelsRequired, storeEntryLOD);

                        // Should only showup issues long before release, if only then!
                        if (modelIndices == null) continue;

                        foreach (short i in modelIndices)
                        {
                            PrepareModelForAssignment(i);                    
                        }

                        GameObject[] modelTakers = new GameObject[modelIndices.Length];
                        for (int i = 0; i < numModelsRequired; i++)
                        {
                            modelTakers[i] = avatarModels[modelIndices[i]];
                        }

                        av.ConvertToModel(modelTakers, ModelStateToLOD(storeEntryLOD), modelIndices);
                    }
                }
                // Emptied here so a request is never served twice.
                attemptToMakeModel[(int)entryLOD].Clear();
            }
        }

        private static void PrepareModelForAssignment(short modelIndex)
        {
            // No need to release a free model
            ModelState st = currentLODs[modelIndex];
            if (st != ModelState.Free)
            {
                // Sprite reversion will clean up
                if (avatars[modelIndex] != null) avatars[modelIndex].RevertToSprite();
            }
        }

        // returns -1 if none found， and only from available bucket
        private static short GetIndexToMakeModel(ModelState st)
        {
            int busySlots = modelUse.NumItemsInBucket((int)ModelState.Free);
            if (busySlots > 0)
            {
                return modelUse.GetFirstItemInBucket((int)ModelState.Free);
            }

            if (st == ModelState.LOD3)
            {
                return -1;
            }

            busySlots = modelUse.NumItemsInBucket((int)ModelState.LOD3);
            if (busySlots > 0)
            {
                return modelUse.GetFirstItemInBucket((int)ModelState.LOD3);
            }

            if (st == ModelState.LOD2)
            {
                return -1;
            }

            busySlots = modelUse.NumItemsInBucket((int)ModelState.LOD2);
            if (busySlots > 0)
            {
                return modelUse.GetFirstItemInBucket((int)ModelState.LOD2);
            }

            if (st == ModelState.LOD1)
            {
                return -1;
            }

            busySlots = modelUse.NumItemsInBucket((int)ModelState.LOD1);
            if (busySlots > 0)
            {
                return modelUse.GetFirstItemInBucket((int)ModelState.LOD1);
            }

            return -1;
        }

        // returns model indices, null if cannot create the models
        private static short[] GetIndicesToMakeModels(int numModelsRequired, ModelState entryLOD)
        {
            short[] modelIndices = new short[numModelsRequired];

            int numFound = 0;

                        
            // Try from model bucket

            if (modelUse.NumItemsInBucket((int)ModelState.Free) > 0)
            {
                short s = modelUse.bucketRanges[(int) ModelState.Free, 0];
                short e = modelUse.bucketRanges[(int)ModelState.Free, 1];
                
                // Indices in the bucket range may shift once models are prepared, so the list is
                // copied up front.
                for (short i = s; i <= e; i++)
                {
                    modelIndices[numFound++] = modelUse.indices[i];

                    if (numFound == numModelsRequired)
                    {
                        return modelIndices;
                    }
                }
                
                if (numFound == numModelsRequired)
                {
                    return modelIndices;
                }
            }


            if (entryLOD == ModelState.LOD3)  // lowest entry level cannot take models from others
            {
                return null;
            }


            // Try the rest in order of LOD nearness and visibility

            // Entry level allows collection of models that are farther away (they're then considered to
            // to be closer)  We sweep through LOD ranked buckets, grouping models from each...

            for (ModelState ms = ModelState.LOD3; ms <= ModelState.LOD1; ms++)
            {
                // Stops before reaching buckets at or above the entry level, so a request never
                // takes a model as detailed as itself.
                if (entryLOD <= ms) return null; // nothing left of swappable models at this level

                if (modelUse.NumItemsInBucket((int)ms) > 0)
                {
                    short s = modelUse.bucketRanges[(int)ms, 0];
                    short e = modelUse.bucketRanges[(int)ms, 1];
                    
                    for (short idx = s; idx <= e; idx++)
                    {
                        short modelIndex = modelUse.indices[idx];

                        modelIndices[numFound++] = modelIndex;

                        if (numFound == numModelsRequired)
                        {
                            return modelIndices;
                        }

                        // If the avatar of this model uses several models, grab its other models too

                        int numRequired = avatars[modelIndex].NumModelsRequired();

                        if (numRequired > 1)
                        {
                            short[] idxs = avatars[modelIndex].GetModelIndices();

                            for (int j = 0; j < idxs.Length; j++)
                            {
                                if (idxs[j] == modelIndex) continue;

                                modelIndices[numFound++] = idxs[j];

                                if (numFound == numModelsRequired)
                                {
                                    return modelIndices;
                                }
                            }
                        }
                    }

                    // check
                    if (numFound == numModelsRequired)
                    {
                        return modelIndices;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Stores squared distance limits for the hysteresis band. The upper limit is stretched by
        /// 10% for LOD0 and 5% otherwise so units near a boundary do not flip every frame. Example:
        /// dists[0]=20 gives an LOD0 upper limit of 22, stored as 484. The default case reads
        /// dists[2], so it needs at least 3 entries.
        /// </summary>
        private static void SetDistanceLimits(short idx, ModelState entryLOD)
        {
            float upper = 0.0f;
            float lower = 0.0f;
            AvatarBase av = avatars[idx];
            float[] dists = av.Element.LODDistances;
            switch (entryLOD)
            {
                case ModelState.LOD0:
                    {
                        upper = dists[0] * 1.1f;
                        break;
                    }
                case ModelState.LOD1:
                    {
                        upper = dists[1] * 1.05f;
                        lower = dists[0];
                        break;
                    }
                default:
                    {
                        upper = dists[2] * 1.05f;
                        lower = dists[1];
                        break;
                    }
            }

            currentLodLimits[idx, 0] = upper * upper;
            // Lower limit 0 for LOD0 means it is never left by moving closer.
            currentLodLimits[idx, 1] = lower * lower;
        }

        // Create model objects

        private static void InitModelObjects()
        {
			for (int i = 0; i < NumModels; i++)
			{
                // See if the it already exists first
                if (avatarModels[i] != null && avatarModels[i])
                {
                    avatarModels[i].SetActive(false);
                    continue;
                }

                // Make an object
                GameObject model = new GameObject("Avatar Model " + i);

                // Components set up in code
                model.AddComponent<MeshFilter>();
                model.AddComponent<SetBoneWeights>();
                MeshRenderer mr = model.AddComponent<MeshRenderer>();

                // castShadows is the legacy shadow flag of MeshRenderer.
                mr.castShadows = true;
                mr.receiveShadows = true;

                model.SetActive(false);

				avatarModels[i] = model;
            }
		}
	}
}
