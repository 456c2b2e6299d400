// Stands in for the HUDFPS script (a frame-rate display from outside the project): it counts the
// frames per second from Time and shows nothing.
using UnityEngine;

public partial class HUDFPS : MonoBehaviour
{
	public float updateInterval = 0.5f;
	/// <summary>Frames per second over the last interval.</summary>
	public float fps;

	float elapsed;
	int frames;

	void Update()
	{
		elapsed += Time.deltaTime;
		++frames;
		if (elapsed >= updateInterval)
		{
			fps = frames / elapsed;
			elapsed = 0;
			frames = 0;
		}
	}
}
