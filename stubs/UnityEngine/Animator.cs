// Stands in for UnityEngine.Animator (Mecanim): present as a component; animates nothing.
namespace UnityEngine
{
	public partial class Animator : Behaviour
	{
	}
}
