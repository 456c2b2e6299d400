// Stands in for Unity's UnityEngine.ScriptableObject: a data object that is not part of a GameObject.
namespace UnityEngine
{
	public partial class ScriptableObject : Object
	{
	}
}
