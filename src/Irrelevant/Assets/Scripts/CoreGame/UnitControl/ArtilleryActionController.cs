/*
 * Drives artillery units: the constructor splits a unit's live elements into engines, each with
 * the crew standing at formation slots around it, plus leftover spare elements, and the controller
 * forwards fire, stop, death and update calls to its engines. Each engine runs a firing sequence,
 * an array of small segments (animate, wait frames, create, attach, launch, loop) that
 * ProcessFiringSequence works through one logic update at a time. Sequences are built once per
 * unit type and ammo pair and kept in a static cache shared by all engines. Targets live on the
 * controller, so BeginFiring or BeginFiringAtBuilding must run before an engine can choose ammo,
 * aim or launch. An engine whose launch finds no usable angle reports back, and the unit is told
 * to shoot at nothing once no engine can fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.Avatars;
using UnityEngine;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Environment.Effects;
using Irrelevant.Assets.Scripts.Animation;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using static Irrelevant.Assets.Scripts.Animation.AnimSet;
using Irrelevant.Assets.Scripts.CoreTypes;


namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    partial class ArtilleryActionController : SpecialUnitControllerBase
    {
        
        /// <summary>
        /// One Engine per live artillery-engine element, in the order the constructor finds them;
        /// every controller call is forwarded through this list.
        /// </summary>
        List<Engine> engines = new List<Engine>();
        /// <summary>
        /// Live elements that ended up neither an engine nor any engine's crew.
        /// </summary>
        List<ElementController> spareCrew = new List<ElementController>();
        /// <summary>
        /// Grid handed to every projectile the engines allocate; set by both BeginFiring methods.
        /// </summary>
        private SoldierGridManager soldierGrid;
        /// <summary>
        /// Read by the engines when choosing ammo and aiming; whenever both targets are set, the
        /// unit target takes precedence over TargetObject.
        /// </summary>
        private GameUnit TargetUnit;
        private GameUnit ParentUnit;
        private BuildingCollisionObject TargetObject;


        /// <summary>
        /// Crew are matched by formation slot: bf.GetCrewOffsets gives slot indices around an
        /// engine, and any live, unclaimed element whose bf.GetIndex slot equals one of them joins
        /// that engine's crew. Crew order follows gu.LiveElements(), not the order of the offsets,
        /// and that order fixes which member a sequence's crew number means (1 is Crew[0], who
        /// holds the round in hand).
        /// </summary>
        public ArtilleryActionController(GameUnit gu, MultiBlockFormation bf)
        {
            this.ParentUnit = gu;
            // Indexed by overall element index; marks engines and crew already claimed, so a
            // claimed crew member joins only one engine.
            bool[] markedAsEngines = new bool[gu.Elements.Length];
            UnitType ut = gu.UnitType;

            // Only unit-type entries of type ArtilleryEngine produce engines; i also selects the
            // live elements of that entry.
            for (int i = 0; i < ut.Elements.Count; i++)
            {
                UnitType.Element u = ut.Elements[i];

                if (u.Type == UnitType.ElementType.ArtilleryEngine)
                {
                    foreach (ElementController ec in gu.LiveElements(i))
                    {
                        int enaindex = gu.GetOverallElementIndex(ec);
                        markedAsEngines[enaindex] = true;
                        int[] crewOffsets = bf.GetCrewOffsets(ec.FormationRow, ec.FormationColumn);
                        List<ElementController> crew = new List<ElementController>();
                        foreach (ElementController crewEc in gu.LiveElements())
                        {
                            if (markedAsEngines[gu.GetOverallElementIndex(crewEc)])
                                continue;
                            int cindex = bf.GetIndex(crewEc.FormationRow, crewEc.FormationColumn);
                            // An element joins on the first offset it matches and is then marked,
                            // so later engines cannot claim it.
                            for (int j = 0; j < crewOffsets.Length; j++)
                            {
                                if (crewOffsets[j] == cindex)
                                {
                                    crew.Add(crewEc);
                                    markedAsEngines[gu.GetOverallElementIndex(crewEc)] = true;
                                    break;
                                }
                            }
                        }

                        Engine e = new Engine(this, ec, crew);
                        engines.Add(e);
                        MyDebug.Info("Units", "Engine Created " + gu.GetOverallElementIndex(ec));
                        // Debug output only: logs each offset with the Firing anim set ID of the
                        // crew member at the same list position, or None where the crew list is
                        // shorter.
                        string crewOffsetsDebug = "Crew offsets ";
                        for (int j = 0; j < crewOffsets.Length; j++)
                        {
                            if (j < crew.Count)
                            {
                                crewOffsetsDebug += " " + crewOffsets[j] + " "
                                    + crew[j].Element.Actors[0]
                                        .GetAnimSet(SoldierModel.Configuration.Firing).ID + ":";
                            }
                            else
                                crewOffsetsDebug += " " +  crewOffsets[j] + " None :";
                        }
                        MyDebug.Info("Units", crewOffsetsDebug);

                    }

                }

            }

            // Whatever is still unmarked after every engine took its crew becomes spare crew.
            foreach (ElementController ec in gu.LiveElements())
            {
                if (!markedAsEngines[gu.GetOverallElementIndex(ec)])
                    this.spareCrew.Add(ec);
            }
        }

        /// <summary>
        /// Engines with no sequence set do nothing on their update.
        /// </summary>
        public override void Update()
        {
            foreach (Engine e in engines)
            {
                e.Update();
            }

        }

        /// <summary>
        /// Forwards to each engine, whose GraphicUpdate body is empty.
        /// </summary>
        public override void GraphicUpdate(float deltaTime)
        {
            foreach (Engine e in engines)
            {
                e.GraphicUpdate(deltaTime);
            }
        }

        /// <summary>
        /// TargetObject is left as it was, but engines check TargetUnit first, so the unit target
        /// wins. Engines that are out of action are skipped.
        /// </summary>
        public override void BeginFiring(GameUnit target, SoldierGridManager grid)
        {
            this.soldierGrid = grid;
            this.TargetUnit = target;
            foreach (Engine e in engines)
            {
                if (!e.OutOfAction)
                   e.BeginFiring();
            }
        }

        /// <summary>
        /// TargetUnit is cleared here, so the engines aim at the building rather than a unit target
        /// set earlier.
        /// </summary>
        public override void BeginFiringAtBuilding(BuildingCollisionObject target, SoldierGridManager grid)
        {
            this.soldierGrid = grid;
            this.TargetUnit = null;
            this.TargetObject = target;
            foreach (Engine e in engines)
            {
                // Out-of-action engines are skipped here, as in BeginFiring.
                if (!e.OutOfAction)
                    e.BeginFiring();
            }
        }

        /// <summary>
        /// A request only: each active engine stops when its sequence next reaches a
        /// CheckOrderedToStop segment.
        /// </summary>
        public override void StopFiring()
        {
            foreach (Engine e in engines)
            {
                if (!e.OutOfAction)
                    e.StopFiring();
            }
        }

        /// <summary>
        /// Only engines whose engine element or crew includes el are told; a spare crew death
        /// changes nothing here.
        /// </summary>
        public override void NotifyElementDied(ElementController el)
        {
            foreach (Engine e in engines)
            {
                if (e.ControllsElement(el))
                    e.NotifyElementDied(el);
            }
        }

        /// <summary>
        /// Called by an engine whose launch found no usable angle. That engine stops at once,
        /// freeing its unlaunched round; the unit is told to shoot at nothing only when every
        /// engine is out of range or arc or out of action. Example: with two engines, if the other
        /// is still able to fire, the unit keeps shooting with it.
        /// </summary>
        private void NotifyEngineOutOfRangeOrArc(Engine eng)
        {
           bool outOfRange = true;
            eng.StopFiringImmediately();

                foreach (Engine e in engines)
                {
                    outOfRange=outOfRange&&(e.OutOfRangeOrArc||e.OutOfAction);
                }
            if (outOfRange)
                ParentUnit.ShootAt(null);
            
        }


        private partial class Engine
        {
            /// <summary>
            /// One step of a firing sequence. Param depends on Action: for BeginFire and
            /// BeginReload it picks who animates (-1 engine and all crew, 0 engine only, k above 0
            /// Crew[k-1]); for WaitTime it is a frame count; for Goto the target segment index;
            /// ProcessFiringSequence does not read it for the Create segments.
            /// </summary>
            class FiringSegment
            {
                public SegmentAction Action;
                public int Param;

                public FiringSegment(SegmentAction ac, int param)
                {
                    this.Action = ac;
                    this.Param = param;
                }

                /// <summary>
                /// Param -1 means the engine and all crew for the animation segments.
                /// </summary>
                public FiringSegment(SegmentAction ac)
                {
                    this.Action = ac;
                    this.Param = -1;
                }
            }

            /// <summary>
            /// Segments that can pause the sequence are WaitTime, WaitUntilAllDone,
            /// CheckOrderedToStop (when a stop was requested) and LaunchProjectile (when launching
            /// ended the sequence); all others run and advance within the same update.
            /// </summary>
            enum SegmentAction
            {
                BeginReload,
                WaitTime,
                CreateProjectileInHand,
                CreateProjectileOnEngine,
                AttachProjectileToEngine,
                WaitUntilAllDone,
                BeginFire,
                LaunchProjectile,
                Goto,
                CheckOrderedToStop,
                EnableProjectileEffects
            }

            enum EnginePhase
            {
                Idle,
                Firing,

            }

            /// <summary>
            /// Idle after BeginIdle, Firing after BeginFiring; StopFiringImmediately reads it to
            /// skip BeginIdle when already idle.
            /// </summary>
            EnginePhase CurrentPhase;
            ElementController EngineElement;
            /// <summary>
            /// Order comes from the constructor and is what sequence crew numbers index into.
            /// </summary>
            ElementController[] Crew;
            /// <summary>
            /// Cached array from GetOrCreateFiringSequence, shared with other engines; null means
            /// nothing runs, and the next BeginFiring restarts from segment 0.
            /// </summary>
            FiringSegment[] firingSequence;
            ArtilleryActionController parentController;
            int currentFiringSegment;
            /// <summary>
            /// Logic frame at which the current WaitTime ends; only set when a WaitTime segment is
            /// entered.
            /// </summary>
            int waitUntilTime = Int32.MaxValue;
            /// <summary>
            /// Set when the engine or one of its crew dies; no code here clears it, and the
            /// controller skips such engines.
            /// </summary>
            public bool OutOfAction = false;
            /// <summary>
            /// Set when a launch found no usable angle; cleared by BeginFiring.
            /// </summary>
            public bool OutOfRangeOrArc = false;
            /// <summary>
            /// Round held in hand or on the engine between its Create segment and its launch; null
            /// otherwise.
            /// </summary>
            Projectile projectile;
            /// <summary>
            /// Tell PositionProjectile where to place the held round; the sequence segments set at
            /// most one of them, and both are false after launch.
            /// </summary>
            bool attachToCrew = false;
            bool attachToEngine = false;
            /// <summary>
            /// Stop request, acted on only at CheckOrderedToStop segments.
            /// </summary>
            bool stopFiringNicely = false;
            /// <summary>
            /// Bone on the engine avatar where a mounted round sits and that orients the launch
            /// effect, taken from the projectile data.
            /// </summary>
            string engineMissileBoneName;
            ProjectileType projectileData;

            /// <summary>
            /// The crew list is copied to an array, so later changes to the caller's list do not
            /// reach the engine.
            /// </summary>
            public Engine(ArtilleryActionController parent, ElementController engine, List<ElementController> crew)
            {
                this.parentController = parent;
                this.EngineElement = engine;
                this.Crew = crew.ToArray();
                this.engineMissileBoneName = this.EngineElement.Element.Projectile.AttachBoneName;
            }


            public void Update()
            {
                if (firingSequence != null)
                    ProcessFiringSequence();
            }

            public void GraphicUpdate(float deltaTime)
            {

            }

            /// <summary>
            /// Ammo is chosen afresh on every call: by the target unit, else by the building's
            /// initial hit points and burnability, else the first ammo choice. The sequence
            /// restarts at segment 0 only when none is running or the ammo changed; otherwise it
            /// carries on from its current segment, and a pending nice stop that has not yet
            /// reached a checkpoint is cancelled by clearing stopFiringNicely.
            /// </summary>
            public void BeginFiring()
            {
                this.CurrentPhase = EnginePhase.Firing;
                ProjectileType pt ;
                if (parentController.TargetUnit != null)
                    pt = ProjectileManager.ChooseAmmo(parentController.ParentUnit.CreatingPlayer, EngineElement.Element.Projectile, parentController.TargetUnit);
                else if (parentController.TargetObject != null)
                    pt = ProjectileManager.ChooseAmmo(parentController.ParentUnit.CreatingPlayer, EngineElement.Element.Projectile, 
                        parentController.TargetObject.InitialHitPoints,parentController.TargetObject.Burnable);
                else
                    pt = EngineElement.Element.Projectile.AmmoChoices[0];
                OutOfRangeOrArc = false;
                if ((firingSequence == null) || (pt != projectileData))
                {
                    projectileData = pt;
                    firingSequence = GetOrCreateFiringSequence(parentController.ParentUnit.UnitType, pt);
                    currentFiringSegment = 0;
                }
                stopFiringNicely = false;
            }

            /// <summary>
            /// Cache keyed by unit type ID followed by projectile type ID, shared by every engine;
            /// entries are never removed, so the arrays must not be changed once built.
            /// </summary>
            static Dictionary<string, FiringSegment[]> firingSequences = new Dictionary<string, FiringSegment[]>();

            public void StopFiring()
            {
                stopFiringNicely = true;
            }

            /// <summary>
            /// Frees any round not yet launched, clears engine and crew actions if firing, and
            /// drops the sequence so Update stops running it.
            /// </summary>
            public void StopFiringImmediately()
            {
                if (projectile != null)
                {
                    ProjectileManager.Free(projectile);
                    projectile = null;
                }
                if (CurrentPhase != EnginePhase.Idle)
                    BeginIdle();
                firingSequence = null;

            }

            public bool ControllsElement(ElementController el)
            {
                if (EngineElement == el)
                    return true;
                return Array.IndexOf(Crew, el) != -1;
            }

            /// <summary>
            /// crewID -1 animates the engine and every crew member, 0 the engine only, k above 0
            /// just Crew[k-1]. The engine always plays Reload once; a crew member plays Reload once
            /// if its reloading anim set has it, else loops WaitReload if that exists, else does
            /// nothing.
            /// </summary>
            private void PlayReloadAnims(int crewID)
            {
                if (crewID == -1 || crewID == 0)
                {
                    EngineElement.StartInPlaceAction(AnimAction.Reload, AnimMode.Once, ElementAction.Reloading, true);
                }
                if (crewID == -1)
                {
                    foreach (ElementController ec in Crew)
                    {
                        if (ec.Element.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).CanDo(AnimAction.Reload))
                            ec.StartInPlaceAction(AnimAction.Reload, AnimMode.Once, ElementAction.Reloading, true);
                        else if (ec.Element.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).CanDo(AnimAction.WaitReload))
                            ec.StartInPlaceAction(AnimAction.WaitReload, AnimMode.Loop, ElementAction.Wait, false);
                    }

                }
                else if (crewID != 0)
                {
                    ElementController ec = Crew[crewID - 1];
                    if (ec.Element.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).CanDo(AnimAction.Reload))
                        ec.StartInPlaceAction(AnimAction.Reload, AnimMode.Once, ElementAction.Reloading, true);
                    else if (ec.Element.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).CanDo(AnimAction.WaitReload)) 
                        ec.StartInPlaceAction(AnimAction.WaitReload, AnimMode.Loop, ElementAction.Wait, false);
                }
            }

            /// <summary>
            /// Same crewID mapping as PlayReloadAnims, but every chosen element plays Fire once
            /// with no capability check.
            /// </summary>
            private void PlayFireAnims(int crewID)
            {
                if (crewID == -1 || crewID == 0)
                {
                    EngineElement.StartInPlaceAction(AnimAction.Fire, AnimMode.Once, ElementAction.Firing, true);
                }
                if (crewID == -1)
                {
                    foreach (ElementController ec in Crew)
                    {
                        ec.StartInPlaceAction(AnimAction.Fire, AnimMode.Once, ElementAction.Firing, true);
                    }
                }
                else if (crewID > 0)
                {
                    ElementController ec = Crew[crewID - 1];
                    ec.StartInPlaceAction(AnimAction.Fire, AnimMode.Once, ElementAction.Firing, true);
                }
            }

            /// <summary>
            /// Any death among the engine or its crew stops firing at once and puts the engine out
            /// of action. When a crew member died while the engine stands, allDead is true when
            /// some crew member is still alive, so the engine itself dies only when none is, at the
            /// killed element's position and with a death sound.
            /// </summary>
            public void NotifyElementDied(ElementController el)
            {
                StopFiringImmediately();
                OutOfAction = true;
                if (el != EngineElement && EngineElement.Alive)
                {
                    bool allDead = Array.Exists(Crew, x => x.Alive);
                    if (!allDead)
                    {
                        EngineElement.BeginDyingImmediately(el.Pos3, true);
                        ElementHelper.PlayDeathSound(EngineElement, 0);
                    }
                }
            }
            

            /// <summary>
            /// Clears current actions on the engine and every crew member and marks the engine
            /// idle.
            /// </summary>
            private void BeginIdle()
            {
                EngineElement.ClearAction();
                foreach (ElementController ec in Crew)
                {
                    ec.ClearAction();
                }
                CurrentPhase = EnginePhase.Idle;
            }

            /// <summary>
            /// True once neither the engine nor any crew member is still moving logically;
            /// WaitUntilAllDone pauses until then.
            /// </summary>
            private bool AllFinished()
            {
                if (this.EngineElement.StillMovingLogically)
                    return false;
                foreach (ElementController ec in Crew)
                {
                    if (ec.StillMovingLogically)
                        return false;
                }
                return true;
            }

            /// <summary>
            /// With a target set, fires the held round from the computed position and direction and
            /// plays any launch effect on a non-sprite engine avatar, rotated to the missile bone.
            /// A false result from CalculateFiringData is treated as out of range or arc. With no
            /// target the round is freed.
            /// </summary>
            private void LaunchProjectile()
            {
                // The round leaves the engine, so PositionProjectile no longer places it.
                attachToEngine = false;
                if (parentController.TargetUnit != null || parentController.TargetObject != null)
                {
                    Vector3 launchPos, dir;
                    bool angleOK = CalculateFiringData(out launchPos, out dir);
                    if (angleOK)
                    {
                        projectile.Launch(launchPos, dir);
                        // The engine no longer holds this round; the next Create segment allocates
                        // a new one.
                        projectile = null;
                        if (projectileData.LaunchEffectPrefabName != null 
                            && EngineElement.Avatar!=null)
                        {

                            SoldierAvatar sa = EngineElement.Avatar as SoldierAvatar;
                            if (!sa.IsSprite)
                            {
                                Quaternion rotation = sa.GetBoneRotation(engineMissileBoneName);
                                OneShotEffectManager.PlayEffect(
                                   projectileData.LaunchEffectPrefabName,launchPos , rotation);
                            }
                        }
                    }
                    else
                    {
                        // StopFiring only sets the nice-stop flag; the controller's call below is
                        // what stops the sequence at once, freeing the unlaunched round and
                        // nulling firingSequence, which ProcessFiringSequence checks right after
                        // this returns.
                        StopFiring();
                        OutOfRangeOrArc = true;
                        parentController.NotifyEngineOutOfRangeOrArc(this);
                    }

                }
                else
                {
                    ProjectileManager.Free(projectile);
                    projectile = null;
                }
            }

            /// <summary>
            /// Aim point for a unit: the ground below a point moved half the formation depth from
            /// its WorldPos opposite its facing vector, e.g. depth 4 moves it 2. For a building:
            /// ground height plus half its ItemHeight, so an item 6 high is aimed 3 above ground.
            /// Any null TargetUnit leads to the building branch, so TargetObject must then be set.
            /// </summary>
            private Vector3 GetTargetPos()
            {
                GameUnit target = parentController.TargetUnit;
                if (target!=null)
                {
                Vector3 t = target.WorldPos;
                
                    // move slightly back from front of target unit to account for graphics.
                Vector2 flatPos = GameUtils.ToPos2(t) - GameUtils.FacingToVec2(target.Facing) * target.FormationDepth * 0.5f;
                float gh1 = HeightMapManager.GetLimitedHeightAtPoint(flatPos.x, flatPos.y);

    
                return new Vector3(flatPos.x, gh1, flatPos.y);
                }
                else
                {
                    Vector2 flatPos = GameUtils.ToPos2(parentController.TargetObject.Pos3);
                    float gh1 = HeightMapManager.GetLimitedHeightAtPoint(flatPos.x, flatPos.y);
                    float offset = parentController.TargetObject.ItemHeight * 0.5f;
                    return new Vector3(flatPos.x, gh1 + offset, flatPos.y);
                }
            }


            /// <summary>
            /// Checks the firing arc through BattleUtils for the given firing point, with
            /// half-width HalfFiringArcDegrees either side of the engine's facing. Returns false
            /// when there is no target of either kind.
            /// </summary>
            private bool InArcAndRange(Vector2 firingPoint2)
            {
                GameUnit target = parentController.TargetUnit;
                if (target!=null)
                {                
                    return BattleUtils.TargetUnitInFiringArc(target, firingPoint2,
                        this.EngineElement.Facing, projectileData.HalfFiringArcDegrees);
                }
                else if (parentController.TargetObject != null)
                {
                    return BattleUtils.PointInFiringArc(parentController.TargetObject.Pos3 ,firingPoint2,
                        this.EngineElement.Facing, projectileData.HalfFiringArcDegrees);
                }

                return false;

            }

            /// <summary>
            /// Placement callback handed to ProjectileManager.Allocate. A round in hand follows
            /// Crew[0]'s bone_Weapon, a mounted round follows engineMissileBoneName; it is hidden
            /// when the relevant avatar is missing or a sprite. With neither flag set the avatar is
            /// left alone.
            /// </summary>
            private void PositionProjectile(ProjectileAvatar projectileAvatar)
            {
                if (attachToCrew)
                {
                    ElementController ec = Crew[0];
                    if (ec.Avatar == null || ec.Avatar.IsSprite)
                    {
                        projectileAvatar.SetActive(false);
                    }
                    else
                    {
                        SoldierAvatar s = ec.Avatar as SoldierAvatar;
                        projectileAvatar.SetPosition(s.GetBonePosition("bone_Weapon"));
                        projectileAvatar.SetRotation(s.GetBoneRotation("bone_Weapon"));
                    }
                }
                else 
                    if (attachToEngine)
                    {

                        if (EngineElement == null || EngineElement.Avatar == null
                            || EngineElement.Avatar.IsSprite)
                        {
                            projectileAvatar.SetActive(false);
                        }
                        else
                        {
                            projectileAvatar.SetActive(true);
                            SoldierAvatar s = EngineElement.Avatar as SoldierAvatar;
                            string bonename = engineMissileBoneName;
                            projectileAvatar.SetPosition(s.GetBonePosition(bonename));
                            projectileAvatar.SetRotation(s.GetBoneRotation(bonename));
                        }
                    }
            }

            /// <summary>
            /// Interprets segments from currentFiringSegment onward within one update until one
            /// pauses; every non-pausing segment advances the index. segmentChanged tells WaitTime
            /// whether it was just entered in this call, starting a new wait, or is being resumed,
            /// checking the deadline.
            /// </summary>
            private void ProcessFiringSequence()
            {
                bool pause = false;
                bool segmentChanged = false;
                while (!pause)
                {
                    FiringSegment fs = firingSequence[currentFiringSegment];
                    switch (fs.Action)
                    {
                        case SegmentAction.Goto:
                            currentFiringSegment = fs.Param - 1; //param -1 because we will increment below.
                            break;

                        case SegmentAction.AttachProjectileToEngine:
                            attachToCrew = false;
                            attachToEngine = true;
                            break;

                        case SegmentAction.BeginFire:
                            PlayFireAnims(fs.Param);
                            // Sound plays only for engine or whole-crew segments (Param 0 or -1)
                            // and only when the engine has an avatar, so crew-only segments stay
                            // silent.
                            if (EngineElement.Avatar != null && fs.Param <= 0)
                            {
                                if (!String.IsNullOrEmpty(projectileData.FiringSound))
                                    SoundSet.Play(projectileData.FiringSound, EngineElement.Pos3);
                            }
                            break;

                        case SegmentAction.BeginReload:
                            PlayReloadAnims(fs.Param);
                             // Same rule as BeginFire: only Param 0 or -1 plays the reload sound.
                             if (EngineElement.Avatar != null && fs.Param <= 0)
                            {
                                if (!String.IsNullOrEmpty(projectileData.ReloadSound))
                                    SoundSet.Play(projectileData.ReloadSound, EngineElement.Pos3);
                            }
                            break;

                        case SegmentAction.CreateProjectileInHand:
                            // The new round starts in Crew[0]'s hand through PositionProjectile.
                            this.projectile = ProjectileManager.Allocate(
                                this.PositionProjectile,
                                this.projectileData, this.parentController.soldierGrid,
                                EngineElement);
                            attachToCrew = true;
                            attachToEngine = false;
                            break;

                        case SegmentAction.CreateProjectileOnEngine:
                            // The new round sits on the engine's missile bone straight away, never
                            // passing through a crew member's hand.
                            this.projectile = ProjectileManager.Allocate(
                                this.PositionProjectile,
                                this.projectileData, this.parentController.soldierGrid,
                                EngineElement);
                            attachToCrew = false;
                            attachToEngine = true;
                            break;

                        case SegmentAction.LaunchProjectile:
                            // Kept because LaunchProjectile clears the field, yet the missile
                            // sound needs the round's start position.
                            Projectile pro = projectile;
                            LaunchProjectile();
                            // Pausing is required here: continuing would read from the null
                            // firingSequence on the next pass.
                            if (firingSequence == null) // launching may have stopped the sequence.
                                pause = true;
                            // we play this here so we don't produce a spurious sound 
                            // when the unit is firing offscreen.
                            else if (EngineElement.Avatar != null && !String.IsNullOrEmpty(projectileData.MissileSound))
                            {
                                    SoundSet.Play(projectileData.MissileSound, pro.StartPos);
                            }
                            break;

                        // Entered this call: deadline is now plus Param and the loop pauses.
                        // Resumed in a later call: pause until the frame count reaches the
                        // deadline. Example: Param 5 entered at frame 100 sets 105; calls at 101
                        // to 104 pause and at 105 the sequence moves on. Even Param 0 pauses for
                        // one call.
                        case SegmentAction.WaitTime:
                            if (segmentChanged)
                            {
                                waitUntilTime = GameController.TotalLogicFrameCount + fs.Param;
                                pause = true;
                            }
                            else
                                if (GameController.TotalLogicFrameCount < waitUntilTime)
                                    pause = true;
                            break;

                        case SegmentAction.WaitUntilAllDone:
                            pause = !AllFinished();
                            break;

                        case SegmentAction.CheckOrderedToStop:
                            // A nice stop takes effect only here: StopFiringImmediately frees any
                            // round already made and nulls the sequence, and the pause keeps the
                            // loop from reading it again.
                            if (stopFiringNicely)
                            {
                                StopFiringImmediately();
                                stopFiringNicely = false;
                                    pause = true;
                            }
                            break;

                        case SegmentAction.EnableProjectileEffects:
                            // Does nothing when no round is held.
                            if (projectile!=null)
                                projectile.EnableEffectsExceptTrail();
                            break;
                            
                    }
                    if (!pause)
                    {
                        this.currentFiringSegment++;
                        segmentChanged = true;
                    }

                }
            }


            /// <summary>
            /// Returns the cached sequence for this unit type and ammo, building it on first use
            /// from pt.FireSequenceName; an unknown name is logged as an error and the standard
            /// sequence is used instead.
            /// </summary>
            static FiringSegment[] GetOrCreateFiringSequence(UnitType ut, ProjectileType pt)
            {
                UnitType.Element shooter = ut.Elements.Find(x => x.Projectile != null);


                string key = ut.ID + pt.ID;
                FiringSegment[] c = null;

                if (!firingSequences.TryGetValue(key, out c))
                {
                    //  create.
                    switch (pt.FireSequenceName)
                    {
                        case "SCannon":
                            c = CreateSCannonFiringSequence(ut, pt);
                            break;
                        case "HundredTigers":
                            c = CreateHundredTigersFiringSequence(ut, pt);
                            break;
                        case "StandardArtillery":
                            c = CreateStandardFiringSequence(ut, pt);
                            break;
                        default:
                            MyDebug.Error("Soliders", "Unknown artillery firing sequence name " + pt.FireSequenceName);
                            c = CreateStandardFiringSequence(ut, pt);
                            break;
                    }
                    firingSequences.Add(key, c);
                }
                return c;
            }

            private static FiringSegment[] CreateHundredTigersFiringSequence(UnitType ut, ProjectileType pt)
            {
                // Anim trigger times in seconds become frame counts at 15 per second, truncated,
                // and are used as WaitTime lengths; e.g. a trigger at 0.5 s gives 7 (7.5 cut
                // down).
                const int animFPS = 15;

                UnitType.Element shooter = ut.Elements[0];
                UnitType.Element engine = ut.Elements[1];

                // get the crew shoot and engine reload times.
                CoreAnimation shootAnim = shooter.Soldier.GetAnimSet(SoldierModel.Configuration.Firing).Animations[(int)AnimAction.Fire];
                int crewFireTime = (int)(shootAnim.GetTriggerTime(1) / (1.0f / animFPS));
                CoreAnimation reloadAnim = engine.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).Animations[(int)AnimAction.Reload];
                int engineLoadTime = (int)(reloadAnim.GetTriggerTime(1) / (1.0f / animFPS));
                int engineFireTime = (int)(reloadAnim.GetTriggerTime(2) / (1.0f / animFPS)) - engineLoadTime;

                int n = pt.NumShots;
                int msVolleyTime = 3;

                // One volley: everyone plays Fire with the firing sound, then for each of NumShots
                // a stop check, a round created on the engine, its launch and a 3-frame gap; then
                // all reload and the sequence loops. With NumShots 2 the array holds 2 + 4*2 + 3 =
                // 13 segments.
                List<FiringSegment> fsq = new List<FiringSegment>();
                fsq.Add(new FiringSegment(SegmentAction.BeginFire, -1));
                fsq.Add(new FiringSegment(SegmentAction.WaitTime, msVolleyTime));
                for (int i = 0; i < n; i++)
                {

                    // The stop check before every shot lets a stop request end the volley between
                    // rounds.
                    fsq.Add(new FiringSegment(SegmentAction.CheckOrderedToStop));
                    fsq.Add(new FiringSegment(SegmentAction.CreateProjectileOnEngine, i));
                    fsq.Add(new FiringSegment(SegmentAction.LaunchProjectile));
                    fsq.Add(new FiringSegment(SegmentAction.WaitTime, msVolleyTime));
                }
                fsq.Add(new FiringSegment(SegmentAction.BeginReload));
                fsq.Add(new FiringSegment(SegmentAction.WaitUntilAllDone));
                fsq.Add(new FiringSegment(SegmentAction.Goto, 0));

                return fsq.ToArray();

            }

            /// <summary>
            /// Assumes the unit type lists the shooter, engine and loader at element indices 0, 1
            /// and 3, and that each engine has at least three crew, since segments address Crew[0]
            /// to Crew[2].
            /// </summary>
            private static FiringSegment[] CreateSCannonFiringSequence(UnitType ut, ProjectileType pt)
            {
                const int animFPS = 15;

                UnitType.Element shooter = ut.Elements[0];
                UnitType.Element engine = ut.Elements[1];
                UnitType.Element loader = ut.Elements[3];

                // get the crew shoot, engine and loader reload times.
                CoreAnimation shootAnim = shooter.Soldier.GetAnimSet(SoldierModel.Configuration.Firing).Animations[(int)AnimAction.Fire];
                int crewFireTime = (int)(shootAnim.GetTriggerTime(1) / (1.0f / animFPS));
                // The loader's delay comes from the Fire animation inside its Reloading anim set.
                CoreAnimation reloadAnim2 = loader.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).Animations[(int)AnimAction.Fire];
                int loaderReloadTime = (int)(reloadAnim2.GetTriggerTime(1) / (1.0f / animFPS));
                CoreAnimation reloadAnim = engine.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).Animations[(int)AnimAction.Reload];
                int engineLoadTime = (int)(reloadAnim.GetTriggerTime(1) / (1.0f / animFPS));
                int engineFireTime = (int)(reloadAnim.GetTriggerTime(2) / (1.0f / animFPS)) - engineLoadTime;
                int engineAttachProjTime = (int)(reloadAnim.GetTriggerTime(3) / (1.0f / animFPS)) - engineFireTime;

                // Engine reloads with sound, Crew[0] fetches the round into hand, it is mounted on
                // the engine, Crew[1] reloads; after all finish and a stop check, Crew[2], Crew[0]
                // and Crew[1] fire, the engine fires with sound after the loader delay, and the
                // launch follows crewFireTime frames later.
                return new List<FiringSegment>(){
                
                new FiringSegment(SegmentAction.BeginReload,0),

                // create the round
                new FiringSegment(SegmentAction.BeginReload,1),
                new FiringSegment(SegmentAction.WaitTime,engineLoadTime),
                new FiringSegment(SegmentAction.CreateProjectileInHand,1),
                new FiringSegment(SegmentAction.WaitTime,engineFireTime),
                new FiringSegment(SegmentAction.AttachProjectileToEngine),
                new FiringSegment(SegmentAction.WaitTime,engineAttachProjTime),
                // load the round
                new FiringSegment(SegmentAction.BeginReload,2),
                new FiringSegment(SegmentAction.WaitUntilAllDone),
                
                new FiringSegment(SegmentAction.CheckOrderedToStop),
                
                new FiringSegment(SegmentAction.BeginFire,3),
                new FiringSegment(SegmentAction.BeginFire,1), 
                new FiringSegment(SegmentAction.BeginFire,2),

                new FiringSegment(SegmentAction.WaitTime,loaderReloadTime),
                new FiringSegment(SegmentAction.BeginFire,0),
                new FiringSegment(SegmentAction.WaitTime,crewFireTime),
                new FiringSegment(SegmentAction.LaunchProjectile),
                new FiringSegment(SegmentAction.WaitUntilAllDone),                
                new FiringSegment(SegmentAction.Goto,0)
                }.ToArray();

            }

            /// <summary>
            /// Everyone reloads with sound, the round is made in Crew[0]'s hand and then mounted on
            /// the engine with its effects except the trail enabled; after all finish and a stop
            /// check, everyone fires with sound and the round launches crewFireTime frames later. A
            /// stop request at the check frees the round already mounted.
            /// </summary>
            private static FiringSegment[] CreateStandardFiringSequence(UnitType ut, ProjectileType pt)
            {
                const int animFPS = 15;

                UnitType.Element shooter = ut.Elements[0];
                UnitType.Element engine = ut.Elements[1];

                // get the crew shoot and engine reload times.
                CoreAnimation shootAnim = shooter.Soldier.GetAnimSet(SoldierModel.Configuration.Firing).Animations[(int)AnimAction.Fire];
                int crewFireTime = (int)(shootAnim.GetTriggerTime(1) / (1.0f / animFPS));
                CoreAnimation reloadAnim = engine.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).Animations[(int)AnimAction.Reload];
                int engineLoadTime = (int)(reloadAnim.GetTriggerTime(1) / (1.0f / animFPS));
                // Frames between reload triggers 1 and 2, which is how long the round stays in
                // hand before it is mounted.
                int engineFireTime = (int)(reloadAnim.GetTriggerTime(2) / (1.0f / animFPS)) - engineLoadTime;

                return new List<FiringSegment>(){

                new FiringSegment(SegmentAction.BeginReload),

                new FiringSegment(SegmentAction.WaitTime,engineLoadTime),
                new FiringSegment(SegmentAction.CreateProjectileInHand,1),
                new FiringSegment(SegmentAction.WaitTime,engineFireTime),
                new FiringSegment(SegmentAction.AttachProjectileToEngine),
                new FiringSegment(SegmentAction.EnableProjectileEffects),
                
                new FiringSegment(SegmentAction.WaitUntilAllDone),
                
                new FiringSegment(SegmentAction.CheckOrderedToStop),
                new FiringSegment(SegmentAction.BeginFire),
                new FiringSegment(SegmentAction.WaitTime,crewFireTime),
                new FiringSegment(SegmentAction.LaunchProjectile),
                new FiringSegment(SegmentAction.WaitUntilAllDone),                
                new FiringSegment(SegmentAction.Goto,0)
                }.ToArray();

            }

        }
    }
}
