/*
 * Holds part of a stack's units with its own movement or attack orders, path and lazily built
 * movement caps. A split is made either from a unit list, which arranges the formation around the
 * origin and takes the parent's facing, or by copying an existing stack's units and orders. The
 * target stack is kept as both a reference and an ID, and only the ID survives serialization.
 * OnLoadGame must therefore run after loading to find the stack again and refresh the caps.
 */
using UnityEngine;
using System.Collections.Generic;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Stacks
{
	/// <summary>
	/// Gamecore object which represents a part of the Stack. Each stack movement must use its own movement caps, therefore, when unit splits off we must recalculate move caps
	/// </summary>
	public class StackSplit
	{
		public readonly UnitStack Parent;
		public readonly int UniqueID;
		public readonly OrderedList<GameUnit> Units = new OrderedList<GameUnit>();
		public UnitStackFormation Formation = new UnitStackFormation();

		public bool AutoExpore;
		HexMoveCaps moveCaps;
		/// <summary>
		/// Mirrors TargetStack's UniqueID, with -1 meaning no target; the TargetStack setter keeps
		/// the two in step.
		/// </summary>
		int _targetStackID = -1;
		[System.NonSerialized]
		UnitStack _TargetStack;

		public StackSplit(UnitStack parent, int id, List<GameUnit> units)
		{
			Parent = parent;
			UniqueID = id;
			foreach (GameUnit gu in units) Units.Add(gu);
			Formation.SetFormationPositions(units, units, Vector3.zero, 0);
			TargetFacing = parent.TargetFacing;
		}

		/// <summary>
		/// Initialise a split using the units and orders of an existing stack.
		/// </summary>
		public StackSplit(UnitStack from, UnitStack parent, int id)
		{
			Parent = parent;
			UniqueID = id;

			// copy the units, orders and formation
			foreach (GameUnit gu in from.Units) Units.Add(gu);
			Formation = from.Formation;
			TargetFacing = from.TargetFacing;
			// The path object is assigned, not rebuilt, so the split and the source stack refer to
			// the same path instance.
			HexPath = from.HexPath;
			NextTurnStartStep = from.NextTurnStartStep;
			Order = from.Order;
			TargetStack = from.TargetStack;
			TrackTarget = from.TrackTarget;
		}

		/// <summary>
		/// Private Protobuf constructor
		/// </summary>
		StackSplit() 
		{ }

		public int NumUnits { get { return Units.Count; } }
		/// <summary>
		/// With no path, the destination falls back to the parent's last map position.
		/// </summary>
		public SPos DestinationSquare { get { return HexPath != null ? HexPath.End : Parent.LastMapPos; } }
		public HexMovePath HexPath { get; private set; }
		public int NextTurnStartStep { get; private set; }
		public float TargetFacing { get; set; }
		public UnitStack.StackOrder Order { get; private set; }
		public UnitStack TargetStack { get { return _TargetStack; } private set { _TargetStack = value; _targetStackID = value != null ? value.UniqueID : -1; } }
		public bool TrackTarget { get; private set; }

		public HexMoveCaps MoveCaps
		{
			get
			{
				// Built on first read from the current units. RemoveUnit leaves this cache in
				// place; ResetMoveCaps clears it so the next read rebuilds it.
				if (moveCaps == null) moveCaps = new HexMoveCaps(Units);
				return moveCaps;
			}
		}

		public void OrderMove(HexMovePath mp, float facing)
		{
			HexPath = mp;
			TargetFacing = facing;
			NextTurnStartStep = 0;
			Order = UnitStack.StackOrder.Move;
			TargetStack = null;
		}

		public void Attack(HexMovePath mp, float facing, UnitStack target, bool track)
		{
			HexPath = mp;
			TargetFacing = facing;
			NextTurnStartStep = 0;
			Order = UnitStack.StackOrder.Attack;
			TargetStack = target;
			TrackTarget = track;
		}


		public void RemoveUnit(GameUnit gu)
		{
			Units.Remove(gu);
		}

		public void ArrangeUnits()
		{
			Formation.SetFormationPositions(Units, Units, Vector3.zero, 0);
		}

		public GameUnit GetUnit(int index)
		{
			return Units[index];
		}
		public int GetUnitIndex(GameUnit gu)
		{
			return Units.IndexOf(gu);
		}

		public void OnLoadGame()
		{
			if (_targetStackID != -1)
			{
				_TargetStack = UnitStack.Stacks.Find(x => x.UniqueID == _targetStackID);
			}
			else
			{
				_TargetStack = null;
			}
			// Caps that were never built need no reload, since the first read creates them.
			if(moveCaps != null)
			{
				moveCaps.OnGameLoaded();
			}
			if(HexPath != null)
			{
				HexPath.MoveCaps.OnGameLoaded();
			}
		}

		public void CopyOrdersFrom(UnitStack st)
		{
			Order = st.Order;
			TargetStack = st.TargetStack;
			TrackTarget = st.TrackTarget;
			if (st.HexPath != null)
			{
				// Unlike the copying constructor, this builds a new path from the stack's last map
				// position to the same end, reusing its caps and restrictions, and restarts at
				// step zero.
				HexPath = new HexMovePath(st.LastMapPos, st.HexPath.End, st.Player, st.HexPath.MoveCaps, st.HexPath.Restrictions);
				NextTurnStartStep = 0;
			}
			else
			{
				HexPath = null;

			}
			TargetFacing = st.TargetFacing;
		}

		public void ResetMoveCaps()
		{
			moveCaps = null;
		}
	}
}
