/*
 * Draws a bloom image effect using two quarter-resolution buffers. Shader pass 1 writes the bright
 * parts of the source into buffer B. Pass 2 blurs horizontally from B to A, then vertically from A
 * back to B. Pass 0 combines the source with that bloom and the ramp texture. The buffers are made
 * on enable and destroyed on disable. When they are missing at render time, the frame passes
 * through unchanged and they are created again.
 */
using UnityEngine;

[AddComponentMenu("Image Effects/Combined Bloom And Color Correction (Ramp)"), ExecuteInEditMode]
public class BloomAndColorCorrection : ImageEffectBase {
	[SerializeField] float m_intensity = .7f;
	[SerializeField] float m_threshhold = .75f;
	[SerializeField] float m_blurWidth = 1.0f;
	[SerializeField] bool m_extraBlurry = false;
	[SerializeField] Texture m_textureRamp;

	RenderTexture m_tempRtA;
	RenderTexture m_tempRtB;

	public Texture textureRamp {
		get { return m_textureRamp; }
		set { m_textureRamp = value; }
	}

	public override bool Support() {
		return base.Support() && SystemInfo.supportsRenderTextures;
	}

	protected override void OnEnable() {
		base.OnEnable();

		if (Support()) {
			CreateBuffers();
		}
	}

	protected override void OnDisable() {
		base.OnDisable();

		if (m_tempRtA) {
			DestroyImmediate(m_tempRtA);
			m_tempRtA = null;
		}

		if (m_tempRtB) {
			DestroyImmediate(m_tempRtB);
			m_tempRtB = null;
		}
	}

	void CreateBuffers() {
		// With a zero-size screen no buffers are made; OnRenderImage keeps passing frames through
		// and retries each frame.
		if (Screen.width == 0 || Screen.height == 0) { return; }

		if (!m_tempRtA) {
			// Quarter screen size with no depth buffer, e.g. 1920x1080 gives 480x270.
			m_tempRtA = new RenderTexture(Screen.width / 4, Screen.height / 4, 0);
			// HideAndDontSave keeps the buffer out of the hierarchy and out of saving, so it has
			// to be destroyed explicitly, which OnDisable does.
			m_tempRtA.hideFlags = HideFlags.HideAndDontSave;
		}

		if (!m_tempRtB) {
			m_tempRtB = new RenderTexture(Screen.width / 4, Screen.height / 4, 0);
			m_tempRtB.hideFlags = HideFlags.HideAndDontSave;
		}
	}

	void Blur(float oneOverW, float oneOverH) {
		Vector4 offsetVec = Vector4.zero;

		// Blur
		offsetVec.x = 1.5f * oneOverW;
		offsetVec.y = 0.0f;
		offsetVec.z = -1.5f * oneOverW;
		offsetVec.w = 0.0f;
		// Each blur pass reads taps at ±1.5 and ±0.5 of the scaled texel step, first along x only,
		// then along y only.
		material.SetVector("_OffsetsA", offsetVec);

		offsetVec.x = 0.5f * oneOverW;
		offsetVec.y = 0.0f;
		offsetVec.z = -0.5f * oneOverW;
		offsetVec.w = 0.0f;
		material.SetVector("_OffsetsB", offsetVec);

		Graphics.Blit(m_tempRtB, m_tempRtA, material, 2);

		// Blur
		offsetVec.x = 0.0f;
		offsetVec.y = 1.5f * oneOverH;
		offsetVec.z = 0.0f;
		offsetVec.w = -1.5f * oneOverH;
		material.SetVector("_OffsetsA", offsetVec);

		offsetVec.x = 0.0f;
		offsetVec.y = 0.5f * oneOverH;
		offsetVec.z = 0.0f;
		offsetVec.w = -0.5f * oneOverH;
		material.SetVector("_OffsetsB", offsetVec);

		// The two passes ping-pong between the buffers, so the blurred result always ends in
		// m_tempRtB, where the final pass reads it.
		Graphics.Blit(m_tempRtA, m_tempRtB, material, 2);
	}

	void OnRenderImage(RenderTexture source, RenderTexture destination) {
		if (null == m_tempRtA || null == m_tempRtB) {
			CreateBuffers();
			Graphics.Blit(source, destination);
			return;
		}

		material.SetTexture("_RampTex", m_textureRamp);
		Vector4 threshHold = Vector4.zero;
		threshHold.z = m_threshhold;
		// Intensity is divided by the range above the threshold: the defaults give 0.7 / 0.25 =
		// 2.8.
		threshHold.w = m_intensity / (1.0f - m_threshhold);
		material.SetVector("_Parameter", threshHold);

		// Texel size of the full-resolution source.
		float oneOverW = 1.0f / (source.width * 1f);
		float oneOverH = 1.0f / (source.height * 1f);
		Vector4 offsetVec = Vector4.zero;
		// The bright pass samples four diagonal taps 1.5 texels away.
		offsetVec.x = 1.5f * oneOverW;
		offsetVec.y = 1.5f * oneOverH;
		offsetVec.z = -1.5f * oneOverW;
		offsetVec.w = 1.5f * oneOverH;
		material.SetVector("_OffsetsA", offsetVec);

		offsetVec.x = -1.5f * oneOverW;
		offsetVec.y = -1.5f * oneOverH;
		offsetVec.z = 1.5f * oneOverW;
		offsetVec.w = -1.5f * oneOverH;
		material.SetVector("_OffsetsB", offsetVec);

		Graphics.Blit(source, m_tempRtB, material, 1);

		// The step is scaled by 4 because the buffers are a quarter of the screen size, and then
		// by m_blurWidth.
		oneOverW *= 4f * m_blurWidth;
		oneOverH *= 4f * m_blurWidth;
		Blur(oneOverW, oneOverH);

		// A second blur runs over the already blurred buffer B, widening the bloom further.
		if (m_extraBlurry) {
			Blur(oneOverW, oneOverH);
		}

		material.SetTexture("_Bloom", m_tempRtB);

		Graphics.Blit(source, destination, material, 0);
	}
}
