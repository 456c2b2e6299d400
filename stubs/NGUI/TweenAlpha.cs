// Stand-in for NGUI's TweenAlpha: fades the alpha of the widget or panel on its object.
using UnityEngine;

public partial class TweenAlpha : UITweener
{
	public float from = 1f;
	public float to = 1f;

	protected override void OnUpdate(float factor, bool isFinished)
	{
		UIRect rect = GetComponent<UIRect>();
		if (rect != null) rect.alpha = from + (to - from) * factor;
	}
}
