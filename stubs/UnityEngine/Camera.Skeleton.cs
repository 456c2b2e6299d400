// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Camera : Behaviour
	{
		public float aspect { get { throw null; } set { } }
		public UnityEngine.Color backgroundColor { get { throw null; } set { } }
		public UnityEngine.CameraClearFlags clearFlags { get { throw null; } set { } }
		public int cullingMask { get { throw null; } set { } }
		public float farClipPlane { get { throw null; } set { } }
		public float fieldOfView { get { throw null; } set { } }
		public static UnityEngine.Camera main { get; set; }
		public float nearClipPlane { get { throw null; } set { } }
		public bool orthographic { get { throw null; } set { } }
		public float orthographicSize { get { throw null; } set { } }
		public float pixelHeight { get { throw null; } set { } }
		public float pixelWidth { get { throw null; } set { } }
		public void ResetAspect() { throw null; }
		public UnityEngine.Ray ScreenPointToRay(UnityEngine.Vector3 p) { throw null; }
		public UnityEngine.Vector3 ScreenToWorldPoint(UnityEngine.Vector3 p) { throw null; }
		public UnityEngine.RenderTexture targetTexture { get { throw null; } set { } }
		public UnityEngine.Ray ViewportPointToRay(UnityEngine.Vector3 p) { throw null; }
		public UnityEngine.Vector3 ViewportToWorldPoint(UnityEngine.Vector3 p) { throw null; }
		public UnityEngine.Vector3 WorldToScreenPoint(UnityEngine.Vector3 p) { throw null; }
		public UnityEngine.Vector3 WorldToViewportPoint(UnityEngine.Vector3 p) { throw null; }
	}
}
