/*
 * Spins the object at a constant Euler speed in degrees per second. It keeps its own running
 * angles instead of reading the transform each frame, and BeginRotate seeds those angles and
 * enables the component.
 */
using UnityEngine;

public class ObjectRotation : MonoBehaviour {
	[SerializeField] bool m_playOnAwake = true;
	[SerializeField] Vector3 m_rotationSpeed = Vector3.zero;
	Vector3 m_eulerAngles = Vector3.zero;

	void Awake() {
		if (m_playOnAwake) {
			BeginRotate(transform.eulerAngles);
		} else {
			enabled = false;
		}
	}

	public void BeginRotate() {
		BeginRotate(transform.eulerAngles);
	}

	public void BeginRotate(Vector3 startAngles) {
		m_eulerAngles = startAngles;
		this.gameObject.transform.rotation = Quaternion.Euler(m_eulerAngles);
		enabled = true;
	}

	void Update() {
		// The angles grow without wrapping; Quaternion.Euler accepts any value, e.g. a speed of
		// (0, 90, 0) gives y = 180 after 2 seconds.
		m_eulerAngles += m_rotationSpeed * Time.deltaTime;
		this.gameObject.transform.rotation = Quaternion.Euler(m_eulerAngles);
	}
}
