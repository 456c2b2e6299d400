/*
 * Debug display that copies the per-patch debug colours, centred, into a 64x64 texture every frame
 * and draws it stretched to 512x512 on screen. The colour array is reallocated only when the patch
 * grid's size changes.
 */
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

class VisualizeMapPatches : MonoBehaviour
{
	private Texture2D tex;
	private int w = -1;
	private int h = -1;
	private Color[] colorArray;

	public void Start()
	{
		tex = new Texture2D(64, 64, TextureFormat.ARGB32, false);
	}

	public void Update()
	{
		if (w != MapPatch.patchesWide || h != MapPatch.patchesDeep)
		{
			w = MapPatch.patchesWide;
			h = MapPatch.patchesDeep;
			colorArray = new Color[MapPatch.patchesWide * MapPatch.patchesDeep];
		}

		MapPatch.GetDebugColorArray(colorArray);

		// Centring offset: a 40-wide grid in a 64-pixel texture starts at x 12.
		var x = (tex.width - MapPatch.patchesWide)/2;
		var y = (tex.height - MapPatch.patchesDeep) / 2;
		tex.SetPixels(x, y, MapPatch.patchesWide, MapPatch.patchesDeep, colorArray);
		tex.Apply(false);
	}

	public void OnGUI()
	{
		GUI.DrawTexture(new Rect(20, 244, 512, 512), tex, ScaleMode.StretchToFill, false);
	}
}
