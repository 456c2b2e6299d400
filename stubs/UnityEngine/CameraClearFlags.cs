// Stands in for Unity's UnityEngine.CameraClearFlags.
namespace UnityEngine
{
	public enum CameraClearFlags { Color, Nothing, SolidColor }
}
