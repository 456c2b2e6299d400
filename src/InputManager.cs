/*
 * Routes keyboard keys, the mouse wheel and FingerGestures touch and mouse gestures to consumer
 * objects that register by event kind with an integer priority. For each event it walks that
 * kind's priority-sorted list and stops at the first consumer that returns true. For drag,
 * tap-and-drag, pinch, rotate and the combined two-finger DRZ gesture, the in-flight data and the
 * consumer that claimed it are kept in static fields, so later move and end callbacks go straight
 * to that consumer. Registered screen rectangles, the UI camera and a global block flag (set while
 * modal key handlers are stacked) keep input away from consumers. One MonoBehaviour instance
 * subscribes to the gesture events in Start and, each Update, polls the wheel, key auto-repeats
 * and DRZ state.
 */
using UnityEngine;
using System.Collections.Generic;
using Neutronium;


// The InputManager class deals with everything menu/input related.
// It's the interface between the user input and the UI.
public class InputManager
    : MonoBehaviour
{
    /// <summary>
    /// Set by the first InputManager whose Start runs; any later component destroys itself there,
    /// and OnDestroy only unsubscribes when it is this one.
    /// </summary>
    static InputManager instance;

    /// <summary>
    /// Stays set even when no consumer claimed the drag (currentDragConsumer null). In that case
    /// move callbacks do nothing, but pinch and rotate begin still see a gesture in progress and
    /// refuse to start until the drag ends.
    /// </summary>
    static DragData currentDragEvent;
    /// <summary>
    /// When non-null it takes precedence over currentDragEvent in every drag move and end handler,
    /// one- or two-finger.
    /// </summary>
    static DragData currentTapAndDragEvent;
    static PinchData currentPinchEvent;
    static RotateData currentRotateEvent;
    /// <summary>
    /// Unlike the other gestures, the DRZ event is started, moved and ended by polling in Update
    /// rather than by FingerGestures callbacks.
    /// </summary>
    static DRZData currentDRZEvent;

    /// <summary>
    /// The consumer that returned true from BeginDrag for the current drag; null when every
    /// consumer declined.
    /// </summary>
    static IDragEventConsumer currentDragConsumer;
    static ITapAndDragEventConsumer currentTapAndDragConsumer;
    static IPinchEventConsumer currentPinchConsumer;
    static IRotateEventConsumer currentRotateConsumer;
    static IDRZEventConsumer currentDRZConsumer;

    /// <summary>
    /// Written by the tap handlers and read by StartedTapAndDrag to decide whether a new drag
    /// follows a tap with the same finger count.
    /// </summary>
    int lastTapNumFingers;
    /// <summary>
    /// Starting at float.MinValue makes the elapsed time huge, so no drag can count as a
    /// tap-and-drag before the first tap.
    /// </summary>
    float lastTapTime = float.MinValue;
    /// <summary>
    /// When set, the next key event with a key code that reaches the hot-key stage is swallowed and
    /// the flag cleared. Events arriving while a named GUI control has focus return earlier and
    /// leave the flag set.
    /// </summary>
    public static bool IgnoreNextKeypress = false;
    /// <summary>
    /// Used as a stack: only the last-added handler receives hot-key commands while input is
    /// blocked, and a non-empty stack is what AddModalKeyHandler uses to block input.
    /// </summary>
    static List<IHotKeyConsumer> ModalKeyHandlers = new List<IHotKeyConsumer>();
    /// <summary>
    /// Rectangles in GUI coordinates (origin at the top left) paired with their owner;
    /// PositionBlocked flips pointer y before testing against them.
    /// </summary>
    static List<Pair<object,Rect>> blockedAreas = new List<Pair<object,Rect>>();
    /// <summary>
    /// While true, PositionBlocked reports every position as blocked, and wheel handling and
    /// auto-repeats are skipped.
    /// </summary>
    static bool InputBlocked = false;
    /// <summary>
    /// Each list pairs a consumer with its priority and is kept in ascending priority order by
    /// AddConsumer, so iteration visits the smallest number first.
    /// </summary>
    static List<Pair<IDragEventConsumer, int>> dragConsumers = new List<Pair<IDragEventConsumer, int>>();
    static List<Pair<ITapAndDragEventConsumer, int>> tapAndDragConsumers = new List<Pair<ITapAndDragEventConsumer, int>>();
    static List<Pair<IPinchEventConsumer, int>> pinchConsumers = new List<Pair<IPinchEventConsumer, int>>();
    static List<Pair<IRotateEventConsumer, int>> rotateConsumers = new List<Pair<IRotateEventConsumer, int>>();
    static List<Pair<IScrollWheelConsumer, int>> scrollWheelConsumers = new List<Pair<IScrollWheelConsumer, int>>();
    static List<Pair<IHotKeyConsumer, int>> hotKeyConsumers = new List<Pair<IHotKeyConsumer, int>>();
    static List<Pair<IAutoRepeatKeyConsumer, int>> autoRepeatConsumers = new List<Pair<IAutoRepeatKeyConsumer, int>>();
    static List<Pair<ITapEventConsumer, int>> tapConsumers = new List<Pair<ITapEventConsumer, int>>();
    static List<Pair<IDoubleTapEventConsumer, int>> doubleTapConsumers = new List<Pair<IDoubleTapEventConsumer, int>>();
    static List<Pair<IDRZEventConsumer, int>> drzConsumers = new List<Pair<IDRZEventConsumer, int>>();
    static List<Pair<ILongPressEventConsumer, int>> longPressConsumers = new List<Pair<ILongPressEventConsumer, int>>();



    /// <summary>
    /// Active repeats for held auto-repeat hot keys. One is added when an auto-repeat consumer
    /// handles the key; it is removed once the key is up, when input is blocked, or when its
    /// consumer is unregistered.
    /// </summary>
    static List<HotKeyAutoRepeat> autoRepeats = new List<HotKeyAutoRepeat>();

    public static bool IsTouchControlled
    {
        get
        {
            // True whenever Unity reports no mouse attached.
            return !Input.mousePresent;
        }
    }

    // This methods ensures that the InputManager is created before
    // anything else tries to access it.
    public static void EnsureInstanceExists()
    {
        // instance is only assigned when the new component's Start runs, so a second call before
        // then adds another object whose component destroys itself in its own Start.
        if (instance == null)
        {
            GameObject g = new GameObject("Input Controller");
            g.AddComponent<InputManager>();
        }
    }

    // Pairs in lists are consumer and priority.
    // Arrange so highest priority (smallest number) is first.
    public static void RegisterForDragEvents(IDragEventConsumer dec, int priority)
    {
        AddConsumer(dragConsumers, dec, priority);
    }
    public static void RegisterForTapAndDragEvents(ITapAndDragEventConsumer dec, int priority)
    {
        AddConsumer(tapAndDragConsumers, dec, priority);
    }

    public static void RegisterForPinchEvents(IPinchEventConsumer pec, int priority)
    {
        AddConsumer(pinchConsumers, pec, priority);
    }

    public static void RegisterForRotateEvents(IRotateEventConsumer rec, int priority)
    {
        AddConsumer(rotateConsumers, rec, priority);
    }

    public static void RegisterForScrollWheelEvents(IScrollWheelConsumer swc, int priority)
    {
        AddConsumer(scrollWheelConsumers, swc, priority);
    }

    public static void RegisterForHotKeyEvents(IHotKeyConsumer hkc, int priority)
    {
        AddConsumer(hotKeyConsumers, hkc, priority);
    }

    public static void RegisterForAutoRepeatKeyEvents(IAutoRepeatKeyConsumer arc, int priority)
    {
        AddConsumer(autoRepeatConsumers, arc, priority);
    }

    public static void RegisterForTapEvents(ITapEventConsumer tec, int priority)
    {
        AddConsumer(tapConsumers, tec, priority);
    }

    public static void RegisterForDoubleTapEvents(IDoubleTapEventConsumer tec, int priority)
    {
        AddConsumer(doubleTapConsumers, tec, priority);
    }

    public static void RegisterForDRZEvents(IDRZEventConsumer drvc, int priority)
    {
        AddConsumer(drzConsumers, drvc, priority);
    }

    public static void RegisterForLongPressEvents(ILongPressEventConsumer lp, int priority)
    {
        AddConsumer(longPressConsumers, lp, priority);
    }

    /// <summary>
    /// Compares by reference and also drops the object's pending auto-repeats. It does not clear
    /// the current drag, pinch, rotate or DRZ consumer fields, so a gesture already claimed by obj
    /// keeps reporting to it until that gesture ends. Blocked areas and modal handlers are left
    /// alone.
    /// </summary>
    public static void UnregisterAll(object obj)
    {
        dragConsumers.RemoveAll(x => x.first == obj);
        tapAndDragConsumers.RemoveAll(x => x.first == obj);
        pinchConsumers.RemoveAll(x => x.first == obj);
        rotateConsumers.RemoveAll(x => x.first == obj);
        scrollWheelConsumers.RemoveAll(x => x.first == obj);
        hotKeyConsumers.RemoveAll(x => x.first == obj);
        autoRepeatConsumers.RemoveAll(x => x.first == obj);
        autoRepeats.RemoveAll(x => x.consumer == obj);
        tapConsumers.RemoveAll(x => x.first == obj);
        doubleTapConsumers.RemoveAll(x => x.first == obj);
        drzConsumers.RemoveAll(x => x.first == obj);
        longPressConsumers.RemoveAll(x => x.first == obj);
    }

    /// <summary>
    /// Duplicate holder/rect pairs are kept as separate entries; any one of them is enough to block
    /// a position.
    /// </summary>
    internal static void RegisterUnityGUIArea(object holder, Rect ua)
    {
        blockedAreas.Add(new Pair<object, Rect>(holder, ua));
    }

    internal static void ReleaseUnityGUIArea(object holder, Rect ua)
    {
        // Rect equality compares values, so every entry with this holder and an equal rectangle is
        // removed, duplicates included.
        blockedAreas.RemoveAll(x => x.first == holder && x.second == ua);
    }

    internal static void ReleaseAllUnityGUIAreas(object holder)
    {
        blockedAreas.RemoveAll(x => x.first == holder);
    }

    /// <summary>
    /// Blocking drops every in-flight gesture without calling EndDrag, EndPinch, EndRotate or
    /// DRZEnd on the consumers that claimed them, and forgets all auto-repeats. Unblocking only
    /// clears the flag.
    /// </summary>
    public static void BlockAllInput(bool block)
    {
        if (block)
        {
            currentTapAndDragEvent = null;
            currentTapAndDragConsumer = null;
            currentDragEvent = null;
            currentDragConsumer = null;
            currentPinchEvent = null;
            currentPinchConsumer = null;
            currentRotateEvent = null;
            currentRotateConsumer = null;
            currentDRZConsumer = null;
            currentDRZEvent = null;
            autoRepeats.Clear();
        }
        InputBlocked = block;
    }

    /// <summary>
    /// Only the first handler pushed onto an empty stack blocks input; later pushes just stack on
    /// top and take over key delivery.
    /// </summary>
    public static void AddModalKeyHandler(IHotKeyConsumer handler)
    {
        if (ModalKeyHandlers.Count == 0)
        {
            BlockAllInput(true);
        }
        ModalKeyHandlers.Add(handler);
    }

    /// <summary>
    /// Popping an empty stack does nothing.
    /// </summary>
    public static void PopModalKeyHandler()
    {
        if (ModalKeyHandlers.Count == 0)
        {
            return;
        }
        ModalKeyHandlers.RemoveAt(ModalKeyHandlers.Count - 1);
        // Unblocks only when the stack empties. Because only the flag is checked, this also lifts
        // a block that was set by a direct BlockAllInput(true) call.
        if (ModalKeyHandlers.Count == 0 && InputBlocked)
        {
            BlockAllInput(false);
        }
    }

    // Helper function to check if user is pressing one or both Ctrl keys.
    public static bool CtrlKeyPressed()
    {
        // Command keys count as well, so the macOS Cmd key is treated the same as Ctrl.
        bool ret = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                      Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
        return ret;
    }

    void Start()
    {
        // Singleton check. Destroying only this component leaves its GameObject in place and skips
        // all event subscription.
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Object.Destroy(this);
            return;
        }

        // Creates the FingerGestures object and installs the global touch filter when none exists
        // yet.
        InitFingerGestures();

        // Set up event handling for FingerGestures
        FingerGestures.OnDragBegin += FingerGestures_OnDragBegin;
        // The handlers below are static-event subscriptions; OnDestroy removes the same set.
        FingerGestures.OnDragMove +=new  FingerGestures.DragMoveEventHandler(FingerGestures_OnDragMove);
        FingerGestures.OnDragEnd += new FingerGestures.DragEndEventHandler(FingerGestures_OnDragEnd);

        FingerGestures.OnRotationBegin += new FingerGestures.RotationBeginEventHandler(FingerGestures_OnRotationBegin);
        FingerGestures.OnRotationEnd +=new  FingerGestures.RotationEndEventHandler(FingerGestures_OnRotationEnd);
        FingerGestures.OnRotationMove +=new  FingerGestures.RotationMoveEventHandler(FingerGestures_OnRotationMove);

        FingerGestures.OnPinchBegin += new FingerGestures.PinchEventHandler(FingerGestures_OnPinchBegin);
        FingerGestures.OnPinchEnd +=new FingerGestures.PinchEventHandler(FingerGestures_OnPinchEnd);
        FingerGestures.OnPinchMove +=new  FingerGestures.PinchMoveEventHandler(FingerGestures_OnPinchMove);

        FingerGestures.OnTwoFingerDragBegin += new FingerGestures.DragBeginEventHandler(FingerGestures_OnTwoFingerDragBegin);
        FingerGestures.OnTwoFingerDragEnd +=new  FingerGestures.DragEndEventHandler(FingerGestures_OnTwoFingerDragEnd);
        FingerGestures.OnTwoFingerDragMove +=new  FingerGestures.DragMoveEventHandler(FingerGestures_OnTwoFingerDragMove);

        // One-finger taps, double taps and long presses go to consumers. The two-finger tap only
        // records time and finger count for tap-and-drag.
        FingerGestures.OnTap += new FingerGestures.TapEventHandler(FingerGestures_OnTap);
        FingerGestures.OnDoubleTap +=new FingerGestures.TapEventHandler(FingerGestures_OnDoubleTap);
        FingerGestures.OnTwoFingerTap += new FingerGestures.TapEventHandler(FingerGestures_OnTwoFingerTap);
        FingerGestures.OnTwoFingerLongPress += new FingerGestures.LongPressEventHandler(FingerGestures_OnTwoFingerLongPress);
        FingerGestures.OnLongPress += new FingerGestures.LongPressEventHandler(FingerGestures_OnLongPress);
    }

    void OnDestroy()
    {
        // A duplicate component never subscribed, so it must not clear instance or detach the real
        // instance's handlers.
        if (instance != this)
        {
            return;
        }
        instance = null;

        // The FingerGestures object survives scene loads, and its static events would otherwise
        // keep invoking this destroyed component.
        FingerGestures.OnDragBegin -= FingerGestures_OnDragBegin;
        FingerGestures.OnDragMove -= FingerGestures_OnDragMove;
        FingerGestures.OnDragEnd -= FingerGestures_OnDragEnd;

        FingerGestures.OnRotationBegin -= FingerGestures_OnRotationBegin;
        FingerGestures.OnRotationEnd -= FingerGestures_OnRotationEnd;
        FingerGestures.OnRotationMove -= FingerGestures_OnRotationMove;

        FingerGestures.OnPinchBegin -= FingerGestures_OnPinchBegin;
        FingerGestures.OnPinchEnd -= FingerGestures_OnPinchEnd;
        FingerGestures.OnPinchMove -= FingerGestures_OnPinchMove;

        FingerGestures.OnTwoFingerDragBegin -= FingerGestures_OnTwoFingerDragBegin;
        FingerGestures.OnTwoFingerDragEnd -= FingerGestures_OnTwoFingerDragEnd;
        FingerGestures.OnTwoFingerDragMove -= FingerGestures_OnTwoFingerDragMove;

        FingerGestures.OnTap -= FingerGestures_OnTap;
        FingerGestures.OnDoubleTap -= FingerGestures_OnDoubleTap;
        FingerGestures.OnTwoFingerTap -= FingerGestures_OnTwoFingerTap;
        FingerGestures.OnTwoFingerLongPress -= FingerGestures_OnTwoFingerLongPress;
        FingerGestures.OnLongPress -= FingerGestures_OnLongPress;
    }

    // Initialise FingerGestures
    void InitFingerGestures()
    {
        // Uses Unity's object-to-bool check. When FingerGestures already exists, nothing here runs
        // and the global touch filter below is not installed by this code.
        if (!FingerGestures.Instance)
        {
            string prefab = null;
            if (Application.isEditor)
            {
                prefab = "UI/FingerGestures/Prefabs/Mouse Gestures";
            }
            else
            {
                prefab = "UI/FingerGestures/Prefabs/Mouse Gestures";
            }
            GameObject prefabGO = Resources.Load(prefab) as GameObject;
            Irrelevant.Assets.Scripts.Debugging.MyDebug.Info("Progress", "Creating FingerGestures using " + prefabGO.name);
            GameObject go = Instantiate(prefabGO) as GameObject;
            go.name = prefabGO.name;
            // Keeps the gesture object alive across scene loads.
            DontDestroyOnLoad(go.gameObject);

            // FingerGestures consults FSGlobalTouchFilter for each touch; a false result comes
            // from positions that are blocked or over NGUI UI.
            FingerGestures.GlobalTouchFilter = new FingerGestures.GlobalTouchFilterDelegate(FSGlobalTouchFilter);
        }
    }

    // We want to filter all input of touches over any GUI element that belogns to any camera that exists.
    // Only need to worry about GUI.
    bool FSGlobalTouchFilter(int touch, Vector2 pos)
    {
        // The touch index is not used; only the position matters.
        if (PositionBlocked(pos))
        {
            return false;
        }
        if (UICamera.isOverUI)
        {
            return false;
        }
        return true;
    }

    void Update()
    {
        // Runs every frame in this order: wheel, key auto-repeats, then the polled DRZ gesture.
        TestScrollWheelEvents();
        DoAutoRepeats();
        UpdateDRZ();
    }

    void OnGUI()
    {
        // OnGUI may run several times per frame for different event types; only key events are
        // handled here.
        Event e = Event.current;
        if (e.isKey)
        {
            // A non-empty name means a named GUI control such as a text field holds keyboard
            // focus.
            if (!string.IsNullOrEmpty(GUI.GetNameOfFocusedControl()))
            {
                return;        // Text field has focus. If so, don't do anything.
            }
            KeyCode kc = e.keyCode;
            EventModifiers em = e.modifiers;
            // Keeps only the four modifier bits, so flags such as caps lock, numeric keypad or
            // function key do not stop a hot key from matching.
            em &= EventModifiers.Alt | EventModifiers.Command | EventModifiers.Control | EventModifiers.Shift;
            // Character events with KeyCode.None are ignored.
            if (e.keyCode != KeyCode.None)
            {
                // Input.GetKey reports whether the key is held, so this is true for a key-down
                // event and normally false for the key-up event.
                bool isKeyDown = Input.GetKey(e.keyCode);
                if (IgnoreNextKeypress)
                {
                    IgnoreNextKeypress = false;
                    return;
                }

                // The first hot key in the global list that matches the key and modifiers is
                // handled and the loop stops; while the key is down, hot keys without
                // NotifyOnKeyDown are skipped and so only fire on release.
                foreach (Irrelevant.Assets.Scripts.UI.HotKey hk in Irrelevant.Assets.Scripts.UI.HotKey.HotKeys)
                {
                    if (isKeyDown && !hk.NotifyOnKeyDown)
                    {
                        continue;
                    }
                    if (hk.TestMatches(kc, em))
                    {
                        // While blocked, only the top modal handler sees the command, its return
                        // value is ignored, and no auto-repeat can start.
                        if (InputBlocked)
                        {
                            // If input is blocked, bypass looking at all keys and send them to the modal input only.
                            if (ModalKeyHandlers.Count != 0)
                            {
                                IHotKeyConsumer ihk = ModalKeyHandlers[ModalKeyHandlers.Count - 1];
                                ihk.OnKey(hk.Command, isKeyDown);
                            }
                        }
                        else if (hk.AutoRepeat)
                        {
                            // The first auto-repeat consumer that handles the command is tied to
                            // the key through a new HotKeyAutoRepeat entry; lower-priority
                            // consumers are not asked.
                            foreach (Pair<IAutoRepeatKeyConsumer, int> hkc in autoRepeatConsumers)
                            {
                                bool handled = hkc.first.OnKey(hk.Command, isKeyDown);
                                if (handled)
                                {
                                    autoRepeats.Add(new HotKeyAutoRepeat(hk, hkc.first));
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Non-repeating hot keys go down the priority list until one consumer
                            // returns true.
                            foreach (Pair<IHotKeyConsumer, int> hkc in hotKeyConsumers)
                            {
                                bool handled = hkc.first.OnKey(hk.Command, isKeyDown);
                                if (handled)
                                {
                                    break;
                                }
                            }
                        }
                        // Ensures at most one hot key acts on a single key event even if several
                        // definitions match.
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tap-and-drag wins if both are set. All four fields are cleared regardless, so an unclaimed
    /// drag ends silently and the next drag starts from a clean state.
    /// </summary>
    void FingerGestures_OnDragEnd(Vector2 fingerPos)
    {
        if (currentTapAndDragEvent != null)
        {
            if (currentTapAndDragConsumer != null)
            {
                currentTapAndDragConsumer.EndDrag(currentTapAndDragEvent);
            }
        }
        else if (currentDragEvent != null)
        {
            if (currentDragConsumer != null)
            {
                currentDragConsumer.EndDrag(currentDragEvent);
            }
        }
        currentTapAndDragEvent = null;
        currentTapAndDragConsumer = null;
        currentDragEvent = null;
        currentDragConsumer = null;
    }

    /// <summary>
    /// Mutates the same DragData object handed to BeginDrag, so consumers see the live
    /// CurrentPosition next to the unchanged StartPos; the delta argument is not used.
    /// </summary>
    void FingerGestures_OnDragMove(Vector2 fingerPos, Vector2 delta)
    {
        if (currentTapAndDragEvent != null)
        {
            if (currentTapAndDragConsumer != null)
            {
                currentTapAndDragEvent.CurrentPosition = fingerPos;
                currentTapAndDragConsumer.DragMove(currentTapAndDragEvent);
            }
        }
        else if (currentDragEvent != null)
        {
            if (currentDragConsumer != null)
            {
                currentDragEvent.CurrentPosition = fingerPos;
                currentDragConsumer.DragMove(currentDragEvent);
            }
        }
    }

    void FingerGestures_OnDragBegin(Vector2 fingerPos, Vector2 startPos)
    {
        // Blocking is decided by where the drag started, not by where the finger is now.
        if (!PositionBlocked(startPos))
        {
            int button; int numDown;
            // numDown is the number of active FingerGestures touches; button is the mouse button
            // index, or -1 when any real touch exists.
            GetDragFingerData(out numDown, out button);
            DragData dde = new DragData();
            dde.StartPos = startPos;
            dde.CurrentPosition = startPos;
            dde.NumDown = numDown;
            dde.Button = button;   // used exclusively for mouse buttons. Value is -1 for touches.

            // If the drag is a starting a tap and drag event, we need to start that instead.
            // The rest of the TapAndDrag events (drag move, drag end) are then broadcasted
            // as tap and drag, until another drag starts.
            if (StartedTapAndDrag(dde))
            {
                return;
            }

            // Set before consumers are asked and kept even if none claims it, which marks a drag
            // in progress and stops pinch or rotate from starting until it ends.
            currentDragEvent = dde;
            currentDragConsumer = null;
            foreach (Pair<IDragEventConsumer, int> p in dragConsumers)
            {
                bool handled = p.first.BeginDrag(currentDragEvent);
                if (handled)
                {
                    currentDragConsumer = p.first;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Example: a one-finger tap at 10.0 s followed by a one-finger drag at 10.7 s is offered to
    /// tap-and-drag consumers; the same drag at 11.2 s has 1.2 s elapsed and falls back to a plain
    /// drag. lastTapTime is not reset, so several drags within a second of one tap each qualify.
    /// </summary>
    bool StartedTapAndDrag(DragData ev)
    {
        if ((Time.realtimeSinceStartup - lastTapTime) > 1.0f)
        {
            return false;   // > 1s elapsed since last tap
        }
        if (lastTapNumFingers != ev.NumDown)
        {
            return false;   // different number of fingers
        }
        // If no tap-and-drag consumer accepts, this returns false and the caller runs the plain
        // drag path with the same DragData.
        currentTapAndDragConsumer = null;
        foreach (Pair<ITapAndDragEventConsumer, int> p in tapAndDragConsumers)
        {
            bool caught = p.first.BeginDrag(ev);
            if (caught)
            {
                currentTapAndDragEvent = ev;
                currentTapAndDragConsumer = p.first;
                return true;
            }
        }
        return false;
    }

    void FingerGestures_OnTwoFingerLongPress(Vector2 fingerPos)
    {
        if (!PositionBlocked(fingerPos))
        {

        }
    }

    /// <summary>
    /// Pinch, rotate and two-finger drag exclude each other: whichever begins first blocks the
    /// others until it ends.
    /// </summary>
    void FingerGestures_OnTwoFingerDragBegin(Vector2 fingerPos, Vector2 startPos)
    {
        if (currentPinchEvent != null || currentRotateEvent != null)
        {
            return; // There is already a two-finger gesture in progress
        }
        if (!PositionBlocked(startPos))
        {
            DragData dde = new DragData();
            dde.StartPos = startPos;
            dde.CurrentPosition = startPos;
            // Always -1 and 2 here, so a tap-and-drag match needs the preceding tap to have been a
            // two-finger tap.
            dde.Button = -1;
            dde.NumDown = 2;

            // If the drag is a starting a tap and drag event, we need to start that instead.
            // The rest of the TapAndDrag events (drag move, drag end) are then broadcasted
            // as tap and drag, until another drag starts.
            if (StartedTapAndDrag(dde))
            {
                return;
            }

            // Shares currentDragEvent with the one-finger drag, which is why the one- and
            // two-finger move and end handlers behave the same.
            currentDragEvent = dde;
            currentDragConsumer = null;
            foreach (Pair<IDragEventConsumer, int> p in dragConsumers)
            {
                bool handled = p.first.BeginDrag(currentDragEvent);
                if (handled)
                {
                    currentDragConsumer = p.first;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Same in-place update as the one-finger move, so either kind of move callback drives
    /// whichever drag is active.
    /// </summary>
    void FingerGestures_OnTwoFingerDragMove(Vector2 fingerPos, Vector2 delta)
    {
        if (currentTapAndDragEvent != null)
        {
            if (currentTapAndDragConsumer != null)
            {
                currentTapAndDragEvent.CurrentPosition = fingerPos;
                currentTapAndDragConsumer.DragMove(currentTapAndDragEvent);
            }
        }
        else if (currentDragEvent != null)
        {
            if (currentDragConsumer != null)
            {
                currentDragEvent.CurrentPosition = fingerPos;
                currentDragConsumer.DragMove(currentDragEvent);
            }
        }
    }

    void FingerGestures_OnTwoFingerDragEnd(Vector2 fingerPos)
    {
        if (currentTapAndDragEvent != null)
        {
            if (currentTapAndDragConsumer != null)
            {
                currentTapAndDragConsumer.EndDrag(currentTapAndDragEvent);
            }
        }
        else if (currentDragEvent != null)
        {
            if (currentDragConsumer != null)
            {
                currentDragConsumer.EndDrag(currentDragEvent);
            }
        }
        currentTapAndDragEvent = null;
        currentTapAndDragConsumer = null;
        currentDragEvent = null;
        currentDragConsumer = null;
    }

    /// <summary>
    /// Refused while a drag or rotate is in progress; an unclaimed drag counts too.
    /// </summary>
    void FingerGestures_OnPinchBegin(Vector2 fingerPos1, Vector2 fingerPos2)
    {
        if (currentDragEvent != null || currentRotateEvent != null)
        {
            return; // There is already a two-finger gesture in progress
        }
        if (!PositionBlocked(fingerPos1) && !PositionBlocked(fingerPos2))
        {
            // Uses where touches 0 and 1 first went down, not the callback positions, so the pinch
            // ratio is measured from the original touch points. Needs at least two live touches.
            Vector2 f1 = FingerGestures.Touches[0].StartPosition;
            Vector2 f2 = FingerGestures.Touches[1].StartPosition;
            currentPinchEvent = new PinchData(f1, f2);
            currentPinchConsumer = null;
            foreach (Pair<IPinchEventConsumer, int> p in pinchConsumers)
            {
                bool handled = p.first.BeginPinch(currentPinchEvent);
                if (handled)
                {
                    currentPinchConsumer = p.first;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// An unclaimed pinch gets no moves but still keeps currentPinchEvent set, blocking drag-free
    /// rotate and two-finger drag until it ends.
    /// </summary>
    void FingerGestures_OnPinchMove(Vector2 fingerPos1, Vector2 fingerPos2, float delta)
    {
        if (currentPinchConsumer != null && currentPinchEvent != null)
        {
            currentPinchEvent.Update(fingerPos1, fingerPos2);
            currentPinchConsumer.PinchMove(currentPinchEvent);
        }
    }

    void FingerGestures_OnPinchEnd(Vector2 fingerPos1, Vector2 fingerPos2)
    {
        if (currentPinchEvent != null && currentPinchConsumer != null)
        {
            currentPinchConsumer.EndPinch(currentPinchEvent);
        }
        // Cleared even if nobody claimed the pinch, so the next two-finger gesture can start.
        currentPinchEvent = null;
        currentPinchConsumer = null;
    }

    /// <summary>
    /// Mirrors pinch begin: refused while a drag or pinch is in progress, and built from the
    /// touches' start positions.
    /// </summary>
    void FingerGestures_OnRotationBegin(Vector2 fingerPos1, Vector2 fingerPos2)
    {
        if (currentDragEvent != null || currentPinchEvent != null)
        {
            return; // There is already a two-finger gesture in progress
        }
        if (!PositionBlocked(fingerPos1) && !PositionBlocked(fingerPos2))
        {
            Vector2 f1 = FingerGestures.Touches[0].StartPosition;
            Vector2 f2 = FingerGestures.Touches[1].StartPosition;
            currentRotateEvent = new RotateData(f1, f2);
            currentRotateConsumer = null;
            foreach (Pair<IRotateEventConsumer, int> p in rotateConsumers)
            {
                bool handled = p.first.BeginRotate(currentRotateEvent);
                if (handled)
                {
                    currentRotateConsumer = p.first;
                    break;
                }
            }
        }
    }

    void FingerGestures_OnRotationMove(Vector2 fingerPos1, Vector2 fingerPos2, float rotationAngleDelta)
    {
        if (currentRotateConsumer != null && currentRotateEvent != null)
        {
            currentRotateEvent.Update(fingerPos1, fingerPos2);
            currentRotateConsumer.RotateMove(currentRotateEvent);
        }
    }

    void FingerGestures_OnRotationEnd(Vector2 fingerPos1, Vector2 fingerPos2, float totalRotationAngle)
    {
        if (currentRotateEvent != null && currentRotateConsumer != null)
        {
            currentRotateConsumer.EndRotate(currentRotateEvent);
        }
        // Cleared unconditionally so a later pinch or two-finger drag is no longer refused.
        currentRotateEvent = null;
        currentRotateConsumer = null;
    }

    /// <summary>
    /// Only arms tap-and-drag for a following two-finger drag; no consumer is told and the position
    /// is not checked for blocking.
    /// </summary>
    void FingerGestures_OnTwoFingerTap(Vector2 fingerPos)
    {
        lastTapTime = Time.realtimeSinceStartup;
        lastTapNumFingers = 2;
    }

    void FingerGestures_OnTap(Vector2 fingerPos)
    {
        // A tap on a blocked area returns before recording the time, so it cannot arm a
        // tap-and-drag.
        if (PositionBlocked(fingerPos))
        {
            return;
        }
        lastTapTime = Time.realtimeSinceStartup;
        lastTapNumFingers = 1;
        int button = GetTapButton();
        foreach (Pair<ITapEventConsumer, int> p in tapConsumers)
        {
            // numDown is always 1; button is -1 on touch devices.
            bool handled = p.first.OnTap(1, button, fingerPos);
            if (handled)
            {
                break;
            }
        }
    }

    void FingerGestures_OnDoubleTap(Vector2 fingerPos)
    {
        if (PositionBlocked(fingerPos))
        {
            return;
        }
        // A double tap also re-arms tap-and-drag, so a drag starting within a second of it is
        // offered to tap-and-drag consumers.
        lastTapTime = Time.realtimeSinceStartup;
        lastTapNumFingers = 1;
        int button = GetTapButton();
        foreach (Pair<IDoubleTapEventConsumer, int> p in doubleTapConsumers)
        {
            bool handled = p.first.OnDoubleTap(1, button, fingerPos);
            if (handled)
            {
                break;
            }
        }
    }

    void FingerGestures_OnLongPress(Vector2 fingerPos)
    {
        if (PositionBlocked(fingerPos))
        {
            return;
        }
        // Long presses neither read nor change the tap time.
        int button = GetPressButton();
        foreach (Pair<ILongPressEventConsumer, int> p in longPressConsumers)
        {
            bool handled = p.first.OnPress(1, button, fingerPos);
            if (handled)
            {
                break;
            }
        }
    }

    /// <summary>
    /// With a mouse, button is the index of the first FingerGestures touch (the mouse button). It
    /// becomes -1 as soon as Unity reports any real touch.
    /// </summary>
    void GetDragFingerData(out int numDown, out int button)
    {
        numDown = 0;
        button = -1;
        numDown = FingerGestures.Touches.Count;
        if (numDown > 0)
        {
            button = FingerGestures.Touches[0].Index;
            if (Input.touchCount != 0)
            {
                button = -1;  // Mouse index range is 0 to 7. Touches is 20 to 27.
            }
        }
    }

    /// <summary>
    /// Returns the index of the first finger whose phase is Ended, which with a mouse is the button
    /// just released; -1 on touch devices or if none has ended.
    /// </summary>
    int GetTapButton()
    {
        if (Input.touchCount != 0)
        {
            return -1;
        }
        for (int i = 0; i < FingerGestures.Instance.MaxFingers; ++i)
        {
            FingerGestures.Finger f = FingerGestures.GetFinger(i);
            if (f.Phase == FingerGestures.FingerPhase.Ended)
            {
                return f.Index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Same scan as GetTapButton, but picks the first finger in the Stationary phase, which with a
    /// mouse is the button being held still.
    /// </summary>
    int GetPressButton()
    {
        if (Input.touchCount != 0)
        {
            return -1;
        }
        for (int i = 0; i < FingerGestures.Instance.MaxFingers; ++i)
        {
            FingerGestures.Finger f = FingerGestures.GetFinger(i);
            if (f.Phase == FingerGestures.FingerPhase.Stationary)
            {
                return f.Index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Each Update either tries to start a DRZ gesture or advances the running one. Both paths use
    /// the live FingerGestures touch list, not callbacks.
    /// </summary>
    static void UpdateDRZ()
    {
        if (currentDRZEvent == null)
        {
            TestDRZStart();
        }
        else
        {
            UpdateCurrentDRZ();
        }
    }

    /// <summary>
    /// Only claimed pinch, rotate or drag consumers stop a DRZ from starting, so an unclaimed
    /// two-finger gesture does not. Once started, a DRZ does not stop a pinch, rotate or drag from
    /// beginning too.
    /// </summary>
    static void TestDRZStart()
    {
        if (FingerGestures.Touches.Count != 2)
        {
            return;     // Wrong number of touches.
        }
        if (currentPinchConsumer != null || currentRotateConsumer != null || currentDragConsumer != null)
        {
            return;     // one of the 2 finger consumers are already active.
        }

        FingerGestures.Finger f1 = FingerGestures.Touches[0];
        FingerGestures.Finger f2 = FingerGestures.Touches[1];
        if (f1.Phase == FingerGestures.FingerPhase.Ended || f2.Phase == FingerGestures.FingerPhase.Ended)
        {
            return;
        }
        float f1Move = (f1.Position - f1.StartPosition).magnitude;
        float f2Move = (f2.Position - f2.StartPosition).magnitude;
        // Example: finger one moved (3,0), length 3, and finger two moved (0,5), length 5; since 5
        // is not below 4 the DRZ may start.
        if (f1Move < 4.0f && f2Move < 4.0f)
        {
            return; // Require at least some movement to start
        }

        if (PositionBlocked(f1.StartPosition))
        {
            return;
        }
        if (PositionBlocked(f2.StartPosition))
        {
            return;
        }
        // We have met all the conditions needed to start the DRZ Event.
        currentDRZEvent = new DRZData(f1.StartPosition, f2.StartPosition);
        currentDRZConsumer = null;
        foreach (Pair<IDRZEventConsumer, int> drvc in drzConsumers)
        {
            bool routed = drvc.first.DRZBegin(currentDRZEvent);
            if (routed == true)
            {
                currentDRZConsumer = drvc.first;
                break;
            }
        }
    }

    static void UpdateCurrentDRZ()
    {
        bool dragOver = false;
        // The gesture ends as soon as the touch count is not exactly two or either finger has
        // lifted; DRZEnd goes only to a claimed consumer.
        if (FingerGestures.Touches.Count != 2)
        {
            dragOver = true;
        }
        else
        {
            if (FingerGestures.Touches[0].Phase == FingerGestures.FingerPhase.Ended)
            {
                dragOver = true;
            }
            if (FingerGestures.Touches[1].Phase == FingerGestures.FingerPhase.Ended)
            {
                dragOver = true;
            }
        }

        if (dragOver)
        {
            if (currentDRZConsumer != null)
            {
                currentDRZConsumer.DRZEnd(currentDRZEvent);
            }
            currentDRZEvent = null;
            return;
        }
        FingerGestures.Finger f1 = FingerGestures.Touches[0];
        FingerGestures.Finger f2 = FingerGestures.Touches[1];
        // Positions are only pushed to the consumer on frames where either finger's FingerGestures
        // phase is PressDown.
        if (f1.Phase == FingerGestures.FingerPhase.PressDown || f2.Phase == FingerGestures.FingerPhase.PressDown)
        {
            currentDRZEvent.Update(f1.Position, f2.Position);
            if (currentDRZConsumer != null)
            {
                currentDRZConsumer.DRZMove(currentDRZEvent);
            }
        }
    }

    void TestScrollWheelEvents()
    {
        if (InputBlocked)
        {
            // Unlike PositionBlocked, which also covers registered rectangles, this check only
            // looks at the class-wide flag.
            return;     // Internal class wide input blocker. Different value than PositionBlocked, below
        }

        float val = Input.GetAxis("Mouse ScrollWheel");
        // Example: a raw axis value of 0.1 is delivered as -0.1.
        val *= -1.0f;  // Want positive away from user (pull out), negative towards user (push in).
        if (val != 0.0f)
        {
            Vector3 mousePos = Input.mousePosition;
            Vector2 pos = new Vector2(mousePos.x, mousePos.y);
            // The wheel uses the mouse position, since it has no touch equivalent, and is ignored
            // over blocked rectangles or NGUI UI.
            if (!PositionBlocked(pos) && !UICamera.isOverUI)
            {
                foreach (Pair<IScrollWheelConsumer, int> swc in scrollWheelConsumers)
                {
                    bool handled = swc.first.WheelScrolled(pos, val);
                    if (handled)
                    {
                        break;
                    }
                }
            }
        }
    }

    // Some actions (such as constant map scrolling) require that the 
    // hot key action repeats if the key is held down.
    class HotKeyAutoRepeat
    {
        /// <summary>
        /// Set once the hot key is no longer held; DoAutoRepeats removes such entries after each
        /// pass.
        /// </summary>
        public bool KeyNoLongerDown = false;
        Irrelevant.Assets.Scripts.UI.HotKey hotkey;
        public IAutoRepeatKeyConsumer consumer;
        /// <summary>
        /// Time of the last scheduled repeat. It advances by exactly RepeatTime per send rather
        /// than jumping to the current time.
        /// </summary>
        float lastTimeSent;

        public HotKeyAutoRepeat(Irrelevant.Assets.Scripts.UI.HotKey hk, IAutoRepeatKeyConsumer hkc)
        {
            hotkey = hk;
            consumer = hkc;
            lastTimeSent = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Sends at most one repeat per call, which is once per frame. Example: RepeatTime 0.1 and
        /// created at 5.00 s; a frame at 5.05 sends nothing, 5.12 sends and moves lastTimeSent to
        /// 5.10, 5.15 sends nothing, and 5.21 sends again. When frames are longer than RepeatTime,
        /// the schedule falls behind and catches up one step per frame.
        /// </summary>
        public void TestAndSend()
        {
            if (hotkey.TestKeyDown())
            {
                float currentTime = Time.realtimeSinceStartup;
                float deltaTime = currentTime - lastTimeSent;
                if (deltaTime > hotkey.RepeatTime)
                {
                    consumer.OnKeyRepeat(hotkey.Command, hotkey.RepeatTime);
                    // Because we don't use current time in above function, calls will always be same delta amount apart.
                    // If we need true physical actual amounts, change this.
                    lastTimeSent += hotkey.RepeatTime;
                }
            }
            else
            {
                KeyNoLongerDown = true;
            }
        }
    }

    /// <summary>
    /// Removal happens after the loop because removing from the list inside the foreach would
    /// throw.
    /// </summary>
    static void DoAutoRepeats()
    {
        if (InputBlocked)
        {
            return;     // Internal class wide input blocker. Different value than PositionBlocked, below
        }
        foreach (HotKeyAutoRepeat hkar in autoRepeats)
        {
            hkar.TestAndSend();
        }
        autoRepeats.RemoveAll(x => x.KeyNoLongerDown);
    }

    // Helper function to check if given user input position is blocked anywhere.
    static bool PositionBlocked(Vector2 pos)
    {
        // The global block makes every position blocked, so all gesture begins and taps are
        // refused.
        if (InputBlocked)
        {
            return true;
        }

        // Finger coordinates to UI coordinates, both unity GUI and NGUI:
        Vector2 npos = pos;
        // Pointer positions have their origin at the bottom left, GUI rectangles at the top left.
        // Example: with Screen.height 1080, a finger at y = 100 is tested at y = 980.
        npos.y = Screen.height - npos.y;

        foreach (Pair<object, Rect> b in blockedAreas)
        {
            if (b.second.Contains(npos))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Inserts before the first entry with a strictly larger priority, so equal priorities keep
    /// registration order. Example: with [20, 40, 40], adding 40 appends after both 40s, and adding
    /// 30 lands at index 1. Registering the same consumer twice adds two entries.
    /// </summary>
    static void AddConsumer<T>(List<Pair<T, int>> consumerList, T newConsumer, int priority)
    {
        bool placeAdded = false;
        for (int i = 0; i < consumerList.Count; ++i)
        {
            if (priority < consumerList[i].second)
            {
                consumerList.Insert(i, new Pair<T, int>(newConsumer, priority));
                placeAdded = true;
                break;
            }
        }
        if (!placeAdded)
        {
            consumerList.Add(new Pair<T, int>(newConsumer, priority));
        }
    }

    /// <summary>
    /// One instance is created per drag and mutated in place by the move handlers, so a consumer
    /// may keep the reference it got in BeginDrag.
    /// </summary>
    public class DragData
    {
        public Vector2 StartPos;
        public Vector2 CurrentPosition;
        public int NumDown;
        public int Button;
    }

    /// <summary>
    /// PinchRatio is current separation divided by start separation. Example: fingers starting 200
    /// apart and now 300 apart give 1.5.
    /// </summary>
    public class PinchData
    {
        public Vector2 StartPos1;
        public Vector2 StartPos2;
        public Vector2 CurrentPos1;
        public Vector2 CurrentPos2;
        public Vector2 StartCenter;
        public Vector2 CurrentCenter;
        public float PinchRatio;
        public float StartSeparataion;
        public float CurrentSeparation;

        public PinchData(Vector2 fingerPos1, Vector2 fingerPos2)
        {
            CurrentPos1 = StartPos1 = fingerPos1;
            CurrentPos2 = StartPos2 = fingerPos2;
            StartCenter = (fingerPos1 + fingerPos2) * 0.5f;
            StartSeparataion = (fingerPos2 - fingerPos1).magnitude;
            // Example: fingers starting 0.4 apart are treated as 1 apart, so the later division
            // never divides by zero.
            if (StartSeparataion < 1.0f)
            {
                StartSeparataion = 1.0f;   // Minimal value, protect against divide by zero later.
            }
            CurrentCenter = StartCenter;
            CurrentSeparation = StartSeparataion;
            PinchRatio = 1.0f;
        }

        public void Update(Vector2 fingerPos1, Vector2 fingerPos2)
        {
            CurrentPos1 = fingerPos1;
            CurrentPos2 = fingerPos2;
            CurrentCenter = (fingerPos1 + fingerPos2) * 0.5f;
            CurrentSeparation = (fingerPos2 - fingerPos1).magnitude;
            // Current separation is not clamped, so the ratio reaches 0 when the fingers meet.
            PinchRatio = CurrentSeparation / StartSeparataion;
        }
    }

    /// <summary>
    /// RotateAngle is the signed angle in degrees, within plus or minus 180, from the starting
    /// finger-to-finger direction to the current one. It is recomputed from the start on every
    /// Update rather than accumulated.
    /// </summary>
    public class RotateData
    {
        public Vector2 StartPos1;
        public Vector2 StartPos2;
        public Vector2 CurrentPos1;
        public Vector2 CurrentPos2;
        public Vector2 StartCenter;
        public Vector2 CurrentCenter;
        public float RotateAngle;
        public int NumFingersMoving;
        Vector2 nStartVec;

        public RotateData(Vector2 fingerPos1, Vector2 fingerPos2)
        {
            StartPos1 = CurrentPos1 = fingerPos1;
            StartPos2 = CurrentPos2 = fingerPos2;
            StartCenter = (fingerPos1 + fingerPos2) * 0.5f;
            CurrentCenter = StartCenter;
            RotateAngle = 0.0f;
            // Stored normalised so each Update's dot product with the current unit vector is the
            // cosine of the turn.
            nStartVec = StartPos2 - StartPos1;
            nStartVec.Normalize();
            NumFingersMoving = 0;
        }

        public void Update(Vector2 fingerPos1, Vector2 fingerPos2)
        {
            CurrentPos1 = fingerPos1;
            CurrentPos2 = fingerPos2;
            CurrentCenter = (fingerPos1 + fingerPos2) * 0.5f;

            // Compute shortest distance from start vector to new current vector in degrees counter clockwise:
            // First, get normalized current vector from pos1 to new pos2:
            // Don't even use FingerGestures Normal rotation angle delta, becauses it does not
            // take into account the rotation from different starting vector of different pairs.
            Vector2 nCurrentVec = CurrentPos2 - CurrentPos1;
            // Rounding can push the dot product of two unit vectors just past 1, making Acos
            // return NaN; the IsNaN check below then keeps the previous angle.
            nCurrentVec.Normalize();

            // Compute angle in degrees from normal vector2 to normal vector1
            float val = Mathf.Rad2Deg * Mathf.Acos(Vector2.Dot(nStartVec, nCurrentVec));

            // Compute remaining direction from cross product, should be along vertical axis.
            // Note that it doesn't matter if it's the tip from startvector at nStart2, which is shown,
            // or the tip from start2 to start1, which is shown by the negative of the two vectors,
            // since the resultant cross product will be the same direction.
            Vector3 cross = Vector3.Cross(new Vector3(nCurrentVec.x, 0, nCurrentVec.y), new Vector3(nStartVec.x, 0, nStartVec.y));
            // Example: start direction (1,0) and current (0,1) give 90 degrees with cross.y = 1,
            // so +90; a current direction of (0,-1) gives cross.y = -1, so -90.
            if (cross.y < 0)
            {
                // If cross is negative, direction is in Y into ground. 
                val = -val;  // Left turn is negative.
            }
            if (!float.IsNaN(val))
            {
                RotateAngle = val;
            }

            // Check which fingers are actually moving. 
            // Spread consumers from this class which traditionally pivot off one fixed finger like Rotate or Stretch
            // can use this information to fail the drag start if neither finger is moving yet.
            FingerGestures.Finger f1 = FingerGestures.Touches[0];
            // Reads live touches 0 and 1 rather than the arguments, so at least two touches must
            // exist whenever Update is called.
            FingerGestures.Finger f2 = FingerGestures.Touches[1];
            NumFingersMoving = 0;
            // A finger counts as moving if its position changed since the previous frame; the
            // result is 0, 1 or 2.
            if (f1.DeltaPosition.sqrMagnitude > 0.0f)
            {
                ++NumFingersMoving;
            }
            if (f2.DeltaPosition.sqrMagnitude > 0.0f)
            {
                ++NumFingersMoving;
            }
        }
    }

    /// <summary>
    /// Combines the RotateData angle and the PinchData ratio for one two-finger gesture, so a
    /// consumer can pan, rotate and zoom together. It uses the same clamp of the start separation
    /// to at least 1.
    /// </summary>
    public class DRZData
    {
        public Vector2 StartPos1;
        public Vector2 StartPos2;
        public Vector2 CurrentPos1;
        public Vector2 CurrentPos2;
        public Vector2 StartCenter;
        public Vector2 CurrentCenter;
        public float RotateAngle;
        public float PinchRatio;
        public float StartSeparataion;
        public float CurrentSeparation;
        Vector2 nStartVec;

        public DRZData(Vector2 fingerPos1, Vector2 fingerPos2)
        {
            CurrentPos1 = StartPos1 = fingerPos1;
            CurrentPos2 = StartPos2 = fingerPos2;
            StartCenter = (fingerPos1 + fingerPos2) * 0.5f;
            CurrentCenter = StartCenter;
            RotateAngle = 0.0f;
            nStartVec = StartPos2 - StartPos1;
            nStartVec.Normalize();
            StartSeparataion = (fingerPos2 - fingerPos1).magnitude;
            if (StartSeparataion < 1.0f)
            {
                StartSeparataion = 1.0f;   // Minimal value, protect against divide by zero later.
            }
            CurrentCenter = StartCenter;
            CurrentSeparation = StartSeparataion;
            PinchRatio = 1.0f;
        }

        public void Update(Vector2 fingerPos1, Vector2 fingerPos2)
        {
            CurrentPos1 = fingerPos1;
            CurrentPos2 = fingerPos2;
            CurrentCenter = (fingerPos1 + fingerPos2) * 0.5f;

            // Compute shortest distance from start vector to new current vector in degrees counter clockwise:
            // First, get normalized current vector from pos1 to new pos2:
            // Don't even use FingerGestures Normal rotation angle delta, becauses it does not
            // take into account the rotation from different starting vector of different pairs.
            Vector2 nCurrentVec = CurrentPos2 - CurrentPos1;
            nCurrentVec.Normalize();

            // Compute angle in degrees from normal vector2 to normal vector1
            float val = Mathf.Rad2Deg * Mathf.Acos(Vector2.Dot(nStartVec, nCurrentVec));

            // Compute remaining direction from cross product, should be along vertical axis.
            // Note that it doesn't matter if it's the tip from startvector at nStart2, which is shown,
            // or the tip from start2 to start1, which is shown by the negative of the two vectors,
            // since the resultant cross product will be the same direction.
            Vector3 cross = Vector3.Cross(new Vector3(nCurrentVec.x, 0, nCurrentVec.y), new Vector3(nStartVec.x, 0, nStartVec.y));
            if (cross.y < 0)
            {
                val = -val;  // Left turn is negative.
            }
            if (!float.IsNaN(val))
            {
                RotateAngle = val;
            }

            // Now compute pinch/stretch amount
            CurrentSeparation = (fingerPos2 - fingerPos1).magnitude;
            // Example: start separation 100 and current 50 give a ratio of 0.5.
            PinchRatio = CurrentSeparation / StartSeparataion;
        }
    }

    public enum Priority
    {
        /// <summary>
        /// Named values for the priority argument; smaller runs first, so ActiveElement consumers
        /// see events before UIController, Camera and HotKey. Any int is accepted, so 25 would sort
        /// between ActiveElement and UIController.
        /// </summary>
        ActiveElement = 20,
        UIController = 30,
        Camera = 40,
        HotKey = 50,
    }

    /// <summary>
    /// Button numbers of Input.GetMouseButton.
    /// </summary>
    public enum MouseButtons { Left, Right, Middle }

    /// <summary>
    /// Returning true from OnKey starts repeats for that consumer. OnKeyRepeat always receives the
    /// hot key's RepeatTime as deltaRealTime, not the measured time.
    /// </summary>
    public interface IAutoRepeatKeyConsumer
    {
        bool OnKey(Irrelevant.Assets.Scripts.UI.HotKey.HotKeyCommand command, bool down);
        void OnKeyRepeat(Irrelevant.Assets.Scripts.UI.HotKey.HotKeyCommand command, float deltaRealTime);
    }

    /// <summary>
    /// Returning true from DRZBegin claims the gesture. DRZMove and DRZEnd then reach only the
    /// claiming consumer, with the same DRZData instance.
    /// </summary>
    public interface IDRZEventConsumer
    {
        bool DRZBegin(DRZData ev);
        void DRZMove(DRZData ev);
        void DRZEnd(DRZData ev);
    }

    /// <summary>
    /// numDown is always 1; button is the released mouse button index, or -1 on touch.
    /// </summary>
    public interface IDoubleTapEventConsumer
    {
        bool OnDoubleTap(int numDown, int button, Vector2 fingerPos);
    }

    /// <summary>
    /// Returning true from BeginDrag claims the drag. DragMove and EndDrag receive the same
    /// DragData instance. EndDrag is skipped when BlockAllInput cancels the drag.
    /// </summary>
    public interface IDragEventConsumer
    {
        bool BeginDrag(DragData ev);
        void DragMove(DragData ev);
        void EndDrag(DragData ev);
    }

    /// <summary>
    /// down is true for key-down and false for key-up events. When the consumer is a modal handler,
    /// its return value is ignored.
    /// </summary>
    public interface IHotKeyConsumer
    {
        bool OnKey(Irrelevant.Assets.Scripts.UI.HotKey.HotKeyCommand command, bool down);
    }

    /// <summary>
    /// numDown is always 1; button is the held mouse button index, or -1 on touch.
    /// </summary>
    public interface ILongPressEventConsumer
    {
        bool OnPress(int numDown, int button, Vector2 fingerPos);
    }

    /// <summary>
    /// BeginPinch true claims the pinch; later calls get the same PinchData, updated in place.
    /// </summary>
    public interface IPinchEventConsumer
    {
        bool BeginPinch(PinchData ev);
        void PinchMove(PinchData ev);
        void EndPinch(PinchData ev);
    }

    /// <summary>
    /// BeginRotate true claims the rotation; later calls get the same RotateData, updated in place.
    /// </summary>
    public interface IRotateEventConsumer
    {
        bool BeginRotate(RotateData ev);
        void RotateMove(RotateData ev);
        void EndRotate(RotateData ev);
    }

    /// <summary>
    /// mousePos is in screen pixels with the origin at the bottom left; amount is the negated wheel
    /// axis.
    /// </summary>
    public interface IScrollWheelConsumer
    {
        bool WheelScrolled(Vector2 mousePos, float amount);
    }

    /// <summary>
    /// Offered only for drags starting within one second of a tap with the same finger count.
    /// Claiming one takes the drag away from IDragEventConsumer listeners.
    /// </summary>
    public interface ITapAndDragEventConsumer
    {
        bool BeginDrag(DragData ev);
        void DragMove(DragData ev);
        void EndDrag(DragData ev);
    }

    /// <summary>
    /// numDown is always 1; returning true stops lower-priority consumers from seeing the tap.
    /// </summary>
    public interface ITapEventConsumer
    {
        bool OnTap(int numDown, int button, Vector2 fingerPos);
    }
}
