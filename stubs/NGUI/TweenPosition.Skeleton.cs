// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class TweenPosition : UITweener
{
	public static TweenPosition Begin(UnityEngine.GameObject go, float duration, UnityEngine.Vector3 pos) { throw null; }
	public UnityEngine.Vector3 value { get { throw null; } set { } }
}
