// Stands in for UnityEngine.AudioListener: the ears of the scene; holds the master volume.
namespace UnityEngine
{
	public partial class AudioListener : Behaviour
	{
		public static float volume { get; set; } = 1;
	}
}
