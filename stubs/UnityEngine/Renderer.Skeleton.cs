// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Renderer : Component
	{
		public UnityEngine.Bounds bounds { get { throw null; } set { } }
		public bool castShadows { get { throw null; } set { } }
		public bool enabled { get { throw null; } set { } }
		public bool isVisible { get { throw null; } set { } }
		public UnityEngine.Material material { get { throw null; } set { } }
		public bool receiveShadows { get { throw null; } set { } }
		public UnityEngine.Material sharedMaterial { get { throw null; } set { } }
		public UnityEngine.Material[] sharedMaterials { get { throw null; } set { } }
	}
}
