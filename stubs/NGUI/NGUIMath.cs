// Stand-in for NGUI's NGUIMath: the rectangle that widgets cover, and atlas pixel rectangles as texture coordinates.
using UnityEngine;

public partial class NGUIMath
{
	/// <summary>The bounds of the widgets under the transform, the transform's own included, in its local space.</summary>
	public static Bounds CalculateRelativeWidgetBounds(Transform trans, bool considerInactive)
	{
		return CalculateRelativeWidgetBounds(trans, trans, considerInactive);
	}

	/// <summary>The bounds of the widgets under content, in the local space of relativeTo; empty bounds if there are none.</summary>
	internal static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content, bool considerInactive)
	{
		Bounds b = new Bounds(Vector3.zero, Vector3.zero);
		bool first = true;
		Matrix4x4 toLocal = relativeTo.worldToLocalMatrix;
		foreach (UIWidget w in content.GetComponentsInChildren<UIWidget>(considerInactive))
		{
			if (!considerInactive && !w.enabled) continue;
			Vector2 off = w.pivotOffset;
			float x0 = -off.x * w.width, y0 = -off.y * w.height;
			Matrix4x4 m = toLocal * w.transform.localToWorldMatrix;
			for (int i = 0; i < 4; ++i)
			{
				Vector3 p = m.MultiplyPoint3x4(new Vector3(i < 2 ? x0 : x0 + w.width, i % 2 == 0 ? y0 : y0 + w.height, 0f));
				if (first) b = new Bounds(p, Vector3.zero);
				else b.Encapsulate(p);
				first = false;
			}
		}
		return b;
	}

	/// <summary>A rectangle in pixels, counted from the top left, as texture coordinates, counted from the bottom left.</summary>
	public static Rect ConvertToTexCoords(Rect rect, int width, int height)
	{
		if (width == 0 || height == 0) return rect;
		return new Rect(rect.x / width, 1f - (rect.y + rect.height) / height, rect.width / width, rect.height / height);
	}
}
