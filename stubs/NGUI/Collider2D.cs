// Stand-in for Unity's Collider2D, which NGUI's UIDragDropItem keeps a field of; declared here until the Unity
// stand-in has the type (the declarations merge, both being partial).
namespace UnityEngine
{
	public partial class Collider2D : Behaviour
	{
	}
}
