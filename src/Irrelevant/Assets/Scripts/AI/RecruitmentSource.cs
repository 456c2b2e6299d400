/*
 * Keeps a per-turn snapshot, for each of the AI player's settlements, of what can still be
 * recruited. This covers the remaining population, the per-pool unit counts, the eligible unit
 * types and the recruitment hexes with their free stack slots. InitForPlayerTurn rebuilds the
 * shared static list. Planners then query it with AnyAvailable and CanRecruitAt, and consume it
 * with ReserveUnit, which only adjusts these counters and issues no game orders.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using static Irrelevant.Assets.Scripts.CoreGame.Rules.MovementRules;

namespace Irrelevant.Assets.Scripts.AI
{
    /// <summary>
    /// This data structure contains the remaining, usable resources of a settlement
    /// </summary>
    internal class RecruitmentSource
    {
        /// <summary>
        /// Shared by every planner in a turn, so units reserved by one planner are no longer
        /// available to later ones. Cleared at the start of each turn.
        /// </summary>
        public static List<RecruitmentSource> Sources = new List<RecruitmentSource>();

        /// <summary>
        /// Callers are expected to check CanRecruitAt and AnyAvailable first. The asserts flag any
        /// reservation against a full hex, too little population or an empty pool.
        /// </summary>
        public void ReserveUnit(int typeIndex, int locIndex)
        {
            UnitType ut = AvailableTypes[typeIndex];
            MyDebug.Assert(PositionsFreeAtLocations[locIndex] > 0, "AI", "Reserving unit for production at full position");
            MyDebug.Assert(popLeft >= ut.PopulationCost, "AI",
                "Reserving unit for production without sufficient population");
            MyDebug.Assert(poolNumbers[ut.RecruitmentPool.Index] > 0, "AI", "Reserving unit for production with empty pool");
            PositionsFreeAtLocations[locIndex]--;
            TotalRecruitPositions--;
            popLeft -= ut.PopulationCost;
            poolNumbers[ut.RecruitmentPool.Index]--;
        }

        internal bool CanRecruitAt(int typeIndex, int locationIndex)
        {
            if(PositionsFreeAtLocations[locationIndex]==0)
                return false;
            SPos pos = AvailableLocations[locationIndex];
            UnitType ut = AvailableTypes[typeIndex];
            // The unit must be able to enter the hex's terrain: a cost of -1 or a crossing-only
            // terrain rules the location out.
            int mvIndex = SMap.Current.GetTerrain(pos).MoveClassIndex;
            MovementClass mc = ut.MoveClass;
            if (mc.TerrainCosts[mvIndex] == -1 || mc.CrossingOnly[mvIndex])
                return false;
            return true;
        }

        /// <summary>
        /// Determines whether a unit of this type can still be reserved.
        /// Returns false if its recruitment pool is empty or the population left is insufficient
        /// </summary>
        public bool AnyAvailable(int unitTypeIndex)
        {
            UnitType ut = AvailableTypes[unitTypeIndex];
            
            // Pool counts are indexed by the pool index of the unit type, so types sharing a pool
            // drain the same counter.
            if (poolNumbers[ut.RecruitmentPool.Index] == 0)
                return false;
            if (ut.PopulationCost > popLeft)
                return false;
            return true;
        }

        private RecruitmentSource(Settlement set)
        {
            Init(set);
        }

        /// <summary>
        /// Settlements with turmoil turns left are skipped. A source is kept only if it offers at
        /// least one unit type and at least one free slot.
        /// </summary>
        public static void InitForPlayerTurn(AIPlayer aiPlayer)
        {
            Sources.Clear();
            foreach (Settlement set in Settlement.OfPlayer(aiPlayer.Player))
            {
                if (set.TurmoilTurnsLeft > 0)
                    continue;
                RecruitmentSource s = new RecruitmentSource(set);
                if (s.AvailableTypes.Count > 0 && s.TotalRecruitPositions > 0)
                    Sources.Add(s);
            }
        }

        public Settlement Settlement;
        public SPos Hex;
        public List<SPos> AvailableLocations;
        public List<int> PositionsFreeAtLocations;
        public List<UnitType> AvailableTypes;
        public int TotalRecruitPositions;
        private int popLeft;
        private int[] poolNumbers;

        private void Init(Settlement set)
        {
            Settlement = set;
            Hex = set.Square;
            Player p = set.Owner;
            // Population left starts at the settlement's total population and is reduced by each
            // reservation.
            popLeft = set.PopManager.TotalPopulation;
            poolNumbers = set.PopManager.GetAvailableInRecruitmentPools();
            AvailableTypes = SettlementHelper.GetUnitTypesAvailable(set, poolNumbers);
            // Types costing more population than the settlement's total can never be reserved, so
            // they are removed up front.
            AvailableTypes.RemoveAll(x => x.PopulationCost > popLeft);
            // Bandit and noble-rebel factions never get units able to found settlements.
            if(p.Faction.IsBandit || p.Faction.IsNobleRebel)
                AvailableTypes.RemoveAll(x=> x.Capabilities.Has(CapabilityType.FoundSettlement));
            
            var threat = AICommonAnalysis.GetThreatToSettlement(set);
            // A nearby peasant-rebel threat removes types whose pool would join those rebels. A
            // distant threat rebelling against this faction removes types that would join noble
            // rebels.
            if (threat.CloseThreats.Exists(x => x.Player.Faction.IsPeasantRebel))
            {
                AvailableTypes.RemoveAll(x => x.RecruitmentPool.WillJoingPeasentRebels);
            }
            if (threat.DistantThreats.Exists(x => x.Player.Faction.RebellionAgainst == p.Faction))
            {
                AvailableTypes.RemoveAll(x => x.RecruitmentPool.WillJoingNobleRebels);
            }

            AvailableTypes.RemoveAll(x => x.IsNaval);
            List<Models.SettlementDescription.RecruitmentLocation> rloc = set.SettlementDescription.RecruitmentLocations;
            AvailableLocations = new List<SPos>(rloc.Count);
            PositionsFreeAtLocations = new List<int>(rloc.Count);
            TotalRecruitPositions = 0;
            foreach (Models.SettlementDescription.RecruitmentLocation r in rloc)
            {
                // Recruitment locations are offsets from the settlement square. Positions off the
                // map are skipped.
                SPos pos = r.GetPosition(set.Square);
                if(!SMap.Current.OnMap(pos))
                    continue;
                UnitStack us = UnitStack.GetStackAt(pos);
                // A hex is usable only if it is empty or holds a non-full stack of the owning
                // player.
                if (us != null && (us.Player!=p || us.IsFull))
                {
                    continue;
                }
                // this unit stack can be used as a possible recruitment location
                AvailableLocations.Add(pos);
                // An empty hex offers 8 slots. An occupied one offers its remaining capacity, e.g.
                // a limit of 10 with 7 units gives 3.
                int freePositions = us == null ? 8 : us.GetMaxUnitsAllowed() - us.NumUnits;
                PositionsFreeAtLocations.Add(freePositions);
                TotalRecruitPositions += freePositions;
            }
        }
    }
}
