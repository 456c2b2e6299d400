/*
 * Holds shared static state for the strategy map and pushes changes in it out to the rendering and
 * environment systems. That state is the terrain improvements, pending temporary terrain changes,
 * occupied hexes, current season and map display mode. Every terrain edit ends in one of the
 * TerrainChanged overloads, which turn an area into map positions and invalidate the height-map
 * cache and the map patch for each one. Saving hands both terrain lists to the saved game. Loading
 * resets map and game subsystems, takes the lists back, remaps their terrain indices for the map's
 * climates and rebuilds the road mask. LateUpdate uses the MapViewer that Init creates, so Init
 * has to run first.
 */
using System;
using System.Collections.Generic;

// ReSharper disable CheckNamespace
namespace Irrelevant.Assets.Scripts.CoreGame
// ReSharper restore CheckNamespace
{
	using Animation;
	using Avatars;
	using Battle.Projectiles;
	using CoreTypes;
	using Debugging;
	using Environment;
	using Environment.AmbientCreatures;
	using Environment.Effects;
	using GraphicsHelpers;
	using HexMovement;
	using Models;
	using Neutronium;
	using Players;
	using Rules;
	using Serialization;
	using Sound;
	using Terrain;
	using Settlements;
	using UI.HUD;
	using UI;
	using UI.Markers;
	using UnityEngine;

	internal static class GameWorldController
	{
		/// <summary>
		/// Every call to ImplementTerrainImprovement appends here, even repeatedly for one hex; the
		/// entries supply the pre-improvement terrain to RevertHexToPrefarmTerrain and
		/// GetOriginalTerrain, and LoadGame replaces the whole list.
		/// </summary>
		public static List<TerrainImprovement> TerrainImprovements = new List<TerrainImprovement>();
		/// <summary>
		/// Set in Init from the main camera; ChangeSeason swaps its ramp texture only once this is
		/// set, so a season change made before Init skips it.
		/// </summary>
		private static BloomAndColorCorrection m_colorCorrectionFx = null;

		public static SeasonType CurrentSeason = SeasonType.Spring;

		/// <summary>
		/// Any value other than Normal stops ChangeSeason from applying season lighting data.
		/// </summary>
		public static MapDisplayMode CurrentMapDisplayMode = MapDisplayMode.Normal;

		#region Occupied Hexes
		/// <summary>
		/// Guards occupiedHexes for every read and write below; C# locks are re-entrant, so
		/// InitOccupiedHexes can call MarkHexOccupied while already holding it.
		/// </summary>
		private static readonly object occupiedHexLock = new object();
		private static HexMovement.PresenceMap occupiedHexes = new HexMovement.PresenceMap();
		#endregion
		/// <summary>
		/// Grows by every deltaRealTime passed to Update, paused or not, and is saved and restored
		/// with the game.
		/// </summary>
		public static float EllapsedGameTime = 0f;

		/// <summary>
		/// Turns world coordinates into grid positions by dividing x by 64 and y by 55.425625 and
		/// flooring, inclusive at both ends; for example xMin 130 and xMax 200 give columns 2 to 3.
		/// Nothing here clamps the result to the map, and each patch is asserted to exist before it
		/// is invalidated.
		/// </summary>
		public static void TerrainChanged(Rect area)
		{
			int minX = Mathf.FloorToInt(area.xMin / 64f);
			int minY = Mathf.FloorToInt(area.yMin / 55.425625f);
			int maxX = Mathf.FloorToInt(area.xMax / 64f);
			int maxY = Mathf.FloorToInt(area.yMax / 55.425625f);

			for (int y = minY; y <= maxY; y++)
			{
				for (int x = minX; x <= maxX; x++)
				{
					SPos pos = new SPos(x, y);
					HeightMapManager.InvalidateCache(pos);
					MapPatch patch = MapPatch.GetPatch(pos);
					MyDebug.Assert(patch != null, "Attempt to invalidate Null patch");
					patch.Invalidate();
				}
			}
		}
		
		/// <summary>
		/// Widens the area by one position on every side, clamps it to the map, and rounds each
		/// bound down to a multiple of 4 before invalidating every position between the bounds.
		/// </summary>
		public static void TerrainChanged(Neutronium.Rectangle area)
		{
			int miny = Math.Max(0, area.Y - 1);
			int maxy = Math.Min(SMap.Current.Height - 1, area.Bottom + 1);
			int minx = Math.Max(0, area.X - 1);
			int maxx = Math.Min(SMap.Current.Width - 1, area.Right + 1);

			// Integer division truncates, and the clamps above leave only non-negative bounds, so
			// each bound rounds down: 11 becomes 8, while 4 stays 4.
			miny = (miny / 4) * 4;
			maxy = (maxy / 4) * 4;
			minx = (minx / 4) * 4;
			maxx = (maxx / 4) * 4;

			for (int y = miny; y <= maxy; y++)
			{
				for (int x = minx; x <= maxx; x++)
				{
					SPos pos = new SPos(x, y);
					HeightMapManager.InvalidateCache(pos);
					MapPatch patch = MapPatch.GetPatch(pos);
					MyDebug.Assert(patch != null, "Attempt to invalidate Null patch");
					patch.Invalidate();
				}
			}
		}
		
		/// <summary>
		/// Builds the 3x3 block around s and drops any row or column that would leave the map, so a
		/// corner hex yields a 2x2 block; the Rectangle overload then widens and clamps it again.
		/// </summary>
		public static void TerrainChanged(SPos s)
		{
			int minx = s.X;
			int maxx = s.X;
			int miny = s.Y;
			int maxy = s.Y;
			
			if (minx > 0)
				minx--;
			if (maxx < SMap.Current.Width - 1)
				maxx++;
			if (miny > 0)
				miny--;
			if (maxy < SMap.Current.Height - 1)
				maxy++;
			int width = maxx - minx + 1;
			int height = maxy - miny + 1;
			TerrainChanged(new Rectangle(minx, miny, width, height));
		}

		/// <summary>
		/// Covers a square with sides of 2*radius+3 around center, clamped to the map; center (5,5)
		/// with radius 2 gives 2..8 on both axes when the map is at least 9 positions wide.
		/// </summary>
		public static void TerrainChanged(SPos center, int radius)
		{
			int minx = center.X - radius - 1;
			int maxx = center.X + radius + 1;
			int miny = center.Y - radius - 1;
			int maxy = center.Y + radius + 1;

			if (minx < 0)
				minx = 0;
			if (maxx > SMap.CurWidth - 1)
				maxx = SMap.CurWidth - 1;
			if (miny < 0)
				miny = 0;
			if (maxy > SMap.CurHeight - 1)
				maxy = SMap.CurHeight - 1;
			
			int width = maxx - minx + 1;
			int height = maxy - miny + 1;
			TerrainChanged(new Rectangle(minx, miny, width, height));
		}

		/// <summary>
		/// Registers the mesh, then invalidates terrain under its bounds grown by 24 on each side
		/// horizontally and by 20.784609 vertically; width and height grow by twice those amounts,
		/// 48 and 41.569218.
		/// </summary>
		internal static void AddEmbeddedMesh(EmbeddedMesh em)
		{
			EmbeddedMesh.AddEmbeddedMesh(em);
			Rect r = em.Bounds;
			Rect rExpanded = new Rect(r.xMin - 24f,
									  r.yMin - 20.784609f,
									  r.width + 48f,
									  r.height + 41.569218f);
			TerrainChanged(rExpanded);
		}

		/// <summary>
		/// Uses the same expansion as AddEmbeddedMesh, so removing a mesh invalidates the same area
		/// that adding it did.
		/// </summary>
		internal static void RemoveEmbeddedMesh(EmbeddedMesh em)
		{
			EmbeddedMesh.RemoveEmbeddedMesh(em);
			Rect r = em.Bounds;
			Rect rExpanded = new Rect(r.xMin - 24f,
									  r.yMin - 20.784609f,
									  r.width + 48f,
									  r.height + 41.569218f);
			TerrainChanged(rExpanded);
		}

		/// <summary>
		/// Records the improvement and rewrites and invalidates the map only when the terrain type
		/// actually changes. A road is also added to RoadNetwork, and the environment mask is
		/// refreshed for the hex and for every neighbour that is already on the road network.
		/// </summary>
		public static void ImplementTerrainImprovement(Player p, SPos pos, TerrainImprovement.Type impType,
													   TerrainType newTT)
		{
			// Read before SetTerrain so the record keeps the pre-improvement type that later
			// reverts restore.
			TerrainType originalTT = SMap.Current.GetTerrain(pos);
			TerrainImprovement ti = new TerrainImprovement(p, impType, pos, originalTT, newTT);
			TerrainImprovements.Add(ti);
			if (newTT != originalTT)
			{
				SMap.Current.SetTerrain(pos.X, pos.Y, newTT.Index);
				TerrainChanged(pos);
			}

			if (impType == TerrainImprovement.Type.Road)
			{
				RoadNetwork.AddRoad(pos);
				EnvironmentItemMask.UpdateMaskForHex(pos);

				foreach(SPos hex in pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
				{
					if (RoadNetwork.Map[hex])
						EnvironmentItemMask.UpdateMaskForHex(hex);
				}
			}

		}

		/// <summary>
		/// If h has several farm records, the last one in list order wins, because the loop keeps
		/// overwriting t; all of them are then removed. With no farm record the terrain is left as
		/// it is, but the area is still invalidated.
		/// </summary>
		public static void RevertHexToPrefarmTerrain(SPos h)
		{
			TerrainType t = null;
			foreach (TerrainImprovement ti in TerrainImprovements)
			{
				if (ti.Pos == h && ti.ImprovementType == TerrainImprovement.Type.Farm)
				{
					t = ti.OldType;
				}
			}
			TerrainImprovements.RemoveAll((x) => x.Pos == h && x.ImprovementType == TerrainImprovement.Type.Farm);
			if (t != null)
			{
				SMap.Current.SetTerrain(h.X, h.Y, t.Index);
			}
			TerrainChanged(h);
		}

		/// <summary>
		/// Keyed by the position's hash code; IsUnderImprovement checks only whether a key is
		/// present.
		/// </summary>
		private static Dictionary<int, SPos> hexesUnderImprovement = new Dictionary<int, SPos>();

		public static bool IsUnderImprovement(SPos hex)
		{
			int hexHash = hex.GetHashCode();
			return hexesUnderImprovement.ContainsKey(hexHash);
		}

		/// <summary>
		/// With toggle set, the hex is added once and repeat calls are ignored; otherwise it is
		/// removed, and removing an absent hex does nothing.
		/// </summary>
		public static void MarkHexUnderImprovement(SPos hex, bool toggle)
		{
			int hexHash = hex.GetHashCode();

			if (toggle)
			{
				if (!hexesUnderImprovement.ContainsKey(hexHash))
					hexesUnderImprovement.Add(hexHash, hex);
			}
			else
			{
				hexesUnderImprovement.Remove(hexHash);
			}
		}

		/// <summary>
		/// Repeats the road-mask part of ImplementTerrainImprovement for every saved road after a
		/// load; it only reads RoadNetwork.Map and does not add roads to it.
		/// </summary>
		private static void BuildEnvironmentMask()
		{
			// build map of roads, which inhibit environment items.
			foreach (TerrainImprovement ti in TerrainImprovements)
			{
				if (ti.ImprovementType == TerrainImprovement.Type.Road)
				{
					EnvironmentItemMask.UpdateMaskForHex(ti.Pos);

					foreach (SPos hex in ti.Pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
					{
						if (RoadNetwork.Map[hex])
							EnvironmentItemMask.UpdateMaskForHex(hex);
					}
				}
			}
		}

		/// <summary>
		/// Season lighting data is applied only in Normal display mode, while patch invalidation
		/// and the seasonal materials, environment and embedded meshes switch in every mode.
		/// SetMapDisplayMode calls this with CurrentSeason to reapply the season when it returns to
		/// Normal.
		/// </summary>
		public static void ChangeSeason(SeasonType newSeason)
		{
			CurrentSeason = newSeason;

			if (CurrentMapDisplayMode == MapDisplayMode.Normal)
			{
				// ReSharper disable once AccessToStaticMemberViaDerivedType
				SeasonData.Items[(int)newSeason].SetData();
			}

			MapPatch.InvalidateAll();
			SeasonalMaterial.ChangeSeasonAll(newSeason);
			EnvironmentManager.SetSeason(newSeason);
			EmbeddedMesh.ChangeSeasonAll(newSeason);

			if (m_colorCorrectionFx != null)
			{
				// ReSharper disable once AccessToStaticMemberViaDerivedType
				m_colorCorrectionFx.textureRamp = SeasonData.Items[(int)newSeason].ColorCorrectionTexture;
			}
		}

		/// <summary>
		/// Steps to the next enum value and wraps to Spring on reaching Any, so the cycle relies on
		/// the seasons being declared consecutively just before Any.
		/// </summary>
		internal static void MoveSeasonForward()
		{
			SeasonType st = CurrentSeason;
			st++;
			if (st == SeasonType.Any)
				st = SeasonType.Spring;
			ChangeSeason(st);
		}

		public static void ShowCloudsChanged()
		{
			MapPatch.InvalidateAll();
			MapBorder.Regenerate();
		}

		/// <summary>
		/// True only while in game with both fog of war and the cloud layer setting turned on.
		/// </summary>
		public static bool ShouldShowClouds()
		{
			if (!PlayerSettings.FogOfWar || !PlayerSettings.ShowCloudLayer)
				return false;
			if (!GameController.InGame)
				return false;
			return true;
		}

		/// <summary>
		/// Clears the whole height-map cache along with all patches and the border, then re-checks
		/// avatar and sprite-marker visibility for the current player.
		/// </summary>
		public static void FogOfWarChanged()
		{
			HeightMapManager.InvalidateCache();
			MapPatch.InvalidateAll();
			MapBorder.Regenerate();
			VisibilityHelper.CheckAvatarsForPlayerTurn();
			VisibilityHelper.ShowSpriteMarkersForPlayer();
		}

		public static bool ShouldShowFogOfWar()
		{
			if (!PlayerSettings.FogOfWar)
				return false;
			if (!GameController.InGame)
				return false;

			return true;
		}

		/// <summary>
		/// Returns early when the mode is unchanged, so lighting and effects are not reapplied.
		/// Normal restores season data, terrain globals and full-screen effects. Any other mode
		/// sets the object named Directional light to intensity 0.2 and mid grey, sets
		/// _distanceFadeMax to 0 and turns the effects off.
		/// </summary>
		public static void SetMapDisplayMode(MapDisplayMode newMode)
		{
			if (newMode == CurrentMapDisplayMode)
				return;

			CurrentMapDisplayMode = newMode;
			if (newMode == MapDisplayMode.Normal)
			{
				// restore season to current session.
				ChangeSeason(CurrentSeason);
				TerrainGlobalSettings.Instance.SetAll();
				EnableFullScreenEffects(true);
			}
			else
			{
				// disable season.
				MapPatch.InvalidateAll();
				GameObject goLight = GameObject.Find("Directional light");
				Light lamp = goLight.light;
				lamp.intensity = 0.2f;
				lamp.color = new Color(0.5f, 0.5f, 0.5f);
				Shader.SetGlobalFloat("_distanceFadeMax", 0f);
				EnableFullScreenEffects(false);
			}
		}


		/// <summary>
		/// Looks the component up on the main camera on every call rather than using
		/// m_colorCorrectionFx; a missing component trips the assert and is otherwise skipped.
		/// </summary>
		public static void EnableFullScreenEffects(bool toggle)
		{
			BloomAndColorCorrection bacc = Camera.main.gameObject.GetComponent<BloomAndColorCorrection>();
			MyDebug.Assert(bacc != null, "Terrain", "Color Correction Effect not found");

			if (bacc != null)
			{
				bacc.enabled = toggle;
			}
		}

		#region Occupied Hexes
		/// <summary>
		/// Resets the presence map for a newly set map; InitForNewMap calls this.
		/// </summary>
		public static void InitOccupiedHexesForMap()
		{
			lock (occupiedHexLock)
			{
				occupiedHexes.InitForNewMap();
			}
		}

		public static void ClearOccupiedHexes()
		{
			lock (occupiedHexLock)
			{
				occupiedHexes.Clear();
			}
		}

		/// <summary>
		/// Rebuilds occupancy from scratch by marking each stack's last map position. For the
		/// execution phase it also marks every TurnPath hex of each stack that has a HexPath.
		/// </summary>
		public static void InitOccupiedHexes(bool forExecutionPhase)
		{
			ClearOccupiedHexes();
			lock (occupiedHexLock)
			{
				foreach (UnitStack st in UnitStack.Stacks)
				{
					MarkHexOccupied(st.LastMapPos);
					// when showing the planning phase after order execution, we don't mark the 
					// hexes along the path as occupied, since we want to allow player to replan
					// (and units will slow down on the hexes before the end anyway).
					if (forExecutionPhase && st.HexPath != null)
					{
						if (st.TurnPath != null)
						{
							foreach (SPos p in st.TurnPath)
								MarkHexOccupied(p);
						}
					}
				}
			}
		}

		/// <summary>
		/// Also queues a delayed patch invalidation for p, so a change in occupancy reaches the map
		/// display.
		/// </summary>
		public static void MarkHexOccupied(SPos p)
		{
			lock (occupiedHexLock)
			{
				occupiedHexes[p] = true;
				MapPatch.InvalidateDelayed(p);
			}
		}

		/// <summary>
		/// Off-map positions count as unoccupied and are never used to index the presence map.
		/// </summary>
		public static bool HexIsOccupied(SPos p)
		{
			lock (occupiedHexLock)
			{
				if (!SMap.Current.OnMap(p))
					return false;
				if (occupiedHexes[p])
					return true;
				return false;
			}
		}
		#endregion
		/// <summary>
		/// Pending reverts; UpdateForNewTurn applies and drops each one once its RevertTurn is
		/// reached, and the list is saved and loaded with the game.
		/// </summary>
		public static List<TemporaryTerrainChange> temporaryTerrainChanges = new List<TemporaryTerrainChange>();

		/// <summary>
		/// Applies every change whose RevertTurn is at or before the current turn, then removes
		/// exactly those using the same test. The removal comes after the loop because a List can't
		/// be changed while it is being enumerated. For example, on turn 7 changes due on turns 5
		/// and 7 revert, and one due on turn 8 stays.
		/// </summary>
		private static void UpdateTemporaryTerrainChanges()
		{
			foreach(TemporaryTerrainChange ttc in temporaryTerrainChanges)
			{
				if (ttc.RevertTurn <= GameController.CurrentTurn)
				{
					SMap.Current.SetTerrain(ttc.Position.X, ttc.Position.Y, ttc.RevertToIndex);
					TerrainChanged(ttc.Position);
				}
			}
			temporaryTerrainChanges.RemoveAll(x => x.RevertTurn <= GameController.CurrentTurn);
		}

		/// <summary>
		/// RevertToIndex is the terrain written back when the change expires, and OriginalTypeIndex
		/// is the terrain present just before the change, which GetOriginalTerrain reads. Both are
		/// TerrainType.AllTypes indices that are remapped for the map's climates on load.
		/// </summary>
		public class TemporaryTerrainChange
		{
			public SPos Position;
			public int RevertToIndex;
			public int OriginalTypeIndex;
			public int RevertTurn;

			public TemporaryTerrainChange(SPos pos, TerrainType current, TerrainType changeTo, int turn)
			{
				Position = pos;
				RevertToIndex = changeTo.Index;
				RevertTurn = turn;
				OriginalTypeIndex = current.Index;
			}

			private TemporaryTerrainChange() { }
		}

		/// <summary>
		/// Chooses what the hex returns to. With revertToUnmodifiedType it is the type from before
		/// any improvement or temporary change. Otherwise it is the revert target of a pending
		/// change that expires no later than revertTurn, or else the current terrain. Example: a
		/// Forest hex has a pending revert to Grass at turn 5, and a new change reverting at turn 8
		/// drops that entry and restores Grass at turn 8.
		/// </summary>
		public static void MakeTemporaryTerrainChange(SPos pos, TerrainType newType, int revertTurn, bool revertToUnmodifiedType)
		{
			// make sure there are no existing changes for this pos.
			TemporaryTerrainChange existing = temporaryTerrainChanges.Find(x => x.Position == pos);
			if (existing != null && existing.RevertTurn <= revertTurn)
			{
				temporaryTerrainChanges.Remove(existing);
			}

			TerrainType unmodifiedRevert;
			if (!revertToUnmodifiedType)
			{
				if (existing != null && existing.RevertTurn <= revertTurn)
				{
					unmodifiedRevert = TerrainType.AllTypes[existing.RevertToIndex];
				}
				else
				{
					unmodifiedRevert = SMap.Current.GetTerrain(pos);
				}
			}
			else
			{
				unmodifiedRevert = GetOriginalTerrain(pos);
			}
			
			// Read after the revert target is chosen and before SetTerrain, so OriginalTypeIndex
			// holds the terrain as it was just before this change.
			TerrainType current = SMap.Current.GetTerrain(pos);
			temporaryTerrainChanges.Add(new TemporaryTerrainChange(pos, current, unmodifiedRevert, revertTurn));
			SMap.Current.SetTerrain(pos.X, pos.Y, newType.Index);

			TerrainChanged(pos);
		}

		/// <summary>
		/// Tries the first improvement record for the hex, then the stored original of the first
		/// temporary change for it, and falls back to the present terrain.
		/// </summary>
		private static TerrainType GetOriginalTerrain(SPos pos)
		{
			// Check terrain improvements.
			TerrainImprovement existing = TerrainImprovements.Find(x => x.Pos == pos);
			if (existing != null)
			{
				return existing.OldType;
			}

			// Check the temporary terrain changes; otherwise the current terrain is the original one.
			TemporaryTerrainChange existingTTC = temporaryTerrainChanges.Find(x => x.Position == pos);
			if (existingTTC != null)
			{
				return TerrainType.AllTypes[existingTTC.OriginalTypeIndex];
			}

			return SMap.Current.GetTerrain(pos);
		}

		public static bool TerrainIsTemporarilyChanged(SPos pos)
		{
			return temporaryTerrainChanges.Exists((x) => x.Position == pos);
		}

		/// <summary>
		/// Assigns the live lists themselves, so the saved game and this controller refer to the
		/// same List objects.
		/// </summary>
		public static void SaveGame(SavedGame sg)
		{
			sg.CurrentSeason = CurrentSeason;
			sg.EllapsedGameTime = EllapsedGameTime;

			sg.TerrainImprovements = TerrainImprovements;
			sg.TemporaryTerrainChanges = temporaryTerrainChanges;
		}

		/// <summary>
		/// Order matters here. The map is made current before InitForNewMap reads SMap.Current, and
		/// subsystems are cleared before the saved state is loaded into them. The terrain lists are
		/// taken from sg only after ClearForNewGame has emptied the previous ones, and their
		/// indices are remapped before the road mask is rebuilt.
		/// </summary>
		public static bool LoadGame(SavedGame sg)
		{
			SMap strategyMap = sg.StrategyMap;
			SMap.SetCurrent(strategyMap);
			GameController.ResetForNewGame();
			InitForNewMap(sg.CurrentSeason);
			ClearForNewGame();

			sg.LoadGameState();
			GameController.LoadGame(sg);

			InitForNewGame();

			EllapsedGameTime = sg.EllapsedGameTime;
			TerrainImprovements = sg.TerrainImprovements;
			// A saved game without these lists loads as empty lists, so later code can enumerate
			// them.
			if(TerrainImprovements == null)
			{
				TerrainImprovements = new List<TerrainImprovement>();
			}
			temporaryTerrainChanges = sg.TemporaryTerrainChanges;
			if(temporaryTerrainChanges == null)
			{
				temporaryTerrainChanges = new List<TemporaryTerrainChange>();
			}
			ConvertSavedTerrainIndices(sg);
			BuildEnvironmentMask();

			return true; // success
		}

		private static void ConvertSavedTerrainIndices(SavedGame sg)
		{
			// We only store the terrain type when we store a terrain modification, because the climate will always be the same.
			// When loading the game we first need to convert both the single terrain indices to the equivalent for the new climate.
			// Theoretically then we would need to call TerrainChanged on every changed terrain type, but as we are loading a game
			// any unloaded patches will already be invalid.
			SMap.MapSaveHelper helper = sg.StrategyMap.Helper;
			int[] translationTable = helper.GetTerrainTranslationTable();

			// Terrain Improvements.
			foreach (TerrainImprovement ti in TerrainImprovements)
			{
				ClimateType climate = sg.StrategyMap.GetClimate(ti.Pos);
				// Each stored index goes through the saved map's translation table to a terrain
				// type; that type's ID and the hex's climate ID then give the matching type's
				// index.
				TerrainType oldSavedType = TerrainType.AllTypes[translationTable[ti._oldTypeIndex]];
				ti._oldTypeIndex =
					TerrainType.GetTerrainTypeFromID(oldSavedType.ID, climate.ID).Index;
				TerrainType newSavedType = TerrainType.AllTypes[translationTable[ti._newTypeIndex]];
				ti._newTypeIndex =
					TerrainType.GetTerrainTypeFromID(newSavedType.ID, climate.ID).Index;
			}

			// Temporary Terrain Changes.
			foreach (TemporaryTerrainChange ttc in temporaryTerrainChanges)
			{
				ClimateType climate = sg.StrategyMap.GetClimate(ttc.Position);
				TerrainType oldSavedType = TerrainType.AllTypes[translationTable[ttc.OriginalTypeIndex]];
				ttc.OriginalTypeIndex =
					TerrainType.GetTerrainTypeFromID(oldSavedType.ID, climate.ID).Index;
				TerrainType newSavedType = TerrainType.AllTypes[translationTable[ttc.RevertToIndex]];
				ttc.RevertToIndex =
					TerrainType.GetTerrainTypeFromID(newSavedType.ID, climate.ID).Index;
			}
		}

		/// <summary>
		/// Marks as human the player whose faction ID matches, or the first player if none does, so
		/// at least one faction must exist. The camera goes to that player's home position unless
		/// the scenario supplies a look-at target, in which case its square, facing and distance
		/// are used instead.
		/// </summary>
		public static void InitOnScenarioAndMapLoaded(SeasonType startSeason, string playerFactionID, DifficultyLevel difficulty)
		{
			Scenario currentScenario = Scenario.Current;
			GameController.ResetForNewGame();

			InitForNewMap(startSeason);

			GameData.SetCurrentFromScenario(currentScenario);
			GameData.Current.DifficultyLevel = difficulty;
			ClearForNewGame();
			
			ObjectEditor.CreateScenarioObjects(currentScenario);
			currentScenario.CreateResources();

			Scenario.CreateAllFactions(currentScenario, true);

			int playerIndex = Player.Players.FindIndex(x => x.Faction.ID == playerFactionID);
			if (playerIndex == -1)
				playerIndex = 0;
			Player.Players[playerIndex].IsHuman = true;

			InitForNewGame();

			MapEncounterInstance.GenerateRandom();

			if (currentScenario.CameraLookAt == null)
			{
				PointCameraAtHomePositionForPlayer(Player.Players[playerIndex], true);
			}
			else
			{
				Vector3 lookAt = SMap.SquareCenterToWorld(currentScenario.CameraLookAt.TargetSquare);
				Vector2 facingDir = GameUtils.FacingToVec2(currentScenario.CameraLookAt.Facing);
				CameraController.Instance.LookAt(lookAt, new Vector3(facingDir.x, 0, facingDir.y),
					currentScenario.CameraLookAt.Distance, true);
			}
		}

		public static void Init()
		{
			// Create MapView (must do before creating cameras...)
			MapViewer mapView = new MapViewer();
			MapViewer.current = mapView;
			// Cached here so that ChangeSeason can set the ramp texture; GameController.SetInGame
			// below is what the fog and cloud checks later test.
			m_colorCorrectionFx = Camera.main.GetComponent<BloomAndColorCorrection>();

			MapPatch.SetGridEnabled(PlayerSettings.Instance.showHexGrid);

			MapPatch.SetBordersEnabled(true);
			MapPatch.SetRoadsEnabled(true);
			MapPatch.SetTradeRoutesEnabled(true);

			EnvironmentManager.Init(Camera.main);

			// ReSharper disable AccessToStaticMemberViaDerivedType
			TerrainGlobalSettings tgs = TerrainGlobalSettings.Instance;
			HeightMapManager.Init(tgs.HeightMapScale, tgs.WaterLevel, tgs.DefaultLandHeight);
			AmbientManager.Init();

			// prepare the terrain texture material.
			TMatManager.Init();
			PatchBufferManager.Init();

			GameController.SetInGame();
			ShaderHelper.Init();
		}

		/// <summary>
		/// Reads SMap.Current, so the new map must already be current; the start season is applied
		/// before the per-map managers are set up.
		/// </summary>
		public static void InitForNewMap(SeasonType startSeason)
		{
			EmbeddedMesh.ClearAll();
			SMap currentMap = SMap.Current;
			ChangeSeason(startSeason);

			InitOccupiedHexesForMap();
			HeightMapManager.SetMap(currentMap);
			
			MapPatch.InitForMap(currentMap);
			MapBorder.InitForMap(currentMap);
			HexMovePath.InitForNewMap(currentMap);
			EnvironmentItemMask.InitForNewMap();
			MapResourceInstance.ClearForNewMap();
			MapEncounterInstance.ClearForNewMap();

			CameraController.Instance.OnNewMap();
		}

		/// <summary>
		/// Empties game-level state and leaves per-map setup alone; both callers here run it after
		/// InitForNewMap.
		/// </summary>
		public static void ClearForNewGame()
		{
			TerrainImprovements.Clear();
			temporaryTerrainChanges.Clear();
			EmbeddedMesh.ClearAll();

			SoldierModelManager.InitForGame();
			AnimationManager.InitForGame();
			StackUIManager.InitForNewGame();
			ControlMap.InitForNewGame();
			TradeRoute.ClearForNewGame();
			RoadNetwork.ClearForNewGame();
			ProjectileManager.ClearForNewGame();
			Leader.ClearForNewGame();
			SpriteMarkerManager.RemoveAll();
			Irrelevant.Assets.Scripts.UI.Markers.MarkerManager.ClearAllPaths();
			SoundHelper.ClearForNewGame();
			NameSet.ClearAll();
			Banners.ClearForNewGame();
		}

		public static void InitForNewGame()
		{
			SoldierSpriteManager.InitForGame();
			// Built for the planning phase, so only each stack's last position is marked.
			InitOccupiedHexes(false);
		}

		internal static void OnNumberOFPlayersChanged()
		{
			SoldierSpriteManager.OnNumberOfPlayersChanged();

			// Create message indicators after players have been created because
			// their colors are used to create the indicators.
			foreach (Player p in Player.Players)
			{
				p.OnPlayerAdded();
			}
		}

		/// <summary>
		/// While paused, time still accumulates and views still update; only projectiles stop, and
		/// animations get a zero delta, which the comment below says clears the changed bitfields.
		/// </summary>
		public static void Update(float deltaRealTime)
		{
			EllapsedGameTime += deltaRealTime;

			EnvironmentManager.Update();
			AmbientManager.Update(deltaRealTime);

			StackAvatar.UpdateAllViews(deltaRealTime);
			SettlementAvatar.UpdateAllViews(deltaRealTime);
			ExtBuildingAvatar.UpdateAllViews(deltaRealTime);
			SoldierModelManager.Update();
			SoldierSpriteManager.Update(deltaRealTime);
			// projectiles are not updated while the game is paused.
			if (!GameController.IsPaused)
			{
				ProjectileManager.GraphicalUpdate(deltaRealTime);
			}
			CloudLayerHelper.Update(Camera.main, deltaRealTime);

			MarkerManager.Update(deltaRealTime);

			OneShotEffectManager.Update();
			SoundHelper.UpdateDynamicSounds();

			// Reapplies the season's shader lighting globals every frame, whatever the display
			// mode.
			SeasonData.Items[(int)CurrentSeason].SetShaderLightingGlobals();

			if (GameController.IsPaused)
			{
				// clear out the list of "changed" bitfields.
				AnimationManager.BeginUpdateAnimations(0.0f);
			}
			else
			{
				AnimationManager.BeginUpdateAnimations(deltaRealTime);
			}
		}
		
		public static void LateUpdate()
		{
			MapViewer.current.UpdateView();
			ShaderHelper.SetGlobalShaderProperties();
		}

		public static void UpdateForNewTurn()
		{
			// Expires the temporary terrain changes whose revert turn has been reached.
			UpdateTemporaryTerrainChanges();
		}

		/// <summary>
		/// Useful for testing or for cases where we want to point to a capital/main army
		/// quickly.
		/// </summary>
		public static void PointCameraAtHomePositionForPlayer(Player p, bool instant)
		{
			// Uses the capital first, then the stack of the highest-ranked leader's bodyguard,
			// then the world origin; the camera always faces +Z from a distance of 300.
			Vector3 lookPos = Vector3.zero;
			if (p.Capital != null)
			{
				lookPos = p.Capital.WorldPos;
			}
			else
			{
				Leader leader = Leader.GetHighestRankedLeader(p);
				if (leader != null && leader.BodyguardUnit.Stack != null)
				{
					lookPos = leader.BodyguardUnit.Stack.WorldPos;
				}
			}

			CameraController.Instance.LookAt(lookPos, Vector3.forward, 300f, instant);
		}
	}
}
