// Stands in for Unity's UnityEngine.TextMesh: holds its text, draws nothing.
namespace UnityEngine
{
	public partial class TextMesh : Component
	{
		public string text { get; set; }
	}
}
