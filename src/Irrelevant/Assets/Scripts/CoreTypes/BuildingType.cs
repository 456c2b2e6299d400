/*
 * Loads building definitions from XML resources and serves them by ID, index or virtual kind.
 * ReadData reads two resources, and the private constructor parses each Building element: first
 * attributes, then child elements (model, prefabs, placement, virtual kind, requirements,
 * capabilities and construction figures). It then registers the result in both Types and TypeList.
 * After each resource, ReadDataFromResource turns Upgrades names into UpgradeTo references and
 * then derives BuildingLevel and BaseType from the finished chains, so those two passes must run
 * in that order. GetPrefab loads prefabs on first use per model entry and caches them.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UnityUtils;
using JetBrains.Annotations;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public class BuildingType : SerializeByID
    {
        /// <summary>
        /// Raw Upgrades attribute; it stays a name until ReadDataFromResource resolves it into
        /// UpgradeTo.
        /// </summary>
        private string upgradesName;
        /// <summary>
        /// Cache parallel to modelNames, one slot per Prefab entry, filled lazily by GetPrefab.
        /// </summary>
        private GameObject[] prefabs;
        /// <summary>
        /// Position in TypeList, taken from Types.Count at construction; GetFromIndex relies on
        /// both collections growing together.
        /// </summary>
        public readonly int Index;

        public CapabilityList Capabilities = new CapabilityList(3);

        public string Tags = string.Empty;

        public string ScreenName { get; private set; }
        
        public string Description { get; private set; }

        public bool InSettlement { get; private set; }
        
        public int MaxNumber { get; private set; }

        public int SlotSize { get; private set; }
        public bool PalaceSlot { get; private set; }
        public bool TempleSlot { get; private set; }

        public PlacementType Placement { get; private set; }
        public float PlacementHeight { get; private set; }
        public float PlacementParameter { get; private set; }
        public Color PlacementColor { get; private set; }

        public bool IsVirtualBuilding {
            get { return VirtualBuilding != VirtualBuildingType.None; }
        }
        public VirtualBuildingType VirtualBuilding { get; private set; }
        
        public int ConstructionCost { get; private set; }
        public int SackValue { get; private set; }
        public int MinTurns { get; private set; }
        public int Upkeep { get; private set; }

        public string CardIconName { get; private set; }
        public string CardMinorIconName { get; private set; }
        public bool IsMilitary { get; private set; }
        
        public Requirements Requirements { get; private set; }
        public Requirements StaticRequirements { get; private set; }


        // building upgrade and level
        public BuildingType UpgradeTo { get; private set; }
        
        /// <summary>
        /// The last type at the end of the UpgradeTo chain, or the type itself when it upgrades to
        /// nothing.
        /// </summary>
        public BuildingType BaseType { get; private set; }
        
        /// <summary>
        /// Number of UpgradeTo steps to the end of the chain, computed after loading; for virtual
        /// buildings it is the Level attribute instead.
        /// </summary>
        public int BuildingLevel { get; private set; }

        public static readonly Dictionary<string, BuildingType> Types = new Dictionary<string, BuildingType>();
        public static readonly List<BuildingType> TypeList = new List<BuildingType>();

        public string PrefabName;

        private string translationTag;

        /// <summary>
        /// Prefab resource names paired with their style; a null style marks an entry usable for
        /// any style.
        /// </summary>
        private List<Pair<string, ArchitecturalStyle>> modelNames = new List<Pair<string, ArchitecturalStyle>>();

        public enum PlacementType {
            Normal,
            Shore,
            PlacementDot
        }
        
        public enum VirtualBuildingType {
            None,
            Wall,
            Tower,
            CityLevel,
            CityUpgrade
        }

        private BuildingType(IXMLNode xr, int index) {
            SetSerializtionData(typeof(BuildingType), "BuildingType", IDToType);
            
            Index = index;

            MaxNumber = 1;
            StaticRequirements = new Requirements();
            Requirements = new Requirements();
            
            Placement = PlacementType.Normal;
            // Stays at float.MaxValue unless a ShorePlacement element gives FixedHeight.
            PlacementHeight = float.MaxValue;
            PlacementParameter = 0;

            ReadData(xr);

            // Translation keys derive from ID after reading; for example, ID Farm gives the keys
            // "BD Farm" and "BD Farm Desc".
            ScreenName = TextManager.Translate(translationTag);
            Description = TextManager.Translate(translationTag + " Desc");
            
            // Sized only now, because modelNames is filled while ReadData walks the Prefab
            // elements.
            prefabs = new GameObject[modelNames.Count];
        }

        /// <summary>
        /// Picks the entry whose style matches ar, otherwise the first style-less entry, otherwise
        /// entry 0 with a warning, so at least one Prefab entry must exist. Example: with entries
        /// (a, no style) and (b, S1), S1 picks b and any other style picks a.
        /// </summary>
        public GameObject GetPrefab(ArchitecturalStyle ar) {
            MyDebug.Assert(!IsVirtualBuilding, "Settlements", "Attempting to get prefab for virtual building " + ID);
            int i = -1;
            
            for (int idx = 0; idx < modelNames.Count; ++idx) {
                var sp = modelNames[idx];
                if (sp.second == ar) {
                    i = idx;
                    break;
                } else if (sp.second == null && i == -1)
                    i = idx;
            }

            if (i == -1) {
                MyDebug.Warning("Resources", "No default prefab for building type " + ID);
                i = 0;
            }
            
            // Each entry is loaded once, then deactivated and cached, so later calls return the
            // same instance.
            if (prefabs[i] == null) {
                var gobj = Resources.Load(modelNames[i].first) as GameObject;

                if (gobj == null) {
                    MyDebug.Error("Resources", "Unable to load Building Prefab " + modelNames[i].first);
                }
                
                gobj.Deactivate();
                prefabs[i] = gobj;
            }
            
            return prefabs[i];
        }
        
        /// <summary>
        /// True when bt appears anywhere later in this type's upgrade chain, but not for the type
        /// itself. With A upgrading to B and B to C, A.IsUpgradeTo(C) holds but C.IsUpgradeTo(A)
        /// does not.
        /// </summary>
        public bool IsUpgradeTo(BuildingType bt) {
            for (var iter = UpgradeTo; iter != null; iter = iter.UpgradeTo)
                if (iter == bt)
                    return true;
            return false;
        }

        /// <summary>
        /// Return values of both loads are ignored; types in the second resource can upgrade to
        /// types from the first.
        /// </summary>
        public static void ReadData() {
            ReadDataFromResource("XML/Buildings");
            ReadDataFromResource("XML/ExternalBuildings");
        }

        public static bool ReadDataFromResource(string resourceName) {
            
            // ReadTopLevelElement is called for each top-level element and adds each Building to
            // Types and TypeList.
            var result = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
            
            if (result) {
                MyDebug.Info("Progress", "Loaded Building Types " + resourceName + "\nTotal Types " + Types.Count);
                
                // update upgarde references
                foreach (var bt in Types.Values) {
                    if (bt.upgradesName != null) {
                        var b = IDToType(bt.upgradesName);
                        if (b == null)
                            XmlErrorHelper.UnknownReference(bt.upgradesName, "Building Type", bt.ID);
                        bt.UpgradeTo = b;
                    }
                }

                // set building level and base type (can only be done after all
                // upgrade references have been resolved
                foreach (var bt in Types.Values) {
                    // Example: A upgrades to B and B to C. A gets level 2 and base C, B gets level
                    // 1 and base C, and C gets level 0 with itself as base.
                    int level = 0;
                    if (bt.UpgradeTo != null) {
                        level = 1;
                        var bx = bt.UpgradeTo;
                        while (bx.UpgradeTo != null) {
                            ++level;
                            bx = bx.UpgradeTo;
                        }
                        bt.BaseType = bx;
                    } else {
                        bt.BaseType = bt;
                    }

                    // Virtual buildings keep the Level read from their VirtualBuilding element.
                    if (!bt.IsVirtualBuilding)
                        bt.BuildingLevel = level;
                }
            }
            
            return result;
        }

        [CanBeNull]
        public static BuildingType IDToType(string id) {
            BuildingType t = null;
            Types.TryGetValue(id, out t);
            return t;
        }

        /// <summary>
        /// No bounds check: idx must be below TypeList.Count.
        /// </summary>
        public static BuildingType GetFromIndex(int idx) {
            return TypeList[idx];
        }

        /// <summary>
        /// Returns the first type in dictionary enumeration order that has this virtual kind and
        /// level, or null.
        /// </summary>
        public static BuildingType GetVirtualType(VirtualBuildingType type, int level) {
            foreach (var bt in Types.Values) {
                if (bt.VirtualBuilding != type)
                    continue;
                if (bt.BuildingLevel != level)
                    continue;
                return bt;
            }

            return null;
        }

        /// <summary>
        /// Elements other than Building are not consumed and report false.
        /// </summary>
        private static bool ReadTopLevelElement(IXMLNode node) {
            bool ret = false;
            
            switch (node.value) {
                case "Building":
                    // Index is Types.Count before the add, which matches the TypeList position.
                    // Dictionary.Add throws on a repeated ID; the type has already been built by
                    // then, but neither collection holds it.
                    var bt = new BuildingType(node, Types.Count);

                    Types.Add(bt.ID, bt);
                    TypeList.Add(bt);

                    ret = true;
                    break;
            }

            return ret;
        }

        private void ReadData([NotNull] IXMLNode xr) {
            // Attributes are read before child elements, so ID is known for the child error
            // messages; bool.Parse and int.Parse throw on malformed values.
            foreach (var xmlAttribute in xr.Attributes) {
                switch (xmlAttribute.name) {
                    case "ID":
                        ID = xmlAttribute.value;
                        break;
                    case "Upgrades":
                        upgradesName = xmlAttribute.value;
                        break;
                    case "InSettlement":
                        InSettlement = bool.Parse(xmlAttribute.value);
                        break;
                    case "MaxNumber":
                        MaxNumber = int.Parse(xmlAttribute.value);
                        break;
                    case "Tags":
                        Tags = xmlAttribute.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xmlAttribute, "Building " + ID);
                        break;
                }
            }

            if (translationTag == null)
                translationTag = "BD " + ID;
                
            XmlHelper.ReadXmlElements(xr, ReadBuildingElements);
        }
        
        /// <summary>
        /// Returns false for element names not handled here.
        /// </summary>
        private bool ReadBuildingElements([NotNull] IXMLNode node) {
            bool ret = false;
            switch (node.value) {
                case "Model":
                    ReadModel(node);
                    ret = true;
                    break;
                case "VirtualBuilding":
                    ReadVirtualBuilding(node);
                    ret = true;
                    break;
                case "Requirements":
                    Requirements.ReadXMLElement(node);
                    ret = true;
                    break;
                case "StaticRequirements":
                    StaticRequirements.ReadXMLElement(node);
                    ret = true;
                    break;
                case "Capability":
                    Capabilities.AddCapability(node, CapabilityType.SuitableFor.Building);
                    ret = true;
                    break;
                case "Construction":
                    ReadConstruction(node);
                    ret = true;
                    break;
            }
            return ret;
        }

        private void ReadConstruction([NotNull] IXMLNode xr) {
            foreach (var xmlAttribute in xr.Attributes) {
                switch (xmlAttribute.name) {
                    case "Cost":
                        ConstructionCost = int.Parse(xmlAttribute.value);
                        break;
                    case "SackValue":
                        SackValue = int.Parse(xmlAttribute.value);
                        break;
                    case "MinTurns":
                        MinTurns = int.Parse(xmlAttribute.value);
                        break;
                    case "Upkeep":
                        Upkeep = int.Parse(xmlAttribute.value);
                        break;
                    case "CardIcon":
                        CardIconName = xmlAttribute.value;
                        break;
                    case "CardMinorIcon":
                        CardMinorIconName = xmlAttribute.value;
                        break;
                    case "Military":
                        IsMilitary = bool.Parse(xmlAttribute.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xmlAttribute, "Building/Construction " + ID);
                        break;
                }
            }
        }

        private void ReadModel([NotNull] IXMLNode xr) {
            foreach (var xmlAttribute in xr.Attributes) {
                switch (xmlAttribute.name) {
                    case "SlotSize":
                        SlotSize = int.Parse(xmlAttribute.value);
                        break;
                    case "TempleSlot":
                        TempleSlot = bool.Parse(xmlAttribute.value);
                        break;
                    case "PalaceSlot":
                        PalaceSlot = bool.Parse(xmlAttribute.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xmlAttribute, "Building/Model" + ID);
                        break;
                }
            }
            
            foreach (var xc in xr.Children) {
                switch (xc.value) {
                    case "Prefab":
                        ReadPrefabs(xc);
                        break;
                    case "ShorePlacement":
                        ReadShorePlacement(xc);
                        break;
                    case "Placement":
                        ReadPlacement(xc);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(xc, "BuildingType/Model");
                        break;
                }
            }
            
            // Reading a Model clears the virtual kind, so a VirtualBuilding element placed before
            // Model is overridden; only the order Model then VirtualBuilding yields a virtual
            // building.
            VirtualBuilding = VirtualBuildingType.None;
        }

        /// <summary>
        /// Adds an entry when Name is present or Style resolves to a known style. Style alone gives
        /// a null name, and an unknown Style with no Name adds nothing.
        /// </summary>
        private bool ReadPrefabs([NotNull] IXMLNode xr) {
            bool foundPrefab = false;
            ArchitecturalStyle ras = null;
            string name = null;
            
            foreach (var xmlAttribute in xr.Attributes) {
                switch (xmlAttribute.name) {
                    case "Name":
                        name = xmlAttribute.value;
                        foundPrefab = true;
                        break;
                    case "Style":
                        ras = ArchitecturalStyle.IDToStyle(xmlAttribute.value);
                        if (ras == null)
                            XmlErrorHelper.UnknownReference(xmlAttribute.value, "Architectural Style", ID);
                        else
                            foundPrefab = true;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xmlAttribute, "Building/Model/Prefab " + ID);
                        break;
                }
            }

            if (foundPrefab) {
                modelNames.Add(new Pair<string, ArchitecturalStyle>(name,ras));       
            }
            
            return foundPrefab;
        }

        private bool ReadShorePlacement([NotNull] IXMLNode xr) {
            bool ret = false;
            // Set to Shore even when no attribute follows; ret is true only if Parameter or
            // FixedHeight is given.
            Placement = PlacementType.Shore;
            foreach (var xmlAttribute in xr.Attributes) {
                switch (xmlAttribute.name) {
                    case "Parameter":
                        PlacementParameter = XmlHelper.ParseFloat(xmlAttribute.value);
                        ret = true;
                        break;
                    case "FixedHeight":
                        PlacementHeight = XmlHelper.ParseFloat(xmlAttribute.value);
                        ret = true;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xmlAttribute, "Building/Model/ExternalPlacement " + ID);
                        break;
                }
            }
            return ret;
        }
        
        private bool ReadPlacement([NotNull] IXMLNode xr) {
            // Converts 0–255 channel values to Unity's 0–1 range; for example, R="128" becomes
            // about 0.502. Missing channels stay 1 from white, and alpha stays 1.
            Placement = PlacementType.PlacementDot;
            var c = Color.white;
            
            foreach (var xmlAttribute in xr.Attributes) {
                switch (xmlAttribute.name) {
                    case "R":
                        c.r = XmlHelper.ParseFloat(xmlAttribute.value) / 255.0f;
                        break;
                    case "G":
                        c.g = XmlHelper.ParseFloat(xmlAttribute.value) / 255.0f;
                        break;
                    case "B":
                        c.b = XmlHelper.ParseFloat(xmlAttribute.value) / 255.0f;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xmlAttribute, "Building Type Placement " + ID);
                        break;
                }
            }

            PlacementColor = c;
            
            return true;
        }
        
        private void ReadVirtualBuilding([NotNull] IXMLNode xr) {
            foreach (var xmlAttribute in xr.Attributes) {
                switch (xmlAttribute.name) {
                    case "Type":
                        // Enum.Parse is case-sensitive here and throws for a name not in
                        // VirtualBuildingType.
                        VirtualBuilding = (VirtualBuildingType)
                            Enum.Parse(typeof(VirtualBuildingType), xmlAttribute.value);
                        break;
                    case "Level":
                        BuildingLevel = int.Parse(xmlAttribute.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xmlAttribute, "Building/VirtualBuilding" + ID);
                        break;
                }
            }
        }

        public bool Has(CapabilityType ct) {
            // Delegates to the capability list filled from Capability elements.
            return Capabilities.Has(ct);
        }
        
        public int Level(CapabilityType ct) {
            return Capabilities.Level(ct);
        }

        public override string ToString() {
            return ID;
        }
    }
}
