using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    internal static partial class CustomGameSetup {
        /// <summary>
        /// Fills the farmer (index 0) and herder (index 1) start lists up to the numbers needed
        /// when too few generated positions are far enough apart: each added start is the hex of
        /// the current map, allowed for a settlement and clear of the map edge, that lies furthest
        /// from every start chosen so far. A list stays short only if no such hex is left.
        /// </summary>
        private static List<SPos>[] AddEmergencyStartPositions(List<SPos>[] startPositions, int numFarmingPositionsNeeded, int numHerdingPositionsNeeded) {
            int[] needed = { numFarmingPositionsNeeded, numHerdingPositionsNeeded };
            SMap map = SMap.Current;
            for (int i = 0; i < 2; i++) {
                while (startPositions[i].Count < needed[i]) {
                    SPos best = new SPos(-1, -1);
                    int bestDistance = -1;
                    for (int y = 0; y < map.Height; y++) {
                        for (int x = 0; x < map.Width; x++) {
                            SPos pos = new SPos(x, y);
                            if (!map.GetTerrain(pos).AllowSettlement || !SettlementHelper.SettlementPositionClearsMapEdge(pos, map)) continue;
                            int distance = int.MaxValue;
                            foreach (List<SPos> list in startPositions) {
                                foreach (SPos other in list) distance = System.Math.Min(distance, other.Distance(pos));
                            }
                            if (distance > bestDistance) {
                                best = pos;
                                bestDistance = distance;
                            }
                        }
                    }
                    // Zero means every allowed hex is a start already.
                    if (bestDistance <= 0) break;
                    startPositions[i].Add(best);
                }
            }
            return startPositions;
        }
    }
}
