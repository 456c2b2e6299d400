// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIPopupList : UIWidgetContainer
{
	public void AddItem(string text) { throw null; }
	public void Clear() { throw null; }
	public System.Collections.Generic.List<string> items;
	public System.Collections.Generic.List<EventDelegate> onChange;
	public string value { get { throw null; } set { } }
}
