/*
 * Keeps the world's placed map resources in a static list and a per-hex occupation map, and tracks
 * which settlement, if any, has claimed each one. Add is the one path that places a resource: it
 * appends to the list, registers the hex in the map and records any ambient set keyed by the hex,
 * so ClearForNewMap and LoadGame must reset all three together. GenerateRandom builds per-terrain
 * candidate lists, then scans the map and lets MaybeAddResource roll for each free hex, keeping
 * resources from touching each other. Claims are held as a settlement reference plus its UniqueID;
 * only the ID goes into saved data, and LoadGame turns it back into a reference.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using UnityEngine;

using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

using Neutronium;

using Irrelevant.Assets.Scripts.CoreGame.Serialization;

using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.EnvironmentInfo;

namespace Irrelevant.Assets.Scripts.CoreGame
{
	public class MapResourceInstance
	{
		public SPos Hex;
		public MapResource Resource;

		/// <summary>
		/// Marked NonSerialized so saved data carries only _owningSettlementID; LoadGame restores
		/// this reference from the saved settlements by that ID.
		/// </summary>
		[NonSerialized()]
		private Settlement _OwningSettlement = null;
		/// <summary>
		/// -1 means unclaimed; kept in step with the reference by the OwningSettlement setter.
		/// </summary>
		private int _owningSettlementID = -1;


		public Settlement OwningSettlement
		{
			get
			{
				return _OwningSettlement;
			}
			// Routing every ownership change through here keeps the saved ID matching the
			// reference.
			private set
			{
				_OwningSettlement = value;
				if (value != null) {
					_owningSettlementID = _OwningSettlement.UniqueID;
				} else {
					_owningSettlementID = -1;
				}
			}
		}

		private MapResourceInstance () 
		{
		}

		private MapResourceInstance(SPos pos, MapResource res)
		{
			Hex = pos;
			Resource = res;
		}

		/// <summary>
		/// The previous owner's territory is told it lost this resource before ownership switches
		/// to s; passing null leaves the resource unclaimed.
		/// </summary>
		public void Claim(Settlement s)
		{
			if (OwningSettlement != null) {
				OwningSettlement.Territory.ResourceClaimedByOther(this);
			}
			OwningSettlement = s;
		}

		public void ReleaseClaim(Settlement s)
		{
			MyDebug.Assert(OwningSettlement == s, "Settlements", "Releasing a resource not claimed " + s.Name + " " + Resource.ID);
			OwningSettlement = null;
		}

		/// <summary>
		/// ReleaseClaim changes only the owner, not the list, so the list can be iterated while
		/// claims are released.
		/// </summary>
		public static void ReleaseAllClaims(Settlement s)
		{
			foreach (MapResourceInstance mr in Resources) {
				if (mr.OwningSettlement == s) {
					mr.ReleaseClaim(s);
				}
			}
		}

		/// <summary>
		/// An unclaimed resource can always be taken; otherwise the settlement with more territory
		/// hexes next to this hex wins, and a tie goes to the strictly higher settlement level.
		/// Example: owner has 3 adjacent hexes and s has 2, so false; at 2 and 2 with equal levels
		/// the owner keeps it.
		/// </summary>
		public bool CanClaimAdjacent(Settlement s)
		{
			if (OwningSettlement == null) {
				return true;
			}
			// A hex inside the owner's own territory can never be taken this way.
			if (OwningSettlement.Territory.hexes.Contains(Hex)) {
				return false;
			}

			int t1 = OwningSettlement.Territory.CountAdjacentTerritoryHexes(Hex);
			int t2 = s.Territory.CountAdjacentTerritoryHexes(Hex);

			if (t2 > t1) {
				return true;
			}
			if (t1 > t2) {
				return false;
			}

			if (s.SettlementDescription.Level > OwningSettlement.SettlementDescription.Level) {
				return true;
			}
			return false;
		}

		public static List<MapResourceInstance> Resources = new List<MapResourceInstance>();
		public static SingleOccupationMap<MapResourceInstance> Map = new SingleOccupationMap<MapResourceInstance>();
		/// <summary>
		/// Keyed by SPos.GetHashCode, one entry per hex whose resource has an ambient set; other
		/// hexes are absent, so GetAmbientSetForHex returns null for them.
		/// </summary>
		private static Dictionary<int, AmbientSet> ambientSetsForResources = new Dictionary<int, AmbientSet>();

		public static MapResourceInstance Add(SPos pos, MapResource res) 
		{
			MyDebug.Assert(!Resources.Exists(x => x.Hex == pos), "Terrain", "Adding map resource in hex that already has one");
			MapResourceInstance mi = new MapResourceInstance(pos, res);
			Resources.Add(mi);
			Map.AddItem(mi, pos);
			AddToAmbientSet(pos, res);

			return mi;
		}

		public static void ClearForNewMap()
		{
			Resources.Clear();
			Map.InitForNewMap();
			ambientSetsForResources.Clear();
		}

		public static AmbientSet GetAmbientSetForHex(SPos hex)
		{
			AmbientSet result;
			if (ambientSetsForResources.TryGetValue(hex.GetHashCode(), out result)) {
				return result;
			}
			return null;
		}

		public static MapResourceInstance GetResourceInHex(SPos hex)
		{
			return Map.Get(hex);
		}

		/// <summary>
		/// Hexes holding a resource, or next to one, are marked occupied first, so generated
		/// resources never sit on or beside an existing one; each new placement then blocks its own
		/// neighbours. The grid is scanned with x outer and y inner, so which of two close
		/// candidates wins depends on that order.
		/// </summary>
		public static void GenerateRandom()
		{
			List<Pair<MapResource, float>>[] possRes = GetPossibleResourcesPerTerrainType();

			// No fixed seed is given, so each run produces a different layout.
			System.Random r = new System.Random();

			SMap m = SMap.Current;

			// One bit per hex at index y * Width + x.
			BitArray occupied = new BitArray(m.Width * m.Height);

			foreach (MapResourceInstance mr in Resources) {
				occupied[mr.Hex.Y * m.Width + mr.Hex.X] = true;
				foreach (SPos sq in mr.Hex.Neighbours(m.Width, m.Height)) {
					occupied[sq.Y * m.Width + sq.X] = true;
				}
			}

			for (int x = 0; x < m.Width; x++) {
				for (int y = 0; y < m.Height; y++) {
					SPos here = new SPos(x, y);

					if (occupied[here.Y * m.Width + here.X]) {
						continue;
					}

					TerrainType t = m.GetTerrain(x, y);
					// Terrain types that no resource can appear on have a null list and are
					// skipped.
					if (possRes[t.Index] != null) {
						if (MaybeAddResource(x, y, possRes[t.Index], r)) {
							foreach (SPos sq in here.Neighbours(m.Width, m.Height)) {
								occupied[sq.Y * m.Width + sq.X] = true;
							}
						}
					}
				}
			}
		}

		internal static void SaveGame(SavedGame sg)
		{
			// Hands over the live list itself; the hex map and ambient sets are not saved and are
			// rebuilt by LoadGame.
			sg.MapResources = MapResourceInstance.Resources;
		}

		internal static bool LoadGame(SavedGame sg)
		{
			// sg.Settlements must already be loaded, since owner references are resolved from it
			// by UniqueID.
			MapResourceInstance.Resources = sg.MapResources;
			MapResourceInstance.Map.InitForNewMap();
			ambientSetsForResources.Clear();

			foreach (MapResourceInstance mr in MapResourceInstance.Resources) {
				if (mr._owningSettlementID != -1) {
					mr._OwningSettlement = sg.Settlements.Find(x => x.UniqueID == mr._owningSettlementID);
				} else {
					mr.OwningSettlement = null;
				}
				AddToAmbientSet(mr.Hex, mr.Resource);
				MapResourceInstance.Map.AddItem(mr, mr.Hex);
			}
			return true;
		}

		/// <summary>
		/// Resources with no AmbientItemSet add nothing. Dictionary.Add throws on a key already
		/// present, so each hex may be registered only once between clears.
		/// </summary>
		private static void AddToAmbientSet(SPos pos, MapResource res)
		{
			if (res.AmbientItemSet != null) {
				AmbientSet am = AmbientSet.GetFromID(res.AmbientItemSet);
				if (am == null) {
					MyDebug.Error("Terrain", "Unknown ambient set for resource " + res.ID + " " + res.AmbientItemSet);
				}
				int idx = pos.GetHashCode();
				ambientSetsForResources.Add(idx, am);
			}
		}

		/// <summary>
		/// Tries the candidates in list order and places the first that passes both checks, so
		/// earlier entries get first chance: with chances 0.1 then 0.2, the first is placed with
		/// probability 0.1 and the second with 0.9 × 0.2 = 0.18. A candidate with a placement-dot
		/// colour is skipped unless the heightmap has a matching dot at this hex. Returns true when
		/// something was placed.
		/// </summary>
		private static bool MaybeAddResource(int x, int y, List<Pair<MapResource, float>> possibleResources, System.Random rand)
		{
			foreach (Pair<MapResource, float> poss in possibleResources) {
				if ((poss.first.PLacementDotColor != null) && 
					(!EnvironmentPosManager.HasHeightmapPlacementDot(
					 SMap.Current.GetTerrain(x, y).ExternalPlacementMapName, 
					 poss.first.PLacementDotColor.Value, 
					 new SPos(x, y), SMap.Current.GetTerrain(x, y).HeightmapIndex))) {
					continue;
				}
				double r = rand.NextDouble();
				if (r < poss.second) {
					Add(new SPos(x, y), poss.first);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns an array indexed by TerrainType.Index whose entries stay null for terrain with
		/// no candidates. A placement with no climate name is applied to that terrain under every
		/// climate type. If several placements of one resource land on the same terrain type, only
		/// the first one's chance is kept.
		/// </summary>
		private static List<Pair<MapResource, float>>[] GetPossibleResourcesPerTerrainType()
		{
			List<Neutronium.Pair<MapResource, float>>[] possRes = new List<Neutronium.Pair<MapResource, float>>[TerrainType.AllTypes.Count];

			foreach (MapResource mr in MapResource.Resources) {
				foreach (MapResource.PlacementData pd in mr.Placements) {
					TerrainType tt;
					if (string.IsNullOrEmpty(pd.ClimateName)) {
						// No climate = resources can appear everywhere 
						foreach (ClimateType ct in ClimateType.Types) {
							tt = TerrainType.GetTerrainTypeFromID(pd.TerrainName, ct.ID);
							// An unknown terrain and climate pair is logged and that climate
							// skipped.
							if (tt == null) {
								MyDebug.Error("Terrain", "Generating Resources. Unknown terrain type and climate " + pd.TerrainName + " " + pd.ClimateName);
								continue;
							}
							List<Neutronium.Pair<MapResource, float>> cp = possRes[tt.Index];
							if (cp == null) {
								cp = new List<Neutronium.Pair<MapResource, float>>();
								possRes[tt.Index] = cp;
							}
							if (!cp.Exists(x => x.first == mr)) {
								cp.Add(new Pair<MapResource, float>(mr, pd.Chance));
							}
						}
					} else {
						tt = TerrainType.GetTerrainTypeFromID(pd.TerrainName, pd.ClimateName);
						if (tt == null) {
							MyDebug.Error("Terrain", "Generating Resources. Unknown terrain type and climate " + pd.TerrainName + " " + pd.ClimateName);
							continue;
						}
						List<Neutronium.Pair<MapResource, float>> cp = possRes[tt.Index];
						if (cp == null) {
							cp = new List<Neutronium.Pair<MapResource, float>>();
							possRes[tt.Index] = cp;
						}
						if (!cp.Exists(x => x.first == mr)) {
							cp.Add(new Pair<MapResource, float>(mr, pd.Chance));
						}
					}
				}
			}
			return possRes;
		}
	}
}
