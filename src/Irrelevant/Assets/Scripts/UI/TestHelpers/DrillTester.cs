namespace Irrelevant.Assets.Scripts.UI.TestHelpers
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;

	using Irrelevant.Assets.Scripts.CoreGame;
	using Irrelevant.Assets.Scripts.Data_Management;
	using Irrelevant.Assets.Scripts.Terrain;
	using Irrelevant.Assets.Scripts.UI.Markers;

	using UnityEngine;

	using CoreGame;
	using CoreGame.Players;
	using CoreGame.UnitControl;

	/// <summary>
	/// Unit selection and action UI and controller.
	/// </summary>
	class DrillTester : EditorBase
	{
		/// <summary>
		/// Set by Open and cleared by Close; Update ignores all map input while this is false.
		/// </summary>
		public static bool Active = false;
		private static DrillTester instance = null;

		/// <summary>
		/// True while waiting for the user to release the mouse after a selection.
		/// </summary>
		private bool waitForRelease;

		/// <summary>
		/// The current action.
		/// </summary>
		UnitAction selectedAction;

		/// <summary>
		/// Unit Stack currently selected, or null if there is none.
		/// </summary>
		UnitStack selectedStack;

		private Vector2 paletteViewVector = new Vector2 (0f, 0f);

		#region public methods
		/// <summary>
		/// Open and reset the UI.
		/// </summary>
		public static void Open ()
		{
			// The component is created once and reused, so reopening only re-runs Init on the same
			// instance.
			if (instance == null) {
				GameObject edObj = GetEditorObject ();
				instance = edObj.AddComponent<DrillTester> ();
			}
			instance.Init ();
			Active = true;
			EnterEditor ();
		}

		public static void Close ()
		{
			Active = false;
			// Must run before ExitEditor so the GUI areas registered in InitUIAreas are released
			// against this instance.
			InputManager.ReleaseAllUnityGUIAreas (instance);
			InputManager.UnregisterAll (instance);
			ExitEditor ();
		}

		public void Init ()
		{
			// Reset runs before InitUIAreas; the DoFileMenu and DoActionMenu lookups by index 0
			// and 1 rely on the rects being added in that order.
			Reset ();
			paletteViewVector = new Vector2 (0f, 0f);

			InitUIAreas ();

			selectedStack = null;
			waitForRelease = false;
		}
		#endregion

		private void OnGUI ()
		{
			if (dialogOpen || !Active)
				return;

			SetGuiStyles ();

			DoFileMenu ();

			DoActionMenu ();
		}

		private void Update ()
		{
			if (!Active)
				return;

			// Get mouse location and convert it to screen space
			Camera cam = Camera.main;

			// This is the held state, not a press edge, so a click would repeat every frame while
			// the button is down; waitForRelease stops that.
			bool mouseClicked = Input.GetMouseButton (0);
			Vector3 pos = Input.mousePosition;
			Vector3 guiPoint = pos;
			// Input.mousePosition has its origin at the bottom left and GUI rects at the top left,
			// so y is flipped before testing uiAreas.
			guiPoint.y = Screen.height - guiPoint.y;

			// See if the clikc is on a UI point
			foreach (Rect r in uiAreas) {
				if (r.Contains (guiPoint)) {
					mouseClicked = false;
				}
			}

			if (dialogOpen)
				mouseClicked = false;

			// Input stays suppressed until the button is actually released, and only then are both
			// flags cleared.
			if (skipNextInput || waitForRelease) {
				mouseClicked = false;

				if (!Input.GetMouseButton (0)) {
					skipNextInput = waitForRelease = false;
				}
			}

			Ray ray = cam.ScreenPointToRay (pos);
			if (mouseClicked) {
				Vector3 intersect = SMap.Current.GetRayIntersection (ray);
				Vector3 hitPoint = new Vector3 (intersect.x, intersect.y, intersect.z);
				SPos hitSquare = SMap.WorldToSquare (hitPoint.x, hitPoint.z);

				// A click on an empty square sets the selection to null without clearing the
				// markers of the previous selection.
				selectedStack = UnitStack.GetStackAt (hitSquare);
				if (selectedStack != null) {

					MarkerManager.HideAllHexMarkers ();
					MarkerManager.ShowHexMarker (hitSquare, MarkerManager.MarkerStyle.Selection);
				}
				// Set even when nothing was hit, so one press selects at most once.
				waitForRelease = true;
			}
		}

		private void InitUIAreas ()
		{
			int x = 10;
			int y = 140;
			int offset = 20;

			int width = 130;
			int numButtons = 1;
			// With one button: 32 + 25 + 0 = 57 pixels tall, which leaves room for the 30-pixel
			// header and the 25-pixel button in DoFileMenu.
			int height = 32 + 25 * numButtons + 5 * (numButtons - 1);

			// File Action UI 
			Rect fileActionBox = new Rect (x, y, width, height);
			uiAreas.Add (fileActionBox);
			y += height + 10;

			// Unit Selection Palette
			height = 120;
			// The palette fills what is left of the screen below the file box, minus 120 and two
			// 20-pixel margins; on a short screen the result can be zero or negative.
			height = Screen.height - y - height - offset * 2;		// shrink to stay on screen
			Rect unitPaletteBox = new Rect (x, y, 260, height);
			uiAreas.Add (unitPaletteBox);
			y += height + offset;

			foreach (Rect r in uiAreas) {
				InputManager.RegisterUnityGUIArea (this, r);
			}
		}

		private void DoFileMenu ()
		{
			Rect box = this.uiAreas [0];

			GUI.Box (box, TextManager.Translate ("File Actions"));
			GUI.BeginGroup (box);

			Rect r = new Rect (5, 30, 120, 25);
			if (GUI.Button (r, TextManager.Translate ("Exit Editor"))) {
				Close ();
			}

			GUI.EndGroup ();
		}

		private void DoActionMenu ()
		{
			Rect box = this.uiAreas [1];
			float columnWidth = box.width - 10f;

			GUI.Box (box, string.Empty);

			int numActions = 54;
			int whichSelectedButton = (int)selectedAction;

			// Room for 54 rows of 40 pixels with 1-pixel gaps: 54 * 40 + 53 = 2213 pixels of
			// scroll height.
			int actionListHeight = (numActions * 40 + (numActions - 1) * 1);

			Rect scrollBox = new Rect (box.x + 5f, box.y + 2f, box.width - 10f, box.height - 4f);
			Rect viewer = new Rect (0f, 0f, columnWidth, actionListHeight);

			paletteViewVector = GUI.BeginScrollView (scrollBox, paletteViewVector, viewer);
			int y = 0;

			// Only the first 11 action values get buttons, so the scroll area is taller than its
			// content.
			for (int which = 0; which < 11; which++) {
				Rect r = new Rect (0, y, columnWidth, 40);
				GUIStyle gs = which == whichSelectedButton ? selectedButtonStyle : normalButtonStyle;
				if (GUI.Button (r, ((UnitAction)which).ToString (), gs)) {
					selectedAction = (UnitAction)which;
					OrderAction (selectedAction);
				}
				// Row height 40 plus the 1-pixel gap used in actionListHeight.
				y += 41;
			}
			GUI.EndScrollView ();

		}

		private void OrderAction (UnitAction ac)
		{
			// Ignored when no stack is selected.
			if (selectedStack == null)
				return;

			// Each unit advances one map square, turns about, halts where it stands, reforms in
			// place or, in a battle, routs to the stack's retreat point, the battle told first as
			// GameUnit.CheckMorale does (GameUnit.Flee needs the stack's battle). The other actions
			// need a target unit or a pivot, which the tester does not choose.
			foreach (GameUnit gu in selectedStack.Units) {
				Vector2 pos = gu.WorldPos2;
				float facing = gu.Facing;
				if (ac == UnitAction.Advance)
					pos += GameUtils.FacingToVec2 (facing) * 64f;
				else if (ac == UnitAction.Turn180)
					facing += 180f;
				else if (ac == UnitAction.Idle)
					pos += GameUtils.FacingToVec2 (facing) * 0.5f;	// half a unit ahead halts without turning, as BattleUnit.StopMoving
				else {
					if (ac == UnitAction.FormUp)
						gu.ReformAt (new GameUnit.Position (pos, facing));
					else if (ac == UnitAction.Flee && selectedStack.CurrentBattle != null) {
						selectedStack.CurrentBattle.NotifyUnitRoutedOrDestroyed (gu);
						gu.Flee ();
					}
					continue;
				}
				gu.SetDestination (new GameUnit.Position (pos, facing));
			}
		}

	}
}
