// Stands in for UnityEngine.ParticleEmitter (legacy particles): holds its flags; emits nothing, so
// it never has particles.
namespace UnityEngine
{
	public partial class ParticleEmitter : Component
	{
		public bool emit { get; set; } = true;
		public bool enabled { get; set; } = true;
		public int particleCount { get; set; }
	}
}
