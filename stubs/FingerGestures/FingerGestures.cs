// Stands in for FingerGestures' FingerGestures component (the gesture library can't be had here).
// Each Update reads the mouse from Input, one finger per button (left 0, right 1), and raises the
// finger and one-finger gesture events; the two-finger gestures come from the recognizers. A finger
// down or up, a tap, double tap or long press is also raised on the toolbox scripts (TB*) of the
// object under the finger, as the library's toolbox does.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class FingerGestures : MonoBehaviour
{
	public enum FingerPhase { None, PressDown, Stationary, Ended }

	public delegate bool GlobalTouchFilterDelegate(int fingerIndex, Vector2 position);
	public delegate void FingerDownEventHandler(int fingerIndex, Vector2 fingerPos);
	public delegate void FingerUpEventHandler(int fingerIndex, Vector2 fingerPos, float timeHeldDown);
	public delegate void TapEventHandler(Vector2 fingerPos);
	public delegate void LongPressEventHandler(Vector2 fingerPos);
	public delegate void DragBeginEventHandler(Vector2 fingerPos, Vector2 startPos);
	public delegate void DragMoveEventHandler(Vector2 fingerPos, Vector2 delta);
	public delegate void DragEndEventHandler(Vector2 fingerPos);
	public delegate void PinchEventHandler(Vector2 fingerPos1, Vector2 fingerPos2);
	public delegate void PinchMoveEventHandler(Vector2 fingerPos1, Vector2 fingerPos2, float delta);
	public delegate void RotationBeginEventHandler(Vector2 fingerPos1, Vector2 fingerPos2);
	public delegate void RotationMoveEventHandler(Vector2 fingerPos1, Vector2 fingerPos2, float rotationAngleDelta);
	public delegate void RotationEndEventHandler(Vector2 fingerPos1, Vector2 fingerPos2, float totalRotationAngle);

	public static event FingerDownEventHandler OnFingerDown;
	public static event FingerUpEventHandler OnFingerUp;
	public static event TapEventHandler OnTap;
	public static event TapEventHandler OnDoubleTap;
	public static event TapEventHandler OnTwoFingerTap;
	public static event LongPressEventHandler OnLongPress;
	public static event LongPressEventHandler OnTwoFingerLongPress;
	public static event DragBeginEventHandler OnDragBegin;
	public static event DragMoveEventHandler OnDragMove;
	public static event DragEndEventHandler OnDragEnd;
	public static event DragBeginEventHandler OnTwoFingerDragBegin;
	public static event DragMoveEventHandler OnTwoFingerDragMove;
	public static event DragEndEventHandler OnTwoFingerDragEnd;
	public static event PinchEventHandler OnPinchBegin;
	public static event PinchMoveEventHandler OnPinchMove;
	public static event PinchEventHandler OnPinchEnd;
	public static event RotationBeginEventHandler OnRotationBegin;
	public static event RotationMoveEventHandler OnRotationMove;
	public static event RotationEndEventHandler OnRotationEnd;

	/// <summary>A touch that this filter refuses when it goes down is ignored until it is lifted.</summary>
	public static GlobalTouchFilterDelegate GlobalTouchFilter { get; set; }
	public static FingerGestures Instance { get; private set; }

	/// <summary>The fingers that are down, in finger order.</summary>
	public static IFingerList Touches { get { return touches; } }
	static readonly FingerList touches = new FingerList();

	/// <summary>Pixels the fingers may move on average before a press becomes a drag.</summary>
	public float MoveTolerance = 5f;
	/// <summary>Seconds a press must be held still to be a long press, which is then no tap.</summary>
	public float LongPressDuration = 1f;
	/// <summary>Seconds within which a second tap of the same finger (mouse button) is a double tap instead of a tap.</summary>
	public float DoubleTapInterval = 0.3f;

	Finger[] fingers = { new Finger(0), new Finger(1) };
	int gestureFingers;	// most fingers down at once since the first went down; 0 when none is
	float gestureStart, lastTapTime = float.MinValue;
	bool moved, longPressed, dragging;
	Vector2 gesturePos;
	int gestureFinger, lastTapFinger = -1;	// the finger (mouse button) of the gesture and of the last tap

	public int MaxFingers
	{
		get { return fingers.Length; }
		set
		{
			fingers = new Finger[value];
			for (int i = 0; i < value; i++)
				fingers[i] = new Finger(i);
		}
	}

	public partial interface IFingerList : System.Collections.IEnumerable
	{
		int Count { get; }
		Finger this[int index] { get; }
		float GetAverageDistanceFromStart();
	}

	class FingerList : List<Finger>, IFingerList
	{
		public float GetAverageDistanceFromStart()
		{
			float sum = 0;
			foreach (Finger f in this)
				sum += f.DistanceFromStart;
			return Count == 0 ? 0 : sum / Count;
		}
	}

	public partial class Finger
	{
		public Finger(int index) { Index = index; }
		public int Index { get; private set; }
		public FingerPhase Phase { get; internal set; }
		public bool IsDown { get; internal set; }
		public Vector2 Position { get; internal set; }
		public Vector2 PreviousPosition { get; internal set; }
		public Vector2 StartPosition { get; internal set; }
		public float StartTime { get; internal set; }
		public Vector2 DeltaPosition { get { return Position - PreviousPosition; } }
		public float DistanceFromStart { get { return (Position - StartPosition).magnitude; } }
		internal bool filtered;
	}

	public static Finger GetFinger(int index)
	{
		return Instance.fingers[index];
	}

	/// <summary>True when every finger moved this frame.</summary>
	public static bool AllFingersMoving(params Finger[] fingers)
	{
		foreach (Finger f in fingers)
			if (f.DeltaPosition == Vector2.zero)
				return false;
		return true;
	}

	/// <summary>True when the two fingers' moves since they went down point apart, their cosine at most minDOT.</summary>
	public static bool FingersMovedInOppositeDirections(Finger finger0, Finger finger1, float minDOT)
	{
		return Vector2.Dot((finger0.Position - finger0.StartPosition).normalized, (finger1.Position - finger1.StartPosition).normalized) <= minDOT;
	}

	protected virtual void Awake()
	{
		Instance = this;
	}

	protected virtual void Update()
	{
		float now = Time.realtimeSinceStartup;
		Vector2 pos = Input.mousePosition;
		touches.Clear();
		foreach (Finger f in fingers)
		{
			bool down = Input.GetMouseButton(f.Index);
			f.PreviousPosition = f.Position;
			if (down && !f.IsDown && !f.filtered && GlobalTouchFilter != null && !GlobalTouchFilter(f.Index, pos))
				f.filtered = true;
			if (down && !f.filtered)
			{
				f.Position = pos;
				if (!f.IsDown)
				{
					f.IsDown = true;
					f.PreviousPosition = f.StartPosition = pos;
					f.StartTime = now;
					f.Phase = FingerPhase.PressDown;
					OnFingerDown?.Invoke(f.Index, pos);
					RaiseToolbox(pos, null, "RaiseFingerDown", f.Index, pos);
				}
				else
					f.Phase = f.DeltaPosition == Vector2.zero ? FingerPhase.Stationary : FingerPhase.PressDown;
				touches.Add(f);
			}
			else if (f.IsDown)
			{
				f.IsDown = false;
				f.Phase = FingerPhase.Ended;
				OnFingerUp?.Invoke(f.Index, f.Position, now - f.StartTime);
				RaiseToolbox(f.Position, null, "RaiseFingerUp", f.Index, f.Position, now - f.StartTime);
			}
			else
				f.Phase = FingerPhase.None;
			if (!down)
				f.filtered = false;
		}
		UpdateGestures(now);
	}

	// Tap, double tap, long press and drag, told apart by how many fingers were down together.
	void UpdateGestures(float now)
	{
		if (touches.Count > 0)
		{
			if (gestureFingers == 0)
			{
				gestureStart = now;
				moved = longPressed = dragging = false;
			}
			if (touches.Count > gestureFingers)
				gestureFingers = touches.Count;
			Finger f = touches[0];
			gesturePos = f.Position;
			gestureFinger = f.Index;
			moved |= touches.GetAverageDistanceFromStart() > MoveTolerance;
			if (moved && gestureFingers == 1)
			{
				if (!dragging)
					OnDragBegin?.Invoke(f.Position, f.StartPosition);
				else if (f.DeltaPosition != Vector2.zero)
					OnDragMove?.Invoke(f.Position, f.DeltaPosition);
				dragging = true;
			}
			if (!moved && !longPressed && now - gestureStart >= LongPressDuration)
			{
				longPressed = true;
				(gestureFingers == 1 ? OnLongPress : OnTwoFingerLongPress)?.Invoke(f.Position);
				if (gestureFingers == 1)
					RaiseToolbox(f.Position, null, "RaiseLongPress", f.Index, f.Position);
			}
		}
		else if (gestureFingers > 0)
		{
			if (dragging)
				OnDragEnd?.Invoke(gesturePos);
			else if (!moved && !longPressed)
			{
				TapEventHandler handler = OnTwoFingerTap;
				bool second = now - lastTapTime <= DoubleTapInterval && gestureFinger == lastTapFinger;
				if (gestureFingers == 1)
					handler = second ? OnDoubleTap : OnTap;
				lastTapTime = gestureFingers == 1 && !second ? now : float.MinValue;
				lastTapFinger = gestureFinger;
				handler?.Invoke(gesturePos);
				if (gestureFingers == 1)
					RaiseToolbox(gesturePos, second ? "DoubleTap" : "SingleTap", "RaiseTap", gestureFinger, gesturePos);
			}
			gestureFingers = 0;
		}
	}

	// The toolbox scripts of the object whose collider a ray from the main camera through the finger hits
	// get the gesture through their Raise method; a tap goes only to those whose tapMode is that kind of tap.
	static void RaiseToolbox(Vector2 pos, string tapMode, string method, params object[] args)
	{
		RaycastHit hit;
		if (Camera.main == null || !Physics.Raycast(Camera.main.ScreenPointToRay(pos), out hit)) return;
		foreach (TBComponent c in hit.collider.GetComponents<TBComponent>())
		{
			MethodInfo raise = c.GetType().GetMethod(method);
			FieldInfo mode = c.GetType().GetField("tapMode");
			if (raise != null && (mode == null || mode.GetValue(c).ToString() == tapMode))
				raise.Invoke(c, args);
		}
	}

	// The recognizers raise the two-finger events through these: only this class can raise its events.
	internal static void RaiseDragBegin(int fingerCount, Vector2 pos, Vector2 startPos) { (fingerCount == 1 ? OnDragBegin : OnTwoFingerDragBegin)?.Invoke(pos, startPos); }
	internal static void RaiseDragMove(int fingerCount, Vector2 pos, Vector2 delta) { (fingerCount == 1 ? OnDragMove : OnTwoFingerDragMove)?.Invoke(pos, delta); }
	internal static void RaiseDragEnd(int fingerCount, Vector2 pos) { (fingerCount == 1 ? OnDragEnd : OnTwoFingerDragEnd)?.Invoke(pos); }
	internal static void RaisePinchBegin(Vector2 pos1, Vector2 pos2) { OnPinchBegin?.Invoke(pos1, pos2); }
	internal static void RaisePinchMove(Vector2 pos1, Vector2 pos2, float delta) { OnPinchMove?.Invoke(pos1, pos2, delta); }
	internal static void RaisePinchEnd(Vector2 pos1, Vector2 pos2) { OnPinchEnd?.Invoke(pos1, pos2); }
	internal static void RaiseRotationBegin(Vector2 pos1, Vector2 pos2) { OnRotationBegin?.Invoke(pos1, pos2); }
	internal static void RaiseRotationMove(Vector2 pos1, Vector2 pos2, float delta) { OnRotationMove?.Invoke(pos1, pos2, delta); }
	internal static void RaiseRotationEnd(Vector2 pos1, Vector2 pos2, float total) { OnRotationEnd?.Invoke(pos1, pos2, total); }
}
