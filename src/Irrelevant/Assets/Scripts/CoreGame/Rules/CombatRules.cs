/*
 * Holds the tunable combat constants and the weapon, combat-skill, armor, shield and
 * terrain-effect tables. It fills those tables from XML nodes and turns them into melee, missile,
 * explosion and ship-damage kill chances, plus a set of multiplicative adjustment factors near 1.
 * Load order matters. Movement terrain classes must exist before a TerrainCombatEffectsClass sizes
 * its arrays. Terrain effect classes must be read before weapon classes look them up by ID.
 * OnDataLoaded must run after armor classes are read, so that BaseArmourLevel is set before any
 * kill chance is computed. KillChanceAdjustmentsForUnits and KillChanceModifierForElementTypes
 * combine several of the adjustment factors into one product.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using static Irrelevant.Assets.Scripts.CoreTypes.UnitType;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;

namespace Irrelevant.Assets.Scripts.CoreGame.Rules {
	public static class CombatRules {

		/// <summary>
		/// Shared static tables filled by the Read methods during data loading. The Get methods
		/// search them linearly by name or ID, return null when nothing matches and return the
		/// first match when names repeat.
		/// </summary>
		public static List<WeaponClass> WeaponClasses = new List<WeaponClass>();
		public static List<CombatSkillClass> CombatSkillClasses = new List<CombatSkillClass>();
		public static List<ArmorClass> ArmorClasses = new List<ArmorClass>();
		public static List<ShieldClass> ShieldClasses = new List<ShieldClass>();
		public static List<TerrainCombatEffectsClass> TerrainCombatEffects = new List<TerrainCombatEffectsClass>();

		/// <summary>
		/// Scales the attack/defense ratio in CalcBasicKillChance, so equal attack and defense give
		/// a base chance of 0.25 before other modifiers.
		/// </summary>
		public static float MeleeCombatRate = 0.25f;
		public static float MissileCombatRate = 0.15f;
		public static float MissileDamageShipRate = 0.5f;

		/// <summary>
		/// Armor-piercing factors scale only the armor defense above BaseArmourLevel. For missiles,
		/// PoorVsArmorModifier instead doubles that excess.
		/// </summary>
		public static float APLevel1Modifier = 0.5f;
		public static float APLevel2Modifier = 0.25f;
		public static float PoorVsArmorModifier = 2.0f;

		/// <summary>
		/// Multiply the melee chance when the weapon's CavAttackLevel (mounted target) or
		/// FootAttackLevel (unmounted target) is 1 or 2.
		/// </summary>
		public static float CavAttackLevel1Modifier = 2.0f;
		public static float CavAttackLevel2Modifier = 3.0f;
		public static float FootAttackLevel1Modifier = 1.5f;
		public static float FootAttackLevel2Modifier = 2.0f;

		/// <summary>
		/// Divide the chance of a mounted attacker by the defender weapon's CavDefenseLevel factor.
		/// </summary>
		public static float CavDefenseLevel1Modifier = 2.0f;
		public static float CavDefenseLevel2Modifier = 4.0f;

		/// <summary>
		/// Set by OnDataLoaded. This part of a defender's armor always counts in full; armor
		/// piercing reduces only the part above it.
		/// </summary>
		public static int BaseArmourLevel = 0;

		public static int KillsPerXP = 10;

		public static int XPForLevel1 = 4;
		public static int XPForLevel2 = 10;
		public static int XPForLevel3 = 25;

		/// <summary>
		/// Applied per unit of height difference in KillChanceAdjustmentForHight.
		/// </summary>
		public static float HeightAdvantageModifier = 0.4f;
		public static float HeightDisadvantageModifier = 0.4f;

		public static float CavalryVsInfantryModifier = 2.0f;
		public static float CavalryVsChariotModifier = 1.5f;
		public static float ChariotVsInfantryModifier = 1.75f;

		/// <summary>
		/// Rear and flank factors for infantry defenders; the cavalry pair below covers every other
		/// element type that direction affects.
		/// </summary>
		public static float FootRearAttackModifier = 2.5f;
		public static float FootFlankAttackModifer = 2.5f;

		public static float CavalryRearAttackModifier = 1.5f;
		public static float CavalryFlankAttackModifer = 1.0f;

		/// <summary>
		/// Applied per era of gap between unit types in KillChanceModifierForEra.
		/// </summary>
		public static float EraCombatModifier = 0.05f;

		public static float MaxKnockBackChance = 75;
		public static float KnockBackChance = 3;

		public static float CavalryChargeImpactModifier = 1.0f;

		public static float MaxCavalryImpactKnockBackChance = 90;
		public static float CavalryImpactKnockBackChance = 2;

		public static float BattleMaxTime = 180;
		public static float BattleNoKillTimeout = 60;
		public static float BattleMinTimeAfterJoiner = 60;

		public static int MinShootersPerTower = 10;
		public static float EmptyTowerReloadTime = 3;

		public static int DistanceToTriggerEvade = 40;
		public static int MinEvadeDistance = 30;

		/// <summary>
		/// They attacker get an advantage as the unit represented the higher Qi value. The attacking unit can get a higher modifer. This is per level and values are given
		/// bellow.
		/// Level 5   = +35% Modifier
		/// Level 4   = +28% Modifier
		/// Level 3   = +21% Modifier
		/// Level 2   = +14% Modifier
		/// Level 1   = +07% Modifier
		/// Level 0   = +00% Modifier
		/// </summary>
		public static float LeaderQiAttackModifier = 0.07f;
		public static int LeaderVirtueMoraleFactor = 5;

		/// <summary>
		/// Takes the base armor level from the armor class named "None", or from the first armor
		/// class if there is none. It needs at least one armor class loaded, and every later armor
		/// calculation subtracts this value.
		/// </summary>
		public static void OnDataLoaded() {
			ArmorClass ac = CombatRules.GetArmorClass("None");
			if (ac != null) {
				BaseArmourLevel = ac.Defense;
			}
			else {
				BaseArmourLevel = CombatRules.ArmorClasses[0].Defense;
			}
		}

		/// <summary>
		/// Linear lookup by Name; returns null when no class has that name.
		/// </summary>
		public static WeaponClass GetWeaponClass(string id) {
			return (WeaponClasses.Find(x => x.Name == id));
		}

		public static CombatSkillClass GetCombatSkillClass(string id) {
			return (CombatSkillClasses.Find(x => x.Name == id));
		}

		public static ArmorClass GetArmorClass(string id) {
			return (ArmorClasses.Find(x => x.Name == id));
		}

		public static ShieldClass GetShieldClass(string id) {
			return (ShieldClasses.Find(x => x.Name == id));
		}
		
		/// <summary>
		/// Matches on ID rather than Name, and is called while WeaponClass constructors run, so
		/// these entries must already be loaded.
		/// </summary>
		public static TerrainCombatEffectsClass GetTerrainCombatEffectClass(string id) {
			return(TerrainCombatEffects.Find( x => x.ID == id ));
		}


		/// <summary>
		/// Melee attack is the weapon's attack plus the combat skill's attack, e.g. 6 + 2 = 8.
		/// </summary>
		public static int CalculateBasicAttack(Element el) {
			int att = el.WeaponClass.Attack + el.CombatSkillClass.Attack;
			return (att);
		}

		/// <summary>
		/// A null element means a tower shot, which gets only the projectile's HitDamage with no
		/// element bonus.
		/// </summary>
		public static int CalculateBasicMissileAttack(Element el, ProjectileType pt) {
			int att = pt.HitDamage;
			if (el == null) {
				/* no element involved because it's firing from a tower */
				return (att);
			}
			att += el.Projectile.AttackBonus;
			return (att);
		}

		/// <summary>
		/// Headline defense always adds HorseDefense, unlike CalcBasicKillChance, which adds it
		/// only when a mounted defender faces an unmounted attacker.
		/// </summary>
		public static int CalculateHeadlineDefense(Element el) {
			int def = el.ArmorClass.Defense + el.ShieldClass.Defense + el.ArmorClass.HorseDefense;
			def += el.WeaponClass.Defense;
			def += el.CombatSkillClass.Defense;
			return def;
		}

		/// <summary>
		/// Missile defense ignores weapon and combat-skill defense and counts only armor, horse
		/// armor and shield.
		/// </summary>
		public static int CalculateMissileDefense(Element el) {
			int def = el.ArmorClass.Defense + el.ArmorClass.HorseDefense + el.ShieldClass.Defense;
			return def;
		}

		/// <summary>
		/// Computes MeleeCombatRate * attack / defense and then applies the weapon matchup factors.
		/// The result is not clamped, so it can exceed 1. Example: attack 8; defender weapon 1 +
		/// skill 1 + shield 2 + base 3 = 7; armor 5 leaves an excess of 2, halved by AP level 1 to
		/// 1, so def = 8 and f1 = 0.25 * 8 / 8 = 0.25. Against a mounted target with CavAttackLevel
		/// 2, f1 becomes 0.75.
		/// </summary>
		public static float CalcBasicKillChance(Element attacker, Element defender) {
			bool defIsMounted = defender.Mount != null || defender.Vehicle != null;
			bool attIsMounted = attacker.Mount != null || attacker.Vehicle != null;

			int att = CalculateBasicAttack(attacker);
			int def = defender.WeaponClass.Defense + defender.CombatSkillClass.Defense;
			def += defender.ShieldClass.Defense;

			// The base armor is always counted. Only ArmorDefense, the excess above the base, is
			// cut by armor piercing.
			def += BaseArmourLevel;
			int ArmorDefense = defender.ArmorClass.Defense - BaseArmourLevel;

			WeaponClass wcAtt = attacker.WeaponClass;
			// Level 0 counts the full excess and level 1 halves it. Any other level uses the
			// quarter factor, and the (int) cast truncates, so an excess of 3 at level 2 adds 0.
			if (wcAtt.ArmourPiercingLevel == 0) {
				def += ArmorDefense;
			}
			else {
				if (wcAtt.ArmourPiercingLevel == 1)
					def += (int)(ArmorDefense * APLevel1Modifier);
				else
					def += (int)(ArmorDefense * APLevel2Modifier);
			}

			// Horse armor only helps a mounted or vehicle defender against an attacker on foot.
			if (defIsMounted && !attIsMounted)
				def += defender.ArmorClass.HorseDefense;

			// The float casts keep the division from truncating. For example, 8 / 10 gives 0.8
			// rather than 0.
			float f1 = MeleeCombatRate * (float)att / (float)def;

			if (defIsMounted) {
				if (wcAtt.CavAttackLevel == 2)
					f1 *= CavAttackLevel2Modifier;
				else if (wcAtt.CavAttackLevel == 1)
					f1 *= CavAttackLevel1Modifier;
			}
			else {
				if (wcAtt.FootAttackLevel == 2)
					f1 *= FootAttackLevel2Modifier;
				else if (wcAtt.FootAttackLevel == 1)
					f1 *= FootAttackLevel1Modifier;
			}

			// A mounted or vehicle attacker is slowed by the defender weapon's cavalry defense,
			// e.g. 0.75 / 4 = 0.1875 at level 2.
			if (attIsMounted) {
				if (defender.WeaponClass.CavDefenseLevel == 2)
					f1 /= CavDefenseLevel2Modifier;
				else if (defender.WeaponClass.CavDefenseLevel == 1)
					f1 /= CavDefenseLevel1Modifier;
			}

			return (f1);
		}

		/// <summary>
		/// Wraps the Element overload and, for a unit-fired shot, multiplies in the owning player's
		/// projectile capability bonus and the unit's efficiency factor. A null controller is a
		/// tower shot, which keeps the bare chance.
		/// </summary>
		public static float CalcBasicMissileKillChance(ElementController attacker, ProjectileType pt, Element defender) {
			Element el = attacker != null ? attacker.Element : null;
			float chance = CalcBasicMissileKillChance(el, pt, defender);
			if (attacker != null) {
				Player firingPlayer = attacker.Unit.OwningPlayer;
				chance *= GetMissileAttackAdjustmentForFactionBonus(firingPlayer, pt);
				chance *= KillChanceAdjustmentForAttackerEfficiency(attacker.Unit.CurrentEfficiency);
			}
			else {
				/* this means it came from a tower */
			}
			return (chance);
		}

		/// <summary>
		/// Projectiles with building damage always damage a ship. Otherwise the rate is 0.5, raised
		/// by 1% per naval skill level for naval shooters and then scaled by efficiency. Example:
		/// level 20 gives 0.6, and efficiency 0.6 gives a factor of 0.8, so the result is 0.48.
		/// </summary>
		public static float CalcMissileDamageShipChance(ElementController attacker, ProjectileType pt, Element defender) {
			if (pt.BuildingDamage > 0)
				return(1);
			Element el = attacker != null ? attacker.Element : null;
			float chance = MissileDamageShipRate;
			if (el != null && el.UnitType.IsNaval) {
				chance *= 1.0f + (attacker.Unit.ControllingPlayer.Capabilities.Level(CapabilityType.NavalSkill) * .01f);
			}
			if (attacker != null) {
				chance *= KillChanceAdjustmentForAttackerEfficiency(attacker.Unit.CurrentEfficiency);
			}
			return (chance);
		}

		/// <summary>
		/// Returns 1 plus 1% per level of the projectile's kill-bonus capability, e.g. level 15
		/// gives 1.15. A null capability or a level of 0 or below gives 1.
		/// </summary>
		public static float GetMissileAttackAdjustmentForFactionBonus(Player firingPlayer, ProjectileType pt) {
			if (pt.KillBonusCapability != null) {
				int bonus = firingPlayer.Capabilities.Level(pt.KillBonusCapability);
				if (bonus > 0) {
					return (1f + ((float)bonus / 100f));
				}
			}
			return (1f);
		}

		/// <summary>
		/// Returns 1 minus 1% per naval skill level, e.g. level 25 gives 0.75. A level of 0 or
		/// below gives 1.
		/// </summary>
		public static float GetNavalDefenseAdjustmentForFactionBonus(Player firingPlayer) {
			int bonus = firingPlayer.Capabilities.Level(CapabilityType.NavalSkill);
			if (bonus > 0) {
				return (1f - ((float)bonus / 100f));
			}
			return (1f);
		}

		/// <summary>
		/// Defense here is the shield plus the scaled armor excess (armor plus horse armor minus
		/// base) plus the base. Example: HitDamage 10 + bonus 2 = 12; shield 2, armor 6, base 2
		/// gives an excess of 4, halved to 2 at AP1, so def = 2 + 2 + 2 = 6 and f1 = 0.15 * 12 / 6
		/// = 0.3.
		/// </summary>
		public static float CalcBasicMissileKillChance(Element attacker, ProjectileType pt, Element defender) {
			int att = CalculateBasicMissileAttack(attacker, pt);
			int def = 0;
			def += defender.ShieldClass.Defense;
			// An AP level takes precedence over PoorVsArmor. PoorVsArmor applies only when APLevel
			// is neither 1 nor 2.
			float scale = pt.APLevel == 2 ? CombatRules.APLevel2Modifier : pt.APLevel == 1 ? CombatRules.APLevel1Modifier : pt.PoorVsArmor ? CombatRules.PoorVsArmorModifier : 1.0f;
			int ArmorDefense = defender.ArmorClass.Defense + defender.ArmorClass.HorseDefense - CombatRules.BaseArmourLevel;
			def += (int)(ArmorDefense * scale) + CombatRules.BaseArmourLevel;

			float f1 = CombatRules.MissileCombatRate * (float)att / def;
			return (f1);
		}

		/// <summary>
		/// Explosions use the projectile's ExplosionDamage against the missile defense, with no
		/// armor piercing or attacker bonus.
		/// </summary>
		public static float CalcBasicExplosionKillChance(ProjectileType pt, Element defender) {
			int att = pt.ExplosionDamage;
			int def = CalculateMissileDefense(defender);
			float f1 = CombatRules.MissileCombatRate * (float)att / def;
			return (f1);
		}

		/// <summary>
		/// Killed-Chances are multiplied by the efficency modifiers - which area affected by bonuses.
		/// The player should be able to have zero efficiency, at which point the unit should be captured.
		///
		/// </summary>
		internal static float KillChanceAdjustmentForAttackerEfficiency(float eff) {
			// Maps efficiency 0 to 0.5 and efficiency 1 to 1, so a fully inefficient attacker
			// kills at half rate.
			return ((1.0f + eff) / 2.0f);
		}

		internal static float KillChanceAdjustmentForDefendererEfficiency(float eff) {
			// The inverse of the attacker's curve: efficiency 0 gives 2 and efficiency 1 gives 1,
			// so a worn-down defender dies faster.
			return (2.0f / (1.0f + eff));
		}

		/// <summary>
		/// If your a veteran you want to see him survive longer etc
		/// </summary>
		internal static float KillChanceAdjustmentForExperienceDifference(int xpLevelDelta) {
			// Each experience level of difference adds or removes 10%, e.g. +2 gives 1.2 and -3
			// gives 0.7.
			if (xpLevelDelta == 0)
				return (1.0f);
			return (1.0f + (xpLevelDelta * 0.1f));
		}

		/// <summary>
		/// A missing leader counts as energy 0. Only a positive energy lead helps: 4 against 1
		/// gives 1 + 3 * 0.07 = 1.21, while a deficit gives 1.
		/// </summary>
		internal static float KillChanceAdjustmentForLeaders(Leader attLeader, Leader defLeader) {
			int attEnergy = 0;
			int defEnergy = 0;
			if (attLeader != null) {
				attEnergy = attLeader.Energy;
			}
			if (defLeader != null) {
				defEnergy = defLeader.Energy;
			}
			int diff = attEnergy - defEnergy;
			if (diff > 0)
				return (1.0f + (diff * LeaderQiAttackModifier));
			return (1.0f);
		}

		/// <summary>
		/// Each point of net advantage is worth 0.5% and can go either way. Example: attacker
		/// advantage 10 against defender advantage 4 gives diff 6 and 1.03; diff -6 gives 0.97.
		/// </summary>
		internal static float KillChanceAdjustmentForCombatBonus(int attackerAdvantage, int attackerDisadvantage, int defenderAdvantage, int defenderDisadvantage) {
			int diff = attackerAdvantage - attackerDisadvantage - (defenderAdvantage - defenderDisadvantage);
			if (diff == 0)
				return (1.0f);
			return (1.0f + (diff * 0.005f));
		}

		/// <summary>
		/// Have x% Assets.Scripts.CoreGame.Capabilitys increase/change killChances
		/// </summary>
		internal static float KillChanceAdjustmentForFactionBonuses(
			  Element attackingElement, Player attackingPlayer,
			  Element defendingElement, Player defendingPlayer) {

			// Two additive terms on one factor that starts at 1. A net skill lead raises it, a net
			// PoorHorses lead lowers it, and the factor is floored at 0.
			float killChanceAdj = 1.0f;

			ElementType etAtt = attackingElement.Type;
			ElementType etDef = defendingElement.Type;

			float attBonus = 0;
			float defBonus = 0;

			// The attacker's skill always counts. The defender's matching skill is subtracted only
			// when both elements are the same type. Example: infantry skill 20 against a cavalry
			// defender gives 1.2.
			if (etAtt == ElementType.Infantry) {
				attBonus = attackingPlayer.Capabilities.Level(CapabilityType.InfantrySkill);
				if (etDef == ElementType.Infantry)
					defBonus = defendingPlayer.Capabilities.Level(CapabilityType.InfantrySkill);
			}
			else if (etAtt == ElementType.Cavalry) {
				attBonus = attackingPlayer.Capabilities.Level(CapabilityType.CavalrySkill);
				if (etDef == ElementType.Cavalry)
					defBonus = defendingPlayer.Capabilities.Level(CapabilityType.CavalrySkill);
			}
			else if (etAtt == ElementType.Vehicle) {
				attBonus = attackingPlayer.Capabilities.Level(CapabilityType.ChariotSkill);
				if (etDef == ElementType.Vehicle)
					defBonus = defendingPlayer.Capabilities.Level(CapabilityType.ChariotSkill);
			}

			attBonus -= defBonus;
			if (attBonus > 0) {
				killChanceAdj += attBonus / 100;
			}

			attBonus = 0;
			defBonus = 0;

			// PoorHorses applies only to cavalry and vehicle attackers. The defender's level
			// offsets it only when the defender is also mounted or in a vehicle.
			if (etAtt == ElementType.Cavalry || etAtt == ElementType.Vehicle) {
				attBonus = attackingPlayer.Capabilities.Level(CapabilityType.PoorHorses);
				if (etDef == ElementType.Cavalry || etDef == ElementType.Vehicle) {
					defBonus = defendingPlayer.Capabilities.Level(CapabilityType.PoorHorses);
				}
			}

			attBonus -= defBonus;
			if (attBonus > 0) {
				killChanceAdj -= attBonus / 100;
				if (killChanceAdj < 0) {
					killChanceAdj = 0;
				}
			}

			return (killChanceAdj);
		}

		internal static float KillChanceAdjustmentForTerrain(Player attackingPlayer,
		                                                   Element attackingElement, Player defendingPlayer,
		                                                   Element defendingElement, TerrainType tt) {
			// A net forest combat skill lead adds 1% per level. The result is then multiplied by
			// the attacking weapon's terrain attack modifier and divided by the defending weapon's
			// terrain defense modifier.
			float killChanceAdj = 1.0f;

			float attBonus = 0;
			float defBonus = 0;

			if (tt.MoveClass.Name == "Forest") {
				attBonus = attackingPlayer.Capabilities.Level(CapabilityType.ForestCombatSkill);
				defBonus = defendingPlayer.Capabilities.Level(CapabilityType.ForestCombatSkill);
			}

			attBonus -= defBonus;
			if (attBonus > 0) {
				killChanceAdj += attBonus / 100;
			}

			attBonus = 0;
			defBonus = 0;

			attBonus -= defBonus;
			if (attBonus > 0) {
				killChanceAdj -= attBonus / 100;
				if (killChanceAdj < 0) {
					killChanceAdj = 0;
				}
			}

			// Both weapon classes need a TerrainCombatClass, because both are dereferenced without
			// a null check.
			CombatRules.TerrainCombatEffectsClass attTerrainEffect = attackingElement.WeaponClass.TerrainCombatClass;
			CombatRules.TerrainCombatEffectsClass defTerrainEffect = defendingElement.WeaponClass.TerrainCombatClass;

			killChanceAdj *= attTerrainEffect.GetAttackModifierForTerrain(tt);
			killChanceAdj /= defTerrainEffect.GetDefensekModifierForTerrain(tt);

			return (killChanceAdj);
		}

		/// <summary>
		/// Each unit of height gained adds 40%, e.g. 1.5 gives 1.6. A drop of 1.5 gives 0.4, and a
		/// drop of 2.5 or more is floored at 0.
		/// </summary>
		public static float KillChanceAdjustmentForHight(float heightDifference, ElementController attacker) {
			if (heightDifference > 0) {
				return (1.0f + heightDifference * CombatRules.HeightAdvantageModifier);
			}
			else if (heightDifference < 0) {
				float f1 = 1.0f + heightDifference * CombatRules.HeightDisadvantageModifier;
				if (f1 < 0) {
					f1 = 0.0f;
				}
				return (f1);
			}
			return (1.0f);
		}

		/// <summary>
		/// Only three matchups change the chance: cavalry against infantry (2.0), cavalry against
		/// vehicles (1.5) and vehicles against infantry (1.75). Same-type fights and all reverse
		/// matchups return 1.
		/// </summary>
		public static float KillChanceModifierForType(Element attackerElType, Element defenderElType) {
			if (attackerElType.Type == defenderElType.Type) {
				return (1); /* no adjustment */
			}
			if (attackerElType.Type == ElementType.Cavalry) {
				if (defenderElType.Type == ElementType.Infantry) {
					return (CavalryVsInfantryModifier);
				}
				else if (defenderElType.Type == ElementType.Vehicle) {
					return (CavalryVsChariotModifier);
				}
			}
			else if (attackerElType.Type == ElementType.Vehicle) {
				if (defenderElType.Type == ElementType.Infantry) {
					return (ChariotVsInfantryModifier);
				}
			}
			return (1); /* no adjustment */
		}

		/// <summary>
		/// Vehicles and artillery engines ignore attack direction, and a frontal attack gives 1.
		/// Any direction other than Front or Rear counts as a flank.
		/// </summary>
		public static float KillChanceAdjustmentForAttackDirection(DirBits attackDir, Element defenderElement) {

			if ((defenderElement.Type == ElementType.Vehicle) || (defenderElement.Type == ElementType.ArtilleryEngine)) {
				return (1.0f); /* no effect */
			}

			if (attackDir == DirBits.Front) {
				return (1.0f); /* no effect */
			}

			if (defenderElement.Type == ElementType.Infantry) {
				return (attackDir == DirBits.Rear ? CombatRules.FootRearAttackModifier : CombatRules.FootFlankAttackModifer);
			}
			else {
				return (attackDir == DirBits.Rear ? CombatRules.CavalryRearAttackModifier : CombatRules.CavalryFlankAttackModifer);
			}
		}

		/// <summary>
		/// Applied only when the era ranges do not overlap. Example: an attacker MinEra of 5
		/// against a defender MaxEra of 3 gives 1.1, and the reverse gap gives 0.9.
		/// </summary>
		public static float KillChanceModifierForEra(UnitType attacker, UnitType defender) {
			if (attacker.MinEra > defender.MaxEra) {
				int era = attacker.MinEra - defender.MaxEra;
				return (1f + (era * CombatRules.EraCombatModifier));
			}
			else if (defender.MinEra > attacker.MaxEra) {
				int era = defender.MinEra - attacker.MaxEra;
				return (1f - (era * CombatRules.EraCombatModifier));
			}

			return (1);

		}

		/// <summary>
		/// Killed-Chances are multiplied by the efficency modifiers - which area affected by bonuses.
		/// The player should be able to have zero efficiency, at which point the unit should be captured.
		/// </summary>
		public static float KillChanceAdjustmentsForUnits(GameUnit attackingUnit, GameUnit defendingUnit) {
			// Multiplies efficiency, experience, leader, militia, era and capability-bonus
			// factors, then morale. Capabilities come from the owning players, while militia skill
			// comes from the attacker's controlling player's edicts.
			float killChanceAdj = KillChanceAdjustmentForAttackerEfficiency(attackingUnit.CurrentEfficiency);
			killChanceAdj *= KillChanceAdjustmentForDefendererEfficiency(defendingUnit.CurrentEfficiency);
			var xpLevelDelta = attackingUnit.ExperienceLevel - defendingUnit.ExperienceLevel;
			killChanceAdj *= KillChanceAdjustmentForExperienceDifference(xpLevelDelta);
			killChanceAdj *= KillChanceAdjustmentForLeaders(attackingUnit.BattleLeader, defendingUnit.BattleLeader);
			if (attackingUnit.UnitType.IsMilitia) {
				killChanceAdj *= attackingUnit.ControllingPlayer.Edicts.MilitiaSkill;
			}
			killChanceAdj *= KillChanceModifierForEra(attackingUnit.UnitType, defendingUnit.UnitType);
			CapabilityList attackingCapabilities = attackingUnit.OwningPlayer.Capabilities;
			CapabilityList defendingCapabilities = defendingUnit.OwningPlayer.Capabilities;
			killChanceAdj *= KillChanceAdjustmentForCombatBonus(
				attackingCapabilities.Level(CapabilityType.CombatAdvantage),
				attackingCapabilities.Level(CapabilityType.CombatDisadvantage),
				defendingCapabilities.Level(CapabilityType.CombatAdvantage),
				defendingCapabilities.Level(CapabilityType.CombatDisadvantage)
				);
			// Defenders fighting to the death die twice as readily and broken defenders three
			// times as readily.
			if (defendingUnit.Morale == MoraleRules.MoraleState.FightToTheDeath) {
				killChanceAdj *= 2;
			}
			else if (defendingUnit.Morale == MoraleRules.MoraleState.Broken) {
				killChanceAdj *= 3;
			}

			return (killChanceAdj);
		}

		/// <summary>
		/// Combines the element-type matchup factor with the player capability bonuses for the two
		/// elements.
		/// </summary>
		public static float KillChanceModifierForElementTypes(Element attackingElement,
					  Player attackingPlayer,
					  Element defendingElement,
					  Player defendingPlayer) {

			float killChancesAdj = KillChanceModifierForType(attackingElement, defendingElement);
			killChancesAdj *= KillChanceAdjustmentForFactionBonuses(attackingElement, attackingPlayer, defendingElement, defendingPlayer);

			return (killChancesAdj);
		}

		/// <summary>
		/// Averages the weapon's metallic value with the shield's, or with the armor's when the
		/// defender has no shield class.
		/// </summary>
		public static float MetallicBlockSoundChance(Element attacker, Element defender) {

			float attChance = attacker.WeaponClass.Metallic;

			float defChance = (defender.ShieldClass == null) ? defender.ArmorClass.Metallic : defender.ShieldClass.Metallic;

			return ((attChance + defChance) * 0.5f);
		}

		/// <summary>
		/// Like the block chance, but it always uses the defender's armor.
		/// </summary>
		public static float MetallicHitSoundChance(Element attacker, Element defender) {

			float attChance = attacker.WeaponClass.Metallic;

			float defChance = defender.ArmorClass.Metallic;

			return ((attChance + defChance) * 0.5f);
		}

		/// <summary>
		/// Unlike the other readers, this one always reports success. Errors inside WeaponClass are
		/// only reported, and the entry is still added.
		/// </summary>
		internal static bool ReadWeaponClass(IXMLNode node) {
			WeaponClass sc = new CombatRules.WeaponClass(node);
			WeaponClasses.Add(sc);
			return (true);
		}

		/// <summary>
		/// An unknown attribute or a missing name returns false without adding an entry.
		/// Int32.Parse throws on non-numeric text.
		/// </summary>
		internal static bool ReadWeaponSkillClass(IXMLNode node) {
			string name = null;
			int attack = 0;
			int def = 0;

			foreach (XMLAttribute attr in node.Attributes) {
				switch (attr.name) {
				case "Name":
					name = attr.value;
					break;
				case "Attack":
					attack = Int32.Parse(attr.value);
					break;

				case "Defense":
					def = Int32.Parse(attr.value);
					break;

				default:
					XmlErrorHelper.UnexpectedAttribute(attr, "Rules/Weapon Skill Class");
					return (false);
				}
			}
			if (string.IsNullOrEmpty(name)) {
				XmlErrorHelper.DataError(node, "Missing name");
				return (false);
			}
			// Index is the list position at creation, so it stays equal to the entry's place in
			// CombatSkillClasses.
			CombatSkillClass csc = new CombatRules.CombatSkillClass(name, CombatSkillClasses.Count, attack, def);
			CombatSkillClasses.Add(csc);
			return (true);
		}

		internal static bool ReadArmorClass(IXMLNode node) {
			string name = null;
			// An armor class without a Defense attribute defaults to 3, not 0.
			int def = 3;
			int horseDef = 0;
			float metallic = 0f;

			foreach (XMLAttribute attr in node.Attributes) {
				switch (attr.name) {
				case "Name":
					name = attr.value;
					break;
				case "Defense":
					def = int.Parse(attr.value);
					break;
				case "HorseDefense":
					horseDef = int.Parse(attr.value);
					break;
				case "Metallic":
					metallic = XmlHelper.ParseFloat(attr.value);
					break;

				default:
					XmlErrorHelper.UnexpectedAttribute(attr, "Rules/Armor Class");
					return (false);
				}
			}
			if (string.IsNullOrEmpty(name)) {
				XmlErrorHelper.DataError(node, "Missing name");
				return (false);
			}
			ArmorClass ac = new CombatRules.ArmorClass(name, ArmorClasses.Count, def, horseDef, metallic);
			ArmorClasses.Add(ac);
			return (true);
		}

		/// <summary>
		/// Follows the same rules as the skill and armor readers: an unknown attribute or a missing
		/// name rejects the node.
		/// </summary>
		internal static bool ReadShieldClass(IXMLNode node) {
			string name = null;
			int def = 0;
			float metallic = 0f;

			foreach (XMLAttribute attr in node.Attributes) {
				switch (attr.name) {
				case "Name":
					name = attr.value;
					break;

				case "Defense":
					def = Int32.Parse(attr.value);
					break;
				case "Metallic":
					metallic = XmlHelper.ParseFloat(attr.value);
					break;

				default:
					XmlErrorHelper.UnexpectedAttribute(attr, "Rules/Shield Class");
					return (false);
				}
			}
			if (string.IsNullOrEmpty(name)) {
				XmlErrorHelper.DataError(node, "Missing name");
				return (false);
			}
			ShieldClass sc = new CombatRules.ShieldClass(name, ShieldClasses.Count, def, metallic);
			ShieldClasses.Add(sc);
			return (true);
		}

		/// <summary>
		/// Always adds the entry, so an effect class with no ID is stored but cannot be found by
		/// GetTerrainCombatEffectClass.
		/// </summary>
		internal static bool ReadTerrainCombatEffectClass(IXMLNode node) {
			CombatRules.TerrainCombatEffectsClass tcec = new CombatRules.TerrainCombatEffectsClass(node);
			TerrainCombatEffects.Add(tcec);
			return(true);
		}


		/// <summary>
		/// One weapon's melee stats, read from XML attributes. The four level fields select the 0,
		/// 1 or 2 factor branches in CalcBasicKillChance.
		/// </summary>
		public class WeaponClass {
			public readonly string Name;
			public readonly int Index;
			public readonly int Attack;
			public readonly int Defense;
			public readonly int ArmourPiercingLevel;
			public readonly int CavAttackLevel;
			public readonly int CavDefenseLevel;
			public readonly int FootAttackLevel;
			public readonly float Metallic;
			public readonly TerrainCombatEffectsClass TerrainCombatClass;

			public WeaponClass(IXMLNode xr) {
				foreach (XMLAttribute att in xr.Attributes) {
					switch (att.name) {
					case "Name":
						this.Name = att.value;
						break;
					case "Attack":
						this.Attack = int.Parse(att.value);
						break;
					case "Defense":
						this.Defense = int.Parse(att.value);
						break;
					case "APLevel":
						this.ArmourPiercingLevel = int.Parse(att.value);
						break;
					case "CavAttackLevel":
						this.CavAttackLevel = int.Parse(att.value);
						break;
					case "CavDefenceLevel":
						this.CavDefenseLevel = int.Parse(att.value);
						break;
					case "FootAttackLevel":
						this.FootAttackLevel = int.Parse(att.value);
						break;
					case "Metallic":
						this.Metallic = XmlHelper.ParseFloat(att.value);
						break;
					case "TerrainCombatClass":
						// Resolved by ID at load time. If the lookup fails, the field stays null
						// after the error is reported.
						this.TerrainCombatClass = CombatRules.GetTerrainCombatEffectClass(att.value);
						if (this.TerrainCombatClass == null) {
							XmlErrorHelper.UnknownReference(att.value, "TerrainCombatEffectClass", "WeaponClass");
						}
						break;
					// Unknown attributes are reported but do not stop construction, unlike the
					// skill, armor and shield readers.
					default:
						XmlErrorHelper.UnexpectedAttribute(att, "Rules/Weapon Class");
						break;
					}
				}

				/* Validate */ {
					// Values above 2 are clamped to 2 with a warning.
					if (this.ArmourPiercingLevel > 2) {
						MyDebug.Warning("Xml", "APLevel out of range Max = 2 for weapon class " + this.Name);
						this.ArmourPiercingLevel = 2;
					}
					if (this.CavAttackLevel > 2) {
						MyDebug.Warning("Xml", "CavAttackLevel out of range Max = 2 for weapon class " + this.Name);
						this.CavAttackLevel = 2;
					}
					if (this.CavDefenseLevel > 2) {
						MyDebug.Warning("Xml", "CavDefenseLevel out of range Max = 2 for weapon class " + this.Name);
						this.CavDefenseLevel = 2;
					}
					if (this.FootAttackLevel > 2) {
						MyDebug.Warning("Xml", "FootAttackLevel out of range Max = 2 for weapon class " + this.Name);
						this.FootAttackLevel = 2;
					}
				}
			}
		}


		/// <summary>
		/// Pairs an attack and defense bonus that adds to a weapon's values in melee.
		/// </summary>
		public class CombatSkillClass {
			public readonly string Name;
			public readonly int Index;
			public readonly int Attack;
			public readonly int Defense;

			public CombatSkillClass(string name, int index, int att, int def) {
				this.Name = name;
				this.Index = index;
				this.Attack = att;
				this.Defense = def;
			}
		}

		/// <summary>
		/// Defense feeds both melee and missile calculations. HorseDefense adds only for mounted
		/// defenders in melee but always for missiles.
		/// </summary>
		public class ArmorClass {
			public readonly string Name;
			public readonly int Index;
			public readonly int Defense;
			public readonly int HorseDefense;
			public readonly float Metallic;


			public ArmorClass(string name, int index, int def, int horseDef, float metallic) {
				this.Name = name;
				this.Index = index;
				this.Defense = def;
				this.HorseDefense = horseDef;
				this.Metallic = metallic;
			}
		}

		/// <summary>
		/// A shield's defense counts in melee, missile and headline defense. Metallic feeds the
		/// block-sound chance.
		/// </summary>
		public class ShieldClass {
			public readonly string Name;
			public readonly int Index;
			public readonly int Defense;
			public readonly float Metallic;

			public ShieldClass(string name, int index, int def, float metallic) {
				this.Name = name;
				this.Index = index;
				this.Defense = def;
				this.Metallic = metallic;
			}
		}

		/// <summary>
		/// Per-terrain-class attack and defense multipliers and charge flags, indexed by the
		/// movement class index of a terrain type.
		/// </summary>
		public class TerrainCombatEffectsClass {
			public readonly string ID;
			/// <summary>
			/// Multiplies the attack modifier on water terrain. If the attribute is absent it keeps
			/// its default of 0.
			/// </summary>
			public readonly float WadingModifier;
			public float[] AttackModifers;
			public float[] DefenseModifiers;
			public bool[] Charge;

			public TerrainCombatEffectsClass(IXMLNode xr) {
				foreach (XMLAttribute att in xr.Attributes) {
					switch (att.name) {
					case "ID":
						this.ID = att.value;
						break;
					case "WadingModifier":
						this.WadingModifier = XmlHelper.ParseFloat(att.value);
						break;

					default:
						XmlErrorHelper.UnexpectedAttribute(att, "Rules/TerrainCombatEffectsClass Class");
						break;
					}
				}


				// Arrays are sized from the movement terrain classes, so those must be loaded
				// first and their order must match MoveClassIndex.
				int n = MovementRules.TerrainClasses.Count;
				this.AttackModifers = new float[n];
				this.DefenseModifiers = new float[n];
				this.Charge = new bool[n];

				for (int i = 0; i < n; i++) {
					// Defaults are neutral modifiers of 1, with charging allowed on every
					// non-water class, until TerrainEffect children override them.
					this.AttackModifers[i] = this.DefenseModifiers[i] = 1;
					this.Charge[i] = !MovementRules.TerrainClasses[i].IsWater;
				}

				foreach (IXMLNode node in xr.Children) {
					// Skips comments and text between the element children.
					if (node.type != XMLNodeType.Element) continue;

					switch (node.value) {
					case "TerrainEffect":
						this.ReadTerrainEffect(node);
						break;

					default:
						XmlErrorHelper.UnexpectedElement(node, "TerrainCombatEffectsClass" + this.ID);
						break;
					}
				}
			}

			/// <summary>
			/// Example: an attack modifier of 1.2 on a water class with a WadingModifier of 0.5
			/// gives 0.6.
			/// </summary>
			internal float GetAttackModifierForTerrain(TerrainType tt) {
				int idx = tt.MoveClassIndex;
				float retVal = this.AttackModifers[idx];
				if (tt.IsWater) {
					retVal *= this.WadingModifier;
				}
				return (retVal);
			}

			internal float GetDefensekModifierForTerrain(TerrainType tt) {
				return (this.DefenseModifiers[tt.MoveClassIndex]);
			}

			internal bool CanCharge(TerrainType tt) {
				return (this.Charge[tt.MoveClassIndex]);
			}

			/// <summary>
			/// MoveClass is looked up before the other attributes are read, so attribute order does
			/// not matter. A missing or unknown class skips the whole element.
			/// </summary>
			private void ReadTerrainEffect(IXMLNode xr) {
				string terrainClassName = XmlHelper.GetAttributeValue(xr, "MoveClass");
				if (string.IsNullOrEmpty(terrainClassName)) {
					XmlErrorHelper.DataError(xr, "Attribute MoveClass not found in TerrainCombatEffectClass " + this.ID);
					return;
				}
				MovementRules.TerrainMovementClass tmc = MovementRules.TerrainClasses.Find(x => x.Name == terrainClassName);
				if (tmc == null) {
					XmlErrorHelper.UnknownReference(terrainClassName, "TerrainCombatEffectsClass/TerrainEffect", this.ID);
					return;
				}

				foreach (XMLAttribute att in xr.Attributes) {
					switch (att.name) {
					case "MoveClass":
						break;
					case "AttackModifier":
						this.AttackModifers[tmc.Index] = XmlHelper.ParseFloat(att.value);
						break;
					case "DefenseModifier":
						this.DefenseModifiers[tmc.Index] = XmlHelper.ParseFloat(att.value);
						break;
					case "Charge":
						// bool.Parse accepts "true" or "false" in any case and throws on other
						// text.
						this.Charge[tmc.Index] = bool.Parse(att.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(att, "Rules/TerrainCombatEffectsClass/TerrainEffect");
						break;
					}
				}
			}
		}
	}
}
