// Stands in for Unity's UnityEngine.SkinnedMeshRenderer: holds its bones and mesh, skins and draws nothing.
namespace UnityEngine
{
	public partial class SkinnedMeshRenderer : Renderer
	{
		public UnityEngine.Transform[] bones { get; set; }
		public UnityEngine.Mesh sharedMesh { get; set; }
		internal override UnityEngine.Mesh boundsMesh => sharedMesh;
	}
}
