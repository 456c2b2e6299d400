// Stands in for UnityEngine.AudioSource: holds its settings and whether it plays; makes no sound.
// isPlaying stays true from Play to Stop, as if every clip lasted until stopped.
namespace UnityEngine
{
	public partial class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public bool isPlaying { get; set; }
		public bool loop { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float volume { get; set; } = 1;
		public float pitch { get; set; } = 1;
		public float minDistance { get; set; } = 1;
		public float maxDistance { get; set; } = 500;
		public int priority { get; set; } = 128;
		public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

		public void Play() { isPlaying = true; }
		public void Stop() { isPlaying = false; }
	}
}
