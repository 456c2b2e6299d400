// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class ParticleSystem : Component
	{
		public void Clear() { throw null; }
		public bool enableEmission { get { throw null; } set { } }
		public bool IsAlive() { throw null; }
		public bool loop { get { throw null; } set { } }
		public void Play() { throw null; }
		public void Play(bool withChildren) { throw null; }
		public bool playOnAwake { get { throw null; } set { } }
		public void Stop() { throw null; }
		public void Stop(bool withChildren) { throw null; }
		public float time { get { throw null; } set { } }
	}
}
