/*
 * Keeps a static, name-keyed table of non-positional sounds, each mapping to a resource name and a
 * volume, and plays them as SFX or UI sounds through SoundManager. ReadSound2D fills the table
 * from XML nodes, and on reload it updates existing entries in place. The play helpers assert on
 * unknown names and then do nothing.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Sound
{
    // is 2D sound because has no location
    class Sound2D
    {
        private static Dictionary<string, Sound2D> Sounds = new Dictionary<string, Sound2D>();

        public string Name { get; private set; }

        public string ResourceName { get; private set; }

        public float Volume { get; private set; }

        public Sound2D(string name, string resourceName)
        {
            Name = name;
            ResourceName = resourceName;
            Volume = 1;
        }

        public static Sound2D Get(string name)
        {
            Sound2D sound;
            // Returns null for an unknown name, since TryGetValue leaves the out value at its
            // default.
            Sounds.TryGetValue(name, out sound);
            return sound;
        }
        
        public static void PlaySFX(string name)
        {
            Sound2D soundData = Sound2D.Get(name);
            MyDebug.Assert(soundData != null, "Sound", "Unknown 2D sound " + name);

            if (soundData != null)
            {
                SoundManager.PlaySFX(soundData.ResourceName, soundData.Volume);
            }
        }

        public static void PlayUI(string name)
        {
            Sound2D soundData = Sound2D.Get(name);
            MyDebug.Assert(soundData != null, "Sound", "Unknown 2D sound " + name);

            if (soundData != null)
            {
                SoundManager.PlayUI(soundData.ResourceName, soundData.Volume);
            }
        }

        public static void ReadSound2D(IXMLNode xr, bool reload)
        {
            var name = xr.GetAttributeValue("Name");
            var file = xr.GetAttributeValue("File");

            Sound2D sound = null;
            if (reload)
            {
                sound = Get(name);
                if (sound != null)
                {
                    // On reload, an existing entry keeps its object, so holders of the old
                    // reference see the new file.
                    sound.ResourceName = file;
                }
            }

            if (sound == null)
            {
                sound = new Sound2D(name, file);
                // Dictionary.Add throws if the name is already present, so a name read twice
                // without reload fails here.
                Sounds.Add(name, sound);
            }

            var vol = xr.GetAttributeValue("Volume");
            // With no Volume attribute, a new entry keeps 1 and a reloaded entry keeps its
            // previous volume.
            if (!string.IsNullOrEmpty(vol))
            {
                sound.Volume = XmlHelper.ParseFloat(vol);
            }
        }
    }
}
