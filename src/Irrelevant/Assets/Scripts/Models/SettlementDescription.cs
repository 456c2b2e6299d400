using UnityEngine;
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.Models
{
    /*
    This value object contains a static description of a settlement. This includes
    the layout of the walls and buildings, lists of the proxies that can then be
    detached to create instances, the positions of the gates, and so on.

    This also keeps track of the upgrade path from this settlement - if any - and
    includes the information needed to display this settlement in the
    encyclopedia screen.
    */
    public class SettlementDescription : SerializeByID
    {
        // BASIC DATA FIELDS

        public const int NumWallLevels = 4; // no wall, wooden, mud, stone
        public const int NumTowerUpgrades = 2;
        public const int NumWallTechLevels = 2;
        public int NumSlotBuildingsAllowed;
        public int Index { get; private set; }
        public String ScreenName { get; private set; }
        public String PrefabName { get; private set; }
        public int Level { get; protected set; }
        public String NextLevelName { get; protected set; }
        /// <summary>
        /// Index 0 is always the garrison entry at offset (0,0), added by the constructor; gate
        /// entries follow in the order of Gates, so gate i sits at index i + 1.
        /// </summary>
        public List<RecruitmentLocation> RecruitmentLocations = new List<RecruitmentLocation>();
        public List<Gate> Gates = new List<Gate>();
        public List<SPos> CoveredHexes = new List<SPos>(); // positions of hexes covered by this city

        private WallLevelDescription[] wallLevels = new WallLevelDescription[NumWallLevels];

        // SPECIFIC ITEMS IN THE LAYOUT
        // Some buildings have specific requirements regarding location. Prime
        // examples are the Catherdral, which
        // can only be built in the temple slot, and the faction-unique Palace.

        private int templeSlotIndex = -1;
        private int palaceSlotIndex = -1;
        public MeshLevelOfDetail NearFarLOD;
        public MeshLevelOfDetail DistantLOD;

        /*
         * MATERIAL CONTENT OF A SETTLEMENT DESCRIPTION
         * 
         * The basic material contents of a settlement is specified by the prefab name.
         * This prefab contains placeholders for buildings (by type, not a specific
         * instance), walls (by wall level, not fortification or defense), roads, dirt
         * earth, moats, fields, and so on.
         *
         * The material details of a SettlementDescription do NOT contain detailed
         * information about the player's specific buildings, paid and purchased upgrades,
         * fortification level, defense level, and so on. Those are maintained by the
         * SettlementState instance paired with a settlement.
         * 
         * In general, these fields are write-once, and shared by all settlements built using
         * this SettlementDescription. The values are set in two stages. First, in ReadData,
         * the simple operations - reading scalar values, assigning fields to the right row in
         * lookup tables - are performed. Then CreatePartLists decomposes the prefab and fills
         * these fields, which are left in this state thereafter; no tests are performed to
         * change them afterward.
         */
        private GameObject prefab;
        private List<ProxyRef> treeProxies;
        private List<ProxyRef> ambientProxies;
        private List<ProxyRef> smokeProxies;
        private List<ProxyRef>[] wallProxies;
        private List<ProxyRef> bridgeProxies;
        private List<ProxyRef> bannerProxies;
        private List<ProxyRef> positionProxies;
        private List<ProxyRef> statusProxies;
        private List<ProxyRef> slotProxies;
        private List<ProxyRef> generalProxies;
        private List<GameObject> simpleItems;
        private List<GameObject> compoundItems;
        private bool itemsInitialized = false;

        //  -- ICON RELATED --
        //  These are the values needed to create the in-game UI icon for this settlement.
        //  If the icon prefab is not null, we know we have already built it. These are
        //  used in the encyclopedia screen.

        private Texture2D iconTex = null;
        private string iconName;
        private Material iconMat = null;
        private GameObject iconPrefab = null;

        // TABLE OF SINGLETONS

        public static readonly Dictionary<string, SettlementDescription> Models
            = new Dictionary<string, SettlementDescription>();
        public static readonly List<BaseSpec> BaseSpecs = new List<BaseSpec>();
        private static Dictionary<string, GameObject> fillerPrefabs
            = new Dictionary<string, GameObject>();

        // -- CONSTRUCTOR

        private SettlementDescription(IXMLNode xr, int index)
        {
            // The order matters: ReadData must fill Gates, wall levels and PrefabName before
            // CreatePartLists reads the prefab and resolves gate positions, and the recruitment
            // list is built from the final Gates list.
            this.Index = index;
            ReadData(xr);
            CreatePartLists();

            // The garrison goes in first so that it keeps index 0 whatever the number of gates.
            RecruitmentLocations.Add(new RecruitmentLocation());
            foreach (Gate g in Gates)
            {
                RecruitmentLocations.Add(new RecruitmentLocation(g));
            }
        }

        public List<ProxyRef> GetTreeProxies()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return treeProxies;
        }

        public List<ProxyRef> GetAmbientProxies()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return ambientProxies;
        }

        public List<ProxyRef> GetSmokeProxies()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return smokeProxies;
        }

        public List<ProxyRef> GetWallProxies(int wallLevel)
        {
            // Only the upper bound is asserted; a negative level fails on the array access itself.
            MyDebug.Assert(wallLevel < NumWallLevels, "Wall level out of range");

            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return wallProxies[wallLevel];
        }

        public List<ProxyRef> GetBridgeProxies()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return bridgeProxies;
        }

        public List<ProxyRef> GetBannerProxies()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return bannerProxies;
        }

        public List<ProxyRef> GetPositionProxies()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return positionProxies;
        }

        public List<ProxyRef> GetStatusProxies()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return statusProxies;
        }

        public List<ProxyRef> GetSlotProxies()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return slotProxies;
        }

        public List<ProxyRef> GetGeneralProxies()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return generalProxies;
        }

        public List<GameObject> GetSimpleItems()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return simpleItems;
        }

        public List<GameObject> GetCompoundItems()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return compoundItems;
        }
        
        // -- BASIC ACCESSORS

        internal int GetPalaceSlotIndex()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return palaceSlotIndex;
        }

        internal int GetTempleSlotIndex()
        {
            if (!itemsInitialized)
            {
                CreatePartLists();
            }

            return templeSlotIndex;
        }

        public BaseSpec GetFlatBase(int wallLevel)
        {
            // Only the upper bound is asserted; a negative level fails on the array access. A
            // level that had no WallLevel element has a null entry here.
            MyDebug.Assert(wallLevel < NumWallLevels, "Wall level out of range");
            return wallLevels[wallLevel].Base;
        }

        public BaseSpec GetMoatBase(int wallLevel)
        {
            MyDebug.Assert(wallLevel < NumWallLevels, "Wall level out of range");
            return wallLevels[wallLevel].MoatBase;
        }

        public GameObject GetIconPrefab()
        {
            // The material and prefab are built on first request and reused afterwards. A missing
            // material is reported, but the icon is still created with a null material.
            if (iconPrefab == null)
            {
                iconMat = Resources.Load(iconName, typeof(Material)) as Material;
                if (iconMat == null)
                {
                    MyDebug.Error("Resources", "Settlement icon material not found " + iconName);
                }

                iconPrefab = IconHelper.CreateVerticalIconPrefab(ID + " Icon", iconMat);
            }

            return iconPrefab;
        }

        public static SettlementDescription FindFromID(string id)
        {
            SettlementDescription m = null;
            // TryGetValue leaves m null when the ID is unknown, so callers get null rather than an
            // exception.
            Models.TryGetValue(id, out m);
            return m;
        }

        /// <summary>
        /// The serialization lookup is registered before the resource is read, so that IDs can be
        /// resolved through FindFromID.
        /// </summary>
        public static void ReadData()
        {
            SetSerializtionData(typeof(SettlementDescription), "SettlementDescription", FindFromID);
            ReadDataFromResource("XML/Settlements");
        }

        public static bool ReadDataFromResource(string resourceName)
        {
            return XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
        }

        internal static GameObject GetFillerPrefab(string fillerName)
        {
            GameObject fPre = null;
            // A failed load is cached as null too, so a missing filler is reported once and then
            // returns null on every later call.
            if (!fillerPrefabs.TryGetValue(fillerName, out fPre))
            {
                fPre = Resources.Load(fillerName) as GameObject;
                if (fPre == null)
                {
                    MyDebug.Error("Resources", "Unable to load slot filler " + fillerName);
                }

                fillerPrefabs.Add(fillerName, fPre);
            }

            return fPre;
        }

        // -- STATIC READING CODE
        // Modding: register a new SettlementDescription type here, and return true
        private static bool ReadTopLevelElement(IXMLNode node)
        {
            // Returning false tells the XML reader that this element name is not handled here.
            bool didRead = false;

            switch (node.value)
            {
                case "Settlement":
                    {
                        // Index is the count of models before this one is added, so indices run 0,
                        // 1, 2, ... in file order. Dictionary.Add throws if two settlements share
                        // an ID.
                        SettlementDescription sd = new SettlementDescription(node, Models.Count);
                        Models.Add(sd.ID, sd);
                        didRead = true;
                        break;
                    }
                case "EnvProxy":
                case "AmbientProxy":
                case "BannerProxy":
                case "ParticleProxy":
                case "BridgeProxy":
                case "WallProxy":
                case "PositionProxy":
                case "StatusProxy":
                case "SlotProxy":
                case "GeneralProxy":
                    {
                        ProxyDescription.AddProxy(node);
                        didRead = true;
                        break;
                    }
                case "SettlementBase":
                    {
                        BaseSpec bs = new BaseSpec(node);
                        BaseSpecs.Add(bs);
                        didRead = true;
                        break;
                    }
                case "TechDependentMaterial":
                    {
                        new TechDependentMaterial(node);
                        didRead = true;
                        break;
                    }
                case "AutoMaterial":
                    {
                        new AutoClimateMaterial(node);
                        didRead = true;
                        break;
                    }
                case "Architecture":
                    new ArchitecturalStyle(node);
                    didRead = true;
                    break;
            }

            return didRead;
        }

        // Modding: only if you add more/different structural data
        private void ReadData(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "ID": ID = a.value; break;
                    case "TranslationTag": ScreenName = TextManager.Translate(a.value); break;
                    case "Level": Level = Int32.Parse(a.value); break;
                    case "NumSlotBuildingsAllowed": NumSlotBuildingsAllowed = Int32.Parse(a.value); break;
                    // ID may still be null here if the ID attribute comes later in the element.
                    default: XmlErrorHelper.UnexpectedAttribute(a, "SettlementDescription " + ID); break;
                }
            }

            foreach (IXMLNode e in xr.Children)
            {
                if (e.type != XMLNodeType.Element) {
                    continue;
                }

                switch (e.value)
                {
                    case "Model": ReadModel(e); break;
                    case "UpgradePath": ReadUpgradePath(e); break;
                    case "WallLevel": 
                        {
                            WallLevelDescription wl = new WallLevelDescription(e);
                            // A duplicate is reported but still replaces the earlier entry, so the
                            // last WallLevel for a level wins. A Level outside 0 to NumWallLevels
                            // - 1 throws on the array index.
                            if (wallLevels[wl.Level] != null)
                            {
                                XmlErrorHelper.DataError(e, "Duplicate wall level in settlement " + ID);
                            }
                            wallLevels[wl.Level] = wl;
                            break;
                        }
                    case "Gate": {
                            Gate g = new Gate(e);
                            // Gates are identified by their outside cell. When two share one, the
                            // first is kept, which keeps FindClosestGateIndex unambiguous.
                            if (Gates.Exists(x => x.OutsideYOffset == g.OutsideYOffset && 
                                x.OutsideXOffset == g.OutsideXOffset))
                            {
                                XmlErrorHelper.DataError(e, "Duplicate gate " + ID);
                            }
                            else
                            {
                                Gates.Add(g);
                            }
                            break;
                        }
                    case "CoveredHex": {
                            SPos ch = ReadCoveredHex(e);
                            // A duplicate covered hex is reported and dropped, so each (X, Y)
                            // appears once.
                            if (CoveredHexes.Exists(x => x.Y == ch.Y && x.X == ch.X))
                            {
                                XmlErrorHelper.DataError(e, "Duplicate covered hex " + ID);
                            }
                            else
                            {
                                CoveredHexes.Add(ch);
                            }
                            break;
                        }
                    default: XmlErrorHelper.UnexpectedElement(e, "SettlementDescription " + ID); break;
                }
            }

            // Without a TranslationTag, the raw ID is shown as the name.
            if (ScreenName == null)
            {
                ScreenName = ID;
            }
        }

        private void ReadUpgradePath(IXMLNode el)
        {
            foreach (XMLAttribute a in el.Attributes)
            {
                switch (a.name)
                {
                    case "Next": NextLevelName = a.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "SettlementDescription/UpgradePath " + ID); break;
                }
            }
        }

        private void ReadModel(IXMLNode el)
        {
            foreach (XMLAttribute a in el.Attributes)
            {
                switch (a.name)
                {
                    case "Prefab": PrefabName = a.value; break;
                    case "Icon": iconName = a.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "SettlementDescription/Model " + ID); break;
                }
            }
        }

        private SPos ReadCoveredHex(IXMLNode el)
        {
            // Missing X or Y attributes leave that coordinate at 0.
            SPos ch = new SPos(0, 0);

            foreach (XMLAttribute a in el.Attributes)
            {
                switch (a.name)
                {
                    case "X": ch.X = int.Parse(a.value); break;
                    case "Y": ch.Y = int.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "SettlementDescription/CoveredHex " + ID); break;
                }
            }

            return ch;
        }

        /*
         * This loads all the structural data from the prefab files for the various models.
         * We must do the prefab work in the main thread since Unity disallows Resources.Load
         * calls outside it.
         */
        private void CreatePartLists()
        {
            if (!itemsInitialized)
            {
                // The flag is set before any loading, so a re-entrant call through the getters
                // does not start a second load.
                itemsInitialized = true;  // prevent recursion thru GetSlotProxies()

                // Load the prefab. This is the one which serves as a template; all the various wall
                // levels and upgrade state are read off this
                prefab = Resources.Load(PrefabName) as GameObject;

                // Create lists empty for items that may not be in the prefab
                treeProxies = new List<ProxyRef>();
                ambientProxies = new List<ProxyRef>();
                smokeProxies = new List<ProxyRef>();
                wallProxies = new List<ProxyRef>[NumWallLevels];
                bannerProxies = new List<ProxyRef>();
                bridgeProxies = new List<ProxyRef>();
                positionProxies = new List<ProxyRef>();
                statusProxies = new List<ProxyRef>();
                slotProxies = new List<ProxyRef>();
                generalProxies = new List<ProxyRef>();
                simpleItems = new List<GameObject>();
                compoundItems = new List<GameObject>();

                if (prefab == null)
                {
                    // The method returns with every list empty and both special slot indices at
                    // -1.
                    MyDebug.Error("Unable to create prefab " + PrefabName + " in settlement " + ID);
                    return;
                }
            }

            // Locate all the model fittings
            foreach (Transform childTransform in prefab.transform)
            {
                GameObject childObject = childTransform.gameObject;

                // is there a placeholder proxy here?
                ProxyDescription pd = ProxyDescription.GetProxyDescription(childObject.name);
                if (pd != null)
                {
                    ProxyRef pr = new ProxyRef(pd, childObject);

                    // sort the proxy into a type-specific list
                    Type proxyClassType = pd.GetType();
                    // The comparison is on the exact runtime type, so a subclass of one of these
                    // proxy types matches none of the branches and is left out of every list.
                    if (proxyClassType == typeof(EnvironmentProxy))
                    {
                        treeProxies.Add(pr);
                    }
                    else if (proxyClassType == typeof(AmbientProxy))
                    {
                        ambientProxies.Add(pr);
                    }
                    else if (proxyClassType == typeof(BannerProxy))
                    {
                        bannerProxies.Add(pr);
                    }
                    else if (proxyClassType == typeof(ParticleProxy))
                    {
                        smokeProxies.Add(pr);
                    }
                    else if (proxyClassType == typeof(BridgeProxy))
                    {
                        bridgeProxies.Add(pr);
                    }
                    else if (proxyClassType == typeof(PositionProxy))
                    {
                        positionProxies.Add(pr);
                    }
                    else if (proxyClassType == typeof(StatusProxy)) {
                        statusProxies.Add(pr);
                    }
                    else if (proxyClassType == typeof(BuildingSlotProxy))
                    {
                        slotProxies.Add(pr);

                        BuildingSlotProxy bsp = (pd as BuildingSlotProxy);
                        if (bsp.SpecialPalace)
                        {
                            MyDebug.Assert((palaceSlotIndex == -1), "Resources", "More than one palace slot found in settlement layout " + ID);
                            // This index points into slotProxies, and it is only valid because the
                            // proxy was just appended.
                            palaceSlotIndex = slotProxies.Count - 1;
                        }
                        if (bsp.SpecialTemple)
                        {
                            MyDebug.Assert((templeSlotIndex == -1), "Resources", "More than one temple slot found in settlement layout " + ID);
                            templeSlotIndex = slotProxies.Count - 1;
                        }
                    }
                    else if (proxyClassType == typeof(GeneralProxy))
                    {
                        generalProxies.Add(pr);
                    }
                    else if (proxyClassType == typeof(WallProxy))
                    {
                        // Wall proxies in the main prefab are collected per wall level by
                        // ProcessWallProxies. Its PrefabName check decides whether they come from
                        // this prefab or from a separate wall prefab.
                        continue; // skip: we'll deal with these later
                    }
                }
                else if (childTransform.childCount == 0)
                {
                    simpleItems.Add(childObject);
                }
                else
                {
                    compoundItems.Add(childObject);
                }
            }

            // Wall proxies must be sorted before gate positions are set, because
            // SetGatePositions(int) reads wallProxies.
            ProcessWallProxies();
            SetGatePositions();

            // check that we claim to have enough slots for all our building slots
            // Note: the task is to check the slot proxies we found covers the
            // number of slots we provide, *not* to adjust NumSlotBuildingsAllowed
            int numSlots = slotProxies.Count;
            if (templeSlotIndex != -1)
            {
                numSlots--;
            }
            if (palaceSlotIndex != -1)
            {
                numSlots--;
            }
            MyDebug.Info("Resources", ID + " Num general slots = " + numSlots);
            MyDebug.Assert((numSlots >= NumSlotBuildingsAllowed), "Resources", "Found " + numSlots + " slots in settlement layout " + ID + " but XML says available num is " + NumSlotBuildingsAllowed);
        }

        // there can be more than one doodad proxy per wall level. This method looks for
        // these sets of doodads and collects them into a single list.
        private void ProcessWallProxies()
        {
            // Every level always ends with a non-null list, possibly empty, so wallProxies[i] can
            // be read without a null check.
            for (int i = 0; i < SettlementDescription.NumWallLevels; i++)
            {
                List<ProxyRef> lst = null;

                // for separate wall XML entries, we have to create new prefab lists for
                // each one - except for those at the low-end that share the same prefab!

                // if no wall prefab here (e.g. in coastal towns)
                if (wallLevels[i] == null)
                {
                    // empty list -- no wall prefab
                    lst = new List<ProxyRef>();
                    wallProxies[i] = lst;
                }
                else
                {
                    string prefabName = wallLevels[i].PrefabName;
                    // are any of the earlier wall entries sharing this prefab?
                    for (int j = 0; j < i; j++)
                    {
                        // Levels that name the same prefab share one list instance. A change to
                        // one level's list is therefore seen by every level sharing it.
                        if ((wallLevels[j] != null) && (wallLevels[j].PrefabName == prefabName))
                        {
                            // ...yes
                            lst = wallProxies[j];
                            break;
                        }
                    }

                    // did we find an earlier list with this prefab?
                    if (lst != null)
                    {
                        wallProxies[i] = lst;
                    }
                    else
                    {
                        // no earlier list found
                        // all walls except the main one are sourced from wall prefabs
                        if (prefabName != this.PrefabName)
                        {
                            GameObject wallPrefab = Resources.Load(prefabName) as GameObject;
                            if (wallPrefab == null)
                            {
                                // The error is logged and the null prefab is still stored on the
                                // wall level.
                                MyDebug.Error("Unable to create wall prefab " + prefabName);
                            }
                            wallLevels[i].prefab = wallPrefab;

                            lst = (wallPrefab != null) ? ProcessWallProxies(wallPrefab) : new List<ProxyRef>();
                        }
                        else
                        {
                            // the main prefab has its own wall section merged with the childTransform loop above
                            lst = ProcessWallProxies(prefab);
                        }
                        wallProxies[i] = lst;
                    }
                }
            }
        }

        private List<ProxyRef> ProcessWallProxies(GameObject wPrefab)
        {
            List<ProxyRef> lst = new List<ProxyRef>();
            foreach (Transform childTransform in wPrefab.transform)
            {
                GameObject childObject = childTransform.gameObject;

                // is there a placeholder proxy here?
                ProxyDescription pd = ProxyDescription.GetProxyDescription(childObject.name);
                if (pd != null)
                {
                    // sort the proxy into a type-specific list
                    Type proxyClassType = pd.GetType();
                    // Only wall proxies are kept; other proxies and plain children in a wall
                    // prefab are ignored here.
                    if (proxyClassType == typeof(WallProxy))
                    {
                        ProxyRef pr = new ProxyRef(pd, childObject);
                        lst.Add(pr);
                    }
                }
            }

            return lst;
        }

        /// <summary>
        /// Set the world positions according to the PositionProxies and WallProxies inside the wall or city model.
        /// Usually, we use the PositionProxy objects in the main mesh: these have the name "Position_Gate_0", and
        /// subsequent numbers up to 3. These specify a set of world positions for up to four gates sharing an
        /// orientation (the relative offsets of the gates are in the XML).
        /// This entails checking all the outer wall levels for additional gates.
        /// </summary>
        private void SetGatePositions()
        {
            bool didHavePositionProxy = false;

            // find us any position proxies
            foreach (ProxyRef pref in positionProxies)
            {
                PositionProxy pp = pref.Description as PositionProxy;
                if (pp.Type == PositionProxy.PositionType.GatePosition)
                {
                    // fill in the gate data with the desired world position SINGLE SOURCE OF TRUTH
                    Transform gateTransform = pref.Placeholder.transform;
                    // The closest gate is matched by distance only. If Gates is empty this returns
                    // -1, and indexing Gates with it throws.
                    int gateIndex = FindClosestGateIndex(gateTransform.position);

                    Vector3 opp = gateTransform.rotation * Vector3.forward;
                    for (int i = 0; i < NumWallLevels; i++)
                    {
                        Gates[gateIndex].WorldPos[i] = gateTransform.position;
                        // The placeholder's forward axis points inward, so the outward normal is
                        // its negation.
                        Gates[gateIndex].OutwardNormal[i] = -opp;
                    }
                    didHavePositionProxy = true;
                }
            }

            // With no gate position proxy in the main prefab, level 0 is also filled, using the
            // gates of wall level 1.
            for (int i = (didHavePositionProxy ? 1 : 0); i < NumWallLevels; i++)
            {
                SetGatePositions(i);
            }
        }

        // Starting at wall level 1, look for the Gate prefabs. The first wall level (0) just
        // makes a few extra low mud sections beside wall level 1.
        private void SetGatePositions(int level)
        {
            // Level 0 reads wall level 1's proxies but writes its results into slot 0 of each
            // gate.
            int realWallLevel = level == 0 ? 1 : level;
            List<ProxyRef> lst = wallProxies[realWallLevel];
            foreach (ProxyRef pref in lst)
            {
                WallProxy wp = pref.Description as WallProxy;
                if (wp == null)
                {
                    // an EnvironmentProxy - a clump of trees e.g.
                    continue;
                }

                if (wp.PieceType != WallProxy.WallPieceType.Gate)
                {
                    continue;
                }

                bool didHavePositionProxy = false;

                // If the prefab has sub-prefabs with Position_Gate_0.../1/2/3 proxies in them,
                // we want to use those instead.
                foreach (Transform childTransform in pref.Placeholder.transform)
                {
                    GameObject childObject = childTransform.gameObject;

                    // is there a placeholder proxy here?
                    ProxyDescription pd = ProxyDescription.GetProxyDescription(childTransform.name);
                    PositionProxy pp = pd as PositionProxy;
                    if ((pp != null) && (pp.Type == PositionProxy.PositionType.GatePosition))
                    {
                        // fill in the gate data with the desired world position SINGLE SOURCE OF TRUTH
                        int gateIndex = FindClosestGateIndex(childTransform.position);
                        Gates[gateIndex].WorldPos[level] = childTransform.position;

                        Vector3 opp = childTransform.rotation * Vector3.forward;
                        Gates[gateIndex].OutwardNormal[level] = -opp;

                        didHavePositionProxy = true;
                    }
                }

                if (!didHavePositionProxy)
                {
                    // fill in the gate data with the desired world position SINGLE SOURCE OF TRUTH
                    Transform gateTransform = pref.Placeholder.transform;
                    int gateIndex = FindClosestGateIndex(gateTransform.position);
                    Gates[gateIndex].WorldPos[level] = gateTransform.position;

                    Vector3 opp = gateTransform.rotation * Vector3.forward;
                    Gates[gateIndex].OutwardNormal[level] = -opp;
                }
            }
        }

        //  Where we can't use the specific Position_Gate_x proxy, we have to compare the gate
        //  positions specified in the XML with the position of this gate. This method returns
        //  the index of the gate whose outside cell centre is nearest to the given position.
        private int FindClosestGateIndex(Vector3 pos)
        {
            // Stays -1 when there are no gates.
            int index = -1;
            float bestSoFar = float.MaxValue;

            for (int i = 0; i < Gates.Count; i++)
            {
                float cellCenterX = Gates[i].OutsideXOffset * 64f;
                float cellCenterY = Gates[i].OutsideYOffset * 55.425625f;
                float offX = cellCenterX - pos.x;
                float offY = cellCenterY - pos.z;
                // Squared distance gives the same ordering as distance without a square root.
                float dist = offX * offX + offY * offY;
                // The strict comparison means that on a tie the earlier gate in the list wins.
                if (dist < bestSoFar)
                {
                    bestSoFar = dist;
                    index = i;
                }
            }

            return index;
        }

        // -- NESTED CLASS: Base
        // This is a simple container data structure, used if the terrain needs to be
        // adjusted. Bases are simple, fixed items baked into the base prefabs.

        public class BaseSpec
        {
            public BaseSpec(IXMLNode node)
            {
                ReadData(node);
            }

            public string ID { get; private set; }
            public string PrefabName { get; private set; }
            public string MaskMaterialName { get; private set; }
            public ClimateVariableTexture RoadTex { get; private set; }
            public ClimateVariableTexture DirtTex { get; private set; }
            public ClimateVariableTexture MudTex { get; private set; }

            private void ReadData(IXMLNode xr)
            {
                foreach (XMLAttribute a in xr.Attributes)
                {
                    switch (a.name)
                    {
                        case "ID": ID = a.value; break;
                        case "Prefab": PrefabName = a.value; break;
                        default: XmlErrorHelper.UnexpectedAttribute(a, "SettlementDescription/Base " + PrefabName); break;
                    }
                }

                foreach (IXMLNode e in xr.Children)
                {
                    if (e.type != XMLNodeType.Element) {
                        continue;
                    }

                    switch (e.value)
                    {
                        case "Mask": ReadMask(e); break;
                        case "Road": RoadTex = new ClimateVariableTexture(e); break;
                        case "Dirt": DirtTex = new ClimateVariableTexture(e); break;
                        case "Mud": MudTex = new ClimateVariableTexture(e); break;
                        default: XmlErrorHelper.UnexpectedElement(e, "SettlementModel/Base " + PrefabName); break;
                    }
                }
            }

            private void ReadMask(IXMLNode el)
            {
                foreach (XMLAttribute a in el.Attributes)
                {
                    switch (a.name)
                    {
                        case "Material": MaskMaterialName = a.value; break;
                        default: XmlErrorHelper.UnexpectedAttribute(a, "SettlementModel/Base/Mask"); break;
                    }
                }
            }
        }

        /*
         * Nested class for our different level city wall descriptions
         */
        class WallLevelDescription
        {
            public readonly int Level;
            public readonly BaseSpec Base;
            public readonly BaseSpec MoatBase;
            public readonly string PrefabName;
            public GameObject prefab;

            public WallLevelDescription(IXMLNode node)
            {
                foreach (XMLAttribute a in node.Attributes)
                {
                    switch (a.name)
                    {
                        case "Level": Level = Int32.Parse(a.value); break;
                        case "Prefab": PrefabName = a.value; break;
                        case "Base": {
                                // This search only sees BaseSpecs read so far, so the order of the
                                // data file matters.
                                BaseSpec bs = SettlementDescription.BaseSpecs.Find(x => x.ID == a.value);
                                if (bs == null)
                                {
                                    XmlErrorHelper.UnknownReference(a.value, "Settlement Base", "Settlement");
                                }
                                Base = bs;
                                break;
                            }
                        case "MoatBase": {
                                BaseSpec bs = SettlementDescription.BaseSpecs.Find(x => x.ID == a.value);
                                if (bs == null)
                                {
                                    XmlErrorHelper.UnknownReference(a.value, "Settlement Base", "Settlement");
                                }
                                MoatBase = bs;
                                break;
                            }
                        default:
                            XmlErrorHelper.UnexpectedAttribute(a, "SettlementDescription/Base " + PrefabName); break;
                    }
                }
            }
        }

        /// <summary>
        /// A place where troops appear, given as a hex offset from the settlement's own position.
        /// </summary>
        public class RecruitmentLocation
        {
            public String ScreenName;

            public int XOffset;
            public int YOffset;

            /// <summary>
            /// The garrison recruits at the settlement's own hex.
            /// </summary>
            public RecruitmentLocation()
            {
                XOffset = YOffset = 0;
                ScreenName = TextManager.Translate("Garrison");
            }

            /// <summary>
            /// A gate recruits on its outside cell, so the troops appear beyond the wall.
            /// </summary>
            public RecruitmentLocation(Gate g)
            {
                ScreenName = g.ScreenName;
                XOffset = g.OutsideXOffset;
                YOffset = g.OutsideYOffset;
            }

            public SPos GetPosition(SPos cityPos)
            {
                return cityPos.GetOffsetPosition(XOffset, YOffset);
            }
        }

        // -- NESTED CLASS: Gate
        // The description has some number of gates. This specifies the relative offsets of the
        // gates and the road location on the city layout map, and specifies a list of world
        // positions. The first position in the list corresponds to the default (i.e. mud wall)
        // position, and subsequent positions correspond to wall level upgrades. The list doesn't
        // tell us what side a gate is on - we find this out later.
        public class Gate
        {
            public String ScreenName;
            public int InsideXOffset;
            public int InsideYOffset;
            public int OutsideXOffset;
            public int OutsideYOffset;
            public Vector3[] WorldPos = new Vector3[SettlementDescription.NumWallLevels];
            public Vector3[] OutwardNormal = new Vector3[SettlementDescription.NumWallLevels];

            public Gate(IXMLNode xr)
            {
                foreach (XMLAttribute a in xr.Attributes)
                {
                    switch (a.name)
                    {
                        case "Location": ScreenName = TextManager.Translate(a.value); break;
                        case "InsideX": InsideXOffset = Int32.Parse(a.value); break;
                        case "InsideY": InsideYOffset = Int32.Parse(a.value); break;
                        case "OutsideX": OutsideXOffset = Int32.Parse(a.value); break;
                        case "OutsideY": OutsideYOffset = Int32.Parse(a.value); break;
                        default: XmlErrorHelper.UnexpectedAttribute(a, "SettlementDescription/Gate"); break;
                    }
                }
            }

            public SPos GetInsidePosition(SPos cityPos)
            {
                return cityPos.GetOffsetPosition(InsideXOffset, InsideYOffset);
            }

            public SPos GetOutsidePosition(SPos cityPos)
            {
                return cityPos.GetOffsetPosition(OutsideXOffset, OutsideYOffset);
            }
        }
    }
}
