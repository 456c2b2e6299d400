using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>
    /// A wall, gate or tower of settlement defences (or another building) on the soldier grid: a
    /// rectangle from the collision mesh's bounds, turned by the piece's rotation. Pieces with hit
    /// points can be shot down; a destroyed piece frees its passable area and is reported to the
    /// battle.
    /// </summary>
    public class BuildingCollisionObject : CollidableItem
    {
        /// <summary>
        /// Position in the defences' list when created; saved wall damage is keyed by it. -1 for
        /// the breaches of unwalled settlements.
        /// </summary>
        public readonly int Index;
        public readonly bool IsWall;
        public readonly bool IsGate;
        /// <summary>
        /// False for pieces with no hit points in their data; they are never destroyed.
        /// </summary>
        public readonly bool IsDestroyable;
        public readonly bool Burnable;
        public readonly int InitialHitPoints;
        public int HitPoints;
        public int FireHitPoints;
        /// <summary>
        /// Extent across the facing (the thickness of a wall).
        /// </summary>
        public readonly float ItemWidth;
        public bool IsDestroyed { get; private set; }

        readonly BattleInstance battle;
        readonly Vector3 pos;
        /// <summary>
        /// Extent along the wall, at right angles to the facing.
        /// </summary>
        readonly float length;
        readonly float height;
        SoldierGridManager soldierGrid;
        CapabilityList caps;
        bool hasPassableArea;
        Vector2 passablePos;
        float passableLength;
        float passableWidth;
        float passableFacing;

        /// <summary>
        /// pos is the mesh's origin in the world and rot its rotation; bounds are the mesh's
        /// local bounds. The facing is where the mesh's local +z points.
        /// </summary>
        public BuildingCollisionObject(BattleInstance battle, int index, Vector3 pos, Quaternion rot, Bounds bounds)
        {
            this.battle = battle;
            Index = index;
            this.pos = pos + rot * new Vector3(bounds.center.x, 0f, bounds.center.z);
            Facing = GameUtils.Vec3ToFacing(rot * Vector3.forward);
            length = bounds.size.x;
            ItemWidth = bounds.size.z;
            height = bounds.size.y;
            InitialHitPoints = HitPoints = FireHitPoints = int.MaxValue;
        }

        /// <summary>
        /// A wall piece: hit points, burning and the piece type come from its replacement data.
        /// </summary>
        public BuildingCollisionObject(BattleInstance battle, int index, Vector3 pos, Quaternion rot, Bounds bounds, WallProxy.ReplacementInfo wallInfo)
            : this(battle, index, pos, rot, bounds)
        {
            IsWall = wallInfo.WallType == WallProxy.WallPieceType.Wall;
            IsGate = wallInfo.WallType == WallProxy.WallPieceType.Gate;
            IsDestroyable = wallInfo.IsDestroyable;
            Burnable = wallInfo.IsBurnable;
            InitialHitPoints = HitPoints = wallInfo.HitPoints;
            FireHitPoints = wallInfo.FireHitPoints;
        }

        public override Vector3 Pos3 => pos;
        public override float ItemHeight => height;
        public override float ItemTop => pos.y + height;

        /// <summary>
        /// Keeps the settlement's visual capabilities (roof tiles...) that chose the piece's look.
        /// </summary>
        public void SetCaps(CapabilityList caps)
        {
            this.caps = caps;
        }

        public void AddToSoldierGrid(SoldierGridManager grid)
        {
            soldierGrid = grid;
            grid.AddLargeRectangularItem(GameUtils.ToPos2(pos), this, length, ItemWidth, Facing);
        }

        /// <summary>
        /// Notes the area, from a passable-area mesh's bounds and placement, that troops can walk
        /// through once the piece is destroyed or opened.
        /// </summary>
        public void SetPassableAreaIfDestroyed(Bounds bounds, Vector3 areaPos, Quaternion rot, Vector3 scale)
        {
            hasPassableArea = true;
            passablePos = GameUtils.ToPos2(areaPos + rot * new Vector3(bounds.center.x * scale.x, 0f, bounds.center.z * scale.z));
            passableLength = bounds.size.x * scale.x;
            passableWidth = bounds.size.z * scale.z;
            passableFacing = GameUtils.Vec3ToFacing(rot * Vector3.forward);
        }

        /// <summary>
        /// Takes the passable area off the soldier grid, so troops pass there. A piece with no
        /// passable area is taken off whole.
        /// </summary>
        public void RemovePassableArea()
        {
            if (hasPassableArea)
                soldierGrid.RemoveLargeRectangularItemPart(passablePos, this, passableLength, passableWidth, passableFacing);
            else
                soldierGrid.RemoveLargeRectangularItemPart(GameUtils.ToPos2(pos), this, length, ItemWidth, Facing);
        }

        /// <summary>
        /// Building damage counts only from ammo able to harm a piece of this many hit points
        /// (MaxHPCanDamage), fire damage only on burnable pieces. The piece falls when either hit
        /// point count reaches 0; then true is returned.
        /// </summary>
        internal override bool HitByMissile(ElementController firingElement, ProjectileType ammo, Vector3 hitPosition)
        {
            if (IsDestroyed)
                return false;
            if (Burnable)
                FireHitPoints -= ammo.FireDamage;
            if (ammo.MaxHPCanDamage >= InitialHitPoints)
                HitPoints -= ammo.BuildingDamage;
            if (HitPoints > 0 && FireHitPoints > 0)
                return false;
            IsDestroyed = true;
            RemovePassableArea();
            battle.BuildingOrWallDestroyed(this);
            return true;
        }

        /// <summary>
        /// Explosions harm soldiers only; the missile that exploded has already hit the building.
        /// </summary>
        internal override bool HitByExplosion(ElementController firingElement, ProjectileType ammo, Vector3 explosionPos)
        {
            return false;
        }
    }
}
