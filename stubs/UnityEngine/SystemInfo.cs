// Stands in for Unity's UnityEngine.SystemInfo: what the graphics device supports.
namespace UnityEngine
{
	public partial class SystemInfo
	{
		public static bool supportsRenderTextures { get; set; } = true;
	}
}
