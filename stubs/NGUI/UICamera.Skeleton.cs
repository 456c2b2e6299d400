// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UICamera : UnityEngine.MonoBehaviour
{
	public static UnityEngine.Camera currentCamera;
	public static UICamera.MouseOrTouch currentTouch;
	public static int currentTouchID;
	public static UnityEngine.GameObject hoveredObject { get; set; }
	public static bool IsHighlighted(UnityEngine.GameObject go) { throw null; }
	public static bool isOverUI { get; set; }
	public static UnityEngine.Vector2 lastTouchPosition;
	public partial class MouseOrTouch
	{
		public float clickTime;
		public UnityEngine.Vector2 pos;
	}
}
