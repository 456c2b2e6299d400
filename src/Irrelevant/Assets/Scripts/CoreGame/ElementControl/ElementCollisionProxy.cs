/*
 * Stands in for an element in collision queries: explosion and missile hits are passed to the
 * element, and position and height are read from it. The top is the item height plus the ground
 * height.
 */
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl {
	public class ElementCollisionProxy : CollidableItem {
		private readonly ElementController element;
		public Vector2 proxyPosition;
		public ElementCollisionProxy (ElementController el) {
			this.element = el;
        }
		internal override bool HitByExplosion(ElementController FiringElement, ProjectileType Ammo, Vector3 exPos) {
			return this.element.HitByExplosion(FiringElement, Ammo, exPos);
		}
		internal override bool HitByMissile(ElementController FiringElement, ProjectileType Ammo, Vector3 oldPos)  {
			return this.element.HitByMissile(FiringElement, Ammo, oldPos);
		}
		public override Vector3 Pos3 => element.Pos3;
		public override float ItemHeight => element.ItemHeight;
		public override float ItemTop => element.ItemHeight + element.GroundHeight;
		public override bool IsElement => true;
		public override bool IsElementProxy => true;
		public override ElementController GetElement() {
			return this.element;
		}
	}
}
