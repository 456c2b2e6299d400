// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class GUISkin : ScriptableObject
	{
		public UnityEngine.GUIStyle FindStyle(string n) { throw null; }
		public UnityEngine.GUIStyle GetStyle(string n) { throw null; }
	}
}
