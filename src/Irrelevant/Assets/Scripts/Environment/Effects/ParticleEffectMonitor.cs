/*
 * Watches every legacy ParticleEmitter and Shuriken ParticleSystem on this object and its
 * children, and raises done once they have all played out. On the first enable it collects them,
 * the object's own components first and then its children, including inactive ones, and turns off
 * looping on the systems. Each enable clears the started flags and restarts emission. Update marks
 * a source as started once it has particles, and counts it as stopped once it has particles no
 * more after that. done becomes true when every source counts as stopped. PlayFX restarts the
 * systems from time zero and shows the renderers that Update hid.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Environment.Effects
{
    public class ParticleEffectMonitor : MonoBehaviour
    {
        /// <summary>
        /// Polled by OneShotEffectManager; stays true until the next OnEnable resets it.
        /// </summary>
        public bool done;

        public string PrefabName;
        private int numParticleEmitters = 0;
        private ParticleEmitter[] particleEmitters;

        /// <summary>
        /// Parallel to particleEmitters: true once that emitter has had at least one live particle.
        /// </summary>
        private bool[] particleEmittersStarted;

        private int numParticleSystems = 0;
        private ParticleSystem[] particleSystems;

        /// <summary>
        /// Parallel to particleSystems: true once that system has been alive.
        /// </summary>
        private bool[] particleSystemsStarted;
        /// <summary>
        /// Components are gathered only on the first OnEnable, so sources added later are not
        /// watched.
        /// </summary>
        private bool initialized;

        public void PlayFX()
        {
            if (numParticleSystems > 0)
            {
                for (int i = 0; i < numParticleSystems; i++)
                {
                    particleSystemsStarted[i] = false;
                    // Rewinding to zero lets a system that has already run play its full duration
                    // again.
                    particleSystems[i].time = 0f;
                    // Update hides the renderer of a dead system, so it must be shown again before
                    // replaying.
                    particleSystems[i].renderer.enabled = true;
                    particleSystems[i].Play();
                }
            }
        }
        void OnEnable()
        {
            if (!initialized)
            {
                GetEmitters();
                GetShurikenEffects();
                initialized = true;
            }

            // Resetting done here is what lets a pooled, re-activated effect be tracked again.
            done = false;
            if (numParticleEmitters > 0)
            {
                for (int i = 0; i < numParticleEmitters; i++)
                {
                    particleEmittersStarted[i] = false;
                    particleEmitters[i].emit = true;
                }
            }
            if (numParticleSystems > 0)
            {
                for (int i = 0; i < numParticleSystems; i++)
                {
                    particleSystemsStarted[i] = false;
                    particleSystems[i].Play();
                }
            }
        }
        void Update()
        {
            int effectStopCounter = 0;

            if (numParticleEmitters > 0)
            {
                for (int i = 0; i < numParticleEmitters; i++)
                {
                    if (particleEmitters[i].particleCount > 0)
                    {
                        particleEmittersStarted[i] = true;
                    }
                    else
                    {
                        // An emitter counts as stopped only if it had particles before; one that
                        // never emits keeps done false.
                        if (particleEmittersStarted[i])
                        {
                            effectStopCounter++;
                            // Turns emission off so the emitter does not restart after it has
                            // drained.
                            particleEmitters[i].emit = false;
                        }
                    }
                }
            }
            // With no emitters 0 equals 0, so only the particle systems decide.
            bool finishedEmitters = effectStopCounter == numParticleEmitters;

            int particleStopCounter = 0;

            if (numParticleSystems > 0)
            {
                for (int i = 0; i < numParticleSystems; i++)
                {
                    if (particleSystems[i].IsAlive())
                    {
                        particleSystemsStarted[i] = true;
                    }
                    else
                    {
                        // As with emitters, a dead system counts only once it has been seen alive.
                        if (particleSystemsStarted[i])
                        {
                            particleStopCounter++;
                        }
                        // Dead systems are stopped, cleared and hidden every frame, whether or not
                        // they have started yet.
                        particleSystems[i].Stop();
                        particleSystems[i].Clear();

                        particleSystems[i].renderer.enabled = false;
                        
                    }
                }
            }
            // Example: with 3 systems, 2 dead after starting and 1 still alive, 2 is not 3, so
            // done stays false.
            bool finishedParticles = particleStopCounter == numParticleSystems;
            if (finishedEmitters && finishedParticles)
            {
                done = true;
            }
        }
        void GetShurikenEffects()
        {
            var directSystems = GetComponents<ParticleSystem>();
            // Passing true includes children on inactive objects.
            var childSystems = GetComponentsInChildren<ParticleSystem>(true);

            numParticleSystems = childSystems.Length + directSystems.Length;
            if (numParticleSystems > 0)
            {
                particleSystems = new ParticleSystem[numParticleSystems];

                // First direct systems, then child systems.
                int numDirectSystems = directSystems.Length;
                for (int i = 0; i < numDirectSystems; ++i)
                {
                    particleSystems[i] = directSystems[i];
                }
                int numChildSystems = (childSystems.Length);
                for (int i = 0; i < numChildSystems; ++i)
                {
                    particleSystems[i + numDirectSystems] = childSystems[i];
                }
                


                particleSystemsStarted = new bool[numParticleSystems];

               // Disable looping, turn manually off once fading out so we can correctly time emitters.
                foreach (var ps in particleSystems)
                {
                    ps.loop = false;
                }
            }
        }
        void GetEmitters()
        {
            var directSystems = GetComponents<ParticleEmitter>();
            // Passing true includes emitters on inactive children.
            var childSystems = GetComponentsInChildren<ParticleEmitter>(true);

            numParticleEmitters = childSystems.Length + directSystems.Length;
            if (numParticleEmitters > 0)
            {
                particleEmitters = new ParticleEmitter[numParticleEmitters];

                // First direct systems, then child systems.
                int numDirectSystems = directSystems.Length;
                for (int i = 0; i < numDirectSystems; ++i)
                {
                    particleEmitters[i] = directSystems[i];
                }
                int numChildSystems = (childSystems.Length);
                for (int i = 0; i < numChildSystems; ++i)
                {
                    particleEmitters[i + numDirectSystems] = childSystems[i];
                }

                particleEmittersStarted = new bool[numParticleEmitters];
            }
        }
    }
}
