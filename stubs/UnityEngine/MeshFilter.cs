// Stands in for Unity's UnityEngine.MeshFilter: holds the mesh. The code only ever sets `mesh` (to null),
// so `mesh` is the same slot as `sharedMesh`.
namespace UnityEngine
{
	public partial class MeshFilter : Component
	{
		public UnityEngine.Mesh sharedMesh { get; set; }
		public UnityEngine.Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
	}
}
