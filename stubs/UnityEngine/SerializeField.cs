// Stands in for Unity's UnityEngine.SerializeField: a non-public field so marked is copied by Instantiate.
namespace UnityEngine
{
	public partial class SerializeField : System.Attribute
	{
		public SerializeField() { }
	}
}
