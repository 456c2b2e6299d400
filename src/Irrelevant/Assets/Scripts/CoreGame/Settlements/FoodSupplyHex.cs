/*
 * Models the food one map square gives a settlement, using yields for one and two labour units and
 * a grazing capacity read from the terrain. The static helpers hand out farm labour greedily by
 * marginal yield and estimate the least labour that meets a food need without changing any square.
 * They also spread flocks over grazed squares in list order. Labour and flock counts live on each
 * instance; ClearLabour and AllocateFlocks reset them.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements {
    internal class FoodSupplyHex {
        public SPos Pos;
        public float RawFoodProduction1;
        public float RawFoodProduction2;
        public byte Grazing;
        public byte MaxLabour;
        public byte LabourAllocated;
        public byte FlocksAllocated;

        /// <summary>
        /// Only 1 and 2 map to a yield; 0 and any count above 2 give 0.
        /// </summary>
        public float CurrentRawFoodProduction => LabourAllocated == 1 ? RawFoodProduction1 : LabourAllocated == 2 ? RawFoodProduction2 : 0;

        public FoodSupplyHex(SPos p) {
            var terr = SMap.Current.GetTerrain(p);
            Pos = p;
            RawFoodProduction1 = terr.FoodProduction1;
            RawFoodProduction2 = terr.FoodProduction2;

            // A second unit is allowed only if it adds food: yields 3 and 5 give MaxLabour 2,
            // yields 3 and 3 give 1, and a first yield of 0 gives 0.
            if (RawFoodProduction2 > RawFoodProduction1) {
                MaxLabour = 2;
            } else if (RawFoodProduction1 > 0) {
                MaxLabour = 1;
            } else {
                MaxLabour = 0;
            }

            Grazing = (byte)terr.Grazing;
        }

        private FoodSupplyHex() {
        }

        internal void AllocateLabour(byte amount) {
            // No MaxLabour check here; the static AllocateLabour checks before calling.
            LabourAllocated += amount;
        }

        internal void ClearLabour() {
            LabourAllocated = 0;
        }

        /// <summary>
        /// Values a square by what its next unit would add and orders ascending, so List.Sort with
        /// it puts the best squares last.
        /// </summary>
        internal static int RankForFarming(FoodSupplyHex x, FoodSupplyHex y) {
            var xVal = x.LabourAllocated == 0 ? x.RawFoodProduction1 : x.RawFoodProduction2 - x.RawFoodProduction1;
            var yVal = y.LabourAllocated == 0 ? y.RawFoodProduction1 : y.RawFoodProduction2 - y.RawFoodProduction1;
            return xVal > yVal ? 1 : xVal == yVal ? 0 : -1;
        }

        internal static int RankForGrazing(FoodSupplyHex x, FoodSupplyHex y) {
            var xVal = x.Grazing;
            var yVal = y.Grazing;
            return xVal > yVal ? 1 : xVal == yVal ? 0 : -1;
        }

        /// <summary>
        /// Starts from each square's current LabourAllocated and adds one unit at a time to the
        /// square with the highest marginal gain, the lowest index winning ties. With squares
        /// A(4,6) and B(3,7), units go to A, then B (3 beats 2), then B (4 beats 2), then A. It
        /// returns fewer than asked once every square is full.
        /// </summary>
        public static int AllocateLabour(List<FoodSupplyHex> hexes, int labour) {
            int allocated = 0;
            while (labour > 0) {
                var bestHexIdx = -1;
                var bestVal = float.MinValue;
                for (var i = 0; i < hexes.Count; i++) {
                    var fsh = hexes[i];
                    if (fsh.LabourAllocated >= fsh.MaxLabour) {
                        continue;
                    }
                    var curVal = fsh.LabourAllocated == 0 ? fsh.RawFoodProduction1 : fsh.RawFoodProduction2 - fsh.RawFoodProduction1;
                    if (curVal > bestVal) {
                        bestHexIdx = i;
                        bestVal = curVal;
                    }
                }
                if (bestHexIdx == -1) {
                    break;
                }
                hexes[bestHexIdx].AllocateLabour(1);
                labour--;
                allocated++;
            }
            return allocated;
        }

        public static float GetTotalFarmingProduction(List<FoodSupplyHex> hexes) {
            var ret = 0f;
            foreach (var fsh in hexes) {
                ret += fsh.CurrentRawFoodProduction;
            }
            return ret;
        }

        public static float GetTotalGrazingProduction(List<FoodSupplyHex> hexes) {
            var ret = 0f;
            foreach (var fsh in hexes) {
                ret += fsh.FlocksAllocated;
            }
            return ret * SettlementRules.FoodPerFlock;
        }

        /// <summary>
        /// Runs the same greedy order on a local array, so no square's LabourAllocated changes.
        /// Choice uses unscaled gains while the food count uses scaled ones. Needing 10 with
        /// modifier 0.5 and one square of yields 4 and 6 adds 2 and then 1, hits capacity and
        /// returns 2 even though food stays short.
        /// </summary>
        public static short GetMinFarmLabourToFeedPopulation(List<FoodSupplyHex> farmedHexes, float neededFood, float foodProductionModifier) {
            var labourAllocated = new int[farmedHexes.Count];
            short minLabour = 0;
            float foodProduced = 0;
            // greedily allocate the next labour point to that square with the most production
            while (foodProduced < neededFood) {
                // which hex gives the best yield? (in the increment)
                var bestHex = -1;
                var bestVal = float.MinValue;
                for (var i = 0; i < farmedHexes.Count; i++) {
                    var fsh = farmedHexes[i];
                    if (labourAllocated[i] >= fsh.MaxLabour) {
                        continue;
                    }

                    // the additional yield at this hex we would get
                    var curVal = labourAllocated[i] == 0 ? fsh.RawFoodProduction1 : fsh.RawFoodProduction2 - fsh.RawFoodProduction1;
                    if (curVal > bestVal) {
                        bestHex = i;
                        bestVal = curVal;
                    }
                }
                if (bestHex == -1) {
                    break;
                }
                labourAllocated[bestHex]++;
                minLabour++;
                var bestFsh = farmedHexes[bestHex];
                var realVal = labourAllocated[bestHex] == 1 ? bestFsh.RawFoodProduction1 : bestFsh.RawFoodProduction2 - bestFsh.RawFoodProduction1;
                realVal *= foodProductionModifier;
                foodProduced += realVal;
            }
            return minLabour;
        }

        public static int CalcGrazingHexesNeeded(List<FoodSupplyHex> hexes, int numFlocks) {
            // Squares are consumed in list order, so sorting the list first changes the count.
            // With grazing 3, 2, 4 and 4 flocks this returns 2. If the flocks are never covered it
            // returns the whole list's count.
            if (numFlocks == 0) {
                return 0;
            }

            int ret = 0;
            foreach (var fsh in hexes) {
                ret++;
                numFlocks -= fsh.Grazing;
                if (numFlocks <= 0) {
                    return ret;
                }
            }
            return ret;
        }

        internal static void AllocateFlocks(List<FoodSupplyHex> grazedHexes, short labor, int flocks) {
            foreach (var fsh in grazedHexes) {
                fsh.FlocksAllocated = 0;
            }

            // Each grazed square needs LaborNeededPerGrazedHex labour, and the floor of the
            // quotient caps how many squares get flocks. For example, 5 labour at 2 each gives 2
            // squares. With grazing 3, 3, 3 and 7 flocks that yields 3, 3 and 0, leaving one flock
            // unplaced.
            var workableHexes = Mathf.FloorToInt(labor / SettlementRules.LaborNeededPerGrazedHex);
            if (workableHexes == 0) {
                return;
            }
            foreach (var fsh in grazedHexes) {
                int flocksHere = fsh.Grazing;
                if (flocksHere > flocks) {
                    flocksHere = flocks;
                }
                // flocksHere never exceeds Grazing, which is itself a byte, so the cast keeps its
                // value for non-negative flock counts.
                fsh.FlocksAllocated = (byte)flocksHere;
                flocks -= flocksHere;
                workableHexes--;
                if (workableHexes == 0 || flocks == 0) {
                    break;
                }
            }
        }
    }
}
