/*
 * Computes procedural bone rotations to be applied on top of animation. Each controller lists bone
 * indices alongside matching current and rest values, and Update refreshes the current values.
 * RotateSpineToFaceTarget twists two spine bones so the upper body turns toward a 2D target,
 * within angle limits and at a capped speed.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame;

namespace Irrelevant.Assets.Scripts.Animation
{
	public abstract class ProceduralAnimationControllerBase
	{
		public abstract void Update(float deltaTime);

		public int[] boneIndices;
		public Quaternion[] boneRotations;
		public Vector3[] boneTranslations;
		public Quaternion[] initialBoneRotations;
		public Vector3[] initialBoneTranslations;
	}

	public class RotateSpineToFaceTarget : ProceduralAnimationControllerBase
	{
		public Vector2 Target;
		public Vector2 Position;
		public float ModelFacing;
		public float AnimFacing;
		public float MinFacing = -180;
		public float MaxFacing = 180;
		public float CurrentRotation = 0;
		public float MaxTurnRate = 180;

		public RotateSpineToFaceTarget(CoreSkeleton skel, Vector2 target, Vector2 pos, float facing)
		{
			Target = target;
			Position = pos;
			ModelFacing = facing;
			boneIndices = new int[2];
			initialBoneRotations = new Quaternion[2];
			boneRotations = new Quaternion[2];
			// The two spine bones share the twist. Their rest rotations are kept so that each
			// update builds from them rather than compounding earlier twists.
			int j = skel.GetBoneIndex("bone_Spine");
			boneIndices[0] = j;
			j = skel.GetBoneIndex("bone_Spine1");
			boneIndices[1] = j;
			for (int i = 0; i < boneIndices.Length; i++)
			{
				int bi = boneIndices[i];
				initialBoneRotations[i] = skel.Bones[bi].Rotation;
				boneRotations[i] = initialBoneRotations[i];
			}
		}

		public override void Update(float deltaTime)
		{
			Vector2 d = Target - Position;
			float f = GameUtils.Vec2ToFacing(d);
			float newRot = f - ModelFacing;
			newRot -= AnimFacing;
			// Wraps the angle into -180..180, clamps it to MinFacing..MaxFacing, then limits its
			// change to MaxTurnRate degrees per second. Example: a target bearing of 100 with
			// ModelFacing 10 and AnimFacing 0 gives 90, and from 0 with deltaTime 0.1 the rotation
			// moves 18.
			if (newRot > 180f)
				newRot -= 360f;
			if (newRot < -180f)
				newRot += 360f;
			if (newRot > MaxFacing)
				newRot = MaxFacing;
			if (newRot < MinFacing)
				newRot = MinFacing;
			float dif = newRot - CurrentRotation;
			float help = MaxTurnRate * deltaTime;
			if (dif > help)
				newRot = CurrentRotation + help;
			else if (dif < -help)
				newRot = CurrentRotation - help;
			CurrentRotation = newRot;
			float sideTilt = CurrentRotation;
			// Each bone gets half the twist about its local z axis, so the two together turn by
			// CurrentRotation; 18 gives 9 per bone.
			float turnStrength = CurrentRotation / 2f;
			Quaternion rot = Quaternion.AngleAxis(turnStrength, Vector3.forward);
			boneRotations[0] = initialBoneRotations[0] * rot;
			boneRotations[1] = initialBoneRotations[1] * rot;
		}
	}
}
