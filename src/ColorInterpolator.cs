/*
 * Tweens the renderer material's color from one color to another over a given time.
 * BeginInterpolate sets up the tween and enables the component, Update advances it, and onTweenEnd
 * fires once when it finishes and the component turns itself off.
 */
using UnityEngine;
using System;

public class ColorInterpolator : MonoBehaviour {
	Material m_material;
	Color m_from = Color.white;
	Color m_to = Color.white;
	float m_tweenTime;
	float m_time;

	public Action onTweenEnd {
		get;
		set;
	}

	void Awake() {
		enabled = false;
	}

	void OnEnable() {
		if (null == m_material) {
			Debug.LogWarning(gameObject + " - [ColorInterpolator]: m_material is null.");
			enabled = false;
		}

		// When the component is enabled without BeginInterpolate, m_tweenTime is still 0, so this
		// check turns it off.
		if (Mathf.Approximately(m_tweenTime, 0)) {
			Debug.LogWarning(gameObject + " - [ColorInterpolator]: m_tweenTime is 0.");
			enabled = false;
		}

		if (m_time >= m_tweenTime) {
			Debug.LogWarning(gameObject + " - [ColorInterpolator]: script was forcibly enabled " +
								"without calling BeginInterpolate function.");
			enabled = false;
		}
	}

	public void BeginInterpolate(Color _from, Color _to, float _tweenTime) {
		// With no renderer, the previous m_material is kept; if that is null, OnEnable disables
		// the component again.
		if (null != renderer) {
			m_material = renderer.material;
		}

		this.m_from = _from;
		this.m_to = _to;
		this.m_tweenTime = _tweenTime;
		m_time = 0;

		enabled = true;
	}

	void Update() {
		m_time += Time.deltaTime;
		float lerp = m_time / m_tweenTime;
		// On the last frame lerp passes 1, and Color.Lerp clamps it, so the color lands exactly on
		// m_to.
		m_material.color = Color.Lerp(m_from, m_to, lerp);

		if (lerp >= 1f) {
			enabled = false;

			if (null != onTweenEnd) {
				onTweenEnd();
			}
		}
	}
}
