// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Light : Behaviour
	{
		public UnityEngine.Color color { get { throw null; } set { } }
		public int cullingMask { get { throw null; } set { } }
		public float intensity { get { throw null; } set { } }
		public UnityEngine.LightShadows shadows { get { throw null; } set { } }
		public UnityEngine.LightType type { get { throw null; } set { } }
	}
}
