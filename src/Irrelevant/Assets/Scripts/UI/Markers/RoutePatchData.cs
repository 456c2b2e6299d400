/*
 * Keeps, for one patch of the map, the hexes that trade routes pass through and the per-hex lane
 * records used to draw them. AddRouteToHex and RemoveRouteFromHex create or drop HexData entries.
 * Each HexData holds HexRouteData lanes, grouped mainly by entry direction and colour set. A lane
 * carries per-exit DrawStyle totals, a signed offset and cumulative route lengths chained through
 * the previous hex's lane. The parameterless UpdateDisplayData zeroes every DrawStyle, lets each
 * route in RoutesInPatch re-add its traffic, then rebuilds ColorSetTable.
 */
using UnityEngine;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

using Irrelevant.Assets.Scripts.Terrain;

using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Debugging;


namespace Irrelevant.Assets.Scripts.UI.Markers {

public class RoutePatchData
{
    #region Fields
        // each patch contains a given set of hexes
        public SPos PatchPos;
        /// <summary>
        /// Mirrors the positions in HexDataList, one entry per hex; AddRouteToHex uses it to decide
        /// whether a HexData already exists, and RemoveRouteFromHex removes from both lists
        /// together.
        /// </summary>
        public List<SPos> HexesWithRoute = new List<SPos>();

        // and the route data inside
        public List<HexData> HexDataList = new List<HexData>();

        /// <summary>
        /// Routes whose display data the parameterless UpdateDisplayData recomputes; this class
        /// reads the list but does not fill it.
        /// </summary>
        public List<TradeRoute> RoutesInPatch = new List<TradeRoute>();

        /// <summary>
        /// Distinct ColorSetIndex values in order of first appearance across all lanes, rebuilt by
        /// UpdateColorTable; the 4 is only an initial capacity.
        /// </summary>
        public List<int> ColorSetTable = new List<int>(4);

    #endregion
    public RoutePatchData(SPos pos)
    {
        PatchPos = pos;
    }

    # region Hex and display data update methods


    /// <summary>
    /// One lane through a hex: a single entry direction, the exits it leaves by, and a link back to
    /// the lane on the hex before it so route lengths accumulate along the path.
    /// </summary>
    public class HexRouteData
    {
        /// <summary>
        /// Signed lane index within the hex from ChangeOffsetToSigned: 0, 1, -1, 2, -2 in order of
        /// creation.
        /// </summary>
        public int Offset;

        public SPos Pos;
        public Dir6 EntryDir;
        public float entryRouteLength;
        /// <summary>
        /// Lane on the preceding hex, or null at the start of a route; its exit opposite EntryDir
        /// is the edge this lane comes in through.
        /// </summary>
        public HexRouteData Previous;
        /// <summary>
        /// The per-exit arrays are indexed by (int)Dir6 and sized 7; a null ExitStyle means that
        /// exit is unused.
        /// </summary>
        public DrawStyle[] ExitStyle = new DrawStyle[7];

        public float[] exitRouteLengths = new float[7];  // hex local route length up to this exit
        public sbyte[] ExitOffsets = new sbyte[7]; // used for rope calculations
        public byte[] ExitUseCounts = new byte[7]; // counts how many trade route tiles connect to this exit
        /// <summary>
        /// Taken from the first route's faction; FindHexRouteData shares a lane only between routes
        /// with the same value.
        /// </summary>
        public int ColorSetIndex;

        /// <summary>
        /// Sets up the first exit with a use count of 1. With a previous lane, the entry length is
        /// that lane's length at its exit facing this hex, and the exit length adds the
        /// edge-to-edge distance inside this hex. This lane's Offset is also written into the
        /// previous lane's ExitOffsets at that exit. Without a previous lane, the length starts at
        /// 0 here.
        /// </summary>
        public HexRouteData(SPos pos, Dir6 entryDir, Dir6 exitDir, int offset, HexRouteData prevHexData, TradeRoute route)
        {

            Previous = prevHexData;
            Pos = pos;
            EntryDir = entryDir;
            ExitStyle[(int)exitDir] = new DrawStyle(route);
            ExitUseCounts[(int)exitDir] = 1;
            ColorSetIndex = route.Owner.Faction.ColorSetIndex;
            Offset = offset;

            if (Previous != null)
            {
                float localDist = GetDistanceBetweenEdges(EntryDir, exitDir);
                entryRouteLength = Previous.exitRouteLengths[(int)(SPos.GetOppositeDir(EntryDir))];
                exitRouteLengths[(int)exitDir] = entryRouteLength + localDist;

                // link the exit offset on the previous hex to this one
                Previous.ExitOffsets[(int)(SPos.GetOppositeDir(EntryDir))] = (sbyte)Offset;
            }
            else
            {
                entryRouteLength = 0;
                exitRouteLengths[(int)exitDir] = GetDistanceBetweenEdges(entryDir, exitDir);
            }
        }

        /// <summary>
        /// HexData.AddRoute calls this only after FindHexRouteData found the exit already styled,
        /// so there the route is summed into the existing DrawStyle. The exit length and the link
        /// on the previous lane are recomputed as in the constructor, picking up any change in the
        /// previous lane's lengths.
        /// </summary>
        public void AddExit(Dir6 exitDir, TradeRoute route)
        {
            if (ExitStyle[(int)exitDir] == null)
            {
                ExitStyle[(int)exitDir] = new DrawStyle(route);
            }
            else
            {
                ExitStyle[(int)exitDir].AddRoute(route);
            }

            ExitUseCounts[(int)exitDir]++;

            float localDist = GetDistanceBetweenEdges(EntryDir, exitDir);
            if (Previous != null)
            {
                entryRouteLength = Previous.exitRouteLengths[(int)(SPos.GetOppositeDir(EntryDir))];
                localDist += entryRouteLength;
            }
            exitRouteLengths[(int)exitDir] = localDist;

            // link the exit offset on the previous hex to this one
            if (Previous != null)
            {
                Previous.ExitOffsets[(int)(SPos.GetOppositeDir(EntryDir))] = (sbyte)Offset;
            }
        }

        /// <summary>
        /// Drops one use of an exit; when the count reaches 0 the style is cleared, so
        /// GetFirstExitDir and GetMostOppositeExit no longer report that exit.
        /// </summary>
        public void RemoveExit(Dir6 exitDir)
        {
            if (ExitUseCounts[(int)exitDir] == 0)
            {
                MyDebug.Error("Settlements", "Removing trade route exit where count is already 0");
            }

            ExitUseCounts[(int)exitDir]--;
            if (ExitUseCounts[(int)exitDir] == 0)
            {
                ExitStyle[(int)exitDir] = null;
            }
        }

        /// <summary>
        /// Picks the used exit closest to straight ahead. It tries the side opposite EntryDir, then
        /// one step clockwise, one counter-clockwise, two clockwise and two counter-clockwise. The
        /// entry side itself is never returned. For a starting lane (EntryDir None) the first used
        /// exit is returned instead.
        /// </summary>
        public Dir6 GetMostOppositeExit()
        {
            if (EntryDir == Dir6.None)
            {
                return GetFirstExitDir();
            }

            Dir6 opp = SPos.GetOppositeDir(EntryDir);
            if (ExitStyle[(int)opp] != null)
                return opp;


            Dir6 opp1 = SPos.GetNextCW(opp);
            if (ExitStyle[(int)opp1] != null)
                return opp1;

            Dir6 opp2 = SPos.GetNextCCW(opp);
            if (ExitStyle[(int)opp2] != null)
                return opp2;

            Dir6 opp3 = SPos.GetNextCW(opp1);
            if (ExitStyle[(int)opp3] != null)
                return opp3;

            Dir6 opp4 = SPos.GetNextCCW(opp2);
            if (ExitStyle[(int)opp4] != null)
                return opp4;

            return Dir6.None;
        }

        /// <summary>
        /// Scans exits in Dir6 order from None to West and returns the first one with a style, or
        /// None when there is none.
        /// </summary>
        public Dir6 GetFirstExitDir()
        {
            for (Dir6 exitDir = Dir6.None; exitDir <= Dir6.West; exitDir++)
            {
                if (ExitStyle[(int)exitDir] != null)
                    return exitDir;
            }
            return Dir6.None;
        }

        /// <summary>
        /// Straight-line length between the centres of two edges of a hex at the origin, used as
        /// this hex's share of the route length.
        /// </summary>
        static float GetDistanceBetweenEdges(Dir6 entryDir, Dir6 exitDir)
        {
            Vector3 start = HexHelper.GetEdgeCenter(Vector3.zero, entryDir);
            Vector3 end = HexHelper.GetEdgeCenter(Vector3.zero, exitDir);
            return (end - start).magnitude;
        }
    }

    /// <summary>
    /// Traffic totals for one exit: the summed trade volume and whether any contributing route is
    /// open.
    /// </summary>
    public class DrawStyle
    {
        public int volume;
        public bool open;

        public DrawStyle(TradeRoute route)
        {
            volume = route.TradeVolume;
            open = route.IsOpen;
        }

        public void AddRoute(TradeRoute route)
        {
            volume += route.TradeVolume;
            open = open || route.IsOpen;
        }

        /// <summary>
        /// Zeroes the totals but keeps the object, so the exit still counts as used while display
        /// data is rebuilt.
        /// </summary>
        public void Reset()
        {
            volume = 0;
            open = false;
        }
    }

    /// <summary>
    /// All lanes for one hex position; the list starts with capacity 1.
    /// </summary>
    public class HexData
    {
        public List<HexRouteData> RouteData = new List<HexRouteData>(1);
        public SPos Pos;

        public HexData(SPos p)
        {
            Pos = p;
        }

        /// <summary>
        /// Reuses a matching lane when one exists, otherwise creates a lane whose offset comes from
        /// the current lane count. Example: with two lanes already present, count 2 maps to offset
        /// -1.
        /// </summary>
        public HexRouteData AddRoute(SPos origin, Dir6 entryDir, Dir6 exitDir, TradeRoute route, HexRouteData prevHexData)
        {
            int offset = 0;

            HexRouteData t = FindHexRouteData(route, entryDir, exitDir);
            if (t != null)
            {
                t.AddExit(exitDir, route);
                return t;
            }

            // offsets actually increase in a predictable fashion left and right
            offset = RouteData.Count;
            offset = ChangeOffsetToSigned(offset);
            
            t = new HexRouteData(origin, entryDir, exitDir, offset, prevHexData, route);
            RouteData.Add(t);
            return t;
        }

        /// <summary>
        /// Removes one use of the exit and drops the lane once no exit is in use; the lane is
        /// returned even when it was removed.
        /// </summary>
        public HexRouteData RemoveRoute(TradeRoute route, Dir6 entryDir, Dir6 exitDir, HexRouteData prevHexData)
        {
            HexRouteData t = FindHexRouteData(route, entryDir, exitDir);
            
            t.RemoveExit(exitDir);

            // Starting lanes with no exit left are removed directly; other lanes are removed only
            // when every use count is zero.
            if (t.GetFirstExitDir() == Dir6.None && t.EntryDir == Dir6.None)
            {
                RouteData.Remove(t);
            }
            else
            {
                bool empty = true;
                for (int i = 0; i < t.ExitUseCounts.Length; i++)
                {
                    if (t.ExitUseCounts[i] != 0)
                    {
                        empty = false;
                        break;
                    }
                }
                if (empty)
                {
                    RouteData.Remove(t);
                }
            }

            return t;
        }

        /// <summary>
        /// First step of the patch-wide refresh: every existing style is zeroed, so the later
        /// additions rebuild volume and open from nothing.
        /// </summary>
        public void ResetDisplayData()
        {
            foreach (HexRouteData routeData in RouteData)
            {
                for (int i = 0; i < routeData.ExitStyle.Length; i++)
                {
                    if (routeData.ExitStyle[i] != null)
                    {
                        routeData.ExitStyle[i].Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Adds the route's volume and open flag to the matching lane's exit style; logs an error
        /// when no lane matches.
        /// </summary>
        public void UpdateDisplayData(TradeRoute tr, Dir6 entryDir, Dir6 exitDir)
        {
            HexRouteData t = FindHexRouteData(tr, entryDir, exitDir);
            if (t == null)
            {
                MyDebug.Error("Terrain", "Error in trade route display");
                return;
            }

            if (t.ExitStyle[(int)exitDir] != null)
                t.ExitStyle[(int)exitDir].AddRoute(tr);
        }

        /// <summary>
        /// Maps 0, 1, 2, 3, 4 to 0, 1, -1, 2, -2: odd counts go to the positive side as (n+1)/2,
        /// even counts to the negative side as -n/2.
        /// </summary>
        static int ChangeOffsetToSigned(int offset)
        {
            if ((offset & 1) == 0)
            {
                offset = -(offset / 2);
            }
            else
            {
                offset = (offset + 1) / 2;
            }
            return offset;
        }

        /// <summary>
        /// For a starting hex (entryDir None) the lane is matched by the route's start position and
        /// the exit. Elsewhere it is matched by entry direction, an exit already in use and colour
        /// set, so routes of different colour sets get separate lanes.
        /// </summary>
        HexRouteData FindHexRouteData(TradeRoute route, Dir6 entryDir, Dir6 exitDir)
        {
            // caller must call FindHexRouteData with appropriate directions
            if (entryDir == Dir6.None)
            {
                return RouteData.Find(x => x.Pos == route.StartPos && x.EntryDir == entryDir && x.ExitStyle[(int)exitDir] != null);
            }

            // routes of the same color set entering and exiting the same way share their data
            int colorSetIndex = route.Owner.Faction.ColorSetIndex;
            int exitIndex = (int)exitDir;
            return RouteData.Find(x => x.EntryDir == entryDir && x.ExitStyle[exitIndex] != null && x.ColorSetIndex == colorSetIndex);
        }
    }

    // which routing directions (for corners) to display for each hex of the route
    // which offsets to use so we don't have any overlaps
    internal void UpdateDisplayData()
    {
        // Setup draw styles
        // draw style determines what we will draw in the hex based on trade route direction
        foreach (HexData hexData in HexDataList)
        {
            // Must run before the routes re-add traffic, otherwise volumes would be summed on top
            // of the previous totals.
            hexData.ResetDisplayData();
        }

        // Assign routes to correct exits
        foreach (TradeRoute route in RoutesInPatch)
        {
            route.UpdateDisplayDataForPatch(this);
        }

        UpdateColorTable();
    }


    /// <summary>
    /// Forwards to the HexData at the hex; a hex not in this patch is ignored without a message.
    /// </summary>
    internal void UpdateDisplayData(TradeRoute route, SPos hex, Dir6 entryDir, Dir6 exitDir)
    {
        HexData hd = HexDataList.Find(x => x.Pos == hex);
        if (hd != null)
            hd.UpdateDisplayData(route, entryDir, exitDir);
    }

    /// <summary>
    /// Collects each distinct colour set used by any lane in the patch, in first-seen order.
    /// </summary>
    internal void UpdateColorTable()
    {
        ColorSetTable.Clear();
        foreach (HexData hexData in HexDataList)
        {
            foreach (HexRouteData routeData in hexData.RouteData)
            {
                if (!ColorSetTable.Contains(routeData.ColorSetIndex))
                {
                    ColorSetTable.Add(routeData.ColorSetIndex);
                }
            }
        }
    }
    #endregion

#region Route Data Setup
    /// <summary>
    /// Creates the HexData on the first use of a hex and returns the lane, which can serve as
    /// prevHexData for the next hex along the route.
    /// </summary>
    internal HexRouteData AddRouteToHex(SPos origin, SPos h, Dir6 entryDir, Dir6 exitDir, TradeRoute route, HexRouteData prevHexData)
    {
        // The error is only logged; the lane is still added.
        if (exitDir == Dir6.None && entryDir == Dir6.None)
        {
            MyDebug.Error("Settlements", "Adding a trade route hex with both entry and exit directions as none. Hex " + h + " " + route);
        }
        if (!HexesWithRoute.Contains(h))
        {
            HexesWithRoute.Add(h);

            HexData t = new HexData(h);
            HexDataList.Add(t);
            return t.AddRoute(origin, entryDir, exitDir, route, prevHexData);
        }
        else
        {
            HexData t = HexDataList.Find(x => x.Pos == h);
            return t.AddRoute(origin, entryDir, exitDir, route, prevHexData);
        }

    }

    // remove the traffic from the RoutePatch. Remove the hex data if the route is the last to be removed
    // make sure we pass in complete route for both the complete deletion of a path, or just the endpoint deletion
    internal HexRouteData RemoveRouteFromHex(SPos h, Dir6 entryDir, Dir6 exitDir, TradeRoute route, HexRouteData prevHexData)
    {
        HexData data = HexDataList.Find(x => x.Pos == h);

        HexRouteData rd = data.RemoveRoute(route, entryDir, exitDir, prevHexData);
        // When the last lane leaves a hex, both the position list and the HexData list lose it.
        if (data.RouteData.Count == 0)
        {
            HexesWithRoute.Remove(h);
            HexDataList.Remove(data);
        }

        return rd;
    }

    #endregion
    }

}
