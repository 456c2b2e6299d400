/*
 * Test component that sets up a disabled orthographic camera rendering SpriteGenLayer onto a
 * 512x512 render texture with a magenta background. OnGUI shows a sprite page from
 * SoldierSpriteManager for inspection. PoseModels samples each sprite model's "Run" clip at a
 * frame and fits it into a 16 by 16 grid of viewport cells, one column per frame and one row per
 * model.
 */
using Irrelevant.Assets.Scripts.Avatars;
using UnityEngine;

class SpriteGenTest : MonoBehaviour
{
	private Camera spriteCamera;
	private RenderTexture spriteRenderTex;
	private GameObject[] spriteModels;
	public int spritePageIndex = -1;

	public void Start()
	{
		spriteCamera = gameObject.AddComponent<Camera>();

		spriteCamera.transform.position = new Vector3(0, 0, 0);
		spriteCamera.transform.rotation = Quaternion.identity;
		spriteCamera.orthographic = true;
		spriteCamera.orthographicSize = 0.5f;
		// Disabled, so Unity does not render this camera automatically each frame.
		spriteCamera.enabled = false;
		spriteCamera.fieldOfView = 20;

		spriteCamera.clearFlags = CameraClearFlags.SolidColor;
		spriteCamera.backgroundColor = Color.magenta;

		spriteCamera.farClipPlane = 100;
		// 16/16 is integer division and yields 1.
		spriteCamera.aspect = 16/16;
		spriteCamera.ResetAspect();

		spriteCamera.cullingMask = 1 << LayerMask.NameToLayer("SpriteGenLayer");
		spriteRenderTex = new UnityEngine.RenderTexture(512, 512, 16);
		spriteCamera.targetTexture = spriteRenderTex;

		spriteCamera.aspect = 16 / 16;
		spriteCamera.ResetAspect();
	}

	public void Update()
	{
	}

	private void PoseModels(int frame, float time)
	{
		for (var i = 0; i < spriteModels.Length; i++)
		{
			spriteModels[i].transform.localScale = Vector3.one;
			var c = spriteModels[i].GetComponent<Animation>();
			c.Play("Run");
			var state = c["Run"];
			// Frame f maps to normalizedTime f/20. Enabling the state, sampling and disabling it
			// again poses the model at that instant without leaving the clip running.
			state.normalizedTime = frame / 20.0f;
			state.enabled = true;
			c.Sample();
			state.enabled = false;

			// The column centre is 0.5/16 plus frame/16, so frame 0 sits at 0.03125 and frame 3 at
			// 0.21875. The row starts at model index / 16.
			SetModelTransformForRenderPosOrtho(spriteModels[i], new Vector2(0.5f/16.0f + frame / 16.0f, i / 16.0f), 1/16.0f);
		}
	}

	public void OnGUI()
	{
		var tex = SoldierSpriteManager.GetTexture(spritePageIndex);
		if (tex != null)
		{
			GUI.Label(new Rect(20, 244, 512, 512), tex);
		}
	}

	/// <summary>
	/// For a perspective camera, finds the depth at which the model spans vpHeight of the viewport.
	/// It measures the model's viewport height at depth 50 and scales 50 by that height over
	/// vpHeight. Example: spanning 0.125 at depth 50 with vpHeight 0.0625 gives depth 100.
	/// </summary>
	Vector3 GetPositionForRenderPos(GameObject gObject, Vector2 renderPos, float vpHeight)
	{
		var fdot = Vector3.Dot(spriteCamera.transform.up, Vector3.up);

		var pointInWS = spriteCamera.ViewportToWorldPoint(new Vector3(renderPos.x, renderPos.y, 50)); // here z = 50 is arbitrary.
		var pointPlusModelHeight = pointInWS;
		pointPlusModelHeight.y += gObject.GetComponent<SkinnedMeshRenderer>().bounds.size.y / fdot;
		var pointPlusModelHeightvp = spriteCamera.WorldToViewportPoint(pointPlusModelHeight);
		var heightDifference = pointPlusModelHeightvp.y - renderPos.y;

		var vpSteps = heightDifference / vpHeight;

		var zNeeded = 50 * vpSteps;

		var newPositionWorld = spriteCamera.ViewportToWorldPoint(new Vector3(renderPos.x, renderPos.y, zNeeded));

		return newPositionWorld;
	}

	/// <summary>
	/// With the camera at the origin and orthographicSize 0.5, viewport 0..1 maps to world
	/// -0.5..0.5, hence the shift. The uniform scale makes the unscaled model height equal
	/// vpHeight: a height of 2 with vpHeight 1/16 gives scale 0.03125.
	/// </summary>
	void SetModelTransformForRenderPosOrtho(GameObject gObject, Vector2 renderPos, float vpHeight)
	{
		var newPosition = new Vector3(renderPos.x - 0.5f, renderPos.y - 0.5f, 50);
		gObject.transform.position = newPosition;

		var pointPlusModelHeight = gObject.GetComponent<SkinnedMeshRenderer>().bounds.size.y;
		pointPlusModelHeight /= gObject.transform.localScale.y; // Checks must be at 1x scale.

		var vpSteps = vpHeight / pointPlusModelHeight;

		gObject.transform.localScale = new Vector3(vpSteps, vpSteps, vpSteps);
	}
}
