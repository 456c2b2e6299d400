/*
 * Shows a vehicle built from several actor models, one per entry in Element.Actors, that starts as
 * a single sprite slot in a shared sprite stack and can switch to 3D models and back. Allocate
 * sizes every per-actor array. ConvertToModel claims one model per actor, with actor 0 as the root
 * and the rest registered as its children. RevertToSprite writes the current anim, position and
 * facing back into the sprite slot and gives the models up. While models are live, SetPosition and
 * SetFacing move the root, and PostAnimationUpdate re-attaches the other actors to bones of actor
 * 0.
 */
using System;
using System.Linq;

using UnityEngine;

using Irrelevant.Assets.Scripts.Animation;
using static Irrelevant.Assets.Scripts.Animation.AnimSet;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Avatars
{
	/// <summary>
	/// Represents the appearance and animation of a vehicle consisting of multiple attached actor models.
	/// </summary>
	internal class VehicleAvatar : AvatarBase
	{
		private VehicleAvatar()
		{
		}

		/// <summary>
		/// The new avatar always starts as a sprite on the given page, with no models claimed.
		/// </summary>
		public static VehicleAvatar Allocate(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex, int spritePage,
											  UnitType.Element el, int variation, VehicleController vc)
		{
			var avatar = new VehicleAvatar();
			avatar.Initialize(ssh, spriteIndex, spritePage, el, variation, vc);
			return avatar;
		}

		/// <summary>
		/// The avatar must be a VehicleAvatar made by Allocate, because Released is reached through
		/// the cast.
		/// </summary>
		public static void Release(AvatarBase ab, UnitType ut, int elementIndex, int colorIndex)
		{
			var us = ab as VehicleAvatar;
			us.Released(ut, elementIndex, colorIndex);
		}

		/// <summary>
		/// Pos is kept in both modes, so ConvertToModel can reapply it to fresh transforms. Only
		/// actor 0 is moved here; PostAnimationUpdate places the other actors from Pos.
		/// </summary>
		public override void SetPosition(Vector3 newPos)
		{
			Pos = newPos;

			if(IsSprite)
			{
				spriteStack.positions[spriteIndex] = newPos;
			}
			else if(objects[0] != null)
			{
				transforms[0].position = newPos;
			}

			// set the particle effect position too
			if(ParticleEffect != null)
				ParticleEffect.transform.position = newPos;
		}

		/// <summary>
		/// Every actor transform gets the same yaw, so attached actors turn with the root before
		/// PostAnimationUpdate re-places them.
		/// </summary>
		public override void SetFacing(float f)
		{
			if(IsSprite)
			{
				spriteStack.facing[spriteIndex] = f;
			}
			else if(objects[0] != null)
			{
				var rot = Quaternion.Euler(0, f, 0);
				foreach(var t in transforms)
					t.rotation = rot;
			}
			Facing = f;
			
			// set the particle effect rotation too
			if(ParticleEffect != null)
				ParticleEffect.transform.rotation = Quaternion.AngleAxis(f, Vector3.up);
		}

		/// <summary>
		/// The anim is recorded even in model mode, so RevertToSprite can restore it and
		/// ConvertToModel can detect Die. The sprite frame restarts at 0.
		/// </summary>
		public override void SetSpriteAnimation(SpriteAnim spAnim)
		{
			CurrentSpriteAnim = spAnim;

			if(IsSprite)
			{
				spriteStack.anims[spriteIndex] = (byte)spAnim;
				spriteStack.frames[spriteIndex] = 0;
			}
		}

		/// <summary>
		/// The index is an actor index. The call is ignored while the avatar is a sprite.
		/// </summary>
		public void PlayAnimation(int index, CoreAnimation anim, Skeleton.AnimMode mode)
		{
			if(!IsSprite)
				skeletons[index].StartAnimation(anim, mode);
		}

		public override int NumModelsRequired()
		{
			return Element.Actors.Count;
		}

		/// <summary>
		/// Does nothing, because a vehicle needs one model per actor and uses the array overload
		/// below.
		/// </summary>
		public override void ConvertToModel(GameObject obj, int lod, short idx)
		{
		}

		/// <summary>
		/// modelObjects and modelIndices must hold at least one entry per actor, in actor order.
		/// </summary>
		public override void ConvertToModel(GameObject[] modelObjects, int lod, short[] modelIndices)
		{
			IsSprite = false;
			var colorIndex = spriteStack.colorIndex;
			for(int i = 0; i < Element.Actors.Count; ++i)
			{
				indices[i] = modelIndices[i];
				objects[i] = modelObjects[i];
				transforms[i] = objects[i].transform;

				// Set the mesh and retrieve the skeleton so the animation component
				// below can set the pose and animations
				var model = Element.Actors[i].Model;
				// Each actor clamps the LOD to its own model, so a request for LOD 3 on a model
				// with 2 levels uses level 1.
				var mlod = Math.Min(lod, model.NumLODLevels - 1);
				skeletons[i] = SoldierModelManager.SetModelToSoldierModel(objects[i], mlod, model, variation + i, colorIndex, configs[i]);

				// The model manager tracks the avatar-model relationship. Tell it about this one
				short parentModelIndex = (i == 0) ? ((short)-1) : indices[0];
				SoldierModelManager.AvatarClaimsModel(this, lod, indices[i], parentModelIndex);

				// Store the relative offset of this attachment
				if(i != 0)
				{
					// The target bone is looked up on actor 0's skeleton. The offset is the
					// negated model-space position of this actor's own attach bone, so adding it
					// later lines that attach bone up with the target.
					posBoneIndices[i] = (byte)Element.Actors[i].TargetBoneIndex;
					var ai = Element.Actors[i].AttachBoneIndex;
					posOffsets[i] = -skeletons[i].ModelSpaceBoneTranslations[ai];
				}

				// Get the vehicle controller to determine what animation is appropriate
				Skeleton.AnimMode am; float ct;
				var coreAnim = controller.GetCurrentAnimation(i, out am, out ct);

				// A dying vehicle shows the last frame of the clip, and the saved clip time is
				// ignored.
				if(CurrentSpriteAnim == SpriteAnim.Die)
				{
					skeletons[i].StartAnimation(coreAnim, Skeleton.AnimMode.FinalFrame);
				}
				else
				{
					if(coreAnim == null)
						MyDebug.Error("Soldiers", "Null anim found " + Element.UnitType.ID + " El " + Element.Index + " Sprite action " + CurrentSpriteAnim);
					skeletons[i].StartAnimation(coreAnim, am);
					skeletons[i].SetTime(ct);
				}

				if(proceduralAnimControllers != null)
					skeletons[i].StartProceduralAnimation(proceduralAnimControllers[i]);
			}

			// The sprite slot is not hidden at once but after the sprite stack's next update.
			spriteStack.DisableAfterNextUpdate(spriteIndex);

			// Set pos and face after the objects are created
			SetPosition(Pos);
			SetFacing(Facing);
		}

		public override void ChangeModelLOD(int newLevel)
		{
			// Reset each element's model
			for(int i = 0; i < Element.Actors.Count; ++i)
			{
				var model = Element.Actors[i].Model;
				var mlod = Math.Min(newLevel, model.NumLODLevels - 1);
				SoldierModelManager.SetMeshTolLODLevel(indices[i], model, mlod, variation + i);
				// The manager is told the requested level, not the per-actor clamped one.
				SoldierModelManager.AvatarChangeModelLODLevel(newLevel, indices[i]);
			}
		}

		/// <summary>
		/// The frame resets to 0, so a looping sprite anim restarts. Skeletons and transforms are
		/// left in place and are overwritten by the next ConvertToModel.
		/// </summary>
		public override void RevertToSprite()
		{
			if(IsSprite)
			{
				MyDebug.Error("Soldiers", "Revert to sprite called on vehicle avatar that is already a sprite");
				return;
			}

			spriteStack.anims[spriteIndex] = (byte)CurrentSpriteAnim;
			byte frame = 0;
			spriteStack.frames[spriteIndex] = frame;
			spriteStack.positions[spriteIndex] = Pos;
			spriteStack.facing[spriteIndex] = Facing;

			for(int i = 0; i < indices.Length; ++i)
			{
				SoldierModelManager.AvatarReleaseModel(indices[i]);
				indices[i] = -1;
				objects[i] = null;
			}

			IsSprite = true;
		}

		/// <summary>
		/// Returns a copy, so callers cannot change which models this avatar thinks it owns.
		/// </summary>
		public override short[] GetModelIndices()
		{
			var ind = new short[indices.Length];
			System.Array.Copy(indices, ind, indices.Length);
			return ind;
		}

		/// <summary>
		/// Inconsistencies are only logged, and placement below still runs.
		/// </summary>
		public override void PostAnimationUpdate()
		{
			// Report an inconsistent model state
			if(skeletons[0] == null || indices.Length > transforms.Length || indices.Length > posOffsets.Length)
			{
				if(skeletons[0] == null)
					MyDebug.Error("Soldiers", "Vehicle has no skeleton " + Element.UnitType.ID + " " + CurrentSpriteAnim);

				if(indices.Length > transforms.Length || indices.Length > posOffsets.Length)
					MyDebug.Error("Soldiers", "Vehicle indices mismatch " + Element.UnitType.ID + " " + CurrentSpriteAnim);
			}

			// Place secondary attachments- first one is always pos 0
			for(int i = 1; i < indices.Length; ++i)
			{
				// Example: actor 0 has no rotation, the target bone is at (0,2,1), Pos is
				// (10,0,10) and the offset is (0,-1,0). The actor then lands at (10,1,11).
				var trg = skeletons[0].ModelSpaceBoneTranslations[posBoneIndices[i]];
				trg = transforms[0].rotation * trg;
				var off = transforms[i].rotation * posOffsets[i];
				var fpos = trg + Pos + off;

				transforms[i].position = fpos;
			}
		}

		/// <summary>
		/// The config is stored even while the avatar is a sprite, and ConvertToModel passes
		/// configs[i] to the model it sets up. Materials are updated only when a model exists and
		/// the change requires it.
		/// </summary>
		public void SetConfig(int actorIndex, SoldierModel.Configuration newConfig)
		{
			// Deal with materials if config change need it
			if(!IsSprite && Element.Soldier.Model.ConfigChangeRequiresMaterialUpdate(configs[actorIndex], newConfig))
				SoldierModelManager.UpdateMaterial(objects[actorIndex], Element.Actors[actorIndex].Model, variation, spriteStack.colorIndex, newConfig);

			configs[actorIndex] = newConfig;
		}

		/// <summary>
		/// A sprite has no bones, so the projectile takes the avatar position. With models, the
		/// named bone's model-space translation and rotation are turned into world space using that
		/// actor's transform.
		/// </summary>
		internal override void PositionProjectile(ProjectileAvatar pa, int actorIndex)
		{
			if(IsSprite)
			{
				pa.SetPosition(Pos);
			}
			else
			{
				int ai = actorIndex;
				var bone = Element.Projectile.AttachBoneName;
				var idx = skeletons[ai].CoreSkeleton.GetBoneIndex(bone);

				var trans = skeletons[ai].ModelSpaceBoneTranslations[idx];
				trans = transforms[ai].rotation * trans;
				trans = trans + transforms[ai].position;
				pa.SetPosition(trans);

				var rot = skeletons[ai].ModelSpaceBoneRotations[idx];
				rot = transforms[ai].rotation * rot;
				pa.SetRotation(rot);
			}
		}

		/// <summary>
		/// The array is created lazily, one slot per actor. ConvertToModel restarts every stored
		/// controller on each conversion.
		/// </summary>
		public void SetProceduralAnimController(int actorIndex, ProceduralAnimationControllerBase procAnim)
		{
			if(proceduralAnimControllers == null)
				proceduralAnimControllers = new ProceduralAnimationControllerBase[skeletons.Length];

			proceduralAnimControllers[actorIndex] = procAnim;

			if(!IsSprite)
				skeletons[actorIndex].StartProceduralAnimation(procAnim);
		}

		/// <summary>
		/// An index of -1 marks an actor with no claimed model. Configs start at each actor model's
		/// default.
		/// </summary>
		private void Initialize(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex,
		                        int spritePage, UnitType.Element el, int variation, VehicleController vc)
		{
			IsSprite = true;
			this.spriteStack = ssh;
			this.spriteIndex = spriteIndex;
			this.spritePage = spritePage;
			this.Element = el;
			this.variation = variation;
			ssh.SetPage(spriteIndex, spritePage);
			this.controller = vc;

			var numModels = Element.Actors.Count;
			this.objects = new GameObject[numModels];
			this.indices = new short[numModels];
			this.transforms = new Transform[numModels];
			this.skeletons = new Skeleton[numModels];

			this.posOffsets = new Vector3[numModels];
			this.posBoneIndices = new byte[numModels];

			// Init
			for(int i = 0; i < numModels; ++i)
				this.indices[i] = -1;

			// Create defaults for all configs
			this.configs = new SoldierModel.Configuration[numModels];
			for(int i = 0; i < numModels; ++i)
				this.configs[i] = el.Actors[i].Model.DefaultConfig;
		}

		/// <summary>
		/// A sprite page of 0 means the sprite is still only requested, so the request is cancelled
		/// instead of reducing page use. Only actors that hold an object release a model, so after
		/// RevertToSprite none are released again.
		/// </summary>
		private void Released(UnitType ut, int elementIndex, int colorIndex)
		{
			// Release the sprite or cancel the load request
			if(spritePage != 0)
				SoldierSpriteManager.ReduceSpritePageUse(spritePage, 1);
			else
				SoldierSpriteManager.CancelRequest(ut, elementIndex, colorIndex, 1);

			// release the actor models
			for(int i = 0; i < objects.Length; ++i)
			{
				if(objects[i] != null)
				{
					SoldierModelManager.AvatarReleaseModel(indices[i]);
					indices[i] = -1;
					objects[i] = null;
				}
			}
		}

		/// <summary>
		/// These arrays are indexed by actor. Entry 0 of posOffsets and posBoneIndices is never
		/// set, because actor 0 is the root.
		/// </summary>
		private Transform[] transforms;
		// Used for attachments
		private Vector3[] posOffsets;
		private byte[] posBoneIndices;

		private GameObject[] objects;
		private short[] indices;

		private Skeleton[] skeletons;
		private Models.SoldierModel.Configuration[] configs;
		private VehicleController controller;
		private SpriteAnim CurrentSpriteAnim;

		private ProceduralAnimationControllerBase[] proceduralAnimControllers;

		private int variation;
	}
}
