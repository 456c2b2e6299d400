using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>
    /// Anything that takes room on the soldier collision grid: elements, their extra collision
    /// proxies and the pieces of settlement defences. Missiles and explosions report their hits to
    /// it.
    /// </summary>
    public abstract class CollidableItem
    {
        /// <summary>
        /// Compass degrees: 0 is north (+z), 90 is east (+x), as in GameUtils.FacingToVec2.
        /// </summary>
        public float Facing;

        /// <summary>
        /// World position; y is the ground height at the item.
        /// </summary>
        public abstract Vector3 Pos3 { get; }

        public abstract float ItemHeight { get; }

        /// <summary>
        /// World height of the item's top; a missile passing above it misses.
        /// </summary>
        public abstract float ItemTop { get; }

        /// <summary>
        /// True when a soldier stands behind the item, that is when GetElement gives one.
        /// </summary>
        public virtual bool IsElement
        {
            get { return GetElement() != null; }
        }

        public virtual bool IsElementProxy
        {
            get { return false; }
        }

        /// <summary>
        /// The element that takes hits for this item: the item itself for an element, the owner
        /// for a proxy, null for a building.
        /// </summary>
        public virtual ElementController GetElement()
        {
            return this as ElementController;
        }

        /// <summary>
        /// Returns true when the hit killed or destroyed the item.
        /// </summary>
        internal abstract bool HitByMissile(ElementController firingElement, ProjectileType ammo, Vector3 hitPosition);

        internal abstract bool HitByExplosion(ElementController firingElement, ProjectileType ammo, Vector3 explosionPos);
    }
}
