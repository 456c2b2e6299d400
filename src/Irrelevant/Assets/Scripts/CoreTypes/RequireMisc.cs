/*
 * Composite requirements, plus one requirement that always fails. RequireAll wraps a Requirements
 * list, either read from the child elements of an XML node or supplied directly, and hands
 * evaluation to that list. RequirementAlternative holds the same kind of list but passes as soon
 * as any member passes. Both offer a position-free Evaluate(Player) for checks that have no map
 * square. RequirementNever returns the Never error whatever the position or player.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public class RequireAll : Requirement
    {

        public Requirements ReqList { get; protected set; }

        public RequireAll(IXMLNode xr) : base(true)
        {
            Requirements reqs = new Requirements();
            reqs.ReadXMLElement(xr);
            this.ReqList = reqs;
        }

        public RequireAll(Requirements req) : base(true)
        {
            this.ReqList = req;
        }

        public override RequirementError Evaluate(SPos pos, Player p)
        {
            // How the members' results are combined is left entirely to Requirements.Evaluate.
            return ReqList.Evaluate(pos, p);
        }

        public RequirementError Evaluate(Player p)
        {
            return ReqList.Evaluate(p);
        }
    }


    public class RequirementAlternative : Requirement
    {

        public Requirements ReqList { get; protected set; }

        public RequirementAlternative(List<Requirement> list) : base(true)
        {
            this.ReqList = new Requirements();
            this.ReqList.AddRange(list);
        }

        public RequirementAlternative(IXMLNode xr) : base(true)
        {
            Requirements reqs = new Requirements();
            reqs.ReadXMLElement(xr);
            this.ReqList = reqs;
        }

        /// <summary>
        /// Returns None as soon as one requirement in the list evaluates to true.
        /// If the condition fails, returns the last requirement's error.
        /// </summary>
        public override RequirementError Evaluate(SPos pos, Player p)
        {
            // An empty list never enters the loop, so it passes with None.
            RequirementError err = RequirementError.None;
            foreach (Requirement r in ReqList)
            {
                err = r.Evaluate(pos, p);
                if (err == RequirementError.None)
                    return err;
            }
            return err;
        }

        public RequirementError Evaluate(Player p)
        {
            // Placeholder position for members that take a square but are not tied to one. Members
            // that are tied to a square or a settlement are skipped instead.
            SPos dummy = new SPos(-1, -1); 

            RequirementError err = RequirementError.None;
            foreach (Requirement r in ReqList)
            {
                // Skipped members leave err unchanged, so if every member is skipped, or the list
                // is empty, the result is None.
                if (r is RequirementInSquare || r is RequirementAtSettlement)
                    continue;
                // Nested groups go through their own Evaluate(Player) overloads rather than the
                // placeholder position. For example, an alternative holding a RequireTerrain and a
                // RequireTechnology skips the terrain check and returns the technology check's
                // result.
                if (r is RequireAll)
                    err = (r as RequireAll).Evaluate(p);
                else if (r is RequirementAlternative)
                    err = (r as RequirementAlternative).Evaluate(p);
                else
                    err = r.Evaluate(dummy, p);
                if (err == RequirementError.None)
                    return err;
            }
            return err;
        }



    }

    public class RequirementNever : Requirement
    {
        public RequirementNever()
        {

        }

        public RequirementNever(IXMLNode xr)
        {

        }

        public override RequirementError Evaluate(SPos pos, Player p)
        {
            return RequirementError.Never;
        }

        public override bool Matches(Requirement rq)
        {
            return rq is RequirementNever;
        }
    }
}
