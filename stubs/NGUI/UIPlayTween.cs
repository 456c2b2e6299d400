// Stand-in for NGUI's UIPlayTween: plays the tweens of a target object (this one if none is set) in the chosen
// direction, or turns them round with Toggle. An inactive target is left alone.
using AnimationOrTween;
using UnityEngine;

public partial class UIPlayTween : MonoBehaviour
{
	public GameObject tweenTarget;
	public bool includeChildren;
	public Direction playDirection = Direction.Forward;

	/// <summary>Playing backward reverses the play direction.</summary>
	public void Play(bool forward)
	{
		GameObject go = tweenTarget != null ? tweenTarget : gameObject;
		if (!go.activeInHierarchy) return;
		Component[] tweens = includeChildren ? go.GetComponentsInChildren<UITweener>(true) : go.GetComponents(typeof(UITweener));
		int dir = forward ? (int)playDirection : -(int)playDirection;
		foreach (UITweener tw in tweens)
		{
			if (dir == 0) tw.Toggle();
			else tw.Play(dir > 0);
		}
	}
}
