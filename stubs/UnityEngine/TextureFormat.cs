// Stands in for Unity's UnityEngine.TextureFormat: the pixel formats the code names.
namespace UnityEngine
{
	public enum TextureFormat { ARGB32, ATF_RGB_DXT1, BGRA32, DXT1, DXT5, RGB24, RGBA32 }
}
