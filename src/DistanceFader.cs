/*
 * Fades the object's material alpha out when the main camera comes within fadeOutDistance, and
 * back in when it moves beyond fadeInDistance. The tween itself is run by the ColorInterpolator on
 * the same object. m_fading blocks any new fade until the interpolator's onTweenEnd clears it.
 * Distances are compared as squares, and the setters keep the squared copies in step with the
 * plain values.
 */
using UnityEngine;

[RequireComponent(typeof(ColorInterpolator))]
public class DistanceFader : MonoBehaviour {
	ColorInterpolator m_interpolator;
	Material m_material;
	bool m_fading;
	Transform m_transform;
	Transform m_camTransform;
	float m_fadeInDistanceSquared;
	float m_fadeOutDistanceSquared;

	Color m_defaultColor = Color.white;
	Color m_fadeOutColor = Color.white;
	[SerializeField] float m_fadeInDistance;
	[SerializeField] float m_fadeOutDistance;
	[SerializeField] float m_fadeRate;

	public float fadeInDistance {
		get { return m_fadeInDistance;; }
		set {
			m_fadeInDistance = value;
			m_fadeInDistanceSquared = value * value;
		}
	}

	public float fadeOutDistance {
		get { return m_fadeOutDistance; }
		set {
			m_fadeOutDistance = value;
			m_fadeOutDistanceSquared = value * value;
		}
	}

	public float fadeRate {
		get { return m_fadeRate; }
		set { m_fadeRate = value; }
	}

	public Color defaultColor {
		get { return m_defaultColor; }
		set {
			m_defaultColor = value;
			// The fade-out target is the default color with alpha set to 0.
			m_fadeOutColor = value;
			m_fadeOutColor.a = 0;
		}
	}

	public Camera referenceCamera {
		set {
			if (null != value) {
				m_camTransform = value.transform;
			}
		}
	}

	void Awake() {
		if (null == renderer || null == renderer.material) {
			Debug.LogWarning(gameObject + " - [DistanceFader]: Object doesn't have valid renderer or material.");
			this.enabled = false;
			return;
		}

		m_interpolator = this.gameObject.GetComponent<ColorInterpolator>();
		// This callback is the only thing that clears m_fading, so no fade can start while a tween
		// runs.
		m_interpolator.onTweenEnd = OnFadeFinished;
		m_transform = this.transform;
		m_material = renderer.material;
		m_fadeInDistanceSquared = m_fadeInDistance * m_fadeInDistance;
		m_fadeOutDistanceSquared = m_fadeOutDistance * m_fadeOutDistance;
		// The default color is read from the material once, at Awake.
		defaultColor = m_material.color;
		referenceCamera = Camera.main;
	}

	void OnFadeFinished() {
		m_fading = false;
	}

	void Update() {

		// Are we in the middle of a blend?
		if (m_fading) { return; }

		float sqrDist = (m_camTransform.position - m_transform.position).sqrMagnitude;

		// Is camera close to the transform? If so, fade out.
		if (sqrDist < m_fadeOutDistanceSquared && m_material.color != m_fadeOutColor) {
			m_fading = true;
			// Every fade starts from the full start color, and m_fadeRate is passed as the tween's
			// duration in seconds.
			m_interpolator.BeginInterpolate(m_defaultColor, m_fadeOutColor, m_fadeRate);
		} else if (sqrDist > m_fadeInDistanceSquared && m_material.color != m_defaultColor) {
			m_fading = true;
			m_interpolator.BeginInterpolate(m_fadeOutColor, m_defaultColor, m_fadeRate);
		}
	}
}
