// Stands in for Unity's UnityEngine.TextAnchor.
namespace UnityEngine
{
	public enum TextAnchor { UpperCenter }
}
