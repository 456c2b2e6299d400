/*
 * Builds every Unity material the terrain renderer draws with, holds them in one list, and answers
 * index lookups into that list. Init must run before any lookup. It loads one base material per
 * entry of TerrainType.MaterialNames. It then appends blended composites for ordered pairs of base
 * materials, one overlay variant per base material, and flat-colour pairs for the terrain-type and
 * climate map modes, in that order, because each later stage reads indices made by earlier ones.
 * Composite indices live in a dictionary keyed by the packed pair, overlay indices in a parallel
 * array, and coloured indices in two arrays; the coordinate helpers are plain arithmetic.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    ///   Holds all indexed Material variables for Terrain
    /// </summary>
    internal static class TMatManager
    {
        /// <summary>
        /// The shader-name constants are compared against material.shader.name to decide how a
        /// material may be blended and which overlay it gets, so a base material whose shader
        /// matches none of them gets no composite, and it gets no overlay unless it uses the
        /// unexplored or one of the river shaders.
        /// </summary>
        public const string TERRAIN_SHADER = "OETerrain/BaseTerrain";
        public const string TERRAIN_OVERLAY_SHADER = "OETerrain/TerrainOverlay";
        public const string MARSH_SHADER = "OETerrain/TerrainReflect";
        public const string MARSH_OVERLAY_SHADER = "OETerrain/FarmOverlay";
        public const string MOUNTAIN_SHADER = "OETerrain/Mountain";
        public const string MOUNTAIN_OVERLAY_SHADER = "OETerrain/MountainOverlay";
        public const string MOUNTAIN_COMPOSITE_SHADER = "OETerrain/MountainComposite";
        public const string TERRAIN_COMPOSITE_SHADER = "OETerrain/TerrainBlend2";
        public const string TERRAIN_MARSH_COMPOSITE_SHADER = "OETerrain/TerrainReflectComposite";
        public const string TERRAIN_MOUNTAIN_COMPOSITE_SHADER = "OETerrain/TerrainMountainComposite";
        public const string UNEXPLORED_SHADER = "Unexplored/Unexplored";
        /// <summary>
        /// Despite its name, this value is passed to Shader.Find when a terrain material is blended
        /// with the riverbed material, so it must name a shader.
        /// </summary>
        public const string RIVERBANK_MATERIAL = "OETerrain/RiverBank";
        /// <summary>
        /// Compared with Material.name, not a shader name; it is only checked on the
        /// mountain-shader side of a terrain-mountain blend, so the riverbed asset must use the
        /// mountain shader to be detected.
        /// </summary>
        public const string RIVERBED_MATERIAL = "OE_Generic_Riverbed";
        /// <summary>
        /// Written to _shoreLine only in the riverbed branch of
        /// CreateTerrainMountainCompositeMaterial; no other blend sets it.
        /// </summary>
        public const float SHORE_LINE = 8.2f;
        /// <summary>
        /// One list shared by every index this class hands out: base materials occupy 0 to
        /// MaterialNames.Count-1 in name order, then composites, then overlays, then pairs of
        /// coloured terrain materials, then pairs of coloured climate materials. After Init creates
        /// it, this class only appends, so a returned index stays valid until Init runs again.
        /// </summary>
        public static List<Material> Materials;
        /// <summary>
        /// One entry per base material, parallel to the first MaterialNames.Count entries of
        /// Materials; composites, overlays and coloured materials get no width, so only base
        /// indices are valid here.
        /// </summary>
        public static List<float> TextureWidths;
        /// <summary>
        /// Holds, per terrain type, the Materials index of its flat-colour non-overlay material;
        /// the overlay copy always sits at that index plus one, which GetOverlayMaterial relies on
        /// in the colour modes.
        /// </summary>
        public static int[] coloredTerrainTypeMats;
        /// <summary>
        /// Same layout as coloredTerrainTypeMats, filled by position in ClimateType.Types and read
        /// by ClimateType.Index, so the two must agree.
        /// </summary>
        public static int[] coloredClimateTypeMats;

        /// <summary>
        /// Twenty-eight rows of four values, all multiples of 0.125, so each row picks one cell of
        /// an eight-by-eight grid: the first pair spans one eighth on one axis in ascending order,
        /// the second pair one eighth on the other axis in descending order. Example: row 3 picks
        /// 0.375 to 0.5 and 0.25 down to 0.125. Rows 0 to 11 are single-edge cases and rows 12 to
        /// 27 combine two edges; dirNeighbours and newDirs also have 28 rows.
        /// </summary>
        public static float[,] overlayUVs =
        {
            {0.25f, 0.375f, 0.5f, 0.375f}, // 0 = all the same
            {0.375f, 0.5f, 0.5f, 0.375f}, // 1 = NW-SE
            {0.375f, 0.5f, 0.375f, 0.25f}, // 2 = NE-SW
            {0.375f, 0.5f, 0.25f, 0.125f}, // 3 = N-S
            {0.375f, 0.5f, 0.125f, 0f}, // 4 = NE-SE
            {0.25f, 0.375f, 0.125f, 0f}, // 5 = E-W
            {0.125f, 0.25f, 0.125f, 0f}, // 6 = SE-SW
            {0f, 0.125f, 0.125f, 0f}, // 7 = NW-SW
            {0f, 0.125f, 0.25f, 0.125f}, // 8 = NW-W
            {0f, 0.125f, 0.375f, 0.25f}, // 9 = NW-N
            {0f, 0.125f, 0.5f, 0.375f}, // 10 = NW-NE
            {0.125f, 0.25f, 0.5f, 0.375f}, // 11 = W-E
            
            {0.875f, 1f, 0.875f, 0.75f}, // 12 = NW & SW
            {0.75f, 0.875f, 0.375f, 0.25f}, // 13 = NE & SW
            {0.375f, 0.5f, 0.875f, 0.75f}, // 14 = NE & SE
            {0.375f, 0.5f, 1f, 0.875f}, // 15 = W & SE
            {0.75f, 0.875f, 0.5f, 0.375f}, // 16 = W & N
            {0.75f, 0.875f, 1f, 0.875f}, // 17 = NE & NW
            {0.875f, 1f, 1f, 0.875f}, // 18 = NW & W 
            {0.875f, 1f, 0.5f, 0.375f}, // 19 = NE & N
            {0.5f, 0.625f, 1f, 0.875f}, // 20 = SE & W 
            {0.5f, 0.625f, 0.875f, 0.75f}, // 21 = SW & E
            {0.875f, 1f, 0.375f, 0.25f}, // 22 = N & SE
            {0.75f, 0.875f, 0.875f, 0.75f}, // 23 = N & SW
            {0f, 0.125f, 0.875f, 0.75f}, // 24 = N & S
            {0f, 0.125f, 1f, 0.875f}, // 25 = E & W
            {0.125f, 0.25f, 1f, 0.875f}, // 26 = NW & SE
            {0.125f, 0.25f, 0.875f, 0.75f}, // 27 = SW & NE
        };

        //So it will use water height from adjacent squares
        public static int[,] dirNeighbours =
        {
            {3, 10}, {11, 8}, {5, 7}, {0, 10}, {6, 9}, {2, 7}, {4, 9},
            {5, 2}, {11, 1}, {6, 4}, {0, 3}, {1, 8}, {9, -1}, {4, -1},
            {-1, -1}, {-1, -1}, {1, -1}, {3, -1}, {8, -1}, {10, -1}, {-1, -1},
            {-1, -1}, {7, -1}, {2, -1}, {11, -1}, {6, -1}, {5, -1}, {0, -1}
        };

        //Through blitzkrieg, a new map contains new uv's for both top and side overlay, as well as heights (updateWaterMatrix)
        //Dont ask why, but x and y are swapped in this matrix
        public static int[,] newDirs =
        {
            {19, 17}, {18, 24}, {22, 26}, {19, 27}, {12, 25},
            {22, 23}, {12, 13}, {23, 26}, {16, 24}, {13, 25},
            {17, 27}, {18, 16}, {14, -1}, {14, -1}, {-1, -1},
            {-1, -1}, {15, -1}, {20, -1}, {15, -1}, {20, -1},
            {-1, -1}, {-1, -1}, {21, -1}, {21, -1}, {15, -1},
            {14, -1}, {21, -1}, {20, -1}
        };

        /// <summary>
        /// Must run before any lookup, since Materials, CompositeMaterials and the index arrays are
        /// created only here. Running it again builds new lists, so indices handed out earlier
        /// point into the discarded list.
        /// </summary>
        public static void Init()
        {
            InitMaterials();
        }

        #region Composite Material Functions

        /// <summary>
        /// Looks up the composite for the ordered pair (m1, m2) using the same packing as
        /// CreateAllCompositeMaterials: m1 in the low 15 bits and m2 shifted above them, so m1 must
        /// stay below 32768 for keys to be unique. Example: m1 = 3, m2 = 5 gives 3 | 163840 =
        /// 163843, a different key from (5, 3). Returns -1 for a pair never tried, -2 for a pair
        /// tried that could not be combined, otherwise an index into Materials.
        /// </summary>
        public static int GetCompositeMaterialIndex(int m1, int m2)
        {
            int in1 = m1 | (m2 << 15);
            int retVal;
            // Takes the same lock as the insertions in CreateAllCompositeMaterials.
            lock (CompositeMaterials)
            {
                if (!CompositeMaterials.TryGetValue(in1, out retVal))
                {
                    retVal = -1; //Material not found??
                }
            }
            return retVal;
        }

        /// <summary>
        /// Maps packed pair keys to a Materials index, or to -2 when CreateCompositeTexture gave -1
        /// for that pair; each key is inserted at most once, so each pair is attempted once per
        /// Init.
        /// </summary>
        private static Dictionary<int, int> CompositeMaterials;

        #endregion

        #region Overlay Material Functions

        /// <summary>
        /// One slot per base material holding the Materials index of its overlay variant, or -1
        /// when its shader has no overlay form.
        /// </summary>
        private static int[] overlayMaterials;

        /// <summary>
        /// In the two colour modes m must be an index taken from coloredTerrainTypeMats or
        /// coloredClimateTypeMats, and the overlay is the next entry because each coloured material
        /// is added as a pair; if coloredTerrainTypeMats[2] is 140, the result is 141. In every
        /// other mode m must be a base index and the result may be -1.
        /// </summary>
        public static int GetOverlayMaterial(int m, MapDisplayMode dm)
        {
            switch (dm)
            {
                case MapDisplayMode.TerrainType:
                case MapDisplayMode.ClimateType:
                    return (m + 1); // +1 because all the color ones come after the original types in the list
            }
            return overlayMaterials[m];
        }
        #endregion

        #region Terrain Coordinate Functions
        //Takes x and z (actual world coordinates) and gets the coordinates they would have on the terrain textures
        public static Vector2 GetTerrainUVForWorldPos(float textureWidthInMeters, float x, float z)
        {
            // u is x divided by the texture width; v is z scaled by 64 / 55.425625 before the same
            // division, so the two axes are not scaled equally. Example: width 128, x = 64, z =
            // 55.425625 gives (0.5, 0.5).
            return new Vector2(x / textureWidthInMeters, z * 64.0f / 55.425625f / textureWidthInMeters);
        }
        
        public static Vector3 GetWorldPosForTerrainUV(float textureWidthInMeters, float u, float v)
        {
            // Exact inverse of GetTerrainUVForWorldPos up to float rounding, with y always 0:
            // (0.5, 0.5) at width 128 gives (64, 0, 55.425625).
            return new Vector3(u * textureWidthInMeters, 0, v / 64.0f * 55.425625f * textureWidthInMeters);
        }
        
        #endregion

        #region Square Properties

        /// <summary>
        /// Returns a Materials index for one square in the given season and display mode. In Normal
        /// mode, and in any mode other than TerrainType and ClimateType, the result is a fixed 0
        /// that does not depend on the square.
        /// </summary>
        public static int GetMateiralForSquare(SPos pos, SeasonType s,
            MapDisplayMode displayMode, bool water)
        {
            // Checked before the display mode, so off-map squares always get the off-map type's
            // material for the season and never a coloured one.
            if (!SMap.Current.OnMap(pos))
                return TerrainType.OffMapTT.MaterialIndices[(int) s];

            //Normal is selected when drawing terrain overlay only
            switch (displayMode)
            {
                case MapDisplayMode.Normal:
                    return 0; // Water or OverlayMaterial will be used instead...
                
                case MapDisplayMode.TerrainType:
                    TerrainType tt = SMap.Current.GetTerrain(pos);

                    //This allows modders to create special BaseTerrain which will
                    //be treated as the native base tt class 
                    //when they fall back on it
                    if (tt.BaseType != null)
                        tt = tt.BaseType;
                    // Indexed by the possibly substituted type's Index, which must be below
                    // TerrainType.DefaultTypes.Count, the size the array was built with. Only one
                    // BaseType step is followed; a base type that itself has a BaseType is used as
                    // it is.
                    return coloredTerrainTypeMats[tt.Index];
                case MapDisplayMode.ClimateType:
                    ClimateType cm = SMap.Current.GetClimate(pos);
                    // The climate's Index must be below ClimateType.Types.Count, the size
                    // coloredClimateTypeMats was built with.
                    return coloredClimateTypeMats[cm.Index];
            }
            return 0;
        }

        #endregion

        #region Init Functions

        /// <summary>
        /// Fills Materials and every index table in an order later steps depend on: composites and
        /// overlays read base materials by index, overlays use textureBlendTex, which
        /// CreateCompositeTexture loads, and the terrain colour step reads overlayMaterials for
        /// water types.
        /// </summary>
        private static void InitMaterials()
        {
            List<string> matNames = TerrainType.MaterialNames;
            var count = matNames.Count;
            // The capacity only covers the base block; the list keeps growing as composites,
            // overlays and coloured materials are appended.
            Materials = new List<Material>(count);
            TextureWidths = new List<float>(count);
            for (var i = 0; i < count; i++)
            {
                // A material that fails to load is replaced by a plain terrain material, so every
                // index still matches TerrainType.MaterialNames.
                var mat = (Material) Resources.Load(matNames[i], typeof(Material));
                if (mat == null)
                {
                    MyDebug.Error("Resources", "Material not found " + matNames[i]);
                    // A fallback built here carries the base terrain shader name, so it takes part
                    // in composites and overlays like any terrain material.
                    mat = new Material(Shader.Find(TERRAIN_SHADER));
                }
                // Every base material is put in the terrain render queue regardless of what the
                // asset set.
                mat.renderQueue = TerrainGlobalSettings.Instance.TerrainRenderQueue;

                Materials.Add(mat);

                //Get MacroTexWidthMetres of tile
                if (mat.HasProperty("_MacroTexWidthMetres"))
                    TextureWidths.Add(mat.GetFloat("_MacroTexWidthMetres"));
                else
                    TextureWidths.Add(128.0f); //Default value for MacroTexWidthMetres
            }

            //Composite materials
            CompositeMaterials = new Dictionary<int, int>();
            // Must follow the base loop, since composites read Materials[m] for the base indices
            // in TerrainType.MaterialIndices.
            CreateAllCompositeMaterials();

            // Overlay materials
            overlayMaterials = new int[count];
            // Runs after the composites, so overlay indices come after them; count is the number
            // of material names, which equals the number of base materials.
            CreateOverlayMaterials(count);

            // Must follow CreateOverlayMaterials, because water types copy the overlay of their
            // water material through overlayMaterials.
            CreateTerrainColorMaterials();
            // Runs last, so every climate pair comes after all terrain colour pairs in Materials.
            CreateClimateColorMaterials();
        }


        /// <summary>
        /// Appends a material built from the named shader and returns its index. The index is taken
        /// from Materials.Count inside the same lock as the Add, so the read and the append happen
        /// together.
        /// </summary>
        private static int CreateMaterial(string shaderName, out Material newMat)
        {
            Shader s = Shader.Find(shaderName);
            MyDebug.Assert(s != null, "Terrain", "Unable to find shader");
            newMat = new Material(s);
            int retVal = -1;
            if (newMat != null)
            {
                lock (Materials)
                {
                    retVal = Materials.Count;
                    Materials.Add(newMat);
                }
            }
            return retVal;
        }


        /// <summary>
        /// Chooses a blend for base materials m1 and m2 by their shader names. Only five pairings
        /// produce a material: terrain with terrain, terrain with mountain, terrain with marsh, and
        /// mountain or marsh first with terrain second; every other pair, and any pair CanCombine
        /// rejects, returns -1. For mountain-then-terrain and marsh-then-terrain the arguments are
        /// swapped so the terrain material is always the base, and invertControl 1.0 is passed
        /// instead of 0.0.
        /// </summary>
        private static int CreateCompositeTexture(int m1, int m2)
        {
            int craetedMatIndex = -1;
            // Loaded once and kept across later Init runs; composites and overlays all share this
            // one texture.
            if (textureBlendTex == null)
            {
                textureBlendTex = (Texture)
                    Resources.Load("Terrain/Textures/Terrain Blend", typeof(Texture2D));
                MyDebug.Assert(textureBlendTex != null, "Terrain", "Unable to load texture blend control texture");
            }

            Material mat1;
            Material mat2;
            // The lock covers only the reads, and m1 and m2 must be valid indices into Materials.
            lock (Materials)
            {
                mat1 = Materials[m1];
                mat2 = Materials[m2];
            }

            if (CanCombine(mat1, mat2))
            {
                switch (mat1.shader.name)
                {
                    case TERRAIN_SHADER:
                        switch (mat2.shader.name)
                        {
                            case TERRAIN_SHADER:
                                craetedMatIndex = CreateTerrainCompositeMaterial(mat1, mat2);
                                break;
                            case MOUNTAIN_SHADER:
                                craetedMatIndex = CreateTerrainMountainCompositeMaterial(mat1, mat2, 0.0f);
                                break;
                            case MARSH_SHADER: //Blends terrain with marsh (water)
                                craetedMatIndex = CreateTerrainMarshCompositeMaterial(mat1, mat2, 0.0f);
                                break;
                        }
                        break;
                    case MOUNTAIN_SHADER:
                        switch (mat2.shader.name)
                        {
                            case TERRAIN_SHADER:
                                craetedMatIndex = CreateTerrainMountainCompositeMaterial(mat2, mat1, 1.0f);
                                break;
                        }
                        break;

                    case MARSH_SHADER: //Blend with terrain

                        switch (mat2.shader.name)
                        {
                            case TERRAIN_SHADER: //Adds terrain in mix of water
                                craetedMatIndex = CreateTerrainMarshCompositeMaterial(mat2, mat1, 1.0f);
                                break;
                        }
                        break;
                }
            }
            return craetedMatIndex;
        }

        /// <summary>
        /// Decides by shader name whether mat1 may be blended with mat2: terrain with terrain,
        /// mountain or marsh; mountain with terrain; marsh with terrain. Mountain with mountain
        /// passes only when both have all six textures, their main textures differ by name, and
        /// their detail and vertical textures share names. Any other first shader gives false.
        /// </summary>
        private static bool CanCombine(Material mat1, Material mat2)
        {
            bool retVal = false;
            switch (mat1.shader.name)
            {
                case MOUNTAIN_SHADER:
                    if (mat2.shader.name == MOUNTAIN_SHADER)
                    {
                        Texture tex1 = mat1.GetTexture("_MainTex");
                        Texture tex2 = mat2.GetTexture("_MainTex");
                        var tex1Detail = mat1.GetTexture("_DetailTex");
                        var tex2Detail = mat2.GetTexture("_DetailTex");
                        Texture tex1Vert = mat1.GetTexture("_VerticalTexture");
                        Texture tex2Vert = mat2.GetTexture("_VerticalTexture");

                        // Any missing texture leaves the result false.
                        if (tex1 != null && tex2 != null && tex1Vert != null && tex2Vert != null &&
                            tex1Detail != null && tex2Detail != null)
                        {
                            retVal = (tex1.name != tex2.name) &&
                                     (tex1Detail.name == tex2Detail.name) &&
                                     (tex1Vert.name == tex2Vert.name);
                        }
                    }
                    else
                    {
                        retVal = mat2.shader.name == TERRAIN_SHADER;
                    }
                    break;
                case TERRAIN_SHADER:
                    retVal =
                        mat2.shader.name == TERRAIN_SHADER ||
                        (mat2.shader.name == MOUNTAIN_SHADER) ||
                        (mat2.shader.name == MARSH_SHADER); //Two way blend
                    break;
                case MARSH_SHADER: //Two way blend
                    retVal =
                        mat2.shader.name == TERRAIN_SHADER;
                    break;
            }
            return retVal;
        }


        /// <summary>
        /// Builds a two-terrain blend from both inputs' main and detail textures, detail scales and
        /// tints, the shared control texture at scale 8, and mat1's macro width with
        /// _Macro2BlendModifier set to width1 / width2. Example: widths 128 and 256 give 0.5; 256
        /// and 128 give 2. A zero width on mat2 gives an infinite ratio rather than an exception,
        /// since this is float division.
        /// </summary>
        private static int CreateTerrainCompositeMaterial(Material mat1, Material mat2)
        {
            MyDebug.Assert((mat1 != null) && (mat2 != null), "Terrain",
                "Unable to create composite material. Parameter(s) cannot be null!");
            // uses the first materials detail texture.
            Material newMat = null;
            // The material is already in Materials when its properties are set, so the returned
            // index is final.
            int retVal = CreateMaterial(TERRAIN_COMPOSITE_SHADER, out newMat);
            //It wasnt create -1
            if (newMat != null)
            {
                newMat.SetTexture("_MainTex1", mat1.GetTexture("_MainTex"));
                newMat.SetTexture("_DetailTex1", mat1.GetTexture("_DetailTex"));
                newMat.SetTexture("_MainTex2", mat2.GetTexture("_MainTex"));
                newMat.SetTexture("_DetailTex2", mat2.GetTexture("_DetailTex"));

                //Texture Width in meters
                float width1 = mat1.GetFloat("_MacroTexWidthMetres");
                float width2 = mat2.GetFloat("_MacroTexWidthMetres");
                newMat.SetFloat("_MacroTexWidthMetres", width1);//Set it to width of Base terrain
                newMat.SetFloat("_Macro2BlendModifier", width1 / width2);//blendModifier
                
                newMat.SetFloat("_detailScale", mat1.GetFloat("_detailScale"));
                // Keeps a separate detail scale for each input, unlike
                // CreateMountainCompositeMaterial, which uses mat1's scale alone.
                newMat.SetFloat("_detailScale2", mat2.GetFloat("_detailScale"));
                newMat.SetColor("_TintColor1", mat1.GetColor("_TintColor"));
                newMat.SetColor("_TintColor2", mat2.GetColor("_TintColor"));
                newMat.SetTexture("_ControlTex", textureBlendTex);
                newMat.SetFloat("_controlScale", 8.0f);
                newMat.renderQueue = TerrainGlobalSettings.Instance.TerrainRenderQueue;
            }
            return retVal;
        }

        /// <summary>
        /// Mountain-with-mountain blend that keeps per-input main and high textures, snow lines and
        /// blend rates, but takes detail and vertical textures and detail scale from mat1 only, the
        /// textures CanCombine requires to match between two mountain materials.
        /// </summary>
        private static int CreateMountainCompositeMaterial(Material mat1, Material mat2)
        {
            MyDebug.Assert(
                (mat1 != null) && (mat2 != null), "Terrain",
                "Unable to create composite material. Parameter(s) cannot be null!");
            Material newMat = null;
            int retVal = CreateMaterial(MOUNTAIN_COMPOSITE_SHADER, out newMat);
            if (newMat != null)
            {
                newMat.SetTexture("_MainTex1", mat1.GetTexture("_MainTex"));
                newMat.SetTexture("_MainTex2", mat2.GetTexture("_MainTex"));
                newMat.SetTexture("_HighTexture1", mat1.GetTexture("_HighTexture"));
                newMat.SetTexture("_HighTexture2", mat2.GetTexture("_HighTexture"));

                newMat.SetFloat("_snowLine1", GetMountainSnowLine(mat1));
                newMat.SetFloat("_snowLine2", GetMountainSnowLine(mat2));
                newMat.SetFloat("_snowBlendRate1", mat1.GetFloat("_snowBlendRate"));
                newMat.SetFloat("_snowBlendRate2", mat2.GetFloat("_snowBlendRate"));
                newMat.SetFloat("_detailScale", mat1.GetFloat("_detailScale"));
                newMat.SetTexture("_DetailTex", mat1.GetTexture("_DetailTex"));
                newMat.SetTexture("_VerticalTexture", mat1.GetTexture("_VerticalTexture"));

                //Same as above just for mountain shader...
                float width1 = mat1.GetFloat("_MacroTexWidthMetres");
                float width2 = mat2.GetFloat("_MacroTexWidthMetres");
                newMat.SetFloat("_MacroTexWidthMetres", width1);
                newMat.SetFloat("_Macro2BlendModifier", width1 / width2);

                newMat.SetColor("_TintColor1", mat1.GetColor("_TintColor"));
                newMat.SetColor("_TintColor2", mat2.GetColor("_TintColor"));
                newMat.SetTexture("_ControlTex", textureBlendTex);
                newMat.SetFloat("_controlScale", 8.0f);
                newMat.renderQueue = TerrainGlobalSettings.Instance.TerrainRenderQueue;
            }
            return retVal;
        }

        /// <summary>
        /// </summary>
        /// <param name="mat1"> multiplies Tintcolor by 2 </param>
        /// <param name="mat2"> adds mat1 + tintcolor </param>
        /// <param name="invertControl"></param>
        /// <returns></returns>
        private static int CreateTerrainMountainCompositeMaterial(Material mat1, Material mat2, float invertControl)
        {
            // mat1 is always the plain terrain material and mat2 the mountain-shader material,
            // because CreateCompositeTexture swaps the arguments when the mountain comes first.
            // Detail and vertical textures come from mat2 in both branches below.
            MyDebug.Assert(
                (mat1 != null) && (mat2 != null), "Terrain",
                "Unable to create composite material. Parameter(s) cannot be null!");

            Material newMat = null;

            // Matches on the asset's name, so a renamed or duplicated riverbed asset takes the
            // ordinary mountain path instead.
            bool riverBed = mat2.name == RIVERBED_MATERIAL;
            string shader = riverBed ? RIVERBANK_MATERIAL : TERRAIN_MOUNTAIN_COMPOSITE_SHADER;

            int retVal = CreateMaterial(shader, out newMat);
            if (newMat != null)
            {
                //Base
                newMat.SetTexture("_MainTex1", mat1.GetTexture("_MainTex"));
                newMat.SetTexture("_DetailTex1", mat1.GetTexture("_DetailTex"));

                //Blend
                newMat.SetTexture("_DetailTex2", mat2.GetTexture("_DetailTex"));

                newMat.SetFloat("_detailScale1", mat1.GetFloat("_detailScale"));
                newMat.SetFloat("_detailScale2", mat2.GetFloat("_detailScale")); //No more detail scale texture lookups

                //Blend texture (getting normals) 
                newMat.SetTexture("_VerticalTexture", mat2.GetTexture("_VerticalTexture"));

                // This branch sets no control texture and ignores invertControl, so a riverbed
                // pair gives the same material whichever order CreateCompositeTexture received it
                // in.
                if (riverBed)
                {
                    //red has (alpha??) which is used as height?
                    newMat.SetTexture("_MainTex2", mat2.GetTexture("_HighTexture"));
                    newMat.SetFloat("_shoreLine", SHORE_LINE);
                }
                else
                {
                    //Temporary blend factor (Emperorship).We use r map to blend
                    newMat.SetTexture("_MainTex2", mat2.GetTexture("_MainTex"));
                    newMat.SetTexture("_HighTexture", mat2.GetTexture("_HighTexture"));
                    newMat.SetFloat("_snowLine", GetMountainSnowLine(mat2));
                    newMat.SetFloat("_snowBlendRate", mat2.GetFloat("_snowBlendRate"));
                    newMat.SetTexture("_ControlTex", textureBlendTex);
                    newMat.SetFloat("_controlScale", 8);
                    newMat.SetFloat("_invertControl", invertControl);
                }

                //Texture Width in meters
                float width1 = mat1.GetFloat("_MacroTexWidthMetres");
                float width2 = mat2.GetFloat("_MacroTexWidthMetres");
                newMat.SetFloat("_MacroTexWidthMetres", width1);//Set it to width of Base terrain
                // Same width rule as the terrain blend: base width from mat1, ratio width1 /
                // width2.
                newMat.SetFloat("_Macro2BlendModifier", width1 / width2);


                newMat.SetColor("_TintColor1", mat1.GetColor("_TintColor"));
                newMat.SetColor("_TintColor2", mat2.GetColor("_TintColor"));
                newMat.renderQueue = TerrainGlobalSettings.Instance.TerrainRenderQueue;
            }
            return retVal;
        }


        /// <summary>
        /// Terrain-with-marsh blend; after the swap in CreateCompositeTexture, mat1 is always the
        /// terrain and mat2 the marsh, and only mat2's cube map is carried over. invertControl is
        /// 0.0 for terrain-then-marsh and 1.0 for marsh-then-terrain.
        /// </summary>
        private static int CreateTerrainMarshCompositeMaterial(Material mat1, Material mat2, float invertControl)
        {
            MyDebug.Assert(
                (mat1 != null) && (mat2 != null), "Terrain",
                "Unable to create composite material. Parameter(s) cannot be null!");
            Material newMat = null;
            int retVal = CreateMaterial(TERRAIN_MARSH_COMPOSITE_SHADER, out newMat);
            if (newMat != null)
            {
                newMat.SetTexture("_MainTex1", mat1.GetTexture("_MainTex"));
                newMat.SetTexture("_MainTex2", mat2.GetTexture("_MainTex"));
                newMat.SetTexture("_DetailTex1", mat1.GetTexture("_DetailTex"));
                newMat.SetTexture("_DetailTex2", mat2.GetTexture("_DetailTex"));

                newMat.SetFloat("_detailScale1", mat1.GetFloat("_detailScale"));
                newMat.SetFloat("_detailScale2", mat2.GetFloat("_detailScale"));
                
                //Texture Width in meters
                float width1 = mat1.GetFloat("_MacroTexWidthMetres");
                float width2 = mat2.GetFloat("_MacroTexWidthMetres");
                newMat.SetFloat("_MacroTexWidthMetres", width1);//Set it to width of Base terrain
                newMat.SetFloat("_Macro2BlendModifier", width1 / width2);

                newMat.SetColor("_TintColor1", mat1.GetColor("_TintColor"));
                newMat.SetColor("_TintColor2", mat2.GetColor("_TintColor"));
                newMat.SetTexture("_ControlTex", textureBlendTex);
                newMat.SetFloat("_controlScale", 8.0f);
                newMat.SetFloat("_invertControl", invertControl);
                newMat.SetTexture("_Cube", mat2.GetTexture("_Cube"));
                newMat.renderQueue = TerrainGlobalSettings.Instance.TerrainRenderQueue;
            }
            return retVal;
        }

        /// <summary>
        /// Decides, season by season, which ordered pairs of base materials get a composite. For
        /// each of four seasons it collects every terrain type's material index with that type's
        /// overlay order. It then tries every pair (i, j) of different materials where j's overlay
        /// order is at least i's. Example: grass at index 2 with order 0 and hill at index 5 with
        /// order 1 give pair (2, 5) only, since 0 &gt;= 1 fails for (5, 2); with equal orders both
        /// directions are tried.
        /// </summary>
        private static void CreateAllCompositeMaterials()
        {
            int count = 0;

            // Build combination list
            var used = new List<int>[4]; //Seasons = 4
            var usedOverlayOrder = new List<int>[4];
            // The season count is fixed at 4 and used to index tt.MaterialIndices, so every
            // terrain type needs at least four entries there.
            for (int s = 0; s < 4; s++) //Each season we create the above 2 lists
            {
                used[s] = new List<int>(); //List of terrain type material indicies
                usedOverlayOrder[s] = new List<int>(); //List of overlay orders of used[]
                foreach (TerrainType tt in TerrainType.AllTypes) //For each terrain type
                {
                    //Each terrain has for all 4 seasons a material index
                    int mi = tt.MaterialIndices[s]; //Get material index of terrain by season
                    //First iteration we add each index (0,1,2,3) 
                    //And we add each overlay order of the terrain type (0)
                    int k = used[s].IndexOf(mi);
                    if (k == -1) //Not Found
                    {
                        used[s].Add(mi);
                        usedOverlayOrder[s].Add(tt.OverlayOrder);
                    }
                    else //Found, check if overlay order has changed
                    {
                        int oo = usedOverlayOrder[s][k];
                        if (tt.OverlayOrder != oo)
                        {
                            used[s].Add(mi);
                            usedOverlayOrder[s].Add(tt.OverlayOrder);
                        }
                    }
                }
            }

            for (int s = 0; s < 4; s++)
            {
                // Both loops run over the whole list, so each pair is visited in both directions
                // and the overlay order test decides which directions are tried.
                for (int i = 0; i < used[s].Count; i++)
                {
                    int mi1 = used[s][i];

                    for (int j = 0; j < used[s].Count; j++)
                    {
                        int mi2 = used[s][j];
                        // Equal material indices are skipped, so a material is never blended with
                        // itself, even when it appears twice with different overlay orders.
                        if (mi1 != mi2) //Not the same material
                        {
                            if (usedOverlayOrder[s][j] >= usedOverlayOrder[s][i]) //They render above the other
                            {
                                // Same packing as GetCompositeMaterialIndex; the key is
                                // directional, so (2, 5) and (5, 2) are separate entries.
                                int comboid = mi1 | (mi2 << 15);
                                lock (CompositeMaterials)
                                {
                                    // The check, the creation and the insert happen under one
                                    // lock, so a pair reached again in another season or through a
                                    // repeated entry is skipped here.
                                    if (!CompositeMaterials.ContainsKey(comboid)) //If not created
                                    {
                                        int index = CreateCompositeTexture(mi1, mi2);
                                        if (index == -1)
                                        {
                                            // Failed pairs are still stored, so
                                            // GetCompositeMaterialIndex can tell a tried pair (-2)
                                            // from an unknown one (-1); count includes only real
                                            // materials.
                                            index = -2; // stops spamming debug window
                                        }

                                        if (index >= 0)
                                        {
                                            count++;
                                        }
                                        CompositeMaterials.Add(comboid, index);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            MyDebug.Info("Progress", "Composite materials created " + count);
        }


        /// <summary>
        /// Creates one overlay per base index from 0 to num-1 and chooses the overlay from the base
        /// shader. Terrain, mountain and marsh get their own overlay shaders with the base
        /// textures, width and tint copied. Unexplored copies MapBorder.UnexploredOverlayMat, and
        /// both river shaders copy the whole base material and swap in the river overlay shader.
        /// Any other shader records -1.
        /// </summary>
        private static void CreateOverlayMaterials(int num)
        {
            var tgs = TerrainGlobalSettings.Instance;

            for (int i = 0; i < num; i++)
            {
                Material newMat = null;
                // Valid because num is the base count and everything appended so far sits after
                // the base block.
                Material nmat = Materials[i];
                if (nmat.shader.name == TERRAIN_SHADER)
                {
                    Shader os = Shader.Find(TERRAIN_OVERLAY_SHADER);
                    MyDebug.Assert(os != null, "Terrain", "Unable to find shader");
                    newMat = new Material(os);
                    newMat.SetTexture("_MainTex1", nmat.GetTexture("_MainTex"));
                    newMat.SetTexture("_DetailTex1", nmat.GetTexture("_DetailTex"));

                    //Assign MacroTex of material
                    newMat.SetFloat("_MacroTexWidthMetres", nmat.GetFloat("_MacroTexWidthMetres"));

                    newMat.SetFloat("_detailScale", nmat.GetFloat("_detailScale"));
                    newMat.SetColor("_TintColor", nmat.GetColor("_TintColor"));
                    newMat.SetTexture("_ControlTex", textureBlendTex);
                }
                else if (nmat.shader.name == MOUNTAIN_SHADER)
                {
                    Shader os = Shader.Find(MOUNTAIN_OVERLAY_SHADER);
                    MyDebug.Assert(os != null, "Terrain", "Unable to find shader");
                    newMat = new Material(os);
                    newMat.SetTexture("_MainTex1", nmat.GetTexture("_MainTex"));
                    newMat.SetTexture("_DetailTex1", nmat.GetTexture("_DetailTex"));
                    newMat.SetTexture("_VerticalTexture", nmat.GetTexture("_VerticalTexture"));
                    newMat.SetTexture("_HighTexture", nmat.GetTexture("_HighTexture"));

                    //Assign MacroTex of mountain material
                    newMat.SetFloat("_MacroTexWidthMetres", nmat.GetFloat("_MacroTexWidthMetres"));

                    newMat.SetFloat("_detailScale", nmat.GetFloat("_detailScale"));
                    newMat.SetFloat("_snowLine", GetMountainSnowLine(nmat));
                    newMat.SetFloat("_snowBlendRate", nmat.GetFloat("_snowBlendRate"));
                    newMat.SetColor("_TintColor", nmat.GetColor("_TintColor"));
                    newMat.SetTexture("_ControlTex", textureBlendTex);
                }
                else if (nmat.shader.name == UNEXPLORED_SHADER)
                {
                    // The template is MapBorder.UnexploredOverlayMat, not nmat, so nothing from
                    // the base unexplored material is carried over.
                    newMat = new Material(MapBorder.UnexploredOverlayMat);
                }
                else if (nmat.shader.name == MARSH_SHADER)
                {
                    Shader osMarsh = Shader.Find(MARSH_OVERLAY_SHADER);
                    MyDebug.Assert(osMarsh != null, "Terrain", "Unable to find shader");
                    newMat = new Material(osMarsh);
                    newMat.SetTexture("_MainTex1", nmat.GetTexture("_MainTex"));
                    newMat.SetTexture("_DetailTex1", nmat.GetTexture("_DetailTex"));
                    newMat.SetTexture("_Cube", nmat.GetTexture("_Cube"));

                    //Assign MacroTex of material
                    newMat.SetFloat("_MacroTexWidthMetres", nmat.GetFloat("_MacroTexWidthMetres"));

                    newMat.SetFloat("_detailScale", nmat.GetFloat("_detailScale"));
                    newMat.SetColor("_TintColor", nmat.GetColor("_TintColor"));
                    newMat.SetTexture("_ControlTex", textureBlendTex);
                }
                else if (nmat.shader.name == "OEWater/River")
                {
                    Shader os = Shader.Find("OEWater/River Overlay");
                    MyDebug.Assert(os != null, "Terrain", "Unable to find river overylay shader");
                    // The copy keeps every property of the river material; only the shader and the
                    // control texture change, and the River and River Spec Map branches build the
                    // same kind of overlay.
                    newMat = new Material(nmat); //Took our material, and applied overlay shader on it
                    newMat.shader = os;
                    newMat.SetTexture("_ControlTex", textureBlendTex);
                }
                else if (nmat.shader.name == "OEWater/River Spec Map")
                {
                    Shader os = Shader.Find("OEWater/River Overlay");
                    MyDebug.Assert(os != null, "Terrain", "Unable to find river spec map overylay shader");
                    newMat = new Material(nmat); //Took our material, and applied overlay shader on it
                    newMat.shader = os;
                    newMat.SetTexture("_ControlTex", textureBlendTex);
                }

                if (newMat != null)
                {
                    
                    // Overlays use TerrainOverlayRenderQueue, not the terrain queue set on base
                    // materials.
                    newMat.renderQueue = tgs.TerrainOverlayRenderQueue;
                    // Example: with 40 base materials and 60 stored composites, the first overlay
                    // created lands at index 100.
                    overlayMaterials[i] = Materials.Count;
                    Materials.Add(newMat);
                }
                else
                {
                    // This -1 is what GetOverlayMaterial returns for the base material outside the
                    // colour modes.
                    overlayMaterials[i] = -1;
                }
            }
        }

        private static void CreateTerrainColorMaterials()
        {
            //Assumes the order of base terrains are the first indices
            //Create additional materials that display terrain with a flat, single color
            //coloredTerrainTypeMats[index] will return the newly created materials index
            //Call TMat.GetOverlayMaterinal to get its overlay material version
            int numTT = TerrainType.DefaultTypes.Count;
            // Filled by position in DefaultTypes while GetMateiralForSquare reads it by
            // TerrainType.Index, so each default type's Index must equal its position.
            coloredTerrainTypeMats = new int[numTT];
            Material nonOverlayMat = Resources.Load("Materials/ColoredTerrain") as Material;
            MyDebug.Assert(nonOverlayMat != null, "Terrain", "Unable to load colored terrain material");
            Material overlayMat = Resources.Load("Materials/ColoredTerrain Overlay") as Material;
            MyDebug.Assert(overlayMat != null, "Terrain", "Unable to load colored terrain overlay material");

            for (int i = 0; i < numTT; i++)
            {
                TerrainType tt = TerrainType.DefaultTypes[i];
                // MapColor is read as 0xRRGGBB: red is everything above bit 16 without a mask,
                // green and blue are masked bytes. Example: 0x3A7F2C gives r = 58/255 ≈ 0.227, g =
                // 127/255 ≈ 0.498, b = 44/255 ≈ 0.173. A value with bits above 24 set would push r
                // past 1.
                int hex = tt.MapColor;
                //Decode HEX into floats so we can do some Color Math
                float r = (hex >> 16) / 255.0f; //Transform range to 0-1
                float g = ((hex >> 8) & 0xFF) / 255.0f;
                float b = (hex & 0xFF) / 255.0f;
                Color color = new Color(r, g, b);
                Material nmat;
                
                //If water, create a new material using the overlayed, LOD0 material (a copy) so as to keep 
                //the same reflections and shading.... else use the non overlay material and get its color
                if (tt.IsWater)
                {
                    // Water types copy their first water material instead of the flat-colour asset
                    // and lower _ReflectPower to 0.1, then take the map colour as their main
                    // colour.
                    nmat = new Material(Materials[tt.WaterMaterialIndices[0]]);
                    nmat.SetFloat("_ReflectPower", 0.1f);
                }
                else
                    nmat = new Material(nonOverlayMat);

                nmat.color = color;
                int ioffset = Materials.Count;
                // Only the non-overlay index is stored; the overlay is added straight after it, so
                // it is always this index plus one, the rule GetOverlayMaterial's colour-mode
                // branch relies on.
                coloredTerrainTypeMats[i] = ioffset;
                Materials.Add(nmat);
                

                //Same situation as above but with an overlay version
                Material nmat2;
                if (tt.IsWater)
                {
                    // Normal mode reads overlayMaterials, so the water material must be a base
                    // index that has an overlay; a -1 here would make Materials[mati] throw.
                    int mati = GetOverlayMaterial(tt.WaterMaterialIndices[0], MapDisplayMode.Normal);
                    nmat2 = new Material(Materials[mati]);
                    nmat2.SetFloat("_ReflectPower", 0.1f);
                }
                else
                    nmat2 = new Material(overlayMat);
                
                nmat2.color = color;
                Materials.Add(nmat2); //Don't store index
            }
        }

        /// <summary>
        /// Builds climate pairs the same way as terrain colours, but with no water case: every
        /// climate gets a copy of the flat-colour asset and a copy of its overlay, both tinted with
        /// the decoded map colour.
        /// </summary>
        private static void CreateClimateColorMaterials()
        {
            //Same above....  :)
            int numCl = ClimateType.Types.Count;
            coloredClimateTypeMats = new int[numCl];
            Material nonOverlayMat = Resources.Load("Materials/ColoredTerrain") as Material;
            MyDebug.Assert(nonOverlayMat != null, "Terrain", "Unable to load colored climate material");
            Material overlayMat = Resources.Load("Materials/ColoredTerrain Overlay") as Material;
            MyDebug.Assert(overlayMat != null, "Terrain", "Unable to load colored climate overlay material");
            for (int i = 0; i < numCl; i++)
            {
                ClimateType cl = ClimateType.Types[i];
                int hex = cl.MapColor;
                float r = ((hex >> 16) / 255.0f);
                float g = (((hex >> 8) & 0xFF) / 255.0f);
                float b = ((hex & 0xFF) / 255.0f);
                Color color = new Color(r, g, b);
                var nonOverlayMaterial = new Material(nonOverlayMat);
                nonOverlayMaterial.color = color;
                int ioffset = Materials.Count;
                // Filled by position in ClimateType.Types; GetMateiralForSquare reads it by
                // ClimateType.Index.
                coloredClimateTypeMats[i] = ioffset;
                
                Materials.Add(nonOverlayMaterial);
                var overlayMaterial = new Material(overlayMat);
                overlayMaterial.color = color;
                Materials.Add(overlayMaterial);
                
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Shared control texture for every composite and overlay; it stays null until
        /// CreateCompositeTexture first runs, and overlays take whatever value it holds when they
        /// are built.
        /// </summary>
        private static Texture textureBlendTex;

        /// <summary>
        ///   Defines the slope above which terrain appears covered in snow.
        /// </summary>
        /// <param name="mat"> material to search for a snow line </param>
        /// <returns> </returns>
        private static float GetMountainSnowLine(Material mat)
        {
            // The overlay and both mountain blend paths read the snow line through here.
            return mat.GetFloat("_snowLine");
        }

        #endregion
    }
}
