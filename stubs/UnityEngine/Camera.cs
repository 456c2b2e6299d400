// Stands in for Unity's UnityEngine.Camera: renders nothing, but its projection is real, so points and
// rays go between the world, the viewport (0..1 from the bottom left) and the screen (pixels of
// Screen, or of the target texture). The view looks down the transform's forward, as in Unity.
using System;

namespace UnityEngine
{
	public partial class Camera : Behaviour
	{
		float? fixedAspect;
		static Camera s_main;

		/// <summary>The enabled camera on the object named "Main Camera", else the first enabled camera.</summary>
		public static UnityEngine.Camera main
		{
			get
			{
				// The one found last time while it still qualifies (billboards ask every frame, each).
				if (s_main != null && s_main.enabled && s_main.gameObject.Live && s_main.gameObject.name == "Main Camera") return s_main;
				Camera first = null;
				foreach (Camera c in FindObjectsOfType(typeof(Camera)))
				{
					if (!c.enabled) continue;
					if (c.gameObject.name == "Main Camera") return s_main = c;
					first ??= c;
				}
				return first;
			}
		}

		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public int cullingMask { get; set; } = -1;
		public UnityEngine.CameraClearFlags clearFlags { get; set; }
		public UnityEngine.Color backgroundColor { get; set; }
		public UnityEngine.RenderTexture targetTexture { get; set; }
		public float pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
		public float pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
		/// <summary>Width over height of the screen, unless set; ResetAspect goes back to that.</summary>
		public float aspect { get => fixedAspect ?? pixelWidth / pixelHeight; set => fixedAspect = value; }
		public void ResetAspect() { fixedAspect = null; }

		/// <summary>Half the height of the view at distance z in front of the camera.</summary>
		float HalfHeight(float z) => orthographic ? orthographicSize : z * MathF.Tan(fieldOfView * MathF.PI / 360f);

		public UnityEngine.Vector3 WorldToViewportPoint(UnityEngine.Vector3 p)
		{
			Transform t = transform;
			Vector3 d = p - t.position;
			float z = Vector3.Dot(d, t.forward), h = HalfHeight(z);
			return new Vector3(0.5f + 0.5f * Vector3.Dot(d, t.right) / (h * aspect), 0.5f + 0.5f * Vector3.Dot(d, t.up) / h, z);
		}
		public UnityEngine.Vector3 ViewportToWorldPoint(UnityEngine.Vector3 p)
		{
			Transform t = transform;
			float h = HalfHeight(p.z);
			return t.position + t.right * ((2f * p.x - 1f) * h * aspect) + t.up * ((2f * p.y - 1f) * h) + t.forward * p.z;
		}
		/// <summary>From the near plane, away from the camera (along forward when orthographic).</summary>
		public UnityEngine.Ray ViewportPointToRay(UnityEngine.Vector3 p)
		{
			Vector3 origin = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane));
			Vector3 dir = orthographic ? transform.forward : origin - transform.position;
			return new Ray { origin = origin, direction = dir / dir.magnitude };
		}
		public UnityEngine.Vector3 WorldToScreenPoint(UnityEngine.Vector3 p)
		{
			Vector3 v = WorldToViewportPoint(p);
			return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
		}
		public UnityEngine.Vector3 ScreenToWorldPoint(UnityEngine.Vector3 p) { return ViewportToWorldPoint(ToViewport(p)); }
		public UnityEngine.Ray ScreenPointToRay(UnityEngine.Vector3 p) { return ViewportPointToRay(ToViewport(p)); }
		Vector3 ToViewport(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
	}
}
