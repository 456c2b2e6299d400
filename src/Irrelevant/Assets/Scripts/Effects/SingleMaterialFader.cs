using System.Collections.Generic;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.Effects {
	public class SingleMaterialFader : IFadable {
		// This is the material with all the maps applied 
		// that we wish to revert back to when we're done modifying
		// its alpha value.
		Material m_defaultMat;

		// Material that is stored for use if we have to remove the gameObject while its
		// fading. We store the material in a global list so other SingleMaterialFaders can
		// use the material instead of creating a new one.
		static List<Material> m_freeMaterials = new List<Material>();
		float m_fadeAmount = 1;
		Color m_defaultColor = Color.white;
		Color m_fadeColor = Color.white;

		public GameObject gameObject {
			get;
			set;
		}

		public Material material {
			set {
				m_defaultMat = value;
				m_defaultColor = m_defaultMat.color;
				gameObject.renderer.sharedMaterial = m_defaultMat;
			}
		}

		public IFadeCondition condition {
			get;
			set;
		}

		public float fadeRate {
			get;
			set;
		}

		public float fadeAmount {
			get { return m_fadeAmount; }
			set {
				// The stored amount is clamped, but the alpha uses the raw value, so it can leave
				// 0 to 1 for one frame.
				m_fadeAmount = Mathf.Clamp01(value);
				m_fadeColor = m_defaultColor;
				m_fadeColor.a = value;

				// Uses renderer.sharedMaterial, so the object's current material is changed
				// directly rather than copied.
				gameObject.renderer.sharedMaterial.color = m_fadeColor;
			}
		}

		public int fadeDirection {
			get;
			set;
		}

		public void UseFadableMaterials(bool toggle) {
			if (toggle) {
				Material mat;

				if (m_freeMaterials.Count > 0) {
					// Takes from the end of the pool so removal does not shift the list.
					int index = m_freeMaterials.Count - 1;
					mat = m_freeMaterials[index];
					m_freeMaterials.RemoveAt(index);
					mat.shader = m_defaultMat.shader;
					mat.CopyPropertiesFromMaterial(m_defaultMat);
				} else {
					mat = new Material(m_defaultMat);
				}

				gameObject.renderer.sharedMaterial = mat;
			} else {
				// The temporary material goes back to the pool for other faders to reuse.
				m_freeMaterials.Add(gameObject.renderer.sharedMaterial);
				gameObject.renderer.sharedMaterial = m_defaultMat;
			}
		}

		public void Destroy() {
			Material mat = gameObject.renderer.sharedMaterial;

			// We can only assume that mat is a unique material that needs to be freed.
			if (mat != m_defaultMat) {
				m_freeMaterials.Add(mat);
			}

			// Must be called before the object goes away, or FadeManager keeps updating a dead
			// fader.
			FadeManager.instance.Remove(this);
		}
	}
}
