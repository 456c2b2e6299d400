/*
 * Builds and manages the visuals of one external settlement building from a prefab, and limits how
 * much of it is shown by camera distance. The constructor walks the prefab's direct children and
 * places each at the building's position and rotation: plain children become simple objects, while
 * named proxies become banners, particles, nested avatars for random replacement prefabs, or
 * environment and ambient-creature items built after all children. Create adds each top-level
 * avatar to a static list. UpdateAllViews visits up to 30 of them per frame in turn and switches
 * small parts, ambient creatures and environment items using the camera frustum, distance and the
 * map patch LOD level. Nested avatars are not in that list and are destroyed through their
 * parent's Destroy.
 */
using System;
using System.Collections.Generic;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars
{
    internal class ExtBuildingAvatar : BuildingAvatar
    {
        /// <summary>
        /// Distances are measured from the camera to the building's WorldPos minus its Radius, not
        /// to the nearest surface.
        /// </summary>
        const float smallItemsVisibleDistance = 800;
        const float ambientCreaturesVisibleDistance = 500;

        /// <summary>
        /// Bounds and Radius are computed once by UpdateBounds at the end of the constructor.
        /// </summary>
        internal Bounds Bounds;
        internal float Radius;
        internal Vector3 WorldPos;
        internal SPos Square;
        private bool visible;
        private bool smallItemsVisible;
        private bool ambientCreaturesVisible;
        private bool envItemsVisible;
        /// <summary>
        /// Stays -1 when the building has no such items; an ID is taken only when matching proxies
        /// exist.
        /// </summary>
        private int ambManagerID = -1;
        private int envManagerID = -1;
        /// <summary>
        /// Starts at -1 so the first LOD check in UpdateAllViews always applies a level.
        /// </summary>
        private int lastPatchLODLevel = -1;

        /// <summary>
        /// Top-level avatars use the building's own position and rotation; nested general-proxy
        /// avatars use the second constructor with a child's pose.
        /// </summary>
        private ExtBuildingAvatar(GameObject prefab, ExternalBuilding building)
            : this(prefab, building, building.WorldPos, building.Rotation)
        {
        }

        private ExtBuildingAvatar(GameObject prefab, ExternalBuilding building, Vector3 position, Quaternion parentRot)
        {
            WorldPos = position;
            Square = building.Square;

            Settlement settlement = building.Settlement;
            string topObjectName = prefab.name;
            List<ProxyRef> envProxyObjects = null;
            List<ProxyRef> ambientProxyObjects = null;
            CapabilityList visualCapabilities = settlement.VisualCapabilities;
            ClimateType climate = SMap.Current.GetClimate(building.Square);
            FastRandom generalRand = null;

            Index = 0;
            subObjects = new List<GameObject>();
            // When the prefab has a LODGroup, children that are not proxies are not created here
            // as simple objects.
            bool isLODGroup = (prefab.GetComponent<LODGroup>() != null);
            foreach (Transform child in prefab.transform)
            {
                GameObject obj = child.gameObject;
                // we have a top-level game object that repeats the first child’s name
                if (obj.name == topObjectName)
                {
                    continue;
                }
                // Example: if parentRot is a 90 degree turn about the up axis, a child at local
                // (2,0,0) ends up at WorldPos plus (0,0,-2).
                Vector3 childPos = (parentRot * obj.transform.localPosition) + WorldPos;
                Quaternion childRot = parentRot * obj.transform.localRotation;
                // The child's name selects the proxy kind; null means an ordinary object.
                ProxyDescription proxy = ProxyDescription.GetProxyDescription(obj.name);
                if (proxy == null)
                {
                    if (!isLODGroup)
                    {
                        CreateSimpleObject(visualCapabilities, climate, obj, childPos, childRot);
                    }
                }
                else if (proxy is BannerProxy)
                {
                    childPos = CreateBannerProxy(building.Owner, childPos, proxy);
                }
                else if (proxy is ParticleProxy)
                {
                    childPos = CreateParticleProxy(childPos, proxy);
                }
                // Creating environment items doesn't happen here, because they need the map patch
                else if (proxy is EnvironmentProxy)
                {
                    if (envProxyObjects == null)
                    {
                        envProxyObjects = new List<ProxyRef>();
                    }
                    // Only collected here; the items are built after the loop.
                    envProxyObjects.Add(new ProxyRef(proxy, obj));
                }
                else if (proxy is AmbientProxy)
                {
                    if (ambientProxyObjects == null)
                    {
                        ambientProxyObjects = new List<ProxyRef>();
                    }
                    ambientProxyObjects.Add(new ProxyRef(proxy, obj));
                }
                else if (proxy is GeneralProxy)
                {
                    GeneralProxy gp = proxy as GeneralProxy;
                    // Created at most once, so all general proxies of this building draw from one
                    // sequence in child order.
                    if (generalRand == null)
                    {
                        // Deterministic random numbers based purely on building tile position; good enough.
                        generalRand = new FastRandom((int)(WorldPos.x + WorldPos.z));
                    }
                    // Each general proxy becomes a nested ExtBuildingAvatar built from a random
                    // replacement prefab.
                    CreateExternalGeneralProxy(building, generalRand, childPos, childRot, gp);
                }
                else
                {
                    Debugging.MyDebug.Error(proxy.GetType() + " not allowed in external building prefab " + prefab.name);
                }
            }

            // after all other done so has access to completed set of subobjects
            if (envProxyObjects != null || ambientProxyObjects != null)
            {
                Vector3 buildingPos = WorldPos;
                Quaternion buildingRot = parentRot;
                // A separate generator with the same seed as generalRand, so environment and
                // ambient placement does not depend on how many numbers the general proxies drew.
                FastRandom envRand = new FastRandom((int)(WorldPos.x + WorldPos.z));

                if (envProxyObjects != null)
                {
                    EnvironmentItems = SettlementAvatar.CreateEnvironmentItemList(
                        envProxyObjects, buildingPos, buildingRot, climate, envRand);
                    // Getting an ID marks the avatar as having environment items; UpdateAllViews
                    // tests envManagerID against -1.
                    envManagerID = EnvironmentManager.GetNextID();
                }
                if (ambientProxyObjects != null)
                {
                    AmbientItems = SettlementAvatar.CreateAmbientItemList(
                        ambientProxyObjects, buildingPos, buildingRot, envRand);
                    ambManagerID = AmbientManager.GetNextID();
                }
            }

            // The top-level object is created after the children, and UpdateBounds runs last so it
            // sees every sub-object, banner and particle system.
            CreateTopLevelObject(prefab, WorldPos, parentRot, Vector3.zero, visualCapabilities, climate);
            UpdateBounds();
        }

        /// <summary>
        /// Only avatars made by Create are listed; nested ones built by CreateExternalGeneralProxy
        /// are not.
        /// </summary>
        static List<ExtBuildingAvatar> avatars = new List<ExtBuildingAvatar>();
        public static ExtBuildingAvatar Create(GameObject prefab, ExternalBuilding building)
        {
            ExtBuildingAvatar eba = new ExtBuildingAvatar(prefab, building);
            avatars.Add(eba);
            return eba;
        }

        /// <summary>
        /// Destroys every listed avatar, which also destroys their nested ones, then empties the
        /// list.
        /// </summary>
        public static void ClearForNewGame()
        {
            foreach (ExtBuildingAvatar eba in avatars)
            {
                eba.Destroy();
            }
            avatars.Clear();
        }

        /// <summary>
        /// Round-robin cursor kept across frames.
        /// </summary>
        static int nextToCheck = 0;
        public static void UpdateAllViews(float deltaRealTime)
        {
            if (avatars.Count == 0)
            {
                return;
            }
            // Each frame checks at most 30 avatars, starting where the last frame stopped; with 90
            // avatars each one is revisited every third frame.
            Camera mainCamera = Camera.main;
            // reasonable to calculate for whole-settlement camera culling
            Plane[] frustumPlanes = GeometryUtility.CalculateFrustumPlanes(mainCamera);
            Vector3 cameraPos = mainCamera.transform.position;

            // only a limited number of avatars is checked per frame
            for (int objectsToCheck = Math.Min(30, avatars.Count); objectsToCheck > 0; objectsToCheck--)
            {
                // The loop runs at most avatars.Count times, so no avatar is visited twice in one
                // frame; wrapping here restarts at the first avatar.
                if (nextToCheck >= avatars.Count)
                {
                    // modulo setup would suffer because avatar counts of settlements are not constant
                    nextToCheck = 0;
                }
                ExtBuildingAvatar eba = avatars[nextToCheck];

                bool isInView = GeometryUtility.TestPlanesAABB(frustumPlanes, eba.Bounds);

                // Example: a camera 900 from WorldPos and a Radius of 100 give dist 800.
                float dist = (cameraPos - eba.WorldPos).magnitude - eba.Radius;
                // Small items appear only when in view and dist is at most 760, and are hidden
                // only once dist passes 840; leaving the view alone does not hide them.
                if (eba.smallItemsVisible)
                {
                    // hysteresis to avoid flashing back and forth
                    if (dist > smallItemsVisibleDistance * 1.05f)
                    {
                        eba.SetMinorPartsVisible(false);
                        eba.SetSubObjectsVisible(false);
                        eba.smallItemsVisible = false;
                    }
                }
                else if (isInView && dist <= smallItemsVisibleDistance * 0.95f)
                {
                    eba.SetMinorPartsVisible(true);
                    eba.SetSubObjectsVisible(true);
                    eba.smallItemsVisible = true;
                }

                // Ambient creatures appear when in view within 475 and go when out of view or past
                // 525.
                if (eba.ambientCreaturesVisible)
                {
                    // hysteresis to avoid flashing back and forth
                    if (!isInView || dist > ambientCreaturesVisibleDistance * 1.05f)
                    {
                        eba.SetAmbientCreatureVisibility(false);
                    }
                }
                else if (isInView && dist <= ambientCreaturesVisibleDistance * 0.95f)
                {
                    eba.SetAmbientCreatureVisibility(true);
                }

                // Environment items follow the map patch LOD at the building's square and are
                // rebuilt only when that level changes.
                if (eba.envManagerID != -1)
                {
                    // set environment item LOD from map patch
                    int lodLevel = MapPatch.GetCurrentLODLevel(eba.Square);
                    if (lodLevel != eba.lastPatchLODLevel)
                    {
                        eba.SetEnviromentItems(lodLevel);
                        eba.lastPatchLODLevel = lodLevel;
                    }
                }
                nextToCheck++;
            }

        }

        /// <summary>
        /// Declared with new, so it runs only when called through an ExtBuildingAvatar reference,
        /// which is why nested proxies are cast before destroying. Creatures and environment items
        /// are removed before the base clean-up.
        /// </summary>
        public new void Destroy()
        {
            if (generalProxies != null)
            {
                foreach (BuildingAvatar gpAvatar in generalProxies)
                {
                    ExtBuildingAvatar eba = gpAvatar as ExtBuildingAvatar;
                    if (eba != null)
                    {
                        eba.Destroy();
                    }
                    else
                    {
                        gpAvatar.Destroy();
                    }
                }
                generalProxies = null;
            }
            SetAmbientCreatureVisibility(false);
            // -1 makes SetEnviromentItems destroy the items instead of setting a level.
            SetEnviromentItems(-1);
            base.Destroy();
        }

        private void UpdateBounds()
        {
            // Starting from a zero-size box at WorldPos keeps that point inside the bounds even
            // with no renderers.
            Bounds = new Bounds(WorldPos, Vector3.zero);
            if (subObjects != null)
            {
                foreach (GameObject subObj in subObjects)
                {
                    LODGroup lodGroup = subObj.GetComponent<LODGroup>();
                    if (lodGroup != null)
                    {
                        // we need the highest LOD to include all possible object bounds
                        Transform highestLOD = subObj.transform.GetChild(0);
                        MeshRenderer rend = highestLOD.GetComponent<MeshRenderer>();
                        if (rend != null)
                        {
                            Bounds.Encapsulate(rend.bounds);
                        }
                    }
                    else
                    {
                        // Each sub-object without a LODGroup, like each banner below, is expected
                        // to carry a MeshRenderer.
                        Bounds subBounds = subObj.GetComponent<MeshRenderer>().bounds;
                        Bounds.Encapsulate(subBounds);
                    }
                }
            }
            if (banners != null)
            {
                foreach (GameObject banner in banners)
                {
                    Bounds bannerBounds = banner.GetComponent<MeshRenderer>().bounds;
                    Bounds.Encapsulate(bannerBounds);
                }
            }
            if (particleSystems != null)
            {
                foreach (GameObject particle in particleSystems)
                {
                    // Particle systems add only their position, not a volume.
                    Bounds.Encapsulate(particle.transform.position);
                }
            }
            // Radius is the full diagonal of the box, not half of it: a 10 by 10 by 10 box gives
            // about 17.3.
            Radius = Bounds.size.magnitude;
        }

        // Note that we don‘t use mesh visibility, which is costly and not optimized for this case: instead we create and
        // destroy environment items and ambient creatures.
        private void SetAmbientCreatureVisibility(bool visible)
        {
            // Acts only when the state changes and the building has ambient items; the flag is
            // stored either way.
            if (ambManagerID != -1 && visible != ambientCreaturesVisible)
            {
                if (visible)
                {
                    AmbientManager.CreateItems(AmbientItems, ambManagerID);
                }
                else
                {
                    AmbientManager.OwnerDestroyed(ambManagerID);
                }
            }
            ambientCreaturesVisible = visible;
        }

        private void SetEnviromentItems(int mapPatchLODLevel)
        {
            // -1 destroys the items if they are shown; any other level rebuilds them for that
            // level.
            if (mapPatchLODLevel == -1)
            {
                if (envItemsVisible)
                {
                    EnvironmentManager.OwnerDestroyed(envManagerID);
                    envItemsVisible = false;
                }
            }
            else
            {
                // buildings are treated consistently with map patches
                float maxRadiusPatches = 0;
                // Level 0 keeps a radius of 0; level n uses distance entry n-1, squared. Example:
                // level 2 with entry 1 equal to 300 gives 90000.
                if (mapPatchLODLevel > 0)
                {
                    maxRadiusPatches = TerrainGlobalSettings.Instance._MapPatchLODDistances[mapPatchLODLevel - 1];
                }
                maxRadiusPatches *= maxRadiusPatches;  // used only squared from here

                // The manager's result records whether items are now shown, which decides whether
                // a later -1 must destroy them.
                envItemsVisible = EnvironmentManager.ResetItemsForMinViewDistance(envManagerID, EnvironmentItems, maxRadiusPatches);
            }
        }

        protected void CreateExternalGeneralProxy(ExternalBuilding building, FastRandom generalRand, Vector3 tfPos, Quaternion tfRot, GeneralProxy gpDesc)
        {
            // Picks a replacement prefab with the shared generator and the founder faction's
            // architecture, then builds it as a nested avatar at the child's position and
            // rotation, which in turn handles that prefab's own proxies.
            Settlement s = building.Settlement;
            ArchitecturalStyle archData = s.Founder.Faction.Architecture;

            GameObject replacementPrefab = gpDesc.GetRandomReplacement(generalRand, archData);

            if (generalProxies == null)
            {
                generalProxies = new List<BuildingAvatar>();
            }
            ExtBuildingAvatar eba = new ExtBuildingAvatar(replacementPrefab, building, tfPos, tfRot);
            generalProxies.Add(eba);
        }
    }
}
