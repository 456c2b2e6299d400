// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class ParticleEmitter : Component
	{
		public bool emit { get { throw null; } set { } }
		public bool enabled { get { throw null; } set { } }
		public int particleCount { get { throw null; } set { } }
	}
}
