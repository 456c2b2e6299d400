// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class GUIUtility
	{
		public static object GetStateObject(System.Type t, int controlID) { throw null; }
		public static int keyboardControl { get; set; }
	}
}
