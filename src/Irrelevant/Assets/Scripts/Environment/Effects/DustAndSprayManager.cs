/*
 * Pools particle effect game objects so that dust and named custom effects can be reused instead
 * of created each time. AllocateEmitter takes an object from the matching pool, or instantiates
 * one, then StartEmitter activates it, places it and turns emission on. Free turns emission off
 * and puts the object back into the pool chosen by its name, so the names set at creation ("Dust"
 * and "Custom:" plus the prefab name) must not be changed by callers. The dust prefab is loaded
 * once in the static constructor, and custom prefabs are loaded on first use and cached by name.
 * The two counters track objects handed out and objects ever created.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Environment.Effects
{
	internal static class DustAndSprayManager
	{
		/// <summary>
		/// Resource path relative to a Resources folder; custom prefab names are appended to it.
		/// </summary>
		private static string prefabPath = "Effects/Prefabs/High_Resolution/";
		private static GameObject dustPrefab;
		private static Dictionary<string, GameObject> customPrefabs = new Dictionary<string, GameObject>();

		public enum EmitterTypes
		{
			Dust,
			Custom,
			NumTypes
		}

		/// <summary>
		/// One list per enum value, indexed by casting the type; NumTypes only sizes the array.
		/// </summary>
		private static List<GameObject>[] emitterPools = new List<GameObject>[(int)EmitterTypes.NumTypes];

		static public int numActiveDustSystems = 0;
		static public int numTotalDustSystems = 0;

		static DustAndSprayManager()
		{
			if (dustPrefab == null)
			{
				string dustResource = prefabPath + "OE_P_Dust01";
				dustPrefab = Resources.Load(dustResource) as GameObject;

				if (dustPrefab == null )
				{
					MyDebug.Error("Resources", "Failed to load dust prefab " + dustResource);
				}
			}

			// Set up pool.
			for (int i = 0; i < emitterPools.Length; ++i)
			{
				// Starts each pool with room for 200 objects; the list grows if more are freed.
				emitterPools[i] = new List<GameObject>(200);
			}

		}

		static public GameObject AllocateEmitter(EmitterTypes type, Vector3 pos, Quaternion rot)
		{
			List<GameObject> pool = emitterPools[(int)type];

			GameObject emitter;
			if (pool.Count == 0)
			{
				emitter = CreateNewEmitter(type);
			}
			else
			{

				// Taking the last element avoids shifting the rest of the list.
				int index = pool.Count - 1;
				emitter = pool[index];
				pool.RemoveAt(index);
			}

			return StartEmitter(pos, rot, emitter);
		}

		static public GameObject AllocateEmitter(string customEmitterName, Vector3 pos, Quaternion rot)
		{
			// Matches the name CreateNewEmitter(string) gives its objects; all custom effects
			// share one list, which is searched linearly for this name.
			string poolName = "Custom:" + customEmitterName;
			List<GameObject> pool = emitterPools[(int)EmitterTypes.Custom];

			int idx = pool.FindIndex(x => x.name == poolName);
			GameObject emitter;
			if (idx == -1)
			{
				emitter = CreateNewEmitter(customEmitterName);

			}
			else
			{
				emitter = pool[idx];
				pool.RemoveAt(idx);
			}

			return StartEmitter(pos, rot, emitter);
		}

		/// <summary>
		/// The object's name picks the pool it returns to; emission is turned off, and
		/// numActiveDustSystems drops by one.
		/// </summary>
		static public void Free(GameObject emitter)
		{
			SetEmitting(emitter, false);

			EmitterTypes type = EmitterTypes.NumTypes;
			switch (emitter.name)
			{
				case "Dust":
					type = EmitterTypes.Dust;
					break;
				default:
					if (emitter.name.StartsWith("Custom:"))
					{
						type = EmitterTypes.Custom;
					}
					else
					{
						MyDebug.Error("Resources", "Freeing unknown emiiter type");
						// Objects with unrecognised names are logged and then put into the dust
						// pool.
						type = EmitterTypes.Dust;
					}
					break;
			}

			emitterPools[(int)type].Add(emitter);
			--numActiveDustSystems;
		}

		static internal void SetEmitting(GameObject gameObject, bool emit)
		{
			if (gameObject == null) return;

			// Legacy ParticleEmitter effects are switched by their emit flag; otherwise the
			// Shuriken ParticleSystem path is used.
			ParticleEmitter emitter = gameObject.GetComponent<ParticleEmitter>();
			if (emitter != null)
			{
				emitter.emit = emit;
				ParticleEmitter[] childEmitters = gameObject.GetComponentsInChildren<ParticleEmitter>();
				for (int i = 0; i < childEmitters.Length; ++i)
				{
					childEmitters[i].emit = emit;
				}

			}
			else
			{
				// Standard shuriken
				var particleSys = gameObject.GetComponent<ParticleSystem>();
				if (particleSys != null)
				{
					if (emit) particleSys.Play();
					else particleSys.Stop();
				}

				ParticleSystem[] childSystems = gameObject.GetComponentsInChildren<ParticleSystem>();
				for (int i = 0; i < childSystems.Length; ++i)
				{
					// Passing false stops Play and Stop from recursing, since this loop already
					// reaches every child system.
					if (emit) childSystems[i].Play(false);
					else childSystems[i].Stop(false);
				}
			}
		}

		static GameObject StartEmitter (Vector3 pos, Quaternion rot, GameObject emitter)
		{
			emitter.SetActive(true);

			Transform t = emitter.transform;
			t.position = pos;
			t.rotation = rot;

			SetEmitting(emitter, true);
			++numActiveDustSystems;
			return emitter;
		}

		static GameObject CreateNewEmitter(EmitterTypes type)
		{
			GameObject newEmitter = null;
			switch (type)
			{
				case EmitterTypes.Dust:
					newEmitter = UnityEngine.Object.Instantiate(dustPrefab) as GameObject;
					newEmitter.name = "Dust";
					break;
			}

			// Counts every object created, pooled or not.
			++numTotalDustSystems;
			return newEmitter;
		}

		static GameObject CreateNewEmitter (string prefabName)
		{
			GameObject newEmitter = null;

			GameObject prefab = null;
			// Prefabs are cached by name, so each one is loaded from Resources at most once.
			if (!customPrefabs.TryGetValue(prefabName, out prefab))
			{
				prefab = LoadCustomPrefab(prefabName);
			}

			newEmitter = UnityEngine.Object.Instantiate(prefab) as GameObject;
			newEmitter.name = "Custom:" + prefabName;
			++numTotalDustSystems;
			return newEmitter;
		}

		static GameObject LoadCustomPrefab(string prefabName)
		{
			string fullPath = prefabPath + prefabName;
			GameObject prefab = Resources.Load(fullPath) as GameObject;
			if (prefab == null)
			{
				MyDebug.Error("Resources", "Failed to load custom effect prefab " + prefabName);
			}

			// A failed load is cached too, so later calls do not retry loading that name.
			customPrefabs.Add(prefabName, prefab);
			
			return prefab;
		}
	}
}
