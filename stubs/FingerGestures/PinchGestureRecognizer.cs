// Stands in for FingerGestures' PinchGestureRecognizer (the gesture library can't be had here): it
// raises FingerGestures' pinch events; subclasses tell when a pinch begins and how it goes on.
public abstract partial class PinchGestureRecognizer : MultiFingerGestureRecognizer
{
	public float MinDOT = -0.7f;
	public float MinDistance = 5f;
	public float DeltaScale = 1f;

	/// <summary>The gap change that RaiseOnPinchMove reports.</summary>
	protected float delta;

	protected override void OnBegin(FingerGestures.IFingerList touches)
	{
		base.OnBegin(touches);
		FingerGestures.RaisePinchBegin(Position[0], Position[1]);
	}

	public void RaiseOnPinchMove()
	{
		FingerGestures.RaisePinchMove(Position[0], Position[1], delta);
	}

	public void RaiseOnPinchEnd()
	{
		FingerGestures.RaisePinchEnd(Position[0], Position[1]);
	}
}
