// Stands in for Unity's UnityEngine.Resolution: a screen mode.
namespace UnityEngine
{
	public partial struct Resolution
	{
		public Resolution() { }
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }
	}
}
