// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public enum TextureFormat { ARGB32, ATF_RGB_DXT1, BGRA32, DXT1, DXT5, RGB24, RGBA32 }
}
