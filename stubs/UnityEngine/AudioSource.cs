// Stands in for UnityEngine.AudioSource: holds its settings and whether it plays; makes no sound.
// As in Unity, a source plays from Play until Stop, or, unless it loops, until its clip's length has
// passed in the frames' time (faster or slower by its pitch); with no clip it does not play.
namespace UnityEngine
{
	public partial class AudioSource : Behaviour
	{
		bool m_playing;
		float m_started;

		public AudioClip clip { get; set; }
		public bool isPlaying
		{
			get { return m_playing && clip != null && (loop || (Time.time - m_started) * pitch < clip.m_length); }
		}
		public bool loop { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float volume { get; set; } = 1;
		public float pitch { get; set; } = 1;
		public float minDistance { get; set; } = 1;
		public float maxDistance { get; set; } = 500;
		public int priority { get; set; } = 128;
		public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

		public void Play()
		{
			m_playing = true;
			m_started = Time.time;
		}
		public void Stop() { m_playing = false; }
	}
}
