using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Custom.NGUI {

	/// <summary>
	/// Single tooltip shown by every static Show method. The templates and lookup lists are static
	/// and shared, and mInstance points at the most recently woken instance.
	/// </summary>
	internal class OETooltip : MonoBehaviour {

		protected static OETooltip mInstance;

		public Camera uiCamera;
		public UISprite background;
		public float appearSpeed = 10f;
		public bool scalingTransitions = true;

		public int MaxWidth = 250;

		protected Transform mTrans;
		protected float mTarget = 0f;
		protected float mCurrent = 0f;
		protected Vector3 mPos;
		protected Vector3 mSize = Vector3.zero;
		protected UIWidget[] mWidgets;
		protected GameObject mHover;

		/// <summary>
		/// Filled in Awake. ShowTemplate activates exactly one entry and deactivates the rest.
		/// </summary>
		private static List<ToolTipTemplateBase> templates = new List<ToolTipTemplateBase>();

		// template common objects
		private static SimpleToolTip simpleTemplate;
		private static HeaderToolTip headerTemplate;
		private static UnitToolTip unitTemplate;

		// tooltip lookup tables
		private static List<GameObject> simpleToolTipObjects  = new List<GameObject>();
		/// <summary>
		/// Parallel to simpleToolTipObjects: entry i is the translated text for object i, so adds
		/// and removes must touch both lists. If an object is registered twice, IndexOf finds the
		/// first entry, so its text wins.
		/// </summary>
		private static List<string> simpleToolTips = new List<string>();
		private static List<GameObject> simpleToggleTTObjects  = new List<GameObject>();
		/// <summary>
		/// Tips1 holds the text for the checked state and Tips2 the text for the unchecked state.
		/// Both are parallel to simpleToggleTTObjects.
		/// </summary>
		private static List<string> toggleToggleTips1 = new List<string>();
		private static List<string> toggleToggleTips2 = new List<string>();
		private static List<GameObject> headerToolTipObjects  = new List<GameObject>();
		private static List<string> headerToolTips = new List<string>();

		/// <summary>
		/// True as soon as a show sets the target to 1, even while the fade-in is still running.
		/// </summary>
		public static bool isVisible {
			get { return mInstance != null && mInstance.mTarget == 1; }
		}

		/// <summary>
		/// Templates must exist before any Show call, because the static Show methods use them
		/// without checking.
		/// </summary>
		void Awake() {
			mInstance = this;
			mInstance.FindToolTipTemplates();
		}

		void OnDestroy() {
			mInstance = null;
		}

		protected virtual void Start() {
			mTrans = transform;
			mWidgets = GetComponentsInChildren<UIWidget>(true);
			mPos = mTrans.localPosition;
			if (uiCamera == null) {
				uiCamera = NGUITools.FindCameraForLayer(gameObject.layer);
			}
			SetAlpha(0f);
		}

		protected virtual void Update() {
			// Starts fading out once the pointer leaves the object that was hovered when the
			// tooltip was shown.
			if (mHover != UICamera.hoveredObject) {
				mHover = null;
				mTarget = 0f;
			}

			if (mCurrent != mTarget) {
				// Eases toward the target each frame. With appearSpeed 10 at 60 fps, about 16% of
				// the remaining gap closes per frame. The snap below stops endless tiny updates.
				mCurrent = Mathf.Lerp(mCurrent, mTarget, RealTime.deltaTime * appearSpeed);
				if (Mathf.Abs(mCurrent - mTarget) < 0.001f) {
					mCurrent = mTarget;
				}
				// Alpha is squared so the fade starts slowly: halfway (0.5) gives alpha 0.25.
				SetAlpha(mCurrent * mCurrent);

				if (scalingTransitions) {
					// Scale goes from 1.5 when hidden to 1 when fully shown. For a 200x100 tooltip
					// the start offset is (-50, +25) from mPos, easing back to mPos.
					Vector3 offset = mSize * 0.25f;
					offset.y = -offset.y;
					Vector3 size = Vector3.one * (1.5f - mCurrent * 0.5f);
					var pos = Vector3.Lerp(mPos - offset, mPos, mCurrent);
					mTrans.localPosition = pos;
					mTrans.localScale = size;
				}
			}
		} // update



		// Animate the alpha of the background and all labels within the tooltip
		protected virtual void SetAlpha(float val) {
			// mWidgets is collected in Start, inactive children included. Widgets added later are
			// not faded.
			for (int i = 0, imax = mWidgets.Length; i < imax; ++i) {
				var w = mWidgets[i];
				Color c = w.color;
				c.a = val;
				w.color = c;
			}
		}

		/// <summary>
		/// Runs Start and then turns off scaling, so later shows only fade the alpha.
		/// </summary>
		public void PublicStart() {
			Start();
			scalingTransitions = false;
		}

		/// <summary>
		/// Hide the tooltip.
		/// </summary>
		public static void Hide() {
			if (mInstance != null) {
				mInstance.mHover = null;
				mInstance.mTarget = 0f;
			}
		} // hide

		#region tooltip common methods for different approaches


		#region templates
		public static void ShowText(string tooltipText) {
			// Null or empty text hides the tooltip. The handlers rely on ShowText(null) to hide on
			// hover-out.
			if (mInstance == null || string.IsNullOrEmpty(tooltipText)) {
				Hide();
				return;
			}
			simpleTemplate.SetText(tooltipText);
			ShowTemplate(simpleTemplate);
		}


		public static void Show(string headerText, string bodyText) {
			if (mInstance == null) {
				return;
			}
			// With no body, the header is shown alone in the simple template.
			if (string.IsNullOrEmpty(bodyText)) {
				ShowText(headerText);
				return;
			}
			headerTemplate.SetText(headerText, bodyText);
			ShowTemplate(headerTemplate);
		}


		public static void ShowFirstLineAsHeading(string text) {
			// Only the first line feed splits the text: "Attack\nHits hard" gives header "Attack"
			// and body "Hits hard". "Attack\n" leaves an empty body, so only the header shows.
			// Text must not be null.
			int i = text.IndexOf("\n");
			if (i == -1) {
				ShowText(text);
			}
			else {
				string header = text.Substring(0, i);
				string rest = text.Substring(i + 1);
				Show(header, rest);
			}
		}


		/// <summary>
		/// Needs Awake to have run, because unitTemplate is created there.
		/// </summary>
		public static void Show(UnitType ut) {
			unitTemplate.SetText(ut);
			ShowTemplate(unitTemplate);
		}
		#endregion // templates


		#region new object list approach

		// add handling to button, which is looked up by name from the parent game object
		public static void AddSimpleToolTipToButton(GameObject parent, string componentName, string untranslatedText) {
			var obj = parent.GetChildByName(componentName, true);
			if (obj != null) {
				EventListenerEx.Get(obj).onTooltip += SimpleToolTipHandler;
				simpleToolTipObjects.Add(obj);
				// The text is translated once, at registration.
				simpleToolTips.Add(TextManager.Translate(untranslatedText));
			}
			else {
				MyDebug.Warning("UI", "Tool tip not set. Can't find " + componentName);
			}
		}


		// add handling to the target object
		public static void AddSimpleToolTipToObject(GameObject target, string untranslatedText) {
			EventListenerEx.Get(target).onTooltip += SimpleToolTipHandler;
			simpleToolTipObjects.Add(target);
			simpleToolTips.Add(TextManager.Translate(untranslatedText));
		}
		// add handling with headline markup
		public static void AddSimpleHeadedToolTipToObject(GameObject target, string untranslatedText) {
			EventListenerEx.Get(target).onTooltip += SimpleHeadedToolTipHandler;
			simpleToolTipObjects.Add(target);
			simpleToolTips.Add(TextManager.Translate(untranslatedText));
		}

		public static void RemoveSimpleToolTipToObject(GameObject target) {
			var o = EventListenerEx.Get(target);
			if (o != null) {
				o.onTooltip -= SimpleToolTipHandler;
			}
			// Removes the first matching entry from both lists together, so they stay aligned.
			int i = simpleToolTipObjects.IndexOf(target);
			if (i != -1) {
				simpleToolTipObjects.RemoveAt(i);
				simpleToolTips.RemoveAt(i);
			}
		}

		/// <summary>
		/// Adds simple tooltip handling to a toggle button, which is looked up by name from the parent game object
		/// </summary>
		/// <param name="parent">The parent game object</param>
		/// <param name="componentName">The name of the component.</param>
		/// <param name="checkedText">The untranslated text shown while the toggle is on.</param>
		/// <param name="uncheckText">The untranslated text shown while the toggle is off.</param>
		public static void AddSimpleToolTipToToggle(GameObject parent, string componentName, string checkedText, string uncheckText) {
			var obj = parent.GetChildByName(componentName, true);
			// Needs a UIToggle at registration, because the handler reads its value to pick the
			// text.
			if (obj != null && obj.GetComponent<UIToggle>() != null) {
				EventListenerEx.Get(obj).onTooltip += SimpleUIToggoleTTHandler;
				simpleToggleTTObjects.Add(obj);
				toggleToggleTips1.Add(TextManager.Translate(checkedText));
				toggleToggleTips2.Add(TextManager.Translate(uncheckText));
			}
			else {
				MyDebug.Warning("UI", "Tool tip not set. Can't find object or UIToggle " + componentName);
			}
		}


		/// <summary>
		/// Adds another tooltip handler to a button, which is looked up by name from the parent game object
		/// </summary>
		/// <param name="parent">The parent game object</param>
		/// <param name="componentName">The name of the component.</param>
		/// <param name="handler">The handler to be added</param>
		public static void AddTooltipHandler(GameObject parent, string componentName, UIEventListener.BoolDelegate handler) {
			var obj = parent.GetChildByName(componentName, true);
			if (obj != null) {
				
				// Not recorded in any list. Detaching the handler is up to the caller.
				EventListenerEx.Get(obj).onTooltip += handler;
			}
			else {
				MyDebug.Warning("UI", "Tool tip not set. Can't find " + componentName);
			}
		}

		/// <summary>
		/// Adds a (simple) tooltip to a label.
		/// Adds a BoxCollider to the object if it has no collider yet.
		/// </summary>
		/// <param name="lab">The Label</param>
		/// <param name="tt">The simple text to be shown in a tooltip</param>
		public static void AddSimpleToolTipToLabel(UILabel lab, string tt) {
			// A collider is added only if none exists. It is then kept sized to the label so hover
			// detection covers the text.
			if (lab.collider == null) {
				var bc = lab.gameObject.AddComponent<BoxCollider>();
				lab.autoResizeBoxCollider = true;
				NGUITools.UpdateWidgetCollider(bc, true);
			}
			AddSimpleToolTipToObject(lab.gameObject, tt);
		}

		/// <summary>
		/// Adds a (simple) tooltip to a Sprite.
		/// Adds a BoxCollider to the object if it has no collider yet.
		/// </summary>
		/// <param name="spr">The UISprite</param>
		/// <param name="tt">The text to be shown in a tooltip</param>
		public static void AddSimpleToolTipToSprite(UISprite spr, string tt) {
			if (spr.collider == null) {
				var bc = spr.gameObject.AddComponent<BoxCollider>();
				spr.autoResizeBoxCollider = true;
				NGUITools.UpdateWidgetCollider(bc, true);
			}
			AddSimpleToolTipToObject(spr.gameObject, tt);
		}

		// add handling to button, which is looked up by name from the parent game object
		public static void AddHeaderToolTipToButton(GameObject parent, string componentName, string untranslatedText) {
			var obj = parent.GetChildByName(componentName, true);
			if (obj != null) {
				EventListenerEx.Get(obj).onTooltip += HeaderToolTipHandler;
				headerToolTipObjects.Add(obj);
				headerToolTips.Add(TextManager.Translate(untranslatedText));
			}
			else {
				MyDebug.Warning("UI", "Tool tip not set. Can't find " + componentName);
			}
		}

		// add handling to the target object
		public static void AddHeaderToolTipToObject(GameObject target, string untranslatedText) {
			EventListenerEx.Get(target).onTooltip += HeaderToolTipHandler;
			headerToolTipObjects.Add(target);
			headerToolTips.Add(TextManager.Translate(untranslatedText));
		}
		#endregion // new object list approach

		private static string WrapText(UILabel label, string text, int maxWidth) {
			string wrappedText;
			// Loads this label's font settings into NGUIText's shared state. It must come before
			// wrapping.
			label.UpdateNGUIText();
			// The very large height means only the width forces line breaks, so text is not cut
			// off for height.
			NGUIText.regionHeight = 9999;
			NGUIText.regionWidth = maxWidth;
			NGUIText.WrapText(text, out wrappedText);
			return wrappedText;
		}


		/// <summary>
		/// enable the tooltip objects of the passed template and disable those of all other templates.
		/// </summary>
		/// <param name="tt">Tt.</param>
		private static void ShowTemplate(ToolTipTemplateBase tt) {
			foreach (var item in templates) {
				item.Enable(tt == item);
			}
			// Order matters. Templates are switched and their text set first, then the background
			// is resized around them, then that size is used to position the tooltip.
			mInstance.PrepareToShow();
			mInstance.SetTooltipSize();
			mInstance.PositionToolTip();
		}

		private void PositionToolTip() {
			// Get the position and place it within the screen bounds
			mPos = Input.mousePosition;
			// Places the tooltip 20 pixels below the pointer.
			mPos.y -= 20f;
			if (uiCamera != null) {
				// Since the screen can be of different than expected size, we want to convert
				// mouse coordinates to view space, clamp it, and convert back.
				mPos.x = Mathf.Clamp01(mPos.x / Screen.width);
				mPos.y = Mathf.Clamp01(mPos.y / Screen.height);
				float val = uiCamera.orthographicSize / mTrans.parent.lossyScale.y;
				float hw = Screen.height * 0.5f / val;
				// Tooltip size as a fraction of the screen. The clamps below keep its right edge
				// at or inside x = 1 and its bottom edge at or inside y = 0, since it extends
				// right and down from the pointer.
				Vector2 offset = new Vector2(hw * mSize.x / Screen.width, hw * mSize.y / Screen.height);
				mPos.x = Mathf.Min(mPos.x, 1f - offset.x);
				mPos.y = Mathf.Max(mPos.y, offset.y);
				mTrans.position = uiCamera.ViewportToWorldPoint(mPos);
				mPos = mTrans.localPosition;
				// Rounds to whole units so the tooltip sits on whole-unit positions.
				mPos.x = Mathf.Round(mPos.x);
				mPos.y = Mathf.Round(mPos.y);
				mTrans.localPosition = mPos;
			}
			else {
				// Without a camera, the tooltip is clamped in screen pixels and then shifted so
				// the origin is the screen centre.
				if (mPos.x + mSize.x > Screen.width) {
					mPos.x = Screen.width - mSize.x;
				}
				if (mPos.y - mSize.y < 0f) {
					mPos.y = mSize.y;
				}
				mPos.x -= Screen.width * 0.5f;
				mPos.y -= Screen.height * 0.5f;
			}
		}

		private void SetTooltipSize() {
			// Set the tooltip to be completely visible
			if (background != null) {
				// The background needs an EnvelopContent, which resizes it around the active
				// template before its size is read.
				var env = background.GetComponent<EnvelopContent>();
				env.Execute();
				mSize = background.localSize;
			}
		}

		/// <summary>
		/// Sets the fade target and remembers the hovered object, which Update compares against to
		/// hide.
		/// </summary>
		private void PrepareToShow() {
			// Update the target value
			mTarget = 1;
			// Set the hover object
			mHover = UICamera.hoveredObject;
			// Update the current position
			mPos = UICamera.lastTouchPosition;
		}
		#endregion

		#region NGUI handlers for the tool tip object lists


		private static void SimpleToolTipHandler(GameObject go, bool over) {
			if (!over) {
				ShowText(null);
			}
			else {
				// Objects not in the list are ignored, and the current tooltip stays as it is.
				int i = simpleToolTipObjects.IndexOf(go);
				if (i != -1) {
					ShowText(simpleToolTips[i]);
				}
			}
		}

		private static void SimpleHeadedToolTipHandler(GameObject go, bool over) {
			if (!over) {
				ShowText(null);
			}
			else {
				// if we find the game object passed to the handler in the tooltip object list
				int i = simpleToolTipObjects.IndexOf(go);
				if (i != -1) {
					// the header/body param separator is a line feed
					ShowFirstLineAsHeading(simpleToolTips[i]);
				}
			}
		}
		
		
		/// <summary>
		/// shows the appropiate tt for the current state of the toggle button, the handler has been created for.
		/// </summary>
		/// <param name="go">Go.</param>
		/// <param name="over">If set to <c>true</c> over.</param>
		private static void SimpleUIToggoleTTHandler(GameObject go, bool over) {
			// if the mouse has moved away from our button, hide
			if (!over) {
				ShowText(null);
			}
			else {
				// check whether the game object passed from NGUI is amongst those to which we've added a tooltip
				int i = simpleToggleTTObjects.IndexOf(go);
				if (i != -1) {
					// check whether we can convert it to a NGUI toggle button control to figure out wether its on/off)
					UIToggle togBut = go.GetComponent<UIToggle>();
					if (togBut != null) {
						// The value is read each time the pointer enters, so the text follows the
						// toggle's current state.
						if (togBut.value) {
							ShowText(toggleToggleTips1[i]);
						}
						else {
							ShowText(toggleToggleTips2[i]);
						}
					}
				}
			}
		}

		private static void HeaderToolTipHandler(GameObject go, bool over) {
			if (!over) {
				ShowText(null);
			}
			else {
				// if we find the game object passed to the handler in the tooltip object list
				int i = headerToolTipObjects.IndexOf(go);
				if (i != -1) {
					// the header/body param separator is a line feed
					ShowFirstLineAsHeading(headerToolTips[i]);
				}
			}
		}
		#endregion // NGUI handlers


		#region template system

		private abstract class ToolTipTemplateBase {

			public GameObject GameObject;

			/// <summary>
			/// The base stores nothing. Each subclass assigns GameObject from its own named child.
			/// </summary>
			public ToolTipTemplateBase(GameObject ttObject) {

			}
			public void Enable(bool toggle) {
				NGUITools.SetActive(GameObject, toggle);
			}
		}


		private class SimpleToolTip : ToolTipTemplateBase {
			/// <summary>
			/// Static, so every instance shares it, and the last template constructed sets it.
			/// </summary>
			private static UILabel simpleBodyLabel;
			public SimpleToolTip(GameObject ttObject) : base(ttObject) {
				// Child names are looked up verbatim and must match the tooltip's hierarchy
				// exactly.
				GameObject = ttObject.GetChildByName("Simple Tooltip", true);
				simpleBodyLabel = GameObject.GetComponentInChild<UILabel>("Body", true);
			}

			public void SetText(string text) {
				var newtext = WrapText(simpleBodyLabel, text, mInstance.MaxWidth);
				simpleBodyLabel.text = newtext;
			}
		}

		private class HeaderToolTip : ToolTipTemplateBase {
			private static UILabel headerLabel;
			private static UILabel bodyLabel;

			public HeaderToolTip(GameObject ttObject) : base(ttObject) {
				var obj = ttObject.GetChildByName("Header Tooltip", true);
				GameObject = obj;
				headerLabel = obj.GetComponentInChild<UILabel>("Header", true);
				bodyLabel = obj.GetComponentInChild<UILabel>("Body", true);
			}

			public void SetText(string header, string body) {
				var bodynew = WrapText(bodyLabel, body, mInstance.MaxWidth);
				bodyLabel.text = bodynew;
				headerLabel.text = header;
			}
		}

		private class UnitToolTip : ToolTipTemplateBase {
			private static UILabel unitNameLabel;
			private static UILabel labelAttack;
			private static UILabel labelArmour;
			private static UILabel labelDefense;
			private static UILabel labelMissile;
			private static UILabel labelMorale;
			private static UILabel labelMovement;
			

			public UnitToolTip(GameObject ttObject) : base(ttObject) {
				var obj = ttObject.GetChildByName("Unit Tooltip", true);
				GameObject = obj;
				unitNameLabel = obj.GetComponentInChild<UILabel>("Unit Name", true);
				labelArmour = obj.GetComponentInChild<UILabel>("Label Armour", true);
				labelAttack = obj.GetComponentInChild<UILabel>("Label Attack", true);
				labelMissile = obj.GetComponentInChild<UILabel>("Label MissleStrenght", true);
				labelDefense = obj.GetComponentInChild<UILabel>("Label Defense", true);
				labelMorale = obj.GetComponentInChild<UILabel>("Label Morale", true);
				labelMovement = obj.GetComponentInChild<UILabel>("Label Movement", true);
			} // ctor

			public void SetText(global::Irrelevant.Assets.Scripts.CoreTypes.UnitType ut) {
				unitNameLabel.text = ut.ScreenName;
				// The array must have at least six entries, in this order: morale, movement,
				// attack, defense, armour, missile.
				string[] values = GameTextHelper.GetStatsSummaryStrings(ut);
				labelMorale.text = values[0];
				labelMovement.text = values[1];
				labelAttack.text = values[2];
				labelDefense.text = values[3];
				labelArmour.text = values[4];
				labelMissile.text = values[5];
			}
		} // Unit tooltip

		/// <summary>
		/// Each call appends to the static templates list and replaces the static template fields.
		/// </summary>
		private void FindToolTipTemplates() {
			simpleTemplate = new SimpleToolTip(mInstance.gameObject);
			templates.Add(simpleTemplate);

			headerTemplate = new HeaderToolTip(mInstance.gameObject);
			templates.Add(headerTemplate);

			unitTemplate = new UnitToolTip(mInstance.gameObject);
			templates.Add(unitTemplate);
		}
		#endregion //template system

	} // OETooltip

	/// <summary>
	/// Extension forms of the OETooltip registration methods; OETooltip is a MonoBehaviour and
	/// cannot host them.
	/// </summary>
	internal static class OETooltipExtensions {
		public static void AddSimpleToolTipToObject(this GameObject target, string untranslatedText) { OETooltip.AddSimpleToolTipToObject(target, untranslatedText); }
		public static void AddHeaderToolTipToObject(this GameObject target, string untranslatedText) { OETooltip.AddHeaderToolTipToObject(target, untranslatedText); }
		public static void AddTooltipHandler(this GameObject parent, string componentName, UIEventListener.BoolDelegate handler) { OETooltip.AddTooltipHandler(parent, componentName, handler); }
		public static void AddSimpleToolTipToLabel(this UILabel lab, string tt) { OETooltip.AddSimpleToolTipToLabel(lab, tt); }
	}
}
