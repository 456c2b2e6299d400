// Stand-in for NGUI's UIPanel: the depth and clip region of a group of widgets. It draws nothing.
using UnityEngine;

public partial class UIPanel : UIRect
{
	[field: SerializeField] public int depth { get; set; }
	/// <summary>Centre x, y and size z, w of the clipped area, in the panel's space.</summary>
	[field: SerializeField] public Vector4 baseClipRegion { get; set; }
	/// <summary>How far a scroll view has moved the clipped area; see UIScrollView.MoveRelative.</summary>
	[field: SerializeField] public Vector2 clipOffset { get; set; }

	/// <summary>The clip region moved by the clip offset.</summary>
	public Vector4 finalClipRegion
	{
		get
		{
			Vector4 r = baseClipRegion;
			Vector2 o = clipOffset;
			return new Vector4(r.x + o.x, r.y + o.y, r.z, r.w);
		}
	}

	/// <summary>The panel keeps no draw list, since nothing is drawn.</summary>
	public void AddWidget(UIWidget w) { }
}
