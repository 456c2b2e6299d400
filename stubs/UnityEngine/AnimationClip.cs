// Stands in for UnityEngine.AnimationClip: a placeholder for animation data; holds none.
namespace UnityEngine
{
	public partial class AnimationClip : Object
	{
	}
}
