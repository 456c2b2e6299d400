/*
 * Turns XML proxy definitions into typed descriptions for bridges, wall pieces, positions, general
 * slots, building slots and status markers, and swaps textures on registered materials when the
 * season changes. Each proxy constructor reads its attributes first and then its child
 * "Replacement" or "Filler" elements. Unknown attributes, elements or references go to
 * XmlErrorHelper, and prefabs are loaded with Resources.Load while parsing. Wall proxies keep
 * entries keyed by level, tech level and upgrade level, and fold their hit points into static
 * min/max tables that all wall proxies share. General proxies keep one weighted random list per
 * architectural style, and SeasonalMaterial keeps a static registry that ChangeSeasonAll walks.
 */
using System;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.CoreTypes;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Debugging;
using Neutronium;

namespace Irrelevant.Assets.Scripts.Models
{	
	/// <summary>
	/// Without a MoatCrossing attribute the field stays false, and any value bool.Parse rejects
	/// throws out of the constructor.
	/// </summary>
	internal class BridgeProxy : ProxyDescription
	{
		public readonly bool MoatCrossing;
		
		public BridgeProxy(IXMLNode node)
		{
			foreach(XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
					case "Prefab":
						PrefabName = attr.value;
						break;
					case "MoatCrossing":
						MoatCrossing = bool.Parse(attr.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(attr, "BridgeProxy");
						break;
				}
			} // foreach 
		}
	}
	
	public class WallProxy : ProxyDescription
	{
		public enum WallPieceType {Wall, Tower, Gate};
		/// <summary>
		/// Defaults to Wall, the first enum member, when the PieceType attribute is absent;
		/// ReadReplacement copies it into each entry.
		/// </summary>
		public readonly WallPieceType PieceType;
		
		public class ReplacementInfo
		{
			public readonly WallPieceType WallType;
			public readonly string PrefabName;
			public string DestroyedPrefabName;
			public string DestructionEffectName;
			public string DestructionSoundName;
			public int Level;
			public int TechLevel;
			public int UpgradeLevel;
			public GameObject Prefab;
			public GameObject DestroyedPrefab;
			/// <summary>
			/// int.MaxValue is the "not set" sentinel; IsBurnable and IsDestroyable compare against
			/// it, so an explicit value of int.MaxValue reads as not set.
			/// </summary>
			public int HitPoints = int.MaxValue;
			public int FireHitPoints = int.MaxValue;
			
			public ReplacementInfo(WallPieceType wt, string prefabName, int level, int techLevel, int upgradeLevel)
			{
				WallType = wt;
				PrefabName = prefabName;
				Level = level;
				TechLevel = techLevel;
				UpgradeLevel = upgradeLevel;
			}
			
			public bool IsBurnable
			{
				get { return FireHitPoints != int.MaxValue; }
			}
			
			public bool IsDestroyable
			{
				get { return HitPoints != int.MaxValue; }
			}
		}
		
		/// <summary>
		/// Holds one entry per Replacement child, in document order; GetLevelReplacement searches
		/// it by level, tech level and upgrade level.
		/// </summary>
		private List<ReplacementInfo> replacementData = new List<ReplacementInfo>();
		
		public WallProxy(IXMLNode node)
		{
			foreach(XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
					case "Prefab":
						PrefabName = attr.value;
						break;
					case "PieceType":
						PieceType = (WallPieceType)Enum.Parse(typeof(WallPieceType),attr.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(attr, "WallProxy");
						break;
				} // switch
			} // foreach 
			
			// Children are read after the attribute loop, so PieceType is already set when
			// ReadReplacement copies it into each entry.
			foreach(IXMLNode child in node.Children)
			{
				switch (child.value)
				{
					case "Replacement":
						ReadReplacement(child);
						break;
					default:
						XmlErrorHelper.UnexpectedElement(child, "Wall Proxy " + PrefabName);
						break;
				}
			}
		}
		
		/// <summary>
		/// Static and shared by every WallProxy, with one slot per wall level; ReadReplacement
		/// indexes them by level, so a level outside 0 to 3 runs past the four entries.
		/// </summary>
		public static int[] MinWallHP = {int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue};
		public static int[] MaxWallHP = {0,0,0,0};
		
		private void ReadReplacement(IXMLNode node)
		{
			int level = 0;
			int upgradeLevel = 0;
			int techLevel = 0;
			string prefabName = null;
			string destroyedPrefabName = null;
			string destructionEffect = null;
			string destructionSound = null;
			int hitPoints = int.MaxValue;
			int fireHitPoints = int.MaxValue;
			
			foreach(XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
					case "Prefab":
						prefabName = attr.value;
						break;
					case "TechLevel":
						techLevel = int.Parse(attr.value);
						break;
					case "Level":
						level = int.Parse(attr.value);
						break;
					case "UpgradeLevel":
						upgradeLevel = int.Parse(attr.value);
						break;
					case "HitPoints":
						hitPoints = int.Parse(attr.value);
						break;
					case "FireHitPoints":
						fireHitPoints = int.Parse(attr.value);
						break;
					case "DestroyedPrefab":
						destroyedPrefabName = attr.value;
						break;
					case "DestructionEffect":
						destructionEffect = attr.value;
						break;
					case "DestructionSound":
						destructionSound = attr.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(attr, "WallProxy");
						break;
				}
			} // foreach
				
			// A duplicate key is only asserted; the entry is still added, and later lookups find
			// the earlier one first.
			MyDebug.Assert(!replacementData.Exists(x => x.Level == level && x.TechLevel == techLevel && x.UpgradeLevel == upgradeLevel) ,"Duplicate wall proxy level " + PrefabName);

			ReplacementInfo info = new ReplacementInfo(PieceType, prefabName, level, techLevel, upgradeLevel);
			replacementData.Add(info);

			// Assigns only explicit values, so entries without the attribute keep the sentinel
			// from their field initialisers.
			if (hitPoints != int.MaxValue) { info.HitPoints = hitPoints; }
			if (fireHitPoints != int.MaxValue) { info.FireHitPoints = fireHitPoints; }
						
			info.DestroyedPrefabName = destroyedPrefabName;
			info.DestructionSoundName = destructionSound;
			info.DestructionEffectName = destructionEffect;
			
			GameObject foundPrefab = Resources.Load (prefabName) as GameObject;
			
			// A missing prefab is reported, and the entry is still kept with a null Prefab.
			if (foundPrefab == null)
			{
				XmlErrorHelper.UnknownReference(prefabName, "Prefab", "Wall Proxy " + PrefabName);
			}
			info.Prefab = foundPrefab;
			
			// The destroyed prefab is loaded only when named; otherwise DestroyedPrefab stays
			// null.
			if (destroyedPrefabName != null)
			{
				GameObject foundDPrefab = Resources.Load (destroyedPrefabName) as GameObject;
				if (foundDPrefab == null)
				{
					XmlErrorHelper.UnknownReference(destroyedPrefabName, "Destroyed Prefab", "Wall Proxy " + destroyedPrefabName);
				}
				info.DestroyedPrefab = foundDPrefab;
			}

			// Only Wall pieces with explicit hit points count. For example, two level-1 walls with
			// 200 and 350 leave MinWallHP[1] = 200 and MaxWallHP[1] = 350.
			if (PieceType == WallPieceType.Wall && hitPoints != int.MaxValue)
			{
				if (hitPoints < MinWallHP[level]) { MinWallHP[level] = hitPoints; }
				if (hitPoints > MaxWallHP[level]) { MaxWallHP[level] = hitPoints; }
			}
		
		} // ReadReplacement()
		
        /// <summary>
        /// Searches tech levels downward from techLevel. Within each one it scans upgrade levels 0
        /// to upgradeLevel and keeps the last match, the highest upgrade not above the request. It
        /// stops at the first tech level with any match. With entries (1,0,0), (1,2,0) and (1,2,1),
        /// a request (1,3,1) finds nothing at tech 3 and returns (1,2,1), and a request (1,1,1)
        /// falls to (1,0,0). It returns null when nothing matches, and also for a negative
        /// techLevel.
        /// </summary>
        public ReplacementInfo GetLevelReplacement(int level, int techLevel, int upgradeLevel)
        {
			MyDebug.Assert(level < 4, "Wall level out of range getting proxy replacement");
			MyDebug.Assert(upgradeLevel < 2, "Tower upgrade level out of range getting proxy replacement");
			
			ReplacementInfo best = null;
			
			for (int tl = techLevel; tl >= 0; tl--)
			{
				for (int ul = 0; ul <= upgradeLevel; ul++)
				{
					ReplacementInfo found = replacementData.Find(x => x.Level == level && x.TechLevel == tl && x.UpgradeLevel == ul);
					if (found != null)
					{
						best = found;
					}
				} // for
			
				if (best != null) { break; }
			
			} // for
						
			return best;
        }
	}	
	
	internal class PositionProxy : ProxyDescription
	{
		public enum PositionType {GarrisonBanner, GatePosition, FiringPosition, PassableArea};
		/// <summary>
		/// Defaults to GarrisonBanner when the Type attribute is absent.
		/// </summary>
		public readonly PositionType Type;
		
		public PositionProxy(IXMLNode node)
		{
			foreach(XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
					case "Prefab":
						PrefabName = attr.value;
						break;
					case "Type":
						Type = (PositionType)Enum.Parse(typeof(PositionType),attr.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(attr, "PositionProxy");
						break;
				} // switch
			} // foreach 
		}
	}
	
	internal class GeneralProxy : ProxyDescription
	{
		/// <summary>
		/// One weighted list per architectural style, indexed by ArchitecturalStyle.Index.
		/// </summary>
		public readonly RandomList<GameObject>[] replacements;
		
		/// <summary>
		/// Chaining to the parameterless constructor creates the per-style lists before
		/// ReadReplacement adds to them. BuildingSlotProxy and StatusProxy get them through the
		/// same constructor implicitly.
		/// </summary>
		public GeneralProxy(IXMLNode node)
			:this()
		{
			foreach(XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
					case "Prefab":
						PrefabName = attr.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(attr, "General or Slot Proxy");
						break;
				} // switch
			} // foreach 
			
			foreach(IXMLNode child in node.Children)
			{
				switch (child.value)
				{
					case "Replacement":
						ReadReplacement(child);
						break;
					default:
						XmlErrorHelper.UnexpectedElement(child, "General or Slot Proxy " + PrefabName);
						break;
				}
			}			
		}
		
		protected GeneralProxy()
		{
			// The array is sized from the style count at construction, so styles must already be
			// loaded.
			replacements = new RandomList<GameObject>[ArchitecturalStyle.Styles.Count];
			
			for (int i = 0; i < replacements.Length; i++) 
			{
				replacements[i] = new RandomList<GameObject>();
			}
		}
		
		protected void ReadReplacement(IXMLNode node)
		{
			// A Replacement without a Weight attribute counts with weight 1.
			int weight = 1;
			string prefabName = null;
			ArchitecturalStyle style = null;
			
			foreach(XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
					case "Prefab":
						prefabName = attr.value;
						break;
					case "Weight":
						weight = int.Parse(attr.value);
						break;
					case "Architecture":
						style = ArchitecturalStyle.IDToStyle(attr.value);
						// An empty Architecture value is not reported and leaves style null, so
						// the prefab goes to every style.
						if (style == null && attr.value != string.Empty) 
						{
							XmlErrorHelper.UnknownReference(attr.value, "Architecture", "Slot Proxy " + PrefabName);
						}
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(attr, "General or Slot Proxy");
						break;
				}
			} // foreach 
			
			GameObject foundPrefab = Resources.Load (prefabName) as GameObject;
			
			// Prefabs that fail to load are reported and added to no list.
			if (foundPrefab == null)
			{
				XmlErrorHelper.UnknownReference(prefabName, "Prefab", "Slot Proxy " + PrefabName);
			} 
			else if (style != null)
			{
				replacements[style.Index].AddItem(foundPrefab, weight);
			}	
			else
			{
				// With no style given, the same prefab and weight go into every style's list.
				foreach (var rl in replacements)
				{
					rl.AddItem(foundPrefab, weight);
				}
			}
			
		} // ReadReplacement()
	
        /// <summary>
        /// Passes randomNumber straight to the chosen style's list; range handling is up to
        /// RandomList.Pick.
        /// </summary>
        public GameObject  GetRandomReplacement(uint randomNumber, ArchitecturalStyle ar)
        {
			MyDebug.Assert(ar != null, "Null architecture passed to SlotProxy");
			return replacements[ar.Index].Pick(randomNumber);
        }
		
		public GameObject GetRandomReplacement(FastRandom rand, ArchitecturalStyle ar)
        {
			MyDebug.Assert(ar != null, "Null architecture passed to SlotProxy");
			
			// Draws a value from rand bounded by the list's PickMax and uses it to pick from the
			// same list.
			int max = replacements[ar.Index].PickMax;	
			
			return replacements[ar.Index].Pick((uint)rand.Range(max));
        }
	}
	
	internal class BuildingSlotProxy : GeneralProxy
	{
		private class FillerPiece
		{
			public GameObject Prefab;
			public ArchitecturalStyle Style; // Null for default
			public int Size;
			
			public FillerPiece(GameObject pf, ArchitecturalStyle arch, int sz)
			{
				Prefab = pf;
				Style = arch;
				Size = sz;
			}
		}
		
		public const int NumLevels = 3;
		
		/// <summary>
		/// Taken from the "Size" attribute; 0 when absent.
		/// </summary>
		public readonly int Level; // 0, 1 or 2		
		public readonly bool SpecialTemple;
		public readonly bool SpecialPalace;
		
		private List<FillerPiece> fillers = new List<FillerPiece>();
		
		/// <summary>
		/// The base parameterless constructor runs first, so the replacement lists exist before the
		/// children are read.
		/// </summary>
		public BuildingSlotProxy(IXMLNode node)
		{
			foreach(XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
					case "Prefab":
						PrefabName = attr.value;
						break;
					case "Size":
						Level = int.Parse(attr.value);
						break;
					case "SpecialTemple":
						SpecialTemple = bool.Parse(attr.value);
						break;
					case "SpecialPalace":
						SpecialPalace = bool.Parse(attr.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(attr, "SlotProxy");
						break;
				} // switch
			} // foreach 
			
			foreach(IXMLNode child in node.Children)
			{
				switch (child.value)
				{
					case "Replacement":
						ReadReplacement(child);
						break;
					case "Filler":
						ReadFiller(child);
						break;
					default:
						XmlErrorHelper.UnexpectedElement(child, "Slot Proxy " + PrefabName);
						break;
				}
			}	
		}
		
		
		/// <summary>
		/// Returns the filler whose size and style both match as soon as it is found. Otherwise it
		/// returns the last style-less filler of that size, or null. With fillers (size 2, null)
		/// and (size 2, styleA), asking for styleA gives the styled piece and styleB gives the
		/// default. Passing a null arch returns the first style-less piece, because the equality
		/// test matches it first.
		/// </summary>
		public GameObject GetFillerPrefab(ArchitecturalStyle arch, int size)
		{
			GameObject defaultPiece = null;
			
			foreach(FillerPiece piece in fillers)
			{
				if (piece.Size != size) { continue; }
				if (piece.Style == arch) { return piece.Prefab; }
				if (piece.Style == null) { defaultPiece = piece.Prefab; }
			}
			
			return defaultPiece;			
		}
		
		protected void ReadFiller(IXMLNode node)
		{
			// A filler without a Size attribute keeps -1 and only matches a request for size -1.
			int size = -1;
			string prefabName = null;
			ArchitecturalStyle style = null;
			
			foreach(XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
					case "Prefab":
						prefabName = attr.value;
						break;
					case "Size":
						size = int.Parse(attr.value);
						break;
					case "Architecture":
						style = ArchitecturalStyle.IDToStyle(attr.value);
						if (style == null && attr.value != string.Empty) 
						{
							XmlErrorHelper.UnknownReference(attr.value, "Architecture", "Slot Proxy " + PrefabName);
						}
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(attr, "General or Slot Proxy");
						break;
				}
			} // foreach 
			
			GameObject foundPrefab = Resources.Load (prefabName) as GameObject;
			
			if (foundPrefab == null)
			{
				XmlErrorHelper.UnknownReference(prefabName, "Filler Prefab", "Slot Proxy " + PrefabName);
			} 
			else
			{
				// Only fillers whose prefab loaded are stored.
				fillers.Add(new FillerPiece(foundPrefab, style, size));
			}
			
		} // ReadFiller()
		
	}		
		
	internal class StatusProxy : GeneralProxy
	{
		public enum StatusType {Siege, Plague}
		public StatusType Status;
		
		/// <summary>
		/// Without a Type attribute Status stays Siege; replacements go into the per-style lists
		/// set up by the base constructor.
		/// </summary>
		public StatusProxy(IXMLNode node)
		{
			foreach(XMLAttribute attr in node.Attributes)
			{
				switch (attr.name)
				{
					case "Prefab":
						PrefabName = attr.value;
						break;
					case "Type":
						Status = (StatusType)Enum.Parse(typeof(StatusType), attr.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(attr, "SlatusProxy");
						break;
				}
			} // foreach 
			
			foreach(IXMLNode child in node.Children)
			{
				switch (child.value)
				{
					case "Replacement":
						ReadReplacement(child);
						break;
					default:
						XmlErrorHelper.UnexpectedElement(child, "Status Proxy " + PrefabName);
						break;
				}
			}	
		}
	} // StatusProxy

	/// <summary>
	/// Pairs a parsed proxy description with the placeholder object it applies to.
	/// </summary>
	public class ProxyRef
	{
		public readonly ProxyDescription Description;
		public readonly GameObject Placeholder;
		
		public ProxyRef(ProxyDescription po, GameObject go)
		{
			Description = po;
			Placeholder = go;
		}
	}
	
	internal class SeasonalMaterial
	{
		private Material material;
		private string defaultFolder;
		private string defaultTexName;
		private string textureName;
		private string texNameBase;
		private string texNameFinal;
		private string propertyName;
		/// <summary>
		/// Indexed by the season's integer value, one flag per season. Once a season's texture is
		/// missing, that material uses the default texture for that season from then on.
		/// </summary>
		private bool[] useDefault = new bool[4];
		
		/// <summary>
		/// Every constructed instance registers here and stays until InitForNewGame.
		/// </summary>
		private static List<SeasonalMaterial> allMaterials = new List<SeasonalMaterial>();
		
		public SeasonalMaterial(Material m, string defaultSeasonFolder, string texturePropertyName)
		{
			material = m;
			defaultFolder = defaultSeasonFolder;
			propertyName = texturePropertyName;
			// The material must already have a texture under propertyName; its name is the base
			// for every seasonal path.
			textureName = m.GetTexture(propertyName).name;
			defaultTexName = defaultFolder + "/" + textureName;
				
			texNameBase = textureName;
			texNameFinal = string.Empty;
				
			// Splits at the last underscore and keeps it in the final part, so "Grass_01" gives
			// base "Grass" and final "_01", while "Rock" keeps its whole name as the base.
			int lastUnderscore = textureName.LastIndexOf("_");
			if (lastUnderscore != -1) 
			{
				texNameBase = textureName.Substring(0, lastUnderscore);
				texNameFinal = textureName.Substring(lastUnderscore);
			}
			
			allMaterials.Add(this);
		}
		
        public void ChangeSeason(SeasonType newSeason)
        {
			int sInt = (int)newSeason;
			
			Texture2D tex = null;
			
			// The default path is the folder plus the texture's own name, with no season
			// subfolder.
			if (useDefault[sInt])
			{
				tex = Resources.Load(defaultTexName) as Texture2D;
				MyDebug.Assert(tex != null, "Resources","Unable to load seasonal default texture " + defaultTexName);
			}
			else
			{
				// For a season S and texture "Grass_01", this loads folder/S/Grass_S_01.
				string newName = defaultFolder + "/" + newSeason.ToString() + "/" + texNameBase + "_" + newSeason.ToString() + texNameFinal;
				tex = Resources.Load(newName) as Texture2D;
				// On a miss it sets the flag and calls itself again, which then takes the default
				// branch, so it recurses at most once. If the default is missing too, the assert
				// reports it and a null texture is set.
				if (tex == null) 
				{
					useDefault[sInt] = true;
					ChangeSeason(newSeason);
					return;
				}
			}

			material.SetTexture(propertyName, tex);
        }		
		
        public static void ChangeSeasonAll(SeasonType newSeason)
		{
			foreach (SeasonalMaterial s in allMaterials)
			{
				s.ChangeSeason(newSeason);
			}
		}
		
		/// <summary>
		/// Clears the registry so materials from a previous game are no longer retextured;
		/// instances created afterwards register again.
		/// </summary>
		public static void InitForNewGame()
		{
			allMaterials.Clear();
		}
		
		/// <summary>
		/// Builds the same path as ChangeSeason without loading anything: path "T", baseName
		/// "Sand_2" and season S give "T/S/Sand_S_2".
		/// </summary>
		public static string MakeSeasonalTexturePath(string path, string baseName, SeasonType season)
		{
			string texNameBase = baseName;
			string texNameFinal = string.Empty;
				
			int lastUnderscore = baseName.LastIndexOf("_");
			if (lastUnderscore != -1) 
			{
				texNameBase = baseName.Substring(0, lastUnderscore);
				texNameFinal = baseName.Substring(lastUnderscore);
			}
			
			string result = path + "/" + season.ToString() + "/" + texNameBase + "_" + season.ToString() + texNameFinal;
			return result;
		}
	}
}
