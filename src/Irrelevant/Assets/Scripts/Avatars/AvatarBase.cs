/*
 * Base class for an avatar that is drawn either as a sprite or as one or more 3D models at a
 * chosen level of detail. Subclasses implement positioning, facing, sprite animation, projectile
 * placement and switching between sprite and model forms. The base holds the shared position,
 * facing and sprite slot state. It also moves its sprite between pages through the owning stack's
 * material sorter.
 */
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars
{
	public abstract class AvatarBase
	{
		// AnimationData
		public UnitType.Element Element;
		public Vector3 Pos;
		public float Facing;

		// SpriteAvatarData
		public int spriteIndex { get; protected set; }
		public int spritePage { get; protected set; }
		public bool IsSprite;
		protected SoldierSpriteManager.StackSpriteHolder spriteStack;

		public GameObject ParticleEffect;

		// base
		public abstract void SetPosition(Vector3 newPos);
		public abstract void SetFacing(float f);
		public abstract void SetSpriteAnimation(AnimSet.SpriteAnim spAnim);
		public abstract int NumModelsRequired();
		public abstract void ConvertToModel(GameObject obj, int lod, short modelIndex);
		public abstract void ConvertToModel(GameObject[] objects, int lod, short[] modelIndices);
		public abstract void RevertToSprite();
		public abstract void ChangeModelLOD(int newLevel);
		public abstract short[] GetModelIndices();
		internal abstract void PositionProjectile(ProjectileAvatar pa, int actorIndex);

		/// <summary>
		/// Updates the stack's material sorter before recording the new page, so spritePage matches
		/// the sorter's bucket. spriteStack must already be assigned by a subclass.
		/// </summary>
		public void ChangeSpritePage(int newPage)
		{
			this.spriteStack.materialSorter.ChangeBucket((short)this.spriteIndex, (short)newPage);
			this.spritePage = newPage;
		}

		public virtual void PostAnimationUpdate()
		{
		}
	}
}
