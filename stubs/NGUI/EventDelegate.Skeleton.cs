// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class EventDelegate
{
	public EventDelegate(EventDelegate.Callback call) { }
	public EventDelegate(UnityEngine.MonoBehaviour target, string methodName) { }
	public bool oneShot;
	public delegate void Callback();
}
