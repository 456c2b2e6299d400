// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Event
	{
		public int button { get { throw null; } set { } }
		public static UnityEngine.Event current { get; set; }
		public bool isKey { get { throw null; } set { } }
		public bool isMouse { get { throw null; } set { } }
		public UnityEngine.KeyCode keyCode { get { throw null; } set { } }
		public UnityEngine.EventModifiers modifiers { get { throw null; } set { } }
		public UnityEngine.Vector2 mousePosition { get { throw null; } set { } }
		public UnityEngine.EventType rawType { get { throw null; } set { } }
		public UnityEngine.EventType type { get { throw null; } set { } }
	}
}
