// Stand-in for NGUI's UIAnchor: keeps its object at a side or corner of the screen of the camera that draws it.
using UnityEngine;

public partial class UIAnchor : MonoBehaviour
{
	public enum Side { BottomLeft, Left, TopLeft, Top, TopRight, Right, BottomRight, Bottom, Center }

	/// <summary>The camera that draws the anchor's layer, found if not set.</summary>
	public Camera uiCamera;
	public Side side = Side.Center;

	void Update()
	{
		if (uiCamera == null) uiCamera = NGUITools.FindCameraForLayer(gameObject.layer);
		if (uiCamera == null) return;
		float x = side == Side.BottomLeft || side == Side.Left || side == Side.TopLeft ? 0f
			: side == Side.BottomRight || side == Side.Right || side == Side.TopRight ? 1f : 0.5f;
		float y = side == Side.TopLeft || side == Side.Top || side == Side.TopRight ? 1f
			: side == Side.BottomLeft || side == Side.Bottom || side == Side.BottomRight ? 0f : 0.5f;
		float z = transform.localPosition.z;
		transform.position = uiCamera.ViewportToWorldPoint(new Vector3(x, y, 0f));
		Vector3 pos = transform.localPosition;
		pos.z = z;
		transform.localPosition = pos;
	}
}
