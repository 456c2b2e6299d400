// Stands in for UnityEngine.Random: a seedable generator shared by the whole game.
namespace UnityEngine
{
	public partial class Random
	{
		static System.Random rng = new System.Random();
		static int s;

		public static int seed { get => s; set { s = value; rng = new System.Random(value); } }

		public static float value => (float)rng.NextDouble();

		// A float from min to max.
		public static float Range(float min, float max) => min + (max - min) * value;

		// min is included, max is not; with max <= min this gives min.
		public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
	}
}
