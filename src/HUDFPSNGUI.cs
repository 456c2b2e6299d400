using System;
using UnityEngine;
using Irrelevant.Assets.Scripts.UI;

/// <summary>
/// Attach to a UILabel HUD to display framerate
/// </summary>
public class HUDFPSNGUI : MonoBehaviour
{
	public float updateInterval = 0.5F;

	private float accum = 0; // FPS accumulated over the interval
	private int frames = 0; // Frames drawn over the interval
	private float timeleft; // Left time for current interval
    private UILabel label;

	void Start()
	{
        label = gameObject.GetComponent<UILabel>();
        timeleft = updateInterval;
	}

	// Update is called once per frame
	void Update()
	{

		timeleft -= Time.unscaledDeltaTime;
		// Per-frame FPS scaled by timeScale is summed, then averaged. A 0.02 s frame and a 0.04 s
		// frame give (50 + 25) / 2 = 37.5, not 2 / 0.06 = 33.3. With timeScale 0 the display reads
		// 0.
		accum += Time.timeScale / Time.unscaledDeltaTime;
		++frames;

		// Interval ended, update UI
		if (timeleft <= 0.0)
		{
            float fps = accum / frames;
			string format = System.String.Format("{0:F2} FPS", fps);
            label.text = format;

            // Below 10 FPS shows red, below 30 yellow, otherwise green.
            if ( fps < 10f )
            {
                label.color = Color.red;
            }
            else if ( fps < 30f )
            {
                label.color = Color.yellow;
            }
            else
            {
                label.color = Color.green;
            }

            // Reset check.
            timeleft = updateInterval;
            // The interval restarts in full, so any overshoot is dropped rather than carried over.
            accum = 0f;
            frames = 0;
		}
	}
}
