// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Material : Object
	{
		public Material(UnityEngine.Material source) { }
		public Material(UnityEngine.Shader shader) { }
		public UnityEngine.Color color { get { throw null; } set { } }
		public void CopyPropertiesFromMaterial(UnityEngine.Material m) { throw null; }
		public UnityEngine.Color GetColor(string n) { throw null; }
		public float GetFloat(string n) { throw null; }
		public UnityEngine.Texture GetTexture(string n) { throw null; }
		public bool HasProperty(string n) { throw null; }
		public UnityEngine.Texture mainTexture { get { throw null; } set { } }
		public UnityEngine.Vector2 mainTextureOffset { get { throw null; } set { } }
		public UnityEngine.Vector2 mainTextureScale { get { throw null; } set { } }
		public int renderQueue { get { throw null; } set { } }
		public void SetColor(string n, UnityEngine.Color c) { throw null; }
		public void SetFloat(string n, float v) { throw null; }
		public void SetMatrix(string n, UnityEngine.Matrix4x4 m) { throw null; }
		public void SetTexture(string n, UnityEngine.Texture t) { throw null; }
		public void SetVector(string n, UnityEngine.Vector4 v) { throw null; }
		public UnityEngine.Shader shader { get { throw null; } set { } }
	}
}
