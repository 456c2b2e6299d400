// Stand-in for NGUI's EnvelopContent: resizes the widget on its object to cover the widgets under targetRoot,
// with each padding added to its edge (so a negative left or bottom padding widens it).
using UnityEngine;

public partial class EnvelopContent : MonoBehaviour
{
	public Transform targetRoot;
	public int padLeft;
	public int padRight;
	public int padBottom;
	public int padTop;

	public void Execute()
	{
		Bounds b = NGUIMath.CalculateRelativeWidgetBounds(transform.parent, targetRoot, false);
		float x0 = b.center.x - b.extents.x + padLeft, x1 = b.center.x + b.extents.x + padRight;
		float y0 = b.center.y - b.extents.y + padBottom, y1 = b.center.y + b.extents.y + padTop;
		UIWidget w = GetComponent<UIWidget>();
		Vector2 off = w.pivotOffset;
		w.width = Mathf.RoundToInt(x1 - x0);
		w.height = Mathf.RoundToInt(y1 - y0);
		transform.localPosition = new Vector3(x0 + off.x * w.width, y0 + off.y * w.height, transform.localPosition.z);
	}
}
