// Stands in for Unity's UnityEngine.Font: only named as a type.
namespace UnityEngine
{
	public partial class Font : Object
	{
	}
}
