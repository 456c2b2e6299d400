// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class GestureRecognizer : UnityEngine.MonoBehaviour
{
	public int RequiredFingerCount { get { throw null; } set { } }
	public enum GestureState { Ended, Failed, InProgress, Recognized }
}
