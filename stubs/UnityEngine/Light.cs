// Stands in for Unity's UnityEngine.Light: holds its values, lights nothing.
namespace UnityEngine
{
	public partial class Light : Behaviour
	{
		public UnityEngine.Color color { get; set; }
		public int cullingMask { get; set; } = -1;
		public float intensity { get; set; } = 1f;
		public UnityEngine.LightShadows shadows { get; set; }
		public UnityEngine.LightType type { get; set; }
	}
}
