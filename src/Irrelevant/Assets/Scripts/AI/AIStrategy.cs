using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using System.Diagnostics;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.AI {
    #region AIStrategy
    /// <summary>
    /// An strategy from which to build a player's overall strategy - eg rushing a faction, or focussing on defence etc.
    /// </summary>
    [DebuggerDisplay("{ID}")]
    public class AIStrategy : SerializeByID {
        /// <summary>
        /// Set only by the constructor, which never assigns it, so it stays null in the shown code.
        /// </summary>
        public readonly AIStrategy BaseType;
        public bool RaidActions;

        #region Builder fields
        public bool Core { get; private set; }
        public List<GlobalDirector.StrategyMode> Modes { get; private set; }
        public int Lookahead { get; private set; }
        #endregion

        #region Static vars
        public static AIStrategy Default;
        #endregion

        #region Instance vars
        public int CultureVPValue = 200; // 0=do not build unless needed for luxury, 200=normal (building this is as valuable as gaining 200 food, et)
        public int ExpensiveBuildingCost = 750; // buildings that cost more than this will not be built without careful consideration (mainly by the BudgetPlanner)
        /// <summary>Desired techs that influence what units and buildings we build.</summary>
        public List<Technology> TargetTechs = new List<Technology>();
        #endregion
        #region Static initialization
        public static List<AIStrategy> Strategies = new List<AIStrategy>();
        /// <summary>
        /// Every constructed strategy registers itself in Strategies, so GetByID can find it;
        /// constructing two with one name leaves a duplicate that GetByID never returns.
        /// </summary>
        public AIStrategy(string name) {
            ID = name;
            Strategies.Add(this);
        }
        public static void ReadData() {
            SerializeByID.SetSerializtionData(typeof(AIStrategy), "AIStrategy", GetByID);
            // Default is the only strategy built here; it is core, targets three techs and accepts
            // every mode from First up to but not including Num.
            Default = new AIStrategy("Default");
            Default.Core = true;
            Default.Lookahead = 40;
            Default.TargetTechs.Add(Technology.GetItem("Nomadism"));
            Default.TargetTechs.Add(Technology.GetItem("Flaming Pitch"));
            Default.TargetTechs.Add(Technology.GetItem("Gunpowder"));
            Default.Modes = new List<GlobalDirector.StrategyMode>();
            // Relies on the enum values between First and Num being contiguous; any gap would
            // be added as an unnamed mode.
            for (GlobalDirector.StrategyMode i = GlobalDirector.StrategyMode.First; i < GlobalDirector.StrategyMode.Num; i++) {
                Default.Modes.Add(i);
            }
        }
        #endregion

        /// <summary>
        /// A non-core strategy is rejected only when a core strategy is asked for; Modes must be
        /// set first or Contains throws.
        /// </summary>
        public bool SuitableFor(GlobalDirector.StrategyMode mode, bool coreStrategy) {
            if (coreStrategy && !this.Core)
                return false;
            return this.Modes.Contains(mode);
        }

        public static AIStrategy GetByID(string id) {
            // Returns null when no strategy has this ID, and the first match when IDs repeat.
            return Strategies.Find(delegate(AIStrategy x) { return x.ID == id; });
        }
    }
    #endregion
}
