/*
 * Holds terrain, fog, water and cloud tuning values as inspector fields, which the SaveInSettings
 * attribute stores under the "TG_" prefix. Start sets the static Instance and calls SetAll, and
 * Update calls SetAll every frame. SetAll copies the fade, fog and texture-scale fields into
 * global shader properties, so runtime edits show up on the next frame. The fields from the LOD
 * distances onward are not pushed to shaders; they are only held on the component and saved.
 */
using UnityEngine;

[System.Serializable]
[Irrelevant.Assets.Scripts.Settings.SaveInSettings("TG_")]
public class TerrainGlobalSettings : MonoBehaviour
{
	static public TerrainGlobalSettings Instance = null;

	private const int GEOMETRY_RENDER_QUEUE = 1000;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _detailFadeStart = 15.0f;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _detailFadeDist = 100.0f;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _distanceFadeStart = 300.0f;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _distanceFadeDist = 1000.0f;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _distanceFadeMax = 0.8f;
	/// <summary>
	/// Set through SetGlobalColor in SetAll, not as a float. The shader property name matches this
	/// field's name exactly.
	/// </summary>
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public Color _distanceFadeColor = new Color(0.7f, 0.7f, 1.0f);

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _settlementFadeStart = 500;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _settlementFadeDist = 2000;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _settlementFadeMax = 0.7f;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public Color _settlementFadeColor = new Color(0.7f, 0.7f, 1.0f);

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _waterFadeMax = 0.7f;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public Color _waterFogColor = new Color(0.5f, 0.5f, 0.7f);

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _heightFogStart = 25.0f;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _heightFogRange = 20;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _verticalTextureScale = 0.04f;

	/// <summary>
	/// There are five entries, and the last two are equal (4100). The array is saved as a whole;
	/// SetAll does not send it to shaders.
	/// </summary>
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float[] _MapPatchLODDistances = new float[] { 400, 800, 1600, 4100, 4100 };
    
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float CloudLayerHeight = 100;
    
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public Vector2 CloudScrollRate = new Vector2(0.002f, 0.002f);

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float GrassDensity = 1;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float HeightMapScale = 0.25f;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float WaterLevel = 8f;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float DefaultLandHeight = 10f;

	/// <summary>
	/// The three render queue numbers rise from 980 to 981 to 983. Because Unity draws lower queues
	/// first, the terrain draws before its overlay and the settlement base draws after both. Keep
	/// that order if you change them.
	/// </summary>
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public int TerrainRenderQueue = 980;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public int TerrainOverlayRenderQueue = 981;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public int SettlementBaseRenderQueue = 983;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public int RenderTextureWidth = 800;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public int RenderTextureHeight = 600;

	/// <summary>
	/// There is no duplicate check here. A later instance quietly replaces Instance.
	/// </summary>
	void Start()
	{
		Instance = this;

		SetAll();
	}

	void Update()
	{
		SetAll();
	}

	/// <summary>
	/// Each string must match the property name the shaders declare. A misspelled name sets a
	/// global that no shader reads, and no error is raised.
	/// </summary>
	public void SetAll()
	{
		Shader.SetGlobalFloat("_detailFadeStart", _detailFadeStart);
		Shader.SetGlobalFloat("_detailFadeDist", _detailFadeDist);

		Shader.SetGlobalFloat("_distanceFadeStart", _distanceFadeStart);
		Shader.SetGlobalFloat("_distanceFadeDist", _distanceFadeDist);
		Shader.SetGlobalFloat("_distanceFadeMax", _distanceFadeMax);
		Shader.SetGlobalColor("_distanceFadeColor", _distanceFadeColor);

		Shader.SetGlobalFloat("_settlementFadeStart", _settlementFadeStart);
		Shader.SetGlobalFloat("_settlementFadeDist", _settlementFadeDist);
		Shader.SetGlobalFloat("_settlementFadeMax", _settlementFadeMax);
		Shader.SetGlobalColor("_settlementFadeColor", _settlementFadeColor);

		Shader.SetGlobalFloat("_waterFadeMax", _waterFadeMax);
		Shader.SetGlobalColor("_waterFogColor", _waterFogColor);

		// The height fog start and range are pushed as two separate floats. With the defaults,
		// those are 25 and 20.
		Shader.SetGlobalFloat("_heightFogStart", _heightFogStart);
		Shader.SetGlobalFloat("_heightFogRange", _heightFogRange);

		Shader.SetGlobalFloat("_verticalTextureScale", _verticalTextureScale);
	}

};
