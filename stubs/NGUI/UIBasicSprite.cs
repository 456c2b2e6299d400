// Stand-in for NGUI's UIBasicSprite: the way a sprite or texture fills its widget.
using UnityEngine;

public partial class UIBasicSprite : UIWidget
{
	public enum Type { Simple, Sliced, Tiled, Filled }
	public enum FillDirection { Horizontal, Vertical, Radial90, Radial180, Radial360 }

	[SerializeField] float mFillAmount = 1f;

	[field: SerializeField] public Type type { get; set; }
	[field: SerializeField] public FillDirection fillDirection { get; set; } = FillDirection.Radial360;

	/// <summary>How much of a Filled sprite shows, 0 to 1.</summary>
	public float fillAmount
	{
		get { return mFillAmount; }
		set { mFillAmount = Mathf.Clamp01(value); }
	}
}
