/*
 * Plays a pooled set of 3D sound sources, either looping or one-shot, but only gives real voices
 * to the highest-priority MaxActiveSounds of them, ranked by volume and distance to the listener.
 * Create takes an instance from a free list that is filled 200 at a time, and Remove returns it.
 * Each Update call drops finished voices, sorts the active list by priority, fills or takes over
 * slots from the pools, starts sounds that have no voice yet, and pushes position and volume to
 * them. ReStart must run before Create, Remove or Update, because it builds the active list and
 * its priority array.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using UnityEngine;

// used for dynamic cases of in-game 3D sounds e.g. combat or projectiles

namespace Irrelevant.Assets.Scripts.Sound
{
    internal sealed class DynamicSoundSource
    {
        /// <summary>
        /// The number of instances allocated each time the free list runs out. Pools are never
        /// shrunk except by ClearAll.
        /// </summary>
        private const int soundsPerPool = 200;
        private static readonly List<DynamicSoundSource[]> pools = new List<DynamicSoundSource[]>();
        /// <summary>
        /// Instances not handed out by Create. Both Remove and CreateNewPool add at the front, so
        /// recently freed instances are reused first.
        /// </summary>
        private static readonly LinkedList<DynamicSoundSource> freeList = new LinkedList<DynamicSoundSource>();
        /// <summary>
        /// One-shot instances created since the last Update. Any of them that still has no voice
        /// when Update ends is marked Finished, so a one-shot never waits for a voice past one
        /// frame.
        /// </summary>
        private static readonly List<DynamicSoundSource> newNonLoopingList = new List<DynamicSoundSource>();

        private SoundManager.SoundInstance sound;
        private bool looping;
        /// <summary>
        /// True from Create until Remove. UpdateActiveSoundList only considers active instances.
        /// </summary>
        private bool active; //if not, in free list

        /// <summary>
        /// The instances that hold or are about to get a voice. After sorting they are in
        /// descending priority order, with activePriorities holding the matching values.
        /// </summary>
        private static List<DynamicSoundSource> activeSounds;
        /// <summary>
        /// Sized MaxActiveSounds. InsertSound relies on the active list being shorter than this
        /// whenever it shifts entries up.
        /// </summary>
        private static float[] activePriorities;
        private static Vector3 listener;

        public Vector3 Pos { get; set; }

        public Vector3 Velocity { get; set; }

        public float Volume { get; set; }

        public bool Finished { get; private set; }

        public Sound3D SoundData { get; private set; }

        public static int MaxActiveSounds { get; private set; }

        private DynamicSoundSource()
        {
        }

        /// <summary>
        /// Stops all current voices and replaces the active list and priority array with empty ones
        /// sized for the new limit. Pooled instances stay as they are.
        /// </summary>
        public static void ReStart(int maxSounds)
        {
            MaxActiveSounds = maxSounds;

            if (activeSounds != null)
            {
                foreach (DynamicSoundSource ds in activeSounds)
                {
                    if (ds.sound != null)
                    {
                        ds.sound.Stop();
                        ds.sound = null;
                    }
                }
            }

            activeSounds = new List<DynamicSoundSource>(MaxActiveSounds);

            activePriorities = new float[MaxActiveSounds];
        }

        private void Init(Sound3D sound, Vector3 pos, bool loop)
        {
            SoundData = sound;
            Pos = pos;
            looping = loop;
            active = true;
            Velocity = Vector3.zero;
            Volume = 1;
            Finished = false;
        }

        public static DynamicSoundSource Create(string soundName, Vector3 pos, bool loop)
        {
            if (freeList.First == null)
            {
                CreateNewPool();
            }

            var newInstance = freeList.First.Value;

            freeList.RemoveFirst();

            newInstance.Init(Sound3D.Get(soundName), pos, loop);

            // Looping sounds are always accepted and compete for a voice in later Updates.
            if (!loop)
            {
                // This compares against the lowest priority from the last sort or insert. For
                // example, with a full list whose last priority is 0.02, a new one-shot with
                // priority 0.01 goes straight back to the free list and the caller gets null.
                if ((activeSounds.Count >= MaxActiveSounds) &&
                    newInstance.PriorityToPlay() < activePriorities[activeSounds.Count - 1])
                {
                    Remove(newInstance);
                    return null;
                }

                newNonLoopingList.Add(newInstance);
            }

            return newInstance;
        }

        /// <summary>
        /// Stops the voice, drops the instance from the active list and puts it back on the free
        /// list. Its pool entry remains but is skipped while it is inactive.
        /// </summary>
        public static void Remove(DynamicSoundSource ds)
        {
            if (ds.sound != null)
            {
                ds.sound.Stop();
                ds.sound = null;
            }

            activeSounds.Remove(ds);
            ds.active = false;
            freeList.AddFirst(ds);
        }

        public static void Update(Vector3 listenerPos)
        {
            // remove finished sounds (non-looping only)
            foreach (DynamicSoundSource ds in activeSounds)
            {
                // Entries that never got a voice count as finished too, whether they are looping
                // or one-shot.
                if ((ds.sound == null) || ds.sound.Finished)
                {
                    ds.Finished = true;
                }
            }

            activeSounds.RemoveAll(ds => ds.Finished);

            listener = listenerPos;
            // Sorting must come first, because UpdateActiveSoundList treats the last entry as the
            // lowest priority and InsertSound depends on activePriorities being in order.
            SortActiveSoundList();
            UpdateActiveSoundList(); // fill empty slots
            // Newly inserted entries get their voices here, on the same call.
            UpdateActiveSounds(); // update properties, restart if necc.


            // remove any still added for non-looping sounds
            foreach (DynamicSoundSource ds in newNonLoopingList)
            {
                // A one-shot that was not given a voice on this call is given up on. Being
                // Finished excludes it from UpdateActiveSoundList.
                if (ds.sound == null)
                {
                    ds.Finished = true; // for removal next loop
                }
            }
            newNonLoopingList.Clear();
        }

        /// <summary>
        /// Drops all pools along with the free list. The next Create builds a fresh pool, so any
        /// instances held by callers are no longer tracked.
        /// </summary>
        public static void ClearAll()
        {
            // Entries whose voice failed to start have no sound to stop.
            foreach (DynamicSoundSource ds in activeSounds)
            {
                if (ds.sound != null)
                {
                    ds.sound.Stop();
                }
            }
            activeSounds.Clear();

            pools.Clear();
            newNonLoopingList.Clear();
            freeList.Clear();
        }

        private float PriorityToPlay()
        {
            float dx = Pos.x - listener.x;
            float dy = Pos.y - listener.y;
            float dz = Pos.z - listener.z;
            const float eps = 0.00001f;
            // The small epsilon keeps the division below from dividing by zero when MinDist is 0
            // and the source sits on the listener.
            float distSq = (dx * dx) + (dy * dy) + (dz * dz) + eps;
            float minDistSq = SoundData.MinDist * SoundData.MinDist;
            if (distSq < minDistSq)
            {
                // Inside MinDist the distance term becomes 1, so priority depends only on volume.
                distSq = minDistSq;
            }

            // max distance
            if (SoundData.MaxDist != 0)
            {
                float maxDistSq = SoundData.MaxDist * SoundData.MaxDist;
                if (distSq > maxDistSq)
                {
                    return 0;
                }
            }

            // llCopySound style priority formula
            float volume = Volume;
            volume *= SoundData.Volume;
            volume *= SoundData.Priority; // our own multiply factor

            // volume squered because often the sound itself is rapidly decreasing
            float priority = (volume * volume) * minDistSq / distSq;
            return priority;
        }

        private void Start()
        {
            // If the sound manager refuses to play the sound, sound stays null, and the next
            // Update marks this entry finished.
            sound = SoundManager.Play3D(SoundData.File, Pos, looping);
            if (sound == null)
            {
                return;
            }
            PlayerSettings data = PlayerSettings.Instance;
            sound.Volume = Volume * data.SFXVolume;
            sound.MinDistance = SoundData.MinDist;
            if (SoundData.MaxDist != 0)
            {
                sound.MaxDistance = SoundData.MaxDist;
            }

            if (SoundData.MaxPitch != 1 || SoundData.MinPitch != 1)
            {
                if (SoundData.MaxPitch == SoundData.MinPitch)
                {
                    sound.Pitch = SoundData.MinPitch;
                }
                else
                {
                    var rand = GameController.LocalRandom.NextFloat();
                    // Example: MinPitch 0.9, MaxPitch 1.1 and rand 0.5 give a pitch of 1.0.
                    var pitch = SoundData.MinPitch + (rand * (SoundData.MaxPitch - SoundData.MinPitch));
                    sound.Pitch = pitch;
                }
            }
        }

        private static void CreateNewPool()
        {
            DynamicSoundSource[] pool = new DynamicSoundSource[soundsPerPool];

            for (int i = 0; i < soundsPerPool; ++i)
            {
                DynamicSoundSource ds = new DynamicSoundSource();
                pool[i] = ds;
                freeList.AddFirst(ds);
            }

            pools.Add(pool);
        }

        // fill empty slots in active sound list by free sounds from all sources
        private static void UpdateActiveSoundList()
        {
            // When the list is full, a candidate must beat the lowest entry's priority times 1.2
            // to replace it. This margin keeps two similar sounds from swapping every frame. When
            // the list is not full the bar is 0, so any source with a priority above zero is let
            // in.
            DynamicSoundSource ds2remove = null;
            float ds2remove_p = 0;
            if (activeSounds.Count == MaxActiveSounds)
            {
                ds2remove = activeSounds[activeSounds.Count - 1];
                ds2remove_p = ds2remove.PriorityToPlay();
                ds2remove_p *= 1.2f;
            }

            foreach (DynamicSoundSource[] pool in pools)
            {
                for (int i = 0; i < soundsPerPool; ++i)
                {
                    DynamicSoundSource ds = pool[i];
                    // This skips instances that are free, that already have a voice, or that were
                    // given up on.
                    if (!ds.active || (ds.sound != null) || ds.Finished)
                    {
                        continue;
                    }

                    var priority = ds.PriorityToPlay();
                    if (priority > ds2remove_p)
                    {
                        if (ds2remove != null)
                        {
                            activeSounds.Remove(ds2remove); // internal variable DsPriority in Unity could help
                            if (ds2remove.sound != null)
                            {
                                ds2remove.sound.Stop();
                                ds2remove.sound = null;
                            }
                            // An evicted looping sound keeps Finished false, so it can win a voice
                            // again later. An evicted one-shot is ended for good.
                            if (!ds2remove.looping)
                            {
                                ds2remove.Finished = true;
                            }
                        }

                        InsertSound(ds);

                        // Once the list is full again, the next candidate has to beat the new
                        // lowest entry.
                        if (activeSounds.Count == MaxActiveSounds)
                        {
                            // restart...
                            ds2remove = activeSounds[activeSounds.Count - 1];
                            ds2remove_p = ds2remove.PriorityToPlay();
                            ds2remove_p *= 1.2f;
                        }
                    }
                }
            }
        }

        // just some adaption of bubble sort
        private static void SortActiveSoundList()
        {
            int count = activeSounds.Count;
            for (int i = 0; i < count; ++i)
            {
                activePriorities[i] = activeSounds[i].PriorityToPlay();
            }

            // Bubble sort into descending priority, stopping once a pass makes no swaps. The
            // ranking changes little between frames, so few passes are usually needed.
            for (int i = 0; i < count - 1; ++i)
            {
                bool sorted = false;
                for (int j = 0; j < count - 1 - i; ++j)
                {
                    if (activePriorities[j] < activePriorities[j + 1])
                    {
                        float f = activePriorities[j];
                        activePriorities[j] = activePriorities[j + 1];
                        activePriorities[j + 1] = f;

                        DynamicSoundSource ds = activeSounds[j];
                        activeSounds[j] = activeSounds[j + 1];
                        activeSounds[j + 1] = ds;

                        sorted = true;
                    }
                }
                if (!sorted)
                {
                    break;
                }
            }
        }

        private static void InsertSound(DynamicSoundSource ds)
        {
            float priority = ds.PriorityToPlay();
            int count = activeSounds.Count;

            int i2 = 0;
            // This scans from the lowest priority upward for the first entry above the new one.
            // Example: priorities [5, 3, 1] and a new priority of 2 give insertion index 2, which
            // yields [5, 3, 2, 1]. If nothing is higher, the new entry goes at index 0.
            for (int i = count - 1; i >= 0; --i)
            {
                if (activePriorities[i] > priority)
                {
                    i2 = i + 1;
                    break;
                }
            }

            activeSounds.Insert(i2, ds);
            // Shifts the parallel priority array up by one to match the list insertion.
            for (int i = count - 1; i >= i2; --i)
            {
                activePriorities[i + 1] = activePriorities[i];
            }
            activePriorities[i2] = priority;
        }

        /// <summary>
        /// Updates all active sounds (restart, update pos) for changed parameters
        /// </summary>
        private static void UpdateActiveSounds()
        {
            foreach (DynamicSoundSource ds in activeSounds)
            {
                if (ds.sound == null)
                {
                    ds.Start();
                }

                if (ds.sound != null)
                {
                    ds.sound.Position = new Vector3(ds.Pos.x, ds.Pos.y, ds.Pos.z);

                    ds.sound.Volume = ds.Volume * PlayerSettings.Instance.SFXVolume;
                }
            }
        }
    }
}
