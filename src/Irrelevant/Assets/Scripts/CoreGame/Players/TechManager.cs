using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Players {
    /// <summary>
    /// Manages the technology and research for the specified player
    /// </summary>
    public class TechManager {

        public static bool CanBeginResearch(Technology ti, Player p) {
            if (ti.Era > p.CurrentEra)
                return false;
            if (!ti.StaticRequirements.Met(p))
                return false;
            foreach (Technology pre in ti.PrerequisiteTech) {
                // A prerequisite only blocks research when this player could meet its static
                // requirements. Prerequisites closed to the player are skipped, so alternate paths
                // stay open.
                if (pre.StaticRequirements.Met(p) && !p.TechManager.HasTechnology(pre))
                    return false;
            }
            return ti.Requirements.Met(p);
        }

        [System.Serializable]
        public class InventionRecord {
            public enum InventionMethod { Invented, Traded, Start, Stolen }
            public int TurnInvented;
            public bool Secret;
            public bool StartItem;
            public Technology Item;
            public InventionMethod Method;

            public InventionRecord(Technology item, InventionMethod im) {
                Item = item;
                Method = im;
                TurnInvented = GameController.CurrentTurn;
                // Techs gained any way other than trading start out as secret. Traded techs are
                // already known to another player.
                if (im != InventionMethod.Traded) {
                    Secret = true;
                }
                StartItem = im == InventionMethod.Start;
            }

            public InventionRecord(InventionRecord other) {
                Item = other.Item;
                Method = other.Method;
                TurnInvented = other.TurnInvented;
                Secret = other.Secret;
                StartItem = other.StartItem;
            }

            private InventionRecord() { }
        }

        public Player Player;
        public List<InventionRecord> Tech = new List<InventionRecord>();
        [System.Serializable]
        public class ResearchInstance {
            public ResearchInstance(Technology ti, float needed, Technology.Branch branch) {
                Item = ti;
                Branch = branch;
                PointsNeeded = needed;
            }
            public float PointsNeeded { get; private set; }
            public float Points { get; set; }
            public Technology Item { get; set; }
            public Technology.Branch Branch { get; private set; }

            private ResearchInstance() { }
        }
        public List<ResearchInstance>[] Research;
        private System.Collections.BitArray techArray;

        public TechManager(Player p) {
            Player = p;
            // Research is indexed by (int)Technology.Branch, so the branch enum values have to
            // stay within 0 to 3.
            Research = new List<ResearchInstance>[4]; //one for each branch
            for (int i = 0; i < Research.Length; i++) {
                Research[i] = new List<ResearchInstance>();
            }

            // Bit indices follow Technology.Index. If the item list changes size, OnGameLoaded
            // rebuilds the array.
            techArray = new BitArray(Technology.Items.Count);
        }
        private TechManager() {}

        /// <summary>
        /// Called once per turn per player, before the player's turn starts
        /// </summary>
        public void Update() {
            //update each research branch
            float rate = GameData.Current.ResearchRate;
            for (int i = 0; i < Research.Length; i++) {
                if (Research[i].Count > 0) {
                    // Only the head of each branch queue gains points. The others wait in order.
                    var item = Research[i][0];
                    // Points left over after completion are dropped, so an item needing 2.5 at a
                    // rate of 1 takes 3 turns and the extra 0.5 is lost.
                    item.Points += rate;
                    if (item.Points >= item.PointsNeeded) {
                        Research[i].RemoveAt(0);
                        AddTechnology(item.Item, InventionRecord.InventionMethod.Invented);
                    }
                }
            }
        }

        /// <summary>
        /// called when a player gains a new technology. when this occurs because the
        /// player finished research in a tech, research will already have been removed
        /// from the list before this gets called. in other cases, if a tech is gained
        /// that is in the research list, then we have to remove it from the list here
        /// </summary>
        public void AddTechnology(Technology ti, InventionRecord.InventionMethod method) {
            MyDebug.Assert(!HasTechnology(ti), "Player "+Player.Faction.ShortName+" already has technology "+ti.ID);
            // When the tech is already owned, it is only removed from the queue. This stops a
            // second record or a second set of capabilities being added.
            if (HasTechnology(ti)) {
                //remove from research list anyway
                Research[(int)ti.TechBranch].RemoveAll(x => x.Item == ti);
                return;
            }

            //add record
            InventionRecord rec = new InventionRecord(ti, method);
            //insert in order of technology index
            int index = ti.Index;
            // Keeps Tech sorted by Technology.Index. The pos == Count step appends when no later
            // index is found.
            for (int pos = 0; pos <= Tech.Count; pos++) {
                if (pos == Tech.Count) {
                    Tech.Add(rec);
                    break;
                }
                if (Tech[pos].Item.Index > index) {
                    Tech.Insert(pos, rec);
                    break;
                }
            }

            techArray[ti.Index] = true;
            Player.Capabilities.AddList(ti.Capabilities);
            Research[(int)ti.TechBranch].RemoveAll(x => x.Item == ti);

            //apply any special global effects of technology
            TechHelper.ImplementTechGlobalEffects(ti, Player);

            //create message
            if (GameController.CurrentTurn != 0 && Player.IsHuman) {
                Player.AddMessage(new TechnologyMessage(ti));
            }
        }

        /// <summary>
        /// returns whether the player has the indicated technology
        /// </summary>
        public bool HasTechnology(Technology item) {
            // Throws on an index out of range. The assert only reports it first.
            MyDebug.Assert(item.Index < techArray.Count, "Tech index out of range");
            return techArray[item.Index];
        }

        /// <summary>
        /// Returns a list of technologies that the player can currently give
        /// to another in exchange for a deal; currently always empty
        /// </summary>
        public List<Technology> GetTechCanOffer(bool includeSecret) {
            List<Technology> result = new List<Technology>();
            return result;
        }

        /// <summary>
        /// starts researching the selected item; for use by the UI and should only
        /// affect the currently displayed branch
        /// if the item is already in the research list, prioritize it for the current turn,
        /// otherwise work toward it
        /// </summary>
        public void MakeActiveResearchItem(Technology ti) {
            //calculate modifier
            var max_div_from_bldg = TechHelper.GetTotalRateModifiersFromBuildings(Player);
            
            int branch = (int)ti.TechBranch;
            // A tech already in the queue is moved to the front so its accumulated points are
            // kept. A new one is added at the front with zero points.
            var match = Research[branch].Find(x => x.Item == ti);
            if (match != null) {
                //prioritize
                Research[branch].Remove(match);
                Research[branch].Insert(0, match);
            } else {
                //add to list
                int pts_needed = GetBaseTurnsNeeded(ti, max_div_from_bldg);
                var item = new ResearchInstance(ti, pts_needed, ti.TechBranch);
                Research[branch].Insert(0, item);
            }
        }

        /// <summary>
        /// returns the percentage complete (0-1) for the given technology item; 0 
        /// if the item is not being researched by the player
        /// </summary>
        public float GetAmountCompleted(Technology ti) {
            if (HasTechnology(ti))
                return 1f;

            int branch = (int)ti.TechBranch;
            var match = Research[branch].Find(x => x.Item == ti);
            if (match != null) {
                // PointsNeeded is at least 1 whenever modifiers are positive, so this division
                // cannot divide by zero in that case.
                return match.Points / match.PointsNeeded;
            }
            return 0;
        }

        /// <summary>
        /// returns the number of turns needed to complete the research of the specified
        /// item, assuming it is being currently researched. if not, it will show the number
        /// of turns that researching it would take if it became the top priority. 0 if the
        /// player already has the tech
        /// </summary>
        public int GetCurrentTurnsNeeded(Technology ti) {
            if (HasTechnology(ti))
                return 0;

            var max_div_from_bldg = TechHelper.GetTotalRateModifiersFromBuildings(Player);
            float base_val = GetBaseTurnsNeeded(ti, max_div_from_bldg);
            
            int branch = (int)ti.TechBranch;
            var match = Research[branch].Find(x => x.Item == ti);
            if (match != null) {
                // An item already in the queue uses its remaining points, not the base cost.
                base_val = match.PointsNeeded - match.Points;
            }

            float rate = GameData.Current.ResearchRate;
            // Rounds up, so 5 points left at a rate of 2 means 3 turns.
            return (int)Mathf.Ceil(base_val / rate);
        }

        /// <summary>
        /// helper function to calculate base turns needed to acquire a technology
        /// </summary>
        public int GetBaseTurnsNeeded(Technology ti, float[] branchModifiersFromSettlements) {
            int total = (int)ti.TurnsNeeded;
            int capability_boost = 0;
            int capability_reduce = 0;

            CapabilityType bct = Technology.GetCapabilityToBoostBranch(ti.TechBranch);
            capability_boost += Player.Capabilities.Level(bct);
            CapabilityType rct = Technology.GetCapabilityToReduceBranch(ti.TechBranch);
            capability_reduce += Player.Capabilities.Level(rct);

            //the primitive capability also slows research in the war and knowledge branches
            if (ti.TechBranch == Technology.Branch.Power || ti.TechBranch == Technology.Branch.Knowledge) {
                capability_reduce += Player.Capabilities.Level(CapabilityType.Primitive);
            }

            CapabilityType bca = Technology.GetCapabilityToBoostArea(ti.Area);
            if (bca != null) {
                capability_boost += Player.Capabilities.Level(bca);
            }
            CapabilityType rca = Technology.GetCapabilityToReduceArea(ti.Area);
            if (rca != null) {
                capability_reduce += Player.Capabilities.Level(rca);
            }

            // Capability levels act as percentages, so boosts of 30 and reductions of 10 give
            // +0.2.
            float modifier = ((float)(capability_boost - capability_reduce)) / 100f;

            //some settlements can also speed up research
            modifier += branchModifiersFromSettlements[(int)ti.TechBranch]-1;

            //difficulty level also affects research rate
            modifier += Difficulty.GetTechRateModifier(Player.IsHuman);
            
            if (modifier > 0) {
                // Rounds half up. With 10 turns and a modifier of 0.25, 2.5 plus 0.5 floors to 3,
                // leaving 7 turns.
                float boosted_val = total * modifier;
                boosted_val += 0.5f;
                total -= Mathf.FloorToInt(boosted_val);
                // A modifier of 1 or more would bring the total to 0 or below. Only exactly 0 is
                // lifted to 1, so a modifier above 1 can still give a negative result.
                if (total == 0) {
                    total = 1;
                }
            } else if (modifier < 0) {
                // With 10 turns and a modifier of -0.25, this adds 3 turns for a total of 13.
                float slowed_val = -(total * modifier);
                slowed_val += 0.5f;
                total += Mathf.FloorToInt(slowed_val);
            }
                
            
            return total;
        }

        public Technology GetCurrentItem(Technology.Branch br) {
            if (Research[(int)br].Count == 0) {
                return null;
            }
            return Research[(int)br][0].Item;
        }

        public void CopyTechFrom(TechManager other) {
            // Loops over this player's bit array length, so the other array must be at least as
            // long.
            for (int i = 0; i < techArray.Length; i++) {
                techArray[i] = other.techArray[i];
            }
            Tech.Clear();
            foreach (InventionRecord rec in other.Tech) {
                var new_rec = new InventionRecord(rec);
                Tech.Add(new_rec);

                // Capabilities are added on top of the player's current ones without being cleared
                // first, so copying onto a player who already has techs adds their capabilities
                // twice.
                Player.Capabilities.AddList(rec.Item.Capabilities);
            }
        }

        /// <summary>
        /// Returns a list of technologies in the specified branch that could currently be researched
        /// </summary>
        public List<Technology> GetTechsThatCanBeResearched(Technology.Branch branch) {
            List<Technology> result = new List<Technology>();

            //add technologies that we may currently freely invent
            foreach (Technology ti in Technology.Items) {
                if (ti.TechBranch != branch) {
                    continue;
                }
                if (HasTechnology(ti)) {
                    continue;
                }
                if (!CanBeginResearch(ti, Player)) {
                    continue;
                }

                result.Add(ti);
            }

            return result;
        }

        public void OnGameLoaded() {
            techArray = new BitArray(Technology.Items.Count);
            // The bit array is not restored from saved data. It is rebuilt from the Tech records
            // so it matches the current technology list size.
            foreach (var kvp in Tech) {
                techArray[kvp.Item.Index] = true;
            }
        }
    }
}
