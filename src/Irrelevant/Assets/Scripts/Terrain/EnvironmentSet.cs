/*
 * Loads environment sets from XML and, for each map square, works out which environment items to
 * place and where. AddSet parses a node into a set that holds weighted item sets and optional
 * full-hex tree clusters grouped by hex type, and appends it to the static Sets list. Initialize
 * must run before GetSquareItems reaches a ground-cover item set, because it builds the
 * ground-cover templates that CreateCompoundItems indexes. GetSquareItems seeds a random generator
 * from the square's coordinates, so the same square yields the same choices. It filters item sets
 * by hex type, season and view distance, then either builds compound ground-cover items or places
 * weighted random items that pass height, slope, depth, separation and mask checks.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.EnvironmentInfo;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
	/// <summary>
	/// The constructor is private, so instances come only from AddSet.
	/// </summary>
	public class EnvironmentSet
	{
		/// <summary>
		/// Item sets match a square when their HexType equals the requested one or is Any. Full-hex
		/// cluster sets need an exact match.
		/// </summary>
		public enum HexType
		{
			Full = 0,
			Part = 1,
			Waterside = 2,
			UnderImprovement = 3,
			Any = 4
		}

		/// <summary>
		/// A weighted group of environment items, parsed from one ItemSet element, together with
		/// the generation, clustering and positioning limits that apply to it.
		/// </summary>
		public class ItemSet
		{
			public readonly string ID;

			public readonly EnvironmentSet Parent;
			public readonly HexType HexType;
			public readonly SeasonType Season;

			public readonly bool GroundCover;

			/// <summary>
			/// ReadItem adds to ItemNames and Items together for each Name attribute, so the two
			/// lists stay index-aligned. Weights grows per Weight attribute, and the weighted pick
			/// treats Weights[i] as the weight of Items[i].
			/// </summary>
			public readonly List<string> ItemNames = new List<string>();
			public readonly List<EnvironmentManager.IItem> Items = new List<EnvironmentManager.IItem>();
			public readonly List<int> Weights = new List<int>();

			/// <summary>
			/// Summed once in the constructor and used as the range of the weighted pick. With
			/// weights 3 and 1 the total is 4. A pick of 2 is below 3 and selects item 0. A pick of
			/// 3 becomes 0 after subtracting 3 and selects item 1.
			/// </summary>
			public readonly int TotalWeights;

			public int ItemsPerClusterMin { get; private set; }
			public int ItemsPerClusterMax { get; private set; }

			public float ClusterRadius { get; private set; }

			public float MaxSlope { get; private set; }
			public float MaxHeight { get; private set; }
			public float MinSeparation { get; private set; }
			/// <summary>
			/// Stays 0 unless Underwater is given, and then IsPositionValid only accepts points at
			/// or above sea level.
			/// </summary>
			public float MaxUnderwater { get; private set; }
			/// <summary>
			/// Read from the MaxUWPlacementDist attribute. CreateItems raises placed items to no
			/// lower than SeaLevel minus this value, so the default of 1000 almost never lifts
			/// anything.
			/// </summary>
			public float MinUWPlacementHeight { get; private set; }

			/// <summary>
			/// Set in the constructor from the types of the loaded items. GetSquareItems uses the
			/// rock, building and tree-cluster flags to skip non-ground-cover clusters on occupied
			/// squares.
			/// </summary>
			public bool HasRocks;
			public bool HasBuildings;
			public bool HasTreeClusters;
			public bool HasTrees;

			/// <summary>
			/// Yaw angles in degrees, taken from RotationSet children. When the list is empty,
			/// CreateItems falls back to 0 or 180.
			/// </summary>
			public List<float> Rotations { get; private set; }

			public int MinClusters { get; private set; }
			public int MaxClusters { get; private set; }
			/// <summary>
			/// Taken from Generation's Chance, but ReadPlacement forces it to 1. Whichever of the
			/// two elements comes later wins. A value other than 1 is the probability that each
			/// cluster is attempted.
			/// </summary>
			public float ClusterChance { get; private set; }

			/// <summary>
			/// When non-empty, items come from texture placement dots instead of random scatter,
			/// and GetSquareItems uses exactly one cluster.
			/// </summary>
			public string MapName { get; private set; }
			/// <summary>
			/// The colour passed with MapName to the placement-dot lookup. Each channel comes from
			/// a 0–255 attribute scaled to 0–1, and missing channels stay at white's 1.
			/// </summary>
			public Color ColorCode { get; private set; }

			/// <summary>
			/// Holds, per season index 0–3, the largest MaxDistance of any item in the set.
			/// Example: items reaching 100 and 400 in a season give 400. A set whose value is below
			/// the requested minViewDist2 is skipped entirely.
			/// </summary>
			public readonly float[] MaxVisibleDist2;

			//GroundCover data
			private List<GroundCoverTemplate> groundCoverTemplates;

			/// <summary>
			/// Defaults are assigned first, so attributes and children can override them: one item
			/// per cluster, no height or slope limit, any season. TotalWeights, MaxVisibleDist2 and
			/// the Has flags are derived only after the children are read, because they depend on
			/// the Items and Weights that ReadItem fills.
			/// </summary>
			public ItemSet(IXMLNode xr, EnvironmentSet parent)
			{
				this.Parent = parent;
				ItemsPerClusterMin = ItemsPerClusterMax = 1;
				MaxHeight = float.MaxValue;
				MaxSlope = float.MaxValue;
				MinUWPlacementHeight = 1000;
				Season = SeasonType.Any;
				MapName = string.Empty;
				Rotations = new List<float>();

				foreach (XMLAttribute xa in xr.Attributes)
				{
					switch (xa.name)
					{
						case "Name":
							ID = xa.value;
							break;
						case "HexType":
							// This parse ignores case, but Season is parsed case-sensitively.
							// Enum.Parse throws on an unknown name.
							HexType = (HexType) Enum.Parse(typeof (HexType), xa.value, true);
							break;
						case "Season":
							Season = (SeasonType) Enum.Parse(typeof (SeasonType), xa.value);
							break;
						case "GroundCover":
							GroundCover = Boolean.Parse(xa.value);
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(xa, "Environment Item Set");
							break;
					}
				}
				// Non-element nodes such as text are skipped. An element's tag name is read from
				// value.
				foreach (IXMLNode xc in xr.Children)
				{
					if (xc.type != XMLNodeType.Element)
						continue;
					switch (xc.value)
					{
						case "Generation":
							ReadGeneration(xc);
							break;
						case "Placement":
							ReadPlacement(xc);
							break;
						case "Positioning":
							ReadPositioning(xc);
							break;
						case "Clustering":
							ReadClustering(xc);
							break;
						case "Item":
							ReadItem(xc);
							break;
						default:
							XmlErrorHelper.UnexpectedElement(xc, "Environment Item Set");
							break;
					}
				}
				for (Int32 i = 0; i < Weights.Count; i++)
					TotalWeights += Weights[i];

				// The array starts at zero, so a set with no items keeps 0 in every season and is
				// filtered out for any positive view distance.
				MaxVisibleDist2 = new float[4];

				for (Int32 i = 0; i < Items.Count; i++)
				{
					for (Int32 j = 0; j < 4; j++)
						if (Items[i].MaxDistance((SeasonType) j) > MaxVisibleDist2[j])
							MaxVisibleDist2[j] = Items[i].MaxDistance((SeasonType) j);
				}

				MyDebug.Assert(TotalWeights != 0, "Resources", "Total Weights 0 in " + ID);
				MyDebug.Assert(TotalWeights != 0, "Total Weights 0 in " + ID);
				foreach (EnvironmentManager.IItem it in Items)
				{
					if (it.Type == EnvironmentItemType.ItemType.Building)
						HasBuildings = true;
					if (it.Type == EnvironmentItemType.ItemType.Rock)
						HasRocks = true;
					if (it.Type == EnvironmentItemType.ItemType.TreeCluster)
						HasTreeClusters = true;
					if (it.Type == EnvironmentItemType.ItemType.Tree)
						HasTrees = true;
				}
			}

			/// <summary>
			/// The generator is seeded with the parent set's Index, so the templates are
			/// reproducible for a given set order. A zero ClusterRadius builds one grid template
			/// with 2 items per side. Otherwise MaxClusters single templates are built, and
			/// MaxClusters of 0 leaves the list empty.
			/// </summary>
			internal void CreateGroundCoverTemplate()
			{
				groundCoverTemplates = new List<GroundCoverTemplate>();
				FastRandom random = new FastRandom(Parent.Index);
				if (ClusterRadius == 0)
				{
					//In this case each environment set contains a single type of item that is uniformly distributed on a regular grid,
					//possibly jittered with random offsets, in order to achieve even coverage
					GroundCoverTemplate ct = new GroundCoverTemplate(this, 2, random);
					groundCoverTemplates.Add(ct);
				}
				else
				{
					//In this case each environment item in the set is separately configured into clusters
					for (Int32 i = 0; i < MaxClusters; i++)
					{
						GroundCoverTemplate ct = new GroundCoverTemplate(this, 1, random);
						groundCoverTemplates.Add(ct);
					}
				}
			}

			/// <summary>
			/// In grid mode, one compound item is placed per grid cell at the cell centres. In
			/// cluster mode, a random number of cluster centres is placed, each reusing a template.
			/// </summary>
			internal void CreateCompoundItems(SPos pos, List<ItemPlacement> discreteItems, Int32 numSets, FastRandom random,
				EnvironmentItemMask envItemMask)
			{
				Vector3 topLeft = SMap.SquareToWorld(pos);
				if (ClusterRadius == 0)
				{
					//In this case each environment set contains a single type of item that is uniformly distributed on a regular grid,
					//possibly jittered with random offsets, in order to achieve even coverage
					GroundCoverTemplate ct = groundCoverTemplates[0];
					Int32 num = ct.NumPerSquare;
					for (Int32 i = 0; i < num; i++)
					{
						for (Int32 j = 0; j < num; j++)
						{
							Vector3 t = topLeft;
							// With 2 per side, x offsets are 16 and 48, and z offsets are
							// 13.856406 and 41.569218. These are the centres of the cells of the
							// 64 by 55.425625 square.
							t.x += 32f * i + 16f;
							t.z += 27.712812f * j + 13.856406f;
							CompoundEnvironmentItem ei = new CompoundEnvironmentItem(ct, this, GameWorldController.CurrentSeason, t, envItemMask);
							ItemPlacement s = new ItemPlacement(ei, t, Quaternion.identity);
							discreteItems.Add(s);
						}
					}
				}
				else
				{
					//In this case each environment item in the set is separately configured into clusters
					Int32 numClusters = random.Range(MinClusters, MaxClusters);
					// Insetting by the radius keeps a whole cluster inside the square. Example: a
					// radius of 8 gives x in 8–56 and z in 8–47.425625.
					Single minX = ClusterRadius, maxX = 64 - ClusterRadius;
					Single minZ = (Single) (ClusterRadius), maxZ = 55.425625f - ClusterRadius;
					List<Vector2> clusterCenters = new List<Vector2>(numClusters);
					// Compared below against squared distances between centres. Example: radius 5
					// and chance 1 give 4.
					Single minSep = ClusterRadius * ClusterChance * .8f;
					for (Int32 i = 0; i < numClusters; i++)
					{
						// Templates are reused round-robin, so cluster 5 with 3 templates uses
						// template 2.
						GroundCoverTemplate ct = groundCoverTemplates[i%groundCoverTemplates.Count];
						// Each cluster gets up to 50 candidate centres. If every candidate fails
						// the terrain or spacing checks, the cluster is dropped.
						for (Int32 k = 0; k < 50; k++)
						{
							Single offsetX = random.Range(minX, maxX);
							Single offsetY = random.Range(minZ, maxZ);
							Vector3 center = topLeft + new Vector3(offsetX, 0, offsetY);
							//Determine if the center point is placeable
							Single height = HeightMapManager.GetHeightAtPoint(center.x, center.z);
							if (height > MaxHeight)
								continue;
							if (height < HeightMapManager.SeaLevel - MaxUnderwater)
								continue;
							if (HeightMapManager.GetSlopeAtPoint(center.x, center.z) > MaxSlope)
								continue;
							//Determine if the center point is interfering with previous clusters
							Vector2 p2 = new Vector2(center.x, center.z);
							Boolean tooClose = false;
							foreach (Vector2 otherCenter in clusterCenters)
							{
								if ((otherCenter - p2).sqrMagnitude < minSep)
								{
									tooClose = true;
									break;
								}
							}
							if (tooClose)
								continue;
							CompoundEnvironmentItem ei = new CompoundEnvironmentItem(ct, this, GameWorldController.CurrentSeason, center,
								envItemMask);
							ItemPlacement s = new ItemPlacement(ei, center, Quaternion.identity);
							discreteItems.Add(s);
							clusterCenters.Add(p2);
							break;
						}
					}
				}
			}

			/// <summary>
			/// A Name with no matching item is reported, and the lookup result is still appended,
			/// which keeps Items aligned with ItemNames.
			/// </summary>
			private void ReadItem(IXMLNode xr)
			{
				foreach (XMLAttribute xa in xr.Attributes)
				{
					switch (xa.name)
					{
						case "Name":
							ItemNames.Add(xa.value);
							EnvironmentManager.IItem it = EnvironmentItemType.Items.Find(x => x.ID == xa.value);
							if (it == null)
								XmlErrorHelper.UnknownReference(xa.value, "Environmental Item", "Environment Set");
							Items.Add(it);
							break;
						case "Weight":
							// Int32.Parse throws on non-integer text.
							Weights.Add(Int32.Parse(xa.value));
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(xa, "Environment Item Set Item");
							break;
					}
				}
			}

			/// <summary>
			/// Leaving ClusterRadius at 0 selects grid ground cover and disables per-item jitter in
			/// GenerateRandomPosition.
			/// </summary>
			private void ReadClustering(IXMLNode xr)
			{
				foreach (XMLAttribute xa in xr.Attributes)
				{
					switch (xa.name)
					{
						case "Min":
							ItemsPerClusterMin = Int32.Parse(xa.value);
							break;
						case "Max":
							ItemsPerClusterMax = Int32.Parse(xa.value);
							break;
						case "ClusterRadius":
							ClusterRadius = XmlHelper.ParseFloat(xa.value);
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(xa, "Environment Item Set Clustering");
							break;
					}
				}
			}

			private void ReadPositioning(IXMLNode xr)
			{
				foreach (XMLAttribute xa in xr.Attributes)
				{
					switch (xa.name)
					{
						case "MaxSlope":
							MaxSlope = XmlHelper.ParseFloat(xa.value);
							break;
						case "MaxHeight":
							MaxHeight = XmlHelper.ParseFloat(xa.value);
							break;
						case "MinSeparation":
							MinSeparation = XmlHelper.ParseFloat(xa.value);
							break;
						case "Underwater":
							MaxUnderwater = XmlHelper.ParseFloat(xa.value);
							break;
						case "MaxUWPlacementDist":
							MinUWPlacementHeight = XmlHelper.ParseFloat(xa.value);
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(xa, "Environment Item Set Positioning");
							break;
					}
				}
				// Only RotationSet children are read. Any other child element is ignored without a
				// report.
				foreach (IXMLNode xc in xr.Children)
				{
					if (xc.type != XMLNodeType.Element)
						continue;
					switch (xc.value)
					{
						case "RotationSet":
							ReadRotationSet(xc);
							break;
					}
				}
			}

			/// <summary>
			/// Each RotationSet contributes one angle. Attributes other than Value are ignored.
			/// </summary>
			private void ReadRotationSet(IXMLNode xr)
			{
				foreach (XMLAttribute xa in xr.Attributes)
				{
					switch (xa.name)
					{
						case "Value":
							Rotations.Add(XmlHelper.ParseFloat(xa.value));
							break;
					}
				}
			}

			private void ReadGeneration(IXMLNode xr)
			{
				foreach (XMLAttribute xa in xr.Attributes)
				{
					switch (xa.name)
					{
						case "Min":
							MinClusters = Int32.Parse(xa.value);
							break;
						case "Max":
							MaxClusters = Int32.Parse(xa.value);
							break;
						case "Chance":
							ClusterChance = XmlHelper.ParseFloat(xa.value);
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(xa, "Environment Item Set Generation");
							break;
					}
				}
			}

			/// <summary>
			/// Channels start at white, so omitted R, G or B attributes stay at 1.
			/// </summary>
			private void ReadPlacement(IXMLNode xr)
			{
				Color c = Color.white;
				foreach (XMLAttribute xa in xr.Attributes)
				{
					switch (xa.name)
					{
						case "MapName":
							MapName = xa.value;
							break;
						case "R":
							c.r = XmlHelper.ParseFloat(xa.value)/255f;
							break;
						case "G":
							c.g = XmlHelper.ParseFloat(xa.value)/255f;
							break;
						case "B":
							c.b = XmlHelper.ParseFloat(xa.value)/255f;
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(xa, "Environment Item Set Generation");
							break;
					}
				}
				ColorCode = c;
				ClusterChance = 1;
			}
		}

		/// <summary>
		/// Groups full-hex tree cluster items by hex type. Each item has a paired random offset at
		/// the same list index.
		/// </summary>
		private class ClusterSet
		{
			public HexType HexType;
			private List<EnvironmentItemType> clusters = new List<EnvironmentItemType>();
			private List<Single> randomOffsets = new List<Single>();

			public ClusterSet(HexType ht)
			{
				this.HexType = ht;
			}

			public void AddItem(EnvironmentItemType t, Single offset)
			{
				clusters.Add(t);
				randomOffsets.Add(offset);
			}

			public EnvironmentItemType GetRandomCluster(FastRandom random, out Single offset)
			{
				// The offset is taken from the same index, so the item and its jitter range always
				// belong together.
				Int32 result = random.Range(0, clusters.Count - 1);
				offset = randomOffsets[result];
				return clusters[result];
			}

			/// <summary>
			/// Visibility comes from the first added cluster item only.
			/// </summary>
			public Single[] MaxVisibleDist2
			{
				get { return clusters[0].MaxVisibleDist2; }
			}
		}

		public class ItemPlacement
		{
			public readonly EnvironmentManager.IItem Item;
			public readonly Vector3 Pos;
			public readonly Quaternion Rot;

			public ItemPlacement(EnvironmentManager.IItem it, Vector3 pos, Quaternion rot)
			{
				this.Item = it;
				Pos = pos;
				Rot = rot;
			}
		}

		/// <summary>
		/// Equals the set's position in Sets when it was added, and seeds ground-cover template
		/// generation.
		/// </summary>
		public readonly Int32 Index;
		public readonly List<ItemSet> ItemSets = new List<ItemSet>();

		public string ID { get; private set; }

		/// <summary>
		/// True when any item set targets Part, Waterside or UnderImprovement, or when any full-hex
		/// tree cluster exists.
		/// </summary>
		public bool NeedsFullPartialTest { get; private set; }

		private List<ClusterSet> fullHexTreeClusters;

		public static readonly List<EnvironmentSet> Sets = new List<EnvironmentSet>();

		private EnvironmentSet(Int32 index, IXMLNode xr)
		{
			Index = index;
			ReadData(xr);
			NeedsFullPartialTest = ItemSets.Exists(x => x.HexType == HexType.Part || x.HexType == HexType.Waterside || x.HexType == HexType.UnderImprovement)
				|| fullHexTreeClusters != null && fullHexTreeClusters.Count > 0;
		}

		internal static void AddSet(IXMLNode xr)
		{
			EnvironmentSet es = new EnvironmentSet(Sets.Count, xr);
			Sets.Add(es);
		}

		/// <summary>
		/// Templates are built before sorting. Sorting orders item sets by their season-0 visible
		/// distance, farthest first. List.Sort is unstable, so sets with equal distances may change
		/// order.
		/// </summary>
		public void Initialize()
		{
			foreach (ItemSet s in ItemSets)
			{
				if (s.GroundCover)
					s.CreateGroundCoverTemplate();
			}

			ItemSets.Sort(CompareItemSet);
		}

		/// <summary>
		/// Holds one merged mesh of many scattered items, with vertex positions relative to the
		/// template's centre. Submesh i draws with tris[i] and with materials[season][i].
		/// </summary>
		public class GroundCoverTemplate
		{
			public readonly ItemSet Set;
			public readonly Int32 NumPerSquare;

			public Vector3[] verts;
			public Vector3[] normals;
			public Vector2[] uvs;
			public Vector2[] uv2s;
			public Int32[][] tris;
			public Material[][] materials;

			public GroundCoverTemplate(ItemSet set, Int32 numPerSqaure, FastRandom random)
			{
				this.Set = set;
				NumPerSquare = numPerSqaure;
				List<Vector2>[] itemPositions = CreateItemPositions(random);
				CreateBuffers(itemPositions);
			}

			/// <summary>
			/// The half extents bound the scatter. A grid with 2 per side gives ±16 by ±13.856406,
			/// which is one cell. A cluster gives ±ClusterRadius on both axes.
			/// </summary>
			private List<Vector2>[] CreateItemPositions(FastRandom random)
			{
				Single halfWidth, halfHeight;
				if (Set.ClusterRadius == 0)
				{
					halfWidth = 64f/(2*NumPerSquare);
					halfHeight = 55.425625f/(2*NumPerSquare);
				}
				else
				{
					halfWidth = halfHeight = Set.ClusterRadius;
				}
				Int32 numItems;
				if (Set.ClusterRadius != 0)
				{
					if (Set.ItemsPerClusterMin != Set.ItemsPerClusterMax)
					{
						// A cluster set with min 4 and max 8 and one cluster always uses 6 items.
						// With more clusters each template rolls its own count.
						if (Set.MaxClusters == 1)
							numItems = (Set.ItemsPerClusterMin + Set.ItemsPerClusterMax)/2;
						else
							numItems = random.Range(Set.ItemsPerClusterMin, Set.ItemsPerClusterMax);
					}
					else
						numItems = Set.ItemsPerClusterMax;
				}
				else
				{
					// Grid mode spreads MaxClusters over the cells. Example: 40 over 2×2 cells
					// gives 10 per cell.
					numItems = Set.MaxClusters/(NumPerSquare*NumPerSquare);
				}
				// Truncation after scaling means 10 items at density 0.75 become 7.
				numItems = (Int32) (numItems*TerrainGlobalSettings.Instance.GrassDensity);
				List<Vector2>[] itemPositions = new List<Vector2>[Set.Items.Count];
				for (Int32 i = 0; i < itemPositions.Length; i++)
					itemPositions[i] = new List<Vector2>();
				for (Int32 i = 0; i < numItems; i++)
				{
					Int32 itemIndex = 0;
					if (Set.Items.Count > 1)
					{
						Int32 pick = random.Range(Set.TotalWeights);
						Int32 tmp = 0;
						while (tmp < Set.Weights.Count)
						{
							Int32 weight = Set.Weights[tmp];
							if (pick < weight)
								break;
							pick -= weight;
							tmp++;
							itemIndex++;
						}
					}
					Vector2 pos = Vector2.zero;
					pos.x = random.Range(-halfWidth, halfWidth);
					pos.y = random.Range(-halfHeight, halfHeight);
					itemPositions[itemIndex].Add(pos);
				}
				return itemPositions;
			}

			/// <summary>
			/// Uses only the first LOD, mesh and material set of each item. Items whose season-0
			/// material is the same share a submesh. triCount counts index entries, three per
			/// triangle, and the final log divides by 3 to report triangles.
			/// </summary>
			private void CreateBuffers(List<Vector2>[] itemPositions)
			{
				Int32[] itemMatIndices = new Int32[Set.Items.Count];

				List<Material> materialList = new List<Material>();
				List<Material>[] materialListList = new List<Material>[4]
				{new List<Material>(), new List<Material>(), new List<Material>(), new List<Material>()};
				List<Int32> triCount = new List<Int32>();
				Int32 numVerts = 0;

				for (Int32 i = 0; i < Set.Items.Count; i++)
				{
					EnvironmentItemType it = Set.Items[i] as EnvironmentItemType;
					EnvironmentItemType.LOD lod = it.LODs[0][0];
					Material mat = lod.materialSets[0, 0][0];
					Int32 i1 = materialList.IndexOf(mat);
					if (i1 == -1)
					{
						i1 = materialList.Count;
						materialList.Add(mat);
						triCount.Add(0);
						// A newly seen material records its four seasonal variants in the same
						// slot, which keeps materials[season] aligned with tris.
						for (Int32 j = 0; j < 4; j++)
							materialListList[j].Add(lod.materialSets[0, j][0]);
					}
					itemMatIndices[i] = i1;
					Mesh m = lod.meshes[0];
					triCount[i1] += m.triangles.Length*itemPositions[i].Count;
					numVerts += m.vertexCount*itemPositions[i].Count;
				}

				verts = new Vector3[numVerts];
				normals = new Vector3[numVerts];
				uvs = new Vector2[numVerts];
				uv2s = new Vector2[numVerts];

				tris = new Int32[materialList.Count][];
				for (Int32 i = 0; i < materialList.Count; i++)
					tris[i] = new Int32[triCount[i]];

				materials = new Material[4][];
				for (Int32 i = 0; i < 4; i++)
					materials[i] = materialListList[i].ToArray();

				Int32 vertIndex = 0;

				// Vertices are written material by material, and indices are offset by the copy's
				// first vertex. Example: the second copy of a 4-vertex mesh starts at 4, so its
				// index 2 becomes 6.
				for (Int32 materialIndex = 0; materialIndex < materialList.Count; materialIndex++)
				{
					Int32 triIndex = 0;
					for (Int32 itemIndex = 0; itemIndex < Set.Items.Count; itemIndex++)
					{
						if (itemMatIndices[itemIndex] != materialIndex)
							continue;
						EnvironmentItemType envType = Set.Items[itemIndex] as EnvironmentItemType;
						EnvironmentItemType.LOD lod = envType.LODs[0][0];

						Mesh mesh = lod.meshes[0];
						Vector3[] vs = mesh.vertices;
						Vector3[] ns = mesh.normals;
						Vector2[] ps = mesh.uv;
						Vector2[] p2s = mesh.uv2;
						Int32[] fs = mesh.triangles;

						for (Int32 placeIndex = 0; placeIndex < itemPositions[itemIndex].Count; placeIndex++)
						{
							Int32 tvInd = vertIndex;
							Vector2 itemPos = itemPositions[itemIndex][placeIndex];
							for (Int32 i = 0; i < mesh.vertexCount; i++)
							{
								Vector3 v = vs[i];
								// The template's 2D position maps to mesh x and z, and the mesh
								// height is left unchanged.
								v.x += itemPos.x;
								v.z += itemPos.y;
								verts[vertIndex] = v;
								normals[vertIndex] = ns[i];
								uvs[vertIndex] = ps[i];
								uv2s[vertIndex] = p2s[i];
								vertIndex++;
							}

							for (Int32 i = 0; i < fs.Length; i++)
								tris[materialIndex][triIndex++] = fs[i] + tvInd;
						}
					}
				}
				MyDebug.Info("Environment", "Num materials " + materialList.Count);
				for (Int32 i = 0; i < materialList.Count; i++)
					MyDebug.Info("Environment", "Mat " + i + " Tris " + tris[i].Length/3);
			}
		}

		/// <summary>
		/// Both output lists are assigned before the try block, so any exception is logged and the
		/// caller gets whatever was added up to that point. The itemPositions array is indexed by
		/// ItemType, which requires type values below 7.
		/// </summary>
		public void GetSquareItems(SPos pos, HexType hexType, Single minViewDist2, SeasonType season,
			out List<ItemPlacement> discreteItems, out List<ItemPlacement> toCompound)
		{
			discreteItems = new List<ItemPlacement>();
			toCompound = new List<ItemPlacement>();
			List<Vector2>[] itemPositions = new List<Vector2>[7];
			for (Int32 i = 0; i < 7; i++)
				itemPositions[i] = new List<Vector2>();

			EnvironmentItemMask environmentItemMask = null;
			if (EnvironmentItemMask.Map[pos])
			{
				environmentItemMask = EnvironmentItemMask.Map.Get(pos);
			}
			Boolean occupied = GameWorldController.HexIsOccupied(pos);

			try
			{
				// The seed combines the square's coordinates. Example: square (3,2) gives 3 + 2048
				// = 2051, so the same square always draws the same sequence.
				FastRandom random = new FastRandom(pos.X + (pos.Y << 10));
				// At most one tree cluster item is placed, only on unoccupied squares. It goes at
				// the square centre, jittered by up to the paired offset and yawed 0 or 180. Its
				// position is recorded so that later separation checks avoid it.
				if (fullHexTreeClusters != null && !occupied)
				{
					ClusterSet cs = fullHexTreeClusters.Find(x => x.HexType == hexType);
					if (cs != null && minViewDist2 < cs.MaxVisibleDist2[(Int32) season])
					{
						Single randomOffset;
						EnvironmentItemType toPlace = cs.GetRandomCluster(random, out randomOffset);
						Vector3 worldpos = SMap.SquareToWorld(pos);
						worldpos.x += 64*.5f;
						worldpos.z += 55.425625f*.5f;
						worldpos.x += random.Range(-randomOffset, randomOffset);
						worldpos.z += random.Range(-randomOffset, randomOffset);
						worldpos.y = HeightMapManager.GetHeightAtPoint(worldpos.x, worldpos.z);
						Int32 angle = random.Range(0, 360);
						angle = angle < 180 ? 0 : 180;
						Quaternion rot = Quaternion.Euler(0, angle, 0);
						ItemPlacement ip = new ItemPlacement(toPlace, worldpos, rot);
						discreteItems.Add(ip);
						itemPositions[(Int32) toPlace.Type].Add(new Vector2(worldpos.x, worldpos.z));
					}
				}

				foreach (ItemSet s in ItemSets)
				{
					if (s.HexType != HexType.Any && s.HexType != hexType)
						continue;
					if (s.MaxVisibleDist2[(Int32) season] < minViewDist2)
						continue;
					if (s.Season != SeasonType.Any && s.Season != season)
						continue;
					Int32 numClusters = 0;
					// Placement dots already cover the whole square, so a mapped set runs a single
					// cluster.
					if (!String.IsNullOrEmpty(s.MapName))
					{
						numClusters = 1;
					}
					else if (s.MinClusters != s.MaxClusters)
					{
						numClusters = random.Range(s.MinClusters, s.MaxClusters);
					}
					else
					{
						numClusters = s.MaxClusters;
					}
					if (s.GroundCover)
					{
						s.CreateCompoundItems(pos, discreteItems, numClusters, random, environmentItemMask);
					}
					else
					{
						for (Int32 i0 = 0; i0 < numClusters; i0++)
						{
							// Occupied squares still allow sets that contain none of rocks,
							// buildings or tree clusters.
							if (occupied && (s.HasRocks || s.HasBuildings || s.HasTreeClusters))
								continue;
							// With a chance of exactly 1 no number is drawn, so the random
							// sequence consumed by later sets is unchanged.
							if (s.ClusterChance != 1f && random.NextFloat() > s.ClusterChance)
								continue;
							CreateItems(s, discreteItems, toCompound, random, pos, minViewDist2, season, itemPositions, environmentItemMask);
						}
					}
				}
			}
			catch (Exception ex)
			{
				MyDebug.Error("Terrain", "Exception thrown creating items in set " + ID + "\n" + ex);
			}
		}

		/// <summary>
		/// Each placed item is either recorded as a placement or skipped. Items pass the terrain,
		/// separation and mask checks, get a yaw, and are routed to discreteItems or toCompound
		/// according to view distance.
		/// </summary>
		private void CreateItems(ItemSet set, List<ItemPlacement> discreteItems, List<ItemPlacement> toCompound, FastRandom random, SPos pos,
			Single minViewDist2, SeasonType season, List<Vector2>[] itemPositions, EnvironmentItemMask envItemMask)
		{
			//Find the position of the square in world coordinates.
			Vector3 topLeft = SMap.SquareToWorld(pos);
			Vector3 squarePos = SMap.SquareCenterToWorld(pos);
			topLeft.y = 0;
			//How many environment items will be placed in this cluster?
			Int32 numItemsInCluster;
			Vector2[] dots = null;
			// The terrain's seasonal material supplies the texture width used to convert placement
			// dots to world positions.
			TerrainType t = SMap.Current.GetTerrain(pos);
			Int32 mat = t.MaterialIndices[(Int32) season];
			Single width = TMatManager.TextureWidths[mat];
			if (!String.IsNullOrEmpty(set.MapName))
			{
				dots = EnvironmentPosManager.GetPlacementDotsForTextureSquare(set.MapName, set.ColorCode, mat, topLeft);
				numItemsInCluster = dots.Length;
			}
			else
			{
				if (set.ItemsPerClusterMin != set.ItemsPerClusterMax)
				{
					numItemsInCluster = random.Range(set.ItemsPerClusterMin, set.ItemsPerClusterMax);
				}
				else
				{
					numItemsInCluster = set.ItemsPerClusterMax;
				}
			}
			Single minHeight = HeightMapManager.SeaLevel - set.MinUWPlacementHeight;
			for (Int32 i1 = 0; i1 < numItemsInCluster; i1++)
			{
				Int32 itemIndex = 0;
				if (set.Items.Count > 1)
				{
					Int32 pick = random.Range(set.TotalWeights);
					Int32 temp = 0;
					while (temp < set.Weights.Count)
					{
						Int32 weight = set.Weights[temp];
						if (pick < weight)
							break;
						pick -= weight;
						temp++;
						itemIndex++;
					}
				}
				EnvironmentManager.IItem itemToPlace = set.Items[itemIndex];
				Vector3 worldPos = Vector3.zero;
				if (!String.IsNullOrEmpty(set.MapName))
				{
					// Dot positions get no retries. A dot that is too close or on invalid terrain
					// is simply skipped.
					var temp = dots[i1];
					worldPos = TMatManager.GetWorldPosForTerrainUV(width, temp.x, temp.y);
					worldPos.y = HeightMapManager.GetHeightAtPoint(worldPos.x, worldPos.z);
					if (IsTooClose(set, itemToPlace.Type, worldPos, itemPositions) || !IsPositionValid(set, worldPos))
						continue;
				}
				else
				{
					if (!GenerateRandomPosition(set, itemToPlace.Type, topLeft, random, itemPositions, ref worldPos))
						continue;
				}
				// The mask is sampled relative to the square centre. Buildings are dropped on any
				// square that has a mask at all.
				if (envItemMask != null && envItemMask.MaskedAt(worldPos.x - squarePos.x, worldPos.z - squarePos.z))
					continue;
				if (envItemMask != null && itemToPlace.Type == EnvironmentItemType.ItemType.Building)
					continue;
				worldPos.y = Mathf.Max(worldPos.y, minHeight);
				Quaternion rot;
				if (set.Rotations.Count > 0)
				{
					rot = Quaternion.Euler(0, set.Rotations[random.Range(set.Rotations.Count)], 0);
				}
				else
				{
					Int32 r = random.Range(0, 360);
					r = r < 180 ? 0 : 180;
					rot = Quaternion.Euler(0, r, 0);
				}
				MyDebug.Assert(itemIndex < set.Items.Count, "Resources",
					"Index out of range " + itemIndex + " of " + set.Items.Count);
				MyDebug.Assert(set.Items[itemIndex] != null, "Resources",
					"Null item " + set.ItemNames[itemIndex]);
				MyDebug.Assert(itemIndex < set.Items.Count,
					"Index out of range " + itemIndex + " of " + set.Items.Count);
				MyDebug.Assert(set.Items[itemIndex] != null, "Null item " + set.ItemNames[itemIndex]);
				ItemPlacement p = new ItemPlacement(itemToPlace, worldPos, rot);

				// Items too far to show are still recorded below, so separation results do not
				// depend on the view distance.
				Single maxDist = itemToPlace.MaxDistance(season);
				Boolean show = maxDist >= minViewDist2;
				if (show)
				{
					// Bushes and grass always compound. Other item types decide per distance and
					// season through ShouldCompoundAtDistance.
					Boolean compound = itemToPlace.Type == EnvironmentItemType.ItemType.Bush || itemToPlace.Type == EnvironmentItemType.ItemType.Grass;
					if (!compound && itemToPlace is EnvironmentItemType)
					{
						EnvironmentItemType t2 = (EnvironmentItemType) itemToPlace;
						compound = t2.ShouldCompoundAtDistance(minViewDist2, season);
					}
					if (compound)
						toCompound.Add(p);
					else
						discreteItems.Add(p);
				}
				itemPositions[(Int32) set.Items[itemIndex].Type].Add(new Vector2(worldPos.x, worldPos.z));
			}
		}

		/// <summary>
		/// The cluster centre is drawn within ±(half size − radius) of the square centre, and the
		/// item is then jittered by ±radius. Example: a radius of 8 keeps x within 0–64 of the
		/// square. Only separation failures retry, up to 11 draws in total. Invalid terrain fails
		/// at once, and off-map points only raise a warning.
		/// </summary>
		private Boolean GenerateRandomPosition(ItemSet itemSet, EnvironmentItemType.ItemType type, Vector3 topLeft,
			FastRandom random, List<Vector2>[] itemPositions, ref Vector3 worldPos)
		{
			Single hexWidth = 32, hexHeight = 27.712812f;
			Single minX = hexWidth - itemSet.ClusterRadius, minZ = hexHeight - itemSet.ClusterRadius;
			Boolean isValid = true;
			Boolean tryAgain = true;
			Int32 count = 0;
			while (tryAgain)
			{
				tryAgain = false;
				Vector3 center = topLeft;
				center.x += hexWidth + random.Range(-minX, minX);
				center.z += hexHeight + random.Range(-minZ, minZ);
				worldPos = center;
				if (itemSet.ClusterRadius != 0)
				{
					worldPos.x += random.Range(-itemSet.ClusterRadius, itemSet.ClusterRadius);
					worldPos.z += random.Range(-itemSet.ClusterRadius, itemSet.ClusterRadius);
				}
				if (worldPos.x < 0 || worldPos.z < 0)
				{
					MyDebug.Warning("Terrain", "Terrain", "Off map object " + worldPos + "\nCluster Center " + center +
					                                      " radius " + itemSet.ClusterRadius);
					MyDebug.Warning("Terrain", "Off map object " + worldPos + "\nCluster Center " + center + " radius " +
					                           itemSet.ClusterRadius);
				}
				worldPos.y = HeightMapManager.GetHeightAtPoint(worldPos.x, worldPos.z);
				if (!IsPositionValid(itemSet, worldPos))
					isValid = false;
				if (isValid && IsTooClose(itemSet, type, worldPos, itemPositions))
				{
					count++;
					if (count > 10)
					{
						isValid = false;
					}
					else
					{
						tryAgain = true;
					}
				}
			}
			return isValid;
		}

		/// <summary>
		/// Example: with sea level 10 and y 8 the depth is 2, so MaxUnderwater must be at least 2.
		/// Slope and height limits must also hold.
		/// </summary>
		private Boolean IsPositionValid(ItemSet itemSet, Vector3 itemPos)
		{
			Boolean result = HeightMapManager.SeaLevel - itemPos.y <= itemSet.MaxUnderwater
			                 && HeightMapManager.GetSlopeAtPoint(itemPos.x, itemPos.z) <= itemSet.MaxSlope
			                 && itemPos.y <= itemSet.MaxHeight;
			return result;
		}

		private Boolean IsTooClose(ItemSet itemSet, EnvironmentItemType.ItemType type, Vector3 itemPos,
			List<Vector2>[] itemLists)
		{
			// A MinSeparation of 0 disables spacing checks.
			return itemSet.MinSeparation > 0 && !SeparationOk(itemPos, itemSet.MinSeparation, type, itemLists);
		}

		/// <summary>
		/// Grass is exempt. Other items are compared only with recorded items of the same type,
		/// using squared distance. Example: minSep 3 gives 9, so an existing item at distance 2,
		/// squared 4, fails the check.
		/// </summary>
		private Boolean SeparationOk(Vector3 pos, Single minSep, EnvironmentItemType.ItemType itemType,
			List<Vector2>[] itemLists)
		{
			if (itemType == EnvironmentItemType.ItemType.Grass)
				return true;
			Single sep = minSep*minSep;
			Vector2 p2 = new Vector2(pos.x, pos.z);
			foreach (Vector2 p in itemLists[(Int32) itemType])
			{
				Vector2 d = p - p2;
				if (d.sqrMagnitude < sep)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Returns -1 when a reaches farther in season 0, which sorts sets in descending order of
		/// that distance.
		/// </summary>
		private static Int32 CompareItemSet(ItemSet a, ItemSet b)
		{
			Int32 result = 0;
			if (a.MaxVisibleDist2[0] > b.MaxVisibleDist2[0])
				result = -1;
			else if (a.MaxVisibleDist2[0] < b.MaxVisibleDist2[0])
				result = 1;
			return result;
		}

		private void ReadData(IXMLNode xr)
		{
			foreach (XMLAttribute xa in xr.Attributes)
			{
				switch (xa.name)
				{
					case "Name":
						ID = xa.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(xa, "Environment Set");
						break;
				}
			}
			foreach (IXMLNode xc in xr.Children)
			{
				if (xc.type != XMLNodeType.Element)
					continue;
				switch (xc.value)
				{
					case "FullHexTreeCluster":
						ReadFullHexTreeCluster(xc);
						break;
					case "ItemSet":
						ReadItemSet(xc);
						break;
					default:
						XmlErrorHelper.UnexpectedElement(xc, "Environment Set");
						break;
				}
			}
		}

		private void ReadItemSet(IXMLNode xr)
		{
			ItemSet s = new ItemSet(xr, this);
			ItemSets.Add(s);
		}

		/// <summary>
		/// The offset defaults to 1 and the hex type to Full. Unlike item sets, HexType is parsed
		/// case-sensitively here. Elements with the same hex type add items to one shared
		/// ClusterSet.
		/// </summary>
		private void ReadFullHexTreeCluster(IXMLNode xr)
		{
			EnvironmentItemType it = null;
			Single offset = 1;
			HexType ht = HexType.Full;
			foreach (XMLAttribute xa in xr.Attributes)
			{
				switch (xa.name)
				{
					case "Item":
						String fhcName = xa.value;
						it = EnvironmentItemType.Items.Find(x => x.ID == fhcName) as EnvironmentItemType;
						if (it == null)
							XmlErrorHelper.UnknownReference(fhcName, "Environmental Item", "Full Hex Tree Cluster");
						break;
					case "RandomOffset":
						offset = XmlHelper.ParseFloat(xa.value);
						break;
					case "HexType":
						ht = (HexType) Enum.Parse(typeof (HexType), xa.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(xa, "Environment Set FullHexTreeCluster");
						break;
				}
			}
			if (fullHexTreeClusters == null)
				fullHexTreeClusters = new List<ClusterSet>();
			ClusterSet cs = fullHexTreeClusters.Find(x => x.HexType == ht);
			if (cs == null)
			{
				cs = new ClusterSet(ht);
				fullHexTreeClusters.Add(cs);
			}
			cs.AddItem(it, offset);
		}
	}
}
