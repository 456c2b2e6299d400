/*
 * Loads terrain, climate and season definitions from an XML resource into static registries, and
 * builds climate-specific variants of terrain types. ReadDataFromString walks the root's children:
 * each Terrain element becomes a default type read by ReadData, while Climate and Season elements
 * are handed to ClimateType and SeasonData. OverrideForClimate copies a default type, sets its
 * climate and reapplies attributes and child elements on top, adding the result to AllTypes but
 * not DefaultTypes. Material and heightmap names are interned into shared static lists whose
 * positions serve as indices. Lookups prefer a variant matching the climate and fall back to the
 * default type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// Each instance is one terrain type, either a default read from a Terrain element or a climate
    /// variant copied from one; both kinds get Index equal to AllTypes.Count just before they are
    /// added, so AllTypes[t.Index] is t.
    /// </summary>
    [Serializable]
	public class TerrainType
    {
        /// <summary>
        /// Set together with MoveClass from the MoveClass attribute; stays 0 when that attribute is
        /// missing or names an unknown class.
        /// </summary>
        public  int MoveClassIndex;
        public bool CausesAttrition;

		public string ID { get; private set; }
		public string ScreenName { get; private set; }

		/// <summary>
		/// DefaultTypes holds only types read from Terrain elements, while AllTypes also holds
		/// every climate variant.
		/// </summary>
		public static readonly List<TerrainType> DefaultTypes = new List<TerrainType>();
		public static readonly List<TerrainType> AllTypes = new List<TerrainType>();

		public int Index { get; private set; }

		/// <summary>
		/// Packed as r*65536 + g*256 + b by ReadMapColorElement.
		/// </summary>
		public int MapColor { get; private set; }
		public bool IsWater { get; private set; }
		public bool IsSea { get; private set; }
		public bool IsRiver { get; private set; }
		public bool IsLake { get; private set; }
		public bool OffMap { get; private set; }

		/// <summary>
		/// Null for default types; for a variant, the default it was copied from, which the
		/// material readers compare against to tell inherited slots from overridden ones.
		/// </summary>
		public TerrainType BaseType { get; private set; }

		/// <summary>
		/// Slots are indexed by (int)SeasonType and hold positions in MaterialNames; while a
		/// default type is read, a slot still holding 0 counts as unset.
		/// </summary>
		public readonly int [] MaterialIndices = new int[4];
		public readonly int [] WaterMaterialIndices = new int[4];

		public ClimateType ClimateType { get; private set; }

		public float HeightmapOffset { get; private set; }

		/// <summary>
		/// ReadData stores the attribute times 65536 and a variant adds its climate's OverlayOrder
		/// + 1, so a variant sorts just after its default: attribute 3 gives 196608, and a climate
		/// with OverlayOrder 2 makes the variant 196611.
		/// </summary>
		public int OverlayOrder { get; private set; }
		public bool AllowFlatLod { get; private set; }

		public enum ResHint
		{
			Low,
			Normal,
			High,
			VeryHigh,
			Terrace
		}
		public ResHint ResolutionHint {get; private set;}

		/// <summary>
		/// Not read from a Material element: only ResHint, AllowFlatLod, SteepToRiver and
		/// CausesAttrition attributes can change on a variant.
		/// </summary>
		public bool SteepToRiver { get; private set; }

		public EnvironmentSet EnviromentalItemsSet { get; private set; }

		internal AmbientSet AmbientCreatureSet { get; private set; }
		   
		internal string ExternalPlacementMapName {get; private set; }
		
		/// <summary>
		/// Shared by all types; a name gets the next position on first use and keeps it, so indices
		/// follow the order in which names first appear.
		/// </summary>
		public static readonly List<string> MaterialNames = new List<string>();
		public static readonly List<string> HeightmapNames = new List<string>();
		public static readonly List<string> CoastmapNames = new List<string>();

		public int HeightmapIndex { get; private set; }
		
		/// <summary>
		/// Set only from default types: the one with OffMap in its Data element and the one whose
		/// ID is "Unexplored".
		/// </summary>
		public static TerrainType OffMapTT { get; private set; }
		public static TerrainType UnexploredTT { get; private set; }

		internal MovementRules.TerrainMovementClass MoveClass { get; private set; }
		
		public bool IsFarmland { get; private set; }
		public bool IsIrrigationSource { get; private set; }
		/// <summary>
		/// Recomputed by TestIfFarmableWithAgriculture after each type or variant is read.
		/// </summary>
		public bool IsInitiallyFarmableWithAgriculture { get; private set; }
		
		public bool AllowSettlement { get; private set; }
		/// <summary>
		/// Falls back to AllowSettlement whenever a Data element lacks an AdjacentSettlement
		/// attribute.
		/// </summary>
		public bool AllowAdjacentSettlement {get;private set;}
		public bool AllowRoad { get; private set; }
		public bool AllowAdjacentPort { get; private set; }
		

		public float  FoodProduction1 {get;private set;}
		public float  FoodProduction2 {get; private set; }
		public int Grazing { get; private set; }

		public string AmbientSoundName;
		public string AmbientWinterSoundName;

		public List<ImprovementPotential> AllowedImprovements { get; private set; }

		public bool Floods { get; private set; }
		public bool IsFlooded { get; private set; }
		public string PillagedTypeName { get; private set; }

		/// <summary>
		/// Used for default types; every other field keeps its default until ReadData fills it.
		/// </summary>
		private TerrainType(int index)
		{
			this.Index = index;
			AllowedImprovements = new List<ImprovementPotential>();
		}

		/// <summary>
		/// Builds a climate variant. Every field is copied and BaseType points at the source; the
		/// material arrays are copied element by element into this instance's own arrays, so
		/// Material elements read for the variant leave the default's slots unchanged.
		/// </summary>
		private TerrainType(int index, TerrainType other)
		{
			Index = index;
			ID = other.ID;
			ScreenName = other.ScreenName;
			MapColor = other.MapColor;
			IsWater = other.IsWater;
			IsSea = other.IsSea;
			IsRiver = other.IsRiver;
			IsLake = other.IsLake;
			OffMap = other.OffMap;
			this.BaseType = other;
			this.ClimateType = other.ClimateType;
			HeightmapOffset = other.HeightmapOffset;
			OverlayOrder = other.OverlayOrder;
			AllowFlatLod = other.AllowFlatLod;
			ResolutionHint = other.ResolutionHint;
			SteepToRiver = other.SteepToRiver;
			AmbientSoundName = other.AmbientSoundName;
			AmbientWinterSoundName = other.AmbientWinterSoundName;

			for (int i =0;i<MaterialIndices.Length;i++)
			{
				MaterialIndices[i] = other.MaterialIndices[i];
				WaterMaterialIndices[i]  = other.WaterMaterialIndices[i];
			}

			HeightmapIndex = other.HeightmapIndex;

			EnviromentalItemsSet = other.EnviromentalItemsSet;

			AmbientCreatureSet = other.AmbientCreatureSet;
			ExternalPlacementMapName = other.ExternalPlacementMapName;
			MoveClass = other.MoveClass;
			MoveClassIndex = other.MoveClassIndex;
			CausesAttrition = other.CausesAttrition;

			IsFarmland = other.IsFarmland;
			IsIrrigationSource = other.IsIrrigationSource;
			IsInitiallyFarmableWithAgriculture = other.IsInitiallyFarmableWithAgriculture;
			AllowSettlement = other.AllowSettlement;
			AllowAdjacentSettlement = other.AllowAdjacentSettlement;
			AllowRoad = other.AllowRoad;
			AllowAdjacentPort = other.AllowAdjacentPort;

			FoodProduction1 = other.FoodProduction1;
			FoodProduction2 = other.FoodProduction2;
			Grazing = other.Grazing;

			// This is a copy of the list, not the same instance. An Improvement element read in
			// ReadChildElements for a variant is added only to that variant's list.
			AllowedImprovements = new List<ImprovementPotential>(other.AllowedImprovements);

			Floods = other.Floods;
			IsFlooded = other.IsFlooded;
			PillagedTypeName = other.PillagedTypeName;
		}

		public override string ToString()
		{
			return ID;
		}

		/// <summary>
		/// The season check runs only after the whole file is read, since Season elements may
		/// appear anywhere among the root's children.
		/// </summary>
		public static void ReadData()
		{
			ReadDataFromResource("XML/TerrainAndClimate");
			MyDebug.Assert(SeasonData.AllSeasonsDefined,"Not enough seaons defined in TerrainAndClimate XML");
		}

		/// <summary>
		/// Returns false when Resources.Load finds no TextAsset; SetCurrentFile comes first so that
		/// errors reported during parsing name this resource.
		/// </summary>
		public static bool ReadDataFromResource(string resourceName)
		{
			TextAsset xa = (TextAsset)UnityEngine.Resources.Load(resourceName,typeof(TextAsset));
			if (xa == null)
			{
				
				MyDebug.Assert(false,"Unable to open Terrain Types " + resourceName);
				MyDebug.Assert(false,"Resources","Unable to open Terrain Types " + resourceName);
				return false;
			}
			XmlErrorHelper.SetCurrentFile(resourceName);		
			return ReadDataFromString(xa.text);
		}

		/// <summary>
		/// Appends to the static lists without clearing them, so reading the same data twice
		/// duplicates every type. On an exception it returns false, but types added before the
		/// failure stay registered.
		/// </summary>
		public static bool ReadDataFromString(string xmlData)
		{	
			try
			{
				
				XMLParser xp = new XMLParser(xmlData);
				xp.Parse();
				
				foreach(IXMLNode xe in xp.XMLRootElement.Children)
				{
					// Text and comment nodes between elements are skipped.
					if (xe.type != XMLNodeType.Element)
						continue;

					if (xe.value == "Terrain")
					{
						TerrainType tt = new TerrainType(AllTypes.Count);
						tt.ReadData(xe);

						// Only asserts: the duplicate is still added, and ID lookups over
						// DefaultTypes return the first match.
						if(AllTypes.Exists(x=> x.ID == tt.ID ))
						{
							MyDebug.Assert(false,"Duplicate default terrain type " + tt.ID);
							MyDebug.Assert(false,"Terrain","Duplicate default terrain type");					
						}
						AllTypes.Add(tt);
						DefaultTypes.Add(tt);
						if (tt.OffMap)
						{
							MyDebug.Assert(OffMapTT==null,"Terrain","Offmap terrain defined more than once");
							MyDebug.Assert(OffMapTT==null,"Offmap terrain defined more than once");
							OffMapTT = tt;
						}
						if (tt.ID == "Unexplored")
						{
							MyDebug.Assert(UnexploredTT==null,"Terrain","Unexplored terrain defined more than once");
							MyDebug.Assert(UnexploredTT==null,"Unexplored terrain defined more than once");
							UnexploredTT = tt;
						}
					}
					else if (xe.value == "Climate")
					{
						ClimateType.AddClimateType(xe);
					}
					else if (xe.value == "Season")
					{
						SeasonData.ReadSeasonData(xe);
					}
					else
					{
						MyDebug.Assert(false,"Terrain", "Unexpected element in TerrainType data " + xe.value);
						MyDebug.Assert(false,"Unexpected element in TerrainType data " + xe.value);
					}
				}

			}
			catch (Exception e)
			{
				MyDebug.Assert(false,"Terrain","Excecption reading terrain data " + e);
				MyDebug.Assert(false,"Excecption reading terrain data " + e);
				return false;
			}

			return true;
		}

		/// <summary>
		/// The ID attribute must name a type already in DefaultTypes; if the attribute is missing,
		/// Find returns null and reading .value throws.
		/// </summary>
		public static TerrainType OverrideForClimate(ClimateType ct, IXMLNode xe)
		{
			
			string id = xe.Attributes.Find(x => x.name == "ID").value;		
			
			TerrainType original = DefaultTypes.Find(x => x.ID == id);
			if (original == null)
			{
				MyDebug.Assert(false,"Terrain","Attempting to override non existant terrain type " + id);				
				MyDebug.Assert(false,"Attempting to override non existant terrain type " + id);
				return null;
			}

			TerrainType newType = new TerrainType(AllTypes.Count,original);
			newType.ClimateType = ct;
			// Applied to the copied order, which already includes the default's value times 65536.
			newType.OverlayOrder += ct.OverlayOrder + 1;
			// Attributes before children. Child elements overwrite copied values, append to the
			// copied improvement list, and replace only the material slots that still match
			// BaseType.
			newType.ReadOverriddenAttributes(xe);
			newType.ReadChildElements(xe);

			// Checked before the Add, so it catches only an earlier variant of the same ID and
			// climate.
			MyDebug.Assert(!AllTypes.Exists(x=> x.ClimateType == ct && x.ID == newType.ID), "Terrain", "Terrain type " + id + " overridden twice in " + ct.ID);
			AllTypes.Add(newType);

			// Must run after ReadChildElements, because the variant may have gained Farm
			// improvements.
			newType.TestIfFarmableWithAgriculture();

			return newType;
		}

		/// <summary>
		/// season must be a concrete season whose int value is within the four slots.
		/// </summary>
		internal Material GetMaterial(SeasonType season)
		{
			int mi = MaterialIndices[(int)season];
			return TMatManager.Materials[mi];
		}

		/// <summary>
		/// Returns null if the climate ID is unknown, even when a default type with that ID exists.
		/// Default types keep a null ClimateType, so the first loop matches only variants of this
		/// climate, and the second supplies the default.
		/// </summary>
		public static TerrainType GetTerrainTypeFromID(string terrainID, string climateID)
		{
			ClimateType ct = ClimateType.Types.Find(x => x.ID == climateID);
			if(ct == null) return null;
			
			foreach(TerrainType tt in AllTypes)
			{
				if (tt.ID == terrainID && tt.ClimateType == ct )
					return tt;
			}
			
			foreach(TerrainType tt in DefaultTypes)
			{
				if (tt.ID == terrainID )
					return tt;
			}
			
			return null;
		}

		/// <summary>
		/// Searches defaults only, so climate variants are never returned.
		/// </summary>
		public static TerrainType GetTerrainTypeFromID(string terrainID)
		{
			foreach(TerrainType tt in DefaultTypes)
			{
				if (tt.ID == terrainID )
					return tt;
			}
			
			return null;
		}

		/// <summary>
		/// Returns null when neither a variant for ct nor any default has IsFlooded set.
		/// </summary>
		public static TerrainType GetFloodedTerrainForClimate(ClimateType ct)
		{
			TerrainType ft = AllTypes.Find(x => x.IsFlooded && x.ClimateType == ct);
			if (ft == null)
				ft = DefaultTypes.Find(x => x.IsFlooded);
			return ft;
		}

		/// <summary>
		/// Reads a Terrain element: attributes, then children, then the overlay check and farm
		/// test. ScreenName is translated from TranslationTag, or from ID when that attribute is
		/// absent.
		/// </summary>
		private void ReadData(IXMLNode xe)
		{			
			string trans= null;
			foreach(XMLAttribute at in xe.Attributes)
			{
				switch (at.name)
				{
				case "ID":
					this.ID = at.value;
				break;
				case "TranslationTag":
					trans = at.value;
				break;
				case "OverlayOrder":
					// Shifting by 65536 leaves the low values free for the per-climate offsets
					// added in OverrideForClimate.
					OverlayOrder = int.Parse(at.value) * 65536;
				break;
				case "AllowFlatLod":
					AllowFlatLod = bool.Parse(at.value);
				break;
				case "SteepToRiver":
					SteepToRiver = bool.Parse(at.value);
				break;
				case "ResHint":
					ResolutionHint = (ResHint)System.Enum.Parse(typeof(ResHint),at.value);
					break;
				case "MoveClass":
					MovementRules.TerrainMovementClass mc = MovementRules.GetTerrainClass(at.value);
					// On an unknown class the error is reported and MoveClass stays null.
					if (mc == null)
						XmlErrorHelper.UnknownReference(at.value,"Terrain Movement Class","Terrain Type");					
					else
					{
						MoveClass = mc;
						this.MoveClassIndex = mc.Index;
					}

					break;
				case "CausesAttrition":
					CausesAttrition = bool.Parse(at.value);
					break;
				default:
					// Unknown attributes are reported but reading continues with the next one.
					MyDebug.Assert(false,"Terrain","Unknown attribute in TerrainType " + at.name);
					MyDebug.Assert(false,"Unknown attribute in TerrainType " + at.name);
					break;
				}
			}

			if (trans == null)
				trans = ID;

			this.ScreenName = TextManager.Translate(trans);

			ReadChildElements(xe);

			// Runs before this type is added, so it compares against all earlier types and
			// variants.
			MyDebug.Assert(!AllTypes.Exists(x=>x.OverlayOrder == this.OverlayOrder),"Terrain","Another type has same overlay order as " + ID);
			MyDebug.Assert(!AllTypes.Exists(x=>x.OverlayOrder == this.OverlayOrder),"Another type has same overlay order as " + ID);

			TestIfFarmableWithAgriculture();
		}

		/// <summary>
		/// True when any Farm improvement has no Requirements or no technology requirement other
		/// than Agriculture. A Farm needing only Agriculture gives true, a Farm that also needs
		/// another technology is skipped, and non-technology requirements are ignored.
		/// </summary>
		private void TestIfFarmableWithAgriculture()
		{
			IsInitiallyFarmableWithAgriculture = false;

			foreach(ImprovementPotential ip in this.AllowedImprovements)
			{
				if (ip.ImprovementType != TerrainImprovement.Type.Farm)
					continue;

				if (ip.Requirements != null && ip.Requirements.Exists(x=>x is RequireTechnology && ((RequireTechnology)x).ItemName != "Agriculture" ))
					continue;				

				IsInitiallyFarmableWithAgriculture = true;
				break;
			}

		}

		/// <summary>
		/// Only these attributes may differ on a variant; ID is skipped because it was used for the
		/// lookup, and TranslationTag, OverlayOrder and MoveClass are reported as unexpected.
		/// </summary>
		private void ReadOverriddenAttributes(IXMLNode xe)
		{			
			foreach(XMLAttribute at in xe.Attributes)
			{
				switch (at.name)
				{
				case "AllowFlatLod":
					AllowFlatLod = bool.Parse(at.value);
				break;
				case "SteepToRiver":
					SteepToRiver = bool.Parse(at.value);
				break;
				case "ResHint":
					ResolutionHint = (ResHint)System.Enum.Parse(typeof(ResHint),at.value);
					break;
				case "ID":			
					break;
				case "CausesAttrition":
					CausesAttrition = bool.Parse(at.value);
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(at,"Overriden Terrain Type");
				break;
				}
			}
		}

		/// <summary>
		/// Shared by default and variant reading. Each handler overwrites the values it reads, so
		/// on a variant an element replaces the inherited value, while Improvement elements append.
		/// </summary>
		private void ReadChildElements(IXMLNode xe)
		{
			foreach(IXMLNode ch in xe.Children)
			{
				if (ch.type != XMLNodeType.Element)
					continue;

				switch (ch.value)
				{
				case "Heightmap":
					ReadHeightmapElement(ch);
				break;
				case "Material":
					ReadMaterialElement(ch);
				break;
				case "WaterMaterial":
					ReadWaterMaterialElement(ch);
				break;
				case "EnvironmentSet":
					ReadEnvironmentSetElement(ch);
					break;
				case "AmbientCreatureSet":
					ReadAmbientCreatureSetElement(ch);
				break;
				case "ExternalPlacementMap":
					ReaExternalPlacementMap(ch);
				break;
				case "MapColor":
					ReadMapColorElement(ch);
				break;
				case "Data":
					ReadDataElement(ch);
				break;
				case "Improvement":
					// Constructing the potential also registers it in
					// ImprovementPotential.ImprovementsList.
					AllowedImprovements.Add(new ImprovementPotential(ch));
				break;
				case "Production":
					ReadProductionElement(ch);
				break;

				default:
					MyDebug.Assert(false,"Terrain","Unknown element in TerrainType " + ch.value);
					MyDebug.Assert(false,"Unknown element in TerrainType " + ch.value);
				break;
				}
			}
		}

		private void ReadProductionElement(IXMLNode ch)
		{
			foreach(XMLAttribute at in ch.Attributes)
			{
				switch (at.name)
				{
				case "Food1":
					FoodProduction1 = XmlHelper.ParseFloat(at.value);
				break;
				case "Food2":
					FoodProduction2 = XmlHelper.ParseFloat(at.value);
				break;
				case "Grazing":
					Grazing = int.Parse(at.value);
				break;
					default:
					XmlErrorHelper.UnexpectedAttribute(at,"TerrainType Production");
				break;
				}
			}

		}

		private void ReadEnvironmentSetElement(IXMLNode ch)
		{
			foreach(XMLAttribute at in ch.Attributes)
			{
				switch(at.name)
				{
				case "Name":
					// Assigned even when the lookup fails, so an unknown name clears a set
					// inherited from the default type.
					EnvironmentSet es = EnvironmentSet.Sets.Find(x=> x.ID == at.value);
					this.EnviromentalItemsSet = es;

					if (es == null)
						XmlErrorHelper.UnknownReference(at.value,"Environment Set",ID);
				break;
				case "AmbientSound":
					this.AmbientSoundName = at.value;
				break;
				case "WinterSound":
					this.AmbientWinterSoundName = at.value;
				break;
				default:
					XmlErrorHelper.UnexpectedAttribute(at,"TerrainType EnvironmentSet");
				break;
				}
			}
      
		}

		private void ReadAmbientCreatureSetElement(IXMLNode ch)
		{
			foreach(XMLAttribute at in ch.Attributes)
			{
				switch (at.name)
				{
				case "Name":
					// As with the environment set, an unknown name leaves null in place of any
					// inherited set.
					AmbientCreatureSet = AmbientSet.GetFromID(at.value);
					if (AmbientCreatureSet == null)
						XmlErrorHelper.UnknownReference(at.value,"Ambient Set","Terrain Type");
				break;
				default:
					XmlErrorHelper.UnexpectedAttribute(at,"TerrainType AmbientCreatureSet");
				break;
				}
			}
		}

		private void ReaExternalPlacementMap(IXMLNode ch)
		{
			foreach(XMLAttribute at in ch.Attributes)
			{
				switch(at.name)
				{
				case "Name":
					this.ExternalPlacementMapName = at.value;
				break;
				default:
					XmlErrorHelper.UnexpectedAttribute(at,"TerrainType ExternalPlacementMap");
				break;
				}
			}
		}

		private void ReadMapColorElement(IXMLNode el)
		{
			// A missing component counts as 0. R=10, G=20, B=30 gives 655360 + 5120 + 30 = 660510,
			// shown as A141E by DBInfoString.
			int r=0,g=0,b=0;

			foreach(XMLAttribute at in el.Attributes)
			{
				switch(at.name)
				{
				case "R":
					r = int.Parse(at.value);
				break;
				case "G":
					g = int.Parse(at.value);
				break;
				case "B":
					b = int.Parse(at.value);
				break;
				default:
					MyDebug.Assert(false,"Terrain","Unknown attribute in TerrainType Map Color " + at.name);
				break;
				}
			}

			MapColor = r*65536 + g*256 + b;
		}

		private void ReadDataElement(IXMLNode el)
		{
			bool hasAdjacent=false;
			foreach(XMLAttribute at in el.Attributes)
			{
				switch(at.name)
				{
				case "Water":
					this.IsWater = bool.Parse(at.value);
					break;
				case "Sea":
					this.IsSea = bool.Parse(at.value);
					break;
				case "River":
					this.IsRiver = bool.Parse(at.value);
					break;
				case "Lake":
					IsLake = bool.Parse(at.value);
					break;
				case "OffMap":
					OffMap = bool.Parse(at.value);
					break;
				case "Farmland":
					this.IsFarmland = bool.Parse(at.value);
					break;
				case "IrrigationSource":
					this.IsIrrigationSource = bool.Parse(at.value);
					break;
				case "AllowRoad":
					AllowRoad = bool.Parse(at.value);
					break;
				case "AllowAdjacentPort":
					AllowAdjacentPort = bool.Parse(at.value);
					break;
				case "AllowSettlement":
					AllowSettlement = bool.Parse(at.value);
					break;
				case "AdjacentSettlement":
					AllowAdjacentSettlement = bool.Parse(at.value);
					hasAdjacent = true;
					break;
				case "Floods":
					Floods = bool.Parse(at.value);
					break;
				case "IsFlooded":
					IsFlooded = bool.Parse(at.value);
					break;
				case "PillagedType":					
					PillagedTypeName = at.value;
					break;
				default:
					MyDebug.Assert(false,"Terrain","Unknown attribute in TerrainType Data " + at.name);
				break;
				}
			}

			// On a variant, a Data element without AdjacentSettlement resets the inherited value
			// to the current AllowSettlement.
			if (!hasAdjacent)
				AllowAdjacentSettlement = AllowSettlement;
		}

		private void ReadWaterMaterialElement(IXMLNode el)
		{
			string mmn = null;
			// A missing Season attribute means the material applies to every slot not yet set; the
			// attribute is parsed ignoring case.
			SeasonType season = SeasonType.Any;
			foreach(XMLAttribute at in el.Attributes)
			{
				switch(at.name)
				{
				case "Name":
					mmn = at.value;
				break;
				case "Season":
					season = (SeasonType)System.Enum.Parse(typeof(SeasonType),at.value,true);
				break;
				default:
					MyDebug.Assert(false,"Terrain","Unknown attribute in TerrainType Water Material" + at.name);
					MyDebug.Assert(false,"Unknown attribute in TerrainType Water Material" + at.name);
					break;
				}
			}
			int m = GetMaterialIndex(mmn);

			// A seasonal element wins over an Any element in either order. Any fills only slots
			// still unset: for a default, slots holding 0; for a variant, slots still equal to
			// BaseType's. With base slots all 2, a seasonal element setting one slot to 7 followed
			// by Any with index 8 yields three 8s and the 7.
			if (season == SeasonType.Any)
			{
				for (int i =0;i<WaterMaterialIndices.Length;i++)
				{
					if (BaseType != null)
					{
						if ( WaterMaterialIndices[i] == BaseType.WaterMaterialIndices[i]) 
							WaterMaterialIndices[i] = m;
					}
					else 
					{
						if (WaterMaterialIndices[i] == 0)
							WaterMaterialIndices[i] = m;	
					}
				}
			}
			else
			{
				WaterMaterialIndices[(int)season] = m;
			}
		}

		/// <summary>
		/// Same slot rules as ReadWaterMaterialElement, applied to MaterialIndices.
		/// </summary>
		private void ReadMaterialElement(IXMLNode el)
		{
			string mmn = null;
			SeasonType season = SeasonType.Any;
			foreach(XMLAttribute at in el.Attributes)
			{
				switch(at.name)
				{
				case "Name":
					mmn = at.value;
				break;
				case "Season":
					season = (SeasonType)System.Enum.Parse(typeof(SeasonType),at.value,true);
				break;
				default:
					MyDebug.Assert(false,"Terrain","Unknown attribute in TerrainType Material" + at.name);
					MyDebug.Assert(false,"Unknown attribute in TerrainType Material" + at.name);
					break;
				}
			}
			int m = GetMaterialIndex(mmn);

			if (season == SeasonType.Any)
			{
				for (int i =0;i<MaterialIndices.Length;i++)
				{
					if (BaseType != null)
						{
						if ( MaterialIndices[i] == BaseType.MaterialIndices[i]) 
							MaterialIndices[i] = m;
						}
					else 
					{
						if (MaterialIndices[i] == 0)
							MaterialIndices[i] = m;	
					}
				}
			}
			else
			{
				MaterialIndices[(int)season] = m;
			}

		}

		/// <summary>
		/// HeightmapIndex keeps 0 when no Heightmap element sets a name.
		/// </summary>
		private void  ReadHeightmapElement(IXMLNode el)
		{
			foreach(XMLAttribute at in el.Attributes)
			{
				switch(at.name)
				{
				case "Name":
					HeightmapIndex = GetHeightmapIndex(at.value);
				break;
				case "Offset":
					HeightmapOffset = XmlHelper.ParseFloat(at.value);
				break;
				default:
					MyDebug.Assert(false,"Terrain","Unknown attribute in TerrainType Heightmap " + at.name);
					MyDebug.Assert(false,"Unknown attribute in TerrainType Heightmap " + at.name);
				break;
				}
			}
		}

		/// <summary>
		/// Linear search then append: the first new name gets 0, the next 1, and a repeated name
		/// returns its earlier index.
		/// </summary>
		private static int GetMaterialIndex(string name)
		{
			int t = MaterialNames.IndexOf(name);
			if (t != -1)
				return t;
			
			MaterialNames.Add(name);
			return MaterialNames.Count-1;
		}
		private static int GetHeightmapIndex(string name)
		{
			int t = HeightmapNames.IndexOf(name);
			if (t != -1)
				return t;
			
			HeightmapNames.Add(name);
			return HeightmapNames.Count-1;
		}
		private static int GetCoastmapIndex(string name)
		{
			int t = CoastmapNames.IndexOf(name);
			if (t != -1)
				return t;
			
			CoastmapNames.Add(name);
			return CoastmapNames.Count-1;
		}

		/// <summary>
		/// Indexes HeightmapNames with HeightmapIndex, so at least one heightmap name must be
		/// registered.
		/// </summary>
		private string DBInfoString()
		{
			string cn = ClimateType==null ?"Default":ClimateType.ScreenName;
			string infoStr = "ID " + ID + " Name " + ScreenName + " Index " + Index + " " + cn + " Overlay " + OverlayOrder + 
				"\n" + (IsWater ?"Water":"Land") + " MapColor " + MapColor.ToString("X") + "\nHM " + HeightmapNames[HeightmapIndex] + " Offset " + HeightmapOffset;

			string matstring = "\nMaterials ";
			for (int i =0;i<MaterialIndices.Length;i++)
			{
				matstring += MaterialIndices[i] + " ";
			}
			matstring += "\nWater Materials ";
			for (int i =0;i<WaterMaterialIndices.Length;i++)
			{
				matstring += WaterMaterialIndices[i] + " ";
			}
			infoStr += matstring;

			return infoStr;
		}


		/// <summary>
		/// Describes one improvement a terrain allows. Every instance is added to ImprovementsList
		/// with Index equal to its position, and GetFromID resolves the ID that SetID builds from
		/// type and target.
		/// </summary>
		public class ImprovementPotential : SerializeByID
		{
			public int Index;
			public TerrainImprovement.Type ImprovementType;
			public string TargetTypeName;
			public string SpriteName;
			public string ScreenName;
			public int Labour;

			public Requirements Requirements;

			public ImprovementPotential(IXMLNode xr)
			{
				Index = ImprovementsList.Count;
				foreach(XMLAttribute at in xr.Attributes)
				{
					switch(at.name)
					{
					case "Type":
						// Only Farm and Clearing are accepted from XML; Road comes from the static
						// constructor.
						if (at.value == "Farm")
							ImprovementType = TerrainImprovement.Type.Farm;
						else if (at.value == "Clearing")
							ImprovementType = TerrainImprovement.Type.Clearing;
						else
							XmlErrorHelper.DataError(xr,"Unknown improvement type");
					break;
					case "To":
						TargetTypeName = at.value;
					break;
					case "Labor":
						Labour = int.Parse(at.value);
					break;
					case "Sprite":
						SpriteName = at.value;
					break;
					case "NameTag":
					ScreenName = TextManager.Translate(at.value);
					break;
					default:
						MyDebug.Assert(false,"Terrain","Unknown attribute in TerrainType Improvement "  + at.name);
					break;
					}
				}

				foreach(IXMLNode ch in xr.Children)
				{
					if (ch.type != XMLNodeType.Element)
						continue;
					switch (ch.value) 
					{
						case "Requirements":
						// Requirements stays null when no Requirements child is present, which
						// TestIfFarmableWithAgriculture allows for.
						Requirements = new Requirements();
						Requirements.ReadXMLElement(ch);
					break;
						default:
						MyDebug.Assert(false,"Terrain","Unknown element in TerrainType Improvement" + ch.value);
					break;
					}
				}

                SetID();
                ImprovementsList.Add(this);
			}

            /// <summary>
            /// Builds a code-defined potential with no target type and an empty Requirements.
            /// </summary>
            public ImprovementPotential(TerrainImprovement.Type t, string spriteName, int labour)
            {
                this.Index = ImprovementsList.Count;
                this.ImprovementType = t;
                this.TargetTypeName = null;
                this.SpriteName = spriteName;
                this.Labour = labour;
                this.Requirements = new Requirements();
                SetID();
                ImprovementsList.Add(this);
            }

			public static List<ImprovementPotential> ImprovementsList = new List<ImprovementPotential>();

            public static ImprovementPotential RoadImprovement;

            /// <summary>
            /// Field initializers run before this body, so ImprovementsList exists when
            /// RoadImprovement is created; since any construction first triggers this constructor,
            /// the road entry gets Index 0.
            /// </summary>
            static ImprovementPotential()
            {
                SetSerializtionData(typeof(ImprovementPotential), "ImprovementPotential", GetFromID);
                RoadImprovement = new ImprovementPotential(TerrainImprovement.Type.Road, "G_ExtConstruct_Roads_01", 2);

            }

			/// <summary>
			/// A null target leaves the terrain unchanged. Otherwise a type with the target ID and
			/// the old type's climate is preferred; for an old default type, whose climate is null,
			/// that first loop already matches the default. If nothing matches, an error is logged
			/// and oldType returned.
			/// </summary>
			public TerrainType GetNewType(TerrainType oldType)
			{
				if (TargetTypeName == null)
					return oldType;

				foreach(TerrainType tt in TerrainType.AllTypes)
				{
					if (tt.ID == TargetTypeName && tt.ClimateType == oldType.ClimateType)
						return tt;
				}
				foreach(TerrainType tt in TerrainType.DefaultTypes)
				{
					if (tt.ID == TargetTypeName)
						return tt;
				}
                MyDebug.Error("Terrain", "Upgraded terrain not found from " + oldType.ID + " to " + TargetTypeName);
				return oldType;
			}

            /// <summary>
            /// IDs are not unique per terrain: potentials with the same type and target share an
            /// ID, and Find returns the earliest.
            /// </summary>
            public static ImprovementPotential GetFromID(string id)
            {
                return ImprovementsList.Find(x => x.ID == id);
            }


            /// <summary>
            /// Farm with target "Grass" gives "Farm Grass"; a potential with no target gives just
            /// its type name, as with "Road".
            /// </summary>
            private void SetID()
            {
                if (TargetTypeName == null)
                    ID = this.ImprovementType.ToString();
                else
                    ID = this.ImprovementType.ToString() + " " + this.TargetTypeName;
            }
		}
	}	
}
