// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class AnimationState
	{
		public bool enabled { get { throw null; } set { } }
		public float normalizedTime { get { throw null; } set { } }
	}
}
