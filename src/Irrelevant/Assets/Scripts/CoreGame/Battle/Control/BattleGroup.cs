/*
 * Clusters battle units into groups whose members form a chain of edge-to-edge gaps under 40, and
 * keeps each group's centroid, averaged facing and enclosing radius current. UpdateGroups is the
 * per-pass entry point: it drops empty groups, refreshes their geometry, splits any group that is
 * no longer one connected chain, then merges groups that touch. A split flood-fills from the
 * group's first unit, and DivideIntoBattleGroups regroups the units it could not reach.
 * UnitRadius, the larger of formation width and depth, gives each unit's size.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control
{
	public class BattleGroup
	{
		/// <summary>
		/// Gaps are measured edge to edge: centre distance minus both unit radii. For example,
		/// centres 100 apart with radii 30 and 25 leave a gap of 45, which is too far to link.
		/// </summary>
		private const float MAX_UNIT_SEPARATION = 40f;


		/// <summary>
		/// Shared by all groups; each constructor takes the next value.
		/// </summary>
		private static int nextTag = 0;
		public readonly int UniqueID;
		public List<BattleUnit> Units;
		public Vector2 Center;
		public float Facing;
		public float Radius;


		/// <summary>
		/// Copies the caller's list, so later changes don't touch it. The list must hold at least
		/// one unit, or units[0] throws; the seeded Center and Facing are then recomputed.
		/// </summary>
		public BattleGroup(List<BattleUnit> units)
		{
			UniqueID = nextTag++;
			Units = new List<BattleUnit>(units);
			Facing = units[0].Unit.Facing;
			Radius = 1f;
			Center = units[0].Unit.WorldPos2;
			UpdatePositionAndSize();
		}

		public BattleGroup(BattleUnit bu)
		{
			UniqueID = nextTag++;
			Units = new List<BattleUnit>();
			Units.Add(bu);
			Facing = bu.Unit.Facing;
			Radius = 1f;
			Center = bu.Unit.WorldPos2;
			UpdatePositionAndSize();
		}

		public void AddUnit(BattleUnit bu)
		{
			Units.Add(bu);
			UpdatePositionAndSize();
		}

		public void RemoveUnit(BattleUnit bu)
		{
			Units.Remove(bu);
			UpdatePositionAndSize();
		}

		/// <summary>
		/// Returns the smallest edge-to-edge gap from bu to any member, clamped to 0 when they
		/// overlap. An empty group returns float.MaxValue.
		/// </summary>
		public float Distance(BattleUnit bu)
		{
			float res = float.MaxValue;
			Vector2 pos = bu.Unit.WorldPos2;
			float r = UnitRadius(bu.Unit);
			foreach (BattleUnit other in Units)
			{
				float d = (other.Unit.WorldPos2 - pos).magnitude;
				d -= r + UnitRadius(other.Unit);
				if (d < res)
				{
					res = d;
				}
			}

			if (res < 0f)
			{
				res = 0f;
			}

			return res;
		}

		public static void UpdateGroups(List<BattleGroup> groups)
		{
			// Empty groups go first because UpdatePositionAndSize divides by the unit count.
			groups.RemoveAll(x => x.Units.Count == 0);

			foreach (BattleGroup bg in groups)
			{
				bg.UpdatePositionAndSize();
			}

			// Loops over a snapshot because split-off groups are appended to groups inside the
			// loop; those new groups are not split-checked again in this pass.
			List<BattleGroup> copy = new List<BattleGroup>(groups);
			foreach (BattleGroup bg in copy)
			{
				List<BattleGroup> splits = bg.CheckNeedsToSplit();
				if (splits != null)
				{
					groups.AddRange(splits);
				}
			}

			CheckAndMergeGroups(groups);

			groups.RemoveAll(x => x.Units.Count == 0);
		}

		/// <summary>
		/// Flood fill from Units[0]. A unit joins when it passes the check against the seed's
		/// growing reach circle and is within the threshold of some unit already gathered. Units
		/// found in a round are added only after that round ends. Returns null when nothing is left
		/// unreached; otherwise it removes the unreached units and returns them as new groups.
		/// </summary>
		private List<BattleGroup> CheckNeedsToSplit()
		{
			if (Units.Count < 2)
			{
				return null;
			}

			Vector2 pos = Units[0].Unit.WorldPos2;
			float radius = UnitRadius(Units[0].Unit);
			List<BattleUnit> tmpUnits = new List<BattleUnit>(Units);
			tmpUnits.RemoveAt(0);

			List<BattleUnit> units = new List<BattleUnit>();
			units.Add(Units[0]);
			bool foundOne = true;
			List<BattleUnit> tmps2 = new List<BattleUnit>();
			while (foundOne && tmpUnits.Count > 0)
			{
				foundOne = false;
				tmps2.Clear();
				foreach (BattleUnit other in tmpUnits)
				{
					GameUnit go = other.Unit;
					float d = (go.WorldPos2 - pos).magnitude;
					d -= radius + UnitRadius(go);
					if (d < MAX_UNIT_SEPARATION)
					{
						foreach (BattleUnit bu1 in units)
						{
							float oDist = (go.WorldPos2 - bu1.Unit.WorldPos2).magnitude;
							oDist -= UnitRadius(go) + UnitRadius(bu1.Unit);
							if (oDist < MAX_UNIT_SEPARATION)
							{
								tmps2.Add(other);
								foundOne = true;
								break;
							}
						}
					}
				}

				foreach (BattleUnit tmp2 in tmps2)
				{
					tmpUnits.Remove(tmp2);
					units.Add(tmp2);
					// Widens the reach circle to the far edge of each new unit, so later rounds
					// can reach farther out.
					float dist = (tmp2.Unit.WorldPos2 - pos).magnitude;
					dist += UnitRadius(tmp2.Unit);
					if (dist > radius)
					{
						radius = dist;
					}
				}
			}

			if (tmpUnits.Count == 0)
			{
				return null;
			}

			foreach (BattleUnit tmpu in tmpUnits)
			{
				Units.Remove(tmpu);
			}

			UpdatePositionAndSize();
			return DivideIntoBattleGroups(tmpUnits);
		}

		/// <summary>
		/// Consumes the list it is given, which must not be empty. It seeds a group, sweeps every
		/// unit that ShouldInclude accepts into the existing groups, seeds another group from any
		/// unit still left, and at the end merges groups that touch.
		/// </summary>
		private static List<BattleGroup> DivideIntoBattleGroups(List<BattleUnit> units)
		{
			List<BattleGroup> res = new List<BattleGroup>();
			BattleGroup bg = new BattleGroup(units[0]);
			units.RemoveAt(0);
			res.Add(bg);

			if (units.Count == 0)
			{
				return res;
			}

			while (units.Count > 0)
			{
				foreach (BattleGroup battleGroup in res)
				{
					List<BattleUnit> tmpUnits = new List<BattleUnit>(units);
					foreach (BattleUnit u in tmpUnits)
					{
						if (battleGroup.ShouldInclude(u))
						{
							battleGroup.AddUnit(u);
							units.Remove(u);
						}
					}
				}

				if (units.Count == 0)
				{
					break;
				}

				bg = new BattleGroup(units[0]);
				units.RemoveAt(0);
				res.Add(bg);
			}

			CheckAndMergeGroups(res);

			return res;
		}

		/// <summary>
		/// A cheap bounding-circle test comes first; the exact per-unit check runs only when the
		/// circles are close.
		/// </summary>
		private bool ShouldMerge(BattleGroup other)
		{
			float dist;
			dist = (Center - other.Center).magnitude;
			dist -= Radius + other.Radius;
			if (dist >= MAX_UNIT_SEPARATION)
			{
				return false;
			}

			foreach (BattleUnit u in Units)
			{
				if (UnitWithinRangeOfUnits(other.Units, u))
				{
					return true;
				}
			}

			return false;
		}

		private static bool UnitWithinRangeOfUnits(List<BattleUnit> unitList, BattleUnit bu)
		{
			GameUnit go1 = bu.Unit;
			foreach (BattleUnit u2 in unitList)
			{
				GameUnit go2 = u2.Unit;
				float dist;
				dist = (go1.WorldPos2 - go2.WorldPos2).magnitude;
				dist -= UnitRadius(go1) + UnitRadius(go2);
				if (dist < MAX_UNIT_SEPARATION)
				{
					return true;
				}
			}

			return false;
		}

		private void Merge(BattleGroup other)
		{
			Units.AddRange(other.Units);
			UpdatePositionAndSize();
		}

		private void UpdatePositionAndSize()
		{
			Vector2 pos = Vector2.zero;
			Vector2 dir = Vector2.zero;
			foreach (BattleUnit u in Units)
			{
				pos += u.Unit.WorldPos2;
				// Facings are summed as direction vectors rather than raw angles, then turned back
				// into one facing.
				dir += GameUtils.FacingToVec2(u.Unit.Facing);
			}

			Center = pos / Units.Count;
			Facing = GameUtils.Vec2ToFacing(dir);

			// The radius reaches the far edge of the unit farthest from the centroid, so the
			// circle encloses every unit's footprint.
			float r = 0;
			foreach (BattleUnit u in Units)
			{
				float ur = (u.Unit.WorldPos2 - Center).magnitude;
				ur += UnitRadius(u.Unit);
				if (ur > r)
				{
					r = ur;
				}
			}

			Radius = r;
		}

		private static float UnitRadius(GameUnit gu)
		{
			return Mathf.Max(gu.MaxFormationWidth, gu.FormationDepth);
		}

		/// <summary>
		/// Rescans from the start after every merge, because a merged group grows and can newly
		/// touch groups it missed before. The loop stops once a full pass merges nothing.
		/// </summary>
		private static void CheckAndMergeGroups(List<BattleGroup> groups)
		{
			bool mergedAny = true;
			while (mergedAny)
			{
				mergedAny = false;
				for (int i = 0; i < groups.Count - 1; i++)
				{
					for (int j = i + 1; j < groups.Count; j++)
					{
						if (groups[i].ShouldMerge(groups[j]))
						{
							groups[i].Merge(groups[j]);
							groups.RemoveAt(j);
							mergedAny = true;
							break;
						}

						if (mergedAny)
						{
							break;
						}
					}
				}
			}
		}

		private bool ShouldInclude(BattleUnit bu)
		{
			float dist = (Center - bu.Unit.WorldPos2).magnitude;
			dist -= Radius + UnitRadius(bu.Unit);
			if (dist > MAX_UNIT_SEPARATION)
			{
				return false;
			}

			return UnitWithinRangeOfUnits(Units, bu);
		}
	}
}
