using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI {
	[AddComponentMenu("NGUI/UI/Color Tab")]
	internal class UIColorTab : UITabBase {
		
		public UISprite spriteTarget;
		public UILabel labelTarget;
		public Color activeColor = Color.yellow;
		public Color inactiveColor = Color.red;
		public Color hoverColor = Color.white;
		public Color pressedColor = Color.white;
		public Color disabledColor = Color.grey;

		// OETabBase additions

		public string activeSprite;// name of the sprite (if applicable) when the tab is active
		private string defaultSpriteName; // name of the sprite when it's not active
		private UISprite backgroundSprite; // if background is sliced, we use this sprite to change the button's background
		public bool UseHoverColor;
		private bool initialized;

		void OnEnable() {
			// Auto-discovery runs only once, and only when spriteTarget is not assigned in the
			// inspector.
			if (!initialized) {
				if (spriteTarget == null) {
					var sprite = GetComponentsInChildren<UISprite>();
					for (int i = 0; i < sprite.Length; i++) {
						if (sprite[i].type == UIBasicSprite.Type.Simple) {
							// If several Simple sprites exist, the last one found becomes the
							// target.
							spriteTarget = sprite[i];		
						}
						// assume the only other sprite is the background
						else if (sprite[i].type == UIBasicSprite.Type.Sliced) {
							// Set only during auto-discovery. Without it, backgroundSprite stays
							// null and the sprite is never swapped.
							defaultSpriteName = sprite[i].spriteName;
							backgroundSprite = sprite[i];
						}
					}
				}
				if (labelTarget == null) {
					labelTarget = GetComponentInChildren<UILabel>();
				}
				initialized = true;
			}
			// Refreshes on every enable, so state changes made while the tab was inactive are
			// shown.
			UpdateDisplay();
		}

		protected override void UpdateDisplay() {
			Color c;
			string desiredState = defaultSpriteName;
			// Disabled overrides hover and active, and the background returns to its default
			// sprite.
			if (!isEnabled) {
				c = disabledColor;
			}
			else {

				if (UICamera.IsHighlighted(gameObject) && UseHoverColor) {
					c = hoverColor;
				}
				else {
					c = m_Active ? activeColor : inactiveColor;
				}

				// if an activeSprite is set and the tab is active: replace the standard sprite with the active sprite as well
				if (!string.IsNullOrEmpty(activeSprite) && m_Active) {
					desiredState = activeSprite;
				}
			}

			if (spriteTarget != null) {
				spriteTarget.color = c;
			}
			if (labelTarget != null) {
				labelTarget.color = c;
			}

			if (backgroundSprite != null) {
				backgroundSprite.spriteName = desiredState;
			}
		}

		private void OnHover(bool isOver) {
			if (isEnabled) {
				Color c = (isOver && UseHoverColor) ? hoverColor : (m_Active) ? activeColor : inactiveColor;
				if (spriteTarget) {
					spriteTarget.color = c;
				}
				if (labelTarget != null) {
					labelTarget.color = c;
				}
			}
		}

		private void OnPress(bool pressed) {
			if (pressed) {
				if (spriteTarget) {
					spriteTarget.color = pressedColor;
				}
				if (labelTarget != null) {
					labelTarget.color = pressedColor;
				}
			}
			else {
				// On release, the full display is recomputed instead of reverting to a single
				// colour.
				UpdateDisplay();
			}
		}

	}// class
}
