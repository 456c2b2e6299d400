/*
 * Tracks the hexes a settlement controls, the border ring around them, and the map resources it
 * has claimed. Add grows the territory one hex at a time. It marks control in ControlMap, moves
 * the hex out of the border list, extends the border, and claims resources inside the hex or, when
 * allowed, next to it. CanUseAdjacentHex settles contested border hexes against settlements of
 * other owners, first by level and then by how many territory hexes touch the hex.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Settlements {

  using System.Collections.Generic;
  using System.Linq;
  using CoreGame.Players;
  using Debugging;
  using Terrain;

  public class Territory {

    /// <summary>
    /// hexes and adjacentHexes stay disjoint. A hex leaves the adjacent list when it joins, and
    /// neighbours are added only if they are in neither list.
    /// </summary>
    public List<SPos> hexes = new List<SPos>();
    public List<SPos> adjacentHexes = new List<SPos>();
    public List<MapResourceInstance> claimedResources = new List<MapResourceInstance>();

    public Settlement Settlement;

    public Territory(Settlement s) {
      Settlement = s;
    }

    Territory() { }

    public IEnumerable<SPos> Hexes { get { return hexes; } }
    public IEnumerable<SPos> AdjacentHexes { get { return adjacentHexes; } }
    public IEnumerable<MapResourceInstance> ClaimedResources { get { return claimedResources; } }

    /// <summary>
    /// Adding a hex that is already held logs an error and changes nothing.
    /// </summary>
    public void Add(SPos pos) {
      if(hexes.Contains(pos)) {
        MyDebug.Error("Settlements", "Adding hex that is already in territory " + Settlement.Name + " " + pos);
        return;
      }
  
      hexes.Add(pos);
      ControlMap.SetControl(Settlement, pos);
      adjacentHexes.Remove(pos);

      List<SPos> newAdjacent = new List<SPos>();
      foreach(var h in pos.Neighbours(SMap.Current.Width, SMap.Current.Height)) {
        if(!hexes.Contains(h) && !adjacentHexes.Contains(h)) {
          adjacentHexes.Add(h);
          newAdjacent.Add(h);
        }
      }

      MapResourceInstance res = MapResourceInstance.GetResourceInHex(pos);
      if(res != null) {
        res.Claim(Settlement);
        claimedResources.Add(res);
      }

      // Only newly bordering hexes are checked for claims, so resources already next to the
      // territory are not claimed again.
      foreach(var h in newAdjacent) {
        res = MapResourceInstance.GetResourceInHex(h);
        if(res != null && res.CanClaimAdjacent(Settlement)) {
          res.Claim(Settlement);
          claimedResources.Add(res);
        }
      }
    }

    public int CountAdjacentTerritoryHexes(SPos pos) {
      int count = 0;
      foreach(var h in hexes) {
        if(pos.IsAdjacent(h))
          ++count;
      }
      return count;
    }

    /// <summary>
    /// Called when another settlement takes a resource. The assert checks that this territory had
    /// claimed it.
    /// </summary>
    public void ResourceClaimedByOther(MapResourceInstance res) {
      MyDebug.Assert(claimedResources.Contains(res), "Settlements", "Resource claimed by other is not claimed " + Settlement.Name + " " + res.Resource.ID);
      claimedResources.Remove(res);
    }

    /// <summary>
    /// Uncontrolled, own and same-owner neighbours are ignored, and any higher-level foreign
    /// neighbour refuses the hex at once. Against same-level neighbours, this territory must touch
    /// the hex strictly more. For example, 3 against 2 allows it, while a 2 to 2 tie refuses it.
    /// </summary>
    public bool CanUseAdjacentHex(SPos h) {
      List<Settlement> adjacentSameLevelSettlements = null;
      foreach(var pos in h.Neighbours(SMap.CurWidth, SMap.CurHeight)) {
        int controlingSettlement = ControlMap.SettlementID(pos);
        if(controlingSettlement == -1 || controlingSettlement == Settlement.UniqueID)
          continue;
        Settlement s = Settlement.FindFromID(controlingSettlement, false);
        if(s.Owner == Settlement.Owner)
          continue;
        if(s.SettlementDescription.Level > Settlement.SettlementDescription.Level)
          return false;
        if(s.SettlementDescription.Level == Settlement.SettlementDescription.Level) {
          if(adjacentSameLevelSettlements == null)
            adjacentSameLevelSettlements = new List<Settlement>();
          adjacentSameLevelSettlements.Add(s);
        }
      }

      if(adjacentSameLevelSettlements == null)
        return true;

      int myCount = CountAdjacentTerritoryHexes(h);
      foreach(var s in adjacentSameLevelSettlements) {// Same level settlement
        if(s.Territory.CountAdjacentTerritoryHexes(h) >= myCount)
          return false;
      }
      return true;
    }
  }

}
