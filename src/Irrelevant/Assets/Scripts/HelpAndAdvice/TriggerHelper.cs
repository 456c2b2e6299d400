/*
 * Records which trigger kinds carry which context fields, and raises triggers from game events.
 * Static arrays list the triggers for each kind of context, and the Has* queries test membership
 * in them. Each event method builds a TriggerEnvironment and passes it to TriggerItems.
 * TriggerItems tests each advice item that Advisor has registered for that trigger. Items whose
 * conditions pass are paired with the environment and handed to Advisor.StandardProcessItems.
 */
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Players;


namespace Irrelevant.Assets.Scripts.HelpAndAdvice {
    static class TriggerHelper {

        /// <summary>
        /// A trigger may appear in several arrays. An empty array makes its Has* query false for
        /// every trigger.
        /// </summary>
        static Triggers[] TriggersWithSettlement = new Triggers[] { Triggers.SettlementStartTurn, Triggers.OpenOwnSettlement, Triggers.BuildingSelected };
        static Triggers[] TriggersWithSquare = new Triggers[] { Triggers.MoveOrdered, Triggers.MoveFailed, Triggers.StackSelected, Triggers.UnitsEmbarked };
        static Triggers[] TriggersWithFacilty = new Triggers[] { };
        static Triggers[] TriggersWithBuildingType = new Triggers[] { Triggers.BuildingSelected };
        static Triggers[] TriggersWithTarget = new Triggers[] { Triggers.MoveOrdered, Triggers.MoveFailed };
        static Triggers[] TriggersWithStack = new Triggers[] { Triggers.MoveOrdered, Triggers.MoveFailed, Triggers.StackSelected, Triggers.UnitsEmbarked };
        static Triggers[] TriggersWithNegotiation = new Triggers[] { };
        static Triggers[] TriggersWithBattle = new Triggers[] { };
        static Triggers[] TriggersWithButton = new Triggers[] { };
        static Triggers[] TriggersToShowLocation = new Triggers[] { Triggers.SettlementStartTurn };
        static Triggers[] TriggersWithAction = new Triggers[] { };
        static Triggers[] TriggersWithMessage = new Triggers[] { Triggers.MessageOpened };

        /// <summary>
        /// Settlement triggers count as having a square because their environments take Pos from
        /// the settlement's square. Example: SettlementStartTurn returns true here.
        /// </summary>
        public static bool HasSquare(Triggers trig) {
            return (System.Array.Exists(TriggersWithSettlement, x => x == trig) ||
                System.Array.Exists(TriggersWithSquare, x => x == trig));
        }

        public static bool HasSettlement(Triggers trig) {
            return (System.Array.Exists(TriggersWithSettlement, x => x == trig));
        }

        public static bool HasFacility(Triggers trig) {
            return (System.Array.Exists(TriggersWithFacilty, x => x == trig));
        }

        /// <summary>
        /// Consults the target list, so it is true for MoveOrdered and MoveFailed.
        /// </summary>
        public static bool HasSource(Triggers trig) {
            return (System.Array.Exists(TriggersWithTarget, x => x == trig));
        }

        public static bool HasStack(Triggers trig) {
            return (System.Array.Exists(TriggersWithStack, x => x == trig));
        }

        public static bool HasNegotiation(Triggers trig) {
            return (System.Array.Exists(TriggersWithNegotiation, x => x == trig));
        }

        public static bool HasBattle(Triggers trig) {
            return (System.Array.Exists(TriggersWithBattle, x => x == trig));
        }

        public static bool HasButton(Triggers trig) {
            return (System.Array.Exists(TriggersWithButton, x => x == trig));
        }

        public static bool HasBuildingType(Triggers trig) {
            return (System.Array.Exists(TriggersWithBuildingType, x => x == trig));
        }

        public static bool HasAction(Triggers trig) {
            return (System.Array.Exists(TriggersWithAction, x => x == trig));
        }

        public static bool HasEventMessage(Triggers trig) {
            return (System.Array.Exists(TriggersWithMessage, x => x == trig));
        }

        public static bool ShowSquareForTrigger(Triggers trig) {
            return (System.Array.Exists(TriggersToShowLocation, x => x == trig));
        }

        /// <summary>
        /// Matches names exactly and case-sensitively against only the numeric values 0 to 13, so a
        /// name whose value is 14 or higher is not found. An unknown name is logged and returns
        /// Triggers.Num.
        /// </summary>
        public static Triggers StringToTrigger(string s) {
            for (int i = 0; i < 14; ++i) {
                if (s == ((Triggers)i).ToString()) {
                    return ((Triggers)i);
                }
            }
            MyDebug.Error("Advisor", "Unknown Trigger " + s);
            return Triggers.Num;
        }

        #region Trigger events

        public static void StartScenarioTrigger() {
            TriggerEnvironment te = new TriggerEnvironment(GameController.CurrentPlayer);
            TriggerItems(Triggers.StartScenario, te);
        }

        public static void StartTurnTrigger() {
            TriggerEnvironment te = new TriggerEnvironment(GameController.CurrentPlayer);
            TriggerItems(Triggers.StartTurn, te);
        }

        public static void StackSelectedTrigger(UnitStack st) {
            TriggerEnvironment te = new TriggerEnvironment(st);
            TriggerItems(Triggers.StackSelected, te);
        }

        public static void MoveOrderedTrigger(UnitStack st, SPos dest) {
            TriggerEnvironment te = new TriggerEnvironment(st);
            // Replaces the target the constructor took from the stack's destination with the
            // destination of this order.
            te.Target = dest;
            TriggerItems(Triggers.MoveOrdered, te);
        }

        public static void MoveFailedTrigger(UnitStack st, SPos dest) {
            TriggerEnvironment te = new TriggerEnvironment(st);
            te.Target = dest;
            TriggerItems(Triggers.MoveFailed, te);
        }

        public static void UnitsEmbarked(UnitStack st) {
            TriggerEnvironment te = new TriggerEnvironment(st);
            TriggerItems(Triggers.UnitsEmbarked, te);
        }

        public static void ScreenOpened() {
            TriggerEnvironment te = new TriggerEnvironment(GameController.CurrentPlayer);
            TriggerItems(Triggers.ScreenOpened, te);
        }

        public static void HelpScreenClosed() {
            TriggerEnvironment te = new TriggerEnvironment(GameController.CurrentPlayer);
            TriggerItems(Triggers.HelpScreenClosed, te);
        }

        public static void HintMessageClosed() {
            TriggerEnvironment te = new TriggerEnvironment(GameController.CurrentPlayer);
            TriggerItems(Triggers.HintMessageClosed, te);
        }

        public static void OpenOwnSettlement(Settlement s) {
            TriggerEnvironment te = new TriggerEnvironment(s);
            TriggerItems(Triggers.OpenOwnSettlement, te);
        }

        public static void BuildingSelected(Settlement set, BuildingType bt) {
            // The settlement supplies position, owner and garrison, and the building type is added
            // afterwards. This matches BuildingSelected being listed under both settlement and
            // building-type triggers.
            TriggerEnvironment te = new TriggerEnvironment(set);
            te.BuildingType = bt;
            TriggerItems(Triggers.BuildingSelected, te);
        }

        public static void MessageOpened(EventMessage msg) {
            TriggerEnvironment te = new TriggerEnvironment(msg);
            TriggerItems(Triggers.MessageOpened, te);
        }

        /// <summary>
        /// Indexes Advisor.TriggerItems by the trigger's numeric value and creates one
        /// AdviceInstance for each item that passes. The event methods discard the returned result.
        /// </summary>
        static bool TriggerItems(Triggers trig, TriggerEnvironment env) {
            List<AdviceInstance> triggeredItems = new List<AdviceInstance>();
            foreach (AdviceItem ai in Advisor.TriggerItems[(int)trig]) {
                if (ai.TestConditions(env)) {
                    triggeredItems.Add(new AdviceInstance(ai, env));
                }
            }
            return Advisor.StandardProcessItems(triggeredItems);
        }

        #endregion

    }
}
