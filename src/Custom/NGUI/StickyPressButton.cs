using UnityEngine;

namespace Custom.NGUI {
	/// <summary>
	/// Custom UIButton that will remain pressed until the pressstate is changed via SetPressed.
	/// </summary>
	public class StickyPressButton : UIButton {

		/// <summary>
		/// Set on press and cleared only through SetPressed(false).
		/// </summary>
		private bool stickyPressed;

		public void SetPressed(bool newState) {
			stickyPressed = newState;
			if (newState) {
				// set the button to pressed
				SetState(UIButtonColor.State.Pressed, false);
			}
			else if (UICamera.hoveredObject == this.gameObject) {
				// This button was pressed and pointer 
				// is still over it: highlight it
				SetState(UIButtonColor.State.Hover, false);
			}
			else {
				// This button is was pressed but pointer is
				// is no longer over it: back to normal
				SetState(UIButtonColor.State.Normal, false);
			}
		}

		// note that we don't call the singular OnPressed
		protected override void OnPress(bool isPressed) {
			// A release is ignored so the button keeps its Pressed state.
			if (!isPressed) // we're continuously holding ot pressed stateby setting isPressed to true
				return;
			stickyPressed = true;
			base.OnPress(isPressed);
		}

		protected override void OnHover(bool isOver) {
			// While stuck, hover and drag-out are ignored so they cannot change the Pressed
			// colour.
			if (!stickyPressed)
				base.OnHover(isOver);
		}

		protected override void OnDragOut() {
			if (!stickyPressed)
				base.OnDragOut();
		}

		protected override void OnDragOver() {
			base.OnDragOver();
		}

	} // StickyPressButton

}
