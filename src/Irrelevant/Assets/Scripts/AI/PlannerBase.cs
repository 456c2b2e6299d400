using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using System;

namespace Irrelevant.Assets.Scripts.AI
    {
    public class PlannerBase
        {
        [NonSerialized]
        protected AIPlayer aiPlayer;
        [NonSerialized]
        protected Player player;

        public PlannerBase(AIPlayer ap)
            {
            aiPlayer = ap;
            player = ap.Player;
            }

        protected PlannerBase() { }

        internal virtual void OnDeserialized(AIPlayer ap)
            {
            aiPlayer = ap;
            player = ap.Player;
            }
        }

    #region StackPlannerBase

    /// <summary>
    /// Stack planners each take whole unit stacks ("sets") for their own tasks; allocations are
    /// rebuilt on every planning pass.
    /// </summary>
    public class StackPlannerBase : PlannerBase
        {
        // because lists will need to be initialized in OnDeserialized too
        [NonSerialized]
        protected List<AIUnitList> allocatedUnitSets = new List<AIUnitList>();

        /// <summary>
        /// IDs are kept in serialized form because AIUnitList objects are not saved.
        /// </summary>
        protected List<int> allocatedUnitSetIDs = new List<int>();
        protected List<int> previouslyAllocatedUnitSetIDs = new List<int>();


        // These are used when trying to obtain the allocated sets as an AIUnitList,
        // where some may no longer exist as a stack or may have changed location since allocating.
        // Any future uses of these planners which need AIUnitLists will just create incomplete
        // or merged ones from the info kept by ResourceAllocator.
        // The list of allocated sets can be fixed to check whether these sets still exist and
        // could be relocated and if so do that before the planners use them.
        // A bit risky really: its about timing whether stacks have moved in the AI thread
        // relative to execution on the main thread.  Should be safe enough.
        protected List<int> unusedSetIDs = new List<int>();


        public StackPlannerBase(AIPlayer aiPlayer)
            : base(aiPlayer)
            {
            }

        protected StackPlannerBase() { }



        // The default use of these functions is to have one planner allocated per unit set.
        // The units of a set will all be ordered to the same place.

        /// <summary>
        /// Prepare to allocate resources.  This should always be called before any planner's
        /// ProposeBudget() calls and allocations.
        /// </summary>
        public virtual void PrepareForResourceAllocation()
            {
            // IDs marked unused are dropped before the current allocation is copied into the
            // previous one.
            foreach (int id in unusedSetIDs)
                allocatedUnitSetIDs.Remove(id);
            previouslyAllocatedUnitSetIDs.Clear();
            previouslyAllocatedUnitSetIDs.AddRange(allocatedUnitSetIDs);
            allocatedUnitSets.Clear();
            allocatedUnitSetIDs.Clear();
            unusedSetIDs.Clear();
            }

        /// <summary>
        /// Order the units of this planner's sets.
        /// Derived classes should override each one for each unit set sent with ProposeBudget().
        /// This function uses components of the UnitsMask as required.  Derived classes deal
        /// with orders that reduce OM or increase upkeep before calling this function.
        /// </summary>
        public virtual void OrderUnits()
            {
            }

        /// <summary>
        /// Calculate the demand this planner has for the given set.
        /// </summary>
        public virtual float CalcDemandForStack(AIUnitList unitList)
            {
            // most planners can do this based on existing numbers rather than budget and OM etc.
            return 0f;
            }

        /// <summary>
        /// In base class, either allocates an unneeded mask (if there are any),
        /// or just allocates the mask corresponding to the supplied unitSetIndex.
        /// Derived class must adjust the objective manager and also allocate any existing units.
        ///
        /// Generally one will be working on renewing a garrison or performing one task for each set,
        /// but this doesn't need to be the case
        /// e.g. an defence planner could allocate an entire stack to defending a hex
        /// </summary>
        public virtual void AllocateSet(AIUnitList set)
            {
            allocatedUnitSets.Add(set);
            allocatedUnitSetIDs.Add(set.StackID);
            }

        /// <summary>
        /// Returns whether this planner has anything better to do with any allocated stacks
        /// than whatever the resource allocator has had to do.
        /// e.g. Military planner would regroup.
        /// Not called every planning turn.
        /// </summary>
        public virtual bool InterestedInExistingStacks()
            {
            return false;
            }

        /// <summary>
        /// Returns the handle to a unitList of the units this wishes to split from the given set.
        /// </summary>
        public virtual List<GameUnit> WantToSplitSet(AIUnitList set)
            {
            return null;
            }

        /// <summary>
        /// Do planners think that they have sufficient resources to perform?
        /// e.g. new units that don't already exist.
        /// Returns whether the planner allocated at least one set, by default.
        /// </summary>
        public virtual bool HasSufficientResources()
            {
            // NB some planners use do not only exploit existing units as stacks, but also produce units
            // which never get allocated as stacks
            return allocatedUnitSets.Count > 0;
            }

        #endregion StackPlannerBase


        #region static functions

        /// <summary>
        /// Splits stacks as planners ask, then hands them out greedily by demand, one set at a
        /// time, until no allocation is left or no stacks remain.
        /// </summary>
        public static void AllocateExistingUnitsToPlanners(AIPlayer aiPlayer, List<StackPlannerBase> planners)
            {
            List<AIUnitList> unallocatedUnits = new List<AIUnitList>();

            #region create lists of planners and stacks==sets of units

            List<StackPlannerBase> interestedPlanners = new List<StackPlannerBase>();
            foreach (StackPlannerBase planner in planners)
                {
                if (planner.InterestedInExistingStacks())
                    interestedPlanners.Add(planner);
                }

            foreach (UnitStack st in UnitStack.OfPlayer(aiPlayer.Player))
                {
                if (st.NumUnits > 0)
                    {
                    unallocatedUnits.Add(new AIUnitList(st));
                    }
                }

            #endregion create lists of planners and stacks==sets of units


            #region split sets requiring such from the main (stack==set) lists

            for (int i = 0; i < unallocatedUnits.Count; )
                {
                AIUnitList set = unallocatedUnits[i];
                if (set.Units.Count > 1)
                    {
                    for (int p = 0; p < interestedPlanners.Count; p++)
                        {
                        List<GameUnit> splinterUnits = interestedPlanners[p].WantToSplitSet(set);
                        // A request for the whole set, or for none of it, causes no split.
                        if (splinterUnits != null && splinterUnits.Count != set.Units.Count)
                            {
                            // The planner requests (for its own reasons) that these units split from the set.
                            AIUnitList splinterSet = set.SplitOff(splinterUnits);
                            // The splinter goes straight after its parent so that later planners
                            // can split it further in the same pass.
                            if (i >= unallocatedUnits.Count - 1)
                                {
                                unallocatedUnits.Add(splinterSet);
                                }
                            else
                                {
                                unallocatedUnits.Insert(i + 1, splinterSet);
                                }

                            // Once one unit remains the loop stops; the splinter still gets its
                            // own turn further on.
                            if (set.Units.Count < 2)
                                {
                                break; // no use continuing to try to split a set of 1
                                }
                            }
                        }
                    }
                i++;
                }

            #endregion


            #region resource allocation: allocate sets to planners

            // demandPerSet[p][s] is planner p's demand for set s; each row stays index-aligned
            // with unallocatedUnits.
            List<float>[] demandPerSet = new List<float>[interestedPlanners.Count];
            for (int p = 0; p < interestedPlanners.Count; p++)
                {
                List<float> demands = new List<float>(unallocatedUnits.Count);
                demandPerSet[p] = demands;
                for (int s = 0; s < unallocatedUnits.Count; s++)
                    {
                    float d = interestedPlanners[p].CalcDemandForStack(unallocatedUnits[s]);
                    demands.Add(d);
                    }
                }

            while (true)
                {
                int setIndex;
                int planIndex = AIUtils.GetMostObviousAllocation(demandPerSet, out setIndex);
                if (planIndex == -1)
                    {
                    break;
                    }


                StackPlannerBase planner = interestedPlanners[planIndex];
                planner.AllocateSet(unallocatedUnits[setIndex]);
                unallocatedUnits.RemoveAt(setIndex);
                if (unallocatedUnits.Count == 0)
                    {
                    break;
                    }

                // The column for the chosen set is removed so indices still line up with
                // unallocatedUnits.
                for (int p = 0; p < demandPerSet.Length; p++)
                    {
                    demandPerSet[p].RemoveAt(setIndex);
                    }
                // Only the chosen planner's demands are recalculated, since owning a new set can
                // change what it wants next; the other rows stay as they were.
                List<float> planDemands = demandPerSet[planIndex];
                planDemands.Clear();
                for (int s = 0; s < unallocatedUnits.Count; s++)
                    {
                    float d = planner.CalcDemandForStack(unallocatedUnits[s]);
                    planDemands.Add(d);
                    }
                }



            #endregion resource allocation: allocate sets to planners
            }


        /// <summary>
        /// Combines split requests from several planners without duplicates; each unit taken is
        /// hidden from later planners; null means no split or the whole set.
        /// </summary>
        public static List<GameUnit> SplitSetHelper<T>(List<T> planners, AIUnitList set) where T : StackPlannerBase
            {
            List<GameUnit> wanted = null;
            UnitStack st = UnitStack.GetStackAt(set.Hex);
            // A new list is built so removing units while checking does not change the caller's
            // set.
            AIUnitList newList = new AIUnitList(st, set.Units);
            foreach (T pb in planners)
                {
                List<GameUnit> want = pb.WantToSplitSet(newList);
                if (want != null)
                    {
                    foreach (GameUnit gu in want)
                        {
                        // no duplicates
                        if (wanted == null)
                            wanted = new List<GameUnit>();
                        if (!wanted.Contains(gu))
                            {
                            wanted.Add(gu);
                            }
                        // and they can't be avail. for other splitting further planners
                        newList.Units.Remove(gu);
                        }
                    if (newList.Units.Count <= 1)
                        {
                        // can't split a set of <2 units
                        break;
                        }
                    }
                }

            if (wanted != null && wanted.Count == set.Units.Count)
                {
                return null; // one planner wants the whole set
                }

            return wanted;
            }

        public static void AllocateSetHelper<T>(List<T> planners, AIUnitList set) where T : StackPlannerBase
            {
            T bestP = null;
            // Starting from 0 means a set is allocated only if some planner has a positive demand
            // for it; ties go to the earliest planner.
            float bestD = 0;
            foreach (T pb in planners)
                {
                float d = pb.CalcDemandForStack(set);
                if (d > bestD)
                    {
                    bestD = d;
                    bestP = pb;
                    }
                }
            if (bestP != null)
                {
                bestP.AllocateSet(set);
                }
            }



        public static float CalcDemandForSetHelper<T>(List<T> planners, AIUnitList unitSet)
            where T : StackPlannerBase
            {
            float result = 0;
            foreach (T pb in planners)
                {
                float d = pb.CalcDemandForStack(unitSet);
                if (d > result)
                    {
                    result = d;
                    }
                }
            return result;
            }

        #endregion static functions


        protected void MoveStackRandomly(AIUnitList st, int numAttempts)
            {
            HexMovePath path = null;
            HexMovePath.MovementRestriction mask = HexMovePath.MovementRestriction.None;
            HexMoveCaps caps = new HexMoveCaps(st.Units);
            int range = caps.HexesPerTurn;
            for (int i = 0; i < numAttempts; i++)
                {
                // Offsets are uniform in [-range, range] on each axis, so with 3 hexes per turn a
                // destination can be up to 3 away in x and in y.
                int x = st.Hex.X + aiPlayer.Random.Range((range * 2) + 1) - range;
                int y = st.Hex.Y + aiPlayer.Random.Range((range * 2) + 1) - range;
                SPos destPos = new SPos(x, y);
                if (destPos == st.Hex)
                    {
                    continue;
                    }
                if (!SMap.Current.OnMap(destPos))
                    {
                    continue;
                    }
                if (!caps.CanEndIn(destPos))
                    {
                    continue;
                    }
                // The first reachable hex is used; if every attempt fails, no order is given.
                HexMovePath p = HexMovePath.GetPath(st.Hex, destPos, player, caps, mask, int.MaxValue);
                // Can't move to this hex
                if (p == null)
                    {
                    continue;
                    }
                path = p;
                break;
                }

            if (path == null)
                {
                // can't get anywhere, or never tried to
                return;
                }
            st.OrderMove(player, path, path.FinalStepFacing());
            }
        }
    }
