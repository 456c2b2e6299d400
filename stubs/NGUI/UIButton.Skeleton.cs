// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIButton : UIButtonColor
{
	public bool isEnabled { get { throw null; } set { } }
	public void OnDragOut() { throw null; }
	public void SetState(UIButtonColor.State state, bool immediate) { throw null; }
}
