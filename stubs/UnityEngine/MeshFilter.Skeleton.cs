// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class MeshFilter : Component
	{
		public UnityEngine.Mesh mesh { get { throw null; } set { } }
		public UnityEngine.Mesh sharedMesh { get { throw null; } set { } }
	}
}
