// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Color
	{
		public Color() { }
		public Color(float r, float g, float b, float a) { }
		public Color(float r, float g, float b) { }
		public float a;
		public float b;
		public static UnityEngine.Color black { get; set; }
		public static UnityEngine.Color clear { get; set; }
		public static UnityEngine.Color cyan { get; set; }
		public float g;
		public static UnityEngine.Color gray { get; set; }
		public static UnityEngine.Color green { get; set; }
		public static UnityEngine.Color grey { get; set; }
		public static UnityEngine.Color Lerp(UnityEngine.Color a, UnityEngine.Color b, float t) { throw null; }
		public static UnityEngine.Color magenta { get; set; }
		public static bool operator ==(UnityEngine.Color a, UnityEngine.Color b) { throw null; }
		public static bool operator !=(UnityEngine.Color a, UnityEngine.Color b) { throw null; }
		public float r;
		public static UnityEngine.Color red { get; set; }
		public static UnityEngine.Color white { get; set; }
		public static UnityEngine.Color yellow { get; set; }
	}
}
