/*
 * Loads named ambient creature sets from an XML resource into the static Sets list, and picks
 * which of a set's item groups produce placements for a hex. ReadDataFromResource passes each
 * top-level element to ReadTopLevelElement. "Item" elements go to AmbientItem.AddItem, and
 * "AmbientSet" elements build a set that reads its Name attribute and its ItemSet children.
 * GetItemsForSquare filters each item set by season and hex type, draws once from the caller's
 * random for each set that passes, and lets the winners append to one shared result list.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.Environment.AmbientCreatures
{
	public class AmbientSet
	{
		public static List<AmbientSet> Sets = new List<AmbientSet>();
		private List<AmbientItemSet> itemSets = new List<AmbientItemSet>();
		public string Name;

		/// <summary>
		/// Private, so new sets only come from AddSet during XML loading.
		/// </summary>
		private AmbientSet(IXMLNode xr)
		{
			ReadData(xr);
		}

		/// <summary>
		/// Draws happen in itemSets order and only for sets that pass the filters, so the same
		/// random state and set order give the same placements.
		/// </summary>
		internal List<AmbientManager.AmbientPlacement> GetItemsForSquare(SPos hex, EnvironmentSet.HexType hexType, Neutronium.FastRandom random, EnvironmentItemMask envItemMask)
		{
            List<AmbientManager.AmbientPlacement> found = new List<AmbientManager.AmbientPlacement>();

			foreach (AmbientItemSet set in itemSets)
			{
				if (set.Season != SeasonType.Any && GameWorldController.CurrentSeason != set.Season) continue;		// Wrong season
				if (set.HexType != EnvironmentSet.HexType.Any && set.HexType != hexType) continue;						// Wrong hex type

				float chance = random.NextFloat();
				// A set with Chance 0.25 goes on only when the draw is at most 0.25.
				if (chance > set.Chance) continue;						// Didn't make the cut.

				set.AddItems(hex, random, envItemMask, found);
			}

			return found;
		}


		public static void ReadData()
		{
			ReadDataFromResource("XML/AmbientCreatures");
		}

		public static bool ReadDataFromResource(string resourceName)
		{
			// Returns false when the resource could not be read; the progress message is logged
			// only on success.
			bool res = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
			if (res)
			{
				MyDebug.Info("Progress", "Loaded Ambient Creatures " + resourceName);
			}

			return res;
		}

		public static AmbientSet GetFromID (string id)
		{
			// Returns the first set with a matching Name, or null when none matches.
			return Sets.Find(x => x.Name == id);
		}
		
		static private bool ReadTopLevelElement(IXMLNode node)
		{
			bool handled = false;
			switch (node.value)
			{
				case "Item":
					AmbientItem.AddItem(node);
					handled = true;
					break;
				case "AmbientSet":
					AddSet(node);
					handled = true;
					break;
			}

			return handled;
		}

		private static void AddSet(IXMLNode node)
		{
			AmbientSet newSet = new AmbientSet(node);
			Sets.Add(newSet);			
		}


		private  void ReadData(IXMLNode xr)
		{
			foreach (var att in xr.Attributes)
			{
				if (att.name == "Name")
				{
					Name = att.value;

				}
				else
					XmlErrorHelper.UnexpectedAttribute(att, "AmbientSet");
			}

			XmlHelper.ReadXmlElements(xr, ReadElement);
		}

		private bool ReadElement (IXMLNode xr)
		{
			bool handled = false;
			// Only ItemSet children are handled; any other element returns false.
			switch (xr.value)
			{
				case "ItemSet":
					ReadItemSet(xr);
					handled = true;
					break;
			}

			return handled;
		}

		private void ReadItemSet(IXMLNode xr)
		{
			AmbientItemSet itemSet = new AmbientItemSet(xr);
			itemSets.Add(itemSet);
		}
	}
}
