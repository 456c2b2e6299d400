// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class FingerGestures : UnityEngine.MonoBehaviour
{
	public static bool AllFingersMoving(params FingerGestures.Finger[] fingers) { throw null; }
	public static bool FingersMovedInOppositeDirections(FingerGestures.Finger finger0, FingerGestures.Finger finger1, float minDOT) { throw null; }
	public static FingerGestures.Finger GetFinger(int index) { throw null; }
	public static FingerGestures.GlobalTouchFilterDelegate GlobalTouchFilter { get; set; }
	public static FingerGestures Instance { get; set; }
	public int MaxFingers { get { throw null; } set { } }
	public static event FingerGestures.TapEventHandler OnDoubleTap;
	public static event FingerGestures.DragBeginEventHandler OnDragBegin;
	public static event FingerGestures.DragEndEventHandler OnDragEnd;
	public static event FingerGestures.DragMoveEventHandler OnDragMove;
	public static event FingerGestures.FingerDownEventHandler OnFingerDown;
	public static event FingerGestures.LongPressEventHandler OnLongPress;
	public static event FingerGestures.PinchEventHandler OnPinchBegin;
	public static event FingerGestures.PinchEventHandler OnPinchEnd;
	public static event FingerGestures.PinchMoveEventHandler OnPinchMove;
	public static event FingerGestures.RotationBeginEventHandler OnRotationBegin;
	public static event FingerGestures.RotationEndEventHandler OnRotationEnd;
	public static event FingerGestures.RotationMoveEventHandler OnRotationMove;
	public static event FingerGestures.TapEventHandler OnTap;
	public static event FingerGestures.DragBeginEventHandler OnTwoFingerDragBegin;
	public static event FingerGestures.DragEndEventHandler OnTwoFingerDragEnd;
	public static event FingerGestures.DragMoveEventHandler OnTwoFingerDragMove;
	public static event FingerGestures.LongPressEventHandler OnTwoFingerLongPress;
	public static event FingerGestures.TapEventHandler OnTwoFingerTap;
	public static FingerGestures.IFingerList Touches { get; set; }
	public delegate void DragBeginEventHandler(UnityEngine.Vector2 fingerPos, UnityEngine.Vector2 startPos);
	public delegate void DragEndEventHandler(UnityEngine.Vector2 fingerPos);
	public delegate void DragMoveEventHandler(UnityEngine.Vector2 fingerPos, UnityEngine.Vector2 delta);
	public partial class Finger
	{
		public UnityEngine.Vector2 DeltaPosition { get { throw null; } set { } }
		public float DistanceFromStart { get { throw null; } set { } }
		public int Index { get { throw null; } set { } }
		public FingerGestures.FingerPhase Phase { get { throw null; } set { } }
		public UnityEngine.Vector2 Position { get { throw null; } set { } }
		public UnityEngine.Vector2 PreviousPosition { get { throw null; } set { } }
		public UnityEngine.Vector2 StartPosition { get { throw null; } set { } }
	}
	public enum FingerPhase { Ended, PressDown, Stationary }
	public delegate bool GlobalTouchFilterDelegate(int fingerIndex, UnityEngine.Vector2 position);
	public partial interface IFingerList : System.Collections.IEnumerable
	{
		int Count { get; }
		float GetAverageDistanceFromStart();
		FingerGestures.Finger this[int index] { get; }
	}
	public delegate void LongPressEventHandler(UnityEngine.Vector2 fingerPos);
	public delegate void PinchEventHandler(UnityEngine.Vector2 fingerPos1, UnityEngine.Vector2 fingerPos2);
	public delegate void PinchMoveEventHandler(UnityEngine.Vector2 fingerPos1, UnityEngine.Vector2 fingerPos2, float delta);
	public delegate void RotationBeginEventHandler(UnityEngine.Vector2 fingerPos1, UnityEngine.Vector2 fingerPos2);
	public delegate void RotationEndEventHandler(UnityEngine.Vector2 fingerPos1, UnityEngine.Vector2 fingerPos2, float totalRotationAngle);
	public delegate void RotationMoveEventHandler(UnityEngine.Vector2 fingerPos1, UnityEngine.Vector2 fingerPos2, float rotationAngleDelta);
	public delegate void TapEventHandler(UnityEngine.Vector2 fingerPos);
	public delegate void FingerDownEventHandler(int fingerIndex, UnityEngine.Vector2 fingerPos);
	public delegate void FingerUpEventHandler(int fingerIndex, UnityEngine.Vector2 fingerPos, float timeHeldDown);
}
