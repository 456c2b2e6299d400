// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIInput : UnityEngine.MonoBehaviour
{
	public string defaultText { get { throw null; } set { } }
	public UILabel label;
	public System.Collections.Generic.List<EventDelegate> onChange;
	public System.Collections.Generic.List<EventDelegate> onSubmit;
	public void UpdateLabel() { throw null; }
	public string value { get { throw null; } set { } }
}
