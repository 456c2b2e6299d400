/*
 * Checks whether a map square has a placement dot of a given colour on the heightmap placement map
 * named by its terrain, and passes or fails on that basis. The constructor reads the dot colour
 * and the Condition flag from XML attributes. Evaluate looks up the square's terrain and asks
 * EnvironmentPosManager for the dot, passing the terrain's heightmap index. It then compares the
 * answer with RequireTrue, so Condition="false" turns the check into "no such dot here".
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.EnvironmentInfo;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public class RequireHeightmapPlacementDot : RequirementInSquare
    {
        private string mapName;
        private UnityEngine.Color dotColor;

        public RequireHeightmapPlacementDot(IXMLNode xr) : base(true)
        {
            // The colour starts as white, so any channel left out of the XML stays at 1. Alpha is
            // not set from XML.
            this.dotColor = Color.white;
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {

                    case "Condition":
                        RequireTrue = bool.Parse(a.value);
                        break;

                    case "R":
                        // Channels are written as 0–255 integers and scaled to Unity's 0–1 range.
                        // For example, R="128" gives 128/255 ≈ 0.502. A non-integer value makes
                        // int.Parse throw.
                        dotColor.r = int.Parse(a.value) / 255f;
                        break;

                    case "G":
                        dotColor.g = int.Parse(a.value) / 255f;
                        break;

                    case "B":
                        dotColor.b = int.Parse(a.value) / 255f;
                        break;
                        

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Requirement HeightmapPlacementDot");
                        break;
                }
        }

        public override RequirementError Evaluate(SPos pos, Player p)
        {
            bool hasRequirement = false;

            TerrainType tt = SMap.Current.GetTerrain(pos);

            // Terrain without a placement map name cannot have a dot, so hasRequirement stays
            // false and only a Condition="false" requirement passes.
            if (!string.IsNullOrEmpty(tt.ExternalPlacementMapName))
            {
                hasRequirement = EnvironmentPosManager.HasHeightmapPlacementDot(tt.ExternalPlacementMapName, this.dotColor, pos, tt.HeightmapIndex);
            }

            if (hasRequirement == RequireTrue)
                return RequirementError.None;
            else
                return RequirementError.PlacementDot;

        }

        public override bool Matches(Requirement rq)
        {
            RequireHeightmapPlacementDot rt = rq as RequireHeightmapPlacementDot;
            if (rt == null)
                return false;

            return rt.mapName == this.mapName && rt.dotColor == this.dotColor;
        }
    }
}
