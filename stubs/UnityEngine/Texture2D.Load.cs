// Stands in for Unity's UnityEngine.Texture2D loading: the hook that Resources and WWW call for .png
// files. Until the rendering stand-in's Texture2D decodes them, it gives a blank 1x1 texture.
namespace UnityEngine
{
	public partial class Texture2D
	{
		public static Texture2D LoadPngFile(string path) { return new Texture2D(1, 1); }
	}
}
