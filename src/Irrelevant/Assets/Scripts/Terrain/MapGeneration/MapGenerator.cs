using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.UI.Markers;
using Neutronium;
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using System.Linq;

namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    /// <summary>
    /// Static generator: GenerateMap sets every static field and clears the temporary ones before
    /// returning, so it is not reentrant and must not run on two threads at once.
    /// </summary>
    static class MapGenerator
    {
        #region Variables
        private static int width;
        private static int height;
        private static System.Random rng;
        private static MapGenerationData.ClimateSet climateSet;
        private static bool showDebugMarkers;

        private static SMap map;
        private static byte[] seaLandTemplate;
        private static List<AreaSeed> climateSeedPoints;
        private static short[] climateCellMap;
        private static byte[] coastalBits;
        private static BitArray adjacentToWater;
        private static List<MapCell> mapCells;
        private static List<Pair<int, int>> borderFeaturesAdded;

        private static ushort[] SeaLandAreaMap;
        private static List<ConnectedArea> SeaAreas;
        private static List<ConnectedArea> LandAreas;
        #endregion

        #region Highest level functions
        public static GeneratedMapData GenerateMap(int w, int h, MapGenerationData.ClimateSet cs, MapGenerationData.MapType mapType, int randomSeed, bool debugMarkers = false)
        {
            width = w;
            height = h;
            climateSet = cs;
            showDebugMarkers = debugMarkers;
            // A seed of zero means an unseeded, time-based generator, so zero can never give a
            // repeatable map; any other value replays the same map as long as the rng call order
            // below stays unchanged.
            if (randomSeed == 0)
            {
                rng = new System.Random();
            }
            else
            {
                rng = new System.Random(randomSeed);
            }

            // Every later random decision shares this one rng, so adding, removing or reordering a
            // call anywhere in the pipeline changes every map made from the same seed.
            Texture2D templateTexture = SeaAndCoastGenerator.GetRandomTemplate(mapType.TemplateBaseName, rng);
            seaLandTemplate = SeaAndCoastGenerator.CreateSeaLandMapFromTemplate(width, height, templateTexture, rng);

            // Fill map with default land type
            map = new SMap(width, height);
            // Every hex is painted with the first climate generator's default terrain (or its base
            // type) so no hex is left unset before the climate seeds overwrite them.
            FillMapWithDefaultTerrain();

            // Pick initial climate seeds and assign climate to them
            climateSeedPoints = new List<AreaSeed>();
            // The original seeds have to be placed and painted before the nearest-seed map is
            // built, because SetPointsToSeed copies each hex's climate from its seed's own hex.
            CreateOriginalClimateSeeds();
            climateCellMap = AreaSeed.FindNearestSeedForEachHex(width, height, climateSeedPoints);
            SetPointsToSeed(map, climateSeedPoints, climateCellMap);
            // The extra seeds read climateCellMap from the first pass to inherit a climate, so the
            // map must be rebuilt and repainted afterwards for the new seeds to claim their own
            // hexes.
            CreateExtraClimateSeeds();
            climateCellMap = AreaSeed.FindNearestSeedForEachHex(width, height, climateSeedPoints);
            SetPointsToSeed(map, climateSeedPoints, climateCellMap);

            // Add sea and lakes
            SeaAndCoastGenerator.DefineCoastlineByAreas(width, height, seaLandTemplate, rng);
            // Forced sea hexes are set before sea and land areas are measured, so those
            // measurements include them.
            SeaAndCoastGenerator.SetForcedSeaHexes(map, seaLandTemplate);
            FindSeaAndLandAreas();
            // This has to run before coastalBits is built, but it only rewrites SeaLandAreaMap,
            // not seaLandTemplate, so the coastal bits still come from the template.
            ConvertSmallSeasToLakesOrMarsh();

            // Create coastal/sea transition based on 8-bit template
            coastalBits = SeaAndCoastGenerator.GetSeaAdjacency(seaLandTemplate, width, height);
            // adjacentToWater starts as a copy of the coast mask; rivers add to it later so that
            // other rivers keep their distance from them.
            InitAdjacentToRiverBits();

            // Create detailed cell data based on climate cells
            mapCells = MapCell.CreateCellList(climateCellMap, climateSeedPoints, width, height);
            foreach (MapCell cell in mapCells)
            {
                // Land counts must exist before SetSubClimatesForCells, which skips cells with
                // fewer than 5 land hexes.
                cell.CountLandHexes(map);
                cell.CalculateBorders(climateCellMap, width, height);
            }

            // Find sub climates and terrains
            SetSubClimatesForCells();

            // Then create major rivers at climate borders and around coasts
            borderFeaturesAdded = new List<Pair<int, int>>();
            // Rivers go before sub-climate terrain and mountains, and they fill
            // borderFeaturesAdded, which AddSeperatingMountainRanges reads to leave those borders
            // alone.
            CreateRiversOnClimateBorders();
            foreach (MapCell cell in mapCells)
            {
                AddRiverToCellEdge(cell);
            }

            // Features are laid after the rivers, but SetLandTerrainToTT skips only hexes where
            // IsWater is true, so whether river hexes survive here depends on that flag for river
            // terrain.
            SetCellTerrainAccordingToSubClimate();

            AddHeadlands();
            AddSeperatingMountainRanges();

            // Inland seas become coastal water
            ConvertInlandSeasToCoastal();

            // Coast and sea terrain is applied last so that the coastal transition is not
            // overwritten by the feature and headland painting above.
            SeaAndCoastGenerator.SetCoastAndSea(map, coastalBits);
            GeneratedMapData mapData = new GeneratedMapData();
            mapData.Map = map;
            // This must run after SetCoastAndSea because the settlement checks read the final
            // terrain.
            FindSettlementPositions(mapData);

            // Clean up temporary objects used for generation
            seaLandTemplate = null;
            climateSeedPoints = null;
            climateCellMap = null;
            coastalBits = null;
            mapCells = null;
            borderFeaturesAdded = null;
            SeaLandAreaMap = null;
            SeaAreas = null;
            LandAreas = null;

            return mapData;
        }
        #endregion

        // These seeds are in addition to the guaranteed first seeds which constitute at least one of
        // each of the climates we want on the map.  This is done so we can seperate sub-climates
        // with mountains and/or rivers.
        private static void CreateExtraClimateSeeds()
        {
            // we want roughly 1 seed for every 50 hexes - that's a pretty rough guess at how
            // contiguous they will be
            int numSeeds = (width * height) / 50;

            for (int i = 0; i < numSeeds; i++)
            {
                // not making it too far up the map as Tundra tends to dominate above a certain Y value
                int x = rng.Next(0, width - 1);
                // System.Random.Next has an exclusive upper bound, so x never lands on the last
                // column and y falls in 9..height-2; the map must be over 9 rows tall or Next
                // throws.
                int y = rng.Next(9, height - 1);
                AreaSeed seed = new AreaSeed(x, y, climateSeedPoints.Count);
                climateSeedPoints.Add(seed);

                // fetch the generatorIndex of the seed that *would* have generated the climate on this hex
                // remember, this seed hasn't generated any claimate data yet...
                short closestSeedIndex = climateCellMap[y * width + x];

                // set the index of this seed to the generator index of the one we found, so they have the same climate when we finally fill those hexes
                seed.ClimateGeneratorIndex = climateSeedPoints[closestSeedIndex].ClimateGeneratorIndex;
            }

            // relax the points again to distribute these final seeds and set hex climates
            AreaSeed.RelaxSeedPoints(width, height, climateSeedPoints);

            SetDebugMarkersForSeeds(climateSeedPoints);
        }

        private static void CreateOriginalClimateSeeds()
        {
            // Define initial climate seeds in every climate region at random, but making sure the number
            // of seeds stays between minimum and maximum
            for (int i = 0; i < climateSet.ClimateGeneratorUses.Count; i++)
            {
                MapGenerationData.ClimateGeneratorUseData cgud = climateSet.ClimateGeneratorUses[i];
                // Next(min, max) leaves out max, so with MaxSeeds above 1 the count runs from
                // MinSeeds to MaxSeeds-1, and the cap below never fires for ranges from Next; Next
                // throws if MinSeeds exceeds MaxSeeds.
                int numSeeds = (cgud.MaxSeeds == 1) ? 1 : rng.Next(cgud.MinSeeds, cgud.MaxSeeds);

                // normal constraints maybe overridden
                if (numSeeds > cgud.MaxSeeds)
                {
                    numSeeds = cgud.MaxSeeds;
                }

                // create a seed in a random position in the region in the region we want and store it away
                for (int n = 0; n < numSeeds; n++)
                {
                    AreaSeed seed = AreaSeed.CreateSeedPos(width, height, climateSeedPoints.Count, rng, cgud.SeedPlacementArea);
                    seed.ClimateGeneratorIndex = (short)i;
                    climateSeedPoints.Add(seed);
                }
            }

            // relax the points until we have a distribution we like
            AreaSeed.RelaxSeedPoints(width, height, climateSeedPoints);

            // colour the hexes in each climate/terrain region on the map
            for (int i = 0; i < climateSeedPoints.Count; i++)
            {
                AreaSeed seed = climateSeedPoints[i];
                MapGenerationData.ClimateGeneratorUseData cgud = climateSet.ClimateGeneratorUses[seed.ClimateGeneratorIndex];
                map.SetClimate(seed.Pos.X, seed.Pos.Y, cgud.ClimateGenerator.ClimateType.Index);
                map.SetTerrain(seed.Pos.X, seed.Pos.Y, cgud.ClimateGenerator.DefaultTerrainType.Index);
            }
        }

        /// <summary>
        /// For each climate generator, picks the best of 10 random sets of sub-climate centres, the
        /// one whose nearest-centre groups of cells come closest to equal size, then gives every
        /// cell of that climate the index of its nearest centre.
        /// </summary>
        private static void SetSubClimatesForCells()
        {
            List<MapCell>[] cellsByClimate = new List<MapCell>[climateSet.ClimateGeneratorUses.Count];
            for (int i = 0; i < cellsByClimate.Length; i++)
            {
                cellsByClimate[i] = new List<MapCell>();
            }

            // create the targets used to divide each climate area
            foreach (MapCell cell in mapCells)
            {
                // Cells with fewer than 5 land hexes take no part in the balancing, but the final
                // assignment loop still gives them a sub-climate.
                if (cell.NumLandHexes < 5)
                {
                    continue;
                }
                cellsByClimate[cell.Seed.ClimateGeneratorIndex].Add(cell);
            }

            // then we use the climate group to isolate cells that say roughly the right proportion of the sub-climates for the climate type
            for (int i = 0; i < climateSet.ClimateGeneratorUses.Count; i++)
            {
                List<MapCell> cellsInClimate = cellsByClimate[i];
                if (cellsInClimate.Count == 0)
                {
                    cellsInClimate = mapCells.FindAll(delegate (MapCell c) { return c.Seed.ClimateGeneratorIndex == i; });
                }
                if (cellsInClimate.Count == 0)
                {
                    continue;
                }

                ClimateGeneratorData cg = climateSet.ClimateGeneratorUses[i].ClimateGenerator;
                int numSubClimates = cg.SubClimates.Count;

                // find the extremes of cell used by this climate group so that we can place
                // trial centres within this boundary
                int xMin = int.MaxValue;
                // If a climate has no qualifying cells, all of its cells are used for these
                // bounds instead.
                int yMin = int.MaxValue;
                int xMax = int.MinValue;
                int yMax = int.MinValue;

                foreach (MapCell cell in cellsInClimate)
                {
                    if (yMin > cell.yMin) { yMin = cell.yMin; }
                    if (xMin > cell.xMin) { xMin = cell.xMin; }
                    if (yMax < cell.yMax) { yMax = cell.yMax; }
                    if (xMax < cell.xMax) { xMax = cell.xMax; }
                }

                // then attempt to define centres for each sub-climate by seeing which arrangement results in
                // roughly the right number of sub-climates for each group
                SPos[] finalCenters = null;
                // numSubClimates must be at least 1, or GetClosestPointIndex returns -1 and the
                // allocation index below fails.
                SPos[] trialCenters = new SPos[numSubClimates];
                int[] climateCellAllocations = new int[numSubClimates];
                float minSquaredError = float.MaxValue;

                // try out 10 different sets of sub climate 'seed' positions
                for (int j = 0; j < 10; j++)
                {
                    // create random points in the neighbourhood area
                    for (int k = 0; k < numSubClimates; k++)
                    {
                        // The exclusive upper bound keeps trial centres off the last row and
                        // column of the box.
                        int x = rng.Next(xMin, xMax);
                        int y = rng.Next(yMin, yMax);
                        trialCenters[k] = new SPos(x, y);
                        climateCellAllocations[k] = 0;
                    }

                    // see which sub-climate clusters match which climate cells
                    foreach (MapCell cell in cellsInClimate)
                    {
                        int group = GetClosestPointIndex(cell.Seed.Pos, trialCenters);
                        climateCellAllocations[group]++;
                    }

                    // evaluate closeness of the created groups to the optimun
                    float idealGroupSize = (float)cellsInClimate.Count / (float)numSubClimates;
                    float squaredError = 0;
                    for (int k = 0; k < numSubClimates; k++)
                    {
                        float error = climateCellAllocations[k] - idealGroupSize;
                        squaredError += error * error;
                    }

                    // same the plan if it is the best so far
                    if (squaredError < minSquaredError)
                    {
                        minSquaredError = squaredError;
                        // The array is handed over and a new one allocated, because reusing
                        // trialCenters would overwrite the saved best set on the next trial.
                        finalCenters = trialCenters;
                        trialCenters = new SPos[numSubClimates];
                    }
                }

                // define the sub climates
                foreach (MapCell cell in mapCells)
                {
                    // This covers every cell of the climate, including the small ones filtered out
                    // above, so every cell ends up with a sub-climate index.
                    if (cell.Seed.ClimateGeneratorIndex == i)
                    {
                        int closestSubClimate = GetClosestPointIndex(cell.Seed.Pos, finalCenters);
                        cell.SubClimateIndex = closestSubClimate;
                    }
                }
            }
        }

        private static void SetCellTerrainAccordingToSubClimate()
        {
            // then find features for each sub-climate
            for (int i = 0; i < climateSet.ClimateGeneratorUses.Count; i++)
            {
                ClimateGeneratorData cg = climateSet.ClimateGeneratorUses[i].ClimateGenerator;

                for (int j = 0; j < cg.SubClimates.Count; j++)
                {
                    // Then during start up we need to create a proper random list for them
                    List<ClimateGeneratorData.Feature> featuresInTable = cg.SubClimates[j].Features;
                    // The features of each sub-climate form a weighted list; each matching cell
                    // draws one feature, with odds in proportion to Weight.
                    RandomList<ClimateGeneratorData.Feature> rlFeatures = new RandomList<ClimateGeneratorData.Feature>(featuresInTable.Count);
                    for (int k = 0; k < featuresInTable.Count; k++)
                    {
                        rlFeatures.AddItem(featuresInTable[k], featuresInTable[k].Weight);
                    }

                    foreach (MapCell cell in mapCells)
                    {
                        if (cell.Seed.ClimateGeneratorIndex != i || cell.SubClimateIndex != j)
                        {
                            continue;
                        }

                        // The pick draws from 0 to PickMax-1.
                        int randomPick = rng.Next(rlFeatures.PickMax);
                        ClimateGeneratorData.Feature selectedFeature = rlFeatures.Pick((uint)randomPick);
                        MapGenerationData.TerrainFeature terrainFeatureApplier = MapGenerationData.GetFeature(selectedFeature.ID);

                        // a feature may have no matching definition
                        if (terrainFeatureApplier != null)
                        {
                            AddTerrainFeature(cell, terrainFeatureApplier);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the nearest trial point; on equal distances the earlier index wins,
        /// and an empty array returns -1.
        /// </summary>
        private static int GetClosestPointIndex(SPos testPoint, SPos[] trialPoints)
        {
            int minDistance = int.MaxValue;
            int index = -1;
            for (int i = 0; i < trialPoints.Length; i++)
            {
                int dist = testPoint.Distance(trialPoints[i]);

                if (dist < minDistance)
                {
                    minDistance = dist;
                    index = i;
                }
            }

            return index;
        }

        private static void FillMapWithDefaultTerrain()
        {
            ClimateGeneratorData cgd = climateSet.ClimateGeneratorUses[0].ClimateGenerator;

            TerrainType defaultTerrainType = cgd.DefaultTerrainType;
            // When the default terrain has a base type, the base is used for the initial fill.
            if (defaultTerrainType.BaseType != null)
            {
                defaultTerrainType = defaultTerrainType.BaseType;
            }

            map.Fill(defaultTerrainType, cgd.ClimateType);
        }

        // Force hexes to the climate of the claimate seed nearest to it
        private static void SetPointsToSeed(SMap map, List<AreaSeed> seeds, short[] closestSeedArray)
        {
            int height = map.Height;
            int width = map.Width;

            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    short index = closestSeedArray[i * width + j];
                    AreaSeed seed = seeds[index];

                    ClimateType climate = map.GetClimate(seed.Pos.X, seed.Pos.Y);
                    TerrainType terrain = map.GetTerrain(seed.Pos.X, seed.Pos.Y);
                    map.SetClimate(j, i, climate.Index);
                    map.SetTerrain(j, i, terrain.Index);
                }
            }
        }

        private static void SetLandTerrainToTT(MapCell cell, TerrainType tt)
        {
            foreach (SPos hex in cell.hexes)
            {
                // Water hexes keep their terrain; only land takes the feature's terrain.
                if (map.GetTerrain(hex).IsWater) { continue; }

                ClimateType climate = map.GetClimate(hex);
                // The terrain is looked up again for the hex's own climate, so one feature gives a
                // climate-specific variant on each hex.
                TerrainType actualTerrain = TerrainType.GetTerrainTypeFromID(tt.ID, climate.ID);
                map.SetTerrain(hex.X, hex.Y, actualTerrain.Index);
            }
        }

        private static void SetLandTerrainToTT(List<SPos> hexes, TerrainType tt)
        {
            foreach (SPos hex in hexes)
            {
                // this can happen if the user is bad enough to try to set a bridge onto a corner somehow
                if (hex.X == -1) { continue; }


                if (map.GetTerrain(hex).IsWater) { continue; }

                ClimateType climate = map.GetClimate(hex);
                TerrainType actualTerrain = TerrainType.GetTerrainTypeFromID(tt.ID, climate.ID);
                map.SetTerrain(hex.X, hex.Y, actualTerrain.Index);
            }
        }

        /// <summary>
        /// Unlike SetLandTerrainToTT this overwrites water too, which is how small seas become
        /// marsh, river or coastal water.
        /// </summary>
        private static void SetAnyTerrainToTT(List<SPos> hexes, TerrainType tt)
        {
            foreach (SPos hex in hexes)
            {
                ClimateType climate = map.GetClimate(hex);
                TerrainType actualTerrain = TerrainType.GetTerrainTypeFromID(tt.ID, climate.ID);
                map.SetTerrain(hex.X, hex.Y, actualTerrain.Index);
            }
        }

        private static void SetAnyTerrainToTT(SPos pos, TerrainType tt)
        {
            ClimateType climate = map.GetClimate(pos);
            TerrainType actualTerrain = TerrainType.GetTerrainTypeFromID(tt.ID, climate.ID);
            map.SetTerrain(pos.X, pos.Y, actualTerrain.Index);
        }

        // Find major rivers through each boundary between two different climate zones (i.e. initial, stable noise cells, not sub climates).
        // Really should be 'between to regions generated using a different climate generator'
        private static void CreateRiversOnClimateBorders()
        {
            int height = map.Height;
            int width = map.Width;

            for (int gi = 0; gi < mapCells.Count; gi++)
            {
                MapCell cell = mapCells[gi];
                foreach (MapCell.Border border in cell.Borders)
                {
                    if (border.OrderedBorder == false) { continue; }
                    MapCell neighbourCell = mapCells[border.NeigbbouringCellIndex];

                    // we don't want to be generating rivers from both sides of the same
                    // boundary obviously
                    if (cell.SubClimateIndex < neighbourCell.SubClimateIndex)
                    {
                        for (int i = 0; i < border.BorderHexIndices.Length; i++)
                        {
                            SPos borderChecking = cell.hexes[border.BorderHexIndices[i]];
                            byte coastBits = coastalBits[borderChecking.Y * width + borderChecking.X];
                            // Border hexes with all six coast bits clear or all set, and headland
                            // hexes, are passed over as river starts; they need a partial coast
                            // mask that is not a headland.
                            if (coastBits == 0 || coastBits == 63 || SeaAndCoastGenerator.IsHeadland(coastBits)) { continue; }
                            if (map.GetBaseTerrain(borderChecking).IsWater) { continue; }
                            
                            // Only the first hex on the border that qualifies starts a river; the
                            // break ends the scan of this border.
                            StartMajorBorderRiver(cell, border, i);

                            // one per border cell
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Traces a river along cell borders, going from border to border at junctions. If the
        /// trace touches a water-adjacent hex part way along a border it returns without painting.
        /// After the loop, a path of 10 or more hexes is painted as navigable river.
        /// </summary>
        private static void StartMajorBorderRiver(MapCell mc, MapCell.Border border, int borderPosIndex)
        {
            int height = map.Height;
            int width = map.Width;
            List<SPos> path = new List<SPos>();
            List<MapCell.Border> borderPath = new List<MapCell.Border>();

            MapCell.Border currentBorder = border;
            short[] currentBorderHexes = currentBorder.BorderHexIndices;
            int currentBorderPos = borderPosIndex;

            bool done = false;
            while (!done)
            {
                // The cell pair is recorded whether or not the river is finally painted, so the
                // mountain pass still leaves that border alone even when the river is dropped.
                borderFeaturesAdded.Add(new Pair<int, int>(mc.Index, (int)currentBorder.NeigbbouringCellIndex));
                path.Add(mc.hexes[currentBorderHexes[currentBorderPos]]);
                borderPath.Add(currentBorder);

                int orderDir = GetBestDirectionForRiverOnBorder(mc, currentBorderHexes, currentBorderPos);

                // This is what we start with for 'next' in some circumstances
                currentBorderPos += orderDir;

                // then trace along the border until we cannot any more either because we hit a sea edge (a bad case) or
                // the border runs out
                while (currentBorderPos >= 0 && currentBorderPos != currentBorderHexes.Length)
                {
                    SPos p = mc.hexes[currentBorderHexes[currentBorderPos]];

                    // stop the border if we get to a sea edge
                    if (adjacentToWater[p.Y * width + p.X])
                    {
                        return;
                    }

                    // otherwise just have a simple path along the edge
                    path.Add(p);
                    currentBorderPos += orderDir;
                }

                // Past 30 hexes, each border step has a 10% chance of ending the river here; the
                // path so far is still painted.
                if (path.Count > 30 && rng.NextDouble() < 0.1)
                {
                    // give some chance of bailing out so rivers don't always end up going right across the map
                    break;
                }

                if (path.Count < 2)
                {
                    // this case should never really happen, everything falls down if we start something on the border
                    // of the map
                    return;
                }

                // routing between intersecting boundaries
                int finalIndex = path.Count - 1;
                SPos last = path[finalIndex];

                // this should realway return at least one direction, since neither unforce cases above are hit
                // and the path has at least 2 entries
                List<SPos> possibleNextHexes = GetPossibleNextHexes(last, path[finalIndex - 1]);

                // if we find no hex to take next - we aren't picking them in
                if (possibleNextHexes.Count == 0)
                {
                    break;
                }

                // going to choose the next border cell to work on based on how far around 
                // its current border we can get, with some allowances for maintaining direction
                // and not re-crossing paths we already form (although future work might actually
                // allow this to 'merge')
                MapCell.Border bestBorder = null;
                int bestStartPos = -1;
                int bestScore = 0;
                SPos bestNewHex = new SPos(-1, -1);

                for (int i = 0; i < possibleNextHexes.Count; i++)
                {
                    SPos newHex = possibleNextHexes[i];
                    // don't try to cross from land onto sea or vice versa
                    if (adjacentToWater[newHex.Y * width + newHex.X]) { continue; }

                    // climateCellMap values are used directly as indices into mapCells, so cell
                    // indices must match seed indices.
                    int climateCellIndex = climateCellMap[newHex.Y * width + newHex.X];
                    int startIndex;
                    MapCell.Border nextBorder = mapCells[climateCellIndex].GetBorderContaining(newHex, currentBorder, true, out startIndex);

                    if (nextBorder == null)
                    {
                        // should never happen
                        continue;
                    }

                    if (borderPath.Contains(nextBorder))  // don't try to go back on ourselves
                    {
                        continue;
                    }

                    if (nextBorder.BorderHexIndices.Length < 2)  // don't go down tiny borders (they don't have enough points for the logic)
                    {
                        continue;
                    }

                    // This blocks going back to the cell just left across the same pair of cells.
                    if ((nextBorder.NeigbbouringCellIndex == mc.Index) && (currentBorder.NeigbbouringCellIndex == climateCellIndex))  // don't dog back on the border we just left
                    {
                        continue;
                    }

                    bool doingCoastingAlongBorder = true;
                    MapCell nextCell = mapCells[climateCellIndex];
                    // Any water-adjacent hex on the candidate border rules it out, since the inner
                    // loop would otherwise stop the river when it got there.
                    for (int j = 0; j < nextBorder.BorderHexIndices.Length; j++)
                    {
                        SPos testPoint = nextCell.hexes[nextBorder.BorderHexIndices[j]];
                        if (adjacentToWater[testPoint.Y * width + testPoint.X])
                        {
                            doingCoastingAlongBorder = false;
                            break;
                        }
                    }

                    if (!doingCoastingAlongBorder)  // if we hit a sea edge on this section of the boundary, move onto a different one (should have better hexes)
                    {
                        continue;
                    }

                    // it's a little weird to get to this point without having an end in a point length of three, but we guard against it anyway
                    SPos end1 = nextCell.hexes[nextBorder.BorderHexIndices[0]];
                    // An end that is not next to the current head but touches the path would bring
                    // the river alongside itself.
                    if (!end1.IsAdjacent(last) && path.Exists(delegate (SPos p) { return p.IsAdjacent(end1); }))   // don't run a river next to itself
                    {
                        continue;
                    }

                    SPos end2 = nextCell.hexes[nextBorder.BorderHexIndices[nextBorder.BorderHexIndices.Length - 1]];
                    if (!end2.IsAdjacent(last) && path.Exists(delegate (SPos p) { return p.IsAdjacent(end2); }))   // don't run a river next to itself
                    {
                        continue;
                    }

                    // defintely not 'jacketing' a main river

                    // now we look one hex from one end of the boundary and place it up the most strongly, with a little flexible above and below that
                    // to it's furthest end from the initial path - all with a small random smoothing to not be always picking the same distance to path
                    int end1Scalar = end1.Distance(path[0]);
                    int end2Scalar = end2.Distance(path[0]);

                    // let's say further away is better
                    int score = (end1Scalar > end2Scalar) ? end1Scalar : end2Scalar;

                    // add some randomness
                    score += rng.Next(0, 10);


                    // this little extra will help ensure that if all other things are equal, we will stay within
                    // the same border climate - we don't want to end jackaeting the major source river
                    if ((nextCell.SubClimateIndex != mc.SubClimateIndex) || (nextCell.Seed.ClimateGeneratorIndex != mc.Seed.ClimateGeneratorIndex))
                    {
                        // Leaving the current climate or sub-climate adds 20, which favours rivers
                        // running between different regions.
                        score += 20;
                    }

                    // bestScore starts at 0, so a candidate whose score is 0 is never chosen.
                    if (score > bestScore)
                    {
                        bestBorder = nextBorder;
                        bestStartPos = startIndex;
                        bestNewHex = newHex;
                        bestScore = score;
                    }
                }

                // Then on the next main loop, we will pick up from this new border
                if (bestBorder == null) { break; }
                currentBorder = bestBorder;
                currentBorderHexes = currentBorder.BorderHexIndices;
                currentBorderPos = bestStartPos;
                mc = mapCells[climateCellMap[bestNewHex.Y * width + bestNewHex.X]];

                // then early on we want to line this start point up with the best exit for our current one
                int nextOrderDir = GetBestDirectionForRiverOnBorder(mc, currentBorderHexes, currentBorderPos);
                // This indexes one step on from bestStartPos in the chosen direction; if the start
                // sits at the end of the border in that direction the index falls outside it.
                SPos bestStart = mc.hexes[bestBorder.BorderHexIndices[nextOrderDir + bestStartPos]];
                if (last.IsAdjacent(bestStart))
                {
                    currentBorderPos += nextOrderDir;
                    bestNewHex = bestStart;
                }

                if(showDebugMarkers)
                {
                    MarkerManager.ShowHexMarker(path[path.Count - 1], MarkerManager.MarkerStyle.ActivePath);
                    MarkerManager.ShowHexMarker(bestNewHex, MarkerManager.MarkerStyle.ActivePath2);
                }
            }

            // Rivers shorter than 10 hexes are dropped, so stubs near the coast are not drawn.
            if (path.Count < 10)
            {
                // we might not make it very far if we end up running into the sea, but we don't want to draw some tiny river stumps near the sea
                return;
            }

            // create the river
            TerrainType navigableRiver = TerrainType.GetTerrainTypeFromID("Navigable River");
            foreach (SPos hex in path)
            {
                TerrainType baseTerrainType = map.GetTerrain(hex);
                ClimateType climate = map.GetClimate(hex);
                TerrainType actualTerrain = TerrainType.GetTerrainTypeFromID(navigableRiver.ID, climate.ID);

                map.SetTerrain(hex.X, hex.Y, actualTerrain.Index);
                // Marking the river and its neighbours as water-adjacent stops later rivers from
                // touching or running alongside this one.
                SetAdjacentToWaterBits(hex);
            }
        }

        // See if we should think about route the path left-to-right or right-to-left
        // We only go into the index of our hex array when we are trying to find our starting hex, and this method can only work after
        // this has been found.
        private static int GetBestDirectionForRiverOnBorder(MapCell mc, short[] borderHexes, int bi)
        {
            // Example: a 10-hex border with bi 3 leaves 6 hexes past bi.
            int remainingOnList = borderHexes.Length - 1 - bi;

            bool avoidHighEnd = false;
            bool avoidLowEnd = false;

            if (bi < borderHexes.Length - 1) // too close to the end?
            {
                SPos end1 = mc.hexes[borderHexes[bi + 1]];
                if (adjacentToWater[end1.Y * width + end1.X] == false)
                {
                    avoidHighEnd = true;
                }
            }
            if (bi > 0)  // the start of the list
            {
                SPos end1 = mc.hexes[borderHexes[bi - 1]];
                if (adjacentToWater[end1.Y * width + end1.X] == false)
                {
                    avoidLowEnd = true;
                }
            }

            // Returns +1 when the lower neighbour is next to water, or when both neighbours are
            // dry and at least as many hexes lie above bi as below it; otherwise -1.
            if (!avoidLowEnd || (avoidHighEnd && remainingOnList >= bi))
            {
                return 1;
            }
            return -1;
        }

        private static List<SPos> GetPossibleNextHexes(SPos last, SPos lastButOne)
        {
            List<SPos> possibleNextHexes = new List<SPos>();

            Dir6 originalDirection = lastButOne.GetDirection(last);
            SPos nextPos = last.GetAdjacent(originalDirection);
            if (map.OnMap(nextPos)) { possibleNextHexes.Add(nextPos); }

            Dir6 clockwiseDirection = SPos.GetNextCW(originalDirection);
            SPos nextPosClockwise = last.GetAdjacent(clockwiseDirection);
            if (map.OnMap(nextPosClockwise)) { possibleNextHexes.Add(nextPosClockwise); }

            Dir6 counterClockwiseDirection = SPos.GetNextCCW(originalDirection);
            SPos nextPosAnitClockwise = last.GetAdjacent(counterClockwiseDirection);
            if (map.OnMap(nextPosAnitClockwise)) { possibleNextHexes.Add(nextPosAnitClockwise); }

            return possibleNextHexes;
        }

        private static void AddRiverToCellEdge(MapCell mc)
        {
            // Cells that are all land have no coast to start a river from.
            if (mc.NumHexes == mc.NumLandHexes) { return; }

            foreach (MapCell.Border border in mc.Borders)
            {
                // Each border is looked at only from the cell with the lower index.
                if (border.NeigbbouringCellIndex < mc.Index) { continue; }

                for (int i = 0; i < border.BorderHexIndices.Length; i++)
                {
                    short hexIndexInCell = border.BorderHexIndices[i];
                    SPos borderHex = mc.hexes[hexIndexInCell];
                    byte coastBits = coastalBits[borderHex.Y * width + borderHex.X];
                    if (coastBits == 0 || coastBits == 63 || SeaAndCoastGenerator.IsHeadland(coastBits)) { continue; }
                    if (map.GetTerrain(borderHex).IsWater) { continue; }

                    // The starting hex is on a partial coast and its border neighbour (the
                    // previous one, or the next one for the first hex) has clear coast bits.
                    if (i > 0)
                    {
                        SPos borderHexNeibour = mc.hexes[border.BorderHexIndices[i - 1]];
                        byte neibourBits = coastalBits[borderHexNeibour.Y * width + borderHexNeibour.X];
                        if (neibourBits == 0 && map.GetTerrain(borderHex).IsWater == false)
                        {
                            StartMajorBorderRiver(mc, border, i);
                            break;
                        }
                    }
                    else if (i < border.BorderHexIndices.Length - 1)
                    {
                        SPos borderHexNeibour = mc.hexes[border.BorderHexIndices[i + 1]];
                        byte neibourBits = coastalBits[borderHexNeibour.Y * width + borderHexNeibour.X];
                        if (neibourBits == 0 && map.GetTerrain(borderHex).IsWater == false)
                        {
                            StartMajorBorderRiver(mc, border, i);
                            break;
                        }
                    }
                }   // for
            }   // foreach border
        }

        private static void InitAdjacentToRiverBits()
        {
            // One bit per hex in row-major order; any nonzero coast mask marks it as next to
            // water.
            adjacentToWater = new BitArray(width * height);

            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    if (coastalBits[i * width + j] != 0)
                    {
                        adjacentToWater[i * width + j] = true;
                    }
                }
            }
        }

        private static void SetAdjacentToWaterBits(SPos pos)
        {
            adjacentToWater[pos.Y * width + pos.X] = true;
            // Neighbours(width, height) is expected to leave out positions off the map, as the
            // index here has no range check.
            foreach (SPos p in pos.Neighbours(width, height))
            {
                adjacentToWater[p.Y * width + p.X] = true;
            }
        }

        private static void FindSeaAndLandAreas()
        {
            SeaLandAreaMap = ConnectedArea.GetEmptryAreaMap(map);
            ConnectedArea.InAreaTest testSea = delegate (SPos x, SMap y)
            {
                return (y.GetTerrain(x).IsSea == true);
            };

            SeaAreas = ConnectedArea.FindAreas(map, SeaLandAreaMap, testSea);

            ConnectedArea.InAreaTest testLand = delegate (SPos x, SMap y)
            {
                return (y.GetTerrain(x).IsWater == false);
            };

            // testSea is passed here rather than testLand, so LandAreas repeats the sea search on
            // the same area map; LandAreas is not read in this file.
            LandAreas = ConnectedArea.FindAreas(map, SeaLandAreaMap, testSea);
        }

        private static void ConvertSmallSeasToLakesOrMarsh()
        {
            TerrainType unnavRiverTT = TerrainType.GetTerrainTypeFromID("Unnavigable River");

            // any islands are probably able to host a little bit of population
            // and so are set to marsh, leaving land alone doesn't do the job 
            TerrainType marshTT = TerrainType.GetTerrainTypeFromID("Marsh");

            foreach (ConnectedArea area in SeaAreas)
            {
                // Seas under 10 hexes become marsh and those from 10 to 79 become unnavigable
                // river; both are turned to land in the area map.
                if (area.NumHexes < 10)
                {
                    List<SPos> hexes = area.GetHexes(map, SeaLandAreaMap);
                    SetAnyTerrainToTT(hexes, marshTT);
                    SeaAndCoastGenerator.ConvertSeaLandMapToLand(SeaLandAreaMap, width, hexes);
                }
                else if (area.NumHexes < 80)
                {
                    List<SPos> hexes = area.GetHexes(map, SeaLandAreaMap);
                    SetAnyTerrainToTT(hexes, unnavRiverTT);
                    SeaAndCoastGenerator.ConvertSeaLandMapToLand(SeaLandAreaMap, width, hexes);
                }
            }
        }

        private static void ConvertInlandSeasToCoastal()
        {
            TerrainType coastalTT = TerrainType.GetTerrainTypeFromID("Coastal");

            foreach (ConnectedArea area in SeaAreas)
            {
                // SeaAreas is the list built before the small seas were converted, so seas under
                // 150 hexes, including the ones already made marsh or river, are overwritten here
                // with coastal terrain.
                if (area.NumHexes < 150)
                {
                    List<SPos> hexes = area.GetHexes(map, SeaLandAreaMap);
                    SetAnyTerrainToTT(hexes, coastalTT);
                }
            }
        }

        private static void AddHeadlands()
        {
            for (int j = 0; j < height; j++)
            {
                int rowStart = j * width;
                for (int i = 0; i < width; i++)
                {
                    byte quadValue = coastalBits[rowStart + i];
                    if (quadValue == 0 || !SeaAndCoastGenerator.IsHeadland(quadValue))
                        continue; // Not coastal, or coastal but no headlands
                    if (map.GetTerrain(i, j).IsWater)
                        continue; // Not land
                    // Each qualifying headland hex has a 40% chance of taking its sub-climate's
                    // headland terrain.
                    if (rng.NextDouble() < 0.4) {
                        SPos hex = new SPos(i, j);
                        int climateCellIndex = climateCellMap[rowStart + i];
                        short climateGeneratorIndex = mapCells[climateCellIndex].Seed.ClimateGeneratorIndex;
                        ClimateGeneratorData genData = climateSet.ClimateGeneratorUses[climateGeneratorIndex].ClimateGenerator;
                        ClimateGeneratorData.SubClimate subClimate = genData.SubClimates[mapCells[climateCellIndex].SubClimateIndex];
                        if (subClimate.HeadlandTerrain != null)
                        {
                            SetAnyTerrainToTT(hex, subClimate.HeadlandTerrain);
                            if (subClimate.HeadlandBackingTerrain != null)
                            {
                                List<SPos> neighbours = hex.GetNeighbourList(width, height);
                                foreach (SPos p in neighbours)
                                {
                                    if (map.GetTerrain(p).IsWater == false)
                                    {
                                        // Land neighbours take the backing terrain, which may
                                        // overwrite a neighbour that is itself a headland.
                                        SetAnyTerrainToTT(p, subClimate.HeadlandBackingTerrain);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void AddSeperatingMountainRanges()
        {
            for (int gi = 0; gi < mapCells.Count; gi++)
            {
                MapCell startCell = mapCells[gi];
                foreach (MapCell.Border border in startCell.Borders)
                {
                    // Each border is handled from the cell with the lower index only.
                    if (border.NeigbbouringCellIndex < gi) { continue; }

                    MapCell adjacentCell = mapCells[border.NeigbbouringCellIndex];

                    // Only add this to borders between sub-climates!!!
                    // (This way they will run in a lot of different places)
                    if ((startCell.SubClimateIndex != adjacentCell.SubClimateIndex) || (startCell.Seed.ClimateGeneratorIndex != adjacentCell.Seed.ClimateGeneratorIndex))
                    {
                        // suppress repeated features where they span multiple climate cells (i.e. our data)
                        // its important to check this before the gating random number is evaluated so the geometry
                        // doesn't change between evaluations
                        if (borderFeaturesAdded.Exists(delegate (Pair<int, int> x) { return (x.first == startCell.Index) && (x.second == adjacentCell.Index); }) ||
                            borderFeaturesAdded.Exists(delegate (Pair<int, int> x) { return (x.first == adjacentCell.Index) && (x.second == startCell.Index); }))
                        {
                            continue;
                        }

                        ClimateGeneratorData cg = climateSet.ClimateGeneratorUses[startCell.Seed.ClimateGeneratorIndex].ClimateGenerator;
                        ClimateGeneratorData.SubClimate subClimate = cg.SubClimates[startCell.SubClimateIndex];
                        float chance = subClimate.BorderChance;

                        // scaling down chances of Mountain features on smalller maps
                        if (((width * height) < 2500)) { chance *= 0.25F; }      // 50 * 50
                        if (((width * height) < 5000)) { chance *= 0.67F; }     // 70 * 70

                        if (rng.NextDouble() > chance)
                        {
                            continue;
                        }
                        MapGenerationData.TerrainFeature foundFeature = MapGenerationData.GetFeature(subClimate.BorderFeature);
                        if (foundFeature != null)
                        {
                            StartSeperatingMountainRange(startCell, border, foundFeature);
                            borderFeaturesAdded.Add(new Pair<int, int>(startCell.Index, adjacentCell.Index));
                        }
                    }
                }
            }
        }

        private static void StartSeperatingMountainRange(MapCell mc, MapCell.Border border, MapGenerationData.TerrainFeature feature)
        {
            // We want to force some space at the start of the border for a beach/coastal feature like Breakers.
            int start = border.BorderHexIndices.Length > 5 ? 4 : 0;

            List<SPos> path = new List<SPos>();
            for (int i = start; i < border.BorderHexIndices.Length; i++)
            {
                SPos borderHex = mc.hexes[border.BorderHexIndices[i]];
                if (map.GetTerrain(borderHex).IsWater == false)
                {
                    path.Add(borderHex);
                }
            }
            // ApplyFeatureOnHexes reads feature.Blob.Terrain without a check, so a border feature
            // must define a blob.
            ApplyFeatureOnHexes(feature, path);
        }

        /// <summary>
        /// Builds hex offsets for a blob: a horizontal core of coreLength hexes and rings around
        /// it, with each hex of the last ring kept with probability equal to the fractional part of
        /// rings, or always when rings is whole; offsets are then moved to center and those off the map dropped.
        /// </summary>
        private static List<SPos> GetBlobPositions(SPos center, float rings, int coreLength)
        {
            List<SPos> positions = new List<SPos>();
            int fullRings = Mathf.CeilToInt(rings);
            float partial = (rings == Mathf.Floor(rings)) ? 1f : rings - Mathf.Floor(rings);

            // create the core
            int half = coreLength / 2;
            for (int j = 0; j < coreLength; j++)
            {
                positions.Add(new SPos(j - half, 0));
            }

            // then add rings in positively, then negative along y
            for (int k = 1; k <= fullRings; k++)
            {
                // Even rings shift their x range by half a hex to follow the offset rows of the
                // hex grid.
                bool hasOffset = (k & 0x0001) == 0;
                bool lastRing = (k == fullRings);

                // pump extra positions around the ends of the blob, not straight across it
                int startX = -half - k / 2 + (hasOffset ? 0 : -1);
                int endX = startX + coreLength + k - 1;

                for (int x = startX; x <= endX; x++)
                {
                    // The last ring rolls for each hex, so with rings 2.3 each outer hex is kept
                    // with probability 0.3; for a whole number the partial is 1, and the last ring
                    // is kept whole.
                    if (lastRing == false || rng.NextDouble() < partial)
                    {
                        positions.Add(new SPos(x, k));
                    }

                    if (lastRing == false || rng.NextDouble() < partial)
                    {
                        positions.Add(new SPos(x, -k));
                    }
                }

                startX = -half - k;
                endX = coreLength + k - 1 - half;

                if (lastRing == false || rng.NextDouble() < partial)
                {
                    positions.Add(new SPos(startX, 0));
                }

                if (lastRing == false || rng.NextDouble() < partial)
                {
                    positions.Add(new SPos(endX, 0));
                }

                for (int i = 1; i < k; i++)
                {
                    bool offset = (i & 0x0001) == 0;

                    startX = -half - k + i / 2;
                    endX = coreLength - 1 - half + k + (offset ? -1 : -1);

                    if (lastRing == false || rng.NextDouble() < partial)
                    {
                        positions.Add(new SPos(startX, i));
                    }

                    if (lastRing == false || rng.NextDouble() < partial)
                    {
                        positions.Add(new SPos(startX, -i));
                    }

                    if (lastRing == false || rng.NextDouble() < partial)
                    {
                        positions.Add(new SPos(endX, i));
                    }

                    if (lastRing == false || rng.NextDouble() < partial)
                    {
                        positions.Add(new SPos(endX, -i));
                    }
                }
            }

            for (int i = 0; i < positions.Count; i++)
            {
                SPos vector = positions[i];
                positions[i] = center.GetOffsetPosition(vector.X, vector.Y);
            }

            // then prune them to remove any off the edge of the map
            positions.RemoveAll(delegate (SPos testPos) { return (map.OnMap(testPos) == false); });
            return positions;
        }

        private static void AddTerrainFeature(MapCell mc, MapGenerationData.TerrainFeature feature)
        {
            List<SPos> hexes = new List<SPos>();
            if (feature.Blob != null)
            {
                if (feature.Blob.Fill)
                {
                    // Fill covers the cell's whole hex list; water hexes are still skipped when
                    // the terrain is set.
                    for (int i = 0; i < mc.NumHexes; i++)
                    {
                        hexes.Add(mc.hexes[i]);
                    }
                }
                else
                {
                    hexes = GetBlobPositions(mc.Seed.Pos, feature.Blob);
                }
                SetLandTerrainToTT(hexes, feature.Blob.Terrain);
            }

            ApplySurroundAndScatter(feature, hexes);
        }

        private static void ApplySurroundAndScatter(MapGenerationData.TerrainFeature feature, List<SPos> OriginalHexes)
        {
            // Each surround grows from the feature plus every earlier surround, so the layers nest
            // outwards in list order.
            List<SPos> cumulativeHexes = new List<SPos>(OriginalHexes);

            foreach (MapGenerationData.TerrainFeature.TerrainSurround surround in feature.Surrounds)
            {
                List<SPos> surroundHexes = GetSurroundHexes(surround, cumulativeHexes);
                SetLandTerrainToTT(surroundHexes, surround.Terrain);
                cumulativeHexes.AddRange(surroundHexes);
            }

            foreach (MapGenerationData.TerrainFeature.TerrainScatter scatter in feature.Scatters)
            {
                // decide whether to cover just the central feature or the outlier too
                List<SPos> proposedHexes = (scatter.CoverAll) ? cumulativeHexes : OriginalHexes;

                AddScatter(scatter, proposedHexes);
            }
        }

        private static void ApplyFeatureOnHexes(MapGenerationData.TerrainFeature feature, List<SPos> hexes)
        {
            // core feature
            SetLandTerrainToTT(hexes, feature.Blob.Terrain);
            ApplySurroundAndScatter(feature, hexes);
        }

        private static void AddScatter(MapGenerationData.TerrainFeature.TerrainScatter scatter, List<SPos> targetHexes)
        {
            // Coverage is a chance per hex between MinCoverage and MaxCoverage, drawn once for
            // each scatter.
            double coverage = scatter.MinCoverage;
            if (scatter.MaxCoverage > scatter.MinCoverage)
            {
                coverage += ((scatter.MaxCoverage - scatter.MinCoverage) * rng.NextDouble());
            }

            foreach (SPos testHex in targetHexes)
            {
                if (rng.NextDouble() < coverage)
                {
                    if (map.GetTerrain(testHex).IsWater == false)
                    {
                        // Unlike the other painters, scatter sets the terrain index as it is, with
                        // no lookup for the hex's climate.
                        map.SetTerrain(testHex.X, testHex.Y, scatter.Terrain.Index);
                    }
                }
            }
        }

        private static List<SPos> GetSurroundHexes(MapGenerationData.TerrainFeature.TerrainSurround surround, List<SPos> featureHexes)
        {
            List<SPos> surroundHexes = new List<SPos>();
            float width = surround.MinWidth;
            if (surround.MinWidth != surround.MaxWidth)
            {
                float extraWidth = surround.MaxWidth - surround.MinWidth;
                width += (float)(rng.NextDouble() * extraWidth);
            }

            // Example: a width of 1.4 gives one full ring, then a second ring where each candidate
            // is kept with chance 0.4.
            int fullRings = Mathf.FloorToInt(width);
            float partial = width - fullRings;

            for (int k = 0; k < fullRings + 1; k++)
            {
                List<SPos> candidates;
                if (surroundHexes.Count == 0)
                {
                    candidates = SPos.GetAdjacentHexes(featureHexes, map.Width, map.Height);
                }
                else
                {
                    candidates = SPos.GetAdjacentHexes(surroundHexes, map.Width, map.Height);
                    // Only the feature hexes are removed from later rings; candidates already in
                    // surroundHexes are not removed, so a hex can appear more than once.
                    candidates.RemoveAll(delegate (SPos x) { return featureHexes.Contains(x); });
                }

                // we only want the top x% of this layer
                if (k < fullRings)
                {
                    surroundHexes.AddRange(candidates);
                }
                else
                {
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        if (rng.NextDouble() < partial)
                        {
                            surroundHexes.Add(candidates[i]);
                        }
                    }
                }
            }
            return surroundHexes;
        }

        private static List<SPos> GetBlobPositions(SPos c, MapGenerationData.TerrainFeature.TerrainBlob blob)
        {
            float rings = blob.MinWidth;
            if (blob.MinWidth != blob.MaxWidth)
            {
                float difference = blob.MaxWidth - blob.MinWidth;
                rings += (float)(rng.NextDouble() * difference);
            }

            int core = blob.MinLength;
            if (blob.MinLength != blob.MaxLength)
            {
                // The upper bound is exclusive, so MaxLength itself is never chosen when the
                // lengths differ.
                core = rng.Next(blob.MinLength, blob.MaxLength);
            }

            return GetBlobPositions(c, rings, core);
        }

        private static void FindSettlementPositions(GeneratedMapData gmd)
        {
            gmd.FarmerSettlementPositions = new List<SPos>();
            gmd.HerderSettlementPositions = new List<SPos>();

            // Each cell tries its seed position first, then its centre; at most one settlement per
            // cell, farmers ahead of herders.
            foreach (MapCell cell in mapCells)
            {
                // start with the seed position (may change during the relaxing)
                SPos testPos = cell.Seed.Pos;

                bool settlementPlaced = false;
                if (CanPlaceSettlementAt(testPos))
                {
                    int farmable = CountFarmableHexesAround(testPos);
                    // 7 farmable hexes out of the up to 37 within 3 hexes count as enough for
                    // farmers.
                    if (farmable >= 7)
                    {
                        gmd.FarmerSettlementPositions.Add(testPos);
                        settlementPlaced = true;
                    }
                    else if (CountGrazingHexes(testPos) >= 20)
                    {
                        gmd.HerderSettlementPositions.Add(testPos);
                        settlementPlaced = true;
                    }
                }

                // if we still have not found a position for a citadel use the basic cell center
                // this is mainly a problem for cells in the middle of a sandy area
                if (!settlementPlaced)
                {
                    testPos = cell.GetCenter();
                    if (CanPlaceSettlementAt(testPos))
                    {
                        if (CountFarmableHexesAround(testPos) >= 7)
                        {
                            gmd.FarmerSettlementPositions.Add(testPos);
                            settlementPlaced = true;
                        }
                        else if (CountGrazingHexes(testPos) >= 20)
                        {
                            gmd.HerderSettlementPositions.Add(testPos);
                            settlementPlaced = true;
                        }
                    }
                }
            }
        }

        static bool CanPlaceSettlementAt(SPos testPos)
        {
            TerrainType t = map.GetTerrain(testPos);
            if (!t.AllowSettlement)
            {
                return false;
            }

            // check immediate area is okay
            List<SPos> adjacent = testPos.GetNeighbourList(width, height);
            foreach (SPos p in adjacent)
            {
                if (!map.GetTerrain(p).AllowAdjacentSettlement)
                {
                    return false;
                }
            }

            // ensure the settlment does not clip one edge of the map
            if (!SettlementHelper.SettlementPositionClearsMapEdge(testPos, map))
            {
                return false;
            }

            return true;
        }

        static int CountGrazingHexes(SPos testPos)
        {
            List<SPos> grazing = testPos.GetHexesWithin(3, width, height);
            // The centre hex is added separately, as GetHexesWithin is relied on to leave it out.
            grazing.Add(testPos);
            int count = 0;
            for (int i = 0; i < grazing.Count; i++)
            {
                // Grazing is summed as a weight rather than counted per hex, so the herder limit
                // of 20 is in grazing points.
                count += map.GetTerrain(grazing[i]).Grazing;
            }
            return count;
        }

        static int CountFarmableHexesAround(SPos testPos)
        {
            List<SPos> farmable = testPos.GetHexesWithin(3, width, height);
            // don't forget to count the hex we are testing - doesn't matter so much with grazing, because
            // virtually everything has a Grazing higher than zero
            farmable.Add(testPos);
            int count = 0;
            for (int i = 0; i < farmable.Count; i++)
            {
                if (map.GetTerrain(farmable[i]).IsInitiallyFarmableWithAgriculture)
                {
                    count++;
                }
            }
            return count;
        }


        // painting the map in the terrain the regions have defined and contrasting colours between the regions to seed the sub climates


        private static void FillMapCellsWithRandomTerrain(SMap map, List<MapCell> mapCells, MapGenerationData.ClimateSet climateSet, System.Random rng)
        {
            List<TerrainType> allLand = new List<TerrainType>();
            foreach (TerrainType tt in TerrainType.DefaultTypes)
            {
                if (!tt.IsWater)
                {
                    allLand.Add(tt);
                }
            }

            int index = 0;
            foreach (MapCell cell in mapCells)
            {
                // Terrain types are handed to cells in turn, repeating once the list is used up.
                TerrainType tt = allLand[index++];
                if (index >= allLand.Count)
                {
                    index = 0;
                }

                for (int i = 0; i < cell.NumHexes; i++)
                {
                    SPos pos = cell.hexes[i];
                    if (pos.X == -1) { continue; }

                    TerrainType t = map.GetTerrain(pos);
                    if (t.IsWater) { continue; }

                    ClimateType climate = map.GetClimate(pos);

                    TerrainType actualTerrain = TerrainType.GetTerrainTypeFromID(tt.ID, climate.ID);
                    map.SetTerrain(pos.X, pos.Y, actualTerrain.Index);
                }
            }
        }

        private static void SetDebugMarkersForSeeds(List<AreaSeed> climateSeedPoints)
        {
            if (showDebugMarkers == false) { return; }

            // show markers for those seeds
            MarkerManager.HideAllHexMarkers();
            for (int i = 0; i < climateSeedPoints.Count; i++)
            {
                // these are the stable hexes, switch to white to show...
                MarkerManager.ShowHexMarker(climateSeedPoints[i].Pos, MarkerManager.MarkerStyle.Selection);
            }
        }

        private static void SetCoastsToHills(byte[] coastBits, SMap map)
        {
            TerrainType mountains = TerrainType.GetTerrainTypeFromID("Mountains");
            TerrainType gentleHills = TerrainType.GetTerrainTypeFromID("Gentle Hills");

            int height = map.Height;
            int width = map.Width;

            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    byte quadValue = coastBits[j * width + i];
                    // A mask of 63 is fully surrounded and 0 has no sea nearby; only partial
                    // coasts get hills, with mountains on headlands.
                    if (quadValue != 0 && quadValue != 63)
                    {
                        TerrainType TtForHill = SeaAndCoastGenerator.IsHeadland(quadValue) ? mountains : gentleHills;
                        SPos newPosition = new SPos(i, j);
                        if (map.GetBaseTerrain(newPosition).IsWater) { continue; }

                        ClimateType climate = map.GetClimate(newPosition);
                        TerrainType actualTerrain = TerrainType.GetTerrainTypeFromID(TtForHill.ID, climate.ID);
                        map.SetTerrain(newPosition.X, newPosition.Y, actualTerrain.Index);
                    }
                }
            }
        }

        private static void SetBordersToSand(List<MapCell> cells, SMap map)
        {
            TerrainType sand = TerrainType.GetTerrainTypeFromID("Sand");

            // border colour
            foreach (MapCell cell in cells)
            {
                foreach (MapCell.Border border in cell.Borders)
                {
                    for (int i = 0; i < border.BorderHexIndices.Length; i++)
                    {
                        SPos newPosition = cell.hexes[border.BorderHexIndices[i]];

                        if (map.GetBaseTerrain(newPosition).IsWater) { continue; }

                        // we want to preserve information about the climate, with just vegetation removed
                        ClimateType climate = map.GetClimate(newPosition);
                        TerrainType actualTerrain = TerrainType.GetTerrainTypeFromID(sand.ID, climate.ID);
                        map.SetTerrain(newPosition.X, newPosition.Y, actualTerrain.Index);
                    }
                }
            }
        }

        public class GeneratedMapData
        {
            public SMap Map;
            public List<SPos> FarmerSettlementPositions;
            public List<SPos> HerderSettlementPositions;
        }
    }
}
