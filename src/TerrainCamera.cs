/*
 * Redirects the main camera into an offscreen texture sized by TerrainGlobalSettings and blits
 * that texture to the screen in OnRenderImage; enabling or disabling the component toggles both
 * the redirection and this object's camera.
 */
using UnityEngine;

public class TerrainCamera : MonoBehaviour
{
	RenderTexture m_targetTexture;

//------------------------------------------------------------------------------
// Functions
//------------------------------------------------------------------------------

	void Start()
	{
		TerrainGlobalSettings tgsInst = TerrainGlobalSettings.Instance;
		if (null == tgsInst)
			tgsInst = (TerrainGlobalSettings)FindObjectOfType(typeof(TerrainGlobalSettings));
		// Created once in Start with a 24-bit depth buffer.
		m_targetTexture = new RenderTexture(tgsInst.RenderTextureWidth, tgsInst.RenderTextureHeight, 24, RenderTextureFormat.ARGB32);
		EnableRenderToTexture(true);
	}

	void OnEnable()
	{
		// OnEnable runs before Start on the first enable, so the texture may not exist yet; Start
		// performs the first enable itself.
		if (null != m_targetTexture)
			EnableRenderToTexture(true);
	}

	void OnDisable()
	{
		EnableRenderToTexture(false);
	}

	void EnableRenderToTexture(bool _enable)
	{
		Camera.main.targetTexture = _enable ? m_targetTexture : null;
		camera.enabled = _enable;
	}

	void OnRenderImage(RenderTexture source, RenderTexture dest)
	{
		if (null != m_targetTexture)
			Graphics.Blit(m_targetTexture, null);
	}
}
