// Stands in for Unity's UnityEngine.ExecuteInEditMode: runs a script in the editor; there is no editor here.
namespace UnityEngine
{
	public partial class ExecuteInEditMode : System.Attribute
	{
		public ExecuteInEditMode() { }
	}
}
