// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class TBComponent : UnityEngine.MonoBehaviour
{
	public int FingerIndex { get { throw null; } set { } }
	public UnityEngine.Vector2 FingerPos { get { throw null; } set { } }
	public bool Send(TBComponent.Message msg) { throw null; }
	public delegate void EventHandler<T>(T sender) where T : TBComponent;
	public partial class Message
	{
		public Message(string methodName) { }
	}
}
