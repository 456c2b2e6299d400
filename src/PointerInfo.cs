/*
 * Draws a tooltip next to the mouse on every GUI pass. If the cursor ray hits a unit, the tooltip
 * shows that unit's type and faction and the time taken by the hit test. Otherwise it shows the
 * coordinates, terrain, climate, height and slope of the map square under the cursor. The text is
 * drawn twice, black and shifted one pixel right and down, then white on top. Both rays come from
 * this object's camera, and nothing is drawn without a map, while the UI is hidden, or when the
 * cursor is off the map.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;

/// <summary>
/// This script just displays some info about the item under the pointer.
/// </summary>
class PointerInfo : MonoBehaviour
{
    /// <summary>
    /// The two styles differ only in text colour; both are built in Start before OnGUI uses them.
    /// </summary>
    private GUIStyle guiStyleFore;
    private GUIStyle guiStyleBack;
    /// <summary>
    /// The text last drawn; null means nothing is drawn.
    /// </summary>
    private string currentToolTipText;

    /// <summary>
    /// Unity Interface
    /// </summary>
    public void Start()
    {
        guiStyleFore = new GUIStyle();
        guiStyleFore.normal.textColor = Color.white;
        guiStyleFore.alignment = TextAnchor.UpperCenter;
        guiStyleFore.wordWrap = true;

        guiStyleBack = new GUIStyle();
        guiStyleBack.normal.textColor = Color.black;
        guiStyleBack.alignment = TextAnchor.UpperCenter;
        guiStyleBack.wordWrap = true;
    }

    /// <summary>
    /// Unity Interface
    /// </summary>
    public void OnGUI()
    {
        // Just to create a nice dropshadow effect
        if (SMap.Current == null || UIManager.UIHidden)
        {
            return;
        }

        // The text is recomputed on each OnGUI call, so both ray tests run every time Unity calls
        // it.
        string newToolTipText = GetToolTipText();

        if (currentToolTipText != newToolTipText)
        {
            this.currentToolTipText = newToolTipText;
        }

        if (currentToolTipText == null)
        {
            return;
        }

        float pX = Event.current.mousePosition.x;
        float pY = Event.current.mousePosition.y;

        // A 300 by 60 box centred horizontally on the pointer (x - 150) and 20 pixels below it;
        // the shadow copy sits at +1, +1.
        GUI.Label(new Rect(pX - 149, pY + 21, 300, 60), currentToolTipText, guiStyleBack);
        GUI.Label(new Rect(pX - 150, pY + 20, 300, 60), currentToolTipText, guiStyleFore);
    }

    /// <summary>
    /// A unit under the cursor takes priority, and terrain information is used only when no unit is
    /// hit.
    /// </summary>
    private string GetToolTipText()
    {
        string newToolTipText = GetUnitStackToolTipText();

        if (newToolTipText == null)
        {
            newToolTipText = GetTerrainToolTipGetText();
        }

        return newToolTipText;
    }

    /// <summary>
    /// Builds "X, Y", then the terrain ID with "(overridden)" when the terrain carries its own
    /// ClimateType, then the climate ID, then height and slope to two decimals. For example, a hit
    /// at y 3.456 gives "Height 3.46M". Returns null off the map.
    /// </summary>
    private string GetTerrainToolTipGetText()
    {
        // Display the name of the GameSquare under the cursor, if there is one
        Vector3 hitWorldPos;
        SPos squareBeingMousedOver = GetMapSquareUnderCursor(out hitWorldPos);

        if (SMap.Current.OnMap(squareBeingMousedOver))
        {
            string toolTipText = squareBeingMousedOver.X + ", " + squareBeingMousedOver.Y + "\n";

            TerrainType terrain = SMap.Current.GetTerrain(squareBeingMousedOver);
            toolTipText += terrain.ID;
            if (terrain.ClimateType != null)
            {
                toolTipText += " (overridden)";
            }
            toolTipText += "\n";

            ClimateType climate = SMap.Current.GetClimate(squareBeingMousedOver);
            toolTipText += climate.ID;

            float slope = HeightMapManager.GetSlopeAtPoint(hitWorldPos.x, hitWorldPos.z);
            toolTipText += string.Format("\nHeight {0:F2}M  Slope {1:F2}", hitWorldPos.y, slope);

            return toolTipText;
        }


        return null;
    }

    /// <summary>
    /// Times CheckUnitAndStacks with realtimeSinceStartup, but only reports the time when something
    /// is hit. A time of 0.0003 s is shown as 0.3000 ms.
    /// </summary>
    private string GetUnitStackToolTipText()
    {
        string toolTipText = null;

        float startTime = Time.realtimeSinceStartup;

        GameUnit unitHit;
        UnitStack stackHit;
        if (CheckUnitAndStacks(out unitHit, out stackHit))
        {
            float endTime = Time.realtimeSinceStartup;
            float timeTaken = endTime - startTime;

            if (unitHit != null)
            {
                toolTipText = unitHit.UnitType.ScreenName + "\n" + unitHit.OwningPlayer.Faction.FullName;
            }
            else
            {
                toolTipText = stackHit.NumUnits + " Units\n" + stackHit.Player.Faction.FullName;
            }

            toolTipText += "\nRaycast time (ms)" + (timeTaken * 1000).ToString("F4");
        }

        return toolTipText;
    }

    /// <summary>
    /// hitPos receives the map intersection of the cursor ray. The caller checks whether the
    /// resulting square is on the map.
    /// </summary>
    private SPos GetMapSquareUnderCursor(out Vector3 hitPos)
    {
        hitPos = Vector3.zero;
        Vector3 screenPos = Input.mousePosition;
        Ray ray = camera.ScreenPointToRay(screenPos);

        hitPos = SMap.Current.GetRayIntersection(ray);

        SPos squareBeingMousedOver = SMap.WorldToSquare(hitPos.x, hitPos.z);

        return squareBeingMousedOver;
    }

    /// <summary>
    /// Only stacks whose combined bounds meet the ray have their units tested. Among those units,
    /// the one nearest along the ray wins across all stacks; closest starts at float.MaxValue so
    /// the first hit always counts. Returns true if any unit was hit, with that unit and its stack.
    /// </summary>
    private bool CheckUnitAndStacks(out GameUnit unitHit, out UnitStack stackHit)
    {
        bool retVal = false;
        unitHit = null;
        stackHit = null;

        Vector3 screenPos = Input.mousePosition;
        Ray ray = camera.ScreenPointToRay(screenPos);

        float closest = float.MaxValue;

        foreach (UnitStack stack in UnitStack.Stacks)
        {
            if (stack.UnitBounds.IntersectRay(ray))
            {
                foreach (GameUnit unit in stack.Units)
                {
                    float unitDist;
                    if (unit.Bounds.IntersectRay(ray, out unitDist))
                    {
                        if (unitDist < closest)
                        {
                            closest = unitDist;
                            unitHit = unit;
                            stackHit = stack;
                            retVal = true;
                        }
                    }
                }
            }
        }

        return retVal;
    }
}
