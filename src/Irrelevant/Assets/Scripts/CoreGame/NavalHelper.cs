/*
 * Handles land units boarding naval stacks and leaving them, and tests whether a ship's footprint
 * lies in water. Embark asks GetUnitsToEmbarkOn for a carrier per unit, removes each unit from its
 * stack and links it to that carrier through EmbarkedUnits and EmbarkedOnUnitID. DisembarkUnits
 * undoes that link and puts the units into the stack at the landing hex, creating one if needed.
 * CanEmbark and CanDisembarkAt do the matching checks; the action methods do not repeat them.
 */
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.CoreGame {
	static class NavalHelper {

		/// <summary>
		/// A stackSplit of -1 means the whole stack; any other value indexes st.Splits.
		/// </summary>
		public static bool CanEmbark(UnitStack st, int stackSplit, UnitStack targetStack) {

			List<GameUnit> embarkingUnits=stackSplit==-1 ? st.Units : st.Splits[stackSplit].Units;

			return CanEmbark(st,embarkingUnits,targetStack);
		}

		public static bool CanEmbark(UnitStack st, List<GameUnit> embarkingUnits, UnitStack targetStack) {

			// Only a non-naval stack can embark, and only onto a naval one.
			if (st.IsNaval || !targetStack.IsNaval)
				return false;

			// Can any of our units embark on the target stack
			if (GetUnitsToEmbarkOn(embarkingUnits,targetStack)==null)
				return false;

			return true;
		}

		/// <summary>
		/// Sums free slots over units whose MaxEmbarkedUnits is positive. Example: two ships of
		/// capacity 3 carrying 1 and 3 give 2 + 0 = 2.
		/// </summary>
		public static int SpareCarryingCapacity(UnitStack st) {

			int numSpaces=0;

			foreach (GameUnit gu in st.Units) {

				int transports= gu.UnitType.MaxEmbarkedUnits;

				if (transports>0) {
					transports-= gu.NumEmbarkedUnits;
					numSpaces+=transports;
				}
			}

			return numSpaces;
		}

		public static bool Embark(UnitStack st, int stackSplit, UnitStack targetStack) {

			List<GameUnit> embarkingUnits=stackSplit==-1 ? st.Units : st.Splits[stackSplit].Units;

			return Embark(st,embarkingUnits,targetStack);
		}

		/// <returns>True if the whole stack has been embarked</returns>
		public static bool Embark(UnitStack st, List<GameUnit> embarkingUnits, UnitStack targetStack) {

			// The boolean result reports whether st was removed, not whether embarking worked; a
			// failed assignment also returns false.
			GameUnit[] carryingUnits=GetUnitsToEmbarkOn(embarkingUnits,targetStack);

			if (carryingUnits==null) {
				MyDebug.Error("Units","Unable to find units to embark on "+st.ToString());
				return false;
			}

			// embarkingUnits can be st.Units itself, so a copy is walked; it keeps the same order,
			// so index i still matches carryingUnits[i].
			List<GameUnit> unitsToMove=new List<GameUnit>(embarkingUnits);
			for (int i=0; i<unitsToMove.Count; i++) {
				GameUnit gu=unitsToMove[i];
				st.RemoveUnit(gu,false,false);
				EmbarkUnit(gu,carryingUnits[i]);
			}

			// ArrangeUnits and UpdateAvatar run only if the stack still exists.
			bool stackRemoved=StackHelper.AdjustStackAfterUnitsRemoved(st);

			if (!stackRemoved) {
				st.ArrangeUnits();
				st.UpdateAvatar();
			}
			
			return stackRemoved;
		}

		public static GameUnit[] GetUnitsToEmbarkOn(List<GameUnit> embarkingUnits, UnitStack targetStack) {

			// Free slots per target unit. A unit with no transport capacity keeps its
			// MaxEmbarkedUnits value (0 or less), so the > 0 test below never picks it.
			int[] transports=new int[targetStack.NumUnits];
			int[] maxSizes=new int[targetStack.NumUnits];

			// How many more units can each transport take?
			for (int i=0; i<targetStack.NumUnits; i++) {
				GameUnit gu=targetStack.Units[i];
				UnitType ut=gu.UnitType;
				maxSizes[i]=ut.MaxEmbarkedUnitSize;
				transports[i]=ut.MaxEmbarkedUnits;
				if (transports[i]>0) {
					transports[i]-=gu.NumEmbarkedUnits;
				}
			}

			GameUnit[] carryingUnits=new GameUnit[embarkingUnits.Count];

			// Largest cargo first, then first fit over target units in stack order. Example: ship
			// A has 1 slot for size ≤ 3 and ship B has 1 slot for size ≤ 1. Loading sizes 1 then 3
			// unsorted puts the 1 on A and leaves no room for the 3. Sorted, the 3 takes A and the
			// 1 takes B.
			List<GameUnit> orderedEmbarkingUnits=new List<GameUnit>(embarkingUnits);
			// sort by cargo size descending
			orderedEmbarkingUnits.Sort(delegate(GameUnit x,GameUnit y) {
				if (x.UnitType.CargoSize>y.UnitType.CargoSize)
					return -1;
				if (x.UnitType.CargoSize==y.UnitType.CargoSize)
					return 0;
				return 1;
			});

			foreach (GameUnit gu in orderedEmbarkingUnits) {

				bool foundSpace=false;

				for (int j=0; j<transports.Length; j++) {
					
					if (transports[j]>0 && maxSizes[j]>=gu.UnitType.CargoSize) {
						foundSpace=true;
						int unitIndex=embarkingUnits.IndexOf(gu); // the indices of the two-lists need to match up
						carryingUnits[unitIndex]=targetStack.Units[j];
						transports[j]--;
						break;
					}
				}

				// All or nothing: one unplaced unit gives null and no partial plan. An empty
				// embarking list returns an empty array, which counts as success.
				if (!foundSpace) // nowhere to load this one
					return null;
			}
			return carryingUnits;
		}

		/// <summary>
		/// Creates the carrier's list on first use and records the link on both units.
		/// </summary>
		public static void EmbarkUnit(GameUnit gu,GameUnit carryingUnit) {
			if (carryingUnit.EmbarkedUnits==null)
				carryingUnit.EmbarkedUnits=new List<GameUnit>();
			carryingUnit.EmbarkedUnits.Add(gu);
			gu.EmbarkedOnUnitID=carryingUnit.UniqueID;
		}

		/// <summary>
		/// The landing hex is not checked here; a missing carrier is logged but the unit still
		/// lands and loses its link.
		/// </summary>
		public static void DisembarkUnits(UnitStack st,List<GameUnit> disembarkingUnits,SPos landingHex) {

			UnitStack landingStack=UnitStack.GetStackAt(landingHex);

			if (landingStack==null) {
				landingStack=new UnitStack(st.Player,landingHex,null,false);
			}

			foreach (GameUnit gu in disembarkingUnits) {
				GameUnit carryingUnit=st.Units.Find(x => x.UniqueID==gu.EmbarkedOnUnitID);
				if (carryingUnit==null) {
					MyDebug.Error("Units","Unit disembarking, but host unit not found "+st.ToString());
				} else {
					carryingUnit.EmbarkedUnits.Remove(gu);
				}
				gu.EmbarkedOnUnitID=-1;
				landingStack.AddUnit(gu);
			}
			landingStack.ArrangeUnits();

			// An avatar is created only when the hex is at least PartlyVisible, yet UpdateAvatar
			// is called either way.
			if ((int)VisibilityHelper.GetVisibilityForHex(landingHex)>=(int)VisibilityHelper.VisibilityLevel.PartlyVisible && landingStack.Avatar==null)
				landingStack.CreateAvatar();

			landingStack.UpdateAvatar();
		}

		/// <summary>
		/// Checks whether a given stack can disembark the specified units at the given location. Checks specifically for landings
		/// </summary>
		public static bool CanDisembarkAt(UnitStack st, List<GameUnit> disembarkingUnits, SPos landingHex) {

			UnitStack landingStack=UnitStack.GetStackAt(landingHex);

			if (landingStack!=null) {
				if (landingStack.Player!=st.Player)
					return false;
				if (!landingStack.CanAddUnits(disembarkingUnits))
					return false;
			}

			HexMoveCaps hmc=new HexMoveCaps(disembarkingUnits);
			if (!hmc.CanEndIn(landingHex))
				return false;

			// Landing is refused next to another player's naval stack or settlement.
			foreach (SPos pos in landingHex.Neighbours(SMap.CurWidth,SMap.CurHeight)) {
				UnitStack neighbourStack=UnitStack.GetStackAt(pos);
				if (neighbourStack!=null && neighbourStack.Player!=st.Player && neighbourStack.IsNaval)
					return false;

				Settlement s=Settlement.GetSettlementAt(pos);
				if (s!=null && s.Owner!=st.Player)
					return false; // adjacent to enemy settlement
			}

			return true;
		}

		/// <summary>
		/// Only the first element's size is used. Its half-width and half-depth vectors are rotated
		/// by -targetFacing, and their sums and differences give the four corners. The centre and
		/// each corner must be no higher than SeaLevel; a height equal to it passes.
		/// </summary>
		public static bool CanPlaceShipAt(GameUnit gu,Vector2 targetPos,float targetFacing) {

			UnitType.Element first=gu.UnitType.Elements[0];
			float halfWidth=first.Width*0.5f;
			float halfDepth=first.Depth*0.5f;

			if (HeightMapManager.GetHeightAtPoint(targetPos.x,targetPos.y)>HeightMapManager.SeaLevel)
				return false;

			Vector2 wdl=GameUtils.RotateAboutOrigin2DDegrees(new Vector2(halfWidth,0),-targetFacing);
			Vector2 dirl=GameUtils.RotateAboutOrigin2DDegrees(new Vector2(0,halfDepth),-targetFacing);

			Vector2 pos=targetPos+wdl+dirl; // top right
			if (HeightMapManager.GetHeightAtPoint(pos.x,pos.y)>HeightMapManager.SeaLevel)
				return false;

			pos=targetPos+wdl-dirl; // top left
			if (HeightMapManager.GetHeightAtPoint(pos.x,pos.y)>HeightMapManager.SeaLevel)
				return false;

			pos=targetPos-wdl-dirl; // bottom left
			if (HeightMapManager.GetHeightAtPoint(pos.x,pos.y)>HeightMapManager.SeaLevel)
				return false;

			pos=targetPos-wdl+dirl; // bottom right
			if (HeightMapManager.GetHeightAtPoint(pos.x,pos.y)>HeightMapManager.SeaLevel)
				return false;

			return true;
		}
	}
}
