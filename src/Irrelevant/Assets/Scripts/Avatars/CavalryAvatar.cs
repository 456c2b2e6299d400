/*
 * Represents one mounted soldier either as a slot in a shared sprite stack or as two models, a
 * mount and a rider, and moves it between those two forms. Allocate runs Initialize, which starts
 * in sprite mode with the default configs and looping idle poses. ConvertToModel takes two
 * objects, mount first, builds their skeletons and restarts the stored animations. RevertToSprite
 * writes position, facing and sprite animation back into the stack and gives both models back.
 * Animations, configs, Pos and Facing are kept in either mode so that each switch can restore
 * them, and in model mode PostAnimationUpdate must run after skeletal animation to seat the rider
 * on the mount.
 */
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars
{
    internal class CavalryAvatar : AvatarBase
    {
        private Transform riderTransform;    // Beware - doesn't refer to a GameObject if IsSprite
        private Transform mountTransform;    // Beware - doesn't refer to a GameObject if IsSprite
        private GameObject riderObject = null;   // only valid if !IsSprite
        private GameObject mountObject = null;   // only valid if !IsSprite
        /// <summary>
        /// Skeletons are set only by ConvertToModel; PostAnimationUpdate and the model branches
        /// read them, so those need model mode.
        /// </summary>
        private Skeleton riderSkeleton;
        private Skeleton mountSkeleton;
        /// <summary>
        /// Last requested animations and their modes are kept even while a sprite, so
        /// ConvertToModel can restart them on the new skeletons.
        /// </summary>
        private CoreAnimation CurrentMountAnim;
        private CoreAnimation CurrentRiderAnim;
        private Skeleton.AnimMode riderAnimMode;
        private Skeleton.AnimMode mountAnimMode;
        /// <summary>
        /// Kept in both modes: RevertToSprite copies it back into the stack, and ConvertToModel
        /// checks it for Die.
        /// </summary>
        private AnimSet.SpriteAnim CurrentSpriteAnim;
        private int variation;

        /// <summary>
        /// Negated model-space position of the rider's attach bone, set in ConvertToModel; adding
        /// it, rotated, to the mount bone's position puts the attach bone onto that mount bone.
        /// </summary>
        private Vector3 riderOffset;
        /// <summary>
        /// Both model indices are -1 whenever the avatar is a sprite.
        /// </summary>
        private short riderIndex;  // model index
        private short mountIndex;  // model index

        /// <summary>
        /// Cast to byte from Element.Soldier.TargetBoneIndex, then used to index the mount
        /// skeleton's bones in PostAnimationUpdate.
        /// </summary>
        private byte riderPosBoneIndex;  // mount bone the rider is attached to
        private ProceduralAnimationControllerBase ProceduralAnimation;

        /// <summary>
        /// Private, so instances come only from Allocate, which always runs Initialize before
        /// returning.
        /// </summary>
        private CavalryAvatar()
        {
        }

        public static CavalryAvatar Allocate(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex, int spritePage, UnitType.Element el, int variation)
        {
            CavalryAvatar ca = new CavalryAvatar();
            ca.Initialize(ssh, spriteIndex, spritePage, el, variation);
            return ca;
        }

        /// <summary>
        /// Expects ab to be a CavalryAvatar: the as-cast yields null for any other avatar, and the
        /// call on it then throws.
        /// </summary>
        public static void Release(AvatarBase ab, UnitType ut, int elementIndex, int colorIndex)
        {
            CavalryAvatar ca = ab as CavalryAvatar;
            ca.Released(ut, elementIndex, colorIndex);
        }

        public SoldierModel.Configuration RiderConfig { get; private set; }
        public SoldierModel.Configuration MountConfig { get; private set; }
        /// <summary>
        /// In sprite mode only the configs are stored; ConvertToModel later passes them to
        /// SetModelToSoldierModel. The material checks compare against the current properties, so
        /// they must run before the assignments below.
        /// </summary>
        public void SetConfig(SoldierModel.Configuration newMountConfig, SoldierModel.Configuration newRiderConfig)
        {
            if (!IsSprite)
            {
                // only update material and default configs if new config is used for the first time
                if (Element.Soldier.Model.ConfigChangeRequiresMaterialUpdate(this.RiderConfig, newRiderConfig))
                {
                    SoldierModelManager.UpdateMaterial(riderObject, Element.Soldier.Model, variation, spriteStack.colorIndex, newRiderConfig);
                }
                if (Element.Soldier.Model.ConfigChangeRequiresMaterialUpdate(this.MountConfig, newMountConfig))
                {
                    SoldierModelManager.UpdateMaterial(mountObject, Element.Mount.Model, variation, spriteStack.colorIndex, newMountConfig);
                }
            }
            this.RiderConfig = newRiderConfig;
            this.MountConfig = newMountConfig;
        }

        /// <summary>
        /// Pos is stored in every mode so ConvertToModel and RevertToSprite can reapply it. In
        /// model mode only the mount transform moves; the rider follows in PostAnimationUpdate.
        /// </summary>
        public override void SetPosition(Vector3 newPos)
        {
            this.Pos = newPos;
            if (IsSprite)
            {
                spriteStack.positions[spriteIndex] = newPos;
            }
            else if (mountObject != null)
            {
                mountTransform.position = newPos;
            }
            if (ParticleEffect != null)
            {
                ParticleEffect.transform.position = newPos;
            }
        }

        /// <summary>
        /// Both models get the same yaw about the vertical axis, unlike SetPosition, which moves
        /// only the mount.
        /// </summary>
        public override void SetFacing(float f)
        {
            if (IsSprite)
            {
                spriteStack.facing[spriteIndex] = f;
            }
            else if (mountObject != null)
            {
                Quaternion tfRot = mountTransform.rotation = riderTransform.rotation = Quaternion.Euler(0, f, 0);
            }
            this.Facing = f;
            if (ParticleEffect != null)
            {
                ParticleEffect.transform.rotation = Quaternion.AngleAxis(f, Vector3.up);
            }
        }

        /// <summary>
        /// Writing frame 0 restarts the sprite animation; in model mode the value is only stored
        /// for RevertToSprite and the death check in ConvertToModel.
        /// </summary>
        public override void SetSpriteAnimation(AnimSet.SpriteAnim spAnim)
        {
            this.CurrentSpriteAnim = spAnim;
            if (IsSprite)
            {
                spriteStack.anims[spriteIndex] = (byte)spAnim;
                spriteStack.frames[spriteIndex] = 0;
            }
        }

        /// <summary>
        /// A null action leaves that part's animation and mode unchanged: with mountAction set and
        /// riderAction null, only the mount changes. Both parts share one mode. As a sprite the
        /// request is only recorded, and it starts playing once ConvertToModel runs.
        /// </summary>
        public void PlayAnimation(CoreAnimation mountAction, CoreAnimation riderAction, Skeleton.AnimMode mode)
        {
            if (mountAction != null)
            {
                CurrentMountAnim = mountAction;
                mountAnimMode = mode;
            }
            if (riderAction != null)
            {
                CurrentRiderAnim = riderAction;
                riderAnimMode = mode;
            }
            if (!IsSprite)
            {
                if (mountAction != null)
                {
                    mountSkeleton.StartAnimation(mountAction, mode);
                }
                if (riderAction != null)
                {
                    riderSkeleton.StartAnimation(riderAction, mode);
                }
            }
        }

        /// <summary>
        /// Matches the two entries ConvertToModel reads: mount at index 0, rider at index 1.
        /// </summary>
        public override int NumModelsRequired()
        {
            return 2;
        }

        public override void ConvertToModel(GameObject obj, int lod, short idx)
        {
        }

        public override void ConvertToModel(GameObject[] objects, int lod, short[] modelIndices)
        {
            // IsSprite is cleared first so the SetPosition and SetFacing calls below take the
            // model branch; the mount is set up before the rider because the rider is claimed with
            // mountIndex and placed from mount bones.
            IsSprite = false;
            int colorIndex = spriteStack.colorIndex;

            mountIndex = modelIndices[0];
            mountObject = objects[0];
            mountTransform = mountObject.transform;
            SoldierModel modelDescription = Element.Mount.Model;
            mountSkeleton = SoldierModelManager.SetModelToSoldierModel(mountObject, lod, modelDescription, variation, colorIndex, MountConfig);
            // The mount is claimed with -1; the rider is claimed below with mountIndex.
            SoldierModelManager.AvatarClaimsModel(this, lod, mountIndex, -1);

            riderPosBoneIndex = (byte)Element.Soldier.TargetBoneIndex;

            riderIndex = modelIndices[1];
            riderObject = objects[1];
            riderTransform = riderObject.transform;
            modelDescription = Element.Soldier.Model;
            riderSkeleton = SoldierModelManager.SetModelToSoldierModel(riderObject, lod, modelDescription, variation, colorIndex, RiderConfig);
            SoldierModelManager.AvatarClaimsModel(this, lod, riderIndex, mountIndex);

            int attachBone = Element.Soldier.AttachBoneIndex;
            // Example: an attach bone at (0,1,0) in the rider's model space gives riderOffset
            // (0,-1,0), lowering the rider so that bone meets the mount's target bone.
            riderOffset = -riderSkeleton.ModelSpaceBoneTranslations[attachBone];

            riderSkeleton.StartProceduralAnimation(ProceduralAnimation);

            // updating model resets (repositions) it, so reset these
            spriteStack.DisableAfterNextUpdate(spriteIndex);
            SetPosition(Pos);
            SetFacing(Facing);

            // prevent right-click killed soldiers from skipping their death animation,
            // BVHAnimator doesn't like when an animation is replaced with the same one
            if (CurrentSpriteAnim == AnimSet.SpriteAnim.Die)
            {
                mountSkeleton.StartAnimation(CurrentMountAnim, Skeleton.AnimMode.FinalFrame);
                riderSkeleton.StartAnimation(CurrentRiderAnim, Skeleton.AnimMode.FinalFrame);
            }
            else
            {
                mountSkeleton.StartAnimation(CurrentMountAnim, mountAnimMode);
                riderSkeleton.StartAnimation(CurrentRiderAnim, riderAnimMode);
            }
        }

        /// <summary>
        /// Works on the mount and rider model indices, which are -1 as a sprite, so it is
        /// meaningful only in model mode; the mount is updated before the rider.
        /// </summary>
        public override void ChangeModelLOD(int newLevel)
        {
            SoldierModel modelDescription = Element.Mount.Model;
            SoldierModelManager.SetMeshTolLODLevel(mountIndex, modelDescription, newLevel, variation);
            SoldierModelManager.AvatarChangeModelLODLevel(newLevel, mountIndex);

            modelDescription = Element.Soldier.Model;
            SoldierModelManager.SetMeshTolLODLevel(riderIndex, modelDescription, newLevel, variation);
            SoldierModelManager.AvatarChangeModelLODLevel(newLevel, riderIndex);
        }

        public override void RevertToSprite()
        {
            // Sprite state is written into the stack before the models are released, so the stack
            // carries the current animation, position and facing in the same frame.
            if (this.IsSprite)
            {
                Debugging.MyDebug.Error("Soldiers", "Revert to sprite called on cavalry avatar that is already a sprite");
                return;
            }
            // note that a model flattening process requires the heading to be supplied by the sprite in the same frame
            spriteStack.anims[spriteIndex] = (byte)CurrentSpriteAnim;
            spriteStack.frames[spriteIndex] = 0;
            spriteStack.positions[spriteIndex] = Pos;
            spriteStack.facing[spriteIndex] = Facing;
            SoldierModelManager.AvatarReleaseModel(mountIndex);
            SoldierModelManager.AvatarReleaseModel(riderIndex);
            mountObject = riderObject = null;
            // Reset to -1 so GetModelIndices reports no models once the avatar is a sprite again.
            mountIndex = riderIndex = -1;
            this.IsSprite = true;
        }

        /// <summary>
        /// Returns a new array on each call, mount first and rider second, the same order
        /// ConvertToModel takes; both entries are -1 in sprite mode.
        /// </summary>
        public override short[] GetModelIndices()
        {
            short[] retVal = new short[2];
            retVal[0] = mountIndex;
            retVal[1] = riderIndex;
            return retVal;
        }

        public override void PostAnimationUpdate()
        {
            // manually reposition rider so his feet stay on the mount's back
            Vector3 riderPos = mountSkeleton.ModelSpaceBoneTranslations[riderPosBoneIndex];
            riderPos = mountTransform.rotation * riderPos;
            // Example: a saddle bone at (0,1.5,0) facing 90 degrees rotates to (0,1.5,0), then
            // gets Pos plus the rotated, negated rider attach-bone offset added.
            riderTransform.position = riderPos + Pos + mountTransform.rotation * riderOffset;
        }

        internal override void PositionProjectile(ProjectileAvatar pa, int actorIndex)
        {
            // As a sprite the projectile is placed at Pos and its rotation is left as it was. As a
            // model, the bone named by Element.Projectile.AttachBoneName is looked up on every
            // call, and its model-space position and rotation are turned into world space with the
            // rider's rotation and position.
            if (IsSprite)
            {
                pa.SetPosition(Pos);
            }
            else
            {
                string boneName = Element.Projectile.AttachBoneName;
                int index = riderSkeleton.CoreSkeleton.GetBoneIndex(boneName);
                Vector3 bonePos = riderSkeleton.ModelSpaceBoneTranslations[index];
                bonePos = riderTransform.rotation * bonePos;
                bonePos = bonePos + riderTransform.position;
                pa.SetPosition(bonePos);

                Quaternion boneRot = riderSkeleton.ModelSpaceBoneRotations[index];
                boneRot = riderTransform.rotation * boneRot;
                pa.SetRotation(boneRot);
            }
        }

        public void SetProceduralAnimController(ProceduralAnimationControllerBase procAnim)
        {
            // The controller is stored so ConvertToModel can start it on a new rider skeleton; a
            // null controller is stored but not started here.
            this.ProceduralAnimation = procAnim;
            if (!IsSprite && procAnim != null)
            {
                riderSkeleton.StartProceduralAnimation(procAnim);
            }
        }

        #region helper functions

        private void Initialize(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex, int spritePage, UnitType.Element el, int variation)
        {
            // Puts the avatar into sprite mode with no models, registers its page with the stack,
            // and seeds rider and mount with the idle poses of their default configs in Loop mode,
            // which ConvertToModel replays if nothing else is played first.
            this.IsSprite = true;
            riderObject = mountObject = null;   // only valid when !IsSprite
            mountIndex = riderIndex = -1;
            this.spriteStack = ssh;
            this.spriteIndex = spriteIndex;
            this.spritePage = spritePage;
            this.Element = el;
            this.variation = variation;
            ssh.SetPage(spriteIndex, spritePage);
            MountConfig = el.Mount.Model.DefaultConfig;
            RiderConfig = el.Soldier.Model.DefaultConfig;
            this.CurrentRiderAnim = Element.Soldier.GetAnimSet(RiderConfig).IdlePose;
            this.CurrentMountAnim = Element.Mount.GetAnimSet(MountConfig).IdlePose;
            this.riderAnimMode = this.mountAnimMode = Skeleton.AnimMode.Loop;
        }

        private void Released(UnitType ut, int elementIndex, int colorIndex)
        {
            // return sprite and models
            if (spritePage != 0)
            {
                SoldierSpriteManager.ReduceSpritePageUse(spritePage, 1);
            }
            else
            {
                SoldierSpriteManager.CancelRequest(ut, elementIndex, colorIndex, 1);
            }
            if (mountObject != null)
            {
                SoldierModelManager.AvatarReleaseModel(mountIndex);
                SoldierModelManager.AvatarReleaseModel(riderIndex);                
            }
            riderObject = mountObject = null;
            mountIndex = riderIndex = -1;
        }

        #endregion
    }
}
