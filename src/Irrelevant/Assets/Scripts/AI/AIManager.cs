#define THREAD
using System;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using Neutronium;
using System.Threading;

namespace Irrelevant.Assets.Scripts.AI
{
	static class AIManager
	{
		public static bool	DoingAutomanage = false;
#if THREAD
		static Thread		processThread = null;
		static ManualResetEvent _Gate;
		static bool			initialized = false;
#endif
		static volatile int	playerIndexToProcess = -1;		// hope it's atomic
		static volatile bool playerProcessingFinished = false;  // hope it's atomic

		public static void BeginAIPhase()
		{
			if (!initialized)
				Initialize();

			DoingAutomanage = false;
			AICommonAnalysis.GatherStatsForTurn();

			if (PlayerSettings.Instance.DisableAI)
				return;

			int i;
			for (i = 0; i < Player.Players.Count; i++)
				if (Player.Players[i].IsAI)
					break;

			if (i < Player.Players.Count)
				BeginProcessingPlayer(i);
			else
				playerProcessingFinished = true;
		}

		public static void BeginAutomanagePhase()
		{
			DoingAutomanage = true;

			int i;
			for (i = 0; i < Player.Players.Count; i++)
				if (Player.Players[i].IsHuman)
					break;

			if (i < Player.Players.Count)
				BeginProcessingPlayer(i);
		}

		public static bool Update()
		{
			if (PlayerSettings.Instance.DisableAI)
				return true;

			if (playerProcessingFinished)
			{
				int nextIndex;
				for (nextIndex = playerIndexToProcess + 1; nextIndex < Player.Players.Count; nextIndex++)
					if (Player.Players[nextIndex].IsAI != DoingAutomanage)
						break;
				if (nextIndex < Player.Players.Count)
				{
					BeginProcessingPlayer(nextIndex);
					return false;	// still busy doing AI
				}
				playerIndexToProcess = -1;
				return true;		// done
			}

			return false;			// still busy doing AI
		}

		public static void DoAIWarDeclarations()
		{
			// because AI player objects can be serialized and then (as game goes) run on other machine, we can't reset and
			// re-initialize structures on every BeginAIPhase - so we do that in new game start (but unfortunatelly not elsewhere)
			// at least we can do it here
			if (PlayerSettings.Instance.DisableAI)
				return;
			if (!initialized)
				Initialize();
			foreach (Player pl in Player.Players)
			{
				if (!pl.IsAI)
					continue;
				pl.AIPlayer.MakeWarDeclarations();
			}
		}

		public static void EndAIPhase()
		{
			AICommonAnalysis.EndTurn();
			ExecutionPhaseHUD.ShowPlayerTurn(null);
		}

		static private void Initialize()
		{
#if THREAD
			if (processThread == null)
			{
				processThread = new Thread(AsyncWorkerStart);
				_Gate = new ManualResetEvent(false);
				processThread.Start();
			}
#endif
			initialized = true;
		}

		static void BeginProcessingPlayer(int index)
		{
			ExecutionPhaseHUD.ShowPlayerTurn(Player.Players[index]);
			playerIndexToProcess = index;
			playerProcessingFinished = false;
#if THREAD
			// ReSharper disable once PossibleNullReferenceException
			_Gate.Set();
#endif
		}

		//------------------------------------------------------------------
		static private void AsyncWorkerStart()
		{
#if THREAD
			while (true)
			{
				_Gate.WaitOne();
				_Gate.Reset();
				if (!playerProcessingFinished)
				{
					try
					{
						Player.Players[playerIndexToProcess].DoAITurn();
					}
					catch (Exception ex)
					{
						MyDebug.Error("AI", "Exception throw during turn of " + Player.Players[playerIndexToProcess].Faction.FullName + " " + ex);
					}
					playerProcessingFinished = true;
				}
				Thread.Sleep(0);
			}
#endif
		}
	}
}
