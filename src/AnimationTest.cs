using System;
using System.IO;
using UnityEngine;
using System.Runtime.Serialization.Formatters.Binary;
using Irrelevant.Assets.Scripts.Animation;

/// <summary>
/// Test procedures for the newly ported Irrelevant skeleton/animation system.
/// </summary>
public class AnimationTest : MonoBehaviour
{
	private CoreSkeleton coreSkel;
	private Skeleton skel;
	private GameObject[] boneParts;

	/// <summary>
	/// Loads a hard-wired file and produces a Skeleton and corresponding object tree
	/// </summary>
	private void Start()
	{
		// Resource path of the skeleton prefab, relative to a Resources folder and without
		// extension, as Resources.Load requires.
		string res = "Soldiers/Unit_EBA_Nobles1A/Exports/Unit_EBA_Nobles1A";

		GameObject skeletonRoot = Resources.Load(res) as GameObject;
		if (skeletonRoot == null)
		{
			Debug.LogError("Unable to load skeleton prototype object " + res);
			return;
		}
		Debug.Log("Processeing skeleton " + skeletonRoot.name);

		// Instantiate it and work from the instance, as we need to destroy it after 
		//	we generate our own copy of items.
		GameObject objRoot = Instantiate(skeletonRoot) as GameObject;
		// The instance is reset to the origin with no rotation. Bone parts later take model-space
		// values directly as world transforms, so the test only lines up at the origin.
		objRoot.transform.position = Vector4.zero;
		objRoot.transform.rotation = Quaternion.identity;

		// Built from the instance but named after the prototype, whose name lacks the "(Clone)"
		// suffix Instantiate adds.
		coreSkel = CoreSkeleton.CreateFromUnityObject(skeletonRoot.name, objRoot);

		// Fixed buffer of 32 transforms handed to the Skeleton. It is not sized from the
		// skeleton's bone count.
		Matrix4x4[] modelSpaceTransforms = new Matrix4x4[32];

		skel = new Skeleton(coreSkel, modelSpaceTransforms);

		// Test anim
		LoadTestAnims(skel);

		MeshRenderer[] srcRenderers = objRoot.GetComponentsInChildren<MeshRenderer>();
		// One part per MeshRenderer, in GetComponentsInChildren order. UpdateBonePartsFromSkel
		// uses the same index into the skeleton's bone arrays, so this order must match bone
		// order.
		boneParts = new GameObject[srcRenderers.Length];

		int i = 0;
		foreach (MeshRenderer render in srcRenderers)
		{
			GameObject part = new GameObject();
			part.name = render.name;
			part.transform.position = render.gameObject.transform.position;
			part.transform.rotation = render.gameObject.transform.rotation;
			MeshFilter mf = part.AddComponent<MeshFilter>();
			// Each renderer needs a MeshFilter on the same object. Mesh and material are shared,
			// not copied, so the parts outlive the destroyed instance.
			mf.sharedMesh = render.GetComponent<MeshFilter>().sharedMesh;
			MeshRenderer mr = part.AddComponent<MeshRenderer>();
			mr.sharedMaterial = render.sharedMaterial;

			boneParts[i++] = part;
		}

		// Destroy the temporary instance
		Destroy(objRoot);
	}


	/// <summary>
	/// Loads testing animation from a resource
	/// </summary>
	/// <param name="skel">Skeleton for testing</param>
	private void LoadTestAnims(Skeleton skel)
	{
		MemoryStream stream = null;
		AnimationManager.AnimPak pakImport = null;

		const string res = "Animations/Test_Set_Pak";
		try
		{
			// Loading from a resource
			TextAsset objTextAsset = Resources.Load(res) as TextAsset;
			// A missing resource leaves objTextAsset null. The exception this throws is caught
			// below and logged.
			var bytes = objTextAsset.bytes;

			stream = new MemoryStream(bytes);

			// Deserialize into lists of objects
			BinaryFormatter bf = new BinaryFormatter();

			pakImport = (AnimationManager.AnimPak)bf.Deserialize(stream);
			stream.Close();

		}
		catch (Exception ex)
		{
			if (stream != null)
				stream.Close();

			// On any failure no animation is started, and the skeleton keeps its bind state.
			Debug.LogError("Exception loading anim pak " + res + "\n" + ex);
			return;
		}

		// start one for testing
		skel.StartAnimation(pakImport.Animations[5]);
	}


	/// <summary>
	/// Adds test animations to the skeleton (hand coded).
	/// </summary>
	/// <param name="skel"></param>
	private void AddTestAnims(Skeleton skel)
	{
		// Produce a simple animation
		CoreAnimation anim = new CoreAnimation("Test Anim", skel.CoreSkeleton.Name);

		// Five keys 2.5 s apart, each turning 90 degrees about Z. The 360 key equals the 0 key, so
		// a 10 s loop closes without a jump.
		Quaternion[] keyQ1 = {
							Quaternion.Euler(0, 0, 0),
							Quaternion.Euler(0, 0, 90),
							Quaternion.Euler(0, 0, 180),
							Quaternion.Euler(0, 0, 270),
							Quaternion.Euler(0, 0, 360),												
							};

		float[] timings1 = {	0.0f,
							2.5f,
							5.0f,
							7.5f,
							10.0f
							};

		string targetName = "bone_torso";   
		int targetIndex = Array.FindIndex(skel.CoreSkeleton.Bones, x => x.Name == targetName);
		if (-1 == targetIndex)
		{
			Debug.LogError("Unable to find bone " + targetName);
		}
		anim.AddRotationTrack(timings1, keyQ1, targetName, targetIndex);

		// next anim
		Quaternion[] keyQ2 = {
							Quaternion.Euler(0, 0, 0),
							Quaternion.Euler(0, 45, 0),
							Quaternion.Euler(0, 0, 0),
							Quaternion.Euler(0, 45, 0),
							Quaternion.Euler(0, 0, 0),
							Quaternion.Euler(0, 45, 0),
							Quaternion.Euler(0, 0, 0)
							};

		float[] timings2 = {	0.0f,
							1.7f,
							3.33f,
							5.0f,
							6.7f,
							8.33f,
							10.0f
							};
		targetName = "bone_head";
		targetIndex = Array.FindIndex(skel.CoreSkeleton.Bones, x => x.Name == targetName);
		if (-1 == targetIndex)
		{
			Debug.LogError("Unable to find bone " + targetName);
		}
		anim.AddRotationTrack(timings2, keyQ2, targetName, targetIndex);

		// next anim
		Quaternion[] keyQ3 = {
							Quaternion.Euler(0, 0, 0),
							Quaternion.Euler(-90, 0, 0),
							Quaternion.Euler(0, 0, 0),
							Quaternion.Euler(-90, 0, 0),
							Quaternion.Euler(0, 0, 0)
							};

		float[] timings3 = {	0.0f,
							2.5f,
							5.0f,
							7.5f,
							10.0f
							};
		targetName = "bone_Relbow";
		targetIndex = Array.FindIndex(skel.CoreSkeleton.Bones, x => x.Name == targetName);
		if (-1 == targetIndex)
		{
			Debug.LogError("Unable to find bone " + targetName);
		}
		anim.AddRotationTrack(timings3, keyQ3, targetName, targetIndex);


		skel.StartAnimation(anim);
	}


	/// <summary>
	/// Update the skeleton and animation system
	/// </summary>
	void Update()
	{
		// generate model space transforms
		skel.UpdateAndApplyAnimations(Time.deltaTime);

		// Order matters: animations advance first, then model-space transforms are rebuilt from
		// them, then the parts copy the result.
		skel.SetAllModelSpaceTransforms();

		UpdateBonePartsFromSkel();

	}

	void UpdateBonePartsFromSkel()
	{
		for (int i = 0; i < boneParts.Length; i++)
		{
			// Part i takes bone i, so boneParts must never hold more entries than the skeleton has
			// bones.
			Quaternion rot = skel.ModelSpaceBoneRotations[i];
			Vector3 trans = skel.ModelSpaceBoneTranslations[i];

			boneParts[i].transform.rotation = rot;
			boneParts[i].transform.position = trans;
		}
	}

}
