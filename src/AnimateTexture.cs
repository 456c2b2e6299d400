/*
 * Plays a sprite-sheet animation on the renderer's own material by shrinking the main texture to
 * one cell and moving its offset across a grid of frames. Animate(int) works out the grid from the
 * frame size and texture size, shows the first frame and enables the component. Update then steps
 * one frame each time the hold time passes, and stops after the set number of extra passes. The
 * frame setter reads the grid and material that Animate stores, so Animate has to run before frame
 * is set.
 */
using UnityEngine;
using System;

public class AnimateTexture : MonoBehaviour {
	[SerializeField] float m_fps;
	[SerializeField] Vector2 m_frameSize = Vector2.zero;
	[SerializeField] bool m_randomStartFrame = true;
	[SerializeField] bool m_playOnAwake;
	[SerializeField] bool m_firstFrameAtTopLeft;
	[SerializeField] int m_numLoop = -1;

	float m_frameHoldTime;
	float m_time;
	int m_frame;
	int m_numFrameX;
	int m_numFrameY;
	int m_maxFrame;

	Material m_material;
	Texture m_texture;
	Vector2 m_offset = Vector2.zero;
	int m_loopCount;

	public float fps {
		get { return m_fps; }
		set { m_fps = value; }
	}

	public Vector2 frameSize {
		get { return m_frameSize; }
		set { m_frameSize = value; }
	}

	public bool randomStartFrame {
		get { return m_randomStartFrame; }
		set { m_randomStartFrame = value; }
	}

	public bool firstFrameAtTopLeft {
		get { return m_firstFrameAtTopLeft; }
		set { m_firstFrameAtTopLeft = value; }
	}

	public Action onAnimEndCallback {
		get;
		set;
	}

	public int frame {
		get {
			return m_frame;
		}
		set {
			Vector2 offset = Vector2.zero;
			// Example: a 256-wide texture with 64-wide frames gives m_numFrameX 4 and m_offset.x
			// 0.25, so frame 6 is column 2 (x 0.5) and row 1.
			offset.x = value % m_numFrameX * m_offset.x;

			if (m_firstFrameAtTopLeft) {
				// Row 0 sits at the top of the texture, so y counts down from 1; frame 6 above
				// gives 1 - 0.25 - 0.25 = 0.5.
				offset.y = 1f - m_offset.y - ((value / m_numFrameX) * m_offset.y);
			} else {
				offset.y = (value / m_numFrameX) * m_offset.y;
			}

			m_frame = value;
			m_material.mainTextureOffset = offset;
		}
	}

	void Start() {
		if (m_playOnAwake) {
			Animate();
		} else {
			enabled = false;
		}
	}

	public void Animate() {
		Animate(0);

		if (m_randomStartFrame) {
			Neutronium.FastRandom random = new Neutronium.FastRandom((int)Time.realtimeSinceStartup);
			frame = random.Range(m_maxFrame);
		}
	}

	public void Animate(int firstFrame) {
		m_material = renderer.material;
		m_texture = m_material.mainTexture;
		m_frameHoldTime = 1f / m_fps;
		// A frame size of zero on an axis treats that axis as a single cell, and the m_offset for
		// that axis becomes 0.
		m_numFrameX = m_frameSize.x > 0 ? (int)(m_texture.width / m_frameSize.x) : 1;
		m_numFrameY = m_frameSize.y > 0 ? (int)(m_texture.height / m_frameSize.y) : 1;
		m_offset.x = m_frameSize.x / m_texture.width;
		m_offset.y = m_frameSize.y / m_texture.height;
		// This equals m_numFrameY * m_numFrameX, the total number of cells.
		m_maxFrame = ((m_numFrameY - 1) * m_numFrameX) + m_numFrameX;
		m_material.mainTextureScale = new Vector2(1f / m_numFrameX, 1f / m_numFrameY);
		frame = firstFrame;

		m_time = 0;
		m_loopCount = 0;

		enabled = true;
	}

	bool CanAnimate() {
		return null != renderer &&
			null != renderer.material &&
			null != renderer.material.mainTexture &&
			m_fps > 0 &&
			Vector2.zero != m_frameSize &&
			m_maxFrame > 0 &&
			(m_frameSize.x > 0 || m_frameSize.y > 0);
	}

	void Update() {
		// Checked every frame: if the renderer, texture, fps or frame size become invalid, the
		// component turns itself off.
		if (!CanAnimate()) {
			enabled = false;
			return;
		}

		m_time += Time.deltaTime;

		if (m_time >= m_frameHoldTime) {
			// A negative m_numLoop loops forever. With m_numLoop 0, the first time the last frame
			// is reached m_loopCount becomes 1 > 0, so the animation plays once and stops on its
			// last frame.
			if (frame == m_maxFrame - 1 && m_numLoop >= 0) {
				m_loopCount++;

				if (m_loopCount > m_numLoop) {
					this.enabled = false;

					if (null != onAnimEndCallback) {
						onAnimEndCallback();
					}
					return;
				}
			}

			frame = (frame + 1) % m_maxFrame;
			// The timer resets to zero instead of subtracting the hold time, so time left over
			// past the hold is dropped and at most one frame advances per Update.
			m_time = 0;
		}
	}
}
