// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UITweener : UnityEngine.MonoBehaviour
{
	public System.Collections.Generic.List<EventDelegate> onFinished;
	public void Play(bool forward) { throw null; }
	public void PlayForward() { throw null; }
	public void PlayReverse() { throw null; }
	public void ResetToBeginning() { throw null; }
	public void Sample(float factor, bool isFinished) { throw null; }
	public void SetOnFinished(EventDelegate.Callback del) { throw null; }
}
