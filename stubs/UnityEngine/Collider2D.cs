// Stand-in for Unity's Collider2D, which NGUI's UIDragDropItem keeps a field of.
namespace UnityEngine
{
	public partial class Collider2D : Behaviour
	{
	}
}
