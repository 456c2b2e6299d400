// Stand-in for NGUI's UICamera: the state of the pointer that NGUI's events read, and Notify, which sends an
// event to an object. The host or a test clicks or hovers an object by calling Notify, for example
// UICamera.Notify(button, "OnClick", null) or UICamera.Notify(button, "OnHover", true); nothing here casts rays.
using UnityEngine;

public partial class UICamera : MonoBehaviour
{
	public partial class MouseOrTouch
	{
		public Vector2 pos;
		public float clickTime;
	}

	/// <summary>The camera of the UI; Notify sets it if it is not set.</summary>
	public static Camera currentCamera;
	/// <summary>The touch of the event being sent; null between events unless the host sets one.</summary>
	public static MouseOrTouch currentTouch;
	/// <summary>-1 the left mouse button, -2 the right one, -3 the middle one, 0 and up the touches. Set by the host.</summary>
	public static int currentTouchID = -1;
	/// <summary>Where the pointer is, in screen pixels: the mouse position, taken each frame.</summary>
	public static Vector2 lastTouchPosition;

	/// <summary>The object under the pointer: set by Notify's OnHover, and to the target while Notify sends an event.</summary>
	public static GameObject hoveredObject { get; set; }

	public static bool isOverUI { get { return hoveredObject != null; } }

	public static bool IsHighlighted(GameObject go) { return hoveredObject == go; }

	void Update() { lastTouchPosition = Input.mousePosition; }

	/// <summary>
	/// Sends the event to every script on the object, if the object is active, as NGUI does: the method named
	/// funcName (OnClick, OnDoubleClick, OnPress(bool), OnHover(bool), OnTooltip(bool), OnSelect(bool),
	/// OnDrag(Vector2), OnDragOver, OnDragOut...) is called whatever its access, with obj if it takes an
	/// argument. While it runs, hoveredObject is the object and currentTouch, if not set, is a touch at
	/// lastTouchPosition. Afterwards hoveredObject is back as before, except after OnHover: then it is the
	/// object if obj is true, else null. A disabled button gets nothing: NGUI turns its collider off, so no event reaches it.
	/// </summary>
	public static void Notify(GameObject go, string funcName, object obj)
	{
		if (go == null || !go.activeInHierarchy) return;
		UIButton button = go.GetComponent<UIButton>();
		if (button != null && !button.isEnabled) return;
		GameObject hover = hoveredObject;
		MouseOrTouch touch = currentTouch;
		if (currentTouch == null) currentTouch = new MouseOrTouch { pos = lastTouchPosition };
		if (currentCamera == null)
		{
			UICamera uiCamera = FindObjectOfType<UICamera>();
			if (uiCamera != null) currentCamera = uiCamera.camera;
		}
		hoveredObject = go;
		try
		{
			foreach (Component c in go.GetComponents(typeof(MonoBehaviour)))
				if (c != null) NGUITools.Call(c, funcName, obj);
		}
		finally
		{
			hoveredObject = funcName == "OnHover" ? (obj is bool over && over ? go : null) : hover;
			currentTouch = touch;
		}
	}
}
