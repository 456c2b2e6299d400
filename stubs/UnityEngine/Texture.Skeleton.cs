// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Texture : Object
	{
		public int height { get { throw null; } set { } }
		public int width { get { throw null; } set { } }
	}
}
