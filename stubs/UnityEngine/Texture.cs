// Stands in for Unity's UnityEngine.Texture: the base of textures, with their size.
namespace UnityEngine
{
	public partial class Texture : Object
	{
		public int width { get; internal set; }
		public int height { get; internal set; }
	}
}
