// Stands in for Unity's UnityEngine.FontStyle (only named as a type).
namespace UnityEngine
{
	public enum FontStyle { }
}
