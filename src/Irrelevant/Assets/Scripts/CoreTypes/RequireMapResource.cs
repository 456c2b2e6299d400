/*
 * Requires that a map square holds a particular map resource, or, with Condition="false", that it
 * does not. The XML gives only the resource's ID. OnAllDataLoaded runs after all map resources are
 * loaded and turns that ID into the MapResource object. Evaluate then compares that object with
 * the resource instance found in the square.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public class RequireMapResource : RequirementInSquare
    {
        private string resourceName;
        public MapResource resource;

        public RequireMapResource(IXMLNode xr) : base(true)
        {

            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {
                    case "Type":
                        resourceName = a.value;
                        break;

                    case "Condition":
                        RequireTrue = bool.Parse(a.value);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Requirement Map Resource");
                        break;
                }
        }

        public override RequirementError Evaluate(SPos pos, Player p)
        {
            bool hasRequirement = false;
            // A square with no resource instance counts as not having the resource, so it passes
            // only when Condition is false.
            MapResourceInstance inst = MapResourceInstance.GetResourceInHex(pos);
            if (inst != null)
                hasRequirement = (inst.Resource == resource);
            
            if (hasRequirement == RequireTrue)
                return RequirementError.None;
            return RequirementError.Resource;
        }

        public override bool OnAllDataLoaded()
        {
            // An unknown ID is logged, but loading goes on through the base method and resource is
            // left null.
            resource = MapResource.GetFromID(resourceName);
            if (resource == null)
                Debugging.MyDebug.Error("XML", "Requirement: Unknown map resource " + resourceName);

            return base.OnAllDataLoaded();
        }

        public override bool Matches(Requirement rq)
        {
            RequireMapResource rmr = rq as RequireMapResource;
            if (rmr == null)
                return false;

            // Matching goes by the configured ID string, so it gives the same answer before and
            // after OnAllDataLoaded has resolved the resource.
            return rmr.resourceName == this.resourceName;
        }

    }
}
