/*
 * Builds and recycles the 3D banners shown over army stacks, fleets and units, plus the unit
 * selection marker, and caches the materials they use per player. Prefabs are loaded lazily from
 * Resources on first use. Stack and fleet banners are instantiated fresh on every call, while unit
 * and mini banners and selection markers are taken from free lists and handed back to them on
 * release. Symbol materials and the unit-banner panel material are cached by player index, with
 * 1000 or 2000 added for variants, and every banner of that player shares them. ClearForNewGame
 * empties these caches but keeps the prefabs and the pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UI.Misc;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Models
{
    static class Banners
    {
        /// <summary>
        /// Stack and fleet prefabs are loaded together by LoadStackBanners, and a null check on
        /// either one triggers that load.
        /// </summary>
        private static GameObject stackBannerBase;
        private static GameObject navalStackBannerBase;
        public static Shader DefaultPoleShader;
        public static Shader FadeablePoleShader;
        public static Shader FadableBannerShader;

        /// <summary>
        /// Three pole materials shared by all stack banners, built in LoadStackBanners: near,
        /// fadable and far.
        /// </summary>
        private static Material commonPoleShaderNear;
        private static Material commonPoleShaderFadable;
        private static Material commonPoleShaderFar;

        /// <summary>
        /// Unit banner prefabs keyed by their full Resources path, e.g.
        /// "Banners/Prefabs/OE_Banner_Infantry"; LoadUnitBanners fills this when it is empty.
        /// </summary>
        private static Dictionary<String, GameObject> unitBanners = new Dictionary<string, GameObject>();
        private static GameObject defaultUnitBanner;

        /// <summary>
        /// Unit banner panel materials keyed by player index plus 1000 times the flash type, so
        /// type 0 uses the plain player index.
        /// </summary>
        private static Dictionary<int, Material> unitBannerMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// Stack symbol materials: key p.Index holds the near one, and p.Index + 1000 holds its
        /// copy at render queue 3031, which is used when far.
        /// </summary>
        private static Dictionary<int, Material> staticSymbolMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// Symbol materials for unit banners, one per player index.
        /// </summary>
        private static Dictionary<int, Material> animatedSymbolMaterials = new Dictionary<int, Material>();

        private static UnityEngine.Object selectionMarkerPrefab;

        // The purpose of this whole crapassed mess is to avoid the horrible load/instantiation hit for banners.
        // We can just repurpose banners from the free list if necessary.
        private static Dictionary<String, List<GameObject>> freeBannerLists = new Dictionary<string, List<GameObject>>();
        /// <summary>
        /// Counts instantiations only; reusing a banner from a free list leaves it unchanged.
        /// </summary>
        private static int numUnitOrMiniBanners = 0;
        /// <summary>
        /// Appended to each new stack or fleet banner's name, so both kinds share one running
        /// number.
        /// </summary>
        private static int numStackBanners = 0;

        /// <summary>
        /// Deactivated markers used as a stack: the last one released is the first one reused.
        /// </summary>
        private static List<GameObject> freeSelectionMarkers = new List<GameObject>(8);

        /// <summary>
        /// Material slots are 0 pole, 1 symbol panel, 2 symbol. The banner gets its own copy of the
        /// panel material, so later panel edits (colours, render queue, _FillAmount) stay on this
        /// banner.
        /// </summary>
        public static GameObject CreateStackBanner(Player p, bool settlement, bool isNaval)
        {
            GameObject instance;
            if (isNaval)
            {
                if (navalStackBannerBase == null)
                {
                    // Loads both prefabs and the shared pole materials, so commonPoleShaderFar
                    // below is set whichever branch ran.
                    LoadStackBanners();
                }
                instance = UnityEngine.Object.Instantiate(navalStackBannerBase) as GameObject;
                instance.name = "Fleet Banner " + numStackBanners;
            }
            else
            {
                if (stackBannerBase == null)
                {
                    LoadStackBanners();
                }
                instance = UnityEngine.Object.Instantiate(stackBannerBase) as GameObject;
                instance.name = "Stack Banner " + numStackBanners;
                // Only land stacks get the settlement extra here; for a fleet banner the
                // settlement flag has no effect.
                if (settlement)
                {
                    // Set up banner stuff
                    GameObject settlementThing = instance.GetChildByName("OE_Banner_ExtraSettlement", false);
                    settlementThing.SetActive(true);
                }
            }
            MeshRenderer rend = instance.GetComponent<MeshRenderer>();
            rend.receiveShadows = false;

            Material[] mats = rend.sharedMaterials;

            // Copy to avoid touching naval stack banner
            Material symbolMat = new Material(mats[1]);
            mats[1] = symbolMat;

            // Every banner starts on the far pole until UpdateStackBannerMaterialsForDistance
            // picks another.
            mats[0] = commonPoleShaderFar;

            // Colours the copied panel and puts the player's near symbol in slot 2, creating both
            // cached symbol materials on the player's first banner.
            SetStackBannerMaterials(mats, p);

            // The edited array must be assigned back for the renderer to use it.
            rend.sharedMaterials = mats;

            numStackBanners += 1;

            return instance;
        }

        /// <summary>
        /// Distance 0 is near, 1 is fading, and any other value, including negatives, is far. Near
        /// puts the panel at render queue 2000 with the near symbol. Far moves the panel to 3030
        /// and uses the 3031 symbol copy, so the symbol draws after the panel. Distance 1 changes
        /// only the pole and leaves the panel and symbol as the previous call set them.
        /// SetStackBannerMaterials must have run for p first, or the symbol lookup throws.
        /// </summary>
        public static void UpdateStackBannerMaterialsForDistance(GameObject banner, int distance, Player p)
        {
            MeshRenderer rend = banner.GetComponent<MeshRenderer>();
            Material[] mats = rend.sharedMaterials;
            Material oldPole = mats[0];

            if (distance == 0)
            {
                mats[0] = commonPoleShaderNear;
                mats[1].renderQueue = 2000;
                mats[2] = GetStackBannerSymbolMatForPlayer(p, false);
            }
            else if (distance == 1)
            {
                // A fresh copy on every call, so edits to it touch only this banner; the copy it
                // replaces is destroyed below.
                mats[0] = new Material(commonPoleShaderFadable);
            }
            else
            {
                mats[0] = commonPoleShaderFar;
                mats[1].renderQueue = 3030;
                mats[2] = GetStackBannerSymbolMatForPlayer(p, true);
            }

            rend.sharedMaterials = mats;

            // Only per-banner pole copies made at distance 1 are destroyed, because every stack
            // banner uses the three shared ones. Example: going from 1 to 2 destroys the copy,
            // while going from 0 to 2 destroys nothing.
            if (oldPole != null && oldPole != mats[0] && oldPole != commonPoleShaderNear && oldPole != commonPoleShaderFar && oldPole != commonPoleShaderFadable)
            {
                UnityEngine.Object.Destroy(oldPole);
            }
        }

        /// <summary>
        /// Returns an active banner of the named type, coloured for p. The name is tried as given,
        /// then with the "Banners/Prefabs/" prefix, and otherwise falls back to the infantry prefab
        /// under the pool name "Default". Example: "OE_Banner_Missile" misses, becomes
        /// "Banners/Prefabs/OE_Banner_Missile", and hits.
        /// </summary>
        public static GameObject AllocateUnitOrMiniBanner(Player p, String bannerName)
        {
            if (unitBanners.Count == 0)
            {
                LoadUnitBanners();
            }

            // Select banner to use
            GameObject unitBanner = null;
            if (!unitBanners.TryGetValue(bannerName, out unitBanner))
            {
                bannerName = "Banners/Prefabs/" + bannerName;
                if (!unitBanners.TryGetValue(bannerName, out unitBanner))
                {
                    MyDebug.Error("Units", "Can't find unit banner " + bannerName + "\nUsing default");
                    MyDebug.Error("Can't find unit banner " + bannerName + "\nUsing default"); // DEPRECATED
                    unitBanner = defaultUnitBanner;
                    bannerName = "Default";
                }
            }

            GameObject unitOrMiniBanner = null;
            List<GameObject> freeList = null;
            // Takes the last entry, so the most recently released banner is reused first.
            if (freeBannerLists.TryGetValue(bannerName, out freeList) && freeList.Count > 0)
            {
                unitOrMiniBanner = freeList[freeList.Count - 1];
                freeList.Remove(unitOrMiniBanner);
            }

            if (unitOrMiniBanner == null)
            {
                unitOrMiniBanner = UnityEngine.Object.Instantiate(unitBanner) as GameObject;
                // ReleaseUnitOrMiniBanner uses the object name as the pool key, so the name must
                // stay unchanged while the banner is in use.
                unitOrMiniBanner.name = bannerName;
                numUnitOrMiniBanners++;
            }

            // Setup banner color crap
            MeshRenderer rend = unitOrMiniBanner.GetComponent<MeshRenderer>();
            // Slots come from the prefab rather than the instance, so a reused banner is reset to
            // the prefab's materials before the cached ones go in.
            Material[] bannerMats = unitBanner.GetComponent<MeshRenderer>().sharedMaterials;
            Material symbolPanelMat;
            // Keyed by player index alone, the same key SetUnitBannerToFlashing uses for type 0.
            // So the first prefab used for a player supplies the panel base for all of that
            // player's unit banners, and a reused banner loses any flashing panel.
            if (!unitBannerMaterials.TryGetValue(p.Index, out symbolPanelMat))
            {
                symbolPanelMat = new Material(bannerMats[1]);
                symbolPanelMat.SetColor("_FactionColor", p.SymbolSet.PrimaryColor);
                symbolPanelMat.SetFloat("_FlashAmount", 0f);
                unitBannerMaterials.Add(p.Index, symbolPanelMat);
            }
            bannerMats[1] = symbolPanelMat;

            // Only prefabs with a third material slot get the animated symbol.
            if (bannerMats.Length >= 3)
            {
                Material symbolMat;
                if (!animatedSymbolMaterials.TryGetValue(p.Index, out symbolMat))
                {
                    symbolMat = CreateAnimatedSymbolMat(p, bannerMats[2]);
                }
                bannerMats[2] = symbolMat;
            }
            rend.sharedMaterials = bannerMats;

            unitOrMiniBanner.Activate();

            return unitOrMiniBanner;
        }

        /// <summary>
        /// Deactivates the banner and adds it to the free list named after it, creating that list
        /// on the first release of that name. The banner keeps its materials until it is allocated
        /// again.
        /// </summary>
        public static void ReleaseUnitOrMiniBanner(GameObject banner)
        {
            List<GameObject> freeList = null;
            if (!freeBannerLists.TryGetValue(banner.name, out freeList))
            {
                freeList = new List<GameObject>();
                freeBannerLists.Add(banner.name, freeList);
            }

            // Safe guard against crazy dead men walking
            MyDebug.Assert(!freeList.Contains(banner), "Units", "Releasing already freed banner");
            MyDebug.Assert(!freeList.Contains(banner), "Releasing already freed banner"); // DEPRECATED

            banner.Deactivate();

            freeList.Add(banner);
        }

        /// <summary>
        /// Replaces the panel material with a cached variant keyed by p.Index + type * 1000; e.g.
        /// player 3 with type 2 uses key 2003. Type 0 sets _FlashAmount 0, type 1 sets 0.3 with
        /// _FlashSpeed 4, and type 2 sets 0.6 with speed 12. Any other type gets a copy with only
        /// the colour set. The variant is built once, from whatever panel material the banner holds
        /// at that moment.
        /// </summary>
        public static void SetUnitBannerToFlashing(GameObject banner, Player p, int type)
        {
            int index = p.Index + (type * 1000);

            MeshRenderer rend = banner.GetComponent<MeshRenderer>();
            Material[] mats = rend.sharedMaterials;

            Material symbolPanelMat;
            if (!unitBannerMaterials.TryGetValue(index, out symbolPanelMat))
            {
                symbolPanelMat = new Material(mats[1]);
                symbolPanelMat.SetColor("_FactionColor", p.SymbolSet.PrimaryColor);
                if (type == 0)
                {
                    symbolPanelMat.SetFloat("_FlashAmount", 0f);
                }
                else if (type == 1)
                {
                    symbolPanelMat.SetFloat("_FlashAmount", 0.3f);
                    symbolPanelMat.SetFloat("_FlashSpeed", 4f);
                }
                else if (type == 2)
                {
                    symbolPanelMat.SetFloat("_FlashAmount", 0.6f);
                    symbolPanelMat.SetFloat("_FlashSpeed", 12f);
                }
                unitBannerMaterials.Add(index, symbolPanelMat);
            }

            mats[1] = symbolPanelMat;

            rend.sharedMaterials = mats;
        }

        /// <summary>
        /// Tilts about X by 270 minus xFacing, then yaws about Y by yFacing; yRot * wRot applies
        /// the X turn first. Example: xFacing 0 gives the same 270-degree tilt as the one-argument
        /// overload.
        /// </summary>
        public static Quaternion OrientBanner(float xFacing, float yFacing)
        {
            Quaternion yRot = Quaternion.AngleAxis(yFacing, new Vector3(0, 1, 0));
            float w = 270.0f - xFacing;
            Quaternion wRot = Quaternion.AngleAxis(w, new Vector3(1, 0, 0));
            Quaternion q = yRot * wRot;
            return q;
        }

        /// <summary>
        /// Same result as OrientBanner(0, yFacing).
        /// </summary>
        public static Quaternion OrientBanner(float yFacing)
        {
            Quaternion yRot = Quaternion.AngleAxis(yFacing, new Vector3(0, 1, 0));
            int w = 270;
            Quaternion wRot = Quaternion.AngleAxis(w, new Vector3(1, 0, 0));
            Quaternion q = yRot * wRot;
            return q;
        }

        /// <summary>
        /// The capital extra shows only when both settlement and capital are set.
        /// </summary>
        internal static void SetDataForNewStack(GameObject banner, Player player, bool settlement, bool capital)
        {
            // Set up banner stuff
            GameObject settlementExtra = banner.GetChildByName("OE_Banner_ExtraSettlement", false);           
            settlementExtra.SetActive(settlement);
            GameObject capitalExtra = banner.GetChildByName("OE_Banner_ExtraSettlementCapital", false);
            capitalExtra.SetActive(settlement && capital);

            // Recolours the panel in slot 1 and resets slot 2 to the near symbol, even when the
            // banner is currently in its far state.
            Material[] mats = banner.GetComponent<MeshRenderer>().sharedMaterials;
            SetStackBannerMaterials(mats, player);
            banner.GetComponent<MeshRenderer>().sharedMaterials = mats;
        }

        /// <summary>
        /// For banners from CreateStackBanner, slot 1 is the banner's own panel copy, so other
        /// stacks are unaffected. The fill is drawn with the filled and unfilled colours set in
        /// SetStackBannerMaterials.
        /// </summary>
        internal static void SetBannerStrength(GameObject banner, float percentage)
        {
                MeshRenderer rend = banner.GetComponent<MeshRenderer>();
                rend.sharedMaterials[1].SetFloat("_FillAmount", percentage);
        }

        /// <summary>
        /// With no leader, every role marker and pip is hidden. Otherwise inSettlement picks which
        /// set of role markers may show and hides the other set. The general marker shows when the
        /// leader is neither faction leader nor heir. Pip rows A and B show Energy and Virtue
        /// capped at five: Energy 3 lights A_01 to A_03, and Energy 7 lights all five.
        /// </summary>
        internal static void ConfigureStackForLeader(GameObject banner, Leader leader, bool inSettlement)
        {
            if (leader == null)
            {
                banner.GetChildByName("OE_Banner_ExtraLeaderSettlement", false).SetActive(false);
                banner.GetChildByName("OE_Banner_ExtraHeirSettlement", false).SetActive(false);
                banner.GetChildByName("OE_Banner_ExtraGeneralSettlement", false).SetActive(false);
                banner.GetChildByName("OE_Banner_ExtraLeader", false).SetActive(false);
                banner.GetChildByName("OE_Banner_ExtraHeir", false).SetActive(false);
                banner.GetChildByName("OE_Banner_ExtraGeneral", false).SetActive(false);

                banner.GetChildByName("OE_Banner_Attribute_A_01", false).SetActive(false);
                banner.GetChildByName("OE_Banner_Attribute_A_02", false).SetActive(false);
                banner.GetChildByName("OE_Banner_Attribute_A_03", false).SetActive(false);
                banner.GetChildByName("OE_Banner_Attribute_A_04", false).SetActive(false);
                banner.GetChildByName("OE_Banner_Attribute_A_05", false).SetActive(false);

                banner.GetChildByName("OE_Banner_Attribute_B_01", false).SetActive(false);
                banner.GetChildByName("OE_Banner_Attribute_B_02", false).SetActive(false);
                banner.GetChildByName("OE_Banner_Attribute_B_03", false).SetActive(false);
                banner.GetChildByName("OE_Banner_Attribute_B_04", false).SetActive(false);
                banner.GetChildByName("OE_Banner_Attribute_B_05", false).SetActive(false);
            }
            else
            {

                if (inSettlement)
                {
                    banner.GetChildByName("OE_Banner_ExtraLeaderSettlement", false).SetActive(leader.IsFactionLeader);
                    banner.GetChildByName("OE_Banner_ExtraHeirSettlement", false).SetActive(leader.IsFactionHeir);
                    banner.GetChildByName("OE_Banner_ExtraGeneralSettlement", false).SetActive(!(leader.IsFactionHeir || leader.IsFactionLeader));
                    banner.GetChildByName("OE_Banner_ExtraLeader", false).SetActive(false);
                    banner.GetChildByName("OE_Banner_ExtraHeir", false).SetActive(false);
                    banner.GetChildByName("OE_Banner_ExtraGeneral", false).SetActive(false);
                }
                else
                {
                    banner.GetChildByName("OE_Banner_ExtraLeaderSettlement", false).SetActive(false);
                    banner.GetChildByName("OE_Banner_ExtraHeirSettlement", false).SetActive(false);
                    banner.GetChildByName("OE_Banner_ExtraGeneralSettlement", false).SetActive(false);
                    banner.GetChildByName("OE_Banner_ExtraLeader", false).SetActive(leader.IsFactionLeader);
                    banner.GetChildByName("OE_Banner_ExtraHeir", false).SetActive(leader.IsFactionHeir);
                    banner.GetChildByName("OE_Banner_ExtraGeneral", false).SetActive(!(leader.IsFactionHeir || leader.IsFactionLeader));
                }



                banner.GetChildByName("OE_Banner_Attribute_A_01", false).SetActive(leader.Energy >= 1);
                banner.GetChildByName("OE_Banner_Attribute_A_02", false).SetActive(leader.Energy >= 2);
                banner.GetChildByName("OE_Banner_Attribute_A_03", false).SetActive(leader.Energy >= 3);
                banner.GetChildByName("OE_Banner_Attribute_A_04", false).SetActive(leader.Energy >= 4);
                banner.GetChildByName("OE_Banner_Attribute_A_05", false).SetActive(leader.Energy >= 5);

                banner.GetChildByName("OE_Banner_Attribute_B_01", false).SetActive(leader.Virtue >= 1);
                banner.GetChildByName("OE_Banner_Attribute_B_02", false).SetActive(leader.Virtue >= 2);
                banner.GetChildByName("OE_Banner_Attribute_B_03", false).SetActive(leader.Virtue >= 3);
                banner.GetChildByName("OE_Banner_Attribute_B_04", false).SetActive(leader.Virtue >= 4);
                banner.GetChildByName("OE_Banner_Attribute_B_05", false).SetActive(leader.Virtue >= 5);

            }
        }

        public static void ConfigureStackForBattle(GameObject banner, Boolean inBattle)
        {
            banner.GetChildByName("OE_Banner_GlowBattle", false).SetActive(inBattle);
        }

        /// <summary>
        /// Reuses the most recently released marker if there is one. Otherwise it instantiates the
        /// lazily loaded prefab and adds an UprightBillboard with scale fixed at 1 and reversed
        /// facing. Reused markers already carry that component.
        /// </summary>
        public static GameObject AllocateSelectionMarker()
        {
            if (freeSelectionMarkers.Count > 0)
            {
                int ind = freeSelectionMarkers.Count - 1;
                GameObject marker = freeSelectionMarkers[ind];
                freeSelectionMarkers.RemoveAt(ind);
                marker.SetActive(true);
                return marker;
            }

            if (selectionMarkerPrefab == null)
            {
                selectionMarkerPrefab = Resources.Load("Banners/Prefabs/OE_Banner_UnitSelection");
                if (selectionMarkerPrefab == null)
                {
                    MyDebug.Error("Resources", "Unable to load banner selection marker");
                }
            }

            GameObject markerInstance = UnityEngine.Object.Instantiate(selectionMarkerPrefab) as GameObject;
            Billboard bb = (Billboard)markerInstance.gameObject.AddComponent<UprightBillboard>();
            bb.minScale = 1.0f;
            bb.maxScale = 1.0f; ;
            bb.reverseFacing = true;

            return markerInstance;
        }

        /// <summary>
        /// Deactivates the marker and pools it for AllocateSelectionMarker.
        /// </summary>
        public static void ReleaseSelectionMarker(GameObject marker)
        {
            marker.SetActive(false);
            freeSelectionMarkers.Add(marker);
        }

        /// <summary>
        /// Lets the next game's players get materials built from their own colours and symbols.
        /// Banners that still hold old materials keep them until those are reassigned.
        /// </summary>
        public static void ClearForNewGame()
        {
            unitBannerMaterials.Clear();
            staticSymbolMaterials.Clear();
            animatedSymbolMaterials.Clear();
        }

        // +++++ Helpers

        static void SetStackBannerMaterials(Material[] bannerMats, Player p)
        {
            // Material setup
            Material symbolPanelMat = bannerMats[1];
            // Colours the panel material in place, so the caller must pass a panel that belongs to
            // one banner only.
            symbolPanelMat.SetColor("_FilledColor", p.SymbolSet.HelperColor);
            symbolPanelMat.SetColor("_UnfilledColor", p.SymbolSet.PrimaryColor);
            Material symbolMat;
            // On the player's first call this creates the near symbol and also its copy at render
            // queue 3031 under p.Index + 1000 for the far view.
            if (!staticSymbolMaterials.TryGetValue(p.Index, out symbolMat))
            {
                symbolMat = CreateStaticSymbolMat(p, bannerMats[2]);
                Material symbolMatWhite = new Material(symbolMat);
                symbolMatWhite.renderQueue = 3031;
                staticSymbolMaterials.Add(p.Index + 1000, symbolMatWhite);
            }

            bannerMats[2] = symbolMat;
        }

        static Material GetStackBannerSymbolMatForPlayer(Player p, bool far)
        {
            // Example: player 2 asking for far reads key 1002. The indexer throws if
            // SetStackBannerMaterials has not yet run for that player.
            int ind = p.Index;
            if (far)
            {
                ind += 1000;
            }
            return staticSymbolMaterials[ind];
        }

        static void LoadStackBanners()
        {
            // The three pole materials are derived from this prefab's slot 0 material.
            stackBannerBase = Resources.Load("Banners/Prefabs/OE_Banner_UnitStack") as GameObject;

            DefaultPoleShader = stackBannerBase.GetComponent<MeshRenderer>().sharedMaterials[0].shader;

            FadeablePoleShader = Shader.Find("Unlit/Textured Fadable");
            FadableBannerShader = Shader.Find("Banners/Unit Banner Fadable");

            MeshRenderer rend = stackBannerBase.GetComponent<MeshRenderer>();
            Material[] mats = rend.sharedMaterials;

            // Near is the prefab's material itself, fadable is a copy switched to the fadable
            // shader, and far copies fadable with _Alpha 0.
            commonPoleShaderNear = mats[0];
            commonPoleShaderFadable = new Material(mats[0]);
            commonPoleShaderFadable.shader = FadeablePoleShader;
            commonPoleShaderFar = new Material(commonPoleShaderFadable);
            commonPoleShaderFar.SetFloat("_Alpha", 0);

            navalStackBannerBase = Resources.Load("Banners/Prefabs/OE_Banner_NavalStack") as GameObject;
        }

        static void LoadUnitBanners()
        {
            // Registers the eight prefabs under their full paths; the infantry entry is the
            // fallback, and its lookup throws if it failed to load.
            LoadUnitBanner("Banners/Prefabs/OE_Banner_Infantry");
            LoadUnitBanner("Banners/Prefabs/OE_Banner_Missile");
            LoadUnitBanner("Banners/Prefabs/OE_Banner_Mounted");
            LoadUnitBanner("Banners/Prefabs/OE_Banner_Naval");
            LoadUnitBanner("Banners/Prefabs/OE_Banner_SmallShort");
            LoadUnitBanner("Banners/Prefabs/OE_Banner_SmallLong");
            LoadUnitBanner("Banners/Prefabs/OE_Banner_SmallDouble");
            LoadUnitBanner("Banners/Prefabs/OE_Banner_SmallPennant");
            defaultUnitBanner = unitBanners["Banners/Prefabs/OE_Banner_Infantry"];
        }

        static void LoadUnitBanner(String name)
        {
            // A missing prefab is logged and skipped, so allocation of that name falls back to the
            // default.
            GameObject banner = Resources.Load(name) as GameObject;
            if (banner == null)
            {
                MyDebug.Error("Units", "Can't load unit banner " + name);
                MyDebug.Error("Can't load unit banner " + name); // DEPRECATED
                return;
            }
            unitBanners.Add(name, banner);

            // Rewrites the vertex colours of the prefab's shared mesh once at load, so every
            // instance shares the prepared mesh.
            MeshFilter meshFilter = banner.GetComponent<MeshFilter>();
            PrepareMeshForAnimation(meshFilter.sharedMesh);
        }

        static Material CreateStaticSymbolMat(Player p, Material baseMat)
        {
            // Sets the secondary colour and the player's symbol texture, then caches the material
            // under p.Index. Dictionary.Add throws on a duplicate key, so callers check the cache
            // first.
            Material symbolMat = new Material(baseMat);
            symbolMat.SetColor("_FactionColor", p.SymbolSet.SecondaryColor);
            symbolMat.SetTexture("_MainTex", p.SymbolSet.BannerSymbol);
            staticSymbolMaterials.Add(p.Index, symbolMat);
            return symbolMat;
        }

        static Material CreateAnimatedSymbolMat(Player p, Material baseMat)
        {
            // Same as CreateStaticSymbolMat, but cached for unit banners.
            Material symbolMat = new Material(baseMat);
            symbolMat.SetColor("_FactionColor", p.SymbolSet.SecondaryColor);
            symbolMat.SetTexture("_MainTex", p.SymbolSet.BannerSymbol);
            animatedSymbolMaterials.Add(p.Index, symbolMat);
            return symbolMat;
        }

        static void PrepareMeshForAnimation(Mesh m)
        {
            // Stores each vertex's position in its colour. Red and blue become x and z normalised
            // over submesh 1's bounds, green is kept, and alpha is 1 for upward or flat normals
            // and 0 for downward ones.
            Vector3[] v = m.vertices;
            Color[] c = m.colors;

            int[] triangles = m.GetTriangles(1);

            Vector3[] normals = m.normals;

            float minX = Single.MaxValue;
            float maxX = Single.MinValue;
            float minZ = Single.MaxValue;
            float maxZ = Single.MinValue;

            // Bounds come from submesh 1 only; a vertex visited once per triangle reference leaves
            // the min and max unchanged.
            for (int i = 0; i < triangles.Length; i++)
            {
                Vector3 s = v[triangles[i]];
                if (s.x < minX)
                {
                    minX = s.x;
                }
                if (s.x > maxX)
                {
                    maxX = s.x;
                }
                if (s.z < minZ)
                {
                    minZ = s.z;
                }
                if (s.z > maxZ)
                {
                    maxZ = s.z;
                }
            }

            float xRange = maxX - minX;
            float zRange = maxZ - minZ;

            // Rewrites submeshes 1 and 2 when they exist. Example: with x running from -1 to 1, a
            // vertex at x 0.5 gets red 0.75. Submesh 2 vertices beyond submesh 1's bounds get
            // values outside 0 to 1.
            for (int i = 1; i <= 2; i++)
            {
                
                if (i >= m.subMeshCount)
                {
                    continue;
                }
                triangles = m.GetTriangles(i);
                for (int j = 0; j < triangles.Length; j++)
                {
                    Vector3 s = v[triangles[j]];

                    float newAX = (s.x - minX) / xRange;
                    float newAY = (s.z - minZ) / zRange;

                    Color s2 = c[triangles[j]];

                    float newB = 1;
                    if (normals[triangles[j]].y < 0)
                    {
                        newB = 0;
                    }
                    Color newColor = new Color(newAX, s2.g, newAY, newB);

                    c[triangles[j]] = newColor;
                }
            }

            // The colour array was edited as a copy and must be written back for the mesh to
            // change.
            m.colors = c;
        }
    }
}
