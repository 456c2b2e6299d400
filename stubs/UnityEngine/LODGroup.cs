// Stands in for Unity's UnityEngine.LODGroup: only named as a component type.
namespace UnityEngine
{
	public partial class LODGroup : Component
	{
	}
}
