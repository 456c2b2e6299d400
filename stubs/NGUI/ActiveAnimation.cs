// Stand-in for NGUI's ActiveAnimation: plays a legacy Animation clip, enabling the object first and disabling it
// after, as asked. The clips hold no frames here, so a play ends as soon as it starts.
using AnimationOrTween;
using UnityEngine;

public partial class ActiveAnimation : MonoBehaviour
{
	/// <summary>Null if the object is inactive and enableBeforePlay isn't EnableThenPlay.</summary>
	public static ActiveAnimation Play(Animation anim, string clipName, Direction playDirection, EnableCondition enableBeforePlay, DisableCondition disableCondition)
	{
		GameObject go = anim.gameObject;
		if (!go.activeInHierarchy)
		{
			if (enableBeforePlay != EnableCondition.EnableThenPlay) return null;
			NGUITools.SetActive(go, true);
		}
		ActiveAnimation aa = go.GetComponent<ActiveAnimation>();
		if (aa == null) aa = go.AddComponent<ActiveAnimation>();
		if (!string.IsNullOrEmpty(clipName)) anim.Play(clipName);
		if (disableCondition != DisableCondition.DoNotDisable && (int)disableCondition == (int)playDirection) NGUITools.SetActive(go, false);
		return aa;
	}
}
