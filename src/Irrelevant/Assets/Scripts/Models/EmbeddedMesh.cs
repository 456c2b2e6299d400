/*
 * Places a shared prefab mesh on the terrain at a grid-snapped position and keeps a static
 * registry of every placed instance. Prototypes are loaded once per prefab name and cached in
 * `prototypes`, together with their footprint size and sorted edge vertices. Each instance works
 * out its bounds and a base height from the terrain when it is constructed. The scene object and
 * its material copy are created only when the instance is made visible and are destroyed when it
 * is hidden. Static helpers query, reseason or clear everything in `CurrentEmbeds`.
 */
using System.Collections.Generic;

using UnityEngine;

using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.Models {

public class EmbeddedMesh {

  /// <summary>
  /// Defines size of one logical gridpoint in real world units
  /// </summary>
  public const int PPS = 16;

  /// <summary>
  /// Defines size of one logical quarter gridpoint in real world units
  /// </summary>
  public const int PPQ = 8;

  
  /// <summary>
  /// Clone of the prototype object. It is null while the instance is hidden, and `SetVisible` and
  /// `Destroy` rely on that null to mean there is no clone.
  /// </summary>
  private GameObject       gObject;
  private SettlementDescription.BaseSpec baseSpec;
  /// <summary>
  /// Per-instance copy of the mask material, so season textures set on it do not touch the shared
  /// asset. It is destroyed together with the clone.
  /// </summary>
  private Material         baseMat = null;

  public EmbeddedMesh(SettlementDescription.BaseSpec spec, Vector2 pos) {
    baseSpec = spec;
    // Snaps the position down to the grid: x = 9 gives 4 * floor(2.25) = 8, and x = -1 gives 4 *
    // floor(-0.25) = -4.
    float smallestGridWidth = 4;
    float xPos = smallestGridWidth * Mathf.FloorToInt(pos.x / smallestGridWidth);
    float smallestGridHeight = 3.4641016f;
    float yPos = smallestGridHeight * Mathf.FloorToInt(pos.y / smallestGridHeight);
    string name = spec.PrefabName;
    // Reuses an existing prototype with the same prefab name, so loading and scanning the edge
    // vertices happens only once per prefab.
    EmbeddedMeshData template = prototypes.Find(x => x.ID == name);
    if (template == null) {                             
      template = new EmbeddedMeshData(name);
      prototypes.Add(template);
    }
    MeshData = template;
    // Bounds are centred on the snapped point and sized from the prototype's XZ footprint. Rect y
    // holds world z.
    Bounds = new Rect(xPos - (template.size.x / 2), yPos - (template.size.y / 2), template.size.x, template.size.y);
    // Base height is the mean terrain height at the four bound corners: corner heights 1, 2, 3 and
    // 2 give 8 / 4 = 2.
    float h = HeightMapManager.GetHeightAtPoint(Bounds.xMin, Bounds.yMin);
    h += HeightMapManager.GetHeightAtPoint(Bounds.xMax, Bounds.yMin);
    h += HeightMapManager.GetHeightAtPoint(Bounds.xMax, Bounds.yMax);
    h += HeightMapManager.GetHeightAtPoint(Bounds.xMin, Bounds.yMax);
    BaseHeight = h / 4;

    // Clamps the base height so a mesh over low ground sits no lower than the default land level.
    if (BaseHeight < HeightMapManager.DefaultLandLevel)
      BaseHeight = HeightMapManager.DefaultLandLevel;
    // Lifts the mesh 0.02 above its base height.
    float adj = BaseHeight + 0.02f;
    WorldPos = new Vector3(xPos, adj, yPos);
  }

  public Vector3 WorldPos { get; private set; }
  public Rect Bounds { get; private set; }
  public float BaseHeight { get; private set; }
  public EmbeddedMeshData MeshData { get; private set; }


  /// <summary>
  /// Shared prototype: the loaded prefab, its footprint size and the vertices that lie on each side
  /// of its mesh.
  /// </summary>
  public class EmbeddedMeshData {
    public string ID;
    public GameObject gObject;
    public Vector2 size;

    public Vector3[] topVerts;
    public Vector3[] bottomVerts;
    public Vector3[] leftVerts;
    public Vector3[] rightVerts;

    public EmbeddedMeshData(string name) {
      ID = name;
      gObject = Resources.Load(name) as GameObject;
      // Turns shadows off on the loaded prefab itself, so every clone made from it starts with
      // shadows off.
      gObject.GetComponent<MeshRenderer>().castShadows = false;
      Mesh mesh = gObject.GetComponent<MeshFilter>().sharedMesh;
      Vector3 msize = mesh.bounds.size;
      size = new Vector2(msize.x, msize.z);
      GetEdgeVerts();
      ObjectHelper.Deactivate(gObject);
    }

    /// <summary>
    /// Works in three passes over the mesh vertices: find the x and z extents, count the vertices
    /// within tolerance of each extent, then fill exactly sized arrays.
    /// </summary>
    private void GetEdgeVerts() {
      Vector3[] verts = gObject.GetComponent<MeshFilter>().sharedMesh.vertices;
      int count = verts.Length;
      float minx = float.MaxValue;
      float minz = float.MaxValue;
      float maxx = float.MinValue;
      float maxz = float.MinValue;
      for (int i = 0; i < count; i ++) {
        if (verts[i].x < minx)
          minx = verts[i].x;
        if (verts[i].x > maxx)
          maxx = verts[i].x;
        if (verts[i].z < minz)
          minz = verts[i].z;
        if (verts[i].z > maxz)
          maxz = verts[i].z;
      }

      // A corner vertex lies within 0.01 of two extents, so it is counted and stored in two
      // arrays.
      const float adj = 0.01f;
      int c1 = 0, c2 = 0, c3 = 0, c4 = 0;
      for (int i = 0; i < count; i ++) {
        if (Mathf.Abs(verts[i].x - minx) < adj)
          c1 ++;
        if (Mathf.Abs(verts[i].x - maxx) < adj)
          c2 ++;
        if (Mathf.Abs(verts[i].z - minz) < adj)
          c3 ++;
        if (Mathf.Abs(verts[i].z - maxz) < adj)
          c4 ++;
      }

      // Left and right hold the vertices at min x and max x. Top and bottom hold the vertices at
      // min z and max z.
      leftVerts = new Vector3[c1];
      rightVerts = new Vector3[c2];
      topVerts = new Vector3[c3];
      bottomVerts = new Vector3[c4];

      int j1 = 0, j2 = 0, j3 = 0, j4 = 0;
      for (int i = 0; i < count; i ++) {
        if (Mathf.Abs(verts[i].x - minx) < adj) {
          leftVerts[j1] = verts[i];
          j1 ++;
        }
        if (Mathf.Abs(verts[i].x - maxx) < adj) {
          rightVerts[j2] = verts[i];
          j2 ++;
        }
        if (Mathf.Abs(verts[i].z - minz) < adj) {
          topVerts[j3] = verts[i];
          j3 ++;
        }
        if (Mathf.Abs(verts[i].z - maxz) < adj) {
          bottomVerts[j4] = verts[i];
          j4 ++;
        }
      }

      // Orders each edge along its own length: left and right by z, top and bottom by x.
      System.Array.Sort(leftVerts, (f,s) => Comparer<float>.Default.Compare(f.z,s.z));
      System.Array.Sort(rightVerts, (f,s) => Comparer<float>.Default.Compare(f.z, s.z));
      System.Array.Sort(topVerts, (f,s) => Comparer<float>.Default.Compare(f.x, s.x));
      System.Array.Sort(bottomVerts, (f,s) => Comparer<float>.Default.Compare(f.x, s.x));
    }
  }

  /// <summary>
  /// Frees the clone and the material copy and nulls them, so `SetVisible(true)` can rebuild them.
  /// The instance stays in `CurrentEmbeds`.
  /// </summary>
  public void Destroy() {
    if (gObject != null)
      Object.Destroy(gObject);
    if (baseMat != null)
      Object.Destroy(baseMat);
    gObject = null;
    baseMat = null;
  }

  /// <summary>
  /// Half the diagonal of the bounds: a 6 by 8 footprint gives sqrt(100) / 2 = 5.
  /// </summary>
  internal float GetRadius() {
    float dx = Bounds.xMax - Bounds.xMin;
    float dy = Bounds.yMax - Bounds.yMin;
    float r2 = dx * dx + dy * dy;
    r2 = Mathf.Sqrt(r2) / 2;
    return r2;
  }

  /// <summary>
  /// Showing an instance that already has a clone does nothing. Hiding it destroys the clone and
  /// the material.
  /// </summary>
  public void SetVisible(bool visible) {
    if (visible) {
      if (gObject == null)
        CreateGameObject();
    }
    else
      Destroy();
  }
  
  public static void ClearAll() {
    foreach(EmbeddedMesh emb in CurrentEmbeds)
      emb.Destroy();
    CurrentEmbeds.Clear();
  }


  /// <summary>
  /// Adds without checking for duplicates, so the same instance can end up registered twice.
  /// </summary>
  public static void AddEmbeddedMesh(EmbeddedMesh newEmbed) {
    CurrentEmbeds.Add(newEmbed);   
  }

  public static void RemoveEmbeddedMesh(EmbeddedMesh em) {
    CurrentEmbeds.Remove(em);
  }
  
  /// <summary>
  /// Widens the patch rectangle by `border` on every side before the overlap test. Returns null,
  /// not an empty list, when nothing overlaps.
  /// </summary>
  public static List<EmbeddedMesh> GetEmbedsForPatch(SPos p, float border) {
    Vector3 v = SMap.SquareToWorld(p);
    v.x -= border;
    v.z -= border;
    float tx = v.z + 221.7025f + 2 * border;
    float bx = v.x + 256f + 2 * border;
    List<EmbeddedMesh> lst = null;
    foreach (EmbeddedMesh emb in CurrentEmbeds) {
      Rect r = emb.Bounds;
      if (r.x < bx && r.xMax > v.x && r.y < tx && r.yMax >= v.z) {
        if (lst == null)
          lst = new List<EmbeddedMesh>();
        lst.Add(emb);
      }
    }

    return lst;
  }

  /// <summary>
  /// Returns null when nothing overlaps. The x edges must overlap strictly, but a y max equal to
  /// `r.y` still counts as an overlap.
  /// </summary>
  public static List<EmbeddedMesh> GetEmbedsForArea (Rect r) {
    List<EmbeddedMesh> lst = null;
    foreach (EmbeddedMesh emb in CurrentEmbeds) {
      Rect r1 = emb.Bounds;
      if (r1.x < r.xMax && r1.xMax > r.x && r1.y < r.yMax && r1.yMax >= r.y) {
        if (lst == null) 
          lst = new List<EmbeddedMesh>();
        lst.Add(emb);
      }
    }
    return lst;
  }
  
  /// <summary>
  /// Only visible instances change, because `ChangeSeason` returns early when there is no material
  /// copy.
  /// </summary>
  public static void ChangeSeasonAll(SeasonType newSeason) {
    foreach (EmbeddedMesh b in CurrentEmbeds)
      b.ChangeSeason(newSeason);
  }

  /// <summary>
  /// `baseMat` is assigned before `ChangeSeason` runs, since that method returns early on a null
  /// material.
  /// </summary>
  void CreateGameObject() {
    this.gObject = Object.Instantiate(MeshData.gObject, WorldPos, Quaternion.identity) as GameObject;

    ObjectHelper.Activate(gObject);
    //Get the name of the Mask Material and create that new material
    Material bm = Resources.Load(baseSpec.MaskMaterialName) as Material;
    if (bm == null)
      MyDebug.Error("Resources", "Unable to find base mesh material " + baseSpec.MaskMaterialName);
    SeasonType s = GameWorldController.CurrentSeason;
    this.baseMat = new Material(bm);
    ChangeSeason(s);

    //Attach new material
    MeshRenderer mr = gObject.GetComponent<MeshRenderer>();
    mr.sharedMaterial = baseMat;
  }

	public override int GetHashCode() {
		// Combines the bounds origin: x = 10 and y = 2 give floor(10 + 100000) = 100010.
		int hash =	Mathf.FloorToInt (this.Bounds.x + 50000 * this.Bounds.y);
		return hash;
	}

  /// <summary>
  /// Looks up the climate at the world position and sets the road and dirt textures for that
  /// climate and season. The mud texture is set only when the spec has one.
  /// </summary>
  void ChangeSeason(SeasonType newSeason) {
    if (this.baseMat == null)
      return;
    ClimateType ctype = SMap.Current.GetClimate(SMap.WorldToSquare(WorldPos.x, WorldPos.z));
    baseMat.SetTexture("_RoadTex", baseSpec.RoadTex.GetTexture(ctype.ID, newSeason));
    baseMat.SetTexture("_DirtTex", baseSpec.DirtTex.GetTexture(ctype.ID, newSeason));
    if (baseSpec.MudTex != null)
      baseMat.SetTexture("_MudTex", baseSpec.MudTex.GetTexture(ctype.ID, newSeason));
    this.baseMat.renderQueue = TerrainGlobalSettings.Instance.SettlementBaseRenderQueue;
  }

  /// <summary>
  /// Prototype cache shared by every instance and searched by prefab name.
  /// </summary>
  public static List<EmbeddedMeshData> prototypes = new List<EmbeddedMeshData>();
  /// <summary>
  /// Registry of placed instances used by the static queries and the bulk operations.
  /// </summary>
  public static List<EmbeddedMesh> CurrentEmbeds = new List<EmbeddedMesh>();
}

}
