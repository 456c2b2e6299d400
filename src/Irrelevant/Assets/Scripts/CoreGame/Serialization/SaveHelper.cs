using System;
using System.IO;
using System.Runtime.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Irrelevant.Assets.Scripts.CoreGame.Serialization
{
	/// <summary>
	/// Helper functions for saving/loading game data
	/// </summary>
	internal static class SaveHelper
	{
		public static bool saveLogfileWithGame = false;
		/// How many previous autosaves to keep.
		private static int NumPreviousAutosavesToKeep = 2;

		/// <summary>
		/// Save the game as an autosave. Does not update the session file.
		/// </summary>
		public static void DoAutosave()
		{
			try
			{
				RenamePreviousAutoSaves();

				string saveName = GetAutoSaveFilePath();
				string tempPath = Path.Combine(Path.GetDirectoryName(saveName), "tempsave.tmp");
				if (SaveGameToFile(tempPath))
				{
					if (File.Exists(saveName))
					{
						File.Delete(saveName);
					}
					File.Move(tempPath, saveName);
					SaveLogFile(saveName);
					
				}
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError("Exception thrown in autosave " + ex);
				MyDebug.Error("Progress", "Exception thrown in autosave " + ex);
			}
		}

		public static bool SaveGame(string filePath)
		{
			try
			{
				string tempPath = Path.Combine(Path.GetDirectoryName(filePath), "tempsave.tmp");
				if (SaveGameToFile(tempPath))
				{
					SaveLogFile(filePath);

					if (File.Exists(filePath))
					{
						File.Delete(filePath);
					}
					File.Move(tempPath, filePath);

					MyDebug.Info("Progress", "Saved game as " + Path.GetFileName(filePath));
				}
				else
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError("Exception thrown in save " + ex);
				MyDebug.Error("Progress", "Exception thrown in save " + ex);
				return false;
			}
			return true;
		}

		public static SavedGame LoadGame(string filePath)
		{
			SavedGame savedGame = null;

			using (StreamReader sr = File.OpenText(filePath))
			{
				try
				{
					string magicStringLine = sr.ReadLine();
					string magicString = magicStringLine.Substring(0, SavedGame.MAGIC_STRING.Length);
					if (magicString != SavedGame.MAGIC_STRING)
					{
						throw new Exception("Save game file does not start with magic");
					}
					int version = int.Parse(magicStringLine.Substring(SavedGame.MAGIC_STRING.Length + 1));
					if (version > SavedGame.LATEST_VERSION)
					{
						throw new Exception("Save game version is later than current");
					}

					JsonSerializer serialiser = GetSavedGameSerializer();
					JsonTextReader jsonReader = new JsonTextReader(sr);
					savedGame = serialiser.Deserialize(jsonReader, typeof(SavedGame)) as SavedGame;
				}
				catch (Exception ex)
				{
					UnityEngine.Debug.LogError("Exception thrown in load " + ex);
					MyDebug.Error("Save/Load", "Exception thrown in load " + ex);
				}
			}
			return savedGame;
		}

		public static JsonSerializer GetSavedGameSerializer()
		{
			JsonSerializer serialiser = new JsonSerializer()
			{
				// If we have a reference to the same object in more than a single place while serialising, then write out the ref and do not serialise fully
				PreserveReferencesHandling = PreserveReferencesHandling.All,
				// If we have a recursive loop of references, (eg parent <-> child ref), then stop as we cannot properly serialise it
				// Note this makes no distinction between different objects or same one with different callbacks.
				ReferenceLoopHandling = ReferenceLoopHandling.Error,
				// Set flag on objects being serialised so they can be deserialized to correct type (base or derived)
				TypeNameHandling = TypeNameHandling.Auto,
				TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple,
				// The type names read back from a file are bound only to the types a saved game is made of
				SerializationBinder = new SavedGameBinder(),
				ObjectCreationHandling = ObjectCreationHandling.Replace,
				ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
				
				// Custom serializer ctor is used to serialize objects that are not public, otherwise ctor is called on object with defaults and
				// not overwritten a key, often causing null references on deserialization.
				// This replaces the JSONcustomattribute stuff, which is less flexible because it doesn't work for private members etc.
				ContractResolver = new SaveGameContractProvider(),

				// Custom serializer handles some individual classes and the values of since entries in an array, because Newtonsoft doesnt know how to do this itself
				Converters = { new SaveGameConverter(), new SystemRandomCounstructor() }
			};
			return serialiser;
		}

		/// <summary>
		/// Binds a type name read from a saved game only to a type that a save holds: the game's own and the engine's,
		/// System.Random and its state, and the generic collections, objects, strings and primitives that hold them.
		/// Any other type throws, so the file does not load.
		/// </summary>
		private sealed class SavedGameBinder : DefaultSerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				Type type = base.BindToType(assemblyName, typeName);
				if (!IsSavedType(type))
				{
					throw new SerializationException("Type not allowed in a saved game: " + typeName);
				}
				return type;
			}

			private static bool IsSavedType(Type type)
			{
				if (type.IsArray)
				{
					return IsSavedType(type.GetElementType());
				}
				if (type.IsGenericType && !Array.TrueForAll(type.GetGenericArguments(), IsSavedType))
				{
					return false;
				}
				return type.Assembly == typeof(SavedGame).Assembly || type.Assembly == typeof(UnityEngine.Object).Assembly
					|| type == typeof(Random) || type.DeclaringType == typeof(Random)
					|| (type.Assembly == typeof(object).Assembly && type.Namespace == "System.Collections.Generic")
					|| type == typeof(object) || type == typeof(string) || type.IsPrimitive;
			}
		}
		
		/// <summary>
		/// Save the game to a saved-game file under specified name
		/// </summary>
		public static bool SaveGameToFile(string filePath)
		{
			bool success = true;
			SavedGame savedGameData = new SavedGame();
			savedGameData.GetGameState();

			FileStream fileStream = new FileStream(filePath, FileMode.Create);
			try
			{
				success = savedGameData.WriteToStream(fileStream);
			}
			catch (OutOfMemoryException)
			{
				UnityEngine.Debug.LogError("Out of memory saving game");
				MyDebug.Error("Progress", "Out of memory saving game");
				success = false;
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError("Exception saving game " + ex);
				MyDebug.Error("Progress", "Exception saving game " + ex);
				success = false;
			}
			finally
			{
				fileStream.Close();
			}

			return success;
		}

		private static void RenamePreviousAutoSaves()
		{
			if (NumPreviousAutosavesToKeep == 0)
				return;

			string currentAutoSaveName = GetAutoSaveFilePath();
			string directory = Path.GetDirectoryName(currentAutoSaveName);
			string baseName = Path.GetFileNameWithoutExtension(currentAutoSaveName);
			string extension = Path.GetExtension(currentAutoSaveName);
			for (int idx = NumPreviousAutosavesToKeep; idx >= 0; --idx)
			{
				string oldNumberedName;
				if (idx > 0)
				{
					oldNumberedName = Path.Combine(directory, baseName + "~" + idx.ToString() + extension);
				}
				else
				{
					oldNumberedName = currentAutoSaveName;
				}
				if (idx == NumPreviousAutosavesToKeep)
				{
					File.Delete(oldNumberedName);
					string oldNumberedLogName = Path.ChangeExtension(oldNumberedName, "log");
					File.Delete(oldNumberedLogName);
				}
				else
				{
					string newNumberedName = Path.Combine(directory, baseName + "~" + (idx + 1).ToString() + extension);
					if (File.Exists(oldNumberedName))
					{
						File.Move(oldNumberedName, newNumberedName);
					}
					// Need to rename log as well
					string oldNumberedLogName = Path.ChangeExtension(oldNumberedName, "log");
					string newNumberedLogName = Path.ChangeExtension(newNumberedName, "log");
					if (File.Exists(oldNumberedLogName))
					{
						File.Move(oldNumberedLogName, newNumberedLogName);
					}
				}
			}
		}

		private static string GetAutoSaveFilePath()
		{
			if (GameController.MultiplayerType == GameController.GameType.LAN)
			{
				return PathConfigManager.LANAutosaveFilePath;
			}
			else
			{
				return PathConfigManager.AutosaveFilePath;
			}
		}
				
		
		private static bool SaveLogFile(string filePath)
		{
			if (!saveLogfileWithGame)
				return true;

			string outputPath = Path.ChangeExtension(filePath, "log");
			try
			{
				// Saving the log file now, because it writes out any pending log messages which would otherwise be missing from the log. 
				// This doesn't affect the save game, since the logger state is not persisted in the save game file. 
				string logFilePath = Path.Combine(Path.GetDirectoryName(filePath), "templog.tmp");
				if (SaveLogfileToFile(logFilePath))
				{
					if (File.Exists(outputPath))
					{
						File.Delete(outputPath);
					}
					File.Move(logFilePath, outputPath);
					MyDebug.Info("Progress", "Saved logfile as " + Path.GetFileName(outputPath));
				}
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError("Exception thrown saving logfile " + ex);
				MyDebug.Error("Progress", "Exception thrown saving logfile " + ex);
				return false;
			}
			return true;
		}

		public static bool SaveLogfileToFile(string filePath)
		{
			bool success = true;
			FileStream fileStream = new FileStream(filePath, FileMode.Create);
			StreamWriter streamWriter = null;
			try
			{
				streamWriter = new StreamWriter(fileStream);
				JsonSerializer serialiser = SaveHelper.GetSavedGameSerializer();
				JsonTextWriter jsonWriter = new JsonTextWriter(streamWriter);
				jsonWriter.Formatting = Newtonsoft.Json.Formatting.Indented;
				success = MyDebug.WriteToJsonStream(serialiser, jsonWriter);
			}
			catch (OutOfMemoryException)
			{
				UnityEngine.Debug.LogError("Out of memory saving log file");
				MyDebug.Error("Progress", "Out of memory saving log file");
				success = false;
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError("Exception saving log file " + ex);
				MyDebug.Error("Progress", "Exception saving log file " + ex);
				success = false;
			}
			finally
			{
				if (streamWriter != null)
				{
					streamWriter.Close();
				}
				fileStream.Close();
			}
			return success;
		}
	}
}
