// Stands in for Unity's UnityEngine.GUILayoutOption: nothing is laid out, so it holds nothing.
namespace UnityEngine
{
	public partial class GUILayoutOption
	{
	}
}
