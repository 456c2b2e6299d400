/*
 * Holds the soldier sprite shading values as inspector fields, which the SaveInSettings attribute
 * stores under the "SS_" prefix, and copies six of them into global shader properties. Start
 * registers the component as the static Instance and pushes the values once. Update pushes them
 * again every frame, so a value changed at runtime reaches every shader on the next frame.
 */
using UnityEngine;

[System.Serializable]
[Irrelevant.Assets.Scripts.Settings.SaveInSettings("SS_")]
class SoldierGlobalSettings : MonoBehaviour
{
	static public SoldierGlobalSettings Instance = null;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _spriteColorStart = 100;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _spriteColorDist = 200;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _spriteFadeStart = 600;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _spriteFadeDist = 200;

	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _soldierDirLightFactor = 0.55f;
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public float _soldierExtraAmibientLightFactor = 2.5f;

	/// <summary>
	/// SetAll does not send this flag to shaders; it is kept only as a field and a saved setting.
	/// </summary>
	[Irrelevant.Assets.Scripts.Settings.SaveInSettings]
	public bool _rerenderSpritesForCamAngle = true;

	void Start()
	{
		// A second instance only logs an error. It still replaces Instance below, so the last one
		// to start wins.
		if (Instance != null)
		{
			Irrelevant.Assets.Scripts.Debugging.MyDebug.Error("Units", "More than one SoldierGlobalSettings object. There must only be 1");
		}
		Instance = this;

		SetAll();
	}

	void Update()
	{
		SetAll();
	}

	public void SetAll()
	{
		Shader.SetGlobalFloat("_spriteColorStart", _spriteColorStart);
		Shader.SetGlobalFloat("_spriteColorDist", _spriteColorDist);
		Shader.SetGlobalFloat("_spriteFadeStart", _spriteFadeStart);
		Shader.SetGlobalFloat("_spriteFadeDist", _spriteFadeDist);
		Shader.SetGlobalFloat("_soldierDirLightFactor", _soldierDirLightFactor);
		Shader.SetGlobalFloat("_soldierExtraAmibientLightFactor", _soldierExtraAmibientLightFactor);
	}
};
