/*
 * Represents one soldier that is drawn either as a slot in a shared sprite stack or as its own
 * skinned model, and switches between the two. Allocate starts it as a sprite. ConvertToModel and
 * RevertToSprite then toggle the form, and Release frees the sprite page or pending request and
 * any claimed model. Position, facing and the current sprite and model animations are cached on
 * every change, whatever the form, so the other form can be restored with the same pose. Setters
 * write to the sprite stack arrays at spriteIndex while in sprite form, and to the model's
 * transform or skeleton otherwise.
 */
namespace Irrelevant.Assets.Scripts.Avatars
{
    class SoldierAvatar : AvatarBase
    {
        UnityEngine.Transform goTransform;
        UnityEngine.GameObject gameObject;
        /// <summary>
        /// Index of the claimed model in SoldierModelManager, or -1 while a sprite.
        /// </summary>
        short modelIndex;
        /// <summary>
        /// Model variation passed to SoldierModelManager and used to pick LOD meshes.
        /// </summary>
        int variation;

        Irrelevant.Assets.Scripts.Animation.Skeleton soldierSkeleton;
        Irrelevant.Assets.Scripts.Animation.CoreAnimation CurrentAnim; // can change while wearing a model, so has to be available when reverting to sprite
        /// <summary>
        /// Playback mode kept with CurrentAnim so a model conversion can restart it.
        /// </summary>
        Irrelevant.Assets.Scripts.Animation.Skeleton.AnimMode AnimMode;
        Irrelevant.Assets.Scripts.Animation.AnimSet.SpriteAnim CurrentSpriteAnim; // can change while wearing a model, so has to be available when reverting to sprite

        private SoldierAvatar()
        {
        }

        /// <summary>
        /// Callers build avatars only through this factory; the constructor is private.
        /// </summary>
        public static SoldierAvatar Allocate(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex, int spritePage,
            Irrelevant.Assets.Scripts.Models.SoldierModel.Configuration config, Irrelevant.Assets.Scripts.CoreTypes.UnitType.Element el, int variation)
        {
            SoldierAvatar a = new SoldierAvatar();
            a.Initialize(ssh, spriteIndex, spritePage, config, el, variation);
            return a;
        }

        /// <summary>
        /// ab must be a SoldierAvatar, since the cast result is used without a check.
        /// </summary>
        public static void Release(AvatarBase ab, Irrelevant.Assets.Scripts.CoreTypes.UnitType ut, int elementIndex, int colorIndex)
        {
            SoldierAvatar sa = ab as SoldierAvatar;
            sa.Released(ut, elementIndex, colorIndex);
        }

        public Irrelevant.Assets.Scripts.Models.SoldierModel.Configuration Config { get; private set; }

        /// <summary>
        /// If a model avatar needs to change configuration, the new config material must be bound to the model.
        /// </summary>
        public void SetConfig(Irrelevant.Assets.Scripts.Models.SoldierModel.Configuration newConfig)
        {
            // A sprite needs no material rebinding; the new config is simply stored and applied
            // when the avatar turns into a model.
            if (!IsSprite && Element.Soldier.Model.ConfigChangeRequiresMaterialUpdate(Config, newConfig))
            {
                SoldierModelManager.UpdateMaterial(gameObject, Element.Soldier.Model, variation, spriteStack.colorIndex, newConfig);
            }

            Config = newConfig;
        }

        public override void SetPosition(UnityEngine.Vector3 newPos)
        {
            if (IsSprite)
            {
                spriteStack.positions[spriteIndex] = newPos;
            }
            else
            {
                // In model form gameObject can be null, for example after Released, so the
                // transform write is skipped.
                if(null != gameObject)
                    goTransform.position = newPos;
            }

            // Pos is kept in both forms so that ConvertToModel and RevertToSprite can copy it
            // across.
            Pos = newPos;

            if (null != ParticleEffect)
                ParticleEffect.transform.position = newPos;
        }

        public override void SetFacing(float f)
        {
            if (IsSprite)
            {
                spriteStack.facing[spriteIndex] = f;
            }
            else
            {
                if (null != gameObject)
                    goTransform.rotation = UnityEngine.Quaternion.Euler(0, f, 0);
            }

            // Facing is cached for the same reason as Pos.
            Facing = f;

            if (null != ParticleEffect)
                ParticleEffect.transform.rotation = UnityEngine.Quaternion.AngleAxis(f, UnityEngine.Vector3.up);
        }

        public override void SetSpriteAnimation(Irrelevant.Assets.Scripts.Animation.AnimSet.SpriteAnim spAnim)
        {
            CurrentSpriteAnim = spAnim;
            if (IsSprite)
            {
                // Starting at frame 0 makes the new sprite animation play from its start.
                spriteStack.anims[spriteIndex] = (byte)spAnim;
                spriteStack.frames[spriteIndex] = 0;
            }
        }

        public void PlayAnimation(Irrelevant.Assets.Scripts.Animation.CoreAnimation modelAnim, Irrelevant.Assets.Scripts.Animation.Skeleton.AnimMode mode)
        {
            // Cached even in sprite form so that ConvertToModel can start the same animation on
            // the skeleton.
            CurrentAnim = modelAnim;
            AnimMode = mode;

            if (!IsSprite)
            {
                soldierSkeleton.StartAnimation(modelAnim, mode);
            }
        }

        public override int NumModelsRequired()
        {
            return 1;
        }

        /// <summary>
        /// Claims obj as this soldier's model, binds the mesh, colour and config, restarts the
        /// cached animation and copies over the cached position and facing. The sprite is only
        /// disabled after its next update rather than at once.
        /// </summary>
        public override void ConvertToModel(UnityEngine.GameObject obj, int lod, short idx)
        {
            modelIndex = idx;

            
            gameObject = obj;
            goTransform = obj.transform;
            IsSprite = false;

            int colorIndex = spriteStack.colorIndex;
            Irrelevant.Assets.Scripts.Models.SoldierModel model = Element.Soldier.Model;
            soldierSkeleton = SoldierModelManager.SetModelToSoldierModel(gameObject, lod, 
                                                                                            model, variation, colorIndex, Config);

            SoldierModelManager.AvatarClaimsModel(this, lod, modelIndex, -1);


            // A soldier that was showing the death sprite is posed on the last frame of the model
            // animation instead of replaying it.
            if (Irrelevant.Assets.Scripts.Animation.AnimSet.SpriteAnim.Die == CurrentSpriteAnim)
            {
                soldierSkeleton.StartAnimation(CurrentAnim, Irrelevant.Assets.Scripts.Animation.Skeleton.AnimMode.FinalFrame);
            }
            else
            {
                soldierSkeleton.StartAnimation(CurrentAnim, AnimMode);
            }

            goTransform.position = Pos;
            goTransform.rotation = UnityEngine.Quaternion.AngleAxis(Facing, new UnityEngine.Vector3(0, 1, 0));


            spriteStack.DisableAfterNextUpdate(spriteIndex);
        }

        /// <summary>
        /// A soldier uses one model (NumModelsRequired returns 1), so only the first object and
        /// index are used.
        /// </summary>
        public override void ConvertToModel(UnityEngine.GameObject[] objects, int lod, short[] modelIndices)
        {
            Irrelevant.Assets.Scripts.Debugging.MyDebug.Warning("Soldiers", "ConvertToModel Multi called for single model avatar");
            ConvertToModel(objects[0], lod, modelIndices[0]);
        }

        public override void ChangeModelLOD(int newLevel)
        {
            Irrelevant.Assets.Scripts.Models.SoldierModel model = Element.Soldier.Model;
            UnityEngine.GameObject newLOD = model.GetVariation(newLevel, variation);
            // Only the mesh is swapped; the object, materials and skeleton are kept.
            gameObject.GetComponent<UnityEngine.MeshFilter>().sharedMesh = newLOD.GetComponent<UnityEngine.MeshFilter>().sharedMesh;

            SoldierModelManager.AvatarChangeModelLODLevel(newLevel, modelIndex);
        }

        /// <summary>
        /// Restores the sprite slot from the cached animation, position and facing, then hands the
        /// model back to SoldierModelManager.
        /// </summary>
        public override void RevertToSprite()
        {
            if (IsSprite)
            {
                Irrelevant.Assets.Scripts.Debugging.MyDebug.Error("Soldiers", "Revert to sprite called on soldier avatar that is already a sprite");
                return;
            }

            // The sprite animation restarts at frame 0 rather than matching the model's progress.
            spriteStack.anims[spriteIndex] = (byte)CurrentSpriteAnim;
            byte frame = 0;
            spriteStack.frames[spriteIndex] = frame;
            spriteStack.positions[spriteIndex] = Pos;
            spriteStack.facing[spriteIndex] = Facing;

            SoldierModelManager.AvatarReleaseModel(modelIndex);
            gameObject = null;
            modelIndex = -1;
            IsSprite = true;
            
        }

        public override short[] GetModelIndices()
        {
            short[] ret = new short[1];
            ret[0] = modelIndex;
            return ret;
        }

        public UnityEngine.Vector3 GetBonePosition(string boneName)
        {
            int boneIndex = soldierSkeleton.CoreSkeleton.GetBoneIndex(boneName);

            return GetBonePosition(boneIndex);
        }

        /// <summary>
        /// Converts a bone from model space to world space by applying the object's rotation and
        /// then its position, so a bone at model (0, 1, 0) on a soldier at (10, 0, 5) with no
        /// rotation ends up at (10, 1, 5). Valid only in model form, when the skeleton and
        /// transform are set.
        /// </summary>
        public UnityEngine.Vector3 GetBonePosition(int boneIndex)
        {
            UnityEngine.Vector3 position = soldierSkeleton.ModelSpaceBoneTranslations[boneIndex];
            position = goTransform.rotation * position;
            position += goTransform.position;
            return position;
        }

        public UnityEngine.Quaternion GetBoneRotation(string boneName)
        {
            int boneIndex = soldierSkeleton.CoreSkeleton.GetBoneIndex(boneName);

            return GetBoneRotation(boneIndex);
        }

        /// <summary>
        /// Like GetBonePosition, this rotates the model-space bone rotation into world space and
        /// needs model form.
        /// </summary>
        public UnityEngine.Quaternion GetBoneRotation(int boneIndex)
        {
            UnityEngine.Quaternion quat = soldierSkeleton.ModelSpaceBoneRotations[boneIndex];
            quat = goTransform.rotation * quat;
            return quat;
        }

        /// <summary>
        /// A sprite has no bones, so the projectile sits at the soldier's position; a model
        /// attaches it to the element's named bone.
        /// </summary>
        internal override void PositionProjectile(ProjectileAvatar pa, int actorIndex)
        {
            if (IsSprite)
            {
                pa.SetPosition(Pos);
            }
            else
            {
                string boneName = Element.Projectile.AttachBoneName;
                pa.SetPosition(GetBonePosition(boneName));
                pa.SetRotation(GetBoneRotation(boneName));
            }
        }

        /// <summary>
        /// Puts the avatar into sprite form on the given stack slot and page, and sets the idle
        /// pose of the config's animation set as the model animation that ConvertToModel starts
        /// first.
        /// </summary>
        void Initialize(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex, int spritePage,
            Irrelevant.Assets.Scripts.Models.SoldierModel.Configuration config, Irrelevant.Assets.Scripts.CoreTypes.UnitType.Element el, int variation)
        {
            IsSprite = true;
            gameObject = null;
            modelIndex = -1;
            spriteStack = ssh;
            this.spriteIndex = spriteIndex;
            this.spritePage = spritePage;
            Config = config;
            Element = el;
            this.variation = variation;

            ssh.SetPage(spriteIndex, spritePage);

            var asAnimSet = el.Soldier.GetAnimSet(config);
            CurrentAnim = asAnimSet.IdlePose;
            AnimMode = Irrelevant.Assets.Scripts.Animation.Skeleton.AnimMode.Loop;
        }

        void Released(Irrelevant.Assets.Scripts.CoreTypes.UnitType ut, int elementIndex, int colorIndex)
        {
            // A nonzero page means the sprite page is already in use and its count is reduced;
            // page 0 means the sprites are still being requested, so that request is cancelled.
            if (0 != spritePage)
            {
                SoldierSpriteManager.ReduceSpritePageUse(spritePage, 1);
            }
            else
            {
                SoldierSpriteManager.CancelRequest(ut, elementIndex, colorIndex, 1);
            }

            if (null != gameObject)
            {
                SoldierModelManager.AvatarReleaseModel(modelIndex);
            }
            gameObject = null;
            modelIndex = -1;
        }
    }
} // namespace
