/*
 * Uploads a skeleton's skinning palette to a material as separate matrix properties, and only
 * redoes this once the skeleton's matrix generation changes. Init caches the bone count and
 * chooses between two layouts by shader name. The full layout sends up to 32 matrices, while the
 * packed layout sends 15 and folds bones 15 to 19 into their fourth rows. CalculateAndSetWeights
 * fetches the skeleton's matrices and then uploads them.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.Animation;

class SetBoneWeights : MonoBehaviour
{
	public Material targetMaterial;
	public Skeleton skeleton;

	int numSkinnedBones = 0;

	/// <summary>
	/// The generation uploaded last; -1 means nothing has been uploaded yet.
	/// </summary>
	int lastSkinningMatrixVersion = -1;

	/// <summary>
	/// Counts SetWeights calls, so that the first two calls always upload whatever the generation.
	/// </summary>
	int updateCount = 0;

	bool copyFullBoneSet = false;

	public void Init(Skeleton sk, Material mat)
	{
		targetMaterial = mat;
		skeleton = sk;
		numSkinnedBones = sk.CoreSkeleton.NumSkinnedBones;
		lastSkinningMatrixVersion = -1;
		updateCount = 0;
		// Only an exact match on this shader name selects the full layout.
		copyFullBoneSet = mat.shader.name == "Soldiers/Soldier Skinned32 MultiPart";
	}
	void OnWillRenderObject()
	{
	}

	// Call this once during initialization, to make sure, DrawMesh* finds the required weights
	// before the next redering pass
	public void CalculateAndSetWeights()
	{
		skeleton.GetSkinningMatrices();
		// Clears the remembered generation so that SetWeights treats any generation other than -1
		// as new.
		lastSkinningMatrixVersion = -1 ;
		SetWeights();
	}


	public void SetWeights()
	{
		// updateCount reads 0 and then 1 on the first two calls, so a skip can only happen from
		// the third call on, and only when the generation is unchanged.
		if (updateCount++ > 1 && lastSkinningMatrixVersion == skeleton.skinningMatrixGeneration) return;
		lastSkinningMatrixVersion = skeleton.skinningMatrixGeneration;

		// The writes below change this shared buffer in place, because Matrix4x4 array elements
		// are modified directly.
		Matrix4x4[] pal = skeleton.skinningPaletteBuffer;

		// If we copy all bones, as set by the special shader, setting and copying directly makes only sense, if
		// there are no duplicates.
		// THis was already checked and this material uses the special shader (see Init)

		if (!copyFullBoneSet)
		{
			// Now add the missing lines if required/suitable
			if (numSkinnedBones > 15)
			{
				// Each extra bone's rows 0..2 go into row 3 of three lower matrices. Bone 15 goes
				// into 12, 13 and 14, bone 16 into 9..11, and so on down to bone 19 into 0..2, so
				// up to 20 bones fit in 15 properties.
				pal[12].SetRow(3, pal[15].GetRow(0));
				pal[13].SetRow(3, pal[15].GetRow(1));
				pal[14].SetRow(3, pal[15].GetRow(2));
			}
			if (numSkinnedBones > 16)
			{
				pal[9].SetRow(3, pal[16].GetRow(0));
				pal[10].SetRow(3, pal[16].GetRow(1));
				pal[11].SetRow(3, pal[16].GetRow(2));
			}
			if (numSkinnedBones > 17)
			{
				pal[6].SetRow(3, pal[17].GetRow(0));
				pal[7].SetRow(3, pal[17].GetRow(1));
				pal[8].SetRow(3, pal[17].GetRow(2));
			}
			if (numSkinnedBones > 18)
			{
				pal[3].SetRow(3, pal[18].GetRow(0));
				pal[4].SetRow(3, pal[18].GetRow(1));
				pal[5].SetRow(3, pal[18].GetRow(2));

				pal[0].SetRow(3, pal[19].GetRow(0));
				pal[1].SetRow(3, pal[19].GetRow(1));
				pal[2].SetRow(3, pal[19].GetRow(2));
			}
		}

		// Both layouts send the first fifteen matrices.
		targetMaterial.SetMatrix("_BoneMatrix0", pal[0]);
		targetMaterial.SetMatrix("_BoneMatrix1", pal[1]);
		targetMaterial.SetMatrix("_BoneMatrix2", pal[2]);
		targetMaterial.SetMatrix("_BoneMatrix3", pal[3]);
		targetMaterial.SetMatrix("_BoneMatrix4", pal[4]);
		targetMaterial.SetMatrix("_BoneMatrix5", pal[5]);
		targetMaterial.SetMatrix("_BoneMatrix6", pal[6]);
		targetMaterial.SetMatrix("_BoneMatrix7", pal[7]);
		targetMaterial.SetMatrix("_BoneMatrix8", pal[8]);
		targetMaterial.SetMatrix("_BoneMatrix9", pal[9]);
		targetMaterial.SetMatrix("_BoneMatrix10", pal[10]);
		targetMaterial.SetMatrix("_BoneMatrix11", pal[11]);
		targetMaterial.SetMatrix("_BoneMatrix12", pal[12]);
		targetMaterial.SetMatrix("_BoneMatrix13", pal[13]);
		targetMaterial.SetMatrix("_BoneMatrix14", pal[14]);


		if (copyFullBoneSet)
		{
			targetMaterial.SetMatrix("_BoneMatrix15", pal[15]);
			targetMaterial.SetMatrix("_BoneMatrix16", pal[16]);
			targetMaterial.SetMatrix("_BoneMatrix17", pal[17]);
			targetMaterial.SetMatrix("_BoneMatrix18", pal[18]);
			targetMaterial.SetMatrix("_BoneMatrix19", pal[19]);
			targetMaterial.SetMatrix("_BoneMatrix20", pal[20]);
			targetMaterial.SetMatrix("_BoneMatrix21", pal[21]);
			targetMaterial.SetMatrix("_BoneMatrix22", pal[22]);
			targetMaterial.SetMatrix("_BoneMatrix23", pal[23]);
			targetMaterial.SetMatrix("_BoneMatrix24", pal[24]);
			targetMaterial.SetMatrix("_BoneMatrix25", pal[25]);
			targetMaterial.SetMatrix("_BoneMatrix26", pal[26]);
			targetMaterial.SetMatrix("_BoneMatrix27", pal[27]);
			// Matrices 28..31 are sent only when there are more than 28 bones. The buffer must
			// still hold at least 28 matrices for the lines above.
			if (numSkinnedBones > 28)
			{
				targetMaterial.SetMatrix("_BoneMatrix28", pal[28]);
				targetMaterial.SetMatrix("_BoneMatrix29", pal[29]);
				targetMaterial.SetMatrix("_BoneMatrix30", pal[30]);
				targetMaterial.SetMatrix("_BoneMatrix31", pal[31]);
			}
		}
	}

	//=================================================================================================================
	//
	// Helper methods
	//
	//=================================================================================================================

	private void CopyRow0ToRow3(Matrix4x4 mTarget, Matrix4x4 mSource)
	{
		mTarget.m30 = mSource.m00;
		mTarget.m31 = mSource.m01;
		mTarget.m32 = mSource.m02;
		mTarget.m33 = mSource.m03;
	}
	private void CopyRow1ToRow3(Matrix4x4 mTarget, Matrix4x4 mSource)
	{
		mTarget.m30 = mSource.m10;
		mTarget.m31 = mSource.m11;
		mTarget.m32 = mSource.m12;
		mTarget.m33 = mSource.m13;
	}
	private void CopyRow2ToRow3(Matrix4x4 mTarget, Matrix4x4 mSource)
	{
		mTarget.m30 = mSource.m20;
		mTarget.m31 = mSource.m21;
		mTarget.m32 = mSource.m22;
		mTarget.m33 = mSource.m23;
	}
} // class
