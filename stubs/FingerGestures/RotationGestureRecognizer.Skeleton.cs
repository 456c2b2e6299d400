// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class RotationGestureRecognizer : MultiFingerGestureRecognizer
{
	public float MinRotation;
	public void RaiseRotationEnd() { throw null; }
	public void RaiseRotationMove() { throw null; }
	public float rotationDelta;
	public static float SignedAngularGap(FingerGestures.Finger finger0, FingerGestures.Finger finger1, UnityEngine.Vector2 refPos0, UnityEngine.Vector2 refPos1) { throw null; }
	public float totalRotation;
}
