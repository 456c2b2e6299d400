/*
 * Fades an AudioSource on the same GameObject in or out in a straight line over a given time,
 * using Unity's per-frame Update. FadeIn starts playback at volume 0 and ramps up to a target.
 * FadeOut ramps down from the current volume, then stops and disables the source and reports it to
 * SoundManager. The component disables itself when a fade completes, so Update only runs while a
 * fade is in progress.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Sound
{
    internal class SoundFader : MonoBehaviour
    {
        public bool FadingOut;
        public float TargetVolume;

        private AudioSource source;

        private float timeElapsed;
        private float fadeTime;
        private float startVolume;

        public SoundFader()
        {
        }

        public void FadeIn(float finalVolume, float time)
        {
            // The source is fetched here as well as in Start, because a fade may be requested
            // before Unity has called Start.
            if (source == null)
            {
                source = GetComponent<AudioSource>();
            }

            startVolume = 0;
            TargetVolume = finalVolume;
            fadeTime = time;
            FadingOut = false;
            timeElapsed = 0;
            // Enabling the component resumes the per-frame Update that advances the fade.
            enabled = true;
            source.volume = startVolume;
            source.enabled = true;
            source.Play();
        }

        public void FadeOut(float time)
        {
            if (source == null)
            {
                source = GetComponent<AudioSource>();
            }

            // Starting from the current volume lets a fade-out begin partway through a fade-in
            // without a jump.
            startVolume = source.volume;
            TargetVolume = 0;
            fadeTime = time;
            FadingOut = true;
            timeElapsed = 0;
            enabled = true;
        }

        private void Start()
        {
            source = GetComponent<AudioSource>();
        }

        private void Update()
        {
            timeElapsed += Time.deltaTime;

            // A fadeTime of 0 reaches this branch on the first frame, so the volume jumps straight
            // to the target.
            if (timeElapsed >= fadeTime)
            {
                source.volume = TargetVolume;
                if (FadingOut)
                {
                    source.Stop();
                    source.enabled = false;
                    // Only a fade-out hands the source back to SoundManager.
                    SoundManager.StreamingingTrackFinished(source);
                }
                enabled = false;
            }
            else
            {
                var factor = timeElapsed / fadeTime;
                if (FadingOut)
                {
                    // Example: a start volume of 0.8 over 2 seconds, at 0.5 seconds, gives 0.8 ×
                    // (1 − 0.25) = 0.6.
                    source.volume = startVolume * (1 - factor);
                }
                else
                {
                    source.volume = TargetVolume * factor;
                }
            }
        }
    }
}
