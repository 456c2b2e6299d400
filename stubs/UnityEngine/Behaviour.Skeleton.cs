// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Behaviour : Component
	{
		public bool enabled { get { throw null; } set { } }
		public bool isActiveAndEnabled { get { throw null; } set { } }
	}
}
