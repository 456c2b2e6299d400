// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class RequireComponent : System.Attribute
	{
		public RequireComponent(System.Type t) { }
	}
}
