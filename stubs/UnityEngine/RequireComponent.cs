// Stands in for Unity's UnityEngine.RequireComponent: AddComponent adds the named component first when
// the object lacks it.
namespace UnityEngine
{
	[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public partial class RequireComponent : System.Attribute
	{
		internal readonly System.Type m_Type0;

		public RequireComponent(System.Type t) { m_Type0 = t; }
	}
}
