/*
 * Builds and runs the 3D look of one settlement. The constructor reads the settlement's
 * description proxies and creates simple objects, compound and slot buildings, wall sections,
 * banners, smoke, bridges, a world-space name tab and an icon, all hidden at first. A static
 * Active list holds every live avatar, and UpdateAllViews walks it each frame with one shared
 * camera frustum. For each avatar, UpdateView shows or hides groups of objects by distance with a
 * hysteresis band and keeps the tab facing the camera. Tree and creature placements from the
 * settlement and from each building avatar are merged into two lists, handed to EnvironmentManager
 * and AmbientManager under IDs allocated when first needed. Changing a slot building or the walls
 * rebuilds those lists, which first releases what the managers had created, and Destroy undoes
 * everything and leaves Active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using UnityEngine;
using Irrelevant.Assets.Scripts.Models;
using Neutronium;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using static Irrelevant.Assets.Scripts.Terrain.EnvironmentSet;
using Irrelevant.Assets.Scripts.CoreGame;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// Each instance belongs to one Settlement; the constructor registers it in Active and Destroy
    /// removes it and releases its objects and manager items.
    /// </summary>
    public class SettlementAvatar
    {
        /// <summary>
        /// Registry of live avatars: the constructor adds itself as its final step, Destroy removes
        /// it first, and UpdateAllViews iterates it each frame.
        /// </summary>
        public static List<SettlementAvatar> Active = new List<SettlementAvatar>();
        
        // These constants determine the distances at which the GO are made invisible
        private const float smallItemsVisibleDistance = 800f;
        /// <summary>
        /// UpdateView compares these against the camera distance minus radius. It shows a group at
        /// 95% of the value and hides it past 105%, so 1800 shows within 1710 and hides beyond
        /// 1890, and the group does not flicker near the edge.
        /// </summary>
        private const float largeBuildingVisibleDistance = 1800f;
        private const float wallVisibleDistance = 1800f;
        /// <summary>
        /// For creatures this gives a show range of 475 and a hide range of 525; they are also
        /// hidden when the bounds leave the frustum.
        /// </summary>
        private const float ambientCreaturesVisibleDistance = 500f;

        public readonly Settlement Settlement;

        //Position that garrison avatar occupies
        public Vector3 GarrisonBannerPos;
        /// <summary>
        /// Contains the desired bounds of the settlement which includes
        /// all towers and walls. Note that these bounds can be, in some cases,
        /// outside the actual map area.
        /// </summary>
        public Bounds Bounds;

        //Tracking which items are visible

        bool smallItemsVisible = false;
        /// <summary>
        /// These flags hold the state last applied, so UpdateView calls a Set method only when a
        /// threshold is crossed, and newly built parts can copy the current state.
        /// </summary>
        bool largeBuildingsVisible = false;
        bool wallsVisible = false;
        bool ambientCreaturesVisible = false;
        bool envItemsVisible = false;

        // The amount that this avatar's banner height has been adjusted from its original value
        float bannerHeightAdjustment = 0f;
        /// <summary>
        /// Merged creature list handed to AmbientManager: the settlement's own placements plus
        /// those of every compound, slot, filler and wall avatar.
        /// </summary>
        List<AmbientManager.AmbientPlacement> ambientItems;
        /// <summary>
        /// Only the settlement's own creature placements, kept apart so RebuildAmbientItemList can
        /// start each rebuild from them.
        /// </summary>
        List<AmbientManager.AmbientPlacement> ownAmbientItems;
        /// <summary>
        /// Only the settlement's own tree placements, the starting point of each
        /// RebuildEnviromentItemsList pass.
        /// </summary>
        List<ItemPlacement> ownEnvItems;

        /// <summary>
        /// Merged tree placement list passed to EnvironmentManager; it is cleared and refilled, not
        /// replaced.
        /// </summary>
        List<ItemPlacement> environmentItems;
        List<UnityEngine.GameObject> simpleItems;
        List<BuildingAvatar> wallParts;
        List<BuildingAvatar> compoundItems;
        /// <summary>
        /// Indexed by slot proxy index. Each entry holds either the random building in an empty
        /// slot or the filler piece beside a smaller facility, and may be null.
        /// </summary>
        BuildingAvatar[] slotBuildingReplacements;
        /// <summary>
        /// Indexed by slot proxy index; holds the facility building for occupied slots and null for
        /// empty ones.
        /// </summary>
        BuildingAvatar[] slotBuildings;
        List<UnityEngine.GameObject> particleSystems;
        List<UnityEngine.GameObject> banners;
        List<UnityEngine.GameObject> bridges;
        List<UnityEngine.GameObject> crossings;
        /// <summary>
        /// Loaded on the first CreateTab call and shared by all avatars after that.
        /// </summary>
        static UnityEngine.GameObject nameTabPrefab = null;
        /// <summary>
        /// Drives the general proxy, tree and creature picks in the constructor, so the order of
        /// those calls decides which item each proxy gets.
        /// </summary>
        FastRandom avtRand;
        SettlementIcon icon;
        UnityEngine.GameObject nameTab;
        UnityEngine.GameObject nameHolder;
        UnityEngine.Material tabMaterial;

        /// <summary>
        /// Subtracted from the camera distance, so the thresholds measure roughly to the settlement
        /// edge: a camera 900 away with radius 100 gives 800.
        /// </summary>
        float radius;
        /// <summary>
        /// -1 means no manager ID yet. The Rebuild methods allocate one the first time their merged
        /// list is non-empty and keep it from then on.
        /// </summary>
        int envManagerID = -1;
        int ambManagerID = -1;

        /// <summary>
        /// Starts at -1 so the first LOD value other than -1 seen by UpdateView triggers
        /// ResetEnviromentItems.
        /// </summary>
        int lastPatchLODLevel = -1;

        /// <summary>
        /// Creates every visual part hidden, then builds the merged item lists and registers in
        /// Active. The order matters: building avatars must exist before the Rebuild calls collect
        /// their trees and creatures.
        /// </summary>
        public SettlementAvatar(Settlement set)
        {
            // Avatar for settlement. 
            Settlement = set;
            CapabilityList techCaps = set.VisualCapabilities;
            SettlementDescription desc = set.SettlementDescription;
            // Seeded from the settlement's UniqueID, so each avatar built for the same settlement
            // starts from the same seed.
            avtRand = new FastRandom(set.UniqueID);
            ClimateType climate = Terrain.SMap.Current.GetClimate(set.Square);
            ArchitecturalStyle arch = set.Founder.Faction.Architecture;

            // Gives the garrison banner a position before any GarrisonBanner position proxy, read
            // further down, overrides it.
            SetDefaultBannerPos();
            
            radius = set.Base.GetRadius();            
            Rect bounds = set.Base.Bounds;
            // The box is centred on WorldPos and takes the base rectangle's width and depth with a
            // height of 1; a 120 by 80 rect gives a size of (120, 1, 80). UpdateView tests it
            // against the frustum.
            this.Bounds = new Bounds (set.WorldPos, new Vector3(bounds.xMax - bounds.xMin, 1, bounds.yMax - bounds.yMin));
            
            List<GameObject> simple = desc.GetSimpleItems();

            // Lists are created only when there is something to hold; every later method
            // null-checks them.
            if (simple.Count != 0)
                simpleItems = new List<GameObject>();
            foreach (GameObject prefab in simple)
            {
                // sets the item's materials according to the capability list.
                GameObject itm = UnityEngine.Object.Instantiate(prefab, prefab.transform.position + set.WorldPos, prefab.transform.rotation) as GameObject;
                ReplaceMaterials(itm, techCaps, climate);

                simpleItems.Add(itm);
                // Everything starts inactive; SetLargeBuilidingsVisibility turns simple items on
                // once the camera is close enough.
                itm.Deactivate();
            }
            List<GameObject> compound = desc.GetCompoundItems();
            if (compound.Count != 0)
                compoundItems = new List<BuildingAvatar>();
            foreach (GameObject prefab in compound)
            {
                // The current count is passed as the item's index, which matches its position in
                // compoundItems.
                BuildingAvatar item = new BuildingAvatar(prefab, prefab.transform, this, compoundItems.Count);
                compoundItems.Add(item);
            }

            List<ProxyRef> genProxies = desc.GetGeneralProxies();
            // compoundItems is still null here when there were no compound items, so it is created
            // before general proxies are added.
            if (genProxies.Count != 0 && compoundItems == null)
                compoundItems = new List<BuildingAvatar>();
            foreach (ProxyRef placeHolder in genProxies)
            {
                // Draws from avtRand by the founder's faction architecture, so the order of
                // general proxies changes which replacements are chosen.
                GameObject prefab = (placeHolder.Description as GeneralProxy).GetRandomReplacement(avtRand, arch);
                BuildingAvatar item = new BuildingAvatar(prefab, placeHolder.Placeholder.transform, this, compoundItems.Count);
                compoundItems.Add(item);
            }
            List<ProxyRef> treeProxies = desc.GetTreeProxies();
            // Tree placements are only recorded here; nothing is instantiated until
            // EnvironmentManager receives the merged list.
            ownEnvItems = CreateEnvironmentItemList(treeProxies, set.WorldPos, Quaternion.identity , climate, avtRand);
            envManagerID = -1;
            // Ambient item (creatures etc) setup 
            List<ProxyRef> ambProxies = desc.GetAmbientProxies();
            ownAmbientItems = CreateAmbientItemList(ambProxies, set.WorldPos, Quaternion.identity, avtRand);
            ambManagerID = -1;
            
            List<ProxyRef> bannerProxies = desc.GetBannerProxies();
            if (bannerProxies.Count != 0)
                banners = new List<GameObject>();

            foreach (ProxyRef ph in bannerProxies)
            {
                Vector3 pos = ph.Placeholder.transform.position + set.WorldPos;

                BannerProxy bpr = (ph.Description as BannerProxy);
                // Banners are created for the current owner and returned through
                // Banners.ReleaseUnitOrMiniBanner in Destroy.
                UnityEngine.GameObject banner = bpr.Create(set.Owner, pos);
                banners.Add(banner);
                banner.Deactivate();
            }

            List<ProxyRef> smokeProxies = desc.GetSmokeProxies();
            if (smokeProxies.Count != 0)
                particleSystems = new List<GameObject>();

            foreach (ProxyRef ph in smokeProxies)
            {
                Vector3 pos = ph.Placeholder.transform.position + set.WorldPos;

                ParticleProxy bpr = (ph.Description as ParticleProxy);
                UnityEngine.GameObject smoke = bpr.Create(pos);
                particleSystems.Add(smoke);
                smoke.Deactivate();
            }

            // Bridges exist only with a moat. Each goes to crossings or bridges depending on the
            // proxy's MoatCrossing flag.
            if (set.HasMoat)
            {
                List<ProxyRef> bridgeProxies = desc.GetBridgeProxies();

                foreach (ProxyRef ph in bridgeProxies)
                {
                    Transform xform = ph.Placeholder.transform;

                    GameObject itm = UnityEngine.Object.Instantiate(ph.Placeholder, xform.position + set.WorldPos, xform.rotation) as UnityEngine.GameObject;

                    // sets the bridge's material according to the capability list.
                    ReplaceMaterials(itm, techCaps, climate);

                    BridgeProxy bridgeProx = ph.Description as BridgeProxy;

                    if (bridgeProx.MoatCrossing)
                    {
                        if (crossings == null)
                            crossings = new List<GameObject>();

                        crossings.Add(itm);
                        itm.Deactivate();
                    }
                    else
                    {
                        if (bridges == null)
                            bridges = new List<GameObject>();

                        bridges.Add(itm);
                        itm.Deactivate();
                    }
                }
            }
            // w is the wall proxy index. It is matched against DamagedWallSections to pick the
            // destroyed prefab.
            List<ProxyRef> walls = desc.GetWallProxies(0);
            wallParts = new List<BuildingAvatar>();
            if (walls != null)
            {
                int wallNum = walls.Count;
                for (int w = 0; w < wallNum; w++)
                {
                    
                    ProxyRef ph = walls[w];
                    bool destroyed = Settlement.DamagedWallSections.Contains(w);
                    
                    WallProxy wllPrx = (ph.Description as WallProxy);
                    
                    WallProxy.ReplacementInfo replacement = wllPrx.GetLevelReplacement(set.WallLevel, set.WallTechLevel, set.TowerUpgradeLevel);
                    // Sections with no replacement at the current wall, tech and tower levels get
                    // no part. wallParts indices then fall behind proxy indices, and
                    // GetWallPartIndex maps between them.
                    if (replacement == null)
                    {
                        continue;
                    }
                    GameObject selection = destroyed ? replacement.DestroyedPrefab : replacement.Prefab;
                    BuildingAvatar wall = new BuildingAvatar(selection, ph.Placeholder.transform, this, wallParts.Count);
                    wallParts.Add(wall);
                }

            }

            // Any GarrisonBanner position proxy replaces the default from SetDefaultBannerPos.
            List<ProxyRef> positions = desc.GetPositionProxies();
            if (positions != null)
            {
                int posNum = positions.Count;
                for (int p = 0; p < posNum; p++)
                {
                    ProxyRef pR = positions[p];
                    PositionProxy pP = pR.Description as PositionProxy;
                    // Each GarrisonBanner proxy moves the garrison banner, so the last one in the
                    // list decides its position.
                    if (pP.Type == PositionProxy.PositionType.GarrisonBanner)
                    {
                        Vector3 pos = pR.Placeholder.transform.position;
                        pos += set.WorldPos;
                        SetNewBannerPos(pos);
                    }
                }
            }

            // Buildings
            List<ProxyRef> slotProxies = desc.GetSlotProxies();
            slotBuildingReplacements = new BuildingAvatar[slotProxies.Count];
            slotBuildings = new BuildingAvatar[slotProxies.Count];

            // A second generator with the same seed, advanced only by FillSlotBuilding.
            // ChangeSlotBuilding rebuilds it the same way to redo a single slot.
            FastRandom slotRand = new FastRandom(set.UniqueID);
            for (int slot = 0; slot < slotProxies.Count; ++slot)
            {
                // SlotUsage is indexed by slot; a null facility makes FillSlotBuilding use a
                // random building for the empty slot.
                Facility fac = Settlement.SlotUsage[slot];
                FillSlotBuilding(fac, slot, slotProxies, arch, slotRand);
            }

            // All groups start hidden, so the first UpdateView shows whatever is within range and
            // in view.
            smallItemsVisible = largeBuildingsVisible = wallsVisible = false;

            icon = new SettlementIcon(set);

            CreateTab();
            // These run after every building avatar exists, because they gather trees and
            // creatures from those avatars.
            RebuildAmbientItemList();
            RebuildEnviromentItemsList();
            // Registered last, so UpdateAllViews never visits a half-built avatar.
            Active.Add(this);
        }
        
        /// <summary>
        /// Releases everything the constructor and later changes created. Removing from Active
        /// comes first so UpdateAllViews stops visiting this avatar.
        /// </summary>
        public void Destroy()
        {
            Active.Remove(this);
            // Removes any creatures AmbientManager created for this owner.
            SetAmbientCreatureVisibility(false);
            // Environment items are released only when they are currently shown.
            if (envItemsVisible)
            {
                EnvironmentManager.OwnerDestroyed(envManagerID);
            }
            if (simpleItems != null)
            {
                foreach (GameObject itm in simpleItems)
                {
                    ObjectHelper.Destroy(itm);
                }
            }
            simpleItems = null;

            if (banners != null)
            {
                foreach (GameObject banner in banners)
                {
                    // Banners are handed back through the Banners helper instead of being
                    // destroyed directly.
                    Models.Banners.ReleaseUnitOrMiniBanner(banner);
                }
            }
            banners = null;

            if (bridges != null)
            {
                foreach (GameObject brg in bridges)
                {
                    ObjectHelper.Destroy(brg);
                }
            }
            if (crossings != null)
            {
                foreach (GameObject brg in crossings)
                {
                    ObjectHelper.Destroy(brg);
                }
            }
            bridges = null;
            crossings = null;

            if (compoundItems != null)
            {
                foreach (BuildingAvatar itm in compoundItems)
                {
                    itm.Destroy();
                }
            }
            compoundItems = null;            

            if (wallParts != null)
            {
                foreach (BuildingAvatar wall in wallParts)
                {
                    wall.Destroy();
                }
            }

            wallParts = null;

            // Entries may be null for slots with no filler or no facility, so each one is checked.
            if (slotBuildingReplacements != null)
            {
                foreach (BuildingAvatar slot in slotBuildingReplacements)
                {
                    if (slot != null)
                    {
                        slot.Destroy();
                    }
                }
            }
            slotBuildingReplacements = null;

            if (slotBuildings != null)
            {
                foreach (BuildingAvatar slot in slotBuildings)
                {
                    if (slot != null)
                    {
                        slot.Destroy();
                    }
                }
            }
            slotBuildings = null;

            if (particleSystems != null)
            {
                foreach (UnityEngine.GameObject sys in particleSystems)
                {
                    UnityEngine.Object.Destroy(sys);
                }
            }
            particleSystems = null;

            // The tab and its text object are destroyed together with the icon.
            if (icon != null)
            {
                icon.Destroy();
                UnityEngine.Object.Destroy(nameHolder);
                UnityEngine.Object.Destroy(nameTab);
                nameTab = nameHolder = null;
                icon = null;
            }
        }

        /// <summary>
        /// Filled in each frame by UpdateIconAndTab from the icon's scale and alpha.
        /// </summary>
        internal float GetBannerHeightAdjustment()
        {
            return bannerHeightAdjustment;
        }

        /// <summary>
        /// Replaces the buildings of one slot after its facility changes, then rebuilds both merged
        /// lists so the new avatars' trees and creatures are included.
        /// </summary>
        internal void ChangeSlotBuilding(Facility newFac, int slot)
        {
            if (slotBuildings[slot] != null)
            {
                slotBuildings[slot].Destroy();
                slotBuildings[slot] = null;
            }
            if (slotBuildingReplacements[slot] != null)
            {
                slotBuildingReplacements[slot].Destroy();
                slotBuildingReplacements[slot] = null;
            }
            List<ProxyRef> slotProxies = Settlement.SettlementDescription.GetSlotProxies();
            // Uses the current owner's architecture for the new building.
            ArchitecturalStyle arch = Settlement.Owner.Faction.Architecture;
            // Repeats the constructor's generator sequence up to this slot: one Next call per
            // earlier slot, so slot 3 skips three values before FillSlotBuilding draws.
            FastRandom slotRand = new FastRandom(Settlement.UniqueID);
            for (int i = 0; i < slot; i++)
                slotRand.Next();

            FillSlotBuilding(newFac, slot, slotProxies, arch, slotRand);
            RebuildAmbientItemList();
            RebuildEnviromentItemsList();
        }
        /// <summary>
        /// Rebuilds every wall part. newLevel is only checked against 0; the prefabs come from the
        /// settlement's current WallLevel, WallTechLevel and TowerUpgradeLevel.
        /// </summary>
        internal void ChangeWall(int newLevel)
        {
            if (wallParts != null)
            {
                foreach (BuildingAvatar wall in wallParts)
                {
                    wall.Destroy();
                }
            }
            // With newLevel 0, wallParts stays null, which every wall method checks before use.
            wallParts = null;
            // The creature and tree lists are rebuilt before returning, so they drop the
            // removed walls' items.
            if (newLevel == 0)
            {
                RebuildAmbientItemList();
                RebuildEnviromentItemsList();
                return;
            }

            Settlement set = Settlement;
            SettlementDescription desc = set.SettlementDescription;

            List<ProxyRef> walls = desc.GetWallProxies(0);
            wallParts = new List<BuildingAvatar>();
            if (walls != null)
            {
                for (int w = 0; w < walls.Count; w++)
                {
                    ProxyRef ph = walls[w];
                    // Damaged sections keep their destroyed prefab across the rebuild.
                    bool destroyed = Settlement.DamagedWallSections.Contains(w);
                    WallProxy wllPrx = (ph.Description as WallProxy);

                    WallProxy.ReplacementInfo replacement = wllPrx.GetLevelReplacement(set.WallLevel, set.WallTechLevel, set.TowerUpgradeLevel);
                    if (replacement == null)
                    {
                        continue;
                    }

                    GameObject selection = destroyed ? replacement.DestroyedPrefab : replacement.Prefab;
                    BuildingAvatar wall = new BuildingAvatar(selection, ph.Placeholder.transform, this, wallParts.Count);
                    wallParts.Add(wall);
                }
            }

            RebuildAmbientItemList();
            RebuildEnviromentItemsList();
            // New parts take on the current wall visibility state.
            SetWallVisibility(wallsVisible);
        }

        /// <summary>
        /// Swaps one section between its normal and destroyed prefab and keeps the wall visibility
        /// as it was. wallIndex is the proxy index; the matching wallParts index skips sections
        /// with no replacement.
        /// </summary>
        internal void SetWallPartDestroyed(int wallIndex, bool isDestroyed)
        {
            if (wallParts == null)
            {
                return;
            }

            List<ProxyRef> walls = Settlement.SettlementDescription.GetWallProxies(0);
            // Turns the proxy index into a wallParts index; with no proxy list the index is used
            // unchanged.
            int partIndex = walls != null ? GetWallPartIndex(walls, wallIndex) : wallIndex;
            // An index past the built parts is logged and ignored.
            if (partIndex >= wallParts.Count)
            {
                MyDebug.Warning("Settlements", "Attempting to change wall part index " + wallIndex + " but wall parts count is " + wallParts.Count);
                return;
            }

            if (walls != null)
            {
                ProxyRef ph = walls[wallIndex];
                WallProxy wllPrx = (ph.Description as WallProxy);
                
                WallProxy.ReplacementInfo replacement = wllPrx.GetLevelReplacement(Settlement.WallLevel, Settlement.WallTechLevel, Settlement.TowerUpgradeLevel);
                if (replacement != null)
                {
                    GameObject selection = isDestroyed ? replacement.DestroyedPrefab : replacement.Prefab;
                    // Some levels may have no destroyed prefab. The old piece is then kept.
                    if (selection == null)
                    {
                        Debugging.MyDebug.Error("Settlements", "Attempted to set wall destroyed with null proxy " + ph.Description.PrefabName);
                        return;
                    }
                    // The old part is destroyed and the new one stored at the same index, so
                    // wallParts keeps its order and indices.
                    wallParts[partIndex].Destroy();
                    BuildingAvatar wall = new BuildingAvatar(selection, ph.Placeholder.transform, this, partIndex);
                    wallParts[partIndex] = wall;
                    // The new part copies the current wall visibility state.
                    wall.SetVisible(wallsVisible);
                }
            }
        }

        /// <summary>
        /// Counts the proxies before wallIndex that have a replacement at the current levels. If
        /// proxy 1 of 0 to 3 has none, wallIndex 3 maps to part 2.
        /// </summary>
        private int GetWallPartIndex(List<ProxyRef> walls, int wallIndex)
        {
            int partIndex = 0;
            for (int w = 0; w < wallIndex && w < walls.Count; w++)
            {
                WallProxy wllPrx = (walls[w].Description as WallProxy);
                if (wllPrx.GetLevelReplacement(Settlement.WallLevel, Settlement.WallTechLevel, Settlement.TowerUpgradeLevel) != null)
                    partIndex++;
            }
            return partIndex;
        }

        /// <summary>
        /// Uses the same index mapping as SetWallPartDestroyed; an index with no matching part is
        /// ignored without a warning.
        /// </summary>
        internal void ShowWallPartDestroyedEffects(int wallIndex, bool visible)
        {
            if (wallParts != null)
            {
                List<ProxyRef> walls = Settlement.SettlementDescription.GetWallProxies(0);
                int partIndex = walls != null ? GetWallPartIndex(walls, wallIndex) : wallIndex;
                if (partIndex < wallParts.Count)
                    wallParts[partIndex].SetShowDestroyedEffects(visible);
            }
        }

        /// <summary>
        /// Stores the position and tells the garrison stack's avatar, if any, to move its banner.
        /// It also runs from the constructor, before the settlement has an avatar.
        /// </summary>
        internal void SetNewBannerPos(Vector3 pos)
        {
            GarrisonBannerPos = pos;
            if (Settlement.GarrisonStack == null) return;
            StackAvatar avt = Settlement.GarrisonStack.Avatar;
            if (avt != null)
                avt.BannerPosUpdated();


        }

        /// <summary>
        /// Upper-cases the name to match the text CreateTab writes.
        /// </summary>
        internal void ChangeName(string newName)
        {
            if (nameHolder != null)
            {
                TextMesh txt = nameHolder.GetComponent<TextMesh>();
                if (txt != null)
                {
                    txt.text = newName.ToUpper();
                }
            }
        }

        internal void ShowTab(bool toggle)
        {
            if (nameTab != null)
            {
                nameTab.SetActive(toggle);
            }
        }
        /// <summary>
        /// Turns environment proxies into placements without instantiating anything. Each local
        /// offset is rotated by worldRot and added to worldPos, so with the identity rotation,
        /// (10,0,5) at (100,0,200) becomes (110,0,205). One climate-dependent item is drawn from
        /// rand per proxy.
        /// </summary>
        public static List<ItemPlacement> CreateEnvironmentItemList(List<ProxyRef> proxyList, Vector3 worldPos, Quaternion worldRot, ClimateType ct, FastRandom rand)
        {
            List<ItemPlacement> environmentItemList = new List<ItemPlacement>();
            // The other environment features.
            foreach (ProxyRef item in proxyList)
            {
                EnvironmentProxy prox = item.Description as EnvironmentProxy;
                EnvironmentItemType itemType = prox.PickRandom(ct, rand);
                Transform xform = item.Placeholder.transform;
                Vector3 pos = worldRot * xform.localPosition + worldPos;
                Quaternion rot = worldRot * xform.localRotation;
                ItemPlacement pl = new ItemPlacement(itemType, pos, rot);
                environmentItemList.Add(pl);

            }
            return environmentItemList;
        }

        /// <summary>
        /// Same transform as CreateEnvironmentItemList. The rotated y angle is turned into a facing
        /// value through GameUtils.AngleToFacing, and one item is drawn from rand per proxy.
        /// </summary>
        internal static List<AmbientManager.AmbientPlacement> CreateAmbientItemList(List<ProxyRef> proxyList, Vector3 worldPos, Quaternion worldRot, FastRandom rand)
        {
            List<AmbientManager.AmbientPlacement> ambientItems = new List<AmbientManager.AmbientPlacement>();
            // The other ambient features.
            foreach (ProxyRef item in proxyList)
            {
                AmbientProxy prox = item.Description as AmbientProxy;
                AmbientItem itemType = prox.PickRandom(rand);
                Transform xform = item.Placeholder.transform;
                Vector3 pos = worldRot * xform.localPosition + worldPos;
                Quaternion rot = worldRot * xform.localRotation;
                float facing = GameUtils.AngleToFacing(rot.eulerAngles.y);
                AmbientManager.AmbientPlacement placement = new AmbientManager.AmbientPlacement() { Item = itemType, Pos = pos, Facing = facing };

                ambientItems.Add(placement);

            }
            return ambientItems;
        }

        /// <summary>
        /// Walks the object and all its children recursively. Each material first gets any tech
        /// replacement, then the climate check runs on the result. Renderer.sharedMaterials returns
        /// an array copy, so edits take effect only when assigned back, which happens only when
        /// something changed.
        /// </summary>
        public static void ReplaceMaterials(UnityEngine.GameObject b, CapabilityList caps, ClimateType ct)
        {
            MeshRenderer mr = b.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                Material[] mats = mr.sharedMaterials;
                bool changed = false;
                for (int m = 0; m < mats.Length; m++)
                {
                    Material replace;
                    replace = TechDependentMaterial.GetReplacementMaterial(mats[m], caps);
                    if (replace != null)
                    {
                        mats[m] = replace;
                        changed = true;
                    }

                    replace = AutoClimateMaterial.CheckClimateMaterials(mats[m], ct);
                    if (replace != null)
                    {
                        mats[m] = replace;
                        changed = true;
                    }
                }
                if (changed)
                {
                    mr.sharedMaterials = mats;
                }

            }
            foreach (Transform child in b.transform)
            {
                ReplaceMaterials(child.gameObject, caps, ct);
            }
        }
        /// <summary>
        /// Computes the main camera's frustum planes once per frame and shares them across every
        /// active avatar.
        /// </summary>
        public static void UpdateAllViews(float deltaRealTime)
        {
            UnityEngine.Camera c = Camera.main;
            Plane[] frustrumPlanes = GeometryUtility.CalculateFrustumPlanes(c);
            foreach (var set in Active)
            {
                set.UpdateView(deltaRealTime, frustrumPlanes);
            }
        }

        /// <summary>
        /// Used to check if the tab or icon of the settlement is active and visible. This is used to check
        /// if the user actually clicked on an icon or tab. The nameTab is still activated when the settlement GameObject
        /// is not visible, so the MeshRenderer.isVisible property is also checked.
        /// </summary>
        /// <returns>true if the tab transform is active in hierarchy and its mesh renderer is visible/false otherwise</returns>
        public bool TabOrIconVisible()
        {
            if (nameTab != null && nameTab.activeInHierarchy)
            {
                if (nameTab.GetComponent<MeshRenderer>().isVisible)
                    return true;
            }
            if (icon != null && icon.Visible)
                return true;

            return false;
        }
        /// <summary>
        /// Having a collider as a parameter allows this to be used to check for if the collider
        /// refers to the tab of the settlement. This is currently the only world object with a tab
        /// so there is no other reason to implement this type of search. If that changes, then 
        /// this function can be made more general.
        /// </summary>
        /// <param name="col">the collider being searched for</param>
        /// <returns>null if a settlement does not have a collider that matches, the SettlementAvatar 
        /// whose collider refers to the tab that has the given collider otherwise</returns>
        public static SettlementAvatar GetAvatarWithCollider(Collider col)
        {
            // Searches Settlement.Settlements, not Active, skipping settlements without an avatar.
            foreach (Settlement set in Settlement.Settlements)
            {
                if (set.Avatar != null)
                {
                    GameObject go = set.Avatar.nameTab;
                    // Inactive tabs are skipped, so a hidden tab can never match the collider.
                    if (go.activeInHierarchy)
                    {
                        Collider mycol = go.GetComponent<Collider>();
                        if (mycol == col)
                        {
                            return set.Avatar;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the avatar or avatars for one slot and stores them in the slot arrays; any
        /// entries already there must be destroyed before the call, as ChangeSlotBuilding does.
        /// </summary>
        public void FillSlotBuilding(Facility newFac, int slot, List<ProxyRef> slotProxies, ArchitecturalStyle arch, FastRandom slotRand)
        {
            BuildingAvatar slt = null;
            if (newFac != null)
            {
                // Handles building slots with facilities
                Vector3 adjustSlotPos = Vector3.zero;
                BuildingSlotProxy bSP = (slotProxies[slot].Description as BuildingSlotProxy);
                // A slot larger than the facility gets a filler piece, and the facility is shifted
                // within the slot.
                if (bSP.Level > newFac.Type.SlotSize)
                {
                    Vector3 pos = Vector3.zero;
                    // The difference is taken as Level minus SlotSize and passed on as it stands.
                    int numPieces = bSP.Level - newFac.Type.SlotSize;
                    // A level 2 slot shifts by (2,0,-2). A level 3 slot holding a size 2 facility
                    // shifts by (4,0,-4). Other combinations, such as level 3 with size 1, keep no
                    // offset but still get a filler.
                    if (bSP.Level == 2)
                    {
                        pos = new Vector3(2, 0, -2);
                    }
                    else if (bSP.Level == 3 && newFac.Type.SlotSize == 2)
                    {
                        pos = new Vector3(4, 0, -4);
                    }
                    // The offset is turned by the placeholder's rotation, so the shift follows the
                    // slot's orientation.
                    adjustSlotPos = slotProxies[slot].Placeholder.transform.rotation * pos;
                    GameObject proxyFillerPrefab = bSP.GetFillerPrefab(arch, numPieces);
                    // With no filler prefab for this architecture and piece count, the facility is
                    // still shifted but nothing fills the gap.
                    if (proxyFillerPrefab != null)
                    {
                        Vector3 proxyFillerPos = slotProxies[slot].Placeholder.transform.position;
                        Quaternion proxyFillerRot = slotProxies[slot].Placeholder.transform.rotation;
                        BuildingAvatar proxyFiller = new BuildingAvatar(proxyFillerPrefab, proxyFillerPos, proxyFillerRot,
                            this, slot, Settlement.UniqueID);
                        slotBuildingReplacements[slot] = proxyFiller;
                    }
                }
                GameObject sltPrefab = newFac.Type.GetPrefab(arch);
                Vector3 fillerPos = slotProxies[slot].Placeholder.transform.position + adjustSlotPos;
                Quaternion fillerRot = slotProxies[slot].Placeholder.transform.rotation;
                slt = new BuildingAvatar(sltPrefab, fillerPos, fillerRot, this, slot, Settlement.UniqueID);
                slotBuildings[slot] = slt;

                // move on the cyclical random class for consistency with other uniquely determined objects.
                slotRand.Next();
            }
            else
            {
                // Handles building slots without facilities
                BuildingSlotProxy bSP = (slotProxies[slot].Description as BuildingSlotProxy);
                // Empty slots draw a random building from slotRand by architecture.
                GameObject selection = bSP.GetRandomReplacement(slotRand, arch);
                slt = new BuildingAvatar(selection, slotProxies[slot].Placeholder.transform, this, slot);
                slotBuildingReplacements[slot] = slt;
            }
            // Slots refilled while buildings are already shown are made visible here, and their
            // minor parts follow the small-item state. During the constructor this flag is false,
            // so nothing is shown yet.
            if (largeBuildingsVisible)
            {
                slt.SetVisible(true);
                slt.SetMinorPartsVisible(smallItemsVisible);
            }
        }

        private void SetDefaultBannerPos()
        {
            // set banner pos
            Vector3 pos = Settlement.WorldPos;
            // Places the banner 18 units above the terrain height at the settlement centre.
            float height = HeightMapManager.GetHeightAtPoint(pos.x, pos.z);

            float adjust = 18f;

            float height2 = height + adjust;
            pos.y = height2;

            SetNewBannerPos(pos);
        }

        private void CreateTab()
        {
            // The prefab is loaded once and cached in the static field for later avatars.
            if (nameTabPrefab == null)
            {
                nameTabPrefab = Resources.Load("UI/Prefabs/OE_UI_SettlementTab") as UnityEngine.GameObject;
                if (nameTabPrefab == null)
                {
                    MyDebug.Error("Resources", "Unable to load name tab prefab for settlement");
                }
            }
            nameTab = UnityEngine.Object.Instantiate(nameTabPrefab) as UnityEngine.GameObject;
            // Places the tab on the NoGlobalFog layer.
            nameTab.layer = LayerMask.NameToLayer("NoGlobalFog");

            Material[] mats = nameTab.GetComponent<MeshRenderer>().sharedMaterials;
            // Set tab color to faction color
            tabMaterial = Settlement.Owner.SymbolSet.GetPrimaryColorMat(mats[3]);
            // Render queues 3035 for the tab and 3036 for its text make the text draw after the
            // tab body.
            tabMaterial.renderQueue = 3035;

            // Slots 0 to 2 all share one primary-coloured variant of the prefab's slot 2 material.
            Material[] tabMats = new Material[4];
            tabMats[3] = tabMaterial;
            Material metalMat = Settlement.Owner.SymbolSet.GetPrimaryColorMat(mats[2]);
            metalMat.renderQueue = 3035;
            tabMats[2] = metalMat;
            tabMats[1] = metalMat;
            tabMats[0] = metalMat;

            nameTab.GetComponent<MeshRenderer>().sharedMaterials = tabMats;
            nameHolder = ObjectHelper.GetChildByName(nameTab, "Text", false);
            MeshRenderer meshRenderer = nameHolder.GetComponent<MeshRenderer>();
            TextMesh txt = nameHolder.GetComponent<TextMesh>();
            // The text starts as the settlement name in upper case, as ChangeName also writes it.
            txt.text = Settlement.Name.ToUpper();
            Material txtMat = Settlement.Owner.SymbolSet.GetSecondaryColorMat(meshRenderer.sharedMaterial);
            txtMat.renderQueue = 3036;
            meshRenderer.sharedMaterial = txtMat;
            // Gives the tab a starting position; UpdateIconAndTab replaces it once the garrison
            // avatar can supply one.
            PositionNameTab();
        }

        /// <summary>
        /// Puts the tab 50 units above the settlement's world position.
        /// </summary>
        private void PositionNameTab()
        {
            Vector3 tabPos = Settlement.WorldPos;

            tabPos.y += 50;

            nameTab.transform.position = tabPos;
        }


        /// <summary>
        /// Runs once per frame for each active avatar. It applies each group's hysteresis,
        /// refreshes environment items when the map patch LOD changes, and then updates the icon
        /// and tab.
        /// </summary>
        private void UpdateView(float deltaRealTime, Plane[] frustum)
        {
            Camera camera = Camera.main;
            Transform camTrans = camera.transform;
            float d2c = (camTrans.position - Settlement.WorldPos).magnitude; //distance from settlement to camera
            // d2c can be negative when the camera is inside the radius, which keeps every group in
            // range.
            d2c -= radius; //effective distance from settlement

            // The frustum test only gates showing; buildings, walls and small items are hidden by
            // distance alone.
            bool isVisible = GeometryUtility.TestPlanesAABB(frustum, Bounds);
            //Small items - banners, small details, minor bulding parts
            if (smallItemsVisible)
            {
                if (d2c > smallItemsVisibleDistance * 1.05f)
                {
                    SetSmallItemsVisibility(false);
                }
            }
            else
                if (isVisible && d2c <= smallItemsVisibleDistance * 0.95f)
                {
                    SetSmallItemsVisibility(true);
                }

            //Large buildings - main body only
            if (largeBuildingsVisible)
            {
                // Buildings and walls are hidden only when the icon is fully opaque, so they stay
                // until the icon has taken their place.
                if (d2c > largeBuildingVisibleDistance * 1.05f && icon.Alpha == 1)
                {
                    SetLargeBuilidingsVisibility(false);
                }
            }
            else
                if (isVisible && d2c <= largeBuildingVisibleDistance * 0.95f)
                {
                    SetLargeBuilidingsVisibility(true);
                }

            //Wall visibility

            if (wallsVisible)
            {
                if (d2c > wallVisibleDistance * 1.05f && icon.Alpha == 1)
                {
                    SetWallVisibility(false);
                }
            }
            else
                if (isVisible && d2c <= wallVisibleDistance * 0.95f)
                {
                    SetWallVisibility(true);
                }

            //Ambient creatures visibility

            if (ambientCreaturesVisible)
            {
                // Unlike the other groups, creatures are also hidden as soon as the bounds leave
                // the frustum.
                if (!isVisible || d2c > ambientCreaturesVisibleDistance * 1.05f)
                {
                    SetAmbientCreatureVisibility(false);
                }
            }
            else
                if (isVisible && d2c <= ambientCreaturesVisibleDistance * 0.95f)
                {
                    SetAmbientCreatureVisibility(true);
                }

            //Environment - optimized with regard to map patches lod
            if (envManagerID != -1)
            {
                // Skipped until the environment list has been given a manager ID.
                int lod_level = MapPatch.GetCurrentLODLevel(Settlement.Square);
                if (lod_level != lastPatchLODLevel)
                {
                    ResetEnviromentItems(lod_level);
                    lastPatchLODLevel = lod_level;
                }
            }

            UpdateIconAndTab(deltaRealTime, d2c);

        }

        /// <summary>
        /// Updates the icon with the distance, sets the banner height adjustment, and orients the
        /// name tab toward the camera when the tab is active.
        /// </summary>
        private void UpdateIconAndTab(float deltaRealTime, float d2c)
        {
            icon.Update(deltaRealTime, d2c);

            if (!nameTab.IsActive())
                return;

            Camera camera = Camera.main;
            Transform camTrans = camera.transform;
            Vector3 cameraFlat = Settlement.WorldPos - camTrans.position;

            // Projects the vector from the camera to the settlement onto the camera's forward
            // axis. When the camera looks down, its y component is the negative vertical drop
            // along that axis.
            Vector3 downSlope = camTrans.forward * Vector3.Dot(cameraFlat, camTrans.forward);

            float xangle = camTrans.eulerAngles.x;

            // xlimit is half the drop minus 10, never below 0. A drop of 100 gives 40, and a drop
            // under 20 gives 0.
            float xlimit = Mathf.Max(-downSlope.y * 0.5f - 10, 0);

            Utils.ClampMax(ref xangle, xlimit);


            // Alpha 0 gives no adjustment. Otherwise, for example, scale 10 and alpha 0.5 give
            // 0.95 × 10 × 0.5 = 4.75.
            if (icon.Alpha == 0)
            {
                bannerHeightAdjustment = 0;
            }
            else
            {
                bannerHeightAdjustment = 0.95f * icon.Scale * icon.Alpha;
            }

            if (nameTab.IsActive())
            {
                Transform nameTabXform = nameTab.transform;


                // Without a garrison stack or its avatar, the tab position cannot be computed, so
                // the error is logged and the tab is left where it is.
                if (Settlement.GarrisonStack == null || Settlement.GarrisonStack.Avatar == null)
                {
                    if (Settlement.GarrisonStack == null)
                    {
                        MyDebug.Error("Settlements", "Settlement has no garrison stack " + this.Settlement);
                    }
                    else
                    {
                        MyDebug.Error("Settlements", "Garrison Stack has no avatar " + this.Settlement);
                    }
                    return;
                }
                float size;
                Vector3 newPos;

                Settlement.GarrisonStack.Avatar.GetTabPositioningInfo(out newPos, out size);
                nameTabXform.position = newPos;
                // The tab is scaled to 40% of the size reported by the garrison avatar.
                float scale = size * .4f;
                nameTabXform.localScale = new Vector3(scale, scale, scale);

                float angle = -xangle;
                // Adding 180 degrees to the camera yaw turns the tab's forward away from the
                // camera, and the x rotation tilts it by the negated camera pitch.
                float angle2 = 180 + camTrans.eulerAngles.y;

                Quaternion first = Quaternion.AngleAxis(angle2, new Vector3(0, 1, 0));
                Quaternion second = Quaternion.AngleAxis(angle, new Vector3(1, 0, 0));
                Quaternion rotation = first * second;
                nameTabXform.rotation = rotation;

                // Moves the tab one unit along its rotated forward axis.
                nameTabXform.position += rotation * Vector3.forward;
            }
        }

        /// <summary>
        /// Small items are banners, smoke and the minor parts of every building avatar; main bodies
        /// are left to SetLargeBuilidingsVisibility.
        /// </summary>
        private void SetSmallItemsVisibility(bool visible)
        {
            if (banners != null)
            {
                foreach (UnityEngine.GameObject banner in banners)
                {
                    banner.Activate(visible);
                }
            }
            if (compoundItems != null)
            {
                foreach (BuildingAvatar itm in compoundItems)
                {
                    itm.SetMinorPartsVisible(visible);
                }
            }
            if (slotBuildingReplacements != null)
            {
                foreach (BuildingAvatar slot in slotBuildingReplacements)
                {
                    if (slot != null)
                    {
                        slot.SetMinorPartsVisible(visible);
                    }
                }
            }
            if (wallParts != null)
            {
                foreach (BuildingAvatar wall in wallParts)
                {
                    wall.SetMinorPartsVisible(visible);
                }
            }
            if (slotBuildings != null)
            {
                foreach (BuildingAvatar slot in slotBuildings)
                {
                    if (slot != null)
                    {
                        slot.SetMinorPartsVisible(visible);
                    }
                }
            }
            if (particleSystems != null)
            {
                foreach (UnityEngine.GameObject sys in particleSystems)
                {
                    sys.Activate(visible);
                }
            }

            smallItemsVisible = visible;
        }

        /// <summary>
        /// Main bodies of all buildings, plus simple items and bridges.
        /// </summary>
        private void SetLargeBuilidingsVisibility(bool visible)
        {
            if (simpleItems != null)
            {
                foreach (UnityEngine.GameObject itm in simpleItems)
                {
                    ObjectHelper.SetActive(itm, visible);
                }

            }
            if (compoundItems != null)
            {
                foreach (BuildingAvatar itm in compoundItems)
                {
                    itm.SetVisible(visible);
                }

            }
            if (slotBuildingReplacements != null)
            {
                foreach (BuildingAvatar slot in slotBuildingReplacements)
                {
                    if (slot != null)
                    {
                        slot.SetVisible(visible);
                    }
                }
            }
            if (bridges != null)
            {
                foreach (UnityEngine.GameObject brg in bridges)
                {
                    // Bridges and crossings only appear while the settlement has a moat.
                    ObjectHelper.SetActive(brg, visible && Settlement.HasMoat);
                }
            }
            if (crossings != null)
            {
                foreach (UnityEngine.GameObject brg in crossings)
                {
                    ObjectHelper.SetActive(brg, visible && Settlement.HasMoat);
                }
            }

            if (slotBuildings != null)
            {
                foreach (BuildingAvatar slot in slotBuildings)
                {
                    if (slot != null)
                    {
                        slot.SetVisible(visible);
                    }

                }
            }

            largeBuildingsVisible = visible;
        }
        private void SetAmbientCreatureVisibility(bool visible)
        {
            // The manager is called only with an ID and on a real change; the flag is updated
            // either way.
            if (ambManagerID != -1 && visible != ambientCreaturesVisible)
            {
                if (visible)
                {
                    AmbientManager.CreateItems(ambientItems, ambManagerID);
                }
                else
                {
                    AmbientManager.OwnerDestroyed(ambManagerID);
                }
            }
            ambientCreaturesVisible = visible;
        }

        /// <summary>
        /// Merges the settlement's own creatures with those of compound, filler, wall and slot
        /// avatars, in that order.
        /// </summary>
        private void RebuildAmbientItemList()
        {
            // Creatures already created from the old list are removed first. UpdateView shows the
            // new list once the camera is within 475 and the bounds are in view.
            if (ambientCreaturesVisible)
            {
                SetAmbientCreatureVisibility(false);
            }
            if (ambientItems == null)
                ambientItems = new List<AmbientManager.AmbientPlacement>();
            else
                ambientItems.Clear();
            ambientItems.AddRange(ownAmbientItems);
            if (compoundItems != null)
            {

                foreach (BuildingAvatar b in compoundItems)
                {
                    if (b.AmbientItems != null && b.AmbientItems.Count != 0)
                    {
                        ambientItems.AddRange(b.AmbientItems);
                    }
                }
            }
            if (slotBuildingReplacements != null)
                foreach (BuildingAvatar slot in slotBuildingReplacements)
                {
                    if (slot != null && slot.AmbientItems != null && slot.AmbientItems.Count != 0)
                    {
                        ambientItems.AddRange(slot.AmbientItems);
                    }
                }
            if (wallParts != null)
            {
                foreach (BuildingAvatar wall in wallParts)
                {
                    if (wall.AmbientItems != null && wall.AmbientItems.Count != 0)
                    {
                        ambientItems.AddRange(wall.AmbientItems);
                    }
                }
            }
            if (slotBuildings != null)
            {
                foreach (BuildingAvatar slot in slotBuildings)
                {
                    if (slot != null && slot.AmbientItems != null && slot.AmbientItems.Count != 0)
                    {
                        ambientItems.AddRange(slot.AmbientItems);
                    }
                }
            }

            // An ID is taken only when there is something to place, and kept from then on.
            if (ambManagerID == -1 && ambientItems.Count != 0)
            {
                ambManagerID = AmbientManager.GetNextID();
            }
        }

        /// <summary>
        /// Resets the environments items based on a new lod level.
        /// </summary>
        private void ResetEnviromentItems(int mapPatchLOD)
        {
            // LOD -1 releases any items shown and leaves them off.
            if (mapPatchLOD == -1)
            {
                if (envItemsVisible)
                {
                    EnvironmentManager.OwnerDestroyed(envManagerID);
                    envItemsVisible = false;
                }
            }
            else
            {
                float viewDistance = 0f;
                // LOD n uses entry n-1 of the distance table, capped at the last entry, so LOD 3
                // with two entries uses index 1. LOD 0 keeps 0.
                if (mapPatchLOD > 0)
                {
                    int index = mapPatchLOD - 1;
                    if (index >= TerrainGlobalSettings.Instance._MapPatchLODDistances.Length)
                    {
                        index = TerrainGlobalSettings.Instance._MapPatchLODDistances.Length - 1;
                    }
                    viewDistance = TerrainGlobalSettings.Instance._MapPatchLODDistances[index];
                }
                // The distance is squared before it is passed on, so 200 becomes 40000.
                viewDistance *= viewDistance;
                // The manager's return value becomes the visible flag that Destroy and
                // RebuildEnviromentItemsList check.
                envItemsVisible = EnvironmentManager.ResetItemsForMinViewDistance(envManagerID,
                    environmentItems, viewDistance);
            }
        }

        private void RebuildEnviromentItemsList()
        {
            // Items already shown are released before the list changes. lastPatchLODLevel is
            // reset here so the next UpdateView brings them back.
            if (envItemsVisible)
            {
                EnvironmentManager.OwnerDestroyed(envManagerID);
                envItemsVisible = false;
                lastPatchLODLevel = -1;
            }
            // The same list instance is cleared and refilled.
            if (environmentItems == null)
                environmentItems = new List<ItemPlacement>();
            else
                environmentItems.Clear();
            // Starts from the settlement's own trees, then adds each avatar's items in the same
            // order as the creature list.
            environmentItems.AddRange(ownEnvItems);
            // Handle contained compound items
            if (compoundItems != null)
            {
                foreach (BuildingAvatar b in compoundItems)
                {
                    if (b.EnvironmentItems != null && b.EnvironmentItems.Count != 0)
                    {
                        environmentItems.AddRange(b.EnvironmentItems);
                    }
                }
            }

            // Handle additional envs in building slots which are not facilities
            if (slotBuildingReplacements != null)
                foreach (BuildingAvatar slot in slotBuildingReplacements)
                {
                    if (slot != null && slot.EnvironmentItems != null && slot.EnvironmentItems.Count != 0)
                    {
                        environmentItems.AddRange(slot.EnvironmentItems);
                    }
                }

            // Handle wall parts
            if (wallParts != null)
            {
                foreach (BuildingAvatar wall in wallParts)
                {
                    if (wall.EnvironmentItems != null && wall.EnvironmentItems.Count != 0)
                    {
                        environmentItems.AddRange(wall.EnvironmentItems);
                    }
                }
            }

            // Handle slot building facility damage affecting environment item list
            if (slotBuildings != null)
            {
                foreach (BuildingAvatar slot in slotBuildings)
                {
                    if (slot != null && slot.EnvironmentItems != null && slot.EnvironmentItems.Count != 0)
                    {
                        environmentItems.AddRange(slot.EnvironmentItems);
                    }
                }
            }

            // An ID is allocated only once the list has items. Until then UpdateView skips
            // environment handling.
            if (envManagerID == -1 && environmentItems.Count != 0)
            {
                envManagerID = EnvironmentManager.GetNextID();
            }
        }

        /// <summary>
        /// The flag is stored even when there are no parts, so ChangeWall can apply it to parts
        /// built later.
        /// </summary>
        private void SetWallVisibility(bool visible)
        {
            wallsVisible = visible;
            if (wallParts != null)
            {
                foreach (BuildingAvatar wall in wallParts)
                {
                    wall.SetVisible(visible);
                }
            }
        }
    }
}
