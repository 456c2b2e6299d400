// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Input
	{
		public static float GetAxis(string n) { throw null; }
		public static bool GetButtonUp(string n) { throw null; }
		public static bool GetKey(UnityEngine.KeyCode k) { throw null; }
		public static bool GetKeyDown(UnityEngine.KeyCode k) { throw null; }
		public static bool GetKeyUp(UnityEngine.KeyCode k) { throw null; }
		public static bool GetMouseButton(int b) { throw null; }
		public static bool GetMouseButtonDown(int b) { throw null; }
		public static bool GetMouseButtonUp(int b) { throw null; }
		public static UnityEngine.Vector3 mousePosition { get; set; }
		public static bool mousePresent { get; set; }
		public static int touchCount { get; set; }
	}
}
