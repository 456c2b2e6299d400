// Stands in for Unity's UnityEngine.LightShadows.
namespace UnityEngine
{
	public enum LightShadows { None }
}
