// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class ActiveAnimation : UnityEngine.MonoBehaviour
{
	public static ActiveAnimation Play(UnityEngine.Animation anim, string clipName, AnimationOrTween.Direction playDirection, AnimationOrTween.EnableCondition enableBeforePlay, AnimationOrTween.DisableCondition disableCondition) { throw null; }
}
