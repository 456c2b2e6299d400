/*
 * Drives one element of a unit (a soldier, rider, vehicle, crew member or ship) through a state
 * machine keyed on ElementAction. LogicUpdate first runs the handler for the current action. It
 * then advances the PositionAnimator posController and copies the logical position and facing back
 * into Position and Facing, testing for collisions on the soldier grid when the element is moving.
 * GraphicsUpdate separately moves the avatar to posController's graphical position.
 * SetActionAndConfig is the gate for action changes: it also frees projectiles and switches the
 * model configuration. Melee links attackers to their target through an intrusive list and
 * resolves strikes from the element's own randomSeed stream, while subclasses supply the
 * animation, avatar and collision-proxy behaviour.
 */
using System.Diagnostics;
using Irrelevant.Assets.Scripts.Animation;
using static Irrelevant.Assets.Scripts.Animation.AnimSet;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment.Effects;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;
using Neutronium;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl {
    /// <summary>
    /// Base for the concrete element controllers that Create chooses between. Facing is inherited
    /// and is not declared here. The IActorController members let firing code drive this element
    /// without knowing its subclass.
    /// </summary>
    public abstract class ElementController : CollidableItem, IActorController {
        /// <summary>
        /// Owning unit. Used for alliance checks, kill and attack notifications, ammo choice and
        /// guard-on-idle decisions.
        /// </summary>
        public readonly GameUnit Unit;
        /// <summary>
        /// Position of this element within its unit. It also seeds randomSeed in the constructor.
        /// </summary>
        public readonly int Index;
        public UnitType.Element Element;
        /// <summary>
        /// Collision radius. It feeds attack-angle coverage, turn-to-face checks and grid overlap
        /// tests.
        /// </summary>
        public float Radius;
        /// <summary>
        /// Ground-plane position: x is world x and y is world z. LogicUpdate overwrites it from
        /// posController.LogicalPos whenever the two differ.
        /// </summary>
        public Vector2 Position;
        public float GroundHeight; // Global position
        /// <summary>
        /// Destination of the latest move. MoveToIndividualTarget segments reuse it.
        /// </summary>
        public Vector2 TargetPos;
        /// <summary>
        /// Facing wanted at the end of a move. TurnToFaceOrIdle compares it with the logical facing
        /// to decide whether a final turn is still owed.
        /// </summary>
        public float TargetFacing;
        /// <summary>
        /// Locomotion action last started: the possibly upgraded speed from SetMoveTo, or Shuffle
        /// while turning in place.
        /// </summary>
        public AnimAction MoveSpeed;
        /// <summary>
        /// Value returned by LogicUpdate. Handlers set it while posController still has work, and
        /// clear it when the element settles or is blocked.
        /// </summary>
        public bool StillMovingLogically;
        /// <summary>
        /// Only meaningful with an avatar. GraphicsUpdate reports activity while either this flag
        /// or StillMovingLogically is set.
        /// </summary>
        public bool StillMovingGraphically;
        public AvatarBase Avatar;
        /// <summary>
        /// Formation slot. EnableMovementEffects sums column and row to pick which soldiers show
        /// dust.
        /// </summary>
        public byte FormationColumn;
        public byte FormationRow;
        /// <summary>
        /// Index of the active segment in currentPath. The value 255 marks a path that is set but
        /// not yet started, so the next StartNewPathSegment begins at segment 0. UpdateDying also
        /// uses 255 to mean a queued, delayed death.
        /// </summary>
        protected byte currentPathSegment;
        /// <summary>
        /// Segment whose end point is pulled back by finalSegmentPosParam. A value of 1.0 leaves
        /// that segment at full length.
        /// </summary>
        protected byte finalPathSeg;
        protected float finalSegmentPosParam;
        protected ActionPath currentPath;
        /// <summary>
        /// Vertical offset from the current animation's root translation, added on top of
        /// GroundHeight when placing the avatar. It is driven while dying and reset in PostBattle.
        /// </summary>
        protected float heightOffset;
        protected uint randomSeed; // For random stuff that needs to be synched on every player
        protected SpriteAnim currentSpriteAnim;
        /// <summary>
        /// When set, a turn that does not change position does not refresh this element's
        /// soldier-grid entry.
        /// </summary>
        protected bool circularProxy;
        /// <summary>
        /// Element this one is fighting. While it is set, this element sits on attackTarget's
        /// attacker list.
        /// </summary>
        protected ElementController attackTarget;
        /// <summary>
        /// Head of a singly linked list of the elements attacking this one. The list is chained
        /// through each attacker's targetsNextAttacker, so an element can sit on only one list at a
        /// time.
        /// </summary>
        protected ElementController firstAttacker;
        /// <summary>
        /// Next link in the attacker list of this element's attackTarget, not in this element's own
        /// list.
        /// </summary>
        protected ElementController targetsNextAttacker;
        /// <summary>
        /// Incremented on each append in AttackerAdded and decremented only when
        /// AttackerStopsAttacking finds the attacker. PostBattle zeroes it.
        /// </summary>
        protected sbyte numAttackers; // May not be up-to-date
        /// <summary>
        /// Projectile being readied or fired. SetActionAndConfig returns it to ProjectileManager
        /// when the action leaves Firing and Reloading.
        /// </summary>
        protected Projectile projectile;
        /// <summary>
        /// Owns the timed move, turn, wheel and wait. Handlers mostly wait for its DoneLogical
        /// before choosing the next step.
        /// </summary>
        protected PositionAnimator posController = new PositionAnimator();
        /// <summary>
        /// Changed only through SetActionAndConfig, so the config switch and the projectile release
        /// always happen together.
        /// </summary>
        protected ElementAction _action;
        /// <summary>
        /// For example, a 90 degree turn takes 0.5 seconds.
        /// </summary>
        public const float turnRate = 1 / 180.0f; // Seconds per degree of turn

        /// <summary>
        /// Subclass constructor bodies run after this one, so the virtual calls that
        /// SetActionAndConfig reaches here act before the subclass has set its own fields.
        /// </summary>
        protected ElementController(GameUnit gu, UnitType.Element et, int index) {
            Unit = gu;
            Element = et;
            // Default radius, used until a subclass replaces it.
            Radius = 0.4f;  // To be overwritten by subclasses
            Index = index;
            // Elements with the same Index in different units start from the same seed.
            randomSeed = (uint)index; // No need to synch between clients
            SetActionAndConfig(ElementAction.Idle);
        }


        #region Implementation of IActorController
        void IActorController.SetMovingLogically(bool value) {
            // Lets firing code keep LogicUpdate reporting activity during its sequences.
            StillMovingLogically = value;
        }

        Vector3 IActorController.GetShootingTargetPoint(ProjectileType pt) {
            // A null projectile type is aimed as if launched with speed 0.
            float launchSpeed = pt != null ? pt.LaunchVelocity : 0;
            return this.Unit.GetShootingTargetPoint(this, launchSpeed);
        }

        float IActorController.ActorFacing {
            get { return Facing; }
        }

        // Position in space
        Vector3 IActorController.ActorPos3 {
            get { return Pos3; }
        }

        Vector2 IActorController.ActorPos2 {
            get { return Position; }
        }

        float IActorController.GetRandomFloat() {
            // Draws from the same stream as missile, explosion and melee rolls, so every call
            // shifts which numbers those later rolls receive.
            return FastRandom.NextFloat(ref randomSeed);
        }

        float IActorController.LogicalMoveProgress {
            get { return posController.LogicalMoveProgress; }
        }

        void IActorController.BeginWait(float time) {
            // Holds the current position and facing for the given time, so DoneLogical turns true
            // once it has elapsed.
            posController.BeginWait(time, Position, Facing);
        }

        void IActorController.ClearProgressTimer() {
            posController.Clear();
        }

        bool IActorController.IsUnitReadyToFire() {
            return Unit.AllReadyToFire;
        }

        void IActorController.BeginFiringAnimation(Vector3 target, AnimMode playMode) {
            // Firing is one of the two actions that keep the current projectile when
            // SetActionAndConfig runs.
            SetActionAndConfig(ElementAction.Firing);
            SetAnimation(AnimAction.Fire, playMode);
        }

        void IActorController.BeginReloadAnimation(Vector3 targetPos, AnimMode playMode) {
            // Reloading, like Firing, keeps the projectile attached.
            SetActionAndConfig(ElementAction.Reloading);
            SetAnimation(AnimAction.Reload, AnimMode.Once);
        }

        void IActorController.BeginLoopedReloadAnimation(Vector3 targetPos, AnimMode playMode, bool playEndAnim) {
            // playEndAnim chooses between the closing reload animation and another pass of the
            // looping one.
            SetActionAndConfig(ElementAction.Reloading);
            if (playEndAnim) {
                SetAnimation(AnimAction.ReloadEnd, playMode);
            }
            else {
                SetAnimation(AnimAction.ReloadLoop, playMode);
            }
        }

        UnitType.Element IActorController.ActorElement {
            get { return Element; }
        }

        Projectile IActorController.Projectile {
            get { return projectile; }
            set { projectile = value; }
        }

        ElementController IActorController.ElController {
            get { return this; }
        }

        Player IActorController.Player {
            get { return Unit.CreatingPlayer; }
        }

        Vector3 IActorController.FiringPoint {
            // The release point comes from the element's first actor.
            get { return Element.Actors[0].GetProjectileReleasePosition(Element); }
        }

        ProjectileType IActorController.SelectAmmo() {
            return Unit.SelectAmmo(this);
        }

        void IActorController.SetActionAndConfig(ElementAction newAc) {
            SetActionAndConfig(newAc);
        }

        bool IActorController.TurnToFaceProjectileTarget() {
            // Returns false when no turn is needed because the element already faces within half
            // the ammo's firing arc of the target. Otherwise it prefers the unit's facing when
            // that also lies inside the arc, so elements stay lined up with their unit; failing
            // that, it turns to face the target exactly. For example, with a half arc of 30, a
            // facing of 0, a target at 50 and a unit facing of 40: the element is 50 off, so it
            // must turn, but the unit is only 10 off, so it turns to 40.
            UnitType.ProjectileInfo pInfo = Element.Projectile;
            ProjectileType ammoType = ProjectileManager.ChooseAmmo(Unit.CreatingPlayer,  pInfo, Unit.TargetUnit);
            Vector3 target = Unit.GetShootingTargetPoint(this, ammoType.LaunchVelocity);
            Vector2 target2 = target.ToPos2();
            Vector2 targetDir = target2 - Position;
            float targetFacing = targetDir.Vec2ToFacing();
            if (Facing.UnsignedTurnAmount(targetFacing) <= ammoType.HalfFiringArcDegrees) {
                return false;
            }
            float shootingFacing = targetFacing;
            if (Unit.Facing.UnsignedTurnAmount(targetFacing) <= ammoType.HalfFiringArcDegrees) {
                shootingFacing = Unit.Facing;
            }
            // A new turn starts only if posController is not already heading for this facing, so
            // repeated calls do not restart a turn that is in progress. The method returns true
            // either way.
            if (posController.TargetFacing.UnsignedTurnAmount(shootingFacing) != 0.0f) {
                TurnToTargetFacing(shootingFacing);
            }

            return true;
        }
        #endregion


        #region Public API
        public static ElementController Create(GameUnit gu, UnitType.Element et, int index) {
            // Chooses the subclass from the element type. Infantry in a naval unit becomes crew,
            // and artillery engines share the soldier controller. Unknown types log an error and
            // yield null.
            switch (et.Type) {
                case UnitType.ElementType.Infantry:
                    if (gu.UnitType.Category == UnitType.UnitCategory.Naval) {
                        return new CrewElementController(gu, et, index);
                    }
                    return new SoldierController(gu, et, index);

                case UnitType.ElementType.Cavalry:
                    return new CavalryController(gu, et, index);

                case UnitType.ElementType.Vehicle:
                    return new VehicleController(gu, et, index);

                case UnitType.ElementType.ArtilleryEngine:
                    return new SoldierController(gu, et, index);

                case UnitType.ElementType.Ship:
                    return new ShipElementController(gu, et, index);

                default:
                    MyDebug.Error("Soldiers", "Unknown element type " + et.Type);
                    break;
            }
            return null;
        }

        // Base values, for use in collision checks.
        public override float ItemHeight {
            // Height measured from the ground. ItemTop adds GroundHeight to give the world-space
            // top.
            get { return Element.Height; }
        }
        public override float ItemTop {
            get { return Element.Height + GroundHeight; }
        }

        public override Vector3 Pos3 {
            // Lifts the ground-plane position into world space, with Position.y as world z.
            get { return new Vector3(Position.x, GroundHeight, Position.y); }
        }

        public Vector2 Velocity {
            get {
                return posController.Velocity;
            }
        }

        public ElementAction Action {
            get { return _action; }
        }

        public bool Inactive {
            // True from the moment dying starts, not only after the death animation ends. Dead
            // uses the same test, and Alive is its exact negation.
            get { return Action == ElementAction.Dead || Action == ElementAction.Dying; }
        }

        public bool Dead {
            get { return Action == ElementAction.Dead || Action == ElementAction.Dying; }
        }

        public bool Alive {
            get { return Action != ElementAction.Dead && !(Action == ElementAction.Dying); }
        }


        /// <summary>
        /// Sets the stored position and the avatar directly without touching posController. A later
        /// LogicUpdate copies posController's logical position over Position whenever the two
        /// differ.
        /// </summary>
        internal virtual void SetPosition(Vector3 pos) {
            // World y becomes GroundHeight rather than part of the ground-plane vector.
            Position = new Vector2(pos.x, pos.z);
            GroundHeight = pos.y;
            if (Avatar != null) {
                Avatar.SetPosition(pos);
            }
        }

        internal virtual void SetFacing(float dir) {
            Facing = dir;
            if (Avatar != null) {
                Avatar.SetFacing(dir);
            }
        }

        /// <summary>
        /// Movement effects are released first because ReleaseMovementEffects reaches the emitter
        /// through Avatar.
        /// </summary>
        internal virtual void ReleaseAvatar() {
            ReleaseMovementEffects();
            Avatar = null;
        }

        // Return true if still active
        public virtual bool GraphicsUpdate(float deltaTime)
        {
            // Graphics run only with an avatar. Elements without one still report the logical
            // flag.
            if (Avatar != null)
            {
                // UpdateGraphical returns true once the graphical animation has finished, hence
                // the negation.
                StillMovingGraphically = !posController.UpdateGraphical(deltaTime);

                Vector2 pos = posController.GraphicsPos;
                Vector3 currentPos = Avatar.Pos;
                // The avatar is repositioned only when its x/z differ from the graphical position
                // or its height differs from the logical ground height plus the offset.
                if (pos.x != currentPos.x || pos.y != currentPos.z || GroundHeight + heightOffset != currentPos.y)
                {
                    float h;
                    // Model avatars resample the wading height at the graphical point, so they
                    // follow the terrain between logic frames. Sprite avatars use GroundHeight
                    // from the logic side.
                    if (!Avatar.IsSprite)
                    {
                        h = HeightMapManager.GetWadingHeightAtPoint(pos.x, pos.y);
                    }
                    else
                    {
                        h = GroundHeight;
                    }
                    Avatar.SetPosition(new Vector3(pos.x, h + heightOffset, pos.y));
                }

                float facing = posController.GraphicalFacing;
                Avatar.SetFacing(facing);
            }
            return StillMovingGraphically || StillMovingLogically;
        }

        /// <summary>
        /// Runs one logic tick: release a stale melee target, run the handler for the current
        /// action, advance posController, then apply its position and facing with a collision
        /// check. It returns false for dead elements and when a collision stops the move; otherwise
        /// it returns StillMovingLogically.
        /// </summary>
        public virtual bool LogicUpdate(float deltaTime, SoldierGridManager soldierGrid)
        {
            // Any switch away from Fight can leave attackTarget set. Releasing it here unlinks
            // this element from the target's attacker list before the handler runs.
            if (attackTarget != null && Action != ElementAction.Fight) {
                StopAttackingTarget();
            }

            // Wait has no handler: posController runs the wait out. Dead returns before
            // posController advances, so a dead element no longer moves.
            switch (Action) {
                case ElementAction.Moving:
                case ElementAction.Flee:
                    UpdateMoving();
                    break;
                case ElementAction.Idle:
                    UpdateIdle();
                    break;

                case ElementAction.ActionTest:
                    UpdateActionTest();
                    break;

                case ElementAction.ActionPath:
                    UpdateActionPath();
                    break;

                case ElementAction.Fight:
                    UpdateFight(soldierGrid);
                    break;

                case ElementAction.BlockedFromCombat:
                    UpdateBlockedFromCombat();
                    break;

                case ElementAction.Dying:
                    UpdateDying();
                    break;

                case ElementAction.Dead:
                    return false;

                case ElementAction.FallingBack:
                    UpdateFallingBack(soldierGrid);
                    break;

                case ElementAction.Firing:
                    UpdateFiring(soldierGrid);
                    break;

                case ElementAction.Reloading:
                    UpdateReloading(soldierGrid);
                    break;

                case ElementAction.Wait:
                    break;
            }

            // Advanced after the handler so that a move or wait the handler just started is
            // already applied this tick.
            posController.UpdateLogical(deltaTime);
            Vector2 pos = posController.LogicalPos;
            float nf = posController.LogicalFacing; // Calculate explicitly in case it is different from new position
            if (pos != Position) {
                // Collisions are checked only for Moving and ActionPath. When blocked, Position
                // keeps its old value, although posController has already advanced, and
                // TestCollision has already changed the action where the element must stop.
                if (soldierGrid != null &&
                    (Action == ElementAction.ActionPath || Action == ElementAction.Moving)) {
                    bool collision = TestCollision(soldierGrid, pos, nf);
                    if (collision) {
                        return false;
                    }
                }
                Vector2 oldPos = Position;
                Position = pos;
                bool mustSet = Action == ElementAction.Idle;
                // Ground height is resampled on even logic frames, or every frame while idle. For
                // example, frames 4 and 6 sample the heightmap and frame 5 keeps the previous
                // value. Ships stay at sea level.
                if ((GameController.PhaseLogicFrame & 1) == 0 || mustSet) {
                    if (Element.Type != UnitType.ElementType.Ship) {
                        float height = HeightMapManager.GetWadingHeightAtPoint(pos.x, pos.y);
                        GroundHeight = height;
                    }
                    else {
                        GroundHeight = HeightMapManager.SeaLevel;
                    }
                }
                SetFacingWithCheck(nf);
                if (soldierGrid != null && Action != ElementAction.Dying) {
                    // The grid receives the old position so it can move the element's entry. Dying
                    // elements are skipped.
                    UpdateSoldierGrid(soldierGrid, oldPos);
                }
            }
            else if (nf != Facing) {
                SetFacingWithCheck(nf);
                if (!circularProxy && soldierGrid != null && Action != ElementAction.Dying) {
                    UpdateSoldierGrid(soldierGrid, Position); // Update direction
                }
            }

            return StillMovingLogically;
        }

        public virtual void UpdateSound() {
            // Nothing by default
        }

        public void SetSpriteAnimation(SpriteAnim sa) {
            // The choice is recorded even when there is no avatar yet.
            currentSpriteAnim = sa;
            if (Avatar != null)
                Avatar.SetSpriteAnimation(sa);
        }

        public void SetSpriteAnimation(AnimAction ac) {
            // Uses the default sprite animation for the action rather than a specific one.
            SpriteAnim anim = AnimSet.GetDefaultSpriteAnimForAction(ac);
            currentSpriteAnim = anim;
            if (Avatar != null)
                Avatar.SetSpriteAnimation(anim);

        }


        public void BeginMoveToAction(Vector2 targetPos, float targetFacing, AnimAction action) {
            // The action is set first so the configuration is in place before SetMoveTo reads the
            // base actor config to pick a speed.
            SetActionAndConfig(ElementAction.Moving);
            SetMoveTo(targetPos, targetFacing, action);
        }

        public void BeginMoveToAction(Vector3 targetPos, float targetFacing, AnimAction action) {
            // The world y component is dropped. Height comes from the terrain during movement.
            Vector2 target = new Vector2(targetPos.x, targetPos.z);
            BeginMoveToAction(target, targetFacing, action);
        }

        /// <summary>
        /// Starts following a path. Segment 255 makes the immediate UpdateActionPath begin at
        /// segment 0. With skipFirstSegment the index is preset to 0, so the increment in
        /// StartNewPathSegment begins at segment 1 instead.
        /// </summary>
        public void BeginActionPath(ActionPath p, int finalSeg, float finalPosParam, bool skipFirstSegment = false) {
            currentPath = p;
            currentPathSegment = 255;
            finalPathSeg = (byte)finalSeg;
            finalSegmentPosParam = finalPosParam;
            SetActionAndConfig(ElementAction.ActionPath);
            // Clears any running move or wait so the first segment starts from the current state.
            posController.Clear();
            if (skipFirstSegment)
                currentPathSegment = 0;
            UpdateActionPath();
        }

        public void BeginFlee(Vector2 targetPos, float targetFacing) {
            // Melee is dropped before the flee. SetMoveTo may then raise Run to a faster speed
            // through ElementHelper.GetFasterSpeedUpTo.
            StopAttackingTarget();
            SetActionAndConfig(ElementAction.Flee);
            SetMoveTo(targetPos, targetFacing, AnimAction.Run);
        }

        public void ClearAction(bool clearCrewAction = false) { // Clear any explicitly ordered or short-lived action
            // Has no effect once dying or dead. Otherwise it clears both movement flags and
            // returns to idle, resetting the crew only on request.
            if (Action != ElementAction.Dead && Action != ElementAction.Dying) {
                StillMovingLogically = StillMovingGraphically = false;
                if (clearCrewAction) {
                    SetCrewToIdle();
                }
                BeginIdle();
            }
        }

        public virtual void SetCrewToIdle() {
            // Nothing by default
        }

        #endregion



        #region Internal API

        internal virtual void BeginIdle() {
            // Evaluated before the action changes, so SetIdleAnimation can tell a fresh idle from
            // the repeated calls that UpdateIdle makes each time posController finishes.
            bool startingIdle = !(Action == ElementAction.Idle);
            SetActionAndConfig(ElementAction.Idle);
            EnableMovementEffects(false);
            SetIdleAnimation(startingIdle);
        }

        internal virtual void BeginLocomotion(AnimAction speed) {
            // Sprite avatars have only two gaits: Walk maps to the walk sprite and every other
            // speed to the run sprite.
            if (Avatar != null) {
                if (speed == AnimAction.Walk)
                    SetSpriteAnimation(SpriteAnim.Walk);
                else
                    SetSpriteAnimation(SpriteAnim.Run);
            }
        }

        // Used for firing, reloading and other sequences
        internal void StartInPlaceAction(AnimAction action, AnimMode mode, ElementAction newAction, bool countMovingLogically) {
            SetActionAndConfig(newAction);
            SetAnimation(action, mode);
            StillMovingLogically = countMovingLogically;
            ReleaseMovementEffects();
        }

        internal void BeginGuardOrIdle() {
            // Called whenever the element needs to transition to the idle state following an action, such as shooting or moving
            if (Unit.GuardOnIdle()) {
                SetActionAndConfig(ElementAction.BlockedFromCombat);
                SetAnimation(AnimAction.Guard, AnimMode.Once);
                StillMovingLogically = false;
                EnableMovementEffects(false);
            }
            else {
                posController.Clear();
                BeginIdle();
            }
        }

        internal void BeginFallBack(bool knockBack) {
            // No rearward move is started here. UpdateFallingBack keeps the element in this state
            // until posController reports DoneLogical.
            SetActionAndConfig(ElementAction.FallingBack);
            if (knockBack)
                SetAnimation(AnimAction.KnockBack, AnimMode.Once);
            else
                SetAnimation(AnimAction.StepBack, AnimMode.Once);
            StillMovingLogically = true;
        }

        internal void TurnToTargetFacing(float tFacing) {
            // Worked example: a 90 degree turn takes 90 × 1/180 = 0.5 seconds, shown with a
            // looping shuffle animation.
            float amount = Facing.UnsignedTurnAmount(tFacing);
            float timeToTurn = amount * turnRate;
            SetAnimation(AnimAction.Shuffle, AnimMode.Loop);
            MoveSpeed = AnimAction.Shuffle;
            posController.BeginTurn(Facing, tFacing, timeToTurn);
            StillMovingLogically = true;
            // A graphical update is wanted only when there is an avatar to turn.
            StillMovingGraphically = !(Avatar == null);
        }

        internal void BeginShieldedMove(Vector2 targetPos, float targetFacing) {
            AnimAction walkAction = AnimAction.WalkShielded;
            // Melee configuration is applied before the animation check below, because the check
            // reads the melee animation set.
            SetElementConfig(SoldierModel.Configuration.Melee);
            if (!(this is SoldierController)) {
                walkAction = AnimAction.Walk;
            }
            else {
                // If storming with a spear then walk, otherwise walk guarded
                if (!Element.Actors[0].GetAnimSet(SoldierModel.Configuration.Melee).CanDo(AnimAction.WalkShielded))
                    walkAction = AnimAction.Walk;
            }
            BeginMoveToAction(targetPos, targetFacing, walkAction);
        }

        internal void InitFightAction() {
            // Clearing the path stops UpdateFight from playing a queued opening segment.
            SetActionAndConfig(ElementAction.Fight);
            currentPath = null;
        }

        /// <summary>
        /// Goes straight to Dead on the final frame of the death animation. It does not stop
        /// attacking, notify the unit or return dust emitters, and it does nothing if the element
        /// is already dying or dead.
        /// </summary>
        internal void DieImmediatelyNoNotification(Vector3 causeOfDeathPosition) { // No check for captain, used when inside something else
            if (Action == ElementAction.Dying || Action == ElementAction.Dead)
                return;
            EnableMovementEffects(false);
            SetActionAndConfig(ElementAction.Dead);
            SetAnimation(AnimAction.DieBack, AnimMode.FinalFrame);
        }

        /// <summary>
        /// Starts the death animation now, facing away from the cause position. Setting the segment
        /// to 0 tells UpdateDying this is not a delayed death, so it only runs the animation out
        /// and then marks the element Dead.
        /// </summary>
        internal void BeginDyingImmediately(Vector3 causeOfDeathPosition, bool checkMorale = true) {
            if (Action == ElementAction.Dying || Action == ElementAction.Dead)
                return;          
            StopAttackingTarget();
            EnableMovementEffects(false);
            currentPathSegment = 0;
            SetActionAndConfig(ElementAction.Dying);
            SetDieAnimation(causeOfDeathPosition.ToPos2());
            StillMovingLogically = true;
            StillMovingGraphically = !(Avatar == null);
            // The unit is told after the action changes, so the element already reads as dead to
            // anything the notification triggers.
            Unit.NotifyElementDied(this, checkMorale);
        }

        /// <summary>
        /// Rolls the element's own random stream against the kill chance. For example, with a kill
        /// chance of 0.3, a roll of 0.25 kills and a roll of 0.6 does not. It returns true only on
        /// a kill, crediting the firing unit when there is one.
        /// </summary>
        internal override bool HitByMissile(ElementController firingElement, ProjectileType ammo, Vector3 hitPosition) {
            bool dead = false;
            float killChance = CombatRules.CalcBasicMissileKillChance(firingElement, ammo, Element);
            float chance = FastRandom.NextFloat(ref randomSeed);
            if (chance < killChance) {
                BeginDyingImmediately(hitPosition); // for triggered death animations
                if (firingElement != null) {
                    firingElement.Unit.NotifyMadeKill(this, false);
                }
                dead = true;
                if (Avatar != null) {
                    ElementHelper.PlayDeathSound(this, 2 * .1f);
                    // Flesh-hit sounds are added only for infantry and cavalry.
                    if (Element.Type == UnitType.ElementType.Infantry || Element.Type == UnitType.ElementType.Cavalry) {
                        SoundSet.Play("HitFlesh", Pos3);
                    }
                }
            }
            else {
                // Play a hit sound
                bool flinched = false;
                // Survivors that are idle or guarding soldiers (artillery crews excluded) raise a
                // high block. The sound then uses the shield's metallic chance instead of the
                // armour's.
                if ((Action == ElementAction.Idle || Action == ElementAction.BlockedFromCombat)) {
                    if (this is SoldierController && Element.Type != UnitType.ElementType.ArtilleryEngine) {
                        // No flinch for archers?
                        SetAnimation(AnimAction.BlockHigh, AnimMode.Once);
                        flinched = true;
                    }
                }
                if (flinched) {
                    PlayRandomHitSound(Element.ShieldClass.Metallic, 0);
                }
                else {
                    PlayRandomHitSound(Element.ArmorClass.Metallic, 0);
                }
            }
            return dead;
        }

        /// <summary>
        /// Same roll as HitByMissile, but the kill chance depends only on the ammo and the target
        /// element. A survivor gets no reaction and no sound.
        /// </summary>
        internal override bool HitByExplosion(ElementController firingElement, ProjectileType ammo, Vector3 missilePos) {
            bool dead = false;
            float killChance = CombatRules.CalcBasicExplosionKillChance(ammo, Element);
            float chance = FastRandom.NextFloat(ref randomSeed);
            if (chance < killChance) {
                BeginDyingImmediately(missilePos); // for triggered death animations
                dead = true;
                ElementHelper.PlayDeathSound(this, 2 * .1f);

                if (firingElement != null) {
                    firingElement.Unit.NotifyMadeKill(this, false);
                }
            }
            else {
                // Nothing
            }
            return dead;
        }

        /// <summary>
        /// Firing starts in the Reloading action at segment 0. UpdateReloading then hands the path
        /// to FiringHelper.ProcessFiringSequence.
        /// </summary>
        internal virtual void BeginShooting(ActionPath ap) {
            currentPath = ap;
            currentPathSegment = 0;
            SetActionAndConfig(ElementAction.Reloading);
        }

        /// <summary>
        /// Melee configuration is set before the action. SetActionAndConfig can still replace it if
        /// the new action has a special or default config, and it keeps it if the action is
        /// unchanged.
        /// </summary>
        internal void SetMeleeConfig(ElementAction ac) {
            SetElementConfig(SoldierModel.Configuration.Melee);
            SetActionAndConfig(ac);
        }

        // Start and stop firing, etc.
        public virtual void UpdateSecondaryAction(SoldierGridManager soldierGrid) {
        }

        public virtual void CancelSecondaryAction() {
        }

        public virtual void StartSecondaryAction(SoldierGridManager soldierGrid) {
        }

        /// <summary>
        /// Melee links are nulled directly rather than through StopAttackingTarget, so no unit
        /// notifications are sent and no other element's list is edited.
        /// </summary>
        internal virtual void PostBattle(bool setIdle) {
            // Standard soldiers just need to be cleared
            attackTarget = null;
            firstAttacker = null;
            targetsNextAttacker = null;
            numAttackers = 0;
            if (setIdle) {
                posController.Clear();
                StillMovingGraphically = StillMovingLogically = false; // Call straight away
                BeginIdle();
                // Removes any lift or drop left over from an animated height.
                heightOffset = 0;
            }
        }

        // Can be overridden by element types that don't need CombatProxies
        internal abstract void CreateAvatar(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex);
        internal abstract void PromptRerequestSpritePage(SoldierSpriteManager.FrameContents req);
        public abstract CoreAnimation GetBaseActorAnimation();
        public abstract CoreAnimation GetBlockAnim(AnimAction ac);
        internal abstract void CreateCollisionProxy(SoldierGridManager soldierGrid);
        internal abstract void RemoveCollisionProxy(SoldierGridManager soldierGrid);
        internal abstract void UpdateCollisionProxy(SoldierGridManager soldierGrid, bool newBlocking);
        internal abstract bool IsPositionClear(SoldierGridManager soldierGrid, Vector2 testPos, float testFacing);
        /// <summary>
        /// Receives the position the element had before the move so the grid can relocate its
        /// entry.
        /// </summary>
        internal abstract void UpdateSoldierGrid(SoldierGridManager soldierGrid, Vector2 oldPos);
        protected abstract SoldierModel.Configuration GetBaseActorConfig();
        protected abstract void SetElementConfig(SoldierModel.Configuration newConfig);
        protected abstract void SetDefaultElementConfig();
        protected abstract void SetIdleAnimation(bool startingIdle);
        protected abstract void SetAnimation(AnimAction action, AnimMode mode);
        // Returns the animation that will be played to attack, null for failure
        protected abstract CoreAnimation SetAttackAnimation(ElementController target, out bool highAttack);
        protected abstract void SetDieAnimation(Vector2 killedFrom);
        protected abstract void SetActionTestAnimation(AnimAction ac, uint variation);
        protected abstract bool KnockBackAllowed();
        protected abstract bool StepBackAllowed();
        protected abstract void ReactToNonFatalAttack(ElementController striker, bool highAttack, DirBits direction, CoreAnimation hitAnim);
        protected abstract bool HitEnemyWhileMoving(ElementController hitElement);
        /// <summary>
        /// TestCollision asks this for whatever would block the element at the candidate position
        /// and facing.
        /// </summary>
        protected abstract CollidableItem GetFirstItemAheadOfMove(SoldierGridManager soldierGrid, Vector2 pos2, float nf);

        /// <summary>
        /// True when there is no path, when the index is past the end, or when the current segment
        /// waits for the unit. For example, the unstarted marker 255 counts as past the end of any
        /// path with fewer than 255 segments.
        /// </summary>
        internal bool IsWaitingForUnitToFire() {
            if (currentPath == null) {
                return true;
            }
            if (currentPathSegment >= currentPath.NumSegments) {
                return true;
            }
            ActionPath.Segment s = currentPath.GetSegment(currentPathSegment);
            return s.Type == ActionPath.SegmentType.FS_WaitForUnit;
        }

        /// <summary>
        /// Shares the randomSeed stream with the combat rolls.
        /// </summary>
        internal float GetElementRandom() {
            return FastRandom.NextFloat(ref randomSeed);
        }

        #endregion

        #region Actions

        public static CoreAnimation GetActionAnimOrIdle(UnitType.Actor actor, AnimAction action, SoldierModel.Configuration config) {
            // Falls back to the idle pose when the configuration has no animation for the action.
            AnimSet animSet = actor.GetAnimSet(config);
            CoreAnimation pose = animSet.Animations[(int) action];
            if (pose == null) {
                pose = animSet.IdlePose;
            }
            return pose;
        }

        public static CoreAnimation GetActionAnimOrIdle(UnitType.Actor actor, AnimAction action, uint variation,
            SoldierModel.Configuration config) {
            CoreAnimation pose;
            AnimSet animSet = actor.GetAnimSet(config);
            // Where variants exist, the variation selects one by remainder. For example, variation
            // 7 with 3 choices picks index 1. Without variants, this behaves like the
            // single-animation overload.
            if (animSet.AnimationChoices[(int) action] != null) {
                long index = (long) variation % animSet.AnimationChoices[(int) action].Count;
                pose = animSet.AnimationChoices[(int) action][(int) index];
            }
            else {
                pose = animSet.Animations[(int) action];
                if (pose == null) {
                    pose = animSet.IdlePose;
                }
            }
            return pose;
        }

        /// <summary>
        /// Uses the nearest slower gait the animation set has: Run falls back to Jog, then Walk,
        /// then the idle pose; Jog falls back to Walk, then the idle pose; any other speed goes
        /// straight to the idle pose.
        /// </summary>
        public static CoreAnimation GetBestMovementAnim(UnitType.Actor actor, AnimAction speed, SoldierModel.Configuration config) {
            AnimSet animSet = actor.GetAnimSet(config);
            CoreAnimation move = animSet.Animations[(int) speed];
            if (move == null) {
                if (speed == AnimAction.Run) {
                    move = animSet.Animations[(int) AnimAction.Jog];
                    if (move == null) {
                        move = animSet.Animations[(int) AnimAction.Walk];
                    }
                }
                else if (speed == AnimAction.Jog) {
                    move = animSet.Animations[(int) AnimAction.Walk];
                }
                if (move == null) {
                    move = animSet.IdlePose; // Should always be a move action for movement, if not then use idle
                }
            }
            return move;
        }

        internal void ActionTest(AnimAction ac, uint variation) {
            // Plays an animation variant for testing. Dust is released because no locomotion
            // follows, and UpdateActionTest only tracks whether posController has finished.
            ReleaseMovementEffects();
            SetActionAndConfig(ElementAction.ActionTest);
            SetActionTestAnimation(ac, variation);
        }
        
        #endregion

        #region Individual Movements

        /// <summary>
        /// Setting the current action again returns at once, so the configuration is not re-applied
        /// and any projectile is kept.
        /// </summary>
        protected virtual void SetActionAndConfig(ElementAction newAc) {
            if (_action == newAc) {
                return;
            }
            _action = newAc;
            // A projectile survives only between Firing and Reloading. Any other action returns it
            // to ProjectileManager.
            if (projectile != null && newAc != ElementAction.Firing && newAc != ElementAction.Reloading) {
                ProjectileManager.Free(projectile);
                projectile = null;
            }
            // Num acts as the "no special config" marker. An action's special config wins.
            // Otherwise actions flagged by ElementHelper get the default config, except Idle under
            // guard-on-idle, which takes Melee. Every other action leaves the config as it was.
            SoldierModel.Configuration specialConfig = ElementHelper.SpecialConfigForAction(newAc);
            if (specialConfig != SoldierModel.Configuration.Num) {
                SetElementConfig(specialConfig);
            }
            else if (ElementHelper.UseDefaultActionForConfig(newAc)) {
                if (newAc == ElementAction.Idle && Unit.GuardOnIdle()) {
                    SetElementConfig(SoldierModel.Configuration.Melee);
                }
                else {
                    SetDefaultElementConfig();
                }
            }
        }

        /// <summary>
        /// Plans a straight move and a turn toward the direction of travel, run together by
        /// posController. The final TargetFacing is applied later by TurnToFaceOrIdle. For example,
        /// 6 units at speed 3 takes 2 seconds, while a 90 degree turn toward the heading takes 0.5
        /// seconds.
        /// </summary>
        protected virtual void SetMoveTo(Vector2 targetPos, float targetFacing, AnimAction action) {
            action = ElementHelper.GetFasterSpeedUpTo(Element, action, GetBaseActorConfig());
            TargetPos = targetPos;
            TargetFacing = targetFacing;
            float diffx = targetPos.x - Position.x;
            float diffz = targetPos.y - Position.y;
            float target = GameUtils.Vec2ToFacing(new Vector2(diffx, diffz));
            float dist = new Vector2(diffx, diffz).magnitude;
            // GetSpeed never returns 0, so the division is defined. A zero distance gives a
            // zero-length move.
            float timeToMove = dist / GetSpeed(action);

            float amount = Facing.UnsignedTurnAmount(target);
            float timeToTurn = amount * turnRate;
            // The move is planned before the turn, and both run from the same current position and
            // facing.
            posController.BeginMove(Position, targetPos, timeToMove);
            posController.BeginTurn(Facing, target, timeToTurn);
            StillMovingLogically = true;
            if (Avatar != null) {
                StillMovingGraphically = true;
            }
            BeginLocomotion(action);
            MoveSpeed = action;
            EnableMovementEffects(true);
        }

        /// <summary>
        /// Moves along an arc around the pivot, keeping the distance from the pivot. For example, a
        /// 3 unit radius swung 90 degrees is a 4.71 unit arc, which takes 3.14 seconds at speed
        /// 1.5. Clockwise wheels get a positive angle and anticlockwise ones a negative angle.
        /// </summary>
        protected virtual void SetWheelTo(Vector2 targetPos, Vector2 pivot, float targetFacing, AnimAction action) {
            TargetPos = targetPos;
            TargetFacing = targetFacing;

            Vector2 targetOffset = TargetPos - pivot;
            Vector2 sourceOffset = Position - pivot;
            // An end within 0.1 units of the pivot leaves no usable radius, so the element only
            // turns in place.
            if (sourceOffset.sqrMagnitude < 0.01f || targetOffset.sqrMagnitude < 0.01f) {
                TurnToTargetFacing(targetFacing);
                return;
            }

            // The normalised dot product gives the cosine of the wheel angle. It is clamped to -1..1
            // because rounding can push it just past either end, and Acos would then return NaN.
            float arcAngle = Vector2.Dot(sourceOffset, targetOffset);
            arcAngle /= targetOffset.magnitude;
            arcAngle /= sourceOffset.magnitude;
            if (arcAngle >= 1.0f) {
                arcAngle = 1.0f; // Moving a short distance can result in a tiny amount being added
            }
            else if (arcAngle <= -1.0f) {
                arcAngle = -1.0f; // A wheel of 180 degrees can come out a tiny amount under
            }
            arcAngle = Mathf.Acos(arcAngle); // In radians

            // A wheel of under 2 degrees becomes a straight move that keeps the current facing.
            if (arcAngle*Mathf.Rad2Deg < 2) {
                SetMoveTo(targetPos, Facing, action);
                return;
            }

            if (!GameUtils.IsClockwise(sourceOffset, targetOffset))
                arcAngle = -arcAngle;

            float arcRadius = sourceOffset.magnitude;
            float arcLength = arcRadius*Mathf.Abs(arcAngle);
            float timeToMove = arcLength / GetSpeed(action);

            Vector2 start = Position;
            posController.BeginWheel(start, Facing, arcAngle*Mathf.Rad2Deg, pivot, timeToMove);
            StillMovingLogically = true;
            if (Avatar != null) {
                StillMovingGraphically = true;
            }
            BeginLocomotion(action);
        }

        protected CoreAnimation ChooseRandomAnim(UnitType.Actor actor, AnimAction animAction, SoldierModel.Configuration config) {
            // Picks a random variant from the element's random stream when variants exist.
            // Otherwise it returns the single animation, which may be null because there is no
            // idle fallback here.
            CoreAnimation anim = null;
            AnimSet animSet = actor.GetAnimSet(config);
            var animSetChoices = animSet.AnimationChoices[(int) animAction];
            if (animSetChoices != null) {
                anim = animSetChoices[FastRandom.Range(animSetChoices.Count, ref randomSeed)];
            }
            else {
                anim = animSet.Animations[(int) animAction];
            }
            return anim;
        }

        #endregion

        #region Attack
        /// <summary>
        /// Re-targeting the current target logs an error but still proceeds. The old link is
        /// removed first so its target's count drops. attackTarget is assigned before the new
        /// target's AttackerAdded runs, and that ordering is what stops the mutual call from
        /// recursing.
        /// </summary>
        protected virtual void SetNewAttackTarget(ElementController newTarget, bool startImmediately) {
            if (newTarget == attackTarget) {
                UnityEngine.Debug.LogError("Attacking existing target");
           }
            if (attackTarget != null) {
                StopAttackingTarget();
            }
            attackTarget = newTarget;
            // If the target is free, this makes it attack back. For example, A targets B;
            // B.AttackerAdded(A) sees that B has no target and calls B.SetNewAttackTarget(A);
            // A.AttackerAdded(B) then finds A already targeting B and stops there.
            newTarget.AttackerAdded(this);
            Unit.NotifyAttacking(newTarget, true);
            // An immediate start rolls the strike now. A delayed start guards and waits 1 second,
            // so UpdateFight acts once posController reports DoneLogical.
            if (startImmediately) {
                InitFightAction();
                AttemptAttack();
                StillMovingLogically = false;
                EnableMovementEffects(false);
            }
            else {
                InitFightAction();
                SetAnimation(AnimAction.Guard, AnimMode.Once);
                StillMovingLogically = false;
                currentPath = null;
                EnableMovementEffects(false);
                posController.BeginWait(1.0f, Position, Facing); // Delay until next logic update; enough time for melee to start anyway
            }
        }

        /// <summary>
        /// Safe to call with no target. It unlinks this element from the target's list and tells
        /// the unit the attack has ended.
        /// </summary>
        private void StopAttackingTarget() {
            if (attackTarget != null) {
                attackTarget.AttackerStopsAttacking(this);
                Unit.NotifyAttacking(attackTarget, false);
                attackTarget = null;
            }
        }

        /// <summary>
        /// Unlinks the attacker from the singly linked list. For example, with A→B→C, removing B
        /// makes A point to C and clears B's link. An attacker that is not on the list only raises
        /// a warning and leaves the count unchanged.
        /// </summary>
        protected void AttackerStopsAttacking(ElementController attacker) {
            bool found = false;
            if (firstAttacker == attacker) {
                found = true;
                firstAttacker = attacker.targetsNextAttacker;
                attacker.targetsNextAttacker = null;
            }
            else {
                for (ElementController c = firstAttacker; c != null; c = c.targetsNextAttacker) {
                    ElementController next = c.targetsNextAttacker;
                    if (next == attacker) {
                        c.targetsNextAttacker = next.targetsNextAttacker;
                        next.targetsNextAttacker = null;
                        found = true;
                        break;
                    }
                }
            }

            if (found) {
                numAttackers--;
                Unit.NotifyAttackedBy(attacker, false);
            }
            else {
                MyDebug.Warning("Combat", "Attacker not on list stopped attacking");
            }
        }

        /// <summary>
        /// Appends the attacker at the tail, so the list stays in arrival order. A duplicate is
        /// rejected with an error before anything changes.
        /// </summary>
        protected void AttackerAdded(ElementController attacker) {
            // Check for loops
            for (ElementController c = firstAttacker; c != null; c = c.targetsNextAttacker) {
                if (c == attacker) {
                    UnityEngine.Debug.LogError("Loop in attacker list");
                    return;
                }
            }
            if (firstAttacker == null) {
                firstAttacker = attacker;
            }
            else {
                ElementController c = firstAttacker;
                while (true) {
                    if (c.targetsNextAttacker == null) {
                        c.targetsNextAttacker = attacker;
                        break;
                    }
                    c = c.targetsNextAttacker;
                }
            }
            numAttackers++;
            Unit.NotifyAttackedBy(attacker, true);
            // An element that is idle, guarding, firing, reloading or already fighting turns on
            // its first attacker if it has no target of its own. Moving, fleeing, falling back and
            // dying elements do not.
            if (Action == ElementAction.BlockedFromCombat || Action == ElementAction.Fight ||
                Action == ElementAction.Idle || Action == ElementAction.Reloading || Action == ElementAction.Firing) {
                if (attackTarget == null) {
                    SetNewAttackTarget(attacker, false);
                }
            }
        }

        /// <summary>
        /// Sets a flag for each window that overlaps the angular span the target covers relative to
        /// the attacker's facing: Center is -10 to 10 degrees, Right is 40 to 50 and Left is -50 to
        /// -40. The target is widened by 0.1 units. For example, a span from 35 to 55 sets only
        /// Right.
        /// </summary>
        protected static AttackDirs GetAllowedAttackDirs(ElementController target, Vector2 attackerPos, float attackerFacing) {
            float left, right;
            float targetEffectiveRadius = target.Radius + 0.1f;
            BattleUtils.GetTargetAngleCoverage(target.Position, targetEffectiveRadius, attackerPos, attackerFacing, out left, out right);
            AttackDirs result = AttackDirs.None;
            if (left < 10 && right > -10) {
                result |= AttackDirs.Center;
            }
            if (left < 50 && right > 40) {
                result |= AttackDirs.Right;
            }
            if (left < -40 && right > -50) {
                result |= AttackDirs.Left;
            }
            return result;
        }

        /// <summary>
        /// Strikes against dying or dead elements are ignored. Hit directions map to mirrored death
        /// animations: a strike from the Left plays DieRight, from the Right plays DieLeft, and
        /// from the Rear plays DieForward.
        /// </summary>
        protected void NotifyStrike(ElementController striker, StrikeResult result, bool highAttack, DirBits direction, CoreAnimation hitAnim) {
            if (Action == ElementAction.Dead || Action == ElementAction.Dying) {  // Shouldn't really happen
                return;
            }
            if (result == StrikeResult.Kill) {
                striker.Unit.NotifyMadeKill(this, true);
                AnimAction deathAnim = AnimAction.DieBack;
                if (direction == DirBits.Left) {
                    deathAnim = AnimAction.DieRight;
                }
                else if (direction == DirBits.Right) {
                    deathAnim = AnimAction.DieLeft;
                }
                else if (direction == DirBits.Rear) {
                    deathAnim = AnimAction.DieForward;
                }

                // The death waits until the attack's contact trigger. For example, with a contact
                // trigger at 0.4 seconds, the element guards for 0.4 seconds and then falls.
                // Animations with fewer than two triggers use 1 ms.
                float hitContactTime = 0;
                if (hitAnim.NumTriggerTimes >= 2) {
                    hitContactTime = hitAnim.GetTriggerTime(1); // Apex
                }
                if (hitContactTime <= 0) { // Should not happen
                    hitContactTime = 0.001f;
                }

                // The queued single-segment path stores the death animation and the striker's
                // position. Segment 255 tells UpdateDying to start that animation once the wait
                // ends. The unit is notified now, not when the fall begins.
                SetActionAndConfig(ElementAction.Dying);
                SetAnimation(AnimAction.Guard, AnimMode.Once);
                posController.BeginWait(hitContactTime, Position, Facing);
                EnableMovementEffects(false);
                StillMovingLogically = true;
                StillMovingGraphically = true;
                ActionPath ap = new ActionPath(1);
                ap.AddAnimationSegment(deathAnim, striker.Position);
                currentPath = ap;
                currentPathSegment = 255;
                if (Avatar != null) {
                    SoundSet.PlayDelayed("HitFlesh", Pos3, hitContactTime, 1.0f);
                }
                StopAttackingTarget();
                Unit.NotifyElementDied(this, true);
            }
            else if (result == StrikeResult.KnockBack) {
                StopAttackingTarget();
                // Cannot act while fleeing
                if (Action != ElementAction.Flee) {
                    BeginFallBack(true);
                }
            }
            else if (result == StrikeResult.None && Action != ElementAction.Flee && Action != ElementAction.FallingBack) {
                ReactToNonFatalAttack(striker, highAttack, direction, hitAnim);
            }
        }

        protected float StartDelayedBlock(bool highAttack, CoreAnimation hitAnim) {
            AnimAction blockAnim = highAttack ? AnimAction.BlockHigh : AnimAction.Block;
            float blockTime = 0;
            CoreAnimation anim = GetBlockAnim(blockAnim);
            if (anim != null && anim.NumTriggerTimes > 0)
                blockTime = anim.GetTriggerTime(1);
            // The block is timed so that its trigger point lines up with the attack's contact
            // trigger. When the block animation has no triggers, blockTime stays at 0 and the
            // delay is the contact time. A delay of 0 or less is raised to 1 ms.
            float delayTime = hitAnim.GetTriggerTime(2) - blockTime;
            // For example, a contact trigger at 0.5 seconds and a block trigger at 0.2 seconds
            // give a 0.3 second delay.
            if (delayTime <= 0) {
                delayTime = 0.001f;
            }

            // Guard briefly until the element needs to be activated
            SetAnimation(AnimAction.Guard, AnimMode.Once);
            posController.BeginWait(delayTime, Position, Facing);
            ActionPath ap = new ActionPath(1);
            ap.AddAnimationSegment(blockAnim);
            currentPath = ap;
            currentPathSegment = 255;
            return delayTime;
        }

        protected virtual void ReleaseMovementEffects() {
            // The emitter is detached from the avatar before it goes back to DustAndSprayManager.
            if (Avatar != null && Avatar.ParticleEffect != null) {
                GameObject e = Avatar.ParticleEffect;
                Avatar.ParticleEffect = null;
                DustAndSprayManager.Free(e);
            }
        }

        /// <summary>
        /// Makes one melee strike against attackTarget and returns false, without rolling, when no
        /// attack animation could start. The kill chance is a percentage built from the combat
        /// rules and compared with a roll from the element's own stream. Kill is tested first, so
        /// knockback happens only when the roll falls between the kill chance and the capped
        /// knockback chance.
        /// </summary>
        private bool AttemptAttack() {
            bool attackerHighAttack;
            CoreAnimation anim = SetAttackAnimation(attackTarget, out attackerHighAttack);
            bool attackAnimStarted = anim != null;
            if (attackAnimStarted) {
                DirBits direction = ElementHelper.GetAttackDirectionRelativeToDefender(this, attackTarget);

                // A random roll will determine if there's any hit. The roll must be global so all
                // players get the same result. Don't use the local random generator
                float attChance = CombatRules.CalcBasicKillChance(Element, attackTarget.Element)
                    *KillChanceSituatuinAdjustments(attackTarget, direction)
                    *CombatRules.KillChanceAdjustmentsForUnits(Unit, attackTarget.Unit)
                    *CombatRules.KillChanceModifierForElementTypes(
                        Element, Unit.OwningPlayer, attackTarget.Element, attackTarget.Unit.OwningPlayer)
                    *100;
                float knockBackChance = CombatRules.KnockBackChance*attChance;
                if (knockBackChance > CombatRules.MaxKnockBackChance) {
                    knockBackChance = CombatRules.MaxKnockBackChance;
                }
                int roll = FastRandom.Range(100, ref randomSeed);
                StrikeResult result = roll < attChance ? StrikeResult.Kill :
                    roll < knockBackChance ? StrikeResult.KnockBack : StrikeResult.None;
                // Targets that cannot be knocked back take a plain hit instead.
                if (result == StrikeResult.KnockBack && !attackTarget.KnockBackAllowed()) {
                    result = StrikeResult.None;
                }
                attackTarget.NotifyStrike(this, result, attackerHighAttack, direction, anim);
                // Both kill and knockback end this attack, so UpdateFight looks for a new target
                // on a later tick.
                if (result == StrikeResult.Kill) {
                    StopAttackingTarget();
                }
                else if (result == StrikeResult.KnockBack) {
                    StopAttackingTarget();
                }
                if (Avatar != null) {
                    // The battle cry uses the local random generator, so it does not shift the
                    // element's combat rolls.
                    int rand = GameController.LocalRandom.Range(100);
                    if (rand < 50) {
                        SoundSet.Play("BattleCry", Pos3);
                    }
                }
            }
            return attackAnimStarted;
        }

        /// <summary>
        /// Multiplies the situational factors. Terrain applies when the target stands on the map,
        /// height applies when the attacker stands on the map too, and attack direction always
        /// applies. The height factor takes attacker height minus target height, so attacking
        /// downhill passes a positive difference.
        /// </summary>
        protected float KillChanceSituatuinAdjustments(ElementController target, DirBits attackDirection) {
            float adj = 1;
            SPos targetSq = SMap.WorldToSquare(target.Position.x, target.Position.y);
            if (SMap.Current.OnMap(targetSq)) {
                TerrainType t = SMap.Current.GetTerrain(targetSq);
                adj *= CombatRules.KillChanceAdjustmentForTerrain(Unit.OwningPlayer, Element, target.Unit.OwningPlayer, target.Element, t);
                SPos posSq = SMap.WorldToSquare(Position.x, Position.y);
                if (SMap.Current.OnMap(posSq)) { // Boost for ground advantage
                    float h = HeightMapManager.GetHeightAtPoint(Position.x, Position.y);
                    float th = HeightMapManager.GetHeightAtPoint(target.Position.x, target.Position.y);
                    adj *= CombatRules.KillChanceAdjustmentForHight(h - th, this);
                }
            }
            adj *= CombatRules.KillChanceAdjustmentForAttackDirection(attackDirection, target.Element);
            return adj;
        }

        private void TurnToFaceTarget() {
            // Does nothing when no turn is needed. Turns of under 1 degree are raised to 1 degree
            // in the same direction; for example, 0.3 becomes 1 and -0.4 becomes -1.
            float minTurn = BattleUtils.MinTurnToFace(attackTarget.Position, attackTarget.Radius, Position, Facing);
            if (minTurn == 0) {
                return;
            }
            // Make sure relative directions don't change due to precision error on the client
            float adjMinTurn = minTurn;
            if (Mathf.Abs(adjMinTurn) < 1) {
                adjMinTurn = 1 * Mathf.Sign(adjMinTurn);
            }
            TargetFacing = GameUtils.AdjustFacing(Facing, adjMinTurn);
            TurnToTargetFacing(TargetFacing);
        }

        /// <summary>
        /// Chooses the opponent needing the smallest turn. An existing target starts as the best,
        /// and an attacker replaces it only with a strictly smaller turn. With no target, the first
        /// attacker wins ties. The result is null only when there is neither a target nor any
        /// attacker.
        /// </summary>
        private ElementController FindMostStraightAheadOpponent() {
            ElementController best = null;
            float bestTurnTime = float.MaxValue;
            if (attackTarget != null) { // Always prefer existing target
                best = attackTarget;
                float minTurn = BattleUtils.MinTurnToFace(attackTarget.Position, attackTarget.Radius, Position, Facing);
                bestTurnTime = Mathf.Abs(minTurn);
            }
            for (ElementController c = firstAttacker; c != null; c = c.targetsNextAttacker) {
                if (c == attackTarget)
                    continue;
                float minTurn = BattleUtils.MinTurnToFace(c.Position, c.Radius, Position, Facing);
                float turnTime = Mathf.Abs(minTurn);
                if (bestTurnTime == float.MaxValue || turnTime < bestTurnTime) {
                    best = c;
                    bestTurnTime = turnTime;
                }
            }
            return best;
        }

        // True if collision
        private bool TestCollision(SoldierGridManager soldierGrid, Vector2 pos2, float nf) {
            CollidableItem item = GetFirstItemAheadOfMove(soldierGrid, pos2, nf);
            if (item != null) {
                if (item.IsElement) {
                    ElementController e = item.GetElement();
                    if (e.Unit.BattleAlliance != Unit.BattleAlliance) {
                        if (e.Action == ElementAction.Dead || e.Action == ElementAction.Dying) {
                            MyDebug.Error("Battle", "Dead soldier still in collision grid");
                            e.RemoveCollisionProxy(soldierGrid); // Remove obsolete soldier!
                            return false;
                        }

                        UpdateCollisionProxy(soldierGrid, true);
                        return HitEnemyWhileMoving(e);
                    }
                    else {
                        // A friend from the same unit, or from a unit in combat, makes the proxy
                        // blocking. Either way, the friend stops the move only if it lies ahead.
                        if (e.Unit == Unit || e.Unit.AnyInCombat) {
                            UpdateCollisionProxy(soldierGrid, true);
                            // Don't pass - just compress
                        }
                        Vector2 f = (pos2 - Position).normalized;
                        Vector2 friendLoc = e.Position - Position;
                        // Projects the friend's offset onto the step direction. A result of zero
                        // or more means the friend is level or ahead and stops the move; a friend
                        // behind does not.
                        float xp = Vector2.Dot(friendLoc, f);
                        if (xp >= 0) {
                            StopOnHittingBlockingFriend();
                            return true;
                        }
                    }
                }
                else {
                    StopOnHittingBuilding();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops in BlockedFromCombat with a guard pose, ending any attack and dust.
        /// StopOnHittingBuilding below does the same for buildings.
        /// </summary>
        protected void StopOnHittingBlockingFriend() {
            StopAttackingTarget();
            SetActionAndConfig(ElementAction.BlockedFromCombat);
            SetAnimation(AnimAction.Guard, AnimMode.Once);
            StillMovingLogically = false;
            EnableMovementEffects(false);
        }

        protected void StopOnHittingBuilding() {
            StopAttackingTarget();
            SetActionAndConfig(ElementAction.BlockedFromCombat);
            SetAnimation(AnimAction.Guard, AnimMode.Once);
            StillMovingLogically = false;
            EnableMovementEffects(false);
        }

        #endregion

        #region Action Updates
        /// <summary>
        /// Assigns Facing directly. The avatar follows through GraphicsUpdate rather than through
        /// SetFacing.
        /// </summary>
        private void SetFacingWithCheck(float nf) {
            Facing = nf;
        }

        protected void UpdateIdle() {
            // Re-enters idle each time posController finishes, so SetIdleAnimation is called again
            // with startingIdle false.
            if (posController.DoneLogical)
                BeginIdle();
        }

        private void UpdateMoving() {
            // When the move finishes, the element either turns to the target facing or goes idle.
            StillMovingLogically = !posController.DoneLogical;
            if (!StillMovingLogically) {
                TurnToFaceOrIdle();
            }
        }

        private void TurnToFaceOrIdle() {
            // This can resume a turn that was interrupted in a move-turn
            float cFacing = posController.LogicalFacing;
            // A facing within 1 degree of the target counts as done. Otherwise the action is set
            // to Moving so UpdateMoving watches the turn and comes back here when it ends, which
            // is also how a finished path ends up in Moving before idling.
            if (!Mathfx.ApproxDegrees(TargetFacing, cFacing, 1f)) {
                SetActionAndConfig(ElementAction.Moving);
                TurnToTargetFacing(TargetFacing);
            }
            else {
                BeginIdle();
            }
        }

        private void UpdateActionPath() {
            // 255 means the path has not started. Otherwise the next segment begins only when
            // posController finishes the current one.
            if (currentPathSegment == 255) {
                StartNewPathSegment();
            }
            else {
                StillMovingLogically = !posController.DoneLogical;
                if (!StillMovingLogically) {
                    StartNewPathSegment();
                }
            }
        }

        private void StartNewPathSegment() {
            // Advances the index, ending the path when it reaches the segment count. Every segment
            // type marks the element as moving afterwards, including types that start no move.
            if (currentPathSegment == 255) {
                currentPathSegment = 0;
            }
            else {
                currentPathSegment++;
            }
            if (currentPathSegment == currentPath.NumSegments) {
                StillMovingLogically = false;
                TurnToFaceOrIdle(); // This could call StartNewPathSegment
                return;
            }
            ActionPath.Segment s = currentPath.GetSegment(currentPathSegment);
            switch (s.Type) {
                case ActionPath.SegmentType.Straight:
                case ActionPath.SegmentType.Curve: {
                        Vector2 targetSegment = s.Target;
                        Vector2 vecToTarget = targetSegment - Position;
                        // Targets nearer than 0.2 units are skipped by recursing to the next
                        // segment. The inner call sets the flags, hence the immediate return.
                        if (vecToTarget.magnitude < 0.2f) {
                            // Need to skip very short distances or we'll have a divide by near-zero
                            StartNewPathSegment();
                            return;
                        }
                        float targetFacing = GameUtils.Vec2ToFacing(vecToTarget);
                        // The final segment's target is pulled back along the approach by (1 -
                        // param). For example, with a param of 0.75 and a target 8 units away, the
                        // element stops at 6 units. The facing still points at the full target.
                        if (currentPathSegment == finalPathSeg && finalSegmentPosParam != 1.0f) { // Special handling of shortened final segment
                            Vector2 v = new Vector2(targetSegment.x, targetSegment.y);
                            v -= vecToTarget * (1.0f - finalSegmentPosParam);
                            targetSegment = v;
                        }
                        if (s.Type == ActionPath.SegmentType.Curve) {
                            // Curve segments wheel around their pivot, with Param1 as the end
                            // facing.
                            SetWheelTo(targetSegment, s.Pivot, s.Param1, s.Action);
                        }
                        else {
                            SetMoveTo(targetSegment, targetFacing, s.Action);
                        }
                    }
                    break;
                case ActionPath.SegmentType.PlayAnimation:
                    SetAnimation(s.Action, AnimMode.Once);
                    break;

                case ActionPath.SegmentType.MoveToIndividualTarget:
                    // Reuses the element's own TargetPos and TargetFacing, at jog speed.
                    SetMoveTo(TargetPos, TargetFacing, AnimAction.Jog);
                    break;

                case ActionPath.SegmentType.Wait:
                    // Param1 is the wait length in seconds.
                    posController.BeginWait(s.Param1, Position, Facing);
                    break;

            }
            StillMovingLogically = true;
            StillMovingGraphically = !(Avatar == null);
        }

        private void UpdateActionTest() {
            StillMovingLogically = !posController.DoneLogical;
            if (!StillMovingLogically) {
            }
        }

        /// <summary>
        /// With no path, this only tracks posController. An element with no projectile, or an
        /// artillery engine, also just tracks. Otherwise FiringHelper processes the sequence and
        /// returns the segment index to continue from.
        /// </summary>
        protected virtual void UpdateReloading(SoldierGridManager grid) {
            if (currentPath == null) {
                StillMovingLogically = !posController.DoneLogical;
                return;
            }
            if (Element.Projectile == null || Element.Type == UnitType.ElementType.ArtilleryEngine) { // User cancelled during a loop cycle
                StillMovingLogically = !posController.DoneLogical;
            }
            else {
                currentPathSegment = FiringHelper.ProcessFiringSequence(currentPath, currentPathSegment, grid, this);
            }
        }

        /// <summary>
        /// Mirrors UpdateReloading for the Firing action.
        /// </summary>
        protected virtual void UpdateFiring(SoldierGridManager soldierGrid) {
            if (currentPath == null) {
                StillMovingLogically = !posController.DoneLogical;
                return;
            }
            if (Element.Projectile == null || Element.Type == UnitType.ElementType.ArtilleryEngine) { // User cancelled during a loop cycle
                StillMovingLogically = !posController.DoneLogical;
            }
            else {
                currentPathSegment = FiringHelper.ProcessFiringSequence(currentPath, currentPathSegment, soldierGrid, this);
            }
        }

        /// <summary>
        /// Acts only once posController is idle. A queued segment is played once. Otherwise it
        /// checks the target's range, finds or approaches a new opponent when there is none, or
        /// strikes on one tick in three and guards on the rest.
        /// </summary>
        private void UpdateFight(SoldierGridManager soldierGrid) {
            StillMovingLogically = false; // Can be buggy when set from logic update without any graphics loop

            if (posController.DoneLogical) {
                // Do an attack
                if (currentPath != null) {
                    ActionPath.Segment s = currentPath.GetSegment(0);
                    SetAnimation(s.Action, AnimMode.Once);
                    currentPath = null; // Only do (close) once
                }
                else {
                    if (attackTarget != null) {
                        if (attackTarget.Action == ElementAction.Dying || attackTarget.Action == ElementAction.Dead) {
                            // No priority any more
                            StopAttackingTarget();
                        }
                        else {
                            // Separate from enemies that are too far away or too close
                            float dstSqr = (attackTarget.Position - Position).sqrMagnitude;
                            // Squared distances avoid a square root: more than 4 means beyond 2
                            // units, and the target is dropped; below 0.5 means closer than about
                            // 0.71 units, and the element also steps back.
                            if (dstSqr > 4.0f) {
                                StopAttackingTarget();
                            }
                            else if (dstSqr < 0.5f) {
                                StopAttackingTarget();
                                BeginFallBack(false); // Just step back if too close
                                return;
                            }
                        }
                    }
                    if (attackTarget == null) { // Could have been just removed
                        // With attackers present, the most straight-ahead one within 2 units is
                        // engaged and faced. One further away is approached, by charge if its unit
                        // is fleeing and by a shielded move otherwise.
                        if (firstAttacker != null) {
                            ElementController faceTarget = FindMostStraightAheadOpponent();
                            MyDebug.Assert(faceTarget != null, "Soldiers", "Null straight ahead opponenet");
                            if (faceTarget != null) {
                                // The soldier has to turn and face the opponent before attacking
                                float dstSqr = (faceTarget.Position - Position).sqrMagnitude;
                                if (dstSqr <= 4f) {
                                    SetNewAttackTarget(faceTarget, false);
                                    TurnToFaceTarget();
                                }
                                else {
                                    Vector2 target = faceTarget.Position;
                                    float targetFacing = GameUtils.Vec2ToFacing(target - Position);
                                    if (faceTarget.Unit.CurrentAction == UnitAction.Flee)
                                        BeginMoveToAction(target, targetFacing, AnimAction.Charge);
                                    else
                                        BeginShieldedMove(target, targetFacing); // Shouldn't be any spearman on this condition
                                }
                            }
                        }
                        else if (attackTarget == null) { // firstAttacker could have disengaged
                            // With no attackers, the unit proposes a target. If there is none, or
                            // no way forward, the element guards or idles.
                            ElementController target = Unit.FindNewTargetForElement(this);

                            if (target == null || !BeginMoveToAttack(target, soldierGrid)) {
                                BeginGuardOrIdle();
                            }
                        }
                    }
                    else {
                        // Attempt an attack
                        int say = FastRandom.Range(3, ref randomSeed);
                        if (say == 0 && attackTarget != null) { // Attack was cancelled!
                            bool attacked = AttemptAttack();
                            if (!attacked) {
                                ElementController faceTarget = FindMostStraightAheadOpponent();
                                if (attackTarget != faceTarget && faceTarget != null) {
                                    SetNewAttackTarget(faceTarget, false);
                                }
                                TurnToFaceTarget();
                            }
                        }
                        else {
                            SetAnimation(AnimAction.Guard, AnimMode.Once);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries a point 1 unit toward the opponent. If a friend or a non-element blocks it, the
        /// element sidesteps 1 unit at -45 degrees, then +45 degrees, relative to its current
        /// facing. It returns false when both sides are blocked. An enemy at the forward point does
        /// not count as blocking.
        /// </summary>
        private bool BeginMoveToAttack(ElementController opp, SoldierGridManager soldierGrid) {
            // Try to move into an opening to attack
            Vector2 target = opp.Position;
            Vector2 myDir = target - Position;
            myDir.Normalize();
            float targetFacing = GameUtils.Vec2ToFacing(myDir);
            Vector2 straightForward = Position + myDir;

            // There's a special case where the attacker is behind a friendly fighting unit - move around the mass
            CollidableItem col = soldierGrid.GetCollidingEnemyOrBlocker(this, straightForward, Radius, true);
            bool fwdBlocked = false;
            if (col != null) {
                if (!col.IsElement || col.GetElement().Unit.BattleAlliance == Unit.BattleAlliance) {
                    fwdBlocked = true;
                }
            }
            if (fwdBlocked) {
                float side1 = GameUtils.AdjustFacing(Facing, -45.0f);
                Vector2 step1 = Position + GameUtils.FacingToVec2(side1)*1.0f;
                if (IsPositionClear(soldierGrid, step1, side1)) {
                    target = step1;
                    targetFacing = side1;
                }
                else {
                    float side2 = GameUtils.AdjustFacing(Facing, 45.0f);
                    Vector2 step2 = Position + GameUtils.FacingToVec2(side2)*1.0f;
                    if (IsPositionClear(soldierGrid, step2, side2)) {
                        target = step2;
                        targetFacing = side2;

                    }
                    else {
                        return false; // Another strategy in GUnit
                    }
                }
            }
            BeginShieldedMove(target, targetFacing);
            return true;
        }

        private void UpdateBlockedFromCombat() {
            // Make sure no movement effects
            StillMovingLogically = false; // Can be buggy when set from logic update without any graphics loop
        }

        /// <summary>
        /// Handles both ways of dying. A delayed death (segment 255, wait finished) starts its
        /// animation toward the striker's stored position and plays the death sound. Then, in both
        /// cases, the height offset follows the animation and the element becomes Dead once
        /// posController finishes.
        /// </summary>
        protected void UpdateDying() {
            if (currentPathSegment == 255 && posController.DoneLogical) {
                SetActionAndConfig(ElementAction.Dying);
                StillMovingGraphically = StillMovingLogically = true; // Need movement updates
                SetDieAnimation(currentPath.GetSegment(0).Target);
                ElementHelper.PlayDeathSound(this, 0);
                currentPathSegment = 0;
            }
            UpdateAnimatedHeight();
            if (posController.DoneLogical) {
                SetActionAndConfig(ElementAction.Dead);
                StillMovingLogically = false; // End graphics now
            }
            else {
                StillMovingGraphically = StillMovingLogically = true;
            }
        }

        /// <summary>
        /// Ends the fallback when posController finishes or when the element runs into something
        /// behind it. Only overlapping elements more than 120 degrees from its facing (cosine below
        /// -0.5) count as behind.
        /// </summary>
        private void UpdateFallingBack(SoldierGridManager soldierGrid) {
            if (posController.DoneLogical) {
                StillMovingLogically = false; // Stop driving the graphical side
                BeginGuardOrIdle();
            }
            else {
                // Exit early if we hit a blocking neighbour
                CollidableItem other = soldierGrid.GetCollidingEnemyOrBlocker(this, Position, Radius, true);
                if (other != null) {
                    if (other.IsElement) {
                        ElementController elm = other.GetElement();
                        Vector2 otherLoc = elm.Position - Position;
                        Vector2 dir = GameUtils.FacingToVec2(Facing);
                        float dot = Vector2.Dot(otherLoc, dir);
                        dot /= otherLoc.magnitude;
                        if (dot < -0.5) {
                            // Ownership is compared by OwningPlayer here, so an element of any
                            // other player stops the fallback.
                            if (elm.Unit.OwningPlayer != Unit.OwningPlayer) {
                                // If they are an enemy then who cares if they are fighting, assuming its behind us
                                StillMovingLogically = false; // Stop driving the graphical side
                                BeginGuardOrIdle();
                                return;
                            }
                            // Give way if the other element is idle or blocked, otherwise stop here
                            bool canFallback = (elm.Action == ElementAction.Idle || elm.Action == ElementAction.BlockedFromCombat);
                            if (canFallback) {
                                elm.BeginFallBack(false);
                            }
                            else {
                                StillMovingLogically = false; // Stop driving the graphical side
                                BeginGuardOrIdle();
                                return;
                            }
                        }
                    }
                    else {
                        // Any non-element blocker ends the fallback.
                        StillMovingLogically = false; // Stop driving the graphical side
                        BeginGuardOrIdle();
                        return;
                    }
                }
                StillMovingLogically = true;
            }
        }

        public virtual void PositionProjectile(ProjectileAvatar pa) {
            // Without an avatar, the projectile sits at the element's world position with no
            // rotation.
            if (Avatar != null) {
                Avatar.PositionProjectile(pa, 0);
            }
            else {
                pa.SetPosition(Pos3);
                pa.SetRotation(Quaternion.identity);
            }

        }
        #endregion

        #region Height Smoothing

        private void UpdateAnimatedHeight() {
            // For example, a root rise of -0.5 with progress 0.4 gives an offset of -0.2. Unlike
            // LogicUpdate, ground height is refreshed on every call here.
            heightOffset = GetAnimatedHeight(posController.LogicalMoveProgress);

            // For calculating attack of fallback position
            if (Element.Type != UnitType.ElementType.Ship) {
                float height = HeightMapManager.GetWadingHeightAtPoint(Position.x, Position.y);
                GroundHeight = height;
            }
            else {
                GroundHeight = HeightMapManager.SeaLevel;
            }
        }

        // progress is in the range [0..1]
        private float GetAnimatedHeight(float progress) {
            CoreAnimation anim = GetBaseActorAnimation();
            float yNow = anim.RootLinearTranslation.y * progress;
            return yNow;
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Uses the element's speed for the action. A zero speed is replaced by 1 so move times
        /// stay finite.
        /// </summary>
        protected float GetSpeed(AnimAction action) {
            // Get by animation first
            float animSpeed = Element.GetSpeed(action);
            if (animSpeed != 0.0f) {
                return animSpeed;
            }
            return 1.0f; // Just to stop a divide by 0
        }

        /// <summary>
        /// Calls to this method are compiled only when UNITY_EDITOR is defined. It accepts facings
        /// from -360 to 360.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private void CheckFacingInRange() {
            if (Facing > 360 || Facing < -360) {
                MyDebug.Error("Soldiers", "Facing out of range " + Facing);
            }
        }

        /// <summary>
        /// The metallic chance comes from the block rule or the hit rule, depending on whether the
        /// strike was blocked. There is no sound without an avatar.
        /// </summary>
        protected void PlayHitSound(ElementController striker, bool block, float delayTime) {
            if (Avatar == null) {
                return;
            }
            float metallicChance;
            if (block) {
                metallicChance = CombatRules.MetallicBlockSoundChance(striker.Element, Element);
            }
            else {
                metallicChance = CombatRules.MetallicHitSoundChance(striker.Element, Element);
            }
            PlayRandomHitSound(metallicChance, delayTime);
        }

        /// <summary>
        /// Uses the local random generator, so sound choice never touches randomSeed. A delay of 0
        /// plays the sound immediately; any other delay schedules it.
        /// </summary>
        protected void PlayRandomHitSound(float metalChance, float delay) {
            if (Avatar == null) {
                return;
            }
            if (GameController.LocalRandom.NextFloat() < metalChance) {
                if (delay == 0) {
                    SoundSet.Play("MetallicSwordClang", Pos3);
                }
                else {
                    SoundSet.PlayDelayed("MetallicSwordClang", Pos3, delay, 1.0f);
                }
            }
            else {
                if (delay == 0) {
                    SoundSet.Play("NonMetallicSwordHit", Pos3);
                }
                else {
                    SoundSet.PlayDelayed("NonMetallicSwordHit", Pos3, delay, 1.0f);
                }
            }
        }

        /// <summary>
        /// Dust is restarted only for Moving, Flee and ActionPath.
        /// </summary>
        protected void BeginDustIfActionRequiresIt() {
            if (Avatar == null) {
                return;
            }
            ElementAction ac = Action;
            if (ac == ElementAction.Moving || ac == ElementAction.Flee || ac == ElementAction.ActionPath) {
                EnableMovementEffects(true);
            }
        }

        /// <summary>
        /// Vehicles always get dust. Other elements get it only when (column + row) is a multiple
        /// of 8. For example, column 3 and row 5 give 8 and show dust, while column 2 and row 3
        /// give 5 and do not.
        /// </summary>
        protected virtual void EnableMovementEffects(bool enable) {
            if (Avatar == null) {
                return;
            }
            if (!(this is VehicleController) && 
                ((FormationColumn + FormationRow)&7) != 0) {
                return; // Only show for every 8th soldier
            }
            if (enable) {
                // Dust turned off in the settings, or a quality level below Simple, prevents a new
                // or resumed emitter.
                if (!PlayerSettings.Instance.Dust || QualityManager.CurrentLevel < QualityManager.QualityLevel.Simple) {
                    return;
                }
                // An existing emitter is reused by resuming it. Disabling only pauses it, and
                // ReleaseMovementEffects returns it.
                if (Avatar.ParticleEffect == null) {
                    Quaternion rot = Quaternion.AngleAxis(Facing, Vector3.up);
                    GameObject effect = DustAndSprayManager.AllocateEmitter(DustAndSprayManager.EmitterTypes.Dust, Pos3, rot);
                    Avatar.ParticleEffect = effect;
                }
                else {
                    DustAndSprayManager.SetEmitting(Avatar.ParticleEffect, true);
                }
            }
            else if (Avatar.ParticleEffect != null) {
                DustAndSprayManager.SetEmitting(Avatar.ParticleEffect, false);
            }
        }

        /// <summary>
        /// Calls to this method are compiled only under UNITY_EDITOR. It logs an error for any new
        /// action given to a dead element, and for any action other than Dead given to a dying one.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        protected void ValidateNewAction(ElementAction newAc) {
            if (_action == ElementAction.Dead) {
                MyDebug.Error("Soldiers", "New action given to dead soldier " + newAc);
            }
            else  if (_action == ElementAction.Dying && newAc != ElementAction.Dead) {
                MyDebug.Error("Soldiers", "New action given to dying soldier " + newAc);
            }
        }
        #endregion
    }
}
