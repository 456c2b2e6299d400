// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class MaterialPropertyBlock
	{
		public MaterialPropertyBlock() { }
		public void AddMatrix(int id, UnityEngine.Matrix4x4 m) { throw null; }
	}
}
