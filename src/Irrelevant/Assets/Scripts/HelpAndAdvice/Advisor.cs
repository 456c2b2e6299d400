/*
 * Conditions that compare values read from a TriggerEnvironment, through parameter delegates,
 * against another value. Each class keeps its delegate or delegates along with the test passed to
 * the base constructor. Evaluate calls the delegates at that moment and switches on the test. The
 * float conditions support six comparisons, while the bool and string conditions support only Eq
 * and NotEq. A test a class does not handle is logged as an error and evaluates to false, so such
 * a condition never holds.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice {
    // A condition relating to two float values
    class ConditionDoubleFloatParam : Condition {
        /// <summary>
        /// Left-hand value source, called on every Evaluate so the result follows the environment
        /// at that moment.
        /// </summary>
        FloatParamaterDelegate param1;
        FloatParamaterDelegate param2;
        public ConditionDoubleFloatParam(FloatParamaterDelegate p1, TestCondition t, FloatParamaterDelegate p2)
            : base(t) {
            param1 = p1;
            param2 = p2;
        }

        /// <summary>
        /// Both delegates run before the switch, so each is called once per evaluation whatever the
        /// test. Example: param1 gives 3.5 and param2 gives 2, so Gt is true and LtEq is false.
        /// </summary>
        public override bool Evaluate(TriggerEnvironment env) {
            float val1 = param1(env);
            float val2 = param2(env);
            switch (test) {
                case TestCondition.Eq:
                    return val1 == val2;
                case TestCondition.LtEq:
                    return val1 <= val2;
                case TestCondition.Lt:
                    return val1 < val2;
                case TestCondition.Gt:
                    return val1 > val2;
                case TestCondition.GtEq:
                    return val1 >= val2;
                case TestCondition.NotEq:
                    // If either operand is NaN, Eq and every ordered test return false while NotEq
                    // returns true.
                    return !(val1 == val2);
                // Any test outside the six handled here logs an error and yields false instead of
                // throwing.
                default:
                    MyDebug.Error("Advisor", "Unknown test " + test);
                    return false;
            }
        }

    }
    // A condition relating a paramater to a constant float value
    class ConditionSingleFloatParam : Condition {
        /// <summary>
        /// Constant set at construction that the parameter is compared against.
        /// </summary>
        protected float value;
        FloatParamaterDelegate param1;
        public ConditionSingleFloatParam(FloatParamaterDelegate p1, TestCondition t, float val)
            : base(t) {
            param1 = p1;
            value = val;
        }

        /// <summary>
        /// Example: param1 gives 10 and value is 10, so GtEq and LtEq are true while Lt and NotEq
        /// are false.
        /// </summary>
        public override bool Evaluate(TriggerEnvironment env) {
            float val1 = param1(env);
            switch (test) {
                case TestCondition.Eq:
                    return val1 == value;
                case TestCondition.LtEq:
                    return val1 <= value;
                case TestCondition.Lt:
                    return val1 < value;
                case TestCondition.Gt:
                    return val1 > value;
                case TestCondition.GtEq:
                    return val1 >= value;
                case TestCondition.NotEq:
                    return !(val1 == value);
                default:
                    MyDebug.Error("Advisor", "Unknown test " + test);
                    return false;
            }
        }

    }

    // A condition relating a paramater to a constant bool value
    class ConditionSingleBoolParam : Condition {
        protected bool value;
        BoolParamaterDelegate param1;
        public ConditionSingleBoolParam(BoolParamaterDelegate p1, TestCondition t, bool val)
            : base(t) {
            param1 = p1;
            value = val;
        }

        /// <summary>
        /// Ordered tests such as Lt or Gt have no meaning for bools, so they fall to the default
        /// case, log an error and yield false.
        /// </summary>
        public override bool Evaluate(TriggerEnvironment env) {
            bool val1 = param1(env);
            switch (test) {
                case TestCondition.Eq:
                    return val1 == value;
                case TestCondition.NotEq:
                    return !(val1 == value);
                default:
                    MyDebug.Error("Advisor", "Unknown test " + test);
                    return false;
            }
        }

    }

    // A condition relating a parameter to a constant string value
    class ConditionSingleStringParam : Condition {
        protected string value;
        StringParamaterDelegate param1;
        public ConditionSingleStringParam(StringParamaterDelegate p1, TestCondition t, string val)
            : base(t) {
            param1 = p1;
            value = val;
        }

        /// <summary>
        /// String == compares contents ordinally and is case-sensitive, and null equals only null.
        /// Example: "Harbour" Eq "harbour" is false.
        /// </summary>
        public override bool Evaluate(TriggerEnvironment env) {
            string val1 = param1(env);
            switch (test) {
                case TestCondition.Eq:
                    return val1 == value;
                case TestCondition.NotEq:
                    return val1 != value;
                default:
                    MyDebug.Error("Advisor", "Unknown test " + test);
                    return false;
            }
        }

    }
}
