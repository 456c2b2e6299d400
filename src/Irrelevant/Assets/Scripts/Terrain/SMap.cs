/*
 * Holds a hex-style grid map as a 2D ushort array, where each cell's low byte indexes
 * TerrainType.AllTypes and bits 8–11 index ClimateType.Types. A map is built empty from
 * dimensions, from big-endian raw bytes plus a MapSaveHelper, from a terrain texture and a climate
 * texture, or from a BinaryFormatter stream holding a MapSaveHelper. Data loaded with ID lists is
 * passed through RemapTerrain, which translates stored indices by ID into the current type lists.
 * Static helpers convert between square coordinates, world positions and the six directions, and
 * odd rows are shifted half a square to the right throughout. SetCurrent publishes one map and
 * copies of its sizes in static fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using UnityEngine;

using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreTypes;
namespace Irrelevant.Assets.Scripts.Terrain
{
	public class SMap
	{
		/// <summary>
		/// Set only by Dispose; nothing in this class reads it or releases the cell array.
		/// </summary>
		public bool Disposed { get; private set; }
		/// <summary>
		/// Low 8 bits of a cell: terrain index, so at most 256 terrain entries can be stored.
		/// </summary>
		const ushort terrainMask = 0x00FF;
		const ushort climateShift = 8;
		/// <summary>
		/// Climate index lives in bits 8–11 (16 values); bits 12–15 are kept as they are by
		/// SetTerrain, SetClimate and RemapTerrain.
		/// </summary>
		const ushort climateMask = 0x0F00;
		/// <summary>
		/// World size of one square; rows are SQUARE_HEIGHT apart on z and odd rows start
		/// SQUARE_WIDTH / 2 further along x.
		/// </summary>
		const float SQUARE_WIDTH = 64f;
		const float SQUARE_HEIGHT = 55.425625f;
		/// <summary>
		/// Serializable record written by SaveMap and read by InitFromStream: size, name, the raw
		/// cell array, and ID lists where position i names the type that stored index i meant when
		/// saved.
		/// </summary>
		[Serializable]
		public class MapSaveHelper
		{
			/// <summary>
			/// terrainData is the map's own array reference, not a copy, so later edits to the map
			/// show through until serialization.
			/// </summary>
			public MapSaveHelper(SMap m)
			{
				terrainData = m.terrainData;
				Width = m.Width;
				Height = m.Height;
				Name = m.Name;
				GetTerrainAndClimateIDs();
			}
			/// <summary>
			/// Field initializers run first and their lists are then replaced; size, name and
			/// terrainData stay at their defaults.
			/// </summary>
			public MapSaveHelper(List<string> terrainIDs, List<string> climateIDs)
			{
				ClimateTypes = climateIDs;
				TerrainBaseTypesIDs = terrainIDs;
			}

			/// <summary>
			/// BinaryFormatter does not run constructors or field initializers on deserialization,
			/// so loaded helpers get their lists from the stream instead.
			/// </summary>
			public MapSaveHelper()
			{
				GetTerrainAndClimateIDs();
			}

			public int Width;
			public int Height;
			public string Name;

			public ushort[,] terrainData;

			/// <summary>
			/// Capacity only; entries are appended by GetTerrainAndClimateIDs.
			/// </summary>
			public List<string> TerrainBaseTypesIDs = new List<string>(TerrainType.AllTypes.Count);
			public List<string> ClimateTypes = new List<string>(ClimateType.Types.Count);
			/// <summary>
			/// Maps each stored terrain index to a position in TerrainType.DefaultTypes by ID, e.g.
			/// if "Sea" was saved at 17 and sits at 12 in DefaultTypes, table[17] = 12; unknown IDs
			/// become OffMapTT.Index.
			/// </summary>
			public int[] GetTerrainTranslationTable()
			{
				int[] table = new int[TerrainBaseTypesIDs.Count];
				for (int i = 0; i < TerrainBaseTypesIDs.Count; i++)
				{
					string id = TerrainBaseTypesIDs[i];
					int idx = TerrainType.DefaultTypes.FindIndex(x => x.ID == id);
					if (idx == -1)
					{
						table[i] = TerrainType.OffMapTT.Index;
					}
					else
					{
						table[i] = idx;
					}
				}
				return table;
			}
			/// <summary>
			/// Same lookup against ClimateType.Types; an unknown climate ID falls back to index 0.
			/// </summary>
			public int[] GetClimateTranslationTable()
			{
				int[] table = new int[ClimateTypes.Count];
				for (int i = 0; i < ClimateTypes.Count; i++)
				{
					string id = ClimateTypes[i];
					int idx = ClimateType.Types.FindIndex(x => x.ID == id);
					if (idx == -1)
					{
						idx = 0;
					}
					table[i] = idx;
				}
				return table;
			}
			/// <summary>
			/// Appends rather than replaces; a derived terrain records its immediate BaseType's ID,
			/// so climate variants of one base share an ID and are re-specialised per climate by
			/// RemapTerrain.
			/// </summary>
			void GetTerrainAndClimateIDs()
			{
				foreach (var tt in TerrainType.AllTypes)
				{
					if (tt.BaseType != null)
					{
						TerrainBaseTypesIDs.Add(tt.BaseType.ID);
					}
					else
					{
						TerrainBaseTypesIDs.Add(tt.ID);
					}
				}
				foreach (var ct in ClimateType.Types)
				{
					ClimateTypes.Add(ct.ID);
				}
			}

			/// <summary>
			/// Supplies fixed ID lists where list position equals stored cell index; IDs repeated
			/// at several positions make all those indices translate to the same default type.
			/// </summary>
			public static MapSaveHelper GetDefaultLegacyHelper()
			{
				List<string> terrainIDs = new List<string>{
					"OffMap", "Unexplored",
					"Dry Plain",
					"Grassland",
					"Fertile Plain",
					"Gentle Hills",
					"Steep Hills",
					"Mountains",
					"Forest",
					"Marsh",
					"Sand",
					"Plateau",
					"Terraced Steep Hills",
					"Terraced Gentle Hills",
					"Farmland",
					"Irrigated Farmland",
					"Coastal",
					"Sea",
					"Ocean",
					"Unnavigable River",
					"Navigable River",

					//Mirrored map types same as plain
					"Mountains",
					"Steep Hills",
					"Gentle Hills",
					"Fertile Plain",
					"Grassland",
					"Marsh",
					"Dry Plain",
					"Plateau",
					"Sand",
					"Forest",
					"Terraced Steep Hills",
					"Terraced Gentle Hills",
					"Farmland",
					"Irrigated Farmland",
					"Coastal",
					"Sea",
					"Ocean",
					"Unnavigable River",
					"Navigable River",

					//Mirrored map types Gentle Hills on top
					"Gentle Hills",
					"Sand",
					"Plateau",
					"Steep Hills",
					"Mountains",
					"Dry Plain",
					"Grassland",
					"Fertile Plain",
					"Forest",
					"Marsh",
					"Terraced Steep Hills",
					"Terraced Gentle Hills",
					"Farmland",
					"Irrigated Farmland",
					"Coastal",
					"Sea",
					"Ocean",
					"Unnavigable River",
					"Navigable River",

					//Mirrored some lower
					"Mountains",
					"Steep Hills",
					"Gentle Hills",
					"Fertile Plain",
					"Marsh",
					"Dry Plain",
					"Grassland",
					"Plateau",
					"Sand",
					"Forest",
					"Terraced Steep Hills",
					"Terraced Gentle Hills",
					"Farmland",
					"Irrigated Farmland",
					"Fertile Plain",
					"Dry Plain",

					//Mirrored lower
					"Grassland",
					"Gentle Hills",
					"Steep Hills",
					"Mountains",
					"Forest",
					"Marsh",
					"Sand",
					"Plateau",
					"Terraced Steep Hills",
					"Terraced Gentle Hills",
					"Farmland",
					"Irrigated Farmland",
					"Coastal",
					"Sea",
					"Ocean",
					"Unnavigable River",
					"Navigable River",

					//Mirrored lower
					"Mountains",
					"Steep Hills",
					"Gentle Hills",
					"Fertile Plain",
					"Marsh",
					"Dry Plain",
					"Grassland",
					"Plateau",
					"Sand",
					"Forest",
					"Terraced Steep Hills",
					"Terraced Gentle Hills",
					"Farmland",
					"Irrigated Farmland",
					"Coastal",
					"Sea",
					"Ocean",
					"Unnavigable River",
					"Navigable River"

				};
				// Only five climate IDs, so only stored climate indices 0–4 have a table entry.
				List<string> climateIDs = new List<string>{
							"Central Asia",
							"Gobi Desert",
							"Northern China",
							"Southern China",
							"Western China",
						};

				return new MapSaveHelper(terrainIDs, climateIDs);
			}
		}

		public const int MAP_VERSION = 1;
		public int Width, Height;
		public int PatchWidth, PatchHeight;
		public string Name = "Unnamed";
		/// <summary>
		/// Indexed [row, column], i.e. [y, x], in every accessor.
		/// </summary>
		ushort[,] terrainData;

		public bool WrapH, WrapV;
		/// <summary>
		/// Set only by SetCurrent; the Cur* values are copies and do not follow later size changes
		/// such as ClipSouth.
		/// </summary>
		public static SMap Current;
		public static int CurWidth, CurHeight, CurPatchWidth, CurPatchHeight;

		/// <summary>
		/// Assigned only by the raw-bytes constructor.
		/// </summary>
		public MapSaveHelper Helper = null;

		/// <summary>
		/// All cells start at zero: terrain index 0 and climate index 0.
		/// </summary>
		public SMap(int width, int height)
		{
			Width = width;
			Height = height;
			WrapH = WrapV = false;
			terrainData = new ushort[height, width];
			SetPatchDimensions();
		}

		/// <summary>
		/// data must hold at least 2 × w × h bytes in the row-major, high-byte-first layout
		/// GetMapDataAsBytes writes; without a helper the indices are used untranslated.
		/// </summary>
		public SMap(string name, int w, int h, byte[] data, MapSaveHelper helper)
		{
			this.Width = w;
			this.Height = h;
			this.Name = name;
			WrapH = WrapV = false;
			SetPatchDimensions();
			terrainData = new ushort[Height, Width];
			FillTerrainDataFromBytes(data);
			this.Helper = helper;
			if (helper != null)
			{
				RemapTerrain(helper);
			}
		}

		/// <summary>
		/// The 16 × 16 zero grid stays in place if loading fails, because the init paths log errors
		/// instead of throwing.
		/// </summary>
		public SMap(string name)
		{
			Width = Height = 16;
			WrapH = WrapV = false;
			terrainData = new ushort[Height, Width];
			// Extension test is case-insensitive; anything else is treated as a Unity Resources
			// path.
			if (name.EndsWith(".bytes", StringComparison.InvariantCultureIgnoreCase) ||
				name.EndsWith(".oemap", StringComparison.InvariantCultureIgnoreCase))
			{
				InitFromFile(name);
			}
			else
			{
				InitFromResource(name);
			}
			// Runs after loading so patch counts use the loaded size.
			SetPatchDimensions();
			Resources.UnloadUnusedAssets();
		}

		/// <summary>
		/// A constructor never yields null, so the default map is used only when MapFileName is
		/// null; a named map that fails to load leaves the 16 × 16 fallback.
		/// </summary>
		internal static void LoadOrCreateForScenario(Scenario scen, string defaultMapName)
		{
			SMap newMap = null;
			if (scen.MapFileName != null)
			{
				string mapPath = "Maps/" + scen.MapFileName;
				newMap = new SMap(mapPath);
			}
			if (newMap == null)
			{
				newMap = new SMap(defaultMapName);
			}
			SMap.SetCurrent(newMap);
		}

		/// <summary>
		/// Prefers a terrain texture plus a texture named resName + " Climate"; if no terrain
		/// texture exists the name is retried as a binary TextAsset.
		/// </summary>
		private void InitFromResource(string resName)
		{
			string climateResName = resName + " Climate";

			Texture2D tex = Resources.Load(resName, typeof(Texture2D)) as Texture2D;
			if (tex == null)
			{
				InitFromBinaryResource(resName);
				return;
			}
			Texture2D climateTex = Resources.Load(climateResName, typeof(Texture2D)) as Texture2D;
			if (tex == null || climateTex == null)
			{
				MyDebug.Assert(tex != null, "Resources", "Map not found " + resName);
				MyDebug.Assert(climateTex != null, "Resources", "Climate map not found " + climateResName);
				MyDebug.Assert(tex != null, "Map not found " + resName);
				MyDebug.Assert(climateTex != null, "Climate map not found " + climateResName);
				return;
			}
			Width = tex.width;
			Height = tex.height;
			WrapH = WrapV = false;
			terrainData = new ushort[Height, Width];
			CreateFromTexture(tex, climateTex);
			// Name is the part after the last '/', e.g. "Maps/Foo" gives "Foo".
			int fnamePos = resName.LastIndexOf("/");
			if (fnamePos != -1)
			{
				Name = resName.Substring(fnamePos + 1);
			}
			else
			{
				Name = resName;
			}
			tex = null;
			climateTex = null;
		}

		/// <summary>
		/// Name is set even if deserialization failed, since InitFromStream catches its own errors.
		/// </summary>
		private void InitFromBinaryResource(string resName)
		{
			MyDebug.Info("Resources", "Loading map from binary resource ");
			TextAsset txt = Resources.Load(resName, typeof(TextAsset)) as TextAsset;
			if (txt == null)
			{
				Debug.LogError("Unable to find text asset for map " + resName);
				MyDebug.Error("Resources", "Unable to find text asset for map " + resName);
				return;
			}
			MemoryStream dataStream = new MemoryStream(txt.bytes);
			InitFromStream(dataStream);
			dataStream.Close();
			int fnamePos = resName.LastIndexOf("/");
			if (fnamePos != -1)
			{
				Name = resName.Substring(fnamePos + 1);
			}
			else
			{
				Name = resName;
			}
		}

		/// <summary>
		/// Restricts deserialization to MapSaveHelper and List&lt;string&gt; (matched by generic
		/// type-name prefix); any other type name throws SerializationException, which
		/// InitFromStream logs.
		/// </summary>
		private sealed class MapSaveBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(MapSaveHelper).FullName)
				{
					return typeof(MapSaveHelper);
				}
				if (typeName.StartsWith("System.Collections.Generic.List`1[[System.String,", StringComparison.Ordinal))
				{
					return typeof(List<string>);
				}
				throw new SerializationException("Unexpected type in map data: " + typeName);
			}
		}

		/// <summary>
		/// On an exception, fields assigned before the failure keep their new values and the rest
		/// keep their old ones.
		/// </summary>
		private void InitFromStream(Stream dataStream)
		{
			try
			{
				BinaryFormatter deserializer = new BinaryFormatter();
				deserializer.Binder = new MapSaveBinder();
				MapSaveHelper helper = (MapSaveHelper)deserializer.Deserialize(dataStream);
				Width = helper.Width;
				Height = helper.Height;
				WrapH = WrapV = false;
				Name = helper.Name;
				// Takes the deserialized array by reference and remaps it in place.
				terrainData = helper.terrainData;
				RemapTerrain(helper);
			}
			catch (Exception e)
			{
				MyDebug.Error("Resources", "Error deserilaizing map " + e.ToString());
				MyDebug.Error("Error deserilaizing map " + e.ToString());
			}
		}


		/// <summary>
		/// For each cell, the climate goes through the climate table, the terrain through the
		/// terrain table to a DefaultTypes position, then that climate's TerrainTypes list picks
		/// the variant whose AllTypes index is stored. Example: 0x0311 with climate 3→2 and terrain
		/// 17→12 becomes (2 &lt;&lt; 8) | Types[2].TerrainTypes[12].Index.
		/// </summary>
		private void RemapTerrain(MapSaveHelper helper)
		{
			int[] terrainTable = helper.GetTerrainTranslationTable();
			int[] climateTable = helper.GetClimateTranslationTable();
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					ushort val = terrainData[y, x];
					int climateIndex = (val & climateMask) >> climateShift;
					int mappedClimate = climateTable[climateIndex];

					int ttIndex = (val & terrainMask);
					int mappedTT = terrainTable[ttIndex];
					mappedTT = ClimateType.Types[mappedClimate].TerrainTypes[mappedTT].Index;

					// Only the terrain and climate bits are cleared, so bits 12–15 survive.
					val = (ushort)(val & ~(climateMask | terrainMask));
					val |= (ushort)(mappedClimate << climateShift | mappedTT);
					terrainData[y, x] = val;

				}
			}
		}

		/// <summary>
		/// Name becomes the file name with extension; the stream is closed whether or not loading
		/// succeeded.
		/// </summary>
		private void InitFromFile(string name)
		{
			FileStream dataStream = null;

			try
			{
				dataStream = File.OpenRead(name);
				InitFromStream(dataStream);
				Name = System.IO.Path.GetFileName(name);
			}
			catch (Exception e)
			{
				MyDebug.Error("Resources", "Error loading map " + name + " " + e.ToString());
				MyDebug.Error("Error loading map " + name + " " + e.ToString());
			}
			finally
			{
				if (dataStream != null)
				{
					dataStream.Close();
				}
			}
		}

		/// <summary>
		/// No bounds check; coordinates outside the array throw IndexOutOfRangeException, so
		/// callers test OnMap first.
		/// </summary>
		internal TerrainType GetTerrain(SPos s)
		{
			return TerrainType.AllTypes[terrainData[s.Y, s.X] & terrainMask];
		}

		internal TerrainType GetTerrain(int x, int y)
		{
			return GetTerrain(new SPos(x, y));
		}

		/// <summary>
		/// Follows BaseType links to the root type.
		/// </summary>
		internal TerrainType GetBaseTerrain(SPos s)
		{
			TerrainType tt = TerrainType.AllTypes[terrainData[s.Y, s.X] & terrainMask];
			while (tt.BaseType != null)
			{
				tt = tt.BaseType;
			}
			return tt;
		}

		/// <summary>
		/// y is the row axis here. Example: x = 100, y = 60 gives row 1 (odd), offset 32, column
		/// floor(68 / 64) = 1; off-map points return OffMapTT.
		/// </summary>
		internal TerrainType GetTerrainForWorldPos(float x, float y)
		{
			int row = (int)Mathf.Floor(y / SQUARE_HEIGHT);
			float offset = (row & 0x01) == 0 ? 0.0f : SQUARE_WIDTH / 2.0f;
			int col = (int)Mathf.Floor((x - offset) / SQUARE_WIDTH);
			if (!OnMap(col, row))
			{
				return TerrainType.OffMapTT;
			}
			return TerrainType.AllTypes[terrainData[row, col] & terrainMask];
		}

		internal ClimateType GetClimate(SPos s)
		{
			int index = (terrainData[s.Y, s.X] & climateMask) >> climateShift;
			return ClimateType.Types[index];
		}

		internal ClimateType GetClimate(int x, int y)
		{
			return GetClimate(new SPos(x, y));
		}

		/// <summary>
		/// Same row and column maths as GetTerrainForWorldPos, but returns null off the map.
		/// </summary>
		internal ClimateType GetClimateForWorldPos(float x, float y)
		{
			int row = (int)Mathf.Floor(y / SQUARE_HEIGHT);
			float offset = (row & 0x01) == 0 ? 0.0f : SQUARE_WIDTH / 2.0f;
			int col = (int)Mathf.Floor((x - offset) / SQUARE_WIDTH);
			if (!OnMap(col, row))
			{
				return null;
			}
			return GetClimate(col, row);
		}

		public bool OnMap(SPos s)
		{
			if (s.X < 0 || s.Y < 0)
			{
				return false;
			}
			if (s.X >= Width || s.Y >= Height)
			{
				return false;
			}
			return true;
		}

		public bool OnMap(int x, int y)
		{
			if (x < 0 || y < 0)
			{
				return false;
			}
			if (x >= Width || y >= Height)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Tests a plain rectangle of Width × SQUARE_WIDTH by Height × SQUARE_HEIGHT against the
		/// vector's x and y components.
		/// </summary>
		public bool OnMap(Vector3 worldPos)
		{
			if (worldPos.x < 0 || worldPos.y < 0)
			{
				return false;
			}
			if (worldPos.x >= SQUARE_WIDTH * Width || worldPos.y >= SQUARE_HEIGHT * Height)
			{
				return false;
			}
			return true;
		}

		public bool IsCoast(SPos p)
		{
			return false;
		}

		public bool IsCoast(int x, int y)
		{
			return false;
		}

		/// <summary>
		/// Rays starting below zero and pointing down, or above zero and pointing up, return (-1,
		/// -1, -1).
		/// </summary>
		public UnityEngine.Vector3 GetRayIntersection(Ray ray)
		{
			if ((ray.direction.y < 0 && ray.origin.y < 0) ||
				 (ray.direction.y > 0 && ray.origin.y > 0))
			{
				return Vector3.one * -1;
			}


			float delta = 0;
			float step = 5;
			Vector3 pos = ray.origin;
			// Jumps straight to the plane of the highest terrain so marching starts near the
			// surface.
			if (pos.y > HeightMapManager.HighestTerrain)
			{
				float dy = pos.y - HeightMapManager.HighestTerrain;
				float scale = -dy / ray.direction.y;
				pos += scale * ray.direction;
			}
			Vector3 lastClear = pos;
			// Marches in steps of 5 off the map; over the map the step is a fifth of the clearance
			// clamped to 1–5, e.g. clearance 20 gives 4 and clearance 2 gives 1. Returns the first
			// sample under the terrain, or the start point if y reaches -2 first.
			while (pos.y > -2.0f)
			{
				SPos s = WorldToSquare(pos.x, pos.z);
				if (OnMap(s))
				{
					float height = HeightMapManager.GetLimitedHeightAtPoint(pos.x, pos.z);
					if (height > pos.y)
					{
						lastClear = pos;
						break;
					}
					step = (pos.y - height) / 5.0f;
					step = Neutronium.Utils.Clamp(step, 1f, 5f);
				}
				delta += step;
				pos += step * ray.direction;
			}
			return lastClear;
		}

		/// <summary>
		/// A miss yields (-1, -1, -1), which WorldToSquare turns into square (-1, -1), off the map.
		/// </summary>
		public SPos GetRayIntersectionSquare(Ray ray)
		{
			Vector3 vecPos = GetRayIntersection(ray);
			SPos pos = WorldToSquare(vecPos.x, vecPos.z);
			return pos;
		}

		/// <summary>
		/// Two bytes per cell, high byte first, row by row, e.g. 0x0311 becomes 0x03, 0x11;
		/// FillTerrainDataFromBytes reads the same layout.
		/// </summary>
		internal byte[] GetMapDataAsBytes()
		{
			byte[] saveBytes = new byte[Width * Height * 2];
			int idx = 0;
			for (int r = 0; r < Height; r++)
			{
				for (int c = 0; c < Width; c++)
				{
					ushort tt = terrainData[r, c];
					saveBytes[idx++] = (byte)((tt >> 8) & 0xFF);
					saveBytes[idx++] = (byte)(tt & 0xFF);
				}
			}
			return saveBytes;
		}

		public override string ToString()
		{
			return Name;
		}

		public void Dispose()
		{
			Disposed = true;
		}
		/// <summary>
		/// Clears the low byte and ORs in t unmasked, so t should be an AllTypes index within
		/// 0–255.
		/// </summary>
		public void SetTerrain(int x, int y, int t)
		{
			ushort tt = terrainData[y, x];
			tt &= unchecked((ushort)~terrainMask);
			tt |= (ushort)t;
			terrainData[y, x] = tt;
		}

		/// <summary>
		/// ct is shifted into bits 8–11 unmasked, so it should be within 0–15.
		/// </summary>
		public void SetClimate(int x, int y, int ct)
		{
			ushort tt = terrainData[y, x];
			tt &= unchecked((ushort)~climateMask);
			tt |= (ushort)(ct << climateShift);
			terrainData[y, x] = tt;
		}

		/// <summary>
		/// t.Index is used as a position in the climate's TerrainTypes list to pick that climate's
		/// variant, and every cell gets the same terrain and climate.
		/// </summary>
		internal void Fill(TerrainType t, ClimateType c)
		{
			var baseType = c.TerrainTypes[t.Index];
			int newT = baseType.Index;
			int newC = c.Index;
			for (int r = 0; r < Height; r++)
			{
				for (int cc = 0; cc < Width; cc++)
				{
					SetTerrain(cc, r, newT);
					SetClimate(cc, r, newC);
				}
			}
		}
		/// <summary>
		/// The helper records the current ID lists so a later load can translate indices; errors
		/// are logged, not thrown.
		/// </summary>
		public void SaveMap(string filepath)
		{
			MapSaveHelper helper = new MapSaveHelper(this);
			BinaryFormatter serializer = new BinaryFormatter();
			FileStream dataStream = null;
			try
			{
				dataStream = File.OpenWrite(filepath);
				serializer.Serialize(dataStream, helper);
			}
			catch (Exception e)
			{
				MyDebug.Error("Resources", "Error saving map to " + filepath + " " + e.ToString());
				MyDebug.Error("Error saving map to " + filepath + " " + e.ToString());
			}
			finally
			{
				if (dataStream != null)
				{
					dataStream.Close();
				}
			}
		}
		/// <summary>
		/// Returns the square's corner on the XZ plane, e.g. (2, 1) gives x = 128 + 32 = 160, z ≈
		/// 55.43.
		/// </summary>
		public static Vector3 SquareToWorld(SPos s)
		{
			Vector3 v = new Vector3(s.X * SQUARE_WIDTH, 0, s.Y * SQUARE_HEIGHT);
			if ((s.Y & 0x01) != 0)
				v.x += (SQUARE_WIDTH / 2.0f);
			return v;
		}

		/// <summary>
		/// Corner plus half a square on both axes, e.g. (2, 1) gives x = 192, z ≈ 83.14.
		/// </summary>
		public static Vector3 SquareCenterToWorld(SPos s)
		{
			Vector3 v = new Vector3(s.X * SQUARE_WIDTH, 0, s.Y * SQUARE_HEIGHT);
			if ((s.Y & 0x01) != 0)
				v.x += (SQUARE_WIDTH / 2.0f);
			v.x += (SQUARE_WIDTH / 2.0f);
			v.z += (SQUARE_HEIGHT / 2.0f);
			return v;
		}

		/// <summary>
		/// (~row) &amp; 1 == 0 means the row is odd, so the half-square shift is removed. Example:
		/// (170, 60) gives row 1, x 138, column 2, so (2, 1).
		/// </summary>
		public static SPos WorldToSquare(float wx, float wz)
		{
			int row = (int)Mathf.Floor(wz / SQUARE_HEIGHT);
			if (((~row) & 0x01) == 0)
				wx -= (SQUARE_WIDTH / 2.0f);

			int col = (int)Mathf.Floor((wx) / SQUARE_WIDTH);
			return new SPos(col, row);
		}

		/// <summary>
		/// Treats the six directions as a cycle where the opposite is three steps on, e.g. value 1
		/// returns 4; this relies on the enum's first six values being in that cyclic order.
		/// </summary>
		public static Direction OppositeDirection(Direction d)
		{
			return (Direction)(((int)d + 3) % 6);
		}

		/// <summary>
		/// Returns the squares touching both of two adjacent squares.
		/// </summary>
		public List<SPos> GetMutualNeighbours(SPos p1, SPos p2)
		{
			List<SPos> n = new List<SPos>();
			if (p1.Y == p2.Y)
			{
				//Horizontally adjacent
				if (p1.X > p2.X)
				{
					SPos tmp = p2;
					p2 = p1;
					p1 = tmp;
				}
				//p1 now on the left of p2
				if ((p2.Y & 0x01) == 1)
				{
					if (p2.Y > 0)
						n.Add(new SPos(p2.X, p2.Y - 1));
					if (p2.Y < (Height - 1))
						n.Add(new SPos(p2.X, p2.Y + 1));
				}
				else
				{
					if (p2.Y > 0)
						n.Add(new SPos(p1.X, p2.Y - 1));
					if (p2.Y < (Height - 1))
						n.Add(new SPos(p1.X, p2.Y + 1));
				}
			}
			else
			{
				//Should be a diagonal adjacency
				if (p1.Y > p2.Y)
				{
					SPos tmp = p2;
					p2 = p1;
					p1 = tmp;
				}
				if (p2.X > p1.X)
				{//Moving right
					n.Add(new SPos(p2.X, p1.Y));
					n.Add(new SPos(p1.X, p2.Y));
				}
				else if (p2.X < p1.X)
				{
					n.Add(new SPos(p2.X, p1.Y));
					n.Add(new SPos(p1.X, p2.Y));
				}
				else
				{
					//x is equal;
					if ((p1.Y & 0x01) == 1)
					{//If 1 then is like moving right
						if (p1.X > 0)
							n.Add(new SPos(p1.X - 1, p1.Y));
						if (p1.X < (Width - 1))
							n.Add(new SPos(p1.X + 1, p2.Y));
					}
					else
					{
						if (p1.X > 0)
							n.Add(new SPos(p1.X - 1, p2.Y));
						if (p1.X < (Width - 1))
							n.Add(new SPos(p1.X + 1, p1.Y));
					}
				}
			}
			return n;
		}

		/// <summary>
		/// Same-row pairs are East or West; otherwise the result depends on p1's row parity and
		/// whether X changes. For example, even-row (3,2) to (3,3) is NorthEast, matching
		/// GetSquareInDirection.
		/// </summary>
		public static Direction GetDirectionBetweenAdjacent(SPos p1, SPos p2)
		{
			MyDebug.Assert(p1.IsAdjacent(p2), "Terrain", "Direction tested for non adjacent squares");
			MyDebug.Assert(p1.IsAdjacent(p2), "Direction tested for non adjacent squares");
			if (p1.Y == p2.Y)
			{
				if (p2.X > p1.X)
					return Direction.East;
				return Direction.West;
			}
			if ((p1.Y & 01) == 0)
			{
				if (p1.X == p2.X)
				{
					if (p1.Y < p2.Y)
						return Direction.NorthEast;
					return Direction.SouthEast;
				}
				else
				{
					if (p1.Y < p2.Y)
						return Direction.First;
					return Direction.SouthWest;
				}
			}
			else
			{
				if (p1.X == p2.X)
				{
					if (p1.Y < p2.Y)
						return Direction.First;
					return Direction.SouthWest;
				}
				else
				{
					if (p1.Y < p2.Y)
						return Direction.NorthEast;
					return Direction.SouthEast;
				}
			}
		}

		/// <summary>
		/// Call after the map's size is final, because the static sizes are copies.
		/// </summary>
		public static void SetCurrent(SMap newMap)
		{
			Current = newMap;
			CurWidth = Current.Width;
			CurHeight = Current.Height;
			CurPatchWidth = newMap.PatchWidth;
			CurPatchHeight = newMap.PatchHeight;
		}

		/// <summary>
		/// Patches are 4 × 4 squares rounded up, e.g. Width 17 gives 5.
		/// </summary>
		private void SetPatchDimensions()
		{
			PatchWidth = Neutronium.Utils.DivideRoundingUp(Width, 4);
			PatchHeight = Neutronium.Utils.DivideRoundingUp(Height, 4);
		}

		/// <summary>
		/// Combines each byte pair high-first (b1 × 256 + b2); data shorter than 2 × Width × Height
		/// throws.
		/// </summary>
		private void FillTerrainDataFromBytes(byte[] data)
		{
			int idx = 0;
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					byte b1 = data[idx++];
					byte b2 = data[idx++];
					ushort tt = (ushort)(b1 * 256 + b2);
					terrainData[y, x] = tt;
				}
			}
		}

		/// <summary>
		/// Assigns runs of 2–9 cells (Random.Range with ints excludes the max) per terrain index,
		/// wrapping back to 1 after the last AllTypes entry and continuing across rows; climate
		/// bits are untouched.
		/// </summary>
		private void CreateRandomTerrain()
		{
			int tIndex = 1;//skip Unexplored
			int runLength = UnityEngine.Random.Range(2, 10);
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					SetTerrain(x, y, tIndex);
					runLength--;
					if (runLength == 0)
					{
						tIndex++;
						if (tIndex == TerrainType.AllTypes.Count)
						{
							tIndex = 1;
						}
						runLength = UnityEngine.Random.Range(2, 10);
					}
				}
			}
		}

		/// <summary>
		/// GetPixels returns rows bottom to top, so y = 0 is the texture's bottom row; the climate
		/// texture is indexed with the terrain width, so it must be at least as large.
		/// </summary>
		private void CreateFromTexture(Texture2D tex, Texture2D climateTex)
		{
			MonoBehaviour.print("Map size " + tex.width + " by " + tex.height);
			MonoBehaviour.print("Climate Map size " + climateTex.width + " by " + climateTex.height);

			Color[] pixels = tex.GetPixels();
			Color[] climatePixels = climateTex.GetPixels();

			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					Color pixColor = pixels[x + y * Width];

					Color climateColor = climatePixels[x + y * Width];
					float minDistance = float.MaxValue;
					ClimateType minType = null;
					// Picks the climate whose MapColor, packed as 0xRRGGBB, has the smallest
					// squared RGB distance; on a tie the earlier entry wins. Example: grey 0.5
					// (127.5) against 0x808080 gives 0.75.
					foreach (var ct in ClimateType.Types)
					{
						int climateValue = ct.MapColor;
						float dr = climateColor.r * 255 - (climateValue >> 16);
						float db = climateColor.g * 255 - ((climateValue >> 8) & 0xff);
						float dg = climateColor.b * 255 - ((climateValue >> 0) & 0xff);
						float distance = dr * dr + db * db + dg * dg;
						if (distance < minDistance)
						{
							minDistance = distance;
							minType = ct;
						}
					}

					minDistance = float.MaxValue;
					TerrainType minTT = null;
					// Terrain is matched the same way against DefaultTypes, skipping off-map
					// types, then converted to the chosen climate's variant.
					foreach (var tt in TerrainType.DefaultTypes)
					{
						if (tt.OffMap) continue;

						int colorValue = tt.MapColor;
						float dr = pixColor.r * 255 - (colorValue >> 16);
						float db = pixColor.g * 255 - ((colorValue >> 8) & 0xff);
						float dg = pixColor.b * 255 - ((colorValue >> 0) & 0xff);
						float distance = dr * dr + db * db + dg * dg;
						if (distance < minDistance)
						{
							minDistance = distance;
							minTT = tt;
						}
					}

					var actualTT = minType.TerrainTypes[minTT.Index];
					MyDebug.Assert(!actualTT.OffMap, "Terrain", minType.ID + " "+ minType.ID + " No Terrain");
					MyDebug.Assert(!actualTT.OffMap, minType.ID + " " + minType.ID + " No Terrain");
					SetTerrain(x, y, actualTT.Index);
					SetClimate(x, y, minType.Index);
				}
			}
		}

		/// <summary>
		/// East and West change only X; the other four depend on row parity. An unrecognised
		/// direction returns pos unchanged, and no bounds check is made.
		/// </summary>
		public static SPos GetSquareInDirection(SPos pos, Direction d)
		{
			if (d == Direction.East)
			{
				return new SPos(pos.X + 1, pos.Y);
			}
			if (d == Direction.West)
			{
				return new SPos(pos.X - 1, pos.Y);
			}
			if (Neutronium.Utils.IsOdd(pos.Y))
			{
				switch (d)
				{
					case Direction.NorthEast:
						return new SPos(pos.X + 1, pos.Y + 1);
					case Direction.First:
						return new SPos(pos.X, pos.Y + 1);
					case Direction.SouthEast:
						return new SPos(pos.X + 1, pos.Y - 1);
					case Direction.SouthWest:
						return new SPos(pos.X, pos.Y - 1);
				}
			}
			else
			{
				switch (d)
				{
					case Direction.NorthEast:
						return new SPos(pos.X, pos.Y + 1);
					case Direction.First:
						return new SPos(pos.X - 1, pos.Y + 1);
					case Direction.SouthEast:
						return new SPos(pos.X, pos.Y - 1);
					case Direction.SouthWest:
						return new SPos(pos.X - 1, pos.Y - 1);
				}
			}
			MyDebug.Assert(false, "Terrain", "Unknown direction " + d);
			MyDebug.Assert(false, "Unknown direction " + d);
			return pos;
		}

		/// <summary>
		/// Returns the edge midpoint as (x, z), offset from the square's corner, e.g. East is
		/// corner + (64, ≈27.71).
		/// </summary>
		private static UnityEngine.Vector2 GetEdgeCenter(SPos p, Direction edge)
		{
			Vector3 wpos = SquareToWorld(p);
			switch (edge)
			{
				case Direction.East:
					wpos.x += SQUARE_WIDTH;
					wpos.z += SQUARE_HEIGHT / 2.0f;
					break;
				case Direction.NorthEast:
					wpos.x += (SQUARE_WIDTH * 0.75f);
					wpos.z += SQUARE_HEIGHT;
					break;
				case Direction.First:
					wpos.x += (SQUARE_WIDTH * 0.25f);
					wpos.z += SQUARE_HEIGHT;
					break;
				case Direction.West:
					wpos.z += SQUARE_HEIGHT / 2.0f;
					break;
				case Direction.SouthEast:
					wpos.x += (SQUARE_WIDTH * 0.75f);
					break;
				case Direction.SouthWest:
					wpos.x += (SQUARE_WIDTH * 0.25f);
					break;
			}
			return new UnityEngine.Vector2(wpos.x, wpos.z);
		}

		/// <summary>
		/// Rows are tested before columns, so corner squares report a row edge; interior squares
		/// give Direction.Num.
		/// </summary>
		private Direction GetMapEdgeSide(SPos p)
		{
			if (p.Y == 0)
			{
				if (p.X == 0)
					return Direction.SouthWest;
				return Direction.SouthEast;
			}
			if (p.Y == (Height - 1))
			{
				if (p.X == 0)
					return Direction.First;
				return Direction.NorthEast;
			}
			if (p.X == 0)
				return Direction.West;
			if (p.X == (Width - 1))
				return Direction.East;
			return Direction.Num;
		}

		private void DBMessage(string p)
		{
			MonoBehaviour.print(p);
		}

		/// <summary>
		/// Drops the first amount rows (lowest y) and shifts the rest down; amount must be between
		/// 0 and Height, and PatchHeight is not recomputed here.
		/// </summary>
		private void ClipSouth(int amount)
		{
			ushort[,] clipped = new ushort[Height - amount, Width];
			for (int r = 0; r < (Height - amount); r++)
			{
				for (int c = 0; c < Width; c++)
				{
					clipped[r, c] = terrainData[r + amount, c];
				}
			}
			terrainData = clipped;
			Height -= amount;
		}
	}
}
