/*
 * Moves its GameObject to the world point under each finger-down. It subscribes to the global
 * FingerGestures event while enabled and unsubscribes when disabled.
 */
using UnityEngine;

public class MoveToFinger : MonoBehaviour
{
	private void OnEnable()
	{
		FingerGestures.OnFingerDown += OnFingerDown;
	}

	private void OnDisable()
	{
		FingerGestures.OnFingerDown -= OnFingerDown;
	}

	void OnFingerDown (int fingerIndex, Vector2 fingerPos)
	{
		this.transform.position = GetWorldPos(fingerPos);
	}

	Vector3 GetWorldPos(Vector2 screenPos)
	{
		var cam = Camera.main;
		// The depth is the object's z distance from the main camera, so it keeps that depth: a
		// camera at z -10 and an object at z 0 give depth 10.
		return cam.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y,
												  Mathf.Abs(this.transform.position.z - cam.transform.position.z)));
	}
}
