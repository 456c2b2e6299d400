// Stands in for Unity's UnityEngine.Graphics: nothing is drawn, so these do nothing.
namespace UnityEngine
{
	public partial class Graphics
	{
		public static void Blit(UnityEngine.Texture source, UnityEngine.RenderTexture dest, UnityEngine.Material mat, int pass) { }
		public static void Blit(UnityEngine.Texture source, UnityEngine.RenderTexture dest) { }
		public static void DrawMesh(UnityEngine.Mesh mesh, UnityEngine.Matrix4x4 matrix, UnityEngine.Material material, int layer, UnityEngine.Camera camera, int submeshIndex, UnityEngine.MaterialPropertyBlock properties) { }
	}
}
