/*
 * Picks one ambient loop from the listener's map square and plays it as a 2D sound, crossfading
 * whenever that choice changes. Update resolves a loop name from map state, exploration, terrain
 * and season, then rearranges two shared static slots: a current loop that fades in and a previous
 * loop that fades out. Each call ends in UpdateLoops, which advances both fades and scales volume
 * by height above terrain. Stop clears both slots at once with no fade.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Sound
{
    public static class AmbientLoopPlayer
    {
        /// <summary>
        /// Above this height over the terrain, Update fades every loop out, and GetVolumeForHeight
        /// returns zero from here up.
        /// </summary>
        private const float MaxHeightToPlay = 80;
        /// <summary>
        /// At or below this height above the terrain, a loop plays at full height volume.
        /// </summary>
        private const float MaxVolumeHeight = 10;
        /// <summary>
        /// The fade length for both fading in and fading out, in the same units as the time passed
        /// to Update.
        /// </summary>
        private const float FadeTime = 1;

        /// <summary>
        /// The loop being faded in or held. Update, StartNewLoop and the swap keep at most two
        /// instances alive at once.
        /// </summary>
        private static SoundLoopInstance currentSoundLoop;
        /// <summary>
        /// The loop fading out after being replaced. It can be brought back as the current loop if
        /// its name is chosen again before its fade ends.
        /// </summary>
        private static SoundLoopInstance previousSoundLoop;

        public static void Update(float time, Vector3 listenerPos)
        {
            var height = 0.0f;
            string newAmbientLoopName = null;

            // This flag is reused below as "a loop should play", so the too-high case can clear
            // it.
            var displayingMap = UIManager.MapDisplayEnabled;

            if (displayingMap)
            {
                //get the height above terrain
                SPos pos = SMap.WorldToSquare(listenerPos.x, listenerPos.z);

                if (!SMap.Current.OnMap(pos))
                {
                    newAmbientLoopName = "AmbientUnexplored";
                }
                else
                {
                    var terrainHeight = HeightMapManager.GetLimitedHeightAtPoint(listenerPos.x, listenerPos.z);
                    // When the map is hidden or the square is off the map, height stays 0, so
                    // UpdateLoops treats the listener as being at ground level.
                    height = listenerPos.y - terrainHeight;

                    if (height > MaxHeightToPlay) //too high, silence
                    {
                        // Clearing the flag sends control to the fade-out branch below, even
                        // though the map is still shown.
                        displayingMap = false;
                    }
                    else if (PlayerSettings.Instance.fogOfWar && 
                             !GameController.CurrentPlayer.Knowledge.Explored(pos))
                    {
                        newAmbientLoopName = "AmbientUnexplored";
                    }
                    else
                    {
                        TerrainType terrainType = SMap.Current.GetTerrain(pos);

                        if (GameWorldController.CurrentSeason == SeasonType.Winter)
                        {
                            newAmbientLoopName = terrainType.AmbientWinterSoundName;
                            // For example, a terrain with no winter sound name but an
                            // AmbientSoundName still plays that sound in winter. If both are
                            // empty, the fade-out branch runs.
                            if (string.IsNullOrEmpty(newAmbientLoopName)) //will use default if no winter terrain ambient sound
                            {
                                newAmbientLoopName = terrainType.AmbientSoundName;
                            }
                        }
                        else
                        {
                            newAmbientLoopName = terrainType.AmbientSoundName;
                        }
                    }
                }
            }

            // Reached when the map is hidden, when the listener is too high, or when the terrain
            // has no ambient sound name.
            if (!displayingMap || string.IsNullOrEmpty(newAmbientLoopName))
            {
                //fade out if shouldn't play any loop
                if (currentSoundLoop != null)
                {
                    currentSoundLoop.StartFadeOut();
                }
            }
            else
            {
                //have enough loops, try to switch to new one, or just change volume if unchanged
                if (currentSoundLoop == null ||
                    (newAmbientLoopName != currentSoundLoop.LoopName))
                {
                    // if same as the old one being faded out, just move to be the current one
                    if (previousSoundLoop != null && previousSoundLoop.LoopName == newAmbientLoopName)
                    {
                        // The loop resumes fading in from whatever fraction of FadeTime it had
                        // left, instead of restarting from silence.
                        previousSoundLoop.CancelFade();

                        //fade the current one out
                        if (currentSoundLoop != null)
                        {
                            currentSoundLoop.StartFadeOut();
                        }

                        //swap them
                        var temp = currentSoundLoop;
                        currentSoundLoop = previousSoundLoop;
                        previousSoundLoop = temp;
                    }
                    else if (CanStartNewLoop())
                    {
                        //clear space if needed and start new sound
                        StartNewLoop(newAmbientLoopName);
                    }
                }
            }

            // This runs on every call, even when the loop does not change, so that fades keep
            // moving and volume follows height changes.
            UpdateLoops(height, time);
        }

        /// <summary>
        /// Cuts both loops with no fade and empties both slots, so the next Update begins with
        /// nothing playing.
        /// </summary>
        public static void Stop()
        {
            if (currentSoundLoop != null)
            {
                currentSoundLoop.StopImmediately();
            }

            if (previousSoundLoop != null)
            {
                previousSoundLoop.StopImmediately();
            }

            currentSoundLoop = null;
            previousSoundLoop = null;
        }

        /// <summary>
        /// A slot is set to null when its instance reports that it has finished. This frees the
        /// slot for CanStartNewLoop and StartNewLoop.
        /// </summary>
        private static void UpdateLoops(float height, float time)
        {
            if (currentSoundLoop != null)
            {
                var finished = currentSoundLoop.Update(height, time);
                if (finished)
                {
                    currentSoundLoop = null;
                }
            }

            if (previousSoundLoop != null)
            {
                var finished = previousSoundLoop.Update(height, time);
                if (finished)
                {
                    previousSoundLoop = null;
                }
            }
        }

        /// <summary>
        /// Moves the current loop into the fading-out slot and puts a new loop in its place. Any
        /// loop still in that slot is cut first, so no more than two loops exist.
        /// </summary>
        private static void StartNewLoop(string newAmbientLoopName)
        {
            if (currentSoundLoop != null)
            {
                // if we already had a loop before, need to fade this one out
                if (previousSoundLoop != null)
                {
                    //stop immediately by force, e.g. when climbing around a mountain
                    previousSoundLoop.StopImmediately();
                }

                previousSoundLoop = currentSoundLoop;
                previousSoundLoop.StartFadeOut();
            }

            // The new instance starts at volume 0 and fades in over FadeTime through its Update.
            currentSoundLoop = new SoundLoopInstance(newAmbientLoopName);
        }

        /// <summary>
        /// True when at least one of the two slots is empty.
        /// </summary>
        private static bool CanStartNewLoop()
        {
            return currentSoundLoop == null || previousSoundLoop == null;
        }

        private static void FadeOutCurrentLoop()
        {
            if (currentSoundLoop != null)
            {
                currentSoundLoop.StartFadeOut();
            }
        }

        // Each individual ambient loop gets played as a 2D sound whose volume is reduced up to a maximum height above ground
        private class SoundLoopInstance
        {
            /// <summary>
            /// When set, Update counts currentFadeTime down toward zero. When clear, Update counts
            /// it up toward FadeTime.
            /// </summary>
            private bool fadingOut;
            private SoundManager.SoundInstance Sound;

            /// <summary>
            /// The fade factor is currentFadeTime / FadeTime. It rises from 0 to 1 during fade-in
            /// and falls back to 0 during fade-out.
            /// </summary>
            private float currentFadeTime;
            /// <summary>
            /// The last volume computed during fade-in, before the SFX setting is applied. A
            /// fade-out ramps down from this value.
            /// </summary>
            private float fadeStartVolume;

            public string LoopName;

            public SoundLoopInstance(string loopName)
            {
                var soundData = Sound2D.Get(loopName);
                // If the sound is not found, Sound stays null and the first Update reports the
                // loop as finished, so its slot is freed. LoopName is still set.
                if (soundData == null)
                {
                    MyDebug.Error("Sound", "Unable to find sound " + loopName);
                }
                else
                {
                    // The sound starts looping at volume 0, and Update raises it.
                    Sound = SoundManager.Play2D(soundData.ResourceName, true, 0);
                }

                LoopName = loopName;

                fadeStartVolume = 0;
                currentFadeTime = 0;
            }

            // <returns>If the instance has finished (faded out)</returns>
            public bool Update(float heightAboveTerrain, float time)
            {
                if (Sound == null)
                {
                    return true; //already finished
                }

                if (fadingOut)
                {
                    // Example: fadeStartVolume 0.5, with 0.25 left of a FadeTime of 1, gives 0.5 ×
                    // 0.25 = 0.125 before the SFX volume is applied.
                    currentFadeTime -= time;

                    if (currentFadeTime <= 0)
                    {
                        Sound.Stop();
                        Sound = null;
                        return true; //finished
                    }

                    float volume = fadeStartVolume * (currentFadeTime / FadeTime);
                    volume *= PlayerSettings.Instance.SFXVolume;
                    Sound.Volume = volume;
                }
                else
                {
                    float volumeFactor = GetVolumeForHeight(heightAboveTerrain);

                    // Example: two calls with time 0.25 at height 45 give 0.5 × (0.5 / 1) = 0.25.
                    currentFadeTime += time;
                    if (currentFadeTime > FadeTime)
                    {
                        currentFadeTime = FadeTime;
                    }

                    float volume = volumeFactor * (currentFadeTime / FadeTime);
                    fadeStartVolume = volume;

                    volume *= PlayerSettings.Instance.SFXVolume;
                    Sound.Volume = volume;
                }

                return false;
            }

            // Fade out volume and kill on completion of fade.
            public void StartFadeOut()
            {
                // Calling this again while already fading does not reset the timer. The first call
                // sets it to the full FadeTime, no matter how far the fade-in had gone.
                if (!fadingOut)
                {
                    currentFadeTime = FadeTime;
                }

                fadingOut = true;
            }

            public void CancelFade()
            {
                // Fade-in then resumes from the currentFadeTime that the fade-out left behind.
                fadingOut = false;
            }

            public void StopImmediately()
            {
                if (Sound != null)
                {
                    Sound.Stop();
                    Sound = null;
                }
            }

            // Starts fading at MaxVolumeHeight and is silent at MaxHeightToPlay
            private float GetVolumeForHeight(float height)
            {
                // Example: height 45 gives 1 − (45 − 10) / (80 − 10) = 0.5.
                if (height > MaxVolumeHeight)
                {
                    if (height >= MaxHeightToPlay)
                    {
                        return 0;
                    }

                    //1 at MaxVolHeight, 0 at MaxHeightToPlay
                    return 1 - ((height - MaxVolumeHeight) / (MaxHeightToPlay - MaxVolumeHeight));
                }
                return 1;
            }
        }
    }
}
