/*
 * Models one settlement on the hex map and keeps static registries of every settlement: a list, an
 * ID dictionary, occupancy maps for covered hexes, outer gate hexes and external buildings, and
 * per-player settlement counts. Instance methods keep the facility list, slot array, capability
 * list and fortification state consistent, and after each building change they rebuild
 * capabilities from undamaged facilities and notify the trade, unrest and population managers. The
 * base mesh and avatar are recreated whenever walls, moat, roof tiles or city level change.
 * StartTurnUpdateForAll drives per-turn construction, repairs and capture handling, while
 * SaveGame, LoadGame and ClearForNewGame reset or rebuild the static registries, relinking players
 * through stored indices.
 */
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    public class Settlement
    {
        /// <summary>
        /// Registry of live settlements in creation order; the constructor appends,
        /// RemoveSettlementFromMapAndLists removes, and LoadGame replaces it with the saved list.
        /// </summary>
        public static List<Settlement> Settlements = new List<Settlement>();
        /// <summary>
        /// Lookup by UniqueID, kept in step with Settlements; Dictionary.Add in the constructor and
        /// LoadGame throws if an ID is already present.
        /// </summary>
        public static Dictionary<int, Settlement> IDToSettlement = new Dictionary<int, Settlement>();
        /// <summary>
        /// Occupancy of every hex a settlement covers, filled by AddToMap from the description's
        /// covered-hex offsets and queried by GetSettlementAt.
        /// </summary>
        public static CoreGame.HexMovement.SingleOccupationMap<Settlement> Map = new CoreGame.HexMovement.SingleOccupationMap<Settlement>();
        // Map of external buildings that are within settlements
        public static CoreGame.HexMovement.SingleOccupationMap<Facility> ExternalBuildingMap = new CoreGame.HexMovement.SingleOccupationMap<Facility>();
        // Map of outer gates
        public static CoreGame.HexMovement.PresenceMap OuterGates = new CoreGame.HexMovement.PresenceMap();
        // Private backing vars for properties
        string _name;
        /// <summary>
        /// Player references are not serialized; LoadGame restores them from the matching index
        /// fields through the saved player array.
        /// </summary>
        [NonSerialized]
        private Player _founder;
        private int _founderIndex;
        /// <summary>
        /// Assigning through the Owner property keeps this field and _ownerIndex in step, so the
        /// owner survives a save and load.
        /// </summary>
        [NonSerialized]
        private Player _owner;
        private int _ownerIndex;
        /// <summary>
        /// Owner as last confirmed by ChangeOwner or the constructor; CheckCaptured treats any
        /// difference between this and Owner as a pending capture, and LoadGame resets it to the
        /// loaded owner.
        /// </summary>
        [NonSerialized]
        private Player lastProperOwner;
        /// <summary>
        /// Avatar, base mesh and garrison stack are runtime objects rebuilt on load rather than
        /// saved.
        /// </summary>
        [NonSerialized]
        private SettlementAvatar _Avatar;
        [NonSerialized]
        private EmbeddedMesh _Base;
        [NonSerialized]
        private UnitStack _GarrisonStack;

        // Unique identifier
        public readonly int UniqueID;

        // Name of the settlement
        public string Name { get { return _name; } set { if (value != _name) { _name = value; if (Avatar != null) Avatar.ChangeName(_name); } } }

        // Basic information.
        // WorldPos is the centre of the settlement for those that occupy multiple hexes
        public readonly SPos Square;
        /// <summary>
        /// Set first to the centre of Square in the constructor, then overwritten by CreateBase
        /// with the base mesh position, so it follows the mesh each time the base is recreated.
        /// </summary>
        public Vector3 WorldPos { get; private set; }
        public Player Founder { get { return _founder; } }
        /// <summary>
        /// Reading value.Index means assigning null throws; the stored index is what LoadGame later
        /// uses to find the player.
        /// </summary>
        public Player Owner { get { return _owner; } set { _owner = value; _ownerIndex = _owner.Index; } }
        /// <summary>
        /// Filled by ChangeOwner from the last confirmed owner just before the switch.
        /// </summary>
        public int PreviousOwnerIndex { get; set; }
        public readonly int FoundationTurn;
        public SettlementDescription SettlementDescription { get; private set; }

        // Avatar and Mesh
        public SettlementAvatar Avatar { get { return _Avatar; } private set { _Avatar = value; } }
        /// <summary>
        /// Null until CreateBase runs; RemoveBase sets it back to null, and several methods only
        /// rebuild the mesh when it is present.
        /// </summary>
        public EmbeddedMesh Base { get { return _Base; } private set { _Base = value; } }

        // Fortification
        public bool HasMoat { get; private set; }
        /// <summary>
        /// Ranges kept by the asserts in the setters: WallLevel 0 to 3, TowerUpgradeLevel 0 to 1,
        /// WallTechLevel below 2. WallLevel also indexes each gate's position and normal arrays.
        /// </summary>
        public int WallLevel { get; private set; }
        /// <summary>
        /// Minimum hit points over all wall pieces for the current wall, tech and tower levels,
        /// recomputed by SetMinWallHitPoints; zero when there is no wall.
        /// </summary>
        public int WallHitPoints { get; private set; }
        public int TowerUpgradeLevel { get; private set; }
        public int WallTechLevel { get; private set; }

        // Building Slots
        public Facility[] SlotUsage;

        // Facilities found in the settlement - includes things built by events
        public readonly List<Facility> Facilities = new List<Facility>();
        // The sections of wall, in Settlement Description dimensions, that are damaged and absent
        public readonly List<int> DamagedWallSections = new List<int>();

        // The buildings can be built this turn
        public readonly BuildingQueue InternalBuildQueue;
        /// <summary>
        /// Both building queues are created with 8 and the three terrain improvement queues with 0;
        /// each is advanced once per turn with its share of labour in StartTurnUpdateForAll.
        /// </summary>
        public readonly BuildingQueue ExternalBuildQueue;

        // Keeps track of fixing a settlement that has just been taken
        public SettlementCaptureAction CaptureAction;
        /// <summary>
        /// Counted down in StartTurnUpdateForAll only once a capture action is decided; while above
        /// zero the owner cannot construct, improve terrain or recruit, and queues and repairs are
        /// skipped.
        /// </summary>
        public int TurmoilTurnsLeft;

        // Terrain improvements in the settlement
        public readonly List<SPos> FarmImprovements = new List<SPos>();
        /// <summary>
        /// Each list holds absolute hexes; AddExternalImprovement removes a hex before adding it,
        /// so a hex appears at most once per list.
        /// </summary>
        public readonly List<SPos> RoadImprovements = new List<SPos>();
        public readonly List<SPos> ClearanceImprovements = new List<SPos>();

        // Numbers of slot buildings
        public int NumSlotBuildings { get; private set; }

        // Queues for terrain improvements
        public readonly BuildingQueue FarmImprovementQueue;
        public readonly BuildingQueue RoadImprovementQueue;
        public readonly BuildingQueue ClearanceImprovementQueue;

        // Whether or not the farms were attacked
        public bool HasHadFarmsLooted;
        /// <summary>
        /// HasHadFarmsLooted and HadFarmsLootedLastTurn are only declared here; nothing in this
        /// class reads or writes them.
        /// </summary>
        public bool HadFarmsLootedLastTurn;

        // Things modded by buildings
        public readonly CapabilityList Capabilities = new CapabilityList(40);

        // Things modded by wall upgrades - need to be separated to avoid them being revoked when buildings are lost
        public CapabilityList VisualCapabilities { get; private set; }

        // The stack in the settlement, not technically garrison
        public UnitStack GarrisonStack { get { return _GarrisonStack; } set { _GarrisonStack = value; } }

        // Population and Trade managers
        public readonly PopulationManager PopManager;
        /// <summary>
        /// Territory owns the claimed hexes and resources that income, ControlMap updates and
        /// Destroy iterate over.
        /// </summary>
        public readonly Territory Territory;
        public readonly TradeManager TradeManager;

        // Unrest
        public readonly UnrestManager Unrest;

        // Auto-management
        public AutoManageSetting AutoManagement { get; set; }

        // Events
        public List<EventEffectRecord> EventEffects = new List<EventEffectRecord>();

        /// <summary>
        /// Sets up identity, ownership, mesh, queues, garrison and managers, registers the
        /// settlement in the static list, dictionary and maps, then adds it to the founder's
        /// settlement count. Requires settlementCounts to exist, which ClearForNewGame or LoadGame
        /// provides.
        /// </summary>
        public Settlement(SettlementDescription sd, SPos pos, Player founder)
        {
            // An exception in any step is logged with the name and square, and construction
            // returns with only the fields set before that step.
            try
            {
                SettlementDescription = sd;
                // First settlement created has totalSettlementsCreated 0
                totalSettlementsCreated++;
                // The founder index fills the high bits and the running total the low bits; for
                // example the third settlement overall founded by player 2 gets (2 << 16) + 3 =
                // 131075.
                UniqueID = (founder.Index << 16) + totalSettlementsCreated;
                // A default name such as the description's screen name followed by the running
                // total; changing Name later also renames the avatar if one exists.
                Name = sd.ScreenName + " " + totalSettlementsCreated;

                Square = pos;
                WorldPos = SMap.SquareCenterToWorld(pos);
                _founder = founder;
                _founderIndex = founder.Index;
                // Owner, lastProperOwner and founder all start as the same player, so
                // CheckCaptured returns false until ownership changes.
                Owner = founder;
                lastProperOwner = founder;
                FoundationTurn = GameController.CurrentTurn;

                // Created before CreateBase, which reads HasMoat and WallLevel (both still
                // default) to pick the flat base for wall level 0.
                VisualCapabilities = new CapabilityList(3);
                CreateBase();
                // One entry per slot proxy of the description; a null entry means the slot is
                // free.
                SlotUsage = new Facility[sd.GetSlotProxies().Count];
                InternalBuildQueue = new BuildingQueue(this, 8);
                ExternalBuildQueue = new BuildingQueue(this, 8);
                FarmImprovementQueue = new BuildingQueue(this, 0);
                RoadImprovementQueue = new BuildingQueue(this, 0);
                ClearanceImprovementQueue = new BuildingQueue(this, 0);
                // The garrison stack starts under the founder at the settlement square.
                GarrisonStack = new UnitStack(founder, pos, this, false);

                Territory = new Territory(this);

                PopManager = new PopulationManager(this);
                // Runs after Territory is constructed, the only place the population manager is
                // asked to update its food hexes here.
                PopManager.UpdateFoodProductionHexes();

                // Registration happens before the trade manager is created, so the new settlement
                // is already in Settlements, IDToSettlement and the maps when outgoing routes are
                // checked.
                Settlements.Add(this);
                IDToSettlement.Add(UniqueID, this);
                AddToMap();

                TradeManager = new TradeManager(this);
                TradeManager.CheckNewOutgoingRoutes();

                Unrest = new UnrestManager(this);

                // Counts toward the founder; ChangeOwner and Destroy later move or remove this
                // count.
                AddToSettlementCount(founder);
            }
            catch (Exception ex)
            {
                MyDebug.Error("Settlement", "Exception throw creating settlement " + Name + " at " + Square + " " + ex);
            }
        }

        private Settlement()
        {
            // For serialization
        }

        /// <summary>
        /// The owner may construct only outside turmoil; CanImproveTerrain and CanRecruit apply the
        /// same two checks.
        /// </summary>
        public bool CanConstruct(Player p)
        {
            if (p != Owner)
                return false;
            if (TurmoilTurnsLeft > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Adds a finished building: virtual types take their own path, slot buildings claim a free
        /// slot, then capabilities are rebuilt and dependent managers and the avatar are updated.
        /// </summary>
        public void AddBuilding(BuildingType bt)
        {
            // Handle virtual buildings - wall, tower and city levels - on their own
            if (bt.IsVirtualBuilding)
            {
                AddVirtualBuilding(bt);
                return;
            }
            // Stays -1 for buildings outside the settlement, marking a facility with no slot.
            int slot = -1;
            if (bt.InSettlement)
            {
                // Slot may be played None, but we can only add buildings to free ones
                slot = GetSlotForBuildingType(bt);
                // Only ordinary slot buildings count toward NumSlotBuildings; palace and temple
                // slots sit outside the NumSlotBuildingsAllowed limit. DestroyBuilding applies the
                // same test when decrementing.
                if (!bt.PalaceSlot && !bt.TempleSlot)
                    NumSlotBuildings++;
                MyDebug.Assert(slot != -1, "Game", "Attempting to add temple or palace when no available slot at " + Name);
                MyDebug.Assert(SlotUsage[slot] == null, "Game", "Slot chosen for new building " + bt.ID + " in use at " + Name);
            }
            Facility f = new Facility(bt, this, Owner, slot);
            Facilities.Add(f);
            if (slot != -1)
                SlotUsage[slot] = f;
            // Capabilities are rebuilt from all undamaged facilities, not patched, so the list
            // always reflects the current facility set.
            RebuiltCapabilityList();
            NotifyChangedCapabilities(bt);

            if (Avatar != null && slot != -1)
                Avatar.ChangeSlotBuilding(f, slot);
        }

        /// <summary>
        /// External buildings use slot -1 and are placed on the given hex: the facility gets an
        /// ExternalBuilding, is registered in ExternalBuildingMap at that hex, and gets an avatar
        /// only if SettlementHelper finds it visible.
        /// </summary>
        public void AddExternalBuilding(BuildingType bt, SPos hex)
        {
            Facility f = new Facility(bt, this, Owner, -1);
            Facilities.Add(f);
            ExternalBuilding eb = new ExternalBuilding(f, hex, 0.0f);
            f.ExtBuilding = eb;
            ExternalBuildingMap.AddItem(f, hex);
            SettlementHelper.CreateAvatarIfVisible(eb);
            RebuiltCapabilityList();
            NotifyChangedCapabilities(bt);
        }

        /// <summary>
        /// Reverses AddBuilding or AddExternalBuilding: clears the slot, drops the slot count for
        /// ordinary slot buildings, rebuilds capabilities, blanks the avatar slot, and for external
        /// buildings releases the avatar and removes the map entry at its square.
        /// </summary>
        public void DestroyBuilding(Facility fac)
        {
            MyDebug.Assert(fac.Settlement == this, "Game", Name + " Attempting to destroy facility " + fac.Type.ID + " in another settlement " + fac.Settlement.Name);
            if (fac.Type.IsVirtualBuilding)
            {
                DestroyVirtualBuilding(fac);
                return;
            }
            // Removal must precede RebuiltCapabilityList so the destroyed building's capabilities
            // are no longer counted.
            Facilities.Remove(fac);
            if (fac.SlotIndex != -1)
                SlotUsage[fac.SlotIndex] = null;
            BuildingType bt = fac.Type;
            if (bt.InSettlement && !bt.PalaceSlot && !bt.TempleSlot)
                NumSlotBuildings--;
            RebuiltCapabilityList();
            NotifyChangedCapabilities(bt);

            if (Avatar != null && fac.SlotIndex != -1)
                Avatar.ChangeSlotBuilding(null, fac.SlotIndex);


            if (fac.ExtBuilding != null)
            {
                fac.ExtBuilding.ReleaseAvatar();
                ExternalBuildingMap.RemoveItem(fac, fac.ExtBuilding.Square);
            }
        }

        // Damaged a building - it's still there, but its capabilties don't count
        public void DamageBuilding(Facility f)
        {
            // RebuiltCapabilityList skips damaged facilities, so setting the flag first is what
            // removes this building's capabilities.
            f.IsDamaged = true;
            RebuiltCapabilityList();
            NotifyChangedCapabilities(f.Type);
        }

        // The opposite
        public void RepairBuilding(Facility f)
        {
            f.IsDamaged = false;
            RebuiltCapabilityList();
            NotifyChangedCapabilities(f.Type);
        }

        // Upgrade a building to another level. It is presumed that the other level is present - the buildings are not removed and added
        public void UpgradeBuilding(BuildingType bt)
        {
            // Finds the first facility whose type equals bt.UpgradeTo, so the facility being
            // replaced is matched by type; the assert reports a missing match and the code after
            // it expects one.
            Facility toUpgrade = null;
            foreach (Facility f in Facilities)
            {
                if (bt.UpgradeTo == f.Type)
                {
                    toUpgrade = f;
                    break;
                }
            }
            MyDebug.Assert(toUpgrade != null, "Game", "No building to upgrade. Type " + bt.ID + " at " + Name);

            // Wall, tower and city types are routed to UpgradeVirtualBuilding, which also changes
            // the fortification levels.
            if (bt.IsVirtualBuilding)
            {
                UpgradeVirtualBuilding(toUpgrade, bt);
                return;
            }
            toUpgrade.UpgradeToType(bt);
            RebuiltCapabilityList();
            NotifyChangedCapabilities(bt);

            // Only slot buildings change the settlement avatar; the upgraded facility keeps its
            // slot index.
            if (Avatar != null && toUpgrade.SlotIndex != -1)
                Avatar.ChangeSlotBuilding(toUpgrade, toUpgrade.SlotIndex);
        }

        // Same as above, but with an external building, identified by its square
        public void UpgradeBuilding(BuildingType bt, SPos upgradedSquare)
        {
            // Unlike the overload above, the square must match too, so only the external building
            // on that hex is upgraded when several of the same type exist.
            Facility toUpgrade = null;
            foreach (Facility f in Facilities)
            {
                if (bt.UpgradeTo == f.Type && f.ExtBuilding != null && f.ExtBuilding.Square == upgradedSquare)
                {
                    toUpgrade = f;
                    break;
                }
            }
            MyDebug.Assert(toUpgrade != null, "Game", "No building to upgrade. Type " + bt.ID + " at " + Name);

            toUpgrade.UpgradeToType(bt);
            RebuiltCapabilityList();
            NotifyChangedCapabilities(bt);
        }

        /// <summary>
        /// With checkBuildQueue set, items already queued are treated as occupying space, so a
        /// second palace or temple, or one ordinary building too many, cannot be queued.
        /// </summary>
        public bool HasSpaceForBuilding(BuildingType bt, bool checkBuildQueue)
        {
            if (bt.IsVirtualBuilding)
                return true;
            // Palaces and Temples can only be built in their respective slots
            if (bt.PalaceSlot)
            {
                int slot = SettlementDescription.GetPalaceSlotIndex();
                if (slot == -1)
                    return false;
                // The dedicated palace or temple slot is free only when nothing occupies it and,
                // if requested, no queued item needs the same kind of slot.
                bool isFree = SlotUsage[slot] == null;
                if (isFree && checkBuildQueue)
                {
                    if (InternalBuildQueue.Items.Exists(x => x.Building.PalaceSlot))
                        isFree = false;
                }
                return isFree;
            }
            if (bt.TempleSlot)
            {
                int slot = SettlementDescription.GetTempleSlotIndex();
                if (slot == -1)
                    return false;
                bool isFree = SlotUsage[slot] == null;
                if (isFree && checkBuildQueue)
                {
                    if (InternalBuildQueue.Items.Exists(x => x.Building.TempleSlot))
                        isFree = false;
                }
                return isFree;
            }
            // Not external, palace or temple
            if (GetNumFreeSlots(checkBuildQueue) <= 0)
                return false;
            int[] freeSlots = GetFreeSlotCounts(checkBuildQueue);
            int size = bt.SlotSize;
            // A building fits in any free slot of its own size or larger; for example size 1 with
            // free counts [2, 0, 1] finds nothing at index 1 but one at index 2 and returns true.
            for (int slot = size; slot < 3; slot++)
            {
                if (freeSlots[slot] > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Upgrades need the predecessor type, bt.UpgradeTo, already present; slot upgrades also
        /// need the predecessor's slot level to be at least the new building's SlotSize.
        /// </summary>
        public bool CanPlaceUpgrade(BuildingType bt)
        {
            // Renovation must be already present
            Facility toUpgrade = null;
            foreach (Facility f in Facilities)
            {
                if (bt.UpgradeTo == f.Type)
                {
                    toUpgrade = f;
                    break;
                }
            }
            if (toUpgrade == null)
                return false;
            if (bt.IsVirtualBuilding)
                return true;
            if (bt.InSettlement)
            {
                // Newly built slot buildings can always be upgraded
                // Existing ones have to be able to take the new building
                ProxyRef slotRef = SettlementDescription.GetSlotProxies()[toUpgrade.SlotIndex];
                BuildingSlotProxy slotProxy = slotRef.Description as BuildingSlotProxy;
                if (slotProxy.Level < bt.SlotSize)
                    return false;
            }
            else
            {
                // External buildings can always be upgraded
            }
            return true;
        }

        // Counting of free slots
        // Index is building size, value is number of free slots
        public int[] GetFreeSlotCounts(bool checkBuildQueue)
        {
            List<ProxyRef> Slots = SettlementDescription.GetSlotProxies();
            int[] counts = new int[3] { 0, 0, 0 };
            for (int slot = 0; slot < Slots.Count; slot++)
            {
                // Already in use
                if (SlotUsage[slot] != null)
                    continue;
                // Special temple or palace slot - ignore, not available for normal bilding construction
                BuildingSlotProxy bsl = Slots[slot].Description as BuildingSlotProxy;
                if (bsl.SpecialPalace || bsl.SpecialTemple)
                    continue;
                // OK, free
                counts[bsl.Level]++;
            }
            if (checkBuildQueue)
            {
                // Go through the building queue looking for slot buildings and decreasing the appropriate count
                foreach (BuildingQueue.QueueItem qi in InternalBuildQueue.Items)
                {
                    BuildingType building = qi.Building;
                    // External, palace or temple
                    if (building.PalaceSlot || building.TempleSlot || building.IsVirtualBuilding)
                        continue;
                    // If it's an upgrade without higher slot size, then don't decrement counts
                    if (building.UpgradeTo != null)
                    {
                        // An upgrade no larger than the building it replaces reuses that slot and
                        // reserves nothing; a larger upgrade is treated like a new building.
                        if (building.SlotSize <= building.UpgradeTo.SlotSize)
                            continue;
                    }
                    // It occupies a slot, so decrement counts from that slot size up
                    int size = building.SlotSize;
                    // Each queued building reserves one slot from its own size upward, taking the
                    // smallest that has a free count; for example size 0 with counts [0, 1, 2]
                    // leaves [0, 0, 2].
                    for (int count = size; count < 3; count++)
                    {
                        if (counts[count] > 0)
                        {
                            counts[count]--;
                            break;
                        }
                    }
                }
            }
            return counts;
        }

        /// <summary>
        /// Number of ordinary slot buildings still allowed by the description, optionally less one
        /// per queued new ordinary building. It can be zero or negative.
        /// </summary>
        public int GetNumFreeSlots(bool includeQueue)
        {
            int num = SettlementDescription.NumSlotBuildingsAllowed - NumSlotBuildings;
            if (includeQueue)
            {
                foreach (BuildingQueue.QueueItem qi in InternalBuildQueue.Items)
                {
                    BuildingType building = qi.Building;
                    // Upgrades don't use up a slot in the queue
                    if (building.UpgradeTo != null)
                        continue;
                    // Temples and palaces likewise
                    if (building.PalaceSlot || building.TempleSlot || building.IsVirtualBuilding)
                        continue;
                    num--;
                }
            }
            return num;
        }

        /// <summary>
        /// Agricultural tax: projected farm food times the edict rate, truncated, then scaled by
        /// unrest, collection rate and difficulty. For example food 150 at rate 0.2 gives 30, and
        /// modifiers 0.9, 1.0 and 1.2 give (int)32.4 = 32.
        /// </summary>
        public int GetFarmingIncome()
        {
            if (Unrest.CanCollectIncome() == false)
                return 0;
            float rate = Owner.Edicts.CollectAgricultureTax;
            // A zero rate returns before the population manager is asked for projected food.
            if (rate == 0)
                return 0;
            float projectedProduction = PopManager.GetProjectedFarmFoodProduction();
            int basic = (int)(projectedProduction * rate);
            // AI gets a bonus
            float diffMult = Rules.Difficulty.GetIncomeModifier(Owner.IsHuman);
            // Good and bad governors, unrest reduce tax income
            return (int)((float)basic * Unrest.GetIncomeModifier() * Owner.Edicts.TaxCollectionRate * diffMult);
        }

        public int GetTaxIncome()
        {
            if (Unrest.CanCollectIncome() == false)
                return 0;
            // Two units per head, truncated; for example 101.6 population gives 203, and with
            // unrest 0.9 and collection rate 1.0 the result is (int)182.7 = 182.
            int taxable = (int)(PopManager.TotalPopulation * 2.0f);
            // Good and bad governors, unrest reduce tax income
            // (No difficulty modifier)
            return (int)(taxable * Unrest.GetIncomeModifier() * Owner.Edicts.TaxCollectionRate);
        }

        public int GetSpecialTaxes()
        {
            if (Unrest.CanCollectIncome() == false)
                return 0;
            // Population times the special per-head tax edict, truncated before the multipliers
            // are applied.
            int taxable = (int)(PopManager.TotalPopulation * Owner.Edicts.SpecialPopulationTax);
            float diffMult = Rules.Difficulty.GetIncomeModifier(Owner.IsHuman);
            // Good and bad governors, unrest reduce tax income
            return (int)(taxable * Unrest.GetIncomeModifier() * Owner.Edicts.TaxCollectionRate * diffMult);
        }

        /// <summary>
        /// Sums the MineIncome capability level of every undamaged facility, then applies the
        /// unrest and difficulty multipliers; the tax collection rate is not applied here.
        /// </summary>
        public int GetMineIncome()
        {
            if (Unrest.CanCollectIncome() == false)
                return 0;
            int baseIncome = 0;
            foreach (Facility f in Facilities)
            {
                if (f.IsDamaged)
                    continue;
                if (f.Type.Has(CapabilityType.MineIncome))
                    baseIncome += f.Type.Level(CapabilityType.MineIncome);
            }
            float diffMult = Rules.Difficulty.GetIncomeModifier(Owner.IsHuman);
            return (int)(baseIncome * Unrest.GetIncomeModifier() * diffMult);
        }

        // Income resulting from map resources the settlement claims
        public int GetResourceIncome()
        {
            if (Unrest.CanCollectIncome() == false)
                return 0;
            int baseIncome = 0;
            // Only claimed resources whose use type is Money add their Value.
            foreach (MapResourceInstance mri in Territory.claimedResources)
            {
                if (mri.Resource.UseType == MapResource.Use.Money)
                    baseIncome += mri.Resource.Value;
            }
            float diffMult = Rules.Difficulty.GetIncomeModifier(Owner.IsHuman);
            return (int)(baseIncome * Unrest.GetIncomeModifier() * diffMult);
        }

        /// <summary>
        /// Returns zero when unrest blocks income; otherwise sums the five income sources, each of
        /// which repeats the unrest check, plus the trade manager's export and internal trade
        /// values.
        /// </summary>
        public int GetTotalIncome()
        {
            if (Unrest.CanCollectIncome() == false)
                return 0;
            int result = GetTaxIncome();
            result += GetSpecialTaxes();
            result += GetFarmingIncome();
            result += GetMineIncome();
            result += GetResourceIncome();
            result += TradeManager.GetTotalExportValue();
            result += TradeManager.GetInternalTradeValue();
            return result;
        }

        /// <summary>
        /// Includes every facility, damaged and virtual ones too, since upkeep reads only the type.
        /// </summary>
        public int GetFacilityUpkeep()
        {
            int upkeep = 0;
            foreach (Facility f in Facilities)
                upkeep += f.Type.Upkeep;
            return upkeep;
        }

        public bool CanImproveTerrain(Player p)
        {
            if (p != Owner)
                return false;
            if (TurmoilTurnsLeft > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Implements a terrain improvement on a hex and records it in the list for its type; road
        /// goes to the road list, farm to the farm list, and any other type to the clearance list.
        /// </summary>
        public void AddExternalImprovement(SPos pos, TerrainType.ImprovementPotential improvement)
        {
            List<SPos> target = improvement.ImprovementType == TerrainImprovement.Type.Farm ? FarmImprovements :
                improvement.ImprovementType == TerrainImprovement.Type.Road ? RoadImprovements : ClearanceImprovements;
            // Removing first keeps each hex once in the list even when the same hex is improved
            // again.
            target.Remove(pos);
            // The new terrain type is derived from the hex's current terrain before the world
            // controller applies the change.
            TerrainType newType = improvement.GetNewType(SMap.Current.GetTerrain(pos));
            GameWorldController.ImplementTerrainImprovement(Owner, pos, improvement.ImprovementType, newType);
            target.Add(pos);

            // Add to territory
            if (improvement.ImprovementType == TerrainImprovement.Type.Farm)
            {
                MyDebug.Assert(ControlMap.SettlementID(pos) == UniqueID || ControlMap.SettlementID(pos) == -1, "Settlements", "Creating improvement in another settlement's hex " + pos);
                // A farm on a hex not controlled by the owner is added to the territory, so new
                // farms extend the claim.
                if (ControlMap.OwnerIndex(pos) != Owner.Index)
                    Territory.Add(pos);
            }
        }

        /// <summary>
        /// Maps an outside gate hex to its paired inside hex by comparing each gate's offset from
        /// Square; returns (-1, -1) when no gate matches.
        /// </summary>
        public SPos GetInsideGateHex(SPos outsideGatePos)
        {
            foreach (SettlementDescription.Gate gate in SettlementDescription.Gates)
            {
                SPos gp = Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
                if (gp == outsideGatePos)
                    return Square.GetOffsetPosition(gate.InsideXOffset, gate.InsideYOffset);
            }
            // Tried to find a gate
            return new SPos(-1, -1);
        }

        /// <summary>
        /// Inverse of GetInsideGateHex, with the same (-1, -1) result when no gate matches.
        /// </summary>
        public SPos GetOutsideGateHex(SPos insideGatePos)
        {
            foreach (SettlementDescription.Gate gate in SettlementDescription.Gates)
            {
                SPos gp = Square.GetOffsetPosition(gate.InsideXOffset, gate.InsideYOffset);
                if (gp == insideGatePos)
                    return Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
            }
            // Tried to find a gate
            return new SPos(-1, -1);
        }

        /// <summary>
        /// Entry is possible only onto an inside gate hex, and only from a hex adjacent to it; the
        /// first gate whose inside hex matches decides.
        /// </summary>
        public bool CanEnterFrom(SPos fromHex, SPos toHex)
        {
            foreach (SettlementDescription.Gate gate in SettlementDescription.Gates)
            {
                SPos gp = Square.GetOffsetPosition(gate.InsideXOffset, gate.InsideYOffset);
                if (gp == toHex)
                    return toHex.IsAdjacent(fromHex);
            }
            return false;
        }

        /// <summary>
        /// Exit is the mirror case: the origin must be an inside gate hex and the target adjacent
        /// to it.
        /// </summary>
        public bool CanExitFrom(SPos fromHex, SPos toHex)
        {
            foreach (SettlementDescription.Gate gate in SettlementDescription.Gates)
            {
                SPos gp = Square.GetOffsetPosition(gate.InsideXOffset, gate.InsideYOffset);
                if (gp == fromHex)
                    return fromHex.IsAdjacent(toHex);
            }
            return false;
        }

        public Vector3 GetGateWorldPos(SPos outsideGatePos)
        {
            foreach (SettlementDescription.Gate gate in SettlementDescription.Gates)
            {
                SPos gp = Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
                if (gp == outsideGatePos)
                {
                    // Gate positions are stored per wall level relative to the settlement centre;
                    // the height is then snapped to the terrain at that point.
                    Vector3 result = gate.WorldPos[WallLevel] + WorldPos;
                    result.y = HeightMapManager.GetHeightAtPoint(result.x, result.z);
                    return result;
                }
            }
            // Not found! Return zero
            return Vector3.zero;
        }

        public Vector3 GetGateWorldNormal(SPos outsideGatePos)
        {
            foreach (SettlementDescription.Gate gate in SettlementDescription.Gates)
            {
                SPos gp = Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
                if (gp == outsideGatePos)
                {
                    // The outward normal is also stored per wall level, so a wall change can move
                    // and turn gates.
                    return gate.OutwardNormal[WallLevel];
                }
            }
            // Not found! Return forward
            return Vector3.forward;
        }

        // Recruitement
        public bool CanRecruit(Player p)
        {
            if (p != Owner)
                return false;
            if (TurmoilTurnsLeft > 0)
                return false;

            return true;
        }

        // Returns a list of hexes covered by this in absolute map coordinates
        internal List<SPos> GetCoveredHexes()
        {
            // Covered hexes are offsets from Square; this converts them to absolute positions in
            // description order.
            List<SPos> result = new List<SPos>(SettlementDescription.CoveredHexes.Count);
            foreach (SPos offs in SettlementDescription.CoveredHexes)
                result.Add(Square.GetOffsetPosition(offs.X, offs.Y));
            return result;
        }

        #region Unrest
        /// <summary>
        /// Transfers the settlement: moves the settlement count, replaces the garrison with an
        /// empty stack for the new owner, clears all five queues, records the previous owner,
        /// rebuilds the avatar, hands territory control to the new owner and resets unrest.
        /// </summary>
        public void ChangeOwner(Player newOwner)
        {
            // Record change
            ReduceSettlementCount(Owner);
            AddToSettlementCount(newOwner);

            // Empty garrison under old player - except for cases when a capturing player takes the settlement without a siege
            if (GarrisonStack != null)
            {
                MyDebug.Assert(GarrisonStack.NumUnits == 0, "Settlement", "Changing owner while still has a garrison " + Name);
                GarrisonStack.Destroy();
            }
            GarrisonStack = new UnitStack(newOwner, Square, this, false);
            // Empty build queue - do it before setting owner to avoid notifications
            InternalBuildQueue.Clear();
            ExternalBuildQueue.Clear();
            FarmImprovementQueue.Clear();
            RoadImprovementQueue.Clear();
            ClearanceImprovementQueue.Clear();
            // Recreate avatar
            PreviousOwnerIndex = lastProperOwner.Index;
            Owner = newOwner;
            // Updating lastProperOwner confirms the change, so CheckCaptured no longer sees a
            // pending capture.
            lastProperOwner = newOwner;
            if (Avatar != null)
            {
                Avatar.Destroy();
                CreateAvatar();
            }
            ControlMap.SetControl(this, Territory.Hexes);
            Unrest.SetNewOwner();
        }

        /// <summary>
        /// Change the owner during the execution phase. This procedure assumes that the garrison was destroyed or satisfied already, so it just does the owner change
        /// Example: City is won in interactive mode
        /// </summary>
        public void ChangeOwnerInExecutionPhase(UnitStack capturingStack)
        {
            // The capturing stack becomes the garrison and its player the owner, while
            // lastProperOwner stays unchanged; the next CheckCaptured call sees the mismatch and
            // completes the capture.
            MyDebug.Assert(GarrisonStack == null, "City taken in execution phase without destroying garrison stack " + Name);
            GarrisonStack = capturingStack;
            Owner = capturingStack.Player;
        }

        // Check if settlement was captured. This happens in two cases:
        /// 1) We are occcupying it and couldn't move the garrison out
        /// 2) We are not occupying it and an enemy unit entered last turn.
        public bool CheckCaptured()
        {
            // Equal owners mean no provisional capture is pending.
            if (Owner == lastProperOwner)
                return false;
            // If the garrison is on patrol, that is, not yet committed, capture it and bring these forces in. This is a punitive measure - you should
            // really withdraw the forces if you can
            UnitStack toBringIn = GarrisonStack;
            // Owner and garrison are reverted to the confirmed state first, so
            // SettlementHelper.CaptureSettlement starts from the previous owner with the capturing
            // stack passed separately.
            GarrisonStack = null;
            Owner = lastProperOwner;
            SettlementHelper.CaptureSettlement(this, toBringIn);
            return true;
        }
        #endregion

        /// <summary>
        /// The record is kept in every case; only peasant unrest, noble unrest and grain production
        /// effects refresh unrest, and others just log a warning. Expired records are dropped at
        /// the start of each turn.
        /// </summary>
        public void AddEventEffect(EventEffectRecord eer)
        {
            EventEffects.Add(eer);
            switch (eer.Effect)
            {
                case EventEffectType.PeasantUnrest:
                case EventEffectType.NobleUnrest:
                case EventEffectType.GrainProduction:
                    Unrest.UpdateForEvents(true);
                    break;
                default:
                    MyDebug.Warning("Settlements", "Unsuitable event effect " + eer.Effect + " added to " + Name);
                    break;
            }
        }

        #region Standard methods
        /// <summary>
        /// Needs Owner and PopManager to be set, so it cannot describe a settlement whose
        /// constructor stopped early.
        /// </summary>
        public override string ToString()
        {
            return Name + " " + Owner.Faction.FullName + " Pop " + PopManager.TotalPopulation;
        }
        #endregion

        #region Avatar and visual representation
        /// <summary>
        /// Base must already exist, since it is made visible first. The avatar is created even
        /// without a garrison, in which case an error is logged and no garrison avatar is made.
        /// </summary>
        public void CreateAvatar()
        {
            Base.SetVisible(true);
            Avatar = new SettlementAvatar(this);
            if (GarrisonStack == null)
            {
                MyDebug.Error("Settlements", "Settlement has no garrison " + ToString());
                return;
            }
            if (GarrisonStack.Avatar == null)
                GarrisonStack.CreateAvatar();
        }

        /// <summary>
        /// Tears the settlement down: releases external building avatars, unregisters it, frees its
        /// territory, updates trade routes and resource claims, reverts farms, clears improvement
        /// markers, removes the visuals and lowers the owner's count.
        /// </summary>
        public void Destroy()
        {
            foreach (Facility fac in Facilities)
                if (fac.ExtBuilding != null)
                    fac.ExtBuilding.ReleaseAvatar();
            // Unregistration comes before the trade updates, so the settlement is already out of
            // Settlements and the maps when routes are removed.
            RemoveSettlementFromMapAndLists(this);
            ControlMap.SetNoControl(Territory.hexes);
            TradeManager.OnSettlementDestroyed();
            TradeRoute.RemoveDestroyedRoutes();
            MapResourceInstance.ReleaseAllClaims(this);
            // Revert all farms
            foreach (SPos farm in FarmImprovements)
                GameWorldController.RevertHexToPrefarmTerrain(farm);
            // Clear underneath terrain improvements
            foreach (SPos t in Territory.hexes)
                if (GameWorldController.IsUnderImprovement(t))
                    GameWorldController.MarkHexUnderImprovement(t, false);
            if (Avatar != null)
                Avatar.Destroy();
            if (Base != null)
                RemoveBase();
            // Destroying a settlement can really only happen in tactical maps where we don't see the surroundings, so we could probably get away with not doing this.
            // But there are subtle lighting effects on the terrain texture, so we give it a go.
            MapPatch.Invalidate(Territory.hexes);
            ReduceSettlementCount(Owner);
        }

        /// <summary>
        /// Changing the wall level clears every damaged section, rebuilds the base only when the
        /// flat base differs between the old and new level, redraws the wall and recomputes minimum
        /// hit points.
        /// </summary>
        public void SetWallLevel(int lev)
        {
            MyDebug.Assert(lev >= 0 && lev < 4, "Attepting to upgrade settlement to invalid wall level");
            int oldLev = WallLevel;
            WallLevel = lev;
            DamagedWallSections.Clear();
            if (Base != null && SettlementDescription.GetFlatBase(WallLevel) != SettlementDescription.GetFlatBase(oldLev))
            {
                RemoveBase();
                CreateBase();
            }
            if (Avatar != null)
                Avatar.ChangeWall(lev);
            SetMinWallHitPoints();
        }

        public void SetTowerUpgradeLevel(int lev)
        {
            // Tower level changes only affect wall pieces, so the avatar redraws at the current
            // wall level.
            MyDebug.Assert(lev >= 0 && lev < 2, "Attepting to upgrade settlement to invalid tower upgrade level");
            TowerUpgradeLevel = lev;
            if (Avatar != null)
                Avatar.ChangeWall(WallLevel);
            SetMinWallHitPoints();
        }

        public void SetMoat(bool hasMoat)
        {
            // An unchanged value returns early; CreateBase removes the previous base itself, so no
            // explicit removal is needed here.
            if (HasMoat == hasMoat)
                return;
            HasMoat = hasMoat;
            CreateBase();
        }

        public void SetWallTechLevel(int lev)
        {
            // Unchanged values return early; otherwise the wall is redrawn and hit points
            // recomputed for the new tech level.
            MyDebug.Assert(lev < 2, "Wall tech level out of range");
            if (WallTechLevel == lev)
                return;
            WallTechLevel = lev;
            if (Avatar != null)
                Avatar.ChangeWall(WallLevel);
            SetMinWallHitPoints();
        }

        public void SetRoofTiles(int level)
        {
            if (level == 0)
            {
                // Level zero removes every roof tile entry; any other level adds a new entry
                // without removing earlier ones.
                VisualCapabilities.RemoveAll(x => x.Ability == CapabilityType.RoofTiles);
            }
            else
            {
                VisualCapabilities.Add(new Capability(CapabilityType.RoofTiles, level));
            }
            // The avatar is fully recreated so the roof change shows.
            if (Avatar != null)
            {
                Avatar.Destroy();
                Avatar = null;
                CreateAvatar();
            }
        }

        /// <summary>
        /// Records a destroyed wall section once; with an avatar the piece is swapped at once, or
        /// only the destruction effects are shown and the swap is left to a later call such as
        /// EnsureDestroyedPartsShownInAvatar.
        /// </summary>
        internal void SetWallPartDestroyed(int index, bool replaceAvatarImmediately)
        {
            if (!DamagedWallSections.Contains(index))
                DamagedWallSections.Add(index);
            if (Avatar != null)
            {
                if (replaceAvatarImmediately)
                {
                    Avatar.SetWallPartDestroyed(index, true);
                }
                else
                {
                    Avatar.ShowWallPartDestroyedEffects(index, true);
                }
            }
        }

        internal int GetNumWallsDamaged()
        {
            return DamagedWallSections.Count;
        }

        // Only counts wall pieces of a certain type
        internal int GetNumWallsDamaged(WallProxy.WallPieceType pieceType)
        {
            // Section indices refer to the level 0 wall proxy list, and each is checked against
            // the piece type.
            if (DamagedWallSections.Count == 0)
                return 0;
            int num = 0;
            List<ProxyRef> refs = SettlementDescription.GetWallProxies(0);
            foreach (int index in DamagedWallSections)
            {
                WallProxy proxy = refs[index].Description as WallProxy;
                if (proxy.PieceType == pieceType)
                    num++;
            }
            return num;
        }

        public void RepairAll()
        {
            // Any count above the number of damaged sections is clamped, so this repairs them all,
            // walls before gates.
            RepairWallSections(999);
        }

        /// <summary>
        /// Chooses the moat base when HasMoat is set, falling back to the flat base if the
        /// description has none for the wall level, then replaces any existing base and takes
        /// WorldPos from the new mesh.
        /// </summary>
        private void CreateBase()
        {
            SettlementDescription.BaseSpec b = null;
            if (HasMoat)
            {
                b = SettlementDescription.GetMoatBase(WallLevel);
                if (b == null)
                {
                    // Shouldn't happen, but in case there are any misconfigured rules try to compensate
                    MyDebug.Warning("Trying to create a moat base for settlement level for which it is not allowed");
                    b = SettlementDescription.GetFlatBase(WallLevel);
                }
            }
            else
            {
                b = SettlementDescription.GetFlatBase(WallLevel);
            }
            if (Base != null)
                RemoveBase();
            // Create base - the model, not the avatar
            Vector3 basePos = SMap.SquareToWorld(Square);
            // We just hardcode these for now
            basePos.x += 32.0f;
            // The mesh is placed at the square's world position shifted by fixed offsets on x and
            // z.
            basePos.z += 27.712812f;
            Base = new EmbeddedMesh(b, new Vector2(basePos.x, basePos.z));
            GameWorldController.AddEmbeddedMesh(Base);
            WorldPos = Base.WorldPos;
        }

        private void RemoveBase()
        {
            if (Base == null)
                return;
            GameWorldController.RemoveEmbeddedMesh(Base);
            Base.Destroy();
            Base = null;
        }
        #endregion

        #region Settlement upgrades
        // Put all the apropriate bits in to update to the next level
        private void UpgradeSettement(BuildingType bt)
        {
            // Find the building to be upgraded
            Facility toUpgrade = null;
            // The first facility with the CityLevel virtual type stands for the current city
            // level.
            foreach (Facility f in Facilities)
            {
                if (f.Type.VirtualBuilding == BuildingType.VirtualBuildingType.CityLevel)
                {
                    toUpgrade = f;
                    break;
                }
            }
            if (toUpgrade == null)
            {
                MyDebug.Error("Settlements", "No city building to upgrade when adding " + bt.ID);
                return;
            }
            // Find the new settlement description
            SettlementDescription oldDesc = SettlementDescription;
            SettlementDescription newDesc = oldDesc.NextLevelName == null ? null : SettlementDescription.FindFromID(oldDesc.NextLevelName);
            if (newDesc == null)
            {
                MyDebug.Error("Settlements", "No upgrade path for settlement " + oldDesc.ID);
                return;
            }
            // Do the upgrade of the building
            BuildingType upgradedType = null;
            // The replacement is the first registered type whose UpgradeTo equals the current city
            // type; if none exists upgradedType stays null.
            foreach (BuildingType candidate in BuildingType.Types.Values)
            {
                if (candidate.UpgradeTo == toUpgrade.Type)
                {
                    upgradedType = candidate;
                    toUpgrade.UpgradeToType(candidate);
                    break;
                }
            }
            // Reset things that might have an effect on the model, and are otherwise cleared in AddBuilding()
            DamagedWallSections.Clear();
            // Removal uses the old description's footprint and gates, so it must come before the
            // description is swapped; AddToMap after the swap registers the new ones.
            RemoveFromMap();
            RebuiltCapabilityList();
            NotifyChangedCapabilities(upgradedType);

            // Replace the SettlementDescription - allows new slots
            SettlementDescription = newDesc;
            // Update slot usage
            SlotUsage = new Facility[newDesc.GetSlotProxies().Count];
            // Update slots of all existing buildings
            foreach (Facility f in Facilities)
            {
                if (f.SlotIndex == -1)
                    continue;
                int newIndex = GetSlotForBuildingType(f.Type);
                MyDebug.Assert(newIndex != -1, "Unable to find slot for facility after upgrading settlement " + f.Type.ID);
                f.SlotIndex = newIndex;
                if (newIndex != -1)
                    SlotUsage[newIndex] = f;
            }
            // Update Avatar, Base and map
            if (Base != null)
            {
                RemoveBase();
                CreateBase();
            }
            if (Avatar != null)
            {
                Avatar.Destroy();
                CreateAvatar();
            }
            AddToMap();
            // After the footprint grows, stacks on the new hexes are adjusted and the land around
            // is cleared.
            SettlementHelper.AdjustStacksAfterSettlementExpansion(this);
            // Clear land under the settlement - territory grows larger
            SettlementHelper.ClearLandAroundSettlement(this);
        }
        #endregion
        #region Helper functions for building placement
        /// <summary>
        /// Palace and temple types get the description's dedicated slot; others get a random free
        /// slot that is not dedicated and whose level is at least the building's size, or -1 when
        /// none fits.
        /// </summary>
        private int GetSlotForBuildingType(BuildingType bt)
        {
            int slot = -1;
            if (bt.PalaceSlot)
            {
                slot = SettlementDescription.GetPalaceSlotIndex();
            }
            else if (bt.TempleSlot)
            {
                slot = SettlementDescription.GetTempleSlotIndex();
            }
            else
            {
                MyDebug.Assert(NumSlotBuildings < SettlementDescription.NumSlotBuildingsAllowed, "Game", "Adding a building " + bt.ID + " when all slots in use at " + Name);
                // Find slot usage - small first
                List<ProxyRef> slotProxies = SettlementDescription.GetSlotProxies();
                // First, find all slots that are free and candidates for this building type
                List<int> candidates = new List<int>();
                for (int index = 0; index < slotProxies.Count; index++)
                {
                    if (SlotUsage[index] != null)
                        continue;
                    BuildingSlotProxy bsp = slotProxies[index].Description as BuildingSlotProxy;
                    // Special Temple or Palace slot. Ignore
                    if (bsp.SpecialPalace || bsp.SpecialTemple)
                        continue;
                    if (bsp.Level < bt.SlotSize)
                        continue;
                    // OK, free candidate
                    candidates.Add(index);
                }
                MyDebug.Assert(candidates.Count > 0, "Game", "Trying to add building type " + bt.ID + " where no available slots in " + Name);
                // More than one choice
                if (candidates.Count == 1)
                    slot = candidates[0];
                else
                    slot = candidates[GameController.GameRandom.RangeEx(0, candidates.Count - 1)];
            }
            return slot;
        }
        /// <summary>
        /// Clears and refills the list from every undamaged facility, so add, destroy, damage,
        /// repair and upgrade all go through the same recomputation.
        /// </summary>
        private void RebuiltCapabilityList()
        {
            Capabilities.Clear();
            foreach (Facility f in Facilities)
            {
                if (!f.IsDamaged)
                    Capabilities.AddList(f.Type.Capabilities);
            }
        }

        /// <summary>
        /// Checks only the capabilities of the changed type and calls each affected manager once.
        /// For example a type with TradeLevel and a production capability triggers a full trade
        /// capability check and an update of supplied goods in unrest.
        /// </summary>
        private void NotifyChangedCapabilities(BuildingType bt)
        {
            bool affectTrade = false, affectInternalTrade = false, affectItems = false, affectUnrest = false, affectMaxPopulation = false;
            foreach (Capability c in bt.Capabilities)
            {
                CapabilityType t = c.Ability;
                if (t == CapabilityType.TradeDistance || t == CapabilityType.WaterTradeDistance || t == CapabilityType.TradeLevel || t == CapabilityType.OnwardTrade)
                    affectTrade = true;
                if (TradeItem.ProductionCapabilities.Contains(t))
                    affectItems = true;
                if (t == CapabilityType.IncreaseInternalTrade)
                    affectInternalTrade = true;
                if (t == CapabilityType.PeasantHappiness || t == CapabilityType.PeasantUnrest || t == CapabilityType.SuppressPeasants || t == CapabilityType.SuppressNobles
                    || t == CapabilityType.NobleUnrest || t == CapabilityType.NobleHappiness)
                    affectUnrest = true;
                if (t == CapabilityType.MaxPopulation)
                    affectMaxPopulation = true;
            }
            // A trade capability check takes precedence over the narrower items-changed
            // notification for the trade manager.
            if (affectTrade)
                TradeManager.CheckCapabilities();
            else if (affectItems)
                TradeManager.OnItemsSuppliedChanged();
            if (affectInternalTrade)
                TradeManager.InvalidateInternalTrade();
            if (affectUnrest)
                Unrest.UpdateBuildingEffects();
            if (affectItems)
                Unrest.UpdateSuppliedGoods();
            if (affectMaxPopulation)
                PopManager.NotifyMaxPopulationChanged();
        }
        #endregion

        #region Miscellaneous
        // Map operations.
        private void AddToMap()
        {
            // Registers each covered hex in Map and marks each outside gate hex in OuterGates;
            // RemoveFromMap undoes both for the same description.
            foreach (SPos offs in SettlementDescription.CoveredHexes)
            {
                SPos sum = Square.GetOffsetPosition(offs.X, offs.Y);
                Map.AddItem(this, sum);
            }
            foreach (SettlementDescription.Gate gate in SettlementDescription.Gates)
            {
                SPos sum = Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
                OuterGates.SetItemAt(sum);
            }
        }

        private void RemoveFromMap()
        {
            foreach (SPos offs in SettlementDescription.CoveredHexes)
            {
                SPos sum = Square.GetOffsetPosition(offs.X, offs.Y);
                Map.RemoveItem(this, sum);
            }
            foreach (SettlementDescription.Gate gate in SettlementDescription.Gates)
            {
                SPos sum = Square.GetOffsetPosition(gate.OutsideXOffset, gate.OutsideYOffset);
                OuterGates.AllItemsRemovedAt(sum);
            }
        }

        /// <summary>
        /// Clears up to numToRepair damaged sections, walls in the first pass and any remaining
        /// pieces in the second. For example with gate 3 and walls 5 and 7 damaged, two repairs
        /// clear 5 and 7 and the gate waits.
        /// </summary>
        private void RepairWallSections(int numToRepair = 2)
        {
            // Repair wall sections - damaged ones first, then gates, 2 each turn
            if (DamagedWallSections.Count == 0)
                return;
            if (numToRepair > DamagedWallSections.Count)
                numToRepair = DamagedWallSections.Count;
            List<ProxyRef> proxies = SettlementDescription.GetWallProxies(0);
            // First pass - walls. Second pass - gates
            for (int pass = 0; pass < 2 && numToRepair > 0; pass++)
            {
                // Indices are collected and removed after the loop, because removing from a List
                // during foreach throws.
                List<int> sectionsToRemove = new List<int>();
                foreach (int index in DamagedWallSections)
                {
                    WallProxy proxy = proxies[index].Description as WallProxy;
                    // First pass - walls only
                    if (pass == 0 && proxy.PieceType != WallProxy.WallPieceType.Wall)
                        continue;
                    sectionsToRemove.Add(index);
                    // Passing false to the avatar restores the piece's intact look.
                    if (Avatar != null)
                        Avatar.SetWallPartDestroyed(index, false);
                    numToRepair--;
                    if (numToRepair == 0)
                        break;
                }
                foreach (int index in sectionsToRemove)
                    DamagedWallSections.Remove(index);
            }
        }

        // Make sure all the destroyed sections appear as such on the avatar. Needs to be called after every battle. Not too cheap but not too frequent either
        private void EnsureDestroyedPartsShownInAvatar()
        {
            // Reapplies every recorded destroyed section to the avatar; nothing happens without
            // damage or without an avatar.
            if (DamagedWallSections.Count == 0 || Avatar == null)
                return;
            List<ProxyRef> proxies = SettlementDescription.GetWallProxies(0);
            foreach (int index in DamagedWallSections)
            {
                WallProxy proxy = proxies[index].Description as WallProxy;
                if (Avatar != null)
                    Avatar.SetWallPartDestroyed(index, true);
            }
        }

        // Gradually repair damage
        private void RepairDamagedBuildings()
        {
            // At most one damaged facility is repaired per call, the first in facility order.
            int repairNum = 1;
            foreach (Facility f in Facilities)
            {
                if (f.IsDamaged)
                {
                    RepairBuilding(f);
                    repairNum--;
                    if (repairNum == 0)
                        break;
                }
            }
        }

        // Deal with adding/upgrading/removing wall/tower/city levels
        private void AddVirtualBuilding(BuildingType bt)
        {
            // City upgrades do not add a facility; they change the settlement's description
            // instead.
            if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.CityUpgrade)
            {
                UpgradeSettement(bt);
                return;
            }
            // This is a pseudo-building that describes city, wall and other upgrades. It is never added to the building slots of the settlement, but is as a "listed" building
            Facility virtualBuilding = new Facility(bt, this, Owner, -1);
            Facilities.Add(virtualBuilding);
            RebuiltCapabilityList();
            NotifyChangedCapabilities(bt);

            if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall)
            {
                // The owner's WallConstruction capability raises WallTechLevel directly before
                // SetWallLevel, so the hit point recomputation there sees the new tech level.
                if (Owner.Capabilities.Has(CapabilityType.WallConstruction))
                    WallTechLevel = 1;
                // Building levels start at zero while wall level zero means no wall, so a level 0
                // wall building gives wall level 1.
                SetWallLevel(bt.BuildingLevel + 1);
            }
            else if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower)
            {
                SetTowerUpgradeLevel(bt.BuildingLevel + 1);
            }
        }

        // Wall or tower
        private void UpgradeVirtualBuilding(Facility toUpgrade, BuildingType bt)
        {
            // The facility takes the new type, capabilities are recomputed, and wall or tower
            // levels move to the new building level plus one.
            toUpgrade.UpgradeToType(bt);
            RebuiltCapabilityList();
            NotifyChangedCapabilities(bt);

            if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall)
            {
                SetWallLevel(bt.BuildingLevel + 1);
            }
            else if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower)
            {
                SetTowerUpgradeLevel(bt.BuildingLevel + 1);
            }
        }

        // Wall, tower and city
        private void DestroyVirtualBuilding(Facility fac)
        {
            // Losing a wall or tower building drops that level to zero; losing a city-level
            // building only removes the facility and its capabilities.
            Facilities.Remove(fac);
            RebuiltCapabilityList();
            NotifyChangedCapabilities(fac.Type);
            BuildingType bt = fac.Type;
            if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Wall)
            {
                SetWallLevel(0);
            }
            else if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.Tower)
            {
                SetTowerUpgradeLevel(0);
            }
        }

        /// <summary>
        /// Takes the lowest hit points any wall piece has for the current wall, tech and tower
        /// levels. Pieces with no replacement entry are skipped, so if none has one the result
        /// stays at int.MaxValue.
        /// </summary>
        private void SetMinWallHitPoints()
        {
            if (WallLevel == 0)
            {
                WallHitPoints = 0;
                return;
            }
            // Find what is the lowest
            int minValue = int.MaxValue;
            List<ProxyRef> proxies = SettlementDescription.GetWallProxies(0);
            if (proxies != null)
            {
                foreach (ProxyRef pr in proxies)
                {
                    WallProxy pp = pr.Description as WallProxy;
                    // Should never be null but some mods may reconfigure all the levels
                    WallProxy.ReplacementInfo rep = pp.GetLevelReplacement(WallLevel, WallTechLevel, TowerUpgradeLevel);
                    if (rep == null)
                        continue;
                    if (rep.HitPoints < minValue)
                        minValue = rep.HitPoints;
                }
            }
            WallHitPoints = minValue;
        }
        #endregion

        #region Settlement count record
        /// <summary>
        /// Settlements per player, indexed by Player.Index; rebuilt from owners on load and
        /// replaced by an empty list for a new game.
        /// </summary>
        private static List<int> settlementCounts;
        /// <summary>
        /// Running total of settlements created; it feeds UniqueID and default names and is saved
        /// so IDs continue after a load.
        /// </summary>
        private static int totalSettlementsCreated;

        private static void AddToSettlementCount(Player p)
        {
            // Grows the list with zeros to reach the index; for example index 3 with Count 2 adds
            // two zeros, then index 3 becomes 1.
            while (p.Index >= settlementCounts.Count)
                settlementCounts.Add(0);
            settlementCounts[p.Index]++;
        }

        private static void ReduceSettlementCount(Player p)
        {
            // A player with no recorded settlements gets an error logged and the counts stay
            // unchanged, so counts never go below zero.
            if (p.Index >= settlementCounts.Count || settlementCounts[p.Index] <= 0)
            {
                MyDebug.Error("Settlements", "Reducing settlement count when it doesn't have any " + p.ToString());
                return;
            }
            settlementCounts[p.Index]--;
        }

        private static void InitSettlementCounts()
        {
            // Counts are rebuilt from each settlement's current Owner, so this must run after
            // owners are relinked in LoadGame.
            settlementCounts = new List<int>(Player.Players.Count);
            for (int index = 0; index < Player.Players.Count; index++)
                settlementCounts.Add(0);
            foreach (Settlement set in Settlements)
                settlementCounts[set.Owner.Index]++;
        }
        #endregion

        #region Testing and map editor
        /// <summary>
        /// Places a fully set up settlement for testing or editing: the description must exist and
        /// every covered hex must be free, otherwise it logs a warning and returns null.
        /// </summary>
        public static Settlement PlaceTestSettlement(string descriptionName, Player p, SPos square, bool tiledRoof,
            int wallLevel, int wallTechLevel, int towerUpgradeLevel, bool useMoat)
        {
            SettlementDescription sd = SettlementDescription.FindFromID(descriptionName);
            if (sd == null)
            {
                MyDebug.Warning("Unable to find settlement description " + descriptionName);
                return null;
            }
            foreach (SPos offset in sd.CoveredHexes)
            {
                SPos mapPos = square.GetOffsetPosition(offset.X, offset.Y);
                if (Map[mapPos])
                {
                    MyDebug.Warning(@"Settlement", @"Settlement cannot be placed. The grid [X:" + square.X + ", Y:" + square.Y + "] was already occupied.");
                    return null;
                }
            }
            Player owner = p;
            Settlement result = new Settlement(sd, square, owner);
            // Tech level is set before the wall so the later SetWallLevel computes hit points with
            // it; with no wall yet, SetWallTechLevel leaves hit points at zero.
            result.SetWallTechLevel(wallTechLevel);
            result.SetWallLevel(wallLevel);
            result.SetTowerUpgradeLevel(towerUpgradeLevel);
            result.SetMoat(useMoat);
            if (tiledRoof)
            {
                result.VisualCapabilities.Add(new Capability(CapabilityType.RoofTiles, 1));
            }
            // Add the city level building
            int cityLevel = sd.ID == @"Chinese Town" ? 0 : sd.ID == "Chinese City" ? 1 : 2;
            BuildingType city = BuildingType.GetVirtualType(BuildingType.VirtualBuildingType.CityLevel, cityLevel);
            result.AddBuilding(city);
            if (wallLevel > 0)
            {
                // Building levels are one below wall and tower levels, so wall level 2 uses wall
                // building level 1; AddBuilding then sets the same wall level again through
                // AddVirtualBuilding.
                BuildingType wall = BuildingType.GetVirtualType(BuildingType.VirtualBuildingType.Wall, wallLevel - 1);
                result.AddBuilding(wall);
                if (towerUpgradeLevel > 0)
                {
                    BuildingType fauxTowers = BuildingType.GetVirtualType(BuildingType.VirtualBuildingType.Tower, towerUpgradeLevel - 1);
                    result.AddBuilding(fauxTowers);
                }
            }
            SettlementHelper.SetInitialTerritory(result);
            SettlementHelper.ClearLandAroundSettlement(result);
            TradeManager.OnSettlementAdded(result);
            return result;
        }
        #endregion

        #region Foreach enumerators
        /// <summary>
        /// Iterates lazily over the live list, so adding or removing settlements while enumerating
        /// throws.
        /// </summary>
        public static IEnumerable<Settlement> OfPlayer(Player p)
        {
            foreach (Settlement set in Settlements)
            {
                if (set.Owner == p)
                    yield return set;
            }
        }
        #endregion

        #region Save and Load
        public static void SaveGame(SavedGame sg)
        {
            // The saved game gets the live list itself, not a copy.
            sg.Settlements = Settlements;
            sg.TotalSettlementsCreated = totalSettlementsCreated;
        }

        // This is called after the settlement avatars have been loaded, but before the combatants are all destroyed because of that. setattlement references in avatar as well
        public static bool LoadGame(SavedGame sg)
        {
            Settlements = sg.Settlements;
            totalSettlementsCreated = sg.TotalSettlementsCreated;
            // Keeps the running total at least the number of loaded settlements, so new IDs and
            // names continue past the loaded ones.
            if (totalSettlementsCreated < Settlements.Count)
                totalSettlementsCreated = Settlements.Count;
            IDToSettlement.Clear();
            Map.InitForNewMap();
            OuterGates.InitForNewMap();
            ExternalBuildingMap.InitForNewMap();
            foreach (Settlement set in Settlements)
            {
                // Set player references
                set._founder = sg.Players[set._founderIndex];
                set._owner = sg.Players[set._ownerIndex];
                // Any pending capture is not carried over: lastProperOwner equals the loaded
                // owner, so CheckCaptured returns false for each loaded settlement.
                set.lastProperOwner = set._owner;
                // Recreate Model
                set.CreateBase();
                // A saved value of zero is recomputed from the wall proxies, which also returns
                // zero when there is no wall.
                if (set.WallHitPoints == 0)
                    set.SetMinWallHitPoints();
                // Compatibility with the dev build
                if (set.EventEffects == null)
                    set.EventEffects = new List<EventEffectRecord>();
                // Put in maps
                IDToSettlement.Add(set.UniqueID, set);
                set.AddToMap();
                // Territory control, map entries and external building entries are rebuilt from
                // saved data because the static maps were just reinitialised.
                foreach (SPos pos in set.Territory.hexes)
                    ControlMap.SetControl(set, pos);
                foreach (Facility f in set.Facilities)
                {
                    if (f.ExtBuilding != null)
                    {
                        ExternalBuildingMap.AddItem(f, f.ExtBuilding.Square);
                    }
                }
                // Initialise the population manager static vars
                set.PopManager.OnGameLoaded();
                set.Unrest.OnGameLoaded();
            }
            // Must have been loaded now
            InitSettlementCounts();
            return true;
        }
        #endregion

        #region Clearing for new game
        public static void ClearForNewGame()
        {
            // Only visuals are released here; settlements are then dropped from the registries
            // without the per-settlement Destroy steps.
            foreach (Settlement set in Settlements)
            {
                if (set.Avatar != null)
                    set.Avatar.Destroy();
                foreach (Facility f in set.Facilities)
                {
                    if (f.ExtBuilding != null)
                    {
                        if (f.ExtBuilding.HasAvatar)
                            f.ExtBuilding.ReleaseAvatar();
                    }
                }
            }
            Settlements.Clear();
            Map.InitForNewMap();
            OuterGates.InitForNewMap();
            ExternalBuildingMap.InitForNewMap();
            IDToSettlement.Clear();
            totalSettlementsCreated = 0;
            // Counts start empty and grow as AddToSettlementCount sees each player.
            settlementCounts = new List<int>();
        }
        #endregion

        internal static Settlement FindFromName(string s)
        {
            // Linear search returning the first settlement with that exact name, or null.
            return Settlements.Find(x => x.Name == s);
        }

        /// <summary>
        /// Logs a warning for an unknown ID unless failQuietly is set, and returns null in both
        /// cases.
        /// </summary>
        internal static Settlement FindFromID(int id, bool failQuietly = false)
        {
            Settlement s = null;
            if (IDToSettlement.TryGetValue(id, out s))
                return s;
            if (!failQuietly)
                MyDebug.Warning("Settlements", "ID does not exist " + id);
            return null;
        }

        /// <summary>
        /// Removes the settlement from the list, dictionary and covered-hex map and clears its
        /// outer gate flags; Destroy calls this first.
        /// </summary>
        public static void RemoveSettlementFromMapAndLists(Settlement set)
        {
            Settlements.Remove(set);
            IDToSettlement.Remove(set.UniqueID);
            List<SPos> hexes = set.GetCoveredHexes();
            foreach (SPos hex in hexes)
                Map.RemoveItem(set, hex);
            foreach (SettlementDescription.Gate gate in set.SettlementDescription.Gates)
            {
                SPos gp = gate.GetOutsidePosition(set.Square);
                OuterGates[gp] = false;
            }
        }

        internal static Settlement GetSettlementAt(SPos pos)
        {
            return Map.Get(pos);
        }

        /// <summary>
        /// Players beyond the recorded range count as having no settlements.
        /// </summary>
        public static int NumSettlements(Player p)
        {
            if (p.Index >= settlementCounts.Count)
                return 0;
            return settlementCounts[p.Index];
        }

        /// <summary>
        /// Per-turn update for every settlement: drops expired events, advances queues with
        /// allocated labour, updates population, repairs damage, steps the capture action, and then
        /// updates unrest for all.
        /// </summary>
        internal static void StartTurnUpdateForAll()
        {
            // Copy as the loop may destroy settlements and alter the list under it
            List<Settlement> setCopy = new List<Settlement>(Settlements);
            foreach (Settlement set in setCopy)
            {
                // Update event effects - remove expired and update for the rest
                set.EventEffects.RemoveAll(x => x.IsExpired());
                // Set workers
                short[] allocation = set.PopManager.GetLaborAllocation();
                // Settlements in turmoil allocate labour but advance no queue.
                if (set.TurmoilTurnsLeft == 0)
                {
                    // Each queue gets the worker count at its labour task index in the allocation
                    // array.
                    set.InternalBuildQueue.Update(allocation[(int)PopulationManager.LabourTask.InternalConstruction]);
                    set.ExternalBuildQueue.Update(allocation[(int)PopulationManager.LabourTask.ExternalConstruction]);
                    set.FarmImprovementQueue.Update(allocation[(int)PopulationManager.LabourTask.FarmImprovements]);
                    set.RoadImprovementQueue.Update(allocation[(int)PopulationManager.LabourTask.RoadConstruction]);
                    set.ClearanceImprovementQueue.Update(allocation[(int)PopulationManager.LabourTask.Clearing]);
                }
                set.PopManager.TurnUpdate();
                // Repairs run outside turmoil: two wall sections, then a redraw of the remaining
                // damage, then one building.
                if (set.TurmoilTurnsLeft == 0)
                {
                    // Repair walls and buildings
                    set.RepairWallSections();
                    set.EnsureDestroyedPartsShownInAvatar();
                    set.RepairDamagedBuildings();
                }
                // Destruction is two-step: StartDestroying becomes Destroy this turn and the
                // attempt happens at the next update, using the garrison stack.
                if (set.CaptureAction == SettlementCaptureAction.Destroy)
                {
                    SettlementHelper.AttemptDestroySettlement(set, set.GarrisonStack);
                }
                else if (set.CaptureAction == SettlementCaptureAction.StartDestroying)
                {
                    set.CaptureAction = SettlementCaptureAction.Destroy;
                }
                else if (set.TurmoilTurnsLeft > 0 && set.CaptureAction != SettlementCaptureAction.Undecided)
                    set.TurmoilTurnsLeft--;
            }
            // Unrest is updated for all settlements after every individual update has run.
            UnrestManager.UpdateAll();
        }
    }
}
