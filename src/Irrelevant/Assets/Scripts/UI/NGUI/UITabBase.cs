/*
 * Base for tab components: holds the active flag and ties the enabled state to the object's
 * collider, calling the subclass's UpdateDisplay whenever either one actually changes.
 */
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI {
	abstract class UITabBase : MonoBehaviour {


		protected bool m_Active;

		public bool isEnabled {
			get {
				var col = this.collider;
				// With no collider the tab counts as disabled, and the setter does nothing.
				return col && col.enabled;
			}
			set {
				var col = this.collider;
				if (!col) return;
				if (col.enabled != value) {
					col.enabled = value;
					UpdateDisplay();
				}
			}
		}

		public bool Active {
			get {
				return m_Active;
			}
			set {
				if (value != m_Active) {
					m_Active = value;
					UpdateDisplay();
				}
			}
		}


		protected abstract void UpdateDisplay();

		public void SetLabelText(string s) {
			var labels = GetComponentsInChildren<UILabel>(true);
			if (labels.Length > 0) {
				labels[0].text = s;
			}
			else {
				MyDebug.Warning("UI", "Set label text, no label found " + name);
			}
		}

	} // class
}
