/*
 * Works out the game's folder and file paths once, in the static constructor, then creates the
 * main folders. The paths are built from Unity's persistent data path, the user's Documents folder
 * and the streaming assets path. All fields are set before any member of the class is first used.
 * Two helpers build environment-position file paths: one relative to a Resources folder for
 * runtime loading, and one absolute under the project's data path.
 */
using System;
using System.IO;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Data_Management
{
  public static class PathConfigManager
  {
        /// <summary>
        /// No leading dot; the autosave file names repeat the extension literally, so changing this
        /// constant does not change them.
        /// </summary>
        public const string SaveGameExtension = "oesave";
        public const string ScenarioExtension = "xml";
        public const string AutosaveFilename = "Autosave.oesave";
        public const string LANAutosaveFilename = "LANAutosave.oesave";
        public const string DefaultVideoCaptureSeqName = "OECapture";
        
        public static string ConfigDataFolder;
        public static string DefaultScenarioFolder;
        public static string StreamingAssetsFolder;
        public static string SaveGameFolder;
        public static string LANSaveGameFolder;
        public static string AutosaveFilePath;
        public static string LANAutosaveFilePath;
        public static string VideoCaptureFolder;
        
        /// <summary>
        /// Relative to a Resources folder and written with forward slashes.
        /// </summary>
        private static string EnvPosPath = "Built Resources/EnvironmentPosFile";
        
        public static string ErroLogFileName = "Errors.txt";
        public static string ErroLogFilePath;
        
        /// <summary>
        /// Lies under the persistent data path, not Documents, and EnsureFoldersExist does not
        /// create it.
        /// </summary>
        public static string oldEditorDefaultScenarioFolder;
        private static string gameName = "Oriental Empires";

        static PathConfigManager()
        {
        	// Both dataFolder and initialGameDataFolder hold the persistent data path.
        	string dataFolder = Application.persistentDataPath;
        	string localDocumentsFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        	
        	// LOCAL ROOT FOLDER ////////////////////
        	string initialGameDataFolder = Application.persistentDataPath;
        	ConfigDataFolder = Path.Combine(initialGameDataFolder, "Config");
        	
        	// USER DOCUMENTS FOLDER ////////////////////   
        	localDocumentsFolder = Path.Combine(localDocumentsFolder, "My Games");
        	// For example, SaveGameFolder becomes <Documents>/My Games/<game name>/Saved Games,
        	// and LANSaveGameFolder adds /LAN Games below it.
        	localDocumentsFolder = Path.Combine(localDocumentsFolder, gameName);
        	DefaultScenarioFolder = Path.Combine(localDocumentsFolder, "Scenarios");
        	SaveGameFolder = Path.Combine(localDocumentsFolder, "Saved Games");
        	LANSaveGameFolder = Path.Combine(SaveGameFolder, "LAN Games");
        	AutosaveFilePath = Path.Combine(SaveGameFolder, AutosaveFilename);
        	LANAutosaveFilePath = Path.Combine(LANSaveGameFolder, LANAutosaveFilename);
        	VideoCaptureFolder = Path.Combine(localDocumentsFolder, "Video Capture");
        	
        	// INSTALLATION FOLDER ////////////////////
        	StreamingAssetsFolder = Application.streamingAssetsPath;
          // The error log goes in the save game folder, which EnsureFoldersExist then creates.
          ErroLogFilePath = Path.Combine(SaveGameFolder, ErroLogFileName);
          oldEditorDefaultScenarioFolder = Path.Combine(dataFolder, "Scenarios");

          // Runs last, after every path is assigned; an exception from CreateDirectory escapes the
          // static constructor as a TypeInitializationException.
          EnsureFoldersExist();
  	}
  	
  	public static string GetEnvPosResourcePath(string fileName)
	  {
	  		// Joins with '/' on every platform and adds no extension; "Foo" becomes "Built
	  		// Resources/EnvironmentPosFile/Foo".
	  		return EnvPosPath + '/' + fileName;
	  }
  	
	  public static string GetEnvPosAbsolutePath(string fileName)
	  {
	  		// Gives <dataPath>/Resources/Built Resources/EnvironmentPosFile/<fileName>; the '/'
	  		// inside EnvPosPath is kept as written.
	  		string absPath = Path.Combine(Application.dataPath, "Resources");
	  		absPath = Path.Combine(absPath, EnvPosPath);
	  		return Path.Combine(absPath, fileName);
	  }

        /// <summary>
        /// Creates only these four folders; the video capture folder is created on demand by
        /// EnsureVideoCaptureFolderExists.
        /// </summary>
        private static void EnsureFoldersExist()
        {
            if (!Directory.Exists(ConfigDataFolder))
                Directory.CreateDirectory(ConfigDataFolder);
                
            if (!Directory.Exists(DefaultScenarioFolder))
                Directory.CreateDirectory(DefaultScenarioFolder);
                
            if (!Directory.Exists(SaveGameFolder))
                Directory.CreateDirectory(SaveGameFolder);
                
            // LANSaveGameFolder sits inside SaveGameFolder; CreateDirectory also creates any
            // missing parent folders.
            if (!Directory.Exists(LANSaveGameFolder))
                Directory.CreateDirectory(LANSaveGameFolder);
        }
        
        public static void EnsureVideoCaptureFolderExists()
        {
            if (!Directory.Exists(VideoCaptureFolder))
                Directory.CreateDirectory(VideoCaptureFolder);
        }
  }

}
