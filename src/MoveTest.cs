/*
 * Turns pointer input on the map into stack selection and movement orders during the player's
 * turn. Start registers this component with InputManager for drag, tap, double-tap and long-press
 * events, and subscribes to screen and split-change events. A drag runs BeginDrag, which selects
 * the stack and records the offset of its banner, then DragMove, which previews a path while the
 * target square changes, then EndDrag, which passes the final square to AttemptToSelectTarget.
 * lastDestSquare and dragOffset carry state between these calls, and the tap handlers that select
 * a stack set lastDestSquare from any path the stack already has. Each input handler returns false
 * when the turn phase, the map display or the input doesn't match.
 */
using System;
using System.Collections;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Markers;
using UnityEngine;

public class MoveTest : MonoBehaviour, InputManager.IDragEventConsumer, InputManager.ITapEventConsumer, InputManager.IDoubleTapEventConsumer, InputManager.ILongPressEventConsumer
{
    /// <summary>
    /// (-1, -1) marks that no drag destination has been seen yet. DragMove hides the marker at this
    /// square and compares each new square against it. It only moves to squares that are on the
    /// map.
    /// </summary>
    private SPos lastDestSquare = new SPos(-1, -1);

    /// <summary>
    /// The screen-space vector from where the drag started to the stack's banner. It is added to
    /// every drag position so that the target square follows the banner rather than the finger.
    /// </summary>
    private Vector2 dragOffset;

    public bool MoveImmediately = true;

    void Start()
    {
        // Force fixed FPS
        Time.fixedDeltaTime = 1.0f / 15.0f;

        // InputManager must exist before the Register calls below. All four registrations pass the
        // same value, 20.
        InputManager.EnsureInstanceExists();

        InputManager.RegisterForDragEvents(this, 20);
        InputManager.RegisterForTapEvents(this, 20);
        InputManager.RegisterForDoubleTapEvents(this, 20);
        InputManager.RegisterForLongPressEvents(this, 20);

        // Split changes and screen transitions are handled by the two methods below; the
        // screen-closing handler does nothing.
        StackDisplay.ActiveSplitChanged += StackDisplay_ActiveSplitChanged;
        UIManager.ScreenOpening += UIManager_ScreenOpening;
        UIManager.ScreenClosing += UIManager_ScreenClosing;
    }

    void UIManager_ScreenClosing(UIManager.Screen next)
    {
    }

    /// <summary>
    /// Entering order execution or a settlement deselects any stack. The leader display is closed
    /// only when entering order execution. Hex markers and paths are cleared even when no stack was
    /// selected. Banners are shown again for order execution and for no screen, unless banners are
    /// hidden globally.
    /// </summary>
    void UIManager_ScreenOpening(UIManager.Screen next)
    {
        // If we're entering exec mode or settlement mode ensure we have no
        // stack selected.
        if (next == UIManager.Screen.OrderExecution || next == UIManager.Screen.Settlement)
        {
            if (StackUIManager.SelectedStack != null)
            {
                StackUIManager.SelectStack(null);

                if (next != UIManager.Screen.Settlement)
                {
                    LeaderDisplay.Close();
                }
            }

            // Clear any left over hex markers
            MarkerManager.HideAllHexMarkers();
            MarkerManager.ClearAllPaths();
        }

        if (next == UIManager.Screen.OrderExecution || next == UIManager.Screen.None)
        {
            if (!UIManager.BannersHidden)
            {
                UIHelper.ShowAllSettlementTabsAndBanners(true);
                UIHelper.ShowAllFieldStackBanners(true);
            }
        }
    }

    /// <summary>
    /// Highlights the path of whichever part of the stack is active. The main stack is highlighted
    /// when ActiveSplit is -1, and each split is highlighted when its index equals ActiveSplit. For
    /// example, with ActiveSplit 1 and three splits, the flags are main false, then false, true,
    /// false. Sprite markers are cleared and then shown again for the same split, so markers from
    /// the previous split don't remain.
    /// </summary>
    private void StackDisplay_ActiveSplitChanged()
    {
        UnitStack stack = StackUIManager.SelectedStack;

        if (StackUIManager.ShowPathForStack(stack))
        {
            // If the active split is -1 this is the current active stack
            bool mainStackActive = (StackDisplay.ActiveSplit == -1);
            StackUIManager.UpdatePathDisplay(stack, mainStackActive);

            for (int i = 0; i < stack.Splits.Count; i++)
            {
                StackUIManager.UpdatePathDisplay(stack.Splits[i], (i == StackDisplay.ActiveSplit));
            }

            // Update the sprite markers
            UIHelper.ClearSpriteMarkersForStack(stack, StackDisplay.ActiveSplit);
            UIHelper.ShowSpriteMarkersForStack(stack, StackDisplay.ActiveSplit);

        }
    }

    void Update()
    {

    }

    /// <summary>
    /// A drag is claimed only for a single touch with button -1 that starts on a stack the player
    /// can order. Selecting a stack that is not yet selected also sets lastDestSquare to the end of
    /// its existing path. Empty space, other objects and stacks that can't be ordered return false.
    /// </summary>
    public bool BeginDrag(InputManager.DragData ev)
    {
        if (GameController.CurrentPhase != GameController.GamePhase.PlayerTurn)
        {
            return false;
        }

        if (!UIManager.MapDisplayEnabled)
        {
            return false;
        }

        if (ev.Button == -1 && ev.NumDown == 1)
        {
            // Pan and drag. If we pressed someting, we should drag that. Otherwise drag/pan the camera
            object o = UIHelper.GetObjectAt(ev.StartPos);
            if (o != null)
            {
                if (o is UnitStack)
                {
                    UnitStack stack = (o as UnitStack);

                    if (!UIActions.CanOrder(stack))
                    {
                        return false;
                    }

                    if (StackUIManager.SelectedStack != stack)
                    {
                        StackUIManager.SelectStack(stack);

                        // If we've already got a path we should initialise
                        // our current drag dest to the end of that.
                        if (stack.HexPath != null)
                        {
                            lastDestSquare = stack.DestinationSquare;
                        }
                    }

                }
                else
                {
                    return false;
                }

                // o can only be a UnitStack here, because every other type has already returned.
                // The banner's world position is projected to the screen to measure the offset.
                Vector3 stackCentre = (o as UnitStack).Avatar.GetBannerWorldPos();
                Vector3 screenPos = Camera.main.WorldToScreenPoint(stackCentre);

                Vector2 stackPos = new Vector2(screenPos.x, screenPos.y);
                dragOffset = stackPos - ev.StartPos;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each move shifts the pointer by dragOffset and maps it to a square. A settlement square is
    /// replaced by that settlement's Square. Only when the result differs from lastDestSquare does
    /// it hide the old marker and build and show a preview path ending at that path's final facing.
    /// While the square stays off the map, lastDestSquare is not updated, so the path is rebuilt on
    /// every move.
    /// </summary>
    public void DragMove(InputManager.DragData ev)
    {
        Vector2 currentPos = ev.CurrentPosition + dragOffset;

        SPos destPos = UIHelper.FindSelectedSquare(currentPos);

        // If it's in a settlement, we only want the outer square
        if (Settlement.Map[destPos])
        {
            destPos = Settlement.Map.Get(destPos).Square;
        }

        if (destPos != lastDestSquare)
        {
            MarkerManager.HideHexMarker(lastDestSquare);

            if (SMap.Current.OnMap(destPos))
            {
                lastDestSquare = destPos;
            }

            HexMovePath path = StackUIManager.CreatePath(destPos, false);

            float facing = path.FinalStepFacing();

            MarkerManager.ShowPath(path, 0, -1, true, facing);
        }
    }

    /// <summary>
    /// Commits the drag only if a stack is selected, the square under the offset pointer differs
    /// from the stack's LastMapPos, and that square is on the map.
    /// </summary>
    public void EndDrag(InputManager.DragData ev)
    {
        UnitStack stack = StackUIManager.SelectedStack;

        if (stack != null)
        {
            Vector2 currentPos = ev.CurrentPosition + dragOffset;

            SPos destPos = UIHelper.FindSelectedSquare(currentPos);

            if (destPos != stack.LastMapPos)
            {
                if (SMap.Current.OnMap(destPos))
                {
                    StackUIManager.AttemptToSelectTarget(destPos);
                }
            }
        }
    }

    /// <summary>
    /// With button 0 or -1, acts on the object under the pointer. On the settlement screen, tapping
    /// a garrisoned stack opens its settlement. Elsewhere, tapping a stack selects it, and tapping
    /// the stack that is already selected deselects it and closes the leader display. Tapping a
    /// unit selects its stack, or passes the unit to StackDisplay.UnitClicked if its stack is
    /// already selected. Tapping a settlement avatar tries to open the settlement. Any hit returns
    /// true and empty space returns false. With button 1, an orderable selected stack gets the
    /// tapped square as its target.
    /// </summary>
    public bool OnTap(int numDown, int button, Vector2 fingerPos)
    {
        if (GameController.CurrentPhase != GameController.GamePhase.PlayerTurn)
        {
            return false;
        }

        if (!UIManager.MapDisplayEnabled)
        {
            return false;
        }

        UnitStack stack = StackUIManager.SelectedStack;

        if (button == 0 || button == -1)
        {
            object o = UIHelper.GetObjectAt(fingerPos);
            if (o != null)
            {
                if (o is UnitStack)
                {
                    UnitStack s = o as UnitStack;

                    if (UIManager.CurrentScreen == UIManager.Screen.Settlement)
                    {
                        // Garrison?
                        if (s.InGarrison)
                        {
                            // Garrison Stack: Open that Settlement
                            UIActions.AttemptToOpenSettlement(s.Settlement);
                        }
                    }
                    else
                    {
                        // Reference comparison between the tapped object and the currently
                        // selected stack.
                        if (o != stack)
                        {
                            Sound2D.PlayUI("SelectStack");

                            StackUIManager.SelectStack(s);

                            // If we've already got a path we should initialise
                            // our current drag dest to the end of that.
                            if (s.HexPath != null)
                            {
                                lastDestSquare = s.DestinationSquare;
                            }
                        }
                        else
                        {
                            StackUIManager.SelectStack(null);
                            LeaderDisplay.Close();
                        }
                    }
                }
                else if (o is GameUnit)
                {
                    GameUnit unit = (o as GameUnit);
                    if (unit.Stack != stack)
                    {
                        Sound2D.PlayUI("SelectStack");

                        // Short press: Select and show relevant UI overlays
                        StackUIManager.SelectStack(unit.Stack);

                        // If we've already got a path we should initialise
                        // our current drag dest to the end of that.
                        if (unit.Stack.HexPath != null)
                        {
                            lastDestSquare = unit.Stack.DestinationSquare;
                        }
                    }
                    else
                    {
                        Sound2D.PlayUI("UnitTileSelect");

                        // Could be a sub stack selection (single unit taps)
                        bool selectMode = InputManager.CtrlKeyPressed();
                        StackDisplay.UnitClicked(unit, selectMode);
                    }
                }
                else if (o is SettlementAvatar)
                {
                    SettlementAvatar sa = o as SettlementAvatar;
                    Settlement s = sa.Settlement;

                    // The call is made to attempt the opening; the method returns true whether or
                    // not it succeeds.
                    if (UIActions.AttemptToOpenSettlement(s))
                    {
                        return true;
                    }
                }

                return true;
            }

            return false;
        }
        else if (button == 1)
        {
            // Unit Stack Selected
            if (stack != null && UIActions.CanOrder(stack))
            {
                // The square is sent as a target only if it is on the map and is not the stack's
                // current square, yet the tap is still reported as handled.
                SPos target = UIHelper.FindSelectedSquare(fingerPos);

                if (SMap.Current.OnMap(target))
                {
                    if (target != stack.LastMapPos)
                    {
                        StackUIManager.AttemptToSelectTarget(target);
                    }
                }

                return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// A single long press with button -1 sets the target square for the selected stack. It returns
    /// true whenever that stack can be ordered, even if the square is off the map or is the stack's
    /// own square.
    /// </summary>
    public bool OnPress(int numDown, int button, Vector2 fingerPos)
    {
        if (GameController.CurrentPhase != GameController.GamePhase.PlayerTurn)
        {
            return false;
        }

        if (!UIManager.MapDisplayEnabled)
        {
            return false;
        }

        if (numDown != 1)
        {
            // Only deal with singles
            return false;
        }

        if (button == -1)
        {
            UnitStack stack = StackUIManager.SelectedStack;

            if (stack != null && UIActions.CanOrder(stack))
            {
                SPos target = UIHelper.FindSelectedSquare(fingerPos);

                if (SMap.Current.OnMap(target))
                {
                    if (target != StackUIManager.SelectedStack.LastMapPos)
                    {
                        StackUIManager.AttemptToSelectTarget(target);
                    }
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A double tap is handled only on a garrisoned stack, and returns true only if its settlement
    /// actually opens. Any other hit, and empty space, returns false.
    /// </summary>
    public bool OnDoubleTap(int numDown, int button, Vector2 fingerPos)
    {
        if (GameController.CurrentPhase != GameController.GamePhase.PlayerTurn)
        {
            return false;
        }

        if (!UIManager.MapDisplayEnabled)
        {
            return false;
        }

        if (button == 0 || button == -1)
        {
            object o = UIHelper.GetObjectAt(fingerPos);
            if (o != null)
            {
                if (o is UnitStack)
                {
                    UnitStack stack = (o as UnitStack);

                    // Double Tap on settlement to enter
                    if (stack.InGarrison)
                    {
                        if (UIActions.AttemptToOpenSettlement(stack.Settlement))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            return false;

        }

        return false;
    }
}
