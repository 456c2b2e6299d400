// Stands in for Unity's UnityEngine.GUIStyleState: the look of a style in one state.
namespace UnityEngine
{
	public partial class GUIStyleState
	{
		public UnityEngine.Color textColor { get; set; }
	}
}
