/*
 * Runs the turn-based game loop from Unity's per-frame Update. Graphics advance every frame, while
 * game logic advances in fixed 1/15 s steps whose real-time rate scales with UpdateRateModifier.
 * Each logic frame first calls TestPhaseTransition. That method either switches to the phase
 * queued in phaseToTransitionTo or polls the current phase for completion. UI screen events
 * subscribed in Initialize also queue phases, so a round runs StartRound, AITurn, PlayerTurn,
 * WaitForOtherPlayers, PreExecution, OrderExecution, PostExecution and back to StartRound. All
 * state is static and shared, and SaveGame and LoadGame carry the turn, phase, frame counters and
 * GameRandom through a SavedGame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using System.Diagnostics;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    public static class GameController
    {
        /// <summary>
        /// Logic runs at a fixed 15 steps per second of game time, however fast frames are
        /// rendered.
        /// </summary>
        public const int LogicalFramePerSecond = 15;
        /// <summary>
        /// One logic step in game seconds, about 0.0667 s; every logic update receives this
        /// constant, so faster play means more steps per real second, not longer steps.
        /// </summary>
        public const float LogicalStepTime = 1.0f / (float)LogicalFramePerSecond;
        /// <summary>
        /// Upper bound for the camera-height speedup computed in CalcSpeedupFromCameraHeight.
        /// </summary>
        private const float MAXSPEEDFACTOR = 20;

        /// <summary>
        /// Game time that logic has produced but graphics have not yet shown: each logic step adds
        /// LogicalStepTime, and Update subtracts the graphic time it advances, clamping that time
        /// to this amount so animation does not run ahead of logic.
        /// </summary>
        private static float logicTimeSinceGraphicUpdate = 0;

        /// <summary>
        /// GameRandom is written to and replaced from saved games, so its sequence continues after
        /// a load; LocalRandom is not saved. The seeds are clock components, 0 to 999 ms and 0 to
        /// 59 s.
        /// </summary>
        public static Neutronium.FastRandom GameRandom = new Neutronium.FastRandom(DateTime.Now.Millisecond);
        public static Neutronium.FastRandom LocalRandom = new Neutronium.FastRandom(DateTime.Now.Second);

        public static Player CurrentPlayer { get; private set; }

        public static int CurrentTurn { get; private set; }
        public static int PhaseLogicFrame { get; private set; }
        public static int TotalLogicFrameCount { get; private set; }

        public static GamePhase CurrentPhase { get; private set; }
        /// <summary>
        /// Phase requested for the next logic frame; when it differs from CurrentPhase,
        /// TestPhaseTransition switches to it before doing any per-phase polling.
        /// </summary>
        private static GamePhase phaseToTransitionTo;


        /// <summary>
        /// Read only in CalcSpeedupFromCameraHeight, where it sets a floor of 1 + 19 * GameSpeed on
        /// the order-execution modifier.
        /// </summary>
        public static float GameSpeed { get; private set; }

        public static bool IsPaused { get; private set; }
        /// <summary>
        /// Game seconds per real second: Update scales graphic time by it and divides the logic
        /// step's real duration by it.
        /// </summary>
        public static float UpdateRateModifier { get; private set; }

        public static GameType MultiplayerType { get; private set; }
        public static bool IsMultiPlayer { get { return MultiplayerType != GameType.SinglePlayer; } }

        public static bool InGame { get; private set; }


        /// <summary>
        /// Clears static registries, the turn counter, the viewing player and the time
        /// accumulators; the phase and random generators are left for BeginGame or LoadGame to set.
        /// </summary>
        public static void ResetForNewGame()
        {
            MultiplayerType = GameType.SinglePlayer;
            UnitStack.ClearForNewGame();
            Settlement.ClearForNewGame();
            Player.ClearForNewGame();
            Advisor.ResetForNewGame();

            CurrentTurn = 0;
            CurrentPlayer = null;
            accumulatedLogicTime = logicTimeSinceGraphicUpdate = 0;
            UpdateRateModifier = 1;
        }

        static bool initialized = false;

        /// <summary>
        /// Starts with CurrentPhase None and StartRound queued, so the first logic frame calls
        /// SetNewPhase(StartRound), whose StartNewTurn raises CurrentTurn to 1. Player.Players
        /// needs at least one human, because the index from GetFirstHumanPlayerIndex is used
        /// directly and is -1 when there is none.
        /// </summary>
        public static void BeginGame()
        {
            // Initialize subscribes the screen event handlers; the flag keeps a second game from
            // subscribing them twice.
            if (!initialized)
                Initialize();

            Orders.ClearOrders();
            CurrentTurn = 0;
            CreateHUD.UpdateTurnDisplay(CurrentTurn);
            CurrentPhase = GamePhase.None;
            phaseToTransitionTo = GamePhase.StartRound;

            int firstHuman = GetFirstHumanPlayerIndex();
            SetUIPlayer(Player.Players[firstHuman]);
            Achievement.OnNewGameStarted();
            TriggerHelper.StartScenarioTrigger();
        }

        /// <summary>
        /// Forces PlayerTurn and queues the same phase, so TestPhaseTransition sees no change and
        /// PhaseBeginning does not run. For that reason the HUD and order mode that NewPlayerTurn
        /// would set up are refreshed directly here.
        /// </summary>
        public static void ResumeGame()
        {
            CurrentPhase = GamePhase.PlayerTurn;
            phaseToTransitionTo = CurrentPhase;
            CreateHUD.UpdateTurnDisplay(CurrentTurn);
            SetUIPlayer(CurrentPlayer);
            UpdateDisplayForPlayer();
            Orders.SetImmediateOrderMode();
        }


        /// <summary>
        /// Switches the player whose view the HUD and map show. Null is accepted: money and faction
        /// displays are skipped, but map patches are still invalidated and visibility recomputed.
        /// </summary>
        public static void SetUIPlayer(Player newPlayer)
        {
            CurrentPlayer = newPlayer;
            if (CurrentPlayer != null)
            {
                CreateHUD.UpdateMoneyDisplay(newPlayer);
                CreateHUD.UpdateFactionStatsDisplay(CurrentPlayer);
            }
            MapPatch.InvalidateAll();
            VisibilityHelper.CheckAvatarsForPlayerTurn();
            VisibilityHelper.ShowSpriteMarkersForPlayer();
        }



        public static void SetInEditor()
        {
            InGame = false;
        }

        public static void SetInGame()
        {
            InGame = true;            
        }

        /// <summary>
        /// Closes the player's UI and switches to the WaitForOtherPlayers screen;
        /// UIManager_ScreenOpening then queues the WaitForOtherPlayers phase when the current phase
        /// is PlayerTurn. NewPlayerTurn also calls this directly when there are no human players.
        /// </summary>
        public static void EndPlayerTurn()
        {
            CurrentPlayer.AIPlayer.ResearchManager.SetResearchForPlayerEndTurn();
            StackUIManager.SelectStack(null);
            LeaderDisplay.Close();
            UIHelper.ClearPlayerMessageMarkers();
            ListDisplay.ClearMessages();
            ExecutionPhaseHUD.ShowLetterBox(true);
            UIManager.ChangeScreen(UIManager.Screen.WaitForOtherPlayers, false);
            Advisor.PlayerTurnOver();
            if (CurrentPlayer != null)
                CurrentPlayer.OnEndTurn();
        }










        #region Logical Frames

        /// <summary>
        /// Real seconds that have passed since the last logic step and are not yet used by one.
        /// </summary>
        private static float accumulatedLogicTime = 0;

        /// <summary>
        /// Called once per rendered frame. For example, at 60 fps dt is about 0.0167 s; with
        /// modifier 1 a logic step is due about every fourth frame, and with modifier 4 the step's
        /// real duration shrinks to about 0.0167 s, about one per frame.
        /// </summary>
        public static void Update()
        {
            CreateHUD.UpdateCompass();
            float dt = UnityEngine.Time.deltaTime;
            // Graphic time is real time scaled to game time, then clamped to what logic has
            // already produced.
            float elapsedTime = dt * UpdateRateModifier;

            // Don't try to catch up all the lost graphic time. Best just to drop it
            if (elapsedTime > logicTimeSinceGraphicUpdate)
                elapsedTime = logicTimeSinceGraphicUpdate;
              
            if (!IsPaused)
            {
                logicTimeSinceGraphicUpdate -= elapsedTime;
                foreach (UnitStack stack in UnitStack.Stacks)
                {
                    stack.GraphicUpdate(elapsedTime);
                }

                // Testing out speedup due to camera height during order execution
                float newModifier = CalcSpeedupFromCameraHeight();
                // The modifier is refreshed after the graphic update, so this frame's graphics
                // used the previous value.
                if (newModifier != UpdateRateModifier) UpdateRateModifier = newModifier;

                // Real, unscaled time is accumulated; the modifier is applied by shortening
                // oneStepTime instead.
                accumulatedLogicTime += dt;
                float oneStepTime = LogicalStepTime / UpdateRateModifier;
                // Example: 0.1 s accumulated with a 0.0667 s step gives 1 step, and about 0.0333 s
                // carries over to the next frame.
                int numSteps = Mathf.FloorToInt(accumulatedLogicTime / oneStepTime);

                // If we're really lagging, we have to cut the logic steps, otherwise it's unplayable
                Stopwatch stopWatch = null;
                if (numSteps > 0)
                {
                    stopWatch = new Stopwatch();
                    stopWatch.Start();
                }

                while (numSteps > 0)
                {
                    DoLogicFrame();
                    numSteps--;
                    accumulatedLogicTime -= oneStepTime;
                    // Each step produces a full LogicalStepTime of game time whatever the
                    // modifier, matching graphic time, which was also scaled to game time.
                    logicTimeSinceGraphicUpdate += LogicalStepTime;
                    if (stopWatch != null)
                    {
                        // Once 50 ms of wall time have been spent on logic this frame, the
                        // remaining steps and accumulated time are dropped rather than queued, so
                        // one slow frame does not make the next one slower.
                        if (stopWatch.ElapsedMilliseconds > 50)
                        {
                            accumulatedLogicTime = 0;
                            break;
                        }
                    }
                }
                if (stopWatch != null)
                    stopWatch.Stop();
            }
            else
            {
                // While paused, stacks still get a zero-length graphic update, and accumulated
                // time is discarded so unpausing does not cause a burst of catch-up steps.
                foreach (UnitStack stack in UnitStack.Stacks)
                {
                    stack.GraphicUpdate(0);
                }
                accumulatedLogicTime = 0;
            }           
        }

        #endregion

        public static void SetSpeed(float speed)
        {
            GameSpeed = speed;
        }

        public static void SetPaused(bool state)
        {
            IsPaused = state;
        }

        /// <summary>
        /// CurrentPlayerIdx is -1 when no player is set; LoadGame maps -1 back to null.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            sg.GameType = MultiplayerType;
            sg.CurrentTurn = CurrentTurn;
            sg.CurrentPhase = CurrentPhase;
            sg.CurrentPlayerIdx = CurrentPlayer == null ? -1 : CurrentPlayer.Index;
            sg.PhaseLogicFrame = PhaseLogicFrame;
            sg.TotalLogicFrameCount = TotalLogicFrameCount;
            sg.GameRandom = GameRandom;
        }



        /// <summary>
        /// Restores the same fields SaveGame writes and returns true in every path. It sets
        /// CurrentPhase but not phaseToTransitionTo; ResumeGame sets both to PlayerTurn.
        /// </summary>
        public static bool LoadGame(SavedGame sg)
        {
            if (!initialized)
                Initialize();

            MultiplayerType = sg.GameType;
            PhaseLogicFrame = sg.PhaseLogicFrame;
            TotalLogicFrameCount = sg.TotalLogicFrameCount;
            GameRandom = sg.GameRandom;

            CurrentTurn = sg.CurrentTurn;

            CurrentPhase = CurrentPhase = sg.CurrentPhase;
            CurrentPlayer = sg.CurrentPlayerIdx == -1 ? null : Player.Players[sg.CurrentPlayerIdx];

            return true;
        }

        #region Phases and transitions

        /// <summary>
        /// None holds only between BeginGame and the first logic frame.
        /// </summary>
        public enum GamePhase
        {
            None,
            StartRound,
            AITurn,
            PlayerTurn,
            WaitForOtherPlayers,
            PreExecution,
            OrderExecution,
            PostExecution,
        }


        /// <summary>
        /// IsMultiPlayer is true for every value other than SinglePlayer.
        /// </summary>
        public enum GameType
        {
            SinglePlayer,
            LAN
        }



        /// <summary>
        /// NotifyPhaseEnding fires while CurrentPhase still holds the old phase;
        /// NotifyPhaseBeginning fires after the new phase's entry work.
        /// </summary>
        public static event Action NotifyPhaseBeginning, NotifyPhaseEnding;

        static void SetNewPhase(GamePhase newPhase)
        {
            PhaseEnding(); 

            // In some cases, the ending of one phase will have set a new phase to transition to
            // it might really have been better to handle the transition directly, but that would
            // require extensive changes, so live with it
            phaseToTransitionTo = newPhase; 

            // The new phase is queued before PhaseBeginning runs, so a request raised during the
            // entry work, such as EndPlayerTurn's screen change, replaces it and takes effect on
            // the next logic frame.
            CurrentPhase = newPhase;
            PhaseBeginning();
        }



        static void PhaseEnding()
        {
            MyDebug.Info("Progress", "Phase Ending " + CurrentPhase);
            if (NotifyPhaseEnding != null)
                NotifyPhaseEnding();
        }



        /// <summary>
        /// Entry work for each phase. OrderExecution has no case: its setup happens in
        /// PreExecution.
        /// </summary>
        static void PhaseBeginning()
        {
            MyDebug.Info("Progress", "Phase Starting " + CurrentPhase);

            switch (CurrentPhase)
            {
                case GamePhase.StartRound:
                    StartNewTurn();                    
                    break;
                case GamePhase.WaitForOtherPlayers:
                    break;
                case GamePhase.AITurn:
                    AI.AIManager.BeginAIPhase();
                    break;
                case GamePhase.PreExecution:
                    // Orders are executed before PrepareForOrderExecution, which turns splits into
                    // stacks and prepares movement.
                    Orders.ExecuteAll();
                    PrepareForOrderExecution();
                    if (BattleManager.PlayerBattleExpected)
                        SoundManager.StartSetIfNotPlaying("BattleTension", false, true);
                    break;
                case GamePhase.PostExecution:
                    PostOrderExecution();
                    break;
                case GamePhase.PlayerTurn:
                    NewPlayerTurn();
                    SoundManager.StartSetIfNotPlaying("Ambient", true, false);
                    break;
            }

            if (NotifyPhaseBeginning != null)
                NotifyPhaseBeginning();
        }




        /// <summary>
        /// Called at the start of every logic frame. A queued phase wins and returns at once, so
        /// the new phase is first polled on the next frame. PlayerTurn and PreExecution have no
        /// case here and leave only through phases queued by screen events.
        /// </summary>
        static void TestPhaseTransition()
        {
            if (phaseToTransitionTo != CurrentPhase)
            {
                SetNewPhase(phaseToTransitionTo);
                return;
            }

            switch (CurrentPhase)
            {
                case GamePhase.StartRound:
                    SetNewPhase(GamePhase.AITurn);
                    break;
                
                case GamePhase.AITurn:
                    // AIManager.Update is polled once per frame. When the AI pass completes and
                    // the automanage pass has not yet begun, automanage starts and polling
                    // continues; completion of that second pass ends the AI phase and queues
                    // PlayerTurn.
                    bool complete = AI.AIManager.Update();
                    if (complete)
                    {
                        if (AI.AIManager.DoingAutomanage)
                        {
                            AI.AIManager.EndAIPhase();                  
                            phaseToTransitionTo = GamePhase.PlayerTurn;
                        }
                        else
                            AI.AIManager.BeginAutomanagePhase();
                    }
                    break;
                
                case GamePhase.WaitForOtherPlayers:                 
                    // Waits for the letterbox animation, then asks for the order-execution screen;
                    // the NextScreen check keeps later frames from asking again.
                    if (ExecutionPhaseHUD.LetterboxFinished)
                    {
                        if (UIManager.NextScreen != UIManager.Screen.OrderExecution)
                            UIManager.ChangeScreen(UIManager.Screen.OrderExecution);
                    }
                   
                    break;
                
                case GamePhase.OrderExecution:
                    // Orders must read as done on two consecutive logic frames before the Game
                    // screen is requested; any frame that is not done resets the count. After the
                    // request, further done frames raise the count past 2 and log an error while
                    // the order-execution screen is still the next screen.
                    if (TestAllOrdersDone())
                    {
                        doneCount++;
                        if (doneCount > 2 && UIManager.NextScreen == UIManager.Screen.OrderExecution)                        
                            MyDebug.Error("Progress", "doneCount > 2 ");                        
                        if (doneCount == 2)                        
                            UIManager.ChangeScreen(UIManager.Screen.Game);                        
                    }
                    else                    
                        doneCount = 0;                    
                    break;
                case GamePhase.PostExecution:
                    // PostExecution lasts one logic frame after its entry work, then a new round
                    // begins.
                    SetNewPhase(GamePhase.StartRound);
                    break;
            }
        }


        /// <summary>
        /// deadlockCount counts checks in which stacks only wait for hexes; doneCount counts
        /// consecutive done frames. PrepareForOrderExecution resets both.
        /// </summary>
        static int deadlockCount = 0;
        static int doneCount = 0;

        /// <summary>
        /// Stacks in a battle are skipped. Any stack with unfinished moves that is not waiting for
        /// a hex means not done. If stacks only wait, the first such check returns false to let
        /// them settle; from the second on they are accepted with a warning. Finally every battle
        /// must be over. Example: with two stacks waiting, frame one gives count 1 and false, frame
        /// two gives count 2, a warning and true if battles are over.
        /// </summary>
        static bool TestAllOrdersDone()
        {
            int waiting = 0;
            foreach (UnitStack stack in UnitStack.Stacks)
            {                
                if (stack.CurrentBattle != null)
                {
                    continue;
                }
                
                if (stack.UnfinishedMoves)
                {
                    if (!stack.CurrentlyWaitingForHex)
                    {
                        deadlockCount = 0;
                        return false;
                    }
                    else
                        waiting++;
                }
            }
            if (waiting > 0)
            {
                deadlockCount++;
                if (deadlockCount == 1) // Let things settle for a bit. Could possibly be better
                    return false;

                MyDebug.Warning("Progress", "Order phase ended with stacks waiting");
                HexAccessManager.PrintWaitingDebug();
            }
            foreach (BattleInstance battle in BattleManager.CurrentBattles)
            {
                if (!battle.Over)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The order matters: splits become stacks before movement is prepared, and war
        /// declarations come before battle preparation. Hex occupancy and hex access are rebuilt
        /// last, from the prepared stacks.
        /// </summary>
        static void PrepareForOrderExecution()
        {
            PhaseLogicFrame = 0;

            Leader.PrepareForOrderExecution();
            StackHelper.CreateStacksFromSplits();
            Avatars.StackAvatar.UpdateAllViews(0);
            foreach (UnitStack stack in UnitStack.Stacks)
            {
                stack.PrepareForTurnMovement();
            }
            AI.AIManager.DoAIWarDeclarations();
            BattleManager.PrepareForOrderExecution();

            foreach (UnitStack stack in UnitStack.Stacks)
            {
                stack.PrepareElementsForExecution();
            }
            GameWorldController.InitOccupiedHexes(true);
            HexAccessManager.Reset();

            deadlockCount = 0;
            doneCount = 0;
        }
       
        static void PostOrderExecution()
        {            
            HexAccessManager.ReleaseData();
            // Empty stacks outside a garrison are collected first and destroyed after the loop has
            // finished going through Stacks.
            List<UnitStack> destroyed = new List<UnitStack>();
            foreach (UnitStack stack in UnitStack.Stacks)
            {
                stack.ExecutionPhaseComplete();
                if (stack.NumUnits == 0 && !stack.InGarrison)
                    destroyed.Add(stack);
            }

            foreach (UnitStack stack in destroyed)
            {
                // The owner is read before Destroy, so that player can then be checked for still
                // being active.
                Player p = stack.Player;
                stack.Destroy();
                p.CheckStillActive();
            }
           
            UnitStack.MergeStacksInSameHex();
            StackHelper.UpdateMergeAndDisbandUnitsForAll();

            SettlementHelper.CheckCityCaptures();
            StackHelper.DoAllPillaging(); 
            StackHelper.RecoverMenAllStacks();

            VisibilityHelper.CheckAvatarsForPlayerTurn();
            Player.PayExpensesForAll();

            // PlayerPrefs keeps the highest turn reached across sessions; the stored value is only
            // ever raised.
            int maxTurnReached = 0;
            if (PlayerPrefs.HasKey("MaxTurnReached"))
                maxTurnReached = PlayerPrefs.GetInt("MaxTurnReached");
            if (CurrentTurn > maxTurnReached)
                PlayerPrefs.SetInt("MaxTurnReached", CurrentTurn);

        }

        /// <summary>
        /// Turn 1 skips season change, leader and settlement updates, the per-player start,
        /// defections and new leaders. Events, elimination checks, income, knowledge and visibility
        /// updates run on every turn, and autosave starts from turn 2.
        /// </summary>
        static void StartNewTurn()
        {

            CurrentTurn++;
            CreateHUD.UpdateTurnDisplay(CurrentTurn);

            RebellionHelper.AddEarlyTurnBandits();

            if (CurrentTurn != 1)
            {
                GameWorldController.MoveSeasonForward();
                GameWorldController.UpdateForNewTurn();
                Leader.StartNewTurn();
                TradeManager.UpdateTrade();
                Player.StartNewTurnForAll();
                Settlement.StartTurnUpdateForAll();
                RebellionHelper.CheckDefectionsToRebels();
            }

            RandomEvent.DoEventsForTurn();

            GameHelper.TestForEliminatedFactions();
            if (CurrentTurn != 1)
            {
                GameHelper.CheckAndAddNewLeaders();
            }

            // Runs every turn, after events and elimination checks; on later turns it is a second
            // trade update after the one above.
            TradeManager.UpdateTrade();
            Player.CollectIncomeForAll();
            VPCounter.Update();
            StatsRecorder.StoreStartOfTurn();
            GameHelper.UpdateMapKnowledge();
            Diplomacy.DipHelper.UpdateAllKnownPlayers();
            Orders.ClearOrders();
            GameWorldController.InitOccupiedHexes(false);
            MapEncounterInstance.Update();
            VisibilityHelper.CheckAvatarsForPlayerTurn();
            VisibilityHelper.ShowSpriteMarkersForPlayer();

            if (CurrentTurn > 1)
                SaveHelper.DoAutosave();
            if(CurrentPlayer != null)
            {
                CreateHUD.UpdateMoneyDisplay(CurrentPlayer);
                CreateHUD.UpdateFactionStatsDisplay(CurrentPlayer);
            }
            // Do auto explore targets
            foreach (Player p in Player.Players)
            {
                if (p.IsHuman)
                    ExplorationHelper.SetAutoExploreTargetsForAll(p);
            }

        }

        /// <summary>
        /// With no human player, the turn ends at once unless a victory or elimination screen was
        /// shown. Otherwise the view switches to the first human before the HUD, triggers and
        /// victory checks run.
        /// </summary>
        static void NewPlayerTurn()
        {
            int firstHuman = GetFirstHumanPlayerIndex();
            if (firstHuman == -1) // no HUD human players
            {
                if (CheckVictoryAndElimination())
                    return;                
                EndPlayerTurn();
                return;
            }

            if (CurrentPlayer != Player.Players[firstHuman])
                SetUIPlayer(Player.Players[firstHuman]);
                      
            Orders.SetImmediateOrderMode();
            
            UpdateDisplayForPlayer();
            TriggerHelper.StartTurnTrigger();            
            // The result is not used here; any victory or defeat screen has already been shown by
            // the call.
            CheckVictoryAndElimination();
            Achievement.OnStartLocalPlayerTurn();
        }



        static void UpdateDisplayForPlayer()
        {            
            ListDisplay.UpdateSettlements();
            ListDisplay.UpdateStacks();
            ListDisplay.UpdateMessages();            
            ListDisplay.ShowMessagesIfAny();
            UIHelper.ShowPathsForAllPlayersStacks();
            UIHelper.ShowPlayerMessageMarkers();            
        }

        #endregion

        #region Misc
        /// <summary>
        /// Links screen changes to phase requests; BeginGame and LoadGame call this once.
        /// </summary>
        static void Initialize()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
            UIManager.ScreenOpened += UIManager_ScreenOpened;
            initialized = true;
        }

        /// <summary>
        /// PreExecution moves on to OrderExecution only once the execution screen has fully opened.
        /// </summary>
        static void UIManager_ScreenOpened(UIManager.Screen next)
        {
            if (next == UIManager.Screen.OrderExecution && CurrentPhase == GamePhase.PreExecution)
            {
                phaseToTransitionTo = GamePhase.OrderExecution;
            }
        }

        /// <summary>
        /// Each target screen queues a phase only when the current phase matches it; any other
        /// combination leaves the queue unchanged.
        /// </summary>
        static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.OrderExecution)
            {
                if (CurrentPhase == GamePhase.WaitForOtherPlayers)
                {
                    phaseToTransitionTo = GamePhase.PreExecution;
                }
            }
            else if (next == UIManager.Screen.Game && CurrentPhase == GamePhase.OrderExecution)
            {
                phaseToTransitionTo = GamePhase.PostExecution;
            }

            else if (next == UIManager.Screen.WaitForOtherPlayers && CurrentPhase == GamePhase.PlayerTurn)
            {
                phaseToTransitionTo = GamePhase.WaitForOtherPlayers;
            }
        }

        /// <summary>
        /// Returns the lowest index in Player.Players whose player is human, or -1 if none is.
        /// </summary>
        static int GetFirstHumanPlayerIndex()
        {
            for (int i = 0; i < Player.Players.Count; i++)
            {
                if (Player.Players[i].IsHuman)
                {
                    return i;
                }
            }
            return -1;
        }


        /// <summary>
        /// Returns 1 outside OrderExecution. Above 50 units over sea level the speedup is 1 +
        /// (height - 50) / 300, so 350 gives 2, and the cap of 20 is reached at 5750. The result is
        /// then raised to at least 1 + 19 * GameSpeed; GameSpeed 0.5 at height 350 gives 10.5.
        /// </summary>
        static float CalcSpeedupFromCameraHeight()
        {
            float newModifier = 1;
            if (CurrentPhase == GamePhase.OrderExecution)
            {
                Camera cam = Camera.main;
                float height = cam.transform.position.y - HeightMapManager.SeaLevel;
                if (height > 50)
                {
                    newModifier = 1 + (height - 50) / 300.0f;                    
                    if (newModifier > MAXSPEEDFACTOR)
                        newModifier = MAXSPEEDFACTOR;
                }

                float maxModifier = 1 + 19 * GameSpeed;
                if (newModifier < maxModifier)
                    newModifier = maxModifier;
            }
            return newModifier;
        }

        #endregion

        /// <summary>
        /// The phase check runs first, so a phase change applies before this frame's stack update.
        /// PhaseLogicFrame, battles and projectiles advance only during OrderExecution;
        /// TotalLogicFrameCount advances every frame.
        /// </summary>
        static void DoLogicFrame()
        {
            TestPhaseTransition();

            UnitStack.DoLogicUpdateForAll(LogicalStepTime);

            if (CurrentPhase == GamePhase.OrderExecution)
            {
                PhaseLogicFrame++;
                BattleManager.Update(LogicalStepTime);
                Battle.Projectiles.ProjectileManager.LogicalUpdate(LogicalStepTime);
            }

            TotalLogicFrameCount++;
        }




     
        /// <summary>
        /// Returns true when the current human player is eliminated or a victory was found this
        /// call. Once the game has been won outright, later calls return false before any victory
        /// or turn-limit check. The turn-limit result is shown but still returns false.
        /// </summary>
        static bool CheckVictoryAndElimination()
        {
            if (CurrentPlayer != null && CurrentPlayer.IsHuman)
            {
                if (GameHelper.IsEliminated(CurrentPlayer))
                {
                    VictoryDefeatScreen.PlayerEliminated();
                    return true;
                }
            }

            if (GameData.Current.GameHasBeenWonOutright)
                return false;

            Player victoryPlayer;
            VPCounter.VictoryType vType;
            bool victory = VPCounter.CheckAnyPlayerHasWon(out victoryPlayer, out vType);
            if (victory)
            {
                GameData.Current.GameHasBeenWonOutright = true;
                if (victoryPlayer == CurrentPlayer)
                {
                    VictoryDefeatScreen.PlayerVictory(vType);
                    Achievement.OnGameWon(vType);
                }
                else
                {
                    VictoryDefeatScreen.OtherPlayerVictory(victoryPlayer, vType);
                }
                return true;
            }

            // Applies only on exactly the turn limit. It picks the best GloryRank among the
            // players allowed to win.
            if (CurrentTurn == GameData.Current.TurnLimit)
            {
                // The lowest GloryRank value wins among players passing AllowedToWin; at least one
                // must pass, since First throws on an empty sequence.
                victoryPlayer = Player.Players.Where(VPCounter.AllowedToWin).OrderBy(x => x.VPCounter.GloryRank).First();
                if (victoryPlayer == CurrentPlayer)
                {
                    VictoryDefeatScreen.PlayerVictory(VPCounter.VictoryType.Points);
                    Achievement.OnGameWon(VPCounter.VictoryType.Points);
                }
                else
                {
                    VictoryDefeatScreen.OtherPlayerVictory(victoryPlayer, VPCounter.VictoryType.Points);
                }
            }

            return false;
        }
    }
}
