/*
 * Central audio service for the game. Initialize builds an "Audio Parent" object holding two music
 * sources, a fixed pool of sound instances and the only audio listener, and attaches this
 * component so Unity calls Update each frame. Music alternates between the two sources so an old
 * track can fade out while a new one starts, and a name-keyed clip cache loads clips on demand.
 * Clips started as music are reference counted, and the last finish removes and unloads them.
 * Effects borrow pooled instances: those from PlayUI and PlaySFX are recycled when done, while
 * Play2D and Play3D callers must call Stop. Initialize must run before any play or music call,
 * since those use the objects it creates.
 */
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Sound
{
    class SoundManager : MonoBehaviour
    {
        /// <summary>
        /// Initialize creates exactly this many pooled instances. Once all are in use, the play
        /// methods return null or do nothing.
        /// </summary>
        private const int MAX_SOUNDS = 28; //Max number of SFX objects that can exist concurrently.
                                           //THIS CAN NOT BE MORE THAN 29 - channel erroneos happen beyond

        public static MusicSet CurrentMusicSet = null;

        /// <summary>
        /// Set to the component that Initialize attaches to the audio parent. Its Update drives all
        /// per-frame sound work.
        /// </summary>
        public static SoundManager Instance = null;

        public static bool Muted { get; private set; }

        /// <summary>
        /// Makes repeated Initialize calls return early instead of building a second hierarchy,
        /// pool and listener.
        /// </summary>
        static bool initialized = false;

        static AudioListener listener;
        static Transform listenerTransform;
        static Transform mainCameraTransform;

        static GameObject audioParentObject;
        static GameObject musicParentObject;
        /// <summary>
        /// The current source is the one playing. The free source is the one fading out or idle,
        /// and StartMusic swaps the two roles on each call.
        /// </summary>
        static AudioSource currentMusicSource;
        static AudioSource freeMusicSource;
        /// <summary>
        /// While true, Update starts the next track from CurrentMusicSet as soon as the current
        /// source stops. StopMusic and a failed set lookup clear it.
        /// </summary>
        static bool autoPlayNextTrack = false;

        /// <summary>
        /// Wraps one pooled AudioSource on its own game object. While it sits in freeSounds the
        /// pool owns it; once allocated, it belongs to the caller or to managedSounds until Stop
        /// returns it.
        /// </summary>
        public class SoundInstance
        {
            public SoundInstance()
            {
            }

            /// <summary>
            /// Parents the new object under audioParentObject, so Initialize must have created that
            /// first. The source stays disabled until Play.
            /// </summary>
            public static SoundInstance Create()
            {
                var SI = new SoundInstance();
                SI.Object = new GameObject("Sound Instance");
                SI.Object.transform.parent = audioParentObject.transform;
                SI.transform = SI.Object.transform;
                SI.Source = SI.Object.AddComponent<AudioSource>();
                SI.Source.enabled = false;
                SI.Source.rolloffMode = AudioRolloffMode.Logarithmic;
                return SI;
            }

            public bool Finished
            {
                // Also true for an instance that was never started, since its source is not
                // playing.
                get { return !Source.isPlaying; }
            }

            public float Volume { get { return Source.volume; } set { Source.volume = value; } }
            public float MinDistance { get { return Source.minDistance; } set { Source.minDistance = value; } }
            public float MaxDistance { get { return Source.maxDistance; } set { Source.maxDistance = value; } }
            public float Pitch { get { return Source.pitch; } set { Source.pitch = value; } }
            public Vector3 Position { get { return transform.position; } set { transform.position = value; } }
            public AudioClip Clip { get { return Source.clip; } set { Source.clip = value; } }
            public bool Looped { get { return Source.loop; } set { Source.loop = value; } }

            public void Play()
            {
                Source.enabled = true;
                Source.Play();
            }

            /// <summary>
            /// Returns this instance to the free pool, where AllocateSoundInstance can hand it out
            /// again, so the caller must drop its reference. Volume is zeroed so a reused instance
            /// is silent until its new owner sets a volume.
            /// </summary>
            public void Stop()
            {
                Source.Stop();
                Source.enabled = false;
                Source.volume = 0;
                freeSounds.Add(this);
            }

            GameObject Object;
            Transform transform;
            AudioSource Source;
        }

        /// <summary>
        /// Parallel lists: streamsPlayingCount[i] counts how many music starts of
        /// currentlyPlayingStreams[i] have not yet been matched by a finish. Both lists are always
        /// added to and removed from together to keep their indices aligned.
        /// </summary>
        static List<AudioClip> currentlyPlayingStreams = new List<AudioClip>();
        static List<int> streamsPlayingCount = new List<int>();

        /// <summary>
        /// Used as a stack: allocation takes the last entry and Stop appends to the end.
        /// </summary>
        static List<SoundInstance> freeSounds = new List<SoundInstance>();
        /// <summary>
        /// Instances started by PlayUI and PlaySFX. UpdateManagedSounds returns them to the pool
        /// once they stop playing.
        /// </summary>
        static List<SoundInstance> managedSounds = new List<SoundInstance>();

        /// <summary>
        /// Shared by music and effects. An entry is removed only when a music clip's play count
        /// reaches zero.
        /// </summary>
        static Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        public static void LoadData()
        {
            string musicFile = "XML/Sounds";
            // ReadXmlFile hands each top-level node to ReadTopLevelElement, and success is logged
            // only when the read worked.
            bool worked = ResourceManager.ReadXmlFile(musicFile, ReadTopLevelElement);
            if (worked) MyDebug.Info("Progress", "Loaded " + musicFile);
        }

        static private bool ReadTopLevelElement(IXMLNode node)
        {
            // Returns true only for the four recognised element names. Reload is passed as false,
            // so a SoundSet name that appears twice throws from Dictionary.Add.
            bool ret = false;
            switch (node.value)
            {
                case ("MusicSet"):
                    MusicSet.ReadData(node);
                    ret = true;
                    break;
                case ("Sound"):
                    Sound2D.ReadSound2D(node, false);
                    ret = true;
                    break;
                case ("Sound3D"):
                    Sound3D.ReadSound3D(node, false);
                    ret = true;
                    break;
                case ("SoundSet"):
                    SoundSet.ReadSoundSet(node, false);
                    ret = true;
                    break;
                default:
                    break;
            }
            return ret;
        }

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            // The hierarchy must exist before the music objects and the pool, because both are
            // parented under it.
            audioParentObject = new GameObject("Audio Parent");
            musicParentObject = new GameObject("Music Parent");
            musicParentObject.transform.parent = audioParentObject.transform;

            Instance = audioParentObject.AddComponent<SoundManager>();

            GameObject musicSource1 = new GameObject("Music 1");
            musicSource1.transform.parent = musicParentObject.transform;
            SetupMusicObject(musicSource1);

            GameObject musicSource2 = new GameObject("Music 2");
            musicSource2.transform.parent = musicParentObject.transform;
            SetupMusicObject(musicSource2);

            currentMusicSource = musicSource1.GetComponent<AudioSource>();
            freeMusicSource = musicSource2.GetComponent<AudioSource>();

            // The loop fills the pool with 28 instances, while Sound3D.Restart and
            // DynamicSoundSource.ReStart each receive 28 - 4 = 24.
            for (int i = 0; i < MAX_SOUNDS; ++i)
            {
                freeSounds.Add(SoundInstance.Create());
            }
            Sound3D.Restart(MAX_SOUNDS - 4);
            DynamicSoundSource.ReStart(MAX_SOUNDS - 4);

            // Any listener already in the scene is destroyed and replaced by one under the audio
            // parent, which Update can move with the camera.
            listener = Object.FindObjectOfType<AudioListener>();
            if (listener != null)
            {
                Destroy(listener); //should only have ONE listener
            }
            GameObject listenerObj = new GameObject("Listener");
            listener = listenerObj.AddComponent<AudioListener>();
            listenerTransform = listenerObj.transform;
            listenerTransform.parent = audioParentObject.transform;

            // The listener volume acts as the global master volume. Mute and MasterVolumeChanged
            // also write it.
            AudioListener.volume = PlayerSettings.Instance.MasterVolume;

            // Camera.main must exist when Initialize runs, and Update follows the transform
            // captured here.
            mainCameraTransform = Camera.main.transform;

            initialized = true;
        }

        public static void Close()
        {
        }

        /// <summary>
        /// A fade-out and fade-in happen only when the current source is enabled. On the first call
        /// nothing is enabled, so the track starts at full music volume at once; a later call fades
        /// the old track out over 1 second and passes fade = true for the new one.
        /// </summary>
        public static void StartMusic(string fileName, bool looped)
        {
            bool fade = false;
            if (currentMusicSource.enabled)
            {
                SoundFader fader = currentMusicSource.GetComponent<SoundFader>();
                fader.FadeOut(1f);
                fade = true;
            }

            AudioSource tempSource = currentMusicSource;
            currentMusicSource = freeMusicSource;
            freeMusicSource = tempSource;

            PlayMusicOnSource(currentMusicSource, fileName, looped, fade);
        }

        public static void StreamingingTrackFinished(AudioSource src)
        {
            //called when a source notices that its clip has finished playing without looping.
            AudioClip clp = src.clip;
            // Clearing src.clip further down is what makes this second call return early, so the
            // ref count drops only once per finish.
            if (clp == null)
            {
                //If the source has stopped manually (by calling Stop, or skipping track) then this routine will be called twice
                //We don't want to adjust the ref counts twice, so quit here.
                return;
            }
            src.clip = null;

            // A clip that was never started as music is missing from the list. It trips the
            // assertion and leaves the counts and cache untouched.
            int clpIndex = currentlyPlayingStreams.IndexOf(clp);
            MyDebug.Assert(clpIndex != -1, "Sound", "Loop not found in currently playing list");
            if (clpIndex != -1)
            {
                streamsPlayingCount[clpIndex] = streamsPlayingCount[clpIndex] - 1;
                if (streamsPlayingCount[clpIndex] == 0)
                {
                    //this was the last source with this clip - we can now free up the memory
                    streamsPlayingCount.RemoveAt(clpIndex);
                    currentlyPlayingStreams.RemoveAt(clpIndex);
                    string keyName = null;
                    //we need to find the key - the dictionary will be small
                    foreach (var kvp in clips)
                    {
                        if (kvp.Value == clp)
                        {
                            keyName = kvp.Key;
                            break;
                        }
                    }
                    if (keyName != null)
                    {
                        //remove from the dictionary
                        clips.Remove(keyName);
                        // After unloading, the next FindOrGetClip call for this name loads the
                        // clip again through ResourceManager.
                        Resources.UnloadAsset(clp);
                    }
                }
            }
        }

        /// <summary>
        /// The ref count is released only if the track is still playing. A track that ended on its
        /// own has its count released by Update when auto-advance is on.
        /// </summary>
        public static void StopMusic()
        {
            if (currentMusicSource.isPlaying)
            {
                currentMusicSource.Stop();
                StreamingingTrackFinished(currentMusicSource);
            }

            // Disabling the source and clearing auto-advance stops Update from starting another
            // track.
            currentMusicSource.enabled = false;
            autoPlayNextTrack = false;
        }

        /// <summary>
        /// Looks the set up by Name. On a miss it logs an error and turns auto-advance off, but
        /// leaves any current music and CurrentMusicSet unchanged.
        /// </summary>
        public static void StartMusicSet(string name, bool autoPlay, bool looping)
        {
            MusicSet set = MusicSet.Sets.Find(x => x.Name == name);
            if (set != null)
            {
                autoPlayNextTrack = autoPlay;
                CurrentMusicSet = set;
                StartMusic(set.PickNext(), looping);
            }
            else
            {
                MyDebug.Error("Sound", "Couldn't find music set " + name);
                autoPlayNextTrack = false;
            }
        }

        public static void StartMusicSet(string name, bool looping)
        {
            // This overload always turns auto-advance on.
            StartMusicSet(name, true, looping);
        }

        /// <summary>
        /// Compares only the set name. If the same set is current, nothing restarts, even after
        /// StopMusic, because StopMusic does not clear CurrentMusicSet.
        /// </summary>
        public static void StartSetIfNotPlaying(string name, bool autoSelectNext, bool looping)
        {
            if (CurrentMusicSet == null || CurrentMusicSet.Name != name)
            {
                StartMusicSet(name, autoSelectNext, looping);
            }
        }

        /// <summary>
        /// Returns null if the clip fails to load or the pool is empty. The instance is not
        /// tracked, so the caller owns it and must call Stop to return it to the pool. Unlike
        /// PlaySFX, this does not check Muted or a zero volume.
        /// </summary>
        public static SoundInstance Play3D(string clipName, Vector3 pos, bool looped)
        {
            AudioClip clip = FindOrGetClip(clipName);
            if (clip == null)
            {
                return null;
            }

            SoundInstance soundInstance = AllocateSoundInstance();
            if (soundInstance == null)
            {
                return null; // we tried to play a sound when there were no free instances
            }
            soundInstance.Position = pos;
            soundInstance.Clip = clip;
            soundInstance.Looped = looped;
            soundInstance.Volume = PlayerSettings.Instance.SFXVolume;
            soundInstance.Play();
            return soundInstance;
        }

        /// <summary>
        /// The volume is used exactly as given, not scaled by player settings. No position is set,
        /// so the instance keeps whatever position it last had.
        /// </summary>
        public static SoundInstance Play2D(string clipName, bool looped, float volume)
        {
            AudioClip clip = FindOrGetClip(clipName);
            if (clip == null)
            {
                return null;
            }

            SoundInstance soundInstance = AllocateSoundInstance();
            if (soundInstance == null)
            {
                return null; // we tried to play a sound when there were no free instances
            }
            soundInstance.Clip = clip;
            soundInstance.Looped = looped;
            soundInstance.Volume = volume;
            soundInstance.Play();
            return soundInstance;
        }

        /// <summary>
        /// Returns before touching the pool when muted or when UI volume is zero, so no instance is
        /// used up. Final volume is UIVolume * volume; for example, 0.5 * 0.8 = 0.4.
        /// </summary>
        public static void PlayUI(string clipName, float volume)
        {
            if (PlayerSettings.Instance.UIVolume == 0 || Muted)
            {
                return;
            }
            AudioClip clip = FindOrGetClip(clipName);
            if (clip == null)
            {
                return;
            }

            SoundInstance soundInstance = AllocateSoundInstance();
            if (soundInstance == null)
            {
                return; // we tried to play a sound when there were no free instances
            }
            soundInstance.Clip = clip;
            //position doesnt matter as its 2d
            soundInstance.Volume = PlayerSettings.Instance.UIVolume * volume;
            soundInstance.Looped = false;
            soundInstance.Play();
            // The instance is tracked so UpdateManagedSounds returns it to the pool once playback
            // ends.
            managedSounds.Add(soundInstance);
        }

        /// <summary>
        /// Same flow as PlayUI, but scaled by SFXVolume; for example, an SFXVolume of 1 and volume
        /// of 0.3 gives 0.3.
        /// </summary>
        public static void PlaySFX(string clipName, float volume)
        {
            if (PlayerSettings.Instance.SFXVolume == 0 || Muted)
            {
                return;
            }
            AudioClip clip = FindOrGetClip(clipName);
            if (clip == null)
            {
                return;
            }

            SoundInstance soundInstance = AllocateSoundInstance();
            if (soundInstance == null)
            {
                return; // we tried to play a sound when there were no free instances
            }
            soundInstance.Clip = clip;
            //position doesnt matter as its 2d
            soundInstance.Volume = PlayerSettings.Instance.SFXVolume * volume;
            soundInstance.Looped = false;
            soundInstance.Play();
            managedSounds.Add(soundInstance);
        }

        public static void Mute(bool toggle)
        {
            if (toggle)
            {
                AudioListener.volume = 0;
            }
            else
            {
                AudioListener.volume = PlayerSettings.Instance.MasterVolume;
            }

            // The Muted flag is also read by PlayUI and PlaySFX to skip new sounds.
            Muted = toggle;
        }

        public static void MasterVolumeChanged()
        {
            AudioListener.volume = PlayerSettings.Instance.MasterVolume;
        }

        public static void MusicVolumeChanged()
        {
            // If the fader is running a fade-in, it is retargeted to the new volume. During a
            // fade-out it is left alone so the track still fades to silence. With no running
            // fader, the source volume is set directly.
            if (currentMusicSource != null)
            {
                SoundFader fader = currentMusicSource.GetComponent<SoundFader>();
                if (fader != null && fader.enabled)
                {
                    if (!fader.FadingOut)
                    {
                        fader.TargetVolume = PlayerSettings.Instance.MusicVolume;
                    }
                }
                else
                {
                    currentMusicSource.volume = PlayerSettings.Instance.MusicVolume;
                }
            }
        }

        void Update()
        {
            // The listener copies the camera's pose each frame, so 3D attenuation is heard from
            // the current view.
            listenerTransform.position = mainCameraTransform.position;
            listenerTransform.rotation = mainCameraTransform.rotation;

            // When the track has ended, its ref count is released first, and the next track from
            // the set then plays on the same source with no fade and no loop. Because it does not
            // loop, its end triggers this branch again.
            if (autoPlayNextTrack && !currentMusicSource.isPlaying)
            {
                StreamingingTrackFinished(currentMusicSource);
                if (CurrentMusicSet != null)
                {
                    string track = CurrentMusicSet.PickNext();
                    PlayMusicOnSource(currentMusicSource, track, false, false);
                }
            }

            UpdateManagedSounds();
            Sound3D.Update(listenerTransform.position);
            DynamicSoundSource.Update(listenerTransform.position);
            // Sound3D, DynamicSoundSource and AmbientLoopPlayer all receive the listener position
            // after it has been moved this frame.
            AmbientLoopPlayer.Update(Time.deltaTime, listenerTransform.position);
        }

        /// <summary>
        /// The clip comes from the cache. On a load failure it logs an error and returns before any
        /// playback or counting. Each successful call adds one count, which
        /// StreamingingTrackFinished later removes.
        /// </summary>
        static void PlayMusicOnSource(AudioSource source, string trackName, bool looped, bool fadeIn)
        {
            AudioClip clip = FindOrGetClip(trackName);
            if (clip == null)
            {
                MyDebug.Error("Sound", "Unable to load clip " + trackName);
                return;
            }
            currentMusicSource.clip = clip;
            currentMusicSource.loop = looped;

            float vol = PlayerSettings.Instance.MusicVolume;

            // This branch does not itself set the volume, enable the source or call Play; FadeIn
            // receives the target music volume and a 1-second duration.
            if (fadeIn)
            {
                SoundFader fader = currentMusicSource.GetComponent<SoundFader>();
                fader.FadeIn(vol, 1f);
            }
            else
            {
                currentMusicSource.volume = vol;
                currentMusicSource.enabled = true;
                currentMusicSource.Play();
            }
            int ind = currentlyPlayingStreams.IndexOf(clip);
            if (ind == -1)
            {
                ind = currentlyPlayingStreams.Count;
                currentlyPlayingStreams.Add(clip);
                streamsPlayingCount.Add(1);
            }
            else
            {
                streamsPlayingCount[ind]++;
            }
        }

        static void SetupMusicObject(GameObject musicObj)
        {
            musicObj.transform.parent = musicParentObject.transform;
            var src = musicObj.AddComponent<AudioSource>();
            // Priority 255 sits near the low-importance end of Unity's 0–256 range.
            src.priority = 255;
            src.playOnAwake = false;
            // The fader and the source both start disabled and stay so until music is started on
            // this object.
            var fader = musicObj.AddComponent<SoundFader>();
            fader.enabled = false;
            src.enabled = false;
        }

        /// <summary>
        /// Get a sound instance for us to use
        /// </summary>
        private static SoundInstance AllocateSoundInstance()
        {
            // Returns null when all pooled instances are in use; every caller treats null as "play
            // nothing".
            if (freeSounds.Count == 0)
            {
                return null;
            }
            int ind = freeSounds.Count - 1;
            SoundInstance sound = freeSounds[ind];
            freeSounds.RemoveAt(ind);
            return sound;
        }

        static AudioClip FindOrGetClip(string name)
        {
            AudioClip clip;
            // A failed load is not cached, so each later request for that name retries the load
            // and logs the error again.
            if (clips.TryGetValue(name, out clip))
            {
                return clip;
            }
            else
            {
                clip = ResourceManager.LoadMusicClip(name);
                if (clip != null)
                {
                    clips.Add(name, clip);
                }
                else
                {
                    MyDebug.Error("Sound", "Unable to load audio clip " + name);
                }
                return clip;
            }
        }

        private void UpdateManagedSounds()
        {
            // Finished sounds are gathered first and removed afterwards, because removing from
            // managedSounds inside its own foreach would throw. Stop then returns each one to the
            // free pool.
            List<SoundInstance> remove = null;
            foreach (var sound in managedSounds)
            {
                if (sound.Finished)
                {
                    if (remove == null)
                    {
                        remove = new List<SoundInstance>();
                    }
                    remove.Add(sound);
                }
            }
            if (remove != null)
            {
                foreach (var sound in remove)
                {
                    managedSounds.Remove(sound);
                    sound.Stop();
                }
            }
        }
    }


}
