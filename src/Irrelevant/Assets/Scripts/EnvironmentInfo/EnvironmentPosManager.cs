/*
 * Turns placement-dot images, loaded by CDotImgManager into dotDict and keyed by map name and then
 * dot colour, into terrain UV positions that fall inside one map square. The square's two corners
 * are mapped to UVs through TMatManager or HeightMapManager. Both are then shifted down by the
 * first corner's whole-tile part and tested against each dot, with wrap-around past 1. The offset
 * is added back to the hits. Load must run before any lookup, because every query reads dotDict;
 * the two console commands from RegisterCommands build on these queries.
 */
using UnityEngine;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.DotManager;
using Irrelevant.Assets.Scripts.DotInfo;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.EnvironmentInfo
{

    public static class EnvironmentPosManager
    {
        public static float[] m_uvInfo;
        /// <summary>
        /// Default dot data path, set by the static constructor from PathConfigManager and used
        /// whenever Load gets a null or empty name.
        /// </summary>
        public static string m_filepath;

        static EnvironmentPosManager()
        {
            m_filepath = string.Empty;
            m_filepath = PathConfigManager.GetEnvPosResourcePath("DotInfo");
        }
        public static void Load()
        {
            Load(m_filepath);
        }
        /// <summary>
        /// A null or empty name falls back to m_filepath; the loading itself, and the filling of
        /// dotDict, is done by CDotImgManager.
        /// </summary>
        public static void Load(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                filename = m_filepath;
            }
            Debug.Log("Loading placement data: " + filename);
            CDotImgManager.Load(filename);
        }
        /// <summary>
        /// Returns each dot of the given colour in the named map whose UV lies in the box from
        /// topLeft to bottomRight, inclusive on all sides. An unknown map or colour logs a warning
        /// and yields an empty array, not null. The while loop runs once, so those checks can break
        /// out to the single return.
        /// </summary>
        public static Vector2[] GetDotUVs(string texname, Color color, Vector2 topLeft, Vector2 bottomRight)
        {
            var sol = new List<Vector2>();
            while (true)
            {

                if (!CDotImgManager.dotDict.ContainsKey(texname))
                {
                    Debug.LogWarning("[EnvironmentInfo] EnvironmentPosManager.GetDotPositions: Invalid texture name - " + texname);
                    break;
                }
                DotColorDict dcdict = CDotImgManager.dotDict[texname];
                if (!dcdict.ContainsKey(color))
                {
                    Debug.LogWarning("[EnvironmentInfo] EnvironmentPosManager.GetDotPositions: Invalid dot color - " + color);
                    break;
                }
                List<CDot> dotlist = dcdict[color];

                // Pixel indices become UVs by dividing by the texture size: with texSize 512, a
                // dot at row 256 gives x = 0.5. Row scales the x axis and col the y axis.
                var step = new Vector2(1f / dcdict.texSize.x, 1f / dcdict.texSize.y);
                for (int i = 0; i < dotlist.Count; i++)
                {
                    var cdot = new Vector2(dotlist[i].row * step.x, dotlist[i].col * step.y);
                    // When the box runs past 1 on an axis it straddles the texture edge, so dots
                    // before topLeft are moved up one tile and compared in the extended range.
                    // Example: box x from 0.9 to 1.1; a dot at 0.05 becomes 1.05 and is kept, and
                    // the returned UV is 1.05, not 0.05.
                    if (bottomRight.x > 1f && cdot.x < topLeft.x)
                    {
                        cdot.x += 1;
                    }
                    if (bottomRight.y > 1f && cdot.y < topLeft.y)
                    {
                        cdot.y += 1;
                    }
                    if (cdot.x >= topLeft.x && cdot.x <= bottomRight.x
                        && cdot.y >= topLeft.y && cdot.y <= bottomRight.y)
                        sol.Add(cdot);
                }
                break;
            }
            return sol.ToArray();
        }
        /// <summary>
        /// Same lookup and wrap-around test as GetDotUVs, but it stops at the first dot inside the
        /// box and builds no list; a missing map or colour logs a warning and gives false.
        /// </summary>
        public static bool HasAnyDotUVs(string texname, Color color, Vector2 topLeft, Vector2 bottomRight)
        {
            if (!CDotImgManager.dotDict.ContainsKey(texname))
            {
                Debug.LogWarning("[EnvironmentInfo] EnvironmentPosManager.GetDotPositions: Invalid texture name - " + texname);
                return false;
            }
            DotColorDict dcdict = CDotImgManager.dotDict[texname];
            if (!dcdict.ContainsKey(color))
            {
                Debug.LogWarning("[EnvironmentInfo] EnvironmentPosManager.GetDotPositions: Invalid dot color - " + color);
                return false;
            }
            List<CDot> dotlist = dcdict[color];

            var step = new Vector2(1f / dcdict.texSize.x, 1f / dcdict.texSize.y);
            for (int i = 0; i < dotlist.Count; i++)
            {
                var cdot = new Vector2(dotlist[i].row * step.x, dotlist[i].col * step.y);
                if (bottomRight.x > 1f && cdot.x < topLeft.x)
                {
                    cdot.x += 1;
                }
                if (bottomRight.y > 1f && cdot.y < topLeft.y)
                {
                    cdot.y += 1;
                }
                if (cdot.x >= topLeft.x && cdot.x <= bottomRight.x
                    && cdot.y >= topLeft.y && cdot.y <= bottomRight.y)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up the texture width for the terrain material by index and delegates; the index
        /// must be valid for TMatManager.TextureWidths.
        /// </summary>
        public static Vector2[] GetPlacementDotsForTextureSquare(string mapName, Color dotColor, int terrainMatIndex, Vector3 topLeft)
        {
            float textureWidth = TMatManager.TextureWidths[terrainMatIndex];
            return GetPlacementDotsForTextureSquare(mapName, dotColor, topLeft, textureWidth);
        }
        public static Vector2[] GetPlacementDotsForTextureSquare(string mapName, Color dotColor, Vector3 topLeft, float textureWidth)
        {
            // The square spans 64 world units in x and 55.425625 in z from its top-left corner;
            // both corners are turned into UVs of the tiled terrain texture.
            Vector2[] validTexCoords = new Vector2[2];
            validTexCoords[0] = TMatManager.GetTerrainUVForWorldPos(textureWidth, topLeft.x, topLeft.z);
            validTexCoords[1] = TMatManager.GetTerrainUVForWorldPos(textureWidth, topLeft.x + 64f, topLeft.z + 55.425625f);

            // Casting to int drops the first corner's whole-tile part, so after subtraction the
            // box starts inside the first tile while the far corner may pass 1. Example: corners
            // (3.9, 2.2) and (4.1, 2.4) give offset (3, 2) and box (0.9, 0.2)-(1.1, 0.4), which
            // triggers the wrap in GetDotUVs.
            Vector2 uvOffset = new Vector2();
            uvOffset.x = (int)validTexCoords[0].x;
            uvOffset.y = (int)validTexCoords[0].y;

            for (int i = 0; i < 2; i++)
                validTexCoords[i] -= uvOffset;
            return GetDotsWithinUVRange(mapName, ref dotColor, validTexCoords, uvOffset);
        }
        /// <summary>
        /// Same corner and offset steps as the texture version, but the UVs come from the heightmap
        /// chosen by hmIndex.
        /// </summary>
        public static Vector2[] GetPlacementDotsForHeightmapSquare(string mapName, Color dotColor, Vector3 topLeft, int hmIndex)
        {
            Vector2[] validTexCoords = new Vector2[2];
            validTexCoords[0] = HeightMapManager.GetTerrainUVForWorldPos(hmIndex, topLeft.x, topLeft.z);
            validTexCoords[1] = HeightMapManager.GetTerrainUVForWorldPos(hmIndex, topLeft.x + 64f, topLeft.z + 55.425625f);

            Vector2 uvOffset = new Vector2();
            uvOffset.x = (int)validTexCoords[0].x;
            uvOffset.y = (int)validTexCoords[0].y;

            for (int i = 0; i < 2; i++)
                validTexCoords[i] -= uvOffset;
            return GetDotsWithinUVRange(mapName, ref dotColor, validTexCoords, uvOffset);
        }
        /// <summary>
        /// Converts the square to its world top-left, builds the same shifted UV box and asks
        /// HasAnyDotUVs. The offset is not added back, because only a yes or no is needed.
        /// </summary>
        public static bool HasHeightmapPlacementDot(string mapName, Color dotColor, SPos square, int heightMapIndex)
        {
            var topLeft = SMap.SquareToWorld(square);
            Vector2[] validTexCoords = new Vector2[2];
            validTexCoords[0] = HeightMapManager.GetTerrainUVForWorldPos(heightMapIndex, topLeft.x, topLeft.z);
            validTexCoords[1] = HeightMapManager.GetTerrainUVForWorldPos(heightMapIndex, topLeft.x + 64f, topLeft.z + 55.425625f);

            Vector2 uvOffset = new Vector2();
            uvOffset.x = (int)validTexCoords[0].x;
            uvOffset.y = (int)validTexCoords[0].y;

            for (int i = 0; i < 2; i++)
                validTexCoords[i] -= uvOffset;
            return HasAnyDotUVs(mapName, dotColor, validTexCoords[0], validTexCoords[1]);
        }
        /// <summary>
        /// Adds the whole-tile offset back to each hit, so results share the UV space of the
        /// original corners. Any exception is logged and null is returned instead of an array;
        /// dotColor is only read despite the ref.
        /// </summary>
        private static Vector2[] GetDotsWithinUVRange(string mapName, ref Color dotColor, Vector2[] validTexCoords, Vector2 uvOffset)
        {
            Vector2[] dots = null;
            try
            {
                dots = EnvironmentPosManager.GetDotUVs(mapName, dotColor, validTexCoords[0], validTexCoords[1]);
                for (int i = 0; i < dots.Length; i++)
                    dots[i] += uvOffset;
            }
            catch (System.Exception e)
            {
                Debug.LogError("Unhandle exception: " + e);
            }
            return dots;
        }
        public static void RegisterCommands()
        {
            CommandManager.AddCommand("PutBuildingOnPlacementDots", "Put a building prefab on all all external placement dots\nUsage PutBuildingOnPlacementDots BuildingType R G B", PutBuildingOnPlacementDots);
            CommandManager.AddCommand("PlacementMapInfo", "Show info about a placment map\nUsage PlacementMapInfo MapName", PlacementMapInfo);
        }
        /// <summary>
        /// Reads a building name and then a colour, each reader consuming its part of args through
        /// ref. For every map square whose terrain has an external placement map and a dot of that
        /// colour, it places one prefab in the first architectural style at the first dot only. The
        /// dot's UV is turned back into a world position through the square's heightmap, and its
        /// height is replaced with the terrain height at that point.
        /// </summary>
        static bool PutBuildingOnPlacementDots(string args, out string msg)
        {
            BuildingType buildingType;
            if (!CommandManager.TryReadBuildingName(ref args, out buildingType))
            {
                msg = "Unknown Building Name";
                return false;
            }
            Color dotColor;
            if (!CommandManager.TryReadColor(ref args, out dotColor))
            {
                msg = "Invalid Color";
                return false;
            }
            int exteriorPlacementsMade = 0;
            var bgo = buildingType.GetPrefab(ArchitecturalStyle.Styles[0]);
            var sm = SMap.Current;
            for (int y = 0; y < sm.Height; y++)
            {
                for (int x = 0; x < sm.Width; x++)
                {
                    var terr = sm.GetTerrain(x, y);
                    if (terr.ExternalPlacementMapName == null)
                        continue;
                    var sp = new SPos(x, y);
                    if (HasHeightmapPlacementDot(terr.ExternalPlacementMapName, dotColor, sp, terr.HeightmapIndex))
                    {
                        var topLeftPos = SMap.SquareToWorld(sp);
                        var buildingPlacements = GetPlacementDotsForHeightmapSquare(terr.ExternalPlacementMapName, dotColor, topLeftPos, terr.HeightmapIndex);
                        if (buildingPlacements.Length > 0)
                        {
                            var pi = buildingPlacements[0];
                            Vector3 placement = HeightMapManager.GetWorldPosForTerrainUV(terr.HeightmapIndex, pi.x, pi.y);
                            placement.y = HeightMapManager.GetHeightAtPoint(placement.x, placement.z);
                            GameObject go = GameObject.Instantiate(bgo, placement, Quaternion.identity) as GameObject;
                            go.SetActive(true);
                            exteriorPlacementsMade++;
                        }
                    }
                }
            }
            msg = "Placed " + exteriorPlacementsMade + " Items";
            return true;
        }
        /// <summary>
        /// For the trimmed map name, lists each dot colour and its dot count, one line per colour;
        /// an unknown name fails with a message.
        /// </summary>
        static bool PlacementMapInfo(string args, out string msg)
        {
            args = args.Trim();
            if (!CDotImgManager.dotDict.ContainsKey(args))
            {
                msg = "Unknown map name";
                return false;
            }
            msg = string.Empty;
            var map = CDotImgManager.dotDict[args];
            var keys = map.GetKeyList();
            foreach(var key in keys)
            {
                var count = map[key].Count;
                // Colour channels are floats in 0..1, so multiplying by 255 shows them on a 0-255
                // scale.
                var s = key.r * 255 + " " + key.g * 255 + " " + key.b * 255;
                msg += "Color " + s + " " + count + " Dots\n";
            }
            return true;
        }
    }
}
