// Stands in for Unity's UnityEngine.Texture2D: the pixels are held and read back (y = 0 is the bottom
// row, as in Unity; coordinates outside repeat, as with Unity's default wrap mode). PNG files are
// decoded with StbImageSharp and encoded with StbImageWriteSharp, top row first.
using System.IO;

namespace UnityEngine
{
	public partial class Texture2D : Texture
	{
		UnityEngine.Color[] pixels;

		public Texture2D(int width, int height, UnityEngine.TextureFormat format, bool mipmap)
		{
			this.width = width;
			this.height = height;
			this.format = format;
			pixels = new UnityEngine.Color[width * height];
		}
		public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true) { }

		public UnityEngine.TextureFormat format { get; private set; }

		int Index(int x, int y) => ((y % height + height) % height) * width + (x % width + width) % width;

		public UnityEngine.Color GetPixel(int x, int y) { return pixels[Index(x, y)]; }
		public UnityEngine.Color[] GetPixels() { return (UnityEngine.Color[])pixels.Clone(); }
		public void SetPixel(int x, int y, UnityEngine.Color c) { pixels[Index(x, y)] = c; }
		public void SetPixels(int x, int y, int w, int h, UnityEngine.Color[] c)
		{
			for (int j = 0; j < h; j++)
				for (int i = 0; i < w; i++)
					pixels[(y + j) * width + x + i] = c[j * w + i];
		}
		/// <summary>Sends the pixels to the GPU in Unity; here they are already where they are read.</summary>
		public void Apply(bool updateMipmaps) { }

		public byte[] EncodeToPNG()
		{
			byte[] data = new byte[width * height * 4];
			for (int i = 0; i < pixels.Length; i++)
			{
				UnityEngine.Color c = pixels[(height - 1 - i / width) * width + i % width];
				data[i * 4] = ToByte(c.r);
				data[i * 4 + 1] = ToByte(c.g);
				data[i * 4 + 2] = ToByte(c.b);
				data[i * 4 + 3] = ToByte(c.a);
			}
			using MemoryStream png = new MemoryStream();
			new StbImageWriteSharp.ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
			return png.ToArray();
		}

		internal static byte ToByte(float f) => (byte)(System.Math.Clamp(f, 0f, 1f) * 255f + 0.5f);

		/// <summary>Loads a .png file (used by the Resources stand-in).</summary>
		public static Texture2D LoadPngFile(string path)
		{
			Texture2D t = new Texture2D(2, 2);
			t.LoadImage(File.ReadAllBytes(path));
			return t;
		}

		/// <summary>Decodes PNG or JPG data into this texture, which takes the image's size.</summary>
		public bool LoadImage(byte[] data)
		{
			StbImageSharp.ImageResult img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			width = img.Width;
			height = img.Height;
			pixels = new UnityEngine.Color[width * height];
			byte[] d = img.Data;
			for (int i = 0; i < pixels.Length; i++)
			{
				int s = ((img.Height - 1 - i / img.Width) * img.Width + i % img.Width) * 4;
				pixels[i] = new UnityEngine.Color(d[s] / 255f, d[s + 1] / 255f, d[s + 2] / 255f, d[s + 3] / 255f);
			}
			return true;
		}
	}
}
