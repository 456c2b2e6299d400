// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIToggle : UIWidgetContainer
{
	public System.Collections.Generic.List<EventDelegate> onChange;
	public bool startsActive;
	public bool value { get { throw null; } set { } }
}
