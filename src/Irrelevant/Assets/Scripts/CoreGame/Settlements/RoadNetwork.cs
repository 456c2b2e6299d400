using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    /// <summary>
    /// One connected set of road hexes. Map marks every road hex on the current map; it is not
    /// saved but rebuilt from the networks on load.
    /// </summary>
    public class RoadNetwork
    {
        public static PresenceMap Map = new PresenceMap();
        private static List<RoadNetwork> networks = new List<RoadNetwork>();
        private static int nextID;

        public int ID;
        public List<SPos> Hexes = new List<SPos>();

        /// <summary>
        /// Must run once the new map is current, since Map is sized from it.
        /// </summary>
        public static void ClearForNewGame()
        {
            Map.InitForNewMap();
            networks.Clear();
            nextID = 0;
        }

        /// <summary>
        /// Marks the hex as road. It joins the network of an adjacent road hex; networks that the
        /// new hex connects are merged into one, and a hex with no road next to it starts a new
        /// network.
        /// </summary>
        public static void AddRoad(SPos pos)
        {
            if (Map[pos]) return;
            RoadNetwork joined = null;
            foreach (SPos n in pos.GetNeighbourList(SMap.CurWidth, SMap.CurHeight))
            {
                if (!Map[n]) continue;
                RoadNetwork rn = networks.Find(x => x.Hexes.Contains(n));
                if (joined == null)
                    joined = rn;
                else if (rn != joined)
                {
                    joined.Hexes.AddRange(rn.Hexes);
                    networks.Remove(rn);
                }
            }
            if (joined == null)
            {
                joined = new RoadNetwork { ID = nextID++ };
                networks.Add(joined);
            }
            joined.Hexes.Add(pos);
            Map.SetItemAt(pos);
        }

        /// <summary>
        /// Hexes where the settlement could build a road next: hexes of its territory next to the
        /// settlement or to one of its roads, where the terrain allows a road, that are not roads
        /// or queued for a road already and are not among disallowedHexes (which may be null).
        /// </summary>
        public static List<SPos> GetPossibleRoadHexes(Settlement set, List<SPos> disallowedHexes)
        {
            var seeds = new List<SPos>(set.GetCoveredHexes());
            seeds.AddRange(set.RoadImprovements);
            var ret = new List<SPos>();
            foreach (SPos sp in SPos.GetAdjacentHexes(seeds, SMap.CurWidth, SMap.CurHeight))
            {
                if (Map[sp] || !set.Territory.hexes.Contains(sp)) continue;
                if (disallowedHexes != null && disallowedHexes.Contains(sp)) continue;
                if (set.RoadImprovementQueue.Items.Exists(x => x.Pos == sp)) continue;
                if (SMap.Current.GetTerrain(sp).AllowRoad) ret.Add(sp);
            }
            return ret;
        }

        public static void SaveGame(SavedGame sg)
        {
            sg.RoadNetworks = networks;
            sg.NextRoadNetworkID = nextID;
        }

        public static void LoadGame(SavedGame sg)
        {
            networks = sg.RoadNetworks;
            nextID = sg.NextRoadNetworkID;
            Map.InitForNewMap();
            foreach (RoadNetwork rn in networks)
            {
                foreach (SPos pos in rn.Hexes) Map.SetItemAt(pos);
            }
        }
    }
}
