// Stands in for Unity's UnityEngine.RenderTextureFormat.
namespace UnityEngine
{
	public enum RenderTextureFormat { ARGB32 }
}
