// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Resources
	{
		public static UnityEngine.Object Load(string path, System.Type systemTypeInstance) { throw null; }
		public static UnityEngine.Object Load(string path) { throw null; }
		public static void UnloadAsset(UnityEngine.Object a) { throw null; }
		public static UnityEngine.AsyncOperation UnloadUnusedAssets() { throw null; }
	}
}
