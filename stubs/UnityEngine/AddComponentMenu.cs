// Stands in for Unity's UnityEngine.AddComponentMenu: the editor's menu entry; nothing reads it here.
namespace UnityEngine
{
	public partial class AddComponentMenu : System.Attribute
	{
		public AddComponentMenu(string menuName) { }
	}
}
