using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Data_Management
{
    /// <summary>
    /// Looks up files in mod folders before built-in resources. Init must run first, otherwise
    /// modFolders is null and the lookups throw.
    /// </summary>
    static class ResourceManager
    {
        static List<string> modFolders;

        public static void Init(List<string> modFolderList)
        {
            modFolders = new List<string>(modFolderList);
            // The list is copied, then reversed so the last listed mod wins. For example, [A, B]
            // searches B, then A.
            modFolders.Reverse(); // highest priority is first in the search path

            if (modFolders.Count > 0)
            {
                foreach(string folder in modFolders)
                    MyDebug.Info("Progress", "Mod Folder " + folder);
            }
        }


        /// <summary>
        /// Returns the first existing match in priority order, or null when no mod folder has the
        /// file.
        /// </summary>
        public static string GetExternalFilePath(string fileName)
        {
            foreach (string folder in modFolders)
            {
                string filePath = Path.Combine(folder, fileName);
                if (File.Exists(filePath))
                    return filePath;
            }

            return null;
        }

        public static string GetExternalFolderPath(string folderName)
        {
            foreach (string folder in modFolders)
            {
                string folderPath = Path.Combine(folder, folderName);
                if (Directory.Exists(folderPath))
                    return folderPath;
            }
            
            return null;
        }

        // loads a file from the external directories. Returns a string with the contents of the file.
        // will return a null string if unable to load the file (for example if the file does not exist).
        public static string LoadExternalTextFileAsString(string filePath)
        {
            // Failures are logged and turned into a null result instead of an exception.
            string fileContents = null;
            StreamReader sr = null;

            try
            {
                sr = new StreamReader(filePath);
                fileContents = sr.ReadToEnd();
            }
            catch (Exception e)
            {
                MyDebug.Error("Exception loading external file " + filePath + "\n" + e);
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }

            return fileContents;
        }

        /// <summary>
        /// Blocks the calling thread until the file load completes. The result is null if the
        /// request could not be created.
        /// </summary>
        public static WWW LoadFileAsWWW(string filePath)
        {
            WWW www = null;

            try
            {
                string url = @"file://" + filePath;   
                www = new WWW(url);
	            while (!www.isDone)
		            Thread.Sleep(1);
	        }
            catch (Exception e)
	        {
                MyDebug.Error("Exception loading external file as WWW " + filePath + "\n" + e);
	        }

            return www;
        }

		
        // reads an XML file. First checks the external directories, then read the internal one.
        public static bool ReadXmlFile(string name, XmlHelper.ReadXmlNode callback)
        {
            // The mod lookup always uses the .xml extension, while the built-in resource is read
            // by the name as given.
            string resFileName = Path.ChangeExtension(name, "xml");
            string extResName = GetExternalFilePath(resFileName); 
            if (extResName != null)
            {
                string extResString = LoadExternalTextFileAsString(extResName);
                if (extResString == null)
                {
                    XmlErrorHelper.UnableToOpenResource(extResName);
                    return false;
                }
                // Sets the file name that XmlErrorHelper prefixes to the messages that follow.
                XmlErrorHelper.SetCurrentFile(extResName);
                return XmlHelper.ReadXmlString(extResString, callback);
            }
            else
            {
                return XmlHelper.ReadXmlResource(name, callback);
            }
        }
        
        
        // loads music. Checks external directories for music. It checks the extension of the filename,
        // if the file name does not have an extension it checks for files with
        // one of the known extensions, first .ogg, then .mp3 and then .wav.
        // If no external file is found the clip is loaded from the internal resources.
        public static AudioClip LoadMusicClip(string name)
        {
            // An extension other than ogg, mp3 or wav keeps UNKNOWN.
            AudioType clipType = AudioType.UNKNOWN;
            string ext = Path.GetExtension(name);
            string clipName;
            string clipPath;

            if (!String.IsNullOrEmpty(ext))
            {
                clipName = name;
                clipPath = GetExternalFilePath(clipName);

                // The extension includes the dot and may be upper case, e.g. ".OGG" becomes
                // ".ogg".
                string lowerExt = ext.ToLower();
                
                if (lowerExt.EndsWith("ogg"))
                    clipType = AudioType.OGGVORBIS;
                
                else if (lowerExt.EndsWith("mp3"))
                    clipType = AudioType.MPEG;
                
                else if (lowerExt.EndsWith("wav"))
                    clipType = AudioType.WAV;
            }
            else // no extension. Need to guess
            {
                // Unity apears not to be able to do this with external files.

                clipType = AudioType.OGGVORBIS;
                // For example, "Music/Battle" is tried as "Music/Battle.ogg", then ".mp3", then
                // ".wav".
                clipName = Path.ChangeExtension(name, "ogg");
                clipPath = GetExternalFilePath(clipName);

                if (clipPath == null)
                {
                    clipType = AudioType.MPEG;
                    clipName = Path.ChangeExtension(name, "mp3");
                    clipPath = GetExternalFilePath(clipName);
                }

                if (clipPath == null)
                {
                    clipType = AudioType.WAV;
                    clipName = Path.ChangeExtension(name, "wav");
                    clipPath = GetExternalFilePath(clipName);
                }
            }

            if (clipPath != null)
            {
                WWW www = LoadFileAsWWW(clipPath);
                if (www != null)
                {
                    AudioClip audioClip = www.GetAudioClip(false, true, clipType);
                    // The clip is taken before the WWW is disposed.
                    www.Dispose();
                    return audioClip;
                }
                else
                    return null;
            }
            else // unable to find the file in the external directory. Check internally.
            {
                // The built-in fallback uses the original name without its extension.
                return Resources.Load(Path.ChangeExtension(name, null)) as AudioClip;
            }
        }
        
        public static GameObject LoadPrefab(string prefabName)
        {
            GameObject prefabObj = Resources.Load(prefabName) as GameObject;
            return prefabObj;
        }
    }
}
