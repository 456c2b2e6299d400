using Irrelevant.Assets.Scripts.Debugging;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration {
	/// <summary>
	/// Static helpers that turn a template image into a per-hex sea/land byte map, fill undefined
	/// hexes from seed areas, and lay coast and sea belts around land.
	/// </summary>
	static class SeaAndCoastGenerator {
		//*** High-level (coast/sea/land) generation

		/// <summary>
		/// Loads the template images with the specified base name, and picks one of them at random (if there are several).
		/// </summary>
		/// <param name="templateBaseName">The templates are named [templateBaseName]NN.png in resources, where NN is a two digit number, starting at 1</param>
		/// <returns></returns>
		/// <param name="rng">The seeded random generator to use.</param>
		public static Texture2D GetRandomTemplate(string templateBaseName, System.Random rng) {
			var matchingTemplates = new List<Texture2D>();
			// Loads NN = 01, 02, ... until the first missing resource, so a gap in the numbering
			// hides every later template.
			for (int i = 1; true; i++) {
				//Load the next available texture
				string templateID = "Misc/Map Generation Templates/" + templateBaseName + i.ToString("D2");
				var tex = Resources.Load(templateID, typeof(Texture2D)) as Texture2D;
				if (tex == null) { break; }

				matchingTemplates.Add(tex);
			}

			// With no templates this logs an error and then rng.Next(0, 0) returns 0, so indexing
			// the empty list throws.
			if (matchingTemplates.Count == 0) {
				MyDebug.Error("Resources", "Unable to load map template " + templateBaseName);
			}
			// A single template returns without drawing from rng, so the random sequence differs
			// from the multi-template case.
			if (matchingTemplates.Count == 1) { return matchingTemplates[0]; }

			int templateIndex = rng.Next(0, matchingTemplates.Count);
			return matchingTemplates[templateIndex];
		}

		/// <summary>
		/// Uses the supplied Texture as a template for what terrain should be where.
		/// Returns an array with an entry for each hex, and:
		/// 	0 = sea placed here by the template
		/// 	1 = land placed here by the template
		/// 	2 = no hex placed here by the template
		///  .
		/// Also randomly flips and mirrors the Texture to generate more diverse maps.
		/// </summary>
		/// <param name="width">Width of map in hexes.</param>
		/// <param name="height">Height of map in hexes</param>
		/// <param name="template">The texture to use as a template of where to put sea and land.</param>
		/// <param name="rng">Rng used to flip the map template</param>
		/// <returns></returns>
		public static byte[] CreateSeaLandMapFromTemplate(int width, int height, Texture2D template, System.Random rng) {
			var templateWidth = template.width;
			var templateHeight = template.height;

			//Determine whether to flip horizontally or vertically
			bool flipHorizontal = rng.NextDouble() < 0.5;
			// Both flips are always drawn, in this order, so the same seed gives the same pair of
			// flips.
			bool flipVertical = rng.NextDouble() < 0.5;

			var array = new byte[width * height];
			for (int y = 0; y < height; y++) {
				for (int x = 0; x < width; x++) {
					//Use the appropriate pixels from the Texture
					int widthUsed = x * templateWidth / width;
					if (flipHorizontal) { widthUsed = templateWidth - 1 - widthUsed; }

					int heightUsed = y * templateHeight / height;
					if (flipVertical) { heightUsed = templateHeight - 1 - heightUsed; }

					//Generate a hex
					var pixel = template.GetPixel(widthUsed, heightUsed);

					// Exact comparison with 1: only fully saturated channels count, and blue is
					// checked first, so a pixel with both b and g at 1 is sea.
					if (pixel.b == 1) {
						//Blue for sea
						array[y * width + x] = 0;
					} else if (pixel.g == 1) {
						//Green for land
						array[y * width + x] = 1;
					} else {
						//Otherwise undefined
						array[y * width + x] = 2;
					}
				}
			}
			return array;
		}

		/// <summary>
		/// Sets every hex that seaLandTemplate marks as sea (0) to ocean terrain.
		/// </summary>
		/// <param name="map"></param>
		/// <param name="seaLandTemplate"></param>
		public static void SetForcedSeaHexes(SMap map, byte[] seaLandTemplate) {
			int width = map.Width;
			int height = map.Height;

			var ocean = TerrainType.GetTerrainTypeFromID("Ocean");
			for (int y = 0; y < height; y++) {
				for (int x = 0; x < width; x++) {
					// Only template sea (0) is forced; land and undefined hexes keep their
					// terrain.
					if (seaLandTemplate[y * width + x] == 0) {
						ClimateType c = map.GetClimate(x, y);
						map.SetTerrain(x, y, ocean.Index);
					}
				}
			}
		}

		/// <summary>
		/// Generates an aesthetically pleasing coastline with more regular shapes - repeatedly generates points in space, and joins points of the same type together with Voronoi partitions, within a certain radius, so that coastlines being made it around each inland sea and land area.
		/// </summary>
		/// <param name="width">Map width.</param>
		/// <param name="height">Map height.</param>
		/// <param name="seaLandTemplate">Array of bytes where each hex of the map that is not undefined is guaranteed one type or another (land or sea).</param>
		/// <param name="rng">Rng.</param>
		public static void DefineCoastlineByAreas(int width, int height, byte[] seaLandTemplate, System.Random rng) {
			//Get the number of land and sea hexes, and use them to determine how many areas to create
			int landHexes = 0;
			int seaHexes = 0;
			int undefinedHexes = 0;
			for (int i = 0; i < seaLandTemplate.Length; i++) {
				byte b = seaLandTemplate[i];
				if (b == (byte)PlaceType.Sea) { seaHexes++; }
				else if (b == (byte)PlaceType.Land) { landHexes++; }
				else { undefinedHexes++; }
			}

			// With no sea and no undefined hexes there is nothing to fill.
			if (seaHexes + undefinedHexes == 0) {
				return;
			}

			//Define areas for seas and land
			var pointsPerHectare = 100f;
			// One seed per 100 hexes, truncated, e.g. 250 land + 130 undefined hexes gives 3 land
			// areas; undefined hexes count toward both kinds.
			var numLandAreas = (int)((landHexes + undefinedHexes) / pointsPerHectare);
			var numSeaAreas = (int)((seaHexes + undefinedHexes) / pointsPerHectare);

			var noZone = new Rect(0, 0, 1, 1);
			var areas = new List<AreaSeed>();
			for (int i = 0; i < numLandAreas; i++) {
				//For each land type area, check that it's not placed smack bang in the middle of the sea.
				//If it is, try again, as we don't want little islands in the middle of huge ocean areas (other than via this mechanism)
				var seed = AreaSeed.CreateSeedPos(width, height, areas.Count, rng, noZone);
				// Retrying by decrementing i loops forever if every hex is sea; land seeds are
				// added first, so area indices below numLandAreas are land.
				if (seaLandTemplate[seed.Pos.Y * width + seed.Pos.X] != (byte)PlaceType.Sea) {
					areas.Add(seed);
				} else {
					i--;
				}
			}

			for (int i = 0; i < numSeaAreas; i++) {
				//For each sea type area, check that it's not placed in the middle of land.
				//If it is, try again
				var seed = AreaSeed.CreateSeedPos(width, height, areas.Count, rng, noZone);
				// Same retry for sea seeds, which loops forever if every hex is land.
				if (seaLandTemplate[seed.Pos.Y * width + seed.Pos.X] != (byte)PlaceType.Land) {
					areas.Add(seed);
				} else {
					i--;
				}
			}

			//Relax the seed points to space out and smooth out the edges of the areas
			AreaSeed.RelaxSeedPoints(width, height, areas, 2);

			//Find the nearest seed for each hex
			short[] hexToAreaMap = AreaSeed.FindNearestSeedForEachHex(width, height, areas);

			for (int y = 0; y < height; y++) {
				for (int x = 0; x < width; x++) {
					//Ignore any hexes that we already know to be land or sea
					byte placeType = seaLandTemplate[width * y + x];
					// Only undefined hexes are decided here; template land and sea are kept.
					if (placeType != (byte)PlaceType.Undefined) { continue; }

					//If nearest location is one of the land ones, place land. Otherwise, sea.
					short nearestLoc = hexToAreaMap[y * width + x];
					// Relies on land seeds occupying indices 0..numLandAreas-1 in the areas list.
					if (nearestLoc < numLandAreas) {
						seaLandTemplate[width * y + x] = (byte)PlaceType.Land;
					} else {
						seaLandTemplate[width * y + x] = (byte)PlaceType.Sea;
					}
				}
			}
		}

		//This fills out the map with a value that represents sea adjacency, see SMap documentation for a full explanation
		public static byte[] GetSeaAdjacency(byte[] seaLandMap, int width, int height) {
			// Each sea hex sets a bit on each neighbour naming the direction the sea lies in, so a
			// hex's byte is the union of its sea directions.
			var coastalBytes = new byte[width * height];
			for (int y = 0; y < height; y++) {
				int yOffset = y * width;
				for (int x = 0; x < width; x++) {
					if (seaLandMap[yOffset + x] == 0) {
						if (x > 0) {
							//West
							coastalBytes[yOffset + x - 1] |= (byte)CoastBits.East;
						}
						if (x < width - 1) {
							//East
							coastalBytes[yOffset + x + 1] |= (byte)CoastBits.West;
						}
						if (y > 0) {
							//North
							if ((y & 1) == 0) {
								if (x > 0) {
									//NW
									coastalBytes[yOffset - width + x - 1] |= (byte)CoastBits.SouthEast;
								}
								//NE
								coastalBytes[yOffset - width + x] |= (byte)CoastBits.SouthWest;
							} else {
								//NW
								coastalBytes[yOffset - width + x] |= (byte)CoastBits.SouthEast;
								if (x < width - 1) {
									//NE
									coastalBytes[yOffset - width + x + 1] |= (byte)CoastBits.SouthWest;
								}
							}
						}
						if (y < height - 1) {
							//South
							if ((y & 1) == 0) {
								if (x > 0) {
									//SW
									coastalBytes[yOffset + width + x - 1] |= (byte)CoastBits.NorthEast;
								}
								//SE
								coastalBytes[yOffset + width + x] |= (byte)CoastBits.NorthWest;
							} else {
								//SW
								coastalBytes[yOffset + width + x] |= (byte)CoastBits.NorthEast;
								if (x < width - 1) {
									//SE
									coastalBytes[yOffset + width + x + 1] |= (byte)CoastBits.NorthWest;
								}
							}
						}
					}
				}
			}
			return coastalBytes;
		}

		/// <summary>
		/// Matches whole CoastBits masks of sea directions exactly; any other combination is not a
		/// headland.
		/// </summary>
		public static bool IsHeadland(byte coastBits) {
			//Spits of land where the sea extends up in to the land
			if (coastBits == 62) { return true; } //II.
			if (coastBits == 61) { return true; } //I.I
			if (coastBits == 59) { return true; } //I.II
			if (coastBits == 55) { return true; } //.III
			if (coastBits == 47) { return true; } //II..
			if (coastBits == 31) { return true; } //..III

			//Spits of land where the sea extends up in to the land, extended to deal with occasional nooks and crannies
			if (coastBits == 15) { return true; } //...III
			if (coastBits == 30) { return true; } //II...
			if (coastBits == 60) { return true; } //..I.II
			if (coastBits == 57) { return true; }
			if (coastBits == 51) { return true; }
			if (coastBits == 39) { return true; }

			return false;
		}

		public static void SetCoastAndSea(SMap map, byte[] coastalBytes) {
			int width = map.Width;
			int height = map.Height;
			TerrainType coast = TerrainType.GetTerrainTypeFromID("Coastal");
			TerrainType sea = TerrainType.GetTerrainTypeFromID("Sea");
			TerrainType ocean = TerrainType.GetTerrainTypeFromID("Ocean");
			//set all hexes that need to be coast
			var coastlineHexes = new List<SPos>();
			for (int y = 0; y < height; y++) {
				int yOffset = y * width;
				for (int x = 0; x < width; x++) {
					// Any hex without sea on all six sides (so next to land, or on the map
					// edge) is a candidate, but only ocean hexes are changed.
					if (coastalBytes[yOffset + x] != (byte)CoastBits.Any) {
						//It's a coast hex
						if (map.GetTerrain(x, y) == ocean) {
							// Interior hexes become coast directly; map-edge hexes need a non-sea
							// neighbour first.
							if (x != 0 && y != 0 && x != width - 1 && y != height - 1) {
								map.SetTerrain(x, y, coast.Index);
								coastlineHexes.Add(new SPos(x, y));
							} else {
								//Edge hexes should only be set to coastal if adjacent to a non-ocean terrain, otherwise we might have coast right out the boundary of the map
								var pos = new SPos(x, y);
								List<SPos> nList = pos.GetNeighbourList(width, height);
								if (nList.Exists(t => !map.GetTerrain(t).IsSea)) {
									map.SetTerrain(x, y, coast.Index);
									coastlineHexes.Add(new SPos(x, y));
								}
							}
						}
					}
				}
			}

			//Set the ocean hexes adjacent to the coast to coast
			List<SPos> adjacentHexes = SPos.GetAdjacentHexes(coastlineHexes, width, height);
			var newSeaHexes = new List<SPos>();
			// One extra ring of ocean around the first coast becomes coast, so coast is two hexes
			// wide where the ocean allows.
			foreach (SPos hex in adjacentHexes) {
				if (map.GetTerrain(hex) == ocean) {
					map.SetTerrain(hex.X, hex.Y, coast.Index);
					newSeaHexes.Add(hex);
				}
			}

			//Set 3 layers of ocean hexes adjacent to the coast to sea
			int layersOfCoast = 3;
			// Each pass grows outward from the previous ring only; hexes already changed are no
			// longer ocean and stop the spread.
			for (int i = 0; i < layersOfCoast; i++) {
				//Get adjacent hexes and assign new sea
				adjacentHexes = SPos.GetAdjacentHexes(newSeaHexes, width, height);
				newSeaHexes.Clear();
				foreach (SPos hex in adjacentHexes) {
					if (map.GetTerrain(hex) == ocean) {
						map.SetTerrain(hex.X, hex.Y, sea.Index);
						newSeaHexes.Add(hex);
					}
				}
			}
		}

		internal static void ConvertSeaLandMapToLand(ushort[] SeaLandAreaMap, int width, List<SPos> hexes) {
			foreach (SPos hex in hexes) {
				//Flags for land set the first row of bits to 1
				SeaLandAreaMap[hex.Y * width + hex.X] = 1; //1 << 0
			}
		}
	}
}
