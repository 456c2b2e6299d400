// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Texture2D : Texture
	{
		public Texture2D(int width, int height, UnityEngine.TextureFormat format, bool mipmap) { }
		public Texture2D(int width, int height) { }
		public void Apply(bool updateMipmaps) { throw null; }
		public byte[] EncodeToPNG() { throw null; }
		public UnityEngine.TextureFormat format { get { throw null; } set { } }
		public UnityEngine.Color GetPixel(int x, int y) { throw null; }
		public UnityEngine.Color[] GetPixels() { throw null; }
		public void SetPixel(int x, int y, UnityEngine.Color c) { throw null; }
		public void SetPixels(int x, int y, int w, int h, UnityEngine.Color[] c) { throw null; }
	}
}
