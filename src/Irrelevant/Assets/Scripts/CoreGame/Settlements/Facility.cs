/*
 * Represents one building in a settlement slot, with its type, the player who built it and the one
 * who owns it now, and an optional external building in the world. Changing type through
 * UpgradeToType keeps the external building's position and avatar in step with the new type.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements {
    public class Facility {
        public readonly Player ConstructingPlayer;
        public int SlotIndex;
        public Player OwningPlayer;
        public readonly Settlement Settlement;
        public ExternalBuilding ExtBuilding;
        public BuildingType Type { get; private set; }
        public bool IsDamaged { get; set; }
        private List<BuildingType> upgradedFrom = new List<BuildingType>();

        public Facility(BuildingType bt, Settlement set, Player p, int slot) {
            Type = bt;
            Settlement = set;
            ConstructingPlayer = p;
            OwningPlayer = p;
            SlotIndex = slot;
        }

        private Facility() {
        }

        /// <summary>
        /// Type is replaced before the external building is touched because its placement and
        /// prefab are read from Facility.Type; the avatar is rebuilt only if one was shown, so
        /// hidden buildings stay hidden.
        /// </summary>
        internal void UpgradeToType(BuildingType bt) {
            upgradedFrom.Add(Type);
            Type = bt;
            if (ExtBuilding != null) {
                ExtBuilding.ResetPositionAndFacing();
                if (ExtBuilding.HasAvatar) {
                    ExtBuilding.ReleaseAvatar();
                    ExtBuilding.CreateAvatar();
                }
            }
        }
    }
}
