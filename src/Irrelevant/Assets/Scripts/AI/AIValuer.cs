/*
 * Turns units, stacks and settlements into integer scores for AI comparisons. Plain combat value
 * is just ten per live element, while defensive, offensive and projectile values use a per-element
 * average built from weapon, armour, shield, skill or ammo stats. Each average is computed on
 * first request, cached by unit type ID in a static dictionary, then scaled by live elements for a
 * GameUnit or by full element counts for a UnitType. Settlement scores add wall and tower bonuses
 * to the garrison, or combine population with facility costs.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.AI {
    public static class AIValuer {
        static Dictionary<string, float> unitDefensiveValues = new Dictionary<string, float>();
        static Dictionary<string, float> unitOffensiveValues = new Dictionary<string, float>();
        static Dictionary<string, float> unitProjectileValues = new Dictionary<string, float>();

        /// <summary>
        /// E.g. recruitment cost 100 and upkeep 5 give 100 + 50 = 150.
        /// </summary>
        public static int GetLossValue(UnitType ut) {
            return ut.RecruitmentCost + 10 * ut.UpkeepCost;
        }

        /// <summary>
        /// Starts from the garrison's combat value and scales it by wall level; with a garrison of
        /// 400, level 1 gives 800, level 2 gives 1800 and level 3 gives 3000, while any other level
        /// adds nothing.
        /// </summary>
        public static int GetDefenseValueGarrisonAndWalls(Settlement set) {
            int num = AIValuer.GetCombatValue(set.GarrisonStack);
            if (set.WallLevel == 1) {
                num += num / 2 + 200;
            } else if (set.WallLevel == 2) {
                num += num + 1000;
            } else if (set.WallLevel == 3) {
                num += num + num / 2 + 2000;
            }
            // The tower bonus applies to the already walled value, e.g. 800 becomes 800 + 400 +
            // 1000 = 2200.
            if (set.TowerUpgradeLevel == 1)
                num += num / 2 + 1000;
            return num;
        }

        public static int GetCombatValue(UnitStack st) {
            int num = 0;
            foreach (GameUnit u in st.Units)
                num += GetCombatValue(u);
            return num;
        }

        public static int GetCombatValue(AIUnitList st) {
            int num = 0;
            foreach (GameUnit u in st.Units)
                num += GetCombatValue(u);
            return num;
        }

        /// <summary>
        /// Non-combat units still count as 1; others give 10 per live element, so 12 live elements
        /// give 120.
        /// </summary>
        public static int GetCombatValue(GameUnit gu) {
            if (gu.UnitType.NonCombat)
                return 1;
            return gu.NumLiveElements * 10;
        }

        public static int GetDefensiveCombatValue(GameUnit gu) {
            UnitType ut = gu.UnitType;
            float f;
            // The per-type average is computed only when the cache has no entry for this type ID.
            if (!unitDefensiveValues.TryGetValue(ut.ID, out f)) {
                f = CalcAndStoreUnitDefensiveValue(ut);
            }
            // Scaling by live elements and truncating means a depleted unit scores below its
            // full-strength type.
            int num = (int)(f * gu.NumLiveElements);
            return num;
        }

        public static int GetDefensiveCombatValue(UnitType ut) {
            float f;
            if (!unitDefensiveValues.TryGetValue(ut.ID, out f)) {
                f = CalcAndStoreUnitDefensiveValue(ut);
            }
            float v = 0;
            // For a type, the average is multiplied by each element's full Number, giving its
            // full-strength value.
            foreach (var e in ut.Elements) {
                v += f * e.Number;
            }
            return (int)v;
        }

        public static int GetOffensiveCombatValue(GameUnit gu) {
            UnitType ut = gu.UnitType;
            float f;
            if (!unitOffensiveValues.TryGetValue(ut.ID, out f)) {
                f = CalcAndStoreUnitOffensiveValue(ut);
            }
            int num = (int)(f * gu.NumLiveElements);
            return num;
        }

        public static int GetOffensiveCombatValue(UnitType ut) {
            float f;
            if (!unitOffensiveValues.TryGetValue(ut.ID, out f)) {
                f = CalcAndStoreUnitOffensiveValue(ut);
            }
            float v = 0;
            foreach (var e in ut.Elements) {
                v += f * e.Number;
            }
            return (int)v;
        }

        public static int GetProjectileCombatValue(GameUnit gu) {
            UnitType ut = gu.UnitType;
            float f;
            if (!unitProjectileValues.TryGetValue(ut.ID, out f)) {
                f = CalcAndStoreUnitProjectileValue(ut);
            }
            int num = (int)(f * gu.NumLiveElements);
            return num;
        }

        public static int GetProjectileCombatValue(UnitType ut) {
            float f;
            if (!unitProjectileValues.TryGetValue(ut.ID, out f)) {
                f = CalcAndStoreUnitProjectileValue(ut);
            }
            float v = 0;
            foreach (var e in ut.Elements) {
                v += f * e.Number;
            }
            return (int)v;
        }

        /// <summary>
        /// Population 5 with facilities costing 300 and 150 gives 1000 + 900 = 1900.
        /// </summary>
        public static int ValueOfSettlement( Settlement set ) {
            int value = 0;
            value += set.PopManager.TotalPopulation * 200;
            foreach (Facility f  in set.Facilities )
                value += f.Type.ConstructionCost * 2;
            return value;
        }



        /// <summary>
        /// Defence and defensive levels are weighted double here; the result is the sum of each
        /// element's score times its Number divided by the total Number, then cached.
        /// </summary>
        private static float CalcAndStoreUnitDefensiveValue(UnitType ut) {
            int num = 0;
            int numEles = 0;
            foreach (UnitType.Element e in ut.Elements) {
                int val = 0;
                val += e.WeaponClass.Attack + e.WeaponClass.Defense * 2;
                val += e.ArmorClass.Defense * 2;
                val += e.ShieldClass.Defense * 2;
                val += e.CombatSkillClass.Attack + e.CombatSkillClass.Defense * 2;
                val += e.WeaponClass.ArmourPiercingLevel;
                val += e.WeaponClass.CavAttackLevel * 1 + e.WeaponClass.FootAttackLevel * 1 + e.WeaponClass.CavDefenseLevel * 2;
                // Integer halving, so a score of 25 becomes 12.
                if (e.Type != UnitType.ElementType.Infantry)
                    val /= 2; // 2-hex units have less turns, and fight less effective
                num += val * e.Number;
                numEles += e.Number;
            }
            float f = (float)num / (float)numEles;
            unitDefensiveValues.Add(ut.ID, f);
            return f;
        }

        /// <summary>
        /// Mirror of the defensive score with attack and defence weighted equally, and armour
        /// piercing and cavalry or foot attack levels weighted double.
        /// </summary>
        private static float CalcAndStoreUnitOffensiveValue(UnitType ut) {
            int num = 0;
            int numEles = 0;
            foreach (UnitType.Element e in ut.Elements) {
                int val = 0;
                val += e.WeaponClass.Attack + e.WeaponClass.Defense;
                val += e.ArmorClass.Defense;
                val += e.ShieldClass.Defense;
                val += e.CombatSkillClass.Attack + e.CombatSkillClass.Defense;
                val += e.WeaponClass.ArmourPiercingLevel * 2;
                val += e.WeaponClass.CavAttackLevel * 2 + e.WeaponClass.FootAttackLevel * 2 + e.WeaponClass.CavDefenseLevel * 1;
                // Cavalry and vehicles gain a third, e.g. 30 becomes 40; other element types keep
                // their score.
                if (e.Type == UnitType.ElementType.Cavalry || e.Type == UnitType.ElementType.Vehicle)
                    val += val / 3; // 2 hex
                num += val * e.Number;
                numEles += e.Number;
            }
            float f = (float)num / (float)numEles;
            unitOffensiveValues.Add(ut.ID, f);
            return f;
        }

        private static float CalcAndStoreUnitProjectileValue(UnitType ut) {
            int num = 0;
            int numEles = 0;
            foreach (UnitType.Element e in ut.Elements) {
                int val = 0;
                if (e.Projectile != null) {
                    // Only the first ammo choice is rated; elements without a projectile add 0 but
                    // still count toward the average and lower it.
                    ProjectileType p = e.Projectile.AmmoChoices[0];
                    int dam = p.HitDamage + e.Projectile.AttackBonus;
                    val += dam;
                    val += p.APLevel * 2;
                    // E.g. damage 9, AP level 1 and poor against armour give 9 + 2 - 3 = 8.
                    if (p.PoorVsArmor)
                        val -= dam / 3;
                }
                num += val * e.Number;
                numEles += e.Number;
            }
            float f = (float)num / (float)numEles;
            unitProjectileValues.Add(ut.ID, f);
            return f;
        }
    }
}
