// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class AudioSource : Behaviour
	{
		public UnityEngine.AudioClip clip { get { throw null; } set { } }
		public bool isPlaying { get { throw null; } set { } }
		public bool loop { get { throw null; } set { } }
		public float maxDistance { get { throw null; } set { } }
		public float minDistance { get { throw null; } set { } }
		public float pitch { get { throw null; } set { } }
		public void Play() { throw null; }
		public bool playOnAwake { get { throw null; } set { } }
		public int priority { get { throw null; } set { } }
		public UnityEngine.AudioRolloffMode rolloffMode { get { throw null; } set { } }
		public void Stop() { throw null; }
		public float volume { get { throw null; } set { } }
	}
}
