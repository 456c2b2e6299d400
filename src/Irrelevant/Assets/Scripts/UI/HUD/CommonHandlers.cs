using Custom.NGUI;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
	/// <summary>
	/// Handlers shared by the panels: buttons and toggles looked up by name, and the tab buttons
	/// that slide their panel in and out. A panel is shown while its slider tween sits at the zero
	/// position; playing the tween forward slides it in.
	/// </summary>
	internal static class CommonHandlers
	{
		/// <summary>
		/// Adds a click handler to a button, which is looked up by name from the parent game object.
		/// </summary>
		public static void AddClickHandler(GameObject parent, string childName, UIEventListener.VoidDelegate handler)
		{
			GameObject obj = ObjectHelper.GetChildByName(parent, childName, true);
			if (obj != null)
			{
				EventListenerEx.Get(obj).onClick += handler;
			}
			else
			{
				MyDebug.Warning("UI", "Click handler not set. Can't find " + childName);
			}
		}

		/// <summary>
		/// Adds a click handler to a toggle button, which is looked up by name from the parent game object.
		/// </summary>
		public static void AddToggleHandler(GameObject parent, string childName, UIEventListener.VoidDelegate handler)
		{
			GameObject obj = ObjectHelper.GetChildByName(parent, childName, true);
			if (obj != null && obj.GetComponent<UIToggle>() != null)
			{
				EventListenerEx.Get(obj).onClick += handler;
			}
			else
			{
				MyDebug.Warning("UI", "Toggle handler not set. Can't find object or UIToggle " + childName);
			}
		}

		/// <summary>
		/// The toggle switches itself; this only sounds the click.
		/// </summary>
		public static void ToggleClicked(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
		}

		/// <summary>
		/// Slides the panel of the clicked tab button in if it is out, else out.
		/// </summary>
		public static void PanelSliderClicked(GameObject go)
		{
			bool slideIn = IsSlidOut(go);
			NGUITools.FindInParents<TweenPosition>(go).Play(slideIn);
			Sound2D.PlayUI(slideIn ? "PanelSlideIn" : "PanelSlideOut");
		}

		/// <summary>
		/// Tooltip of a tab button: tells whether a click shows or hides its panel.
		/// </summary>
		public static void PanelSliderTTHandler(GameObject go, bool over)
		{
			if (!over)
			{
				OETooltip.ShowText(null);
			}
			else
			{
				OETooltip.ShowText(TextManager.Translate(IsSlidOut(go) ? "TT Show Panel" : "TT Hide Panel"));
			}
		}

		private static bool IsSlidOut(GameObject go)
		{
			return NGUITools.FindInParents<TweenPosition>(go).value != Vector3.zero;
		}
	}
}
