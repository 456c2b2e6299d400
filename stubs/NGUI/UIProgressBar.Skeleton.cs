// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIProgressBar : UIWidgetContainer
{
	public System.Collections.Generic.List<EventDelegate> onChange;
	public float value { get { throw null; } set { } }
}
