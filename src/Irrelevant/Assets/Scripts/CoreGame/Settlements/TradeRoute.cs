/*
 * Models trade routes between settlement squares, keeps every one in a shared static list, and
 * indexes the hexes of player-built routes by map patch so they can be drawn. Only the
 * player-built constructor has a hex path and registers it in the patch index; the AI constructors
 * store just the two end positions. CanTrade checks whether foreign unit stacks on the route block
 * it, and keeps that answer until MarkUntested clears it. Destroy only flags a route and unhooks
 * it from its trade managers; RemoveDestroyedRoutes later takes it out of the patch index and the
 * list. LoadGame swaps in the saved list and relinks each route's trade managers by matching its
 * end squares to settlements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    public class TradeRoute
    {
        #region Fields

        /// <summary>
        /// Every constructor except the private one adds itself here. ClearForNewGame empties the
        /// list, and LoadGame replaces it with the saved list.
        /// </summary>
        public static List<TradeRoute> Routes = new List<TradeRoute>();

        /// <summary>
        /// Not serialized. LoadGame rebuilds Source and Destination by finding the settlements on
        /// StartPos and EndPos. The AI constructors leave one of the two null.
        /// </summary>
        [NonSerialized]
        public TradeManager Source;
        [NonSerialized]
        public TradeManager Destination;

        /// <summary>
        /// These end squares are the keys that LoadGame uses to relink a route. ToString also falls
        /// back to them when a settlement is missing.
        /// </summary>
        public readonly SPos StartPos;
        public readonly SPos EndPos;
        public bool IsWaterRoute;

        public bool Active;
        public Player Owner;
        public Player Recipient;

        public int TradeVolume;

        /// <summary>
        /// These lists are read only when the matching trade manager is null, through
        /// ItemsSupplied, ItemsRequired and CanSupplyAnyItem.
        /// </summary>
        private List<TradeItem> itemsSupplied;
        private List<TradeItem> itemsRequired;
        private HexMovePath Path;

        /// <summary>
        /// The path's hexes, including the start square. Path and hexes must change together,
        /// because adding and removing patch entries walks hexes and Path.Steps side by side.
        /// </summary>
        private List<SPos> hexes;

        /// <summary>
        /// GetDemand returns this fixed value when the route has no Destination.
        /// </summary>
        private float demandPopulation = 200;

        // True once a trade has been attempted on this route.
        // This is so that you can bulid a route and the path markers will appear red or blue immediately, even if the trade attempt hasn't occured yet.
        private bool checkedOpen = false;

        /// <summary>
        /// Both are built once, in the static constructor.
        /// </summary>
        private static HexMoveCaps waterMoveCaps;
        private static HexMoveCaps landMoveCaps;

        // Path data, used for display purposes
        private static Dictionary<int, RoutePatchData> patchData = new Dictionary<int, RoutePatchData>();
        #endregion

        #region constructors
        // Player built
        public TradeRoute(Settlement source, Settlement dest, HexMovePath path, bool byWater)
        {
            Source = source.TradeManager;
            Destination = dest.TradeManager;
            StartPos = source.Square;
            EndPos = dest.Square;
            Path = path;
            // Cached so that CheckOpen and the patch walkers don't ask the path again.
            hexes = path.GetPathIncludingStart();
            IsWaterRoute = byWater;
            
            Owner = source != null ? source.Owner : dest.Owner;
            Recipient = dest != null ? dest.Owner : null;
            
            Routes.Add(this);
            // Only this constructor registers with the patch index, because only it has a Path to
            // walk.
            AddToPathPatches(this);
        }

        // To foreign settlement, AI version. No path calculation.
        public TradeRoute(Settlement source, SPos destPos)
        {
            Source = source.TradeManager;
            StartPos = source.Square;
            EndPos = destPos;
            // ItemsRequired returns this empty list, because Destination is null.
            itemsRequired = new List<TradeItem>();

            Routes.Add(this);
        }

        // From foreign settlement, AI version, without source. No path calculation.
        public TradeRoute(SPos sourcePos, Settlement dest)
        {
            StartPos = sourcePos;
            Destination = dest.TradeManager;
            EndPos = dest.Square;
            // ItemsSupplied returns this empty list, because Source is null.
            itemsSupplied = new List<TradeItem>();

            Routes.Add(this);
        }
        private TradeRoute() { }

        #endregion

        static TradeRoute()
        {
            // Looks up named movement classes. If a name is missing, it logs an error and uses the
            // first non-naval or naval class. These caps set the pathfinding rules in
            // GetRoutePath.
            MovementRules.MovementClass movementClass = MovementRules.GetMoveClass("Land Trade");
            if (movementClass == null)
            {
                MyDebug.Error("Settlements", "Land Trade movement class not found. Defaulting to first land move class");
                movementClass = MovementRules.MoveClasses.Find(x => !x.IsNaval);
            }
            landMoveCaps = new HexMoveCaps(movementClass, null);

            movementClass = MovementRules.GetMoveClass("Water Trade");
            if (movementClass == null)
            {
                MyDebug.Error("Settlements", "Water Trade movement class not found. Defaulting to first naval move class");
                movementClass = MovementRules.MoveClasses.Find(x => x.IsNaval);
            }
            waterMoveCaps = new HexMoveCaps(movementClass, null);
        }

        #region properties
        /// <summary>
        /// Compares the settlements' current owners at call time, not the Owner and Recipient
        /// fields. A route with either end missing is never domestic.
        /// </summary>
        public bool IsDomestic { get { return Source != null && Destination != null && Source.Settlement.Owner == Destination.Settlement.Owner; } }
 
        public bool IsOpen
        {
            get;
            private set;
        }
        public bool Destroyed
        {
            get;
            private set;
        }

        public IEnumerable<SPos> RouteHexes { get { return hexes; } }

        /// <summary>
        /// There are three cases. With no Source, it returns the stored list. A domestic route
        /// returns what the source is supplying right now. A foreign route returns the source's
        /// full supplied list.
        /// </summary>
        public List<TradeItem> ItemsSupplied { 
            get { return Source == null
                ? itemsSupplied
                : IsDomestic
                    ? Source.ItemsCurrentlySupplied
                    : Source.ItemsSupplied;
            } }
        public List<TradeItem> ItemsRequired { get { return Destination != null ? Destination.ItemsRequired : itemsRequired; } }

        #endregion

        /// <summary>
        /// Clears the route list and the patch index together, so that no display data outlives its
        /// routes.
        /// </summary>
        public static void ClearForNewGame()
        {
            Routes.Clear();
            patchData.Clear();
        }

        #region operations

        // Forces the path to be checked again before the next trade
        public void MarkUntested()
        {
            // Also clears IsOpen, so code that reads IsOpen directly sees the route as closed
            // until CanTrade runs CheckOpen again.
            checkedOpen = false;
            IsOpen = false;
        }

        /// <summary>
        /// Unlike ItemsSupplied, this uses Source.ItemsSupplied even for domestic routes. It
        /// returns true on the first item found in both lists, and false for an empty supply list
        /// or no overlap.
        /// </summary>
        public bool CanSupplyAnyItem(List<TradeItem> items)
        {
            List<TradeItem> suppliedItems = Source != null
                ? Source.ItemsSupplied
                : itemsSupplied;

            if (suppliedItems.Count == 0)
                return false;
            
            foreach (TradeItem item in items)
                if (suppliedItems.Contains(item))
                    return true;
            return false;
        }

        // Warning!!! Checks if path is clear and caches the result.
        public bool CanTrade()
        {
            // Only the first call after building or MarkUntested scans the hexes. Later calls
            // return the cached IsOpen.
            if (!checkedOpen)
                CheckOpen();

            return IsOpen;
        }

        public float GetDemand(TradeItem item)
        {
            if (Destination != null)
                return Destination.GetDemand(item);
            return demandPopulation;
        }
        #endregion

        #region Path data map
        /// <summary>
        /// The route stays in Routes and in the patch index until RemoveDestroyedRoutes runs.
        /// </summary>
        public void Destroy()
        {
            Destroyed = true;

            if (Destination != null)
                Destination.RemoveIncomingRoute(this);
            if (Source != null)
                Source.RemoveOutgoingRoute(this);
        }

        
        /// <summary>
        /// Patch entries are removed only for routes that have a Path, since AI-built routes were
        /// never added. The list filter then drops every destroyed route.
        /// </summary>
        public static void RemoveDestroyedRoutes()
        {
            foreach (TradeRoute tradeRoute in Routes)
            {
                if (tradeRoute.Destroyed && tradeRoute.Path != null)
                    RemoveFromPathPatches(tradeRoute);
            }
            Routes.RemoveAll(x => x.Destroyed);
        }
         #endregion

        #region path calculations, building, path data
        /// <summary>
        /// A cheap straight-line distance test runs first, so the pathfinder doesn't run for ends
        /// that are too far apart. The movement budget is maxDistance times GoodGoingTime. For
        /// example, a limit of 5 hexes with GoodGoingTime 2 gives a budget of 10.
        /// </summary>
        public static HexMovePath GetRoutePath(SPos startPos, SPos endPos, int maxDistance, bool waterRoute, Player player)
        {
            if (startPos.Distance(endPos) > maxDistance)
                return null;

            HexMoveCaps caps = waterRoute ? waterMoveCaps : landMoveCaps;
            HexMovePath.MovementRestriction movementRestrictions = HexMovePath.MovementRestriction.None;
            HexMovePath path = HexMovePath.GetPath(startPos, endPos, player, caps, movementRestrictions, maxDistance * caps.GoodGoingTime);

            return path;
            
        }
        #endregion
        /// <summary>
        /// Passes every argument unchanged to GetRoutePath.
        /// </summary>
        public static HexMovePath GetRoutePathPart(SPos startPos, SPos endPos, int maxDistance, bool waterRoute, Player player)
        {
            return GetRoutePath(startPos, endPos, maxDistance, waterRoute, player);
        }

        /// <summary>
        /// Measures the straight-line distance between the end squares, not the path length,
        /// against the source's water or land trade range. A route with no Source always passes.
        /// </summary>
        public bool IsLengthValid()
        {
            if (IsWaterRoute)
            {
                if (Source != null)
                    return StartPos.Distance(EndPos) <= Source.WaterTradeDistance;
                return true;
            }

            if (Source != null)
                return StartPos.Distance(EndPos) <= Source.TradeDistance;

            return true;
        }

        public override string ToString()
        {
            string sourceName = Source != null ? Source.Settlement.Name : StartPos.ToString();
            string destName = Destination != null ? Destination.Settlement.Name : EndPos.ToString();
            string s = sourceName + " to " + destName + (Active ? " Active" : string.Empty) + (Destroyed ? " Destroyed" : string.Empty);
            return s;
        }

        public void ChangePath(HexMovePath newPath, bool newIsWater)
        {
            // Must run before Path and hexes are replaced, because the removal walks the old hexes
            // and steps. The other order would leave stale entries for the old path.
            RemoveFromPathPatches(this);

            Path = newPath;
            hexes = newPath.GetPathIncludingStart();
            IsWaterRoute = newIsWater;

            AddToPathPatches(this);
        }

        /// <summary>
        /// Walks the path the same way AddToPathPatches does, but only refreshes hexes whose patch
        /// top-left equals this patch. prevDir is the opposite of the step that entered the hex.
        /// For example, a step east into hex B gives B a prevDir of west. The last hex gets a
        /// nextDir of None.
        /// </summary>
        public void UpdateDisplayDataForPatch(RoutePatchData patchToUpdate)
        {
            int hexIndex = 0;
            int stepIndex = 0;
            Dir6 prevDir = Dir6.None;

            SPos current = StartPos;
            List<Dir8> steps = Path.Steps;
            while (hexIndex < hexes.Count)
            {
                SPos from = hexes[hexIndex++];

                SPos fromPatch = MapPatch.SquareToPatchTopLeft(from);

                Dir6 nextDir = stepIndex < steps.Count ? SPos.Dir8ToDir6(steps[stepIndex++], from.Y) : Dir6.None;
                if (fromPatch == patchToUpdate.PatchPos)
                    patchToUpdate.UpdateDisplayData(this, from, prevDir, nextDir);

                prevDir = SPos.GetOppositeDir(nextDir);
            }
        }
        #region save/load
        public static void SaveGame(SavedGame sg)
        {
            // Stores a reference to the live list. Source and Destination are NonSerialized and
            // are restored by LoadGame.
            sg.TradeRoutes = Routes;
        }
        public static bool LoadGame(SavedGame sg)
        {
            // Relinks each route by finding settlements on its end squares. If either end is
            // missing, the route is flagged destroyed and dropped without touching the patch
            // index. This method always returns true.
            Routes = sg.TradeRoutes;

            foreach (TradeRoute tr in Routes)
            {
                Settlement s = sg.Settlements.Find(x => x.Square == tr.StartPos);
                Settlement d = sg.Settlements.Find(x => x.Square == tr.EndPos);

                if (!(s == null || d == null))
                {
                    tr.Source = s.TradeManager;
                    tr.Destination = d.TradeManager;
                    AddToPathPatches(tr);
                }
                else
                    tr.Destroyed = true;
            }
            Routes.RemoveAll(x => x.Destroyed);

            return true;
        }
        #endregion

        /// <summary>
        /// Keys are hashes of patch top-left squares, so h must be a patch's top-left. Returns null
        /// when no route crosses that patch.
        /// </summary>
        public static RoutePatchData GetPatchData(SPos h)
        {
            RoutePatchData result;
            if (patchData.TryGetValue(h.GetHashCode(), out result))
                return result;
            return null;
        }

        #region private methods
        private void CheckOpen()
        {
            // A unit of another player that may block trade, standing on the route, closes it

            checkedOpen = true;
            bool isOpen = true;

            // Skips the end hexes that belong to real settlements. For example, with 6 hexes and
            // both ends present, it checks indexes 1 to 4.
            int firstHex = Source != null ? 1 : 0;
            int lastHex = Destination != null ? hexes.Count - 2 : hexes.Count - 1;
            for (int i = firstHex; i <= lastHex; ++i)
            {
                SPos p = hexes[i];
                if (UnitStack.Map.InHex(p))
                {
                    // Only the first stack in a hex is considered. Stacks of the owner or the
                    // recipient never block.
                    UnitStack stack = UnitStack.Map.GetFirst(p);
                    if (stack.Player == Owner || stack.Player == Recipient)
                        continue;

                    if (Owner == Recipient)
                    {
                        if (!DipHelper.CanBlockTrade(stack.Player, Owner))
                            continue;
                    }
                    else if (Owner == null)
                    {
                        if (!DipHelper.CanBlockTrade(stack.Player, Recipient))
                            continue;
                    }
                    else if (Recipient == null)
                    {
                        if (!DipHelper.CanBlockTrade(stack.Player, Owner))
                            continue;
                    }
                    else
                    {
                        // Between two different players, the stack must be able to block at least
                        // one side. It is still let through if it stands in territory controlled
                        // by a side it cannot block.
                        if (!DipHelper.CanBlockTrade(stack.Player, Owner) && !DipHelper.CanBlockTrade(stack.Player, Recipient))
                            continue;

                        if (!DipHelper.CanBlockTrade(stack.Player, Recipient) && ControlMap.OwnerIndex(stack.LastMapPos) == Recipient.Index)
                            continue;
                        if (!DipHelper.CanBlockTrade(stack.Player, Owner) && ControlMap.OwnerIndex(stack.LastMapPos) == Owner.Index)
                            continue;
                    }

                    // The first blocking stack closes the route, and the scan stops there.
                    isOpen = false;
                    break;
                }

            }
            IsOpen = isOpen;
        }

        /// <summary>
        /// For each hex, this finds or creates the patch entry and adds the route to the patch only
        /// once. It then links the hex with its entry and exit directions. lastHexRouteData is
        /// passed along so that each hex's data follows on from the previous one.
        /// </summary>
        private static void AddToPathPatches(TradeRoute route)
        {
            int hexIndex = 0;
            int stepIndex = 0;
            Dir6 prevDir = Dir6.None;

            SPos current = route.StartPos;
            List<Dir8> steps = route.Path.Steps;

            RoutePatchData.HexRouteData lastHexRouteData = null;
            while (hexIndex < route.hexes.Count)
            {
                SPos from = route.hexes[hexIndex++];
                SPos fromPatch = MapPatch.SquareToPatchTopLeft(from);
                int fromPatchHash = fromPatch.GetHashCode();

                RoutePatchData routePatch;
                if (!patchData.TryGetValue(fromPatchHash, out routePatch))
                {
                    routePatch = new RoutePatchData(fromPatch);
                    patchData.Add(fromPatchHash, routePatch);
                }

                if (!routePatch.RoutesInPatch.Contains(route))
                    routePatch.RoutesInPatch.Add(route);

                Dir6 nextDir = stepIndex < steps.Count ? SPos.Dir8ToDir6(steps[stepIndex++], from.Y) : Dir6.None;

                lastHexRouteData = routePatch.AddRouteToHex(current, from, prevDir, nextDir, route, lastHexRouteData);
                
                prevDir = SPos.GetOppositeDir(nextDir);
            }
        }
        
        /// <summary>
        /// The inverse of AddToPathPatches. The route must already be in the index, because the
        /// dictionary indexer throws if a patch entry is missing. It invalidates each world patch
        /// it touches so the patch gets redrawn, and drops a patch entry once no hexes in it carry
        /// a route.
        /// </summary>
        private static void RemoveFromPathPatches(TradeRoute route)
        {
            int hexIndex = 0;
            int stepIndex = 0;
            Dir6 prevDir = Dir6.None;
            
            SPos current = route.StartPos;
            List<Dir8> steps = route.Path.Steps;

            RoutePatchData.HexRouteData lastHexRouteData = null;
            while (hexIndex < route.hexes.Count)
            {
                SPos from = route.hexes[hexIndex++];
                SPos fromPatch = MapPatch.SquareToPatchTopLeft(from);
                MapPatch fromWorldPatch = MapPatch.GetPatch(from);
                fromWorldPatch.Invalidate();

                int fromPatchHash = fromPatch.GetHashCode();
                RoutePatchData routePatch = patchData[fromPatchHash];


                Dir6 nextDir = stepIndex < steps.Count ? SPos.Dir8ToDir6(steps[stepIndex++], from.Y) : Dir6.None;

                lastHexRouteData = routePatch.RemoveRouteFromHex(from, prevDir, nextDir, route, lastHexRouteData);
                routePatch.RoutesInPatch.Remove(route);
                if (routePatch.HexesWithRoute.Count == 0)
                    patchData.Remove(fromPatchHash);

                prevDir = SPos.GetOppositeDir(nextDir);
            }
        }
        #endregion
    }
}
