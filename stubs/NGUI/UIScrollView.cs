// Stand-in for NGUI's UIScrollView: scrolls the content of the panel on its object by moving the object and
// shifting the panel's clip offset back by as much, so the clipped area moves over the content.
using UnityEngine;

public partial class UIScrollView : MonoBehaviour
{
	public enum Movement { Horizontal, Vertical, Unrestricted }

	/// <summary>The directions the content scrolls in.</summary>
	public Movement movement = Movement.Horizontal;
	public bool disableDragIfFits;

	/// <summary>The content's bounds are measured each time they are needed, so there is nothing to drop.</summary>
	public void InvalidateBounds() { }

	public void MoveRelative(Vector3 relative)
	{
		transform.localPosition += relative;
		UIPanel panel = GetComponent<UIPanel>();
		if (panel == null) return;
		Vector2 offset = panel.clipOffset;
		offset.x -= relative.x;
		offset.y -= relative.y;
		panel.clipOffset = offset;
	}

	/// <summary>Scrolls to the top left of the content.</summary>
	public void ResetPosition() { SetDragAmount(0f, 0f, false); }

	/// <summary>Scrolls so the clipped area is at x (0 left to 1 right) and y (0 top to 1 bottom) of the content.</summary>
	public void SetDragAmount(float x, float y, bool updateScrollbars)
	{
		UIPanel panel = GetComponent<UIPanel>();
		Bounds b = NGUIMath.CalculateRelativeWidgetBounds(transform, false);
		if (panel == null || b.size == Vector3.zero) return;
		Vector4 clip = panel.finalClipRegion;
		Vector3 min = b.center - b.extents, max = b.center + b.extents;
		float cx = Mathf.Lerp(min.x + clip.z * 0.5f, max.x - clip.z * 0.5f, x);
		float cy = Mathf.Lerp(max.y - clip.w * 0.5f, min.y + clip.w * 0.5f, y);
		MoveRelative(new Vector3(movement != Movement.Vertical ? clip.x - cx : 0f, movement != Movement.Horizontal ? clip.y - cy : 0f, 0f));
	}

	/// <summary>
	/// Scrolls the content back where it has left the clipped area: content smaller than the area goes inside
	/// it, larger content covers it. True if it moved.
	/// </summary>
	public bool RestrictWithinBounds(bool instant, bool horizontal, bool vertical)
	{
		UIPanel panel = GetComponent<UIPanel>();
		if (panel == null) return false;
		Bounds b = NGUIMath.CalculateRelativeWidgetBounds(transform, false);
		Vector4 clip = panel.finalClipRegion;
		Vector3 min = b.center - b.extents, max = b.center + b.extents;
		float dx = horizontal ? Constrain(min.x, max.x, clip.x - clip.z * 0.5f, clip.x + clip.z * 0.5f) : 0f;
		float dy = vertical ? Constrain(min.y, max.y, clip.y - clip.w * 0.5f, clip.y + clip.w * 0.5f) : 0f;
		if (dx * dx + dy * dy < 0.1f) return false;
		MoveRelative(new Vector3(dx, dy, 0f));
		return true;
	}

	static float Constrain(float min, float max, float areaMin, float areaMax)
	{
		bool larger = max - min > areaMax - areaMin;
		if (larger ? min > areaMin : min < areaMin) return areaMin - min;
		if (larger ? max < areaMax : max > areaMax) return areaMax - max;
		return 0f;
	}
}
