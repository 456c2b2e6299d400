// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class PlayerPrefs
	{
		public static void DeleteAll() { throw null; }
		public static float GetFloat(string k) { throw null; }
		public static int GetInt(string k) { throw null; }
		public static string GetString(string k) { throw null; }
		public static bool HasKey(string k) { throw null; }
		public static void Save() { throw null; }
		public static void SetFloat(string k, float v) { throw null; }
		public static void SetInt(string k, int v) { throw null; }
		public static void SetString(string k, string v) { throw null; }
	}
}
