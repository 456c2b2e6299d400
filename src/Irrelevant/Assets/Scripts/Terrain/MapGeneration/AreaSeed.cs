using UnityEngine;
using System.Collections.Generic;


namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    /// <summary>
    /// A seed point that one map cell grows from; its list position is expected to match index.
    /// </summary>
    internal class AreaSeed
    {
        public SPos Pos;
        public short index;

        public short ClimateGeneratorIndex;

        public AreaSeed(int x, int y, int idx)
        {
            this.Pos = new SPos(x, y);
            this.index = (short) idx;
        }

        public static AreaSeed CreateSeedPos(int width, int height, int index, System.Random rng, Rect placementRect)
        {
            int seedMinX = (int)(width * placementRect.xMin);
            int seedMaxX = (int)(width * placementRect.xMax);
            // Random.Next has an exclusive upper bound, so seedMaxX itself is never picked; a rect
            // spanning the whole width gives 0..width-1.
            int seedX = rng.Next(seedMinX, seedMaxX);
            if (seedX >= width)
            {
                // Clamp keeps the column inside the map even if placementRect.xMax is above 1.
                seedX = width - 1; //shouldn't happen
            }
            int seedMinY = (int)(height * placementRect.yMin);
            int seedMaxY = (int)(height * placementRect.yMax);
            int seedY = rng.Next(seedMinY, seedMaxY);
            if (seedY >= height)
            {
                // Same clamp for rows, so the seed always indexes a real hex.
                seedY = height - 1;
            }
            AreaSeed seed = new AreaSeed(seedX, seedY, index);
            return seed;
        }

        /// <summary>
        /// For each hex on the map, calculate the index of the nearest seed.
        /// The builds an array holding the nearest seed index for each hex on the map, which is returned to the caller.
        /// </summary>
        /// <param name="width">The width of the map.</param>
        /// <param name="height">The height of the map.</param>
        /// <param name="seeds">The list of seeds positions to test.</param>
        public static short[] FindNearestSeedForEachHex(int width, int height, List<AreaSeed> seeds)
        {
            short[] nearestSeeds = new short[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int shortestDistance = int.MaxValue;
                    // Stays -1 only when seeds is empty, which casts to -1 in the result and
                    // breaks callers that index by it.
                    int idxOfShortest = -1;
                    for (int i = 0; i < seeds.Count; i++)
                    {
                        int dist = seeds[i].Pos.Distance(new SPos(x, y));
                        // Strict less-than means ties go to the lower seed index, so the result is
                        // stable for a given seed order.
                        if (dist < shortestDistance)
                        {
                            shortestDistance = dist;
                            idxOfShortest = i;
                        }
                    }
                    nearestSeeds[y * width + x] = (short)idxOfShortest;
                }
            }
            return nearestSeeds;
        }

        /// <summary>
        /// One relaxation step: moves each seed to the integer mean of the hexes nearest it.
        /// Example: hexes at x 2, 3 and 5 give a new x of 10 / 3 = 3.
        /// </summary>
        public static void RelaxSeedPoints(int width, int height, List<AreaSeed> seeds)
        {
            short[] nearestSeeds = FindNearestSeedForEachHex(width, height, seeds);

            int[] xPos = new int[seeds.Count];
            int[] yPos = new int[seeds.Count];
            int[] numHexes = new int[seeds.Count];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    short s = nearestSeeds[y * width + x];
                    xPos[s] += x;
                    yPos[s] += y;
                    numHexes[s]++;
                }
            }

            for (int i = 0; i < seeds.Count; i++)
            {
                // A seed that wins no hex keeps its position, and this also avoids dividing by
                // zero.
                if (numHexes[i] == 0)
                {
                    continue; //This seed has no hexes around it
                }

                AreaSeed seed = seeds[i];
                int newX = xPos[i] / numHexes[i];
                int newY = yPos[i] / numHexes[i];
                //if the new hex is still the same as the seed then apply
                //this is to prevent a new seed point being in the sea etc.
                if (nearestSeeds[newY * width + newX] == i)
                {
                    seed.Pos = new SPos(newX, newY);
                }
            }
        }

        /// <summary>
        /// Runs n relaxation steps, recomputing nearest seeds each time; n of 0 or less changes
        /// nothing.
        /// </summary>
        public static void RelaxSeedPoints(int width, int height, List<AreaSeed> seeds, int n)
        {
            for (int i = 0; i < n; i++)
            {
                RelaxSeedPoints(width, height, seeds);
            }
        }


    }
}
