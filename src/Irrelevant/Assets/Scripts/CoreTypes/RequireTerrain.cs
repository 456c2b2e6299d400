/*
 * Requires a map square, or with Adjacent="true" at least one of its neighbours, to have a given
 * terrain type. The terrain ID comes from XML and is resolved against TerrainType.DefaultTypes in
 * OnAllDataLoaded, which must run before Evaluate. The result is compared with RequireTrue, so
 * Condition="false" requires the terrain to be absent.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public class RequireTerrain : RequirementInSquare
    {
        private string terrainName;
        private TerrainType terrainType;
        private bool adjacent = false;

        public RequireTerrain(IXMLNode xr) : base(true)
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {
                    case "ID":
                        terrainName = a.value;
                        break;

                    case "Condition":
                        RequireTrue = bool.Parse(a.value);
                        break;

                    case "Adjacent":
                        adjacent = bool.Parse(a.value);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Requirement Terrain");
                        break;
                }
        }


        public override RequirementError Evaluate(SPos pos, Player p)
        {
            bool hasRequirement = false;

            // Adjacent mode looks only at the neighbours inside the map's width and height, not at
            // the square itself, and stops at the first neighbour that matches.
            if (adjacent)
            {
                SMap map = SMap.Current;
                foreach (SPos neigh in pos.Neighbours(map.Width, map.Height))
                {
                    TerrainType terrain = SMap.Current.GetTerrain(neigh);
                    // A terrain also matches when its BaseType is the required type. So if terrain
                    // A has BaseType B, a requirement for B accepts a square of A, but a
                    // requirement for A does not accept a square of B.
                    if ((terrain == terrainType) || (terrain.BaseType == terrainType))
                    {
                        hasRequirement = true;
                        break;
                    }
                }
            }
            else
            {
                TerrainType terrain = SMap.Current.GetTerrain(pos);
                hasRequirement = (terrain == terrainType) || (terrain.BaseType == terrainType);
            }

            if (hasRequirement == RequireTrue)
                return RequirementError.None;
            else
                return RequirementError.WrongTerrain;

        }

        public override bool OnAllDataLoaded()
        {
            // Lookup is by exact ID, and Find returns the first match. A miss is logged, and
            // loading continues through the base method.
            terrainType = TerrainType.DefaultTypes.Find((TerrainType x) => x.ID == terrainName);
            if (terrainType == null)
                Debugging.MyDebug.Error("XML", "Requirement: Unknown terrain type " + terrainName);
            return base.OnAllDataLoaded();
        }

        public override bool Matches(Requirement rq)
        {
            RequireTerrain rt = rq as RequireTerrain;
            // Two terrain requirements match when they name the same terrain ID.
            return rt != null && rt.terrainName == this.terrainName;
        }
    }
}
