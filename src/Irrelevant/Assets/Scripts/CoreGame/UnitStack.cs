/*
 * Models a player's group of game units that sits on one map hex, and covers its orders, its
 * multi-turn hex path, its subgroups with separate orders ("splits"), its garrison state and its
 * part in battles. Constructors register each stack in the shared Stacks list and in the Map
 * occupation map, and the LastMapPos setter keeps Map in step as the stack moves. Each turn,
 * PrepareForTurnMovement or PrepareForFullPathMovement cuts a TurnPath from HexPath, and
 * DoLogicUpdateForAll then calls LogicUpdate on every step. LogicUpdate runs any settlement entry
 * or exit controller, animates the stack position, and asks HexAccessManager whether the next hex
 * can be claimed. JoinedBattle and PostBattle put the stack under battle control and take it back
 * out, and ExecutionPhaseComplete resets the per-turn state. MakeStacksFromSplits turns splits
 * into stacks of their own.
 */
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame
{
	/// <summary>
	/// Serializable so that SaveGame can store the Stacks list as it stands. The NonSerialized
	/// controller, avatar and target reference are not stored, and LoadGame rebuilds the target
	/// from targetStackID.
	/// </summary>
	[System.Serializable]
	public class UnitStack
	{
		/// <summary>
		/// Creates a stack at pos and registers it in Stacks and Map. A non-null settlement makes
		/// it a garrison, so AddUnit will hide every unit added to it.
		/// </summary>
		public UnitStack(Player p, SPos pos, Settlement settlement, bool isNaval)
		{
			Player = p;
			IsNaval = isNaval;

			// Writes the backing field rather than the LastMapPos setter, because the setter would
			// remove the stack from a Map hex it was never added to. Map.AddItem follows below.
			lastMapPos = NextMapPos = pos;
			WorldPos = GetWorldPos (pos);

			InGarrison = settlement != null;
			Settlement = settlement;

			// nextTag is one static counter that both stack ids and split ids are drawn from, so
			// no stack and no split share an id. SaveGame stores the counter and LoadGame restores
			// it.
			UniqueID = nextTag++;
			Stacks.Add (this);
			
			Map.AddItem (this, pos);
			Order = StackOrder.Stand;
			
			// Gives the starting facing from the hex column in steps of 60 degrees, offset by 30.
			// For example, X = 7 gives 7 % 6 = 1, then 1 * 60 + 30 = 90.
			Facing = (float)(LastMapPos.X % 6 * 60 + 30);
			UpdateUnitBounds ();
		}

		/// <summary>
		/// Builds a new stack at the parent's hex from one split, taking the split's orders and
		/// formation. The units join through AddUnit, which also points each unit's Stack at this
		/// new stack.
		/// </summary>
		public UnitStack(StackSplit sp)
		{
			UnitStack parent = sp.Parent;

			Player = parent.Player;
			IsNaval = parent.IsNaval;

			lastMapPos = NextMapPos = parent.LastMapPos;
			// Unlike the first constructor, this one registers in Map before the stack is added to
			// Stacks, and the Stacks.Add is the last step.
			Map.AddItem (this, lastMapPos);

			WorldPos = GetWorldPos (LastMapPos);
			Facing = parent.Facing;

			Settlement = null;
			InGarrison = false;
			UniqueID = nextTag++;

			// Copies the split's orders, including its nextTurnStartStep, so the new stack
			// continues along the split's path from the point the split had reached.
			CopyOrderFromSplit (sp);
			foreach (GameUnit gu in sp.Units)
				AddUnit (gu);

			// Built after every unit is added, because each AddUnit call sets moveCaps back to
			// null.
			moveCaps = new HexMoveCaps (Units);

			Formation = sp.Formation;
			UpdateUnitBounds ();

			Stacks.Add (this);
		}

		private UnitStack()
		{
		}

		/// <summary>
		/// Flags the stack as destroyed, removes it from Stacks and Map and returns its avatar.
		/// Units are not removed here. Since Stacks is changed, callers that loop over Stacks
		/// collect stacks first and destroy them afterwards.
		/// </summary>
		public void Destroy()
		{
			Destroyed = true;

			Stacks.Remove (this);

			// The Contains test is needed because CheckCityCapture removes a captured garrison
			// from Map before that garrison reaches Destroy through ToDestroyAfterUpdate.
			if (Map.Contains (this, LastMapPos))
				Map.RemoveItem (this, LastMapPos);

			if (Avatar != null) {
				StackAvatar.Release (Avatar);
				Avatar = null;
			}
		}

		/// <summary>
		/// Assigning a different hex moves the stack's Map entry from the old hex to the new one.
		/// Assigning the current hex leaves Map untouched.
		/// </summary>
		public SPos LastMapPos 
		{
			get { return lastMapPos; }
			set 
			{
				if (lastMapPos != value) {
					Map.RemoveItem (this, lastMapPos);
					Map.AddItem (this, value);
					lastMapPos = value;
				}
			}
		}

		public bool IsNaval { get; private set; }

		public int NumUnits 
		{
			get { return Units.Count; }
		}

		/// <summary>
		/// Measured against GetMaxUnitsAllowed, which is the smallest per-type stack limit among
		/// the units held.
		/// </summary>
		public bool IsFull 
		{
			get { return Units.Count >= GetMaxUnitsAllowed (); }
		}

		public StackAvatar Avatar { 
			get {
				return avatar;
			}
			private set { avatar = value; }
		}

		public bool UnfinishedMoves { get; private set; }

		/// <summary>
		/// Gives the end of the ordered path, or the current hex when the stack has no path.
		/// </summary>
		public SPos DestinationSquare 
		{
			get 
			{
				if (HexPath != null)
					return HexPath.End;
				return LastMapPos;
			}
		}

		public HexMovePath HexPath { get; private set; }

		/// <summary>
		/// The index into HexPath.Steps at which the next turn's TurnPath begins. GetPath advances
		/// it, and FinishMoveForTurn and ExecutionPhaseComplete take back any steps that were not
		/// walked.
		/// </summary>
		public int NextTurnStartStep 
		{
			get { return nextTurnStartStep; }
		}

		public float TargetFacing { get; set; }

		public StackOrder Order { get; private set; }

		/// <summary>
		/// Also stores the target's UniqueID, or -1 for no target, because the reference itself is
		/// not serialized and LoadGame finds the target again by this id.
		/// </summary>
		public UnitStack TargetStack
		{
			get { return targetStack; }
			private set { 

				targetStack = value; 
				targetStackID = value != null ? value.UniqueID : -1;
			}
		}

		public bool TrackTarget { get; private set; }

		/// <summary>
		/// Built lazily from the current units. AddUnit, RemoveUnit, CancelSplit and ResetMoveCaps
		/// set it to null so that it is rebuilt on next use.
		/// </summary>
		public HexMoveCaps MoveCaps 
		{
			get 
			{
				if (moveCaps == null)
					moveCaps = new HexMoveCaps (Units);
				return moveCaps;
			}
		}

		public bool CurrentlyWaitingForHex { get; private set; }

		public bool ForceUseElements { get; set; }

		public bool UnderBattleController { get; private set; }

		public BattleInstance CurrentBattle { get; private set; }
		public bool BeenInBattle { get; private set; }
		public bool LostAnyBattles { get; private set; }

		public bool Destroyed { get; private set; }

		/// <summary>
		/// Starts from an empty box at WorldPos and grows it over every unit that is visible and
		/// has soldier avatars. If no unit qualifies, it falls back to a 32 by 32 footprint.
		/// </summary>
		private void UpdateUnitBounds()
		{
			UnitBounds.center = WorldPos;
			UnitBounds.size = Vector3.zero;
			foreach (GameUnit gu in Units) {
				if (!gu.Hidden && gu.HasSoldierAvatars) 
					UnitBounds.Encapsulate (gu.Bounds);
			}

			// Fix for error where encapsulate fails to extend
			if (UnitBounds.size == Vector3.zero)
				UnitBounds.size = new Vector3 (32, 0, 32);
		}

		/// <summary>
		/// A duplicate unit or a full stack is only reported through MyDebug; the unit is still
		/// appended. Each new unit joins NonSplittingUnits, and Merge takes it out again when the
		/// unit belongs to a split.
		/// </summary>
		public void AddUnit(GameUnit gu)
		{
			if (Units.Contains (gu))
				MyDebug.Error ("Units", "Adding unit to stack that already contains it at " + LastMapPos);
			MyDebug.Assert (Units.Count < GetMaxUnitsAllowed (), "Adding unit to full stack at " + LastMapPos);

			if (gu.Stack != null)
				MyDebug.Warning ("Units", "Adding unit to a stack when already in another stack");

			// The unit's back-reference is overwritten even when it still points at another stack.
			// Callers remove the unit from its old stack first.
			gu.Stack = this;
			Units.Add (gu);
			NonSplittingUnits.Add (gu);

			moveCaps = null;

			// Garrisoned units are kept hidden. Adding a unit to a stack outside a garrison does
			// not clear Hidden.
			if (InGarrison)
				gu.Hidden = true;

			if (Avatar != null)
				Avatar.OnStackChanged ();
		}


		/// <summary>
		/// Detaches the unit from Units, from NonSplittingUnits and from its split. isSplitting
		/// skips the split step for MakeStacksFromSplits, which is enumerating that split's Units
		/// at the time and still needs them to build the new stack.
		/// </summary>
		public void RemoveUnit(GameUnit gu, bool updateAvatar, bool isSplitting = false)
		{
			MyDebug.Assert (Units.Contains (gu), "Removing unit from stack that doesn't contain it at " + LastMapPos);

			Units.Remove (gu);
			NonSplittingUnits.Remove (gu);

			if (!isSplitting) {
				// The loop stops at the first split holding the unit. A split left with no units
				// stays in Splits here and is not rearranged.
				foreach (StackSplit split in Splits) {
					if (split.Units.Contains (gu)) {
						split.Units.Remove (gu);
						if (split.Units.Count != 0)
							split.ArrangeUnits ();
						break;
					}
				}
			}

			// Gives back the unit's avatar and clears its Stack reference before the stack's own
			// avatar is refreshed.
			gu.ReleaseAvatar ();
			gu.Stack = null;

			moveCaps = null;

			if (updateAvatar && Avatar != null)
				Avatar.OnStackChanged ();
		}

		public GameUnit GetUnit(int index)
		{
			return Units [index];
		}

		public int GetUnitIndex(GameUnit gu)
		{
			return Units.IndexOf (gu);
		}

		/// <summary>
		/// With no splits, every unit is laid out together. With splits, the main group is laid out
		/// first and the split units are then appended behind it, and both cases end by snapping
		/// all units into place.
		/// </summary>
		public void ArrangeUnits()
		{
			if (Splits.Count == 0) {
				Formation.SetFormationPositions (Units, Units, WorldPos, Facing);
			} else {
				OrderedList<GameUnit> splitUnits = GetListOfSplittingUnits ();
				Formation.SetFormationPositions (Units, NonSplittingUnits, WorldPos, Facing);
				Formation.AddUnitsToFormation (Units, splitUnits, WorldPos, Facing);
			}
			PlaceUnitsInCurrentFormation ();
		}

		/// <summary>
		/// The positions array runs parallel to Units, so index i places Units[i]. Units jump there
		/// at once instead of walking.
		/// </summary>
		public void PlaceUnitsInCurrentFormation()
		{
			GameUnit.Position[] positions = Formation.GetUnitPositions (Units, WorldPos, Facing);
			for (int i = 0; i < Units.Count; i++)
			{
				Units [i].SetStandardFormation ();
				Units [i].SetPositionImmediate (positions [i]);
			}

			UpdateUnitBounds();
		}

		/// <summary>
		/// Joins the units of every split, in Splits order.
		/// </summary>
		public OrderedList<GameUnit> GetListOfSplittingUnits()
		{
			OrderedList<GameUnit> splitUnits = new OrderedList <GameUnit>();
			foreach (StackSplit sp in Splits) {
				splitUnits.AddRange (sp.Units);
			}
			return splitUnits;
		}

		/// <summary>
		/// The main formation is indexed by position in Units, while a split's formation is indexed
		/// by position in that split's Units. After the move, split units are appended to the main
		/// formation again so that the full stack can be placed.
		/// </summary>
		public void MoveUnitInFormation(GameUnit unit, int newRow, int newPosInLine)
		{
			Formation.SetFormationPositions (Units, NonSplittingUnits, WorldPos, Facing);
			if (NonSplittingUnits.Contains (unit)) {
				int unitIndex = Units.IndexOf (unit);
				Formation.MoveUnitInFormation (unitIndex, newRow, newPosInLine, Units);
			} else {
				foreach (StackSplit sp in Splits) {
					if (sp.Units.Contains (unit)) {
						int unitIndex = sp.Units.IndexOf (unit);
						sp.Formation.MoveUnitInFormation(unitIndex, newRow, newPosInLine, sp.Units);
						break;
					}
				}
			}

			if (Splits.Count != 0) {
				OrderedList<GameUnit> splitUnits = GetListOfSplittingUnits ();
				Formation.AddUnitsToFormation (Units, splitUnits, WorldPos, Facing);
			}


			PlaceUnitsInCurrentFormation ();
		}

		public void NotifyStrengthChanged(GameUnit gu)
		{
			if (Avatar != null)
				Avatar.SetBannerStrength ();
		}

		/// <summary>
		/// Stops at the first unit for which fn returns true, so later units are never tested.
		/// </summary>
		public bool Exists(Func<GameUnit, bool> fn)
		{
			for (int i = 0; i < Units.Count; i++) {
				bool existsThisOne = fn (Units [i]);
				if (existsThisOne)
					return true;
			}
			return false;
		}

		/// <summary>
		/// When the stack has no avatar, this first tries to create one. If none can be created,
		/// the change is ignored.
		/// </summary>
		public void UnitBecameVisible(GameUnit gu)
		{
			if (Avatar == null) {
				StackHelper.CreateAvatarIfVisible (this);
				if (Avatar == null)
					return;
			}

			Avatar.UnitVisibilityChanged (gu);
		}

		/// <summary>
		/// Gets a split ready so a subset of units can take separate orders. An existing split with
		/// exactly these units is reused. Otherwise, the units are pulled out of the main group and
		/// of any split. If the main group is left empty, nothing is spawned: the units go back to
		/// the main group and null is returned. Example: main group {A} with split {B}, selecting
		/// {A,B}: the main group empties, B's split becomes empty and is dropped, and A and B form
		/// one group again.
		/// </summary>
		public StackSplit PrepareToOrderSubset(List<GameUnit> splittingUnits)
		{
			StackSplit existing = GetSplitContainingUnits (splittingUnits);
			if (existing != null)
				return existing;

			foreach (GameUnit gu in splittingUnits)
				NonSplittingUnits.Remove (gu);

			// its possible we prepare first for a subset of a single split
			// in this case we don't rearrange or spawn a new stack
			bool shouldSpawnNewStack = NonSplittingUnits.Count != 0;

			// remove units from all splits first
			List<StackSplit> changedSplits = new List<StackSplit> ();
			// A split is recorded only once, so each changed split is rearranged a single time
			// below.
			foreach(GameUnit gu in splittingUnits) {
				foreach (StackSplit sp in Splits) {
					if (sp.Units.Contains (gu) && !changedSplits.Contains(sp)) 
						changedSplits.Add (sp);
					sp.RemoveUnit (gu);
				}
			}

			// if a split is now empty remove it
			Splits.RemoveAll (x => x.Units.Count == 0);

			// rearrange remaining splits
			foreach (StackSplit sp in changedSplits) {
				if (sp.Units.Count != 0)
					sp.ArrangeUnits ();
			}
	
			if (shouldSpawnNewStack) {
				// The split id comes from the same counter as stack ids.
				int spId = nextTag++;
				StackSplit sp = new StackSplit (this, spId, splittingUnits);
				Splits.Add (sp);
				return sp;
			} else {
				// With no new split, the selected units rejoin the main group. Any splits they
				// came from have already lost them.
				foreach (GameUnit gu in splittingUnits)
					NonSplittingUnits.Add (gu);
			}
			return null;
		}

		/// <summary>
		/// Matches on equal count and then membership, so the order of testUnits does not matter.
		/// </summary>
		public StackSplit GetSplitContainingUnits(List<GameUnit> testUnits)
		{
			foreach (StackSplit sp in Splits) {
				if (sp.Units.Count != testUnits.Count)
					continue;
				bool allUnitsMatched = true;
				foreach (GameUnit gu in testUnits) {
					if (!sp.Units.Contains (gu)) {
						allUnitsMatched = false;
						break;
					}
				}
				if (allUnitsMatched)
					return sp;
			}
			return null;
		}

		/// <summary>
		/// Turns each split into a stack of its own at this hex. New stacks get avatars only if
		/// this stack has one. If no units remain, the stack's own move is cancelled.
		/// </summary>
		public void MakeStacksFromSplits()
		{
			foreach (StackSplit sp in Splits) {
				foreach (GameUnit gu in sp.Units)
					RemoveUnit (gu, false, true);
				UnitStack newStack = new UnitStack (sp);
				newStack.UpdateUnitBounds ();
				if (Avatar != null) 
					newStack.CreateAvatar ();
			}
			Splits.Clear ();
			if (Units.Count == 0)
				CancelMove ();
			// Tells the next PrepareForTurnMovement to re-form the remaining units when the stack
			// has no path to follow that turn.
			mustRearrange = true;
			if (Avatar != null)
				Avatar.OnStackChanged ();
		}

		/// <summary>
		/// Moves every unit into a new land stack at the same hex that is not a garrison, and hands
		/// over the orders and formation. The garrison is left empty, with a fresh formation and no
		/// move.
		/// </summary>
		public void MakeStackToLeaveGarrison()
		{
			UnitStack newStack = new UnitStack (Player, LastMapPos, null, false);
			List<GameUnit> unitsToMove = new List<GameUnit> (Units);

			foreach (GameUnit gu in unitsToMove) {
				RemoveUnit (gu, false);
				newStack.AddUnit (gu);
			}

			// CopyOrders does not copy nextTurnStartStep, so the new stack starts from step 0 of
			// the copied HexPath.
			UnitStack.CopyOrders (this, newStack);
			newStack.moveCaps = new HexMoveCaps (newStack.Units);

			newStack.Formation = Formation;
			Formation = new UnitStackFormation ();

			newStack.UpdateUnitBounds();

			CancelMove ();
			Formation.NumRows = 0;

			if (Avatar != null) {
				Avatar.OnStackChanged ();
				newStack.CreateAvatar ();
			}
		}

		/// <summary>
		/// True for a garrison that has a path and still has units in its main group rather than in
		/// splits.
		/// </summary>
		public bool IsLeavingGarrison()
		{
			if (InGarrison && HexPath != null && NonSplittingUnits.Count > 0)
				return true;
			return false;
		}

		/// <summary>
		/// Moves a departing garrison stack out past its settlement's hexes in one jump. HexPath is
		/// read without a null check. It walks the rest of the path while hexes belong to a
		/// settlement. Example: path [s1, s2, o1] with s1 and s2 settlement hexes stops with
		/// advanceTo = s2, advanceCount = 2 and workingPos = o1.
		/// </summary>
		public void AttemptToAdvanceStackLeavingSettlement()
		{
			int step = nextTurnStartStep;
			SPos lastPos = LastMapPos;
			// Local copies are passed by ref, so nextTurnStartStep and LastMapPos are not moved by
			// this query.
			List <SPos> path = HexPath.GetPath (int.MaxValue, ref step, ref lastPos);
			if (path.Count == 0) {
				MyDebug.Error ("Units", "Attempting to advance stack with invalid move path " + ToString());
				return;
			}

			SPos advanceTo = LastMapPos;
			SPos workingPos = path [0];
			int advanceCount = 0;
			// If the path never leaves the settlement, the move is cancelled, so the loop cannot
			// read past the end of the path.
			while (Settlement.Map [workingPos]) {
				advanceTo = workingPos;
				advanceCount++;
				if (advanceCount >= path.Count) {
					Settlement data = Settlement.Map.Get (LastMapPos);
					MyDebug.Error ("Units", "Unable to find hex outside " + ToString () + " at " + data.ToString () + " level " + data.SettlementDescription.Level);
					CancelMove ();
					return;				
				}
				
				workingPos = path [advanceCount];
			}

			// Only advance into the first hex outside if it and its neighbours are free of hostile stacks
			bool checkForPossibleBattle = true;

			// Any stack already in the first outside hex, friendly or not, prevents the full
			// advance.
			if (Map [workingPos])
				checkForPossibleBattle = false;

			// Only the first stack in each neighbouring hex is tested against the player and its
			// allies.
			foreach (SPos p in workingPos.Neighbours (SMap.CurWidth, SMap.CurHeight)) {
				if (Map [p]) {
					UnitStack stack = Map.GetFirst (p);
					if (stack.Player != Player && !DipHelper.IsAlly (Player, stack.Player)) {
						checkForPossibleBattle = false;
						break;
					}
				}
			}

			// Advancing stacks can't enter hexes occupied by hostile stacks
			if (checkForPossibleBattle) {
				// Steps are counted with the outside hex included: in the example, 2 + 1 = 3 steps
				// of the path are used up.
				TeleportStack (workingPos);
				nextTurnStartStep += advanceCount + 1;

				foreach (GameUnit gu in Units)
					gu.Hidden = false;
				ArrangeUnits ();
				if (Avatar != null)
					Avatar.OnStackChanged ();

				return;
			}

			// Otherwise advance to a hex before the target 
			if (advanceTo != LastMapPos) {
				// When the outside hex is not usable, the stack stops on the last settlement hex
				// of the path, if that hex differs from its current one.
				TeleportStack (advanceTo);
				nextTurnStartStep += advanceCount;
			}
		}
			
		/// <summary>
		/// Takes all units from other. other is not destroyed here, so the caller is responsible
		/// for that. A split keeps other's units under their own orders unless other has no path,
		/// or both stacks hold the same order with the same target, or the same destination. If no
		/// units remain in the main group, the first split becomes the main stack.
		/// </summary>
		public void Merge(UnitStack other)
		{
			if (!CanAddUnits (other.Units))
				MyDebug.Error ("Units", "Attempting a merge with too many units at " + LastMapPos + " " + ToString() + " with " + other.ToString());

			/// need to create a split unless both stacks are driven by the same one or
			/// the other stack is not moving

			bool createSplit = true;
			// A stack without a path adopts this stack's orders. Different orders, for example
			// Stand against Move, always create a split.
			if (other.HexPath == null) 
				createSplit = false;
			else if (other.Order == this.Order) {
				if (Order == StackOrder.Attack) {
					if (other.TargetStack == TargetStack && TrackTarget == other.TrackTarget)
						createSplit = false;
				} else 	if (Order == StackOrder.Move) {
					if (DestinationSquare == other.DestinationSquare)
						createSplit = false;
				} else {
					MyDebug.Warning ("Units", "Unhandled order merging stacks " + Order);
					createSplit = false;
				}
			} 

			if (createSplit) {
				// Created before any unit moves, while other still holds its units and orders.
				StackSplit newSplit = new StackSplit(other, this, nextTag++);
				Splits.Add (newSplit);
			}

			List <GameUnit> movingUnits = new List<GameUnit> (other.Units);
			foreach (GameUnit gu in movingUnits) {
				other.RemoveUnit (gu, false);
				AddUnit (gu);
				if (createSplit)
					NonSplittingUnits.Remove (gu);
			}

			// Happens when this stack had no main-group units of its own before the merge, for
			// example when it was empty.
			if (NonSplittingUnits.Count == 0)
				MakeFirstSplitMainStack ();
			
			ArrangeUnits ();

			if (Avatar != null)
				Avatar.OnStackChanged ();
		}

		/// <summary>
		/// Returns the split's units to the main group, where they follow the stack's own orders.
		/// The split's orders are thrown away.
		/// </summary>
		public void CancelSplit(int splitIndex)
		{
			StackSplit split = Splits[splitIndex];
			foreach (GameUnit gu in split.Units)
				NonSplittingUnits.Add (gu);
			Splits.Remove (split);

			moveCaps = null;

			ArrangeUnits ();
			if (Avatar != null)
				Avatar.OnStackChanged ();
		}

		/// <summary>
		/// Only allowed when the main group is empty. The stack takes split 0's orders and
		/// formation, and CancelSplit then moves that split's units into the main group.
		/// </summary>
		public void MakeFirstSplitMainStack()
		{
			if (Splits.Count == 0) {
				MyDebug.Error ("Units", "Attempt to promote split when none exists");
				return;
			}
			if (NonSplittingUnits.Count != 0) {
				MyDebug.Error ("Units", "Attempt to promote split when main stack not empty");
				return;
			}

			StackSplit firstSplit = Splits [0];
			CopyOrderFromSplit (firstSplit);

			Formation = firstSplit.Formation;
			CancelSplit (0);
		}

		/// <summary>
		/// Hands every unit to garrisonStack and then destroys this stack, which removes it from
		/// Stacks.
		/// </summary>
		public void PutIntoGarrison(UnitStack garrisonStack)
		{
			List <GameUnit> toMove = new List<GameUnit> (Units);
			foreach (GameUnit gu in toMove) {
				RemoveUnit (gu, false);
				garrisonStack.AddUnit (gu);
			}

			Destroy ();
			garrisonStack.ArrangeUnits ();
		}
			
		public bool CanAddUnit(GameUnit gu)
		{
			return CanAddUnit (gu.UnitType);
		}

		/// <summary>
		/// The naval kind must match, and the new count must fit both the incoming type's limit and
		/// the stack's current limit. Example: 3 units with a smallest limit of 4, plus a type
		/// limited to 3, gives 4 &gt; 3, so the unit is refused.
		/// </summary>
		public bool CanAddUnit(UnitType ut)
		{
			if (IsNaval != ut.IsNaval)
				return false;

			if (NumUnits + 1 > ut.MaxUnitsInStack)
				return false;

			if (NumUnits + 1 > GetMaxUnitsAllowed ())
				return false;

			return true;
		}

		/// <summary>
		/// Does not check naval kind. The limit is the smallest of the stack's limit and every
		/// incoming type's limit. Example: 5 units under a limit of 8, adding 2 units whose type
		/// limit is 6, gives 7 &lt;= 6, which is false.
		/// </summary>
		public bool CanAddUnits(List<GameUnit> unitsToAdd)
		{
			int maxAllowed = GetMaxUnitsAllowed ();
			foreach (GameUnit gu in unitsToAdd) {
				if (gu.UnitType.MaxUnitsInStack < maxAllowed)
					maxAllowed = gu.UnitType.MaxUnitsInStack;
			}
			return Units.Count + unitsToAdd.Count <= maxAllowed;
		}

		/// <summary>
		/// An empty stack allows 4 naval or 8 land units. Otherwise the smallest MaxUnitsInStack
		/// among the units held is the limit, whatever the constants say. Example: unit limits 8
		/// and 6 give 6.
		/// </summary>
		public int GetMaxUnitsAllowed()
		{
			if (NumUnits == 0)
				return IsNaval ? UnitStack.MaxPossibleNavalUnitsPerStack : UnitStack.MaxPossibleUnitsPerStack;

			int maxAllowed = int.MaxValue;
			foreach (GameUnit gu in Units) {
				if (gu.UnitType.MaxUnitsInStack < maxAllowed)
					maxAllowed = gu.UnitType.MaxUnitsInStack;
			}

			return maxAllowed;
		}

		/// <summary>
		/// Gets the number of sprites needed for this stack at full strength.
		/// (Ignores parameters such as Take Casualties, or unit stack size)
		/// </summary>
		public int GetRequiredSpriteCount()
		{
			int required = 0;
			foreach (GameUnit gu in Units)
				required += gu.NumElementsFullStrength;
			return required;
		}

		/// <summary>
		/// Calling it again has no effect while an avatar exists.
		/// </summary>
		public void CreateAvatar()
		{
			if (Avatar == null)
				Avatar = StackAvatar.Allocate (this);
		}

		public void ReleaseAvatar()
		{
			if (Avatar != null) {
				StackAvatar.Release (Avatar);
				Avatar = null;
			}
		}

		public void UpdateAvatar()
		{
			if (Avatar != null)
				Avatar.OnStackChanged ();
		}

		/// <summary>
		/// A path that ends where it starts is refused and clears all orders. Otherwise the path is
		/// followed from step 0, and any attack target is cleared.
		/// </summary>
		public void OrderMove(HexMovePath mp, float facing)
		{
			if (mp.Start == mp.End) {
				MyDebug.Error ("HexMovement", "Attempt to move stack to own hex " + this);
				CancelMove ();
				return;
			}

			HexPath = mp;
			TargetFacing = facing;
			nextTurnStartStep = 0;
			UnfinishedMoves = true;
			Order = StackOrder.Move;
			TargetStack = null;
		}

		/// <summary>
		/// Works like OrderMove but keeps the target stack, and track is stored as TrackTarget.
		/// </summary>
		public void Attack(HexMovePath mp, float facing, UnitStack target, bool track)
		{
			if (mp.Start == mp.End) {
				MyDebug.Error ("HexMovement", "Attempt to move stack to own hex " + this);
				CancelMove ();
				return;
			}

			HexPath = mp;
			TargetFacing = facing;
			nextTurnStartStep = 0;
			UnfinishedMoves = true;
			Order = StackOrder.Attack;

			TargetStack = target;
			TrackTarget = track;
		}

		/// <summary>
		/// Clears the path, the turn slice, the target and auto-explore. Facing and TargetFacing
		/// are kept.
		/// </summary>
		public void CancelMove()
		{
			HexPath = null;
			UnfinishedMoves = false;
			Order = StackOrder.Stand;
			TargetStack = null;

			nextTurnStartStep = 0;
			TurnPath = null;
			AutoExplore = false;
		}

		public void GraphicUpdate(float deltaTime)
		{
			if (Destroyed)
				return;

			foreach (GameUnit gu in Units)
				gu.GraphicUpdate (deltaTime);
		}

		/// <summary>
		/// Runs once for each logical step, in this order: the settlement controller, unit logic,
		/// the stack position animation, then the next hex of TurnPath. UnfinishedMoves is worked
		/// out again on every call, and the stack moves on only when it ends up false.
		/// </summary>
		public void LogicUpdate(float deltaTime)
		{
			if (Destroyed) {
				if (UnfinishedMoves) {
					MyDebug.Error ("Units", "Destroyed stack has unfinished moves " + this);
					UnfinishedMoves = false;
				}
				return;
			}

			// Special controller gets first dibs
			if (specialController != null) {
				// A finished city entry checks for capture before the controller is dropped.
				bool controllerFinished = specialController.Update (deltaTime);
				if (controllerFinished) {

					if (specialController is CityEntryController)
						CheckCityCapture ();

					specialController = null;
				}
			}

			// Whether the units are simulated as elements is judged from the first unit alone.
			bool unitsHaveElements = Units.Count > 0 && Units [0].Elements != null;
			if (unitsHaveElements) {
				bool unfinished = false;
				foreach (GameUnit gu in Units) {
					gu.LogicUpdate (deltaTime);
					if (gu.StillMovingLogically) 
						unfinished = true;
				}

				UnfinishedMoves = unfinished;
				if (specialController != null)
					UnfinishedMoves = true;
			} else {
				if (specialController == null)
					UnfinishedMoves = false;
			}
				
			// Update position
			if (!positionAnimator.DoneLogical) {
				// Moves the stack's own point over the map and sets WorldPos to the terrain height
				// there.
				bool done = positionAnimator.UpdateLogical (deltaTime);
				Vector2 pos = positionAnimator.LogicalPos;
				WorldPos = new Vector3 (pos.x, 0, pos.y);
				WorldPos.y = HeightMapManager.GetHeightAtPoint (WorldPos.x, WorldPos.z);

				SPos newMapPos = SMap.WorldToSquare (pos.x, pos.y);
				// LastMapPos changes only when that point enters the hex claimed as NextMapPos,
				// and not while fleeing or under battle control. Outside order execution the old
				// hex's claim is kept.
				if (newMapPos != LastMapPos && newMapPos == NextMapPos && Order != StackOrder.Flee && !UnderBattleController) {
					if (NextMapPos != newMapPos)
						MyDebug.Error ("Units", "Stack moved into unexpected hex");

					if (GameController.CurrentPhase == GameController.GamePhase.OrderExecution)
						ReleaseClaimedHex (LastMapPos);
					LastMapPos = newMapPos;
				}

				if (Avatar != null) {
					UpdateUnitBounds();
					Avatar.SetWorldPosition (WorldPos);
				}

				// While the animation runs, the stack stays unfinished. When it ends and units
				// have no elements, the units are snapped into formation and the controller is
				// finalised, because no element movement will finish it.
				if (!done) {
					UnfinishedMoves = true;
				} else if (!unitsHaveElements) {
					ArrangeUnits ();
					if (specialController != null) {
						specialController.FinaliseForNoElements ();

						if (specialController is CityEntryController)
							CheckCityCapture ();
					}
					specialController = null;
				} else{
					UpdateUnitBounds();
				}
			}

			// Continue movement, when allowed
			if (!UnfinishedMoves && !UnderBattleController) {
				// Once nothing is moving, the stack tries the next TurnPath hex or ends the turn.
				// A fleeing stack with no TurnPath re-forms at its hex and goes back to Stand, and
				// is marked unfinished so that the form-up can play out.
				if (TurnPath != null) {
					if (turnPathPos < TurnPath.Count)
						AttemptToEnterNextHex ();
					else
						FinishMoveForTurn ();
				} else if (Order == StackOrder.Flee) {
					specialController = null;
					foreach (GameUnit gu in Units)
						gu.ResetFormation ();
					FormUpAt (LastMapPos, Facing);
					Order = StackOrder.Stand;
					UnfinishedMoves = true;
				}
			}
		}

		/// <summary>
		/// Joins same-player stacks that share a hex. A garrison always survives. Otherwise a stack
		/// without a path beats one with a path, and between two stacks of the same kind the larger
		/// wins, with the earlier stack kept on a tie. Merged-away stacks are destroyed after the
		/// loop, because Destroy changes Stacks.
		/// </summary>
		public static void MergeStacksInSameHex()
		{
			Dictionary <int, UnitStack> mapHexToStack = new Dictionary<int, UnitStack> ();
			List <UnitStack> mergedAway = new List<UnitStack> ();
			foreach (UnitStack st in Stacks) {
				int hash = st.LastMapPos.GetHashCode ();
				if (mapHexToStack.ContainsKey (hash)) {
					UnitStack existing = mapHexToStack [hash];
					// Stacks of different players are never merged. Sharing a hex is reported only
					// when neither stack is a garrison.
					if (existing.Player != st.Player) {
						if (!existing.InGarrison && !st.InGarrison)
							MyDebug.Error ("Units", "Enemy stacks occupying same hex at " + st.LastMapPos + " " + st + " " + existing);
						continue;
					}

					UnitStack thisStack = existing;
					UnitStack otherStack = st;
					if (st.InGarrison) {
						thisStack = st;
						otherStack = existing;
					}else if (existing.InGarrison) {
						thisStack = existing;
						otherStack = st;
					}else if (existing.HexPath != null) {
						if (st.HexPath == null || st.NumUnits > existing.NumUnits) {
							thisStack = st;
							otherStack = existing;
						}
					} else if (st.HexPath == null && st.NumUnits > existing.NumUnits) { 
						thisStack = st;
						otherStack = existing;
					}
					
					thisStack.Merge (otherStack);
					mergedAway.Add (otherStack);

					// The winner takes over the hex entry, so later stacks in the same hex merge
					// into it.
					if (thisStack != existing)
						mapHexToStack [hash] = thisStack;
				} else
					mapHexToStack.Add (hash, st);
			}

			MyDebug.Info ("Progress", mergedAway.Count.ToString() + " Stacks destroyed by merging");
			foreach (UnitStack us in mergedAway)
				us.Destroy ();
			
		}

		/// <summary>
		/// Clears Destroyed, then slices this turn's section from HexPath. GetPath moves
		/// nextTurnStartStep forward by ref. With no path left, units are re-formed if
		/// mustRearrange is set, immediately if any unit is static in battle.
		/// </summary>
		public void PrepareForTurnMovement()
		{
			Destroyed = false;

			PrepareForMovement ();

			if (HexPath != null && nextTurnStartStep < HexPath.Steps.Count) {
				SPos lastPos = LastMapPos;
				TurnPath = HexPath.GetPath (5040, ref nextTurnStartStep, ref lastPos);
				turnPathPos = 0;
			} else if (mustRearrange) {
				bool immediate = Units.Exists (x => x.UnitType.IsStaticInBattle);
				RearrangeFormation (immediate);
			}

			mustRearrange = false;
		}

		/// <summary>
		/// Ends the execution phase for this stack. A stack that neither moved nor fought gains 0.1
		/// efficiency per unit. Hexes not walked are given back: a TurnPath of 4 with turnPathPos 2
		/// lowers nextTurnStartStep by 2.
		/// </summary>
		public void ExecutionPhaseComplete()
		{
			if (TurnPath == null && !BeenInBattle) {
				foreach (GameUnit gu in Units)
					gu.AddEfficiency(0.1f);
			}

			if (TurnPath != null && turnPathPos < TurnPath.Count) {
				nextTurnStartStep -= (TurnPath.Count - turnPathPos);
			}

			TurnPath = null;
			CurrentlyWaitingForHex = false;
			UnderBattleController = false;
			CurrentBattle = null;

			if (BeenInBattle && NumUnits > 0) {
				// The healing fraction is the BattleHealing capability level times 0.01, so level
				// 25 gives 0.25. A stack that lost any battle does not heal.
				float healingRate = Player.Capabilities.Level (CapabilityType.BattleHealing) * 0.01f;
				if (LostAnyBattles)
					healingRate = 0;

				List<GameUnit> toDestroy = null;
				foreach (GameUnit gu in Units) {
					bool hasLeader = gu.HasLeader;
					bool fullyHealed = gu.RecoverElements (healingRate);

					// A unit with a leader whose first element count is zero is removed after the
					// loop rather than re-formed.
					if (hasLeader && gu.ElementCounts [0] == 0) {
						if (toDestroy == null)
							toDestroy = new List<GameUnit> ();
						toDestroy.Add (gu);
					} else if (gu.LostElementSinceReform || fullyHealed)
						gu.ResetFormation ();
				}

				if (toDestroy != null) {
					foreach (GameUnit gu in toDestroy)
						RemoveUnit (gu, true);
				}

				ArrangeUnits ();
			}
			BeenInBattle = LostAnyBattles = false;
			StackHelper.RevertToOriginalUnitTypes (this);

			// if stack is in garrison and not dead, hide any units that have avatars
			if (InGarrison) {
				foreach (GameUnit gu in Units) {
					if (!gu.Hidden) {
						gu.Hidden = true;
						gu.ReleaseElements ();
						gu.ReleaseAvatar ();
						if (Avatar != null)
							Avatar.UnitVisibilityChanged (gu);
					}
				}
			}
		}

		/// <summary>
		/// Releases every unit's elements unless forced, or unless the stack avatar has unit
		/// avatars. When forced, elements are created for the units that lack them. With no
		/// elements anywhere and no forcing, nothing is done.
		/// </summary>
		public void PrepareElementsForExecution()
		{
			bool allUnitsActive = true;
			bool haveSomeUnits = false;
			foreach (GameUnit gu in Units) {
				if (gu.Elements == null)
					allUnitsActive = false;
				else
					haveSomeUnits = true;
			}

			if (haveSomeUnits && !ForceUseElements) {
				if (Avatar == null || !Avatar.UnitAvatarsCreated) {
					DestroyElements ();
					MyDebug.Info ("Units", "Destroying elements " + this + " at " + LastMapPos);
				}
			} else if (!allUnitsActive && ForceUseElements) {
				CreateElements ();
				MyDebug.Info ("Units", "Forced element creation " + this + " at " + LastMapPos);
			}
		}

		/// <summary>
		/// After logical execution, this is the current hex of the stack.
		/// </summary>
		public SPos GetHexThisTurn(int hexIndex)
		{
			return TurnPath [hexIndex];
		}

		/// <summary>
		/// After logical execution, this is the final hex of this stack
		/// </summary>
		public SPos FinalHexThisTurn()
		{
			if (TurnPath == null)
				return LastMapPos;

			return TurnPath [TurnPath.Count - 1];
		}

		/// <summary>
		/// After logical execution, this is how many hexes are in the path
		/// </summary>
		public int NumHexesToMoveThisTurn()
		{
			if (TurnPath == null)
				return 0;

			return TurnPath.Count;
		}

		/// <summary>
		/// Will return true after Logical execution.
		/// </summary>
		public bool HasMoreHexesToMove()
		{
			return TurnPath != null && turnPathPos < TurnPath.Count;
		}

		public SPos NextHexInTurnPath()
		{
			if (HasMoreHexesToMove ())
				return TurnPath [turnPathPos];
			
			return LastMapPos;
		}

		/// <summary>
		/// Returns false when no hexes remain, when the next hex is pos or next to it, or while
		/// waiting for a hex. Otherwise it compares distances: 2 hexes from pos now and 3 at the
		/// next hex gives true.
		/// </summary>
		public bool IsMovingAwayFrom(SPos pos)
		{
			if (!HasMoreHexesToMove ())
				return false;

			SPos nextHex = NextMapPos;
			if (NextMapPos == LastMapPos)
				nextHex = NextHexInTurnPath ();

			if (nextHex == pos)
				return false;
			
			if (nextHex.IsAdjacent (pos))
				return false;

			if (CurrentlyWaitingForHex)
				return false;

			int ourDistance = pos.Distance (LastMapPos);
			int nextDistance = pos.Distance (nextHex);
			return nextDistance > ourDistance;
		}

		public int GetVisionRadius()
		{
			return MovementRules.DefaultStackVisionRadius;
		}

		/// <summary>
		/// Moves the stack with no animation. The LastMapPos setter updates Map, and hex claims are
		/// left as they are.
		/// </summary>
		public void TeleportStack(SPos newPos)
		{
			LastMapPos = newPos;
			NextMapPos = newPos;
			WorldPos = GetWorldPos (newPos);

			if (Avatar != null) {
				UpdateUnitBounds();
				Avatar.SetWorldPosition (WorldPos);
			}
		}

		/// <summary>
		/// Non-combat units are skipped, and Auto counts as an offensive plan.
		/// </summary>
		public bool AnyHaveOffensiveBattlePlans()
		{
			foreach (GameUnit gu in Units) {
				if (gu.UnitType.NonCombat)
					continue;
				UnitBattlePlan plan = gu.BattlePlan;
				if (plan == UnitBattlePlan.Auto || plan == UnitBattlePlan.Attack || plan == UnitBattlePlan.Harass || plan == UnitBattlePlan.Outflank)
					return true;
			}
			return false;
		}

		public void ResetMoveCaps()
		{
			moveCaps = null;
		}

		/// <summary>
		/// Hands the stack to the battle. A stack already part-way into its next hex is pulled
		/// back: its claims shrink to the current hex, turnPathPos steps back so that hex is tried
		/// again, and it is animated back to the hex centre.
		/// </summary>
		internal void JoinedBattle(BattleInstance battleInstance)
		{
			if (CurrentBattle != null)
				MyDebug.Error ("Battle", "Stack joined a battle when already in one " + battleInstance);

			UnderBattleController = true;
			CurrentBattle = battleInstance;
			BeenInBattle = true;
			specialController = null;

			// move back to the centre of the hex we were leaving
			if (NextMapPos != LastMapPos) {
				ReleaseAllClaimedHexes ();
				ClaimHex (LastMapPos);
				NextMapPos = LastMapPos;
				if (turnPathPos > 0)
					turnPathPos--;

				Vector3 hexCentre = SMap.SquareCenterToWorld (LastMapPos);
				StartPositionAnimator (WorldPos, hexCentre);
			}

			if (Avatar != null)
				Avatar.OnStackChanged ();
		}

		/// <summary>
		/// Works out the retreat hex once and caches it in retreatHex until PostBattle clears it.
		/// Garrisons never retreat. A settlement hex retreats to the settlement's Square. A moving
		/// stack looks back along its TurnPath before searching nearby. (-1, -1) means no retreat
		/// hex.
		/// </summary>
		internal bool GetRetreatHex(out SPos hex)
		{
			if (InGarrison) {
				hex = new SPos (-1, -1);
				return false;
			}

			if (!retreatHex.HasValue) {
				if (Settlement.Map [LastMapPos]) {
					Settlement s = Settlement.Map.Get (LastMapPos);
					retreatHex = s.Square;
				} else if (TurnPath != null) {
					SPos pathHex;
					if (FindRetreatHexOnMovePath (out pathHex))
						retreatHex = pathHex;
					else
						retreatHex = GetStaticStackRetreatHex ();
				} else {
					retreatHex = GetStaticStackRetreatHex ();
				}

				// A retreat hex that is found is claimed at once and becomes NextMapPos, which
				// keeps other stacks from taking it.
				if (retreatHex.Value.X != -1) {
					NextMapPos = retreatHex.Value;
					ClaimHex (retreatHex.Value);
				}
			}

			hex = retreatHex.Value;
			if (hex.X == -1)
				return false;
			return true;
		}

		/// <summary>
		/// Without a retreat hex, the unit keeps its current place. Otherwise the whole formation
		/// is worked out at the retreat hex, which also overwrites the stack's formation positions.
		/// </summary>
		internal GameUnit.Position GetRetreatPos(GameUnit gu)
		{
			SPos hex;
			if (!GetRetreatHex (out hex))
				return new GameUnit.Position (gu.WorldPos, gu.Facing);

			Vector3 hexCentre = SMap.SquareCenterToWorld (hex);
			// Points from the retreat hex back toward the current hex and snaps the result to the
			// nearest hex-to-hex facing.
			float facing = GameUtils.GetNearestHex2HexFacing (GameUtils.Vec3ToFacing (SMap.SquareCenterToWorld (LastMapPos) - hexCentre));
			Formation.SetFormationPositions (Units, Units, hexCentre, facing);
			GameUnit.Position[] positions = Formation.GetUnitPositions (Units, hexCentre, facing);
			int unitIndex = Units.IndexOf (gu);
			MyDebug.Assert (unitIndex != -1, "Units", "Trying to get retreat pos from wrong unit stack");
			return positions [unitIndex];
		}

		/// <summary>
		/// Applies a battle's outcome to the stack. Winners and draws re-claim their hex, and they
		/// may step into the battle hex or carry on along the path. Losers retreat under a Flee
		/// order, or are destroyed when they have no retreat or their settlement falls. A stack
		/// whose units are all dead is marked destroyed but stays in Stacks and Map.
		/// </summary>
		internal void PostBattle(bool winner, bool loser)
		{
			if (loser)
				LostAnyBattles = true;

			bool mayContinue = MayContinueMovingAfterBattle (winner, loser);

			// The retreat hex is worked out before units are dealt with, while the battle is still
			// set as CurrentBattle.
			if (loser) {
				if (!retreatHex.HasValue && !InGarrison) {
					SPos unused;
					GetRetreatHex (out unused);
				}

				// A losing garrison or stack in a settlement loses every unit only if the
				// settlement fell or was under attack. A losing field stack with no retreat hex
				// always loses every unit.
				if (InGarrison || Settlement.Map [LastMapPos]) {
					if (CurrentBattle.SettlementFell || CurrentBattle.IsAttackOnSettlement)
						DestroyAllUnits ();
				} else if (!retreatHex.HasValue || retreatHex.Value.X == -1) {
					MyDebug.Info ("Battle", "Stack destroyed due to no retreat pos");
					DestroyAllUnits ();
				}
			}

			PostBattleDealWithUnits (winner, loser);

			// Read now, because CurrentBattle is set to null at the end.
			SPos battleSeed = CurrentBattle.SeedPoint;
			Settlement battleSettlement = CurrentBattle.Settlement;
			bool allDead = !Units.Exists (x => x.NumLiveElements > 0);

			if (!loser) {
				ReleaseAllClaimedHexes ();
				ClaimHex (LastMapPos);
				NextMapPos = LastMapPos;
				retreatHex = null;

				// a winner may move straight into the hex where the battle was fought
				bool enterBattleHex = false;
				// A winner enters the battle hex only if that hex is its next TurnPath hex, the
				// battle was not at a settlement, and entry is unopposed.
				if (winner && HasMoreHexesToMove ()) {
					if (TurnPath [turnPathPos] == battleSeed)
						enterBattleHex = true;
					if (battleSettlement != null)
						enterBattleHex = false;
				}
				if (enterBattleHex && !TestCanEnterNextHexUnopposed ())
					enterBattleHex = false;

				if (enterBattleHex)
					AttemptToEnterNextHex ();
				else
					FormUpAt (LastMapPos, Facing);

				// Steps that were not walked are given back, so the path resumes next turn.
				if (!mayContinue)
					FinishMoveForTurn ();
			} else {
				ReleaseClaimedHex (LastMapPos);
				if (!allDead) {
					// The retreat is applied to the map at once through the LastMapPos setter. The
					// old claim was released, so only the retreat hex stays claimed, and the
					// banner animates from where it stands.
					if (retreatHex.HasValue && retreatHex.Value.X != -1) {
						LastMapPos = retreatHex.Value;
						if (claimedHexes.Count > 1) {
							ReleaseAllClaimedHexes ();
							ClaimHex (LastMapPos);
						}
						if (!claimedHexes.Contains (LastMapPos)) {
							if (!Settlement.Map [LastMapPos])
								MyDebug.Error ("Units", "Stack not claiming retreat position " + ToString () + " " + LastMapPos);
							ClaimHex (LastMapPos);
						}

						retreatHex = null;
						TurnPath = null;
						HexPath = null;
						Order = StackOrder.Flee;
						TargetStack = null;
						CurrentlyWaitingForHex = false;
						UnfinishedMoves = true;

						Vector3 oldPos = WorldPos;
						StartPositionAnimator (WorldPos, SMap.SquareCenterToWorld (LastMapPos));
						WorldPos = SMap.SquareCenterToWorld (LastMapPos);
						float retreatFacing = GameUtils.Vec3ToFacing (oldPos - WorldPos);
						Facing = TargetFacing = GameUtils.GetNearestHex2HexFacing (retreatFacing);
					} else if (!InGarrison && !Settlement.Map [LastMapPos]) {
						MyDebug.Error ("Battle", "Battle has no retreat hex, but is not destroyed");
						retreatHex = null;
						TurnPath = null;
						HexPath = null;
						Order = StackOrder.Stand;
						TargetStack = null;
						CurrentlyWaitingForHex = false;
						UnfinishedMoves = true;
					} else {
						ClaimHex (LastMapPos);
					}
				} else {
					// The stack stays registered. Only Destroyed, the claims and the avatar
					// change, and a garrison also hides the settlement tab.
					TurnPath = null;
					HexPath = null;
					Order = StackOrder.Stand;
					TargetStack = null;
					CurrentlyWaitingForHex = false;
					UnfinishedMoves = false;
					Destroyed = true;
					ReleaseAllClaimedHexes ();
					NextMapPos = LastMapPos;
					if (Avatar != null) {
						if (InGarrison)
							Settlement.Avatar.ShowTab (false);
						ReleaseAvatar ();
					}
				}
			}

			CurrentBattle = null;
			UnderBattleController = false;

			if (Avatar != null)
				Avatar.OnStackChanged ();
		}

		/// <summary>
		/// Fleeing stacks and stacks that are entering or leaving a settlement cannot be attacked.
		/// </summary>
		internal bool CanBeAttacked()
		{
			if (Order == StackOrder.Flee)
				return false;

			if (specialController != null)
				return false;

			return true;
		}

		/// <summary>
		/// Like PrepareForTurnMovement, but it takes the whole rest of HexPath and starts toward
		/// the first hex at once. It does not clear Destroyed.
		/// </summary>
		public void PrepareForFullPathMovement()
		{
			PrepareForMovement ();

			if (HexPath != null && nextTurnStartStep < HexPath.Steps.Count) {
				SPos lastPos = LastMapPos;
				TurnPath = HexPath.GetPath (int.MaxValue, ref nextTurnStartStep, ref lastPos);
				turnPathPos = 0;
				SetNextTargetFromTurnPath ();
			} else if (mustRearrange) {
				bool immediate = Units.Exists (x => x.UnitType.IsStaticInBattle);
				RearrangeFormation (immediate);
			}

			mustRearrange = false;
		}

		public override string ToString()
		{
			return "Stack " + UniqueID + " " + Player.Faction.FullName + " Units " + Units.Count;
		}

		public static UnitStack GetStackAt(SPos square)
		{
			return Map.GetFirst (square);
		}

		/// <summary>
		/// Gives the hex centre, raised to the terrain height there.
		/// </summary>
		public static Vector3 GetWorldPos(SPos p)
		{
			Vector3 result = SMap.SquareCenterToWorld (p);
			result.y = HeightMapManager.GetHeightAtPoint (result.x, result.z);
			return result;
		}

		/// <summary>
		/// Filters lazily, so Stacks must not change while the result is being enumerated.
		/// </summary>
		public static IEnumerable<UnitStack> OfPlayer(Player p)
		{
			foreach (UnitStack st in Stacks) {
				if (st.Player == p)
					yield return st;
			}
		}
		
#region Static

		/// <summary>
		/// Every registered stack. The constructors add stacks here, Destroy removes them, and
		/// LoadGame replaces the list.
		/// </summary>
		public static List <UnitStack> Stacks = new List<UnitStack> ();
		/// <summary>
		/// Which stacks stand in which hex. It is kept in sync through the LastMapPos setter, the
		/// constructors, Destroy and LoadGame.
		/// </summary>
		public static readonly SparseOccupationMap <UnitStack> Map = new SparseOccupationMap<UnitStack> ();
		static int nextTag = 0;
		/// <summary>
		/// Garrisons captured during LogicUpdate are queued here, because destroying them would
		/// change Stacks while DoLogicUpdateForAll is looping over it.
		/// </summary>
		static List <UnitStack> ToDestroyAfterUpdate = new List<UnitStack>();

		public static void ClearForNewGame()
		{
			// A copy is iterated because Destroy removes each stack from Stacks.
			List<UnitStack> list = new List<UnitStack> (Stacks);
			foreach (UnitStack st in list) {
				List<GameUnit> unitsList = new List<GameUnit> (st.Units);
				foreach (GameUnit gu in unitsList) {
					if (gu.Elements != null)
						gu.ReleaseElements ();
					st.RemoveUnit (gu, false);
				}
				st.Destroy ();
			}
			Map.InitForNewMap ();
		}

		public static void AllStacksClaimStartHex()
		{
			foreach (UnitStack us in Stacks)
				us.ClaimHex (us.LastMapPos);
		}

		public static void DoLogicUpdateForAll(float logicalStepTime)
		{
			foreach (UnitStack st in Stacks)
				st.LogicUpdate (logicalStepTime);

			if (ToDestroyAfterUpdate.Count != 0) {
				foreach (UnitStack st in ToDestroyAfterUpdate) 
					st.Destroy ();
				ToDestroyAfterUpdate.Clear ();
			}

		}

		/// <summary>
		/// Stores the live list itself and the id counter, so ids keep climbing after a load.
		/// </summary>
		public static void SaveGame(SavedGame sg)
		{
			sg.UnitStacks = Stacks;
			sg.UnitStacksNextTag = nextTag;
		}

		/// <summary>
		/// After loading, this relinks each stack: garrisons back to their settlements, entries
		/// into Map, and target references by id. Movement data, splits and units are told about
		/// the load, and every stack is re-arranged.
		/// </summary>
		public static bool LoadGame(SavedGame sg)
		{
			Stacks = sg.UnitStacks;
			nextTag = sg.UnitStacksNextTag;
			foreach(UnitStack st in Stacks) {
				if (st.Settlement != null)
					st.Settlement.GarrisonStack = st;

				Map.AddItem (st, st.LastMapPos);

				if (st.targetStackID != -1)
					st.targetStack = Stacks.Find (x => x.UniqueID == st.targetStackID);
				else
					st.targetStack = null;
				
				if (st.moveCaps != null)
					st.moveCaps.OnGameLoaded ();
				if (st.HexPath != null)
					st.HexPath.MoveCaps.OnGameLoaded ();

				foreach(StackSplit sp in st.Splits)
					sp.OnLoadGame ();

				foreach(GameUnit gu in st.Units)
				    gu.OnLoadGame(); 
				
				st.ArrangeUnits ();
			}
			return true;
		}
#endregion

#region Private

		/// <summary>
		/// Resets per-turn movement state. The stack is unfinished exactly when it holds units, its
		/// local claim list is emptied, and units are substituted before execution.
		/// </summary>
		private void PrepareForMovement()
		{
			UnfinishedMoves = Units.Count > 0;
			CurrentlyWaitingForHex = false;
			claimedHexes.Clear ();
			specialController = null;

			StackHelper.SubstituteUnitsBeforeUnitExecution(this);
		}

		/// <summary>
		/// Uses up one TurnPath hex. The stack faces that neighbour, except on the last hex of
		/// HexPath, where the ordered TargetFacing is used.
		/// </summary>
		private void SetNextTargetFromTurnPath()
		{
			SPos targetHex = TurnPath [turnPathPos];
			turnPathPos++;

			float facing = TargetFacing;
			if (targetHex != HexPath.End) {
				facing = LastMapPos.FacingToNeighbour (targetHex);
			}

			SetNextTargetHex (targetHex, facing);
		}

		/// <summary>
		/// Picks how units move to the hex. Entering a settlement from outside uses a
		/// CityEntryController, leaving one uses a CityExitController with the formation positions
		/// at the target, and any other move uses naval waypoints or a direct form-up. The stack
		/// point is always animated toward the target hex.
		/// </summary>
		private void SetNextTargetHex(SPos targetHex, float facing)
		{
			// Create special controller when moving stacks in or out of settlements
			if (Settlement.Map [targetHex]) {
				// Moving between two settlement hexes keeps the current controller. The warning
				// fires only when that controller is not a city entry.
				if (Settlement.Map [LastMapPos]) {
					if (specialController as CityEntryController == null)
						MyDebug.Warning ("Units", "Moving from a settlement to a settlement " + this);
				} else {
					specialController = new CityEntryController (this, targetHex, Units);
				}
			} else if (Settlement.Map [LastMapPos] && !Settlement.Map [targetHex]) {
				Formation.SetFormationPositions (Units, Units, GetWorldPos (targetHex), facing);
				GameUnit.Position[] positions = Formation.GetUnitPositions (Units, GetWorldPos (targetHex), facing);
				List<GameUnit.Position> targetFormationQuadrants = new List<GameUnit.Position> (positions);
				specialController = new CityExitController (this, targetHex, Units, targetFormationQuadrants);
			}else{
				CheckAnyUnitsHidden ();
				specialController = null;
				if (IsNaval) {
					OrderNavalUnitsToMove (targetHex, facing);
				} else {
					FormUpAt(targetHex, facing);
				}
			}
			UnfinishedMoves = true;

			Vector3 start = WorldPos;
			Vector3 goal = GetWorldPos (targetHex);
			StartPositionAnimator (start, goal);
		}

		/// <summary>
		/// Forms units in a static formation at the specified hex with the specified facing.
		/// Units may move in to place by a direct route.
		/// </summary>
		private void FormUpAt(SPos targetHex, float facing)
		{
			foreach (GameUnit gu in Units)
				gu.SetStandardFormation ();

			Formation.SetFormationPositions (Units, Units, GetWorldPos (targetHex), facing);
			GameUnit.Position[] positions = Formation.GetUnitPositions (Units, GetWorldPos (targetHex), facing);
			for (int i = 0; i < Units.Count; i++) {
				GameUnit gu = Units [i];
				if (gu.UnitType.IsStaticInBattle)
					continue;
				
				GameUnit.Position pos = positions [i];

				// In battle, units follow waypoints from Pathing: the first waypoint replaces the
				// current destination and the rest are queued. Static-in-battle units are skipped
				// above.
				if (CurrentBattle != null) {
					List <GameUnit.Position> waypoints =  Pathing.GetWayPoints(CurrentBattle, gu.WorldPos2, pos);

	 				gu.SetDestination (waypoints [0]);
					
					for (int o = 1; o < waypoints.Count; o++) {
						gu.SetNextDestination (waypoints [o]);
					}
			 	} else {
					gu.SetDestination (pos);
				}
			}
		}

		private void OrderNavalUnitsToMove(SPos targetHex, float facing)
		{
			foreach (GameUnit gu in Units)
				gu.SetStandardFormation ();
			
			Formation.SetFormationPositions (Units, Units, GetWorldPos (targetHex), facing);
			// Each unit gets its own waypoint list, indexed parallel to Units, that runs from the
			// current hex to the target.
			List<GameUnit.Position>[] waypoints = Formation.GetFormationNavalWaypoints (Units, LastMapPos, targetHex, facing);
			for (int i = 0; i < Units.Count; i++) {
				GameUnit gu = Units [i];
				if (gu.UnitType.IsStaticInBattle)
					continue;

				List <GameUnit.Position> waypointList = waypoints [i];
				gu.SetDestination (waypointList [0]);
				
				for (int o = 1; o < waypointList.Count; o++) {
					gu.SetNextDestination (waypointList [o]);
				}
			}
		}

		private void StartPositionAnimator(Vector3 start, Vector3 end)
		{
			Vector2 s = new Vector2 (start.x, start.z);
			Vector2 e = new Vector2 (end.x, end.z);

			// Not right for naval units with different speeds but not a big deal as we don't animate the banner
			float hexJourneySecs = 3f;
			// The stack point's travel time is the distance divided by 3. For example, a distance
			// of 90 gives 30.
			float time = (e - s).magnitude / hexJourneySecs;
			positionAnimator.BeginMove (s, e, time);
		}

		/// <summary>
		/// Works out formation positions at the current spot. Units then either jump there or walk
		/// there, and the stack is marked unfinished either way.
		/// </summary>
		private void RearrangeFormation(bool immediate)
		{
			Formation.SetFormationPositions (Units, Units, WorldPos, Facing);
			GameUnit.Position[] positions = Formation.GetUnitPositions (Units, WorldPos, Facing);
			if (immediate) {
				for (int i = 0; i < Units.Count; i++)
					Units [i].SetPositionImmediate (positions [i]);
			} else {
				for (int i = 0; i < Units.Count; i++)
					Units [i].SetDestination (positions [i]);
			}
			UnfinishedMoves = true;
		}

		/// <summary>
		/// Runs when this stack's next hex is a settlement owned by another player. The old
		/// garrison is taken off Map and its claims are released, and it is queued for destruction
		/// after the update. This stack then jumps to the settlement centre, takes the settlement
		/// over and becomes its garrison with no orders.
		/// </summary>
		private void CheckCityCapture()
		{
			if (!Settlement.Map [NextMapPos])
				return;

			Settlement setdata = Settlement.Map.Get (NextMapPos);
			if (setdata.Owner == Player)
				return;
			
			Map.RemoveItem (setdata.GarrisonStack, setdata.GarrisonStack.LastMapPos);
			setdata.GarrisonStack.ReleaseAllClaimedHexes ();
			ToDestroyAfterUpdate.Add (setdata.GarrisonStack);
			setdata.GarrisonStack = null;

			// Unit should be hidden and we don't want them to lose their avatars
			if (setdata.Avatar != null)
				setdata.Avatar.ShowTab(false);

			ReleaseAllClaimedHexes ();
			// The animator is cleared so the old movement cannot move the stack out of the
			// settlement again.
			TeleportStack (setdata.Square);
			positionAnimator.Clear ();

			ClaimHex (setdata.Square);
			setdata.ChangeOwnerInExecutionPhase (this);

			InGarrison = true;
			Settlement = setdata;
			CancelMove ();
		}

		/// <summary>
		/// Gives back the TurnPath steps not walked. If the whole HexPath has now been used, the
		/// stack drops the path and returns to Stand.
		/// </summary>
		private void FinishMoveForTurn()
		{
			if (TurnPath == null)
				return;
			
			if (turnPathPos < TurnPath.Count) {
				nextTurnStartStep -= (TurnPath.Count - turnPathPos);
			}
			TurnPath = null;

			if (nextTurnStartStep >= HexPath.Steps.Count) {
				HexPath = null;
				Order = StackOrder.Stand;
				// waiting for decision by player
			}
		}

		/// <summary>
		/// Tries to move into TurnPath[turnPathPos]. During PlayerTurn, the stack moves on with no
		/// access checks, and in other phases outside order execution nothing happens. In order
		/// execution, HexAccessManager decides, and the result goes to TakeHexEntryAction.
		/// </summary>
		private void AttemptToEnterNextHex()
		{
			if (GameController.CurrentPhase != GameController.GamePhase.OrderExecution) {
				if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn) {
					SetNextTargetFromTurnPath ();
					UnfinishedMoves = true;
				}
				return;
			}
			SPos nextHex = TurnPath [turnPathPos];
			HexAccessManager.EnterHexTestResult testResult = HexAccessManager.CanEnterHex (this, LastMapPos, nextHex);

			// reduce wait time when leaving a city
			if (testResult == HexAccessManager.EnterHexTestResult.Enter) {
				// A non-centre settlement hex may only be entered on the way to the settlement's
				// centre. If it is the last hex of the path, the stack stops there instead. When
				// the centre follows, the centre is tested as well, and it is claimed at once if
				// enterable.
				if (Settlement.Map [nextHex]) {
					Settlement s = Settlement.Map.Get (nextHex);
					if (nextHex != s.Square) {
						if (turnPathPos >= TurnPath.Count - 1) {
							testResult = HexAccessManager.EnterHexTestResult.Stop;
						} else {
							SPos afterNextHex = TurnPath [turnPathPos + 1];
							if (afterNextHex == s.Square) {
								HexAccessManager.EnterHexTestResult citySquareTestResult = HexAccessManager.CanEnterHex (this, nextHex, afterNextHex);
								if (citySquareTestResult == HexAccessManager.EnterHexTestResult.Stop 
									|| citySquareTestResult == HexAccessManager.EnterHexTestResult.Wait) {
									testResult = citySquareTestResult;
								} else if (citySquareTestResult == HexAccessManager.EnterHexTestResult.Enter) {
									ClaimHex (afterNextHex);
								} else if (citySquareTestResult == HexAccessManager.EnterHexTestResult.MustPassThrough) {
									testResult = HexAccessManager.EnterHexTestResult.Wait;
								} else {
									testResult = HexAccessManager.EnterHexTestResult.Stop;
								}
							}
						}
					}
				}
			} else if (testResult == HexAccessManager.EnterHexTestResult.MustPassThrough) {
				// A hex that must be passed through is entered only if a later hex on the path
				// lets the stack stop. Example: [a, b, c] with a and b pass-through and c
				// enterable claims a, b and c, then enters a. If the path ends first, the result
				// is Stop.
				List <SPos> claimedPassThroughHexes = new List <SPos> ();
				claimedPassThroughHexes.Add (nextHex);

				int workingTestIndex = turnPathPos + 1;
				SPos workingPosition = nextHex;
				testResult = HexAccessManager.EnterHexTestResult.Stop;
				while (workingTestIndex < TurnPath.Count) {
					SPos testPosition = TurnPath [workingTestIndex++];
					HexAccessManager.EnterHexTestResult testAccess = HexAccessManager.CanEnterHex (this, workingPosition, testPosition);
					if (testAccess == HexAccessManager.EnterHexTestResult.Enter) {
						if (Settlement.Map [testPosition] ) {
							Settlement s = Settlement.Map.Get (testPosition);
							// Reaching an enemy settlement hex while passing through stops the
							// move. Non-centre hexes of the stack's own settlements count as
							// pass-through.
							if (s.Owner != Player) {
								testResult = HexAccessManager.EnterHexTestResult.Stop;
								break;
							}
							if (s.Square != testPosition) {
								claimedPassThroughHexes.Add (testPosition);
								continue;
							}
						}

						// Claim the through hexes and enter next hex
						foreach (SPos passThroughHex in claimedPassThroughHexes)
							ClaimHex (passThroughHex);
						ClaimHex (testPosition);
						testResult = HexAccessManager.EnterHexTestResult.Enter;
						MyDebug.Info ("Hex Movement","Began pass through " + nextHex + " " + this);
						break;

					} else if (testAccess == HexAccessManager.EnterHexTestResult.MustPassThrough) {
						claimedPassThroughHexes.Add (testPosition);
						continue;
					} else {
						if (testAccess == HexAccessManager.EnterHexTestResult.Wait)
							testResult = HexAccessManager.EnterHexTestResult.Wait;
						else
							testResult = HexAccessManager.EnterHexTestResult.Stop;
						break;
					}
				}
			}

			nextHex = TakeHexEntryAction (nextHex, testResult);
		}

		/// <summary>
		/// Runs the same tests as AttemptToEnterNextHex but claims nothing. Any result other than
		/// Enter, MustPassThrough included, counts as opposed.
		/// </summary>
		private bool TestCanEnterNextHexUnopposed()
		{
			SPos nextHex = TurnPath [turnPathPos];
			HexAccessManager.EnterHexTestResult testResult = HexAccessManager.CanEnterHex (this, LastMapPos, nextHex);

			if (testResult != HexAccessManager.EnterHexTestResult.Enter)
				return false;

			if (Settlement.Map [nextHex]) {
				Settlement s = Settlement.Map.Get (nextHex);
				if (nextHex != s.Square) {
					if (turnPathPos >= TurnPath.Count - 1) {
						return false;
					} else {
						SPos afterNextHex = TurnPath [turnPathPos + 1];
						if (afterNextHex == s.Square) {
							HexAccessManager.EnterHexTestResult citySquareTestResult = HexAccessManager.CanEnterHex (this, nextHex, afterNextHex);
							if (citySquareTestResult != HexAccessManager.EnterHexTestResult.Enter)
								return false;
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Carries out the access result. Enter claims the hex and starts the move, Wait registers
		/// once with HexAccessManager, and Stop ends the turn. Fight tries to join a battle and
		/// waits if it cannot. The hex passed in is returned unchanged.
		/// </summary>
		private SPos TakeHexEntryAction(SPos nextHex, HexAccessManager.EnterHexTestResult action)
		{
			switch (action) {
			case (HexAccessManager.EnterHexTestResult.Enter):
				ClearWaiting (nextHex);
				ClaimHex (nextHex);
				NextMapPos = nextHex;
				SetNextTargetFromTurnPath ();
				UnfinishedMoves = true;
				break;
			case (HexAccessManager.EnterHexTestResult.Wait):
				if (!CurrentlyWaitingForHex) {
					CurrentlyWaitingForHex = true;
					HexAccessManager.WaitForHex (this, LastMapPos, nextHex);
				}
				UnfinishedMoves = true;
				break;
			case (HexAccessManager.EnterHexTestResult.Stop):
				ClearWaiting (nextHex);
				FinishMoveForTurn ();
				break;
			// if the battle was checked earlier, entering battle is automatic
			// if not check for force stack
			case (HexAccessManager.EnterHexTestResult.EnteredBattleHex):
			case (HexAccessManager.EnterHexTestResult.Fight):
				// only force stacks may enter battles
				if (!ForceUseElements) {
					BattleInstance battleInstance = BattleManager.GetBattleContainingHex (nextHex);
					// no message for quick battles, as this is sometimes correct, could always improve to test
					// if battle will include any friendly stacks
					if (battleInstance != null && !battleInstance.IsQuickBattle) {
						// can happen if we had force elements on but they are now off, hard to make sure
						// its not happening
						MyDebug.Error ("Battles", "Stack without forced elements entering battle at " + nextHex);
						FinishMoveForTurn ();
						break;
					}
				} 

				// A stack that fails to join the battle waits at the hex, the same as a Wait
				// result.
				bool enteredBattle = BattleManager.StackEntersBattle (this, LastMapPos, nextHex);
				if (enteredBattle) {
					ClearWaiting (nextHex);
				} else {
					if (!CurrentlyWaitingForHex) {
						CurrentlyWaitingForHex = true;
						HexAccessManager.WaitForHex (this, LastMapPos, nextHex);
					}
					UnfinishedMoves = true;
				}
				break;
			}
			return nextHex;
		}

		/// <summary>
		/// HexAccessManager is told to stop waiting only during order execution. The local flag is
		/// cleared in every phase.
		/// </summary>
		private void ClearWaiting(SPos nextHex)
		{
			if (CurrentlyWaitingForHex) {
				CurrentlyWaitingForHex = false;
				if (GameController.CurrentPhase == GameController.GamePhase.OrderExecution)
					HexAccessManager.ClearWaitingForHex (this, nextHex);
			}
		}

		/// <summary>
		/// A hex already in claimedHexes is not claimed again.
		/// </summary>
		private void ClaimHex(SPos hex)
		{
			if (!claimedHexes.Contains (hex)) {
				HexAccessManager.ClaimHex (this, hex);
				claimedHexes.Add (hex);
			}
		}

		/// <summary>
		/// Tells HexAccessManager every time, even for a hex this stack never claimed.
		/// </summary>
		private void ReleaseClaimedHex(SPos hex)
		{
			HexAccessManager.ReleaseHex (this, hex);
			claimedHexes.Remove (hex);
		}

		private void ReleaseAllClaimedHexes()
		{
			foreach (SPos p in claimedHexes) {
				HexAccessManager.ReleaseHex (this, p);
			}
			claimedHexes.Clear ();
		}

		private void CreateElements()
		{
			foreach (GameUnit gu in Units) {
				if (gu.Elements == null)
					gu.CreateElements ();
			}
		}

		private void DestroyElements()
		{
			foreach (GameUnit gu in Units) {
				if (gu.Elements != null)
					gu.ReleaseElements ();
			}
		}

		/// <summary>
		/// Compiled into calls only in editor builds. It checks that nextTurnStartStep is one past
		/// NextMapPos's index in the full path. For example, NextMapPos at index 1 expects 2.
		/// </summary>
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private void ValidatePositionOnPath()
		{
			if (HexPath == null)
				return;
			
			// Need to find where we are in moving along the path 
			if (NextMapPos == HexPath.Start) {
				if (nextTurnStartStep != 0)
					MyDebug.Error ("HexMovement", "Stack at start of path but nextTurnStartStep non zero " + this);
				return;
			} 

			SPos testPos = HexPath.Start;
			int testStep = 0;
			List <SPos> path = HexPath.GetPath (int.MaxValue, ref testStep, ref testPos);

			int expectedNextTurnStartStep = -1;
			for (int i = 0; i < path.Count; i++) {
				if (path [i] == NextMapPos) {
					expectedNextTurnStartStep = i + 1;
					break;
				}
			} 

			if (expectedNextTurnStartStep == -1)
				MyDebug.Error ("HexMovement", "Stack not on move path " + this + " Moving " + HexPath.Start + " to " + HexPath.End);
			else if (expectedNextTurnStartStep != nextTurnStartStep)
				MyDebug.Error ("HexMovement", "Incorrect move step " + this + "Found " + nextTurnStartStep + " Expected " + expectedNextTurnStartStep);
		}
			

		/// <summary>
		/// Searches outward from the current hex for up to 3 rings and returns the first valid
		/// retreat hex. Rings grow only through hexes the stack can enter. (-1, -1) means nothing
		/// was found.
		/// </summary>
		private SPos GetStaticStackRetreatHex()
		{
			int width = SMap.Current.Width;
			int height = SMap.Current.Height;

			List<SPos> currentSquares = new List<SPos>();
			List <SPos> checkedSquares = new List<SPos> ();

			currentSquares.Add (LastMapPos);
			checkedSquares.Add (LastMapPos);

			for (int i = 0; i < 3 && currentSquares.Count != 0; i++) {
				List <SPos> toTest = new List <SPos>(currentSquares);
				foreach (SPos p in toTest) {
					foreach (SPos n in p.Neighbours (width, height)) {
						if (checkedSquares.Contains (n))
							continue;

						if (IsValidRetreatPos (n)) {
							if (n == LastMapPos)
								MyDebug.Error ("Units", "Static stack retreating to current position " + ToString());
							return n;
						}

						if (MoveCaps.CanEnter (n))
							currentSquares.Add (n);
						checkedSquares.Add (n);
					}
				}
			}

			return new SPos (-1, -1);
		}

		/// <summary>
		/// Searches back from the hex before turnPathPos toward the start of this turn's path,
		/// taking the nearest valid hex already passed.
		/// </summary>
		private bool FindRetreatHexOnMovePath(out SPos rPos)
		{
			rPos = new SPos (-1, -1);

			// as soon as we've found one valid hex, stop checking
			for (int i = turnPathPos - 1; i >= 0; i--) {
				if (IsValidRetreatPos (TurnPath[i])) {
					rPos = TurnPath [i];
					if (rPos == LastMapPos)
						MyDebug.Error ("Units", "Stack retreating to current position on turn path " + ToString());
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A valid hex is one the stack can end in that is unclaimed and not in or next to any
		/// battle still running. It must also be no nearer the battle seed than the current hex.
		/// Example: a hex 1 from the seed and 2 from the current hex is refused. CurrentBattle must
		/// be set.
		/// </summary>
		private bool IsValidRetreatPos(SPos sPos)
		{
			if (!MoveCaps.CanEndIn (sPos))
				return false;

			if (HexMovePath.DistanceInSquares (CurrentBattle.SeedPoint, sPos) < HexMovePath.DistanceInSquares (LastMapPos, sPos))
				return false;

			if (HexAccessManager.IsClaimedByAny (sPos))
				return false;

			if (CurrentBattle.Includes (sPos) || CurrentBattle.IsAdjacent (sPos))
				return false;

			foreach(BattleInstance bi in BattleManager.CurrentBattles) {
				if (bi == CurrentBattle || bi.Over)
					continue;
				
				if (bi.Includes (sPos))
					return false;
				if (bi.IsAdjacent (sPos))
					return false;
			}

			return true;
		}

		/// <summary>
		/// In a full battle, units that have elements play dying animations. Otherwise, each live
		/// element count is killed directly.
		/// </summary>
		private void DestroyAllUnits()
		{
			foreach (GameUnit gu in Units) {
				if (gu.Elements != null && !CurrentBattle.IsQuickBattle) {
					foreach (ElementController ec in gu.LiveElements()) {
						ec.BeginDyingImmediately (gu.WorldPos, true);
					}
				} else {
					for (int i = 0; i < gu.ElementCounts.Length; i++) {
						int liveCount = gu.LiveElementCounts [i];
						for(int n = 0; n < liveCount; n++)
							gu.KillElementQB (i);
					}
				}
			}
		}

		/// <summary>
		/// Units with no live elements, and units whose post-battle step throws, are removed after
		/// the loop, and a leader in such a unit dies. Surviving units of a side that did not lose
		/// re-form when they lost elements.
		/// </summary>
		private void PostBattleDealWithUnits(bool winner, bool loser)
		{
			List <GameUnit> toDestroy = new List<GameUnit> ();
			foreach (GameUnit gu in Units) {
				try {
					gu.PostBattle (CurrentBattle, winner);
					if (gu.NumLiveElements == 0)
						toDestroy.Add (gu);
				} catch (Exception e) {
					MyDebug.Error ("Battle", "Exception in unit post battle " + e);
					toDestroy.Add (gu);
				}
			}

			// need to defer destroying as can't destroy and iterate units at same time
			foreach (GameUnit gu in toDestroy) {
				Leader l = Leader.GetLeader (gu);
				if (l != null)
					l.DiesInBattle ();
				RemoveUnit (gu, false);
			}

			if (!loser) {
				foreach (GameUnit gu in Units) {
					if (gu.LostElementSinceReform)
						gu.ResetFormation ();
				}
			}
		}

		/// <summary>
		/// Losers stop. A winner with hexes left may continue. Anyone else may continue only if the
		/// next hex is not the battle seed, is not closer to it, and has no stack it can fight in
		/// or next to it.
		/// </summary>
		private bool MayContinueMovingAfterBattle(bool winner, bool loser)
		{
			if (loser)
				return false;

			if (!HasMoreHexesToMove ())
				return false;

			if (winner)
				return true;

			SPos nextHex = NextHexInTurnPath ();
			if (nextHex == CurrentBattle.SeedPoint)
				return false;

			if (nextHex.Distance(CurrentBattle.SeedPoint) < LastMapPos.Distance (CurrentBattle.SeedPoint))
				return false;

			// Checks the next hex and the hexes next to it for any stack the player can fight.
			List <UnitStack> stacks = HexAccessManager.StacksInOrAdjacent (nextHex);
			if (stacks.Exists (x => DipHelper.CanFight (Player, x.Player)))
				return false;

			return true;
		}

		/// <summary>
		/// nextTurnStartStep is not copied, whereas CopyOrderFromSplit does copy it.
		/// </summary>
		static void CopyOrders(UnitStack source, UnitStack target)
		{
			target.Facing = source.Facing;
			target.Order = source.Order;
			target.TargetStack = source.TargetStack;
			target.TrackTarget = source.TrackTarget;
			target.HexPath = source.HexPath;
			target.TargetFacing = source.TargetFacing;
		}

		private void CopyOrderFromSplit(StackSplit sp)
		{
			Order = sp.Order;
			TargetStack = sp.TargetStack;
			TrackTarget = sp.TrackTarget;
			HexPath = sp.HexPath;
			nextTurnStartStep = sp.NextTurnStartStep;
			TargetFacing = sp.TargetFacing;
		}

		/// <summary>
		/// Only reports problems: garrisons away from their settlement, enemy stacks sharing a hex,
		/// and hexes holding more units than the tightest stack limit among them.
		/// </summary>
		public static void CheckOverStacking()
		{
			foreach (UnitStack st in Stacks) {
				if (st.InGarrison && st.LastMapPos != st.Settlement.Square)
					MyDebug.Error ("Units", "Garrison not in settlement " + st + " " + st.Settlement);

				if (st.NumUnits == 0 || Map.GetNumberAt(st.LastMapPos) == 1)
					continue;
				
				List <UnitStack> stacksAtPos = Map.GetListOfAll (st.LastMapPos);
				stacksAtPos.Remove (st);
				UnitStack enemy = stacksAtPos.Find (x => x.Player != st.Player && x.NumUnits > 0);
				if (enemy != null) {
					MyDebug.Error ("Units", "Enemy stacks in same hex " + st + " and " + enemy);
					continue;
				}

				// Adds up all units in the hex against the smallest limit among its stacks.
				// Example: 5 + 4 units under limits 8 and 6 gives 9 > 6, which is reported.
				int count = st.NumUnits;
				int minMax = st.GetMaxUnitsAllowed ();
				foreach (UnitStack other in stacksAtPos) {
					count += other.NumUnits;
					if (other.GetMaxUnitsAllowed () < minMax)
						minMax = other.GetMaxUnitsAllowed ();
				}

				if (count > minMax) {
					MyDebug.Error ("Units", "Too many units in hex of stack " + st);
				}
			}
		}

		public void CheckAnyUnitsHidden()
		{
		}

#endregion
#region Data
		public enum StackOrder
		{
			Stand,
			Move,
			Attack,
			Flee  // no-map-occupation move
		}

		/// <summary>
		/// Limits that apply only to an empty stack. Once it holds units, the units' own type
		/// limits are used.
		/// </summary>
		public const int MaxPossibleUnitsPerStack = 8;
		public const int MaxPossibleNavalUnitsPerStack = 4;

		public readonly Player Player;
		public readonly int UniqueID;

		public Bounds UnitBounds = new Bounds(Vector3.zero, Vector3.zero);
		public UnitStackFormation Formation = new UnitStackFormation();
		/// <summary>
		/// Subsets of Units that carry their own orders until MakeStacksFromSplits or CancelSplit
		/// resolves them.
		/// </summary>
		public List<StackSplit> Splits = new List<StackSplit> ();
		/// <summary>
		/// Every unit in the stack, split ones included. Formation positions and per-unit arrays
		/// are indexed against this list.
		/// </summary>
		public OrderedList<GameUnit> Units = new OrderedList<GameUnit> ();
		/// <summary>
		/// The units that follow this stack's own orders, that is, Units without those assigned to
		/// splits.
		/// </summary>
		public OrderedList<GameUnit> NonSplittingUnits = new OrderedList<GameUnit>();

		/// <summary>
		/// The hex the stack has claimed to move into. It equals LastMapPos when the stack is not
		/// between hexes.
		/// </summary>
		public SPos NextMapPos;
		private SPos lastMapPos;
		public float Facing;
		public Vector3 WorldPos;
		public bool InGarrison;
		public Settlement Settlement;
		public bool Sleep;
		public bool AutoExplore;

		/// <summary>
		/// This turn's slice of HexPath. turnPathPos is the index of the next hex to move toward.
		/// </summary>
		public List <SPos> TurnPath;
		/// <summary>
		/// The settlement entry or exit controller. While set, it runs first in LogicUpdate and
		/// keeps the stack unfinished.
		/// </summary>
		[System.NonSerialized]
		private StackMoveController specialController;
		private HexMoveCaps moveCaps;
		private PositionAnimator positionAnimator = new PositionAnimator();
		/// <summary>
		/// A local record of the hexes claimed through HexAccessManager, so they can be released.
		/// </summary>
		private List<SPos> claimedHexes = new List<SPos> ();
		[System.NonSerialized]
		private StackAvatar avatar;

		private int nextTurnStartStep = 0;
		private int turnPathPos = 0;

		/// <summary>
		/// Set by MakeStacksFromSplits and used up by the next preparation for movement.
		/// </summary>
		private bool mustRearrange = false;

		// used to try and preserve the ability to move away following a battle if we could
		// this is lost from the arrows, but as we cancel the orders this probably doesn't matter
		private SPos? retreatHex = null;

		/// <summary>
		/// Keeps the target by id across a save. -1 means no target.
		/// </summary>
		private int targetStackID = -1;
		[System.NonSerialized]
		private UnitStack targetStack = null;

		#endregion

	}
}
