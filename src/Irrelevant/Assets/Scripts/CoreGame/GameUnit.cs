/*
 * Models one army unit: its players, map and world position, experience, soldier elements grouped
 * by element type, queued orders, and its state in and after battle. Per-type counts live in
 * parallel arrays (ElementCounts, LiveElementCounts, ElementBaseIndices) that map into the flat
 * Elements array of ElementController. That array, the drill controller and the action queue are
 * built together by CreateElements and discarded by ReleaseElements whenever counts change. Orders
 * become ActionOrder entries that StartNextAction pops and passes to the controller, and
 * LogicUpdate keeps pulling the next one once nothing is moving logically. In battle, elements
 * call back through the Notify methods, which drive engagement counts, morale, gap filling in the
 * formation, fleeing and combat sound. PostBattle then compacts dead elements out, records the
 * losses for RecoverElements, and awards experience and efficiency changes.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using static Irrelevant.Assets.Scripts.Animation.AnimSet;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.CoreGame {
    /// <summary>
    /// Fields without NonSerialized are written to save games. OnLoadGame rebuilds the base
    /// indices, full strength, queue and bounds after a load; the per-battle and per-element state
    /// is set again as elements, avatars and battles are created.
    /// </summary>
    [System.Serializable]
    public class GameUnit : Neutronium.IOrderKey {

        #region Serialized fields

        /// <summary>
        /// Taken from the static nextUniqueID counter at construction and exposed as OrderKey.
        /// LogicUpdate also uses it to stagger periodic checks between units, and
        /// CalcCombatSoundSize uses it to pick which unit of an engaged pair plays the fighting
        /// sound.
        /// </summary>
        public readonly int UniqueID;
        /// <summary>
        /// The constructor sets CreatingPlayer, OwningPlayer and ControllingPlayer to the same
        /// player, and only the last two can change later. StartNewAction chooses ammunition for
        /// the creating player, SelectAmmo uses the owning player, and alliance, morale edicts and
        /// enemy lookups go through the controlling player.
        /// </summary>
        public readonly Player CreatingPlayer;
        public Player ControllingPlayer;
        public Player OwningPlayer;
        public UnitStack Stack;
        public int HomeSettlementID;
        public ushort TurnRecruited;
        /// <summary>
        /// Map square of the unit; SetPositionImmediate derives it from the world x/z, and the
        /// constructor derives WorldPos from it.
        /// </summary>
        public SPos MapPos;
        [System.NonSerialized]
        public Vector3 WorldPos;
        [System.NonSerialized]
        public float Facing;
        /// <summary>
        /// Width (x) and depth (z) of the formation for the current live counts, set by
        /// UpdateFormationDimensions; the move planners use them as open space ahead and as the
        /// threshold for a simple move, and WithinAllowedRange reads them from enemy units.
        /// </summary>
        public float FormationWidth;
        public float FormationDepth;
        /// <summary>
        /// Zero means standard formation and any other value a packed formation of at most that
        /// width; ChangeFormation and SetNextFormation both write it.
        /// </summary>
        public float MaxFormationWidth;
        /// <summary>
        /// Set when the position marker elements no longer match what the formation expects. While
        /// it is set, targeting and shooting aim at individual live elements instead of at the unit
        /// centre.
        /// </summary>
        public bool PositionUncertain;

        public int EmbarkedOnUnitID;
        public int StartedTurnEmbarkedOnID;
        public List<GameUnit> EmbarkedUnits;
        public UnitType UnitType;
        public UnitType OriginalUnitType;
        /// <summary>
        /// Number of element slots per element type that currently exist. Outside battle this
        /// matches LiveElementCounts, and it never passes the type's full Number
        /// (ElementValidityCheck tests both).
        /// </summary>
        public int[] ElementCounts;
        /// <summary>
        /// Per type, the elements still alive in the current battle. Deaths lower it straight away;
        /// PostBattle brings ElementCounts down to match it.
        /// </summary>
        public int[] LiveElementCounts;
        /// <summary>
        /// Start of each type's block inside Elements. The constructor and OnLoadGame size the
        /// blocks by the type's full-strength Number, so a type with Number 1 followed by one with
        /// Number 40 gives bases 0 and 1 and a 41-slot array whose unused tail slots stay null;
        /// ChangeUnitType instead packs the blocks by current counts.
        /// </summary>
        [System.NonSerialized]
        public int[] ElementBaseIndices;
        [System.NonSerialized]
        public int NumElementsFullStrength;
        [System.NonSerialized]
        public ElementController[] Elements;

        /// <summary>
        /// When set, element type 0 holds the leader: RecoverElements treats losses in slot 0 as a
        /// wounded leader, and ChangeUnitType keeps that type at a single element.
        /// </summary>
        public bool HasLeader;
        [System.NonSerialized]
        public bool HasSoldierAvatars;

        /// <summary>
        /// Last position this unit was sent to. It stays null until the first order and is read by
        /// CreateElements to resume an interrupted move.
        /// </summary>
        [System.NonSerialized]
        public Position Destination;
        /// <summary>
        /// True while element avatars still report animation; GraphicUpdate recomputes it from the
        /// elements, and it is only set true where an avatar exists.
        /// </summary>
        [System.NonSerialized]
        public bool StillMovingGraphically;
        /// <summary>
        /// True while any element is still moving or acting; LogicUpdate rebuilds it every frame
        /// from the elements, and when it is false the next queued order is started.
        /// </summary>
        [System.NonSerialized]
        public bool StillMovingLogically;
        public UnitAction CurrentAction;
        [System.NonSerialized]
        public GameUnit TargetUnit;
        [System.NonSerialized]
        public BuildingCollisionObject TargetObject;
        public UnitBattlePlan BattlePlan = UnitBattlePlan.Attack;

        /// <summary>
        /// Alliance index inside the current battle, taken from the battle when joining; the battle
        /// report receives whether it is non-zero, and kills only count against a different
        /// alliance.
        /// </summary>
        [System.NonSerialized]
        public int BattleAlliance;
        [System.NonSerialized]
        public MoraleRules.MoraleState Morale;
        /// <summary>
        /// Elements lost since the current battle began; NumLiveElements subtracts it from
        /// NumExistingElements and PostBattle clears it.
        /// </summary>
        [System.NonSerialized]
        public ushort LostThisBattle;
        [System.NonSerialized]
        public ushort killedThisBattle;
        /// <summary>
        /// Set whenever an element dies; reset once the formation is laid out or reset again.
        /// </summary>
        [System.NonSerialized]
        public bool LostElementSinceReform;
        [System.NonSerialized]
        public bool CloseToEnemy;
        /// <summary>
        /// True while engagedUnits holds any entry; NotifyAttackedBy and NotifyAttacking keep it in
        /// step with the list.
        /// </summary>
        [System.NonSerialized]
        public bool AnyInCombat;
        /// <summary>
        /// Recomputed each logic frame only while shooting; it is true when no firing or reloading
        /// element is still busy.
        /// </summary>
        [System.NonSerialized]
        public bool AllReadyToFire;
        [System.NonSerialized]
        public UnityEngine.Bounds Bounds = new UnityEngine.Bounds();
        /// <summary>
        /// Set by StartNextAction when the last flee order runs out while a battle is current;
        /// cleared in PostBattle.
        /// </summary>
        [System.NonSerialized]
        public bool FledBattle;
        [System.NonSerialized]
        public Leader BattleLeader;
        /// <summary>
        /// Per element type, how many elements PostBattle removed as dead. It stays null when
        /// nothing was lost, and RecoverElements consumes it and sets it back to null.
        /// </summary>
        [System.NonSerialized]
        public short[] ElementsLostInTurn;
        [System.NonSerialized]
        public bool InsideSettlement;
        [System.NonSerialized]
        public bool OnSoldierGrid;

        public byte PreferredFormationRow;
        public byte PreferredFormationPos;

        #endregion

        #region Unserialized fields
        [System.NonSerialized]
        private DynamicSoundSource battleSound;
        /// <summary>
        /// Size bucket of the current fighting sound, 0 to 3, where 0 means no sound is playing.
        /// </summary>
        [System.NonSerialized]
        private int combatSoundSize;
        [System.NonSerialized]
        private List<DynamicSoundSource> movementSounds;
        /// <summary>
        /// AnimAction.Num marks that no movement sound is playing, so the next StartMovementSounds
        /// call always creates one.
        /// </summary>
        [System.NonSerialized]
        private AnimAction currentMoveSoundSpeed = AnimAction.Num;
        #endregion

        public int OrderKey => UniqueID;

        [System.NonSerialized]
        Avatars.UnitAvatar _Avatar;

        /// <summary>
        /// Drill controller that lays out the formation and moves elements; it exists only while
        /// Elements does.
        /// </summary>
        [System.NonSerialized]
        private DrillControllerBase controller;
        /// <summary>
        /// Extra controller for multi-block artillery or naval units; null for other units, in
        /// which case shooting is driven element by element.
        /// </summary>
        [System.NonSerialized]
        private SpecialUnitControllerBase specialController;

        /// <summary>
        /// Key returned by SoldierModelManager.AddAvatarSet, needed to remove the same set when
        /// soldier avatars are released.
        /// </summary>
        [System.NonSerialized]
        int avatarSetKey;

        /// <summary>
        /// Pending orders, front at index 0. It is created together with the elements and in
        /// OnLoadGame, so it can be null before either has run.
        /// </summary>
        [System.NonSerialized]
        List<ActionOrder> actionQueue;
        /// <summary>
        /// A target position plus facing in degrees. The world ground plane is x/z, so the Vector2
        /// constructor maps (x, y) to (x, 0, y) and Pos2 maps back.
        /// </summary>
        public class Position {
            public Vector3 Pos3;
            public float Facing;

            public Position(Vector3 pos, float f) {
                Pos3 = pos;
                Facing = f;
            }

            public Position(Vector2 pos, float f) {
                Pos3 = new Vector3(pos.x, 0f, pos.y);
                Facing = f;
            }

            public Vector2 Pos2 => new Vector2(Pos3.x, Pos3.z);

        }
        /// <summary>
        /// One queued order: the action, where it should end and with what facing, plus extra data
        /// used only by some actions.
        /// </summary>
        public class ActionOrder {
            public Position Target;
            public UnitAction Action;
            /// <summary>
            /// Rotation point used only by Wheel orders.
            /// </summary>
            public Vector2 Pivot;

            //Only used for formchange orders (from skirmish to ordered and back). 
            public float MaxFormationWidth;
            public Formation.FormationStyle FormationStyle;

            public ActionOrder(UnitAction a, Position t) {
                Action = a;
                Target = t;
            }

            public ActionOrder(UnitAction a, Position t, Vector2 pivot) : this(a, t) {
                Pivot = pivot;
            }

            internal ActionOrder(UnitAction a, Position t, Formation.FormationStyle fs, float maxWidth) : this(a, t) {
                MaxFormationWidth = maxWidth;
                FormationStyle = fs;
            }
        }
        /// <summary>
        /// Collision grid of the current battle; null outside battle and in quick battles.
        /// </summary>
        [System.NonSerialized]
        SoldierGridManager soldierGrid;
        [System.NonSerialized]
        BattleInstance currentBattle;
        /// <summary>
        /// One record per enemy unit in melee with this one, holding both directions of attack
        /// counts; null outside non-quick battles.
        /// </summary>
        [System.NonSerialized]
        List<EngagedUnit> engagedUnits;
        /// <summary>
        /// Logic frame of the last combat update, or 0 when the unit has not fought since it last
        /// reformed or left a battle.
        /// </summary>
        [System.NonSerialized]
        int lastTimeInCombat;
        /// <summary>
        /// Set by PokeCombat so target searches drop the formation-distance check; cleared on
        /// reform and after battle.
        /// </summary>
        [System.NonSerialized]
        bool ignoreFormationWhenFindingTargets;
        /// <summary>
        /// Round-robin cursor over the elements, as an index within type nextTypeToCheck.
        /// CombatUpdate and UpdateFleeing share it, so each continues where the other stopped.
        /// </summary>
        [System.NonSerialized]
        int nextToCheck;
        [System.NonSerialized]
        int nextTypeToCheck;
        /// <summary>
        /// Set after a formation change; the next SetDestination then resets the formation and
        /// advances straight instead of planning wheels.
        /// </summary>
        [System.NonSerialized]
        bool formationChangedSinceLastMove;
        /// <summary>
        /// Set by Flee when it orders a retreat without waypoints, so that StillMovingLogically
        /// stays true until UpdateFleeing has released the first element.
        /// </summary>
        [System.NonSerialized]
        bool fleeNotBegun;

        public GameUnit SecondaryTarget { get; private set; }
        public UnitAction SecondaryAction { get; private set; }

        /// <summary>
        /// Shooting counts as stationary, so a unit firing in place is treated like an idle one.
        /// </summary>
        public bool IsStationary => CurrentAction == UnitAction.Idle || CurrentAction == UnitAction.Shoot;

        public Vector2 WorldPos2 => new Vector2(WorldPos.x, WorldPos.z);
        /// <summary>
        /// Starts at 1, so 0 is not handed out as an id; LoadGame restores and raises it.
        /// </summary>
        static int nextUniqueID = 1;

        public int NumEmbarkedUnits => EmbarkedUnits == null ? 0 : EmbarkedUnits.Count;

        /// <summary>
        /// Sum of ElementCounts, kept by every method that changes those counts.
        /// </summary>
        public int NumExistingElements { get; private set; }

        /// <summary>
        /// Example: 40 existing elements with 7 lost this battle gives 33; outside battle
        /// LostThisBattle is 0 and both values match.
        /// </summary>
        public int NumLiveElements => NumExistingElements - LostThisBattle;

        /// <summary>
        /// Used for the unit to represent that it is not visible (for example, inside a settlement or a building)
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Experience is a byte capped at 255 by AddExperiencePoints, and the level only rises
        /// through the thresholds in CombatRules.
        /// </summary>
        public byte ExperienceLevel { get; private set; }
        public byte ExperiencePoints { get; private set; }
        /// <summary>
        /// Kept between 0 and 1 by AddEfficiency; Merge sets it directly to a weighted mean.
        /// </summary>
        public float CurrentEfficiency { get; private set; }

        public Avatars.UnitAvatar Avatar {
            get {
                return this._Avatar;
            }
            private set {
                this._Avatar = value;
            }
        }
        /// <summary>
        /// Builds a full-strength unit: each type gets its full Number, and base indices are
        /// running sums. Example: Numbers 1 and 40 give counts [1,40], bases [0,1] and 41 existing
        /// elements. No elements or avatars are created here, and SecondaryAction = Num means no
        /// secondary action.
        /// </summary>
        public GameUnit(Player p, UnitType ut, SPos pos, int homeSettlementID) {
            this.UniqueID = nextUniqueID++;
            this.CreatingPlayer = p;
            this.OwningPlayer = p;
            this.ControllingPlayer = p;
            this.MapPos = pos;
            this.WorldPos = SMap.SquareToWorld(pos);
            // The turn number is narrowed to a ushort.
            TurnRecruited = (ushort)GameController.CurrentTurn;
            this.HomeSettlementID = homeSettlementID;
            this.UnitType = ut;
            OriginalUnitType = ut;
            this.ElementCounts = new int[ut.Elements.Count];
            this.LiveElementCounts = new int[ut.Elements.Count];
            this.ElementBaseIndices = new int[ut.Elements.Count];
            int baseIndex = 0;
            for(int i=0;i<ut.Elements.Count;i++) {
                LiveElementCounts[i] = ElementCounts[i] = ut.Elements[i].Number;
                ElementBaseIndices[i] = baseIndex;
                baseIndex += ut.Elements[i].Number;
            }
            NumExistingElements = baseIndex;
            NumElementsFullStrength = baseIndex;
            // Needs UnitType and LiveElementCounts, so it must come after the count loop.
            UpdateFormationDimensions();
            PreferredFormationRow = 128;
            PreferredFormationRow = 128;
            byte val = 0;
            ExperiencePoints = val;
            ExperienceLevel = val;
            CurrentEfficiency = 1.0f;
            SecondaryAction = UnitAction.Num;
        }

        //for empty stack usage (serialization only)
        private GameUnit() {

        }

        
        /// <summary>
        /// Gets a unit avatar from the stack's pool, then applies the current morale flashing to
        /// it.
        /// </summary>
        public void CreateAvatar(Avatars.StackAvatar sa) {
            this.Avatar = Avatars.UnitAvatar.Allocate(this, sa);
            UpdateAvatarForMorale();
        }
        /// <summary>
        /// Soldier avatars are released first, because the unit avatar owns their mini banners and
        /// can be released without them.
        /// </summary>
        public void ReleaseAvatar() {
            if(HasSoldierAvatars) {
                ReleaseSoldierAvatars();
            }
            if(this.Avatar != null) {
                Avatars.UnitAvatar.Release(this.Avatar);
                this.Avatar = null;
            }
        }

        /// <summary>
        /// Releases every element avatar, then removes the set registered under avatarSetKey in
        /// CreateSoldierAvatars. Nothing is left to animate, so StillMovingGraphically is cleared.
        /// </summary>
        public void ReleaseSoldierAvatars() {
            const bool shouldHave = true;
            MyDebug.Assert(this.HasSoldierAvatars == shouldHave, "Units", "Releaseing Soldier avatars when they don't exist");
            foreach(ElementController el in Elements) {
                if(el != null && el.Avatar != null) {
                    el.ReleaseAvatar();
                    }
            }
            SoldierModelManager.RemoveAvatarSet(avatarSetKey);
            HasSoldierAvatars = false;
            StillMovingGraphically = false;
        }

        /// <summary>
        /// Creates one ElementController per existing element, placing type t's elements from its
        /// base index onward. It then builds a fresh action queue, the drill controller and its
        /// first layout, and the special controller. If a Destination differs from the current
        /// position or facing, the move is issued again so the unit keeps going.
        /// </summary>
        public void CreateElements() {
            MyDebug.Assert(Elements == null, "Units", "Creating elements when they already exist");
            Elements = new ElementController[NumElementsFullStrength];
            for(int t = 0; t < UnitType.Elements.Count; t++) {
                UnitType.Element elType = UnitType.Elements[t];
                int baseIndex = ElementBaseIndices[t];
                for(int i = 0; i < ElementCounts[t]; i++) {
                    // Stops filling a type whose slots would run past the end of the array, and
                    // lowers that type's count.
                    if(i + baseIndex >= Elements.Length) {
                        ElementCounts[t] = Elements.Length - 1 - baseIndex;
                        break;
                    }
                    ElementController el = ElementController.Create(this, elType, i);
                    Elements[i + baseIndex] = el;
                }
            }
            // Any orders queued before the elements existed are dropped here.
            actionQueue = new List<ActionOrder>();
            // The controller must exist before LayoutFormation, and CreateSpecialController reads
            // its Formation.
            CreateController();
            controller.LayoutFormation();
            CreateSpecialController();
            formationChangedSinceLastMove = false;

            PositionUncertain = false;
            UpdateBounds();
            if(Destination != null)
                if(Destination.Pos3 != WorldPos || Destination.Facing != Facing) {
                    // Units that are static in battle keep their current position rather than
                    // resuming a move.
                    if(!UnitType.IsStaticInBattle)
                        SetDestination(Destination);
                }
        }

        /// <summary>
        /// Chooses the drill controller: naval units get the ship controller; block formations get
        /// the vehicle controller if the first element type has a vehicle, the ordered controller
        /// if there are several element types, and the basic one otherwise; other formations get
        /// the basic controller.
        /// </summary>
        private void CreateController() {
            if(UnitType.Category == UnitType.UnitCategory.Naval) {
                controller = new ShipDrillController(this);
            }
            else if(UnitType.Formation == UnitType.FormationStyle.Block) {
                if(UnitType.Elements[0].Vehicle != null) {
                    controller = new VehicleDrillController(this);
                }
                else if(UnitType.Elements.Count > 1) {
                    controller = new OrderedUnitDrillController(this);
                }
                else {
                    controller = new BasicDrillController(this);
                }
            }
            else {
                controller = new BasicDrillController(this);
            }
        }

        /// <summary>
        /// A special controller is created only when the formation is a MultiBlockFormation and the
        /// unit has an artillery engine element or is naval; in every other case it stays null.
        /// </summary>
        private void CreateSpecialController() {
            Formation form = controller.Formation;
            MultiBlockFormation multiForm = form as MultiBlockFormation;
            if(multiForm != null) {
                if(UnitType.Elements.Exists(x => x.Type == UnitType.ElementType.ArtilleryEngine)) {
                    specialController = new ArtilleryActionController(this, multiForm);
                }
                else if(UnitType.Category == UnitType.UnitCategory.Naval) {
                    specialController = new ShipActionController(this, multiForm);
                }
            }
        }
        /// <summary>
        /// Lets the controller clean up, then drops both controllers. Soldier avatars are released
        /// before Elements is nulled, because their release walks the Elements array.
        /// </summary>
        public void ReleaseElements() {
            if(controller != null) {
                controller.OnRelease();
                controller = null;
                specialController = null;
            }
            if(Elements != null) {
                if(this.HasSoldierAvatars) {
                    ReleaseSoldierAvatars();
                }
                Elements = null;
            }
        }

        /// <summary>
        /// Brings back part of the elements PostBattle recorded as lost. A lost leader must pass a
        /// wound check first: on success one leader returns, and on failure the leader dies and the
        /// method returns false at once, with no other recovery. Each type then recovers its losses
        /// times recoveryChance, with the fraction rounded up by chance. ElementsLostInTurn is
        /// cleared afterwards, and the result says whether anything came back.
        /// </summary>
        public bool RecoverElements(float recoveryChance) {
            if(ElementsLostInTurn == null)
                return false;
            // Stays null until some type actually recovers, so AddElements is called only when
            // there is something to add.
            int[] num = null;
            if(HasLeader) {
                if(ElementsLostInTurn[0] != 0) {
                    Leader leader = Leader.GetLeader(this);
                    bool recovered = leader.CheckRecoversFromWound();
                    if(recovered) {
                        if(num == null) {
                            num = new int[ElementsLostInTurn.Length];
                        }
                        num[0] = 1;
                        ElementsLostInTurn[0] = 0;
                    }
                    else {
                        leader.DiesInBattle();
                        return false;
                    }
                }
            }
            if(recoveryChance > 0) {
                for(int r = 0; r < ElementsLostInTurn.Length; r++) {
                    // Probabilistic rounding: 7 lost at chance 0.3 gives 2.1, so 2 elements
                    // return, and a third returns when the random draw is below 0.1.
                    float fNumToRecover = ElementsLostInTurn[r] * recoveryChance;
                    int numToRecover = Mathf.FloorToInt(fNumToRecover);
                    float remainder = fNumToRecover - numToRecover;
                    if(GameController.GameRandom.NextFloat() < remainder) {
                        numToRecover++;
                    }
                    if(numToRecover > 0) {
                        if(num == null) {
                            num = new int[ElementsLostInTurn.Length];
                        }
                        num[r] = numToRecover;
                    }
                }
            }
            if(num != null) {
                AddElements(num);
            }
            ElementsLostInTurn = null;
            return num != null;
        }

        /// <summary>
        /// Adds elements per type to both the existing and live counts, capping each type at its
        /// full-strength Number. Example: Number 40 with 35 live and 8 requested adds only 5 and
        /// logs an error. Elements are dropped first so they get rebuilt with the new counts.
        /// </summary>
        public void AddElements(int[] numToRecover) {
            if(Elements != null) {
                ReleaseElements();
            }
            for(int t = 0; t < numToRecover.Length; t++) {
                int numToRecoverInIndex = numToRecover[t];
                if(LiveElementCounts[t] + numToRecoverInIndex > UnitType.Elements[t].Number) {
                    MyDebug.Error("Units", "Recovering more elements than were in original. Index " + t + " " + ToString());
                    numToRecoverInIndex = UnitType.Elements[t].Number - LiveElementCounts[t];
                }
                LiveElementCounts[t] += numToRecoverInIndex;
                ElementCounts[t] += numToRecoverInIndex;
                NumExistingElements += numToRecoverInIndex;
            }
        }

        /// <summary>
        /// Removes elements of one type outside battle, lowering existing and live counts together
        /// so they stay equal. A request larger than the count is cut to the count; a result of
        /// zero returns before the elements are released.
        /// </summary>
        public void RemoveElementsOutsideBattle(int elementIndex, int numToRemove) {
            if(numToRemove > ElementCounts[elementIndex]) {
                numToRemove = ElementCounts[elementIndex];
            }
            if(numToRemove == 0) {
                return;
            }
            if(Elements != null) {
                ReleaseElements();
            }
            ElementCounts[elementIndex] -= numToRemove;
            LiveElementCounts[elementIndex] -= numToRemove;
            NumExistingElements -= numToRemove;
        }

        /// <summary>
        /// Flat index into Elements: the type's base index plus the element's index within its
        /// type, so bases [0,1] and index 4 of type 1 give 5.
        /// </summary>
        public int GetOverallElementIndex(ElementController el) {
            int subIndex = UnitType.Elements.IndexOf(el.Element);
            return ElementBaseIndices[subIndex] + el.Index;
        }

        /// <summary>
        /// Gives each existing element a sprite from firstSpriteIndex upward, numbering only
        /// non-null slots. It then registers the avatars as one compact set with
        /// SoldierModelManager and adds mini banners to the unit avatar. StillMovingGraphically
        /// copies the logical flag so animation resumes if the unit is mid-move.
        /// </summary>
        public void CreateSoldierAvatars(SoldierSpriteManager.StackSpriteHolder ssh, int firstSpriteIndex) {
            MyDebug.Assert(!HasSoldierAvatars, "Units", "Creating soldier avatars for unit that has them already");
            if(Elements == null) {
                CreateElements();
            }

            int spriteIndex = firstSpriteIndex;
            foreach(ElementController el in Elements) {
                if(el != null) {
                    el.CreateAvatar(ssh, spriteIndex);
                    spriteIndex++;
                }
            }

            int count = 0;
            foreach(ElementController el in Elements) {
                if(el != null)
                    count++;
            }
            AvatarBase[] avList = new AvatarBase[count];
            int index = 0;
            foreach(ElementController el in Elements) {
                if(el != null) {
                    avList[index++] = el.Avatar;
                }
            }
            avatarSetKey = SoldierModelManager.AddAvatarSet(avList);
            int numBanners = CalcNumberOfMiniBanners();
            if(numBanners != 0)
                Avatar.CreateMiniBanners(numBanners);

            HasSoldierAvatars = true;
            StillMovingGraphically = StillMovingLogically;
        }
        /// <summary>
        /// Passes a sprite page request to the element avatars, but not while the stack avatar is
        /// releasing its sprites.
        /// </summary>
        internal void PromptRerequestSpritePage(Avatars.SoldierSpriteManager.FrameContents req) {
            if(!HasSoldierAvatars) {
                return;
            }
            if(Avatar != null && Avatar.StackAvatar.ReleasingSprites) {
                return;
            }
            foreach(ElementController el in Elements) {
                if(el != null && el.Avatar != null) {
                    el.PromptRerequestSpritePage(req);
                }
            }
        }

        /// <summary>
        /// Places the unit at once, with no movement: the map square comes from the world x/z, and
        /// an existing formation is re-laid around the new centre. All moving flags are cleared,
        /// and the banners follow if there is an avatar.
        /// </summary>
        internal void SetPositionImmediate(Position p) {
            MapPos = SMap.WorldToSquare(p.Pos3.x, p.Pos3.z);
            WorldPos = p.Pos3;
            this.Facing = p.Facing;
            //Elements contains a controller, and the controller has been set up with these dimensions.
            if(Elements != null) {
                controller.SetDimensions();
                controller.LayoutFormation();
                PositionUncertain = false;
            }
            UpdateBounds();
            StillMovingGraphically = StillMovingLogically = false;
            LostElementSinceReform = false;
            formationChangedSinceLastMove = false;
            if(Avatar != null) Avatar.UpdateBannerPositions();

        }

        /// <summary>
        /// Ensures that the following actions won't have changed the facing of the unit.
        /// </summary>
        public void ResetFormation() {
            // With no live elements there is no formation to reset, but the reform flags below are
            // cleared either way.
            if(NumLiveElements > 0) {
                if(controller != null)
                    controller.ResetFormation();
                PositionUncertain = false;
            }
            LostElementSinceReform = false;
            formationChangedSinceLastMove = false;
        }

        /// <summary>
        /// Take the unit out of skirmish formation and place it into standard formation.
        /// </summary>
        public void SetStandardFormation() {
            SetNextFormation(0f);
        }

        /// <summary>
        /// A width of 0 asks for standard formation, anything else for that maximum width. The
        /// controller is told only if its style or width actually differs, and the change flag
        /// makes the next SetDestination reset the formation instead of planning wheels.
        /// </summary>
        public void SetNextFormation(float newWidth) {
            MaxFormationWidth = newWidth;

            if(controller != null) {
                if(newWidth == 0) {
                    if(controller.FormationStyle != Formation.FormationStyle.Standard) {
                        controller.OnFormationChanged();
                        formationChangedSinceLastMove = true;
                    }
                }
                else {
                    if(controller.MaxFormationWidth != newWidth) {
                        controller.OnFormationChanged();
                        formationChangedSinceLastMove = true;
                    }
                }
            }
        }

        /// <summary>
        /// Switches the unit to another type whose elements may be exchanged at a rate. Moving away
        /// from the original type multiplies the counts by the rate; moving back to it divides
        /// them, rounding up. Counts and base indices are then re-packed from the live counts, so
        /// any gap between existing and live counts is dropped. Elements are rebuilt if they
        /// existed before.
        /// </summary>
        public void ChangeUnitType(UnitType newType) {
            bool hadElements = this.Elements != null;
            if(Elements != null) {
                ReleaseElements();
            }
            // When the number of element types changes, the count arrays are resized and any new
            // entries start at zero.
            if(ElementCounts.Length != newType.Elements.Count) {
                Array.Resize(ref ElementCounts, newType.Elements.Count);
                Array.Resize(ref LiveElementCounts, newType.Elements.Count);
                Array.Resize(ref ElementBaseIndices, newType.Elements.Count);
            }
            // The rate is always taken from the original type: toward the current type when
            // returning to the original, otherwise toward the new type.
            int exchangeRate = newType == OriginalUnitType ? OriginalUnitType.GetElementExchangeRate(this.UnitType) : OriginalUnitType.GetElementExchangeRate(newType);
            UnitType = newType;
            if(exchangeRate != 1) {
                if(newType != OriginalUnitType) {
                    NumElementsFullStrength *= exchangeRate;

                    for(int i = 0; i < LiveElementCounts.Length; i++) {
                        LiveElementCounts[i] *= exchangeRate;
                    }
                    // Keeps a single leader in type 0 and moves the extra copies into type 1.
                    // Example at rate 2: live [1,20] becomes [2,40], then [1,41].
                    if(HasLeader && LiveElementCounts[0] > 0) {
                        LiveElementCounts[1] += LiveElementCounts[0] - 1;
                        LiveElementCounts[0] = 1;
                    }
                    int baseIndex = 0;
                    for(int i = 0; i < ElementCounts.Length; i++) {
                        ElementBaseIndices[i] = baseIndex;
                        ElementCounts[i] = LiveElementCounts[i];
                        baseIndex += ElementCounts[i];
                    }
                    NumExistingElements = baseIndex;
                }
                else {
                    NumElementsFullStrength /= exchangeRate;

                    // Undoes the split: type 0 is set back to a whole exchange group before
                    // dividing. Example at rate 2: [1,41] becomes [2,40] and then, rounding up,
                    // [(2+1)/2, (40+1)/2] = [1,20].
                    if(HasLeader && LiveElementCounts[0] > 0) {
                        LiveElementCounts[1] -= exchangeRate - 1;
                        if(LiveElementCounts[1] < 0)
                            LiveElementCounts[1] = 0;
                        LiveElementCounts[0] = exchangeRate;
                    }
                    int round = exchangeRate - 1;
                    for(int i = 0; i < LiveElementCounts.Length; i++) {
                        LiveElementCounts[i] = (LiveElementCounts[i] + round) / exchangeRate;
                    }
                    int baseIndex = 0;
                    for(int i = 0; i < ElementCounts.Length; i++) {
                        ElementBaseIndices[i] = baseIndex;
                        ElementCounts[i] = LiveElementCounts[i];
                        baseIndex += ElementCounts[i];
                    }
                    NumExistingElements = baseIndex;
                }
            }
            if(hadElements) {
                CreateElements();
            }

            UpdateFormationDimensions();
        }

        /// <summary>
        /// Asks Formation for the footprint of this type with the live counts; x is the width and z
        /// the depth.
        /// </summary>
        private void UpdateFormationDimensions() {
            Vector3 dims = Formation.GetDimension(this.UnitType, LiveElementCounts);
            FormationWidth = dims.x;
            FormationDepth = dims.z;
        }

        /// <summary>
        /// With a controller, the bounds come from its rotated layout; without one, the unit is a
        /// point at WorldPos.
        /// </summary>
        private void UpdateBounds() {
            if(controller != null) {
                controller.SetDimensions();
                Bounds = controller.GetRotatedBounds();
            }
            else {
                Bounds = new Bounds(WorldPos, Vector3.zero);
            }

        }

        /// <summary>
        /// Absorbs another unit's live elements into this one, per type and by this unit's type
        /// layout. Experience becomes the element-weighted mean but is only ever raised; efficiency
        /// becomes the weighted mean. Example: 30 elements at xp 10 and 10 at xp 2 give (300+20)/40
        /// = 8, so xp stays 10. Elements and avatar are rebuilt if they existed, the avatar from
        /// the stack's avatar.
        /// </summary>
        public void Merge(GameUnit other) {

            bool hadElements = this.Elements != null;
            bool hadAvatar = this.Avatar != null;
            if(hadAvatar) {
                ReleaseAvatar();
            }
            if(hadElements) {
                ReleaseElements();
            }
            int totalExisting = NumExistingElements + other.NumExistingElements;
            int newXp = ((ExperiencePoints * NumExistingElements                  //Our xp
                                    + other.ExperiencePoints * other.NumExistingElements)    //other unit xp
                                / (totalExisting));                                     //divided by total.
            if(newXp > ExperiencePoints)
                AddExperiencePoints(newXp - ExperiencePoints);

            // Example: 30 elements at 1.0 and 10 at 0.5 give (30 + 5) / 40 = 0.875.
            float newEfficiency = (CurrentEfficiency * NumExistingElements
                                    + other.CurrentEfficiency * other.NumExistingElements)
                                / (totalExisting);                                          //divided by total.
            this.CurrentEfficiency = newEfficiency;

            for(int i = 0; i < LiveElementCounts.Length; i++) {
                LiveElementCounts[i] += other.LiveElementCounts[i];
                ElementCounts[i] += other.LiveElementCounts[i];
                NumExistingElements += other.LiveElementCounts[i];
            }

            UpdateFormationDimensions();
            if(hadElements) {
                CreateElements();
            }
            if(hadAvatar) {
                CreateAvatar(this.Stack.Avatar);
            }
        }

        /// <summary>
        /// Removes one live element of the given type from the counts and, when elements exist,
        /// kills the first non-dead one in that type's block at once. Unlike NotifyElementDied it
        /// does no morale check, formation filling or grid update; it only notifies the battle and
        /// checks whether the unit is wiped out.
        /// </summary>
        public void KillElementQB(int elementTypeIndex) {
            LostThisBattle++;
            LiveElementCounts[elementTypeIndex]--;
            MyDebug.Assert(LiveElementCounts[elementTypeIndex] >= 0, "Battle", "Live element count gone negative " + ToString() + " Index " + elementTypeIndex);
            if(Elements != null) {
                int sIndex = ElementBaseIndices[elementTypeIndex];
                for(int i = 0; i < ElementCounts[elementTypeIndex]; i++) {
                    ElementController el = Elements[i + sIndex];
                    if(!el.Dead) {
                        el.DieImmediatelyNoNotification(Vector3.zero);
                        break;
                    }
                }
            }
            if(currentBattle != null) {
                currentBattle.NotifyCassualty(this);
                if(this.NumLiveElements == 0) {
                    this.currentBattle.NotifyUnitRoutedOrDestroyed(this);
                }
            }
            else {
                MyDebug.Error("Units", "Element died while not in battle2 " + ToString());
            }
            LostElementSinceReform = true;

        }

        #region Debugging

        /// <summary>
        /// Calls are removed from builds without the EDITOR_OR_DEVBUILD symbol. It checks, after
        /// the step named by tag, that live and existing counts match when asked, that no type
        /// exceeds full strength, and, for single-type units, that non-null elements are packed at
        /// the front and match the counts.
        /// </summary>
        [System.Diagnostics.Conditional("EDITOR_OR_DEVBUILD")]
        public void ElementValidityCheck(bool checkLiveElementCount, string tag) {
            if(checkLiveElementCount) {
                if(NumLiveElements != NumExistingElements) {
                    MyDebug.Error("Units", "Live and existing units count doesn't match after " + tag + " " + ToString());
                }
                for(int i = 0; i < ElementCounts.Length; i++) {
                    if(LiveElementCounts[i] != ElementCounts[i]) {
                        MyDebug.Error("Units", "Live and existing units count doesn't match after" + tag + " " + ToString() + "Element index " + i);
                    }
                }
            }
            for(int i = 0; i < ElementCounts.Length; i++) {
                if(ElementCounts[i] > UnitType.Elements[i].Number) {
                    MyDebug.Error("Units", "Too many elements after " + tag + " " + ToString() + " el index " + i);
                }
            }
            // The packing check covers only single-type units, because with several types each
            // block has its own null tail.
            if(Elements != null) {
                if(ElementCounts.Length > 1) {
                    return;
                }
                int count = 0;
                bool nullFound = false;
                for(int i = 0; i < Elements.Length; i++) {
                    if(Elements[i] != null) {
                        count++;
                        if(nullFound) {
                            MyDebug.Error("Units", "Null element not at end after " + tag + " " + ToString());
                        }
                    }
                    else {
                        nullFound = true;
                    }
                }
                if(NumExistingElements != count) {
                    MyDebug.Error("Units", "NumExistingElements count invalid after " + tag + " " + ToString()
                        + "Claimed " + NumExistingElements + " Actual" + count);
                }
                else if(ElementCounts[0] != count) {
                    MyDebug.Error("Units", "Element count invalid after " + tag + " " + ToString()
                        + "Claimed " + ElementCounts[0] + " Actual" + count);
                }
            }
        }

        #endregion

        #region Movement

        /// <summary>
        /// With elements, any queue and current action are replaced by a plan to p and the first
        /// step starts at once. After a formation change, the plan is a single straight advance
        /// from a reset formation. Without elements, the unit simply jumps to p and stops.
        /// </summary>
        internal void SetDestination(Position p) {
            Destination = p;
            if(Elements != null) {
                StillMovingLogically = true;
                actionQueue.Clear();
                StopCurrentAction();
                if(formationChangedSinceLastMove) {
                    controller.ResetFormation();
                    List<ActionOrder> actionList = new List<ActionOrder>();
                    AddAdvanceAction(actionList, p.Pos2, p.Facing);
                    AddActionsToFrontOfQueue(actionList);
                    formationChangedSinceLastMove = false;
                }
                else {
                    List<ActionOrder> movePlan = PlanMove(p);
                    AddActionsToFrontOfQueue(movePlan);
                }
                StartNextAction();
                StillMovingGraphically = Avatar != null;
            }
            else {
                WorldPos = p.Pos3;
                Facing = p.Facing;
                StillMovingLogically = false;
                StillMovingGraphically = false;
            }
        }

        /// <summary>
        /// Appends p as a ComplexMove, which is only planned when it reaches the front of the
        /// queue, so it starts from wherever the previous orders leave the unit. It starts at once
        /// only if the unit is idle.
        /// </summary>
        internal void SetNextDestination(Position p) {
            if(Elements != null) {
                StillMovingLogically = true;
                actionQueue.Add(new ActionOrder(UnitAction.ComplexMove, p));
                if(CurrentAction == UnitAction.Idle) {
                    StartNextAction();
                }
                StillMovingGraphically = Avatar != null;
            }
            else {
                WorldPos = p.Pos3;
                Facing = p.Facing;
                StillMovingLogically = false;
                StillMovingGraphically = false;
                Destination = p;
            }
        }

        /// <summary>
        /// Runs at the target's current aim point but keeps this unit's own facing. Any queue is
        /// replaced by a single Charge order, and the battle action music set starts if it is not
        /// already playing.
        /// </summary>
        internal void Charge(GameUnit target) {
            Position pos = new Position(target.GetTargetPosition(), Facing);
            Destination = pos;
            TargetUnit = target;
            StillMovingLogically = true;
            Vector2 p = pos.Pos2;
            actionQueue.Clear();
            StopCurrentAction();
            AddChargeAction(p, Facing);
            StartNextAction();
            StillMovingGraphically = Avatar != null;
            Sound.SoundManager.StartSetIfNotPlaying("BattleAction", false, true);
        }

        /// <summary>
        /// Like Charge but without a target unit, using a RunTo order.
        /// </summary>
        internal void EvadeTo(Position targetPos) {
            Destination = targetPos;
            TargetUnit = null;
            StillMovingLogically = true;
            Vector2 p = targetPos.Pos2;
            actionQueue.Clear();
            StopCurrentAction();
            AddEvadeAction(p, Facing);
            StartNextAction();
            StillMovingGraphically = Avatar != null;
        }
        /// <summary>
        /// A null target stops shooting and makes the unit idle. Asking again for the same target
        /// while already shooting does nothing, because restarting would go through
        /// StopCurrentAction and clear every firing or reloading element.
        /// </summary>
        internal void ShootAt(GameUnit target) {
            if(target == null) {
                StopCurrentAction();
                TargetUnit = null;
                TargetObject = null;
                CurrentAction = UnitAction.Idle;
                return;
            }
            if(TargetUnit == target && this.CurrentAction == UnitAction.Shoot) {
                return;
            }
            StartNewAction(UnitAction.Shoot, target, null);
            Sound.SoundManager.StartSetIfNotPlaying("BattleAction", false, true);
        }

        /// <summary>
        /// Same rules as ShootAt, for a building instead of a unit.
        /// </summary>
        internal void ShootAtBuilding(BuildingCollisionObject target) {
            if(target == null) {
                StopCurrentAction();
                TargetUnit = null;
                TargetObject = null;
                CurrentAction = UnitAction.Idle;
                return;
            }
            if(TargetObject == target && this.CurrentAction == UnitAction.Shoot) {
                return;
            }
            StartNewAttackObjectAction(UnitAction.Shoot, target, null);
            Sound.SoundManager.StartSetIfNotPlaying("BattleAction", false, true);
        }

        /// <summary>
        /// Width 0 means standard formation, anything else packed. Without elements the change is
        /// applied directly. With immediate set, the queue is replaced by the formation change;
        /// otherwise it is appended after the pending orders.
        /// </summary>
        internal void ChangeFormation(Position p, float maxWidth, bool immediate = true) {
            Formation.FormationStyle fs = maxWidth == 0 ? Formation.FormationStyle.Standard : Formation.FormationStyle.Packed;
            if(Elements == null) {
                Destination = p;
                this.WorldPos = p.Pos3;
                this.Facing = p.Facing;
                MaxFormationWidth = maxWidth;
                StillMovingLogically = false;
                StillMovingGraphically = false;
                Destination = p;
                formationChangedSinceLastMove = false;
            }
            else if(immediate) {
                Destination = p;
                StillMovingLogically = true;
                actionQueue.Clear();
                StopCurrentAction();
                actionQueue.Add(new ActionOrder(UnitAction.ChangeFormation, p, fs, maxWidth));
                StartNextAction();
                StillMovingGraphically = Avatar != null;
                formationChangedSinceLastMove = false;
            }
            else {
                actionQueue.Add(new ActionOrder(UnitAction.ChangeFormation, p, fs, maxWidth));
            }

        }

        /// <summary>
        /// The target of the last queued order, or Destination when the queue is empty or missing;
        /// this can be null if no order was ever given.
        /// </summary>
        internal Position GetFinalDestination() {
            Position p = Destination;
            if(actionQueue != null && actionQueue.Count > 0) {
                p = actionQueue[actionQueue.Count - 1].Target;
            }
            return p;
        }

        #endregion

        /// <summary>
        /// Without an avatar there is nothing to draw. Otherwise the flag becomes the OR of what
        /// each element reports. Naval units keep it set, so their elements are updated every
        /// frame.
        /// </summary>
        public void GraphicUpdate(float deltaTime) {
            if(this.Avatar == null) {
                return;
            }

            if(StillMovingGraphically) {
                StillMovingGraphically = false;
                foreach(ElementController el in Elements) {
                    if(el != null) {
                        StillMovingGraphically |= el.GraphicsUpdate(deltaTime);
                    }
                }
            }
            if(specialController != null) {
                specialController.GraphicUpdate(deltaTime);
            }
            if(UnitType.IsNaval) {
                StillMovingGraphically = true;
            }
        }

        /// <summary>
        /// Per logic frame: with no logical movement, the next queued order starts. Then fleeing,
        /// combat, or a reform 4 seconds after combat is handled, and a staggered check looks for
        /// nearby enemies. Element updates rebuild StillMovingLogically, and the unit centre
        /// follows the marker elements. Secondary actions and sounds are updated last.
        /// </summary>
        public void LogicUpdate(float deltaTime) {
            if(Elements == null) {
                return;
            }

            if(StillMovingLogically == false) {
                //Unit Actions are not event driven - the unit has to keep checking for the next action. 
                if(CurrentAction == UnitAction.FormUp) {
                    // Forming up clears the combat timestamp so the reform timer does not fire
                    // again.
                    lastTimeInCombat = 0;
                }
                StartNextAction();
            }
            if(CurrentAction == UnitAction.Flee) {
                UpdateFleeing();
            }
            else if(AnyInCombat) {
                 
                CombatUpdate();
                CloseToEnemy = true;
                lastTimeInCombat = GameController.PhaseLogicFrame;
            }
            else if(lastTimeInCombat != 0) {
                // Frame difference converted to seconds at 15 logic frames per second. Example:
                // last combat at frame 300 and now frame 361 give 61/15 ≈ 4.07 s, which triggers a
                // reform if the unit is idle in a battle.
                float diff = (GameController.PhaseLogicFrame - lastTimeInCombat) * (1f / 15f);
                if(diff > 4.0f && CurrentAction == UnitAction.Idle && currentBattle != null) {
                    ReformAfterCombat();

                }

            }
            if(CurrentAction == UnitAction.Shoot) {
                AllReadyToFire = TestAllReadyToFire();
            }
            //works off unique ID as well as internal ticks so evenly spaced.
            if((GameController.PhaseLogicFrame + this.UniqueID) % 32 == 0 && currentBattle != null) {
                if(!AnyInCombat) {
                    this.ClearBlockers();
                    CloseToEnemy = TestIfEnemyClose();
                }
            }
            if(specialController != null) {
                specialController.Update();
            }
            bool hasAnyMovement = StillMovingLogically || Avatar != null || CurrentAction != UnitAction.Idle;
            if(hasAnyMovement) {
                // A flight Flee has just ordered stays on until UpdateFleeing sends off its first
                // element, and not once the unit is out of its battle.
                fleeNotBegun &= StillMovingLogically && CurrentAction == UnitAction.Flee && currentBattle != null && !Array.Exists(Elements, el => el != null && el.Action == ElementAction.Flee);
                // Starts from the flee flag, so a flee that has not begun keeps the unit moving,
                // then ORs in every element's result.
                StillMovingLogically = fleeNotBegun;
                foreach(ElementController el in Elements) {
                    if(el != null) {
                        StillMovingLogically |= el.LogicUpdate(deltaTime, soldierGrid);
                    }
                }
                // While forming up, the centre stays at the forming position instead of following
                // the markers.
                if(this.CurrentAction != UnitAction.FormUp)
                    if(NeedBannerPosUpdate()) {
                        UpdateUnitPositionFromMarkerElements();
                    }
            }
            UpdateSecondaryAction();

            UpdateSound();
        }

        /// <summary>
        /// Records the battle, alliance and whether the unit is garrisoned or standing on a
        /// settlement square. Non-quick battles also give it the shared soldier grid and an
        /// engagement list; quick battles have neither. The battle leader is the unit's own leader
        /// if it has one, otherwise the stack's leader.
        /// </summary>
        internal void JoinedBattle(BattleInstance battleInstance) {
            TargetUnit = SecondaryTarget = null;
            TargetObject = null;
            if(!battleInstance.IsQuickBattle) {
                if(Elements == null) {
                    MyDebug.Error("Battle", "Unit joined battle without elements " + ToString());
                }
                MyDebug.Assert(soldierGrid == null, "Unit joined battle when already in one " + ToString());
            }
            currentBattle = battleInstance;
            BattleAlliance = battleInstance.GetAllianceID(this.ControllingPlayer);
            InsideSettlement = Stack.InGarrison || Settlement.Map[Stack.LastMapPos];
            if(!battleInstance.IsQuickBattle) {
                soldierGrid = battleInstance.SoldierGrid;
                //Only to deal with mercs joining within battle, and mercs can't be hidden.
                if(!Hidden) {
                    AddElementsToSoldierGrid();
                }
                engagedUnits = new List<EngagedUnit>();
            }
            // Naval units expect their single ship element in slot 0.
            if(UnitType.IsNaval) {
                ShipElementController el = Elements[0] as ShipElementController;
                el.OnJoinedBattle();
            }
            BattleLeader = Leader.GetLeader(this);
            //no leaders, only pick the best leader - the first in the list
            if(BattleLeader == null) {
                BattleLeader = Leader.StackLeader(Stack);
            }
        }

        /// <summary>
        /// Ends a fleeing move by releasing every remaining element, drops all battle references
        /// and stops actions. Dead and dying elements are packed out of the array, and their
        /// numbers go into ElementsLostInTurn. Experience, efficiency, the battle report and morale
        /// are then updated, and the per-battle counters are reset.
        /// </summary>
        public void PostBattle(BattleInstance bi, bool winner) {
            if(CurrentAction == UnitAction.Flee) {
                UpdateFleeing(true);
            }
            TargetUnit = SecondaryTarget = null;
            TargetObject = null;
            soldierGrid = null;
            currentBattle = null;
            if(Elements != null) {
                // A fleeing unit keeps its flee movement; any other unit is stopped, crew actions
                // included, and set idle.
                if(CurrentAction != UnitAction.Flee) {
                    StopCurrentAction(true);
                    StartNewAction(UnitAction.Idle, null, null);
                }
                actionQueue.Clear();
            }
            engagedUnits = null;
            lastTimeInCombat = 0;
            CloseToEnemy = AnyInCombat = false;
            FledBattle = false;
            ignoreFormationWhenFindingTargets = false;
            OnSoldierGrid = false;
            if(specialController != null) {
                specialController.StopFiring();
            }


            if(UnitType.IsNaval) {
                ShipElementController el = Elements[0] as ShipElementController;
                el.OnFinishedBattle();
            }

            // In-place compaction per type: a dead element at slot i is replaced by the last
            // non-null slot in the type's block, the count drops by one, and i is stepped back to
            // re-check the moved element. Example: block 0..4 with slot 1 dead moves slot 4 into
            // 1, leaving count 4.
            if(Elements != null) {
                //need to find any dead (or dying) elements and remove them, adjusting number of existing elements
                for(int t = 0; t < ElementCounts.Length; t++) {
                    int baseIndex = ElementBaseIndices[t];
                    for(int i = baseIndex; i < (baseIndex + ElementCounts[t]); i++) {
                        ElementController el = Elements[i];
                        if(el == null) {
                            MyDebug.Error("Units", "Null element detected");
                            continue;
                        }
                        //dead elements can be removed. 
                        if(el.Action == ElementAction.Dead || el.Action == ElementAction.Dying) {
                            if(el.Avatar != null) {
                                el.ReleaseAvatar();
                            }
                            int lastUniqueIndex = baseIndex + ElementCounts[t] - 1;
                            if(lastUniqueIndex > i) {
                                //go down until we find one that's not null, which has to be true we've checked this i
                                int swapBackIndex = lastUniqueIndex;
                                while(Elements[swapBackIndex] == null && swapBackIndex > i) {
                                    swapBackIndex--;
                                }
                                if(i == swapBackIndex) {
                                    Elements[i] = null;
                                }
                                else {
                                    Elements[i] = Elements[swapBackIndex];
                                    Elements[swapBackIndex] = null;
                                }
                            }
                            else {
                                Elements[i] = null;
                            }
                            if(ElementsLostInTurn == null) {
                                ElementsLostInTurn = new short[ElementCounts.Length];
                            }
                            ElementsLostInTurn[t]++;
                            ElementCounts[t]--;
                            NumExistingElements--;
                            i--;
                        }

                    }
                }
                // Survivors are told whether to turn, which is every case except a fleeing unit.
                bool turn = this.CurrentAction != UnitAction.Flee;
                foreach(ElementController el in LiveElements()) {
                    el.PostBattle(turn);
                }
            }
            else {
                // Element controllers were not actually created but some units did lose, add these losses to the record. 
                for(int i = 0; i < this.ElementCounts.Length; i++) {
                    // Without controllers, the gap between existing and live counts is the
                    // battle's losses.
                    int losses = ElementCounts[i] - LiveElementCounts[i];
                    if(losses != 0) {
                        MyDebug.Assert(losses > 0, "Battle", "Negative losses for unit element index " + ToString() + " " + i);
                        if(ElementsLostInTurn == null) {
                            ElementsLostInTurn = new short[ElementCounts.Length];
                        }
                        ElementsLostInTurn[i] += (short)losses;
                        ElementCounts[i] = LiveElementCounts[i];
                        NumExistingElements -= losses;
                    }
                }
            }
            byte prevLvl = ExperienceLevel;
            if(!UnitType.NonCombat) {
                // Experience: 1 for fighting, +1 for any losses, +1 for winning, and +1 plus
                // kills/KillsPerXP for any kills. Example: a winner with losses and 12 kills, if
                // KillsPerXP were 5, gains 1+1+1+(1+2) = 6.
                int xp = 1;
                if(this.LostThisBattle > 0) xp++;
                if(winner) xp++;
                if(this.killedThisBattle > 0) {
                    xp += (1 + (killedThisBattle) / CombatRules.KillsPerXP);
                }
                AddExperiencePoints(xp);
            }
            // Measured before the efficiency changes and sent to the battle report.
            int levelRise = (int)ExperienceLevel - (int)prevLvl;
            // Every battle costs 0.15 efficiency, and a conclusive loss another 0.15;
            // AddEfficiency keeps the result within 0 to 1.
            AddEfficiency(-0.15f);
            if(!winner && !bi.ResultInconclusive) {
                AddEfficiency(-0.15f);
            }

            if(bi.BattleReport != null) {
                bi.BattleReport.UpdateUnitData(UniqueID, BattleAlliance != 0, LostThisBattle, killedThisBattle, levelRise);
            }
            //morale
            Morale = MoraleRules.MoraleState.Ok;
            UpdateAvatarForMorale();
            killedThisBattle = LostThisBattle = 0;
            BattleLeader = null;
            AdjustCombatSoundSize(0);
        }

        #region Battle

        /// <summary>
        /// Called by an element when it dies. It takes the element off the grid, lowers the live
        /// count for its type and updates the stack strength. In battle it may check morale,
        /// refills the gap in the formation unless the unit is broken or empty, and reports a
        /// wiped-out unit. The flag for graphics is set so the death animation plays.
        /// </summary>
        internal void NotifyElementDied(ElementController el, bool checkMorale = true) {
            if(currentBattle == null) {
                MyDebug.Error("Units", "Element died while not in battle " + ToString());
            }
            if(this.OnSoldierGrid && this.soldierGrid != null) {
                el.RemoveCollisionProxy(soldierGrid);
            }
            LostThisBattle++;
            int subIndex = UnitType.Elements.IndexOf(el.Element);
            LiveElementCounts[subIndex]--;
            MyDebug.Assert(LiveElementCounts[subIndex] >= 0, "Battle", "Live element count gone negative " + ToString() + " Index " + subIndex);
            Stack.NotifyStrengthChanged(this);
            if(currentBattle != null) {
                currentBattle.NotifyCassualty(this);
                if(checkMorale) {
                    CheckMorale();
                }
                if(this.Morale != MoraleRules.MoraleState.Broken && NumLiveElements > 0) {
                    ReplaceInFormation(el);
                }
                if(this.NumLiveElements == 0) {
                    //all dead!
                    this.currentBattle.NotifyUnitRoutedOrDestroyed(this);
                }
                if(specialController != null) {
                    specialController.NotifyElementDied(el);
                }
            }
            else {
                MyDebug.Error("Units", "Element died while not in battle2 " + ToString());
            }
            LostElementSinceReform = true;
            StillMovingGraphically = true;
        }

        /// <summary>
        /// Kills of units in the same alliance are not counted.
        /// </summary>
        internal void NotifyMadeKill(ElementController victom, bool inCloseCombat) {
            if(BattleAlliance != victom.Unit.BattleAlliance) {
                killedThisBattle++;
            }
        }

        internal void NotifyMadeKills(int num) {
            killedThisBattle += (ushort)num;

        }

        /// <summary>
        /// Picks an enemy element for one of this unit's elements. It first probes 3 and then 7
        /// radii straight ahead, within min(1, 2×radius); an element of radius 0.4 probes 1.2 and
        /// 2.8 ahead within 0.8. Next comes the nearest acceptable element in any engaged unit that
        /// is not broken, and last the nearest in TargetUnit if it is not engaged. Each candidate
        /// must pass WithinAllowedRange; null means nothing was found.
        /// </summary>
        internal ElementController FindNewTargetForElement(ElementController el) {
            if(soldierGrid == null)
                return null;
            //look a few elements ahead
            Vector2 facingVec = GameUtils.FacingToVec2(el.Facing);
            Vector2 posA = el.Position + facingVec * 3.0f * el.Radius;
            float range = Mathf.Min(1f, 2 * el.Radius);
            CollidableItem colItem = soldierGrid.GetCollidingEnemyOrBlocker(el, posA, range, false);
            ElementController target = null;
            if(colItem != null) {
                target = colItem as ElementController;
                bool withinRange = target != null && WithinAllowedRange(el, target);

                if(target != null && withinRange) {
                    return target;
                }
            }
            if(target == null) {
                posA = el.Position + facingVec * 7.0f * el.Radius;
                range = Mathf.Min(1f, 2f * el.Radius);
                colItem = soldierGrid.GetCollidingEnemyOrBlocker(el, posA, range, false);
                if(colItem != null) {
                    target = colItem as ElementController;
                    bool withinRange = target != null && WithinAllowedRange(el, target);

                    if(target != null && withinRange) {
                        return target;
                    }
                }
            }
            //then by distance, for engaged and focus, must pass the half width to do. 
            Vector2 elPos = el.Position;
            float bestDist = float.MaxValue;
            ElementController bestEl = null;
            // bestDist carries across engaged units, so the result is the nearest over all of
            // them, not the first unit's best.
            foreach(EngagedUnit enu in engagedUnits) {
                if(enu.Unit.Morale == MoraleRules.MoraleState.Broken)
                    continue;
                ElementController testEl = FindTargetElementInUnit(el, enu.Unit, ref bestDist);
                if(testEl != null) {
                    bestEl = testEl;
                }
            }
            if(bestEl != null) {
                return bestEl;
            }
            if(TargetUnit != null) {
                if(!engagedUnits.Exists(x => x.Unit == TargetUnit)) {
                    bestEl = FindTargetElementInUnit(el, TargetUnit, ref bestDist);
                    if(bestEl != null) {
                        return bestEl;
                    }
                }
            }
            return null;

        }
        /// <summary>
        /// Attempts to find a target more desirable than the current bestDist, and returns it, also updating the best dist
        /// </summary>
        /// <param name="el"></param>
        /// <param name="testUnit"></param>
        /// <param name="bestDist"></param>
        /// <returns>The best target found or null</returns>
        private ElementController FindTargetElementInUnit(ElementController el, GameUnit testUnit, ref float bestDist) {
            ElementController bestEl = null;
            Vector2 elPos = el.Position;
            foreach(ElementController elF in testUnit.LiveElements()) {
                float dist = (elPos - elF.Position).sqrMagnitude;
                if(dist < bestDist) {
                    if(this.ignoreFormationWhenFindingTargets || WithinAllowedRange(el, elF)) {
                        bestDist = dist;
                        bestEl = elF;
                        continue;
                    }
                }
            }
            return bestEl;
        }
        /// <summary>
        /// Too far from enemy or too far from our formation position. This is a measure of our effort level, not a measure of weapon range. 
        /// </summary>
        /// <param name="el"></param>
        /// <param name="enemy"></param>
        /// <returns></returns>
        private bool WithinAllowedRange(ElementController el, ElementController enemy) {
            float maxAllowedGap = enemy.Unit.FormationDepth + enemy.Unit.FormationWidth + 10;
            float maxAllowedGapSqr = maxAllowedGap * maxAllowedGap;
            float distToEnemySqr = (el.Position - enemy.Position).sqrMagnitude;
            if(distToEnemySqr > maxAllowedGapSqr) {
                return false;

            }
            Vector2 posIfHere = GameUtils.ToPos2(WorldPos);
            int elIndex = el.Element.Index;
            Vector2 belongPos = controller.Formation.CalculatePosition(posIfHere, Facing, el.FormationRow, el.FormationColumn, elIndex);
            distToEnemySqr = (belongPos - enemy.Position).sqrMagnitude;
            if(distToEnemySqr > maxAllowedGapSqr / 4f) {
                return false;
            }
            return true;


        }

        /// <summary>
        /// Each engaged enemy unit has one record counting its attackers on us and ours on it.
        /// toggle true adds an attacker; false removes one, and the record is dropped when both
        /// counts reach zero. AnyInCombat follows the list.
        /// </summary>
        internal void NotifyAttackedBy(ElementController enemy, bool toggle) {
            EngagedUnit match = engagedUnits.Find(x => x.Unit == enemy.Unit);
            if(toggle) {
                if(match == null) {
                    match = new EngagedUnit(enemy.Unit);
                    engagedUnits.Add(match);
                    AnyInCombat = true;
                }
                match.NumEnemyAttackers++;
            }
            else {
                if(match == null) {
                    MyDebug.Error("Units", "No engaged unit found");
                }
                match.NumEnemyAttackers--;
                MyDebug.Assert(match.NumEnemyAttackers >= 0, "Units", "Num enemy attackers gone -ve");
                if(match.NumEnemyAttackers <= 0 && match.NumOwnAttacking <= 0) {
                    engagedUnits.Remove(match);
                    AnyInCombat = engagedUnits.Count > 0;
                }
            }
        }
        /// <summary>
        /// Same bookkeeping as NotifyAttackedBy, for this unit's elements attacking an enemy
        /// element.
        /// </summary>
        internal void NotifyAttacking(ElementController enemy, bool toggle) {
            EngagedUnit match = engagedUnits.Find(x => x.Unit == enemy.Unit);
            if(toggle) {
                if(match == null) {
                    match = new EngagedUnit(enemy.Unit);
                    engagedUnits.Add(match);
                    AnyInCombat = true;
                }
                match.NumOwnAttacking++;
            }
            else {
                if(match == null) {
                    MyDebug.Error("Units", "No engaged unit found");
                    return;
                }
                match.NumOwnAttacking--;
                MyDebug.Assert(match.NumOwnAttacking >= 0, "Units", "Num own attackers gone -ve");
                if(match.NumEnemyAttackers <= 0 && match.NumOwnAttacking <= 0) {
                    engagedUnits.Remove(match);
                    AnyInCombat = engagedUnits.Count > 0;
                }
            }
        }

        /// <summary>
        /// The target is the primary unit, then the secondary unit, then the middle height of a
        /// target building; with none of these the result is the origin. A block unit with a
        /// certain position, or an empty one, is aimed at its centre 1.6 up, led by its first live
        /// element's velocity. Otherwise shots spread by shooter index: index 30 against 25 live
        /// elements aims at the sixth active element (30 % 25 = 5).
        /// </summary>
        public Vector3 GetShootingTargetPoint(ElementController el, float leadingVel) {
            GameUnit target = TargetUnit;
            if(TargetUnit == null) {
                if(SecondaryTarget != null && SecondaryTarget.currentBattle != currentBattle) {
                    MyDebug.Error("Battle", "Secondary Target not in battle");
                }
                target = SecondaryTarget;
            }
            if(target == null) {
                if(TargetObject != null) {
                    Vector3 result = TargetObject.Pos3;
                    result.y += TargetObject.ItemHeight / 2;
                    return result;
                }
                else {
                    return Vector3.zero;
                }
            }

            if(target.NumLiveElements == 0 || (target.UnitType.Formation == UnitType.FormationStyle.Block && !target.PositionUncertain)) {
                Vector3 p = target.WorldPos;
                p.y += 1.6f;
                if(leadingVel != 0f && target.NumLiveElements > 0) {
                    Vector3 newpos = GameUtils.AdjustTargetPosForLeading(el.Position, GameUtils.ToPos2(p), leadingVel, target.FirstLiveElement().Velocity);
                    p.x = newpos.x;
                    p.z = newpos.y;
                }
                return p;
            }
            else {
                //pick a live element based on our index, and target its position.  
                ElementController trgEl = null;
                int elDiv = el.Index % target.NumLiveElements;
                for(int i = 0; i < target.Elements.Length; i++) {
                    if(target.Elements[i] != null && !target.Elements[i].Inactive) {
                        if(elDiv == 0) {
                            trgEl = target.Elements[i];
                            break;
                        }
                        else {
                            elDiv--;
                        }
                    }

                }
                if(trgEl == null) {
                    return target.WorldPos;
                }

                //now move it up
                Vector3 trgPos = trgEl.Pos3;
                trgPos.y += 1.6f;

                if(leadingVel != 0f) {
                    Vector3 newpos = GameUtils.AdjustTargetPosForLeading(el.Position, GameUtils.ToPos2(trgPos), leadingVel, trgEl.Velocity);
                    trgPos.x = newpos.x;
                    trgPos.z = newpos.y;
                }
                return trgPos;
            }
        }

        /// <summary>
        /// Assumes only called when the unit is in battle
        /// </summary>
        /// <param name="el"></param>
        /// <returns></returns>
        public ProjectileType SelectAmmo(ElementController el) {
            var projInfo = el.Element.Projectile;
            if(TargetUnit != null) {
                return ProjectileManager.ChooseAmmo(OwningPlayer, projInfo, TargetUnit);
            }
            else if(SecondaryTarget != null) {
                return ProjectileManager.ChooseAmmo(OwningPlayer, projInfo, SecondaryTarget);
            }
            else if(TargetObject != null) {
                return ProjectileManager.ChooseAmmo(OwningPlayer, projInfo, TargetObject.InitialHitPoints, TargetObject.Burnable);
            }
            return null;
        }

        /// <summary>
        /// A block unit with a certain position is aimed at its centre; otherwise at its first
        /// element that is not dying or dead, falling back to the centre.
        /// </summary>
        public Vector2 GetTargetPosition() {
            if(UnitType.Formation == UnitType.FormationStyle.Block && !PositionUncertain) {
                return WorldPos2;
            }
            foreach(ElementController el in Elements) {
                if(el != null && el.Action != ElementAction.Dying && el.Action != ElementAction.Dead) {
                    return el.Position;
                }
            }
            return WorldPos2;
        }

        public bool GuardOnIdle() {
            return CloseToEnemy || AnyInCombat;
        }

        /// <summary>
        /// Compares casualties against morale. Casualties are floored to tenths and scaled: 37%
        /// lost gives 30. Defence is the morale class plus any positive edict bonus, times 10, plus
        /// the leader's virtue times a factor. Beyond defence the unit breaks, equal to it the unit
        /// wavers, below it the unit is Ok. Example: morale 3 with no leader gives 30, so 37%
        /// wavers and 40% breaks. Broken and FightToTheDeath are final for the battle.
        /// </summary>
        public void CheckMorale() {
            if(Morale == MoraleRules.MoraleState.Broken || Morale == MoraleRules.MoraleState.FightToTheDeath) {
                return;
            }
            MoraleRules.MoraleState oldMorale = Morale;

            float casualties = (float)LostThisBattle / (float)NumExistingElements;
            int reducedCass = (int)(Mathf.Floor(casualties * 10));
            int opVal = 0;
            opVal += reducedCass * 10;
            int defVal = UnitType.MoraleClass.Morale;
            if(ControllingPlayer.Edicts.BattleMorale > 0) {
                defVal += ControllingPlayer.Edicts.BattleMorale;
            }
            defVal *= 10;
            if(BattleLeader != null)
                defVal += BattleLeader.Virtue * CombatRules.LeaderVirtueMoraleFactor;
            if(opVal > defVal) {
                Morale = MoraleRules.MoraleState.Broken;
                // A broken unit routs only if it is outside a settlement, can move in battle and
                // its stack has a retreat hex; otherwise it fights to the death. In quick battles
                // the rout is reported but no flight is ordered.
                if(!InsideSettlement && !UnitType.IsStaticInBattle && Stack.GetRetreatHex(out SPos p)) {
                    currentBattle.NotifyUnitRoutedOrDestroyed(this);
                    if(!currentBattle.IsQuickBattle) {
                        Flee();
                    }
                }

                else {
                    Morale = MoraleRules.MoraleState.FightToTheDeath;
                }
            }

            else if(opVal > defVal - 1) {
                Morale = MoraleRules.MoraleState.Wavering;
            }

            else {
                Morale = MoraleRules.MoraleState.Ok;
            }
            if(oldMorale != Morale) {
                UpdateAvatarForMorale();
            }
        }

        /// <summary>
        /// Flash flag: 2 when broken, 1 when wavering or fighting to the death, 0 otherwise; the
        /// avatar is only updated when its flag changes.
        /// </summary>
        private void UpdateAvatarForMorale() {
            if(this.Avatar != null) {
                int flag = 0;
                if(Morale == MoraleRules.MoraleState.Broken) {
                    flag = 2;
                }
                else if(Morale == MoraleRules.MoraleState.FightToTheDeath || Morale == MoraleRules.MoraleState.Wavering) {
                    flag = 1;
                }
                if(this.Avatar.FlashingType != flag) {
                    Avatar.SetFlashingFlags(flag);
                }
            }
        }

        /// <summary>
        /// Orders a retreat to the stack's retreat position. If the battle's pathing yields one
        /// waypoint or none is sought, the unit just enters Flee with Destination set, and
        /// UpdateFleeing releases elements gradually. With several waypoints, the first starts
        /// through the controller and the rest are queued as further Flee orders.
        /// </summary>
        public void Flee() {
            if(this.NumLiveElements == 0) {
                return;
            }

            Position retreatTo = Stack.GetRetreatPos(this);
            Position retreatToRight = new Position(retreatTo.Pos3, retreatTo.Facing);

            List<Position> pathing = null;
            if(currentBattle != null) {

                // A single returned point is treated as a direct route needing no waypoints.
                List<Position> tooRightRoute = Pathing.GetWayPoints(currentBattle, WorldPos2, retreatToRight);
                if(tooRightRoute.Count != 1) {
                    pathing = tooRightRoute;
                }
            }

            // Clears each live element's own action before the flight begins.
            StopCurrentAction(true);
            if(pathing == null) {
                StopCurrentAction();
                actionQueue.Clear();
                TargetObject = null;
                CurrentAction = UnitAction.Flee;
                Destination = retreatTo;
                StillMovingLogically = fleeNotBegun = true;
                StillMovingGraphically = Avatar != null;
            }
            else {
                // Collision proxies are updated before fleeing so elements blocked in combat are
                // freed.
                foreach(ElementController el in LiveElements()) {
                    el.UpdateCollisionProxy(soldierGrid, false);
                }
                StartNewAction(UnitAction.Flee, null, pathing[0]);
                for(int i = 1; i < pathing.Count; i++) {
                    ActionOrder ao = new ActionOrder(UnitAction.Flee, pathing[i]);
                    actionQueue.Add(ao);
                }
            }
        }



        /// <summary>
        /// Ensure everyone waits for a calm moment then goes to reform.
        /// </summary>
        public void ReformAfterCombat() {
            Position p = new Position(WorldPos, Facing);
            ReformAt(p);
        }

        /// <summary>
        /// Frees blocked elements, drops the PokeCombat leash override and syncs the centre from
        /// the markers. A block formation whose marker count no longer matches what it expects is
        /// reset before forming up at the given position.
        /// </summary>
        public void ReformAt(Position formingPos) {
            ClearBlockers();
            ignoreFormationWhenFindingTargets = false;
            UpdateUnitPositionFromMarkerElements();
            if(controller.Formation.ExpectedNumMarkerElementPositions() != controller.PositionMarkerElements.Count
                && controller.Formation is BlockFormation) {
                ResetFormation();
            }
            StartNewAction(UnitAction.FormUp, null, formingPos);

        }
        /// <summary>
        /// True after combat or a formation change, until a reform or battle end clears it.
        /// </summary>
        public bool NeedsToReform() {
            return lastTimeInCombat != 0 || formationChangedSinceLastMove;
        }
        /// <summary>
        /// True when any enemy unit with live elements has its centre within 50 world units
        /// (squared distance 2500).
        /// </summary>
        public bool TestIfEnemyClose() {

            if(currentBattle == null) {
                return false;
            }
            foreach(var unit in currentBattle.EnemyUnits(ControllingPlayer)) {
                if(unit.NumLiveElements > 0) {
                    var diff = unit.WorldPos - WorldPos;
                    if(diff.sqrMagnitude < 50f * 50f) {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Lets idle or blocked elements pick targets without the formation-distance check. If none
        /// of them finds one, the whole unit charges its current target unit.
        /// </summary>
        public void PokeCombat() {
            ignoreFormationWhenFindingTargets = true;
            bool someoneCanBeBetterFocused = false;
            foreach(var el in LiveElements()) {
                if(el.Action == ElementAction.Idle || el.Action == ElementAction.BlockedFromCombat) {
                    var newEl = FindNewTargetForElement(el);
                    if(newEl != null) {
                        el.InitFightAction();
                        someoneCanBeBetterFocused = true;
                    }
                }
            }
            if(!someoneCanBeBetterFocused) {
                Charge(this.TargetUnit);
            }
        }

        /// <summary>
        /// Registers every live element with the battle's collision grid once; a second call only
        /// warns.
        /// </summary>
        public void AddElementsToSoldierGrid() {
            if(OnSoldierGrid) {
                MyDebug.Warning("Units", "Adding unit to soldier grid when it's already on it " + ToString());
                return;
            }
            foreach(var el in LiveElements()) {
                if(el == null || soldierGrid == null) {
                    continue;
                }
                el.CreateCollisionProxy(soldierGrid);
            }
            OnSoldierGrid = true;
        }

        /// <summary>
        /// Returns a new list, empty outside battle, so callers can change it freely.
        /// </summary>
        public List<GameUnit> GetEngagedUnits() {
            List<GameUnit> result = new List<GameUnit>();
            if(engagedUnits != null) {
                foreach(var enu in engagedUnits) {
                    result.Add(enu.Unit);
                }
            }
            return result;

        }
        /// <summary>
        /// Starts the unit off with a target for a secondary action, no need to wait for it to come up. 
        /// </summary>
        /// <param name="secAction"></param>
        /// <param name="secTarget"></param>
        public void StartSecondaryAction(UnitAction secAction, GameUnit secTarget) {
            if(secAction != UnitAction.Shoot) {
                MyDebug.Error("Units", "Attempt to set unsupported secondary action " + secAction);
                return;
            }
            SecondaryAction = secAction;
            SecondaryTarget = secTarget;
            foreach(ElementController el in LiveElements()) {
                el.StartSecondaryAction(soldierGrid);
            }
        }

        public void CancelSecondaryAction() {
            SecondaryAction = UnitAction.Num;
            SecondaryTarget = null;
            foreach(ElementController el in LiveElements()) {
                el.CancelSecondaryAction();
            }
        }
        /// <summary>
        /// Does nothing without a secondary action or outside battle.
        /// </summary>
        public void UpdateSecondaryAction() {
            if(SecondaryAction == UnitAction.Num || currentBattle == null) {
                return;
            }
            foreach(ElementController el in LiveElements()) {
                el.UpdateSecondaryAction(soldierGrid);
            }
        }

        /// <summary>
        /// Secondary shooting is allowed only while the unit is not charging, fleeing or shooting
        /// on its main order.
        /// </summary>
        public bool SecondaryActionCurrentlyAllowed() {
            if(CurrentAction == UnitAction.Charge || CurrentAction == UnitAction.Flee || CurrentAction == UnitAction.Shoot) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds experience capped at 255 and raises the level through each threshold the new total
        /// reaches; the level never drops. Example: total 255 passes all three thresholds if they
        /// are all at most 255, giving level 3.
        /// </summary>
        public void AddExperiencePoints(int xpToAdd) {
            int newXp = xpToAdd + this.ExperiencePoints;
            if(newXp > 255) newXp = 255;
            ExperiencePoints = (byte)newXp;
            byte newLevel = ExperienceLevel;
            if(newXp >= CombatRules.XPForLevel1 && newLevel < 1) {
                newLevel = 1;
            }
            if(newXp >= CombatRules.XPForLevel2 && newLevel < 2) {
                newLevel = 2;
            }
            if(newXp >= CombatRules.XPForLevel3 && newLevel < 3) {
                newLevel = 3;
            }
            if(newLevel != ExperienceLevel) {
                ExperienceLevel = newLevel;
            }

        }

        /// <summary>
        /// Adds the change and clamps the result to 0..1.
        /// </summary>
        public void AddEfficiency(float addition) {
            this.CurrentEfficiency += addition;
            if(this.CurrentEfficiency > 1) {
                this.CurrentEfficiency = 1;
            }
            if(this.CurrentEfficiency < 0) {
                this.CurrentEfficiency = 0;
            }

        }
        #endregion

        #region Element Helpers

        /// <summary>
        /// Provides live elements one by one. 
        /// </summary>
        public IEnumerable<ElementController> LiveElements() {
            if(Elements == null) {
                yield return null;
                yield break;
            }
            foreach(var el in Elements) {
                if(el == null) {
                    continue;
                }
                if(el.Action == ElementAction.Dead || el.Action == ElementAction.Dying) {
                    continue;
                }
                yield return el;
            }
        }

        /// <summary>
        /// The the element index for each LiveElement.
        /// </summary>
        public IEnumerable<int> LiveElementIndices() {
            if(Elements != null) {
                for(int i = 0; i < Elements.Length; i++) {
                    var el = Elements[i];
                    if(el == null) {
                        continue;
                    }
                    if(el.Action == ElementAction.Dead || el.Action == ElementAction.Dying) {
                        continue;
                    }
                    yield return i;
                }
            }
        }

        /// <summary>
        /// Walks only the given type's block, from its base index for ElementCounts[typeIndex]
        /// slots.
        /// </summary>
        public IEnumerable<ElementController> LiveElements(int typeIndex) {
            if(this.Elements == null) {
                yield return null;
                yield break;
            }

            //from baseindex(incl) + element count (excl)
            int start = ElementBaseIndices[typeIndex];
            int last = start + ElementCounts[typeIndex];
            for(int i = start; i < last; i++) {
                ElementController el = Elements[i];
                if(el.Action == ElementAction.Dead || el.Action == ElementAction.Dying) {
                    continue;
                }
                yield return el;
            }
        }

        /// <summary>
        /// Walks the given type's block from its base index over LiveElementCounts[typeIndex]
        /// slots, skipping null, dead and dying ones.
        /// </summary>
        public IEnumerable<int> LiveElementIndices(int typeIndex) {
            if(this.Elements != null) {
                //from baseindex(incl) + element count (excl)
                int start = ElementBaseIndices[typeIndex];
                int last = start + LiveElementCounts[typeIndex];
                for(int i = start; i < last; i++) {
                    var el = Elements[i];
                    if(el == null) {
                        continue;
                    }
                    if(el.Action == ElementAction.Dead || el.Action == ElementAction.Dying) {
                        continue;
                    }
                    yield return i;
                }
            }
        }

        /// <summary>
        /// Every non-null element whatever its state, with the same single-null rule as
        /// LiveElements when there are none.
        /// </summary>
        public IEnumerable<ElementController> LiveOrDeadElements() {
            if(Elements == null) {
                yield return null;
                yield break;
            }
            foreach(var el in Elements) {
                if(el == null) {
                    continue;
                }
                yield return el;
            }
        }

        /// <summary>
        /// For clearer sitations where we need the unit's position, we have one guess that stands out. 
        /// </summary>
        /// <returns></returns>
        public ElementController FirstLiveElement() {
            if(Elements == null) {
                return null;
            }
            foreach(var el in Elements) {
                if(el == null) {
                    continue;
                }
                if(el.Action == ElementAction.Dead || el.Action == ElementAction.Dying) {
                    continue;
                }
                return el;
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Needs UnitType and ControllingPlayer with a faction to be set.
        /// </summary>
        public override string ToString() {
            return UniqueID.ToString() + " " + UnitType.ID + " " + ControllingPlayer.Faction.ShortName + " Elements: " + NumLiveElements + " " + CurrentAction;
        }

        #region Animation Testing
        /// <summary>
        /// Plays an animation on every element, or fires through the special controller for Fire,
        /// and marks the unit as moving so the updates run.
        /// </summary>
        internal void ActionTest(AnimAction ac, int variation) {
            if(this.Elements != null) {
                if(specialController != null && ac == AnimAction.Fire) {
                    specialController.BeginFiring(null, null);
                }
                else {
                    foreach(ElementController el in Elements) {
                        if(el != null) {
                            el.ActionTest(ac, (uint)variation);
                        }
                    }
                }
            }
            StillMovingLogically = true;
            StillMovingGraphically = Avatar != null;
        }

        /// <summary>
        /// Counts elements per ElementAction, indexing counts by the action's value, so the array
        /// must cover every action value.
        /// </summary>
        public void GetElementsDoingAction(int[] counts) {
            Array.Clear(counts, 0, counts.Length);
            if(Elements == null) {
                return;
            }
            foreach(ElementController el in Elements) {
                if(el == null) {
                    continue;
                }
                counts[(int)el.Action]++;
            }
        }

        #endregion

        #region Save/Load

        /// <summary>
        /// Only the id counter is saved here; units themselves are saved through their serialized
        /// fields.
        /// </summary>
        public static void SaveGame(SavedGame sg) {
            sg.GameUnitNextID = nextUniqueID;
        }

        /// <summary>
        /// Restores the counter, then raises it past every unit id in the loaded stacks so new
        /// units cannot reuse one. Example: saved 50 with unit 57 present gives 58.
        /// </summary>
        public static bool LoadGame(SavedGame sg) {
            nextUniqueID = sg.GameUnitNextID;
            foreach(UnitStack stack in UnitStack.Stacks) {
                foreach(GameUnit unit in stack.Units) {
                    if(unit.UniqueID >= nextUniqueID) {
                        nextUniqueID = unit.UniqueID + 1;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the fields serialization skips: a fresh queue and bounds, and base indices and
        /// full strength from the type's full Numbers.
        /// </summary>
        public void OnLoadGame() {
            actionQueue = new List<ActionOrder>();
            Bounds = new Bounds();
            ElementBaseIndices = new int[UnitType.Elements.Count];
            int baseIndex = 0;
            for(int i = 0; i < UnitType.Elements.Count; i++) {
                ElementBaseIndices[i] = baseIndex;
                baseIndex += UnitType.Elements[i].Number;
            }
            NumElementsFullStrength = baseIndex;
        }

        #endregion

        #region FormationManipulation       
        /// <summary>
        /// Pops the next order and hands it to the controller, starting the matching movement
        /// sound. An empty queue makes the unit idle; if it was fleeing in a battle, FledBattle is
        /// set. A ComplexMove is expanded into a planned route at the front of the queue, and the
        /// first step starts through a recursive call.
        /// </summary>
        private void StartNextAction() {
            if(HasMoreActions() == false) {
                if(CurrentAction == UnitAction.Flee) {
                    if(currentBattle != null) {
                        FledBattle = true;
                    }

                }
                CurrentAction = UnitAction.Idle;
                return;
            }
            ActionOrder ao = actionQueue[0];
            actionQueue.RemoveAt(0);
            CurrentAction = ao.Action;
            StillMovingLogically = true;
            StillMovingGraphically = Avatar != null;
            switch(ao.Action) {
                case UnitAction.Advance:
                    controller.OrderElementsToPosition(ao.Target, AnimAction.Jog);
                    StartMovementSounds(AnimAction.Jog);
                    break;
                case UnitAction.ComplexMove:
                    Destination = ao.Target;
                    List<ActionOrder> movePlan = PlanMove(ao.Target);
                    AddActionsToFrontOfQueue(movePlan);
                    StartNextAction();
                    break;
                case UnitAction.Charge:
                    // Elements are set to melee before the run so they attack on contact.
                    foreach(ElementController el in LiveElements()) {
                        el.SetMeleeConfig(ElementAction.Moving);
                    }
                    controller.OrderElementsToPosition(ao.Target, AnimAction.Charge);
                    StartMovementSounds(AnimAction.Charge);
                    formationChangedSinceLastMove = false;
                    break;
                case UnitAction.RunTo:
                    controller.OrderElementsToPosition(ao.Target, AnimAction.Run);
                    StartMovementSounds(AnimAction.Run);
                    formationChangedSinceLastMove = false;
                    break;
                case UnitAction.Wheel:
                    controller.Wheel(ao.Target, ao.Pivot);
                    StartMovementSounds(AnimAction.Jog);
                    break;
                case UnitAction.Turn180:
                    controller.Turn180(ao.Target);
                    StartMovementSounds(AnimAction.Jog);
                    break;
                case UnitAction.ChangeFormation:
                    this.Destination = ao.Target;
                    MaxFormationWidth = ao.MaxFormationWidth;
                    controller.ChangeFormation(ao.Target, ao.FormationStyle, ao.MaxFormationWidth);
                    StartMovementSounds(AnimAction.Jog);
                    break;
                case UnitAction.Flee:
                    // As in StartNewAction: a unit whose last soldiers fell on the way has no
                    // formation left to lay out at the next waypoint.
                    if(this.NumLiveElements == 0) break;
                    Destination = ao.Target;
                    StillMovingLogically = true;
                    StillMovingGraphically = Avatar != null;
                    controller.Flee(ao.Target);
                    StartMovementSounds(AnimAction.Run);
                    break;
                case UnitAction.Idle:
                    StopMovementSounds();
                    break;

            }
        }

        /// <summary>
        /// Inserting the plan backwards at index 0 keeps its order while placing it ahead of any
        /// later orders.
        /// </summary>
        private void AddActionsToFrontOfQueue(List<ActionOrder> movePlan) {
            if(actionQueue.Count == 0) {
                actionQueue.AddRange(movePlan);
            }
            else {
                for(int i = movePlan.Count - 1; i >= 0; i--) {
                    actionQueue.Insert(0, movePlan[i]);
                }
            }
        }

        private bool HasMoreActions() {
            if(actionQueue == null) {
                return false;
            }
            return actionQueue.Count > 0;
        }

        /// <summary>
        /// Replaces everything queued with one action. Only Idle, FormUp, Flee and Shoot are
        /// handled; FormUp and Flee do nothing for a unit with no live elements. For Shoot,
        /// elements without a projectile guard or idle instead.
        /// </summary>
        private void StartNewAction(UnitAction newAction, GameUnit target, Position pos) {
            StopCurrentAction();
            actionQueue.Clear();
            CurrentAction = newAction;
            TargetUnit = target;
            TargetObject = null;
            switch(newAction) {
                case UnitAction.Idle:
                    StopMovementSounds();
                    break;
                case UnitAction.FormUp:
                    if(this.NumLiveElements > 0) {
                        controller.OrderElementsToPosition(pos, AnimAction.Jog);
                        StartMovementSounds(AnimAction.Jog);
                    }
                    break;
                case UnitAction.Flee:
                    if(this.NumLiveElements > 0) {
                        Destination = pos;
                        StillMovingLogically = true;
                        StillMovingGraphically = Avatar != null;
                        controller.Flee(pos);
                        StartMovementSounds(AnimAction.Run);
                    }
                    break;
                case UnitAction.Shoot:
                    if(specialController != null) {
                        specialController.BeginFiring(target, soldierGrid);
                    }
                    else {
                        foreach(ElementController el in LiveElements()) {
                            if(el.Element.Projectile != null) {
                                ProjectileType ammo = ProjectileManager.ChooseAmmo(this.CreatingPlayer, el.Element.Projectile, target);
                                ActionPath animSeq = ElementHelper.GetFiringSequenceForElement(el.Element, ammo);
                                el.BeginShooting(animSeq);
                            }
                            else {
                                el.BeginGuardOrIdle();
                            }
                        }
                    }
                    StopMovementSounds();
                    break;
                default:
                    MyDebug.Error("Units", "Illegal order for StartNewAction " + newAction);
                    break;
            }

        }

        /// <summary>
        /// Shoot-only counterpart of StartNewAction for a building target; it clears both unit
        /// targets.
        /// </summary>
        private void StartNewAttackObjectAction(UnitAction newAction, BuildingCollisionObject target, Position pos) {
            StopCurrentAction();
            actionQueue.Clear();
            CurrentAction = newAction;
            TargetObject = target;
            TargetUnit = SecondaryTarget = null;
            switch(newAction) {
                case UnitAction.Shoot:
                    if(specialController != null) {
                        specialController.BeginFiringAtBuilding(target, soldierGrid);
                    }
                    else {
                        foreach(ElementController el in LiveElements()) {
                            if(el.Element.Projectile != null) {
                                ProjectileType ammo = ProjectileManager.ChooseAmmo(this.CreatingPlayer, el.Element.Projectile, target.InitialHitPoints, target.Burnable);
                                ActionPath animSeq = ElementHelper.GetFiringSequenceForElement(el.Element, ammo);
                                el.BeginShooting(animSeq);
                            }
                            else {
                                el.BeginGuardOrIdle();
                            }
                        }
                    }
                    break;
                default:
                    MyDebug.Error("Units", "Illegal order for StartNewAction vs Object" + newAction);
                    break;
            }

        }

        /// <summary>
        /// Only Shoot needs cleanup: the special controller stops firing, or every firing or
        /// reloading element is cleared. With stopCrewActions, every live element's action is
        /// cleared as well.
        /// </summary>
        private void StopCurrentAction(bool stopCrewActions = false) {
            switch(this.CurrentAction) {
                case UnitAction.FormUp:
                    break;
                case UnitAction.Advance:
                    break;
                case UnitAction.Wheel:
                    break;
                case UnitAction.Flee:
                    break;
                case UnitAction.Idle:
                    break;
                case UnitAction.Shoot:
                    if(specialController != null) {
                        specialController.StopFiring();
                    }
                    else {
                        foreach(ElementController el in LiveElements()) {
                            if(el.Action == ElementAction.Firing || el.Action == ElementAction.Reloading) {
                                el.ClearAction(true);
                            }
                        }
                    }
                    break;
            }
            if(stopCrewActions) {
                foreach(ElementController el in LiveElements()) {
                    el.ClearAction(true);
                }
            }
        }
        /// <summary>
        /// Rotates the start point about the pivot by wheelAngle, turns the facing the opposite
        /// way, and steps straightDistance along the new facing. Example: facing 90 with a wheel of
        /// 30 ends facing 60.
        /// </summary>
        private void AddWheelAction(List<ActionOrder> actionList, Vector2 startPos, float startFacing
                                        , Vector2 pivotPoint, float wheelAngle, float straightDistance) {
            Vector2 pivotedPos = GameUtils.RotateAboutPoint2DDegrees(startPos, pivotPoint, wheelAngle);
            float newFacing = startFacing - wheelAngle;      //-ve so left
            Vector2 wheelStep = GameUtils.FacingToVec2(newFacing);
            Vector2 result = pivotedPos + wheelStep * straightDistance;
            Vector3 target = new Vector3(result.x, 0f, result.y);
            if(float.IsNaN(newFacing) || target.IsInvalid() || pivotPoint.IsInvalid()) {
                MyDebug.Error("Units", "Invalid Wheel");
            }
            ActionOrder a = new ActionOrder(UnitAction.Wheel, new Position(target, newFacing), pivotPoint);
            actionList.Add(a);
        }

        private void AddTurn180Action(List<ActionOrder> actionList, Vector2 target, float finalFacing) {
            Vector3 target3 = new Vector3(target.x, 0f, target.y);
            ActionOrder a = new ActionOrder(UnitAction.Turn180, new Position(target3, finalFacing));
            actionList.Add(a);
        }

        private void AddAdvanceAction(List<ActionOrder> actionList, Vector2 target, float finalFacing) {
            Vector3 target3 = new Vector3(target.x, 0f, target.y);
            ActionOrder a = new ActionOrder(UnitAction.Advance, new Position(target3, finalFacing));
            actionList.Add(a);
        }
        private void AddChargeAction(Vector2 target, float finalFacing) {
            Vector3 target3 = new Vector3(target.x, 0f, target.y);
            ActionOrder a = new ActionOrder(UnitAction.Charge, new Position(target3, finalFacing));
            actionQueue.Add(a);
        }
        private void AddEvadeAction(Vector2 target, float finalFacing) {
            Vector3 target3 = new Vector3(target.x, 0f, target.y);
            ActionOrder a = new ActionOrder(UnitAction.RunTo, new Position(target3, finalFacing));
            actionQueue.Add(a);
        }

        private void AddFormUpAction(Vector2 target, float finalFacing) {
            Vector3 target3 = new Vector3(target.x, 0f, target.y);
            ActionOrder a = new ActionOrder(UnitAction.FormUp, new Position(target3, finalFacing));
            actionQueue.Add(a);
        }

        /// <summary>
        /// Plans a route as a list of orders. Short moves use PlanSimpleMove. Longer ones first
        /// turn about if the target is behind, and flip the final facing if the unit would arrive
        /// backwards, adding a turn at the end. They then pick the cheapest of four wheel, advance,
        /// wheel combinations around pivots just beyond each flank.
        /// </summary>
        private List<ActionOrder> PlanMove(Position p) {
            UpdateUnitPositionFromMarkerElements();
            Vector3 move = p.Pos3 - WorldPos;
            move.y = 0;
            float dist = move.magnitude;
            // Example: width 30 and depth 8 make any move shorter than 60 a simple one.
            if(dist < 2 * FormationWidth || dist < 2 * FormationDepth) {
                return PlanSimpleMove(p);
            }
            List<ActionOrder> results = new List<ActionOrder>();

            Vector2 facingVec = GameUtils.FacingToVec2(Facing);
            Vector2 rightVec = new Vector2(facingVec.y, -facingVec.x);
            Vector2 currentPos = new Vector2(WorldPos.x, WorldPos.z);
            Vector2 currentPos1 = p.Pos2;
            float currentFacing = Facing;
            float finalFacing = p.Facing;

            float openSpaceInFront = FormationDepth;
            //WorldPos v NewPos.

            Vector2 wheelBackPoint = currentPos - facingVec * openSpaceInFront;
            Vector2 moveTarget = p.Pos2 - wheelBackPoint;
            moveTarget.Normalize();
            float dotTest = Vector2.Dot(facingVec, moveTarget);
            bool needToMoveBack = dotTest < 0;
            if(needToMoveBack) {
                AddTurn180Action(results, wheelBackPoint, (this.Facing + 180) % 360f);
                currentPos = wheelBackPoint;
                facingVec = -facingVec;
                rightVec = -rightVec;
                currentFacing = (this.Facing + 180) % 360f;
            }
            bool initialTurnRight = false;
            Vector2 movementVec = currentPos1 - currentPos;
            movementVec.Normalize();
            float preferedFacing = GameUtils.Vec2ToFacing(movementVec);
            // Arriving more than 90 degrees off the final facing means approaching backwards, so
            // the plan aims for the reverse facing one depth further on and turns about at the
            // end.
            if(Mathf.Abs(Mathf.DeltaAngle(finalFacing, preferedFacing)) > 90) {
                initialTurnRight = true;
                finalFacing = (finalFacing + 180) % 360f;
                Vector2 shiftBackWards = -GameUtils.FacingToVec2(finalFacing);
                currentPos1 = currentPos1 - shiftBackWards * openSpaceInFront;
            }
            // Pivot distance from the centre: half the width plus one file spacing, just outside
            // each flank.
            float stepToOuterFront = FormationWidth / 2f + UnitType.SpacingX;
            Vector2 initLeftPivot = currentPos + rightVec * stepToOuterFront;
            Vector2 initRightPivot = currentPos - rightVec * stepToOuterFront;
            Vector2 finalFacingVec = GameUtils.FacingToVec2(finalFacing);
            Vector2 finalRightVec = new Vector2(finalFacingVec.y, -finalFacingVec.x);
            Vector2 finalLeftPivot = currentPos1 + finalRightVec * stepToOuterFront;
            Vector2 finalRightPivot = currentPos1 - finalRightVec * stepToOuterFront;
            finalLeftPivot = finalLeftPivot - finalFacingVec * openSpaceInFront;
            finalRightPivot = finalRightPivot - finalFacingVec * openSpaceInFront;

            // Row i lists candidate i: start pivot left (0, 1) or right (2, 3), end pivot left (0,
            // 2) or right (1, 3). wheelDirs records the side of each pivot.
            Vector2[,] pivotPairs = new Vector2[4, 2];
            bool[,] wheelDirs = new bool[4, 2];
            pivotPairs[0, 0] = pivotPairs[1, 0] = initLeftPivot;
            pivotPairs[2, 0] = pivotPairs[3, 0] = initRightPivot;
            pivotPairs[0, 1] = pivotPairs[2, 1] = finalLeftPivot;
            pivotPairs[1, 1] = pivotPairs[3, 1] = finalRightPivot;

            wheelDirs[0, 0] = wheelDirs[1, 0] = true;
            wheelDirs[2, 0] = wheelDirs[3, 0] = false;
            wheelDirs[0, 1] = wheelDirs[2, 1] = true;
            wheelDirs[1, 1] = wheelDirs[3, 1] = false;
            Vector2 bestStartPivot = Vector2.zero, bestEndPivot = Vector2.zero;
            float bestAdvRowFacing = 0;
            float bestStartWheel = 0, bestEndWheel = 0;
            bool foundBest = false;
            float bestScore = float.MaxValue;
            for(int i = 0; i < 4; i++) {
                float testAdvancedRowFacing = GetAdvanceDirBetweenPivots(pivotPairs[i, 0], pivotPairs[i, 1],
                                                                            wheelDirs[i, 0], wheelDirs[i, 1],
                                                                            stepToOuterFront);
                if(float.IsNaN(testAdvancedRowFacing)) {
                    continue;
                }
                // A candidate is rejected if a wheel larger than 1 degree would turn the opposite
                // way to its pivot side.
                float testStartWheel = -Mathf.DeltaAngle(currentFacing, testAdvancedRowFacing);
                if(Mathf.Abs(testStartWheel) > 1f && (testStartWheel < 0) != wheelDirs[i, 0]) {
                    continue;
                }
                float testEndWheel = -Mathf.DeltaAngle(testAdvancedRowFacing, finalFacing);
                if(Mathf.Abs(testEndWheel) > 1f && (testEndWheel < 0) != wheelDirs[i, 1]) {
                    continue;
                }
                // Sum of squared wheel angles, so the plan with the smallest turning wins.
                float score = testStartWheel * testStartWheel + testEndWheel * testEndWheel;
                if(score < bestScore) {
                    foundBest = true;
                    bestScore = score;
                    bestStartPivot = pivotPairs[i, 0];
                    bestEndPivot = pivotPairs[i, 1];
                    bestAdvRowFacing = testAdvancedRowFacing;
                    bestStartWheel = testStartWheel;
                    bestEndWheel = testEndWheel;
                }
            }
            if(!foundBest) {
                return PlanSimpleMove(p);
            }
            Vector2 shiftPosVec = GameUtils.FacingToVec2(bestAdvRowFacing);
            Vector2 postMoveTarget = GameUtils.RotateAboutPoint2DDegrees(currentPos, bestStartPivot, bestStartWheel);
            postMoveTarget += shiftPosVec * openSpaceInFront;
            //position moved onto direction line
            if(Mathf.Abs(bestStartWheel) > 4) {
                AddWheelAction(results, currentPos, currentFacing, bestStartPivot, bestStartWheel, openSpaceInFront);
            }
            Vector2 startMoveTarget = currentPos1 - finalFacingVec * openSpaceInFront;
            Vector2 postAdvancePos = GameUtils.RotateAboutPoint2DDegrees(startMoveTarget, bestEndPivot, -bestEndWheel);
            AddAdvanceAction(results, postAdvancePos, bestAdvRowFacing);
            if(Mathf.Abs(bestEndWheel) > 4) {
                AddWheelAction(results, postAdvancePos, bestAdvRowFacing, bestEndPivot, bestEndWheel, openSpaceInFront);
            }
            else {
                AddAdvanceAction(results, currentPos1, finalFacing);
            }
            if(initialTurnRight) {
                Vector2 targetPos = p.Pos2;
                AddTurn180Action(results, targetPos, p.Facing);
            }
            return results;
        }

        /// <summary>
        /// Facing of the straight advance joining two wheels. With both pivots on the same side it
        /// runs along the line between them. With opposite sides it crosses that line at asin(2d /
        /// L); for example d = 16 and L = 64 give 30 degrees added or subtracted by the first
        /// wheel's side. When 2d exceeds L the result is NaN, and PlanMove skips that candidate.
        /// </summary>
        private static float GetAdvanceDirBetweenPivots(Vector2 startPivot, Vector2 endPivot, bool initialWheelRight, bool finalWheelRight, float centerToPivotDist) {
            float advanceFacing;
            if(initialWheelRight == finalWheelRight) {
                //same line, thats the direction
                Vector2 advancementLine = endPivot - startPivot;
                advanceFacing = GameUtils.Vec2ToFacing(advancementLine);
            }
            else {
                Vector2 advancementLine = endPivot - startPivot;
                float lineLen = advancementLine.magnitude;
                float baseAngle = Mathf.Asin(centerToPivotDist * 2 / lineLen);
                if(float.IsNaN(baseAngle)) {
                    return baseAngle;
                }
                baseAngle *= Mathf.Rad2Deg;
                float roughFacing = GameUtils.Vec2ToFacing(advancementLine);
                if(initialWheelRight) {
                    advanceFacing = roughFacing + baseAngle;
                }
                else {
                    advanceFacing = roughFacing - baseAngle;
                }
            }
            return advanceFacing;
        }


        /// <summary>
        /// Moves without wheels: an optional turn about, then one advance to the target, then an
        /// optional turn about to end at the asked facing. The open space here is the depth less
        /// one row spacing.
        /// </summary>
        private List<ActionOrder> PlanSimpleMove(Position p) {
            List<ActionOrder> results = new List<ActionOrder>();

            //swap current front and back rows. 
            Vector2 currentPos1 = p.Pos2;

            Vector2 currentPos = new Vector2(WorldPos.x, WorldPos.z);
            Vector2 facingVec = GameUtils.FacingToVec2(Facing);
            float currentFacing = Facing;
            float finalFacing = p.Facing;
            float openSpaceInFront = FormationDepth - UnitType.SpacingY;
            Vector2 wheelBackPoint = currentPos - facingVec * openSpaceInFront;
            Vector2 moveTarget = p.Pos2 - wheelBackPoint;
            moveTarget.Normalize();
            float dotTest = Vector2.Dot(facingVec, moveTarget);
            bool needToMoveBack = dotTest < 0;
            if(needToMoveBack) {
                AddTurn180Action(results, wheelBackPoint, (this.Facing + 180) % 360f);
                currentPos = wheelBackPoint;
                facingVec = -facingVec;
                currentFacing = (this.Facing + 180) % 360f;
            }
            bool turnRight = false;
            Vector2 movementVec = currentPos1 - currentPos;
            movementVec.Normalize();
            if(Mathf.Abs(Mathf.DeltaAngle(finalFacing, GameUtils.Vec2ToFacing(movementVec))) > 90) {
                turnRight = true;
                finalFacing = (finalFacing + 180) % 360f;
                Vector2 shiftBackWards = -GameUtils.FacingToVec2(p.Facing);
                currentPos1 = currentPos1 + shiftBackWards * openSpaceInFront;
            }
            AddAdvanceAction(results, currentPos1, finalFacing);
            if(turnRight) {
                Vector2 targetPos = p.Pos2;
                AddTurn180Action(results, targetPos, p.Facing);
            }
            return results;
        }


        /// <summary>
        /// Sends an element to its slot around the current centre when it is more than
        /// minDeltaToMove away and the slot is clear. Otherwise it only turns it to the unit
        /// facing, when the two differ by more than 5 degrees.
        /// </summary>
        private void OrderElementToFormationPos(ElementController el, float minDeltaToMove) {
            Vector2 worldV2 = GameUtils.ToPos2(WorldPos);
            Vector2 targetPos = controller.Formation.CalculatePosition(worldV2, Facing,
                                                        el.FormationRow, el.FormationColumn, el.Element.Index);
            if((targetPos - el.Position).sqrMagnitude > minDeltaToMove * minDeltaToMove) {
                if(el.IsPositionClear(soldierGrid, targetPos, Facing)) {
                    el.BeginShieldedMove(targetPos, Facing);
                }
                else {
                    if(Mathf.Abs(Mathf.DeltaAngle(Facing, el.Facing)) > 5) {
                        el.TurnToTargetFacing(Facing);
                    }
                }
            }
            else {
                if(Mathf.Abs(Mathf.DeltaAngle(Facing, el.Facing)) > 5) {
                    el.TurnToTargetFacing(Facing);
                }
            }
        }

        /// <summary>
        /// Runs only while elements are engaged and the unit is not forming up, fleeing or broken.
        /// Each call checks max(1, length/8) elements in round-robin, e.g. 6 of 48. A checked idle
        /// or blocked element attacks if it is in the front row, ahead of the unit centre, or
        /// behind a fighting element, and finds a target; without a target it returns to its slot.
        /// </summary>
        private void CombatUpdate() {
            if(NumLiveElements == 0) {
                return;
            }
            if(CurrentAction == UnitAction.FormUp || CurrentAction == UnitAction.Flee) {
                return;
            }
            if(Morale == MoraleRules.MoraleState.Broken) {
                return;
            }
            for(int m = Math.Max(1, Elements.Length / 8); m > 0; m--) {
                nextToCheck++;
                // Advances the shared cursor within the current type and moves to the next type
                // with a non-zero count, wrapping to type 0.
                while(nextToCheck >= ElementCounts[nextTypeToCheck]) {
                    nextToCheck = 0;
                    nextTypeToCheck++;
                    if(nextTypeToCheck >= ElementCounts.Length) {
                        nextTypeToCheck = 0;
                    }
                }
                var el = Elements[nextToCheck + ElementBaseIndices[nextTypeToCheck]];
                if(el == null) {
                    MyDebug.Error("Battle", "Found null element in combat update " + ToString() + "Next " + nextToCheck + " Type " + nextTypeToCheck);
                }
                //regardless of whether they are at the head of the assault or not (so a few cavalry get ahead of the infantry) 
                //all combat engaged units can try and find improved targets to attack.  
                if(el.Action == ElementAction.BlockedFromCombat || el.Action == ElementAction.Idle) {
                    //if the element is at the front, or nobody in front attacking, find a new target directly.  
                    bool immediateAttack = el.FormationRow == 0;
                    if(!immediateAttack) {
                        immediateAttack = IsElementForwardOfUnitFrontline(el);
                    }
                    if(!immediateAttack) {
                        immediateAttack = ElementInFrontHasTarget(el);
                    }
                    if(immediateAttack) {
                        if(FindNewTargetForElement(el) != null) {
                            el.InitFightAction();
                        }
                        else {
                            OrderElementToFormationPos(el, 1f);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// True when the element directly ahead in the same file exists, is alive and is fighting;
        /// the front row has nobody ahead.
        /// </summary>
        private bool ElementInFrontHasTarget(ElementController el) {
            //if this is the end of the row, that's obviously engaging a unit, no need to do anything
            if(el.FormationRow == 0) {
                return false;
            }
            //otherwise, look at the element to the front, see if there's one there that's in combat
            byte col = el.FormationColumn;
            byte row = (byte)(el.FormationRow - 1);
            int index = controller.Formation.GetIndex(row, col);
            if(index == -1 || index > this.Elements.Length || Elements[index] == null) {
                return false;
            }
            var elA = Elements[index];
            if(elA.Dead || elA.Action != ElementAction.Fight) {
                return false;
            }
            return true;
        }
        private bool IsElementForwardOfUnitFrontline(ElementController el) {
            Vector2 norm = GameUtils.RotateAboutPoint2DDegrees(el.Position, WorldPos2, Facing);
            //we think our formation is at 0,0. If they are ahead, they y is +ve
            return norm.y > 0;
        }
        private void ReplaceInFormation(ElementController el) {
            //the structure of 2d formations means the elements around in the same row can be swapped for their immediate neighbours, without resulting
            //in a different formation. For example, in a formation of 4 rows of 12 files, if file 0 dies, and file 24 is out of place, then file 12
            //can move to fill in the gap, and file 11 can move to file 24. This would be recursing down until something more substantial needs to be done
            //e.g. how to fill a gap in the final file. 

            //ok attempt the recursive method
            if(controller.Formation.GetType() == typeof(BlockFormation)) {
                //2 lists, one of the elements we go through, when they are dead the closest block (within the same row) is found
                //then one to move (the element to fill us), and one to target (the neighbour so that it can fill in for it's neighbour).
                ElementController startEl = el;
                List<ElementController> toMoveList = new List<ElementController>();
                toMoveList.Add(startEl);
                while(true) {
                    //list of the neighbours - can be null
                    ElementController matchingEl = controller.FindElementToReplace(startEl);

                    if(matchingEl != null) {
                        toMoveList.Add(matchingEl);
                        startEl = matchingEl;
                    }
                    else {
                        break;
                    }
                }
                // A marker element that died is replaced by the first element that moved up, or
                // removed together with its offset when nothing moved.
                if(controller.PositionMarkerElements.Contains(el)) {
                    int mIndex = controller.PositionMarkerElements.IndexOf(el);
                    if(toMoveList.Count > 1) {
                        controller.PositionMarkerElements[mIndex] = toMoveList[1];
                    }
                    else {
                        //remove this position marker element, still get a new position update.
                        //must be the end of a row
                        controller.PositionMarkerElements.RemoveAt(mIndex);
                        controller.MarkerElementOffsets.RemoveAt(mIndex);
                    }
                }

                //first element is dead, we need to move the second to start on it. 
                for(int i = toMoveList.Count - 1; i > 0; i--) {
                    ElementController moveMe = toMoveList[i];
                    ElementController targetMe = toMoveList[i - 1];
                    moveMe.FormationRow = targetMe.FormationRow;
                    moveMe.FormationColumn = targetMe.FormationColumn;
                    //only order guys to move who are not supposed to be fighting. 
                    if(moveMe.Action == ElementAction.Idle || moveMe.Action == ElementAction.BlockedFromCombat) {
                        OrderElementToFormationPos(moveMe, 0.5f);

                    }
                }
            }
            //Supposed to be ok now, for non blocky formations because the initial match is within one radius distance, and when the elements move 
            //they should be within 2 radii, but this is too complex to convince myself. 
            else {
                if(controller.PositionMarkerElements.Contains(el)) {
                    var mIndex = controller.PositionMarkerElements.IndexOf(el);
                    controller.PositionMarkerElements.RemoveAt(mIndex);
                    controller.MarkerElementOffsets.RemoveAt(mIndex);
                }
            }
            // With no markers left, emergency markers are added and the centre is flagged
            // uncertain; any other mismatch with the expected marker count also flags it.
            if(controller.PositionMarkerElements.Count == 0) {
                controller.AddEmergencyPositionMarkerElements();
                PositionUncertain = true;
            }
            else if(controller.PositionMarkerElements.Count != controller.Formation.ExpectedNumMarkerElementPositions()) {
                //currently only triggered by an artillery piece which has been destroyed. 
                PositionUncertain = true;
            }
        }

        /// <summary>
        /// Checks that each engaged pair holds a record on both sides and that our attacking count
        /// equals their count of attackers.
        /// </summary>
        private void TestEngagementData() {
            foreach(var en in engagedUnits) {
                if(en.Unit.engagedUnits == null) {
                    MyDebug.Error("Units", "Engaged with unit that has no engagement record " + this.ControllingPlayer.Faction.ShortName + " " + en.Unit.ControllingPlayer.Faction.ShortName);
                    return;
                }
                var otherEn = en.Unit.engagedUnits.Find(x => x.Unit == this);
                if(otherEn == null) {
                    MyDebug.Error("Units", "Unit marked as engaged, but other has no record " + this.ControllingPlayer.Faction.ShortName + " " + en.Unit.ControllingPlayer.Faction.ShortName);
                }
                else {
                    if(en.NumOwnAttacking != otherEn.NumEnemyAttackers) {
                        MyDebug.Error("Units", "Own attacking and enemy count don't match " + en.NumOwnAttacking + " vs " + otherEn.NumEnemyAttackers);
                    }
                }
            }
        }
        /// <summary>
        /// Refreshes each live element's collision proxy without blocking, freeing any element
        /// locked into combat.
        /// </summary>
        private void ClearBlockers() {
            if(soldierGrid == null) {
                return;
            }
            //this unlocks anyone who is blocked into combat.
            foreach(var el in LiveElements()) {
                el.UpdateCollisionProxy(soldierGrid, false);
            }

        }

        #region Fleeing
        /// <summary>
        /// Releases fleeing elements gradually, checking at least one, or one tenth of Elements.Length, per
        /// call (a check may release none). all releases everyone at once for the end of a battle.
        /// </summary>
        private void UpdateFleeing(bool all = false) {
            // Without live elements or a battle there is nothing to release.
            if(NumLiveElements == 0 || currentBattle == null) {
                return;
            }
            if(all) {
                foreach(var el in LiveElements()) {
                    if(el.Action != ElementAction.Flee) {
                        int subIndex = UnitType.Elements.IndexOf(el.Element);
                        el.UpdateCollisionProxy(soldierGrid, false);
                        // Each element flees toward its own slot in a formation laid out at the
                        // retreat destination.
                        Vector2 targetLoc = controller.Formation.CalculatePosition(Destination.Pos2, Destination.Facing, el.FormationRow, el.FormationColumn, subIndex);
                        el.BeginFlee(targetLoc, Destination.Facing);

                    }
                }
                return;
            }
            // Like CombatUpdate, this uses the shared cursor, at max(1, length/10) checks per
            // call.
            for(int m = Math.Max(1, Elements.Length / 10); m > 0; m--) {
                nextToCheck++;
                while(nextToCheck >= ElementCounts[nextTypeToCheck]) {
                    nextToCheck = 0;
                    nextTypeToCheck++;
                    if(nextTypeToCheck >= ElementCounts.Length) {
                        nextTypeToCheck = 0;
                    }
                }
                var el = Elements[nextToCheck + ElementBaseIndices[nextTypeToCheck]];
                if(el == null) {
                    MyDebug.Error("Battle", "Found null element in flee update " + ToString() + "Next " + nextToCheck + " Type " + nextTypeToCheck);
                }
                if(el.Action != ElementAction.Flee && el.Alive) {
                    bool startFlee = true;
                    // Outside the back row, an element waits while the element
                    // FindElementToReplace returns for it is neither fleeing nor fighting, so the
                    // ranks behind leave first.
                    if(el.FormationRow != controller.Formation.Rows - 1) {
                        var otherEl = controller.FindElementToReplace(el);
                        if(otherEl != null && otherEl.Action != ElementAction.Flee && otherEl.Action != ElementAction.Fight) {
                            startFlee = false;
                        }
                    }
                    if(startFlee) {
                        el.UpdateCollisionProxy(soldierGrid, false);
                        Vector2 targetLoc = controller.Formation.CalculatePosition(Destination.Pos2, Destination.Facing, el.FormationRow, el.FormationColumn, nextTypeToCheck);
                        el.BeginFlee(targetLoc, Destination.Facing);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// True when every firing or reloading element is waiting for the unit to fire; elements
        /// doing anything else are ignored.
        /// </summary>
        private bool TestAllReadyToFire() {
            bool allReady = true;
            foreach(var el in LiveElements()) {
                if(el.Action == ElementAction.Firing || el.Action == ElementAction.Reloading) {
                    if(!el.IsWaitingForUnitToFire()) {
                        allReady = false;
                        break;
                    }
                }

            }
            return allReady;
        }

        #region Sound
        /// <summary>
        /// Resizes the fighting sound while it plays or, with an avatar, while in combat, and keeps
        /// it at the unit centre. Movement sounds stop when the unit is idle or has no avatar, and
        /// otherwise follow the centre.
        /// </summary>
        private void UpdateSound() {
            if(battleSound != null) {
                var size = CalcCombatSoundSize();
                AdjustCombatSoundSize(size);

                if(battleSound != null) {
                    battleSound.Pos = WorldPos;
                }
            }
            else {
                if(Avatar != null) {
                    if(AnyInCombat) {
                        var size = CalcCombatSoundSize();
                        AdjustCombatSoundSize(size);
                    }
                }
            }
            if(Avatar == null || CurrentAction == UnitAction.Idle) {
                StopMovementSounds();
            }
            else {
                UpdateMovementSounds();
            }
        }

        /// <summary>
        /// Size bucket for the fighting sound. Only the unit with the higher id of each engaged
        /// pair counts that pair's attackers, so a fight is heard once. Totals of 0, under 10,
        /// under 20 and 20 or more give 0 to 3, so 12 attackers give 2.
        /// </summary>
        int CalcCombatSoundSize() {
            if(!AnyInCombat) {
                return 0;
            }
            int numAttackers = 0;
            foreach(var eu in engagedUnits) {
                //don't play the sound more than once for each pairing.
                if(UniqueID > eu.Unit.UniqueID) {
                    numAttackers += eu.NumOwnAttacking + eu.NumEnemyAttackers;
                }
            }
            if(numAttackers == 0) {
                return 0;
            }
            if(numAttackers < 10) {
                return 1;
            }
            if(numAttackers < 20) {
                return 2;
            }
            return 3;
        }

        /// <summary>
        /// Replaces the looping sound only when the size changes; size 0 removes it.
        /// </summary>
        void AdjustCombatSoundSize(int newSize) {
            if(newSize == combatSoundSize) {
                return;
            }
            if(battleSound != null) {
                DynamicSoundSource.Remove(battleSound);
            }
            if(newSize != 0) {
                if(newSize == 1) {
                    battleSound = DynamicSoundSource.Create("GroupFightingSmall", WorldPos, true);

                }
                else if(newSize == 2) {
                    battleSound = DynamicSoundSource.Create("GroupFightingMedium", WorldPos, true);

                }
                else {
                    battleSound = DynamicSoundSource.Create("GroupFightingLarge", WorldPos, true);

                }
            }
            else {
                battleSound = null;
            }
            combatSoundSize = newSize;
        }

        /// <summary>
        /// Starts looping cavalry and foot sounds sized by the live counts for the given speed,
        /// replacing the current ones. A request at the speed already playing, or without an
        /// avatar, does nothing.
        /// </summary>
        void StartMovementSounds(AnimAction speed) {

            if(Avatar == null) {
                return;
            }
            if(speed == currentMoveSoundSpeed) {
                return;
            }
            StopMovementSounds();
            if(movementSounds == null) {
                movementSounds = new List<DynamicSoundSource>();
            }
            int footCount = 0;
            int cavCount = 0;
            for(int i = 0; i < LiveElementCounts.Length; i++) {
                if(LiveElementCounts[i] == 0) {
                    continue;
                }
                UnitType.Element el = UnitType.Elements[i];
                if(el.Type == UnitType.ElementType.Cavalry) {
                    cavCount += LiveElementCounts[i];
                }
                else if(el.Type == UnitType.ElementType.Infantry) {
                    footCount += LiveElementCounts[i];
                }
            }
            if(cavCount > 0) {
                string sndName = Sound.SoundHelper.GetCavSoundName(cavCount, speed);
                if(sndName != null) {
                    var snd = DynamicSoundSource.Create(sndName, WorldPos, true);
                    movementSounds.Add(snd);
                }
            }
            if(footCount > 0) {
                string sndName = Sound.SoundHelper.GetFootSoundName(footCount, speed);
                if(sndName != null) {
                    var snd = DynamicSoundSource.Create(sndName, WorldPos, true);
                    movementSounds.Add(snd);
                }
            }
            currentMoveSoundSpeed = speed;
        }

        /// <summary>
        /// Removes every movement sound and resets the stored speed. The list is kept for reuse
        /// while there is an avatar, and dropped otherwise.
        /// </summary>
        void StopMovementSounds() {
            if(movementSounds == null) {
                return;
            }
            foreach(var snd in movementSounds) {
                DynamicSoundSource.Remove(snd);
            }
            currentMoveSoundSpeed = AnimAction.Num;
            if(Avatar == null) {
                movementSounds = null;
            }
            else {
                movementSounds.Clear();
            }
        }

        void UpdateMovementSounds() {
            if(movementSounds == null || movementSounds.Count == 0) {
                return;
            }
            foreach(var snd in movementSounds) {
                snd.Pos = WorldPos;
            }
        }
        #endregion
        /// <summary>
        /// Engagement record with one enemy unit; GameUnit updates both counts through
        /// NotifyAttackedBy and NotifyAttacking.
        /// </summary>
        private class EngagedUnit {
            public GameUnit Unit;
            //note these are reversed from the opponents point of view. 
            public int NumOwnAttacking;
            public int NumEnemyAttackers;

            public EngagedUnit(GameUnit gu) {
                Unit = gu;
            }
        }
        /// <summary>
        /// True if any active marker element is still moving, or if there are no markers at all.
        /// </summary>
        private bool NeedBannerPosUpdate() {
            var posList = this.controller.PositionMarkerElements;
            int matchedPosCount = 0;
            for(int i = 0; i < posList.Count; i++) {
                var el = posList[i];
                if(el.StillMovingLogically && !el.Inactive) {
                    return true;
                }
                matchedPosCount++;
            }
            if(matchedPosCount == 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the unit centre to the mean of (marker position minus its offset) over active
        /// markers, with height from the terrain. If more markers face more than 0.5 degrees away
        /// from the unit than with it, the unit facing becomes the average of the marker facings.
        /// With no active markers, the centre falls back to the first live element.
        /// </summary>
        private void UpdateUnitPositionFromMarkerElements() {
            bool shouldHaveHeightAdjusting = this.UnitType.IsNaval;
            var posList = this.controller.PositionMarkerElements;
            var offsetList = this.controller.MarkerElementOffsets;
            Vector2 facingVec = GameUtils.FacingToVec2(Facing);
            Vector2 rightVec = new Vector2(facingVec.y, -facingVec.x);
            Vector2 meanCurrentPos = GameUtils.ToPos2(WorldPos);
            float curFacing = -GameUtils.FacingToAngle(Facing);

            float maxOpposedPush = float.MinValue;
            float minOpposedPush = float.MaxValue;
            float maxRowPush = float.MinValue;
            float minRowPush = float.MaxValue;
            Vector2 meanNextPos = Vector2.zero;

            int samePointingDirection = 0;
            int oppositePointingDirection = 0;
            int treatedElements = 0;
            for(int i = 0; i < posList.Count; i++) {
                var el = posList[i];
                var offsetVec = offsetList[i];
                if(el.Inactive) {
                    continue;
                }
                treatedElements++;

                var currPos = el.Position;
                var currCenter = new Vector2(currPos.x - WorldPos.x, currPos.y - WorldPos.z);
                //get us back to where we were, so rotation away matters
                currPos = GameUtils.RotateAboutPoint2DDegrees(currPos, meanCurrentPos, curFacing);
                meanNextPos += (el.Position - offsetVec);
                float rowPush = Vector2.Dot(currCenter, facingVec);
                rowPush = rowPush - offsetVec.y;
                if(rowPush < minRowPush) {
                    minRowPush = rowPush;
                }
                if(rowPush > maxRowPush) {
                    maxRowPush = rowPush;
                }

                float opposedPush = Vector2.Dot(currCenter, rightVec);
                opposedPush = opposedPush - offsetVec.x;
                if(opposedPush < minOpposedPush) {
                    minOpposedPush = opposedPush;
                }
                if(opposedPush > maxOpposedPush) {
                    maxOpposedPush = opposedPush;
                }
                if(Mathf.Abs(Mathf.DeltaAngle(Facing, el.Facing)) > 0.5f) {
                    oppositePointingDirection++;
                }
                else {
                    samePointingDirection++;
                }
            }
            if(treatedElements == 0) {
                SetPositionFromFirstLiveElement();
                return;
            }
            Vector2 newMeanPos = meanNextPos * (1f / treatedElements);
            Vector3 newPos = new Vector3(newMeanPos.x, 0f, newMeanPos.y);
            if(newMeanPos != WorldPos2) {
                newPos.y = GetHeightForPoint(newPos);
                WorldPos = newPos;
                shouldHaveHeightAdjusting = true;
            }


            if(oppositePointingDirection > samePointingDirection) {
                Vector2 facingDir = Vector2.zero;
                int treated = 0;
                foreach(var el in posList) {
                    if(el.Inactive) {
                        continue;
                    }
                    Vector2 test = GameUtils.FacingToVec2(el.Facing);
                    facingDir += test;
                    treated++;
                }
                facingDir /= treated;
                float newFacing = GameUtils.Vec2ToFacing(facingDir);
                Facing = newFacing;
                shouldHaveHeightAdjusting = true;
            }


            if(shouldHaveHeightAdjusting && Avatar != null) {
                Avatar.UpdateBannerPositions();
            }

        }

        /// <summary>
        /// Ships use the limited height and land units the wading height at that point.
        /// </summary>
        private float GetHeightForPoint(Vector3 pos3) {
            if(UnitType.IsNaval) {
                return HeightMapManager.GetLimitedHeightAtPoint(pos3.x, pos3.z);
            }
            return HeightMapManager.GetWadingHeightAtPoint(pos3.x, pos3.z);
        }

        /// <summary>
        /// Estimates the centre from the mean of the front row in a block formation, or of all live
        /// elements otherwise, then snaps to the live element nearest that mean. The facing becomes
        /// the average element facing.
        /// </summary>
        private void SetPositionFromFrontRowElements() {
            //formation has the facing values
            Vector2 meanPos = Vector2.zero;
            Vector2 facingDir = Vector2.zero;
            //A block formation has (potentially) a lot of elements in front
            if(controller.Formation is BlockFormation) {
                Vector2 meanPosI = Vector2.zero;
                Vector2 facingDirI = Vector2.zero;
                int treatedI = 0;
                foreach(var el in LiveElements()) {
                    if(el.FormationRow == 0) {
                        meanPosI += el.Position;
                        facingDirI += GameUtils.FacingToVec2(el.Facing);
                        treatedI++;
                    }
                }
                meanPos = meanPosI / treatedI;
                facingDir = facingDirI / treatedI;
            }
            else {
                //a skirmish formation is mostly front in front. 
                Vector2 meanPosI = Vector2.zero;
                Vector2 facingDirI = Vector2.zero;
                int treatedI = 0;
                foreach(var el in LiveElements()) {
                    meanPosI += el.Position;
                    facingDirI += GameUtils.FacingToVec2(el.Facing);
                    treatedI++;
                }
                meanPos = meanPosI / treatedI;
                facingDir = facingDirI / treatedI;
            }
            //actual line is average of offsets? guesstimate it as the mean position
            //actual center is avarage of line-offsets, not too far away. 
            //so line mean is a good estimate of where we think the unit is based on the triangle.
            Vector2 foundPos = Vector2.zero;
            float minLen = float.MaxValue;
            foreach(var el in LiveElements()) {
                float len = (el.Position - meanPos).sqrMagnitude;
                if(len < minLen) {
                    minLen = len;
                    foundPos = el.Position;
                }
            }
            float newFacing = GameUtils.Vec2ToFacing(facingDir);
            if(foundPos.x != WorldPos.x || foundPos.y != WorldPos.z || newFacing != Facing) {
                Vector3 newPos = new Vector3(foundPos.x, 0f, foundPos.y);
                newPos.y = GetHeightForPoint(newPos);
                WorldPos = newPos;
                Facing = newFacing;
                if(Avatar != null) {
                    Avatar.UpdateBannerPositions();
                }
            }
        }

        /// <summary>
        /// Takes the first live element's position and facing as the unit's own.
        /// </summary>
        private void SetPositionFromFirstLiveElement() {
            Vector3 newPos = Vector3.zero;

            float facing = 0;
            foreach(var el in LiveElements()) {
                newPos = new Vector3(el.Position.x, el.GroundHeight, el.Position.y);
                facing = el.Facing;
                break;
            }
            //all elements dead, nothing to do - as soon as something comes near it is important.
            if(WorldPos != newPos || Facing != facing) {
                newPos.y = GetHeightForPoint(newPos);
                WorldPos = newPos;
                Facing = facing;
                if(Avatar != null) {
                    Avatar.UpdateBannerPositions();
                }
            }
        }

        #region Drill Controllers

        /// <summary>
        /// Naval units get one banner per attachment bone. Others get 2, or 3, 4 or 6 at experience
        /// levels 1 to 3, plus one for a leader below 6, capped at the formation's column count.
        /// Example: level 2 with a leader gives 5, or 4 in a 4-column formation.
        /// </summary>
        private int CalcNumberOfMiniBanners() {
            int numBanners = 0;
            if(UnitType.IsNaval) {
                numBanners = UnitType.SmallBannerAttachmentBoneIndices.Length;
            }
            else {
                //2 is normal, level 1 xp 3, level 2 xp 4, level 3 xp 6, leaders add 1. 
                numBanners = 2;
                if(ExperienceLevel == 3) {
                    numBanners = 6;
                }
                else if(ExperienceLevel == 2) {
                    numBanners = 4;
                }
                else if(ExperienceLevel == 1) {
                    numBanners = 3;
                }
                var leader = Leader.GetLeader(this);
                if(leader != null && numBanners < 6) {
                    numBanners++;
                }

                if(numBanners > controller.Formation.Columns) {
                    numBanners = controller.Formation.Columns;
                }

            }
            return numBanners;
        }
        #endregion
        #endregion
    }
}
