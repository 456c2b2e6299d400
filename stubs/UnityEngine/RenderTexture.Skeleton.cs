// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth, UnityEngine.RenderTextureFormat format) { }
		public RenderTexture(int width, int height, int depth) { }
		public bool Create() { throw null; }
		public bool isPowerOfTwo { get { throw null; } set { } }
	}
}
