/*
 * Wraps the transform of one projectile's game object and keeps a pool of inactive instances per
 * prefab index, so projectiles are reused instead of instantiated again. Allocate takes the last
 * pooled instance for the projectile type or, if there is none, loads the prefab once from
 * Resources and instantiates it with its Animator off and particle systems not playing on awake.
 * Free stops and clears particles, deactivates the object and returns it to the pool for its type.
 * While the projectile flies, callers switch particle effects and trail renderers with the Enable
 * methods.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars
{
    public class ProjectileAvatar
    {
        private Transform transform;

        public ProjectileAvatar(GameObject go, Vector3 pos, Quaternion rot)
        {
            this.transform = go.transform;
            
            SetPosition(pos);
            SetRotation(rot);
        }

        /// <summary>
        /// Both arrays are indexed by ProjectileType.PrefabIndex and sized by NumProjectilePrefabs
        /// in the static constructor.
        /// </summary>
        private static GameObject[] missilePrefabs;
        private static List<ProjectileAvatar>[] objectPool;

        static ProjectileAvatar()
        {
            missilePrefabs = new GameObject[ProjectileType.NumProjectilePrefabs];
            objectPool = new List<ProjectileAvatar>[ProjectileType.NumProjectilePrefabs];
            for (int i = 0; i < ProjectileType.NumProjectilePrefabs; i++)
            {
                objectPool[i] = new List<ProjectileAvatar>();
            }
        }

        public Vector3 Position
        {
            get
            {
                return transform.position;
            }
        }

        /// <summary>
        /// Sets the world position, whereas SetRotation sets the local rotation.
        /// </summary>
        public void SetPosition(Vector3 p)
        {
            transform.position = p;
        }

        public void SetRotation(Quaternion q)
        {
            transform.localRotation = q;
        }

        /// <summary>
        /// Disable renering of the projectile that's represented by this object.
        /// </summary>
        /// <param name="toggle"></param>
        public void SetActive(bool toggle)
        {
            transform.gameObject.SetActive(toggle);
        }

        /// <summary>
        /// Afterwards transform is null, so this avatar must not be used or pooled again.
        /// </summary>
        public void DestroyGameObjects()
        {
            GameObject.Destroy(transform.gameObject);
            transform = null;
        }

        public void EnableEffects(bool state)
        {
            // Includes inactive children. Turning effects off also stops and clears particle
            // systems, so no particles stay visible.
            ParticleEmitter[] particleEmitters = transform.GetComponentsInChildren<ParticleEmitter>(true);
            foreach (ParticleEmitter e in particleEmitters)
            {
                e.enabled = state;
            }
            ParticleSystem[] particleSystems = transform.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem p in particleSystems)
            {
                if (state)
                {
                    p.enableEmission = true;
                    p.Play();
                }
                else
                {
                    p.enableEmission = false;
                    p.Stop();
                    p.Clear();
                }
            }
        }

        public void EnableEffectsExceptTrail()
        {
            // Children whose names contain "Trail", matched as a case-sensitive substring, keep
            // emission off: those systems are played but cleared, and all TrailRenderers stay
            // disabled until EnableTrailRenderer.
            ParticleEmitter[] particleEmitters = transform.GetComponentsInChildren<ParticleEmitter>(true);
            foreach (ParticleEmitter e in particleEmitters)
            {
                if (!e.name.Contains("Trail"))
                {
                    e.enabled = true;
                }
            }

            ParticleSystem[] particleSystems = transform.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem p in particleSystems)
            {
                if (!p.name.Contains("Trail"))
                {
                    p.enableEmission = true;
                    p.Play();
                }
                else
                {
                    p.enableEmission = false;
                    p.Play();
                    p.Clear();
                }
            }

            TrailRenderer[] trails = transform.GetComponentsInChildren<TrailRenderer>(true);
            foreach (TrailRenderer t in trails)
            {
                t.enabled = false;
            }
        }

        public void EnableTrailRenderer()
        {
            TrailRenderer[] trails = transform.GetComponentsInChildren<TrailRenderer>(true);
            foreach (TrailRenderer t in trails)
            {
                t.enabled = true;
            }
        }

        /// <summary>
        /// Returns the projectile to the object pool for later reuse. This projectile will no longer be
        /// rendered, so the call is used to signal that time of death.
        /// </summary>
        /// <param name="pt"></param>
        public void Free(ProjectileType pt)
        {
            ParticleSystem[] particleSystems = transform.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem p in particleSystems)
            {
                p.enableEmission = false;
                p.Stop();
                p.Clear();
            }
            // The object is deactivated before pooling, and Allocate activates it again on reuse.
            SetActive(false);
            // pt must be the type the avatar was allocated with, since its PrefabIndex picks the
            // pool.
            int prefabIndex = pt.PrefabIndex;
            objectPool[prefabIndex].Add(this);
        }

        /// <summary>
        /// Returns a ProjectileAvatar instance with transform, that can be manipulated to
        /// control the position and rotation of the visual object that represents the projectile.
        /// The projectile is initially visible.
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public static ProjectileAvatar Allocate(ProjectileType pt)
        {
            // check for available previously instantiated and pooled objects
            List<ProjectileAvatar> pool = objectPool[pt.PrefabIndex];
            // Pooled instances are taken from the end of the list, so the most recently freed one
            // is reused first, still at the position and rotation it had when freed.
            if (pool.Count > 0)
            {
                int last = pool.Count - 1;
                ProjectileAvatar res = pool[last];
                pool.RemoveAt(last);

                res.SetActive(true);
                return res;
            }

            // otherwise create and initialize a missile
            int index = pt.PrefabIndex;
            GameObject missilePrefab = missilePrefabs[index];
            if (missilePrefab == null)
            {
                missilePrefab = LoadMissilePrefab(pt);
            }
            // Null is returned when the prefab cannot be loaded; nothing is cached then, so the
            // next call for that type tries the load again.
            if (missilePrefab == null)
            {
                return null;
            }

            GameObject mInstance = MonoBehaviour.Instantiate(missilePrefab) as GameObject;
            ProjectileAvatar res2 = new ProjectileAvatar(mInstance, Vector3.zero, Quaternion.identity);
            // New instances start with the Animator off and particle systems not auto-playing, so
            // effects start only through the Enable methods.
            Animator animator = mInstance.GetComponent<Animator>();
            if (animator != null)
            {
                animator.enabled = false;
            }
            
            ParticleSystem[] particleSystems = mInstance.transform.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem p in particleSystems)
            {
                p.playOnAwake = false;
            }
            
            return res2;
        }

        private static GameObject LoadMissilePrefab(ProjectileType pt)
        {
            // ensure that the missile prefab has been loaded
            string name = "Effects/Prefabs/High_Resolution/" + pt.PrefabName;
            // Loaded by path from Resources; only a successful load is cached in missilePrefabs.
            GameObject missilePrefab = Resources.Load(name) as GameObject;
            if (missilePrefab == null)
            {
                Debugging.MyDebug.Error("Projectiles", "Failed to load " + name);
                return null;
            }
            missilePrefabs[pt.PrefabIndex] = missilePrefab;
            return missilePrefab;
        }
    }
}
