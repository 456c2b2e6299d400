// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Mathf
	{
		public static float Abs(float f) { throw null; }
		public static int Abs(int f) { throw null; }
		public static float Acos(float f) { throw null; }
		public static bool Approximately(float a, float b) { throw null; }
		public static float Asin(float f) { throw null; }
		public static float Atan(float f) { throw null; }
		public static float Atan2(float y, float x) { throw null; }
		public static float Ceil(float f) { throw null; }
		public static int CeilToInt(float f) { throw null; }
		public static float Clamp(float v, float min, float max) { throw null; }
		public static float Clamp01(float v) { throw null; }
		public static float Cos(float f) { throw null; }
		public const float Deg2Rad = 0;
		public static float DeltaAngle(float c, float t) { throw null; }
		public static float Floor(float f) { throw null; }
		public static int FloorToInt(float f) { throw null; }
		public static float Lerp(float a, float b, float t) { throw null; }
		public static float Log(float f) { throw null; }
		public static float Max(float a, float b) { throw null; }
		public static int Max(int a, int b) { throw null; }
		public static float Min(float a, float b) { throw null; }
		public static int Min(int a, int b) { throw null; }
		public const float PI = 0;
		public static float Pow(float f, float p) { throw null; }
		public const float Rad2Deg = 0;
		public static float Round(float f) { throw null; }
		public static int RoundToInt(float f) { throw null; }
		public static float Sign(float f) { throw null; }
		public static float Sin(float f) { throw null; }
		public static float Sqrt(float f) { throw null; }
		public static float Tan(float f) { throw null; }
	}
}
