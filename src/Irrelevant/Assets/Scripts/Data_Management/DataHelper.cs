/*
 * Loads every static game data set once, before any game starts. A single entry point calls each
 * data class's loader in a fixed sequence, then runs the passes that link and derive data across
 * those sets. A static flag makes repeated calls do nothing once a full load has finished.
 */
#region --- Using Directives ---

using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.EnvironmentInfo;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Neutronium;

#endregion

namespace Irrelevant.Assets.Scripts.Data_Management
{
	static class DataHelper
	{
		/// <summary>
		/// Set only after the last step returns, so if any loader throws, the flag stays false and
		/// a later call reruns the whole sequence from the start.
		/// </summary>
		static bool preGameDataLoaded = false;
		
		#region --- Methods ---
		
		public static void LoadDataPreGameStart()
		{
			if (!preGameDataLoaded)
			{			
				// Text goes first; LoadAllText throws when a text asset is missing, which stops
				// every later step.
				TextManager.LoadAllText();
				GeneralRules.ReadData();
				
	            SymbolSet.LoadData();
	            EnvironmentItemType.ReadData();
				AnimationManager.ReadData();
				AnimSet.LoadData();
				
				MapResource.LoadData();
				Technology.LoadData();
				Edict.LoadData();
				ProjectileType.LoadData();
				
				SoldierModel.ReadData();
				UnitType.ReadData();
				AmbientSet.ReadData();
				TerrainType.ReadData();
				MapGenerationData.ReadData();

				SettlementDescription.ReadData();
				BuildingType.ReadData();
				RandomEvent.ReadData();
				
				NameSet.LoadData();
				Faction.ReadData();
				
				EnvironmentPosManager.Load();
				
				Advisor.ReadData(false);
				
				HelpPage.ReadData(false);
				
				SoundManager.LoadData();
				SoundManager.Initialize();
				PortraitCache.Init();
				AIStrategy.ReadData();
				MapEncounter.LoadData();
				
				// These passes run only after every ReadData and LoadData call above, so each data
				// set is already present when they start.
				Capability.TestNamesAndDescriptions();
				Requirement.FindDataReferences();
				UnitType.OnAllDataLoaded();
				
				SoldierModel.CalculateModelData();
				
				// Advice history is read only when the player setting asks for it, and after
				// Advisor.ReadData has run.
				if (PlayerSettings.Instance.LoadAdviceHistory)
				{
					Advisor.LoadAdviceHistory();
				}

				preGameDataLoaded = true;
			}
		}

		#endregion
	}
}
