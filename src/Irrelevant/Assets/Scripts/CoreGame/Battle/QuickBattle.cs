/*
 * Runs a simplified, turn-based resolution of a settlement siege without full battle simulation.
 * Each call to QuickBattle.Update first hands every idle combat unit a new Action: attackers and
 * defenders are taken in turn, strongest first. It then advances every Action by one tick. An
 * Action moves its unit toward a target unit or wall and then resolves missile, melee or wall
 * damage, using randomised rounding of fractional kills. Destroyed walls become breaches.
 * Attackers head for undefended breaches, which pulls a garrisoned defender out to hold each one,
 * and SettlementHasFallen is raised when no such defender remains.
 */
using System;
using System.Collections.Generic;
using Neutronium;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    public class QuickBattle
    {
        /// <summary>
        /// Set by FindActionForAttacker when a mobile attacker reaches for an undefended breach and
        /// no garrisoned defender is left to send to it.
        /// </summary>
        public bool SettlementHasFallen;
        /// <summary>
        /// Live actions, one per engaged unit; each unit's currentAction points back into this list
        /// until FinishAction clears it.
        /// </summary>
        private List<Action> actions = new List<Action>();
        /// <summary>
        /// Subset of allWalls whose pieces leave a breach when destroyed; walls move out of both
        /// lists when they fall.
        /// </summary>
        private List<QBWall> breachableWalls = new List<QBWall>();
        private List<QBWall> allWalls = new List<QBWall>();
        private List<QBBreach> breaches = new List<QBBreach>();
        private BattleInstance battle;
        /// <summary>
        /// Index handed to the next added wall, so a wall's WallIndex is its position in the order
        /// of AddWall calls.
        /// </summary>
        private int nextWallIndex;
        private FastRandom RandomGenerator = new FastRandom(858);
        private bool undefendedBreaches = false;

        public QuickBattle(BattleInstance bi)
        {
            battle = bi;
        }

        /// <summary>
        /// Step order matters: idle units get actions first, then every action ticks, then finished
        /// actions unlink their units so those units count as idle on the next call.
        /// </summary>
        public void Update()
        {
            this.AssignUnitsToActions();
            foreach (Action a in actions)
                a.Update();

            foreach (Action a in actions)
            {
                // An attacker killed by another action's damage in this same tick is retired here,
                // because its own Update may already have run.
                if (a.Attacker.Destroyed)
                {
                    a.Finished = true;
                }
                if (a.Finished)
                    a.FinishAction();
            }

            actions.RemoveAll(x => x.Finished);
        }

        /// <summary>
        /// Walls must be added before battle starts, since SetCaps resets the remaining fire hit
        /// points to the adjusted initial value.
        /// </summary>
        internal void AddWall(WallProxy.ReplacementInfo wallData, Vector3 pos3, CapabilityList caps)
        {
            QBWall qbw = new QBWall(nextWallIndex, wallData, pos3.ToPos2());
            qbw.SetCaps(caps);

            allWalls.Add(qbw);
            if (qbw.Breachable)
            {
                breachableWalls.Add(qbw);
            }
            nextWallIndex++;
        }

        internal void AddBreach(Vector3 pos, int width)
        {
            breaches.Add(new QBBreach(pos, width));
        }

        /// <summary>
        /// Index is a WallIndex from AddWall; the wall leaves both lists, but only a breachable
        /// piece produces a breach, with width 8 for wall sections and 4 for other pieces.
        /// </summary>
        internal void ConvertWallToBreach(int index)
        {
            QBWall found = allWalls.Find(x => x.WallIndex == index);
            if (found != null)
            {
                allWalls.Remove(found);
            }
            else
            {
                MyDebug.Error("Quick Battle", "Unable to find damaged wall section "+ battle.Settlement.Name);
            }
            QBWall foundb = breachableWalls.Find(x => x.WallIndex == index);
            if (foundb != null)
            {
                breachableWalls.Remove(foundb);
                int br = foundb.BreachWidth;
                breaches.Add(new QBBreach(foundb.position, br));

            }
        }

        #region attack formulas

        /// <summary>
        /// Calculate chance to kill for a firing unit, it's element, and a target unit.
        /// </summary>
        /// <returns>Chance to kill between 0 and 1</returns>
        private static float MissileKillChance(QBUnit firingUnit, UnitType.Element element, QBUnit targetUnit, ProjectileType ammo)
        {
            // Averages the firing element's basic chance against each target element, weighted by
            // how many of that element are alive. For example, live counts [2, 3] with chances 0.1
            // and 0.4 give (0.2 + 1.2) / 5 = 0.28. The average is then scaled by faction bonus and
            // attacker efficiency.
            if (targetUnit.NumLiveElements() == 0)
                return 0;
            float kc = 0;
            for (int i = 0; i < targetUnit.Unit.UnitType.Elements.Count; i++)
            {
                UnitType.Element e = targetUnit.Unit.UnitType.Elements[i];
                float addkc = CombatRules.CalcBasicMissileKillChance(element, ammo, e);
                kc += addkc * targetUnit.NumLiveElements(i);
            }
            float res = kc / targetUnit.NumLiveElements();
            Player pl = firingUnit.Unit.OwningPlayer;
            res *= CombatRules.GetMissileAttackAdjustmentForFactionBonus(pl, ammo);

            res *= CombatRules.KillChanceAdjustmentForAttackerEfficiency(firingUnit.Unit.CurrentEfficiency);
            return res;
        }

        private static float MeleeKillChance(QBUnit attacker, UnitType.Element attackingElement, QBUnit targetUnit)
        {
            if (targetUnit.NumLiveElements() == 0)
                return 0;
            // Terrain is looked up at the attacker's square; off the map, no terrain adjustment is
            // applied.
            SPos sp = SMap.WorldToSquare(attacker.position.x, attacker.position.y);
            TerrainType tt = SMap.Current.OnMap(sp)? SMap.Current.GetTerrain(sp): null;
            Player attackingPlayer = attacker.Unit.OwningPlayer;
            Player targetPlayer = targetUnit.Unit.OwningPlayer;
            float kc = 0;
            int div = 0;
            for (int i = 0; i < targetUnit.Unit.UnitType.Elements.Count; i++)
            {
                UnitType.Element e = targetUnit.Unit.UnitType.Elements[i];
                float addkc = CombatRules.CalcBasicKillChance(attackingElement, e);
                addkc *= CombatRules.KillChanceAdjustmentsForUnits(attacker.Unit, targetUnit.Unit);
                addkc *= CombatRules.KillChanceModifierForElementTypes(attackingElement, attackingPlayer, e, targetPlayer);
                if (tt != null)
                {
                    addkc *= CombatRules.KillChanceAdjustmentForTerrain(attackingPlayer, attackingElement, targetPlayer, e, tt);
                }
                int num = targetUnit.NumLiveElements(i);
                // The first element gets double weight unless it is an artillery engine. For
                // example, counts [4, 6] with chances 0.2 and 0.5 give (0.2×8 + 0.5×6) / 14 ≈
                // 0.33.
                if (i == 0 && e.Type != UnitType.ElementType.ArtilleryEngine)
                    num *= 2;
                kc += addkc * num;
                div += num;
            }
            return kc / div;
        }
        #endregion

        #region ai

        /// <summary>
        /// Only units without an action and not flagged non-combat are queued. Both sides are
        /// sorted by offensive value, descending, and then served alternately one unit at a time.
        /// Stronger units therefore claim targets and breaches first, and units assigned earlier in
        /// the loop affect the target scores of later ones.
        /// </summary>
        private void AssignUnitsToActions()
        {
            List<QBUnit> attackerUnits = new List<QBUnit>();
            List<QBUnit> defenderUnits = new List<QBUnit>();
            foreach (BattleUnit bu in battle.Attackers.BattleUnits())
            {
                if (bu.QBUnit.currentAction == null && !bu.QBUnit.IsNonCombatUnit)
                    attackerUnits.Add(bu.QBUnit);
            }
            foreach (BattleUnit bu in battle.Defenders.BattleUnits())
            {
                if (bu.QBUnit.currentAction == null && !bu.QBUnit.IsNonCombatUnit)
                    defenderUnits.Add(bu.QBUnit);
            }

            attackerUnits.Sort(SortByOffensivePotential);
            defenderUnits.Sort(SortByOffensivePotential);
            while (attackerUnits.Count > 0 || defenderUnits.Count > 0)
            {
                if (attackerUnits.Count > 0)
                {
                    QBUnit att = attackerUnits[0];
                    attackerUnits.Remove(att);
                    FindActionForAttacker(att);
                }
                if (defenderUnits.Count > 0)
                {
                    QBUnit def = defenderUnits[0];
                    defenderUnits.Remove(def);
                    FindActionForDefender(def);
                }
            }
        }

        private int SortByOffensivePotential(QBUnit x, QBUnit y)
        {
            int xval = AIValuer.GetOffensiveCombatValue(x.Unit);
            int yval = AIValuer.GetOffensiveCombatValue(y.Unit);
            // Descending comparer: a higher offensive value sorts earlier.
            return xval > yval ? -1 : xval == yval ? 0 : 1;
        }

        /// <summary>
        /// Priorities in order: strike back at a unit that must be answered; send mobile units to
        /// the nearest undefended breach; let missile units batter breachable walls while fewer
        /// than four breaches exist; attack the best defender unit; finally batter any destroyable
        /// wall. A unit for which all of these fail stays idle and is retried next Update.
        /// </summary>
        private void FindActionForAttacker(QBUnit att)
        {
            if (att.IsNonCombatUnit)
                return;
			QBUnit mustAttackBack = att.GetUnitWeMustFightBackAgainst();
			if (mustAttackBack != null)
			{
                Action act = new Action(this, att, mustAttackBack);
                actions.Add(act);
				return;
			}
            if (breaches.Count > 0)
            {
                if (!att.IsStaticInBattle)
                {
                    if (breaches.Exists(x => !x.IsDefended))
                    {
                        // Nearest undefended breach by squared distance; squared values keep the
                        // same ordering as true distance.
                        QBBreach bestBreach = AIUtils.FindBestMin(breaches.FindAll(x => !x.IsDefended), x => (x.Pos - att.position).sqrMagnitude);
                        if (bestBreach != null)
                        {
                            // Finding a defender also assigns it to the breach, so that breach is
                            // no longer undefended for later attackers in this pass.
                            QBUnit def = this.FindDefenderForBreach(bestBreach);
                            if (def != null)
                            {
                                Action act = new Action(this, att, def);
                                actions.Add(act);
                            }
                            else
                            {
                                SettlementHasFallen = true;
                            }
                            return;
                        }
                    }
                }
            }
            if (breachableWalls.Count > 0 && breaches.Count < 4)
            {
                QBWall targetWall = GetBestWallToAttack(att, true);
                if (targetWall != null)
                {
                    Action act = new Action(this, att, targetWall);
                    actions.Add(act);
                    return;
                }
            }

            QBUnit targetUnit = GetBestUnitToAttack(att, battle.Defenders);

            if (targetUnit != null)
            {
                Action act = new Action(this, att, targetUnit);
                actions.Add(act);
                return;
            }
            else
            {
                QBWall targetWall = GetBestWallToAttack(att, false);
                if (targetWall != null)
                {
                    Action act = new Action(this, att, targetWall);
                    actions.Add(act);
                    return;
                }
            }
        }

        /// <summary>
        /// Picks the garrisoned, mobile combat defender with the highest defensive value that holds
        /// no breach yet, and binds it to the breach. Binding also un-hides it, so it becomes a
        /// normal target.
        /// </summary>
        private QBUnit FindDefenderForBreach(QBBreach br)
        {
            int best = Int32.MinValue;
            QBUnit bestUnit = null;
            foreach (BattleUnit bu in battle.Defenders.BattleUnits())
            {
                QBUnit def = bu.QBUnit;
                if (!def.hiddenInCity)
                    continue;
                if (def.IsNonCombatUnit || def.IsStaticInBattle ||
                    def.DefendingBreach)
                    continue;
                int val = AIValuer.GetDefensiveCombatValue(def.Unit);
                if (val > best)
                {
                    best = val;
                    bestUnit = def;
                }
            }
            if (bestUnit != null)
            {
                br.AssignUnitToDefend(bestUnit);
            }
            return bestUnit;
        }

        /// <summary>
        /// Garrisoned defenders stay passive until a breach calls them out. A breach holder only
        /// fires back with missiles at a unit attacking it that is within shooting range, and
        /// otherwise waits in place. Other defenders pick the best attacker to engage.
        /// </summary>
        private void FindActionForDefender(QBUnit def)
        {
            if (def.IsNonCombatUnit || def.hiddenInCity)
                return;
            QBUnit mustAttackBack = def.GetUnitWeMustFightBackAgainst();
            if (mustAttackBack != null)
            {
                Action act = new Action(this, def, mustAttackBack);
                actions.Add(act);
                return;
            }
            if (def.DefendingBreach)
            {
                if (def.IsProjectile)
                {
                    foreach (QBUnit att in def.unitsAttacking)
                    {
                        float dist = (att.position - def.position).magnitude;
                        if (dist <= def.ShootingRange)
                        {
                            Action act = new Action(this, def, att);
                            actions.Add(act);
                            return;
                        }
                    }
                }
                return;
            }

            QBUnit targetUnit = GetBestUnitToAttack(def, battle.Attackers);

            if (targetUnit != null)
            {
                Action act = new Action(this, def, targetUnit);
                actions.Add(act);
                return;
            }
        }

        /// <summary>
        /// Only missile units can damage walls. The nearest wall that one of their ammo types can
        /// hit is chosen. Static units ignore walls beyond their range, while mobile units may pick
        /// a distant wall and walk to it.
        /// </summary>
        private QBWall GetBestWallToAttack(QBUnit unit, bool onlyBreachable)
        {
            if (!unit.IsProjectile)
                return null;
            QBWall bestWall = null;
            float bestDist = Single.MaxValue;
            List<QBWall> list = (onlyBreachable? breachableWalls: allWalls);
            foreach (QBWall wall in list)
            {
                if (wall.CanBeAttackedBy(unit))
                {
                    float dist = (unit.position - wall.position).magnitude;
                    if (dist > unit.ShootingRange && unit.IsStaticInBattle)
                        continue;
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestWall = wall;
                    }
                }
            }
            return bestWall;
        }

        /// <summary>
        /// Lowest score wins, and ties keep the first unit found. Missile units score every
        /// in-range target as exactly ShootingRange, so any in-range target beats an out-of-range
        /// one. Melee units add 20 per unit already attacking the target and subtract 20 if the
        /// target is already fighting this unit. For example, distance 30 with two attackers scores
        /// 70.
        /// </summary>
        private QBUnit GetBestUnitToAttack(QBUnit att, BattleInstance.Side targets)
        {
            QBUnit bestUnit = null;
            float bestDist = Single.MaxValue;
            foreach (BattleUnit bu in targets.BattleUnits())
            {
                QBUnit def = bu.QBUnit;
                if (def.hiddenInCity)
                    continue;
                // A breach holder already engaged in melee is left to its current opponent.
                if (def.DefendingBreach && def.primaryAttacker != null)
                    continue;
                float dist = (att.position - def.position).magnitude;
				float factoredDist = dist;
                if (att.IsProjectile)
                {
                    if (dist <= att.ShootingRange)
                    {
                        factoredDist = att.ShootingRange;
                    }
                    else
                    {
                        if (att.IsStaticInBattle)
                            continue;
                    }
                }
				else
				{
					factoredDist += 20 * def.unitsAttacking.Count;
                    if (def.currentAction != null && def.currentAction.TargetUnit == att)
					    factoredDist -= 20f;
				}
				if (factoredDist < bestDist)
				{
					bestDist = factoredDist;
					bestUnit = def;
				}
			}
			return bestUnit;
		}

        #endregion
		#region inner classes
		/// <summary>
		/// Per-unit battle state wrapped around a GameUnit: position, engagement links (attackers,
		/// primary melee opponent, current action) and a breach assignment.
		/// </summary>
		public class QBUnit
		{
			/// <summary>
			/// Squared distance of 20 units, compared against sqrMagnitude.
			/// </summary>
			private const float MUST_COUNTERATTACK_DIST2 = 20*20;

			public readonly BattleUnit BattleUnit;
			public readonly GameUnit Unit;
            public readonly bool isAttacker;
            public bool hiddenInCity;
            public readonly bool IsNonCombatUnit;
            public readonly bool IsStaticInBattle;
            public readonly bool IsProjectile;
            public readonly float ShootingRange;
            public readonly float ReloadTimeInSeconds;
            public readonly float Speed;
			public Vector2 position;
            public List<QBUnit> unitsAttacking = new List<QBUnit>();
            public Action currentAction;
            /// <summary>
            /// The first unit to strike this one in melee; it becomes the opponent the unit must
            /// answer, and other actions against a breach holder end once it is set.
            /// </summary>
            public QBUnit primaryAttacker;
            public bool Destroyed;
            QBBreach BreachDefended;

            public QBUnit(BattleUnit bu, bool isAttacker)
            {
                BattleUnit = bu;
                GameUnit u = bu.Unit;
                Unit = u;
                position = u.WorldPos2;
                this.isAttacker = isAttacker;
                if (u.Stack.InGarrison)
                {
                    hiddenInCity = true;
                }
                IsNonCombatUnit = u.UnitType.NonCombat;
                IsStaticInBattle = u.UnitType.IsStaticInBattle;
                IsProjectile = u.UnitType.HasMissiles;
                if (IsProjectile)
                {
                    ProjectileType pro = null;
                    foreach (UnitType.Element el in u.UnitType.Elements)
                    {
                        if (el.Projectile != null)
                        {
                            if (pro == null)
                                pro = el.Projectile.AmmoChoices[0];
                            // Range is the largest first-choice ammo range over all missile
                            // elements, while pro is the first missile element's first ammo
                            // choice, used for the shot count.
                            if (el.Projectile.AmmoChoices[0].MaxRange > ShootingRange)
                                ShootingRange = el.Projectile.AmmoChoices[0].MaxRange;
                        }
                    }
                    if (u.UnitType.Category == UnitType.UnitCategory.Artillery)
                    {
                        ReloadTimeInSeconds = 10;
                    }
                    else
                    {
                        // Four seconds split across the shots per volley, floored at one. For
                        // example, 3 shots gives 1.33 and 5 shots gives 0.8, which rises to 1.
                        ReloadTimeInSeconds = 4;
                        ReloadTimeInSeconds /= (float)pro.NumShots;
                        if (ReloadTimeInSeconds < 1)
                            ReloadTimeInSeconds = 1;
                    }
                }
                if (u.UnitType.Category == UnitType.UnitCategory.Cavalry)
                {
                    Speed = 6;
                }
                else if (u.UnitType.Category == UnitType.UnitCategory.Chariot)
                {
                    Speed = 5;
                }
                else
                {
                    Speed = 3;
                }
            }

            public bool DefendingBreach { get { return BreachDefended != null; } }

            /// <summary>
            /// A primary melee attacker is answered even by static units. Mobile units otherwise
            /// answer the first attacker within 20 units. Static units without one do not react.
            /// </summary>
            public QBUnit GetUnitWeMustFightBackAgainst()
            {
                if (primaryAttacker != null)
                {
                    return primaryAttacker;
                }
                if (this.IsStaticInBattle)
                {
                    return null;
                }
                foreach (QBUnit att in unitsAttacking)
                {
                    float mag = (att.position - position).sqrMagnitude;
                    if (mag <= MUST_COUNTERATTACK_DIST2)
                    {
                        return att;
                    }
                }
                return null;
            }

            public int NumLiveElements(int elementIndex)
            {
                return Unit.LiveElementCounts[elementIndex];
            }

            public int NumLiveElements()
            {
                return Unit.NumLiveElements;
            }

            /// <summary>
            /// Each kill draws a random index over all live elements and walks the per-element
            /// counts to find its group. For example, counts [2, 3] and draw 3 skip group 0 (3 − 2
            /// = 1) and kill in group 1. Losses are reported once per call. Morale is checked only
            /// for units not holding a breach, and a broken unit counts as destroyed.
            /// </summary>
            public void KillRandomElements(int num, FastRandom RandomGenerator)
            {
                int save = num;
                for (; num > 0; num--)
                {
                    if (Unit.NumLiveElements == 0)
                        break;
                    int rand = Unit.NumLiveElements>1 ? RandomGenerator.RangeEx(0, Unit.NumLiveElements) : 0;
                    for (int i = 0; i < Unit.UnitType.Elements.Count; i++)
                    {
                        if (rand < Unit.LiveElementCounts[i])
                        {
                            Unit.KillElementQB(i);
                            break;
                        }
                        rand -= Unit.LiveElementCounts[i];
                    }
                   
                }
                if (save != 0)
                {
                    Unit.Stack.NotifyStrengthChanged(Unit);
                    if (Unit.NumLiveElements == 0)
                    {
                        Destroyed = true;
                    } 
                    else if (BreachDefended == null)
                    {
                        Unit.CheckMorale();
                        if (Unit.Morale == MoraleRules.MoraleState.Broken)
                        {
                            Destroyed = true;
                        }
                    }
                }
                // A destroyed breach holder releases its breach, so the breach counts as
                // undefended and attracts attackers again.
                if (Destroyed)
				{
					if (BreachDefended != null)
						BreachDefended.AssignUnitToDefend(null);
				}
			}

			public void SetToDefendBreach(QBBreach br)
			{
				BreachDefended = br;
			}

            public int BreachWidth()
            {
                // The large fallback means the frontage cap in GetNumCanAttack is effectively off
                // when no breach is held, though that method only reads it for breach holders.
                return BreachDefended != null ? BreachDefended.Width : 1000;
            }

        }

        /// <summary>
        /// A destroyable or indestructible wall or tower piece with separate physical and fire hit
        /// pools; either pool reaching zero destroys it.
        /// </summary>
        public class QBWall
        {
            public int WallIndex;
            public Vector2 position;
            public int InitialHP;
            public int InitialFireHP;
            public readonly bool Destroyable;
            public readonly bool Burnable;
            public readonly bool IsWall;
            public readonly bool Breachable;
            public bool Destroyed;
            int remainingHP;
            int remainingFireHP;

            public QBWall(int wi, WallProxy.ReplacementInfo wp, Vector2 pos)
            {
                WallIndex = wi;
                InitialHP = remainingHP = wp.HitPoints;
                InitialFireHP = remainingFireHP = wp.FireHitPoints;
                Destroyable = wp.IsDestroyable;
                Burnable = wp.IsBurnable;
                IsWall = wp.WallType == WallProxy.WallPieceType.Wall;
                position = pos;
                // Towers can be destroyed but never open a breach.
                Breachable = this.Destroyable && wp.WallType != WallProxy.WallPieceType.Tower;
            }

            public int BreachWidth
            {
                get { return IsWall? 8: 4; }
            }

            public bool CanBeAttackedBy(QBUnit att)
            {
                if (! Destroyable)
                    return false;
                if (att.IsProjectile && this.BestProjectileToAttackWith(att) != null)
                    return true;
                return false;
            }

            /// <summary>
            /// Returns the first ammo any missile element would choose against this wall's initial
            /// hit points; only its existence matters to CanBeAttackedBy.
            /// </summary>
            private object BestProjectileToAttackWith(QBUnit att)
            {
                foreach (UnitType.Element e in att.Unit.UnitType.Elements)
                {
                    if (e.Projectile != null)
                    {
                        ProjectileType pt = ProjectileManager.ChooseAmmo(att.Unit.OwningPlayer, e.Projectile, InitialHP, Burnable);
                        if (pt != null)
                            return pt;
                    }
                }
                return null;
            }

            /// <summary>
            /// Damage is in whole points; destruction zeroes both pools so further damage leaves
            /// them at zero.
            /// </summary>
            internal void DoDamage(int damage, int fireDamage)
            {
                remainingHP -= damage;
                remainingFireHP -= fireDamage;
                if (remainingHP <= 0 || remainingFireHP <= 0)
                {
                    remainingHP = remainingFireHP = 0;
                    Destroyed = true;
                }
            }

            internal void SetCaps(CapabilityList caps)
            {
                int rooftiles = caps.Level(CapabilityType.RoofTiles);
                if (rooftiles != 0)
                {
                    InitialFireHP = (int)((InitialFireHP) * SettlementRules.RoofTileFlameDamageModifier);
                    remainingFireHP = InitialFireHP;
                }
            }
        }

        /// <summary>
        /// A gap in the walls. Its width limits how many attacking elements can fight its defender
        /// at once.
        /// </summary>
        public class QBBreach
        {
            public Vector2 Pos;
            public int Width;
            public QBUnit defendingUnit;

            public QBBreach(Vector2 pos, int width)
            {
                Pos = pos;
                Width = width;
            }

            public bool IsDefended { get { return defendingUnit != null; } }
            
            /// <summary>
            /// Passing null only clears the breach side; assigning a unit links both ways and
            /// un-hides it so it can be targeted.
            /// </summary>
            internal void AssignUnitToDefend(QBUnit def)
            {
                defendingUnit = def;
                if (def != null)
                {
                    def.SetToDefendBreach(this);
                    def.hiddenInCity = false;
                }
            }
        }

        /// <summary>
        /// One unit's engagement with a unit or wall, advanced once per QuickBattle.Update.
        /// Missiles and wall attacks fire only when reloadCountdown reaches zero, while melee
        /// strikes every tick.
        /// </summary>
        public class Action
        {
            private const float MELEE_DISTANCE = 10; 
            private const float MISSILE_ATTACK_MODIFIER = 0.4f;
            private const float MELEE_ATTACK_MODIFIER = 0.3f;
            private const float WALL_ATTACK_MODIFIER = 0.2f;
            public QBUnit TargetUnit;
            public QBWall TargetWall;
            public QBUnit Attacker;
            public bool Finished;
            int reloadCountdown;
            QuickBattle qBattle;


            /// <summary>
            /// Registering the attacker on the target is what later melee scoring and fight-back
            /// checks read, and FinishAction removes it again.
            /// </summary>
            public Action(QuickBattle qb, QBUnit attacker, QBUnit target)
            {
                qBattle = qb;
                TargetUnit = target;
                target.unitsAttacking.Add(attacker);
                Attacker = attacker;
                attacker.currentAction = this;
                // Truncation means a reload of 1.33 counts as 1, firing every second tick;
                // artillery's 10 fires every eleventh tick.
                reloadCountdown = (int)(Attacker.ReloadTimeInSeconds);
            }

            public Action(QuickBattle qb, QBUnit attacker, QBWall target)
            {
                qBattle = qb;
                TargetWall = target;
                Attacker = attacker;
                attacker.currentAction = this;
                reloadCountdown = (int)(Attacker.ReloadTimeInSeconds);
            }

            /// <summary>
            /// Ends the action if the attacker is dead, the breach-holding target is engaged by
            /// someone else, or the wall has fallen. It then either closes range or attacks. Static
            /// units end out-of-range actions instead of moving. Breach holders never move.
            /// Movement is capped at the remaining distance, so a unit ends exactly on the target
            /// instead of overshooting.
            /// </summary>
            public void Update()
            {
                if (Attacker.NumLiveElements() == 0)
                {
                    Finished = true;
                    return;
                }
                if (TargetUnit != null)
                {
                    if (TargetUnit.DefendingBreach && TargetUnit.primaryAttacker != null && TargetUnit.primaryAttacker != Attacker)
                    {
                        Finished = true;
                        return;
                    }
                }
                else if (TargetWall != null)
                {
                    if (TargetWall.Destroyed)
                    {
                        Finished = true;
                        return;
                    }
                }

                Vector2 position = TargetWall != null ? TargetWall.position : TargetUnit.position;
                float idealRange = Attacker.IsProjectile ? Attacker.ShootingRange : MELEE_DISTANCE;
                float dist = (Attacker.position - position).magnitude;
                if (dist > idealRange)
                {
                    // move towards the target
                    if (Attacker.IsStaticInBattle)
                    {
                        Finished = true;
                        return;
                    }
                    if (! Attacker.DefendingBreach)
                    {
                        Vector2 move = position - Attacker.position;
                        move.Normalize();
                        float speed = Attacker.Speed;
                        if (speed > dist)
                            speed = dist;
                        Attacker.position += move * speed;
                    }
                }
                else
                {
                    // attack
                    if (TargetWall != null)
                    {
                        AttackWall();
                    }
                    else if (Attacker.IsProjectile && Attacker.primaryAttacker == null)
                    {
                        // projectile units that have been engaged in melee earlier attack with melee. Force them to predecide
                        // range or melee so they don't switch back and forth
                        AttackUnitWithMissiles();
                    }
                    else
                    {
                        AttackUnitWithMelee();
                    }
                }
            }

            /// <summary>
            /// Clears both links set when the action started, and releases the target's primary
            /// opponent slot only if this attacker held it.
            /// </summary>
            public void FinishAction()
            {
                Attacker.currentAction = null;
                if (TargetUnit != null)
                {
                    if (TargetUnit.primaryAttacker == Attacker)
                    {
                        TargetUnit.primaryAttacker = null;
                    }
                    TargetUnit.unitsAttacking.Remove(Attacker);
                }
                this.Finished = true;
            }

            /// <summary>
            /// Every missile element group whose ammo can hit the wall deals building damage and,
            /// on burnable walls, fire damage, each scaled by 0.2 and rounded randomly. For
            /// example, 10 live elements with building damage 5 give 50 × 0.2 = 10 hit points.
            /// Other actions against the same wall end on their next tick because they see
            /// Destroyed.
            /// </summary>
            private void AttackWall()
            {
                if (reloadCountdown == 0)
                {
                    for (int i = 0; i < Attacker.Unit.UnitType.Elements.Count; i++)
                    {
                        UnitType.Element e = Attacker.Unit.UnitType.Elements[i];
                        if (e.Projectile != null)
                        {
                            ProjectileType pt = ProjectileManager.ChooseAmmo(Attacker.Unit.OwningPlayer, e.Projectile, TargetWall.InitialHP, TargetWall.Burnable);
                            if (pt != null)
                            {
                                float dmg = pt.BuildingDamage * Attacker.NumLiveElements(i);
                                float flamedamage = TargetWall.Burnable? pt.FireDamage * Attacker.NumLiveElements(i): 0;
                                flamedamage *= WALL_ATTACK_MODIFIER;

                                dmg *= WALL_ATTACK_MODIFIER;

                                int kills = GetKillsAsWholeNumber(dmg);
                                int fireKills = GetKillsAsWholeNumber(flamedamage);

                                TargetWall.DoDamage(kills, fireKills);
                            }
                        }
                    }
                    if (TargetWall.Destroyed)
                    {
                        this.Finished = true;
                        qBattle.allWalls.Remove(TargetWall);
                        if (TargetWall.Breachable)
                        {
                            qBattle.breaches.Add(new QBBreach(TargetWall.position, TargetWall.BreachWidth));
                            qBattle.breachableWalls.Remove(TargetWall);
                        }
                        // Keeps the settlement's own wall state in step with the quick battle.
                        qBattle.battle.Settlement.SetWallPartDestroyed(TargetWall.WallIndex, TargetWall.IsWall);
                    }
                    reloadCountdown = (int)(Attacker.ReloadTimeInSeconds);

                }
                else
                {
                    reloadCountdown--;
                }
            }

            /// <summary>
            /// Each missile element group rolls separately. The kill chance is scaled by group size
            /// and by 0.4, halved against a breach holder, and raised by 1.5 for piercing ammo or
            /// by the blast radius above 1. The expected kills are then rounded randomly and capped
            /// at the target's survivors.
            /// </summary>
            private void AttackUnitWithMissiles()
            {
                if (reloadCountdown == 0)
                {
                    for (int i = 0; i < Attacker.Unit.UnitType.Elements.Count; i++)
                    {
                        UnitType.Element e = Attacker.Unit.UnitType.Elements[i];
                        if (e.Projectile != null)
                        {
                            ProjectileType pt = ProjectileManager.ChooseAmmo(Attacker.Unit.OwningPlayer, e.Projectile, TargetUnit.Unit);
                            if (pt != null)
                            {
                                float kc = MissileKillChance(Attacker, e, TargetUnit, pt);
                                kc *= Attacker.NumLiveElements(i);
                                kc *= MISSILE_ATTACK_MODIFIER;
								if (TargetUnit.DefendingBreach)
									kc *= 0.5f; // defensive bonus
								if (pt.SoldierPiercing)
                                    kc *= 1.5f;
                                else if (pt.ExplosionRadius > 1)
                                    kc *= pt.ExplosionRadius;

                                int kills = GetKillsAsWholeNumber(kc);
                                if (kills > TargetUnit.NumLiveElements())
                                    kills = TargetUnit.NumLiveElements();
                                TargetUnit.KillRandomElements(kills, qBattle.RandomGenerator);

                                Attacker.Unit.NotifyMadeKills(kills);
                            }
                        }
                    }
                    if (TargetUnit.Destroyed)
                    {
                        this.Finished = true;
                    }
                    reloadCountdown = (int)(Attacker.ReloadTimeInSeconds);

                }
                else
                {
                    reloadCountdown--;
                }
            }

            /// <summary>
            /// The first melee striker claims the primary opponent slot. Element groups then fight
            /// in order until the frontage from GetNumCanAttack is used up. For example, a frontage
            /// of 4 with live counts [3, 5] uses 3 from group 0 and 1 from group 1.
            /// </summary>
            private void AttackUnitWithMelee()
            {
                if (TargetUnit.primaryAttacker == null)
                {
                    TargetUnit.primaryAttacker = Attacker;
                }
                int canWeKill = GetNumCanAttack();
                for (int i = 0; i < Attacker.Unit.UnitType.Elements.Count; i++)
                {
                    int num = Attacker.NumLiveElements(i);
                    if (num > canWeKill)
                        num = canWeKill;
                    canWeKill -= num;
                    float kc = MeleeKillChance(Attacker, Attacker.Unit.UnitType.Elements[i], TargetUnit);
                    kc *= num;
                    kc *= MELEE_ATTACK_MODIFIER;
                    int kills = GetKillsAsWholeNumber(kc);
                    if (kills > TargetUnit.NumLiveElements())
                        kills = TargetUnit.NumLiveElements();
                    TargetUnit.KillRandomElements(kills, qBattle.RandomGenerator);
                    Attacker.Unit.NotifyMadeKills(kills);
                    if (canWeKill == 0)
                        break;
                }

                if (TargetUnit.Destroyed)
                {
                    this.Finished = true;
                }
            }

            /// <summary>
            /// Frontage is live elements divided by preferred depth, with a depth of 0 treated as
            /// 1, and halved for non-primary attackers. It is at least 1, and against a breach
            /// holder it is capped at the breach width. For example, 12 live at depth 3 gives 4,
            /// and 2 when not primary.
            /// </summary>
            private int GetNumCanAttack()
            {
                int depth = Attacker.Unit.UnitType.PreferredDepth;
                if (depth == 0)
                    depth++;
                int can = Attacker.NumLiveElements() / depth;
                if (Attacker != TargetUnit.primaryAttacker)
                {
                    can /= 2;
                }
                if (can == 0)
                    can++;
				if (TargetUnit.DefendingBreach)
				{
					if (can > TargetUnit.BreachWidth())
						can = TargetUnit.BreachWidth();
				}
                return can;
            }

            /// <summary>
            /// Keeps the whole part and adds one with chance equal to the fraction: for 2.3, one
            /// extra kill happens when the random float is below 0.3.
            /// </summary>
            private int GetKillsAsWholeNumber(float kills)
            {
                int res = Mathf.FloorToInt(kills);
                float mod = kills - res;
                float flot = qBattle.RandomGenerator.NextFloat();
                if (flot < mod)
                    res += 1;
                return res;
            }
        }

        #endregion
    }
}
