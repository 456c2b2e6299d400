/*
 * Holds one player's map exploration as a square-level MapMask plus a coarse bit per map patch
 * that is set once any square in the patch is explored. SetExploredRegion updates the mask and
 * then marks newly touched patches, so MapPatchCompletelyUnexplored can answer for a whole patch
 * with one bit lookup. Patch bits are indexed row by row as y times patchWidth plus x.
 */
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using System.Collections;
using System;

namespace Irrelevant.Assets.Scripts.CoreGame.Players {

    public class PlayerKnowledge
    {
		MapMask explorationMask;
		BitArray exploredPatches;
		int patchWidth;
		
		public PlayerKnowledge (SMap sm)
		{
			// The patch-row stride comes from the map given at construction and must match the map
			// used for later lookups.
			this.patchWidth = sm.PatchWidth;
			explorationMask = new MapMask(sm);
			exploredPatches = new BitArray(sm.PatchWidth*sm.PatchHeight, false);
		}
		
		private PlayerKnowledge(){}
					
		public bool Explored (SPos pos)
		{
			return explorationMask.Set(pos);
		}
		public bool Explored (int x, int y)
		{
			return explorationMask.Set(x,y);
		}
		
		public void SetExploredRegion ( SPos center, int radius)
		{
			explorationMask.Update(center, radius);
			
			// The square box around the center is clamped to the current map before it is turned
			// into patch coordinates.
			int bottom = Math.Max(0, center.Y-radius);
			int top = Math.Min(SMap.CurHeight-1, center.Y+radius);
			int left = Math.Max(0, center.X-radius);
			int right = Math.Min(SMap.CurWidth-1, center.X+radius);
			
			int p_left = left/MapPatch.WidthInSquares;
			int p_right = right/MapPatch.WidthInSquares;
			
			int p_bottom = bottom/MapPatch.WidthInSquares;
			int p_top = top/MapPatch.WidthInSquares;
			for (int p_y = p_bottom; p_y <= p_top; p_y++)
			{
				
				for (int p_x = p_left; p_x <= p_right; p_x++)
				{
					// Already marked patches are skipped because a patch bit, once set, is never
					// cleared here.
					if (exploredPatches[p_y*patchWidth+p_x])
					{
						continue;
					}
					bool break_me_loose = false;
					// Patch origin uses a fixed 4 while the bounds use MapPatch.WidthInSquares; the two
					// must agree or the scan covers the wrong cells.
					int start_x = p_x*4;
					int start_y = p_y*4;
					for (int y = start_y; y < start_y+MapPatch.WidthInSquares && !break_me_loose; y++)
					{
						for (int x = start_x; x < start_x+MapPatch.WidthInSquares; x++)
						{
							if (explorationMask.Set(new SPos(x,y)))
							{
								exploredPatches[p_y*patchWidth+p_x] = true;
								break_me_loose = true;
								break;
							}
						}
					}
					
				}
			}
		}
		
		internal bool MapPatchCompletelyUnexplored(int x, int y)
		{
			// Takes square coordinates, not patch coordinates.
			int p_x = x/MapPatch.WidthInSquares;
			int p_y = y/MapPatch.WidthInSquares;
			return !exploredPatches[p_y*patchWidth+p_x];
		}
		internal List<SPos> GetPatchesWithUnexploredSquares (SPos center, int radius)
		{
			// Stays null when every square in range is explored, so callers get null rather than
			// an empty list.
			List<SPos> patches_whole_list = null;
			int map_width = SMap.Current.Width;
			int map_height = SMap.Current.Height;
			foreach(SPos pos in center.GetHexesWithin(radius, map_width, map_height))
			{
				if(!explorationMask.Set(pos) )
				{
					if (patches_whole_list == null)
					{
						patches_whole_list = new List<SPos>();
					}
					// Each unexplored square is rounded down to its patch origin, and each origin
					// is listed only once.
					int p_x = (pos.X/MapPatch.WidthInSquares)*MapPatch.WidthInSquares;
					int p_y = (pos.Y/MapPatch.WidthInSquares)*MapPatch.WidthInSquares;
					
					SPos unexplored_patch = new SPos(p_x,p_y);
					if(!patches_whole_list.Contains(unexplored_patch))
						patches_whole_list.Add(unexplored_patch);
				}
			}
			return patches_whole_list;
		}
		
		internal void SetWholeMapExploded()
		{
			explorationMask.SetAllSquares();
			exploredPatches.SetAll(true);
		}
		
		public void CopyFrom(PlayerKnowledge other)
		{
			// Copies as many patch bits as this object has, so the other object must have at least
			// that many.
			for(int i=0; i<exploredPatches.Length; i++)
				exploredPatches[i] = other.exploredPatches[i];
			explorationMask.CopyFrom(other.explorationMask);
		}
		public Rectangle GetLimitsOfExploredArea ()
		{
			return explorationMask.GetLimits();
		}
		public List<SPos> GetInnerBorderRegion(SPos start)
		{
			return explorationMask.GetInnerBorderOfRegion(start);
		}
    }
}
