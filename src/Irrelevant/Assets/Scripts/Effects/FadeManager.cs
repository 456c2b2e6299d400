/*
 * A single shared FadeManager, created in the static constructor, drives alpha fades for IFadable
 * objects when its Update is called each frame. Objects registered for auto fade are polled
 * against the main camera while they are idle. Once a fade starts, the object moves to the fading
 * list, where fadeAmount goes up or down by its rate until it reaches 0 or 1. At that point the
 * object's own materials are restored.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Effects {
	public class FadeManager {
		List<IFadable> m_fadingObjects = new List<IFadable>();
		List<IFadable> m_autoFadeObjects = new List<IFadable>();

		public static FadeManager instance {
			get;
			private set;
		}

		static FadeManager() {
			instance = new FadeManager();
		}

		public void BeginFade(IFadable obj, int direction) {
			obj.fadeDirection = direction;
			// The object is activated first so that a fade-in from hidden can be seen.
			obj.gameObject.SetActive(true);
			obj.UseFadableMaterials(true);
			m_fadingObjects.Add(obj);
		}

		public void RegisterForAutoFade(IFadable obj) {
			m_autoFadeObjects.Add(obj);
		}

		public void Remove(IFadable obj) {
			m_autoFadeObjects.Remove(obj);
			m_fadingObjects.Remove(obj);
		}

		public void Update() {
			Camera mainCam = Camera.main;

			if (mainCam == null) {
				return;
			}

			Vector3 camPos = mainCam.transform.position;

			for (int i = 0, imax = m_autoFadeObjects.Count; i < imax; i++) {
				IFadable obj = m_autoFadeObjects[i];

				// Objects already fading are skipped, so BeginFade is not called twice for the
				// same object.
				if (obj.fadeDirection != 0) { continue; }

				int shouldFade = obj.condition.Check(camPos);

				// A fade starts only if fadeAmount has not already reached the requested end.
				if ((shouldFade == 1 && obj.fadeAmount < 1) || (shouldFade == -1 && obj.fadeAmount > 0)) {
					BeginFade(obj, shouldFade);
				}
			}

			float deltaTime = Time.deltaTime;

			// The loop runs backwards so that RemoveAt(i) does not skip the next entry.
			for (int i = m_fadingObjects.Count - 1; i >= 0 && m_fadingObjects.Count > 0; i--) {
				IFadable obj = m_fadingObjects[i];
				// Example: with rate 2, a 0.1 s frame and direction -1, fadeAmount goes from 1 to
				// 0.8.
				obj.fadeAmount += obj.fadeDirection * obj.fadeRate * deltaTime;

				// We're not completely faded out or in, still have work to do.
				if (obj.fadeAmount < 1 && obj.fadeAmount > 0) { continue; }

				obj.fadeDirection = 0;

				if (obj.fadeAmount <= 0) {
					// When fully faded out the object is deactivated; either way its fadable
					// material is swapped back.
					obj.gameObject.SetActive(false);
					obj.UseFadableMaterials(false);
				} else if (obj.fadeAmount >= 1f) {
					obj.UseFadableMaterials(false);
				}

				m_fadingObjects.RemoveAt(i);
			}
		}
	}
}
