/*
 * Requires a map square, or one of its neighbours when Adjacent is true, to have a terrain flag:
 * farmland, irrigation source, or allowing an adjacent port. The constructor maps the Require
 * attribute's name to a code of 0, 1 or 2, and HasAttribute maps that code back to the matching
 * TerrainType property, so the two switches must be kept in step. Evaluate compares the result
 * with RequireTrue and, on mismatch, returns WrongTerrain, the same error RequireTerrain uses.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public class RequireTerrainAttribute : RequirementInSquare
    {
        /// <summary>
        /// Code for the required flag: 0 is farmland, 1 is irrigation source, 2 is allowing an
        /// adjacent port.
        /// </summary>
        private int requiredAttribute;        
        private bool adjacent = false;

        public RequireTerrainAttribute(IXMLNode xr) : base(true)
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {
                    case "Require":
                        // Names are compared exactly and case-sensitively, so "farmland" does not
                        // match "Farmland".
                        if (a.value == "Farmland")
                            requiredAttribute = 0;
                        else if (a.value == "IrrigationSource")
                            requiredAttribute = 1;
                        else if (a.value == "AllowAdjacentPort")
                            requiredAttribute = 2;
                        else
                            XmlErrorHelper.UnknownReference(a.value, "Terrain Attribute", "RequireTerrainAttribute");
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

            // Adjacent mode checks only the neighbours, not the square itself, and stops at the
            // first neighbour with the flag. For example, Require="IrrigationSource"
            // Adjacent="true" passes a square next to an irrigation source even if that square is
            // not one itself.
            if (adjacent)
            {
                SMap map = SMap.Current;
                foreach (SPos neigh in pos.Neighbours(map.Width, map.Height))
                {
                    TerrainType terrain = SMap.Current.GetTerrain(neigh);
                    if (HasAttribute(terrain))
                    {
                        hasRequirement = true;
                        break;
                    }
                }
            }
            else
            {
                TerrainType terrain = SMap.Current.GetTerrain(pos);
                hasRequirement = HasAttribute(terrain);
            }

            if (hasRequirement == RequireTrue)
                return RequirementError.None;
            else
                return RequirementError.WrongTerrain;

        }

        /// <summary>
        /// Reads the single TerrainType property picked by requiredAttribute, so each requirement
        /// tests exactly one flag.
        /// </summary>
        private bool HasAttribute(TerrainType tt)
        {
            switch (requiredAttribute)
            {
                case 0:
                    return tt.IsFarmland;
                case 1:
                    return tt.IsIrrigationSource;
                case 2:
                    return tt.AllowAdjacentPort;
                default:
                    // Any code outside 0–2 reads as not having the flag.
                    return false;
            }
        }

        public override bool Matches(Requirement rq)
        {
            RequireTerrainAttribute rt = rq as RequireTerrainAttribute;
            if (rt == null)
                return false;

            // Matching compares only the flag code.
            return rt.requiredAttribute == this.requiredAttribute;
        }
    }
}
