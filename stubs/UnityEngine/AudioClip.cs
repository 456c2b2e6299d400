// Stands in for UnityEngine.AudioClip: a placeholder for a sound; holds no samples.
namespace UnityEngine
{
	public partial class AudioClip : Object
	{
	}
}
