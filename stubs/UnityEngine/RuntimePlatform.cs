// Stands in for Unity's UnityEngine.RuntimePlatform: the player's platform (Unity's numbers).
namespace UnityEngine
{
	public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }
}
