using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Sound;
using Neutronium;
using UnityEngine;

using UE = UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl {
    /// <summary>
    /// Builds, caches and serves firing sequences, sounds and facing helpers for soldier elements.
    /// Every member is static and shares one cache.
    /// </summary>
    public static class ElementHelper {
        /// <summary>
        /// Keyed by firing AnimSet ID concatenated with projectile type ID. Entries are never
        /// removed, so one path is shared by every element using the same pair.
        /// </summary>
        static Dictionary<string, ActionPath> pathCache = new Dictionary<string, ActionPath>();

        /// <summary>
        /// Firing sequence goes as follows:
        /// 0-[ FS_FaceTarget ] - The soldier turns to face it's target unit. Once they are fairly close to lined up, we proceed
        /// 1-[ FS_StartFireAction ] - This triggers and animation start. Needs to choose the right animation based on the projectile and execute it)
        ///       and the projectile must launch when the trigger time comes up
        /// 2-[ FS_WaitUntilTime ] - This waits until the animation is complete ( using the segment with 1.0 param might be fine)
        /// 3-[ FS_WaitForUnit ] - loop waiting for the firing unit to be available to fire (while these steps are
        ///     blocked the soldier unit maybe doing something else)
        /// 4-[ FS_Wait ] - the soldier units wait until the fire delay expires
        /// 5-[ FS_GotoStep ]  - the soldier jumps back up to step 0
        ///
        /// Other steps:
        /// FS_WaitRandom -- Wait until a random time has been selected from param1 -- Used for when units are firing without a delay, to randomise them
        ///
        /// </summary>
        public static ActionPath GetFiringSequenceForElement(UnitType.Element el, ProjectileType pt) {
            // Only the Firing configuration's anim set is used for the key, so elements with
            // different soldiers but the same anim set share one path.
            AnimSet firingAnimSet = el.Soldier.GetAnimSet(SoldierModel.Configuration.Firing);

            // Execution continues after logging, so a null anim set still throws on the ID access
            // below.
            if (firingAnimSet == null) {
                MyDebug.Error("No firing AnimSet " + el.ToString() + " " + pt.ToString());
            }

            // Plain string concatenation, so two different ID pairs that join to the same text
            // would share one cached path.
            string key = firingAnimSet.ID + pt.ID;

            ActionPath p = null;

            // A cache hit returns the shared instance, and callers must not mutate it.
            if ( pathCache.TryGetValue(key, out p)) {
                return p;
            }

            p = CreateFiringSequence(firingAnimSet, pt);
            // Add rather than indexer is fine here because the miss was just checked; concurrent
            // callers are not guarded.
            pathCache.Add(key, p);

            return p;
        }

        static ActionPath CreateFiringSequence(AnimSet animSet, ProjectileType pt) {
            // Dispatch is by the projectile's name string, and an unknown name logs then falls
            // back to the bow sequence.
            switch (pt.FireSequenceName) {
                case "Bow":
                    return MakeBowFiringSequence(animSet, pt);
                case "Crossbow":
                    return MakeCrossBowFiringSequence(animSet, pt);
                case "RepCrossbow":
                    return MakeRepCrossBowFiringSequence(animSet, pt);
                default:
                    MyDebug.Error("Soldiers", "Unknown firing sequence name " + pt.FireSequenceName);
                    return MakeBowFiringSequence(animSet, pt);
            }
        }

        /// <summary>
        /// Sequence: face, hold the first fire frame, then per shot fire and wait, then a reload
        /// start, NumReloadLoops reload loops and a reload end, then loop back to step 2.
        /// </summary>
        static ActionPath MakeRepCrossBowFiringSequence(AnimSet animSet, ProjectileType pt) {
            // Falls back to the level variant when the plain animation slot is empty. aimAnim is
            // chosen but not read in this sequence.
            CoreAnimation aimAnim = animSet.Animations[(int)AnimSet.AnimAction.Aim];

            if (aimAnim == null) {
                aimAnim = animSet.Animations[(int)AnimSet.AnimAction.AimLevel];
            }

            CoreAnimation fireAnim = animSet.Animations[(int)AnimSet.AnimAction.Fire];

            if (fireAnim == null) {
                fireAnim = animSet.Animations[(int)AnimSet.AnimAction.FireLevel];
            }

            // Progress fraction (0..1) at which the projectile is fired. Example: trigger at 0.3s
            // in a 1.2s animation gives 0.25. The default of 0.1 applies when no trigger is
            // defined.
            float triggerProg = 0.1f;

            if (fireAnim.NumTriggerTimes > 0) {
                // Trigger index 1 is used, so animations need at least two triggers for this to
                // read a real time; only NumTriggerTimes > 0 is checked.
                triggerProg = fireAnim.GetTriggerTime(1) / fireAnim.Duration;
            }

            // Caps the fraction at 1 so a trigger after the animation end cannot make the wait
            // unreachable.
            Neutronium.Utils.ClampMax(ref triggerProg, 1f);

            // Capacity estimate. For 3 shots it is 3*5+10 = 25, plus 2 per reload loop; each loop
            // adds exactly two segments.
            int totalSegments = pt.NumShots == 1 ? 15 : pt.NumShots * 5 + 10;
            //add in the loops
            totalSegments += pt.NumReloadLoops * 2;

            ActionPath ap = new ActionPath(totalSegments);

            // Segment indices: 0 face, 1 first frame, 2 wait for unit, 3 fire delay, 4 random
            // wait; the final GotoStep 2 depends on this order.
            ap.AddFiringSegment(ActionPath.SegmentType.FS_FaceTarget);
            // we need the projectile allocating and completing before anything else
            ap.AddFiringSegment(ActionPath.SegmentType.FS_FireActionFirstFrame);
            // Waits until the firing point is clear so that it won't immediately stop and fire
            // when the target moves into place
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitForUnit);
            // wait for the fire delay
            ap.AddFiringSegment(ActionPath.SegmentType.FS_Wait, pt.FireDelay);
            // wait such that they don't fire at the same instance.
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitRandom, 1);

            // shoot once for each shot
            for (int i = 0; i < pt.NumShots; i++) {
                ap.AddFiringSegment(ActionPath.SegmentType.FS_StartFireAction);
                ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, triggerProg);
                ap.AddFiringSegment(ActionPath.SegmentType.FS_CreateProjectile);
                ap.AddFiringSegment(ActionPath.SegmentType.FS_FireProjectile);
                // wait for it to complete
                ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, 1);
            }
            
            // The reload start, loops and end are each followed by a full-completion wait so the
            // next animation does not cut the previous one.
            ap.AddFiringSegment(ActionPath.SegmentType.FS_StartReloadAction);
            // wait for it to complete
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, 1);

            for (int i = 0; i < pt.NumReloadLoops; i++) {
                ap.AddFiringSegment(ActionPath.SegmentType.FS_StartReloadLoopAction);
                // wait for it to complete
                ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, 1);
            }
            
            ap.AddFiringSegment(ActionPath.SegmentType.FS_StartReloadEndAction);
            // wait for it to complete
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, 1);

            // return to the start of the firing sequence
            ap.AddFiringSegment(ActionPath.SegmentType.FS_GotoStep, 2);

            return ap;
        }

        /// <summary>
        /// Sequence: face, hold the first fire frame, wait for unit and delay, fire NumShots times,
        /// reload, wait again, then loop to step 5, skipping the facing and first-frame steps.
        /// </summary>
        static ActionPath MakeCrossBowFiringSequence(AnimSet animSet, ProjectileType pt) {
            CoreAnimation aimAnim = animSet.Animations[(int)AnimSet.AnimAction.Aim];

            if (aimAnim == null) {
                aimAnim = animSet.Animations[(int)AnimSet.AnimAction.AimLevel];
            }

            CoreAnimation fireAnim = animSet.Animations[(int)AnimSet.AnimAction.Fire];

            if (fireAnim == null) {
                fireAnim = animSet.Animations[(int)AnimSet.AnimAction.FireLevel];
            }

            // Capacity estimate: 16 for a single shot, or NumShots*5+11, e.g. 2 shots give 21.
            int totalSegments = pt.NumShots == 1 ? 16 : pt.NumShots * 5 + 11;

            ActionPath ap = new ActionPath(totalSegments);

            ap.AddFiringSegment(ActionPath.SegmentType.FS_FaceTarget);

            // we need the projectile allocating and completing before anything else
            float triggerProg = 0.1f;

            // Same trigger fraction as the repeating crossbow: trigger 1 over duration, defaulting
            // to 0.1.
            if (fireAnim.NumTriggerTimes > 0) {
                triggerProg = fireAnim.GetTriggerTime(1) / fireAnim.Duration;
            }

            Neutronium.Utils.ClampMax(ref triggerProg, 1f);

            ap.AddFiringSegment(ActionPath.SegmentType.FS_FireActionFirstFrame);
            // Waits until the firing point is clear so that it won't immediately stop and fire
            // when the target moves into place
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitForUnit);
            // wait for the fire delay
            ap.AddFiringSegment(ActionPath.SegmentType.FS_Wait, pt.FireDelay);
            // wait such that they don't fire at the same instance.
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitRandom, 1);

            // Both branches add the same five segments per shot; the single-shot branch is just
            // the loop with one pass.
            if (pt.NumShots == 1) {
                //just do one firing animation
                ap.AddFiringSegment(ActionPath.SegmentType.FS_StartFireAction);
                // as it fires it will start the aiming and reloading animations, which should be simultaneously firing the projectile
                // but only if the reload aiming part of the animation is complete
                ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, triggerProg);
                ap.AddFiringSegment(ActionPath.SegmentType.FS_CreateProjectile);
                ap.AddFiringSegment(ActionPath.SegmentType.FS_FireProjectile);
                // wait for it to complete
                ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, 1);
            }
            else {
                // multishot so we want to do the firing animation a time for each shot
                for (int i = 0; i < pt.NumShots; i++) {
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_StartFireAction);
                    // as it fires it will start the aiming and reloading animations, which should be simultaneously firing the projectile
                    // but only if the reload aiming part of the animation is complete
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, triggerProg);
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_CreateProjectile);
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_FireProjectile);
                    // wait for it to complete
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, 1);
                }
            }

            // reload
            ap.AddFiringSegment(ActionPath.SegmentType.FS_StartReloadAction);
            // wait until the reloading is done
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, 1);

            // wait for the unit to become clear to fire
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitForUnit);
            // wait for the fire delay again
            ap.AddFiringSegment(ActionPath.SegmentType.FS_Wait, pt.FireDelay);
            // wait such that they don't fire at the same instance.
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitRandom, 1);

            // return to the start of the firing sequence
            ap.AddFiringSegment(ActionPath.SegmentType.FS_GotoStep, 5);

            return ap;
        }

        /// <summary>
        /// Sequence: face, then a reload (draw) that creates the projectile partway, wait for unit
        /// and delay, fire, then loop to step 1 so each cycle re-draws before firing.
        /// </summary>
        static ActionPath MakeBowFiringSequence(AnimSet animSet, ProjectileType pt) {
            CoreAnimation aimAnim = animSet.Animations[(int)AnimSet.AnimAction.Aim];

            if (aimAnim == null) {
                aimAnim = animSet.Animations[(int)AnimSet.AnimAction.AimLevel];
            }

            CoreAnimation fireAnim = animSet.Animations[(int)AnimSet.AnimAction.Fire];

            if (fireAnim == null) {
                fireAnim = animSet.Animations[(int)AnimSet.AnimAction.FireLevel];
            }

            // Capacity estimate: 14 for one shot, or NumShots*6+10, e.g. 2 shots give 22.
            int totalSegments = pt.NumShots == 1 ? 14 : pt.NumShots * 6 + 10;

            // figure out where the projectile is fired
            float aimProg = 0.75f;
            // aimProg is where the draw creates the projectile (default 0.75), and fireProg is
            // where the release happens (default 0.1). Both come from trigger index 1 over the
            // animation duration.
            float fireProg = 0.1f;

            if (aimAnim.NumTriggerTimes > 0) {
                aimProg = aimAnim.GetTriggerTime(1) / aimAnim.Duration;
            }

            if (fireAnim.NumTriggerTimes > 0) {
                fireProg = fireAnim.GetTriggerTime(1) / fireAnim.Duration;
            }

            Neutronium.Utils.ClampMax(ref aimProg, 1f);
            Neutronium.Utils.ClampMax(ref fireProg, 1f);

            ActionPath ap = new ActionPath(totalSegments);

            ap.AddFiringSegment(ActionPath.SegmentType.FS_FaceTarget);

            ap.AddFiringSegment(ActionPath.SegmentType.FS_StartReloadAction);

            // we need the projectile allocating and completing before anything else
            // For Bows, we "pre-charge" the bow during this first part, and the projectile is still flying
            // as the actor returns to fire it again
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, aimProg);
            // The projectile is created during the draw, so it already exists when the single-shot
            // fire step runs.
            ap.AddFiringSegment(ActionPath.SegmentType.FS_CreateProjectile);
            // Effects are switched on early so the nocked arrow shows before release.
            ap.AddFiringSegment(ActionPath.SegmentType.FS_EnableProjectileEffects);
            // wait until the animation is done. Don't want to misfire.
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, 1f);

            // Waits until the firing point is clear so that it won't immediately stop and fire
            // when the target moves into place
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitForUnit);
            // wait for the fire delay
            ap.AddFiringSegment(ActionPath.SegmentType.FS_Wait, pt.FireDelay);
            // wait such that they don't fire at the same instance.
            ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitRandom, 1);

            if (pt.NumShots == 1) {
                //just do one firing animation
                ap.AddFiringSegment(ActionPath.SegmentType.FS_StartFireAction);
                ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, fireProg);
                ap.AddFiringSegment(ActionPath.SegmentType.FS_FireProjectile);
                ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, 1);
            }
            else {
                //multi shot, so we want to do these loops, without the reaiming and reloading
                for (int i = 0; i < pt.NumShots; i++) {
                    //as it fires it will start the aiming and reloading animations, which should be simultaneously firing the projectile
                    //but only if the reload aiming part of the animation is complete
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_StartFireAction);
                    // In multishot, creation does nothing if a projectile still exists;
                    // FireProjectile clears it after launch, so each later pass allocates a new
                    // one.
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_CreateProjectile);
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_EnableProjectileEffects);
                    // wait for the firing point of the animation
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, fireProg);
                    // Fire the projectile.
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_FireProjectile);
                    // Waiting for full completion stops the next shot's animation from starting
                    // mid-release.
                    ap.AddFiringSegment(ActionPath.SegmentType.FS_WaitUntilTime, 1f);
                }
            }

            // Jump back up to the start, not back to the firing animation... for continuous aiming
            ap.AddFiringSegment(ActionPath.SegmentType.FS_GotoStep, 1);

            return ap;
        }

        /// <summary>
        /// Plays the animation's sound at the avatar position. Sprite avatars and missing avatars
        /// are silent.
        /// </summary>
        public static void PlaySoundForAnim(Avatars.AvatarBase avatar, CoreAnimation chosenAnim) {

            if ( avatar == null || avatar.IsSprite ) {
                return;
            }

            // chosenAnim must be non-null; only its SoundSet may be null.
            if ( chosenAnim.SoundSet != null ) {
                if ( chosenAnim.NumTriggerTimes > 0 ) {
                    // The delay is trigger 1's time in the animation, so the sound lines up with
                    // the same event the firing steps use.
                    SoundSet.PlayDelayed(chosenAnim.SoundSet, avatar.Pos, chosenAnim.GetTriggerTime(1), 1f);
                }
                else {
                    SoundSet.Play(chosenAnim.SoundSet, avatar.Pos);
                }
            }
        }

        internal static void PlayDeathSound( ElementController el, float delay ) {
            if ( el.Avatar == null ) {
                return;
            }
            // Falls back to the shared "DeathCry" set when the element defines no destruction
            // sound.
            string dS = el.Element.DestructionSound ?? "DeathCry";
            SoundSet.PlayDelayed(dS, el.Pos3, delay, 1f);
        }

        /// <summary>
        /// Classifies the attack by the angle between the defender's facing and the attacker.
        /// Within ±75° is front, beyond ±125° is rear, and between them the sign picks left or
        /// right.
        /// </summary>
        internal static DirBits GetAttackDirectionRelativeToDefender(ElementController attacker, ElementController defender) {
            Vector2 attackDir = defender.Position - attacker.Position;

            // attackDir points from attacker to defender, so the facing is reversed below to point
            // back at the attacker.
            float idealFacing = GameUtils.Vec2ToFacing(attackDir);
            float actualFacing = GameUtils.AdjustFacing(idealFacing, -defender.Facing);
            actualFacing = GameUtils.ReverseFacing(actualFacing);

            // Wraps into -180..180 so that Abs gives the deviation either side. Example: 300°
            // becomes -60°, which is front.
            if (actualFacing > 180f) {
                actualFacing -= 360f;
            }

            if (actualFacing < -180f) {
                actualFacing += 360f;
            }

            float actualAngle = Mathf.Abs(actualFacing);

            if (actualAngle < 75f) {
                return DirBits.Front;
            }

            if (actualAngle > 125f) {
                return DirBits.Rear;
            }

            // Negative angles are taken as the defender's left, following the sign convention of
            // GameUtils facings.
            if (actualFacing < 0f) {
                return DirBits.Left;
            }

            return DirBits.Right;
        }

        /// <summary>
        /// Maps an action to the soldier configuration whose animations it uses. Num means no
        /// special configuration.
        /// </summary>
        public static SoldierModel.Configuration SpecialConfigForAction(ElementAction ac) {
            switch (ac) {
                case ElementAction.Fight:
                case ElementAction.BlockedFromCombat:
                case ElementAction.FallingBack:
                    return SoldierModel.Configuration.Melee;
                case ElementAction.Firing:
                    return SoldierModel.Configuration.Firing;
                case ElementAction.Reloading:
                    return SoldierModel.Configuration.Reloading;
                default:
                    return SoldierModel.Configuration.Num;
            }
        }

        /// <summary>
        /// These actions animate with the default configuration rather than a special one.
        /// </summary>
        public static bool UseDefaultActionForConfig(ElementAction ac) {
            return ac == ElementAction.Flee || ac == ElementAction.ActionPath || ac == ElementAction.Idle;
        }

        /// <summary>
        /// Despite its name, this steps down from the requested speed (Charge, Run, Jog, Walk)
        /// until the first actor's anim set can do one. Only Actors[0] is checked.
        /// </summary>
        public static AnimSet.AnimAction GetFasterSpeedUpTo(UnitType.Element el, AnimSet.AnimAction speed, SoldierModel.Configuration config) {
            AnimSet.AnimAction oldspeed = speed;

            while (true) {
                if (el.Actors[0].GetAnimSet(config).CanDo(speed)) {
                    return speed;
                }

                if (speed == AnimSet.AnimAction.Charge) {
                    speed = AnimSet.AnimAction.Run;
                }
                else if (speed == AnimSet.AnimAction.Run) {
                    speed = AnimSet.AnimAction.Jog;
                }
                else if (speed == AnimSet.AnimAction.Jog) {
                    speed = AnimSet.AnimAction.Walk;
                }
                else {
                    // At Walk or any unlisted speed, the result depends on whether Jog can be
                    // done: Walk is returned if so, otherwise the originally requested speed.
                    if (el.Actors[0].GetAnimSet(config).CanDo(AnimSet.AnimAction.Jog)) {
                        return speed;
                    }

                    return oldspeed;
                }
            }
        }
    }
}
