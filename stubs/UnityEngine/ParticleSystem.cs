// Stands in for UnityEngine.ParticleSystem (Shuriken): holds its settings and whether it plays;
// emits nothing. While playing it counts as alive, since it would go on producing particles.
namespace UnityEngine
{
	public partial class ParticleSystem : Component
	{
		bool playing;

		public bool loop { get; set; } = true;
		public bool playOnAwake { get; set; } = true;
		public bool enableEmission { get; set; } = true;
		public float time { get; set; }

		public void Play() { playing = true; }
		public void Play(bool withChildren) { Play(); }
		public void Stop() { playing = false; }
		public void Stop(bool withChildren) { Stop(); }
		public void Clear() { }
		public bool IsAlive() => playing;
	}
}
