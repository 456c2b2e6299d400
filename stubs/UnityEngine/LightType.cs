// Stands in for Unity's UnityEngine.LightType.
namespace UnityEngine
{
	public enum LightType { Directional }
}
