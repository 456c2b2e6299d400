// Stands in for Unity's UnityEngine.TrailRenderer: holds a Renderer's values, draws no trail.
namespace UnityEngine
{
	public partial class TrailRenderer : Renderer
	{
	}
}
