/*
 * Test component that spawns a grid of animated soldier models at the clicked ground point from
 * one soldier model at high, medium and low detail. Each in-game click reloads the model's meshes,
 * skeleton and anim set, then places the requested counts of each detail level in rows aligned to
 * the camera. Each copy gets its own Skeleton and an initialised SetBoneWeights component. Every
 * frame after the first click, all skeletons are advanced and weights recomputed. With
 * useGraphicsDrawMesh, the objects are hidden and drawn through Graphics.DrawMesh instead.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

internal class SkinningTest : MonoBehaviour
{
	public string Soldier_Model;
	public string Anim_Name = string.Empty;
	public int NumHighModels = 10;
	public int NumMediumModels;
	public int NumLowModels = 90;

	public float ColumnSpacing = 2;
	public float LineSpacing = 2;
	public float NumPerLine = 20;
	public bool useGraphicsDrawMesh;

	private CoreSkeleton testSkel;
	private AnimSet animSet;

	/// <summary>
	/// These five lists gain one entry per placed model, so the same index refers to the same model
	/// in each.
	/// </summary>
	private List<Skeleton> skeletons = new List<Skeleton>();
	private List<GameObject> models = new List<GameObject>();
	private List<Mesh> modelMeshes = new List<Mesh>();
	private List<Transform> modelTransforms = new List<Transform>();
	private List<Material> modelMaterials = new List<Material>();

	private Mesh highLODMesh;
	private Mesh mediumLODMesh;
	private Mesh lowLODMesh;

	private Material highLODMat;
	private Material mediumLODMat;
	private Material lowLODMat;

	/// <summary>
	/// Shared scratch buffer; its length of 15 also sets how many _BoneMatrix shader property IDs
	/// are looked up.
	/// </summary>
	private static Matrix4x4[] boneMatrices = new Matrix4x4[15];
	private int numPlaced;
	private bool initialized;
	private const int maxToPlace = 999;
	private static int[] propIDs = null;

	void Update()
	{
		if (Input.GetButtonUp("Fire1"))
		{
			if (!GameController.InGame)
				return;
			if (numPlaced >= maxToPlace)
				return;

			var map = SMap.Current;

			Vector3 mousePos = Input.mousePosition;
			var cam = Camera.main;
			Ray ray = cam.ScreenPointToRay(mousePos);
			if (ray.direction.y >= 0)
				return; // never intersects due to pitch
			Vector3 pos = map.GetRayIntersection(ray);
			var square = SMap.WorldToSquare(pos.x, pos.z);
			if (!map.OnMap(square))
				return;
			// Initialize runs once, on the first valid click. InitModels runs on every click, so a
			// changed Soldier_Model takes effect on the next click.
			if (!initialized)
			{
				Initialize();
			}
			if (!InitModels())
				return;
			CreateAndPlaceModels(pos);
			numPlaced++;
		}

		// Skeletons are advanced before weights are computed, so each SetBoneWeights, which was
		// given its skeleton in SetupForAnimation, sees this frame's pose.
		if (initialized)
		{
			foreach(var skeleton in skeletons)
			{
				skeleton.UpdateAndApplyAnimations(Time.deltaTime);
				skeleton.SetAllModelSpaceTransforms();
			}

			foreach (var model in models)
			{
				model.GetComponent<SetBoneWeights>().CalculateAndSetWeights();
			}
			if (useGraphicsDrawMesh)
			{
				DrawMeshesWithGraphics();
			}
		}
	}

	void Initialize()
	{
		LoadTestAnim();
		initialized = true;
	}

	private void LoadTestAnim()
	{
	}

	private bool InitModels()
	{
		var mtype = SoldierModel.FindFromIDExact(Soldier_Model);
		if (mtype == null)
		{
			Debug.LogWarning("Not Found: Soldier Model " + Soldier_Model);
			return false;
		}

		var smodel = mtype.GetVariation(0, 0);
		highLODMesh = smodel.GetComponent<MeshFilter>().sharedMesh;
		highLODMat = smodel.GetComponent<MeshRenderer>().sharedMaterial;

		// Medium and low meshes are loaded only when the model has that many LOD levels; otherwise
		// those fields keep their earlier value, or null if never set.
		if (mtype.NumLODLevels > 1)
		{
			var smodelMed= mtype.GetVariation(1, 0);
			mediumLODMesh = smodelMed.GetComponent<MeshFilter>().sharedMesh;
			mediumLODMat = smodelMed.GetComponent<MeshRenderer>().sharedMaterial;
		}
		if (mtype.NumLODLevels > 2)
		{
			var smodelLow = mtype.GetVariation(2, 0);
			lowLODMesh = smodelLow.GetComponent<MeshFilter>().sharedMesh;
			lowLODMat = smodelLow.GetComponent<MeshRenderer>().sharedMaterial;
		}
		testSkel = mtype.Skeleton;
		animSet = mtype.DefaultAnimSet;
		return true;
	}

	/// <summary>
	/// Places models in lines of NumPerLine along the camera's flattened right axis, stepping one
	/// LineSpacing along its flattened forward axis per new line. counter carries across the three
	/// loops, so detail levels share lines. Example: with NumPerLine 20, 10 high and 90 low, the
	/// first line holds 10 high then 10 low, followed by four full lines of low.
	/// </summary>
	private void CreateAndPlaceModels(Vector3 pos)
	{
		var spawnPos = pos;
		var counter = 0;

		var colDir = Camera.main.transform.right;
		// Zeroing y keeps the grid level on the ground whatever the camera's pitch.
		colDir.y = 0;
		colDir.Normalize();
		colDir *= ColumnSpacing;

		var lineDir = Camera.main.transform.forward;
		lineDir.y = 0;
		lineDir.Normalize();
		lineDir *= LineSpacing;

		var lineStart = spawnPos;
		for (var i = 0; i < NumHighModels; i++)
		{
			var newObj = LodFormationAtMouse.CreateAndPlaceModel(highLODMesh, highLODMat, spawnPos);
			SetupForAnimation(newObj);
			StoreData(newObj);

			counter++;
			if (counter < NumPerLine)
			{
				spawnPos += colDir;
			}
			else
			{
				lineStart += lineDir;
				spawnPos = lineStart;
				counter = 0;
			}
		}

		for (var i = 0; i < NumMediumModels; i++)
		{
			var newObj = LodFormationAtMouse.CreateAndPlaceModel(mediumLODMesh, mediumLODMat, spawnPos);
			SetupForAnimation(newObj);
			StoreData(newObj);

			counter++;
			if (counter < NumPerLine)
			{
				spawnPos += colDir;
			}
			else
			{
				lineStart += lineDir;
				spawnPos = lineStart;
				counter = 0;
			}
		}

		for (var i = 0; i < NumLowModels; i++)
		{
			var newObj = LodFormationAtMouse.CreateAndPlaceModel(lowLODMesh, lowLODMat, spawnPos);
			SetupForAnimation(newObj);
			StoreData(newObj);

			counter++;
			if (counter < NumPerLine)
			{
				spawnPos += colDir;
			}
			else
			{
				lineStart += lineDir;
				spawnPos = lineStart;
				counter = 0;
			}
		}
	}

	void StoreData(GameObject newObj)
	{
		models.Add(newObj);
		modelMeshes.Add(newObj.GetComponent<MeshFilter>().sharedMesh);
		modelMaterials.Add(newObj.GetComponent<MeshRenderer>().sharedMaterial);
		modelTransforms.Add(newObj.transform);

		if (useGraphicsDrawMesh)
		{
			// Hidden so that only DrawMeshesWithGraphics renders it.
			newObj.SetActive(false);
		}
	}

	void SetupForAnimation(GameObject newObj)
	{
		// Each model owns a separate Skeleton with a 32-matrix buffer, so models animate
		// independently.
		var ske = new Skeleton(testSkel, new Matrix4x4[32]);
		skeletons.Add(ske);

		// Anim_Name is tried first as an animation ID. Failing that, it is parsed with spaces
		// removed as an AnimSet.AnimAction name indexing the anim set, so "A B" parses as "AB". An
		// empty name falls back to the set's first animation. A non-empty name that is neither an
		// ID nor an enum member makes Enum.Parse throw.
		var anim = AnimationManager.GetAnimFromID(Anim_Name);
		if (anim != null)
		{
			ske.StartAnimation(anim);
		}
		else
		{
			if (!string.IsNullOrEmpty(Anim_Name))
			{
				var animActName = Anim_Name.Replace(" ", string.Empty);
				var anAction = (AnimSet.AnimAction)System.Enum.Parse(typeof(AnimSet.AnimAction), animActName);
				anim = animSet.Animations[(int)anAction];
			}
			if (anim != null)
			{
				ske.StartAnimation(anim);
			}
			else
			{
				ske.StartAnimation(animSet.Animations[0]);
			}
		}

		var skinMat = newObj.GetComponent<MeshRenderer>().sharedMaterial;
		var weightScript = newObj.GetComponent<SetBoneWeights>();
		weightScript.Init(ske, skinMat);
	}

	/// <summary>
	/// Builds a 10-second test animation for three bones. The torso turns a full circle about z in
	/// 90-degree steps. The head swings between 0 and 85 degrees about y three times. The right
	/// elbow bends to -90 degrees about x twice.
	/// </summary>
	private void CreateTestAnim()
	{
		var testAnim = new CoreAnimation("Test Anim", "Test skel");
		var rots = new[]
		{
			Quaternion.Euler(0f, 0f, 0f),
			Quaternion.Euler(0f, 0f, 90f),
			Quaternion.Euler(0f, 0f, 180f),
			Quaternion.Euler(0f, 0f, 270f),
			Quaternion.Euler(0f, 0f, 360f)
		};
		var times = new[] { 0, 2.5f, 5, 7.5f, 10 };
		var bonename = "bone_torso";
		var boneIndex = 1;
		testAnim.AddRotationTrack(times, rots, bonename, boneIndex);

		rots = new[]
		{
			Quaternion.Euler(0f, 0f, 0f),
			Quaternion.Euler(0f, 85f, 0f),

			Quaternion.Euler(0f, 0f, 0f),
			Quaternion.Euler(0f, 85f, 0f),

			Quaternion.Euler(0f, 0f, 0f),
			Quaternion.Euler(0f, 85f, 0f),

			Quaternion.Euler(0f, 0f, 0f)
		};
		times = new[] { 0, 1.7f, 3.33f, 5, 6.7f, 8.33f, 10 };
		bonename = "bone_head";
		boneIndex = 3;
		testAnim.AddRotationTrack(times, rots, bonename, boneIndex);

		rots = new[]
		{
			Quaternion.Euler(0f, 0f, 0f),
			Quaternion.Euler(-90f, 0f, 0f),

			Quaternion.Euler(0f, 0f, 0f),
			Quaternion.Euler(-90f, 0f, 0f),

			Quaternion.Euler(0f, 0f, 0f)
		};
		times = new[] { 0, 2.5f, 5, 7.5f, 10 };
		bonename = "bone_Relbow";
		boneIndex = 5;
		testAnim.AddRotationTrack(times, rots, bonename, boneIndex);
	}

	/// <summary>
	/// Draws every stored mesh with its material and world matrix on the Default layer for the main
	/// camera, setting each bone matrix property to identity first.
	/// </summary>
	void DrawMeshesWithGraphics()
	{
		var layerIndex = LayerMask.NameToLayer("Default");
		var block = new MaterialPropertyBlock();
		// Shader property IDs are resolved once and cached in static propIDs for all later frames.
		if (propIDs == null)
			SetPropertyIDs(block);
		for (var i = 0; i < skeletons.Count; i++)
		{
			for (var j = 0; j < boneMatrices.Length; j++)
			{
				boneMatrices[j] = Matrix4x4.identity;
			}
			for (var j = 0; j < boneMatrices.Length; j++)
			{
				block.AddMatrix(propIDs[j], boneMatrices[j]);
			}

			var m = modelTransforms[i].localToWorldMatrix;
			Graphics.DrawMesh(modelMeshes[i], m, modelMaterials[i], layerIndex, Camera.main, 0, block);
		}
	}

	/// <summary>
	/// Index i maps to the shader property _BoneMatrix followed by i, from _BoneMatrix0 to
	/// _BoneMatrix14.
	/// </summary>
	private static void SetPropertyIDs(MaterialPropertyBlock propBlock)
	{
		propIDs = new int[boneMatrices.Length];
		for (var i = 0; i < boneMatrices.Length; i++)
		{
			var propName = "_BoneMatrix" + i;
			propIDs[i] = Shader.PropertyToID(propName);
		}
	}
}
