using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.AI;

namespace Irrelevant.Assets.Scripts.CoreGame.Serialization
{
	/// <summary>
	/// Class that represents a saved game - hodls the information required to load and play a saved game.
	/// </summary>
	[Serializable]
	[JsonObject(MemberSerialization.OptOut)]
	public class SavedGame
	{
		/// <summary>
		/// Latest version of the save game structure. Increment this if the definition of SaveGame changes.
		/// </summary>
		public const int LATEST_VERSION = 1;
		/// <summary>
		/// A magic string that is outputted at the start of files written for an OE save game. 
		/// </summary>
		public const string MAGIC_STRING = "OE-OE-SV";
		/// <summary>
		/// Denotes the game version this game data should be opened with.  
		/// </summary>
		public const string GAME_VERSION = "0.1";

		// General platform information ............
		public string Platform;
		public string Language;
		public string GameVersion;
		public string SaveVersion;

		// Game data management ...........................
		public GameData GameData;
		public GameController.GameType GameType;
		public int CurrentTurn;
		public SeasonType CurrentSeason;
		public GameController.GamePhase CurrentPhase;
		public int CurrentPlayerIdx;	// for use in the GameInProgress phase only
		/// <summary>
		/// Frame counter within the current processing phase
		/// </summary>
		public int PhaseLogicFrame;
		public int TotalLogicFrameCount;
		public float EllapsedGameTime;
		
		public Neutronium.FastRandom GameRandom;

		public Vector3 CameraPosition;
		public Quaternion CameraRotation;
		

		// Game settings
		public bool FogOfWar;
		public bool DisableAI;
		/// <summary>
		/// Private, but still saved, because SaveGameContractProvider includes non-public fields.
		/// The same applies to the internal fields below.
		/// </summary>
		QualityManager.QualityLevel QualityLevel;
		
		// Map data
		public SMap StrategyMap;
		public List<MapResourceInstance> MapResources;
		public List<MapEncounterInstance> MapEncounters;

		// Factions
		public List<Faction> NonStandardFactions;
		// Players
		public List<Player> Players;

		// Trade Routes
		public List<TradeRoute> TradeRoutes;

		// Settlements
		public int TotalSettlementsCreated;
		public List<Settlement> Settlements;

		// RoadNetworks
		public List<RoadNetwork> RoadNetworks;
		public int NextRoadNetworkID;

		// Units
		public List<UnitStack> UnitStacks;
		public int UnitStacksNextTag; //Don't hold the references to the stacks being moved, because we can reconstruct them from the stack tags
		
		public int GameUnitNextID;

		// Leaders
		public List<Leader> Leaders;
		public List<Leader> DeadLeaders;
		public int LeadersNextID;

		// Orders
		internal List<Orders> LocalOrders;	// Share with network players or AIs
		internal List<Orders> TempOrders;	// temporary orders used to store orders that can be safely deleted.
		internal Orders.Action OrderAction;	// single orders action where only 1 can be issued to each player and is reset each turn

		// Terrain Improvements
		internal List<TerrainImprovement> TerrainImprovements;
		internal List<GameWorldController.TemporaryTerrainChange> TemporaryTerrainChanges;

		// Names
		internal List<string> NameSetNames;
		internal List<BitArray> UsedNames;

		// AI
		public int[] AICA_MilitaryStrengths;
		public int[] AICA_EconomicStrengths;

		// Achievements
		public Achievement.AchievementGameProgress AchievementProgress;

		#region Constructor/Destructor
		/// <summary>
		/// The parameterless constructor that Json.NET uses when loading.
		/// </summary>
		public SavedGame() { }
		#endregion

		#region get/set methods
		/// <summary>
		/// Each SaveGame(this) call fills its own fields of this object before it is serialized.
		/// </summary>
		public void GetGameState()
		{
			SetPlatformAndVersionData();

			GameController.SaveGame(this);
			GameData.SaveGame(this);
			PlayerSettings.SaveGame(this);
			
			//Data setup by gamecontroller
			GameWorldController.SaveGame(this);
			SaveCameraData();
			QualityLevel = Irrelevant.Assets.Scripts.Settings.QualityManager.CurrentLevel;

			// Holds a reference to the current map. SaveGameConverter writes it in its custom SMap
			// format.
			StrategyMap = SMap.Current;
			MapResourceInstance.SaveGame(this);
			MapEncounterInstance.SaveGame(this);

			Faction.SaveGame(this);
			Player.SaveGame(this);
			TradeRoute.SaveGame(this);
			Settlement.SaveGame(this);
			RoadNetwork.SaveGame(this);
			UnitStack.SaveGame(this);
			GameUnit.SaveGame(this);
			Leader.SaveGame(this);
			Orders.SaveGame(this);

			AICommonAnalysis.SaveGame(this);

			NameSet.SaveGame(this);

			
			Achievement.SaveGame(this);
		}

		private void SaveCameraData()
		{
			CameraController camController = CameraController.Instance;
			this.CameraPosition = camController.camera.transform.position;
			this.CameraRotation = camController.camera.transform.rotation;
		}

		private void SetPlatformAndVersionData()
		{
			this.Platform = Application.platform.ToString();
			this.Language = Application.systemLanguage.ToString();

			this.GameVersion = GAME_VERSION;
			this.SaveVersion = LATEST_VERSION.ToString();
		}

		public bool LoadGameState()
		{
			bool success = true;

			// Should be done first
			GameData.LoadGame(this);
			PlayerSettings.LoadGame(this);
			MapEncounterInstance.LoadGame(this);
			MapResourceInstance.LoadGame(this);

			// Order is important here
			Faction.LoadGame(this);
			// Faction is loaded before Player, and the calls after that follow the same order as
			// in GetGameState.
			Player.LoadGame(this);
			TradeRoute.LoadGame(this);
			Settlement.LoadGame(this);
			RoadNetwork.LoadGame(this);
			UnitStack.LoadGame(this);
			GameUnit.LoadGame(this);
			Leader.LoadGame(this);
			Orders.LoadGame(this);

			AICommonAnalysis.LoadGame(this);

			NameSet.LoadGame(this);
			
			Achievement.LoadGame(this);

			// Registration of settlements for the controlmap has to be done after the units and settlements have all been created.
			foreach (Settlement settlement in Settlement.Settlements)
			{
				foreach (SPos hex in settlement.Territory.hexes)
				{
					ControlMap.SetControl(settlement, hex);
				}
			}

			// Runs last, after the control map has been rebuilt.
			Player.OnDeserialized();
			return success;
		}
		#endregion

		#region Write
		/// <summary>
		/// Save the game to file
		/// </summary>
		public bool WriteToStream(Stream fs)
		{
			StreamWriter writer = new StreamWriter(fs);
			// The header line must stay in the form LoadGame parses: magic, one space, version,
			// newline, e.g. "OE-OE-SV 1".
			writer.Write(MAGIC_STRING);
			writer.Write(" ");
			writer.Write(SavedGame.LATEST_VERSION);
			writer.WriteLine();

			JsonSerializer serialiser = SaveHelper.GetSavedGameSerializer();
			JsonTextWriter jsonWriter = new JsonTextWriter(writer);
			jsonWriter.Formatting = Newtonsoft.Json.Formatting.Indented;
			// Exceptions from serialization propagate to SaveGameToFile, which reports failure.
			serialiser.Serialize(jsonWriter, this);

			// Closing flushes the JSON and also closes fs.
			writer.Close();
			return true;
		}
		#endregion
	}
}
