/*
 * Draws a draggable, resizable IMGUI window listing each player of the battle selected in the
 * execution-phase HUD, with a summary line for each unit. The static Open, Close and Toggle
 * methods find or create the "UIObject" GameObject, enable or disable this component on it, and
 * keep the static IsOpen flag in step. OnGUI tracks the resize drag and draws the window.
 * DoMyWindow fills the window, and it is what turns a mouse-down on the corner handle into a
 * resize.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using System.Text;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Debugging
{
	public class BattleDebugWindow : MonoBehaviour
	{
		/// <summary>
		/// Close clears this flag even when no window object exists, so Toggle will then call Open.
		/// </summary>
		public static bool IsOpen = false;

		bool resizingWindow;
		
		Rect windowRect = new Rect(80, 80, 600, 600);

		Vector2 scrollPosition = new Vector2(0f, 0f);
		/// <summary>
		/// Per-action counts, indexed by ElementAction and sized by its Num value. The array is
		/// reused for every unit so no new array is made on each GUI pass.
		/// </summary>
		int[] actionCounts = new int[(int)ElementAction.Num];

		public static void Open()
		{
			GameObject uio = GameObject.Find("UIObject");
			if (uio == null)
			{
				uio = new GameObject("UIObject");
			}

			BattleDebugWindow w = uio.GetComponent<BattleDebugWindow>();
			if (w == null)
			{
				w = uio.AddComponent<BattleDebugWindow>();
			}
			w.enabled = true;
			IsOpen = true;
		}

		public static void Close()
		{
			IsOpen = false;
			GameObject uio = GameObject.Find("UIObject");
			if (uio == null)
				return;
			BattleDebugWindow w = uio.GetComponent<BattleDebugWindow>();
			if (w == null)
				return;
			w.enabled = false;
		}

		public static void Toggle()
		{
			if (IsOpen)
				Close();
			else
				Open();
		}

		// Use this for initialization
		void Start()
		{
			resizingWindow = false;
		}

		// Update is called once per frame
		void Update()
		{
		}

		void OnGUI()
		{
			// to fix a bug I saw, mouse up was not being cleared when released outside of a window
			if (Event.current.rawType == EventType.MouseUp)
			{
				resizingWindow = false;
			}

			if (resizingWindow)
			{
				// While resizing, the bottom-right corner follows the mouse with 10 pixels of
				// slack. With the window at x 80 and the mouse at x 500, the width becomes 430.
				windowRect.width = Event.current.mousePosition.x - windowRect.x + 10f;
				windowRect.height = Event.current.mousePosition.y - windowRect.y + 10f;
			}
			// Window id 0 is fixed, so only one such window can be drawn without clashing ids.
			windowRect = GUI.Window(0, windowRect, DoMyWindow, GetSelectedBattleName());
		}

		void DoMyWindow(int windowID)
		{
			// This is the 20 x 20 handle in the window's own bottom-right corner. Mouse positions
			// inside the window function are window-local, so Contains compares like with like.
			Rect resizer = new Rect(windowRect.width - 20, windowRect.height - 20, 20, 20);

			if (Event.current.type == EventType.MouseDown)
			{
				if (resizer.Contains(Event.current.mousePosition))
				{
					resizingWindow = true;
				}
			}


			GUI.Label(resizer, "∆");

			// The handle and drag strip are drawn before the no-battle return, so the window can
			// still be moved and resized when nothing is selected.
			GUI.DragWindow(new Rect(0, 0, 10000, 20));

			BattleIndicator battle = ExecutionPhaseHUD.SelectedBattle;
			if (battle == null)
				return;
			var inst = battle.Battle;

			GUILayout.BeginVertical();
			GUILayout.Space(20);
			float scrollHeight = windowRect.height - 20f;

			scrollPosition = GUILayout.BeginScrollView(scrollPosition, false, true);
			//for each unit...
			foreach (var p in inst.Players)
			{
				GUILayout.Label(p.Faction.FullName);
				foreach (var bu in inst.OwnBattleUnits(p))
				{
					ShowUnitData(bu);
				}
			}


			GUILayout.EndScrollView();
			GUILayout.EndVertical();
		}

		void ShowUnitData(CoreGame.Battle.Control.BattleUnit bu)
		{
			var u = bu.Unit;
			StringBuilder sb = new StringBuilder(200);
			// Builds the first line as "id type live/existing action", plus "Target" and the
			// target's type when one is set. The second line holds the AI assignment, and the
			// third holds the action counts.
			sb.Append(u.UniqueID).Append(" ");
			sb.Append(u.UnitType.ID).Append(" ");
			sb.Append(u.NumLiveElements).Append("/").Append(u.NumExistingElements).Append(" ");
			sb.Append(u.CurrentAction).Append(" ");
			if (u.TargetUnit != null)
			{
				sb.Append("Target ").Append(u.TargetUnit.UnitType.ID);
			}
            sb.Append("\n");
			if (bu.AssignedTo != null)
			{
                sb.Append("AI: ");
				sb.Append(bu.AssignedTo.ToString());
			}
			else
			{
				sb.Append("Unassigned ");
			}
			sb.Append("\nActions: ");
			ShowElementActions(u, sb);

			GUILayout.Label(sb.ToString());
		}

		void ShowElementActions(GameUnit gu, StringBuilder sb)
		{
			gu.GetElementsDoingAction(actionCounts);

			// This loop needs ElementAction values to run in order from Idle up to Num. Actions
			// with a zero count are skipped. Any action missing from the switch is shown as "X".
			// Counts of Idle 3 and Fight 7 append "I:3 F:7 ".
			for (ElementAction ea = ElementAction.Idle; ea != ElementAction.Num; ++ea)
			{
				if (actionCounts[(int)ea] == 0)
					continue;
				string s = "X";
				switch (ea)
				{
					case ElementAction.Idle:
						s = "I:";
						break;
					case ElementAction.ActionPath:
						s = "P:";
						break;
					case ElementAction.ActionTest:
						s = "AT:";
						break;
					case ElementAction.BlockedFromCombat:
						s = "BC:";
						break;
					case ElementAction.Dead:
						s = "DD:";
						break;
					case ElementAction.Dying:
						s = "DY:";
						break;
					case ElementAction.FallingBack:
						s = "FB:";
						break;
					case ElementAction.Fight:
						s = "F:";
						break;
					case ElementAction.Firing:
						s = "SH:";
						break;
					case ElementAction.Flee:
						s = "FL:";
						break;
					case ElementAction.Moving:
						s = "M:";
						break;
					case ElementAction.Reloading:
						s = "RL:";
						break;
					case ElementAction.Wait:
						s = "W:";
						break;
				}
				sb.Append(s).Append(actionCounts[(int)ea]).Append(" ");
			}
		}


		string GetSelectedBattleName()
		{
			BattleIndicator battle = ExecutionPhaseHUD.SelectedBattle;
			if (battle == null)
				return "No Battle Selected";
			else
				return battle.Battle.Name;
		}

	}
}
