/*
 * Requirements that depend only on the player, not on a map square. RequirementOfPlayer routes the
 * positional Evaluate to a player-only overload, and each subclass checks one fact: capability
 * level, a known technology, a count of technologies from an era onwards, an issued edict, the
 * current era, or a faction tag. Settings come from XML attributes. The technology and edict
 * checks store a name that OnAllDataLoaded must resolve before Evaluate runs. Every subclass
 * except RequireCapability compares its result with RequireTrue, so Condition="false" inverts it.
 */
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public abstract class RequirementOfPlayer : Requirement
    {

        protected RequirementOfPlayer()
        {

        }

        /// <summary>
        /// The position is dropped, so a player requirement gives the same answer on every square,
        /// including the placeholder position used for position-free checks.
        /// </summary>
        public override RequirementError Evaluate(SPos pos, Player p)
        {
            return Evaluate(p);
        }

        public abstract RequirementError Evaluate(Player p);
    }

    /// <summary>
    /// Iff the faction has the capability with the given name and minimum
    /// experience level.
    /// </summary>
    public class RequireCapability : RequirementOfPlayer
    {
        public int     Level { get; protected set; }
        public CapabilityType Type { get; protected set; }

        /// <summary>
        /// Constructor for use from code. An unknown capability name is reported, and Type stays
        /// null.
        /// </summary>
        public RequireCapability(string typeName, int l)
        {
            this.Level = l;
            this.Type = CapabilityType.StringToType(typeName);
            if (Type == null)
                XmlErrorHelper.UnknownReference(typeName, "Capability", "Requirement");
        }

        /// <summary>
        /// Level stays 0 when the attribute is absent.
        /// </summary>
        public RequireCapability(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {
                    case "Name":
                        this.Type = CapabilityType.StringToType(a.value);
                        if (this.Type == null)
                            XmlErrorHelper.UnknownReference(a.value, "Capability", "Requirement");
                        break;

                    case "Level":
                        this.Level = int.Parse(a.value);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "RequireCapability");
                        break;
                }
        }

        /// <summary>
        /// Passes when the player's level in the capability is at least Level. For example, Level 2
        /// passes at levels 2 and 3 and fails at 1. RequireTrue is not consulted here, so this
        /// check is never inverted.
        /// </summary>
        public override RequirementError Evaluate(Player p)
        {
            if (p.Capabilities.Level(this.Type) >= Level)
                return RequirementError.None;
            else
                return RequirementError.NoCapability;
        }

        public override bool Matches(Requirement rq)
        {
            RequireCapability rc = rq as RequireCapability;
            if (rc == null)
                return false;
            return rc.Type == this.Type;
        }
    }
    

    public class RequireTechnology : RequirementOfPlayer
    {
        /// <summary>
        /// Resolved from ItemName by OnAllDataLoaded; it is null until then.
        /// </summary>
        public Technology Item;
        public string ItemName;

        public RequireTechnology(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {
                    case "Condition":
                        RequireTrue = bool.Parse(a.value);
                        break;

                    case "Item":
                        this.ItemName = a.value;
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "RequireTech");
                        break;
                }
        }

        public override RequirementError Evaluate(Player p)
        {
            // With Condition="false", this passes only for players who do not have the technology.
            bool hasRequirement = p.TechManager.HasTechnology(Item);
            if (hasRequirement == RequireTrue)
                return RequirementError.None;
            else
                return RequirementError.Technology;
        }

        /// <summary>
        /// An unknown technology name makes this return false, whereas the terrain and resource
        /// checks log the error and defer to the base implementation.
        /// </summary>
        public override bool OnAllDataLoaded()
        {
            Item = Technology.GetItem(ItemName);
            if (Item == null)
            {
                Debugging.MyDebug.Error("Resources", "Condition refers to unknown tech " + ItemName);
                return false;
            }

            return true;
        }

        public override bool Matches(Requirement rq)
        {
            RequireTechnology rt = rq as RequireTechnology;
            if (rt == null)
                return false;
            return rt.ItemName == this.ItemName;
        }
    }

    public class RequireNumTechs : RequirementOfPlayer
    {
        /// <summary>
        /// Defaults to 0 when Num is absent, and any player meets a count of 0.
        /// </summary>
        public int requiredNumber;
        /// <summary>
        /// Lowest era counted. Defaults to 0 when Era is absent.
        /// </summary>
        public int era;

        public RequireNumTechs(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {
                    case "Condition":
                        RequireTrue = bool.Parse(a.value);
                        break;

                    case "Num":
                        this.requiredNumber = int.Parse(a.value);
                        break;

                    case "Era":
                        this.era = int.Parse(a.value); 
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "RequireTech");
                        break;
                }
        }

        public override RequirementError Evaluate(Player p)
        {
            int nTechs = 0;
            // Counts the player's technologies from the given era or any later one, not only from
            // that era. For example, with Era 2 and Num 3, technologies in eras 1, 2, 3 and 3 give
            // a count of 3, which passes.
            foreach (var v in p.TechManager.Tech)
                if (v.Item.Era >= era)
                    nTechs++;

            bool hasRequirement = nTechs >= requiredNumber;
            if (hasRequirement == RequireTrue)
                return RequirementError.None;
            else
                return RequirementError.NumTechs;
        }

        public override bool Matches(Requirement rq)
        {
            RequireNumTechs rt = rq as RequireNumTechs;
            if (rt == null)
                return false;

            return true;
        }
    }

    public class RequireEdict : RequirementOfPlayer
    {
        public Edict Item;
        private string itemName;

        public RequireEdict(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {
                    case "Condition":
                        RequireTrue = bool.Parse(a.value);
                        break;

                    case "Item":
                        this.itemName = a.value;
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "RequireEdict");
                        break;
                }
        }

        public override RequirementError Evaluate(Player p)
        {
            // The edict must currently be in the player's IssuedEdicts collection, and Item must
            // already be resolved by OnAllDataLoaded.
            bool hasRequirement = p.Edicts.IssuedEdicts.Contains(Item);
            if (hasRequirement == RequireTrue)
                return RequirementError.None;
            else
                return RequirementError.Edict;
        }

        /// <summary>
        /// Like RequireTechnology, an unknown edict ID is logged and makes loading report false.
        /// </summary>
        public override bool OnAllDataLoaded()
        {
            Item = Edict.GetFromID(itemName);
            if (Item == null)
            {
                Debugging.MyDebug.Error("Resources", "Condition refers to unknown edict " + itemName);
                return false;
            }

            return true;
        }

        public override bool Matches(Requirement rq)
        {
            RequireEdict rt = rq as RequireEdict;
            if (rt == null)
                return false;
            // Edict requirements match by edict ID alone.
            if (rt.itemName != this.itemName)
                return false;

            return true;
        }
    }

    public class RequireEra : RequirementOfPlayer
    {
        public int era;
        public bool exact;

        public RequireEra(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {
                    case "Condition":
                        RequireTrue = bool.Parse(a.value);
                        break;

                    case "Value":
                        this.era = int.Parse(a.value);
                        break;

                    case "Exact":
                        this.exact = bool.Parse(a.value);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "RequireEra");
                        break;
                }
        }

        /// <summary>
        /// Exact="true" requires the current era to equal the given era. Otherwise any later era
        /// also passes. For example, era 2 passes in eras 2 and 3 but not in era 1.
        /// </summary>
        public override RequirementError Evaluate(Player p)
        {
            bool hasRequirement;
            if (exact)
                hasRequirement = p.CurrentEra == era;
            else
                hasRequirement = p.CurrentEra >= era;
            
            if (hasRequirement == RequireTrue)
                return RequirementError.None;
            else
                return RequirementError.Era;
        }

        public override bool Matches(Requirement rq)
        {
            RequireEra rt = rq as RequireEra;
            if (rt == null)
                return false;

            return true;
        }
    }
    
    public class RequireFactionTag : RequirementOfPlayer
    {
        public string tag;
        public RequireFactionTag(IXMLNode xr) 
        {
            foreach (XMLAttribute a in xr.Attributes)
                switch (a.name)
                {
                    case "Condition":
                        RequireTrue = bool.Parse(a.value);
                        break;

                    case "Tag":
                        this.tag = a.value;
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "RequireFactionTag");
                        break;
                }

        }

        public override RequirementError Evaluate(Player p)
        {
            // Only the presence of the key in the faction's tag dictionary counts; its value is
            // not read.
            bool hasRequirement = p.Faction.Tags.ContainsKey(tag);
            if (RequireTrue == hasRequirement)
                return RequirementError.None;
            else
                return RequirementError.Tag;

        }

        public override bool Matches(Requirement rq)
        {
            RequireFactionTag rt = rq as RequireFactionTag;
            if (rt == null)
                return false;
            if (rt.tag != this.tag)
                return false;

            return true;
        }

    }
}
