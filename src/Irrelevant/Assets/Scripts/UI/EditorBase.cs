/*
 * Provides shared support for editor-mode UI components that switch the game between play and
 * editing: shared layout constants, a single lazily found or created holder object, per-instance
 * dialog and input flags, and two button styles. Subclasses call EnterEditor and ExitEditor to
 * change the GameController mode, and each switch also notifies GameWorldController of a
 * fog-of-war change.
 */
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;

// This class takes GameController to Editor mode and back
namespace Irrelevant.Assets.Scripts.UI {
	internal class EditorBase : MonoBehaviour {
		protected const int borderX = 5;
		protected const int borderY = 2;
		protected const int boxHeader = 30;
		protected const int buttonWidth = 120;
		protected const int buttonHeight = 25;
		protected const int vSpacing = 5;
		protected const int hSpacing = 7;
		
		/// <summary>
		/// Static, so one holder object is cached and shared by every instance and subclass.
		/// </summary>
		private static GameObject editorObject = null;
		
		protected bool dialogOpen;
		protected List<Rect> uiAreas = new List<Rect>();
		protected bool skipNextInput;
		protected GUIStyle normalButtonStyle;
		protected GUIStyle selectedButtonStyle;	
		
		public static GameObject GetEditorObject () {
			if (editorObject != null) {
				return editorObject;
			}
			// Reuses a scene object with this name before creating one, so repeated calls do not
			// make duplicates.
			editorObject = GameObject.Find ("Test Scripts");
			if (editorObject == null) {
				editorObject = new GameObject ("Test Scripts");
			}
			return editorObject;		
		}
		
		protected void Reset() {
			dialogOpen  = false;
			skipNextInput = false;
			
		}
		
		/// <summary>
		/// Builds the styles only on the first call, since normalButtonStyle stays non-null
		/// afterwards; it reads GUI.skin, so it belongs inside OnGUI.
		/// </summary>
		protected void SetGuiStyles () {
			if (normalButtonStyle == null) {
				normalButtonStyle = new GUIStyle (GUI.skin.FindStyle("Button"));
				normalButtonStyle.wordWrap = true;
				// Copied from the normal style so the selected style differs only in its red text.
				selectedButtonStyle = new GUIStyle (normalButtonStyle);
				selectedButtonStyle.normal.textColor = Color.red;
			}		
		}

		protected static void EnterEditor() {
			GameController.SetInEditor();
			// Fog of war is refreshed after each mode change in either direction.
			GameWorldController.FogOfWarChanged();
		}
		
		protected static void ExitEditor() {			
			GameController.SetInGame();
			GameWorldController.FogOfWarChanged();
		}
					
	}
}
