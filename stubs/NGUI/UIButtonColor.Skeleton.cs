// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIButtonColor : UIWidgetContainer
{
	public void OnHover(bool isOver) { throw null; }
	public void SetState(UIButtonColor.State state, bool instant) { throw null; }
	public UIButtonColor.State state { get { throw null; } set { } }
	public enum State { Disabled, Hover, Normal, Pressed }
}
