using System;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
	//continuing in the vein of TTriangle, this is shared data dealing with how many verts remain.
	//For CPU optimisation and memory efficiency
	internal class TerrainOverlayInfo
	{
		public int NumBaseVerts;
		public int TotalNumVerts;
		public int StartIndex; //where we start from in the verts/triangle arrays
		//we store the material index we need to apply in each direction.
		//This is the material index; we then look up the actual materials/UVs. It's in the manager

		//first values are the materials
		public short baseMat;
		public short ov1Mat = -1;
		public short ov2Mat = -1;
		public short ov3Mat = -1;
		public short ov1Dir;
		public short ov2Dir;
		public short ov3Dir;
		
		public short VertsWide;
		public short VertsHigh;
		public short Buffer;

		public byte PointsPerQuarter;
		/// <summary>
		/// Whether we need UV data (have overlays aside the base)
		/// </summary>
		public bool needsUVs;
		// Whether we have claimed and written our UVstart indices or not
		public bool uvsClaimed;
		#region overlay positions
		public bool hasOwnRightVerts;
		public bool hasOwnBottomVerts;
		public bool hasOwnBottomRightVert;
		#endregion overlay positions
		private int baseOverlayOrder;
		private int overlayOrder1;
		private int overlayOrder2;
		
		public TerrainOverlayInfo(int matIndex, int overlayOrder)
		{
			baseMat = (short)matIndex;
			baseOverlayOrder = overlayOrder;
		}
		
		public void TestAndAddOverlay(int matIdx, int overlayOrder, int d)
		{
			short atm = (short)matIdx;
			// Only materials ordered above the base can overlay it; equal or lower orders are
			// ignored.
			if (overlayOrder <= baseOverlayOrder)
				return;
			if (ov1Mat == -1)
			{
				if (atm == baseMat)
					return;
				overlayOrder1 = overlayOrder;
				ov1Dir = (short)d;
				ov1Mat = atm;
			}
			else if (overlayOrder < overlayOrder1)
			{
				// atm is missing from overlays so add it in place of ov1
				// if the base is the same as the dominant overlay skip it
				if (atm == baseMat)
					return;
				
				// move current overlays up
				MoveOverlaysUp(1);
				overlayOrder1 = overlayOrder;
				ov1Dir = (short)d;
				ov1Mat = atm;
			}
			else
			{
				// the first overlay takes precedence so we add a triangle to it
				bool added = false;
				// The same material arriving from a neighbouring direction merges into the first
				// overlay's direction via the lookup tables instead of using a new slot.
				if (atm == ov1Mat)
				{
					if (TMatManager.dirNeighbours[ov1Dir, 0] == d)
					{
						ov1Dir = (short)TMatManager.newDirs[ov1Dir, 0];
						added = true;
					}
					else if(TMatManager.dirNeighbours[ov1Dir, 1] == d)
					{
						ov1Dir = (short)TMatManager.newDirs[ov1Dir, 1];
						added = true;
					}
					else
					{
						MonoBehaviour.print("Unexpected direction combo "+ov1Dir+" with "+d);
					}
				}
				
				// if this was not to make a quad OR there was no matching quad
				if (!added)
				{
					// A new second overlay is inserted when the slot is empty or the new order is
					// lower; otherwise the material goes into the third slot, which must still be
					// empty.
					if(ov2Mat == -1 || overlayOrder < overlayOrder2)
					{
						// move the others up and add the new overlay at the appropriate place
						MoveOverlaysUp(2);
						
						overlayOrder2 = overlayOrder;
						ov2Dir = (short)d;
						ov2Mat = atm;
					}
					else
					{
						// The third overlay keeps no order of its own, so a later shift simply
						// overwrites it.
						MyDebug.Assert(ov3Mat == -1, "Third overlay already present");
						ov3Dir = (short)d;
						ov3Mat = atm;
					}
				}
			}
			needsUVs = true;
		}
		
		public bool CompatibleUVs(TerrainOverlayInfo other)
		{
			return false;
		}
		
		public bool NeedsOverlay1()
		{
			if(ov1Mat == -1)
				return false;
			// A negative composite index means no combined material exists for this pair, so the
			// overlay must be drawn separately.
			int matIdx = TMatManager.GetCompositeMaterialIndex(baseMat, ov1Mat);
			return (matIdx < 0);
		}
		
		internal void SetPPQ(int thisPpq, bool rightEdge, bool bottomEdge)
		{
			PointsPerQuarter = (byte)thisPpq;
			
			// Tiles on the right or bottom edge own one extra row or column of vertices to close
			// the mesh; with 4 points per quarter an edge tile is 5 wide, an inner one 4.
			if (rightEdge)
			{	VertsWide = (byte)(thisPpq+1);	}
			else
			{	VertsWide = (byte)thisPpq;	}
			
			if (bottomEdge)
			{	VertsHigh = (byte)(thisPpq+1);	}
			else
			{	VertsHigh = (byte)thisPpq;	}
		}
		
		private void MoveOverlaysUp(int start)
		{
			// Shifting always drops whatever was in the third slot. With start 2 only the second
			// moves to the third; the first stays.
			ov3Dir = ov2Dir;
			ov3Mat = ov2Mat;
			
			if (start <= 1)
			{
				overlayOrder2 = overlayOrder1;
				ov2Dir = ov1Dir;
				ov2Mat = ov1Mat;
			}
		}
	}

}
