/*
 * A named group of alternative 3D sounds, read from the sound XML into the static Sets dictionary,
 * from which one member plays at random. Set attributes become defaults that each child Sound
 * element copies before its own attributes override them. Play and PlayDelayed first roll against
 * chanceOfAnySound, which can skip playback entirely. Otherwise they draw a member from a
 * RandomList weighted by each sound's Chance.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Sound
{
    class SoundSet
    {
        public SoundSet(string Name)
        {
            this.Name = Name;
        }

        /// <summary>
        /// The static constructor creates the dictionary before any set is read or played.
        /// </summary>
        static SoundSet()
        {
            Sets = new Dictionary<string, SoundSet>();
        }

        public string Name { get; private set; }

        /// <summary>
        /// Each child sound copies these defaults in ReadSoundSet before its own attributes are
        /// applied.
        /// </summary>
        private float defaultVolume = 1f;
        private float defaultMinDist = 200f;
        private float defaultMaxDist = 0f;
        private float defaultPriority = 1f;
        /// <summary>
        /// The chance that a play request makes any sound. At 1 the roll is skipped; at 0.25
        /// roughly one request in four plays.
        /// </summary>
        private float chanceOfAnySound = 1f;

        public static Dictionary<string, SoundSet> Sets { get; private set; }

        public static void Play(string name, Vector3 pos, float vol)
        {
            SoundSet set = null;
            Sets.TryGetValue(name, out set);
            MyDebug.Assert((set != null), "Sound", "Unknown sound set " + name);
            if (set == null)
            {
                return;
            }
            // The sound is skipped when the roll exceeds the chance. For example, with a chance of
            // 0.3, a roll of 0.5 stays silent and a roll of 0.2 plays.
            if (set.chanceOfAnySound < 1 && GameController.LocalRandom.NextFloat() > set.chanceOfAnySound)
            {
                return; // didnt play at all this time - chance of this happening is set in the xml
            }
            // A random number from Range(PickMax) is passed to Pick, which selects the member
            // using the weights added in SetSounds.
            int index = GameController.LocalRandom.Range(set.sounds.PickMax);
            var sound = set.sounds.Pick((uint)index);
            sound.Play(pos, vol);
        }

        public static void Play(string name, Vector3 pos)
        {
            Play(name, pos, 1f);
        }

        /// <summary>
        /// Same lookup, roll and weighted choice as Play; only the final call differs, passing the
        /// delay on to the chosen sound.
        /// </summary>
        public static void PlayDelayed(string name, Vector3 pos, float delay, float vol = 1)
        {
            SoundSet set = null;
            Sets.TryGetValue(name, out set);
            MyDebug.Assert((set != null), "Sound", "Unknown sound set " + name);
            if (set == null)
            {
                return;
            }
            if (set.chanceOfAnySound < 1 && GameController.LocalRandom.NextFloat() > set.chanceOfAnySound)
            {
                return; // didnt play at all this time - chance of this happening is set in the xml
            }
            int index = GameController.LocalRandom.Range(set.sounds.PickMax);
            var sound = set.sounds.Pick((uint)index);
            sound.PlayDelayed(pos, delay, vol);
        }

        public static void ReadSoundSet(IXMLNode xr, bool reload)
        {
            string name = XmlHelper.GetAttributeValue(xr, "Name");
            SoundSet set = null;
            // With reload, an existing set is updated in place; any attribute left out keeps its
            // earlier value, not the initial default. Without reload, or when the name is missing,
            // a new set is added, and Add throws if the name already exists.
            if (reload)
            {
                Sets.TryGetValue(name, out set);
            }
            if (set == null)
            {
                set = new SoundSet(name);
                Sets.Add(name, set);
            }
            // All set attributes are read before any child, so the defaults apply to every child
            // whatever their order in the XML.
            foreach (var att in xr.Attributes)
            {
                switch (att.name)
                {
                    case "Name":
                        break;
                    case "Volume":
                        set.defaultVolume = XmlHelper.ParseFloat(att.value);
                        break;
                    case "MinDist":
                        set.defaultMinDist = XmlHelper.ParseFloat(att.value);
                        break;
                    case "MaxDist":
                        set.defaultMaxDist = XmlHelper.ParseFloat(att.value);
                        break;
                    case "Priority":
                        set.defaultPriority = XmlHelper.ParseFloat(att.value);
                        break;
                    case "ChanceOfAnySound":
                        set.chanceOfAnySound = XmlHelper.ParseFloat(att.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(att, "SoundSet " + set.Name);
                        break;
                }
            }
            // Children are gathered locally and then handed to SetSounds, so a reload replaces the
            // member list instead of appending to it.
            List<Sound3D> localSounds = new List<Sound3D>();
            foreach (var child in xr.Children)
            {
                if (child.type != XMLNodeType.Element)
                {
                    continue;
                }
                switch (child.value)
                {
                    case ("Sound"):
                        string fileName = XmlHelper.GetAttributeValue(child, "File");
                        var sound = new Sound3D(fileName);
                        // The set's defaults are applied first so that the child's own attributes,
                        // read next, override them.
                        sound.SetValues(set.defaultVolume, set.defaultMinDist, set.defaultMaxDist, set.defaultPriority);
                        sound.ReadAttributes(child);
                        localSounds.Add(sound);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(child, "SoundSet " + set.Name);
                        break;
                }
            }
            set.SetSounds(localSounds);
        }

        /// <summary>
        /// Weighted pick list; it stays null until SetSounds runs.
        /// </summary>
        RandomList<Sound3D> sounds = null;

        /// <summary>
        /// An empty list triggers the assertion but still installs an empty RandomList. Each
        /// sound's weight is its Chance value.
        /// </summary>
        void SetSounds(List<Sound3D> newSounds)
        {
            MyDebug.Assert(newSounds.Count != 0, "Sound", "Sound Set " + Name + " Contains no sounds");
            sounds = new RandomList<Sound3D>(newSounds.Count);
            foreach (var sound in newSounds)
            {
                sounds.AddItem(sound, sound.Chance);
            }
        }
    }
}
