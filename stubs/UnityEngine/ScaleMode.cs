// Stands in for Unity's UnityEngine.ScaleMode.
namespace UnityEngine
{
	public enum ScaleMode { StretchToFill }
}
