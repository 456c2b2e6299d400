// Stands in for UnityEngine.AnimationState: the play state of one clip of an Animation.
namespace UnityEngine
{
	public partial class AnimationState
	{
		public bool enabled { get; set; }
		public float normalizedTime { get; set; }
	}
}
