/*
 * Turns the camera's distance from a reference object's transform into a fade direction. It
 * returns -1 when the camera is closer than fadeOutDistance, 1 when farther than fadeInDistance,
 * and 0 in between or when no reference is set. Squared distances are kept in step by the setters,
 * so no square root is needed.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Effects {
	public class DistanceFadeCondition : IFadeCondition {
		Transform m_transform;
		float m_fadeInDistance;
		float m_fadeOutDistance;
		float m_fadeInDistanceSquared;
		float m_fadeOutDistanceSquared;

		public float fadeInDistance {
			get { return m_fadeInDistance; }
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

		public GameObject referenceObject {
			set {
				if (null != value) {
					m_transform = value.transform;
				}
			}
		}

		public int Check(Vector3 cameraPos) {
			if (null == m_transform) {
				return 0;
			}

			float cameraSqrDist = (cameraPos - m_transform.position).sqrMagnitude;
			int fade = 0;

			// The fade-out test comes first, so if fadeInDistance is less than fadeOutDistance,
			// close distances still return -1.
			if (cameraSqrDist < m_fadeOutDistanceSquared) {
				fade = -1;
			} else if (cameraSqrDist > m_fadeInDistanceSquared) {
				fade = 1;
			}

			return fade;
		}
	}
}
