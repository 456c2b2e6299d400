/*
 * Handles the player's selection of a unit stack and turns a clicked map target into a move,
 * attack, embark or disembark order. All state is static and shared: the selected stack, plus a
 * pending path and target kept while a confirmation box is open. A click goes through
 * AttemptToSelectTarget, which first tries embarking or disembarking, then builds a path with
 * CreatePath and either reports failure, orders the move through OrderMove, or opens a dialog
 * whose callback orders it later. Most members read SelectedStack without a null check, so a stack
 * has to be selected before a target is clicked.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.UI.Panels;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Every member is static, so one selection and one pending order are shared by every caller.
    /// </summary>
    class StackUIManager
    {
        /// <summary>
        /// Path awaiting an answer in a confirmation box. GetConfirmationIfNeeded sets it before
        /// opening a box, and each callback sets it back to null after acting.
        /// </summary>
        private static HexMovePath tempMovePath;
        /// <summary>
        /// Target of the pending move, read by the confirmation callbacks. Unlike tempMovePath, it
        /// is not reset after the answer.
        /// </summary>
        private static SPos tempTarget;

        /// <summary>
        /// Null while nothing is selected. Only InitForNewGame, SelectStack and DeselectStack
        /// assign it.
        /// </summary>
        private static UnitStack selectedStack = null;
        public static UnitStack SelectedStack => selectedStack;

        /// <summary>
        /// Drops the reference only; unlike DeselectStack it touches no marker, path or panel.
        /// </summary>
        public static void InitForNewGame()
        {
            selectedStack = null;
        }

        /// <summary>
        /// Undoes what SelectStack showed: avatar highlight, selection marker, path markers, sprite
        /// markers and list selection. Does nothing when no stack is selected.
        /// </summary>
        public static void DeselectStack()
        {
            if (selectedStack != null)
            {
                if (selectedStack.Avatar != null)
                {
                    selectedStack.Avatar.ShowSelected(false);
                }

                MarkerManager.HideSelectionMarker();
                // The main path is redrawn with active set to false rather than removed, and only
                // for stacks whose paths ShowPathForStack allows. A null path still clears its
                // markers inside UpdatePathDisplay.
                if (ShowPathForStack(selectedStack))
                {
                    UpdatePathDisplay(selectedStack, false);
                }
                UIHelper.ClearSpriteMarkersForStack(selectedStack, StackDisplay.ActiveSplit);

                // Split paths are redrawn as inactive without the ShowPathForStack check.
                foreach (StackSplit sp in selectedStack.Splits)
                {
                    UpdatePathDisplay(sp, false);
                }

                ListDisplay.SelectStack(null);

                // A garrisoned stack also had its settlement selected in the list, so that
                // selection is cleared as well.
                if (selectedStack.InGarrison)
                    ListDisplay.SelectSettlement(null);

                // Cleared last because every step above reads selectedStack.
                selectedStack = null;
            }
        }

        /// <summary>
        /// Choosing a different stack deselects the old one first. Choosing the same stack again
        /// skips deselection and reapplies the visuals. Null clears the selection and closes the
        /// stack display, but only when something was selected before.
        /// </summary>
        public static void SelectStack(UnitStack newStack)
        {
            if (selectedStack != null && selectedStack != newStack)
            {
                DeselectStack();
                if (newStack == null)
                    StackDisplay.Close();
            }

            selectedStack = newStack;
            if (newStack != null)
            {
                // 0 means no settlement on the tile; otherwise the level is shifted up by one, so
                // a level 0 settlement gives 1 and stays distinct from an empty tile.
                int settlementLevel = 0;
                Settlement set = Settlement.Map.Get(newStack.LastMapPos);
                if (set != null)
                {
                    settlementLevel = set.SettlementDescription.Level + 1;
                }

                MarkerManager.ShowSelectionMarker(newStack.LastMapPos, settlementLevel, MarkerManager.MarkerStyle.Selection);
                newStack.Avatar.ShowSelected(true);
                StackDisplay.OpenForStack(newStack);

                // The main path is drawn active, split paths inactive, and the sprite markers
                // follow whichever split StackDisplay reports as active once the display has been
                // opened for this stack.
                if (ShowPathForStack(newStack))
                {
                    if (newStack.HexPath != null)
                    {
                        UpdatePathDisplay(newStack, true);
                    }

                    foreach (StackSplit sp in newStack.Splits)
                    {
                        UpdatePathDisplay(sp, false);
                    }
                    UIHelper.ShowSpriteMarkersForStack(selectedStack, StackDisplay.ActiveSplit);
                }

                // Stacks of other players get only the marker and the display. Only the current
                // player's stacks are selected in the list and fire the selection trigger.
                if (newStack.Player == GameController.CurrentPlayer)
                {
                    ListDisplay.SelectStack(newStack);
                    if (newStack.InGarrison)
                        ListDisplay.SelectSettlement(newStack.Settlement);

                    TriggerHelper.StackSelectedTrigger(newStack);
                }
            }
        }

        /// <summary>
        /// The AllowMoveAll setting shows paths for every stack; otherwise only stacks of the
        /// current player qualify.
        /// </summary>
        public static bool ShowPathForStack(UnitStack newStack)
        {
            if (PlayerSettings.Instance.AllowMoveAll)
                return true;

            return (newStack.Player == GameController.CurrentPlayer);
        }

        /// <summary>
        /// Markers are keyed by the stack's UniqueID, so each stack and each split owns its own
        /// path drawing. A stack without a path has any markers under its id removed. Otherwise the
        /// drawing gets the step where the next turn starts and the facing at the end.
        /// </summary>
        public static void UpdatePathDisplay(UnitStack st, bool active)
        {
            HexMovePath hp = st.HexPath;
            if (hp == null)
            {
                MarkerManager.ClearPath(st.UniqueID);
                return;
            }
            hp = st.HexPath;
            int id = st.UniqueID;
            MarkerManager.ShowPath(hp, st.NextTurnStartStep, id, active, st.TargetFacing);
        }

        /// <summary>
        /// Same as the stack version, but keyed by the split's own UniqueID, so a split's path is
        /// drawn and cleared independently of its parent.
        /// </summary>
        public static void UpdatePathDisplay(StackSplit sp, bool active)
        {
            HexMovePath hp = sp.HexPath;
            if (hp == null)
            {
                MarkerManager.ClearPath(sp.UniqueID);
                return;
            }
            int id = sp.UniqueID;
            MarkerManager.ShowPath(hp, sp.NextTurnStartStep, id, active, sp.TargetFacing);
        }

        /// <summary>
        /// Removes the markers of the stack and of each of its splits, so nothing is left drawn
        /// under their ids.
        /// </summary>
        public static void StackWillBeRemoved(UnitStack st)
        {
            MarkerManager.ClearPath(st.UniqueID);
            foreach (StackSplit sp in st.Splits)
            {
                MarkerManager.ClearPath(sp.UniqueID);
            }
        }

        /// <summary>
        /// Entry point for a clicked target. Possible results: consumed by embark or disembark,
        /// reported as unreachable, ordered at once, or deferred to a confirmation box.
        /// </summary>
        public static void AttemptToSelectTarget(SPos target)
        {
            // Runs before any early return, so every click first clears the markers kept under id
            // -1.
            MarkerManager.ClearPath(-1);

            // When a settlement is at the clicked position, the target becomes that settlement's
            // Square. Path building, the confirmation checks and the notification then all use
            // that tile.
            if (Settlement.Map[target])
            {
                target = Settlement.Map.Get(target).Square;
            }

            // See if the user decided to embark or disembark a stack
            if (AttemptEmbarkDisembarkMove(target))
                return;

            // Holding either Shift key extends the current path instead of replacing it.
            bool append = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            HexMovePath movePath = CreatePath(target, append);
            if (movePath == null)
            {
                // No possible route
                MarkerManager.ShowFailedMarker(target, MarkerManager.MarkerStyle.Selection);
                TriggerHelper.MoveFailedTrigger(selectedStack, target);
                Sound2D.PlayUI("MoveFail");
            }
            else
            {
                // There is a possible route, check that the user is ok with attacking if needed
                if (!GetConfirmationIfNeeded(target, movePath))
                {
                    OrderMove(movePath, target);
                    ShowNotifiactionAfterOrder(target);
                }
            }
        }

        /// <summary>
        /// Used when a split's id may no longer exist. If the split is still found, its path is
        /// redrawn as inactive; if not, any markers left under that id are removed.
        /// </summary>
        public static void SetSplitPathInactiveOrDelete(UnitStack st, int splitID)
        {
            StackSplit sp = st.Splits.Find(x => x.UniqueID == splitID);
            if (sp != null)
                UpdatePathDisplay(sp, false);
            else
                MarkerManager.ClearPath(splitID);
        }

        /// <summary>
        /// Movement caps come from one of three sources. With no hand-picked units and ActiveSplit
        /// at -1, they come from the whole stack. With no hand-picked units and a split active,
        /// they come from that split, and its path becomes the one to extend. With hand-picked
        /// units, caps are built from those units, while the path to extend stays the whole
        /// stack's.
        /// </summary>
        public static HexMovePath CreatePath(SPos target, bool appendToCurrent)
        {
            HexMoveCaps moveCaps;
            HexMovePath curPath = SelectedStack.HexPath;
            if (StackDisplay.NumSelectedUnits == 0)
            {
                if (StackDisplay.ActiveSplit == -1)
                {
                    moveCaps = SelectedStack.MoveCaps;
                }
                else
                {
                    moveCaps = SelectedStack.Splits[StackDisplay.ActiveSplit].MoveCaps;
                    curPath = SelectedStack.Splits[StackDisplay.ActiveSplit].HexPath;
                }
            }
            else
            {
                // Since some units in the stack are unselected we have
                // to go check which ones are checked.
                // And create movement caps for that group
                List<GameUnit> allUnits = StackDisplay.GetSelectedUnits();
                moveCaps = new HexMoveCaps(allUnits);
            }

            // A target the group cannot end in returns null, just like an unreachable one, so the
            // caller shows the same failure.
            if (!moveCaps.CanEndIn(target))
                return null;

            HexMovePath.MovementRestriction MoveRestriction = HexMovePath.MovementRestriction.None;

            HexMovePath movePath = null;
            // Appending searches from the current path's End and joins the two paths. If that
            // search fails, null is returned rather than the old path. If there is no current
            // path, appending falls back to a new path from LastMapPos.
            if (appendToCurrent && curPath != null)
            {
                // int.MaxValue in the last argument leaves the search unbounded;
                // GetLandingPosition passes its best time so far in that place instead.
                movePath = HexMovePath.GetPath(curPath.End, target, SelectedStack.Player, moveCaps, MoveRestriction, int.MaxValue); // Happens at the end of the path
                if (movePath != null)
                {
                    // If path was found
                    movePath = HexMovePath.Combine(curPath, movePath);
                }
            }
            else
            {
                // Create new path
                movePath = HexMovePath.GetPath(SelectedStack.LastMapPos, target, SelectedStack.Player, moveCaps, MoveRestriction, int.MaxValue);
            }
            return movePath;
        }

        /// <summary>
        /// Pops up a confirmation box if the user is about to start
        /// a fight. If it does not need it only moves the units.
        /// Reacts differently depending on the relation to the opponent
        /// </summary>
        /// <param name="target">The target position that the stack wants to move to</param>
        /// <param name="movePath">The path toward it</param>
        private static bool GetConfirmationIfNeeded(SPos target, HexMovePath movePath)
        {
            if (!UnitStack.Map[target])
                return false; // No enemy units

            // Only the first stack at the target decides who the opponent is.
            UnitStack st = UnitStack.Map.GetFirst(target);
            Player opponent = st.Player;
            Player player = SelectedStack.Player;

            if (st.Player == player)
                return false; // Own unit

            if (player.Relations.AtWar(opponent))
                return false; // Already at war

            // Store the path and target to be used in the confirmed functions
            tempMovePath = movePath;
            tempTarget = target;

            // Attacking a direct or indirect overlord means rebelling, so this dialog's callback
            // declares the rebellion wars.
            if (opponent.Relations.IsDirectOrIndirectOverlordOf(player))
            {
                // Opponent is my overlord, if I declare war this vassal will want to rebell
                ConfirmationBox.OpenSmallYesNo(TextManager.Translate("UI Want to rebel title"), TextManager.Translate("UI Want to rebel text"), RebellionTestHandler);
                return true;
            }

            if (player.Relations.IsDirectOrIndirectOverlordOf(opponent))
            {
                // Target is my vassal, i am not allowed to attack it
                ConfirmationBox.OpenOk(TextManager.Translate("UI Attack Not Allowed Title"), TextManager.Translate("UI Cannot attack vassal text"), ConfirmMoveFailedHandler);
                return true;
            }

            if (player.Relations.VassalPreventedFromAttacking(opponent))
            {
                // This vassal is peace locked and cannot attack anybody
                ConfirmationBox.OpenOk(TextManager.Translate("UI Attack Not Allowed Title"), TextManager.Translate("UI Vassal cannot attack"), ConfirmMoveFailedHandler);
                return true;
            }

            // Inside the player's own controlled territory no dialog opens and no war is declared.
            // The move goes ahead, and ShowNotifiactionAfterOrder may then show the limited attack
            // note.
            if (ControlMap.OwnerIndex(target) == player.Index)
            {
                // It's my territory, the opponent might be attacking me
                return false; // do nothing
            }

            string title = TextManager.Translate("UI Declare War");
            // A positive number of peace turns only changes the warning text, depending on whether
            // a non-aggression pact exists. All three boxes use ConfirmAttackHandler.
            if (player.Relations.TurnsToKeepPeace(opponent) > 0)
            {
                if (player.Relations.HasNonAggressionPact(opponent))
                {
                    ConfirmationBox.OpenSmallYesNo(title, TextManager.Translate("UI Declare war with NA Pact"), ConfirmAttackHandler);
                }
                else
                {
                    ConfirmationBox.OpenSmallYesNo(title, TextManager.Translate("UI Declare war with recent peace"), ConfirmAttackHandler);
                }
            }
            else
            {
                ConfirmationBox.OpenSmallYesNo(title, TextManager.Translate("UI Declare war text"), ConfirmAttackHandler);
            }
            return true;
        }

        /// <summary>
        /// Runs after an order has been issued and shows at most one message, since each case
        /// returns. Nothing is shown for an empty target or an own stack.
        /// </summary>
        private static void ShowNotifiactionAfterOrder(SPos target)
        {
            if (!UnitStack.Map[target])
                return;

            UnitStack st = UnitStack.Map.GetFirst(target);
            Player opponent = st.Player;
            Player player = SelectedStack.Player;

            if (st.Player == player)
                return;     // original order not to attack

            // Limited attack note: not at war, the target is in the player's territory, and
            // DipHelper.CanFight allows a fight there.
            if (!player.Relations.AtWar(opponent) && ControlMap.OwnerIndex(target) == player.Index
                && DipHelper.CanFight(player, opponent, target))
            {
                string title = TextManager.Translate("UI Limited Attack");
                string text = TextManager.Translate("UI Notify attack  in own territory");
                ConfirmationBox.OpenOk(title, text, null);
                return;
            }

            if (Settlement.Map[target])
            {
                Settlement set = Settlement.Map.Get(target);
                // The cannot-assault message needs all three conditions: at war, the selected
                // stack cannot attack the settlement, and no other stack of the player qualifies
                // in TestAnyStacksCanHelpAssaultingSettlement.
                if (player.Relations.AtWar(opponent) && !SettlementHelper.CanAttackSettlement(set, SelectedStack) && !TestAnyStacksCanHelpAssaultingSettlement(set, selectedStack))
                {
                    // Cannot attack settlement
                    string title = TextManager.Translate("UI Cant Assault Title");
                    string text = TextManager.Translate("UI Cant Assault Msg");
                    ConfirmationBox.OpenOk(title, text, null);
                    return;
                }
            }
        }

        #region Confirmation Box Delegates

        /// <summary>
        /// Callback of the rebellion dialog. The overlord is read before RebelAgainstOverlord so
        /// the former overlord is still known afterwards.
        /// </summary>
        private static void RebellionTestHandler(bool confirmed)
        {
            if (confirmed)
            {
                PlayerRelations myRelations = SelectedStack.Player.Relations;
                Player overlord = myRelations.GetOverlord();
                myRelations.RebelAgainstOverlord();
                UnitStack targetStack = UnitStack.GetStackAt(tempTarget);
                // If the target stack belongs to someone other than the overlord, two wars can
                // follow: war on the target's owner with reason Attack, and war on the overlord as
                // VassalRebellion unless the two are already at war. Attacking the overlord's own
                // stack declares only the rebellion war.
                if (overlord != targetStack.Player)
                {
                    myRelations.DeclareWar(targetStack.Player, tempTarget, WarRecord.Reason.Attack);
                    if (!DipHelper.AtWar(selectedStack.Player, overlord))
                    {
                        myRelations.DeclareWar(overlord, tempTarget, WarRecord.Reason.VassalRebellion);
                    }
                }
                else
                {
                    // Rebelling vassal declares war on his overlord
                    myRelations.DeclareWar(overlord, tempTarget, WarRecord.Reason.VassalRebellion);
                }

                // The move uses the path and target stored before the box opened, since this runs
                // only after the player answers.
                OrderMove(tempMovePath, tempTarget);
                ShowNotifiactionAfterOrder(tempTarget);
            }
            else
            {
                MarkerManager.ShowFailedMarker(tempTarget, MarkerManager.MarkerStyle.Selection);
                Sound2D.PlayUI("MoveFail");
            }
            tempMovePath = null;
        }

        /// <summary>
        /// On yes, war is declared on the owner of the first stack found at tempTarget when the
        /// answer arrives, using that stack's position, and then the move is ordered. On no, only
        /// the failure feedback is given.
        /// </summary>
        private static void ConfirmAttackHandler(bool confirmed)
        {
            if (confirmed)
            {
                UnitStack targetStack = UnitStack.Map.GetFirst(tempTarget);
                SelectedStack.Player.Relations.DeclareWar(targetStack.Player, targetStack.LastMapPos, WarRecord.Reason.Attack);
                OrderMove(tempMovePath, tempTarget);
                ShowNotifiactionAfterOrder(tempTarget);
            }
            else
            {
                MarkerManager.ShowFailedMarker(tempTarget, MarkerManager.MarkerStyle.Selection);
                Sound2D.PlayUI("MoveFail");
            }
            tempMovePath = null;
        }

        /// <summary>
        /// Unlike the other callbacks, the move is ordered on either answer. Only a yes declares
        /// war, with reason AttackOnIntruder.
        /// </summary>
        private static void ConfirmAttackInOwnTerritoryHandler(bool confirmed)
        {
            if (confirmed)
            {
                UnitStack targetStack = UnitStack.Map.GetFirst(tempTarget);
                SelectedStack.Player.Relations.DeclareWar(targetStack.Player, targetStack.LastMapPos, WarRecord.Reason.AttackOnIntruder);
            }

            OrderMove(tempMovePath, tempTarget);
            ShowNotifiactionAfterOrder(tempTarget);
            tempMovePath = null;
        }

        /// <summary>
        /// Callback of the OK-only refusal boxes: no move is ordered, failure feedback is shown,
        /// and the pending path is dropped.
        /// </summary>
        private static void ConfirmMoveFailedHandler()
        {
            MarkerManager.ShowFailedMarker(tempTarget, MarkerManager.MarkerStyle.Selection);
            Sound2D.PlayUI("MoveFail");
            tempMovePath = null;
        }
        #endregion Confirmation Box Delegates

        /// <summary>
        /// Orders all the units in the stack to move to a target position.
        /// If there are unselected units in the stack those will not 
        /// move
        /// </summary>
        /// <param name="movePath">The path the moving units follow</param>
        /// <param name="target">The target position</param>
        private static void OrderMove(HexMovePath movePath, SPos target)
        {
            // Store the selected units
            List<GameUnit> movingUnits = new List<GameUnit>();
            // The units are copied into a separate list before DeselectAll clears the selection,
            // so the moving set stays fixed for the rest of the method.
            movingUnits.AddRange(StackDisplay.GetSelectedSplitOrStackUnits());

            if (StackDisplay.NumSelectedUnits > 0)
            {
                StackDisplay.DeselectAll();
            }

            // ActiveSplit is -1 when the whole stack rather than a split is shown.
            int splitIndex = StackDisplay.ActiveSplit;
            // We have to remember which split we are looking at 
            // because the ordermove will create a new split with new ID
            int stackOrSplitID = splitIndex == -1 ? SelectedStack.UniqueID : SelectedStack.Splits[splitIndex].UniqueID;

            // Check if the splitted stack is empty before we move so that we can know if the split 
            // was empty before the move or is left empty after the move
            // This is to decide if we should do the "Arrange Units" after the move,
            // because if we have to do that before then the path could get corrupted!
            bool splitWasntEmptyBeforeMove = SelectedStack.Units.Exists(x => !movingUnits.Contains(x));

            // Issues the orders through the overload, with SelectedStack as the stack that moves.
            OrderMove(SelectedStack, movingUnits, movePath, target);

            // Arrange the stack
            StackSplit sp = SelectedStack.GetSplitContainingUnits(movingUnits);
            // If we just moved the last units out of the split we need to update it so that 
            // the pos is correct
            int idx = sp == null ? -1 : SelectedStack.Splits.IndexOf(sp);
            // The moved units are looked up again because the order can leave them in a split. For
            // example, if they are now in split 1, the display is updated for index 1 and that
            // split's path is drawn active. If no split contains them, -1 selects the whole stack
            // and its path.
            StackDisplay.Update(idx);

            if (idx != -1)
                UpdatePathDisplay(sp, true);
            else
                UpdatePathDisplay(SelectedStack, true);

            return;
        }

        /// <summary>
        /// Shared by OrderMove above and DisEmbarkUnits, which passes the stack just landed. The
        /// flag is true when some of the stack's units stay behind.
        /// </summary>
        private static void OrderMove(UnitStack stackToMove, List<GameUnit> movingUnits, HexMovePath movePath, SPos target)
        {
            bool moveWholeStack = stackToMove == SelectedStack;
            bool splitWasntEmptyBeforeMove = stackToMove.Units.Exists(x => !movingUnits.Contains(x));

            float startFacing;
            // Facings are taken from the path before any order changes the stack.
            float targetFacing = GetFinalFacingForMove(stackToMove, movePath, out startFacing);


            List<Int32> ids = new List<int>(movingUnits.Count);
            foreach (GameUnit u in movingUnits)
            {
                ids.Add(u.UniqueID);
            }

            // Any stack found at the target selects MoveStackToAttack. Apart from that call, the
            // two branches issue the same orders.
            UnitStack st = UnitStack.GetStackAt(target); // Is there an enemy at the end of the path?
            if (st == null)
            {
                // Orders address the stack by player and by its position before moving, not by
                // object. They are therefore built from LastMapPos as it is at this point.
                Orders.MoveStack(stackToMove.Player, stackToMove.LastMapPos, ids, movePath, targetFacing);
                // The start facing and the sleep reset apply only when every unit of the stack
                // moves. A partial move sets only the path, the end facing and auto-explore for
                // the listed ids.
                if (!splitWasntEmptyBeforeMove)
                    Orders.ChangeFacing(stackToMove.Player, stackToMove.LastMapPos, startFacing);

                Orders.SetAutoExplore(stackToMove.Player, stackToMove.LastMapPos, ids, false);
                if (!splitWasntEmptyBeforeMove)
                    Orders.SetSleep(stackToMove.Player, stackToMove.LastMapPos, false);
            }
            else
            {
                Orders.MoveStackToAttack(stackToMove.Player, stackToMove.LastMapPos, ids, movePath, targetFacing);
                if (!splitWasntEmptyBeforeMove)
                    Orders.ChangeFacing(stackToMove.Player, stackToMove.LastMapPos, startFacing);

                Orders.SetAutoExplore(stackToMove.Player, stackToMove.LastMapPos, ids, false);
                if (!splitWasntEmptyBeforeMove)
                    Orders.SetSleep(stackToMove.Player, stackToMove.LastMapPos, false);
            }

            // After a partial move the units left behind are rearranged. Only after that are the
            // splits redrawn, so the redraw sees the new layout.
            if (splitWasntEmptyBeforeMove)
            {
                stackToMove.ArrangeUnits();
            }

            UpdatePathDisplay(stackToMove, false);
            if (splitWasntEmptyBeforeMove)
            {
                foreach (StackSplit sp in stackToMove.Splits)
                {
                    // A split left with no units has its markers removed by id; every other
                    // split's path is redrawn as inactive.
                    if (sp.NumUnits == 0) // Empty old split
                    {
                        MarkerManager.ClearPath(sp.UniqueID);
                    }
                    else
                    {
                        UpdatePathDisplay(sp, false);
                    }
                }
            }

            // Success feedback is the same for whole and partial moves: sound, marker, trigger and
            // list refresh.
            Sound2D.PlayUI("MoveConfirm");
            MarkerManager.ShowSuccessMarker(target, MarkerManager.MarkerStyle.Selection);
            TriggerHelper.MoveOrderedTrigger(stackToMove, target);
            ListDisplay.UpdateStack(stackToMove);
        }

        /// <summary>
        /// Reads every step of the path (limit Int32.MaxValue). The end facing points from the step
        /// before End toward End. The start facing points from Start toward the first step. With
        /// three steps, the end facing runs from the second step to End. With one step, the tile
        /// before End is Start itself. With no steps, the start facing keeps the stack's current
        /// Facing.
        /// </summary>
        private static float GetFinalFacingForMove(UnitStack stackToMove, HexMovePath movePath, out float startFacing)
        {
            // This is to calculate the end facing automatically
            int nextTurnStep = 0;
            SPos moveStart = movePath.Start;
            List<SPos> steps = movePath.GetPath(Int32.MaxValue, ref nextTurnStep, ref moveStart);
            SPos penultimateTile = steps.Count > 1 ? steps[steps.Count - 2] : movePath.Start;
            float targetFacing = penultimateTile.FacingToNeighbour(movePath.End);
            startFacing = steps.Count > 0 ? movePath.Start.FacingToNeighbour(steps[0]) : stackToMove.Facing;
            return targetFacing;
        }

        /// <summary>
        /// True means the click was fully handled, with success or failure feedback already given.
        /// False lets AttemptToSelectTarget build a normal path. Embarking needs an own naval stack
        /// on the target, a land selected stack and adjacency; when the ship is not adjacent, false
        /// is returned so the stack just moves toward the ship's tile. Disembarking needs a naval
        /// selected stack and a target that is not water.
        /// </summary>
        private static bool AttemptEmbarkDisembarkMove(SPos target)
        {
            List<GameUnit> movingUnits = GetMovingUnits();
            UnitStack destinationStack = UnitStack.GetStackAt(target);
            if (destinationStack != null && destinationStack.IsNaval && destinationStack.Player == selectedStack.Player && !selectedStack.IsNaval) // If there is a naval stack on target
            {
                if (selectedStack.LastMapPos.IsAdjacent(destinationStack.LastMapPos))
                {
                    if (NavalHelper.CanEmbark(SelectedStack, movingUnits, destinationStack))
                    {
                        // Compares counts. For example, 3 moving units of a 3 unit stack means the
                        // whole stack boards, and the selection switches to the carrier so it can
                        // be ordered at once.
                        bool wholeStackEmbarks = (movingUnits.Count == selectedStack.NumUnits);

                        Orders.OrderEmbark(selectedStack, movingUnits, destinationStack);
                        TriggerHelper.UnitsEmbarked(destinationStack);
                        if (wholeStackEmbarks)
                        {
                            // If whole stack embarks we want to move the carrier immediately
                            // to stay at sea and not to have to stay one turn in the ports
                            // Change to destination stack
                            SelectStack(destinationStack);
                            StackDisplay.OpenForStack(destinationStack);

                        }
                        else
                        {
                            StackDisplay.OpenForStack(SelectedStack);
                            ListDisplay.UpdateStack(selectedStack);
                            ListDisplay.UpdateStack(destinationStack);
                        }
                        Sound2D.PlayUI("MoveConfirm");
                        MarkerManager.ShowSuccessMarker(target, MarkerManager.MarkerStyle.Selection);
                    }
                    else
                    {
                        MarkerManager.ShowFailedMarker(target, MarkerManager.MarkerStyle.Selection);
                        TriggerHelper.MoveFailedTrigger(selectedStack, target);
                        Sound2D.PlayUI("MoveFail");
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // Disembark check
            else if (SelectedStack.IsNaval && (!SMap.Current.GetTerrain(target).IsWater))
            {
                // Naval vessel trying to offload land units
                bool unselectedContainStacks = false; // If the selection contains naval and land units we cannot just disembark them
                // With hand-picked units, a selection of ships only is a normal move, and a mix of
                // ships and land units is flagged.
                if (StackDisplay.NumSelectedUnits != 0) // some units are selected
                {
                    if (!movingUnits.Exists(x => !x.UnitType.IsNaval))
                        return false; // Only naval units are selected, this is a normal move
                    unselectedContainStacks = movingUnits.Exists(x => x.UnitType.IsNaval) && movingUnits.Exists(x => !x.UnitType.IsNaval);
                    // Is the selection containing both naval and land units?
                }
                else // whole stack is selected
                {
                    // With nothing picked, the units carried by every ship are gathered. If no
                    // ship carries anything, this is a normal move.
                    List<GameUnit> embarkedUnits = new List<GameUnit>();
                    foreach (GameUnit u in movingUnits)
                    {
                        if (u.NumEmbarkedUnits > 0)
                        {
                            embarkedUnits.AddRange(u.EmbarkedUnits);
                        }
                    }
                    if (embarkedUnits.Count == 0)
                        return false;
                    // We have embarked units
                    movingUnits.AddRange(embarkedUnits);
                }
                // Ships are dropped so only land units go ashore. For example, a selection of one
                // ship and two infantry leaves the two infantry.
                movingUnits.RemoveAll(x => x.UnitType.IsNaval);

                SPos landingPos = GetLandingPosition(movingUnits, target);
                // X of -1 is the invalid position that GetLandingPosition returns when no landing
                // tile works.
                if (landingPos.X == -1)
                {
                    // Cannot find landing pos
                    MarkerManager.ShowFailedMarker(target, MarkerManager.MarkerStyle.Selection);
                    TriggerHelper.MoveFailedTrigger(selectedStack, target);
                    Sound2D.PlayUI("MoveFail");
                    return true;
                }

                if (unselectedContainStacks)
                    return true;
                DisEmbarkUnits(movingUnits, landingPos, target);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns (-1, -1) when no landing is possible. An adjacent target is used only as itself;
        /// if landing there is not allowed, no other tile is tried.
        /// </summary>
        private static SPos GetLandingPosition(List<GameUnit> movingUnits, SPos target)
        {
            SPos invalid = new SPos(-1, -1);
            if (target.IsAdjacent(selectedStack.LastMapPos))
            {
                // If it is adjacent, check if land there, if cannot return invalid
                if (NavalHelper.CanDisembarkAt(SelectedStack, movingUnits, target))
                    return target;
                return invalid;
            }

            // Find the closest adjacent land tile to target
            HexMoveCaps moveCaps = new HexMoveCaps(movingUnits);
            HexMovePath.MovementRestriction mr = HexMovePath.MovementRestriction.None;
            SPos landingPosition = invalid;
            int closestPathTime = Int32.MaxValue;
            // Each neighbour of the ship where landing is allowed is tried. The best time so far
            // is passed as the search limit, and any neighbour whose path is found replaces the
            // previous choice. The last accepted neighbour is returned.
            foreach (SPos adjacentPos in SelectedStack.LastMapPos.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (NavalHelper.CanDisembarkAt(SelectedStack, movingUnits, adjacentPos))
                {
                    HexMovePath hmp = HexMovePath.GetPath(adjacentPos, target, SelectedStack.Player, moveCaps, mr, closestPathTime);
                    if (hmp != null)
                    {
                        landingPosition = adjacentPos;
                        closestPathTime = hmp.GetTime();
                    }
                }
            }
            return landingPosition;
        }

        /// <summary>
        /// Disembarks first, with the carrier left in place and shown. When the target lies beyond
        /// the landing tile, a path from that tile is rebuilt using the caps of the landed units.
        /// That path is ordered for the stack now at landingPos.
        /// </summary>
        private static void DisEmbarkUnits(List<GameUnit> movingUnits, SPos landingPos, SPos target)
        {
            Orders.OrderDisembark(SelectedStack, movingUnits, landingPos);
            Sound2D.PlayUI("MoveConfirm");
            MarkerManager.ShowSuccessMarker(target, MarkerManager.MarkerStyle.Selection);
            StackDisplay.OpenForStack(selectedStack); // The carrier is not moved
            if (target != landingPos)
            {
                UnitStack newStack = UnitStack.GetStackAt(landingPos);
                // Calculate movement caps and path
                HexMoveCaps moveCaps = new HexMoveCaps(movingUnits);
                HexMovePath.MovementRestriction mr = HexMovePath.MovementRestriction.None;
                HexMovePath path = HexMovePath.GetPath(landingPos, target, SelectedStack.Player, moveCaps, mr, int.MaxValue);
                // If no path is found, the disembark has already been ordered; only the onward
                // move is reported as failed and logged.
                if (path == null)
                {
                    MyDebug.Error("Units", "Failed to recreate path when disembarking");
                    MarkerManager.ShowFailedMarker(target, MarkerManager.MarkerStyle.Selection);
                    TriggerHelper.MoveFailedTrigger(selectedStack, target);
                    Sound2D.PlayUI("MoveFail");
                    return;
                }
                OrderMove(newStack, movingUnits, path, target);
            }
        }

        /// <summary>
        /// Gets the selected units, or the units of the active split or whole stack if none are selected
        /// </summary>
        /// <returns></returns>
        private static List<GameUnit> GetMovingUnits()
        {
            // Each branch copies into a new list, so AttemptEmbarkDisembarkMove can add carried
            // units and remove ships without changing the stack's or the display's lists.
            List<GameUnit> movingUnits;
            if (StackDisplay.NumSelectedUnits == 0)
            {
                if (StackDisplay.ActiveSplit == -1)
                    movingUnits = new List<GameUnit>(SelectedStack.Units);
                else
                    movingUnits = new List<GameUnit>(SelectedStack.Splits[StackDisplay.ActiveSplit].Units);
            }
            else
            {
                movingUnits = new List<GameUnit>(StackDisplay.GetSelectedUnits());
            }
            return movingUnits;
        }

        /// <summary>
        /// Other stacks of the same player count only if they can attack the settlement themselves,
        /// and then in one of three cases: they are already heading for its Square; they have no
        /// path and are within 1 of it; or they have no path, are within 2 and stand next to the
        /// selected stack. For example, an idle stack 2 away that is not adjacent to the selected
        /// stack does not count. A stack with a path to somewhere else never counts.
        /// </summary>
        private static bool TestAnyStacksCanHelpAssaultingSettlement(Settlement set, UnitStack selectedStack)
        {
            // Look at all player's units
            foreach (UnitStack uStack in UnitStack.OfPlayer(selectedStack.Player))
            {
                if (uStack == selectedStack)
                    continue;

                if (!SettlementHelper.CanAttackSettlement(set, uStack))
                    continue;

                // If the destination is the settlement it's ok
                if (uStack.DestinationSquare == set.Square)
                    return true;

                // If there is no path and the unit is adjacent to the settlement ok. If it is close to it ok
                if (uStack.HexPath == null)
                {
                    int moveTimeToSettlement = SettlementHelper.DistanceToSettlement(set, uStack.LastMapPos);
                    if (moveTimeToSettlement <= 1)
                        return true;
                    if (uStack.LastMapPos.IsAdjacent(selectedStack.LastMapPos) && moveTimeToSettlement <= 2)
                        return true;
                }
            }

            return false;
        }
    }
}
