/*
 * Turns movement-class terrain costs into per-terrain move times, measured in units where OneTurn
 * is one whole turn, and answers per-hex movement questions for a unit or a group. Each building
 * constructor fills terrainCosts and crossings, then runs CalcGoodGoingAndRoadTime, and only after
 * that lets SetCapabilityDependentPassibility mark capability-gated terrain impassable. The group
 * constructors keep, per terrain, the slowest member's time, any member's impassability or
 * crossing flag, and the largest road modifier. GetTime, CanEnter and CanEndIn read these arrays,
 * finding terrain through SMap.Current and settlements and roads through Settlement.Map and
 * RoadNetwork.Map.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement {
    [Serializable]
    public class HexMoveCaps {
        /// <summary>
        /// Time units in one full turn; every terrain time is a share of it, so a cost of 2 with 6
        /// move points becomes 5040*2/6 = 1680.
        /// </summary>
        internal const int OneTurn = 5040;
        public int GoodGoingTime;
        public int RoadTime;
        /// <summary>
        /// Road scaling in sixtieths: 60 leaves a time unchanged and 30 halves it. The building
        /// constructors replace this default with RoadSpeedModifier*60.
        /// </summary>
        public int roadSpeedModifier = 20;
        private short[] terrainCosts; // Negative means impassable. No positive limit.
        /// <summary>
        /// Per terrain class: true means a unit may pass through but not stop there (CanEndIn), and
        /// GetTime lets it leave only onto terrain whose time equals GoodGoingTime.
        /// </summary>
        private bool[] crossings;

        /// <summary>
        /// Allocates fresh arrays sized to the current terrain class count, so the copy shares no
        /// array with other; slots beyond other's arrays stay 0 and false.
        /// </summary>
        public HexMoveCaps(HexMoveCaps other) {
            GoodGoingTime = other.GoodGoingTime;
            RoadTime = other.RoadTime;
            roadSpeedModifier = other.roadSpeedModifier;
            int n = MovementRules.TerrainClasses.Count;
            terrainCosts = new short[n];
            crossings = new bool[n];
            for (int i = 0; i < other.terrainCosts.Length; i++) {
                terrainCosts[i] = other.terrainCosts[i];
                crossings[i] = other.crossings[i];
            }
        }

        /// <summary>
        /// A cost of -1 becomes one whole turn, int.MaxValue becomes impassable, and anything else
        /// is scaled by the class's move points. With caps null, every terrain that names an
        /// ImpassableWithoutCap ends up impassable.
        /// </summary>
        public HexMoveCaps(MovementRules.MovementClass mc, CapabilityList caps = null) {
            int n = MovementRules.TerrainClasses.Count;
            terrainCosts = new short[n];
            crossings = new bool[n];
            int move_points = mc.MovePoints;
            for (int i = 0; i < n; i++) {
                int terrain_cost = mc.TerrainCosts[i];
                short native_cost;

                if (terrain_cost == -1) {
                    native_cost = OneTurn;
                }
                else if (terrain_cost == int.MaxValue) {
                    native_cost = -1;
                }
                else {
                    int raw_move_time = OneTurn*terrain_cost/move_points;
                    native_cost = (short) raw_move_time;
                }
                terrainCosts[i] = native_cost;
                if (mc.CrossingOnly[i]) {
                    crossings[i] = true;
                }
            }
            roadSpeedModifier = (int) (mc.RoadSpeedModifier*60);
            // GoodGoingTime and RoadTime come from the costs as they stand before capability rules
            // mark any terrain impassable.
            CalcGoodGoingAndRoadTime();
            SetCapabilityDependentPassibility(caps);
        }

        /// <summary>
        /// Builds caps for a stack that moves at its slowest member's pace, using the first unit's
        /// controlling player's capabilities.
        /// </summary>
        public HexMoveCaps(List<GameUnit> units) {
            roadSpeedModifier = 0;
            int n = MovementRules.TerrainClasses.Count;
            terrainCosts = new short[n];
            crossings = new bool[n];
            foreach (GameUnit unit in units) {
                MovementRules.MovementClass mc = unit.UnitType.MoveClass;
                int move_points = mc.MovePoints;
                for (int i = 0; i < n; i++) {
                    int terrain_cost = mc.TerrainCosts[i];
                    short native_cost;

                    if (terrain_cost == -1) {
                        native_cost = OneTurn;
                    }
                    else if (terrain_cost == int.MaxValue) {
                        native_cost = -1;
                    }
                    else {
                        int raw_move_time = OneTurn*terrain_cost/move_points;
                        native_cost = (short) raw_move_time;
                    }
                    // A member that cannot pass makes the terrain impassable for the group, and
                    // later finite times never overwrite that -1. Otherwise the slower time wins:
                    // 1680 and 2520 give 2520.
                    if (native_cost == -1) {
                        terrainCosts[i] = native_cost;
                    }
                    else if (terrainCosts[i] != -1) {
                        if (native_cost > terrainCosts[i])
                            terrainCosts[i] = native_cost;
                    }
                    if (mc.CrossingOnly[i]) {
                        crossings[i] = true;
                    }
                }
                // The largest modifier is the slowest road speed, so the group keeps its slowest
                // member's road pace.
                int modifier = (int) (mc.RoadSpeedModifier*60);
                if (modifier > roadSpeedModifier) {
                    roadSpeedModifier = modifier;
                }
            }
            CalcGoodGoingAndRoadTime();
            // With an empty list, no capability rules are applied and an error is logged instead.
            if (units.Count > 0) {
                SetCapabilityDependentPassibility(units[0].ControllingPlayer.Capabilities);
            }
            else {
                MyDebug.Error("Units", "Calling for move caps with no units");
            }
        }

        /// <summary>
        /// Same merge as the unit-list constructor but over unit types, with capabilities supplied
        /// by the caller; null caps make capability-gated terrain impassable.
        /// </summary>
        public HexMoveCaps(List<UnitType> unitTypes, CapabilityList caps = null) {
            roadSpeedModifier = 0;
            int n = MovementRules.TerrainClasses.Count;
            terrainCosts = new short[n];
            crossings = new bool[n];
            foreach (UnitType ut in unitTypes) {
                MovementRules.MovementClass mc = ut.MoveClass;
                int move_points = mc.MovePoints;
                for (int i = 0; i < n; i++) {
                    int terrain_cost = mc.TerrainCosts[i];
                    short native_cost;

                    if (terrain_cost == -1) {
                        native_cost = OneTurn;
                    }
                    else if (terrain_cost == int.MaxValue) {
                        native_cost = -1;
                    }
                    else {
                        int raw_move_time = OneTurn*terrain_cost/move_points;
                        native_cost = (short) raw_move_time;
                    }
                    if (native_cost == -1) {
                        terrainCosts[i] = native_cost;
                    }
                    else if (terrainCosts[i] != -1) {
                        if (native_cost > terrainCosts[i])
                            terrainCosts[i] = native_cost;
                    }
                    if (mc.CrossingOnly[i]) {
                        crossings[i] = true;
                    }
                }
                int modifier = (int) (mc.RoadSpeedModifier*60);
                if (modifier > roadSpeedModifier) {
                    roadSpeedModifier = modifier;
                }
            }
            CalcGoodGoingAndRoadTime();
            SetCapabilityDependentPassibility(caps);
        }

        private HexMoveCaps() { }

        /// <summary>
        /// Brings arrays loaded from a save in line with the current terrain class count;
        /// Array.Resize fills added slots with 0 cost and no crossing, and drops extra slots.
        /// </summary>
        public void OnGameLoaded() {
            int n = MovementRules.TerrainClasses.Count;
            if (terrainCosts.Length != n) {
                Array.Resize(ref terrainCosts, n);
                Array.Resize(ref crossings, n);
            }
        }

        /// <summary>
        /// Starts at OneTurn, so terrain slower than a turn never lowers it. Example: costs 1680,
        /// -1, 2520 with modifier 30 give GoodGoingTime 1680 and RoadTime 1680*30/60 = 840.
        /// </summary>
        private void CalcGoodGoingAndRoadTime() {
            GoodGoingTime = OneTurn;
            for (int i = 0; i < terrainCosts.Length; i++) {
                if (terrainCosts[i] != -1 && terrainCosts[i] < GoodGoingTime)
                    GoodGoingTime = terrainCosts[i];
            }
            RoadTime = GoodGoingTime*roadSpeedModifier/60;
        }

        public int HexesPerTurn {
            // Integer division: GoodGoingTime 1680 gives 3, and 2000 gives 2.
            get { return OneTurn/GoodGoingTime; }
        }

        internal int GetMoveArea(SPos start, Player player) {
            return 0;
        }

        /// <summary>
        /// Returns the time to step from moveFrom to moveTo, 0 for an immediate move and -1 when
        /// the step is not allowed. Checks run in order: settlement to settlement, leaving a
        /// crossing, destination terrain, then roads.
        /// </summary>
        internal int GetTime(SPos moveFrom, SPos moveTo) {
            var map = SMap.Current;
            // A step between two settlement hexes costs RoadTime, whatever the terrain.
            if (Settlement.Map[moveFrom] && Settlement.Map[moveTo]) {
                return RoadTime;
            }

            int fromClass = map.GetTerrain(moveFrom).MoveClassIndex;
            int toClass = map.GetTerrain(moveTo).MoveClassIndex;

            // First check if we should do a crossing
            if (crossings[fromClass]) {
                if (terrainCosts[toClass] == GoodGoingTime)	// Maximum crossing speed
                {
                    // moving from crossing to good going
                    return 0; // We want these guys to move as soon as possible
                }
                // in all other cases treat the crossing as impassable
                return -1;
            }

            int moveTime = terrainCosts[toClass];
            if (moveTime == -1)
                return -1;

            // With both ends on the road network the terrain time is scaled: 2520 with modifier 30
            // becomes 1260.
            if (RoadNetwork.Map[moveFrom] && RoadNetwork.Map[moveTo]) {
                moveTime = moveTime*roadSpeedModifier/60;
            }

            return moveTime;
        }

        /// <summary>
        /// Checks if the unit can enter the specified hex, ignoring units
        /// </summary>
        public bool CanEnter(SPos p) {
            var genMap = SMap.Current;
            int terrainType = genMap.GetTerrain(p).MoveClassIndex;
            if (terrainCosts[terrainType] == -1) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if the unit can finish its movement in the specifed hex, ignoring units
        /// </summary>
        public bool CanEndIn(SPos p) {
            // Unlike CanEnter, this also refuses crossing terrain, since a unit may not stop on
            // it.
            var genMap = SMap.Current;
            int terrainType = genMap.GetTerrain(p).MoveClassIndex;
            if (terrainCosts[terrainType] == -1) {
                return false;
            }
            if (crossings[terrainType]) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only ever sets -1 and never restores a cost, so it can only narrow what the constructor
        /// built.
        /// </summary>
        private void SetCapabilityDependentPassibility(CapabilityList caps) {
            for (int i = 0; i < MovementRules.TerrainClasses.Count; i++) {
                if (MovementRules.TerrainClasses[i].ImpassableWithoutCap != null) {
                    if (caps == null || !caps.Has(MovementRules.TerrainClasses[i].ImpassableWithoutCap)) {
                        terrainCosts[i] = -1;
                    }
                }
            }
        }
    }
}
