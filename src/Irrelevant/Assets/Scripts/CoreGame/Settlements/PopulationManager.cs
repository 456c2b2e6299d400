/*
 * Tracks one settlement's population, flocks, stored food, labour split and recruitment-pool
 * cooldowns. TurnUpdate drives each turn: it settles labour, weighs projected food against need,
 * grows or shrinks population and flocks, expires pool cooldowns, re-ranks food hexes, reallocates
 * labour, then applies the change to the food store. Labour allocation is cached behind the
 * laborAllocationInvalid flag, which population, flock and hex changes set and which the getters
 * and food projections check before recomputing. Each recruitment pool keeps a sorted list of
 * turns on which used points come back, and availability is pool size minus that list's length.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements {
    public class PopulationManager {
        public readonly Settlement Settlement;
        /// <summary>
        /// One list per recruitment pool, each entry being the turn a used point returns.
        /// AddItemToRegenList keeps each list ascending, so index 0 is always the earliest; the
        /// head-only reads and front removals rely on this.
        /// </summary>
        private List<int>[] PoolRegenerationTimes;
        /// <summary>
        /// Carries the part of a person below one whole between turns, so small growth rates still
        /// add up; UpdatePopulation leaves it in [0, 1).
        /// </summary>
        private float fractionalPopulation;
        private float fractionalFlocks;
        /// <summary>
        /// Dirty flag for LabourAllocation, FarmedHexes labour and flock placement; every
        /// population, flock or food-hex change sets it.
        /// </summary>
        private bool laborAllocationInvalid;
        private List<FoodSupplyHex> FarmedHexes;
        private List<FoodSupplyHex> GrazedHexes;
        /// <summary>
        /// Workers per LabourTask, indexed by the enum value and sized by LabourTask.Num.
        /// </summary>
        private readonly short[] LabourAllocation = new short[(int) LabourTask.Num];

        /// <summary>
        /// Creates one empty cooldown list per configured pool. MaxPopulation stays 0 until
        /// NotifyMaxPopulationChanged is called.
        /// </summary>
        public PopulationManager(Settlement s) {
            Settlement = s;
            var numPools = SettlementRules.RecruitmentPools.Count;
            PoolRegenerationTimes = new List<int>[numPools];
            for (var i = 0; i < numPools; i++) PoolRegenerationTimes[i] = new List<int>();
            TotalPopulation = 0;
            laborAllocationInvalid = true;
        }

        // only for save games
        private PopulationManager() {
            // Only the dirty flag is set, so the first labour query after loading recomputes the
            // allocation.
            laborAllocationInvalid = true;
        }

        /// <summary>
        /// Static, so shared by every settlement: the pool index of the first unit type found that
        /// can found settlements, or -1 until TestCivilianRecPoolNotEmpty finds one.
        /// </summary>
        private static int civilianRecruitmentPoolIndex = -1;

        public int TotalPopulation { get; private set; }

        public int MaxPopulation { get; private set; }

        public int Flocks { get; private set; }

        /// <summary>
        /// Integer arithmetic: with MaxPopulation 10 the threshold is 3*10/4 = 7, so the warning
        /// starts at 8.
        /// </summary>
        public bool WarnOfOvercrowding => TotalPopulation > 3 * MaxPopulation / 4;

        /// <summary>
        /// Each person needs one food per turn.
        /// </summary>
        public float FoodNeeded => TotalPopulation;

        public int FoodStored { get; private set; }

        /// <summary>
        /// Capacity is the StoreFood level times population; without that capability it falls to
        /// half the population, rounded down (7 people give 3).
        /// </summary>
        public int MaxStoredFood {
            get {
                var max = Settlement.Capabilities.Level(CapabilityType.StoreFood) * TotalPopulation;
                if (max == 0) max = TotalPopulation / 2;
                return max;
            }
        }

        public void TurnUpdate() {
            // Records whether the civilian pool already had units before this turn's changes, so
            // the message at the end fires only when it becomes non-empty. Only checked for the
            // local human player.
            var civRecPoolNotEmpty = Settlement.Owner.IsLocalHuman && TestCivilianRecPoolNotEmpty();

            if (laborAllocationInvalid)
                AllocateLabour();

            var lostFoodStored = 0f;
            var foodProduction = GetProjectedFoodProduction();

            // A deficit is drawn from the store, capped at what is stored; a surplus is stored at
            // half rate as a negative loss, e.g. production 12 against need 8 gives -2, adding 2
            // food.
            if (foodProduction < FoodNeeded) {
                lostFoodStored = FoodNeeded - foodProduction;
                Utils.ClampMax(ref lostFoodStored, (float) FoodStored);
            }
            else
                lostFoodStored = -(foodProduction - FoodNeeded) / 2;

            Settlement.Unrest.SetEffectForFoodSurplusRatio();

            // Population and flocks change using projections from the current allocation; hexes
            // and labour are only rebuilt afterwards, for next turn's figures.
            UpdatePopulation();
            UpdateFlocks();
            UpdateRecruitmentPools();

            UpdateFoodProductionHexes();
            AllocateLabour();

            // The cast truncates, so 5 - (-2.5) = 7.5 becomes 7. The cap uses MaxStoredFood with
            // the new population, and the store never drops below 0.
            var newFoodStored = (int) (FoodStored - lostFoodStored);
            Utils.ClampMax(ref newFoodStored, MaxStoredFood);
            Utils.ClampMin(ref newFoodStored, 0);
            FoodStored = newFoodStored;

            // Fires only when the civilian pool went from empty to non-empty during this turn.
            if (Settlement.Owner.IsLocalHuman && !civRecPoolNotEmpty && TestCivilianRecPoolNotEmpty()) {
                var message = new PositiveEventMessage(
                    TextManager.Translate("EV New Settler Msg Name"),
                    Settlement.Square,
                    TextManager.Translate("EV New Settler Title"),
                    TextManager.Translate("EV New Settler Msg"),
                    "OE_Event_SettlerAvailable_01"
                );

                Settlement.Owner.AddMessage(message);
            }
        }

        public void OnGameLoaded() {
            // When more pools are defined than were saved, the array grows and the new slots get
            // empty lists; with fewer, Array.Resize drops the trailing lists.
            if (PoolRegenerationTimes.Length != SettlementRules.RecruitmentPools.Count) {
                var oldCount = PoolRegenerationTimes.Length;
                Array.Resize(ref PoolRegenerationTimes, SettlementRules.RecruitmentPools.Count);
                for (int i = oldCount; i < PoolRegenerationTimes.Length; i++)
                    PoolRegenerationTimes[i] = new List<int>();
            }
        }

        /// <summary>
        /// Recomputes first if dirty. The internal array itself is returned, so callers see later
        /// reallocations.
        /// </summary>
        internal short[] GetLaborAllocation() {
            if (laborAllocationInvalid) AllocateLabour();
            return LabourAllocation;
        }

        internal List<FoodSupplyHex> GetFarmedHexes() {
            if (laborAllocationInvalid) AllocateLabour();
            return FarmedHexes;
        }

        internal List<FoodSupplyHex> GetGrazedHexes() {
            if (laborAllocationInvalid) AllocateLabour();
            return GrazedHexes;
        }

        /// <summary>
        /// Subtracts points still regenerating from each pool's size, floored at 0: 5 units with 3
        /// cooling down leaves 2.
        /// </summary>
        public int[] GetAvailableInRecruitmentPools() {
            var unitsInPools = GetUnitsInRecruitmentPools();

            for (var i = 0; i < unitsInPools.Length; i++) {
                unitsInPools[i] -= PoolRegenerationTimes[i].Count;
                if (unitsInPools[i] < 0) unitsInPools[i] = 0;
            }

            return unitsInPools;
        }

        /// <summary>
        /// Per pool: population times AmountPerPop (truncated, capped at Max when Max is positive),
        /// plus each facility's level in the pool's capability, then scaled by the militia edict
        /// for peasant pools. Tribal units are then split with flocks.
        /// </summary>
        public int[] GetUnitsInRecruitmentPools() {
            var recPools = SettlementRules.RecruitmentPools;
            var unitsInPools = new int[recPools.Count];

            for (var i = 0; i < recPools.Count; i++) {
                SettlementRules.RecruitmentPool p = recPools[i];

                // Pools with AmountPerPop 0 get nothing from population and rely on facilities.
                if (p.AmountPerPop > 0f) {
                    var unitsFromPop = (int) (TotalPopulation * p.AmountPerPop);
                    if (p.Max > 0 && unitsFromPop > p.Max) unitsFromPop = p.Max;
                    unitsInPools[i] = unitsFromPop;
                }

                foreach (var fac in Settlement.Facilities) {
                    var level = fac.Type.Level(p.Capability);
                    if (level > 0) unitsInPools[i] += level;
                }

                if (p.IsPeasant) unitsInPools[i] = (int) (unitsInPools[i] * Settlement.Owner.Edicts.MilitiaAvailability);
            }

            if (Flocks > 0) {
                // give flocks 'fair share' of tribal units
                var tribalSplitIndex = recPools.FindIndex(x => x.SplitWithTribal);
                var tribalProdIndex = recPools.FindIndex(x => x.AmountPerPop == 0f && x.IsTribal && x.IsPeasant);
                // FindIndex takes the first matching pool, and the split happens only if both
                // kinds exist.
                if (tribalSplitIndex != -1 && tribalProdIndex != -1) {
                    var closurePS = Settlement;
                    // With no farm improvements, the whole split pool moves to the tribal pool.
                    if (closurePS.FarmImprovements.Count == 0) {
                        unitsInPools[tribalProdIndex] = unitsInPools[tribalSplitIndex];
                        unitsInPools[tribalSplitIndex] = 0;
                    }
                    else {
                        // Share is Flocks / (Flocks + 2 × farm improvements): 4 flocks and 2 farms
                        // give 0.5, so of 5 units ceil(2.5) = 3 move and 2 stay.
                        float f = Flocks / (Flocks + closurePS.FarmImprovements.Count * 2f);
                        var flockShare = Mathf.CeilToInt(f * unitsInPools[tribalSplitIndex]);
                        // Rounding up must not move more units than the pool holds.
                        if (flockShare > unitsInPools[tribalSplitIndex]) flockShare = unitsInPools[tribalSplitIndex];
                        unitsInPools[tribalProdIndex] = flockShare;
                        unitsInPools[tribalSplitIndex] -= flockShare;
                    }
                }
            }

            return unitsInPools;
        }

        public void UsePoolPoint(int poolIndex) {
            // A used point comes back RegenTime turns after the current turn.
            var regenTurn = GetRegenerationTurn(poolIndex);
            AddItemToRegenList(PoolRegenerationTimes[poolIndex], regenTurn);
        }

        public void CancelPoolPoint(int poolIndex) {
            var regenTurn = GetRegenerationTurn(poolIndex);
            // Removes one point used this turn, matched by its return turn; if none matches,
            // nothing changes.
            var index = PoolRegenerationTimes[poolIndex].IndexOf(regenTurn);
            if (index != -1) PoolRegenerationTimes[poolIndex].RemoveAt(index);
        }

        public int GetPoolPointsInUse(int poolIndex) {
            return PoolRegenerationTimes[poolIndex].Count;
        }

        public bool HasPoolPointRecruitedInTurn(int poolIndex, int turn) {
            // Matches by return turn only, so any pending point sharing that end turn counts as
            // recruited on that turn.
            var regenTurn = GetRegenerationTurn(poolIndex, turn);
            var index = PoolRegenerationTimes[poolIndex].IndexOf(regenTurn);
            return index != -1;
        }

        /// <summary>
        /// Only ever shortens a cooldown: with RegenTime 10, recruited on turn 20 (ends 30), now
        /// turn 25 and 2 turns left, the entry moves to 27. A later end turn, or an entry that
        /// already expired, changes nothing.
        /// </summary>
        public void ReturnDisbandedPoolPoint(int poolIndex, int turnRecruited, int turnsUntilAvailable) {
            var recEndTurn = GetRegenerationTurn(poolIndex, turnRecruited);
            var newEndTurn = GameController.CurrentTurn + turnsUntilAvailable;

            if (recEndTurn <= newEndTurn) return;

            var index = PoolRegenerationTimes[poolIndex].IndexOf(recEndTurn);
            if (index != -1) {
                PoolRegenerationTimes[poolIndex].RemoveAt(index);
                AddItemToRegenList(PoolRegenerationTimes[poolIndex], newEndTurn);
            }
        }

        public int GetTurnsUntilNextPoolUnitAvailableIn(int poolIndex) {
            // The sorted list's head is the soonest return; -1 means no point is cooling down.
            if (PoolRegenerationTimes[poolIndex].Count > 0)
                return PoolRegenerationTimes[poolIndex][0] - GameController.CurrentTurn;
            return -1;
        }

        public bool TestCivilianRecPoolNotEmpty() {
            var pools = GetAvailableInRecruitmentPools();

            // The search runs in UnitType.Types.Values order and keeps the first match. If no type
            // qualifies, this returns false and searches again on the next call.
            if (civilianRecruitmentPoolIndex == -1) {
                foreach (var type in UnitType.Types.Values)
                    if (type.Has(CapabilityType.FoundSettlement)) {
                        civilianRecruitmentPoolIndex = type.RecruitmentPool.Index;
                        break;
                    }

                if (civilianRecruitmentPoolIndex == -1) return false;
            }

            return pools[civilianRecruitmentPoolIndex] > 0;
        }

        public void NotifyMaxPopulationChanged() {
            // Only updates the cap; TotalPopulation is not reduced here, so a lower cap takes
            // effect through UpdatePopulation's clamp.
            MaxPopulation = Settlement.Capabilities.Level(CapabilityType.MaxPopulation);
        }

        public void AddPopulation(int pop) {
            TotalPopulation += pop;
            // Growth here is capped at MaxPopulation, unlike UndoRecruitment.
            if (TotalPopulation > MaxPopulation) TotalPopulation = MaxPopulation;
            laborAllocationInvalid = true;
        }

        public void RemovePopulation(int pop) {
            TotalPopulation -= pop;

            // Resets the fraction too, so an emptied settlement does not regrow from leftover
            // fractional people.
            if (TotalPopulation < 0) {
                TotalPopulation = 0;
                fractionalPopulation = 0f;
            }

            laborAllocationInvalid = true;
        }

        public float GetProjectedGrowthRate() {
            float calc = 0;

            // Food counts as production plus as much stored food as the deficit needs, capped by
            // the store. That total drives the food growth modifier, which is then scaled by
            // overcrowding and difficulty factors; UpdatePopulation multiplies population by the
            // result.
            var focus = GetProjectedFoodProduction();
            if (focus < FoodNeeded) {
                var borrowed = FoodNeeded - focus;
                Utils.ClampMax(ref borrowed, (float) FoodStored);
                focus += borrowed;
            }

            calc += SettlementRules.GetGrowthModifierForFood(focus, FoodNeeded);
            calc *= SettlementRules.GetOvercrowdingGrowthFactor(TotalPopulation, MaxPopulation);
            calc *= Difficulty.GetGrowthModifier(Settlement.Owner.IsHuman);

            return calc;
        }

        public void RemovePopulationForUnit(int pop) {
            TotalPopulation -= pop;

            if (TotalPopulation < 0) {
                TotalPopulation = 0;
                fractionalPopulation = 0f;
            }

            laborAllocationInvalid = true;
        }

        public void UndoRecruitment(int pop) {
            // No MaxPopulation cap is applied here.
            TotalPopulation += pop;
            laborAllocationInvalid = true;
        }

        public void AddFlocks(int flocks) {
            Flocks += flocks;
            laborAllocationInvalid = true;
        }

        public void RemoveFlocks(int flocks) {
            Flocks -= flocks;

            if (Flocks < 0) {
                Flocks = 0;
                fractionalFlocks = 0f;
            }

            laborAllocationInvalid = true;
        }

        /// <summary>
        /// Tops production up from the store to cover need, limited by what is stored; a surplus is
        /// returned unchanged.
        /// </summary>
        public float GetProjectedAvailableFood() {
            var focus = GetProjectedFoodProduction();
            if (focus < FoodNeeded) {
                var borrowed = FoodNeeded - focus;
                Utils.ClampMax(ref borrowed, (float) FoodStored);
                focus += borrowed;
            }

            return focus;
        }

        /// <summary>
        /// Total of farming, grazing, the fixed city amount and claimed food resources.
        /// </summary>
        public float GetProjectedFoodProduction() {
            // farms
            var calc = GetProjectedFarmFoodProduction();
            // herds
            calc += GetProjectedGrazingFoodProduction();
            // city
            calc += GetDomesticFoodProduction();
            // extra food from resources
            calc += GetResourceFoodProduction();
            return calc;
        }

        public float GetProjectedFarmFoodProduction() {
            // Recomputes first if dirty, since farm output depends on the labour placed on
            // FarmedHexes.
            if (laborAllocationInvalid) AllocateLabour();

            var foodFromFarming = FoodSupplyHex.GetTotalFarmingProduction(FarmedHexes);

            var modifier = 1f;
            // The edict multiplies, and each AgriculturalProduction level adds 1% on top: edict
            // 1.0 and level 5 give 1.05.
            modifier *= Settlement.Owner.Edicts.FoodProduction;

            int capFoodModifier = Settlement.Owner.Capabilities.Level(CapabilityType.AgriculturalProduction);
            if (capFoodModifier != 0) modifier += capFoodModifier * 0.01f;

            // Only the first GrainProduction effect counts, adding Parameter percent to base
            // output before the modifier: base 10 with 20 becomes 12, then 12.6 at 1.05.
            var foodMod = Settlement.EventEffects.Find(x => x.Effect == EventEffectType.GrainProduction);
            if (foodMod != null) foodFromFarming += foodFromFarming * foodMod.Parameter / 100f;

            return foodFromFarming * modifier;
        }

        public float GetProjectedGrazingFoodProduction() {
            if (laborAllocationInvalid) AllocateLabour();

            // Output comes from the flocks placed on GrazedHexes by the last allocation; the
            // modifier is fixed at 1.
            var foodFromGrazing = FoodSupplyHex.GetTotalGrazingProduction(GrazedHexes);

            var modifier = 1f;

            return foodFromGrazing * modifier;
        }

        public float GetDomesticFoodProduction() {
            // A fixed amount per settlement, independent of population.
            return SettlementRules.CityFood;
        }

        public float GetResourceFoodProduction() {
            var foodFromResources = 0f;

            // Sums the Value of every claimed resource used as food.
            foreach (var res in Settlement.Territory.claimedResources)
                if (res.Resource.UseType == MapResource.Use.Food)
                    foodFromResources += res.Resource.Value;

            return foodFromResources;
        }

        public void UpdateFoodProductionHexes() {
            // Re-ranks the candidate hexes and marks labour dirty, since earlier assignments point
            // at the old lists.
            FarmedHexes = SettlementHelper.GetRankedFarmableHexes(Settlement);
            GrazedHexes = SettlementHelper.GetRankedGrazableHexes(Settlement);
            laborAllocationInvalid = true;
        }

        public void AllocateLabour() {
            // clear
            for (var task = LabourTask.None; task < LabourTask.MilitaryService; task++) LabourAllocation[(int) task] = 0;

            foreach (var t in FarmedHexes) {
                t.ClearLabour();
                t.FlocksAllocated = 0;
            }

            // Cleared before the early returns, so a settlement with no free workers does not
            // recompute on every query.
            laborAllocationInvalid = false;

            var unallocated = TotalPopulation;
            unallocated -= LabourAllocation[(int) LabourTask.MilitaryService];
            if (unallocated <= 0) return;

            // Labour comes in stages: one worker to each needed task, then farming and grazing
            // filled, then the other tasks round-robin, then extra farm hands, and the rest are
            // casual (None).
            var required = GetRequiredLabour();

            // allocate the first few workers to essential tasks
            for (var task = LabourTask.Farming; task < LabourTask.Num; task++)
                if (required[(int) task] > 0) {
                    // Goes in enum order from Farming, so with 3 workers and every task needed,
                    // Farming, Grazing and FarmImprovements get one each.
                    LabourAllocation[(int) task]++;
                    required[(int) task]--;
                    unallocated--;
                    if (unallocated == 0) break;
                }

            // allocate label to high priority food hexes
            if (unallocated >= required[(int) LabourTask.Farming]) {
                // Farming gets its full remaining need if workers allow, otherwise every worker
                // left.
                LabourAllocation[(int) LabourTask.Farming] += required[(int) LabourTask.Farming];
                unallocated -= required[(int) LabourTask.Farming];
                required[(int) LabourTask.Farming] = 0;
            }
            else {
                LabourAllocation[(int) LabourTask.Farming] += (short) unallocated;
                required[(int) LabourTask.Farming] -= (short) unallocated;
                unallocated = 0;
            }

            // Places the farming workers on the ranked farm hexes; farm output is computed from
            // this placement.
            FoodSupplyHex.AllocateLabour(FarmedHexes, LabourAllocation[(int) LabourTask.Farming]);

            // assign flocks and correct for available tiles
            if (unallocated >= required[(int) LabourTask.Grazing]) {
                // Grazing is filled the same way from whatever farming left.
                LabourAllocation[(int) LabourTask.Grazing] += required[(int) LabourTask.Grazing];
                unallocated -= required[(int) LabourTask.Grazing];
                required[(int) LabourTask.Grazing] = 0;
            }
            else {
                LabourAllocation[(int) LabourTask.Grazing] += (short) unallocated;
                required[(int) LabourTask.Grazing] -= (short) unallocated;
                unallocated = 0;
            }

            // Places flocks using the grazing workers; UpdateFlocks later compares Flocks with the
            // FlocksAllocated totals of these hexes.
            FoodSupplyHex.AllocateFlocks(GrazedHexes, LabourAllocation[(int) LabourTask.Grazing], Flocks);

            if (unallocated == 0) return;

            // wasn't enough to cover min for everything e.g. flocks limited by available land
            // so allocate any remainder 1 extra each to needed tasks
            var anyAllocated = true;
            // Reached only when farming and grazing are fully covered. Each sweep gives one more
            // worker to every task still short: 5 spare with Clearing short 1 and
            // InternalConstruction short 3 gives Clearing +1, then InternalConstruction +3,
            // leaving 1.
            while (unallocated > 0 && anyAllocated) {
                anyAllocated = false;
                for (var task = LabourTask.Farming; task < LabourTask.Num; task++)
                    if (required[(int) task] > 0) {
                        LabourAllocation[(int) task]++;
                        required[(int) task]--;
                        unallocated--;
                        anyAllocated = true;
                        if (unallocated == 0) return;
                    }
            }

            // still enough left that we could just stick them on farms
            var allocatedToFarms = FoodSupplyHex.AllocateLabour(FarmedHexes, unallocated);
            // Leftovers are offered to farm hexes, which report how many they took; the farming
            // count grows by that.
            unallocated -= allocatedToFarms;
            LabourAllocation[(int) LabourTask.Farming] += (short) allocatedToFarms;

            // anyone left over is casual
            if (unallocated > 0) LabourAllocation[(int) LabourTask.None] = (short) unallocated;
        }

        private int GetRegenerationTurn(int poolIndex) {
            return GetRegenerationTurn(poolIndex, GameController.CurrentTurn);
        }

        private int GetRegenerationTurn(int poolIndex, int turn) {
            var pool = SettlementRules.RecruitmentPools[poolIndex];
            // A point used on a given turn returns RegenTime turns later.
            var result = turn + pool.RegenTime;
            return result;
        }

        /// <summary>
        /// Sorted insert, ascending. A value above the last entry is appended directly; otherwise
        /// the scan moves back past entries &gt;= the new value, so [3,5,5,8] plus 5 inserts at
        /// index 1, giving [3,5,5,5,8].
        /// </summary>
        private void AddItemToRegenList(List<int> list, int newValue) {
            if (list.Count == 0) {
                list.Add(newValue);
                return;
            }

            var i = 0;
            var count = list.Count;
            if (newValue > list[count - 1]) {
                list.Add(newValue);
                return;
            }

            for (i = count - 1; i > 0 && newValue <= list[i - 1]; i--) {
            }

            list.Insert(i, newValue);
        }

        private void UpdateRecruitmentPools() {
            var poolCount = SettlementRules.RecruitmentPools.Count;
            for (var i = 0; i < poolCount; i++) {
                var regenTimes = PoolRegenerationTimes[i];
                var removeCount = 0;

                // The j++ in the condition advances through the sorted list and stops at the first
                // future turn; on turn 6, [4,6,9] counts 2, and those are removed from the front.
                for (var j = 0;
                    j < regenTimes.Count && regenTimes[j++] <= GameController.CurrentTurn;
                    ) removeCount++;

                for (var j = 0; j < removeCount; j++) regenTimes.RemoveAt(0);
            }
        }

        private void UpdatePopulation() {
            // Growth compounds on the whole-plus-fraction total, clamped to [0, MaxPopulation].
            // With population 10, fraction 0.3 and rate 0.05: 10.815 adds nobody and keeps 0.815;
            // next turn 11.356 adds 1 and keeps 0.356.
            var calc = TotalPopulation + fractionalPopulation;
            var projectedGrowthRate = GetProjectedGrowthRate();
            calc += calc * projectedGrowthRate;

            if (calc < 0f) calc = 0f;
            if (calc > MaxPopulation) calc = MaxPopulation;

            if (calc >= TotalPopulation) {
                calc -= TotalPopulation;
                var growth = (int) Mathf.Floor(calc);
                if (growth > 0) {
                    AddGrowth(growth);
                    calc -= growth;
                }

                fractionalPopulation = calc;
            }
            else {
                // In decline calc is below TotalPopulation, so at least one person goes: 10
                // falling to 9.4 loses 1 and keeps fraction 0.4.
                var newPopulation = (int) Mathf.Floor(calc);
                var decline = TotalPopulation - newPopulation;
                if (decline > 0) RemoveNegativeGrowth(decline);

                calc -= TotalPopulation;
                fractionalPopulation = calc;
            }
        }

        private void RemoveNegativeGrowth(int lostPop) {
            // This and AddGrowth change population without setting the dirty flag; TurnUpdate
            // reallocates labour after UpdatePopulation.
            TotalPopulation -= lostPop;
            MyDebug.Assert(TotalPopulation >= 0, "Settlement", "Population gone -ve " + Settlement.Name);
        }

        private void AddGrowth(int addedPop) {
            TotalPopulation += addedPop;
        }

        private void UpdateFlocks() {
            var calc = Flocks + fractionalFlocks;
            // A settlement with no flocks and no fraction skips the flock update.
            if (calc == 0f) return;

            var numGrazedFlocks = GetNumGrazedFlocks();

            // Flocks grow only when every flock was placed on grazing.
            if (numGrazedFlocks >= Flocks) {
                var flockGrowthRate = SettlementRules.FlockGrowthRate;
                calc += calc * flockGrowthRate;
                // Keeps the fraction below one flock; whole flocks above the current count are
                // added through AddFlocks, which marks labour dirty.
                fractionalFlocks = calc - Mathf.Floor(calc);

                var growth = Mathf.FloorToInt(calc) - Flocks;
                if (growth > 0) {
                    AddFlocks(growth);
                    // New land is sought only when flocks outgrow what is grazed and the
                    // territory's non-farmed grazing capacity.
                    if (Flocks > numGrazedFlocks && TestNeedToExpandGrazingTerritory())
                        ExpandTerritoryForGrazing();
                }
            }
            else {
                var ungrazedFlocks = Flocks - numGrazedFlocks;
                // Each ungrazed flock costs FLockDeclineRate: 10 flocks with 8 grazed at rate 0.5
                // gives 9, losing 1.
                calc -= ungrazedFlocks * SettlementRules.FLockDeclineRate;
                var lostFlocks = Flocks - Mathf.FloorToInt(calc);
                if (lostFlocks > 0) RemoveFlocks(lostFlocks);
                fractionalFlocks = calc - Mathf.Floor(calc);
            }
        }

        private bool TestNeedToExpandGrazingTerritory() {
            // Capacity is the sum of terrain Grazing over territory hexes that are not in
            // FarmedHexes; the result is true only when flocks exceed it.
            var numDesiredFlocks = 0;
            foreach (var pos in Settlement.Territory.hexes) {
                var p = pos;
                if (FarmedHexes.Exists(x => x.Pos == p))
                    continue;
                var terrain = SMap.Current.GetTerrain(p);
                numDesiredFlocks += terrain.Grazing;
            }

            if (Flocks > numDesiredFlocks) return true;
            return false;
        }

        private void ExpandTerritoryForGrazing() {
            // Candidates must be within CityMaxRange of the settlement square, one further with
            // Nomadism, and adjacent to the territory.
            var range = Settlement.Capabilities.Level(CapabilityType.CityMaxRange);
            if (Settlement.Owner.Capabilities.Has(CapabilityType.Nomadism)) range++;

            var bestPos = new SPos(-1, -1);
            var bestScore = 0;

            foreach (var pos in Settlement.Territory.adjacentHexes) {
                var sq = Settlement.Square;
                if (sq.Distance(pos) > range) continue;

                // not unclaimed?
                if (ControlMap.OwnerIndex(pos) != -1) continue;

                // not grazeable?
                var terrain = SMap.Current.GetTerrain(pos);
                if (terrain.Grazing == 0) continue;

                // Base score is ten times the hex's grazing value.
                var calc = terrain.Grazing * 10;
                // A lower base cannot win: even the +1 below would only equal bestScore, which the
                // strict test rejects.
                if (calc < bestScore) continue;

                // has unfrendly on it?
                if (UnitStack.Map[pos] && UnitStack.Map.GetFirst(pos).Player != Settlement.Owner) continue;

                var nextToOwn = false;
                var nextToForeign = false;
                foreach (var neighbour in pos.Neighbours(SMap.CurWidth, SMap.CurHeight)) {
                    var settlementID = ControlMap.SettlementID(neighbour);
                    // Unclaimed neighbours and this settlement's own hexes do not count.
                    if (settlementID == -1 || settlementID == Settlement.UniqueID) continue;
                    var settlement = Settlement.FindFromID(settlementID, false);
                    if (settlement.Owner == Settlement.Owner) nextToOwn = true;
                    else nextToForeign = true;
                }

                // Bordering another of the owner's settlements costs 1; bordering a foreign one
                // adds 1, but only if no own settlement is adjacent.
                if (nextToOwn) calc--;
                else if (nextToForeign) calc++;

                // Strictly greater wins, so on a tie the first hex found is kept.
                if (calc <= bestScore) continue;
                bestScore = calc;
                bestPos = pos;
            }

            // X of -1 means no candidate qualified; otherwise one hex is claimed and its map patch
            // invalidated.
            if (bestPos.X != -1) {
                Settlement.Territory.Add(bestPos);
                var patch = MapPatch.GetPatch(bestPos);
                patch.Invalidate();
            }
        }

        private int GetNumGrazedFlocks() {
            var numGrazedFlocks = 0;
            // Counts flocks actually placed on grazing hexes by the last allocation.
            foreach (var t in GrazedHexes) numGrazedFlocks += t.FlocksAllocated;
            return numGrazedFlocks;
        }

        private short[] GetRequiredLabour() {
            // Unlisted tasks, including None and MilitaryService, need 0.
            var result = new short[(int) LabourTask.Num];

            var improvements = Settlement.ClearanceImprovementQueue.Items;
            // Clearing, farm improvements and roads need 2 workers each, and only when their
            // queue's first item sits on a hex without a non-allied army.
            if (improvements.Count > 0 &&
                !StackHelper.ContainsNonAlliedArmy(improvements[0].Pos, Settlement.Owner))
                result[(int) LabourTask.Clearing] = 2;

            improvements = Settlement.FarmImprovementQueue.Items;
            if (improvements.Count > 0 &&
                !StackHelper.ContainsNonAlliedArmy(improvements[0].Pos, Settlement.Owner))
                result[(int) LabourTask.FarmImprovements] = 2;

            improvements = Settlement.RoadImprovementQueue.Items;
            if (improvements.Count > 0 &&
                !StackHelper.ContainsNonAlliedArmy(improvements[0].Pos, Settlement.Owner))
                result[(int) LabourTask.RoadConstruction] = 2;

            // External construction needs 4 under the same army check; internal construction needs
            // 4 whenever anything is queued.
            improvements = Settlement.ExternalBuildQueue.Items;
            if (improvements.Count > 0 &&
                !StackHelper.ContainsNonAlliedArmy(improvements[0].Pos, Settlement.Owner))
                result[(int) LabourTask.ExternalConstruction] = 4;

            if (Settlement.InternalBuildQueue.Items.Count > 0) result[(int) LabourTask.InternalConstruction] = 4;

            // Farm labour covers need minus the fixed city food; none is needed when city food
            // alone suffices.
            var foodNeeded = FoodNeeded - SettlementRules.CityFood;
            if (foodNeeded > 0f)
                result[(int) LabourTask.Farming] = FoodSupplyHex.GetMinFarmLabourToFeedPopulation(FarmedHexes, foodNeeded,
                    1f);

            // Rounded up, so 3 hexes at 1.5 workers each need 5.
            var grazingHexesNeeded = FoodSupplyHex.CalcGrazingHexesNeeded(GrazedHexes, Flocks);
            result[(int) LabourTask.Grazing] = (short) Mathf.CeilToInt(
                grazingHexesNeeded * SettlementRules.LaborNeededPerGrazedHex);

            return result;
        }

        /// <summary>
        /// Declaration order sets labour priority, since AllocateLabour walks from Farming up to
        /// Num; Num sizes the per-task arrays.
        /// </summary>
        public enum LabourTask {
            None = 0,
            Farming = 1,
            Grazing = 2,
            FarmImprovements = 3,
            Clearing = 4,
            RoadConstruction = 5,
            ExternalConstruction = 6,
            InternalConstruction = 7,
            MilitaryService = 8,
            Num = 9
        }
    }
}
