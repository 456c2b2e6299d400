// Stands in for FingerGestures' MultiFingerGestureRecognizer (the gesture library can't be had
// here): a recognizer of two fingers by default, with their positions in Position.
using UnityEngine;

public abstract partial class MultiFingerGestureRecognizer : GestureRecognizer
{
	public MultiFingerGestureRecognizer()
	{
		RequiredFingerCount = 2;
	}

	/// <summary>The fingers' positions, set when the gesture begins; OnActive keeps them current.</summary>
	public Vector2[] Position { get; private set; }

	protected override void OnBegin(FingerGestures.IFingerList touches)
	{
		Position = new Vector2[RequiredFingerCount];
		for (int i = 0; i < RequiredFingerCount; i++)
			Position[i] = touches[i].Position;
	}
}
