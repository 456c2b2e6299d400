// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class PinchGestureRecognizer : MultiFingerGestureRecognizer
{
	public float delta;
	public float DeltaScale;
	public float MinDistance;
	public float MinDOT;
	public void RaiseOnPinchEnd() { throw null; }
	public void RaiseOnPinchMove() { throw null; }
}
