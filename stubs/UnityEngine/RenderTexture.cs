// Stands in for Unity's UnityEngine.RenderTexture: holds its size; nothing is rendered into it.
namespace UnityEngine
{
	public partial class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth, UnityEngine.RenderTextureFormat format) : this(width, height, depth) { }
		public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
		public bool Create() { return true; }
		public bool isPowerOfTwo { get; set; }
	}
}
