// Stand-in for NGUI's UITable: lays out its active children in a grid, row by row, each cell as wide as the
// widest child of its column and as high as the highest child of its row, with padding around each child.
using System.Collections.Generic;
using UnityEngine;

public partial class UITable : UIWidgetContainer
{
	public enum Direction { Down, Up }
	public enum Sorting { None, Alphabetic }

	/// <summary>Children per row; 0 puts them all in one row.</summary>
	public int columns;
	public Direction direction = Direction.Down;
	public Sorting sorting = Sorting.None;
	public Vector2 padding = Vector2.zero;
	public bool keepWithinPanel;

	bool mReposition;

	/// <summary>Asks for Reposition at the end of the frame.</summary>
	public bool repositionNow
	{
		get { return mReposition; }
		set { mReposition = value; }
	}

	void Start() { Reposition(); }

	void LateUpdate()
	{
		if (!mReposition) return;
		mReposition = false;
		Reposition();
	}

	public void Reposition()
	{
		List<Transform> children = new List<Transform>();
		for (int i = 0; i < transform.childCount; ++i)
			if (transform.GetChild(i).gameObject.activeSelf) children.Add(transform.GetChild(i));
		if (sorting == Sorting.Alphabetic) children.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
		if (children.Count == 0) return;

		int cols = columns > 0 ? columns : children.Count;
		Bounds[] bounds = new Bounds[children.Count];
		float[] colWidth = new float[cols];
		float[] rowHeight = new float[(children.Count + cols - 1) / cols];
		for (int i = 0; i < children.Count; ++i)
		{
			Bounds b = NGUIMath.CalculateRelativeWidgetBounds(children[i], false);
			Vector3 s = children[i].localScale;
			bounds[i] = b = new Bounds(new Vector3(b.center.x * s.x, b.center.y * s.y, 0f), new Vector3(b.size.x * s.x, b.size.y * s.y, 0f));
			colWidth[i % cols] = Mathf.Max(colWidth[i % cols], b.size.x);
			rowHeight[i / cols] = Mathf.Max(rowHeight[i / cols], b.size.y);
		}

		float x = 0f, y = 0f;
		for (int i = 0; i < children.Count; ++i)
		{
			Bounds b = bounds[i];
			Vector3 pos = children[i].localPosition;
			// The child's left edge goes to x, its top edge (bottom edge going up) to y, past the padding.
			pos.x = x + padding.x + b.extents.x - b.center.x;
			pos.y = direction == Direction.Down ? -(y + padding.y + b.extents.y + b.center.y) : y + padding.y + b.extents.y - b.center.y;
			children[i].localPosition = pos;
			x += colWidth[i % cols] + padding.x * 2f;
			if ((i + 1) % cols == 0)
			{
				x = 0f;
				y += rowHeight[i / cols] + padding.y * 2f;
			}
		}
	}
}
