using UnityEngine;

namespace Custom.NGUI {
	/// <summary>
	/// Simple mono behaviour to aid in tinting UI items while their parent item is disabled or whatever
	/// </summary>
	internal class TintOnButtonDisabled : MonoBehaviour {

		private UISprite targetSprite;
		private Color originalColor;
		public Color DisabledColor = Color.gray;

		void Awake() {
			targetSprite = GetComponent<UISprite>();
			if (targetSprite != null) {
				// Captured once in Awake. SetState(true) restores this colour, not any colour set
				// on the sprite later.
				originalColor = targetSprite.color;
			}
		}

		/// <summary>
		/// True means enabled, so the original colour is used. False tints the sprite with
		/// DisabledColor.
		/// </summary>
		public void SetState(bool state) {
			if (targetSprite != null) {
				if (state == true) {
					targetSprite.color = originalColor;
				}
				else {
					targetSprite.color = DisabledColor;
				}
			}
		}

	} // class
}
