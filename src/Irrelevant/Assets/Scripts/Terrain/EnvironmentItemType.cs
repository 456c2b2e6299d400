/*
 * Loads environment item definitions from an XML resource, builds per-season level-of-detail
 * tables for each item, and applies the chosen meshes and materials to pooled scene objects.
 * ReadData sets the order: parsing fills the shared static Items list, then InitializeSubObjects
 * runs on each item, then the environment sets initialize. InitializeSubObjects loads each LOD's
 * prefab, gathers the item's distinct materials, derives seasonal variants of them and maps every
 * sub-object to those variants. At run time the caller picks a level by squared distance and
 * season through InitializeObjects or ShouldCompoundAtDistance, and the LOD arrays supply a mesh,
 * material array and offset per sub-object index.
 */
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Data_Management;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// One item kind read from an Item element; Index is its position in Items, and LODs holds, per
    /// season 0 to 3, the levels sorted by ascending squared distance.
    /// </summary>
    public class EnvironmentItemType : EnvironmentManager.IItem
    {
        public enum ItemType {
            TreeCluster,
            Tree,
            Bush,
            Rock,
            Grass,
            Building,
            ParticleSystem,
            /// <summary>
            /// ReadItem keeps NumItems as the type when the element has no Type attribute.
            /// </summary>
            NumItems,
        }
        /// <summary>
        /// One level of detail: a prefab split into sub-objects, where index 0 is the prefab root
        /// and 1 onward are its direct children, each with a mesh, a local offset and per-season
        /// materials.
        /// </summary>
        public class LOD
        {
            public readonly string PrefabName;
            /// <summary>
            /// Stored squared, so a Distance of 10 becomes 100 and comparisons against squared
            /// distances need no square root.
            /// </summary>
            public readonly float MaxDistance;
            public readonly SeasonType Season;

            /// <summary>
            /// Set only when the prefab root carries BillboardLeaves; children with that component
            /// get billboard meshes without setting this.
            /// </summary>
            public bool Billboarded;
            /// <summary>
            /// True when Prefab is "Auto"; the prefab then comes from the item's per-season auto
            /// billboard path and the item folder is ignored.
            /// </summary>
            public readonly bool AutoBillboarded;
            public Mesh[] meshes;
            /// <summary>
            /// Indexed [subObject, season]; each entry lists materials in the same slot order as
            /// that sub-object's renderer.
            /// </summary>
            public Material[,][] materialSets;
            public Vector3[] positions;
            public Quaternion[] rotations;
            /// <summary>
            /// Stays 0 until Initialize loads a prefab, and InitializeSubObjects uses that to load
            /// a LOD shared by several seasons only once.
            /// </summary>
            public int numSubObjects;

            /// <summary>
            /// Per sub-object indices into the owning item's defaultMaterials, written by
            /// Initialize and read by CreateMaterialsSets.
            /// </summary>
            private int[][] materialIndices;

            /// <summary>
            /// Unknown attributes are reported without stopping; an unparsable Season throws, and
            /// the caller ReadDataFromString catches it.
            /// </summary>
            public LOD(IXMLNode xr)
            {
                foreach (XMLAttribute a in xr.Attributes) {
                    switch (a.name)
                    {
                        case "Prefab": PrefabName = a.value; break;
                        case "Distance": MaxDistance = XmlHelper.ParseFloat(a.value); MaxDistance = MaxDistance * MaxDistance; break;
                        case "Season": Season = (SeasonType)System.Enum.Parse(typeof(SeasonType), a.value); break;
                        default: XmlErrorHelper.UnexpectedAttribute(a, "Environment Item LOD");  break;
                    }
                }
                if (PrefabName == "Auto") AutoBillboarded = true;                
            }

            public void Initialize(string folder, EnvironmentItemType item, SeasonType s)
            {
                // A non-empty folder is prefixed, so Prefab "Pine" in folder "Trees" loads
                // "Trees/Pine".
                string loadPath = PrefabName;
                if (AutoBillboarded)
                    loadPath = item.GetAutoBillboardPath(s);
                else if (!string.IsNullOrEmpty(folder))
                    loadPath = folder + "/" + loadPath;
                GameObject item_prefab = Resources.Load(loadPath, typeof(GameObject)) as GameObject;
                // On a missing prefab the arrays stay null and numSubObjects stays 0.
                if (item_prefab == null)
                {
                    XmlErrorHelper.UnknownReference(loadPath, "Prefab", "Environment Item");
                    return;
                }

                // Only direct children become sub-objects, so a root with two children gives 3.
                numSubObjects = 1 + item_prefab.transform.childCount;

                meshes = new Mesh[numSubObjects];
                materialIndices = new int[numSubObjects][];
                positions = new Vector3[numSubObjects];
                rotations = new Quaternion[numSubObjects];

                positions[0] = Vector3.zero;
                rotations[0] = Quaternion.identity;
                meshes[0] = item_prefab.GetComponent<MeshFilter>().sharedMesh;
                // Indices point into the item-wide material list, so one seasonal grid on the item
                // serves every LOD and season.
                materialIndices[0] = item.GetMaterialIndices(item_prefab.GetComponent<MeshRenderer>().sharedMaterials);
                if (item_prefab.GetComponent<BillboardLeaves>() != null)
                {
                    Billboarded = true;
                    // The billboard mesh is built with one fewer than the renderer's material
                    // count, e.g. 3 materials give 2.
                    int lists = materialIndices[0].Length - 1;
                    Mesh m = BillboardLeaves.CreateBillboardMesh(meshes[0], lists, item_prefab.name);
                    meshes[0] = m;
                }

                for (int subObjects = 1; subObjects < numSubObjects; subObjects++)
                {
                    Transform t = item_prefab.transform.GetChild(subObjects - 1);
            
                    // Offsets and rotations are relative to the prefab root, which itself sits at
                    // the origin.
                    positions[subObjects] = t.transform.localPosition;
                    rotations[subObjects] = t.transform.localRotation;
                    meshes[subObjects] = t.GetComponent<MeshFilter>().sharedMesh;
                    materialIndices[subObjects] = item.GetMaterialIndices(t.GetComponent<MeshRenderer>().sharedMaterials);
                    if (t.GetComponent<BillboardLeaves>() != null)
                    {                        
                        int lists = materialIndices[subObjects].Length - 1;
                        Mesh m = BillboardLeaves.CreateBillboardMesh(meshes[subObjects], lists, t.name);
                        meshes[subObjects] = m;                        
                    }
                }
            }
            /// <summary>
            /// Must run after the item's CreateSeasonalMaterials, since it reads the finished
            /// seasonalMaterials grid.
            /// </summary>
            internal void CreateMaterialsSets(Material[,] seasonalMaterials)
            {                
                materialSets = new Material[numSubObjects, 4][];
                for (int subObjects = 0; subObjects < numSubObjects; subObjects++)
                    for (int i=0;i<4;i++)
                    {
                        // For a sub-object with indices {2, 0}, season 1 gets
                        // {seasonalMaterials[2,1], seasonalMaterials[0,1]}.
                        int numMats = materialIndices[subObjects].Length;
                        Material[] m = new Material[numMats];
                        for (int j = 0; j < numMats; j++)
                            m[j] = seasonalMaterials[materialIndices[subObjects][j], i];
                        materialSets[subObjects, i] = m;
                    }
            }
        }

        
        public readonly int Index;
        public string ID { get; private set; }
        public bool UsePoolObjects { get { return true; } }
        public ItemType Type { get; private set; }
        public bool Initialized { get; private set; }
        public int MaxSubObjects { get; private set; }

        public float[] MaxVisibleDist2;
        public readonly LOD[][] LODs;
        public int[] CompoundLOD;

        public bool ReceiveShadows { get; private set; }
        public bool CastShadows { get; private set; }

        private string folder;
        private string seasonalTextureFolder;
        private List<Material> defaultMaterials = new List<Material>();
        private Material[,] seasonalMaterials;

        public static readonly List<EnvironmentManager.IItem> Items = new List<EnvironmentManager.IItem>();


        /// <summary>
        /// Each season list needs at least one LOD; after ReadItem's sort the last one is the
        /// furthest, giving the visibility limit.
        /// </summary>
        private EnvironmentItemType(string name, int index, ItemType it, LOD[][] lods)
        {
            ID = name;
            Index = index;            
            LODs = lods;
            Type = it;
            ReceiveShadows = (Type == ItemType.Rock || Type == ItemType.Grass || Type == ItemType.Building);
            CastShadows = (Type == ItemType.Bush || Type == ItemType.Tree || Type == ItemType.Rock || Type == ItemType.Building || Type == ItemType.TreeCluster);
            MaxVisibleDist2 = new float[4];
            for (int i = 0; i < 4; i++)
                MaxVisibleDist2[i] = LODs[i][LODs[i].Length - 1].MaxDistance;
        }
        public override string ToString()
        {
            return ID + " " + LODs[0].Length + " Lods";
        }

        /// <summary>
        /// Loads every LOD, records each season's compound level and builds material sets; the
        /// seasonal grid must be created between these two passes.
        /// </summary>
        public void InitializeSubObjects()
        {
            CompoundLOD = new int[4];
            for (int s = 0; s < 4; s++)
            {
                CompoundLOD[s] = -1;
                for (int i = 0; i < LODs[s].Length; i++)
                {
                    // LODs with Season Any sit in several season lists as one instance, so this
                    // skips those already loaded under an earlier season.
                    if (LODs[s][i].numSubObjects == 0)
                    {
                        LODs[s][i].Initialize(folder, this, (SeasonType)s);
                        if (LODs[s][i].numSubObjects > MaxSubObjects)
                            MaxSubObjects = LODs[s][i].numSubObjects;
                        // CompoundLOD takes the index of the auto billboard level; with several,
                        // the last one wins, and -1 means none.
                        if (LODs[s][i].AutoBillboarded)
                            CompoundLOD[s] = i;
                    }
                }
                // Bushes and grass always compound, from level 0.
                if (Type == ItemType.Bush || Type == ItemType.Grass)
                    CompoundLOD[s] = 0;
            }
            // Sized from defaultMaterials.Count, so it must follow the loop that registers every
            // LOD's materials.
            CreateSeasonalMaterials();
            for (int s = 0; s < 4; s++)
            {
                for (int i = 0; i < LODs[s].Length; i++)
                {
                    // A shared LOD gets its sets once; they already cover all four seasons through
                    // the second index.
                    if (LODs[s][i].materialSets == null)
                    {
                        LODs[s][i].CreateMaterialsSets(seasonalMaterials);                    
                    }
                }
            }
            Initialized = true;
        }
        /// <summary>
        /// Picks the first level whose squared limit is at least dsq: with limits 100 and 2500, dsq
        /// 400 gives level 1 and dsq 3000 gives 2.
        /// </summary>
        public int InitializeObjects(GameObject[] go, float dsq, SeasonType season)
        {
            int lod = (int)season;
            int level = LODs[lod].Length;
            for (int i = 0; i < LODs[lod].Length; i++)
            {
                if (dsq <= LODs[lod][i].MaxDistance)
                {
                    level = i;
                    break;
                }                
            }
            // Beyond the furthest level the objects are left untouched and the returned value
            // equals the level count.
            if (level == LODs[lod].Length)
                return level;

            InitializeObjectsToLOD(go, level, season);
            return level;
        }
        public void InitializeObjectsToLOD(GameObject[] go, int level, SeasonType season)
        {
            int lod = (int)season;
            LOD l = LODs[lod][level];
            // Only as many sub-objects as both the LOD and the given array hold are set up.
            int numSubObjects = Mathf.Min(l.numSubObjects, go.Length);
            for (int i = 0; i < numSubObjects; i++)
            {
                MeshFilter mf = go[i].GetComponent<MeshFilter>();
                mf.sharedMesh = l.meshes[i];
                MeshRenderer mr = go[i].GetComponent<MeshRenderer>();
                mr.sharedMaterials = l.materialSets[i, lod];
                Transform trans = go[i].transform;
                // The offset is added to the current position, so each call moves the object again
                // by that amount; rotations are not applied.
                trans.position += l.positions[i];
            }
        }
        /// <summary>
        /// Swaps mesh and materials of a single sub-object without changing its position.
        /// </summary>
        public void InitializeObjectToLOD(GameObject go, int subObject, int level, SeasonType season)
        {
            int lod = (int)season;           
            MeshFilter mf = go.GetComponent<MeshFilter>();
            mf.sharedMesh = LODs[lod][level].meshes[subObject];
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterials = LODs[lod][level].materialSets[subObject, lod];
        }
        /// <summary>
        /// Items must all exist before initialization, and the sets initialize after the items.
        /// </summary>
        public static void ReadData()
        {
            ReadDataFromResource("XML/Environment");
            foreach (EnvironmentManager.IItem i in Items)
                i.InitializeSubObjects();
            foreach (EnvironmentSet s in EnvironmentSet.Sets)
                s.Initialize();
        }

        public int NumLODLevels(SeasonType season) { return LODs[(int)season].Length; }
        public int NumSubObjects(int level, SeasonType season) { return LODs[(int)season][level].numSubObjects; }
        public float MaxDistance(int level, SeasonType season) { return LODs[(int)season][level].MaxDistance; }
        public float MaxDistance(SeasonType season) { return MaxVisibleDist2[(int)season]; }

        public string GetAutoBillboardPath(SeasonType s) { return "Foliage/AutoBillboard/Prefabs/" + s.ToString() + "/" + ID; }

        /// <summary>
        /// True from the distance where the compound level would be chosen: with limits 100 and
        /// 2500 and the auto billboard at index 1, dist2 200 exceeds 100 and returns true.
        /// </summary>
        public bool ShouldCompoundAtDistance(float dist2, SeasonType s)
        {
            if (CompoundLOD[(int)s] == -1)
                return false;
            if (CompoundLOD[(int)s] == 0)
                return true;
            return LODs[(int)s][CompoundLOD[(int)s] - 1].MaxDistance < dist2;
        }

        /// <summary>
        /// Reports a missing resource through both assert forms; SetCurrentFile lets later XML
        /// error messages name this resource.
        /// </summary>
        public static bool ReadDataFromResource(string resourceName)
        {
            TextAsset xmlFile = (TextAsset)Resources.Load(resourceName, typeof(TextAsset));
            if (xmlFile == null)
            {              
                MyDebug.Assert(false, "Unable to open Environment Items " + resourceName);
                MyDebug.Assert(false, "Resources", "Unable to open Environment Items " + resourceName);
                return false;
            }
            XmlErrorHelper.SetCurrentFile(resourceName);
            return ReadDataFromString(xmlFile.text);
        }

        /// <summary>
        /// An exception ends parsing and returns false, but items read before it stay in Items.
        /// </summary>
        public static bool ReadDataFromString(string xmlData)
        {
            try
            {
                XMLParser parser = new XMLParser(xmlData);
                parser.Parse();
                
                foreach (IXMLNode node in parser.XMLRootElement.Children)
                {
                    if (node.type == XMLNodeType.Element)
                    {
                        if (node.value == "Item")
                            ReadItem(node);
                        else if (node.value == "Environment")
                            EnvironmentSet.AddSet(node);
                        else
                            XmlErrorHelper.UnexpectedElement(node, "Environment XML");
                    }
                }                
            }
            catch (System.Exception ex)
            {
                XmlErrorHelper.Exception(ex, "Environment XML");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Collects attributes and LOD children, merges the seasons, sorts each season by distance
        /// and appends one item to Items.
        /// </summary>
        private static void ReadItem(IXMLNode node)
        {
            string itemIDName = null;
            ItemType itemType = ItemType.NumItems;
            string folder = null;
            string seasonalTextureFolder = null;

            List<LOD>[] lodLists = new List<LOD>[4];
            for (int i = 0; i < 4; i++)
                lodLists[i] = new List<LOD>();

            foreach (XMLAttribute attr in node.Attributes)
            {
                switch (attr.name)
                {
                    case "Name": itemIDName = attr.value; break;
                    // Parsed ignoring case, unlike Season in the LOD constructor.
                    case "Type": itemType = (ItemType)System.Enum.Parse(typeof(ItemType), attr.value, true); break;
                    case "Folder": folder = attr.value; break;
                    case "SeasonalFolder": seasonalTextureFolder = attr.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(attr, "Environment Item"); break;
                }
            }

            foreach (IXMLNode subLOD in node.Children)
            {
                if (subLOD.type != XMLNodeType.Element)
                    continue;
                switch(subLOD.value)
                {
                    case "LOD":
                        LOD newLod = new LOD(subLOD);
                        bool autoBillboard = newLod.AutoBillboarded;
                        // An Any level fills each season that has no level at the same distance,
                        // so a season-specific level read earlier is kept.
                        if (newLod.Season == SeasonType.Any)
                        {
                            for (int i = 0; i < 4; i++)
                            {
                                if (lodLists[i].Exists(x => x.MaxDistance == newLod.MaxDistance))
                                    continue;
                                // Each season needs its own auto billboard instance, because it
                                // loads a season-specific prefab and keeps its own meshes.
                                if (autoBillboard == true)
                                    lodLists[i].Add(new LOD(subLOD));
                                else
                                    lodLists[i].Add(newLod);
                            }
                        }
                        else
                        {
                            int season = (int)newLod.Season;
                            // A season-specific level replaces any level at the same distance, so
                            // it overrides an Any level whichever comes first.
                            lodLists[season].RemoveAll(x => x.MaxDistance == newLod.MaxDistance);
                            lodLists[season].Add(newLod);
                        }
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(subLOD, "Environment Item");
                        break;
                }
            }
            for (int i = 0; i < 4; i++)
                lodLists[i].Sort((x, y) => x.MaxDistance.CompareTo(y.MaxDistance));

            LOD[][] lods = new LOD[4][];
            for (int i = 0; i < 4; i++)
                lods[i] = lodLists[i].ToArray();
            
            if (itemType == ItemType.ParticleSystem)
            {
                // Particle system items go to a different class, which also receives the folder.
                UnPooledEnvironmentItem newItem = new UnPooledEnvironmentItem(itemIDName, Items.Count, itemType, lods, folder);
                Items.Add(newItem);
            }
            else
            {
                // Index equals the item's position in Items at the moment it is added.
                EnvironmentItemType newItem = new EnvironmentItemType(itemIDName, Items.Count, itemType, lods);
                newItem.folder = folder;
                newItem.seasonalTextureFolder = seasonalTextureFolder;
                Items.Add(newItem);
            }
        }
        /// <summary>
        /// Maps a renderer's materials to stable item-wide indices: [A, B] then [B, C] gives {0, 1}
        /// and then {1, 2}.
        /// </summary>
        internal int[] GetMaterialIndices(Material[] matList)
        {
            int[] indices = new int[matList.Length];
            for (int i = 0; i < matList.Length; i++)
            {
                int index = defaultMaterials.FindIndex(x => x == matList[i]);
                if (index == -1)
                {
                    index = defaultMaterials.Count;
                    defaultMaterials.Add(matList[i]);
                }
                indices[i] = index;
            }
            return indices;
        }
        /// <summary>
        /// Fills seasonalMaterials[materialIndex, season], using a seasonal copy where a matching
        /// texture exists and the default material otherwise.
        /// </summary>
        private void CreateSeasonalMaterials()
        {
            // get the "root" name of our diffuse texture
            // "Terrain2/trees/Textures/PineNeedles_Green"
            // which gives,
            // "PineNeedles_Green"
            // separate it into the spring part
            // "PineNeedles"
            // and the color part
            // "_Green"
            seasonalMaterials = new Material[defaultMaterials.Count, 4];
            // Without a seasonal folder every season uses the default materials.
            if (string.IsNullOrEmpty(seasonalTextureFolder) == true)
            {
                SetSeasonalToDefault();
                return;
            }

            for (int i = 0; i < defaultMaterials.Count; i++)
            {
                bool noSeasons = true;

                Material mat = defaultMaterials[i];

                string rootTextureName = null;
                string colorTypeTextureN = null;
                // Materials without a _MainTex texture keep the same material in all four seasons.
                Texture tex = mat.GetTexture("_MainTex");
                if (tex != null)
                {
                    string texName = tex.name;
                    
                    int dirSeperator = texName.LastIndexOf('/');
                    if (dirSeperator != -1)
                    {
                        texName = texName.Substring(dirSeperator + 1);
                    }

                    // Without an underscore the whole name is the root and the colour part is
                    // empty, so "Bark" becomes "Bark_s" for a season named s.
                    int colorSeperator = texName.LastIndexOf('_');
                    if (colorSeperator == -1)
                    {
                        rootTextureName = texName;
                        colorTypeTextureN = string.Empty;
                    }
                    else
                    {
                        rootTextureName = texName.Substring(0, colorSeperator);
                        colorTypeTextureN = texName.Substring(colorSeperator);
                    }
                    noSeasons = false;
                }
                if (noSeasons == true)
                {
                    for (int j = 0; j < 4; j++)
                        seasonalMaterials[i, j] = mat;
                }
                else
                {
                    for (int j = 0; j < 4; j++)
                    {
                        Material newMat;
                        string seasonName = ((SeasonType)j).ToString().ToLower();
                        // For the season named s, "PineNeedles_Green" looks for
                        // folder/s/PineNeedles_s_Green.
                        string fullTextureName = seasonalTextureFolder + "/" + seasonName + "/" + rootTextureName + "_" + seasonName + colorTypeTextureN;

                        Texture2D tex2 = Resources.Load(fullTextureName, typeof(Texture2D)) as Texture2D;
                        // A missing texture falls back to the shared default material; a found one
                        // gets a new material copied from it.
                        if (tex2 != null)
                        {
                            newMat = new Material(mat);
                            newMat.mainTexture = tex2;
                        }
                        else
                        {
                            newMat = mat;
                        }
                        seasonalMaterials[i, j] = newMat;
                    }
                }
            }
        }
        /// <summary>
        /// Copies each default material into all four season slots.
        /// </summary>
        private void SetSeasonalToDefault()
        {
            for (int i = 0; i < defaultMaterials.Count; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    seasonalMaterials[i, j] = defaultMaterials[i];
                }
            }
        }
        public void Release()
        {

        }
    }
}
