using UnityEngine;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;

/// <summary>
/// Attach to the main camera. The camera looks at a point on the map from a distance, along its
/// heading (yaw) and tilt (pitch). Camera keys, drags, the wheel and pinch/rotate gestures that
/// InputManager passes on (after MoveTest and the UI had their turn) pan, zoom and turn the view;
/// the point stays on the map and the distance within its limits. Moves glide to their target
/// unless made instant. Settlement mode looks at one settlement and holds the view until
/// SetNormalMode takes the camera back to where it was.
/// </summary>
public class CameraController : MonoBehaviour, InputManager.IDragEventConsumer, InputManager.IScrollWheelConsumer,
    InputManager.IPinchEventConsumer, InputManager.IRotateEventConsumer, InputManager.IAutoRepeatKeyConsumer
{
    public enum Mode
    {
        Normal,
        Settlement,
    }

    public static CameraController Instance { get; private set; }

    /// <summary>
    /// The main camera's transform, kept so per-frame callers need no lookup.
    /// </summary>
    public static Transform CameraTransform { get; private set; }

    public Mode CurrentMode { get; private set; }

    public float minDistance = 40f;
    public float maxDistance = 2500f;
    /// <summary>
    /// Tilt below level at the nearest and the farthest distance; zooming moves between them.
    /// </summary>
    public float minPitch = 30f;
    public float maxPitch = 70f;
    public float settlementDistance = 250f;
    /// <summary>
    /// Key pan per second as a fraction of the distance, and key zoom per second.
    /// </summary>
    public float keyPanSpeed = 1f;
    public float keyZoomSpeed = 1.5f;
    public float wheelZoomRate = 2f;
    /// <summary>
    /// Degrees of turn per pixel of a right-button drag.
    /// </summary>
    public float dragTurnRate = 0.3f;
    /// <summary>
    /// How fast a move glides to its target, per second.
    /// </summary>
    public float glideRate = 5f;

    Vector3 lookAtPos;
    float yaw;
    float pitch = 45f;
    float distance = 300f;
    Vector3 targetPosition;
    Quaternion targetRotation;
    Vector3 returnPosition;
    Quaternion returnRotation;
    Vector2 lastDragPos;
    float gestureStartDistance, gestureStartYaw;
    bool moved;

    void Awake()
    {
        Instance = this;
        CameraTransform = transform;
    }

    /// <summary>
    /// Unless a move was asked for first, the camera starts from where the scene put it.
    /// </summary>
    void Start()
    {
        if (!moved)
        {
            MoveTo(transform.position, transform.eulerAngles);
        }
        int priority = (int)InputManager.Priority.Camera;
        InputManager.RegisterForDragEvents(this, priority);
        InputManager.RegisterForScrollWheelEvents(this, priority);
        InputManager.RegisterForPinchEvents(this, priority);
        InputManager.RegisterForRotateEvents(this, priority);
        InputManager.RegisterForAutoRepeatKeyEvents(this, priority);
    }

    void LateUpdate()
    {
        float t = Mathf.Clamp01(glideRate * Time.deltaTime);
        transform.position = Vector3.Lerp(transform.position, targetPosition, t);
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, t);
    }

    /// <summary>
    /// Only the heading (y) of euler is kept; the tilt follows the distance.
    /// </summary>
    public void LookAt(Vector3 pos, Vector3 euler, float dist, bool instant = false)
    {
        lookAtPos = pos;
        yaw = euler.y;
        SetDistance(dist);
        UpdateTarget(instant);
    }

    /// <summary>
    /// Puts the camera at pos with the given angles at once, as they are (bookmarks, saved games).
    /// </summary>
    public void MoveInstant(Vector3 pos, Vector3 euler)
    {
        MoveTo(pos, euler);
        transform.position = targetPosition;
        transform.rotation = targetRotation;
    }

    /// <summary>
    /// Glides to pos and the given angles. The point looked at is where the view meets the ground
    /// (y 0).
    /// </summary>
    public void MoveTo(Vector3 pos, Vector3 euler)
    {
        moved = true;
        targetPosition = pos;
        targetRotation = Quaternion.Euler(euler);
        yaw = euler.y;
        pitch = euler.x;
        Vector3 forward = targetRotation * Vector3.forward;
        if (forward.y < 0f)
        {
            distance = pos.y / -forward.y;
        }
        lookAtPos = pos + forward * distance;
    }

    /// <summary>
    /// Looks at the settlement on the square. saveReturnView keeps the current view for
    /// SetNormalMode (entering the settlement screen, not moving between settlements). With
    /// skipIfOnScreen the camera stays where it is if the settlement is already in view.
    /// </summary>
    public void SetSettlementMode(SPos square, bool saveReturnView, bool skipIfOnScreen)
    {
        if (saveReturnView && CurrentMode != Mode.Settlement)
        {
            returnPosition = targetPosition;
            returnRotation = targetRotation;
        }
        CurrentMode = Mode.Settlement;

        Vector3 pos = SMap.SquareCenterToWorld(square);
        if (skipIfOnScreen)
        {
            Vector3 v = GetComponent<Camera>().WorldToViewportPoint(pos);
            if (v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f)
            {
                return;
            }
        }
        LookAt(pos, new Vector3(0f, yaw, 0f), settlementDistance);
    }

    /// <summary>
    /// Leaves settlement mode and glides back to the view kept when it was entered.
    /// </summary>
    public void SetNormalMode()
    {
        if (CurrentMode == Mode.Settlement)
        {
            CurrentMode = Mode.Normal;
            MoveTo(returnPosition, returnRotation.eulerAngles);
        }
    }

    /// <summary>
    /// A new map may be smaller: the view is put back on it at once, in normal mode.
    /// </summary>
    public void OnNewMap()
    {
        CurrentMode = Mode.Normal;
        SetDistance(distance);
        UpdateTarget(true);
    }

    void SetDistance(float dist)
    {
        distance = Mathf.Clamp(dist, minDistance, maxDistance);
        pitch = Mathf.Lerp(minPitch, maxPitch, (distance - minDistance) / (maxDistance - minDistance));
    }

    /// <summary>
    /// Keeps the point on the map and on the terrain, and sets the camera's target from the point,
    /// the angles and the distance.
    /// </summary>
    void UpdateTarget(bool instant)
    {
        moved = true;
        if (SMap.Current != null)
        {
            Vector3 mapEnd = SMap.SquareToWorld(new SPos(SMap.CurWidth, SMap.CurHeight));
            lookAtPos.x = Mathf.Clamp(lookAtPos.x, 0f, mapEnd.x);
            lookAtPos.z = Mathf.Clamp(lookAtPos.z, 0f, mapEnd.z);
            lookAtPos.y = HeightMapManager.GetLimitedHeightAtPoint(lookAtPos.x, lookAtPos.z);
        }
        targetRotation = Quaternion.Euler(pitch, yaw, 0f);
        targetPosition = lookAtPos - targetRotation * Vector3.forward * distance;
        if (instant)
        {
            transform.position = targetPosition;
            transform.rotation = targetRotation;
        }
    }

    /// <summary>
    /// Moves the point along the ground, right and forward of the heading, in fractions of the
    /// distance.
    /// </summary>
    void Pan(float right, float forward)
    {
        Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
        lookAtPos += (heading * new Vector3(right, 0f, forward)) * distance;
    }

    public bool BeginDrag(InputManager.DragData ev)
    {
        lastDragPos = ev.StartPos;
        return CurrentMode == Mode.Normal;
    }

    /// <summary>
    /// The right mouse button turns the view; any other drag pulls the map along with the pointer.
    /// </summary>
    public void DragMove(InputManager.DragData ev)
    {
        Vector2 delta = ev.CurrentPosition - lastDragPos;
        lastDragPos = ev.CurrentPosition;
        if (ev.Button == 1)
        {
            yaw += delta.x * dragTurnRate;
        }
        else
        {
            Pan(-delta.x / Screen.height, -delta.y / Screen.height);
        }
        UpdateTarget(true);
    }

    public void EndDrag(InputManager.DragData ev)
    {
    }

    /// <summary>
    /// A positive amount pulls out.
    /// </summary>
    public bool WheelScrolled(Vector2 mousePos, float amount)
    {
        if (CurrentMode != Mode.Normal)
        {
            return false;
        }
        SetDistance(distance * (1f + amount * wheelZoomRate));
        UpdateTarget(false);
        return true;
    }

    public bool BeginPinch(InputManager.PinchData ev)
    {
        gestureStartDistance = distance;
        return CurrentMode == Mode.Normal;
    }

    /// <summary>
    /// Spreading the fingers zooms in, so the map follows them.
    /// </summary>
    public void PinchMove(InputManager.PinchData ev)
    {
        SetDistance(gestureStartDistance / ev.PinchRatio);
        UpdateTarget(true);
    }

    public void EndPinch(InputManager.PinchData ev)
    {
    }

    public bool BeginRotate(InputManager.RotateData ev)
    {
        gestureStartYaw = yaw;
        return CurrentMode == Mode.Normal;
    }

    public void RotateMove(InputManager.RotateData ev)
    {
        yaw = gestureStartYaw + ev.RotateAngle;
        UpdateTarget(true);
    }

    public void EndRotate(InputManager.RotateData ev)
    {
    }

    /// <summary>
    /// A press moves one repeat step at once; holding the key repeats through OnKeyRepeat.
    /// </summary>
    public bool OnKey(HotKey.HotKeyCommand command, bool down)
    {
        return down && CurrentMode == Mode.Normal && KeyMove(command, 1f / 30f);
    }

    public void OnKeyRepeat(HotKey.HotKeyCommand command, float deltaRealTime)
    {
        if (CurrentMode == Mode.Normal)
        {
            KeyMove(command, deltaRealTime);
        }
    }

    bool KeyMove(HotKey.HotKeyCommand command, float time)
    {
        float pan = keyPanSpeed * time;
        switch (command)
        {
            case HotKey.HotKeyCommand.CameraLeft:
                Pan(-pan, 0f);
                break;
            case HotKey.HotKeyCommand.CameraRight:
                Pan(pan, 0f);
                break;
            case HotKey.HotKeyCommand.CameraForward:
                Pan(0f, pan);
                break;
            case HotKey.HotKeyCommand.CameraBack:
                Pan(0f, -pan);
                break;
            case HotKey.HotKeyCommand.CameraZoomIn:
                SetDistance(distance * (1f - keyZoomSpeed * time));
                break;
            case HotKey.HotKeyCommand.CameraZoomOut:
                SetDistance(distance * (1f + keyZoomSpeed * time));
                break;
            default:
                return false;
        }
        UpdateTarget(false);
        return true;
    }
}
