/*
 * Plays one-shot effects by prefab name and tracks them until they finish. GetOrCreateObject uses
 * an object from objectPool when one exists. Otherwise it loads the prefab, trying the name as
 * given and then under defaultFolder, caches it, instantiates it, and attaches a
 * ParticleEffectMonitor when the effect holds any particles. PlayEffect adds the object to
 * activeObjects and restarts it through its monitor. Update polls each monitor's done flag and
 * hands finished objects to ReturnObjectToPool, and ClearAll does the same for every active object
 * at once.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.Environment.Effects
{
	public class OneShotEffectManager
	{
		static List<GameObject> activeObjects = new List<GameObject>();
		static Dictionary<string, GameObject> effectPrefabs = new Dictionary<string, GameObject>();
		static Dictionary<string, List<GameObject>> objectPool = new Dictionary<string, List<GameObject>>();

		public static string defaultFolder = "Effects/Prefabs/High_Resolution/";

		public static void PlayEffect(string prefabName, Vector3 worldPos, Quaternion rotation)
		{
			GameObject effect = GetOrCreateObject(prefabName, worldPos, rotation);
			// Load failures are already logged; nothing is tracked for them.
			if (effect == null) return;

			activeObjects.Add(effect);

			// Objects without a monitor are still tracked but never report finished, so only
			// ClearAll releases them.
			ParticleEffectMonitor monitor = effect.GetComponent<ParticleEffectMonitor>();
			if (monitor != null)
			{
				monitor.PlayFX();
			}

		}

		public static void ClearAll()
		{
			// Move all gfx back into the object pool.
			foreach (GameObject go in activeObjects)
			{
				ReturnObjectToPool(go);
			}

			// Cleared after the loop, because changing a list while enumerating it throws.
			activeObjects.Clear();
		}

		public static void Update()
		{
			// Finished objects are gathered first and removed afterwards, since activeObjects
			// cannot be changed during the foreach.
			List<GameObject> finished = null;
			foreach (GameObject go in activeObjects)
			{
				if (TestFinished(go))
				{
					if (finished == null)
						finished = new List<GameObject>();

					finished.Add(go);
				}

			}
			
			if (finished != null)
			{
				// Move finished FX back into pool.
				foreach (GameObject go in finished)
				{
					activeObjects.Remove(go);
					ReturnObjectToPool(go);
				}
			}
		}

		static GameObject GetOrCreatePredfab(string prefabName)
		{
			GameObject prefab = null;
			if (effectPrefabs.TryGetValue(prefabName, out prefab))
				return prefab;

			// Try the direct one first of all
			prefab = ResourceManager.LoadPrefab(prefabName);

			if (prefab == null)
			{
				// Assume high res effect.
				string path = Path.Combine(defaultFolder, prefabName);
				// Example: "Spark" becomes "Effects/Prefabs/High_Resolution/Spark".
				prefab = ResourceManager.LoadPrefab(path);
			}


			if (prefab != null)
			{
				// Only successful loads are cached, so a missing prefab is looked up again on
				// every call.
				effectPrefabs.Add(prefabName, prefab);
			}

			return prefab;
		}

		static GameObject GetOrCreateObject(string prefabName, Vector3 worldPos, Quaternion rotation)
		{
			GameObject effect = null;
			List<GameObject> pool = null;
			// A pooled object is moved and re-activated; activation runs the monitor's OnEnable,
			// which restarts its particles.
			if (objectPool.TryGetValue(prefabName, out pool) && pool.Count > 0)
			{
				int idx = pool.Count - 1;
				effect = pool[idx];
				pool.RemoveAt(idx);
				effect.transform.position = worldPos;
				effect.transform.rotation = rotation;
				effect.SetActive(true);
			}
			else
			{
				GameObject prefab = GetOrCreatePredfab(prefabName);
				if (prefab == null)
				{
					MyDebug.Error("Resources", "Unable to load effect " + prefabName);
					return null;
				}

				effect = Object.Instantiate(prefab, worldPos, rotation) as GameObject;
				// Always use enabled method to handle re-restarting.
				bool isParticleEffect = effect.GetComponent<ParticleEmitter>() != null
					|| effect.GetComponentInChildren<ParticleEmitter>() != null
					|| effect.GetComponent<ParticleSystem>() != null
					|| effect.GetComponentInChildren<ParticleSystem>() != null;
				// A monitor already on the prefab is kept; otherwise one is added and given the
				// prefab name.
				if (isParticleEffect && effect.GetComponent<ParticleEffectMonitor>() == null)
				{
					ParticleEffectMonitor monitor = effect.AddComponent<ParticleEffectMonitor>();
					monitor.PrefabName = prefabName;
				}
			}

			return effect;
		}


		static bool TestFinished(GameObject obj)
		{
			ParticleEffectMonitor monitor = obj.GetComponent<ParticleEffectMonitor>();
			if (monitor != null)
			{
				// Reports the flag that the monitor's Update sets once all its particles have
				// finished.
				return monitor.done;
			}

			return false;
		}

		static void ReturnObjectToPool (GameObject obj)
		{
            // The object is passed to ObjectHelper.DestroyWithChildren and is not added to
            // objectPool here.
            ObjectHelper.DestroyWithChildren(obj);

		}
	}
}
