/*
 * Tracks noble and peasant unrest for one settlement as two arrays of per-cause factors. Each slot
 * is written by its own setter, and TotalNobleUnrestFactors and TotalPeasantUnrestFactors sum the
 * slots into NobleUnrest and PeasantUnrest. Event hooks such as UnitRecruited, UpdateForFood or
 * SetNewOwner rewrite one or a few slots and then retotal. The static UpdateAll runs the turn in
 * order: BeginUpdateForNewTurn on every settlement clears per-turn slots and advances decays, then
 * armies and leaders add suppression, authority and culture are set per player, totals are taken
 * and previous grievances are added. From turn 2 on, each settlement may then roll for a revolt or
 * bandits. The query methods turn the totals into gates on taxes, income and recruitment, and
 * bandit or rebel owners are exempt from some of these gates.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Neutronium;
using System;
using System.Linq;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    /**************************************************************************
     * Unrest manager to manage unrest within a settlement.                   *
     * Noble and peasant unrest are each the sum of a set of factors (see     *
     * NobleUnrestFactors and PeasantUnrestFactors), clamped to 0..100.       *
     * High unrest blocks taxes and recruitment and may start noble or        *
     * peasant revolts or create bandits.                                     *
     **************************************************************************/
    public class UnrestManager
    {
        #region Members
        /// <summary>
        /// The settlement whose factors this instance holds; its Owner supplies the random source,
        /// capabilities, edicts and capital used throughout.
        /// </summary>
        public readonly Settlement Settlement;

        /// <summary>
        /// Units recruited from noble pools since the last turn rollover; UnitRecruited and
        /// CancelUnitRecruited adjust it, and RememberMilitaryUnitsRecruited folds it into the
        /// previous count and zeroes it.
        /// </summary>
        private int nobleUnitsRecruitedThisTurn;
        /// <summary>
        /// Remembered noble recruitment from earlier turns; it grows by each turn's recruits and
        /// drops by one, floored at zero, on a turn with none, so MilitaryService unrest fades
        /// slowly.
        /// </summary>
        private int nobleUnitsRecruitedPreviously;

        /// <summary>
        /// Peasant counterparts of the two noble counters above, kept by the same rules.
        /// </summary>
        private int peasantUnitsRecruitedThisTurn;
        private int peasantUnitsRecruitedPreviously;

        /// <summary>
        /// Grievance values written by the last UpdatePreviousGrievances, used there next turn to
        /// separate grievance from underlying unrest in the old totals.
        /// </summary>
        private float oldNoblePG;
        private float oldPeasantPG;

        /// <summary>
        /// Totals saved at the end of the turn update and after construction or founding; they are
        /// the baseline against which UpdatePreviousGrievances detects a drop.
        /// </summary>
        private float oldNobleUnrest;
        private float oldPeasantUnrest;

        /// <summary>
        /// Population on labour tasks as last summed by GetLabourThisTurn, and the decaying memory
        /// of earlier turns' labour; both feed the LaborService factor.
        /// </summary>
        private int peasantLabourThisTurn;
        private int previousPeasantLabour;

        /// <summary>
        /// Bonuses that lower unrest after founding or capture; each turn rollover writes their
        /// negative into the matching slots and then reduces them by one until zero.
        /// </summary>
        private int recentFoundationBonus;
        private int recentCaptureBonus;
        #endregion

        #region Properties
        /// <summary>
        /// Sum of the rounded noble factors, clamped to 0..100; only TotalNobleUnrestFactors sets
        /// it, so it lags behind any factor write until a total is taken.
        /// </summary>
        public int NobleUnrest { get; private set; }

        /// <summary>
        /// Peasant total, set only by TotalPeasantUnrestFactors with the same rounding and clamp.
        /// </summary>
        public int PeasantUnrest { get; private set; }
        #endregion

        /// <summary>
        /// One value per NobleUnrestFactors member, indexed by the enum; positive entries raise
        /// unrest and negative ones, such as suppression, culture or bonuses, lower it.
        /// </summary>
        public float[] NobleFactors = new float[(int)NobleUnrestFactors.Num];

        /// <summary>
        /// One value per PeasantUnrestFactors member, with the same sign convention as
        /// NobleFactors.
        /// </summary>
        public float[] PeasantFactors = new float[(int)PeasantUnrestFactors.Num];

        #region Constructor
        /// <summary>
        /// Rolls random starting local unrest from the owner's random source and applies the
        /// owner's faction capabilities. It then stores float.MaxValue in DistanceToCapital as a
        /// marker that the distance has not been worked out yet; UpdateAfterFounding, or
        /// BeginUpdateForNewTurn on finding the marker, replaces it. The saved old totals give
        /// UpdatePreviousGrievances its first baseline.
        /// </summary>
        public UnrestManager(Settlement s)
        {
            Settlement = s;

            NobleFactors[(int)NobleUnrestFactors.LocalFactors] = s.Owner.PlayerRandom.Next(SettlementRules.NobleUnrestInitialMin,
                SettlementRules.NobleUnrestInitialMax);

            PeasantFactors[(int)PeasantUnrestFactors.LocalFactors] = s.Owner.PlayerRandom.Next(SettlementRules.PeasantUnrestInitialMin,
                SettlementRules.PeasantUnrestInitialMax);

            SetNewOwner();

            NobleFactors[(int)NobleUnrestFactors.DistanceToCapital] = float.MaxValue;

            TotalNobleUnrestFactors();
            TotalPeasantUnrestFactors();

            oldNobleUnrest = NobleUnrest;
            oldPeasantUnrest = PeasantUnrest;
        }

        /// <summary>
        /// Leaves every field at its default, with factor arrays of the current enum size from the
        /// field initializers; only code inside this class can call it.
        /// </summary>
        private UnrestManager()
        {
        }
        #endregion

        /// <summary>
        /// Brings a newly founded settlement in line with its owner: edicts, distance to the
        /// capital, authority, culture, armies and population. It then totals and stores the
        /// results as the old values for the next grievance check.
        /// </summary>
        public void UpdateAfterFounding()
        {
            SetEffectsForEdicts();

            SetDistanceToCapitalFactor();

            // Counts the owner's settlements by enumeration; excess authority is the owner's
            // authority minus that count, e.g. authority 5 with 7 settlements gives -2, which
            // SetAuthorityEffect turns into InsufficientAuthority unrest.
            int totalProvinces = 0;
            foreach (Settlement st in Settlement.OfPlayer(Settlement.Owner))
            {
                totalProvinces++;
            }

            int excessAuthority = Settlement.Owner.GetAuthority() - totalProvinces;

            SetAuthorityEffect(excessAuthority);

            SetCultureEffect();

            UpdateForArmies();

            UpdateForPopulation();

            TotalNobleUnrestFactors();
            TotalPeasantUnrestFactors();

            oldNobleUnrest = NobleUnrest;
            oldPeasantUnrest = PeasantUnrest;
        }

        /// <summary>
        /// Rebuilds the Buildings slots from undamaged facilities only: happiness and suppression
        /// capabilities subtract their level, and unrest capabilities add it. For example,
        /// NobleHappiness 2 plus NobleUnrest 1 leaves the noble Buildings factor at -1.
        /// Capabilities not listed here leave the slots untouched.
        /// </summary>
        public void UpdateBuildingEffects()
        {
            // Reset first because the loop accumulates; without it each call would stack on the
            // previous result.
            NobleFactors[(int)NobleUnrestFactors.Buildings] = 0;
            PeasantFactors[(int)PeasantUnrestFactors.Buildings] = 0;

            foreach (Facility fac in Settlement.Facilities)
            {
                if (fac.IsDamaged)
                {
                    continue;
                }

                foreach (Capability cap in fac.Type.Capabilities)
                {
                    CapabilityType type = cap.Ability;

                    if (type == CapabilityType.NobleHappiness)
                    {
                        NobleFactors[(int)NobleUnrestFactors.Buildings] -= cap.Level;
                    }
                    else if (type == CapabilityType.SuppressNobles)
                    {
                        NobleFactors[(int)NobleUnrestFactors.Buildings] -= cap.Level;
                    }
                    else if (type == CapabilityType.NobleUnrest)
                    {
                        NobleFactors[(int)NobleUnrestFactors.Buildings] += cap.Level;
                    }
                    else if (type == CapabilityType.PeasantHappiness)
                    {
                        PeasantFactors[(int)PeasantUnrestFactors.Buildings] -= cap.Level;
                    }
                    else if (type == CapabilityType.SuppressPeasants)
                    {
                        PeasantFactors[(int)PeasantUnrestFactors.Buildings] -= cap.Level;
                    }
                    else if (type == CapabilityType.PeasantUnrest)
                    {
                        PeasantFactors[(int)PeasantUnrestFactors.Buildings] += cap.Level;
                    }
                }
            }

            TotalNobleUnrestFactors();
            TotalPeasantUnrestFactors();
        }

        /// <summary>
        /// Sets LuxuryItems to minus NobleUnrestLuxuryFactor for every luxury item the trade
        /// manager lists, so three luxuries give three times the factor. It does not retotal, so
        /// NobleUnrest reflects the change only after a later total call.
        /// </summary>
        public void UpdateSuppliedGoods()
        {
            NobleFactors[(int)NobleUnrestFactors.LuxuryItems] = 0;

            foreach (TradeItem item in Settlement.TradeManager.ItemsAvailable)
            {
                if (item.Luxury)
                {
                    NobleFactors[(int)NobleUnrestFactors.LuxuryItems] -= SettlementRules.NobleUnrestLuxuryFactor;
                }
            }
        }

        /// <summary>
        /// Counts one recruit against the pool's noble and peasant flags; a pool flagged as both
        /// counts for both, and one flagged as neither changes nothing. The index must be valid in
        /// SettlementRules.RecruitmentPools. MilitaryService is then recomputed from this turn's
        /// plus remembered recruits, and both totals are refreshed.
        /// </summary>
        public void UnitRecruited(int recPoolIndex)
        {
            SettlementRules.RecruitmentPool pool = SettlementRules.RecruitmentPools[recPoolIndex];

            if (pool.IsNoble)
            {
                nobleUnitsRecruitedThisTurn++;
            }

            if (pool.IsPeasant)
            {
                peasantUnitsRecruitedThisTurn++;
            }

            SetUnrestFromRecruitment();

            TotalNobleUnrestFactors();
            TotalPeasantUnrestFactors();
        }

        /// <summary>
        /// Reverses UnitRecruited for the same pool index by decrementing the matching counters,
        /// then recomputes MilitaryService and the totals.
        /// </summary>
        public void CancelUnitRecruited(int recPoolIndex)
        {
            SettlementRules.RecruitmentPool pool = SettlementRules.RecruitmentPools[recPoolIndex];

            if (pool.IsNoble)
            {
                nobleUnitsRecruitedThisTurn--;
            }

            if (pool.IsPeasant)
            {
                peasantUnitsRecruitedThisTurn--;
            }

            SetUnrestFromRecruitment();

            TotalNobleUnrestFactors();
            TotalPeasantUnrestFactors();
        }

        /// <summary>
        /// Re-sums labour for the current allocation and rewrites LaborService; only peasant unrest
        /// depends on it, so only that total is taken.
        /// </summary>
        public void UpdateForLabour()
        {
            GetLabourThisTurn();

            SetUnrestFromLabour();

            TotalPeasantUnrestFactors();
        }

        /// <summary>
        /// Writes the FoodSupply slot from projected food against need. A shortage adds unrest up
        /// to PeasantUnrestMaxFoodShortageFactor, and a surplus subtracts it down to minus
        /// PeasantUnrestMaxFoodSurplusFactor. It does not retotal; UpdateForFood does.
        /// </summary>
        public void SetEffectForFoodSurplusRatio()
        {
            float foodNeeded = Settlement.PopManager.FoodNeeded;
            float surplus = Settlement.PopManager.GetProjectedAvailableFood() - foodNeeded;

            // The ratio is surplus as a fraction of need, e.g. 80 available against 100 needed
            // gives -0.2. An exact zero surplus short-circuits to 0 and skips the division.
            float ratio = surplus == 0 ? 0 : surplus / foodNeeded;

            int factor;
            if (ratio < 0)
            {
                // Negating the negative ratio gives a positive factor; with a shortage factor of
                // 50, a ratio of -0.2 gives 10 before the cap.
                factor = Mathf.RoundToInt(-ratio * SettlementRules.PeasantUnrestFoodShortageFactor);

                if (factor > SettlementRules.PeasantUnrestMaxFoodShortageFactor)
                {
                    factor = SettlementRules.PeasantUnrestMaxFoodShortageFactor;
                }
            }
            else
            {
                // Here the ratio is zero or positive, so the factor is zero or negative: with a
                // surplus factor of 10, a ratio of 0.5 gives -5 before the floor.
                factor = Mathf.RoundToInt(-ratio * SettlementRules.PeasantUnrestFoodSurplusFactor);

                if (factor < -SettlementRules.PeasantUnrestMaxFoodSurplusFactor)
                {
                    factor = -SettlementRules.PeasantUnrestMaxFoodSurplusFactor;
                }
            }

            PeasantFactors[(int)PeasantUnrestFactors.FoodSupply] = factor;
        }

        public void UpdateForFood()
        {
            SetEffectForFoodSurplusRatio();

            TotalPeasantUnrestFactors();
        }

        /// <summary>
        /// Rebuilds army and leader suppression for this settlement from its owner's stacks. A
        /// stack counts for armies when this settlement controls the stack's last map position. Any
        /// stack with a leader passes that leader to AddLeaderFactors, which writes to whichever
        /// owned settlement controls the leader's square, not necessarily this one.
        /// </summary>
        public void UpdateForArmies()
        {
            // Add appropriate armies to the areas
            NobleFactors[(int)NobleUnrestFactors.Armies] = 0;
            // Armies accumulate and Leaders keep a minimum, so both must start from zero here.
            PeasantFactors[(int)PeasantUnrestFactors.Armies] = 0;
            NobleFactors[(int)NobleUnrestFactors.Leaders] = 0;
            PeasantFactors[(int)PeasantUnrestFactors.Leaders] = 0;

            foreach (UnitStack aus in UnitStack.OfPlayer(Settlement.Owner))
            {
                if (ControlMap.ControllingSettlement(aus.LastMapPos) == Settlement)
                {
                    // This settlement is nominally in control of this square

                    AddSuppresionFromArmy(aus);
                }

                Leader ld = Leader.StackLeader(aus);
                if (ld != null)
                {
                    // This unit stack has a leader
                    AddLeaderFactors(ld);
                }
            }

            TotalPeasantUnrestFactors();
            TotalNobleUnrestFactors();
        }

        /// <summary>
        /// Recomputes the overcrowding factor from current population and refreshes both totals.
        /// </summary>
        public void UpdateForPopulation()
        {
            SetEffectsFromPopulation();

            TotalNobleUnrestFactors();
            TotalPeasantUnrestFactors();
        }

        /// <summary>
        /// Rebuilds the Events slots by summing the parameter of every event effect of the matching
        /// type on the settlement, each truncated to int. Passing false skips the totals when the
        /// caller retotals later, as the turn rollover does.
        /// </summary>
        public void UpdateForEvents(bool recalcTotals = true)
        {
            PeasantFactors[(int)PeasantUnrestFactors.Events] = 0;
            NobleFactors[(int)NobleUnrestFactors.Events] = 0;

            foreach (EventEffectRecord record in Settlement.EventEffects)
            {
                if (record.Effect == EventEffectType.PeasantUnrest)
                {
                    PeasantFactors[(int)PeasantUnrestFactors.Events] += (int)record.Parameter;
                }
                else if (record.Effect == EventEffectType.NobleUnrest)
                {
                    NobleFactors[(int)NobleUnrestFactors.Events] += (int)record.Parameter;
                }
            }

            if (recalcTotals)
            {
                TotalNobleUnrestFactors();
                TotalPeasantUnrestFactors();
            }
        }

        /// <summary>
        /// Stores the foundation bonus and applies it at once to both the noble and peasant NewHome
        /// slots. Each turn rollover rewrites the slots from the stored bonus before reducing it,
        /// so a bonus of 3 gives -3 now, then -3, -2, -1 and 0 over the following rollovers.
        /// </summary>
        public void SetNewHomeBonus(int bonus)
        {
            recentFoundationBonus = bonus;

            NobleFactors[(int)NobleUnrestFactors.NewHome] = -(float)recentFoundationBonus;
            PeasantFactors[(int)PeasantUnrestFactors.NewHome] = -(float)recentFoundationBonus;

            TotalNobleUnrestFactors();
            TotalPeasantUnrestFactors();
        }

        /// <summary>
        /// Works like SetNewHomeBonus but for the RecentlyCaptured slot, which only nobles have; it
        /// decays the same way at each rollover.
        /// </summary>
        public void SetRecentlyCapturedBonus(int bonus)
        {
            recentCaptureBonus = bonus;

            NobleFactors[(int)NobleUnrestFactors.RecentlyCaptured] = -recentCaptureBonus;

            TotalNobleUnrestFactors();
        }

        /// <summary>
        /// Resets the Faction slots and subtracts the owner's PeasantHappiness and NobleHappiness
        /// capability levels, so an owner without those capabilities contributes zero.
        /// </summary>
        public void SetNewOwner()
        {
            PeasantFactors[(int)PeasantUnrestFactors.Faction] = 0;
            NobleFactors[(int)NobleUnrestFactors.Faction] = 0;

            CapabilityList capabilities = Settlement.Owner.Capabilities;

            if (capabilities.Has(CapabilityType.PeasantHappiness))
            {
                PeasantFactors[(int)PeasantUnrestFactors.Faction] -= capabilities.Level(CapabilityType.PeasantHappiness);
            }

            if (capabilities.Has(CapabilityType.NobleHappiness))
            {
                NobleFactors[(int)NobleUnrestFactors.Faction] -= capabilities.Level(CapabilityType.NobleHappiness);
            }

            TotalNobleUnrestFactors();
            TotalPeasantUnrestFactors();
        }

        /// <summary>
        /// Overwrites the random-walk LocalFactors slot directly; the next rollover continues the
        /// walk from this value and clamps it to the difficulty maximum.
        /// </summary>
        public void SetNobleLocalUnrest(int val)
        {
            NobleFactors[(int)NobleUnrestFactors.LocalFactors] = val;
            TotalNobleUnrestFactors();
        }

        /// <summary>
        /// Peasant counterpart of SetNobleLocalUnrest.
        /// </summary>
        public void SetPeasantLocalUnrest(int val)
        {
            PeasantFactors[(int)PeasantUnrestFactors.LocalFactors] = val;
            TotalPeasantUnrestFactors();
        }

        /// <summary>
        /// Prepares the settlement after it passes to noble rebels: clears the local and both
        /// authority slots and applies the capture bonus. It also zeroes the remembered noble
        /// unrest and grievance, so the next grievance check finds no drop. Only the noble side is
        /// touched.
        /// </summary>
        public void RebelledToNobles()
        {
            NobleFactors[(int)NobleUnrestFactors.LocalFactors] = 0;
            NobleFactors[(int)NobleUnrestFactors.Authority] = 0;
            NobleFactors[(int)NobleUnrestFactors.InsufficientAuthority] = 0;
            SetRecentlyCapturedBonus(SettlementRules.UnrestCaptureBonus);
            oldNoblePG = oldNobleUnrest = 0;

            SetDistanceToCapitalFactor();

            TotalNobleUnrestFactors();
        }

        /// <summary>
        /// Bandit and rebel owners can always collect; any other owner is blocked once noble unrest
        /// reaches MinNobleUnrestToBlockTaxes.
        /// </summary>
        public bool CanCollectIncome()
        {
            Faction faction = Settlement.Owner.Faction;
            if (faction.IsBandit || faction.IsNobleRebel || faction.IsPeasantRebel)
            {
                return true;
            }

            return NobleUnrest < SettlementRules.MinNobleUnrestToBlockTaxes;
        }

        /// <summary>
        /// Returns an income multiplier from peasant unrest: 1 below the blocking threshold, then
        /// falling linearly to 0 at 100. With a threshold of 60 and unrest of 80, the ratio is 1 -
        /// 20/40 = 0.5. Bandit and peasant rebel owners always get 1.
        /// </summary>
        public float GetIncomeModifier()
        {
            Faction faction = Settlement.Owner.Faction;
            if (faction.IsBandit || faction.IsPeasantRebel)
            {
                return 1;
            }

            if (PeasantUnrest < SettlementRules.MinPeaantUnrestToBlockTaxes)
            {
                return 1;
            }

            // The denominator is a float literal, so this is float division, not integer division.
            float ratio = 1 - (PeasantUnrest - SettlementRules.MinPeaantUnrestToBlockTaxes) /
                (100f - SettlementRules.MinPeaantUnrestToBlockTaxes);
            ratio = Utils.Clamp(ratio, 0, 1);

            return ratio;
        }

        /// <summary>
        /// Peasant recruitment stops once peasant unrest reaches its threshold, except for bandit
        /// and peasant rebel owners.
        /// </summary>
        public bool CanRecruitPeasants()
        {
            Faction faction = Settlement.Owner.Faction;
            if (faction.IsBandit || faction.IsPeasantRebel)
            {
                return true;
            }

            return PeasantUnrest < SettlementRules.MinPeasantUnrestToBlockRecruitment;
        }

        /// <summary>
        /// Noble recruitment stops once noble unrest reaches its threshold; bandit and noble rebel
        /// owners are exempt.
        /// </summary>
        public bool CanRecruitNobles()
        {
            Faction faction = Settlement.Owner.Faction;
            if (faction.IsBandit || faction.IsNobleRebel || faction.IsNobleRebel)
            {
                return true;
            }

            return NobleUnrest < SettlementRules.MinNobleUnrestToBlockRecruitment;
        }

        /// <summary>
        /// Reports whether noble unrest is high enough for CheckForNewRebellionsAndBandits to roll
        /// a noble revolt; the result is false for bandit owners and rebels of either kind.
        /// </summary>
        public bool IsNobleRevoltDanger()
        {
            Faction faction = Settlement.Owner.Faction;
            if (faction.IsBandit || faction.IsNobleRebel || faction.IsPeasantRebel)
            {
                return false;
            }

            return NobleUnrest >= SettlementRules.MinNobleUnrestForNewRevolt;
        }

        /// <summary>
        /// Reports whether peasant unrest reaches the peasant revolt threshold; the result is false
        /// for bandit and peasant rebel owners.
        /// </summary>
        public bool IsPeasantRevoltDanger()
        {
            Faction faction = Settlement.Owner.Faction;
            if (faction.IsBandit || faction.IsPeasantRebel)
            {
                return false;
            }

            return PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewRevolt;
        }

        /// <summary>
        /// True when noble unrest has reached any of the recruitment, tax or join-revolt
        /// thresholds, so a caller can tell whether any noble consequence applies.
        /// </summary>
        public bool AnyNobleEffects()
        {
            Faction faction = Settlement.Owner.Faction;
            if (faction.IsBandit || faction.IsNobleRebel || faction.IsPeasantRebel)
            {
                return false;
            }

            return NobleUnrest >= SettlementRules.MinNobleUnrestToBlockRecruitment ||
                   NobleUnrest >= SettlementRules.MinNobleUnrestToBlockTaxes ||
                   NobleUnrest >= SettlementRules.MinNobleUnrestToJoinRevolt;
        }

        /// <summary>
        /// True when peasant unrest has reached any of the recruitment, tax, join-revolt or
        /// new-bandit thresholds, with the same owner exemptions as the peasant gates.
        /// </summary>
        public bool AnyPeasantEffects()
        {
            Faction faction = Settlement.Owner.Faction;
            if (faction.IsBandit || faction.IsPeasantRebel)
            {
                return false;
            }

            return PeasantUnrest >= SettlementRules.MinPeasantUnrestToBlockRecruitment ||
                   PeasantUnrest >= SettlementRules.MinPeaantUnrestToBlockTaxes ||
                   PeasantUnrest >= SettlementRules.MinPeasantUnrestToJoinRevolt ||
                   PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewBandits;
        }

        /// <summary>
        /// Returns noble unrest with army and leader suppression added back, to show what unrest
        /// would be without troops. It starts from the clamped total, so the result can exceed 100.
        /// </summary>
        public float UnsuppressedNobleUnrest()
        {
            float val = NobleUnrest;

            // The Armies and Leaders factors are zero or negative, so subtracting them here
            // removes their suppression.
            val -= NobleFactors[(int)NobleUnrestFactors.Armies];
            val -= NobleFactors[(int)NobleUnrestFactors.Leaders];

            return val;
        }

        /// <summary>
        /// Peasant counterpart of UnsuppressedNobleUnrest, built the same way from the clamped
        /// peasant total.
        /// </summary>
        public float UnsuppressedPeasantUnrest()
        {
            float val = PeasantUnrest;

            val -= PeasantFactors[(int)PeasantUnrestFactors.Armies];
            val -= PeasantFactors[(int)PeasantUnrestFactors.Leaders];

            return val;
        }

        /// <summary>
        /// Rolls at most one outcome per call, in this order: a noble revolt, else a peasant
        /// revolt, else new bandits. Revolts need the settlement out of turmoil and allowed to
        /// rebel by RebellionHelper; bandits need neither. Bandit owners are skipped entirely.
        /// </summary>
        public void CheckForNewRebellionsAndBandits()
        {
            bool revolted = false;
            bool peasantRevolted = false;

            Player player = Settlement.Owner;
            if (player.Faction.IsBandit)
            {
                return;
            }

            if (NobleUnrest >= SettlementRules.MinNobleUnrestForNewRevolt &&
                Settlement.TurmoilTurnsLeft == 0 &&
                !player.Faction.IsNobleRebel &&
                !player.Faction.IsPeasantRebel &&
                RebellionHelper.SettlementCanRebel(Settlement))
            {
                // possible new rebellion

                float chance = (NobleUnrest - SettlementRules.MinNobleUnrestForNewRevolt) /
                    (100f - SettlementRules.MinNobleUnrestForNewRevolt);

                // The chance grows linearly above the threshold, with 0.1 added on top: a
                // threshold of 70 and unrest of 85 give 15/30 + 0.1 = 0.6, which is then capped at
                // MaxRebellionChance.
                chance += 0.1f;

                chance = Utils.Clamp(chance, 0, SettlementRules.MaxRebellionChance);

                // The difficulty multiplier is applied after the cap, so the final chance can end
                // up above MaxRebellionChance.
                chance *= Difficulty.GetRebellionChanceModifier(player.IsHuman);

                // NextDouble returns a value in [0,1), so a chance of 0.6 succeeds on about 60% of
                // rolls.
                if (Settlement.Owner.PlayerRandom.NextDouble() <= chance)
                {
                    RebellionHelper.StartNewNobleRebellion(Settlement);

                    revolted = true;
                }
            }

            // Noble rebel owners can still get a peasant revolt here, unlike in the noble check.
            if (!revolted &&
                PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewRevolt &&
                Settlement.TurmoilTurnsLeft == 0 &&
                !player.Faction.IsPeasantRebel &&
                RebellionHelper.SettlementCanRebel(Settlement))
            {
                // possible new revolution by peasants

                float chance = (PeasantUnrest - SettlementRules.MinPeasantUnrestForNewRevolt) /
                    (100f - SettlementRules.MinPeasantUnrestForNewRevolt);

                chance += 0.1f;

                chance = Utils.Clamp(chance, 0, SettlementRules.MaxRebellionChance);

                chance *= Difficulty.GetRebellionChanceModifier(player.IsHuman);

                if (Settlement.Owner.PlayerRandom.NextDouble() <= chance)
                {
                    RebellionHelper.StartNewPeasantRebellion(Settlement);

                    peasantRevolted = true;
                }
            }

            if (!revolted &&
                !peasantRevolted &&
                PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewBandits &&
                !player.Faction.IsPeasantRebel &&
                !player.Faction.IsBandit)
            {
                // possible event: new bandit raiders

                float chance = (PeasantUnrest - SettlementRules.MinPeasantUnrestForNewBandits) /
                    (100f - SettlementRules.MinPeasantUnrestForNewBandits);

                // Same shape as the revolt chance, but measured from the bandit threshold, capped
                // by MaxBanditChance and scaled by the bandit difficulty modifier.
                chance += 0.1f;

                chance = Utils.Clamp(chance, 0, SettlementRules.MaxBanditChance);

                chance *= Difficulty.GetBanditChanceModifier(Settlement.Owner.IsHuman);

                if (Settlement.Owner.PlayerRandom.NextDouble() <= chance)
                {
                    RebellionHelper.CreateBandits(Settlement);
                }
            }
        }

        /// <summary>
        /// Array.Resize keeps the existing leading entries, zero-fills added slots and drops
        /// trailing ones, so the total loops, which run to Num, stay in range.
        /// </summary>
        internal void OnGameLoaded()
        {
            // Savegames from older versions may hold factor arrays of another size
            if (PeasantFactors.Length != (int)PeasantUnrestFactors.Num)
            {
                Array.Resize(ref PeasantFactors, (int)PeasantUnrestFactors.Num);
            }
            if (NobleFactors.Length != (int)NobleUnrestFactors.Num)
            {
                Array.Resize(ref NobleFactors, (int)NobleUnrestFactors.Num);
            }
        }

        #region Big Picture update functions
        /// <summary>
        /// Runs when a player's edicts change: it first recomputes authority and culture for every
        /// settlement of every player, then rewrites the edict slots of this player's settlements
        /// and retotals them.
        /// </summary>
        public static void UpdateForEdicts(Player p)
        {
            SetCultureAndAuthorityFactors();

            foreach (Settlement s in Settlement.OfPlayer(p))
            {
                s.Unrest.SetEffectsForEdicts();
                s.Unrest.TotalNobleUnrestFactors();
                s.Unrest.TotalPeasantUnrestFactors();
            }
        }

        /// <summary>
        /// Authority surplus is computed per player: settlements are counted into an array indexed
        /// by owner Index, which must lie in 0..Players.Count-1. Every settlement then gets its
        /// owner's surplus through SetAuthorityEffect, plus the culture effect, and is retotalled.
        /// </summary>
        public static void SetCultureAndAuthorityFactors()
        {
            int[] provinceNumbers = new int[Player.Players.Count];
            foreach (Settlement st in Settlement.Settlements)
            {
                provinceNumbers[st.Owner.Index]++;
            }

            int[] excessAuthority = new int[Player.Players.Count];
            foreach (Player p in Player.Players)
            {
                int authority = p.GetAuthority();
                excessAuthority[p.Index] = authority - provinceNumbers[p.Index];
            }

            foreach (Settlement st in Settlement.Settlements)
            {
                int pIndex = st.Owner.Index;

                st.Unrest.SetAuthorityEffect(excessAuthority[pIndex]);
                st.Unrest.SetCultureEffect();

                st.Unrest.TotalNobleUnrestFactors();
                st.Unrest.TotalPeasantUnrestFactors();
            }
        }

        /// <summary>
        /// Runs the whole turn update in passes that must stay in this order. The rollover clears
        /// the army, leader and grievance slots before the army and leader passes add to them.
        /// Totals must exist before grievances are computed from them, and old totals are saved
        /// last as next turn's baseline.
        /// </summary>
        public static void UpdateAll()
        {
            foreach (Settlement set in Settlement.Settlements)
            {
                set.Unrest.BeginUpdateForNewTurn();
            }

            foreach (UnitStack aus in UnitStack.Stacks)
            {
                AddArmyFactors(aus);
            }

            foreach (Leader ld in Leader.Leaders)
            {
                AddLeaderFactors(ld);
            }

            SetCultureAndAuthorityFactors();

            foreach (Settlement set in Settlement.Settlements)
            {
                UnrestManager um = set.Unrest;

                um.TotalNobleUnrestFactors();
                um.TotalPeasantUnrestFactors();

                // Now do things that need the final unrest calculated
                um.UpdatePreviousGrievances();

                um.TotalNobleUnrestFactors();
                um.TotalPeasantUnrestFactors();

                um.oldNobleUnrest = um.NobleUnrest;
                um.oldPeasantUnrest = um.PeasantUnrest;
            }

            // Revolt and bandit rolls wait until every settlement has final totals, and they are
            // skipped before turn 2.
            if (GameController.CurrentTurn >= 2)
            {
                foreach (Settlement set in Settlement.Settlements)
                {
                    set.Unrest.CheckForNewRebellionsAndBandits();
                }
            }
        }

        /// <summary>
        /// After a capital move, distance to the capital changes for every settlement of the
        /// player, and the authority effect depends on that distance, so both are redone with one
        /// shared excess authority.
        /// </summary>
        public static void CapitalMoved(Player p)
        {
            int provinceNumbers = 0;
            foreach (Settlement st in Settlement.OfPlayer(p))
            {
                provinceNumbers++;
            }

            int authority = p.GetAuthority();
            int excessAuthority = authority - provinceNumbers;

            foreach (Settlement st in Settlement.OfPlayer(p))
            {
                st.Unrest.SetDistanceToCapitalFactor();
                st.Unrest.SetAuthorityEffect(excessAuthority);

                st.Unrest.TotalNobleUnrestFactors();
                st.Unrest.TotalPeasantUnrestFactors();
            }
        }
        #endregion

        /// <summary>
        /// Rounds each factor separately before summing, so 0.4 in two slots adds 0, not 1; the sum
        /// is clamped to 0..100.
        /// </summary>
        private void TotalNobleUnrestFactors()
        {
            int total = 0;

            for (int i = 0; i < (int)NobleUnrestFactors.Num; ++i)
            {
                total += Mathf.RoundToInt(NobleFactors[i]);
            }

            NobleUnrest = Utils.Clamp(total, 0, 100);
        }

        /// <summary>
        /// Peasant counterpart, with the same per-slot rounding and clamp.
        /// </summary>
        private void TotalPeasantUnrestFactors()
        {
            int total = 0;

            for (int i = 0; i < (int)PeasantUnrestFactors.Num; ++i)
            {
                total += Mathf.RoundToInt(PeasantFactors[i]);
            }

            PeasantUnrest = Utils.Clamp(total, 0, 100);
        }

        #region SetupEffectsOutAllTurn
        /// <summary>
        /// Turn rollover for one settlement. Local unrest takes a random step, per-turn slots are
        /// rebuilt and bonuses decay. The army, leader, bandit and grievance slots are zeroed for
        /// later passes of UpdateAll. Totals are not taken here.
        /// </summary>
        private void BeginUpdateForNewTurn()
        {
            // Update unrest value
            float delta = SettlementRules.NobleUnrestRandomChange;
            // NextDouble * 2 * delta - delta is uniform in [-delta, delta); with delta 2 and a
            // roll of 0.25 the step is -1, before the bias is added.
            float change = (float)Settlement.Owner.PlayerRandom.NextDouble() * 2 * delta - delta;
            change += SettlementRules.NobleUnrestBias;

            float curVal = NobleFactors[(int)NobleUnrestFactors.LocalFactors];
            float newVal = curVal + change;
            // Clamped between 0 and a difficulty maximum that depends on whether the owner is
            // human.
            newVal = Mathf.Clamp(newVal, 0, Difficulty.GetMaxNobleLocalUnrest(Settlement.Owner.IsHuman));
            NobleFactors[(int)NobleUnrestFactors.LocalFactors] = newVal;

            delta = SettlementRules.PeasantUnrestRandomChange;
            change = (float)Settlement.Owner.PlayerRandom.NextDouble() * 2 * delta - delta;
            change += SettlementRules.PeasantUnrestBias;

            curVal = PeasantFactors[(int)PeasantUnrestFactors.LocalFactors];
            newVal = curVal + change;
            newVal = Mathf.Clamp(newVal, 0, Difficulty.GetMaxPeasantLocalUnrest(Settlement.Owner.IsHuman));
            PeasantFactors[(int)PeasantUnrestFactors.LocalFactors] = newVal;

            // Fills in the distance marker left by the constructor if nothing has computed the
            // distance yet.
            if (NobleFactors[(int)NobleUnrestFactors.DistanceToCapital] == float.MaxValue)
            {
                SetDistanceToCapitalFactor();
            }

            UpdateSuppliedGoods();

            // Recruitment memory is rolled over before MilitaryService is recomputed, so the new
            // turn counts only remembered recruits.
            RememberMilitaryUnitsRecruited();
            SetUnrestFromRecruitment();

            // LaborService here counts this turn's labour plus the memory, and only afterwards is
            // this turn's labour folded into the memory.
            GetLabourThisTurn();
            SetUnrestFromLabour();
            RememberPreviousLabour();

            // The slots take the bonus before it decays, so the value set when the bonus is
            // granted is seen for one more turn.
            NobleFactors[(int)NobleUnrestFactors.NewHome] = -recentFoundationBonus;
            NobleFactors[(int)NobleUnrestFactors.RecentlyCaptured] = -recentCaptureBonus;

            PeasantFactors[(int)PeasantUnrestFactors.NewHome] = -recentFoundationBonus;

            // Do decay of recent changes
            if (recentCaptureBonus > 0)
            {
                recentCaptureBonus--;
            }

            if (recentFoundationBonus > 0)
            {
                recentFoundationBonus--;
            }

            SetEffectsForEdicts();

            SetEffectsFromPopulation();

            UpdateForEvents(false);

            // These are reset here and set again later in the turn update
            NobleFactors[(int)NobleUnrestFactors.Armies] = 0;
            NobleFactors[(int)NobleUnrestFactors.Leaders] = 0;
            NobleFactors[(int)NobleUnrestFactors.Bandits] = 0;
            NobleFactors[(int)NobleUnrestFactors.PreviousGrievances] = 0;

            PeasantFactors[(int)PeasantUnrestFactors.Armies] = 0;
            PeasantFactors[(int)PeasantUnrestFactors.Leaders] = 0;
            PeasantFactors[(int)PeasantUnrestFactors.PreviousGrievances] = 0;
        }

        /// <summary>
        /// Each edict slot is unrest minus happiness from the owner's edict set; a positive result
        /// raises unrest.
        /// </summary>
        private void SetEffectsForEdicts()
        {
            PlayerEdictSet edicts = Settlement.Owner.Edicts;

            NobleFactors[(int)NobleUnrestFactors.Edicts] = edicts.NobleUnrest - edicts.NobleHappiness;
            PeasantFactors[(int)PeasantUnrestFactors.Edicts] = edicts.PeasantUnrest - edicts.PeasantHappiness;
        }

        /// <summary>
        /// Capitals, and settlements whose owner has no capital, get 0. Otherwise the map distance
        /// is divided by a rule divisor, the nomad one when the owner has Nomadism: distance 12
        /// with a divisor of 4 gives 3.
        /// </summary>
        private void SetDistanceToCapitalFactor()
        {
            Settlement cap = Settlement.Owner.Capital;
            if (cap == null || cap == Settlement)
            {
                NobleFactors[(int)NobleUnrestFactors.DistanceToCapital] = 0;
            }
            else
            {
                int distance = Settlement.Square.Distance(cap.Square);

                float distFactor = Settlement.Owner.Capabilities.Has(CapabilityType.Nomadism) ?
                    SettlementRules.NomadDistanceToCapitalUnrestFactor :
                    SettlementRules.DistanceToCapitalUnrestFactor;

                float factor = (float)distance / distFactor;

                NobleFactors[(int)NobleUnrestFactors.DistanceToCapital] = factor;
            }
        }

        /// <summary>
        /// MilitaryService is this turn's recruits plus the remembered count, times the rule
        /// factor, rounded: 2 units at a factor of 2.5 give 5.
        /// </summary>
        private void SetUnrestFromRecruitment()
        {
            int nobleUnits = nobleUnitsRecruitedThisTurn + nobleUnitsRecruitedPreviously;
            NobleFactors[(int)NobleUnrestFactors.MilitaryService] =
                Mathf.RoundToInt(nobleUnits * SettlementRules.NobleUnrestMilitaryServiceFactor);

            int peasantUnits = peasantUnitsRecruitedThisTurn + peasantUnitsRecruitedPreviously;
            PeasantFactors[(int)PeasantUnrestFactors.MilitaryService] =
                Mathf.RoundToInt(peasantUnits * SettlementRules.PeasantUnrestMilitaryServiceFactor);
        }

        /// <summary>
        /// Re-reads the allocation itself, then applies the labour factor to this turn's labour
        /// plus the remembered labour.
        /// </summary>
        private void SetUnrestFromLabour()
        {
            GetLabourThisTurn();

            int labour = peasantLabourThisTurn + previousPeasantLabour;

            PeasantFactors[(int)PeasantUnrestFactors.LaborService] =
                Mathf.RoundToInt(labour * SettlementRules.PeasantUnrestLaborFactor);
        }

        /// <summary>
        /// Sums the population allocated to labour tasks this turn.
        /// </summary>
        private void GetLabourThisTurn()
        {
            // The allocation array is indexed by LabourTask, and only the five listed tasks count.
            short[] labourAlloc = Settlement.PopManager.GetLaborAllocation();

            int totalLabour =
                labourAlloc[(int)PopulationManager.LabourTask.FarmImprovements] +
                labourAlloc[(int)PopulationManager.LabourTask.Clearing] +
                labourAlloc[(int)PopulationManager.LabourTask.RoadConstruction] +
                labourAlloc[(int)PopulationManager.LabourTask.ExternalConstruction] +
                labourAlloc[(int)PopulationManager.LabourTask.InternalConstruction];

            peasantLabourThisTurn = totalLabour;
        }

        /// <summary>
        /// Decay of remembered military recruitment.
        /// </summary>
        private void RememberMilitaryUnitsRecruited()
        {
            // A turn without recruits lowers the memory by one, floored at zero; a turn with
            // recruits adds them. A memory of 3 becomes 2 after an idle turn, or 5 after a turn
            // with 2 recruits.
            if (nobleUnitsRecruitedThisTurn == 0)
            {
                nobleUnitsRecruitedPreviously--;
                Utils.ClampMin(ref nobleUnitsRecruitedPreviously, 0);
            }
            else
            {
                nobleUnitsRecruitedPreviously += nobleUnitsRecruitedThisTurn;
            }
            nobleUnitsRecruitedThisTurn = 0;

            if (peasantUnitsRecruitedThisTurn == 0)
            {
                peasantUnitsRecruitedPreviously--;
                Utils.ClampMin(ref peasantUnitsRecruitedPreviously, 0);
            }
            else
            {
                peasantUnitsRecruitedPreviously += peasantUnitsRecruitedThisTurn;
            }
            peasantUnitsRecruitedThisTurn = 0;
        }
        /// <summary>
        /// Decay of remembered labour.
        /// </summary>
        private void RememberPreviousLabour()
        {
            // An idle turn subtracts PeasantUnrestLaborForgottenPerTurn, floored at zero;
            // otherwise this turn's labour is added. peasantLabourThisTurn is not cleared here,
            // and the next GetLabourThisTurn call overwrites it.
            if (peasantLabourThisTurn == 0)
            {
                previousPeasantLabour -= SettlementRules.PeasantUnrestLaborForgottenPerTurn;
                Utils.ClampMin(ref previousPeasantLabour, 0);
            }
            else
            {
                previousPeasantLabour += peasantLabourThisTurn;
            }
        }

        /// <summary>
        /// When unrest falls below last turn's level, part of the drop is
        /// kept as previous grievances.
        /// </summary>
        private void UpdatePreviousGrievances()
        {
            int nobleNew = 0;
            int peasantNew = 0;

            // change is last turn's unrest minus last turn's grievance. Current unrest here
            // excludes any grievance, because the rollover zeroed that slot. If current unrest
            // falls below change, the shortfall times the decay rate becomes the new grievance: an
            // old total of 60 with a grievance of 10 gives 50, unrest of 30 now leaves -20, and a
            // decay of 0.5 adds 10.
            float change = oldNobleUnrest - oldNoblePG;
            Utils.ClampMin(ref change, 0);
            float currentPG = NobleUnrest - change;
            if (currentPG < 0)
            {
                nobleNew = Mathf.RoundToInt(-currentPG * SettlementRules.UnrestPreviousGrievencesDecay);
            }

            change = oldPeasantUnrest - oldPeasantPG;
            Utils.ClampMin(ref change, 0);
            currentPG = PeasantUnrest - change;
            if (currentPG < 0)
            {
                peasantNew = Mathf.RoundToInt(-currentPG * SettlementRules.UnrestPreviousGrievencesDecay);
            }

            NobleFactors[(int)NobleUnrestFactors.PreviousGrievances] = nobleNew;
            PeasantFactors[(int)PeasantUnrestFactors.PreviousGrievances] = peasantNew;

            // Stored so that next turn's change excludes this grievance instead of counting it as
            // underlying unrest.
            oldNoblePG = nobleNew;
            oldPeasantPG = peasantNew;
        }

        /// <summary>
        /// Population above UnrestOvercrowdingThreshold of capacity adds peasant unrest, growing
        /// linearly to the full UnrestOvercrowdingFactor at capacity: a threshold of 0.8 and 90%
        /// occupancy give 0.5 of the factor. At or below the threshold the slot is 0.
        /// </summary>
        private void SetEffectsFromPopulation()
        {
            float effect = 0;

            float popRatio = (float)Settlement.PopManager.TotalPopulation /
                Settlement.PopManager.MaxPopulation;

            if (popRatio > SettlementRules.UnrestOvercrowdingThreshold)
            {
                float factor = (popRatio - SettlementRules.UnrestOvercrowdingThreshold) /
                    (1 - SettlementRules.UnrestOvercrowdingThreshold);

                effect = factor * SettlementRules.UnrestOvercrowdingFactor;
            }

            PeasantFactors[(int)PeasantUnrestFactors.Population] = effect;
        }

        /// <summary>
        /// Negative excess sets InsufficientAuthority to the shortfall times its factor and clears
        /// both Authority slots. Otherwise the surplus lowers unrest, scaled down with distance
        /// beyond DistanceToCapitalUAuthorityFactor: with that limit at 5 and a distance of 10 the
        /// ratio is 0.5, so a surplus of 4 with a factor of 2 gives -4.
        /// </summary>
        private void SetAuthorityEffect(int excessAuthority)
        {
            if (excessAuthority < 0)
            {
                NobleFactors[(int)NobleUnrestFactors.InsufficientAuthority] =
                    (-excessAuthority) * SettlementRules.NobleUnrestInsufficientAuthorityFactor;

                NobleFactors[(int)NobleUnrestFactors.Authority] = 0;
                PeasantFactors[(int)PeasantUnrestFactors.Authority] = 0;
            }
            else
            {
                NobleFactors[(int)NobleUnrestFactors.InsufficientAuthority] = 0;

                float ratio = 1;
                if (Settlement.Owner.Capital != null)
                {
                    int dist = Settlement.Square.Distance(Settlement.Owner.Capital.Square);

                    if (dist > SettlementRules.DistanceToCapitalUAuthorityFactor)
                    {
                        ratio = SettlementRules.DistanceToCapitalUAuthorityFactor / (float)dist;
                    }
                }

                int nubFactorEffect = Mathf.RoundToInt(excessAuthority * ratio *
                    SettlementRules.NobleUnrestAuthorityFactor);

                int puFactorEffect = Mathf.RoundToInt(excessAuthority * ratio *
                    SettlementRules.PeasantUnrestAuthorityFactor);

                NobleFactors[(int)NobleUnrestFactors.Authority] = -nubFactorEffect;
                PeasantFactors[(int)PeasantUnrestFactors.Authority] = -puFactorEffect;
            }
        }

        /// <summary>
        /// Owner culture times each class's culture factor, rounded and negated, so more culture
        /// means less unrest.
        /// </summary>
        private void SetCultureEffect()
        {
            int culture = Settlement.Owner.GetCulture();

            int nubFactorEffect = Mathf.RoundToInt(culture * SettlementRules.NobleUnrestCultureFactor);
            int puFactorEffect = Mathf.RoundToInt(culture * SettlementRules.PeasantUnrestCultureFactor);

            NobleFactors[(int)NobleUnrestFactors.Culture] = -nubFactorEffect;
            PeasantFactors[(int)PeasantUnrestFactors.Culture] = -puFactorEffect;
        }

        /// <summary>
        /// Finds the settlement a stack suppresses: its garrison settlement, or else the settlement
        /// controlling its last map position. Stacks outside any controlled area are ignored.
        /// </summary>
        private static void AddArmyFactors(UnitStack st)
        {
            Settlement settlement;

            if (st.InGarrison)
            {
                settlement = st.Settlement;
            }
            else
            {
                settlement = ControlMap.ControllingSettlement(st.LastMapPos);
                if (settlement == null)
                {
                    return;
                }
            }

            if (settlement.Owner == st.Player)
            {
                // Armies only suppress unrest in their own player's settlements.
                settlement.Unrest.AddSuppresionFromArmy(st);
            }
        }

        /// <summary>
        /// Adds up per-unit suppression values, scales them by the army factors and subtracts the
        /// results from the Armies slots. It accumulates, so callers must zero those slots first,
        /// as UpdateForArmies and the rollover do.
        /// </summary>
        internal void AddSuppresionFromArmy(UnitStack st)
        {
            int totalNobleEffect = 0;
            int totalPeasantEffect = 0;

            // Check armies for suppressors
            foreach (GameUnit unit in st.Units)
            {
                totalNobleEffect += SettlementRules.GetNobleSuppressionValue(unit);

                totalPeasantEffect += SettlementRules.GetPeasantSuppressionValue(unit);
            }

            float nubFactor = SettlementRules.NobleUnrestArmyFactor * totalNobleEffect;
            float puFactor = SettlementRules.PeasantUnrestArmyFactor * totalPeasantEffect;

            NobleFactors[(int)NobleUnrestFactors.Armies] -= nubFactor;
            PeasantFactors[(int)PeasantUnrestFactors.Armies] -= puFactor;
        }

        /// <summary>
        /// A leader affects only a settlement of their own player whose area contains the leader's
        /// square.
        /// </summary>
        private static void AddLeaderFactors(Leader ld)
        {
            // Check for leader suppressors (is the leader in a settlement's area?)
            Settlement settlement = ControlMap.ControllingSettlement(ld.Square);
            if (settlement == null || settlement.Owner != ld.Player)
            {
                return;
            }

            settlement.Unrest.SetLeaderEffects(ld);
        }

        /// <summary>
        /// Keeps only the strongest leader per settlement: a slot takes the new value only when it
        /// is more negative, so leaders do not stack the way armies do.
        /// </summary>
        private void SetLeaderEffects(Leader ld)
        {
            float nobleEffect = -SettlementRules.GetNobleSuppressionValue(ld);
            float peasantEffect = -SettlementRules.GetPeasantSuppressionValue(ld);

            if (nobleEffect < NobleFactors[(int)NobleUnrestFactors.Leaders])
            {
                NobleFactors[(int)NobleUnrestFactors.Leaders] = nobleEffect;
            }

            if (peasantEffect < PeasantFactors[(int)PeasantUnrestFactors.Leaders])
            {
                PeasantFactors[(int)PeasantUnrestFactors.Leaders] = peasantEffect;
            }
        }
        #endregion

        /// <summary>
        /// Members index NobleFactors; Num must stay last because it sizes the array and bounds the
        /// totals loop.
        /// </summary>
        public enum NobleUnrestFactors
        {
            LocalFactors,
            DistanceToCapital,
            Edicts,
            InsufficientAuthority,
            MilitaryService,
            Buildings,
            Bandits,
            Culture,
            Authority,
            LuxuryItems,
            Armies,
            Leaders,
            PreviousGrievances,
            NewHome,
            RecentlyCaptured,
            Faction,
            Events,
            Num,
        }

        /// <summary>
        /// Peasant factor indices, with Num last for the same reason; compared with the noble enum,
        /// this one lacks DistanceToCapital, InsufficientAuthority, LuxuryItems and
        /// RecentlyCaptured, and adds LaborService, Population and FoodSupply.
        /// </summary>
        public enum PeasantUnrestFactors
        {
            LocalFactors,
            Edicts,
            MilitaryService,
            LaborService,
            Buildings,
            Bandits,
            Culture,
            Authority,
            Armies,
            Leaders,
            PreviousGrievances,
            Population,
            FoodSupply,
            NewHome,
            Faction,
            Events,
            Num,
        }
    }
}
