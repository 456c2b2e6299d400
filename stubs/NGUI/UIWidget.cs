// Stand-in for NGUI's UIWidget: a rectangle of width by height around its pivot, with colour and depth. It draws
// nothing; its size and place are real, since colliders, tables and scroll views are fitted to them.
using UnityEngine;

public partial class UIWidget : UIRect
{
	public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

	/// <summary>Keeps the BoxCollider on this object fitted to the widget when its size changes.</summary>
	public bool autoResizeBoxCollider;

	[SerializeField] Color mColor = Color.white;
	[SerializeField] Pivot mPivot = Pivot.Center;
	[SerializeField] int mWidth = 100;
	[SerializeField] int mHeight = 100;

	[field: SerializeField] public int depth { get; set; }

	public Color color
	{
		get { return mColor; }
		set { mColor = value; }
	}

	public override float alpha
	{
		get { return mColor.a; }
		set { mColor.a = value; }
	}

	public int width
	{
		get { return mWidth; }
		set { mWidth = value; if (autoResizeBoxCollider) ResizeCollider(); }
	}

	public int height
	{
		get { return mHeight; }
		set { mHeight = value; if (autoResizeBoxCollider) ResizeCollider(); }
	}

	/// <summary>Changes the pivot without moving the widget's position, so the rectangle moves.</summary>
	public Pivot rawPivot
	{
		get { return mPivot; }
		set { mPivot = value; }
	}

	/// <summary>Changes the pivot and moves the position so the rectangle stays where it is.</summary>
	public Pivot pivot
	{
		get { return mPivot; }
		set
		{
			Vector2 before = pivotOffset;
			mPivot = value;
			Vector2 after = pivotOffset;
			Vector3 s = transform.localScale;
			transform.localPosition += new Vector3((after.x - before.x) * mWidth * s.x, (after.y - before.y) * mHeight * s.y, 0f);
		}
	}

	/// <summary>Where the pivot lies in the rectangle: (0, 0) bottom left to (1, 1) top right.</summary>
	public Vector2 pivotOffset
	{
		get { int i = (int)mPivot; return new Vector2(i % 3 * 0.5f, 1f - i / 3 * 0.5f); }
	}

	public virtual Vector2 localSize { get { return new Vector2(mWidth, mHeight); } }

	public virtual void MakePixelPerfect() { transform.localPosition = NGUITools.Round(transform.localPosition); }

	public void ResizeCollider() { NGUITools.UpdateWidgetCollider(gameObject); }
}
