// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIEventListener : UnityEngine.MonoBehaviour
{
	public static UIEventListener Get(UnityEngine.GameObject go) { throw null; }
	public UIEventListener.VoidDelegate onClick;
	public UIEventListener.BoolDelegate onTooltip;
	public delegate void BoolDelegate(UnityEngine.GameObject go, bool state);
	public delegate void VoidDelegate(UnityEngine.GameObject go);
}
