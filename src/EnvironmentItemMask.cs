/*
 * Keeps, for each hex that needs one, a 16 by 16 bit grid marking points where environment items
 * must not be placed, stored in the static single-occupation Map keyed by hex position.
 * UpdateMaskForHex decides whether a hex needs a mask: a road on the hex, or a settlement hex that
 * has an outside gate. It then creates, clears or removes the mask, and hands it to
 * RoadPatch.AddToEnvironmentItemMask for each road patch that should cut into it. MaskedAt and
 * SetMasked turn local metre coordinates into a grid cell. InitForNewMap resets the shared map for
 * a new map.
 */
using System.Collections;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.Markers;
using UnityEngine;

/// <summary> Map 'local' mask , masking out appropriate environment items for a given sim hex</summary>
public class EnvironmentItemMask
{
    /// <summary>
    /// Cell size along x; 16 cells of 4 m cover x from -32 to 32, which is where the +32 offset
    /// below comes from.
    /// </summary>
    public const float POINT_WIDTH_METRES = 4f;
    /// <summary>
    /// Row depth is the width times sqrt(3)/2, about 3.464 m, so 16 rows span about 55.43 m and the
    /// 27.712812 offset is half of that.
    /// </summary>
    public const float POINT_DEPTH_METRES = POINT_WIDTH_METRES*0.8660254f;
    private const int WIDTH_IN_BITS = 16;
    /// <summary>
    /// Row-major bit grid of 256 cells, indexed as yi * 16 + xi; a set bit means masked.
    /// </summary>
    private BitArray mask = new BitArray(WIDTH_IN_BITS*WIDTH_IN_BITS);

    public static SingleOccupationMap<EnvironmentItemMask> Map = new SingleOccupationMap<EnvironmentItemMask>();

    public static void UpdateMaskForHex(SPos pos)
    {
        // A hex needs a mask if it carries a road, or, failing that, if it is a settlement hex
        // with a gate exit.
        bool mapped = RoadNetwork.Map[pos];
        bool fromSettlement = false;
        // Sentinel meaning no gate exit; it is only read when fromSettlement is true.
        SPos settlementExit = new SPos(-1,-1);

        if (!mapped && Settlement.Map[pos])     // Settlement exits
        {
            Settlement ss = ControlMap.ControllingSettlement(pos);
            SPos gatePos = ss.GetOutsideGateHex(pos);
            // A gate hex with X of -1 means this settlement hex has no outside gate, so it is
            // treated like open ground.
            if (gatePos.X != -1)
            {
                settlementExit = gatePos;
                mapped = fromSettlement = true;
            }
        }

        EnvironmentItemMask existingMask = Map.Get(pos);
        if (existingMask == null)
        {
            // Nothing to mask and no mask stored, so the map is left untouched.
            if (!mapped) return;    // Not a road.
            existingMask = new EnvironmentItemMask();
            Map.AddItem(existingMask, pos);
        }
        else
        {
            if (!mapped)
            {
                // Remove - no road or settlement gate exit
                Map.RemoveItem(existingMask, pos);
                return;
            }

            // A reused mask is wiped first, so bits from an earlier road layout do not survive the
            // rebuild.
            existingMask.mask.SetAll(false);
        }

        if (fromSettlement)
        {
            // Gate hexes mask only the road patch of the gate hex, drawn into this hex's mask, and
            // skip the neighbour pass.
            RoadPatch.AddToEnvironmentItemMask(existingMask, settlementExit, pos);

            return;
        }

        // Most of the time we are just asking to mask the road directly under the hex.
        RoadPatch.AddToEnvironmentItemMask(existingMask, pos, pos);

        // Now masking off near neighbours. 
        SPos[] neighbours = pos.GetNeighbourList(SMap.CurWidth, SMap.CurHeight).ToArray();
        foreach (SPos nbr in neighbours)
        {
            if (nbr.X == pos.X) continue;  // Don't want halves. Just E/W

            // Only neighbours that carry a road add their patch to this hex's mask.
            if (RoadNetwork.Map[nbr])
                RoadPatch.AddToEnvironmentItemMask(existingMask, nbr, pos);
        }
    }

    public static void InitForNewMap()
    {
        Map.InitForNewMap();
    }

    public bool MaskedAt(float x, float y)
    {
        // Example: x = 0 gives (0 + 32) / 4 = 8, so xi is 8; x = 32 gives 16, which is off the
        // grid.
        int xi = Mathf.FloorToInt((x + 32f) / POINT_WIDTH_METRES);
        int yi = Mathf.FloorToInt((y + 27.712812f) / POINT_DEPTH_METRES);

        // Points outside the grid count as masked, so callers never place items beyond the covered
        // area.
        if (xi < 0 || yi < 0 || xi >= WIDTH_IN_BITS || yi >= WIDTH_IN_BITS) return true;
        return mask[yi * WIDTH_IN_BITS + xi];
    }

    public void SetMasked(float x, float y)
    {
        int xi = Mathf.FloorToInt((x + 32f) / POINT_WIDTH_METRES);
        int yi = Mathf.FloorToInt((y + 27.712812f)/ POINT_DEPTH_METRES);
        // Writes outside the grid are silently ignored.
        if (xi < 0 || yi < 0 || xi >= WIDTH_IN_BITS || yi >= WIDTH_IN_BITS)
        {
            return;
        }
        mask[yi*WIDTH_IN_BITS + xi] = true;
    }
}
