/*
 * Builds an ordered, fixed-capacity list of steps for a unit to carry out: moves, turns, waits,
 * animations and firing steps. Each Add method writes a new Segment at slot NumSegments and
 * advances the count, and GetSegment reads segments back by index. The capacity is set once in the
 * constructor; adding past it throws IndexOutOfRangeException.
 */
using Irrelevant.Assets.Scripts.Animation;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	public class ActionPath
	{
		public enum SegmentType
		{
			PlayAnimation,
			
			Straight,
			Curve,
			Turn,
			Wait,
			
			MoveToIndividualTarget,

			// Firing specific segments below
			FS_FaceTarget,
			FS_StartReloadAction,
			FS_StartReloadLoopAction,
			FS_StartReloadEndAction,
			FS_StartFireAction,
			FS_FireActionFirstFrame,
			FS_WaitUntilTime,
			FS_CreateProjectile,
			FS_WaitForUnit,
			FS_WaitRandom,
			FS_Wait,
			FS_FireProjectile,
			FS_GotoStep,
			FS_EnableProjectileEffects
		}

		/// <summary>
		/// Which fields matter depends on Type: Target and Pivot for movement, and Param1 holds the
		/// facing for Curve and Turn, the seconds for Wait, or the firing step's value.
		/// </summary>
		internal class Segment
		{
			public SegmentType Type;
			public Vector2 Target;
			public Vector2 Pivot;
			public float Param1;
			public AnimSet.AnimAction Action;
			
			public Segment(SegmentType type, Vector2 target, AnimSet.AnimAction action)
			{
				Type = type;
				Target = target;
				Action = action;
			}

			public Segment(SegmentType type, Vector2 target, Vector2 pivot, float facing, AnimSet.AnimAction action)
			{
				Type = type;
				Target = target;
				Pivot = pivot;
				Action = action;
				Param1 = facing;
			}

			public Segment(SegmentType type, float param)
			{
				Type = type;
				Param1 = param;
			}

			public Segment(SegmentType type)
			{
				Type = type;
			}

			public Segment(SegmentType type, AnimSet.AnimAction action)
			{
				Type = type;
				Action = action;
			}
		}

		/// <summary>
		/// Slots from NumSegments up to the capacity stay null.
		/// </summary>
		private Segment[] Segments;
		public int NumSegments;
		
		public ActionPath(int maxSegments)
		{
			Segments = new Segment[maxSegments];
		}

		public void AddStraightSegment(Vector2 target, AnimSet.AnimAction action)
		{
			// The post-increment writes into the current count's slot, then advances: with
			// NumSegments 2 the segment goes in slot 2 and the count becomes 3.
			Segments[NumSegments++] = new Segment(SegmentType.Straight, target, action);
		}

		/// <summary>
		/// The final facing is kept in Param1.
		/// </summary>
		public void AddCurveSegment(Vector2 target, Vector2 pivot, float finalFacing, AnimSet.AnimAction action)
		{
			Segments[NumSegments++] = new Segment(SegmentType.Curve, target, pivot, finalFacing, action);
		}

		internal void AddAnimationSegment(AnimSet.AnimAction action)
		{
			Segments[NumSegments++] = new Segment(SegmentType.PlayAnimation, action);
		}

		internal void AddAnimationSegment(AnimSet.AnimAction action, Vector2 target)
		{
			Segments[NumSegments++] = new Segment(SegmentType.PlayAnimation, target, action);
		}
		
		public void AddTurnSegment(float facing)
		{
			Segments[NumSegments++] = new Segment(SegmentType.Turn, facing);
		}

		public void AddWaitSegment(float seconds)
		{
			Segments[NumSegments++] = new Segment(SegmentType.Wait, seconds);
		}

		public void AddIndividualTargetSegment()
		{
			Segments[NumSegments++] = new Segment(SegmentType.MoveToIndividualTarget);
		}

		/// <summary>
		/// Any SegmentType is accepted here without checking; Param1 is left at 0.
		/// </summary>
		public void AddFiringSegment(SegmentType segType)
		{
			Segments[NumSegments++] = new Segment(segType);
		}

		public void AddFiringSegment(SegmentType segType, float param)
		{
			Segments[NumSegments++] = new Segment(segType, param);
		}

		/// <summary>
		/// The index is not checked against NumSegments, so one below the capacity but at or past
		/// the count returns null.
		/// </summary>
		internal Segment GetSegment(int s)
		{
			return Segments[s];
		}
	}
}
