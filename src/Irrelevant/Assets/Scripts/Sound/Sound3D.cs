/*
 * Stores named 3D one-shot sound definitions read from XML and plays them at world positions, up
 * to MaxActiveSounds at once. Play scores each request by volume and distance to the listener. It
 * refuses requests at or below a cached minimum priority, and when the list is full it evicts a
 * finished or lowest-priority voice. Update, driven per frame, records the listener position,
 * drops finished voices and fires due delayed plays. Restart must run before Play, Update or
 * ClearAll, because it creates the active list.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Sound
{
    class Sound3D
    {
        private string _file;

        /// <summary>
        /// These defaults stay in place for any attribute that ReadAttributes does not find.
        /// </summary>
        public Sound3D(string resourceName)
        {
            MyDebug.Info("Sound", "Sound3D " + resourceName);

            File = resourceName;
            Volume = 1;
            MinPitch = 1;
            MaxPitch = 1;
            MinDist = 1;
            Chance = 1;
            Priority = 1;
        }

        public Sound3D(string name, string file) : this(file)
        {
            Name = name;
        }

        public static Dictionary<string, Sound3D> Sounds = new Dictionary<string, Sound3D>();
        /// <summary>
        /// Voices currently playing, each with the priority it had when started. Priorities are not
        /// recomputed as the listener moves.
        /// </summary>
        private static List<PlayInstance> activeSounds;
        private static Vector3 listener;
        /// <summary>
        /// Requests at or below this value are refused. While the list has free room it is 0, which
        /// still refuses sounds beyond MaxDist because their priority is 0.
        /// </summary>
        private static float minPriorityToPlay = 0;

        private static List<DelayRecord> delayedSounds = new List<DelayRecord>();
        /// <summary>
        /// A scratch list that lets ProcessDelayedPlays remove due records without changing
        /// delayedSounds while it is enumerating it.
        /// </summary>
        private static List<DelayRecord> soundsToPlayNow = new List<DelayRecord>();

        public string Name { get; private set; }

        public string File
        {
            get { return _file; }
            private set { _file = value; }
        }

        public float Volume { get; private set; }

        public float MinDist { get; private set; }

        public float MaxDist { get; private set; }

        public float MinPitch { get; private set; }

        public float MaxPitch { get; private set; }

        public float Priority { get; private set; }

        public int Chance { get; private set; }

        public static int MaxActiveSounds { get; private set; }

        /// <summary>
        /// Stops all current voices and replaces the active list with an empty one sized for the
        /// new limit. Delayed requests are kept.
        /// </summary>
        public static void Restart(int maxSounds)
        {
            MaxActiveSounds = maxSounds;
            if (activeSounds != null)
            {
                foreach (PlayInstance p in activeSounds)
                {
                    if (p.sound != null)
                    {
                        p.sound.Stop();
                        p.sound = null;
                    }
                }
            }
            activeSounds = new List<PlayInstance>(maxSounds);
        }

        public static Sound3D Get(string name)
        {
            Sound3D sound = null;
            Sounds.TryGetValue(name, out sound);
            return sound;
        }

        /// <returns>SoundInstance if playing, else null</returns>
        public SoundManager.SoundInstance Play(Vector3 pos, float vol)
        {
            var priority = PriorityToPlay(pos, vol);
            if (priority <= minPriorityToPlay)
            {
                return null;
            }

            if (activeSounds.Count == MaxActiveSounds)
            {
                // Frees one slot first, so adding the new voice keeps the count at the limit.
                StopLowestPrioritySound();
            }

            SoundManager.SoundInstance soundInstance = Start(pos, vol);

            if (soundInstance == null) //restricted by sound manager
            {
                return null;
            }

            activeSounds.Add(new PlayInstance(soundInstance, priority));
            // Recomputed after each start, so once the list is full, later requests that cannot
            // beat the weakest voice are refused cheaply.
            UpdateMinPriorityToPlay();

            return soundInstance;
        }

        public void PlayDelayed(Vector3 pos, float delay, float instanceVolume = 1)
        {
            // The delay is divided by the game's update-rate modifier and measured in real time.
            // Example: a delay of 2 with a modifier of 2 fires after about 1 second.
            var time = Time.realtimeSinceStartup + (delay / GameController.UpdateRateModifier);
            var dr = new DelayRecord(this, time, pos,instanceVolume);
            delayedSounds.Add(dr);
        }

        public static SoundManager.SoundInstance Play(string name, Vector3 pos, float vol)
        {
            Sound3D sound = Sound3D.Get(name);
            MyDebug.Assert(sound != null, "Sound", "3D Sound not found " + name);

            if (sound == null)
            {
                return null;
            }

            return sound.Play(pos, vol);
        }

        public static void PlayDelayed(string name, Vector3 pos, float delay, float instanceVolume = 1)
        {
            Sound3D sound = Sound3D.Get(name);
            MyDebug.Assert(sound != null, "Sound", "3D Sound not found " + name);

            if (sound == null)
            {
                return;
            }

            sound.PlayDelayed(pos, delay, instanceVolume);
        }

        public static void Update(Vector3 newListenerPos)
        {
            listener = newListenerPos;

            // This runs before the removal below so that each finished voice is stopped before it
            // is dropped.
            foreach (PlayInstance p in activeSounds)
            {
                if (p.sound.Finished)
                {
                    p.sound.Stop();
                }
            }

            activeSounds.RemoveAll(x => x.sound.Finished);

            if (activeSounds.Count < MaxActiveSounds)
            {
                // With room free, any request with a priority above zero can play again.
                minPriorityToPlay = 0; // to reset...
            }
            // Delayed plays run after the listener is updated, so their priority uses this frame's
            // position.
            ProcessDelayedPlays();

            if (activeSounds.Count != 0)
            {
                MyDebug.Info("Sound", "3D Sounds " + activeSounds.Count
                                      + " min priority " + minPriorityToPlay);
            }
        }

        public static void ClearAll()
        {
            foreach (PlayInstance p in activeSounds)
            {
                p.sound.Stop();
            }
            activeSounds.Clear();
            minPriorityToPlay = 0;
        }

        public static void ReadSound3D(IXMLNode xr, bool reload)
        {
            var name = xr.GetAttributeValue("Name");
            var file = xr.GetAttributeValue("File");

            Sound3D sound = null;
            // A reload reuses an existing entry, and only the attributes present in the node
            // overwrite its values.
            if (reload)
            {
                sound = Get(name);
                if (sound != null)
                {
                    sound.File = file;
                }
            }

            if (sound == null)
            {
                sound = new Sound3D(name, file);
                // Dictionary.Add throws on a duplicate name when reload is false.
                Sounds.Add(name, sound);
            }

            sound.ReadAttributes(xr);
        }

        public void ReadAttributes(IXMLNode xr)
        {
            foreach (XMLAttribute attr in xr.Attributes)
            {
                switch (attr.name)
                {
                    // Name and File are already handled by ReadSound3D, so they are accepted here
                    // without action.
                    case "Name":
                        break;
                    case "File":
                        break;
                    case "MinDist":
                        MinDist = XmlHelper.ParseFloat(attr.value);
                        break;
                    case "Volume":
                        Volume = XmlHelper.ParseFloat(attr.value);
                        break;
                    case "MaxDist":
                        MaxDist = XmlHelper.ParseFloat(attr.value);
                        break;
                    case "MaxPitch":
                        MaxPitch = XmlHelper.ParseFloat(attr.value);
                        break;
                    case "MinPitch":
                        MinPitch = XmlHelper.ParseFloat(attr.value);
                        break;
                    case "Chance":
                        Chance = int.Parse(attr.value);
                        break;
                    case "Priority":
                        Priority = XmlHelper.ParseFloat(attr.value);
                        break;
                    default:
                        // Unknown attributes are reported with the sound's name and otherwise
                        // ignored.
                        attr.UnexpectedAttribute("Sound3D " + Name);
                        break;
                }
            }
        }

        public void SetValues(float vol, float minDist, float maxDist, float priority)
        {
            Volume = vol;
            MinDist = minDist;
            MaxDist = maxDist;
            Priority = priority;
        }

        private class PlayInstance
        {
            public float priority;
            public SoundManager.SoundInstance sound;

            public PlayInstance(SoundManager.SoundInstance snd, float pri)
            {
                priority = pri;
                sound = snd;
            }
        }

        private class DelayRecord
        {
            public readonly Sound3D sound;
            public float timeToPlay;
            public readonly Vector3 pos;
            public readonly float volume;

            public DelayRecord(Sound3D fx, float time, Vector3 p, float vol)
            {
                sound = fx;
                timeToPlay = time;
                pos = p;
                volume = vol;
            }
        }

        private SoundManager.SoundInstance Start(Vector3 pos, float instanceVolume)
        {
            SoundManager.SoundInstance sound = SoundManager.Play3D(File, pos, false);
            if (sound == null)
            {
                return null;
            }

            sound.Volume = instanceVolume * Volume * PlayerSettings.Instance.SFXVolume;
            sound.MinDistance = MinDist;
            sound.Position = new Vector3(pos.x, pos.y, pos.z);
            // MaxDist 0 means no maximum is applied, both here and in PriorityToPlay.
            if (MaxDist != 0)
            {
                sound.MaxDistance = MaxDist;
            }

            if (MaxPitch != 1 || MinPitch != 1)
            {
                if (MaxPitch == MinPitch)
                {
                    sound.Pitch = MinPitch;
                }
                else
                {
                    var rand = GameController.LocalRandom.NextFloat();
                    // Example: MinPitch 0.8, MaxPitch 1.2 and rand 0.25 give a pitch of 0.9.
                    var pitch = MinPitch + (rand * (MaxPitch - MinPitch));
                    sound.Pitch = pitch;
                }
            }

            return sound;
        }

        public float PriorityToPlay(Vector3 pos, float instanceVolume)
        {
            // The epsilon keeps the division from dividing by zero when MinDist is 0 and the sound
            // is at the listener.
            float distSq = (pos - listener).sqrMagnitude + 0.00001f;
            float minDistSq = MinDist * MinDist;
            if (distSq < minDistSq)
            {
                distSq = minDistSq;
            }

            // max distance
            if (MaxDist != 0)
            {
                float maxDistSq = MaxDist * MaxDist;
                if (distSq > maxDistSq)
                {
                    return 0;
                }
            }

            // llCopySound style priority formula
            float volume = Volume;
            volume *= instanceVolume;

            // volume squered because is often the sound itself is rapidly decreasing
            float priority = (volume * volume) * minDistSq / distSq;
            priority *= Priority; // our own multiply factor

            return priority;
        }

        private static void StopLowestPrioritySound()
        {
            MyDebug.Assert(activeSounds.Count == MaxActiveSounds, "Sound", "Removing sound when list not full");

            float lowest = float.MaxValue;
            PlayInstance lowestP = null;

            foreach (PlayInstance p in activeSounds)
            {
                // A voice that has already finished is taken first, since stopping it loses
                // nothing audible.
                if (p.sound.Finished)
                {
                    lowestP = p;
                    break;
                }
                if (p.priority < lowest)
                {
                    lowest = p.priority;
                    lowestP = p;
                }
            }

            lowestP.sound.Stop();
            activeSounds.Remove(lowestP);
        }

        private static void UpdateMinPriorityToPlay()
        {
            if (activeSounds.Count < MaxActiveSounds)
            {
                minPriorityToPlay = 0;
                return;
            }

            float lowest = float.MaxValue;
            foreach (PlayInstance p in activeSounds)
            {
                // A finished voice means a slot is effectively free, so the threshold drops to 0.
                if (p.sound.Finished)
                {
                    lowest = 0;
                    break;
                }

                if (p.priority < lowest)
                {
                    lowest = p.priority;
                }
            }
            minPriorityToPlay = lowest;
        }

        private static void ProcessDelayedPlays()
        {
            if (delayedSounds.Count == 0)
            {
                return;
            }

            var now = Time.realtimeSinceStartup;

            foreach (DelayRecord d in delayedSounds)
            {
                if (d.timeToPlay <= now)
                {
                    // Due records are gathered first, because removing from delayedSounds inside
                    // this foreach would throw.
                    soundsToPlayNow.Add(d);
                }
            }

            if (soundsToPlayNow.Count > 0)
            {
                foreach (DelayRecord dr in soundsToPlayNow)
                {
                    // Each delayed play goes through the normal priority check and may still be
                    // refused.
                    dr.sound.Play(dr.pos, dr.volume);
                    delayedSounds.Remove(dr);
                }
                soundsToPlayNow.Clear();
            }
        }
    }
}
