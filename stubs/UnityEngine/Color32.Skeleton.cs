// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Color32
	{
		public Color32() { }
		public Color32(byte r, byte g, byte b, byte a) { }
		public byte a;
		public byte b;
		public byte g;
		public static implicit operator UnityEngine.Color(UnityEngine.Color32 c) { throw null; }
		public byte r;
	}
}
