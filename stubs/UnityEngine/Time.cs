// Stands in for Unity's UnityEngine.Time. UnityHost.RunFrame advances it: deltaTime is the real time
// since the last frame (at most 1/3 s), or 1/captureFramerate when that is set (unscaledDeltaTime), times timeScale. As
// the player does, a frame waits until 1/Application.targetFrameRate has passed since the last one
// when that is set. realtimeSinceStartup is the real clock.
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
	public partial class Time
	{
		static readonly Stopwatch s_clock = Stopwatch.StartNew();
		static float s_lastFrame;
		/// <summary>Game time (scaled) and the frame number; coroutines wait on them.</summary>
		internal static float time;
		internal static int frameCount;

		public static int captureFramerate { get; set; }
		public static float deltaTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float realtimeSinceStartup { get { return (float)s_clock.Elapsed.TotalSeconds; } }
		public static float timeScale { get; set; } = 1f;

		internal static void Advance()
		{
			if (Application.targetFrameRate > 0 && captureFramerate <= 0)
				while (realtimeSinceStartup - s_lastFrame < 1f / Application.targetFrameRate) Thread.Sleep(1);
			float now = realtimeSinceStartup;
			unscaledDeltaTime = captureFramerate > 0 ? 1f / captureFramerate : System.Math.Min(now - s_lastFrame, 1f / 3f);
			deltaTime = unscaledDeltaTime * timeScale;
			s_lastFrame = now;
			time += deltaTime;
			frameCount++;
		}

		internal static void Reset()
		{
			s_lastFrame = realtimeSinceStartup;
			time = deltaTime = unscaledDeltaTime = 0f;
			frameCount = captureFramerate = 0;
			timeScale = 1f;
		}
	}
}
