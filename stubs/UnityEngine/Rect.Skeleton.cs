// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Rect
	{
		public Rect(float x, float y, float width, float height) { }
		public UnityEngine.Vector2 center { get { throw null; } set { } }
		public bool Contains(UnityEngine.Vector2 p) { throw null; }
		public bool Contains(UnityEngine.Vector3 p) { throw null; }
		public float height { get { throw null; } set { } }
		public static bool operator ==(UnityEngine.Rect a, UnityEngine.Rect b) { throw null; }
		public static bool operator !=(UnityEngine.Rect a, UnityEngine.Rect b) { throw null; }
		public bool Overlaps(UnityEngine.Rect r) { throw null; }
		public float width { get { throw null; } set { } }
		public float x { get { throw null; } set { } }
		public float xMax { get { throw null; } set { } }
		public float xMin { get { throw null; } set { } }
		public float y { get { throw null; } set { } }
		public float yMax { get { throw null; } set { } }
		public float yMin { get { throw null; } set { } }
	}
}
